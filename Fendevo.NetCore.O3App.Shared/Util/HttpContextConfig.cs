/*
 * Gives static access to the HttpContext of the current request.
 */
using Microsoft.AspNetCore.Http;

namespace Fendevo.NetCore.O3App.Shared.Util
{
    /// <summary>
    /// 当前请求的 HttpContext（需注册 IHttpContextAccessor：services.AddHttpContextAccessor()）
    /// </summary>
    public static class HttpContextConfig
    {
        /// <summary>
        /// HttpContextAccessor keeps the context in a static AsyncLocal, so this private instance
        /// sees what the registered accessor set; outside a request the context is null.
        /// </summary>
        private static readonly IHttpContextAccessor accessor = new HttpContextAccessor();

        public static HttpContext Current => accessor.HttpContext;
    }
}
