using System;
using System.Collections.Generic;
using System.Linq;

namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// 集合扩展方法
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// 集合为 null 或没有元素
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        /// <summary>
        /// 集合不为 null 且有元素
        /// </summary>
        public static bool NotNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return !source.IsNullOrEmpty();
        }

        /// <summary>
        /// 以 separator 连接各元素
        /// </summary>
        public static string ToJoinStr<T>(this IEnumerable<T> source, string separator)
        {
            return string.Join(separator, source);
        }

        /// <summary>
        /// 对每个元素执行 action
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
