/*
 * Declares validation of a LoginRequest and a JObject user lookup by userId and dbAias.
 */
using Fendevo.NetCore.O3App.Domain.Models;
using Newtonsoft.Json.Linq;
namespace Fendevo.NetCore.O3App.WebApi
{
    public interface IUserService
    {
        bool IsValid(LoginRequest req);
        JObject GetUser(string userId, string dbAias);
    }
}
