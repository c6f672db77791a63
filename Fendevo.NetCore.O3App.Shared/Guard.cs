/*
 * Argument and condition checks that throw on failure. The argument checks return their input, so
 * they can be used inline in assignments such as constructor field initialisation.
 */
using System;

namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// 参数及条件检查
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// 参数为 null 时抛出 ArgumentNullException，否则返回该参数
        /// </summary>
        public static T ArgumentNotNull<T>(this T argument, string argumentName)
        {
            // For non-nullable value types this comparison is never true, so they always pass
            // unchanged.
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
            return argument;
        }

        /// <summary>
        /// 字符串参数为 null、空或空白时抛出异常，否则返回该参数
        /// </summary>
        public static string ArgumentNotNullOrWhiteSpace(this string argument, string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
            if (string.IsNullOrWhiteSpace(argument))
            {
                // Reached only for empty or whitespace-only text; null was already reported as
                // ArgumentNullException.
                throw new ArgumentException(argumentName + " cannot be empty or white space.", argumentName);
            }
            return argument;
        }

        /// <summary>
        /// 条件成立时抛出以 message 构造的 TException
        /// </summary>
        public static void For<TException>(Func<bool> predicate, string message) where TException : Exception
        {
            if (predicate())
            {
                // The predicate is evaluated once. TException needs a public constructor that
                // takes one string; otherwise Activator throws MissingMethodException instead.
                throw (TException)Activator.CreateInstance(typeof(TException), message);
            }
        }
    }
}
