/*
 * Declares a credential check that returns a token through an out parameter.
 */
using Fendevo.NetCore.O3App.Domain.Models;

namespace Fendevo.NetCore.O3App.WebApi
{
    public interface IAuthenticateService
    {
        bool IsAuthenticated(LoginRequest request, out string token);
    }
}
