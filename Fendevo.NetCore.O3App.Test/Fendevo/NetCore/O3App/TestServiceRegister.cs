/*
 * Loads this test project's assemblies from the directory holding this assembly, then registers
 * their services and AutoMapper profiles in the container. Only top-level DLLs qualify, and only
 * if the name starts with this class's namespace (case-sensitive) or with "O3App"
 * (case-insensitive). Each match goes to AddEnumerable, and all matches are then scanned for maps.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using AutoMapper;
using System.Linq;
using System.Reflection;

namespace Fendevo.NetCore.O3App
{
    public static class TestServiceRegister
    {
        /// <summary>
        /// 测试启动ServiceRegister, 用于加载服务
        /// </summary>
        public static void RegisteServices(WebHostBuilderContext builderContext, IServiceCollection services)
        {
            var nameSpace = typeof(TestServiceRegister).Namespace;
            //dll file
            var localPath = Path.GetDirectoryName(typeof(TestServiceRegister).Assembly.Location);
            var localDir = new DirectoryInfo(localPath);
            var localDllFiles = localDir.EnumerateFiles("*.dll", SearchOption.TopDirectoryOnly);

            Console.WriteLine("Finded DllFiles: \n\t" + String.Join("\n\t", localDllFiles));

            // The query is deferred, so it runs again, calling Assembly.LoadFrom again, when
            // AddMaps enumerates it below.
            var localAssemblies = localDllFiles
                .Where(file => file.Name.StartsWith(nameSpace)
                            || file.Name.StartsWith("O3App", StringComparison.CurrentCultureIgnoreCase))
                .Select(file => Assembly.LoadFrom(file.FullName));

            foreach (var assembly in localAssemblies)
            {
                services.AddEnumerable(builderContext, assembly);
            }

            // automapper
            services.AddSingleton<IConfigurationProvider>(new MapperConfiguration(cfg => cfg.AddMaps(localAssemblies)));
            // Each mapper takes the singleton configuration and uses sp.GetService as its factory,
            // so resolvers and converters come from the container.
            services.AddSingleton<IMapper>(sp => new Mapper(sp.GetRequiredService<IConfigurationProvider>(), sp.GetService));
        }
    }
}
