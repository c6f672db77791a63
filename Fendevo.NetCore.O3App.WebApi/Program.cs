/*
 * Starts the web API. It first raises the thread pool's minimum worker and I/O thread counts. It
 * then builds and runs a web host that registers services, layers JSON configuration over
 * environment variables, sends logging through Serilog to rolling files and uses Startup for the
 * request pipeline. Run blocks until the host shuts down.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Infrastructure;
using Serilog;
using Serilog.Events;

namespace Fendevo.NetCore.O3App.WebApi
{
    class Program
    {
        static void Main(string[] args)
        {
            #region 线程设置
            // The maximum counts are only printed. The minimums read next are multiplied by 8, so
            // a machine whose minimum is 4 worker threads gets 32. The pool can then create that
            // many threads on demand without its gradual injection delay.
            ThreadPool.GetMaxThreads(out var workerThreads, out var ioThreads);
            Console.WriteLine("MaxThreads \t workerThreads:{0} \t ioThreads:{1}", workerThreads, ioThreads);
            ThreadPool.GetMinThreads(out workerThreads, out ioThreads);
            workerThreads = workerThreads * 8;
            ioThreads = ioThreads * 8;
            ThreadPool.SetMinThreads(workerThreads, ioThreads);
            Console.WriteLine("MinThreads \t workerThreads:{0} \t ioThreads:{1}", workerThreads, ioThreads);
            #endregion


            new HostBuilder()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder
                    .ConfigureServices(ServiceRegister.RegisteServices)
                    .ConfigureAppConfiguration(ConfigureAppConfiguration)
                    .UseSerilog(UseSkynetLogger)
                    .UseStartup<Startup>();
                    
                })
                .UseContentRoot(Directory.GetCurrentDirectory())
                .Build().Run();
                
        }
        private static void UseSkynetLogger(WebHostBuilderContext context, LoggerConfiguration configuration)
        {
            // The path contains the hosting environment name, so with environment Production the
            // logs go to /data/logs/skynet-Production/logs/app.log.
            string logFile = "/data/logs/skynet-" + context.HostingEnvironment.EnvironmentName+"/logs/"+ "app.log";
            // Events at every level down to Verbose are captured, except those from System and
            // Microsoft sources, which must be Error or above.
            configuration.MinimumLevel.Verbose()
                .MinimumLevel.Override("System", LogEventLevel.Error)
                .MinimumLevel.Override("Microsoft", LogEventLevel.Error)
                ;
            // Each file is capped at 1024*1024*100 = 104,857,600 bytes. A new file starts each day
            // and whenever the cap is reached, at most 640 files are kept, and shared lets several
            // processes write to the same file.
            configuration
                .Filter.With(new SkynetLoggerFilter(context.Configuration))
                .Enrich.With(new SkynetEnricher())
                .WriteTo.File(
                    new SkynetLoggerFormatter(),
                    logFile,
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    fileSizeLimitBytes: 1024 * 1024 * 100,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 640);
        }
        private static void ConfigureAppConfiguration(WebHostBuilderContext context, IConfigurationBuilder builder)
        {
            var currentEnvironment = context.HostingEnvironment.EnvironmentName;
            // Sources added later override earlier ones, so appsettings.json overrides environment
            // variables and the optional appsettings.{environment}.json overrides both. The base
            // file must exist, and both files are reloaded when they change on disk.
            builder.AddEnvironmentVariables()
                    .SetBasePath(Directory.GetCurrentDirectory())
                    .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                    .AddJsonFile($"appsettings.{currentEnvironment}.json", true, true);

        }
    }
}
