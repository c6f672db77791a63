// Stands in for ODK.WPF.Helper.TypeExtend of the maker's ODK library (not served here): the
// conversion helpers that 007 calls. ToInt, ToInt64 and Left are called as TypeExtend.X(...), so
// they are plain static methods and add no extension that could clash with the project's own.
using System;

namespace ODK.WPF.Helper
{
    public static class TypeExtend
    {
        /// <summary>The first length characters of value.</summary>
        public static string Left(string value, int length)
        {
            if (value == null)
                return null;
            return value.Length <= length ? value : value.Substring(0, length);
        }

        public static string ToStringEx(this int value)
        {
            return value.ToString();
        }

        /// <summary>value as int; null, DBNull or text that is no number gives 0.</summary>
        public static int ToInt(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            int result;
            if (value is IConvertible && !(value is string))
                return Convert.ToInt32(value);
            return int.TryParse(value.ToString(), out result) ? result : 0;
        }

        /// <summary>value as long; null, DBNull or text that is no number gives 0.</summary>
        public static long ToInt64(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            long result;
            if (value is IConvertible && !(value is string))
                return Convert.ToInt64(value);
            return long.TryParse(value.ToString(), out result) ? result : 0;
        }
    }
}
