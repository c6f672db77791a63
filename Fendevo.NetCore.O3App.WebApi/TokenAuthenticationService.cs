/*
 * Issues JWTs on login and reads them back into a full LoginRequest. IsAuthenticated checks the
 * request through IUserService and signs a token with the user id as the Name claim, and the user
 * name and database alias as a JSON UserData claim. GetLoinInfo decodes those claims and opens an
 * APPServerContext with the alias and id. It then fills the remaining fields from the login-user
 * row and the operator tables.
 */
using System;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.WebApi.Model;
namespace Fendevo.NetCore.O3App.WebApi
{
    [MapTo(typeof(IAuthenticateService), ServiceLifetime.Transient)]
    public class TokenAuthenticationService : IAuthenticateService
    {
        private readonly IUserService _userService;
        private readonly TokenManagement _tokenManagement;

        public TokenAuthenticationService(IUserService userService, IOptions<TokenManagement> tokenManagement)
        {
            _userService = userService;
            _tokenManagement = tokenManagement.Value;
        }
        
        public bool IsAuthenticated(LoginRequest request, out string token)
        {
            // Callers always get a non-null token; it stays empty when validation fails.
            token = string.Empty;
            if (!_userService.IsValid(request)){
                return false;
            }
            // The UserData JSON is built by string concatenation; its keys UserName and DBaias
            // must match the names GetLoinInfo reads back.
            var claims = new[]
            {
                new Claim(ClaimTypes.Name,request.UserID),
                new Claim(ClaimTypes.UserData, "{\"UserName\": \"" + request.UserName + "\",\"DBaias\": \"" + request.DBAias + "\"}")
            };
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_tokenManagement.Secret));
            var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

            // Expiry is DateTime.Now plus AccessExpiration minutes; for example, 30 makes the
            // token expire half an hour after login.
            var jwtToken = new JwtSecurityToken(
                _tokenManagement.Issuer,
                _tokenManagement.Audience,
                claims,
                expires: DateTime.Now.AddMinutes(_tokenManagement.AccessExpiration),
                signingCredentials: creds);
            token = new JwtSecurityTokenHandler().WriteToken(jwtToken);
            return true;
        }

        /// <summary>
        /// 系统登陆信息转换为实体
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        public static LoginRequest GetLoinInfo(string Token)
        {
            // ReadJwtToken only decodes the token; First throws when the Name or UserData claim is
            // absent.
            var jwttoken= new JwtSecurityTokenHandler().ReadJwtToken(Token);
            LoginRequest req = new LoginRequest();
            req.UserID = jwttoken.Claims.First(o => o.Type == ClaimTypes.Name).Value;
            dynamic UserInfo = JsonConvert.DeserializeObject<dynamic>(jwttoken.Claims.First(o => o.Type == ClaimTypes.UserData).Value);
            req.UserName = UserInfo.UserName;
            req.DBAias = UserInfo.DBaias;
            // The context is built from the alias and user id carried in the token, so both
            // queries run in the context that alias selects.
            using (APPServerContext context = new APPServerContext(req.DBAias, req.UserID))
            {
                var userParameter = context.CreateParameter("@UserId", req.UserID);
                // Rows[0] throws when the user id has no row in SYS_LOGINUSER; the id is passed as
                // a parameter rather than placed in the SQL text.
                DataRow dtUser = context.Database.SqlQuery($"SELECT * FROM dbo.SYS_LOGINUSER WHERE USER_ID={userParameter.ParameterName}", userParameter).Rows[0];
                req.PAType = dtUser["PATYPE"].ToStringEx();
                req.PAID = dtUser["PA_ID"].ToStringEx();
                req.IsPDA = dtUser["IS_PDA"].ToBoolean();
                req.EMAIL = dtUser["EMAIL"].ToStringEx();
                req.ERPID = dtUser["ERPID"].ToStringEx();
                req.ISDEFAULT = dtUser["ISDEFAULT"].ToBoolean();
                req.CARDID = dtUser["CARDID"].ToStringEx();
                req.DOMAINUSER = dtUser["DOMAINUSER"].ToStringEx();
                req.LASTLOGINTIME = dtUser["LASTLOGINTIME"].ToStringEx();
                // A database NULL gives a null PHOTO; any other value is cast directly to byte[].
                req.PHOTO = dtUser["PHOTO"] == DBNull.Value ? null : (byte[])dtUser["PHOTO"];
                var paIdParameter = context.CreateParameter("@PaId", req.PAID);
                DataTable dt = context.Database.SqlQuery($@"SELECT
                   	   T1.FOPERATORTYPE,
                       T2.FDETAILID
                   FROM    dbo.T_BD_OPERATOR T1
                       LEFT JOIN dbo.T_BD_OPERATORENTRY T2
                           ON T2.FINTERID = T1.FINTERID
                       LEFT JOIN dbo.T_HR_EMPINFO T3
                           ON T3.FSTAFFID = T2.FSTAFFID
                   WHERE T3.FNUMBER={paIdParameter.ParameterName}", paIdParameter);
                if (dt.Rows.Count > 0)
                {
                    // Rows are grouped by operator type. Each type maps to its first non-empty
                    // FDETAILID, and types whose detail ids are all empty are skipped. For
                    // example, rows (A,''), (A,'7'), (B,'') give only A mapped to 7.
                    var SetOfBooks = dt.AsEnumerable().GroupBy(o => o["FOPERATORTYPE"].ToStringEx()).ToList();
                    foreach (var item in SetOfBooks)
                    {
                        if (item.All(o => o["FDETAILID"].ToStringEx().IsNullOrEmpty()))
                        {
                            continue;
                        }
                        req.OperatorIdDic.Add(item.Key, item.First(o => !o["FDETAILID"].ToStringEx().IsNullOrEmpty())["FDETAILID"].ToStringEx());
                    }
                }
                return req;
            }
        }
    }
}
