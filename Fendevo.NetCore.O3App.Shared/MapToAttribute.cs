/*
 * Marks a class for registration by assembly scanning. Several attributes let one class register
 * as several services, each with its own lifetime, which defaults to transient. The attribute is
 * not inherited, so subclasses need their own.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// 标记实现类注册为指定的服务类型及生命周期（由 AddEnumerable 扫描程序集注册）
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class MapToAttribute : Attribute
    {
        public MapToAttribute(Type serviceType, ServiceLifetime serviceLifetime = ServiceLifetime.Transient)
        {
            ServiceType = serviceType;
            ServiceLifetime = serviceLifetime;
        }

        /// <summary>
        /// 注册的服务类型
        /// </summary>
        public Type ServiceType { get; }

        /// <summary>
        /// 服务生命周期
        /// </summary>
        public ServiceLifetime ServiceLifetime { get; }
    }
}
