/*
 * General object helpers: an emptiness test, JSON serialization and deep copying, and a test for
 * simple versus complex types.
 */
using System;
using Newtonsoft.Json;

namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// 对象扩展方法
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// 为 null、DBNull、空串或值类型的默认值（如 FirstOrDefault 未找到的 KeyValuePair）
        /// </summary>
        public static bool IsNullOrEmpty(this object value)
        {
            // Any value type holding its default counts as empty: 0, false, Guid.Empty and
            // DateTime.MinValue all return true, while whitespace strings do not.
            return value == null || value is DBNull || (value is string text && text.Length == 0)
                || (value.GetType().IsValueType && value.Equals(Activator.CreateInstance(value.GetType())));
        }

        /// <summary>
        /// 序列化为 JSON 字符串
        /// </summary>
        public static string ToJson(this object value, JsonSerializerSettings settings = null)
        {
            return JsonConvert.SerializeObject(value, settings);
        }

        /// <summary>
        /// 经 JSON 序列化再反序列化得到的深拷贝
        /// </summary>
        public static T CreateDeepCopy<T>(this T value)
        {
            // Only what Newtonsoft.Json serializes survives the round trip, so non-public state is
            // lost; null yields default.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// 是否为复杂类型（非基元、枚举、字符串、decimal、日期时间、Guid 及其可空类型）
        /// </summary>
        public static bool IsComplexType(this Type type)
        {
            // Nullable types are unwrapped first, so int? counts as simple just like int; arrays
            // and other classes count as complex.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return !(type.IsPrimitive
                || type.IsEnum
                || type == typeof(string)
                || type == typeof(decimal)
                || type == typeof(DateTime)
                || type == typeof(DateTimeOffset)
                || type == typeof(TimeSpan)
                || type == typeof(Guid));
        }
    }
}
