/*
 * Logging contract with Debug, Info, Warn, Error and Fatal levels. Each level takes a text or
 * object message, optionally with an exception, plus two free-form filter fields and the caller's
 * member name. The generic form adds only a type parameter, which implementations can use to scope
 * output by type.
 */
using System;
using System.Runtime.CompilerServices;

namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// 日志接口：filter1、filter2 为过滤字段，callerName 默认为调用方法名
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// callerName is filled in by the compiler with the calling member's name unless it is
        /// passed explicitly; the filters default to empty strings.
        /// </summary>
        void Debug(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Debug(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Error(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Error(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        /// <summary>
        /// Error and Fatal both offer exception overloads with either a text or an object message.
        /// </summary>
        void Error(Exception ex, string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Error(Exception ex, object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Fatal(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Fatal(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Fatal(Exception ex, string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Fatal(Exception ex, object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Info(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Info(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Warn(string message, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        void Warn(object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
        /// <summary>
        /// Warn's only exception overload takes an object message.
        /// </summary>
        void Warn(Exception ex, object messageObject, string filter1 = "", string filter2 = "", [CallerMemberName] string callerName = "");
    }

    /// <summary>
    /// 按类型 T 区分模块（命名空间）和类别（类型名）的日志接口
    /// </summary>
    public interface ILogger<T> : ILogger
    {
    }
}
