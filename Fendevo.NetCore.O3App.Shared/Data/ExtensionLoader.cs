/*
 * Loads an assembly by name and returns one object from it that implements a requested interface.
 * The object is read from a static Instance property on the first exported type assignable to that
 * interface. Assemblies are kept in a cache keyed by name. Resolved objects are kept in a
 * per-assembly cache keyed by the requested type. Both caches belong to the single loader exposed
 * by Instance.
 */
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    internal class ExtensionLoader
    {
        private static ExtensionLoader _instance;
        private static readonly object _syncRoot = new object();

        private BlockingDictionary<string, Assembly> _assemblyCache;
        private BlockingDictionary<Assembly, BlockingDictionary<Type, object>>  _extensionCache;

        public static ExtensionLoader Instance
        {
            get
            {
                // Double-checked creation: the lock and the second read run only while no loader
                // has been published. Volatile.Write then publishes the finished object to other
                // threads.
                var loader = _instance;
                if (loader is null)
                {
                    lock (_syncRoot)
                    {
                        loader = Volatile.Read(ref _instance);
                        if (loader is null)
                        {
                            loader = new ExtensionLoader();
                        }
                        Volatile.Write(ref _instance, loader);
                    }
                }
                return loader;
            }
        }

        private ExtensionLoader()
        {
            _assemblyCache = new BlockingDictionary<string, Assembly>();
            _extensionCache = new BlockingDictionary<Assembly, BlockingDictionary<Type, object>>();
        }

        /// <summary>
        /// 根据程序集名称，获取指定的服务。程序集也支持主动初始化赋值
        /// </summary>
        /// <typeparam name="T">接口类型</typeparam>
        /// <param name="assemblyName">程序集名</param>
        /// <returns></returns>
        internal T GetService<T>(string assemblyName)
        {
            Assembly extensionAssembly = _assemblyCache.GetOrAdd(assemblyName, (name) =>
            {
                AssemblyName newAssemblyName = new AssemblyName(assemblyName);

                Assembly assembly = null;
                try
                {
                    // Any load failure is swallowed here and turned into the TypeLoadException
                    // below. Its message names the missing assembly and asks for its NuGet package
                    // to be installed.
                    assembly = Assembly.Load(newAssemblyName);
                }
                catch { }

                if (assembly == null)
                {
                    string msg = assemblyName + ".dll未找到，请安装" + assemblyName + "组件NuGet包";
                    throw new TypeLoadException(msg);
                }

                return assembly;
            });

            // Each assembly gets its own type-to-object table, so the same interface can resolve
            // to different objects from different assemblies.
            BlockingDictionary<Type, object> extensions = _extensionCache.GetOrAdd(extensionAssembly, (ass) => new BlockingDictionary<Type, object>());

            var baseType = typeof(T);

            var extension = extensions.GetOrAdd(baseType, (extensionType) =>
            {
                // The first exported type for which IsAssignableFrom succeeds is used, so when
                // several types match, the order of ExportedTypes decides.
                foreach (Type type in extensionAssembly.ExportedTypes)
                {
                    if (baseType.IsAssignableFrom(type))
                    {
                        // Builds and compiles a lambda that reads the static property named
                        // Instance on the matched type, then invokes it once. A matched type
                        // without such a static property makes Expression.Property throw
                        // ArgumentException.
                        return Expression.Lambda<Func<T>>(Expression.Property(null, type, "Instance")).Compile()();
                    }
                }

                // Reached when no exported type implements T; the message names both the assembly
                // and the interface's full name.
                string msg = "在" + assemblyName + "中未找到" + baseType.FullName + "的实现类";
                throw new TypeLoadException(msg);
            });

            return (T)extension;
        }
    }
}
