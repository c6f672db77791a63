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
            var retSpace = typeof(ServiceRegister).Namespace;
            var retLocation = Path.GetDirectoryName(typeof(ServiceRegister).Assembly.Location);
            var retDir = new DirectoryInfo(retLocation);
            //取得程序目录内的所有程序集文件
            var localDlls = retDir.EnumerateFiles("*.dll", SearchOption.TopDirectoryOnly);
            Console.WriteLine($"Finded DllFiles: \n\t" + string.Join("\n\t", localDlls));
            var localAssemblies = localDlls
                .Where(file => file.Name.StartsWith(retSpace) || file.Name.StartsWith("fendevo", StringComparison.CurrentCultureIgnoreCase))
                .Select(file => Assembly.LoadFrom(file.FullName));


            foreach (var Assembly in localAssemblies)
            {
                services.AddEnumerable(builderContext, Assembly);
            }

            services.AddSingleton<IConfigurationProvider>(
                new MapperConfiguration(cfg => cfg.AddMaps(localAssemblies))
            );

            services.AddSingleton<IMapper>(
                sp => new Mapper(
                    sp.GetRequiredService<IConfigurationProvider>(),
                    sp.GetService)
            );
        }
    }
}
