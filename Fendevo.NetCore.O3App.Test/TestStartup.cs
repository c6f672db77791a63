/*
 * Startup class for the test host built in TestStartupFixture. Its constructor receives the
 * configuration assembled there. ConfigureServices adds HTTP clients, options, logging, trace ID
 * and data-source services bound to that configuration. Configure adds no middleware.
 */
using System;
using Fendevo.NetCore.O3App.Infrastructure;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Test
{
    public class TestStartup
    {
        public IConfiguration Configuration { get; }

        public TestStartup(IConfiguration configuration)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public void Configure(IApplicationBuilder app)
        {
        }
        public void ConfigureServices(IServiceCollection services)
        {
            // Each extension returns the collection, which allows the chain; the data source reads
            // its settings from Configuration.
            services.AddHttpClient()
                    .AddOptions()
                    .AddCustomHttpClient()
                    .AddSkynetLogger()
                    .AddTraceId()
                    .AddDataSource(builder => builder.UseConfiguration(Configuration));

            services.AddDataSource(builder => builder.UseConfiguration(Configuration));
        }
    }
}
