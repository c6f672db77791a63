/*
 * Issues login tokens over HTTP. Both POST actions check the bound request body, pass it to the
 * injected authentication service, and wrap the result in an ErrCode/Data object. ErrCode is 0 on
 * both paths, so callers can tell success from failure only by whether the token is empty. A GET
 * action returns a constant string, and the CORS policy "any" applies to every action.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.Models;
using System;

namespace Fendevo.NetCore.O3App.WebApi.Controllers
{
    [EnableCors("any")]
    public class AuthenticationController : Controller
    {
        private readonly IAuthenticateService _authService;

        public AuthenticationController(IAuthenticateService authService)
        {
            _authService = authService;
        }

        /// <summary>
        /// 获取token
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost]
        public ActionResult RequestToken([FromBody] LoginRequest request)
        {
            // ModelState holds the result of binding and validating the body, so a missing or
            // malformed body returns 400 before the service is called.
            if (!ModelState.IsValid)
            {
                return BadRequest("Invalid Request");
            }

            // The service reports success through its return value and hands back the token
            // through the out parameter. UserName and errtype are echoed back unchanged.
            if (_authService.IsAuthenticated(request, out string token))
            {
              
                return Ok(new
                {
                    ErrCode = 0,
                    Data = new { request.UserName, request.errtype, token }
                });
            }
            else
            {
                // A failed login still returns 200 with ErrCode 0; only the empty token string
                // marks it.
                return Ok(new
                {
                    ErrCode = 0,
                    Data = new { request.UserName, request.errtype, token = "" }
                });
            }
        }

        /// <summary>
        /// 获取token
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost]
        public ActionResult FaceRequestToken([FromBody] LoginRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest("Invalid Request");
            }

            // This follows the same path as RequestToken, with the same service call and the same
            // response shapes.
            if (_authService.IsAuthenticated(request, out string token))
            {
                return Ok(new
                {
                    ErrCode = 0,
                    Data = new { request.UserName, request.errtype, token }
                });
            }
            else
            {
                return Ok(new
                {
                    ErrCode = 0,
                    Data = new { request.UserName, request.errtype, token = "" }
                });
            }
        }

        /// <summary>
        /// 默认欢迎界面
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IActionResult Index()
        {
            return Ok("AuthenticationController");
        }

    }
}
