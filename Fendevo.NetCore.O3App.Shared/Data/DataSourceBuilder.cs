/*
 * Builds the endpoint provider that AddDataSource registers. UseConfiguration binds the
 * DbEndpoints section into a dictionary keyed by database name, wraps it in a provider, and
 * returns the builder so calls can be chained.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    /// <summary>
    /// 数据源配置
    /// </summary>
    public class DataSourceBuilder
    {
        /// <summary>
        /// 配置节名称：{ "DbEndpoints": { "数据库名": { "Provider": ..., "ConnectionString": ... } } }
        /// </summary>
        public const string SectionName = "DbEndpoints";

        /// <summary>
        /// Stays null until UseConfiguration runs; AddDataSource reads it after the configure
        /// callback returns.
        /// </summary>
        internal IDbEndpointProvider EndpointProvider { get; private set; }

        /// <summary>
        /// 从配置的 DbEndpoints 节读取数据库站点
        /// </summary>
        public DataSourceBuilder UseConfiguration(IConfiguration configuration)
        {
            // A missing section binds to null, so an empty dictionary is used and every later
            // lookup by database name fails.
            var endpoints = configuration.GetSection(SectionName).Get<Dictionary<string, DbEndpoint>>() ?? new Dictionary<string, DbEndpoint>();
            EndpointProvider = new DictionaryEndpointProvider(endpoints);
            return this;
        }
    }
}
