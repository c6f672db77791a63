using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    /// <summary>
    /// Calls a route and reads its JSON answer with every property name in lower case, whatever
    /// casing the program's serializer settings give.
    /// </summary>
    internal static class HostHttp
    {
        public static JToken Get(HttpClient client, string url)
        {
            return Lower(JToken.Parse(client.GetStringAsync(url).Result));
        }

        public static JToken Post(HttpClient client, string url, object body)
        {
            var content = new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return Lower(JToken.Parse(client.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result));
        }

        /// <summary>Sets a row of SYS_DEPARAMETERS or SYS_PARAMETERS without a moment where it is missing.</summary>
        public static void Parameter(string table, string number, string value)
        {
            TestDb.Run("UPDATE " + table + " SET FVALUE=@p1 WHERE FNUMBER=@p0", number, value);
            TestDb.Run("INSERT INTO " + table + " (FNUMBER,FVALUE) SELECT @p0,@p1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM " + table + " WHERE FNUMBER=@p0)", number, value);
        }

        /// <summary>The AP file server stand-in (stubs/apserver) the file jobs go through.</summary>
        public static string FileServerUrl => "http://127.0.0.1:" + (System.Environment.GetEnvironmentVariable("APSERVER_PORT") ?? "5081");

        private static JToken Lower(JToken token)
        {
            switch (token)
            {
                case JObject o:
                    return new JObject(o.Properties().Select(p => new JProperty(p.Name.ToLowerInvariant(), Lower(p.Value))));
                case JArray a:
                    return new JArray(a.Select(Lower));
                default:
                    return token;
            }
        }
    }
}
