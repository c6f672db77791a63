/*
 * Base class for services that work with one repository and identify the caller from the current
 * HTTP request. The bearer token in the Authorization header is decoded into a LoginRequest. That
 * object is filled in from the login-user table and the operator mappings, then cached on the
 * service instance. The constructor and Init hand it to the repository, so the repository's
 * queries run under the caller's database alias and user id.
 */
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Util;
using System;
using System.Linq.Expressions;
using Fendevo.NetCore.O3App.Domain.Models;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Newtonsoft.Json;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Fendevo.NetCore.O3App.Domain;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Fendevo.NetCore.O3App.Services
{
    public abstract class ServiceBase<T, TRepository>
        where T : BaseEntity
        where TRepository : IRepository<T>
    {
        protected TRepository repository;
        public HttpContext Context => HttpContextConfig.Current;
        /// <summary>
        /// Skips the first seven characters, the length of "Bearer ", so the header is expected to
        /// use that scheme. Without the header, TokenKey is null and LoginInfo returns null.
        /// </summary>
        public string TokenKey => Context.Request.Headers["Authorization"].FirstOrDefault()?.Substring(7);
        private LoginRequest _loginInfo = null;

        public ServiceBase()
        {
        }

        public ServiceBase(TRepository repository)
        {
            this.repository = repository;
            // Reading LoginInfo here parses the token and queries the database while the service
            // is being constructed. With no token, the repository gets null.
            this.repository.LoginInfo = LoginInfo;
        }

        protected virtual void Init(IRepository<T> repository)
        {
            repository.LoginInfo = LoginInfo;
        }

        /// <summary>
        /// Replaces the repository's login info with loginRequest but keeps the existing database
        /// alias, so switching the user keeps the same database.
        /// </summary>
        protected virtual void UpdataLoginInfo(IRepository<T> repository,LoginRequest loginRequest)
        {
            if(repository.LoginInfo!=null)
            {
                loginRequest.DBAias = repository.LoginInfo.DBAias;
            }
            repository.LoginInfo = loginRequest;
        }

        public LoginRequest LoginInfo
        {
            get
            {
                if (string.IsNullOrWhiteSpace(TokenKey))
                {
                    return null;
                }
                else
                {
                    // The parsed result is cached per service instance, so the token is decoded
                    // and the database queried at most once per instance.
                    if (_loginInfo == null)
                    {
                        if (_loginInfo == null)
                        {
                            var handler = new JwtSecurityTokenHandler();
                            var jwtSecurityToken = handler.ReadJwtToken(TokenKey);
                            LoginRequest loginModel = new LoginRequest();
                            // UserID comes from the Name claim. The UserData claim holds JSON with
                            // UserName and DBaias, and First throws if either claim is missing.
                            loginModel.UserID = jwtSecurityToken.Claims.First(o => o.Type == ClaimTypes.Name).Value;
                            dynamic accountInfo = JsonConvert.DeserializeObject(jwtSecurityToken.Claims.First(o => o.Type == ClaimTypes.UserData).Value);
                            loginModel.UserName = accountInfo.UserName;

                            loginModel.DBAias = accountInfo.DBaias;
                            using APPServerContext _dbContext = new APPServerContext(loginModel.DBAias, loginModel.UserID);
                            // Single quotes in the user id are doubled before it goes into the
                            // quoted literal. Rows[0] requires the user to have a SYS_LOGINUSER
                            // row.
                            DataRow dr = _dbContext.Database.SqlQuery("SELECT * FROM dbo.SYS_LOGINUSER WHERE USER_ID='" + loginModel.UserID?.Replace("'", "''") + "'").Rows[0];
                            loginModel.PAType = dr["PATYPE"].ToStringEx();
                            loginModel.PAID = dr["PA_ID"].ToStringEx();
                            loginModel.IsPDA = dr["IS_PDA"].ToBoolean();
                            loginModel.EMAIL = dr["EMAIL"].ToStringEx();
                            loginModel.ERPID = dr["ERPID"].ToStringEx();
                            loginModel.ISDEFAULT = dr["ISDEFAULT"].ToBoolean();
                            loginModel.CARDID = dr["CARDID"].ToStringEx();
                            loginModel.DOMAINUSER = dr["DOMAINUSER"].ToStringEx();
                            loginModel.LASTLOGINTIME = dr["LASTLOGINTIME"].ToStringEx();
                            // A NULL photo becomes null instead of an empty array.
                            loginModel.PHOTO = dr["PHOTO"] == DBNull.Value ? null : (byte[])dr["PHOTO"];
                            DataTable dtMap = _dbContext.Database.SqlQuery(@"SELECT
                   	           T1.FOPERATORTYPE,
                                   T2.FDETAILID
                               FROM    dbo.T_BD_OPERATOR T1
                                   LEFT JOIN dbo.T_BD_OPERATORENTRY T2
                                       ON T2.FINTERID = T1.FINTERID
                                   LEFT JOIN T_BD_STAFF T4 
                                       ON T2.FSTAFFID=T4.FINTERID
                                   LEFT JOIN dbo.T_HR_EMPINFO T3
                                       ON T3.FINTERID = T4.FEMPINFOID
                               WHERE T3.FNUMBER='"+ loginModel.PAID?.Replace("'", "''") + "'");

                            if (dtMap.Rows.Count > 0)
                            {
                                // Rows are grouped by operator type, and each type maps to its
                                // first non-empty FDETAILID. Types whose detail ids are all empty
                                // are left out. For example, rows (A, empty), (A, 5), (B, empty)
                                // give only A→5.
                                var groupInfo = dtMap.AsEnumerable().GroupBy(o => o["FOPERATORTYPE"].ToStringEx()).ToList();
                                foreach (var item in groupInfo)
                                {
                                    if (!item.All(o => o["FDETAILID"].ToStringEx().IsNullOrEmpty()))
                                    {
                                        loginModel.OperatorIdDic.Add(item.Key, item.First(o => !o["FDETAILID"].ToStringEx().IsNullOrEmpty())["FDETAILID"].ToStringEx());
                                    }
                                }
                            }
                            _loginInfo = loginModel;
                        }
                    }
                    return _loginInfo;
                }
            }
        }
    }
}
