/*
 * Filters Serilog events by per-category minimum levels, read as a JSON array from the
 * "LoggerFilters" configuration key and cached in memory for five minutes, so edits take effect
 * within that window.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Fendevo.NetCore.O3App.Shared;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    public class SkynetLoggerFilter : ILogEventFilter
    {
        private const string SkynetLoggerFilterOptionKey = "LoggerFilters";

        private readonly IConfiguration configuration;
        private readonly int defaultLogLevel = LogEventLevel.Verbose.ToInt32();
        private readonly IMemoryCache memoryCache = new MemoryCache(new MemoryCacheOptions());

        public SkynetLoggerFilter(IConfiguration configuration)
        {
            this.configuration = Guard.ArgumentNotNull(configuration, nameof(configuration));
        }

        public bool IsEnabled(LogEvent logEvent)
        {
            var loggerFilterOptions = GetCachedSkynetLoggerFilterOptions();
            // With no usable options every event passes.
            if (loggerFilterOptions.IsNullOrEmpty())
            {
                return true;
            }

            var logEventLevel = logEvent.Level.ToInt32();

            logEvent.Properties.TryGetValue("SourceContext", out var sourceContext);

            if (sourceContext is ScalarValue scalarValue
                && scalarValue.Value is string category)
            {
                // The first option whose Catogery is a case-insensitive prefix of the source
                // context wins, so config order matters: with "App" listed before "App.Orders",
                // "App.Orders.Service" uses the "App" level.
                var filter = loggerFilterOptions.FirstOrDefault(opt => category.StartsWith(opt.Catogery, StringComparison.OrdinalIgnoreCase));

                // With no matching option the bound is Verbose, the lowest Serilog level, so the
                // event passes.
                return logEventLevel >= (filter?.MinLevel ?? defaultLogLevel);
            }

            return true;
        }

        private List<SkynetLoggerFilterOption> GetCachedSkynetLoggerFilterOptions()
        {
            if (!memoryCache.TryGetValue(SkynetLoggerFilterOptionKey, out List<SkynetLoggerFilterOption> options))
            {
                options = GetSkynetLoggerFilterOptions();

                // Absolute expiry, so configuration is reread at most once per five minutes per
                // filter instance rather than on every event.
                memoryCache.Set(SkynetLoggerFilterOptionKey, options, DateTimeOffset.Now.AddMinutes(5));
            }

            return options;
        }

        private List<SkynetLoggerFilterOption> GetSkynetLoggerFilterOptions()
        {
            var loggerFiltersJson = configuration[SkynetLoggerFilterOptionKey] ?? "[]";

            var loggerFilters = loggerFiltersJson.FromJson<List<SkynetLoggerFilterOption>>();

            // Blank categories are dropped, because an empty prefix would match every source
            // context and override all later options.
            loggerFilters.RemoveAll(opt => opt.Catogery.IsNullOrWhiteSpace());

            return loggerFilters;
        }
    }

    public class SkynetLoggerFilterOption
    {
        public string Catogery { get; set; }

        public int MinLevel { get; set; }
    }
}
