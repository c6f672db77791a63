/*
 * Serves a mobile app's HTTP API: an app version check, database and organization lists, the
 * current user, announcements, permission-filtered menus and a per-user favorites list. Most
 * actions open an APPServerContext for the caller's LoginInfo database alias and user, run EF
 * queries or raw SQL, and dispose the context before returning. The menu actions chain three
 * private helpers. GetPermissionsAll marks which programs the user's roles grant, GetSystemMenu
 * builds grouped menus, and GetMenuWithPermission prunes those menus against the grants. Failures
 * are caught and returned as HTTP 200 with ErrCode 400 and the exception message in Data, so
 * callers must check ErrCode rather than the status code.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.Data.Model;
using Fendevo.NetCore.O3App.WebApi.Model;
using Fendevo.NetCore.O3App.WebApi.Models;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers
{
    [EnableCors("any")]
    public class ServiceController : BaseApiController<ServiceController>
    {
        /// <summary>
        /// Used only by GetUserInfo to resolve the current user; the other actions read the
        /// database directly.
        /// </summary>
        private readonly IUserService userService;
        /// <summary>
        /// The mapper and logger go to the base controller; only the user service is kept here.
        /// </summary>
        public ServiceController(IMapper mapper, ILogger<ServiceController> logger, IUserService service) : base(mapper, logger)
        {
            userService = service;
        }

        /// <summary>
        /// 安卓升级-版本号
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IActionResult version_update([FromBody] CVersionIno request)
        {
            try
            {
                // Reads the latest published version from the JSON store "LastAppVersionInfo",
                // section "LastVersion"; any exception here or during the compare falls to the
                // catch and reports no update.
                JsonFileHelper jsonFile = new JsonFileHelper("LastAppVersionInfo");
                LastVersion last = jsonFile.Read<LastVersion>("LastVersion");

                // 升级
                if (request.version.CompareTo(last.version) < 0)
                {
                    // Reached only when the client's version compares lower than the stored one;
                    // both platform download links are returned together.
                    return Ok(new
                    {
                        isUpdate = true,
                        downloadIOSUrl = last.downloadIOSUrl,
                        downloadAndroidUrl = last.downloadAndroidUrl,
                    });
                }
                else
                {
                    return Ok(new
                    {
                        isUpdate = false,
                        downloadIOSUrl = "",
                        downloadAndroidUrl = "",
                    });
                }
            }
            catch
            {
                // The failure path returns the same shape as the no-update case, so a read error
                // never forces an update and the client cannot tell the two apart.
                return Ok(new
                {
                    isUpdate = false,
                    downloadIOSUrl = "",
                    downloadAndroidUrl = "",
                });
            }
        }

        /// <summary>
        /// 获取DBAias
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IActionResult GetDBInfo()
        {
            try
            {
                // This action has no [Authorize], so the database list is available before login;
                // its aliases are the kind of value GetSysOrgForDB takes.
                List<CDBInfo> DBInfo = DBConnectionInfo.GetDBInfo();
                return Ok(new
                {
                    ErrCode = 0,
                    Data = DBInfo
                });
            }
            catch (Exception e)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = e.Message
                });
            }
        }
        [HttpGet]
        [Authorize]
        public IActionResult GetUserInfo()
        {
            try
            {
                // A null user is turned into an exception so it reaches the common catch and comes
                // back as ErrCode 400 with the user ID in the message.
                var user = userService.GetUser(LoginInfo.UserID, LoginInfo.DBAias);
                if (user == null)
                    throw new ApplicationException("cannot find current user with id : " + LoginInfo.UserID);

                return Ok(new { ErrCode = 0, Data = user });
            }
            catch (Exception ex)
            {
                return Ok(new { ErrCode = 400, Data = ex.Message });
            }
        }

        [HttpPost]
        [Authorize]
        public IActionResult GetNews()
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // Only announcements with FSTATUS 40 are returned, newest FCHECKDATE first, at
                    // most five; ToList runs the query before the using block disposes the
                    // context.
                    var value = DBContext.SYS_ENANNOUS.Where(o => o.FSTATUS == 40).OrderByDescending(o => o.FCHECKDATE).Take(5).ToList();
                    return Ok(new
                    {
                        ErrCode = 0,
                        Data = value
                    });
                }
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = ex.Message,
                });
            }
        }

        /// <summary>
        /// 获取菜单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorize]
        public IActionResult GetAllMenu([FromBody] JObject request)
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string UserID = LoginInfo.UserID;
                    // Permissions are loaded once and reused for both the favorites filter and the
                    // main-menu filter below.
                    List<PermissionInfo> AllPermissionInfo = GetPermissionsAll(UserID, DBContext);
                    // The KEY alias is bracket-quoted for non-Oracle databases; Oracle does not
                    // accept square-bracket identifiers, so there the bare name is used.
                    string KEY = "[KEY]";
                    if (DBContext.IsOracle)
                    {
                        KEY = "KEY";
                    }
                    // Selects only programs of FPRTYPE '3' marked SHOW_YN 'Y' that have a
                    // SYS_PRGWORKBENCH row for this user, which is the table SetFavorites writes.
                    // The user ID is bound through a placeholder named by GetDBParName.
                    string Sql = @" select T2.FNUMBER as " + KEY + @",T2.FNAME as NAME,T2.FINTERID as ID,              
 T3.FWEBBILL, T2.FTYPE AS PrgType                                                       
 from SYS_PRGWORKBENCH T1                                                                
 JOIN SYS_PROGRAMCYCLE T2 on T1.FID = T2.FINTERID                                        
 JOIN SYS_BILLTEMPLATE T3 on  T2.FNUMBER = T3.FNUMBER                                    
 where T2.FPRTYPE in ( '3') and T1.USER_ID=" + DBContext.GetDBParName("@PA1") + @"      
";
                    Sql += @" and ( T2.SHOW_YN='Y' ) 
 ";
                    Sql += @" Order by T2.RO_CSEQ ";

                    var ProgramSubject = DBContext.Database.SqlQuery<ODKMenu>(Sql, DBContext.CreateParameter("@PA1", UserID));

                    List<ODKMenu> FavoritesMenu = new List<ODKMenu>();
                    // 添加权限入口
                    foreach (var ProgramItem in ProgramSubject)
                    {
                        // Code holds the upper-cased FINTERID, so the item's ID is upper-cased
                        // before comparing. A pinned program the user no longer has a grant for is
                        // left out, even though its workbench row remains.
                        if (AllPermissionInfo.Any(o => (o.Code == ProgramItem.ID.ToUpper() && o.HasPermission && o.Type == "Program")))// 采取ID取匹配，避免web已修改编号，使前端无法匹配
                        {
                            FavoritesMenu.Add(ProgramItem);
                        }
                    }

                    var subType = new List<string>();
                    // fPRTypes is optional; when it is missing or empty, subType stays empty and
                    // GetSystemMenu falls back to FPRTYPE '3'. Example: {"fPRTypes":["3","5"]}
                    // becomes the parameters @PT0 and @PT1.
                    if (request != null && request["fPRTypes"] != null)
                    {
                        foreach (JToken item in request["fPRTypes"])
                        {
                            subType.Add(item.ToStringEx());
                        }
                    }

                    ProgramSubject = GetSystemMenu(DBContext, subType);
                    // The main menu is the grouped system menu with every program the user lacks a
                    // grant for removed, and with groups left empty dropped.
                    List<ODKMenu> MainMenu = GetMenuWithPermission(ProgramSubject, AllPermissionInfo);
                    return Ok(new
                    {
                        ErrCode = 0,
                        Data = new { Favorites = FavoritesMenu, MainMenu = MainMenu }
                    });
                }
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = ex.Message,
                });
            }
        }

        [HttpPost]
        public IActionResult GetSysOrgForDB([FromBody] string DBAias)
        {
            try
            {
                // This action has no [Authorize]. The database alias comes from the request body
                // instead of LoginInfo, and the context is opened with an empty user ID.
                using (APPServerContext DBContext = new APPServerContext(DBAias, ""))
                {
                    // Projects only the ID, number and name columns, so the full organization
                    // entity is not sent.
                    var DBInfo = DBContext.SYS_ORGSTRUCTURE.Select(o => new
                    {
                        FINTERID = o.FINTERID,
                        FNUMBER = o.FNUMBER,
                        FNAME = o.FNAME
                    }).ToList();
                    return Ok(new
                    {
                        ErrCode = 0,
                        Data = DBInfo
                    });
                }
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = ex.Message,
                });
            }
        }

        [HttpGet]
        [Authorize]
        public IActionResult GetSysOrgForUser()
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string UserParName = DBContext.GetDBParName("@PA1");
                    // The LEFT JOIN keeps every SYS_USERORG row for the user, so an assignment
                    // whose FORGID matches no organization comes back with null columns. Rows are
                    // ordered by organization number.
                    string SQL = $@" SELECT 
                                                              S2.FINTERID
                                                             ,S2.FNUMBER
                                                             ,S2.FNAME
                                                             FROM SYS_USERORG S
                                                             LEFT JOIN SYS_ORGSTRUCTURE S2 ON S2.FINTERID=S.FORGID 
                                                             WHERE S.USER_ID={UserParName}
                                                             ORDER BY S2.FNUMBER";
                    // The raw result table is returned as it is in Data.
                    var DBInfo = DBContext.Database.SqlQuery(SQL, DBContext.CreateParameter("@PA1", LoginInfo.UserID));
                    return Ok(new
                    {
                        ErrCode = 0,
                        Data = DBInfo
                    });
                }
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = ex.Message,
                });
            }
        }

        [HttpPost]
        [Authorize]
        public IActionResult GetSysOrg()
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // Uses the same projection as GetSysOrgForDB but against the logged-in user's
                    // database; it lists every organization, not only the ones assigned to the
                    // user.
                    var DBInfo = DBContext.SYS_ORGSTRUCTURE.Select(o => new
                    {
                        FINTERID = o.FINTERID,
                        FNUMBER = o.FNUMBER,
                        FNAME = o.FNAME
                    }).ToList();
                    return Ok(new
                    {
                        ErrCode = 0,
                        Data = DBInfo
                    });
                }
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = ex.Message,
                });
            }
        }

        /// <summary>
        /// Builds a new menu list rather than editing the input. Each top-level entry is copied,
        /// copies of the sub-menus the user may open are added to it, and entries left with no
        /// sub-menus are dropped. Example: a group of three programs with a grant for one yields a
        /// group with one sub-menu; with no grants the group disappears.
        /// </summary>
        private List<ODKMenu> GetMenuWithPermission(List<ODKMenu> MainMenu, List<PermissionInfo> AllPermissionInfo)
        {
            List<ODKMenu> NewMenu = new List<ODKMenu>();
            for (int i = 0; i < MainMenu.Count; i++)
            {
                ODKMenu Menu = MainMenu[i].Copy();
                for (int j = 0; j < MainMenu[i].SubMenus.Count; j++)
                {
                    // Matching compares the sub-menu's upper-cased ID (FINTERID) with Code, and
                    // compares the type without regard to case through ToUpperEx.
                    ODKMenu subMenu = MainMenu[i].SubMenus[j];

                    // 有权限的菜单加入到菜单中
                    if (AllPermissionInfo.Any(o => (o.Code == subMenu.ID.ToUpper() && o.HasPermission && o.Type.ToUpperEx() == "PROGRAM")))
                    {
                        Menu.SubMenus.Add(subMenu.Copy());
                    }


                }
                if (Menu.SubMenus.Count > 0)
                {
                    NewMenu.Add(Menu);
                }
            }
            return NewMenu;
        }

        /// <summary>
        /// 获取菜单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Authorize]
        public IActionResult GetMainMenu()
        {
            try
            {
                // Unlike GetAllMenu, this always uses the default FPRTYPE '3' menu and returns no
                // favorites.
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string UserID = LoginInfo.UserID;
                    // 获取权限
                    List<PermissionInfo> AllPermissionInfo = GetPermissionsAll(UserID, DBContext);

                    // 获取菜单
                    List<ODKMenu> ProgramSubject = GetSystemMenu(DBContext);

                    // 过滤菜单中权限没有的菜单
                    List<ODKMenu> MainMenu = GetMenuWithPermission(ProgramSubject, AllPermissionInfo);
                    return Ok(new
                    {
                        ErrCode = 0,
                        Data = MainMenu
                    });
                }
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = ex.Message,
                });
            }
        }

        [HttpPost]
        [Authorize]
        public IActionResult GetFavoritesMenu()
        {
            try
            {
                // Builds the same favorites list as GetAllMenu with the same query and the same
                // permission check, but without the main menu.
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string UserID = LoginInfo.UserID;
                    List<PermissionInfo> AllPermissionInfo = GetPermissionsAll(UserID, DBContext);
                    string KEY = "[KEY]";
                    if (DBContext.IsOracle)
                    {
                        KEY = "KEY";
                    }
                    string Sql = @" select T2.FNUMBER as " + KEY + @",T2.FNAME as NAME,T2.FINTERID as ID,              
 T3.FWEBBILL, T2.FTYPE AS PrgType                                                       
 from SYS_PRGWORKBENCH T1                                                                
 JOIN SYS_PROGRAMCYCLE T2 on T1.FID = T2.FINTERID                                        
 JOIN SYS_BILLTEMPLATE T3 on  T2.FNUMBER = T3.FNUMBER                                    
 where T2.FPRTYPE in ( '3') and T1.USER_ID=" + DBContext.GetDBParName("@PA1") + @"      
";
                    Sql += @" and ( T2.SHOW_YN='Y' ) 
 ";
                    Sql += @" Order by T2.RO_CSEQ ";

                    var ProgramSubject = DBContext.Database.SqlQuery<ODKMenu>(Sql, DBContext.CreateParameter("@PA1", UserID));

                    List<ODKMenu> FavoritesMenu = new List<ODKMenu>();
                    // 添加权限入口
                    foreach (var ProgramItem in ProgramSubject)
                    {
                        if (AllPermissionInfo.Any(o => (o.Code == ProgramItem.ID.ToUpper() && o.HasPermission && o.Type == "Program")))// 采取ID取匹配，避免web已修改编号，使前端无法匹配
                        {
                            FavoritesMenu.Add(ProgramItem);
                        }
                    }

                    return Ok(new
                    {
                        ErrCode = 0,
                        Data = FavoritesMenu
                    });
                }
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = ex.Message,
                });
            }
        }

        /// <summary>
        /// Returns one PermissionInfo per program in SYS_PROGRAMCYCLE, with HasPermission set where
        /// one of the user's roles grants that program.
        /// </summary>
        private List<PermissionInfo> GetPermissionsAll(string UserID, APPServerContext DBContext)
        {
            List<PermissionInfo> AllPermissionInfo = new List<PermissionInfo>();
            string Sql = "";

            byte[] TreeIDSearches = ConvertByte(new byte[1]);

            // 获取程序权限
            Sql = "SELECT FNUMBER,FNAME,FINTERID FROM SYS_PROGRAMCYCLE";
            DataTable dtPRG = DBContext.Database.SqlQuery(Sql);

            // Every program starts with HasPermission false. Key and PrgKey hold the upper-cased
            // FNUMBER, and Code holds the upper-cased FINTERID.
            foreach (DataRow r in dtPRG.Rows)
            {
                AllPermissionInfo.Add(new PermissionInfo()
                {
                    Type = "Program",
                    Key = r["FNUMBER"].ToString().ToUpper(),
                    Code = r["FINTERID"].ToString().ToUpper(),
                    Name = r["FNAME"].ToString(),
                    PrgKey = r["FNUMBER"].ToString().ToUpper(),
                    HasPermission = false
                });
            }

            // Grants come from the user's roles through SYS_USERROLERELATION and are limited to
            // PR_CODE 'P'. Both the stored USER_ID and the passed ID are upper-cased, so the user
            // match ignores case.
            Sql = "SELECT UPPER(PRG_ID) AS PRG_ID " +
                  " FROM SYS_USERPERMISSION " +
                  "  WHERE FROLEID IN (SELECT FROLEID FROM SYS_USERROLERELATION WHERE UPPER(USER_ID) =" + DBContext.GetDBParName("@PA1") + ") " +
                  " AND PR_CODE='P' ";
            DataTable dt = DBContext.Database.SqlQuery(Sql, DBContext.CreateParameter("@PA1", UserID.ToUpper()));

            var HasPermission = from DataRow r in dt.AsEnumerable()
                                select r["PRG_ID"].ToString();

            // Grants match on program number, while menu filtering later compares against Code
            // (FINTERID). Example: a program with FNUMBER 'ab01' and FINTERID 'x1' is granted by
            // PRG_ID 'ab01' (AB01 on both sides) and is then matched by a menu item with ID 'x1'.
            string[] HasPermissionCode = HasPermission.ToArray();

            // Every entry built above has type Program, so the Type check passes for each. A
            // program granted by several roles is still just marked true, and a grant naming an
            // unknown program matches nothing.
            for (int i = 0; i < AllPermissionInfo.Count; i++)
            {
                // 程序
                if (AllPermissionInfo[i].Type == "Program")
                {
                    if (HasPermissionCode.Contains(AllPermissionInfo[i].Key))
                    {
                        AllPermissionInfo[i].HasPermission = true;
                    }
                }
            }

            return AllPermissionInfo;
        }
        /// <summary>
        /// Copies the input into a new 128-byte array, truncating input longer than 128 bytes and
        /// leaving the remaining bytes zero. Example: a 1-byte input gives one copied byte followed
        /// by 127 zeros.
        /// </summary>
        private byte[] ConvertByte(byte[] bytes)
        {
            byte[] nb = new byte[128];
            for (int i = 0; i < nb.Length && i < bytes.Length; i++)
            {
                nb[i] = bytes[i];
            }
            return nb;
        }
        /// <summary>
        /// Builds top-level menu groups from SYS_PROGRAMCYCLE joined to SYS_BILLTEMPLATE, each with
        /// its programs as sub-menus; a null or empty fPRTypes selects FPRTYPE '3'.
        /// </summary>
        private List<ODKMenu> GetSystemMenu(APPServerContext DBContext, List<string> fPRTypes = null)
        {
            string WhereFPRType = "";
            List<object> parameters = new List<object>();
            if (fPRTypes == null || fPRTypes.Count <= 0)
            {
                // 主菜单
                WhereFPRType = " where T1.FPRTYPE in ( '3') and T1.SHOW_YN='Y' ";
            }
            else
            {
                // Each type value gets its own parameter, @PT0, @PT1 and so on. The placeholder
                // names and the parameters are built in the same loop, so their order stays
                // paired.
                List<string> parNames = new List<string>();
                for (int i = 0; i < fPRTypes.Count; i++)
                {
                    parNames.Add(DBContext.GetDBParName("@PT" + i));
                    parameters.Add(DBContext.CreateParameter("@PT" + i, fPRTypes[i]));
                }
                WhereFPRType = " where T1.FPRTYPE in (" + string.Join(",", parNames) + ") and T1.SHOW_YN='Y' ";
            }
            List<string> sqlList = new List<string>();
            // FGROUPNAME falls back to FNAME when FGNAME is an empty string; only rows with
            // SHOW_YN 'Y' are read.
            sqlList.Add(@" select T1.*,                                                            
 case T1.FGNAME when N'' then T1.FNAME else T1.FGNAME end FGROUPNAME,    
 T2.FTNAME, T2.FCNAME, T2.FENAME,                                        
 T2.FASNAME, T2.FASBILLNAME, T2.FASLISTNAME,                             
 T2.FWEBBILL, T2.FWEBLIST                                                
 from SYS_PROGRAMCYCLE T1                                                
 join SYS_BILLTEMPLATE T2 on T1.FNUMBER = T2.FNUMBER                     
" + WhereFPRType);

            // The single statement is passed as a list, and the rows are read from the first table
            // of the returned DataSet.
            DataSet dataSet = DBContext.Database.SqlQuery(sqlList, parameters.ToArray());

            List<ODKMenu> data = new List<ODKMenu>();
            string LangName = "FNAME";// 仅显示中文，根据语言类型拼接名称

            // Rows are grouped by parent key, name and sequence. The groups are ordered by
            // sequence as text, so a sequence of "10" sorts before "9".
            var grouped = from o in dataSet.Tables[0].AsEnumerable()
                          group o by new { KEY = o["FPARENT"].ToStringEx(), NAME = o["FPARENTNA"].ToStringEx(), SEQ = o["FPARENTSEQ"].ToStringEx() }
                          into p
                          orderby p.Key.SEQ
                          select p;

            foreach (var item in grouped)
            {
                ODKMenu odkMenu = new ODKMenu()
                {
                    KEY = item.Key.KEY,
                    NAME = item.Key.NAME,
                    MenuType = "Rotate",
                    PrgType = "NormalMenu",
                    ID = item.Key.KEY,
                    FIMAGE = ""
                };

                // Children are selected again from all rows by parent key alone and ordered by
                // RO_CSEQ as text; each group therefore holds at least its own rows.
                foreach (var items in dataSet.Tables[0].AsEnumerable().Where(o => o["FPARENT"].ToStringEx().Equals(item.Key.KEY)).OrderBy(o => o["RO_CSEQ"].ToStringEx()))
                {
                    string FWEBBILL = items["FWEBBILL"].ToStringEx();

                    ODKMenu odkSubMenu = new ODKMenu()
                    {
                        KEY = items["FNUMBER"].ToStringEx(),
                        NAME = items[LangName].ToStringEx(),
                        MenuType = "Program",
                        FTYPE = items["FTYPE"].ToStringEx(),
                        PrgType = items["FPRTYPE"].ToStringEx(),
                        FWEBBILL = FWEBBILL,
                        ID = items["FINTERID"].ToStringEx()
                    };

                    // When a program number's part before the first '-' is AUTO in any case (for
                    // example "auto-01", or a bare "AUTO"), its thumbnail is read from
                    // T_AUTOKB_HEAD. This costs one extra query per such program, and a missing
                    // row leaves FIMAGE unset.
                    if (odkSubMenu.KEY.Split('-')[0].ToUpper().Equals("AUTO"))
                    {
                        DataTable dt = DBContext.Database.SqlQuery("SELECT FTHUMBNAIL FROM T_AUTOKB_HEAD WHERE FBILLNO=" + DBContext.GetDBParName("@PA1"), DBContext.CreateParameter("@PA1", odkSubMenu.KEY));
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            odkSubMenu.FIMAGE = dt.Rows[0]["FTHUMBNAIL"].ToStringEx();
                        }
                    }

                    odkMenu.SubMenus.Add(odkSubMenu);
                }
                if (odkMenu.SubMenus.Count > 0)
                {
                    data.Add(odkMenu);
                }
            }

            return data;
        }
        /// <summary>
        /// Pins a program to the user's workbench, keyed by user and program ID. Calling it again
        /// for the same pair only refreshes the modifying user and time and adds no second row.
        /// </summary>
        [HttpPost]
        [Authorize]
        public IActionResult SetFavorites([FromBody] string ID)
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string UserID = LoginInfo.UserID;

                    try
                    {
                        bool IsNew = true;
                        // SingleOrDefault throws when more than one row matches the pair, and that
                        // error comes back as ErrCode 400.
                        sysPrgWorkbench prg = DBContext.SYS_PRGWORKBENCH.SingleOrDefault(o => o.USER_ID.Equals(UserID) && o.FID.Equals(ID));
                        if (prg == null)
                        {
                            prg = new sysPrgWorkbench();
                            // A new row uses the same GUID for both UID and FINTERID.
                            prg.UID = Guid.NewGuid().ToString();
                            prg.C_USER = UserID;
                            prg.USER_ID = UserID;
                            prg.M_USER = UserID;

                            prg.FINTERID = prg.UID;
                            prg.FID = ID;
                            // The row is serialized after its IDs and users are set, so
                            // CreateBilllNO receives them; the number is generated before the row
                            // is added to the context.
                            prg.FBILLNO = CreateBilllNO(JsonConvert.SerializeObject(prg), "WESYSA05", "SYS_PRGWORKBENCH", "FBILLNO", "", "");
                            IsNew = true;
                        }
                        else
                        {
                            IsNew = false;
                            prg.M_USER = UserID;
                            prg.M_YMD = DateTime.Now;
                        }
                        if (IsNew)
                        {
                            DBContext.SYS_PRGWORKBENCH.Add(prg);
                        }
                        else
                        {
                            DBContext.SYS_PRGWORKBENCH.Update(prg);
                        }

                        // One SaveChanges call commits either the insert or the update before the
                        // context is disposed.
                        DBContext.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                return Ok(new
                {
                    ErrCode = 0,
                    Data = ""
                });
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = ex.Message,
                });
            }
        }
        [HttpPost]
        [Authorize]
        public IActionResult DelFavorites([FromBody] string ID)
        {
            try
            {
                using (APPServerContext DBContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    try
                    {
                        sysPrgWorkbench prg = DBContext.SYS_PRGWORKBENCH.SingleOrDefault(o => o.USER_ID.Equals(LoginInfo.UserID) && o.FID.Equals(ID));
                        // Removing a program that is not pinned is not an error: SaveChanges runs
                        // with nothing to save and ErrCode 0 is returned.
                        if (prg != null)
                        {
                            DBContext.SYS_PRGWORKBENCH.Remove(prg);
                        }
                        DBContext.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                return Ok(new
                {
                    ErrCode = 0,
                    Data = ""
                });
            }
            catch (Exception ex)
            {
                return Ok(new
                {
                    ErrCode = 400,
                    Data = ex.Message,
                });
            }
        }
        /// <summary>
        /// A plain GET that needs no authentication and returns fixed text.
        /// </summary>
        [HttpGet]
        public IActionResult Index()
        {
            return Ok("你看到的是一个WebApi");
        }

        /// <summary>
        /// Static, so its entries are shared by all requests and kept for the life of the process;
        /// each run of IdempotentTest adds one timestamp.
        /// </summary>
        private static List<string> _testList = new List<string>() { };
        [HttpPost]
        [Filters.Idempotent]
        public async Task<BaseResponse<object>> IdempotentTest()
        {
            _testList.Add(DateTime.Now.ToString());
            // The five-second delay keeps the request running, so a repeated submission can
            // overlap it. The returned list shows every call whose body actually ran.
            await Task.Delay(TimeSpan.FromSeconds(5));
            // Returns a BaseResponse directly rather than Ok(...), so this action reports Success
            // and StatusCode instead of the ErrCode used elsewhere.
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
