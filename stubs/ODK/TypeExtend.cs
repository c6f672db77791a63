// Stands in for ODK.WPF.Helper.TypeExtend of the maker's ODK library (not served here): the
// conversion helpers that the services call. ToInt, ToInt64 and Left are called as TypeExtend.X(...), so
// they are plain static methods and add no extension that could clash with the project's own;
// each hands on to the project's Fendevo.Data.TypeExtend.

namespace ODK.WPF.Helper
{
    public static class TypeExtend
    {
        /// <summary>The first length characters of value.</summary>
        public static string Left(string value, int length)
        {
            return value == null ? null : Fendevo.Data.TypeExtend.Left(value, length);
        }

        public static string ToStringEx(this int value)
        {
            return Fendevo.Data.TypeExtend.ToStringEx(value);
        }

        /// <summary>value as int; null, DBNull or text that is no number gives 0.</summary>
        public static int ToInt(object value)
        {
            return Fendevo.Data.TypeExtend.ToInt(value);
        }

        /// <summary>value as long; null, DBNull or text that is no number gives 0.</summary>
        public static long ToInt64(object value)
        {
            return Fendevo.Data.TypeExtend.ToInt64(value);
        }
    }
}
