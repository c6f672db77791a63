/*
 * Issues login tokens to anonymous callers over POST, with CORS allowed under the "any" policy.
 * Both token actions take the same path: the model is checked, credentials go to the injected
 * authentication service, and its output message becomes the token field of the reply.
 */
using Fendevo.NetCore.O3App.Domain.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace Fendevo.NetCore.O3App.WebApi.Controllers
{
    [EnableCors("any")]
    public class AuthenticationController : Controller
    {
        /// <summary>
        /// Set once by dependency injection and shared by both token actions.
        /// </summary>
        private readonly IAuthenticateService _authService;

        public AuthenticationController(IAuthenticateService authService)
        {
            _authService = authService;
        }

        [AllowAnonymous]
        [HttpPost]
        public ActionResult RequestToken([FromBody]
            LoginRequest request)
        {
            // A request that fails model binding or validation gets a 400 and never reaches the
            // service.
            if (!ModelState.IsValid)
            {
                return BadRequest("Invalid Request");
            }
            string Fmsg;
            // On success, Fmsg holds the token that is returned as tkn.
            var IsAuthenticated = _authService.IsAuthenticated(request, out Fmsg);
            if (IsAuthenticated)
            {
                return Ok(new { msg = 0, data = new { usr = request.UserName, stype = request.errtype, tkn = Fmsg } });
            }
            else
            {
                // A failed login still returns 200 with msg 0, so callers tell success from
                // failure only by an empty tkn.
                return Ok(new { msg = 0, data = new { usr = request.UserName, stype = request.errtype, tkn = "" } });
            }
        }

        /// <summary>
        /// Same logic and response shape as RequestToken.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public ActionResult FaceRequestToken([FromBody]
            LoginRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest("Invalid Request");
            }
            string Fmsg;
            var IsAuthenticated = _authService.IsAuthenticated(request, out Fmsg);
            if (IsAuthenticated)
            {
                return Ok(new { msg = 0, data = new { usr = request.UserName, stype = request.errtype, tkn = Fmsg } });
            }
            else
            {
                return Ok(new { msg = 0, data = new { usr = request.UserName, stype = request.errtype, tkn = "" } });
            }
        }
        [HttpGet]
        public IActionResult Index()
        {
            return Ok("AuthenticationController");
        }
    }
}
