/*
 * Scans one assembly for concrete classes carrying MapTo attributes and adds one service
 * descriptor per attribute.
 */
using System.Linq;
using System.Reflection;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// 注册程序集内所有标记 [MapTo(typeof(I), lifetime)] 的类：以 I 及其生命周期注册
        /// </summary>
        public static IServiceCollection AddEnumerable(this IServiceCollection services, WebHostBuilderContext builderContext, Assembly assembly)
        {
            // Abstract classes and interfaces are skipped; GetTypes throws
            // ReflectionTypeLoadException if any type cannot be loaded.
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                foreach (var mapTo in type.GetCustomAttributes<MapToAttribute>(false))
                {
                    // Uses Add rather than TryAdd, so repeated calls duplicate registrations. The
                    // last one wins when a single service is resolved, and IEnumerable resolution
                    // returns all of them.
                    services.Add(new ServiceDescriptor(mapTo.ServiceType, type, mapTo.ServiceLifetime));
                }
            }
            return services;
        }
    }
}
