/*
 * Adds a fixed set of security response headers to every response by registering a callback that
 * runs just before the headers are sent, then passes the request on to the next middleware.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
namespace Fendevo.NetCore.O3App.WebApi
{
    public class CustomResponseHeaderMiddleware
    {
        private readonly RequestDelegate _next;

        public CustomResponseHeaderMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // Headers cannot be changed once the response has started, so they are added in an
            // OnStarting callback rather than after _next returns. The context is passed in as
            // state instead of being captured.
            context.Response.OnStarting(state =>
            {
                var httpContext = (HttpContext)state;
                httpContext.Response.Headers.Add("Strict-Transport-Security", "max-age=31536000");
                httpContext.Response.Headers.Add("X-Content-Type-Options", "nosniff");
                httpContext.Response.Headers.Add("X-Xss-Protection", "1");
                httpContext.Response.Headers.Add("X-Frame-Options", "SAMEORIGIN");
                httpContext.Response.Headers.Add("Content-Security-Policy", "default-src 'self'");
                return Task.CompletedTask;
            }, context);

            await _next(context);
        }
    }
}
