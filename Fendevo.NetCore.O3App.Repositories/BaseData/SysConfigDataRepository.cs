/*
 * Reads and writes the app's base data over raw SQL: app versions, stock flex-value combinations,
 * stock lookups, home-page images, per-user diaries and matters, printers, generic basic-resource
 * lists and login user rows. Every public method opens its own APPServerContext from LoginInfo's
 * DBAias and UserID, builds one SQL string, runs it through the context's Database helpers and
 * disposes the context before returning. No state carries over between calls. Values from callers
 * are placed into quoted SQL literals through SqlValue. GetAllFlexValues is the only multi-step
 * path: it queries one table per flex item, and StockFlex then walks those tables recursively to
 * build every combination.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using ReportCodes = Fendevo.NetCore.O3App.Domain.Enums.ReportCodes;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Repositories.BaseData
{
    /// <summary>
    /// 基础数据接口实现
    /// </summary>
    [MapTo(typeof(ISysConfigDataRepository), ServiceLifetime.Transient)]
    public class SysConfigDataRepository : RepositoryBase<BaseEntity>, ISysConfigDataRepository
    {
        #region  (一)构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        public SysConfigDataRepository()
        {
        }
        #endregion

        /// <summary>
        /// SQL字符串字面量转义
        /// </summary>
        private static string SqlValue(object value)
        {
            // Null becomes an empty string and every single quote is doubled, so the text can sit
            // between quotes in a SQL literal; for example O'Neil becomes O''Neil. Callers must
            // still add the surrounding quotes themselves.
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }

        #region 公共方法① 版本升级检测

        /// <summary>
        /// 版本升级
        /// </summary>
        public async Task<TBdAppversion> GetLatestAppInfo(int apkTypeD)
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Rows for the app type come back sorted by FVersionCode descending, so the first
                // element is the newest version.
                List<TBdAppversion> appversions = await context.Database.SqlQueryAsync<TBdAppversion>($"{TBdAppversion.GetSelectSql()} WHERE FAPPTYPE={apkTypeD} ORDER BY FVersionCode DESC");
                // Only a null list is passed to Guard.For with the failure message; an empty list
                // gets past this check, and FirstOrDefault below then returns null.
                Guard.For<O3AppException>(() => appversions == null, "App版本信息获取失败");
                return appversions.FirstOrDefault();
            }
        }
        #endregion

        #region 公共方法② 获取辅助属性信息
        /// <summary>
        /// 获取辅助属性
        /// </summary>
        public async Task<List<BD_FLEXVALUES>> GetAllFlexValues(string finterid)
        {
            using (var context = new APPServerContext(LoginInfo.DBAias,LoginInfo.UserID))
            {
                // The FLEXCHAR value read here becomes the separator placed between the numbers of
                // successive flex items in each combination.
                var PBCursor = context.PBValue("FLEXCHAR,C,");
                var fLexChar = PBCursor["FLEXCHAR"].ToStringEx();

                string sql = string.Empty;
                DataSet dts = new DataSet();
                // Looks up the flex items of the given stock, one row per item, each carrying the
                // stock's own number.
                if (!string.IsNullOrEmpty(finterid))
                {
                    sql = $@" SELECT 
                         FDETAILID 
                         ,T02.FNUMBER AS FSTOCKNUMBER
                         FROM T_BD_STOCKFLEXITEM T01
                         LEFT JOIN T_BD_STOCK T02  ON T01.FINTERID = T02.FINTERID 
                         WHERE T01.FINTERID='{SqlValue(finterid)}'";
                }
                DataTable dtDetailIDs = context.Database.SqlQuery(sql);  
                // One value query runs per flex item, and its DataTable is added to dts in the
                // same order as the item rows. That order fixes the order of segments in every
                // combination. The loop is awaited, so dts is complete before StockFlex reads it.
                await Task.Run(() => {
                    foreach (DataRow row in dtDetailIDs.Rows)
                    {
                        // The stock number is embedded as a constant column so that each value row
                        // carries it through to the result; values are found by FBODYID matching
                        // the item's FDETAILID.
                        sql = string.Format(@"SELECT  
                             T01.FDETAILID
                            ,T01.FINTERID
                            ,'{0}' AS FSTOCKNUMBER
                            ,T02.FNUMBER AS FNUMBER  
                            FROM T_BD_STOCKFLEXDETAIL T01 
                            LEFT JOIN T_BAS_FLEXVALUESENTRY T02 ON T01.FFLEXENTRYID = T02.FDETAILID 
                            WHERE FBODYID = '", SqlValue(row["FSTOCKNUMBER"])) + SqlValue(row["FDETAILID"]) + "'";
                        dts.Tables.Add(context.Database.SqlQuery(sql));
                    }
                });
                List<BD_FLEXVALUES> retdata = new List<BD_FLEXVALUES>();
                // Starts the recursion at table 0 with an empty prefix; retdata is filled in
                // place.
                StockFlex(dts, retdata,0,string.Empty, fLexChar);
                return retdata;
            }
        }
        /// <summary>
        /// 获取辅助属性子方法
        /// </summary>
        /// <param name="dsFLEX">源辅助属性值</param>
        /// <param name="dtFlexValues">返回值</param>
        /// <param name="dtIndex">行序号</param>
        public void StockFlex(DataSet dsFLEX, List<BD_FLEXVALUES> dtFlexValues, int dtIndex, string FLEXVALUENUMBER, string fLexChar)
        {
            // Builds the cartesian product of the tables' FNUMBER values. While a later table
            // exists, each row of the current table extends the prefix with its FNUMBER plus
            // fLexChar and recurses into the next table. Example: tables with values {R,G} and
            // {S,L} and separator "-" give R-S, R-L, G-S, G-L, so the result count is the product
            // of the row counts.
            if (dsFLEX.Tables.Count > dtIndex + 1)
            {
                foreach (DataRow row in dsFLEX.Tables[dtIndex].Rows)
                {
                    StockFlex(dsFLEX, dtFlexValues, dtIndex + 1, FLEXVALUENUMBER + row["FNUMBER"].ToStringEx()+ fLexChar,fLexChar);
                }
            }
            else if (dsFLEX.Tables.Count > dtIndex)
            {
                foreach (DataRow row in dsFLEX.Tables[dtIndex].Rows)
                {
                    BD_FLEXVALUES bD_FLEXVALUES = new BD_FLEXVALUES();
                    // FSTOCKINTERID and FSTOCKNUMBER come only from the last table's row, whose
                    // FINTERID is the T_BD_STOCKFLEXDETAIL row's FINTERID.
                    bD_FLEXVALUES.FSTOCKINTERID = row["FINTERID"].ToStringEx();
                    bD_FLEXVALUES.FNUMBER = FLEXVALUENUMBER +row["FNUMBER"].ToStringEx();
                    bD_FLEXVALUES.FSTOCKNUMBER = row["FSTOCKNUMBER"].ToStringEx();
                    dtFlexValues.Add(bD_FLEXVALUES);
                }
            }
        }
        #endregion

        #region 公共方法③ 库存数据获取
        /// <summary>
        /// Both the "stockNumber" and "orgid" keys must be present, since the Dictionary indexer
        /// throws KeyNotFoundException for a missing key.
        /// </summary>
        public async Task<List<T_BD_STOCK>> GetAllStock(Dictionary<string, string> paramaters)
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                string stockNumber = Fendevo.Data.TypeExtend.ToStringEx(paramaters["stockNumber"]);
                string fCompanyID = Fendevo.Data.TypeExtend.ToStringEx(paramaters["orgid"]);
                string sql = string.Empty;
                if (fCompanyID.IsNullOrEmpty())
                {
                    sql = @"select FINTERID,FNUMBER,FSTOCKPROPERTY,FISOPENLOCATION
                        FROM  T_BD_STOCK
                        WHERE FNUMBER='" + SqlValue(stockNumber) + "'";
                }
                else
                {
                    // With a company id, stocks of that company and stocks whose FCOMPANYID is
                    // empty both match, so a stock with no company is visible to every company.
                    sql = @"select FINTERID,FNUMBER,FSTOCKPROPERTY,FISOPENLOCATION
                        FROM  T_BD_STOCK
                        WHERE FNUMBER='" + SqlValue(stockNumber) + "' AND (FCOMPANYID='" + SqlValue(fCompanyID) + "' OR FCOMPANYID='')";
                }
                
                // Every matching row is returned; several can come back when the number exists for
                // more than one company.
                List<T_BD_STOCK> retData = await context.Database.SqlQueryAsync<T_BD_STOCK>(sql);

                return retData;
            }
        }
        #endregion

        #region 公共方法④ 首页获取图片
        public async Task<List<T_BAS_IMAGEPAGEVIEW>> GetAllImagePageView()
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Only the six rows with FSTATUS 40 and the highest FNUMBER are read.
                string sql = @"SELECT TOP 6
                           FIMAGE
                           FROM T_BAS_IMAGEPAGEVIEW
                           WHERE(FSTATUS=40)
                            ORDER BY FNUMBER DESC";
                DataTable dtResult= context.Database.SqlQuery(sql);
                List<T_BAS_IMAGEPAGEVIEW> retData = new List<T_BAS_IMAGEPAGEVIEW>();
                await Task.Run(()=> {
                    foreach (DataRow row in dtResult.Rows)
                    {
                        // FIMAGE must hold binary data, because it is cast straight to byte[]. It
                        // is returned as Base64 so it can travel as text.
                        retData.Add(new T_BAS_IMAGEPAGEVIEW { FIMAGEBASE64 = Convert.ToBase64String((byte[])row["FIMAGE"]) });
                    }
                });

                return retData;
            }
        }
        #endregion

        #region 公共方法⑤ 个人日记管理

        /// <summary>
        /// Diaries are always limited to the logged-in user. Each filter is added only when its
        /// argument is non-empty, so two empty arguments return all of the user's entries.
        /// </summary>
        public async Task<List<T_BD_PERSONDIARY>> GetAllPersonDiary(string dateTime, string finterID)
        {
            using (var context = new APPServerContext(LoginInfo.DBAias,LoginInfo.UserID))
            {
                string sql = string.Empty;
                sql = @"SELECT
                    FDATE,
                    FNAME,
                    FCONTENT,
                    FSTARTTIME,
                    FENDTIME,
                    FINTERID
                    FROM T_BD_PERSONDIARY 
                    WHERE C_USER='" + SqlValue(LoginInfo.UserID) + "'";
                if (!dateTime.IsNullOrEmpty())
                {
                    // DATEDIFF by DAY equal to zero matches any FDATE on the same calendar day as
                    // dateTime, whatever the time parts.
                    sql =sql+ "  AND DATEDIFF(DAY,FDATE,'" + SqlValue(dateTime) + "')=0";
                }
                if (!finterID.IsNullOrEmpty())
                {
                    sql = sql + "  AND FINTERID='" + SqlValue(finterID) + "'";
                }
                List<T_BD_PERSONDIARY> retData = await context.Database.SqlQueryAsync<T_BD_PERSONDIARY>(sql);

                return retData;
            }
        }
        #endregion

        #region 公共方法⑥ 更新个人日记

        public async Task<List<T_BD_PERSONDIARY>> UpDatePersonDiary(T_BD_PERSONDIARY diary)
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                string sql = string.Empty;
                // The existence check uses both FINTERID and the current user, so another user's
                // entry with the same id is never updated; the call inserts a new row instead.
                sql = @" SELECT * FROM T_BD_PERSONDIARY WHERE FINTERID='" + SqlValue(diary.FINTERID) + "' AND C_USER='" + SqlValue(LoginInfo.UserID) + "'";
                DataTable tb= context.Database.SqlQuery(sql);
                if (tb.Rows.Count > 0)
                {
                    // An update changes the name, content and times but leaves FDATE as it was.
                    sql = @"update T_BD_PERSONDIARY set FNAME ='"+SqlValue(diary.FNAME)+"',FCONTENT='"+SqlValue(diary.FCONTENT)+"',FSTARTTIME='"+SqlValue(diary.FSTARTTIME)+"',FENDTIME='"+SqlValue(diary.FENDTIME)+"' WHERE FINTERID='"+SqlValue(diary.FINTERID)+"' AND C_USER='"+SqlValue(LoginInfo.UserID)+"'";
                }
                else {
                    // On insert the diary's own FINTERID is not used: FINTERID and UID each get a
                    // fresh, separate GUID, and FDATE is taken from the argument.
                    sql = @"insert into T_BD_PERSONDIARY (FDATE,C_USER,FNAME,FCONTENT,FSTARTTIME,FENDTIME,FINTERID,UID) values('" + SqlValue(diary.FDATE) + "','" + SqlValue(LoginInfo.UserID) + "','" + SqlValue(diary.FNAME) + "','" + SqlValue(diary.FCONTENT) + "','" + SqlValue(diary.FSTARTTIME) + "','" + SqlValue(diary.FENDTIME) + "','" + Guid.NewGuid().ToStringEx() + "','" + Guid.NewGuid().ToStringEx() + "')";
                }
                List<T_BD_PERSONDIARY> retData = await context.Database.SqlQueryAsync<T_BD_PERSONDIARY>(sql);

                return retData;
            }
        }
        #endregion

        #region 公共方法⑦ 删除个人日记
        public async Task<string> DeletePersonDiary(string interId)
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                string sql = string.Empty;
                sql = "DELETE FROM T_BD_PERSONDIARY WHERE FINTERID='" + SqlValue(interId) + "' AND C_USER='" + SqlValue(LoginInfo.UserID) + "'";
                // The delete also requires C_USER to match, so only the caller's own entries are
                // removed.
                await context.Database.SqlNonQueryAsync(sql);                
                // The same message is returned whether or not any row matched the id.
                return "删除成功！";
            }
        }
        #endregion

        #region 公共方法⑧ 事项管理
        /// <summary>
        /// 获取事项列表
        /// </summary>
        public async Task<List<T_BD_PERSONALMATTERS>> GetAllPersonalMatters()
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                string reData = string.Empty;
                // Unlike diaries, this reads the matters of all users, newest FPERSONALDATE first,
                // and returns only the text and the date.
                reData = @" SELECT  
                        FINFO,FPERSONALDATE  
                        FROM T_BD_PERSONALMATTERS 
                        ORDER BY FPERSONALDATE DESC";

                List<T_BD_PERSONALMATTERS> retData = await context.Database.SqlQueryAsync<T_BD_PERSONALMATTERS>(reData);
               
                return retData;
            }
        }
        #endregion

        #region 公共方法9 更新事项
        /// <summary>
        /// 更新事项
        /// </summary>
        public async Task<List<T_BD_PERSONALMATTERS>> UpdatePersonalMatters(JObject data)
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                string FINFO = Fendevo.Data.TypeExtend.ToStringEx(data["FINFO"]);
                string FPERSONALDATE = Fendevo.Data.TypeExtend.ToStringEx(data["FPERSONALDATE"]);

                // The same GUID fills both UID and FINTERID. C_YMD is set by the database server's
                // GETDATE() rather than by the client clock.
                string UID = Guid.NewGuid().ToString();
                string sql = string.Empty;
                // Each call inserts a new row; existing matters are never changed here.
                sql = " INSERT INTO  T_BD_PERSONALMATTERS (FINFO,FPERSONALDATE,C_YMD,C_USER,UID,FINTERID) VALUES('" + SqlValue(FINFO) + "','" + SqlValue(FPERSONALDATE) + "',GETDATE(),'" + SqlValue(LoginInfo.UserID) + "','" + UID + "','" + UID + "')";

                List<T_BD_PERSONALMATTERS> retData = await context.Database.SqlQueryAsync<T_BD_PERSONALMATTERS>(sql);

                return retData;
            }
        }
        #endregion

        #region 公共方法10 打印机
        /// <summary>
        /// 获取打印机数据
        /// </summary>
        public async Task<List<SysPrintData>> SysPrintIteam(SysPrintIteam data)
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Printers are chosen by FMODELKEY matching PrgKey. The MAC and organization
                // filters are appended only when requested.
                string sql = @"SELECT 
                        FIPIF,--打印机ip
                        FPORTNUMBER,--端口号
                        FPRINTNAME,--打印机名称
                        FMOULD,--模板
                        FEQUIPMENT--设备号
                        FROM T_BOS_PRINTSERVER
                        WHERE FMODELKEY='" + SqlValue(data.PrgKey) + "'";
                if (data.IsUsedMac)
                {
                    // When IsUsedMac is set, only printers registered in FEQUIPMENT to this
                    // device's MAC are returned.
                    sql += " AND FEQUIPMENT='" + SqlValue(data.PhoneMAC) + "'";
                }
                if (!data.OrgID.IsNullOrWhiteSpace())
                {
                    sql += " AND FCOMPANYID='" + SqlValue(data.OrgID) + "'";
                }
                List<SysPrintData> retData = await context.Database.SqlQueryAsync<SysPrintData>(sql);

                return retData;
            }
        }

        /// <summary>
        /// 获取蓝牙打印机
        /// </summary>
        public async Task<List<Basic>> SysPrintBluetooth(SysPrintIteam data) 
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Bluetooth printers ignore PrgKey and the MAC. Only undeleted rows, optionally
                // for one organization, are listed in the common Basic shape.
                string sql = @"SELECT 
                         FINTERID AS FID
                        ,FNUMBER AS FNO
                        ,FNAME
                        ,FCOMPANYID
                         FROM T_BAS_BTPRINTER
                         WHERE FDELETED=0";
                
                if (!data.OrgID.IsNullOrWhiteSpace())
                {
                    sql += " AND FCOMPANYID='" + SqlValue(data.OrgID) + "'";
                }
                List<Basic> retData = await context.Database.SqlQueryAsync<Basic>(sql);

                return retData;
            }
        }
        #endregion

        #region 公共方法11 基础资料
        /// <summary>
        /// 获取基础资料
        /// </summary>
        public async Task<List<Basic>> QueryALLResource(Dictionary<string, string> paramaters)
        {
            // basicNO and basicType are required keys, and basicType must parse as an integer or
            // Convert.ToInt32 throws. orgId is optional and defaults to empty.
            string queryNO = TypeExtend.ToStringEx(paramaters["basicNO"]);
            int queryType = Convert.ToInt32(paramaters["basicType"]);
            string orgId = string.Empty;
            if (paramaters.ContainsKey("orgId"))
            {
                orgId = TypeExtend.ToStringEx(paramaters["orgId"]);
            }
            string sql = string.Empty;
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                var sqlWhere = "";
                // The shared filter is built for every type except 2 and 3, but only the default
                // branch uses it. Types 2 and 3 also reach the default branch, so they list the
                // whole table without number or organization filtering.
                if (queryType != 2 && queryType != 3)
                    sqlWhere = (string.IsNullOrEmpty(queryNO) ? "" : " AND FNUMBER LIKE '%" + SqlValue(queryNO) + "%' ")
                                  + (string.IsNullOrEmpty(orgId) ? "" : " AND FCOMPANYID = '" + SqlValue(orgId) + "' ");

                switch (queryType)
                {
                    // 部门
                    case 1:
                        // currentTranTypeq is read only for departments and must then be present.
                        // It is upper-cased so the comparison below ignores case.
                        string strTYPE= TypeExtend.ToStringEx(paramaters["currentTranTypeq"]).ToUpper();
                        // For the listed PRD_ and SP_ transaction types, only departments whose
                        // property entry number is DP01_SYS are returned; other types get no
                        // property filter.
                        sql = string.Format(@"
                                        SELECT
                                        S.FINTERID AS FID
                                       ,S.FNUMBER AS FNO
                                       ,S.FNAME 
                                       ,S.FCOMPANYID
                                       FROM T_BD_DEPARTMENT S
                                       LEFT JOIN T_BAS_ASSISTANTDATAENTRY S1 ON S.FDEPTPROPERTY=S1.FINTERID
                                       WHERE S.FSTATUS=40 AND S.FDELETED = 0 {0} {1} {2}
                                       ORDER BY S.FNUMBER ASC",
                        string.IsNullOrEmpty(queryNO) ? "" : " AND S.FNUMBER LIKE '%" + SqlValue(queryNO) + "%'",
                        string.IsNullOrEmpty(orgId) ? "" : " AND S.FCOMPANYID = '" + SqlValue(orgId) + "' ",
                        (strTYPE.Equals("PRD_RESTOCK") || strTYPE.Equals("PRD_PICKMTRL") || strTYPE.Equals("PRD_RETURNMTRL") || strTYPE.Equals("PRD_INSTOCK") || strTYPE.Equals("SP_PICKMTRL") || strTYPE.Equals("SP_RETURNMTRL") || strTYPE.Equals("SP_INSTOCK")) ? " AND S1.FNUMBER='DP01_SYS' ":""
                        );
                        break;
                    // 异常类型
                    case 14:
                        // FPHONEID is filled from the number of the event's type entry.
                        sql = @"
                                SELECT
	                             S.FINTERID AS FID
                                ,S.FNUMBER AS FNO
                                ,S.FNAME 
                                ,B.FNUMBER AS FPHONEID
                                ,S.FCOMPANYID
                                FROM T_AS_WARNINGEVENT S
                                LEFT JOIN T_BAS_ASSISTANTDATAENTRY B ON B.FINTERID = S.FTYPEID
                                WHERE S.FSTATUS=40 AND S.FDELETED = 0 " + (string.IsNullOrEmpty(queryNO) ? "" : " AND S.FNUMBER LIKE '%" + SqlValue(queryNO) + "%'") + " " +
                               (string.IsNullOrEmpty(orgId) ? "" : " AND S.FCOMPANYID = '" + SqlValue(orgId) + "' ") + @"
                                ORDER BY S.FNUMBER ASC";
                        break;
                    // 查询产品
                    case 15:
                        // Products use an exact FNUMBER match instead of LIKE and keep only rows
                        // with FERPCLSID=2 and FSUITE=0. The name is shown as number=>name, for
                        // example M01=>Bolt.
                        sql = @"
                                  SELECT 
                                    DISTINCT
                                    S.FINTERID AS FID
                                   ,S.FNUMBER AS FNO
                                   ,S.FNUMBER +'=>'+ S.FNAME AS FNAME
                                   ,S.FCOMPANYID
                                  FROM T_BD_MATERIAL S
                                  --INNER JOIN T_BD_BOM S2 ON S.FINTERID=S2.FMATERIALID
                                  --AND S2.FSTATUS=40 AND S2.FDELETED = 0 
                                  WHERE S.FSTATUS=40 AND S.FDELETED = 0 AND S.FERPCLSID=2 AND S.FSUITE=0 " + (string.IsNullOrEmpty(queryNO) ? "" : " AND S.FNUMBER='" + SqlValue(queryNO) + "'") + " " +
                                  (string.IsNullOrEmpty(orgId) ? "" : " AND S.FCOMPANYID='" + SqlValue(orgId) + "' ") + @"
                                  ORDER BY S.FNUMBER ASC";
                        break;
                    // 辅助资料
                    case 16:
                        // Here basicNO names the assistant-data group by its number, matched
                        // exactly, and the entries of that group are returned. orgId is not
                        // applied.
                        sql = string.Format(@"
                                 SELECT 
	                                A.FINTERID AS FID
	                                ,A.FNUMBER AS FNO
	                                ,A.FDATAVALUE AS FNAME
	                                ,B.FCOMPANYID
                                FROM T_BAS_ASSISTANTDATAENTRY A
                                LEFT JOIN T_BAS_ASSISTANTDATA B ON B.FINTERID = A.FID
                                WHERE A.FDELETED = 0 AND B.FNUMBER = '" + SqlValue(queryNO) + @"' 
                                ORDER BY A.FNUMBER ASC");
                        break;
                    //不良原因    
                    case 11:
                        // Bad reasons are reached through process entries. basicNO filters on the
                        // process number, and each row carries that number as FPROCESSNO.
                        sql = string.Format(@"SELECT A.FBADREASONID AS FID,
                                                  C.FNUMBER AS FNO,
                                                  C.FNAME,
                                                  B.FNUMBER AS FPROCESSNO,
                                                  B.FCOMPANYID                                                  
                                    FROM T_SFC_PROCESSENTRY A
                                    LEFT JOIN T_SFC_PROCESS B ON A.FINTERID=B.FINTERID
                                    LEFT JOIN T_QM_BADREASONS C ON A.FBADREASONID=C.FINTERID
                                    WHERE B.FSTATUS=40 AND B.FDELETED = 0 " + (string.IsNullOrEmpty(queryNO) ? "" : " AND B.FNUMBER LIKE '%" + SqlValue(queryNO) + "%'") + " " +
                               (string.IsNullOrEmpty(orgId) ? "" : " AND B.FCOMPANYID = '" + SqlValue(orgId) + "' ") + @"
                                          ORDER BY C.FNUMBER ASC");
                        break;
                    default:
                        // The table name is the member name of ReportCodes.BasicTableName for
                        // queryType, so queryType must be a defined member; an undefined value
                        // formats as the bare number.
                        sql = string.Format(@"
                                  SELECT
                                  FINTERID AS FID
                                 ,FNUMBER AS FNO
                                 ,FNAME 
                                 ,FCOMPANYID
                                 ,C_YMD AS FTIME
                                 FROM {0} 
                                 WHERE FSTATUS=40 AND FDELETED = 0 {1}
                                 ORDER BY FNUMBER ASC",(ReportCodes.BasicTableName)queryType, sqlWhere);
                        break;
                }
                // All branches share this one query call; the aliases FID, FNO and FNAME give
                // every branch the same Basic shape.
                List<Basic> retData = await context.Database.SqlQueryAsync<Basic>(sql);

                return retData;
            }
        }


        #endregion

        #region 公共方法12 查询登录用户信息
        public async Task<LoginRequest> QueryLoginUserInfo(string useNO)
        {
            try
            {
                using (var context = new APPServerContext(LoginInfo.DBAias,LoginInfo.UserID))
                {
                    string reData = String.Empty;
                    reData = @" SELECT
                         USER_ID AS UserID
                        ,USER_NAME AS UserName
                        ,PR_PASSWORD AS Password
                        ,IS_PDA AS IsPDA
                        ,PATYPE AS PAType
                        ,EMAIL
                        ,PA_ID AS PAID
                        ,ERPID
                        ,ISDEFAULT
                        ,CARDID
                        ,DOMAINUSER
                        ,LASTLOGINTIME
                        ,LASTCPTIME
                        ,PHOTO
                        FROM SYS_LOGINUSER
                        WHERE USER_ID='" + SqlValue(Fendevo.Data.TypeExtend.ToStringEx(useNO))+"'";
                    // The user is looked up by USER_ID alone.
                    List<LoginRequest> retData = await context.Database.SqlQueryAsync<LoginRequest>(reData);
                    // Returns the first match, or an empty LoginRequest when no row exists, so
                    // callers get a non-null object either way.
                    if (retData != null && retData.Count > 0)
                    {
                        return retData[0];
                    }
                    else
                    {
                        return new LoginRequest();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure from opening the context or running the query is passed on to the
                // caller.
                throw ex;
            }
        }
        #endregion
    }
}
