// Stands in for ODK.WPF.Helper.PublicFunction of the maker's ODK library (not served here): the
// JSON text that FileHelper sends to and reads from the AP file server (byte[] as base64).
using Newtonsoft.Json;

namespace ODK.WPF.Helper
{
    public static class PublicFunction
    {
        public static string SerializeObject(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T DeserializeObject<T>(this string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }
}
