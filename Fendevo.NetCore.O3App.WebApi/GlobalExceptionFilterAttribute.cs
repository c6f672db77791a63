/*
 * Catches exceptions thrown by MVC actions and writes the formatted exception to standard error
 * and to the logger. It then replaces the failed result with an HTTP 500 response whose
 * BaseResponse message includes the exception's own Message text.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi
{
    /// <summary>
    /// 全局异常捕获处理
    /// </summary>
    public sealed class GlobalExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public IErrorFormatter ErrorFormatter { get; }

        public ILogger Logger;

        public GlobalExceptionFilterAttribute(IErrorFormatter errorFormatter, ILogger<GlobalExceptionFilterAttribute> logger)
        {
            ErrorFormatter = errorFormatter ?? throw new ArgumentNullException(nameof(errorFormatter));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public override Task OnExceptionAsync(ExceptionContext context)
        {
            Console.Error.WriteLine("系统出现异常：" + Environment.NewLine + ErrorFormatter.Format(context.Exception));
            Logger.Error(context.Exception, ErrorFormatter.Format(context.Exception), context.ActionDescriptor.DisplayName, context.Exception.GetType().Name, "OnExceptionAsync");
            var response = new BaseResponse
            {
                Message = "系统出现异常：" + context.Exception.Message + "，请联系管理员。"
            };
            // Assigning Result makes MVC treat the exception as handled, so the client receives
            // this 500 body instead of the exception propagating further.
            context.Result = new ObjectResult(response) { StatusCode = StatusCodes.Status500InternalServerError };
            
            return HandleExceptionAsync(context);
        }
        private Task HandleExceptionAsync(ExceptionContext context)
        {
            // The base implementation only calls the synchronous OnException hook and returns a
            // completed task.
            return base.OnExceptionAsync(context);
        }
    }
}
