/*
 * String helpers for null and whitespace tests, default substitution, trimmed comparison and
 * prefix truncation.
 */
namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// 字符串扩展方法
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// 是否为 null 或空串（静态调用：StringExtensions.IsNullOrEmpty(value)）
        /// </summary>
        public static bool IsNullOrEmpty(string value)
        {
            // This is not an extension method, so calling value.IsNullOrEmpty() on a string binds
            // to ObjectExtensions.IsNullOrEmpty in this namespace.
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool NotNullOrWhiteSpace(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// 为 null 或空串时返回默认值
        /// </summary>
        public static string NullOrEmpty2Default(this string value, string defaultValue)
        {
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// 去掉首尾空白后比较是否相等，null 视同空串
        /// </summary>
        public static bool EqualsWithTrim(string value1, string value2)
        {
            // For example, " a " equals "a", and null equals "  ".
            return (value1 ?? string.Empty).Trim() == (value2 ?? string.Empty).Trim();
        }

        /// <summary>
        /// 取左边 length 个字符，截断时追加 suffix；不足时取全部
        /// </summary>
        public static string Left(this string value, int length, string suffix = "")
        {
            // Null is returned unchanged, and text at or under the length gets no suffix.
            // "abcdef".Left(3, "...") gives "abc...", so the output can exceed the length by the
            // suffix. A negative length throws from Substring.
            if (value == null || value.Length <= length)
            {
                return value;
            }
            return value.Substring(0, length) + suffix;
        }
    }
}
