/*
 * Formats an exception as text with Exception.ToString, which gives its type, message, stack trace
 * and any inner exceptions.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.WebApi
{
    /// <summary>
    /// 异常信息格式化：类型、消息、堆栈及内部异常
    /// </summary>
    [MapTo(typeof(IErrorFormatter), ServiceLifetime.Singleton)]
    public class ErrorFormatter : IErrorFormatter
    {
        public string Format(Exception exception)
        {
            return exception.ToString();
        }
    }
}
