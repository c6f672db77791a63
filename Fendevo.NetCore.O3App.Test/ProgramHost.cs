using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

// One test class at a time: the database stand-in's tables carry no keys, so bills submitted
// side by side lock each other's scanned rows and MariaDB answers a deadlock.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Fendevo.NetCore.O3App.Test
{
    /// <summary>
    /// Starts the program itself once (its own Program.Main, Startup and appsettings.json) on a free
    /// loopback port, and signs tokens the way TokenAuthenticationService.IsAuthenticated does.
    /// </summary>
    public static class ProgramHost
    {
        private static readonly Lazy<string> BaseUrl = new Lazy<string>(Start);

        private static string Start()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("urls", $"http://127.0.0.1:{port}");
            var main = typeof(WebApi.Startup).Assembly.EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
            var url = $"http://127.0.0.1:{port}/api/";
            using (var probe = new HttpClient())
            {
                for (var i = 0; i < 300; i++)
                {
                    try
                    {
                        probe.GetAsync(url + "Authentication/Index").Result.EnsureSuccessStatusCode();
                        return url;
                    }
                    catch (AggregateException)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            throw new TimeoutException("The program did not start on " + url);
        }

        /// <summary>A client on the started program; with a user, it carries that user's bearer token.</summary>
        public static HttpClient Client(string userId = null, string userName = null, string dbAlias = "ERP")
        {
            var client = new HttpClient { BaseAddress = new Uri(BaseUrl.Value) };
            if (userId != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(userId, userName ?? userId, dbAlias));
            }
            return client;
        }

        private static string Token(string userId, string userName, string dbAlias)
        {
            var settings = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build().GetSection("tokenManagement");
            var claims = new[]
            {
                new Claim(ClaimTypes.Name, userId),
                new Claim(ClaimTypes.UserData, "{\"UserName\": \"" + userName + "\",\"DBaias\": \"" + dbAlias + "\"}")
            };
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings["secret"]));
            var jwtToken = new JwtSecurityToken(settings["issuer"], settings["audience"], claims,
                expires: DateTime.Now.AddMinutes(10), signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(jwtToken);
        }
    }
}
