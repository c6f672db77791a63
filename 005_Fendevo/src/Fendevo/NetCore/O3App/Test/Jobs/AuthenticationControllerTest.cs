using System.Net;
using Newtonsoft.Json;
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
    }
}
