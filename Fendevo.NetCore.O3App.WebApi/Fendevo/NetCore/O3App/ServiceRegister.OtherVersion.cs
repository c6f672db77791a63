/*
 * Finds the DLLs in the folder that holds this assembly whose file names start with this namespace
 * or, ignoring case, with "fendevo". It loads each one and passes it to AddEnumerable with the
 * host context. It then registers one AutoMapper configuration built from the maps in those same
 * assemblies.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using AutoMapper;

namespace Fendevo.NetCore.O3App
{
    public static class ServiceRegister
    {
        public static void RegisteServices(WebHostBuilderContext builderContext, IServiceCollection services)
        {
            var regEx = typeof(ServiceRegister).Namespace;
            string strDir = Path.GetDirectoryName(typeof(ServiceRegister).Assembly.Location);

            DirectoryInfo folder = new DirectoryInfo(strDir);
            var files = folder.EnumerateFiles("*.dll", SearchOption.TopDirectoryOnly);
            Console.WriteLine($"Finded DllFiles: \n\t{string.Join("\n\t", files)}");

            // The query is lazy. It runs again, calling Assembly.LoadFrom for each file, every
            // time it is enumerated: once by the loop below and once by AddMaps.
            var localAssemblies = files.Where(file => file.Name.StartsWith(regEx) || file.Name.StartsWith("fendevo", StringComparison.CurrentCultureIgnoreCase)).Select(file => Assembly.LoadFrom(file.FullName));

            foreach (var assembly in localAssemblies) {
                services.AddEnumerable(builderContext, assembly);
            }

            services.AddSingleton<IConfigurationProvider>(new MapperConfiguration(cfg => cfg.AddMaps(localAssemblies)));
            // This is a singleton factory, so the mapper is built once, on first resolution. It
            // uses the registered configuration and the provider's GetService, so mappings can
            // resolve services.
            services.AddSingleton<IMapper>(sp => new Mapper(sp.GetRequiredService<IConfigurationProvider>(), sp.GetService));
        }
    }
}
