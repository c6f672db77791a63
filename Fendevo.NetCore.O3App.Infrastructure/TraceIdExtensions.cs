/*
 * Adds TraceIdMiddleware to the pipeline. The default and header overloads build TraceIdOptions
 * and pass them to the options overload, which checks that AddTraceId registered
 * ITraceContextFactory before wiring up the middleware.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;
using System;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    public static class TraceIdExtensions
    {
        public static IApplicationBuilder UseTraceId(this IApplicationBuilder app)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));

            return app.UseTraceId(new TraceIdOptions());
        }

        public static IApplicationBuilder UseTraceId(this IApplicationBuilder app, string header)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));

            return app.UseTraceId(new TraceIdOptions
            {
                Header = header,
            });
        }

        public static IApplicationBuilder UseTraceId(this IApplicationBuilder app, TraceIdOptions options)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // Checked once when the pipeline is built, so a missing AddTraceId fails at startup
            // instead of on the first request.
            var traceContextFactory = app.ApplicationServices.GetService(typeof(ITraceContextFactory));
            if (traceContextFactory == null)
            {
                throw new InvalidOperationException(
                    "Unable to find the required services. You must call the AddTraceId method in ConfigureServices in the application startup code.");
            }

            // Options.Create wraps the options as IOptions for the middleware constructor; the
            // accessor comes from the service container.
            return app.UseMiddleware<TraceIdMiddleware>(Options.Create(options));
        }
    }
}
