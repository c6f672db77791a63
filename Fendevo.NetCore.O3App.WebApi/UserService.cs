/*
 * Checks login requests and loads user records through APPServerContext, which is opened on each
 * call for the request's DBAias and user ID. IsValid looks up the user with a parameterized query
 * and compares the password after MD5Help processing. It then consults GetLicense and reports the
 * outcome both through req.errtype and through its return value. GetUser returns the user's fields
 * plus a combined role type as a JObject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.Data.Model;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;
namespace Fendevo.NetCore.O3App.WebApi
{
    [MapTo(typeof(IUserService), ServiceLifetime.Transient)]
    public class UserService : IUserService
    {
        public bool IsValid(LoginRequest req)
        {
            try
            {
                using (APPServerContext context=new APPServerContext(req.DBAias, req.UserID))
                {
                    // SingleOrDefault throws when more than one row matches. That exception, like
                    // any other in this block, is caught below, and its message becomes errtype.
                    SYS_LOGINUSER user = context.Database.SqlQuery<SYS_LOGINUSER>($" select USER_ID,USER_NAME,PR_PASSWORD,FDELETED  from SYS_LOGINUSER  where USER_ID={context.GetDBParName("@PA1")}", context.CreateParameter("@PA1", req.UserID)).SingleOrDefault();
                    if (user != null)
                    {
                        string pwd = user.GetPassWord();
                        // The stored password from GetPassWord goes through MD5Help.MD5Encrypt,
                        // and the output is compared with req.Password exactly as sent. The match
                        // succeeds only when the request carries that processed form.
                        string pwdEncrypt = MD5Help.MD5Encrypt(pwd, "YOUR_ENCRYPT_KEY");
                        req.UserName = user.USER_NAME;
                        // Face login skips the password comparison entirely. UserName has already
                        // been filled in above, even when this check then fails.
                        if (req.IsFaceLogin||pwdEncrypt.Equals(req.Password))
                        {
                            LicenseInfo insertlicenseinfo = GetLicense();
                            // With a license the method returns true: errtype is 8 when
                            // LicenseDays is at least 30 days after now, 3 when it is closer, and
                            // 4 when it has already passed. For example, LicenseDays ten days from
                            // now gives 3. The false outcomes are: no user gives 1, a wrong
                            // password gives 2, and no license gives 5.
                            if (insertlicenseinfo.HaveLicense)
                            {
                                //系统未过期
                                if (insertlicenseinfo.LicenseDays >= insertlicenseinfo.SerialDate)
                                {
                                    //系统是否快到期？
                                    if (insertlicenseinfo.LicenseDays < insertlicenseinfo.SerialDate.AddDays(30.0))
                                    {
                                        req.errtype = "3";
                                        return true;
                                    }
                                    req.errtype = "8";
                                    return true;
                                }
                                //系统已过期
                                req.errtype = "4";
                                return true;
                            }
                            req.errtype = "5";
                        }
                        else
                        {
                            req.errtype = "2";
                        }
                    }
                    else
                    {
                        req.errtype = "1";
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                req.errtype = e.Message;
                return false;
            }
        }

        public JObject GetUser(string userId,string dbAias)
        {
            using (APPServerContext context = new APPServerContext(dbAias, userId))
            {
                var parameter = context.CreateParameter("@UserId", userId);

                // The LEFT JOINs yield one row per role relation, or a single row with null role
                // columns when the user has no roles.
                string strSql = $" SELECT T01.*,T03.FROLETYPE FROM SYS_LOGINUSER T01  LEFT JOIN SYS_USERROLERELATION T02 ON T01.USER_ID = T02.USER_ID LEFT JOIN SYS_USERROLE T03 ON T03.FROLENUMBER = T02.FROLEID WHERE T01.USER_ID = {parameter.ParameterName} ";

                DataTable dtUser = context.Database.SqlQuery(strSql, parameter);
                string FROLETYPE = "1";
                JObject Userlogin = new JObject();
                // User fields come from the first row only. FROLETYPE becomes 0 if any row has
                // role type 0 and otherwise stays 1, so roles typed 1 and 0 give 0. When no user
                // matches, the JObject holds only FROLETYPE.
                foreach (DataRow row in dtUser.Rows)
                {
                    if (Userlogin.Property("USER_ID") == null)
                    {
                        Userlogin.Add("USER_ID", row["USER_ID"].ToStringEx());
                        Userlogin.Add("USER_NAME", row["USER_NAME"].ToStringEx());
                        Userlogin.Add("PR_PASSWORD", row["PR_PASSWORD"].ToStringEx());
                        Userlogin.Add("FDELETED", row["FDELETED"].ToStringEx());
                        Userlogin.Add("DBAias", dbAias);
                    }
                    if (row["FROLETYPE"].ToStringEx().Equals("0"))
                    {
                        FROLETYPE = "0";
                    }
                }
                Userlogin.Add("FROLETYPE", FROLETYPE);

                context.Database.SqlNonQueryAsync(strSql, parameter).Wait();

                return Userlogin;
            }
        }

        /// <summary>
        /// Returns the first entry of the local license list with SerialDate set to the current
        /// time, which IsValid then compares against LicenseDays. An empty list yields a new
        /// LicenseInfo instead, and errors from the lookup propagate to the caller.
        /// </summary>
        private LicenseInfo GetLicense()
        {
            LicenseInfo license = new LicenseInfo();
            license.SerialNumber = "";
            LicenseInfo defaultLicense = license;
            try
            {
                var serverName = "";
                List<LicenseInfo> localSystemLicenseInfo = SecurityManage.GetLocalSystemLicenseInfo(serverName);
                foreach (LicenseInfo struuid in localSystemLicenseInfo)
                {
                    struuid.SerialDate = DateTime.Now;
                    return struuid;
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return defaultLicense;
        }
    }
}
