/*
 * Date helpers over strings parsed with DateTime.TryParse in the current culture.
 */
using System;

namespace Fendevo.NetCore.O3App.Shared.Utils
{
    /// <summary>
    /// 日期字符串检查
    /// </summary>
    public static class CheckDateTime
    {
        /// <summary>
        /// 字符串能否解析为日期
        /// </summary>
        public static bool IsDate(this string value)
        {
            return DateTime.TryParse(value, out _);
        }

        /// <summary>
        /// 按日期比较两个字符串：小于、等于、大于分别返回负数、0、正数；不能解析的按 DateTime.MinValue 比较
        /// </summary>
        public static int CompareTime(this string value1, string value2)
        {
            DateTime.TryParse(value1, out var time1);
            DateTime.TryParse(value2, out var time2);
            // Two unparsable strings compare equal, and an unparsable string sorts before any
            // valid date.
            return DateTime.Compare(time1, time2);
        }

        /// <summary>
        /// 两个日期之间的分钟数（结束减开始）；任一个不能解析为日期时为 0
        /// </summary>
        public static decimal CalculateMaintTime(object start, object end)
        {
            if (!DateTime.TryParse(start?.ToString(), out var startTime) || !DateTime.TryParse(end?.ToString(), out var endTime))
                return 0;
            // Example: "08:00" to "09:30" gives 90, and an end before the start gives a negative
            // count. Inputs are parsed from their ToString text, so null counts as unparsable.
            return (decimal)(endTime - startTime).TotalMinutes;
        }
    }
}
