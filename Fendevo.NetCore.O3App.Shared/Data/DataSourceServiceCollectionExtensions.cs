/*
 * Runs the caller's configuration on a fresh builder, then registers the builder's endpoint
 * provider and the connection factory as singletons.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    public static class DataSourceServiceCollectionExtensions
    {
        /// <summary>
        /// 注册数据库站点配置和连接工厂；TryAdd 保留已有的注册
        /// </summary>
        public static IServiceCollection AddDataSource(this IServiceCollection services, Action<DataSourceBuilder> configure)
        {
            var builder = new DataSourceBuilder();
            configure(builder);

            // Registered under IDbEndpointProvider, the property's type. The configure callback
            // must have called UseConfiguration so the instance is set. An earlier registration
            // wins.
            services.TryAddSingleton(builder.EndpointProvider);
            services.TryAddSingleton<IDbConnectionFactory, DbConnectionFactory>();
            return services;
        }
    }
}
