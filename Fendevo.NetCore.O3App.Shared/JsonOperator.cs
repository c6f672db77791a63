/*
 * Thin Newtonsoft.Json wrappers using default settings; JsonDeserialize and FromJson behave
 * identically.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// JSON 序列化与反序列化
    /// </summary>
    public static class JsonOperator
    {
        public static string JsonSerialize(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T JsonDeserialize<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// 取 JSON 对象中 propertyName 属性的值（文本形式），没有该属性时为 null
        /// </summary>
        public static string SerializeObject(this string json, string propertyName)
        {
            // Parses the whole text as an object, so arrays or invalid JSON throw. A string
            // property yields its raw text, and a nested object yields its JSON.
            return JObject.Parse(json)[propertyName]?.ToString();
        }

        public static T FromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
