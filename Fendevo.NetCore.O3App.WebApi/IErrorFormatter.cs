/*
 * Contract for turning an exception into a text message.
 */
using System;

namespace Fendevo.NetCore.O3App.WebApi
{
    /// <summary>
    /// 异常信息格式化
    /// </summary>
    public interface IErrorFormatter
    {
        string Format(Exception exception);
    }
}
