/*
 * Extension methods turn loosely typed values, such as database cells, into strings, numbers,
 * booleans and dates, and return a default instead of throwing for null or DBNull. ToInt32,
 * ToInt64 and the numeric branch of ToBoolean all go through ToDecimal, which parses strings with
 * the invariant culture. ToInt32 and ToInt64 then truncate toward zero. The string helpers go
 * through ToStringEx first, so they treat a null string as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Fendevo.Data
{
    /// <summary>
    /// 类型转换扩展：null、DBNull 和无法转换的值取类型的默认值
    /// </summary>
    public static class TypeExtend
    {
        /// <summary>
        /// 转为字符串，null 和 DBNull 为空串
        /// </summary>
        public static string ToStringEx(this object obj)
        {
            // Database cells hold DBNull.Value for SQL NULL, so it is treated the same as null.
            if (obj == null || obj is DBNull)
                return "";
            return obj.ToString();
        }

        /// <summary>
        /// 按格式转为日期字符串，YMD 为 yyyy-MM-dd；null 为空串
        /// </summary>
        public static string ToStringEx(this DateTime? obj, string format)
        {
            // Any format other than "YMD" goes to DateTime.ToString as written and uses the
            // current culture.
            if (!obj.HasValue)
                return "";
            return obj.Value.ToString(format == "YMD" ? "yyyy-MM-dd" : format);
        }

        /// <summary>
        /// A null string becomes "" before ToUpper, which follows the current culture.
        /// </summary>
        public static string ToUpperEx(this string obj)
        {
            return obj.ToStringEx().ToUpper();
        }

        /// <summary>
        /// As an extension method, this can be called on a null reference without throwing.
        /// </summary>
        public static bool IsNullOrEmpty(this string obj)
        {
            return string.IsNullOrEmpty(obj);
        }

        /// <summary>
        /// 取左边 length 个字符，不足时取全部
        /// </summary>
        public static string Left(this string obj, int length)
        {
            string s = obj.ToStringEx();
            // A negative length reaches Substring and throws ArgumentOutOfRangeException.
            return s.Length <= length ? s : s.Substring(0, length);
        }

        /// <summary>
        /// 从 startIndex 起取 length 个字符（isByte 为 true 时按 UTF-8 字节数计，不拆开字符），超出部分不取
        /// </summary>
        public static string SubStringEx(this string obj, int startIndex, int length, bool isByte = false)
        {
            string s = obj.ToStringEx();
            if (!isByte)
            {
                // Character mode returns "" when startIndex is past the end or length is not
                // positive, and cuts length short at the end; for example, "abcdef" with
                // startIndex 4 and length 5 gives "ef". A negative startIndex makes Substring
                // throw.
                if (startIndex >= s.Length || length <= 0)
                    return "";
                return s.Substring(startIndex, Math.Min(length, s.Length - startIndex));
            }
            // Byte mode walks every character and keeps a running UTF-8 byte offset. A character
            // is kept only if it starts at or after startIndex and ends within startIndex+length,
            // so a multi-byte character that crosses either edge is dropped. For example, "a中b"
            // with startIndex 0 and length 3 gives "a", because 中 needs bytes 1 to 3 and would end
            // at offset 4.
            StringBuilder sb = new StringBuilder();
            int bytes = 0;
            foreach (char c in s)
            {
                int n = Encoding.UTF8.GetByteCount(c.ToString());
                if (bytes >= startIndex && bytes + n <= startIndex + length)
                    sb.Append(c);
                bytes += n;
            }
            return sb.ToString();
        }

        public static decimal ToDecimal(this object obj)
        {
            if (obj == null || obj is DBNull)
                return 0;
            // NumberStyles.Any with the invariant culture accepts group separators and signs; for
            // example, "1,234.5" gives 1234.5. Any string that does not parse gives 0.
            if (obj is string s)
                return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
            // Other types go through IConvertible; for example, true gives 1. If Convert throws,
            // the object's ToString is parsed before falling back to 0.
            try
            {
                return Convert.ToDecimal(obj, CultureInfo.InvariantCulture);
            }
            catch
            {
                return decimal.TryParse(obj.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
            }
        }

        public static int ToInt(this object obj)
        {
            return ToInt32(obj);
        }

        public static int ToInt32(this object obj)
        {
            // Truncation drops the fraction toward zero, so 2.9 gives 2 and -2.9 gives -2. A value
            // outside the Int32 range throws OverflowException.
            return decimal.ToInt32(decimal.Truncate(ToDecimal(obj)));
        }

        public static long ToInt64(this object obj)
        {
            // Truncates in the same way, but a value outside the Int64 range throws
            // OverflowException.
            return decimal.ToInt64(decimal.Truncate(ToDecimal(obj)));
        }

        /// <summary>
        /// 转为布尔：true/Y/非0数字为真
        /// </summary>
        public static bool ToBoolean(this object obj)
        {
            if (obj == null || obj is DBNull)
                return false;
            if (obj is bool b)
                return b;
            // Matching ignores case and surrounding spaces, so " y " and "True" are true.
            string s = obj.ToString().Trim().ToUpper();
            if (s == "TRUE" || s == "Y")
                return true;
            // Other text is read as a number, so "1" and "0.5" are true, while "N", "false" and
            // "abc" are false because ToDecimal gives 0 for them.
            return ToDecimal(obj) != 0;
        }

        /// <summary>
        /// 转为日期，null、空串和无法转换的值为 null
        /// </summary>
        public static DateTime? ToDateTime(this object obj)
        {
            if (obj == null || obj is DBNull)
                return null;
            if (obj is DateTime dt)
                return dt;
            // Parsing uses the current culture, which decides how ambiguous day and month order is
            // read.
            if (DateTime.TryParse(obj.ToString(), out DateTime d))
                return d;
            return null;
        }

        /// <summary>
        /// 用分隔符连接
        /// </summary>
        public static string ToJoinStr(this IEnumerable<string> list, string separator)
        {
            // A null list throws ArgumentNullException, and null items are joined as empty
            // strings.
            return string.Join(separator, list);
        }
    }
}
