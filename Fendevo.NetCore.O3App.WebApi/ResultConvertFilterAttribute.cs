/*
 * Rewrites any ObjectResult produced by an action into a JsonResult that carries the same Value,
 * so the body is serialized as JSON instead of being chosen by content negotiation.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Fendevo.NetCore.O3App.WebApi
{
    /// <summary>
    /// 将FAO返回的ObjectResult转成JsonResult
    /// </summary>
    public class ResultConvertFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(ActionExecutedContext context)
        {
            if (context.Result is ObjectResult)
            {
                // Only Value is copied, so a StatusCode or content types set on the ObjectResult
                // are not carried into the JsonResult.
                context.Result = new JsonResult((context.Result as ObjectResult).Value);
            } 
            base.OnActionExecuted(context);
        }
        public override void OnResultExecuting(ResultExecutingContext context)
        {
            if (context.Result is ObjectResult)
            {
                context.Result = new JsonResult((context.Result as ObjectResult).Value);
            } 
            base.OnResultExecuting(context);
        }

        
        public override Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            if (context.Result is ObjectResult)
            {
                // The base async method calls OnResultExecuting before invoking next. At that
                // point the result is already a JsonResult, so the check there does nothing more.
                context.Result = new JsonResult((context.Result as ObjectResult).Value);
            }
           return base.OnResultExecutionAsync(context, next); 
        }
    }
}
