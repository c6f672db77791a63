/*
 * Checks the authentication controller of the started program: the index answer and the token
 * request. Login is a local function that posts the user, the password and the test database alias
 * as JSON, then returns the errtype and token fields of the answer's data.
 */
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fendevo.NetCore.O3App.Test.Jobs
{
    public class AuthenticationControllerTest
    {
        [Fact]
        public void Index_answers_from_the_started_program()
        {
            var answer = ProgramHost.Client().GetStringAsync("Authentication/Index").Result;
            Assert.Equal("AuthenticationController", JsonConvert.DeserializeObject<string>(answer));
        }

        /// <summary>
        /// An unknown user is errtype 1, a wrong password errtype 2; the right password reaches the
        /// licence check, which refuses here: no token in any case.
        /// </summary>
        [Fact]
        public void Login_checks_user_and_password_and_the_licence_refuses()
        {
            TestDb.User("AuthUser");
            const string key = "YOUR_ENCRYPT_KEY";
            // The accepted password is the MD5 of "x", with each byte written as two characters of
            // key chosen by its high and low nibble. For example, byte 0x3A gives key[3] then
            // key[10]. The key has 16 characters, so every nibble from 0 to 15 is a valid index.
            var right = string.Concat(MD5.HashData(Encoding.UTF8.GetBytes("x")).Select(b => $"{key[b >> 4]}{key[b & 15]}"));
            string[] Login(string user, string password)
            {
                var body = new StringContent(JsonConvert.SerializeObject(new { UserID = user, Password = password, DBAias = TestDb.Alias }), Encoding.UTF8, "application/json");
                var data = JObject.Parse(ProgramHost.Client().PostAsync("Authentication/RequestToken", body).Result.Content.ReadAsStringAsync().Result)["data"];
                return new[] { (string)data["errtype"], (string)data["token"] };
            }
            Assert.Equal(new[] { "1", "" }, Login("NoSuchUser", right));
            Assert.Equal(new[] { "2", "" }, Login("AuthUser", "wrong"));
            var licensed = Login("AuthUser", right);
            // The right credentials get past the user and password checks, so errtype must not be
            // 1 or 2 or any of the other listed codes. The token is still empty because the
            // licence check refuses.
            Assert.DoesNotContain(licensed[0], new[] { "1", "2", "3", "4", "8" });
            Assert.Equal("", licensed[1]);
        }
    }
}
