/*
 * At startup, finds the DLLs in the top level of the folder holding this assembly whose file names
 * begin with this namespace or with "fendevo" in any case, and loads them. Each assembly is passed
 * to AddEnumerable, and one AutoMapper configuration is built from the maps in the same
 * assemblies. IMapper is a singleton, created when it is first requested from that shared
 * configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoMapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App
{
    public static class ServiceRegister
    {
        public static void RegisteServices(WebHostBuilderContext builderContext,
            IServiceCollection services)
        {
            var namespacePrefix = typeof(ServiceRegister).Namespace;
            var programDirectory = Path.GetDirectoryName(typeof(ServiceRegister).Assembly.Location);
            var programFolder = new DirectoryInfo(programDirectory);
            //取得程序目录内的所有程序集文件
            var localDlls = programFolder.EnumerateFiles("*.dll", SearchOption.TopDirectoryOnly);
            Console.WriteLine($"Finded DllFiles: \n\t" + string.Join("\n\t", localDlls));
            // The query is lazy, so it runs again, calling LoadFrom for each file, once for the
            // foreach and once more inside AddMaps.
            var localAssemblies = localDlls
                .Where(file => file.Name.StartsWith(namespacePrefix) || file.Name.StartsWith("fendevo", StringComparison.CurrentCultureIgnoreCase))
                .Select(file => Assembly.LoadFrom(file.FullName));


            foreach (var assembly in localAssemblies)
            {
                services.AddEnumerable(builderContext, assembly);
            }

            services.AddSingleton<IConfigurationProvider>(
                new MapperConfiguration(cfg => cfg.AddMaps(localAssemblies))
            );

            // Passing sp.GetService lets AutoMapper get custom resolvers and converters from the
            // container.
            services.AddSingleton<IMapper>(
                sp => new Mapper(
                    sp.GetRequiredService<IConfigurationProvider>(),
                    sp.GetService)
            );
        }
    }
}
