/*
 * Starts one real Kestrel web host on a free random localhost port for the test collection and
 * keeps it running until Dispose. Default settings are put in an in-memory dictionary first,
 * because the configuration callback reads them while Build runs. JSON files from the working
 * directory and its TestDatas folder are layered on top. Services come from
 * ServiceRegister.RegisteServices and TestStartup, Serilog writes to a rolling file, and tests
 * read the container and base URL once Start has run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Fendevo.NetCore.O3App.Infrastructure;
using Fendevo.NetCore.O3App.Shared;
using Serilog;
using Serilog.Events;

using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using AutoMapper;

namespace Fendevo.NetCore.O3App.Test
{
    public class TestStartupFixture : IDisposable
    {
        private readonly IWebHost server;
        public IServiceProvider Services { get; }

        public string ServiceBaseUrl { get; }

        public TestStartupFixture()
        {
            // This must come before Build, because ConfigureAppConfiguration copies defaultConfigs
            // during Build.
            SetDefaultConfigs();

            server = WebHost.CreateDefaultBuilder()
                            .UseUrls($"http://localhost:{GetRandomPort()}")
                            .ConfigureAppConfiguration(ConfigureAppConfiguration)
                            .ConfigureServices(ServiceRegister.RegisteServices)
                            .UseSerilog(UseSkynetLogger)
                            .UseKestrel()
                            .UseStartup<TestStartup>()
                            .Build();

            // Addresses are read after Start so they show what Kestrel actually bound, and the
            // first one is used.
            server.Start();
            var addresses = server.ServerFeatures.Get<IServerAddressesFeature>();
            var hostAddress = addresses.Addresses.First();

            Services = server.Services;
            ServiceBaseUrl = hostAddress + "/api/";

            Initialize();
        }

        private static readonly Random Random = new Random();

        private void ConfigureAppConfiguration(WebHostBuilderContext context, IConfigurationBuilder builder)
        {
            // Later sources override earlier ones: the defaults, then environment variables, then
            // the optional appsetting.json, then each TestDatas file.
            builder.SetBasePath(Directory.GetCurrentDirectory())
                   .AddInMemoryCollection(defaultConfigs)
                   .AddEnvironmentVariables()
                   .AddJsonFile("appsetting.json", true, true);

            // The path is relative to the working directory. If TestDatas is missing,
            // EnumerateFiles throws and the fixture cannot be built.
            var jsonFileNames = Directory.EnumerateFiles(Path.Combine(".", "TestDatas"), "*.json", SearchOption.TopDirectoryOnly);

            if (jsonFileNames.NotNullOrEmpty())
            {
                foreach (var item in jsonFileNames)
                {
                    // These files are required (optional: false) and reload when they change.
                    builder.AddJsonFile(item, false, true);
                }
            }
        }

        private void Initialize()
        {
        }

        private Dictionary<string, string> defaultConfigs = new Dictionary<string, string>();

        private void SetDefaultConfigs()
        {
            // LoggerFilters is a static field, set before any instance constructor runs, so it is
            // ready here.
            defaultConfigs.Add("LoggerFilters", LoggerFilters);
            defaultConfigs.Add("DAOKEAPPUK", "fendevo.netcore.O3App");
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Draws a number from 10000 to 65534, since the upper bound of Next is exclusive. It
        /// redraws while that port has an active TCP listener: if 23456 is listening, another
        /// number is drawn.
        /// </summary>
        private static int GetRandomPort()
        {
            var ports = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(p => p.Port).ToList();
            var port = Random.Next(10000, 65535);

            while (ports.Contains(port))
            {
                port = Random.Next(10000, 65535);
            }
            return port;
        }

        private static void UseSkynetLogger(WebHostBuilderContext context, LoggerConfiguration configuration)
        {
            var baseFilePath = "/data/logs/app.log";
            // 1024 * 1024 * 10 = 10,485,760 bytes per file; a full file rolls to a new one, as
            // does each new day, and 640 files are kept.
            long? fileSizeLimitBytes = 1024 * 1024 * 10;
            bool buffered = false;
            bool shared = true;
            TimeSpan? flushToDiskInterval = default;
            bool rollOnFileSizeLimit = true;
            int? retainedFileCountLimit = 640;

            // The filter is built from the host configuration, which holds the LoggerFilters
            // default unless a later source overrides that key.
            configuration.Filter.With(new SkynetLoggerFilter(context.Configuration));
            configuration.Enrich.With(new SkynetEnricher())
                         .WriteTo
                         .File(new SkynetLoggerFormatter(),
                                baseFilePath,
                                restrictedToMinimumLevel: LogEventLevel.Debug,
                                fileSizeLimitBytes: fileSizeLimitBytes,
                                buffered: buffered,
                                shared: shared,
                                flushToDiskInterval: flushToDiskInterval,
                                rollingInterval: RollingInterval.Day,
                                rollOnFileSizeLimit: rollOnFileSizeLimit,
                                retainedFileCountLimit: retainedFileCountLimit);
        }

        /// <summary>
        /// Default for the LoggerFilters key: a JSON array that pairs each category name with a
        /// MinLevel.
        /// </summary>
        private static readonly string LoggerFilters = @"[
    {
        ""Catogery"": ""System"",
        ""MinLevel"": 5
    },
    {
        ""Catogery"": ""Microsoft"",
        ""MinLevel"": 5
    },
    {
        ""Catogery"": ""Fendevo.Apm"",
        ""MinLevel"": 5
    },
    {
        ""Catogery"": ""Fendevo.NetCore.O3App.Services"",
        ""MinLevel"": 1
    },
    {
        ""Catogery"": ""Fendevo.NetCore.O3App.Test"",
        ""MinLevel"": 4
    }
]";
    }
}
