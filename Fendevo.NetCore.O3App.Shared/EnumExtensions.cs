/*
 * Enum helpers that give the numeric value and a display text taken from DescriptionAttribute.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// 枚举扩展方法
    /// </summary>
    public static class EnumExtensions
    {
        public static int ToInt32(this Enum value)
        {
            // Throws OverflowException when the underlying value does not fit in an int.
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// 枚举值的 Description 特性文本，没有时为枚举名
        /// </summary>
        public static string GetDesc(this Enum value)
        {
            var name = value.ToString();
            // Combined flags or undefined values have no matching field, so their ToString text,
            // such as "A, B" or "5", is returned.
            var field = value.GetType().GetField(name);
            var description = field?.GetCustomAttribute<DescriptionAttribute>();
            return description?.Description ?? name;
        }
    }
}
