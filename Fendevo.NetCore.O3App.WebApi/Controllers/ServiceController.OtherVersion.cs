/*
 * Serves the mobile app's startup and navigation calls: the version check, the list of account
 * sets and their organisations, the current user's profile and organisations, news, menus and
 * favourites. Authorized actions read the caller's database alias and user id from LoginInfo and
 * open a new APPServerContext for that database, disposed when the request ends. Menu actions run
 * in a fixed order: GetPermissionsAll marks which programs the user's roles grant, GetSystemMenu
 * builds two-level menus from the program tables, and GetMenuWithPermission keeps only granted
 * items. Most actions answer HTTP 200 and carry success or failure in a status field of 0 or 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.Data.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.WebApi.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers
{
    /// <summary>
    /// The "any" CORS policy is applied to every action here, so browser clients on other origins
    /// can call these endpoints.
    /// </summary>
    [EnableCors("any")]
    public class ServiceController : BaseApiController<ServiceController>
    {
        /// <summary>
        /// Used only by GetUserInfo to load the profile of the logged-in user.
        /// </summary>
        private readonly IUserService userService;

        /// <summary>
        /// Mapper and logger go to the base controller; the user service is kept for profile
        /// lookups.
        /// </summary>
        public ServiceController(IMapper mapper, ILogger<ServiceController> logger, IUserService service) : base(mapper, logger)
        {
            userService = service;
        }

        /// <summary>
        /// Reads the latest published version from the LastAppVersionInfo JSON config and reports
        /// NewVersion true with both download URLs only when the client's version compares lower
        /// than the stored one; equal or higher versions, and any error while reading the file,
        /// give NewVersion false with empty URLs.
        /// </summary>
        [HttpPost]
        public IActionResult version_update([FromBody] CVersionIno request)
        {
            try
            {
                var configHelper = new JsonFileHelper("LastAppVersionInfo");
                var buf = configHelper.Read<LastVersion>("LastVersion");
                if (request.version.CompareTo(buf.version) < 0)
                {
                    return Ok(new { NewVersion = true, ios = buf.downloadIOSUrl, android = buf.downloadAndroidUrl });
                }
                else
                {
                    return Ok(new { NewVersion = false, ios = "", android = "" });
                }
            }
            catch
            {
                return Ok(new { NewVersion = false, ios = "", android = "" });
            }
        }

        /// <summary>
        /// 查询当前系统创建的账套信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IActionResult GetDBInfo()
        {
            try
            {
                // Needs no login, because the client calls it before signing in to choose which
                // account set to use.
                List<CDBInfo> DBList = DBConnectionInfo.GetDBInfo();
                return Ok(new { status = 0, DBList });
            }
            catch (Exception E)
            {
                // Failures are still sent as HTTP 200; the client must test status, where 400
                // means result holds the exception message.
                return Ok(new { status = 400, result = E.Message });
            }
        }

        /// <summary>
        /// 查询当前登录人资料
        /// </summary>
        /// <returns></returns>
        [HttpGet, Authorize]
        public IActionResult GetUserInfo()
        {
            try
            {
                //取用户信息
                JObject UserInfo = userService.GetUser(LoginInfo.UserID, LoginInfo.DBAias);
                // A missing user becomes an exception here, so it reaches the client through the
                // same status 400 reply as a database error.
                if (UserInfo == null) throw new ApplicationException("cannot find current user with id : " + LoginInfo.UserID);
                return Ok(new { status = 0, UserInfo });
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }


        /// <summary>
        /// 查询系统最新新闻
        /// </summary>
        /// <returns></returns>
        [HttpPost, Authorize]
        public IActionResult GetNews()
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // Keeps only announcements with FSTATUS 40, sorts them by FCHECKDATE newest
                    // first and returns at most five.
                    var rs = DBContext.SYS_ENANNOUS
                        .Where((o) => o.FSTATUS == 40)
                        .OrderByDescending((o) => o.FCHECKDATE)
                        .Take(5).ToList();
                    return Ok(new { status = 0, rs = rs });
                }
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }

        /// <summary>
        /// 获取所有菜单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost, Authorize]
        public IActionResult GetAllMenu([FromBody] JObject request)
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string UserID = LoginInfo.UserID;

                    //先获取权限清单
                    List<PermissionInfo> AllPermissionInfo = GetPermissionsAll(UserID, DBContext);

                    //获取收藏夹菜单
                    string KEY = "[KEY]";
                    // Square brackets quote the KEY alias on non-Oracle databases; Oracle takes
                    // the alias without them.
                    if (DBContext.IsOracle)
                        KEY = "KEY";
                    // Favourites are rows in SYS_PRGWORKBENCH for this user, joined to the program
                    // and its bill template; the user id goes in as a parameter, and only programs
                    // with FPRTYPE '3' and SHOW_YN 'Y' are read, in RO_CSEQ order.
                    string sqlStr = @" select T2.FNUMBER as " + KEY + ",T2.FNAME as NAME,T2.FINTERID as ID,              \r\n" +
                                    @" T3.FWEBBILL, T2.FTYPE AS PrgType                                                       \r\n" +
                                    @" from SYS_PRGWORKBENCH T1                                                                \r\n" +
                                    @" JOIN SYS_PROGRAMCYCLE T2 on T1.FID = T2.FINTERID                                        \r\n" +
                                    @" JOIN SYS_BILLTEMPLATE T3 on  T2.FNUMBER = T3.FNUMBER                                    \r\n" +
                                    @" where T2.FPRTYPE in ( '3') and T1.USER_ID=" + DBContext.GetDBParName("@PA1") + @"      \r\n";
                    sqlStr += " and ( T2.SHOW_YN='Y' ) \r\n ";
                    sqlStr += " Order by T2.RO_CSEQ ";
                    List<ODKMenu> FavoritesMenu = DBContext.Database.SqlQuery<ODKMenu>(sqlStr, DBContext.CreateParameter("@PA1", UserID));
                    List<ODKMenu> FavoritesMenuRet = new List<ODKMenu>();
                    foreach (ODKMenu sub in FavoritesMenu)
                    {
                        // A favourite is kept only if the user holds permission for it; the match
                        // uses the program's FINTERID, upper-cased on both sides, so an ID of "x1"
                        // matches Code "X1".
                        if (AllPermissionInfo.Any((o) => o.Code == sub.ID.ToUpper() && o.HasPermission && o.Type == "Program"))
                        {
                            FavoritesMenuRet.Add(sub);
                        }
                    }

                    List<string> fPRTypes = new List<string>();
                    // A null body or a missing fPRTypes key leaves the list empty, and
                    // GetSystemMenu then falls back to type '3'; for example
                    // {"fPRTypes":["3","5"]} asks for both types.
                    if (request != null && request["fPRTypes"] != null)
                    {
                        foreach (var item in request["fPRTypes"])
                        {
                            fPRTypes.Add(item.ToStringEx());
                        }
                    }
                    //获取系统菜单
                    List<ODKMenu> MainMenu = GetSystemMenu(DBContext, fPRTypes);
                    //筛选有权限的菜单
                    List<ODKMenu> MenuWithPermission = GetMenuWithPermission(MainMenu, AllPermissionInfo);
                    // Favourites and the main menu come back in one reply, so the client needs a
                    // single round trip.
                    return Ok(new { status = 0, rs = new { FavoritesMenu = FavoritesMenuRet, MainMenu = MenuWithPermission } });
                }
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }

        [HttpPost]
        public IActionResult GetSysOrgForDB([FromBody] string DBAias)
        {
            try
            {
                // Runs without login: the alias comes from the request body and the context is
                // opened with an empty user id, and every organisation in that database is
                // returned.
                using (APPServerContext DBContext = new APPServerContext(DBAias, ""))
                {
                    var db = DBContext.SYS_ORGSTRUCTURE;
                    var rs = db.Select(o => new { FINTERID = o.FINTERID, FNUMBER = o.FNUMBER, FNAME = o.FNAME }).ToList();
                    return Ok(new { status = 0, rs = rs });
                }
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }

        /// <summary>
        /// 返回当前登录人所在组织
        /// </summary>
        /// <returns></returns>
        [HttpGet, Authorize]
        public IActionResult GetSysOrgForUser()
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // The LEFT JOIN keeps every SYS_USERORG row for the user, so an organisation
                    // id with no SYS_ORGSTRUCTURE row still comes back, with empty FINTERID,
                    // FNUMBER and FNAME.
                    var rs = DBContext.Database.SqlQuery(@" SELECT 
                                                              S2.FINTERID
                                                             ,S2.FNUMBER
                                                             ,S2.FNAME
                                                             FROM SYS_USERORG S
                                                             LEFT JOIN SYS_ORGSTRUCTURE S2 ON S2.FINTERID=S.FORGID 
                                                             WHERE S.USER_ID=" + DBContext.GetDBParName("@PA1") + @"
                                                             ORDER BY S2.FNUMBER", DBContext.CreateParameter("@PA1", LoginInfo.UserID));
                    return Ok(new { status = 0, rs = rs });
                }
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }

        [HttpPost, Authorize]
        public IActionResult GetSysOrg()
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // Same projection as GetSysOrgForDB, but against the logged-in user's
                    // database, so no alias is taken from the body.
                    var db = DBContext.SYS_ORGSTRUCTURE;
                    var rs = db.Select(o => new { FINTERID = o.FINTERID, FNUMBER = o.FNUMBER, FNAME = o.FNAME }).ToList();
                    return Ok(new { status = 0, rs = rs });
                }
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }

        /// <summary>
        /// 筛选模块下有权限的菜单
        /// </summary>
        /// <param name="MainMenu"></param>
        /// <param name="AllPermissionInfo"></param>
        /// <returns></returns>
        private List<ODKMenu> GetMenuWithPermission(List<ODKMenu> MainMenu, List<PermissionInfo> AllPermissionInfo)
        {
            List<ODKMenu> MenuWithPermission = new List<ODKMenu>();
            // Each top-level menu is copied and the granted sub-menus are added to the copy as
            // copies too, so the menus passed in are never changed.
            for (int i = 0; i < MainMenu.Count; i++)
            {
                ODKMenu main = MainMenu[i].Copy();
                for (int j = 0; j < MainMenu[i].SubMenus.Count; j++)
                {
                    ODKMenu sub = MainMenu[i].SubMenus[j];
                    // Permission is matched on the program's FINTERID (Code); Type is compared in
                    // upper case here, so "Program" and "PROGRAM" both pass.
                    if (AllPermissionInfo.Any((o) => o.Code == sub.ID.ToUpper() && o.HasPermission && o.Type.ToUpperEx() == "PROGRAM"))
                    {
                        main.SubMenus.Add(sub.Copy());
                    }
                }
                // A top-level group with no granted sub-menu is dropped, so the client never shows
                // an empty group.
                if (main.SubMenus.Count > 0)
                {
                    MenuWithPermission.Add(main);
                }
            }
            return MenuWithPermission;
        }

        /// <summary>
        /// 获取可访问菜单
        /// </summary>
        /// <returns></returns>
        [HttpPost, Authorize]
        public IActionResult GetMainMenu()
        {
            // Same permission-filtered menu as GetAllMenu, but with no type filter from the
            // client, so only FPRTYPE '3' programs are listed and favourites are left out.
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string UserID = LoginInfo.UserID;
                    //先获取权限清单
                    List<PermissionInfo> AllPermissionInfo = GetPermissionsAll(UserID, DBContext);
                    //获取菜单
                    List<ODKMenu> MainMenu = GetSystemMenu(DBContext);
                    //筛选有权限的菜单
                    List<ODKMenu> MenuWithPermission = GetMenuWithPermission(MainMenu, AllPermissionInfo);
                    return Ok(new { status = 0, rs = MenuWithPermission });
                }
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }

        /// <summary>
        /// 获取收藏夹菜单
        /// </summary>
        /// <returns></returns>
        [HttpPost, Authorize]
        public IActionResult GetFavoritesMenu()
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string UserID = LoginInfo.UserID;

                    //先获取权限清单
                    List<PermissionInfo> AllPermissionInfo = GetPermissionsAll(UserID, DBContext);

                    //获取收藏夹菜单
                    string KEY = "[KEY]";
                    // Repeats GetAllMenu's favourites query and permission filter, and returns
                    // only the filtered favourites.
                    if (DBContext.IsOracle)
                        KEY = "KEY";
                    string sqlStr = @" select T2.FNUMBER as " + KEY + ",T2.FNAME as NAME,T2.FINTERID as ID,              \r\n" +
                                    @" T3.FWEBBILL, T2.FTYPE AS PrgType                                                       \r\n" +
                                    @" from SYS_PRGWORKBENCH T1                                                                \r\n" +
                                    @" JOIN SYS_PROGRAMCYCLE T2 on T1.FID = T2.FINTERID                                        \r\n" +
                                    @" JOIN SYS_BILLTEMPLATE T3 on  T2.FNUMBER = T3.FNUMBER                                    \r\n" +
                                    @" where T2.FPRTYPE in ( '3') and T1.USER_ID=" + DBContext.GetDBParName("@PA1") + @"      \r\n";
                    sqlStr += " and ( T2.SHOW_YN='Y' ) \r\n ";
                    sqlStr += " Order by T2.RO_CSEQ ";
                    List<ODKMenu> FavoritesMenu = DBContext.Database.SqlQuery<ODKMenu>(sqlStr, DBContext.CreateParameter("@PA1", UserID));
                    List<ODKMenu> FavoritesMenuRet = new List<ODKMenu>();
                    foreach (ODKMenu sub in FavoritesMenu)
                    {
                        if (AllPermissionInfo.Any((o) => o.Code == sub.ID.ToUpper() && o.HasPermission && o.Type == "Program"))
                        {
                            FavoritesMenuRet.Add(sub);
                        }
                    }
                    return Ok(new { status = 0, rs = FavoritesMenuRet });
                }
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }

        /// <summary>
        /// 获取账套所有权限清单
        /// </summary>
        /// <returns></returns>
        private List<PermissionInfo> GetPermissionsAll(string UserID, APPServerContext DBContext)
        {
            // Starts with every program in SYS_PROGRAMCYCLE marked as not granted; Key and PrgKey
            // hold the upper-cased FNUMBER and Code the upper-cased FINTERID, so lookups elsewhere
            // must upper-case the value they compare.
            List<PermissionInfo> RetVal = new List<PermissionInfo>();
            string SqlStr = "";
            SqlStr = "SELECT FNUMBER,FNAME,FINTERID FROM SYS_PROGRAMCYCLE";
            DataTable TableInfo = DBContext.Database.SqlQuery(SqlStr);
            foreach (DataRow R in TableInfo.Rows)
            {
                RetVal.Add(new PermissionInfo
                {
                    Type = "Program",
                    Key = R["FNUMBER"].ToString().ToUpper(),
                    Code = R["FINTERID"].ToString().ToUpper(),
                    Name = R["FNAME"].ToString(),
                    PrgKey = R["FNUMBER"].ToString().ToUpper(),
                    HasPermission = false
                });
            }
            // Gets the upper-cased PRG_IDs that any of the user's roles grant with PR_CODE 'P';
            // the user id is upper-cased and compared with UPPER(USER_ID), so the role lookup
            // ignores case.
            SqlStr = "SELECT UPPER(PRG_ID) AS PRG_ID " +
                               "  FROM SYS_USERPERMISSION   " +
                               "  WHERE FROLEID IN (SELECT FROLEID FROM SYS_USERROLERELATION WHERE UPPER(USER_ID) =" + DBContext.GetDBParName("@PA1") + ") AND PR_CODE='P' ";
            TableInfo = DBContext.Database.SqlQuery(SqlStr, DBContext.CreateParameter("@PA1", UserID.ToUpper()));
            var listtype = TableInfo.AsEnumerable().Select(r => r["PRG_ID"].ToString()).ToList();
            var typeArray = listtype.ToArray();
            for (int i = 0; i < RetVal.Count; i++)
            {
                if (RetVal[i].Type != "Program")
                    continue;
                // A grant is matched on FNUMBER, not FINTERID: for a program with FNUMBER "ab-01"
                // and FINTERID "x1", a PRG_ID of "ab-01" gives Key "AB-01" a match, and the menus
                // then find it through Code "X1".
                if (typeArray.Contains(RetVal[i].Key))
                {
                    RetVal[i].HasPermission = true;
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Reads visible programs joined to their bill templates and turns them into two levels:
        /// one top-level entry per parent (FPARENT, FPARENTNA, FPARENTSEQ) holding its programs as
        /// sub-menus.
        /// </summary>
        private List<ODKMenu> GetSystemMenu(APPServerContext DBContext, List<string> fPRTypes = null)
        {
            string WhereFPRTypes = "";
            List<object> TypeParams = new List<object>();
            // Without types the filter is FPRTYPE '3'; otherwise each type becomes its own
            // parameter.
            if (fPRTypes == null || fPRTypes.Count <= 0)
            {
                WhereFPRTypes = " where T1.FPRTYPE in ( '3') and T1.SHOW_YN='Y' ";
            }
            else
            {
                List<string> TypeNames = new List<string>();
                for (int i = 0; i < fPRTypes.Count; i++)
                {
                    // Parameter names are numbered by position, so ["3","5"] gives @PT0 and @PT1
                    // (in the form GetDBParName returns for this database) and the clause reads in
                    // (@PT0,@PT1).
                    TypeNames.Add(DBContext.GetDBParName("@PT" + i));
                    TypeParams.Add(DBContext.CreateParameter("@PT" + i, fPRTypes[i]));
                }
                WhereFPRTypes = " where T1.FPRTYPE in (" + string.Join(",", TypeNames) + @") and T1.SHOW_YN='Y' ";
            }
            List<string> SqlStrings = new List<string>();
            // FGROUPNAME falls back to the program's FNAME when FGNAME is an empty string.
            SqlStrings.Add(" select T1.*,                                                            \r\n" +
                       " case T1.FGNAME when N'' then T1.FNAME else T1.FGNAME end FGROUPNAME,    \r\n" +
                       " T2.FTNAME, T2.FCNAME, T2.FENAME,                                        \r\n" +
                       " T2.FASNAME, T2.FASBILLNAME, T2.FASLISTNAME,                             \r\n" +
                       " T2.FWEBBILL, T2.FWEBLIST                                                \r\n" +
                       " from SYS_PROGRAMCYCLE T1                                                \r\n" +
                       " join SYS_BILLTEMPLATE T2 on T1.FNUMBER = T2.FNUMBER                     \r\n" + WhereFPRTypes);
            DataSet DS = DBContext.Database.SqlQuery(SqlStrings, TypeParams.ToArray());
            List<ODKMenu> RetList = new List<ODKMenu>();
            //主菜单
            string LocalLang = "FNAME";
            // Groups are ordered by FPARENTSEQ compared as text, and each group's key, name and id
            // are taken from the parent columns.
            var DSTable = DS.Tables[0].AsEnumerable().GroupBy((o) => new { @KEY = o["FPARENT"].ToStringEx(), @NAME = o["FPARENTNA"].ToStringEx(), @SEQ = o["FPARENTSEQ"].ToStringEx() }).OrderBy((p) => p.Key.SEQ);
            foreach (var item in DSTable)
            {
                ODKMenu MainMenu = new ODKMenu
                {
                    KEY = item.Key.KEY,
                    NAME = item.Key.NAME,
                    MenuType = "Rotate",
                    PrgType = "NormalMenu",
                    ID = item.Key.KEY,
                    FIMAGE = ""
                };
                // For each group the whole result table is scanned again for rows with the same
                // FPARENT, ordered by RO_CSEQ compared as text, and the sub-menu name is read from
                // the FNAME column set in LocalLang.
                var ItemList = DS.Tables[0].AsEnumerable().Where(o => o["FPARENT"].ToStringEx().Equals(item.Key.KEY)).OrderBy(o => o["RO_CSEQ"].ToStringEx());
                foreach (var subItem in ItemList)
                {
                    var FWEBBILL = subItem["FWEBBILL"].ToStringEx();
                    ODKMenu SubMenu = new ODKMenu
                    {
                        KEY = subItem["FNUMBER"].ToStringEx(),
                        NAME = subItem[LocalLang].ToStringEx(),
                        MenuType = "Program",
                        FTYPE = subItem["FTYPE"].ToStringEx(),
                        PrgType = subItem["FPRTYPE"].ToStringEx(),
                        FWEBBILL = FWEBBILL,
                        ID = subItem["FINTERID"].ToStringEx(),
                    };
                    // Only the text before the first '-' is tested, ignoring case: "auto-001"
                    // gives "AUTO" and queries T_AUTOKB_HEAD for its thumbnail, which costs one
                    // extra query per such program; other programs keep an unset FIMAGE.
                    if (SubMenu.KEY.Split('-')[0].ToUpper().Equals("AUTO"))
                    {
                        //AUTO 开头的程序单独获取缩略图地址
                        DataTable avatar = DBContext.Database.SqlQuery("SELECT FTHUMBNAIL FROM T_AUTOKB_HEAD WHERE FBILLNO=" + DBContext.GetDBParName("@PA1"), DBContext.CreateParameter("@PA1", SubMenu.KEY));
                        if (avatar != null && avatar.Rows.Count > 0)
                            SubMenu.FIMAGE = avatar.Rows[0]["FTHUMBNAIL"].ToStringEx();
                    }
                    MainMenu.SubMenus.Add(SubMenu);
                }
                // Only groups that received at least one sub-menu are returned.
                if (MainMenu.SubMenus.Count > 0)
                    RetList.Add(MainMenu);
            }
            return RetList;
        }


        /// <summary>
        /// 将生产计划，维护明细维护到收藏夹
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        [HttpPost, Authorize]
        public IActionResult SetFavorites([FromBody] string ID)
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string UserID = LoginInfo.UserID;
                    try
                    {
                        bool AddM = true;
                        // Looks up this user's favourite for the program id; SingleOrDefault
                        // throws if the table holds more than one such row, and that surfaces as
                        // status 400.
                        var model = DBContext.SYS_PRGWORKBENCH.SingleOrDefault(o => o.USER_ID.Equals(UserID) && o.FID.Equals(ID));
                        if (model == null)
                        {
                            // A new favourite gets a new GUID, which also serves as its FINTERID,
                            // and the caller is recorded as creator, owner and last modifier.
                            model = new sysPrgWorkbench();
                            model.UID = Guid.NewGuid().ToString();
                            model.C_USER = UserID;
                            model.USER_ID = UserID;
                            model.M_USER = UserID;
                            model.FINTERID = model.UID;
                            model.FID = ID;
                            // The bill number is produced by CreateBilllNO from the model
                            // serialized to JSON, the WESYSA05 code and the SYS_PRGWORKBENCH
                            // table's FBILLNO column; FBILLNO is still empty when the model is
                            // serialized.
                            model.FBILLNO = CreateBilllNO(Newtonsoft.Json.JsonConvert.SerializeObject(model), "WESYSA05", "SYS_PRGWORKBENCH", "FBILLNO", "", "");
                            AddM = true;
                        }
                        else
                        {
                            // An existing favourite is not duplicated; only its modifier and
                            // modification time are refreshed, so calling twice leaves one row.
                            AddM = false;
                            model.M_USER = UserID;
                            model.M_YMD = DateTime.Now;
                        }
                        if (AddM)
                            DBContext.Add(model);
                        else
                            DBContext.Update(model);

                        DBContext.SaveChanges();
                    }
                    catch (Exception E)
                    {
                        throw E;
                    }
                }
                return Ok(new { status = 0, result = "" });
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }

        /// <summary>
        /// 将生产计划，维护明细维护移出收藏夹
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        [HttpPost, Authorize]
        public IActionResult DelFavorites([FromBody] string ID)
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    try
                    {
                        // Deletes only the logged-in user's entry for this program id; if there is
                        // none, SaveChanges has nothing to write and the client still gets status
                        // 0.
                        var model = DBContext.SYS_PRGWORKBENCH.SingleOrDefault(o => o.USER_ID.Equals(LoginInfo.UserID) && o.FID.Equals(ID));
                        if (model != null)
                            DBContext.Remove(model);
                        DBContext.SaveChanges();
                    }
                    catch (Exception E)
                    {
                        throw E;
                    }
                }
                return Ok(new { status = 0, result = "" });
            }
            catch (Exception E)
            {
                return Ok(new { status = 400, result = E.Message });
            }
        }

        /// <summary>
        /// Plain-text reply with no database access, useful to check that the service answers.
        /// </summary>
        [HttpGet]
        public IActionResult Index()
        {
            return Ok("你看到的是一个WebApi");
        }

        /// <summary>
        /// Static, so one list is shared by every request for the life of the process and gains one
        /// timestamp per call.
        /// </summary>
        static List<string> _testList = new List<string>();

        /// <summary>
        /// 测试幂等性
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Idempotent()] 
        public async Task<BaseResponse<object>> IdempotentTest()
        {
            // The timestamp is added before the wait, so each call that reaches the body shows up
            // in the list even while it is still running.
            _testList.Add(DateTime.Now.ToString());

            // The five-second delay keeps the request open, so a repeated submission can arrive
            // while the first is still in progress; the returned list shows how many calls
            // actually ran.
            await Task.Delay(5000);

            return new BaseResponse<object>
            {
                Success = true,
                StatusCode = StatusCodes.Status200OK,
                Message = "幂等性测试！！！",
                Data = _testList
            };
        }
    }
}
