/*
 * Puts IdempotentAttributeFilter on an action through TypeFilterAttribute, which builds a new
 * filter for each use.
 */
using Microsoft.AspNetCore.Mvc;

namespace Fendevo.NetCore.O3App.WebApi.Filters
{
    /// <summary>
    /// 幂等性标记：每次请求创建一个 IdempotentAttributeFilter
    /// </summary>
    public class IdempotentAttribute : TypeFilterAttribute
    {
        /// <summary>
        /// The filter's IMemoryCache constructor argument is resolved from services.
        /// </summary>
        public IdempotentAttribute() : base(typeof(IdempotentAttributeFilter))
        {
        }
    }
}
