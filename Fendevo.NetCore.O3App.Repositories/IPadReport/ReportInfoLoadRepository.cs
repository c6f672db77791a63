/*
 * Serves a shop-floor terminal, identified by a phone or computer id: it lists resources, teams
 * and employees, builds live production snapshots per resource, claims resources for the terminal
 * or releases them, and checks scanned barcodes. Every public method opens its own
 * APPServerContext from LoginInfo and disposes it when the method returns, and each string
 * argument is passed through EscapeSql before it is spliced into SQL text. GetReportDataFromDB is
 * the core read: it runs four queries in one batch and joins their result tables in memory per
 * resource. SubmitResouces uses it to decide each resource's state, writes the claims in one
 * transaction, and reloads in-report resources after the commit. GetMaterialInfoByBarcode calls
 * GetBarcodeType to turn away serial-number codes.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model; 
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain;
using System.Data;
using System.Data.SqlClient;
using Fendevo.Data;
using System.Linq;
using System.Text;
using System.Collections;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Repositories.IPadReport
{
    /// <summary>
    /// 拿取资源汇报信息
    /// </summary>
    [MapTo(typeof(IReportInfoLoadRepository), ServiceLifetime.Transient)]
    public class ReportInfoLoadRepository : RepositoryBase<BaseEntity>, IReportInfoLoadRepository
    {
        /// <summary>
        /// The class declares no fields, so instances are interchangeable; this matches the
        /// transient registration in MapTo.
        /// </summary>
        public ReportInfoLoadRepository()
        {

        }

        /// <summary>
        /// 根据工作中心获取资源
        /// </summary>
        public async Task<List<Basic>> QueryResourceByWorkCenter(Dictionary<string, string> paramaters)
        {
            // "data" must hold a JSON array of work-centre numbers. The dictionary indexer throws
            // KeyNotFoundException if the key is absent.
            var listNO = paramaters["data"].JsonDeserialize<List<string>>();
            var sql = string.Empty;
            // The using declaration disposes the context at the end of the method; the braced
            // block that follows only scopes the code.
            using var context = new APPServerContext(LoginInfo.DBAias,LoginInfo.UserID);
            {
                // Each number is quote-escaped and joined with "','", so ["WC01","WC02"] becomes
                // IN ('WC01','WC02'). The WHERE on T3 drops resources that belong to no work
                // centre, although the joins are LEFT. A resource in two listed centres comes back
                // twice. FNAME is built as "number | name" for display, and resources flagged
                // FISREPAIR are left out.
                sql = string.Format(@"
                                  SELECT 
                                     T1.FINTERID AS FID
                                    ,T1.FNUMBER AS FNO
                                    ,(T1.FNUMBER+' | '+T1.FNAME) AS FNAME
                                    ,T1.FCOMPUTERID AS FPHONEID
                                    ,T1.FCOMPANYID
                                   FROM T_ENG_RESOURCE T1
                                   LEFT JOIN T_ENG_WORKCENTERENTRY T2 ON T2.FRESOURCEID = T1.FINTERID
                                   LEFT JOIN T_ENG_WORKCENTER T3 ON T3.FINTERID = T2.FINTERID
                                   WHERE T3.FNUMBER IN ('{0}') AND T1.FISREPAIR=0 ORDER BY T1.FNUMBER",string.Join("','", listNO.Select(no => EscapeSql(no))));
                // The aliases FID, FNO and FNAME match the Basic members that this class fills by
                // hand elsewhere.
                return await context.Database.SqlQueryAsync<Basic>(sql);
            }
        }

        /// <summary>
        /// 获取班组或员工
        /// </summary>
        public async Task<List<Basic>> GetTeamEmpTwo(Dictionary<string, string> paramaters)
        {
            // The number is escaped once here and reused by whichever query the switch picks.
            var queryNO = EscapeSql(paramaters["basicNO"]);
            var SQL = string.Empty;
            using var context = new APPServerContext(LoginInfo.DBAias,LoginInfo.UserID);
            // Convert.ToInt32 throws FormatException on a non-numeric basicType. A value other
            // than 1 or 2 leaves SQL as string.Empty, and that empty text is what goes to
            // SqlQueryAsync.
            switch(Convert.ToInt32(paramaters["basicType"]))
            {
                //班组
                case 1:
                    // Type 1 treats basicNO as a team number and returns every employee of that
                    // team, ordered by employee number.
                    SQL  = string.Format(@"
                                  SELECT
		                              S2.FINTERID AS FID
	                                 ,S2.FNUMBER AS FNO
	                                 ,S2.FNAME 
	                                 ,S2.FCOMPANYID
                                 FROM T_PRD_SHIFTGROUPENTRY S
                                 INNER JOIN T_PRD_SHIFTGROUP S1 ON S1.FINTERID=S.FINTERID
                                 INNER JOIN T_HR_EMPINFO S2 ON S2.FINTERID=S.FEMPID
                                 WHERE S1.FNUMBER='{0}'
                                 ORDER BY S2.FNUMBER ASC",queryNO);
                    // Ends case 1 so that SQL keeps the team query.
                    break;
                //员工
                case 2:
                    // Type 2 treats basicNO as an employee number and returns one team. It takes
                    // the first by team number when the employee belongs to several, and the row
                    // carries the team's id, number and name, not the employee's.
                    SQL = string.Format(@"
                                  SELECT
                                      TOP 1
                                      S1.FINTERID AS FID
                                     ,S1.FNUMBER AS FNO
                                     ,S1.FName 
                                     ,S1.FCOMPANYID
                                 FROM T_PRD_SHIFTGROUPENTRY S
                                 INNER JOIN T_PRD_SHIFTGROUP S1 ON S1.FINTERID=S.FINTERID
                                 INNER JOIN T_HR_EMPINFO S2 ON S2.FINTERID=S.FEMPID
                                 WHERE S2.FNUMBER='{0}'
                                 ORDER BY S1.FNumber ASC",queryNO);
                    // Ends case 2 so that SQL keeps the employee query.
                    break;

            }

            // SQL holds the text from the matching case.
            return await context.Database.SqlQueryAsync<Basic>(SQL);

        }

        /// <summary>
        /// 实时拿取资源汇报信息
        /// </summary>
        public async Task<List<ProductionAct>> GetReportDataFromDB(string phoneID,string resourceID = "")
        {
            // whereSQL filters the state table, whose key FINTERID is the resource id. where2SQL
            // filters the staff, equipment and andon tables, which hold the resource id in
            // FRESOURCEID.
            string whereSQL= string.Empty;
            string where2SQL = string.Empty;
            // Stays empty and is returned as is when the terminal has no resources or the state
            // query finds no rows.
            List<ProductionAct> reportList = new List<ProductionAct>();

            // This context is also handed to ProcessHandleRepository, MouldHandleRepository and
            // MaterialHandleRepository, so their reads share its connection.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                //根据电脑ID获取资源
                if (StringExtensions.IsNullOrEmpty(resourceID))
                {
                    // Without an explicit resource, the method loads every resource bound to this
                    // terminal that is not deleted and has FSTATUS 40.
                    var dtResult = context.Database.SqlQuery("SELECT FINTERID FROM T_ENG_RESOURCE WHERE FDELETED=0 AND FSTATUS=40 AND FCOMPUTERID='" + EscapeSql(phoneID) + "'");

                    // A null table and an empty table both end the call early.
                    if (dtResult == null || !(dtResult.Rows.Count > 0))
                    {
                        // Task.Run only wraps the list that already exists.
                        return await Task.Run(() => reportList);
                    }

                    // For ids A1 and B2 this yields " AND S.FINTERID IN ('A1','B2')", and the next
                    // line builds the same list on FRESOURCEID. Field<string> needs FINTERID to be
                    // a string column.
                    whereSQL = " AND S.FINTERID IN ('" + string.Join("','", dtResult.AsEnumerable().Select(item => EscapeSql(item.Field<string>("FINTERID"))).ToList()) + "')";
                    where2SQL =  " AND S.FRESOURCEID IN ('" + string.Join("','", dtResult.AsEnumerable().Select(item => EscapeSql(item.Field<string>("FINTERID"))).ToList()) + "')";
                }
                else
                {
                    // When resourceID is given, phoneID plays no part in filtering. It is still
                    // passed on to GetOperateLogInfos below.
                    whereSQL = " AND S.FINTERID='" + EscapeSql(resourceID) + "'";
                    where2SQL = " AND S.FRESOURCEID='" + EscapeSql(resourceID) + "'";
                }

                // The position of each statement decides its index in the DataSet: 0 resource
                // state, 1 staff on duty, 2 bound equipment, 3 open andon calls.
                List<string> sqlList = new List<string>();
                // FREPORTSTARTTIMELENGTH counts seconds from the report start to now, and falls
                // back to FSTATUSTIME when the report start is at or before a fixed cutoff date.
                // PauseTimeLength sums finished pause entries; when run type is 5 it adds the
                // seconds since FSTATUSTIME for the pause still running. A resource with no report
                // gets FTYPEID and FRUNTYPE 90. The S5 join returns one row per work centre the
                // resource belongs to.
                sqlList.Add(string.Format(@" --资源信息
                                            SELECT
                                            S.FSTATUSTIME
                                            --开工总秒数
                                            ,ISNULL(DATEDIFF(SECOND,CASE WHEN S.FREPORTSTARTTIME <= '2020/01/01' THEN S.FSTATUSTIME ELSE S.FREPORTSTARTTIME END, GETDATE()),0) AS FREPORTSTARTTIMELENGTH
                                            --暂停总秒数
                                            ,CASE WHEN S1.FRUNTYPE='5' THEN (SELECT ISNULL(SUM(FTOTALSEC),0) FROM T_SFC_REPORTENTRY8 WHERE FEDTIME IS NOT NULL AND FINTERID=S1.FINTERID) 
                                                                            + ISNULL(DATEDIFF(SECOND, S.FSTATUSTIME, GETDATE()),0)
                                                  ELSE (SELECT ISNULL(SUM(FTOTALSEC),0) FROM T_SFC_REPORTENTRY8 WHERE FTYPE=5 AND FEDTIME IS NOT NULL AND FINTERID=S1.FINTERID)
                                                  END AS PauseTimeLength
                                            ,S.FINPUTBARTYPE
                                            ,S.FINPUTBARCODE
                                            ,S.FREPORTID
                                            ,S.FREPORTDETAILID
                                            ,S.FDATASTATUS
                                            ,S1.FBILLNO AS FREPORTNO
                                            ,S.FREPORTDETAILID
                                            ,ISNULL(S1.FTYPEID,90) AS FTYPEID
                                            ,ISNULL(S1.FRUNTYPE,90) AS FRUNTYPE
                                            ,S1.FTEAMID
                                            ,S2.FNUMBER AS FTEAMNO
                                            ,S2.FNAME AS FTEAMNAME
                                            ,S1.FSHIFTID
                                            ,S1.FDATE
                                            ,S3.FNUMBER AS FSHIFTNO
                                            ,S3.FNAME AS FSHIFTNAME
                                            ,S.FINTERID AS FRESOURCEID
                                            ,S4.FNUMBER AS FRESOURCENO
                                            ,S4.FNAME AS FRESOURCENAME
                                            ,S4.FSTANDPRO
                                            ,S4.FSTOCKID
                                            ,S4.FSTOCKLOCID
                                            ,S6.FINTERID AS FWORKCENTERID
                                            ,S6.FNUMBER AS FWORKCENTERNO
                                            ,S6.FNAME AS FWORKCENTERNAME
                                            ,S.FMOID
                                            ,S7.FBILLNO AS FMONO
                                            ,S9.FBATCHNO
                                            ,S8.FINTERID AS PRODUCTID
                                            ,S8.FNUMBER AS PRODUCTNO
                                            ,S8.FNAME AS PRODUCTNAME
                                            ,S9.FUNITID
                                            ,S.FCODE
                                            ,S.FFLOWCARDID
                                            ,S.FFLOWCARDDETAILID
                                            ,S9.FBILLNO AS FFLOWCARDNO
                                            ,S9.FMODETAILID
                                            ,S11.FINTERID AS FPROCESSID
                                            ,S11.FNUMBER AS FPROCESSNO
                                            ,S11.FNAME AS FPROCESSNAME
                                            ,ISNULL(S.FREPORTQTY,0) AS FREPORTQTY
                                            ,ISNULL(S10.FAUXQTY,0) AS FAUXQTY
                                            ,ISNULL(S10.FTOTALFINISHQTY,0) AS FTOTALFINISHQTY
                                            ,ISNULL(S10.FQUAQTY,0) AS FQUAQTY
                                            ,ISNULL(S10.FISHEADQC,0) AS FISHEADQC
                                            ,ISNULL(S10.FISFEED,0) AS FISFEED
                                            ,ISNULL(S10.FISUPPERMOLD,0) AS FISUPPERMOLD
                                            ,ISNULL(S10.FINSPECTIONCYCLE,0) AS FINSPECTIONCYCLE
                                            ,ISNULL(S10.FREPORTMODE,0) AS FREPORTMODE
                                            ,ISNULL(S10.FSNMODE,0) AS FSNMODE
                                            ,S10.FPLANSTARTDATE
                                            ,S10.FPLANFINISHDATE
                                            ,S10.FACTUALSTARTDATE
                                            FROM T_SFC_RESOURCEWORKSTATE(nolock) S
                                            LEFT JOIN T_SFC_REPORT(nolock) S1 ON S1.FINTERID=S.FREPORTID
                                            LEFT JOIN T_PRD_SHIFTGROUP(nolock) S2 ON S2.FINTERID=S1.FTEAMID
                                            LEFT JOIN T_ENG_SHIFTSLICE(nolock) S3 ON S3.FINTERID=S1.FSHIFTID
                                            LEFT JOIN T_ENG_RESOURCE(nolock) S4 ON S4.FINTERID=S.FINTERID
                                            LEFT JOIN T_ENG_WORKCENTERENTRY(nolock) S5 ON S5.FRESOURCEID=S.FINTERID
                                            LEFT JOIN T_ENG_WORKCENTER(nolock) S6 ON S6.FINTERID = S5.FINTERID
                                            LEFT JOIN T_PRD_MO(nolock) S7 ON S7.FINTERID=S.FMOID
                                            LEFT JOIN T_SFC_FLOWCARD(nolock) S9 ON S9.FINTERID=S.FFLOWCARDID
                                            LEFT JOIN T_BD_MATERIAL S8 ON S8.FINTERID=S9.FPRODUCTID
                                            LEFT JOIN T_SFC_FLOWCARDENTRY(nolock) S10 ON S10.FDETAILID=S.FFLOWCARDDETAILID
                                            LEFT JOIN T_SFC_PROCESS(nolock) S11 ON S11.FINTERID=S.FPROCESSID
                                            WHERE 1=1 {0} ORDER BY S.FSTATUSTIME;",whereSQL));
                //资源上岗人员信息
                sqlList.Add(string.Format(@"
                                            --资源上岗人员信息
                                            SELECT 
                                            	 S.FRESOURCEID
		                                        ,S.FEMPID
		                                        ,S1.FNUMBER AS FEMPNO
		                                        ,S1.FNAME AS FEMPNAME
		                                        ,S.FSTARTTIME
		                                        ,S.FTEAMID
		                                        ,S2.FNUMBER AS FTEAMNO
		                                        ,S2.FNAME AS FTEAMNAME
		                                        ,S.FSHIFTID
		                                        ,S3.FNUMBER AS FSHIFTNO
		                                        ,S3.FNAME AS FSHIFTNAME 
                                            FROM T_SFC_RESOURCEWORKEMP(nolock) S
                                            LEFT JOIN T_HR_EMPINFO(nolock) S1 ON S1.FINTERID = S.FEMPID
							                LEFT JOIN T_PRD_SHIFTGROUP(nolock) S2 ON S2.FINTERID = S.FTEAMID
		                                    LEFT JOIN T_ENG_SHIFTSLICE(nolock) S3 ON S3.FINTERID = S.FSHIFTID
                                            WHERE 1=1 {0}
                                            ORDER BY S.FSTARTTIME;", where2SQL));
                //资源绑定设备的信息
                sqlList.Add(string.Format(@"
                                            --资源绑定设备的信息
                                            SELECT
                                             S.FRESOURCEID
                                            ,S.FEQUIPID AS FID
                                            ,S1.FNUMBER AS FNO
                                            ,S1.FNAME AS FNAME
                                            ,S.C_YMD AS FTIME
                                            FROM T_SFC_RESOURCEWORKEQUIP S
                                            LEFT JOIN T_ENG_EQUIPMENT S1 ON S1.FINTERID=S.FEQUIPID
                                            WHERE 1=1 {0} ORDER BY S.C_YMD ;",where2SQL));
                //安灯提示
                sqlList.Add(string.Format(@"SELECT X.* FROM(SELECT 
		                                        S.FINTERID,S.FRESOURCEID,ROW_NUMBER() OVER (ORDER BY S.FCALLTIME DESC, S.C_YMD DESC) AS ROWNO,
		                                        S1.FNUMBER AS FResourceNo,
		                                        S2.FNUMBER AS FProductNumber,
		                                        S4.FBILLNO AS FFlowCardBillNO,
		                                        S.FPROCESSID,
		                                        S5.FNAME AS FProcessName,
		                                        ISNULL(S6.USER_NAME,ISNULL(S7.FNAME,'')) AS FCallName,
		                                        S8.FNAME AS FTypeName,
		                                        S.FCALLTIME,
		                                        DATEDIFF(MINUTE, S.FCALLTIME, ISNULL(S.FRESPONSETIME,GETDATE())) AS FCallTimeLengh,
		                                        ISNULL(S9.USER_NAME,ISNULL(S10.FNAME,'')) as FRespondName,
		                                        S.FRESPONSETIME,
		                                        S.FDULESTATUS,
		                                        CASE S.FDULESTATUS WHEN 2 THEN '异常呼叫'
					                                        WHEN 3 THEN '处理中'
					                                        WHEN 4 THEN '呼叫关闭'
					                                        WHEN 5 THEN '处理完成'
		                                        END AS FDuleStatusName
	                                        FROM T_SFC_ANDONWARNING S 
	                                        LEFT JOIN T_ENG_RESOURCE S1 on S1.FINTERID=S.FRESOURCEID  --资源
	                                        LEFT JOIN T_BD_MATERIAL S2 ON S2.FINTERID=S.FPRODUCTID  --产品
	                                        LEFT JOIN T_SFC_FLOWCARDENTRY S3 ON S3.FDETAILID=S.FWORKFLOWCARDDETAILID
	                                        LEFT JOIN T_SFC_FLOWCARD S4 ON S4.FINTERID=S3.FINTERID  --流转卡
	                                        LEFT JOIN T_SFC_PROCESS S5 on S5.FINTERID=S.FPROCESSID  --工序
	                                        LEFT JOIN SYS_LOGINUSER S6 on S6.USER_ID=S.FCALLID  --呼叫人
	                                        LEFT JOIN T_HR_EMPINFO S7 on S7.FINTERID=S.FCALLID
	                                        LEFT JOIN T_AS_WARNINGEVENT S8 on S8.FINTERID=S.FEVENTID  --呼叫事件
	                                        LEFT JOIN SYS_LOGINUSER S9 on S9.USER_ID=S.FRESPONSEID  --响应人
	                                        LEFT JOIN T_HR_EMPINFO S10 on S10.FINTERID=S.FRESPONSEID  
                                            WHERE S.FDULESTATUS NOT IN (4,5) {0})X
                                            ORDER BY X.ROWNO;", where2SQL));
                // The batch returns one DataSet. Table 3 keeps only calls whose FDULESTATUS is not
                // 4 or 5, numbered newest call first, and table 1 is ordered by FSTARTTIME, which
                // the .Last() below relies on.
                var dsResult = context.Database.SqlQuery(sqlList);
                // With no state rows the method returns an empty list. One ProductionAct is built
                // per row of table 0.
                if (dsResult != null && dsResult.Tables[0] != null && dsResult.Tables[0].Rows.Count > 0) 
                {
                    // Each state row becomes one snapshot, and the other three tables are matched
                    // to it by resource id.
                    foreach (DataRow dr in dsResult.Tables[0].Rows)
                    {
                        // An empty FREPORTDETAILID is replaced by a new Guid, so every snapshot
                        // carries a detail id. Both long conversions get non-null values because
                        // the SQL wraps them in ISNULL. FLastQty is planned minus finished, for
                        // example 100 − 40 = 60. FIsMouldAll starts as the negation of
                        // FISUPPERMOLD and is recomputed below when a report exists.
                        var newClass = new ProductionAct
                        {
                            FReportDetailID =
                                            (dr["FREPORTDETAILID"]).ToStringEx().IsNullOrEmpty() == true
                                                    ? Guid.NewGuid().ToStringEx()
                                                    : (dr["FREPORTDETAILID"]).ToStringEx(),//汇报单条码
                            WorkBeginTime = (dr["FSTATUSTIME"]).ToStringEx().IsNullOrEmpty() == true ? null : (dr["FSTATUSTIME"]).ToDateTime(),//开工时间
                            ReportStartTimeLength = Convert.ToInt64(dr["FREPORTSTARTTIMELENGTH"]),//开工总时间长
                            PauseTimeLength = Convert.ToInt64(dr["PauseTimeLength"]),//暂停总时间长
                            WorkState = (dr["FTYPEID"]).ToInt(),//状态
                            RunType = (dr["FRUNTYPE"]).ToInt(),//运行状态
                            FInputBarType = (dr["FINPUTBARTYPE"]).ToInt(),
                            FInputBarCode = (dr["FINPUTBARCODE"]).ToStringEx(),
                            FReportID = (dr["FREPORTID"]).ToStringEx(),
                            FReportNO = (dr["FREPORTNO"]).ToStringEx(),
                            TeamID = (dr["FTEAMID"]).ToStringEx(),
                            TeamNO = (dr["FTEAMNO"]).ToStringEx(),
                            TeamName = (dr["FTEAMNAME"]).ToStringEx(),
                            ShiftID = (dr["FSHIFTID"]).ToStringEx(),
                            ShiftNO = (dr["FSHIFTNO"]).ToStringEx(),
                            ShiftName = (dr["FSHIFTNAME"]).ToStringEx(),
                            WorkCenterID = (dr["FWORKCENTERID"]).ToStringEx(),
                            WorkCenterNO = (dr["FWORKCENTERNO"]).ToStringEx(),
                            WorkCenterName = (dr["FWORKCENTERNAME"]).ToStringEx(),
                            ResourcesID = (dr["FRESOURCEID"]).ToStringEx(),
                            ResourcesNO = (dr["FRESOURCENO"]).ToStringEx(),
                            ResourcesName = (dr["FRESOURCENAME"]).ToStringEx(),
                            StandPro = (dr["FSTANDPRO"]).ToDecimal(),
                            StockID = (dr["FSTOCKID"]).ToStringEx(),
                            SPID = (dr["FSTOCKLOCID"]).ToStringEx(),
                            FPlanQty = (dr["FAUXQTY"]).ToDecimal(),//生产数量
                            FTotalFinishQty = (dr["FTOTALFINISHQTY"]).ToDecimal(),
                            FReportedQty = (dr["FREPORTQTY"]).ToDecimal(),//已汇报数量
                            FQuaQty = (dr["FQUAQTY"]).ToDecimal(),//合格数量
                            FLastQty = (dr["FAUXQTY"]).ToDecimal() - (dr["FTOTALFINISHQTY"]).ToDecimal(),
                            FFlowCardID = (dr["FFLOWCARDID"]).ToStringEx(),
                            FFlowCardDetailID = (dr["FFLOWCARDDETAILID"]).ToStringEx(), //工序流转卡明细表ID

                            FFlowCardNO = (dr["FFLOWCARDNO"]).ToStringEx(),
                            FCode = (dr["FCODE"]).ToStringEx(),
                            FProcessID = (dr["FPROCESSID"]).ToStringEx(),
                            FProcessNO = (dr["FPROCESSNO"]).ToStringEx(),
                            FProcessName = (dr["FPROCESSNAME"]).ToStringEx(),
                            FMOID = (dr["FMOID"]).ToStringEx(),//生产订单ID
                            FMONO = (dr["FMONO"]).ToStringEx(),//生产订单编号
                            FMODETAILID = (dr["FMODETAILID"]).ToStringEx(),
                            ProductNO = (dr["PRODUCTNO"]).ToStringEx(),
                            ProductName = (dr["PRODUCTNAME"]).ToStringEx(),
                            ProductID = (dr["PRODUCTID"]).ToStringEx(),
                            ProductUnitID = (dr["FUNITID"]).ToStringEx(),
                            FBatchNO = (dr["FBATCHNO"]).ToStringEx(),
                            FIsFirst = false,
                            FIsHeadQC = (dr["FISHEADQC"]).ToBoolean(),
                            FIsUpperMold = (dr["FISUPPERMOLD"]).ToBoolean(),
                            FIsFeed = (dr["FISFEED"]).ToBoolean(),
                            FInspectionCycle = (dr["FINSPECTIONCYCLE"]).ToDecimal(),
                            FReportMode = (dr["FREPORTMODE"]).ToInt(),//汇报方式
                            FSnMode = (dr["FSNMODE"]).ToInt(),//SN码使用方式
                            FIsFeeded = false,
                            FIsMouldAll = (dr["FISUPPERMOLD"]).ToBoolean() == false ? 1 == 1 : 0 == 1,
                            FPlanStartTime = (dr["FPLANSTARTDATE"]).ToDateTime(),
                            FPlanEndTime = (dr["FPLANFINISHDATE"]).ToDateTime(),
                            FFirstStartTime = (dr["FACTUALSTARTDATE"]).ToDateTime(),
                            FThisStartTime = (dr["FDATE"]).ToDateTime(), //本次开始时间
                            FDataStatus = (dr["FDATASTATUS"]).ToStringEx(),
                        };
                        // FIsFirst stays false without a flow card. With one, it is true only when
                        // GetFrontDetailID finds no preceding detail for this flow-card detail.
                        if (!StringExtensions.IsNullOrEmpty(newClass.FFlowCardID))
                        {
                            // GetFrontDetailID receives the open context, so its read goes through
                            // the same connection.
                            var isFirst = ProcessHandleRepository.GetFrontDetailID(context, newClass.FFlowCardID, newClass.FFlowCardDetailID, true, false).IsNullOrEmpty() == true;
                            newClass.FIsFirst = isFirst;
                        }
                        //模具个数
                        newClass.FMouldCount = context.Database.SqlQueryString("SELECT COUNT(FMOULDID) FROM T_SFC_FLOWCARDENTRY2 " +
                                    "WHERE FBODYID='" + EscapeSql((dr["FFLOWCARDDETAILID"]).ToStringEx()) + "'").ToInt();

                        //资源上岗人员
                        if (dsResult.Tables[1] != null && dsResult.Tables[1].Select("FRESOURCEID='" + newClass.ResourcesID + "'").Length > 0)
                        {
                            // Team and shift fallbacks come from the last matching staff row,
                            // which is the latest FSTARTTIME because table 1 was loaded in that
                            // order.
                            DataRow drTS = dsResult.Tables[1].Select("FRESOURCEID='" + newClass.ResourcesID + "'").Last();
                            // The staff row fills team and shift only when the report left them
                            // empty, so a team already on the report is kept.
                            if (newClass.TeamID.IsNullOrEmpty())
                            {
                                newClass.TeamID = (drTS["FTEAMID"]).ToStringEx();
                                newClass.TeamNO = (drTS["FTEAMNO"]).ToStringEx();
                                newClass.TeamName = (drTS["FTEAMNAME"]).ToStringEx();
                            }
                            if (newClass.ShiftID.IsNullOrEmpty())
                            {
                                newClass.ShiftID = (drTS["FSHIFTID"]).ToStringEx();
                                newClass.ShiftNO = (drTS["FSHIFTNO"]).ToStringEx();
                                newClass.ShiftName = (drTS["FSHIFTNAME"]).ToStringEx();
                            }

                            // Every staff row goes into both EmpDutys and EmpReports; the
                            // EmpReports entries are marked as working with no end time.
                            foreach (DataRow secDr in dsResult.Tables[1].Select("FRESOURCEID='" + newClass.ResourcesID + "'"))
                            {
                                newClass.EmpDutys.Add(new EmpDuty
                                {
                                    FEmpID = (secDr["FEMPID"]).ToStringEx(),
                                    FEmpNumber = (secDr["FEMPNO"]).ToStringEx(),
                                    FEmpName = (secDr["FEMPNAME"]).ToStringEx(),
                                    FStartTime = (secDr["FSTARTTIME"]).ToStringEx().IsNullOrEmpty() == true ? null : (secDr["FSTARTTIME"]).ToDateTime(),
                                });
                                newClass.EmpReports.Add(new Employee
                                {
                                    FEmpID = (secDr["FEMPID"]).ToStringEx(),
                                    FEmpNumber = (secDr["FEMPNO"]).ToStringEx(),
                                    FEmpName = (secDr["FEMPNAME"]).ToStringEx(),
                                    FStartTime = (secDr["FSTARTTIME"]).ToStringEx().IsNullOrEmpty() == true ? null : (secDr["FSTARTTIME"]).ToDateTime(),
                                    FEndTime = null,
                                    FIsWork = true
                                });
                            }
                        }

                        //资源绑定的设备信息
                        if (dsResult.Tables[2] != null && dsResult.Tables[2].Select("FRESOURCEID='" + newClass.ResourcesID + "'").Length > 0)
                        {
                            foreach (DataRow secDr in dsResult.Tables[2].Select("FRESOURCEID='" + newClass.ResourcesID + "'"))
                            {
                                // FTIME needs C_YMD to convert to a date; calling .Value on a null
                                // result throws InvalidOperationException.
                                newClass.EquipmentBinds.Add(new Basic
                                {
                                    FID = (secDr["FID"]).ToStringEx(),
                                    FNO = (secDr["FNO"]).ToStringEx(),
                                    FNAME = (secDr["FNAME"]).ToStringEx(),
                                    FTIME = (secDr["FTIME"]).ToDateTime().Value
                                });
                            }
                        }
                        //安灯提示的信息
                        if (dsResult.Tables[3] != null && dsResult.Tables[3].Select("FRESOURCEID='" + newClass.ResourcesID + "'").Length > 0)
                        {
                            foreach (DataRow secDr in dsResult.Tables[3].Select("FRESOURCEID='" + newClass.ResourcesID + "'"))
                            {
                                // The andon entries are anonymous objects, so consumers can reach
                                // these fields only by name, for example after serialisation.
                                newClass.AndonCallInfos.Add(new
                                {
                                    FID = (secDr["FINTERID"]).ToStringEx(),
                                    FResourceNo = (secDr["FResourceNo"]).ToStringEx(),//资源编号
                                    FProductNumber = (secDr["FProductNumber"]).ToStringEx(),//产品编号
                                    FFlowCardBillNO = (secDr["FFlowCardBillNO"]).ToStringEx(),//流转卡号
                                    FProcessID = (secDr["FProcessID"]).ToStringEx(),//工序ID
                                    FProcessName = (secDr["FProcessName"]).ToStringEx(),//工序名称
                                    FCallName = (secDr["FCallName"]).ToStringEx(),//呼叫人
                                    FTypeName = (secDr["FTypeName"]).ToStringEx(),
                                    FCALLTIME = (secDr["FCALLTIME"]).ToStringEx(),//呼叫事件
                                    FCallTimeLengh = (secDr["FCallTimeLengh"]).ToStringEx(),
                                    FRespondName = (secDr["FRespondName"]).ToStringEx(),//呼叫响应人
                                    FRESPONSETIME = (secDr["FRESPONSETIME"]).ToStringEx(),//呼叫响应时间
                                    FDULESTATUS = (secDr["FDULESTATUS"]).ToStringEx(),
                                    FDuleStatusName = (secDr["FDuleStatusName"]).ToStringEx(),
                                });
                            }
                        }

                        //模具信息
                        if (!StringExtensions.IsNullOrEmpty(newClass.FReportID))
                        {
                            // Mould, material and operation-log details load only for resources
                            // with an active report.
                            newClass.MouldInfos = MouldHandleRepository.GetMouldInfos(context, newClass.FReportID, newClass.FCode);
                            //修改判断是否是整个工艺路线全部完成模具
                            var mouldCount = newClass.MouldInfos.Where(w => w.FENDTIME.IsNullOrEmpty()).ToList().Count;
                            // FMouldCount counts the moulds set on the flow-card detail in
                            // T_SFC_FLOWCARDENTRY2. The flag is true when that count equals the
                            // mould infos with no FENDTIME: 2 set up and 2 still open gives true,
                            // 2 and 1 gives false. This overwrites the value set in the
                            // initializer.
                            newClass.FIsMouldAll = newClass.FMouldCount == mouldCount;

                            //物料相关
                            newClass.MatInventorys = MaterialHandleRepository.GetMaterialInventory(context, newClass);

                            //操作日志
                            newClass.OperateLogs = ProcessHandleRepository.GetOperateLogInfos(context, newClass.FReportID, 
                                                                                              newClass.ResourcesID, phoneID);
                        }
                        // The snapshot is added only after all of its details have been attached.
                        reportList.Add(newClass);
                    }
                }

                // OrderBy is stable, so rows of the same resource keep their FSTATUSTIME order.
                return await Task.Run(() => reportList.OrderBy(o => o.ResourcesNO).ToList());
            }
        }

        /// <summary>
        /// 提交资源停留集合，重新赋值
        /// </summary>
        public async Task<List<ProductionAct>> SubmitResouces(string phoneID,List<string> resourceList)
        {
            // Holds the snapshots returned to the caller, apart from in-report resources, which
            // are appended after the commit.
            List<ProductionAct> reportList = new List<ProductionAct>();
            // Reset to null for each resource so that the fallback object below can be detected.
            ProductionAct productionAct = null;

            // Also used for the transaction that follows, so all reads and writes in the loop
            // share one connection.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // Resources whose state row must be upserted and whose FCOMPUTERID is reassigned to
            // this terminal.
            List<ProductionAct> UpdateStateList = new List<ProductionAct>();//资源状态update集合
            // Ids of shared or unassigned resources that already have a report. They are left out
            // of the first list and reloaded after the commit.
            List<string> resourceReportId = new List<string>(); //资源汇报
            {
                // Every lookup runs before any write, so an unknown or disabled number throws and
                // nothing is written.
                foreach (var resourceNO in resourceList)
                {
                    // Matching is on the exact number, as in the terminal update below and in
                    // DeleteResources. A resource joined to several work centres yields several
                    // rows, and only Rows[0] is used.
                    var SQL = string.Format(@"
                                SELECT
	                                 S.FINTERID
	                                ,S.FNUMBER
	                                ,S.FNAME
	                                ,S.FCOMPUTERID
	                                ,S.FISSHARE 
	                                ,S.FSTANDPRO
	                                ,S.FDELETED
	                                ,S.FSTOCKID
	                                ,S.FSTOCKLOCID
	                                ,S1.FINTERID AS FWORKCENTERID
	                                ,S2.FNUMBER AS FWORKCENTERNO
	                                ,S2.FNAME AS FWORKCENTERNAME
                                    ,S3.FREPORTID
                                FROM T_ENG_RESOURCE S 
                                LEFT JOIN T_ENG_WORKCENTERENTRY S1 ON S.FINTERID = S1.FRESOURCEID
                                LEFT JOIN T_ENG_WORKCENTER S2 ON S2.FINTERID=S1.FINTERID
                                LEFT JOIN T_SFC_RESOURCEWORKSTATE S3 ON S.FINTERID=S3.FINTERID
                                WHERE S.FNUMBER = '{0}'", EscapeSql(resourceNO));
                    // The query also brings back FREPORTID from the state table, which the shared
                    // or unassigned branch checks.
                    var dtResult = context.Database.SqlQuery(SQL);
                    if (dtResult == null || !(dtResult.Rows.Count > 0))
                    {
                        // The 404 stops the whole submission, including resources listed earlier.
                        throw new O3AppException(resourceNO + "资源信息未找到", 404);
                    }

                    // FDeleted is read as a boolean; a deleted resource is refused with 404 before
                    // any state is written.
                    if (dtResult.Rows[0]["FDeleted"].ToBoolean() == true)
                    {
                        throw new O3AppException(resourceNO + "资源信息已被禁用", 404);
                    }

                    // Cleared for each resource; an earlier resource's snapshot must not carry
                    // over.
                    productionAct = null;
                    bool isUpdateState = false;
                    // Every branch below reads resource, work-centre and stock fields from this
                    // first row.
                    DataRow drResource = dtResult.Rows[0];
                    //判断设备是否共享，如果设备共享，则实时获取明细数据
                    //判断设备是否已经分配给手持终端 
                    //如果该资源共享或者设备未分配电脑端口号时，则重新赋值该资源对应的本机的端口号
                    if (drResource["FISSHARE"].ToBoolean() == true || drResource["FCOMPUTERID"].ToStringEx().IsNullOrEmpty() == true)
                    {
                        // Shared and unassigned resources are always re-stamped for this terminal.
                        isUpdateState = true;

                        //FReportID不为空就是正在汇报中的资源，让前台重新请求该资源的汇报接口
                        if(!drResource["FReportID"].ToStringEx().IsNullOrEmpty())
                        {
                            // The id goes into the reload list, and the same check below keeps
                            // this resource out of reportList until then.
                            resourceReportId.Add(drResource["FINTERID"].ToStringEx());
                        }

                    }
                    //判断资源是不是本机的，如果是本机的就实时获取相关的生产汇报数据
                    else if (drResource["FCOMPUTERID"].ToStringEx().Equals(phoneID))
                    {
                        //实时去获取该资源的生产汇报数据
                        var reportListDB = await GetReportDataFromDB(phoneID, drResource["FINTERID"].ToStringEx());
                        // A resource already held by this terminal with live data is returned as
                        // loaded and gets no state write.
                        if (reportListDB.Count > 0)
                        {
                            // GetReportDataFromDB can return several rows, one per work centre;
                            // only the first is kept.
                            productionAct = reportListDB.FirstOrDefault();
                        }
                        else
                        {
                            // With no state data, the resource is claimed anew so that a state row
                            // is created.
                            isUpdateState = true;
                        }
                    }
                    //其他终端的资源则重新修改资源信息
                    else
                    {
                        //实时去获取该资源的生产汇报数据
                        var reportListDB = await GetReportDataFromDB
                                                    (drResource["FComputerID"].ToStringEx(), 
                                                     drResource["FINTERID"].ToStringEx());
                        if (reportListDB.Count > 0)
                        {
                            productionAct = reportListDB.FirstOrDefault();
                            // Fields in the live snapshot are replaced with this lookup's
                            // resource, work-centre and stock values.
                            productionAct.WorkCenterID = drResource["FWORKCENTERID"].ToStringEx(); 
                            productionAct.WorkCenterNO = drResource["FWORKCENTERNO"].ToStringEx();
                            productionAct.WorkCenterName = drResource["FWORKCENTERNAME"].ToStringEx();
                            productionAct.ResourcesID = drResource["FINTERID"].ToStringEx();
                            productionAct.ResourcesNO = drResource["FNUMBER"].ToStringEx();
                            productionAct.ResourcesName = drResource["FNAME"].ToStringEx();
                            productionAct.StockID = drResource["FSTOCKID"].ToStringEx();
                            productionAct.SPID = drResource["FSTOCKLOCID"].ToStringEx();
                            productionAct.StandPro = drResource["FSTANDPRO"].ToDecimal();
                        }
                        // A resource held by another terminal is always taken over by this one,
                        // with or without live data.
                        isUpdateState = true;
                    }

                    // Used when no live data was found: only resource, work-centre and stock
                    // fields are filled.
                    if (productionAct == null)
                        productionAct = new ProductionAct
                        {
                            WorkCenterID = drResource["FWORKCENTERID"].ToStringEx(),
                            WorkCenterNO = drResource["FWORKCENTERNO"].ToStringEx(),
                            WorkCenterName = drResource["FWORKCENTERNAME"].ToStringEx(),
                            ResourcesID = drResource["FINTERID"].ToStringEx(),
                            ResourcesNO = drResource["FNUMBER"].ToStringEx(),
                            ResourcesName = drResource["FNAME"].ToStringEx(),
                            StockID = drResource["FSTOCKID"].ToStringEx(),
                            SPID = drResource["FSTOCKLOCID"].ToStringEx(),
                            StandPro = drResource["FSTANDPRO"].ToDecimal(),
                        };
                    //是否更改资源状态
                    if (isUpdateState)
                    {
                        // The same object is queued for the state write and, unless it is being
                        // reloaded, also returned.
                        UpdateStateList.Add(productionAct);
                    }

                    //如果有汇报的生产活动，则前端会再去汇报生产活动，防止显示重叠
                    if (resourceReportId.Contains(drResource["FINTERID"].ToStringEx()))
                        continue;
                    //不是本机的资源，实时查询明细表，把在汇报或者停留的资源添加到汇报中
                    else
                        reportList.Add(productionAct);
                }

                //开启事务
                context.Database.BeginTransaction();
                // The state upserts and the terminal assignment share one transaction, so a failure
                // in either rolls back the claim.
                try
                {
                    // All upserts are collected into one batch so that they run in a single call.
                    var sbSql = new StringBuilder();

                    //修改资源状态表数据
                    foreach (var item in UpdateStateList)
                    {
                        // This existence check reads through the same context inside the
                        // transaction and picks UPDATE or INSERT.
                        string FSourceInterID = context.Database.SqlQueryString(
                                "SELECT FINTERID FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID='" + EscapeSql(item.ResourcesID) + "'");
                        // An existing state row keeps its data and only has its time and terminal
                        // changed.
                        if (!StringExtensions.IsNullOrEmpty(FSourceInterID))
                        {
                            // DateTime.Now is formatted in the server's current culture before SQL
                            // Server parses it as a date.
                            sbSql.Append($"UPDATE T_SFC_RESOURCEWORKSTATE SET FSTATUSTIME='{DateTime.Now}',FCOMPUTERID='{EscapeSql(phoneID)}' " +
                                         $"WHERE FINTERID='{ EscapeSql(item.ResourcesID) }';");
                        }
                        else
                        {
                            // A new row gets a fresh UID and data status 'G'.
                            sbSql.Append($@"INSERT INTO T_SFC_RESOURCEWORKSTATE 
                                              (UID,FINTERID,FDATASTATUS,FSTATUSTIME,FCOMPUTERID)
                                        VALUES('{Guid.NewGuid().ToStringEx()}','{EscapeSql(item.ResourcesID)}','G','{DateTime.Now}','{EscapeSql(phoneID)}');");
                        }
                    }

                    // The batch is sent only when at least one resource needs a state write.
                    if(UpdateStateList.Count > 0)
                    {
                        // It runs inside the transaction opened before the try block.
                        await context.Database.SqlNonQueryAsync(sbSql.ToString());
                    }

                    // This update matches exact numbers as given, as the lookup above does.
                    await context.Database.SqlNonQueryAsync($"UPDATE T_ENG_RESOURCE SET FCOMPUTERID='{EscapeSql(phoneID)}' " +
                                                                    $"WHERE FNUMBER IN ('{string.Join("','", resourceList.Select(no => EscapeSql(no)))}') ");

                    // Commits both the state upserts and the FCOMPUTERID update together.
                    context.Database.CommitTransaction();

                    foreach(var item in resourceReportId)
                    {
                        // The reload reads through its own connection, so it runs once the claim
                        // is committed and its locks are released.
                        reportList.AddRange(await GetReportDataFromDB(phoneID, item));
                    }
                }
                catch (Exception ex)
                {
                    // The rollback runs only while a transaction is still open.
                    if (context.Database.CurrentTransaction != null)
                    {
                        context.Database.RollbackTransaction();
                    }
                    // Rethrows the same exception object, so the caller gets the original error.
                    throw ex;
                }

                // The reloaded in-report rows were appended last; sorting by ResourcesNO
                // interleaves them with the others.
                return await Task.Run(() => reportList.OrderBy(o => o.ResourcesNO).ToList());
            }
        }

        /// <summary>
        /// 删除所选资源
        /// </summary>
        public async Task<Dictionary<string, List<string>>> DeleteResources(string phoneID, List<string> resourceList)
        {
            // Ids whose state, staff and equipment rows are deleted.
            List<string> delResourceIdList = new List<string>();
            // Numbers of resources this terminal holds in an active state; they are returned to
            // the caller as not removed.
            List<string> isreportList = new List<string>();
            // Rows whose FCOMPUTERID is cleared. This covers both the removed resources and the
            // ones still reporting.
            List<DataRow> updateResoureStatusList = new List<DataRow>();
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // The state join also requires the same computer id, so a state row held by
                // another terminal is ignored; without a match, status defaults to 'G'.
                var SQL = string.Format(@"
                                SELECT 
	                                 S.FINTERID
	                                ,S.FNUMBER
	                                ,S.FCOMPUTERID
	                                ,ISNULL(S1.FINTERID,'') AS FRESOURCESTATUSID
	                                ,ISNULL(S1.FDATASTATUS,'G') AS FDATASTATUS
                                FROM T_ENG_RESOURCE S
                                LEFT JOIN T_SFC_RESOURCEWORKSTATE S1 ON S1.FCOMPUTERID=S.FCOMPUTERID AND S1.FINTERID=S.FINTERID
                                WHERE S.FNUMBER IN ('{0}') ", string.Join("','", resourceList.Select(no => EscapeSql(no))));
                // All the numbers are looked up in one query, and there is one row per resource.
                var dtResult = context.Database.SqlQuery(SQL);
                // This throws only when none of the numbers match; unknown numbers in a mixed list
                // are skipped silently.
                if (dtResult == null || !(dtResult.Rows.Count > 0))
                {
                    throw new O3AppException("资源信息未找到", 404);
                }

                //删除的资源数据
                foreach (DataRow dr in dtResult.Rows)
                {
                    //电脑端口字段为空，则当该数据移动过来的时候 删除
                    if (dr["FCOMPUTERID"].ToStringEx().IsNullOrEmpty() == true)
                    {
                        // An unassigned resource has its stray state rows removed, and its empty
                        // FCOMPUTERID is left alone.
                        delResourceIdList.Add(dr["FINTERID"].ToStringEx());
                        continue;
                    }
                    //电脑端口不为空的情况下，

                    //如果电脑端口是当前的手持的端口，则有2种情况：资源信息状态是G未停留 或者 有临时表数据（汇报中或者停留中）， 
                    if (dr["FCOMPUTERID"].ToStringEx().Equals(phoneID))
                    {
                        // Example: A unassigned, B held with 'G', C held with any other status, D
                        // held elsewhere. Delete gets A and B, clear gets B and C, isreportList
                        // gets C's number, and D is untouched.
                        switch (dr["FDATASTATUS"].ToStringEx())
                        {
                            //把端口清空
                            case "C":
                            //空闲或者报修的了 也清空
                            case "G":
                            case "F":
                            case "H":
                            case "I":
                            case "P":
                            //下件检验完成 
                            case "K":
                            //关机
                            case "L":
                                // These statuses release the resource fully: its state rows are
                                // deleted and its terminal field is cleared.
                                delResourceIdList.Add(dr["FINTERID"].ToStringEx());
                                updateResoureStatusList.Add(dr);
                                continue;
                            //暂停，开机，开始，完成状态是无法删除的
                            default:
                                // Other statuses keep their state rows, but the terminal field is
                                // still cleared because the row goes into updateResoureStatusList.
                                isreportList.Add(dr["FNUMBER"].ToStringEx());
                                updateResoureStatusList.Add(dr);
                                continue;
                        }
                    }
                }

                //开启事务
                context.Database.BeginTransaction();
                try
                {
                    // Update and deletes go out as one batch inside the transaction.
                    var sbSql = new StringBuilder();
                    // Clears the terminal for every row collected above, whether it was released
                    // or is still reporting.
                    sbSql.Append($"UPDATE T_ENG_RESOURCE SET FCOMPUTERID='' WHERE FINTERID " +
                                 $"IN ('{string.Join("','", updateResoureStatusList.Select(o => EscapeSql(o["FINTERID"].ToStringEx())).ToList())}');");

                    //删除资源停留表数据
                    var delResourceIds = string.Join("','", delResourceIdList.Select(id => EscapeSql(id)));
                    // The same id list drives all three deletes, so state, staff and equipment
                    // rows go together.
                    sbSql.Append($@" DELETE FROM T_SFC_RESOURCEWORKSTATE WHERE FINTERID IN ('{delResourceIds}');
                                              DELETE FROM T_SFC_RESOURCEWORKEMP WHERE FRESOURCEID IN ('{delResourceIds}'); 
                                              DELETE FROM T_SFC_RESOURCEWORKEQUIP WHERE FRESOURCEID IN ('{delResourceIds}'); ");
                    // Any failure here rolls back the terminal clear and the deletes together.
                    await context.Database.SqlNonQueryAsync(sbSql.ToString());
                    context.Database.CommitTransaction();
                }
                catch (Exception ex)
                {
                    if (context.Database.CurrentTransaction != null)
                    {
                        context.Database.RollbackTransaction();
                    }
                    throw ex;
                }

                // The caller gets both lists under fixed keys.
                return await Task.Run(() => new Dictionary<string, List<string>>()
                                            { { "delResourceIdList", delResourceIdList }, { "isreportList", isreportList } });
            }
        }

        /// <summary>
        /// 解析条码类型
        /// </summary>
        public async Task<Dictionary<string, object>> GetBarcodeType(string barCode)
        {
            // Stays empty when the code matches no table.
            Dictionary<string, object> returnDic = new Dictionary<string, object>();

            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // Each branch tags its match with a type id from 1 to 4. The same code found in
                // two tables gives two rows, since the type ids differ.
                var strSql = $@"SELECT FCODE AS FNUMBER, 1 AS FTYPEID, '工序流转卡' AS FTYPENAME FROM T_SFC_FLOWCARDENTRY WHERE FCODE = '{EscapeSql(barCode)}'
                                            UNION
                                            SELECT FSNCODE AS FNUMBER, 2 AS FTYPEID, 'SN序列号' AS FTYPENAME FROM T_SFC_BARCODESN WHERE FSNCODE = '{EscapeSql(barCode)}'
                                            UNION 
                                            SELECT FTCCODE AS FNUMBER, 3 AS FTYPEID, '周转码' AS FTYPENAME FROM T_SFC_BARCODETC WHERE FTCCODE = '{EscapeSql(barCode)}'
                                            UNION 
                                            SELECT FWIPCODE AS FNUMBER, 4 AS FTYPEID, '在制品条码' AS FTYPENAME FROM T_SFC_BARCODEWIP WHERE FWIPCODE = '{EscapeSql(barCode)}'";
                var dtResult =  context.Database.SqlQuery(strSql);
                // No match returns an empty dictionary, not an error. GetMaterialInfoByBarcode
                // relies on this.
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    // A code found in more than one table is ambiguous and is refused with 403.
                    if (dtResult.Rows.Count > 1)
                    {
                        throw new O3AppException("条码匹配多条，无法识别", 403);
                    }

                    // The values are the raw cell objects, not converted to strings.
                    returnDic.Add("FNumber", dtResult.Rows[0]["FNUMBER"]);
                    returnDic.Add("FTypeID", dtResult.Rows[0]["FTYPEID"]);
                    returnDic.Add("FTypeName", dtResult.Rows[0]["FTYPENAME"]);
                }

                return await Task.Run(() => returnDic);
            }
        }

        /// <summary>
        /// 从参数表里拿取相关的系统参数
        /// </summary>
        public async Task<Hashtable> InitSystemParam()
        {
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // Passes one fixed, semicolon-separated parameter list to context.PBValue and returns
            // its Hashtable unchanged.
            Hashtable PBCursor = context.PBValue("CJ-WA_TIME,N,3;CJ-CJ_REPORTTYPE,C,1111110;CJ-CJ_FORMAT1,C,;CJ-CJ_FORMAT2,C,;CJ-CJ_FORMAT3,C," +
                                             ";CJ-CJ_FORMAT4,C,;CJ-CJ_FORMAT5,C,;CJ-CJ_REPORTTYPE1,C,1111110;CJ-CJ_REPORTTYPE2,C,1111110;" +
                                             "PB-FA_IP,C,;PB-HX_TIMEA,N,60;PB-HX_TIMEB,N,30;PB-CR_TIME,N,60;PB-PB_LINEWAHO,C,;WO-WO_DOWNLOADIP,C," +
                                             ";FIsInputForPPbom,L,Y;FIsWorkCenterOnlyLogin,L,N;FIsMustDule,L,Y;FIsContrlShift,L,N;FIsContrlTeam,L,N" +
                                             ";FIsCloseAfterReport,L,N;FTradeType,C,1;FIsInputAfterStart,L,N;FIsWipTrack,L,N;FIsStartWip,L,N;FIsInputloginUser,L,N;FIsInputTimeForReportBeginTime,L,N;FIsCloseToReport,L,Y" +
                                             ";FIsShowOPCErr,L,N;FIsShowMESInfoServerErr,L,N;FIsClearLSW,L,Y;FQtyShowWay,C,1;FIsCheckProcess,L,N;FIsPrintLabel,L,Y" +
                                             ";FMateralInputWay,C,1;RT01A1,C,;FNeedWorkInProcessYN,L,Y;DefaultInStock,L,Y;UploadIP,C,;RFIDRule,C,;FCreateRepair,L,Y" +
                                             ";CheckInspectionTime,N,0");
            // Task.Run only wraps the Hashtable that already exists.
            return await Task.Run(() => PBCursor);
        }

        /// <summary>
        /// 通过条码获取物料信息
        /// </summary>
        public async Task<Dictionary<string,object>> GetMaterialInfoByBarcode(bool isOtherSN,string barCode)
        {
           
            // Filled only after every check below has passed.
            Dictionary<string, object> returnDic = new Dictionary<string, object>();
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // A null FBARTYPE defaults to '2', and FLOT or FAUXPROPID of '0' becomes '', so
                // the empty-lot check below sees no lot.
                var SQL = string.Format(@"
                                    SELECT
	                                    T1.FMATERIALID,    
	                                    ISNULL(T1.FBARTYPE,'2') AS FTYPE,                                    	                                           
	                                    ISNULL(T1.FQTY,0) AS FQTY,
	                                    ISNULL(T2.FISKFPERIOD,0) AS FISKFPERIOD,
	                                    ISNULL(T2.FKFPERIOD,0) AS FKFPERIOD,
	                                    ISNULL(T2.FKFUNIT,0) AS FKFUNIT,  
	                                    ISNULL(T1.FINBOX,0) AS FINBOX,
	                                    ISNULL(T1.FISBOX,0) AS FISBOX,
	                                    CASE WHEN T1.FLOT='0' THEN '' ELSE T1.FLOT END FLOT,
	                                    CASE WHEN T1.FAUXPROPID='0' THEN '' ELSE T1.FAUXPROPID END FAUXPROPID,
	                                    T1.FKFDATE,
	                                    T2.FNUMBER,
	                                    T2.FNAME,
	                                    T2.FBASEUNITID,
	                                    T2.FTYPEID,
	                                    T2.FFEEDSN,
	                                    ISNULL(T2.FISBATCHMANAGE,0) AS FISBATCH
	                                FROM T_BD_BARCODERS(NOLOCK) T1
	                                LEFT JOIN T_BD_MATERIAL(NOLOCK) T2 ON (T1.FMATERIALID= T2.FINTERID)
                                    WHERE T1.FBARCODE = '{0}'", EscapeSql(barCode));

                var dtResult = context.Database.SqlQuery(SQL);
                // Checks run in order, and the first failure throws 404 with its own message.
                if (dtResult == null || !(dtResult.Rows.Count > 0))
                {
                    throw new O3AppException("该条码在系统中不存在!", 404);
                }

                // Quantity must be positive: 0 or −5 is refused.
                if (dtResult.Rows[0]["FQTY"].ToDecimal() <= 0)
                {
                    throw new O3AppException("该条码数量小于等于零,不能投入!", 404);
                }

                // When the material is not set up for serial feeding, the code is refused if
                // GetBarcodeType identifies it as type 2; that call may also throw 403 for an
                // ambiguous code.
                if (!dtResult.Rows[0]["FFEEDSN"].ToBoolean())
                {
                    // GetBarcodeType opens its own context.
                    var retDicData = await GetBarcodeType(barCode);
                    if (retDicData != null && retDicData.Keys.Count > 0 && retDicData["FTypeID"].ToInt() == 2)
                    {
                        throw new O3AppException("该条码中物料未启用序列号管理，不能扫码投料!", 404);
                    }
                }


                // These values come from the first row only, like every check here.
                var isBatch = dtResult.Rows[0]["FISBATCH"].ToBoolean();
                var isKFPriod = dtResult.Rows[0]["FISKFPERIOD"].ToBoolean();
                var barType = dtResult.Rows[0]["FTYPE"].ToStringEx();//条码类型
                // A batch-managed material needs a non-empty lot.
                if (isBatch && string.IsNullOrEmpty(dtResult.Rows[0]["FLOT"].ToStringEx()))
                {
                    throw new O3AppException("该条码中物料启用批次管理，但批号信息为空!", 404);
                }

                // A boxed barcode is refused unless its type is "3".
                if (barType != "3" && dtResult.Rows[0]["FINBOX"].ToBoolean())
                {
                    throw new O3AppException("该条码已被装箱，不能扫码投料!", 404);
                }

                // A shelf-life material needs both a date and a period above zero.
                if (isKFPriod && (string.IsNullOrEmpty(dtResult.Rows[0]["FKFDATE"].ToStringEx()) || dtResult.Rows[0]["FKFPERIOD"].ToDecimal() <= 0))
                {
                    throw new O3AppException("该条码中物料启用保质期管理，但保质期信息为空!", 404);
                }

                // Except for type "3", a code already present in T_SFC_REPORTENTRY3 counts as fed
                // and is refused.
                if (barType != "3")
                {
                    if (!string.IsNullOrWhiteSpace(context.Database.SqlQueryString(
                                   $"SELECT TOP 1 UID FROM T_SFC_REPORTENTRY3(NOLOCK) WHERE FMBARCODE = '{EscapeSql(barCode)}' ")))
                    {
                        throw new O3AppException("该条码已经投入，不可以重复投料!", 404);
                    }
                }

                // FTypeID here is the material's FTYPEID, not the barcode type id that
                // GetBarcodeType returns under the same key.
                returnDic.Add("FItemNumber", dtResult.Rows[0]["FNUMBER"]);
                returnDic.Add("FItemName", dtResult.Rows[0]["FNAME"]);
                returnDic.Add("FBatchNO", dtResult.Rows[0]["FLOT"]);
                returnDic.Add("FAuxPropID", dtResult.Rows[0]["FAUXPROPID"]);
                returnDic.Add("FTypeID", dtResult.Rows[0]["FTYPEID"]);
                returnDic.Add("FQty", dtResult.Rows[0]["FQTY"]);
                returnDic.Add("FCtype", dtResult.Rows[0]["FTYPE"]);

                return await Task.Run(() => returnDic);
            }
        }

        /// <summary>
        /// 校验SN条码
        /// </summary>
        public async Task<bool> CheckSNReportBarcodeInfo(string flowCardId,string barCode)
        {
            // The method throws instead of returning false, so callers only ever get true back.
            bool res = false;

            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                var Sql = string.Empty;
                // Only the first matching SN row is compared.
                Sql = "SELECT FSOURCEINTERID FROM T_SFC_BARCODESN WHERE FSNCODE = '" + EscapeSql(barCode) + "'";
                var dtResult = context.Database.SqlQuery(Sql);
                if (dtResult == null || !(dtResult.Rows.Count > 0))
                {
                    throw new O3AppException("该SN条码不存在!", 404);
                }

                // string.Equals is ordinal and case-sensitive, and a null FSOURCEINTERID becomes
                // "" through ToStringEx before the compare.
                if (!dtResult.Rows[0]["FSOURCEINTERID"].ToStringEx().Equals(flowCardId))
                {
                    throw new O3AppException("该SN条码不属于当前工序识别码!", 404);
                }

                // Reached only when the code exists and belongs to flowCardId.
                res = true;

                return await Task.Run(() => res);
            }
        }

        /// <summary>
        /// 校验周转码
        /// </summary>
        public async Task<decimal> GetConutByTCCode(string flowCardId, string tcBarCode )
        {
            // Remaining quantity on the turnover code, set after both checks pass.
            decimal res;

            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                var Sql = string.Empty;
                // Reads the source id and both quantities from the first row with this code.
                Sql = "SELECT FSOURCEINTERID,FQTY,FTOTQTY FROM T_SFC_BARCODETC WHERE FTCCODE = '" + EscapeSql(tcBarCode) + "'";
                var dtResult = context.Database.SqlQuery(Sql);
                if (dtResult == null || !(dtResult.Rows.Count > 0))
                {
                    throw new O3AppException("该周转码不存在!", 404);
                }

                // The code must belong to the given flow card, or the method throws 404.
                if (!dtResult.Rows[0]["FSOURCEINTERID"].ToStringEx().Equals(flowCardId))
                {
                    throw new O3AppException("该周转码不属于当前工序识别码!", 404);
                }
                // Remaining quantity is FQTY − FTOTQTY, for example 50 − 20 = 30; it is not
                // clamped, so it can be negative.
                res = dtResult.Rows[0]["FQTY"].ToDecimal()- dtResult.Rows[0]["FTOTQTY"].ToDecimal();

                return await Task.Run(() => res);
            }
        }

        /// <summary>
        /// 获取当前员工班次和班组
        /// </summary>
        public async Task<DataTable> GetTeamShift(string empId, DateTime dtNow)
        {
            // Returned as is, with zero rows when the employee has no team or no shift is active.
            DataTable dtResult;
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // The two TOP 1 subqueries are cross-joined, so if there is no team or no active
                // shift, no row is returned. dtNow is formatted in the server culture before
                // CONVERT parses it. A slice whose begin is later than its end crosses midnight and
                // holds the times from its begin on and up to its end.
                var SQL = string.Format(@"
                                   SELECT O.*, OO.*
                                    FROM
                                        (SELECT TOP 1
		                                        A.FINTERID AS FTeamID,B.FNUMBER AS FTeamNO,B.FNAME AS FTeamName,A.FEMPID	
                                        FROM T_PRD_SHIFTGROUPENTRY A
                                        LEFT JOIN T_PRD_SHIFTGROUP B ON B.FINTERID = A.FINTERID
                                        WHERE A.FEMPID = '{0}') O,
                                        (SELECT TOP 1 FINTERID AS FShiftID, FNUMBER AS FShiftNO, FNAME AS FShiftName
                                        FROM T_ENG_SHIFTSLICE WHERE FSTATUS=40 AND ((FBegTime <= FEndTime AND CONVERT(TIME, '{1}') BETWEEN FBegTime AND FEndTime)
                                            OR (FBegTime > FEndTime AND (CONVERT(TIME, '{1}') >= FBegTime OR CONVERT(TIME, '{1}') <= FEndTime)))) OO ", EscapeSql(empId), dtNow);
                // Columns are FTeamID, FTeamNO, FTeamName, FEMPID, FShiftID, FShiftNO and
                // FShiftName.
                dtResult = context.Database.SqlQuery(SQL);

                return await Task.Run(() => dtResult);
            }
        }

        /// <summary>
        /// 获取生产提示消息
        /// </summary>
        public async Task<object> GetReportMessage(string sendEmpId,int page,int size)
        {
            // The context is disposed when the method returns.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

                object returnData;

                // sendEmpId is matched against SYS_LOGINUSER.USER_ID. A message belongs to the
                // user when the user's PA_ID equals the number of an employee listed in its
                // comma-separated FEMPIDS; FOR XML PATH joins the matches into a non-empty string.
                // Page 3 with size 10 returns ROWNO 21 to 30, newest first. TOTALCOUNT counts
                // every such message and is repeated on each row.
                var sqlSearch=string.Format(@"SELECT TOP {0} X.*,(SELECT COUNT(1) FROM (
                                            SELECT * FROM (
                                                SELECT *,(SELECT * FROM string_split(FEMPIDS,',') SP LEFT JOIN T_HR_EMPINFO H ON SP.value=H.FINTERID
                                                            LEFT JOIN SYS_LOGINUSER L ON H.FNUMBER=L.PA_ID
                                                           WHERE L.USER_ID='{1}' FOR XML PATH ('')) AS FISBELONGEMP FROM T_SFC_MESSAGE) S 
                                             WHERE FISBELONGEMP IS NOT NULL AND FISBELONGEMP <> '')S1) AS TOTALCOUNT FROM
                                (
                                     SELECT ROW_NUMBER() OVER (ORDER BY C_YMD DESC) AS ROWNO,
                                        FNUMBER AS FNumber,
                                        FTITLE AS FTitle,
                                        FCONTENT AS FContent,
                                        C_USER AS FCreator,
                                        FCreatorName,
                                        C_YMD AS FCreateTime
                                     FROM (SELECT A.*,(SELECT * FROM string_split(FEMPIDS,',') SP LEFT JOIN T_HR_EMPINFO H ON SP.value=H.FINTERID 
                                                            LEFT JOIN SYS_LOGINUSER L ON H.FNUMBER=L.PA_ID
                                                           WHERE L.USER_ID='{2}' FOR XML PATH ('')) AS FISBELONGEMP,
                                               B.USER_NAME AS FCreatorName
                                               FROM T_SFC_MESSAGE A LEFT JOIN SYS_LOGINUSER B ON A.C_USER=B.USER_ID) S 
                                     WHERE FISBELONGEMP IS NOT NULL AND FISBELONGEMP <> ''
                                ) X WHERE ROWNO > {3} ORDER BY ROWNO ",size,EscapeSql(sendEmpId),EscapeSql(sendEmpId),size*(page-1));    

                // The page rows come back in ROWNO order, and each carries the same TOTALCOUNT.
                DataTable dtData= context.Database.SqlQuery(sqlSearch);
                List<object> listReportMessage=new List<object>();
                // Stays 0 when the page has no rows, for example a page past the end, even though
                // matching messages exist.
                var count=0;

                foreach(DataRow item in  dtData.Rows)
                {
                    // Every row carries the same total, so the last assignment gives the full
                    // count.
                    count=item["TOTALCOUNT"].ToInt();
                    listReportMessage.Add(new {FNumber=(item["FNumber"]).ToStringEx(),FTitle=(item["FTitle"]).ToStringEx(),FContent=(item["FContent"]).ToStringEx()
                    ,FCreator=(item["FCreator"]).ToStringEx(),FCreatorName=(item["FCreatorName"]).ToStringEx(),FCreateTime=(item["FCreateTime"]).ToDateTime()});
                }

                // The shape sent to the client: the page items and the overall total.
                returnData=new{ListReportMessage=listReportMessage,TotalCount=count};

                return await Task.Run(() => returnData);
            
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so that the value stays inside a quoted SQL literal:
            // O'Neil becomes O''Neil. A null input returns null through ?.
            return value?.Replace("'", "''");
        }
    }
}
