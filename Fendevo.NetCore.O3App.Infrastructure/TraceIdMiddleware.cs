/*
 * Gives every request a trace id, taken from the configured header or generated, and publishes it
 * for the rest of the request through the trace context factory and accessor. It can also
 * overwrite HttpContext.TraceIdentifier and echo the id in a response header.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    public class TraceIdMiddleware
    {
        private readonly RequestDelegate next;
        private readonly TraceIdOptions options;
        private readonly ITraceContextAccessor traceContextAccessor;

        public TraceIdMiddleware(RequestDelegate next, IOptions<TraceIdOptions> options, ITraceContextAccessor traceContextAccessor)
        {
            this.next = next ?? throw new ArgumentNullException(nameof(next));
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
            this.traceContextAccessor = traceContextAccessor ?? throw new ArgumentNullException(nameof(traceContextAccessor));
        }

        /// <summary>
        /// The factory is an Invoke parameter, so it is resolved from the request's services on
        /// each call, while the constructor's dependencies live as long as the middleware.
        /// </summary>
        public async Task Invoke(HttpContext context, ITraceContextFactory traceContextFactory)
        {
            var traceId = GetTraceId(context);

            if (options.UpdateTraceIdentifier) context.TraceIdentifier = traceId;

            traceContextFactory.Create(traceId, options.Header);

            if (options.IncludeInResponse)
            {
                // OnStarting runs just before the headers are sent; the id is not added when the
                // application has already set that header.
                context.Response.OnStarting(() =>
                {
                    if (!context.Response.Headers.ContainsKey(options.Header))
                    {
                        context.Response.Headers.Add(options.Header, traceId);
                    }

                    return Task.CompletedTask;
                });
            }

            await next(context);

            // Clears the accessor's TraceContext once the rest of the pipeline has completed.
            traceContextFactory.Dispose();
        }

        private StringValues GetTraceId(HttpContext context)
        {
            var idInHeader = context.Request.Headers.TryGetValue(options.Header, out StringValues idFromHeader);

            return RequiresGenerationOfTraceId(idInHeader, idFromHeader) ? GenerateTraceId(context.TraceIdentifier) : idFromHeader;
        }

        private static bool RequiresGenerationOfTraceId(bool idInHeader, StringValues idFromHeader)
        {
            // A header that is missing, or present but empty, triggers generation.
            return !idInHeader || StringValues.IsNullOrEmpty(idFromHeader);
        }

        private StringValues GenerateTraceId(string traceIdentifier)
        {
            // The id combines an agent id, the current Unix milliseconds and the next value of the
            // shared sequence, which advances on every generated id.
            return new TransactionId(TraceUtility.GenerateAgentId(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), traceContextAccessor.TransactionSequence).ToString();
        }
    }
}
