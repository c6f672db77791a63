/*
 * Provides static helpers that read flow card entries, PPBOM data and operate-log rows through an
 * APPServerContext, and that turn report, barcode, work-in-process and resource-state records into
 * T-SQL text. The INSERT builders and UpdateResourceState only return SQL strings. Callers combine
 * and run them; only the query methods and OverAndCloseOpearte touch the database. Every text
 * value goes into a quoted literal after its single quotes are doubled, through SqlText or an
 * inline Replace, and every inserted row gets a fresh Guid in UID. OverAndCloseOpearte calls
 * GetFrontDetailID to learn whether the current process is the last on its flow card. That answer
 * decides whether only the process entry is finished, or the flow card and production order entry
 * as well.
 */
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.IPadReport
{
    /// <summary>
    /// Every member is static and takes the database context or the records as parameters, so no
    /// instance or shared state is involved when calling them.
    /// </summary>
    public class ProcessHandleRepository : RepositoryBase<BaseEntity>
    {
        #region 公共方法

        /// <summary>
        /// 获取当前工序的上一道或下一道工序的内码
        /// </summary>
        /// <param name="xAPServer"></param>
        /// <param name="flowCardID"></param>
        /// <param name="flowCardDetailID"></param>
        /// <param name="isFront"></param>
        /// <param name="isReport"></param>
        /// <returns></returns>
        public static string GetFrontDetailID(APPServerContext xAPServer, string flowCardID, string flowCardDetailID, bool isFront = true, bool isReport = false)
        {
            // Any failure in the query or the lookup is rethrown inside a new Exception whose
            // message names the direction searched; the original exception is kept as
            // InnerException.
            try
            {
                string detailID = string.Empty;
                // Loads every process entry of the flow card that has a process sequence, ordered
                // by FPROCESSSEQ, so a row's list position is its position on the route. The flow
                // card id has its quotes doubled before it is placed in the literal.
                DataTable dt = xAPServer.Database.SqlQuery(string.Format(@"SELECT FDETAILID,FISREPORT,FENTRYID
                                             FROM T_SFC_FLOWCARDENTRY(NOLOCK)
                                             WHERE FINTERID='{0}' AND FPROCESSSEQ<>''
                                             ORDER BY FPROCESSSEQ ASC", flowCardID?.Replace("'", "''")));
                // With no rows returned, detailID stays string.Empty for both directions.
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Builds the ordered list of detail ids that both neighbour lookups index
                    // into. Example: rows A, B, C with flowCardDetailID B give index 1.
                    List<string> lstProcess = dt.AsEnumerable().Select(o => o["FDETAILID"].ToStringEx()).ToList();
                    // List.IndexOf compares strings ordinally, so the id must match the FDETAILID
                    // text exactly, including letter case.
                    int index = lstProcess.IndexOf(flowCardDetailID);
                    // Backward search. With A, B, C and index 1 the previous process is A.
                    if (isFront)
                    {
                        // The first process on the route has no predecessor, so an empty id is
                        // returned.
                        if (index == 0)
                            detailID = "";
                        else if (isReport)
                        {
                            // Only reported processes count here. Rows flagged FISREPORT whose
                            // FENTRYID is below index + 1 are kept, in FPROCESSSEQ order. Example:
                            // with the current entry at index 2, reported rows with FENTRYID 1 or
                            // 2 remain.
                            var report = dt.AsEnumerable().Where(o => o["FISREPORT"].ToBoolean() && o["FENTRYID"].ToInt() < index + 1)
                                .Select(o => o["FDETAILID"].ToStringEx()).ToList();
                            if (report != null && report.Count > 0)
                            {
                                // The last match in sequence order is the nearest reported
                                // predecessor; when nothing matches, detailID stays string.Empty.
                                detailID = report.LastOrDefault();
                            }
                        }
                        else
                            detailID = lstProcess[index - 1];
                    }
                    else
                    {
                        // Forward search. For the last process an empty id comes back, which
                        // OverAndCloseOpearte treats as the whole flow card being finished.
                        // Example: A, B, C with index 2 gives an empty id, and index 1 gives C.
                        if (index == lstProcess.Count - 1)
                            detailID = "";
                        else
                            detailID = lstProcess[index + 1];
                    }
                }
                return detailID;
            }
            catch (Exception ex)
            {
                throw new Exception(isFront ? "查询当前工序上一道异常:" : "查询当前工序下一道工序异常:", ex);
            }
        }

        /// <summary>
        /// 获取基础资料
        /// </summary>
        /// <param name="xAPServer"></param>
        /// <param name="wType"></param>
        /// <param name="wValue"></param>
        /// <returns></returns>
        public static DataTable GetReportData(APPServerContext xAPServer, int wType, string wValue)
        {
            // Returns one row per flow card entry together with its flow card header, the header's
            // product material, the process, the production order entry and that entry's sales
            // order customer. All joins are LEFT JOINs, so an entry still comes back when a
            // related row is missing. The ISNULL columns then fall back to '' or 0.
            string strSql = $@" 
                        SELECT
		                 S.FINTERID 
		                ,S.FDETAILID
		                ,S.FCODE
		                ,S.FPROCESSID 
		                ,S.FAUXQTY
		                ,S.FTOTALFINISHQTY
		                ,S.FISSCHEDULED
		                ,S.FHANGUP
		                ,S.FCLOSED
		                ,S2.FNUMBER AS FMATERIALNUMBER
		                ,S2.FNAME AS FMATERIALNAME
		                ,ISNULL(S1.FBILLNO,'') AS FFLOWCARDNO
		                ,S1.FPRODUCTID
		                ,S1.FUNITID
		                ,S1.FPROROUTEID
		                ,S1.FMOID
		                ,S1.FMOBILLNO 
		                ,S1.FMODETAILID
		                ,S1.FAUXQTY AS FTOTALAUXQTY
		                ,S1.FSTATUS
		                ,S1.FFLOWCLOSE
                        ,S1.FCOMPANYID
		                ,S.FPROCESSSTATUS
		                ,S3.FNAME AS FPROCESSNAME
		                ,S3.FNUMBER AS FPROCESSNUMBER
		                ,S.FHEADQCSCHEMEID AS FQCTYPE
		                ,S.FRETIME
		                ,S.FSTADTIME
		                ,S.FISPLAN
		                ,S.FWORKTIME 
		                ,S.FSTARTMODE
		                ,S.FREPORTMODE
		                ,S.FSNMODE
		                ,S.FPRINTMODE
		                ,S.FPRINTBAD
		                ,S.FISONETIMEREPORT
		                ,S.FISOUTSOURCE
		                ,S.FFEEDMODE
		                ,S.FBOXNUM
		                ,S.FISFEED
		                ,S.FISCONTROLPLANQTY
		                ,S.FOVERRATIO
		                ,S.FISREPORT
		                ,S.FISPCFEED
		                ,S.FISCONTROLORDER
		                ,S.FISRECEIVE
		                ,S.FINSPECTIONCYCLE 
                        ,S.FISENDQC
                        ,S.FISALLOWCENTEREMPTY
                        ,S.FQUAQTY
                        ,S.FISCOURSEQC
	                    ,ISNULL(S4.FENTRYID,0) AS FMOENTRYID
		                ,S1.FBATCHNO
		                ,S4.FQTY AS FTOTALQTY
		                ,S4.FBSTATUS AS FMOSTATUS
                        ,S4.FAUXPROPID
                        ,S4.FBASEUNITID
                        --,S2.FORDERINTERID
                        --,S2.FORDERENTRYID
                        --,S2.FORDERDETAILID
		                ,ISNULL(S.FISHEADQC,0) AS FISHEADQC
		                ,ISNULL(S.FISUPPERMOLD,0) AS FISUPPERMOLD
                        ,ISNULL(S.FSNMODE,0) AS FSNMODE
                        ,S5.FCUSTOMERID
		                FROM T_SFC_FLOWCARDENTRY S(NOLOCK)                                            
		                LEFT JOIN T_SFC_FLOWCARD S1(NOLOCK) ON S.FINTERID =S1.FINTERID                       
		                LEFT JOIN T_BD_MATERIAL S2(NOLOCK) ON S2.FINTERID =S1.FPRODUCTID                                 
		                LEFT JOIN T_SFC_PROCESS S3(NOLOCK) ON S3.FINTERID =S.FPROCESSID                       
		                LEFT JOIN T_PRD_MOENTRY S4(NOLOCK) ON S4.FDETAILID=S1.FMODETAILID 
                        LEFT JOIN T_SAL_ORDER S5 (NOLOCK) ON S5.FINTERID = S4.FORDERINTERID ";

            // wType picks the filter: 1 matches the entry's FCODE and 2 its FDETAILID. Any other
            // value appends no WHERE clause, so the query returns every entry row in the joined
            // tables.
            switch (wType)
            {
                case 1:
                    // The value's single quotes are doubled so it stays inside the literal, and
                    // the trailing semicolon ends the statement.
                    strSql += @" WHERE S.FCODE='" + wValue?.Replace("'", "''") + "'; ";
                    break;
                case 2:
                    // Same quoting as the FCODE case, but matched against the entry's detail id.
                    strSql += @" WHERE S.FDETAILID='" + wValue?.Replace("'", "''") + "'; ";
                    break;
            }

            // Each result row carries FMOID, FMODETAILID and FPROCESSID, the three columns
            // GetPPBomInfo reads from the row it is given.
            return xAPServer.Database.SqlQuery(strSql);
        }

        /// <summary>
        /// 根据预警类型，获取该预警类型的值为1的状态码，返回数据库预警状态字段对应的值
        /// M 生产不良预警，N 工艺超标预警，O 设备超标预警，Q 其他超标预警，
        /// H 质量停工预警，F 生产停工预警，K 设备停工预警，L 其他停工预警
        /// </summary>
        /// <param name="warningType"></param>
        /// <returns></returns>
        public static string GetDataStatusByWarning(string warningType)
        {
            // Maps a two-letter warning code to a one-letter status code; null or unrecognised
            // codes fall through to default and return string.Empty.
            string dataStatus = string.Empty;
            // The codes pair a first letter Q, M, E or O with a second letter C or S, and each
            // pair has its own status letter. Example: MS yields F, and MC yields N.
            switch (warningType)
            {
                case "QC":
                    dataStatus = "M";
                    break;
                case "MC":
                    dataStatus = "N";
                    break;
                case "EC":
                    dataStatus = "O";
                    break;
                case "OC":
                    dataStatus = "Q";
                    break;
                case "QS":
                    dataStatus = "H";
                    break;
                case "MS":
                    dataStatus = "F";
                    break;
                case "ES":
                    dataStatus = "K";
                    break;
                case "OS":
                    dataStatus = "L";
                    break;
                default:
                    break;
            }
            return dataStatus;

        }

        /// <summary>
        /// 将值转换为SQL字符串字面量内容（单引号转义）
        /// </summary>
        private static string SqlText(object value)
        {
            // Doubles every single quote so the text can sit inside a T-SQL '...' literal; for
            // example ab'c becomes ab''c. A null value stays null. ToString follows the object's
            // own formatting, so dates and numbers follow the current culture.
            return value?.ToString().Replace("'", "''");
        }
        #endregion

        #region SQL语句段
        #region 报工提交逻辑

        /// <summary>
        ///  生成报工单，将报工界面的信息转换成INSERT报工单的语句
        /// </summary>
        /// <param name="reportEntry"></param>
        /// <returns></returns>
        public static string ReportEntry(ReportEntry reportEntry)
        {
            // Builds a one-row INSERT for the report entry; the VALUES list must keep the exact
            // order of the column list. FENTRYID, FTOTALSEC, FREPORTTYPE, the three quantities and
            // FBARCODETYPE go in unquoted. All other fields, including the dates and both
            // hour-second fields, go in as quoted literals after SqlText. UID is a new Guid on
            // every call, so two calls for the same entry produce two rows.
            string strSQL = $@"INSERT INTO T_SFC_REPORTENTRY(
         UID
        ,FINTERID
        ,FDETAILID
        ,FENTRYID
        ,FDATE
        ,FWORKCENTERID
        ,FRESOURCESID
        ,FTEAMID
        ,FSHIFTID
        ,FFLOWCARDID
        ,FFLOWCARDDETAILID
        ,FPROCESSID
        ,FCODE
        ,FSDTIME
        ,FEDTIME
        ,FTOTALSEC
        ,FREPORTTYPE
        ,FQTY
        ,FQUAQTY
        ,FBADQTY
        ,FDATATYPE
        ,FNOWORKINGHOURSEC
        ,FWORKINGHOURSEC
        ,FBARCODETYPE
        ,FBARCODE
        ,C_YMD
        ,C_USER
         )
VALUES(
      '{Guid.NewGuid().ToString()}',
      '{SqlText(reportEntry.FINTERID)}',
      '{SqlText(reportEntry.FDETAILID)}',
      {reportEntry.FENTRYID.ToString()},
      '{SqlText(reportEntry.FDATE.ToString())}',
      '{SqlText(reportEntry.FWORKCENTERID)}',
      '{SqlText(reportEntry.FRESOURCESID)}',
      '{SqlText(reportEntry.FTEAMID)}',
      '{SqlText(reportEntry.FSHIFTID)}',
      '{SqlText(reportEntry.FFLOWCARDID)}',
      '{SqlText(reportEntry.FFLOWCARDDETAILID)}',
      '{SqlText(reportEntry.FPROCESSID)}',
      '{SqlText(reportEntry.FCODE)}',
      '{SqlText(reportEntry.FSDTIME.ToString())}',
      '{SqlText(reportEntry.FEDTIME.ToString())}',
      {reportEntry.FTOTALSEC.ToString()},
      {reportEntry.FREPORTTYPE.ToString()},
      {reportEntry.FQTY.ToString()},
      {reportEntry.FQUAQTY.ToString()},
      {reportEntry.FBADQTY.ToString()},
      '{SqlText(reportEntry.FDATATYPE)}',
      '{SqlText(reportEntry.FNOWORKINGHOURSEC.ToString())}',
      '{SqlText(reportEntry.FWORKINGHOURSEC.ToString())}',
      {reportEntry.FBARCODETYPE.ToString()},
      '{SqlText(reportEntry.FBARCODE)}',
      '{SqlText(reportEntry.C_YMD.ToString())}',
      '{SqlText(reportEntry.C_USER)}'
       );
";

            // Only the text is returned; nothing is executed here.
            return strSQL;
        }


        /// <summary>
        /// 将用户的用工记录转换成INSERT用工记录的语句
        /// </summary>
        /// <param name="reportEntry1List"></param>
        /// <returns></returns>
        public static string ReportEntry1(List<ReportEntry1> reportEntry1List)
        {
            // Renders each item as one parenthesised row and joins the rows with commas into a
            // multi-row VALUES clause; every row gets its own Guid. FENTRYID is the only unquoted
            // value. An empty list yields no rows and leaves nothing after VALUES, so callers need
            // at least one item.
            string strValues = string.Join(",",
                reportEntry1List.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FINTERID)}', '{SqlText(item.FBODYID)}', '{SqlText(item.FDETAILID)}', {item.FENTRYID},'{SqlText(item.FWORKCENTERID)}',
                           '{SqlText(item.FRESOURCESID)}', '{SqlText(item.FFLOWCARDID)}', '{SqlText(item.FFLOWCARDDETAILID)}', '{SqlText(item.FPROCESSID)}', '{SqlText(item.FCODE)}', '{SqlText(item.FEMPID)}','{SqlText(item.FGZ)}','{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));

            // The fifteen columns here line up one-to-one with the fifteen values in each row
            // above, so adding a field means changing both in step.
            string strSQL = @"INSERT INTO T_SFC_REPORTENTRY1(
         UID
        ,FINTERID
        ,FBODYID
        ,FDETAILID
        ,FENTRYID
        ,FWORKCENTERID
        ,FRESOURCESID
        ,FFLOWCARDID
        ,FFLOWCARDDETAILID
        ,FPROCESSID
        ,FCODE
        ,FEMPID
        ,FGZ
        ,C_YMD
        ,C_USER
         )
VALUES " + strValues;

            return strSQL;
        }

        /// <summary>
        /// 将用户的不良登记转换成INSERT不良记录的语句
        /// </summary>
        /// <param name="reportEntry5List"></param>
        /// <returns></returns>
        public static string ReportEntry5(List<ReportEntry5> reportEntry5List)
        {
            // Follows the ReportEntry1 row pattern and adds the FOPTIME, FBADREASONSID and four
            // FPRE* fields. FBADQTY and FBADSOURCETYPE go in as unquoted numbers just before C_YMD
            // and C_USER.
            string strValues = string.Join(",",
                reportEntry5List.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FINTERID)}', '{SqlText(item.FBODYID)}', '{SqlText(item.FDETAILID)}', {item.FENTRYID},'{SqlText(item.FWORKCENTERID)}',
                           '{SqlText(item.FRESOURCESID)}', '{SqlText(item.FFLOWCARDID)}', '{SqlText(item.FFLOWCARDDETAILID)}', '{SqlText(item.FPROCESSID)}', '{SqlText(item.FCODE)}', '{SqlText(item.FEMPID)}','{SqlText(item.FOPTIME)}',
                           '{SqlText(item.FBADREASONSID)}','{SqlText(item.FPREFLOWCARDID)}','{SqlText(item.FPREFLOWCARDDETAILID)}','{SqlText(item.FPREPROCESSID)}','{SqlText(item.FPRECODE)}',
                            {item.FBADQTY},{item.FBADSOURCETYPE},'{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));

            // Twenty-two columns match the twenty-two values per row above; if the counts differ,
            // SQL Server rejects the statement.
            string strSQL = @"INSERT INTO T_SFC_REPORTENTRY5(
         UID
        ,FINTERID
        ,FBODYID
        ,FDETAILID
        ,FENTRYID
        ,FWORKCENTERID
        ,FRESOURCESID
        ,FFLOWCARDID
        ,FFLOWCARDDETAILID
        ,FPROCESSID
        ,FCODE
        ,FEMPID
        ,FOPTIME
        ,FBADREASONSID
        ,FPREFLOWCARDID
        ,FPREFLOWCARDDETAILID
        ,FPREPROCESSID
        ,FPRECODE
        ,FBADQTY
        ,FBADSOURCETYPE
        ,C_YMD
        ,C_USER
         )
VALUES " + strValues;

            return strSQL;
        }

        /// <summary>
        /// 将用户的物料记录转换成INSERT物料记录的语句
        /// </summary>
        /// <param name="reportEntry6List"></param>
        /// <returns></returns>
        public static string ReportEntry6(List<ReportEntry6> reportEntry6List)
        {
            // FENTRYID, FSEQ and FQTY are written unquoted, so their ToString output goes straight
            // into the SQL; every other field is a quoted literal.
            string strValues = string.Join(",",
                 reportEntry6List.Select(item =>
                 $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FINTERID)}', '{SqlText(item.FBODYID)}', '{SqlText(item.FDETAILID)}', {item.FENTRYID},'{SqlText(item.FWORKCENTERID)}',
                           '{SqlText(item.FRESOURCESID)}', '{SqlText(item.FFLOWCARDID)}', '{SqlText(item.FFLOWCARDDETAILID)}', '{SqlText(item.FPROCESSID)}', '{SqlText(item.FCODE)}', '{SqlText(item.FEMPID)}','{SqlText(item.FTYPE)}',
                            {item.FSEQ},{item.FQTY},'{SqlText(item.FOPTIME)}','{SqlText(item.FMATERIALID)}','{SqlText(item.FBATCHNO)}','{SqlText(item.FUNITID)}','{SqlText(item.FMBARCODE)}','{SqlText(item.FSNBARCODE)}',
                           '{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));

            // Twenty-three columns, in the same order as the values built above, from UID through
            // C_USER.
            string strSQL = @"INSERT INTO T_SFC_REPORTENTRY6(
         UID
        ,FINTERID
        ,FBODYID
        ,FDETAILID
        ,FENTRYID
        ,FWORKCENTERID
        ,FRESOURCESID
        ,FFLOWCARDID
        ,FFLOWCARDDETAILID
        ,FPROCESSID
        ,FCODE
        ,FEMPID
        ,FTYPE
        ,FSEQ
        ,FQTY
        ,FOPTIME
        ,FMATERIALID
        ,FBATCHNO
        ,FUNITID
        ,FMBARCODE
        ,FSNBARCODE
        ,C_YMD
        ,C_USER
         )
VALUES " + strValues;

            return strSQL;
        }

        /// <summary>
        /// 将用户的停工记录转换成INSERT停工记录的语句
        /// </summary>
        /// <param name="reportEntry8List"></param>
        /// <returns></returns>
        public static string ReportEntry8(List<ReportEntry8> reportEntry8List)
        {
            // FTYPE and FTOTALSEC are unquoted numbers. FEDTIME is nullable: a row without an end
            // time writes SQL NULL, and one with an end time writes it quoted. Example: FEDTIME
            // null renders as ...,'start',NULL,0,... in the row.
            string strValues = string.Join(",",
                reportEntry8List.Select(item =>
                $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FINTERID)}', '{SqlText(item.FBODYID)}', '{SqlText(item.FDETAILID)}', {item.FENTRYID},'{SqlText(item.FWORKCENTERID)}',
                           '{SqlText(item.FRESOURCESID)}', '{SqlText(item.FFLOWCARDID)}', '{SqlText(item.FFLOWCARDDETAILID)}', '{SqlText(item.FPROCESSID)}', '{SqlText(item.FCODE)}', {item.FTYPE},'{SqlText(item.FITEMID)}',
                           '{SqlText(item.FSDTIME)}',{(item.FEDTIME.HasValue ? $"'{item.FEDTIME}'" : "NULL")},{item.FTOTALSEC},'{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));

            // The FSDTIME, FEDTIME and FTOTALSEC columns receive, in order, the start time, the
            // nullable end time and the total seconds from each row.
            string strSQL = $@" INSERT INTO T_SFC_REPORTENTRY8(
         UID
        ,FINTERID
        ,FBODYID
        ,FDETAILID
        ,FENTRYID
        ,FWORKCENTERID
        ,FRESOURCESID
        ,FFLOWCARDID
        ,FFLOWCARDDETAILID
        ,FPROCESSID
        ,FCODE
        ,FTYPE
        ,FITEMID
        ,FSDTIME
        ,FEDTIME
        ,FTOTALSEC
        ,C_YMD
        ,C_USER
         )
 VALUES " + strValues;

            return strSQL;
        }

        /// <summary>
        /// 用户报工/提前完成/完成操作处理，执行SQL并返回影响行数
        /// </summary>
        /// <returns></returns>
        public static Task<int> OverAndCloseOpearte(APPServerContext xAPServer, Dictionary<string, object> values)
        {
            // All UPDATE statements are collected in this builder and sent as one batch in a
            // single call at the end.
            StringBuilder strBld = new StringBuilder();
            // Asks for the next process on the flow card (isFront false). An empty answer means
            // the current process is the last one, so finishing it finishes the whole card.
            // FFlowCardID, FFlowCardDetailID, NowTime and FCode must be present, plus FMODETAILID
            // for the last process; a missing key makes the dictionary indexer throw
            // KeyNotFoundException.
            bool isAllFinished = GetFrontDetailID(xAPServer, values["FFlowCardID"].ToStringEx(), values["FFlowCardDetailID"].ToStringEx(), false, false).IsNullOrEmpty();
            // Not the last process: only this entry, matched by FCODE, gets status 9 and its
            // actual finish time, while the flow card and production order stay open.
            if (!isAllFinished)
            {
                // NowTime is converted to DateTime and rendered by string.Format with the current
                // culture before it goes into the literal.
                strBld.Append(string.Format(@"UPDATE T_SFC_FLOWCARDENTRY SET FPROCESSSTATUS=9, FACTUALFINISHDATE='{0}' WHERE FCODE='{1}';",
                    values["NowTime"].ToDateTime(), values["FCode"].ToStringEx()?.Replace("'", "''")));
            }
            else
            {
                // Last process: besides status 9 and the finish time, the entry is also closed
                // with FCLOSED = 1.
                strBld.Append(string.Format(@"UPDATE T_SFC_FLOWCARDENTRY SET FPROCESSSTATUS=9,FCLOSED = 1, FACTUALFINISHDATE='{0}' WHERE FCODE='{1}';",
                    values["NowTime"].ToDateTime(), values["FCode"].ToStringEx()?.Replace("'", "''")));
                // The flow card header is marked closed with the same finish time.
                strBld.Append(string.Format(@"UPDATE T_SFC_FLOWCARD SET FFLOWCLOSE=1, FACTUALFINISHDATE='{0}' WHERE FINTERID='{1}';",
                    values["NowTime"].ToDateTime(), values["FFlowCardID"].ToStringEx()?.Replace("'", "''")));
                // Sums FQUAQTY over the report entries whose report header has this FCODE. The
                // query runs now, before the batch, so it counts only reports already stored.
                string strWhere = string.Format(@"SELECT 
                                                      SUM(T1.FQUAQTY) AS FQTY
                                                    FROM T_SFC_REPORTENTRY(nolock) T1
                                                    LEFT JOIN T_SFC_REPORT T2 ON T1.FINTERID = T2.FINTERID
                                                    WHERE T2.FCODE = '{0}' ", values["FCode"].ToStringEx()?.Replace("'", "''"));
                DataTable dt = xAPServer.Database.SqlQuery(strWhere);
                // Sets the production order entry to status '5' with the finish time and that sum
                // as FTOTALFINISHQTY. Example: stored report entries with FQUAQTY 40 and 60 give
                // FTOTALFINISHQTY=100.
                strBld.Append(string.Format(@"UPDATE T_PRD_MOENTRY SET FBSTATUS='5', FACTUALFINISHDATE='{0}', FTOTALFINISHQTY={1} WHERE FDETAILID='{2}';",
                    values["NowTime"].ToDateTime(), dt.Rows[0]["FQTY"].ToDecimal(), values["FMODETAILID"].ToStringEx()?.Replace("'", "''")));
            }
            // Returns the task from SqlNonQueryAsync for the combined batch without awaiting it,
            // so errors raised while executing surface to whoever awaits the task.
            return xAPServer.Database.SqlNonQueryAsync(strBld.ToStringEx());
        }

        #endregion

        #region 支持多字符方案序列号转换

        /// <summary>
        /// 创建条码SN以及撤销条码SN
        /// </summary>
        public static string SfcBarcodeSN(List<BarcodeSN> barcodeSNList)
        {
            // Unquoted values here are FTYPEID, FSOURCETRANTYPE, FQTY, FISREPORTED, FSNSTATUS,
            // FQUALITYSTATUS, FISDEPLETE and FISCHECK. Everything else, FWIPSTATUS included, is a
            // quoted literal after SqlText.
            string strValues = string.Join(",",
                barcodeSNList.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FINTERID)}', '{SqlText(item.FSNCODE)}', {item.FTYPEID},{item.FSOURCETRANTYPE},
                           '{SqlText(item.FSOURCEINTERID)}', '{SqlText(item.FSOURCEDETAILID)}', '{SqlText(item.FMOBILLNO)}', {item.FQTY},'{SqlText(item.FCURPROCESSID)}',
                           '{SqlText(item.FNEXTPROCESSID)}','{SqlText(item.FMATERIALID)}','{SqlText(item.FBATCHNO)}',
                           '{SqlText(item.FUNITID)}','{SqlText(item.FNOTE)}',{item.FISREPORTED},{item.FSNSTATUS},{item.FQUALITYSTATUS},'{SqlText(item.FREPORTDETAILID)}',
                           '{SqlText(item.FBADREPORTDETAILID)}',{item.FISDEPLETE},{item.FISCHECK},'{SqlText(item.FCJGUID)}','{SqlText(item.FWIPSTATUS)}','{SqlText(item.FRESOURCEID)}',
                           '{SqlText(item.FSTOCKID)}','{SqlText(item.FSTOCKLOCID)}','{SqlText(item.FCOMPANYID)}','{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));


            // Thirty columns match the thirty values per row above, from UID through C_USER.
            string strSQL = $@" INSERT INTO T_SFC_BARCODESN(
         UID
        ,FINTERID
        ,FSNCODE
        ,FTYPEID
        ,FSOURCETRANTYPE
        ,FSOURCEINTERID
        ,FSOURCEDETAILID
        ,FMOBILLNO
        ,FQTY
        ,FCURPROCESSID
        ,FNEXTPROCESSID
        ,FMATERIALID
        ,FBATCHNO
        ,FUNITID
        ,FNOTE
        ,FISREPORTED
        ,FSNSTATUS
        ,FQUALITYSTATUS
        ,FREPORTDETAILID
        ,FBADREPORTDETAILID
        ,FISDEPLETE
        ,FISCHECK
        ,FCJGUID
        ,FWIPSTATUS
        ,FRESOURCEID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FCOMPANYID
        ,C_YMD
        ,C_USER
         )
 VALUES " + strValues;

            return strSQL;
        }

        /// <summary>
        /// 生成在制品事物
        /// </summary>
        public static string WipStockBill(List<WipStockBill> WipStockBillList)
        {
            // Rows for T_SFC_WIPSTOCKBILL. FTYPEID, FTRANTYPE, FQTY, FBADQTY and FSTATUS are
            // unquoted, and the FDC* stock and location ids are quoted alongside FSTOCKID and
            // FSTOCKLOCID.
            string strValues = string.Join(",",
                WipStockBillList.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FINTERID)}', '{SqlText(item.FBILLNO)}', {item.FTYPEID}, '{SqlText(item.FDATE)}',{item.FTRANTYPE},
                           '{SqlText(item.FSTOCKID)}', '{SqlText(item.FSTOCKLOCID)}', '{SqlText(item.FDCSTOCKID)}', '{SqlText(item.FDCSTOCKLOCID)}', '{SqlText(item.FICMODETAILID)}', '{SqlText(item.FFLOWCARDID)}',{item.FQTY},
                           {item.FBADQTY},{item.FSTATUS},'{SqlText(item.FCOMPANYID)}','{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));

            // Eighteen columns match the eighteen values per row above.
            string strSQL = $@" INSERT INTO T_SFC_WIPSTOCKBILL(
         UID
        ,FINTERID
        ,FBILLNO
        ,FTYPEID
        ,FDATE
        ,FTRANTYPE
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FDCSTOCKID
        ,FDCSTOCKLOCID
        ,FICMODETAILID
        ,FFLOWCARDID
        ,FQTY
        ,FBADQTY
        ,FSTATUS
        ,FCOMPANYID
        ,C_YMD
        ,C_USER
         )
 VALUES " + strValues;

            return strSQL;
        }

        /// <summary>
        /// 生成在制品事物明细
        /// </summary>
        public static string WipStockBillEntry(List<WipStockBillEntry> WipStockBillEntryList)
        {
            // Rows for T_SFC_WIPSTOCKBILLENTRY, carrying the item's own FINTERID and FDETAILID.
            // FENTRYID, FTYPEID, FQTY, FBARSTATUS, FTYPE and FBARTYPE are unquoted.
            string strValues = string.Join(",",
                WipStockBillEntryList.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FINTERID)}', '{SqlText(item.FDETAILID)}', {item.FENTRYID},{item.FTYPEID}, '{SqlText(item.FBARCODE)}','{SqlText(item.FMATERIALID)}','{SqlText(item.FUNITID)}','{SqlText(item.FBATCHNO)}',
                           '{SqlText(item.FSTOCKID)}', '{SqlText(item.FSTOCKLOCID)}', '{SqlText(item.FDCSTOCKID)}', '{SqlText(item.FDCSTOCKLOCID)}', '{SqlText(item.FFLOWCARDID)}', '{SqlText(item.FFLOWCARDDETAILID)}','{SqlText(item.FPROCESSID)}','{SqlText(item.FPTNO)}',
                           '{SqlText(item.FHPROCESSID)}','{SqlText(item.FHPTNO)}','{SqlText(item.FICMOID)}','{SqlText(item.FICMOBILLNO)}','{SqlText(item.FICMODETAILID)}',{item.FQTY},
                            {item.FBARSTATUS},{item.FTYPE},{item.FBARTYPE},'{SqlText(item.FRESOURCESID)}','{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));

            // Twenty-nine columns in the same order as the twenty-nine values per row above.
            string strSQL = $@" INSERT INTO T_SFC_WIPSTOCKBILLENTRY(
         UID
        ,FINTERID
        ,FDETAILID
        ,FENTRYID
        ,FTYPEID
        ,FBARCODE
        ,FMATERIALID
        ,FUNITID
        ,FBATCHNO
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FDCSTOCKID
        ,FDCSTOCKLOCID
        ,FFLOWCARDID
        ,FFLOWCARDDETAILID
        ,FPROCESSID
        ,FPTNO
        ,FHPROCESSID
        ,FHPTNO
        ,FICMOID
        ,FICMOBILLNO
        ,FICMODETAILID
        ,FQTY
        ,FBARSTATUS
        ,FTYPE
        ,FBARTYPE
        ,FRESOURCESID
        ,C_YMD
        ,C_USER
         )
 VALUES " + strValues;

            return strSQL;
        }

        /// <summary>
        /// 同时生成销售条码表以及销售条码扩展表
        /// </summary>
        /// <param name="BarCodesList"></param>
        /// <returns></returns>
        public static string BarCodes(List<BarCodeMsg<BD_BARCODERS2>> BarCodesList)
        {
            // Main rows. FBARCODE fills both FOBARCODE and FBARCODE, FQTY fills FTOTALQTY and
            // FQTY, and FKFDATE fills FMFGDATE, FDATE and FKFDATE. FBARCODESTATUS is fixed at 1
            // and FISMIX at 0. C_YMD is DateTime.Now in current-culture format.
            string strValues = string.Join(",",
                BarCodesList.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FID)}', {item.FQTY}, '{SqlText(item.FKFDATE)}','{SqlText(item.FBARCODE)}', '{SqlText(item.FMATERIALID)}',1,'{SqlText(item.FBARTYPE)}',
                             '{SqlText(item.FBARCODE)}', {item.FISBOX}, 0, '{SqlText(item.FLOT)}', {item.FSTOCKSTATUS}, {item.FBASEQTY}, '{SqlText(item.FAUXPROPID)}','{SqlText(item.FBASEUNITID)}','{SqlText(item.FKFDATE)}','{SqlText(item.FKID)}',
                             {item.FQTY},'{SqlText(item.FUNITID)}','{SqlText(item.FSTOCKLOCID)}','{SqlText(item.FSTOCKID)}',{item.FINBOX},'{SqlText(item.FKFDATE)}','{DateTime.Now}','{SqlText(item.C_USER)}')"));

            // Extension rows read their source fields through item.FSRCINFO, and FMOENTRYID and
            // FODENTRYID go in unquoted. Each extension row carries the same FID as FINTERID and
            // the same FBARCODE as its main row, but gets a separately generated UID.
            string strSQLValues = string.Join(",",
                BarCodesList.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FID)}','{SqlText(item.FBARCODE)}',
                            '{SqlText(item.FSRCINFO.FMOID)}', '{SqlText(item.FSRCINFO.FMOBILLNO)}', {item.FSRCINFO.FMOENTRYID}, '{SqlText(item.FSRCINFO.FMODETAILID)}','{SqlText(item.FSRCINFO.FCUSTID)}',
                            '{SqlText(item.FSRCINFO.FODID)}','{SqlText(item.FSRCINFO.FODDETAILID)}',{item.FSRCINFO.FODENTRYID},'{DateTime.Now}','{SqlText(item.C_USER)}')"));

              // The first INSERT ends with a semicolon so that the extension INSERT can follow in
              // the same string.
              string strSQL = $@" INSERT INTO T_BD_BARCODERS(
         UID
        ,FINTERID
        ,FTOTALQTY
        ,FMFGDATE
        ,FOBARCODE
        ,FMATERIALID
        ,FBARCODESTATUS
        ,FBARTYPE
        ,FBARCODE
        ,FISBOX
        ,FISMIX
        ,FLOT
        ,FSTOCKSTATUS
        ,FBASEQTY
        ,FAUXPROPID
        ,FBASEUNITID
        ,FDATE
        ,FKID
        ,FQTY
        ,FUNITID
        ,FSTOCKLOCID
        ,FSTOCKID
        ,FINBOX
        ,FKFDATE
        ,C_YMD
        ,C_USER
         )
 VALUES " + strValues+";";

             // Thirteen columns match the extension values above. Each list item therefore
             // produces one row in each of the two tables, in list order.
             strSQL += $@" INSERT INTO T_BD_BARCODERS2(
         UID
        ,FINTERID
        ,FBARCODE
        ,FMOID
        ,FMOBILLNO
        ,FMOENTRYID
        ,FMODETAILID
        ,FCUSTID
        ,FODID
        ,FODDETAILID
        ,FODENTRYID
        ,C_YMD
        ,C_USER
         )
 VALUES " + strSQLValues+ ";";

            return strSQL;
        }
        #endregion

        #region T_SFC_BARCODE系列的SQL语句段

        /// <summary>
        /// 生成条码TC
        /// </summary>
        public static string SfcBarcodeTC(List<BarcodeTC> barcodeTCList)
        {
            // Same row pattern as SfcBarcodeSN without FTYPEID, with FTCCODE and FTCSTATUS in
            // place of the serial-number fields. FSOURCETRANTYPE, FQTY, FISREPORTED, FTCSTATUS,
            // FQUALITYSTATUS, FISDEPLETE and FISCHECK are unquoted.
            string strValues = string.Join(",",
                barcodeTCList.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FINTERID)}', '{SqlText(item.FTCCODE)}', {item.FSOURCETRANTYPE},'{SqlText(item.FSOURCEINTERID)}',
                           '{SqlText(item.FSOURCEDETAILID)}', '{SqlText(item.FMOBILLNO)}', {item.FQTY}, '{SqlText(item.FCURPROCESSID)}', '{SqlText(item.FNEXTPROCESSID)}','{SqlText(item.FMATERIALID)}','{SqlText(item.FBATCHNO)}',
                           '{SqlText(item.FUNITID)}','{SqlText(item.FNOTE)}',{item.FISREPORTED},{item.FTCSTATUS},{item.FQUALITYSTATUS},'{SqlText(item.FREPORTDETAILID)}',
                           '{SqlText(item.FBADREPORTDETAILID)}',{item.FISDEPLETE},{item.FISCHECK},'{SqlText(item.FCJGUID)}','{SqlText(item.FWIPSTATUS)}','{SqlText(item.FRESOURCEID)}',
                           '{SqlText(item.FSTOCKID)}','{SqlText(item.FSTOCKLOCID)}','{SqlText(item.FCOMPANYID)}','{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));


            // Twenty-nine columns, matching the values per row above.
            string strSQL = $@" INSERT INTO T_SFC_BARCODETC(
         UID
        ,FINTERID
        ,FTCCODE
        ,FSOURCETRANTYPE
        ,FSOURCEINTERID
        ,FSOURCEDETAILID
        ,FMOBILLNO
        ,FQTY
        ,FCURPROCESSID
        ,FNEXTPROCESSID
        ,FMATERIALID
        ,FBATCHNO
        ,FUNITID
        ,FNOTE
        ,FISREPORTED
        ,FTCSTATUS
        ,FQUALITYSTATUS
        ,FREPORTDETAILID
        ,FBADREPORTDETAILID
        ,FISDEPLETE
        ,FISCHECK
        ,FCJGUID
        ,FWIPSTATUS
        ,FRESOURCEID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FCOMPANYID
        ,C_YMD
        ,C_USER
         )
 VALUES " + strValues;

            return strSQL;
        }

        /// <summary>
        /// 生成条码in/out
        /// </summary>
        public static string SfcBarcodeWIP(List<BarcodeWIP> barcodeWIPList)
        {
            // Thirty-nine values per row. FBARSTATUS, FMOENTRYID, FQTY, FBADQTY, FISREPORTED,
            // FWIPSTATUS, FQUALITYSTATUS, FISDEPLETE and FISCHECK are unquoted. FBARTYPE and all
            // remaining fields are quoted literals.
            string strValues = string.Join(",",
                barcodeWIPList.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}','{SqlText(item.FINTERID)}','{SqlText(item.FWIPCODE)}',{item.FBARSTATUS},'{SqlText(item.FBARTYPE)}','{SqlText(item.FREPORTNO)}','{SqlText(item.FDATE)}','{SqlText(item.FFLOWCARDID)}','{SqlText(item.FFLOWCARDDETAILID)}',
'{SqlText(item.FMOID)}','{SqlText(item.FMOBILLNO)}','{SqlText(item.FMODETAILID)}',{item.FMOENTRYID},{item.FQTY},{item.FBADQTY},'{SqlText(item.FEMPID)}','{SqlText(item.FPROCESSID)}','{SqlText(item.FCODE)}','{SqlText(item.FNEXTPROCESSID)}','{SqlText(item.FNEXTCODE)}',
'{SqlText(item.FMATERIALID)}','{SqlText(item.FBATCHNO)}','{SqlText(item.FUNITID)}','{SqlText(item.FQSTYPE)}','{SqlText(item.FNOTE)}',{item.FISREPORTED},{item.FWIPSTATUS},{item.FQUALITYSTATUS},'{SqlText(item.FREPORTDETAILID)}','{SqlText(item.FBADREPORTDETAILID)}',{item.FISDEPLETE},{item.FISCHECK},'{SqlText(item.FCJGUID)}','{SqlText(item.FRESOURCEID)}','{SqlText(item.FSTOCKID)}','{SqlText(item.FSTOCKLOCID)}','{SqlText(item.FCOMPANYID)}','{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));


            // Thirty-nine columns in the same order as the values above, so both lists must be
            // edited together.
            string strSQL = $@" INSERT INTO T_SFC_BARCODEWIP(
         UID
        ,FINTERID
        ,FWIPCODE
        ,FBARSTATUS
        ,FBARTYPE
        ,FREPORTNO
        ,FDATE
        ,FFLOWCARDID
        ,FFLOWCARDDETAILID
        ,FMOID
        ,FMOBILLNO
        ,FMODETAILID
        ,FMOENTRYID
        ,FQTY
        ,FBADQTY
        ,FEMPID
        ,FPROCESSID
        ,FCODE
        ,FNEXTPROCESSID
        ,FNEXTCODE
        ,FMATERIALID
        ,FBATCHNO
        ,FUNITID
        ,FQSTYPE
        ,FNOTE
        ,FISREPORTED
        ,FWIPSTATUS
        ,FQUALITYSTATUS
        ,FREPORTDETAILID
        ,FBADREPORTDETAILID
        ,FISDEPLETE
        ,FISCHECK
        ,FCJGUID
        ,FRESOURCEID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FCOMPANYID
        ,C_YMD
        ,C_USER
         )
 VALUES " + strValues;

            return strSQL;
        }
        #endregion

        #region T_PRD_OPERATELOG 操作响应日志

        /// <summary>
        /// 操作响应日志
        /// </summary>
        public static string InsertOperateLog(List<OperateLog> operateLogList)
        {
            // Every field of a log row is written as a quoted literal after SqlText, ten values
            // per row.
            string strValues = string.Join(",",
                operateLogList.Select(item => $@"('{Guid.NewGuid().ToString().ToStringEx()}', '{SqlText(item.FINTERID)}','{SqlText(item.FPHONEID)}', '{SqlText(item.FRESOURCEID)}', '{SqlText(item.FREPORTID)}','{SqlText(item.FEMPID)}','{SqlText(item.FOPERATETIME)}','{SqlText(item.FDESCRIPTION)}',
                           '{SqlText(item.C_YMD)}','{SqlText(item.C_USER)}')"));


            // Ten columns, in the same order as the ten values per row.
            string strSQL = $@" INSERT INTO T_PRD_OPERATELOG(
         UID
        ,FINTERID
        ,FPHONEID
        ,FRESOURCEID
        ,FREPORTID
        ,FEMPID
        ,FOPERATETIME
        ,FDESCRIPTION
        ,C_YMD
        ,C_USER
         )
 VALUES " + strValues;

            return strSQL;
        }

        /// <summary>
        /// 根据生产订单号查询相关生产订单
        /// </summary>
        /// <param name="xAPServer"></param>
        /// <param name="wType"></param>
        /// <param name="resid"></param>
        /// <param name="wValue"></param>
        /// <returns></returns>
        public static DataTable GetPlanFlowCardByFCode(APPServerContext xAPServer, int wType, string resid, string wValue)
        {
            // Quotes are doubled once up front, so both values can go straight into the literals
            // below.
            wValue = wValue?.Replace("'", "''");
            resid = resid?.Replace("'", "''");
            string strWhere = string.Empty;
            // wType 1 filters the combined result by dispatch FCODE, and 2 by its
            // FFLOWCARDDETAILID.
            switch (wType)
            {
                case 1:
                    strWhere = $@" A.FCODE='{wValue}'";
                    break;
                case 2:
                    strWhere = $@" A.FFLOWCARDDETAILID='{wValue}'";
                    break;
            }

            // The first branch takes dispatches whose FLOWCARDENTRY3 row (FTYPEID 2) names the
            // resource directly. The second takes those whose row (FTYPEID 1) names a work center
            // whose entries list the resource. Both require FHANGUP 0, a process status other than
            // 9, and an order entry that is not closed, suspended or deleted; the second also
            // needs FBSTATUS 3 or 4. Joining C on the flow card id repeats rows per entry, and
            // DISTINCT collapses the repeats before the wType filter and FPLANSTARTDATE ordering.
            string strSql = $@"SELECT  DISTINCT * FROM
                            (SELECT D.FNAME AS FPRODUCTNAME,
                                   D.FNUMBER AS FPRODUCTNUMBER,
                                   A.FMOBILLNO,
                                   A.FCODE,
                                   A.FPLANSTARTDATE,
                                   A.FENDDATE,
                                   A.FMOID,
                                   A.FMODETAILID,
                                   A.FFLOWCARDDETAILID,
                                   B.FBILLNO
                            FROM T_SFC_DISPATCH A
                                INNER JOIN dbo.T_SFC_FLOWCARD B
                                    ON A.FFLOWCARDID = B.FINTERID
                                INNER JOIN dbo.T_SFC_FLOWCARDENTRY C
                                    ON B.FINTERID = C.FINTERID
                                INNER JOIN dbo.T_BD_MATERIAL D
                                    ON B.FPRODUCTID = D.FINTERID
	                            INNER JOIN T_SFC_FLOWCARDENTRY3 E
		                            ON C.FDETAILID=E.FBODYID 
	                            INNER JOIN dbo.T_PRD_MOENTRY F 
		                            ON B.FMODETAILID=F.FDETAILID
                            WHERE E.FWORKRESOURCEID = '{resid}' AND E.FTYPEID=2 AND C.FHANGUP=0
                            AND C.FPROCESSSTATUS <> 9 AND F.FCLOSED=0 AND F.FISSUSPEND=0 AND F.FDELETED=0 
                            UNION ALL
                            SELECT D.FNAME AS FPRODUCTNAME,
                                   D.FNUMBER AS FPRODUCTNUMBER,
                                   A.FMOBILLNO,
                                   A.FCODE,
                                   A.FPLANSTARTDATE,
                                   A.FENDDATE,
                                   A.FMOID,
                                   A.FMODETAILID,
                                   A.FFLOWCARDDETAILID,
                                   B.FBILLNO
                            FROM T_SFC_DISPATCH A
                                INNER JOIN dbo.T_SFC_FLOWCARD B
                                    ON A.FFLOWCARDID = B.FINTERID
                                INNER JOIN dbo.T_SFC_FLOWCARDENTRY C
                                    ON B.FINTERID = C.FINTERID
                                INNER JOIN dbo.T_BD_MATERIAL D
                                    ON B.FPRODUCTID = D.FINTERID
	                            INNER JOIN T_SFC_FLOWCARDENTRY3 E
		                            ON C.FDETAILID=E.FBODYID 
	                            INNER JOIN dbo.T_ENG_WORKCENTERENTRY F
		                            ON E.FWORKRESOURCEID=F.FINTERID
	                            INNER JOIN dbo.T_PRD_MOENTRY G 
		                            ON B.FMODETAILID=G.FDETAILID
                            WHERE  (G.FBSTATUS = 3 OR G.FBSTATUS = 4) AND G.FCLOSED=0 AND G.FISSUSPEND=0 AND G.FDELETED=0 AND C.FPROCESSSTATUS <> 9 AND C.FHANGUP=0
                            AND F.FRESOURCEID = '{resid}' AND E.FTYPEID=1 ) A  WHERE {strWhere}  
                            ORDER BY A.FPLANSTARTDATE;";

            return xAPServer.Database.SqlQuery(strSql);

        }
        
        /// <summary>
        /// 获取关联用料清单
        /// </summary>
        /// <param name="xAPServer"></param>
        /// <param name="flowcardinfo"></param>
        /// <returns></returns>
        public static DataSet GetPPBomInfo(APPServerContext xAPServer, DataRow flowcardinfo)
        {
            // Reads FMOID, FMODETAILID and FPROCESSID from the given row, for example one from
            // GetReportData, and doubles their quotes for the literals.
            string strMoID = flowcardinfo["FMOID"].ToString().Replace("'", "''");
            string strMoEntryId = flowcardinfo["FMODETAILID"].ToString().Replace("'", "''");
            string strFOPERID = flowcardinfo["FPROCESSID"].ToString().Replace("'", "''");

            // Two queries are queued in order: first the PPBOM headers for the order and order
            // entry, then the PPBOM entries belonging to those headers.
            List<string> strSqlBomList = new List<string>();
            strSqlBomList.Add("SELECT * FROM dbo.T_PRD_PPBOM WHERE FMOID='" + strMoID + "' AND FMOENTRYID='" + strMoEntryId + "';");
            // Entries are joined to their header through FINTERID and filtered by FOPERID equal to
            // the row's FPROCESSID, so only the lines for the current process come back.
            strSqlBomList.Add(@"SELECT A.* FROM dbo.T_PRD_PPBOMENTRY A
                INNER JOIN dbo.T_PRD_PPBOM B ON A.FINTERID = B.FINTERID
                WHERE A.FOPERID = '" + strFOPERID + @"' AND B.FMOID = '" + strMoID + "' AND B.FMOENTRYID = '" + strMoEntryId + "';");

            if (!strSqlBomList.IsNullOrEmpty())
                return xAPServer.Database.SqlQuery(strSqlBomList);
            else return null;
        }
                
        /// <summary>
        /// 获取当前流程卡的正序与倒序的第一道工序
        /// </summary>
        /// <param name="xAPServer"></param>
        /// <param name="flowcardid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetFirstProcessByProRouteID(APPServerContext xAPServer, string flowcardid)
        {
            // Keys are added only when rows are found, so callers should check 'First' and 'Last'
            // with ContainsKey or TryGetValue.
            Dictionary<string, object> firstInfo = new Dictionary<string, object>();
            flowcardid = flowcardid?.Replace("'", "''");

            List<string> strSqlWplanList = new List<string>();
            // Reportable entries (FISREPORT=1) in ascending FPROCESSSEQ order; row 0 is the first
            // reportable process.
            strSqlWplanList.Add(@"SELECT FPROCESSID FROM dbo.T_SFC_FLOWCARDENTRY WHERE FINTERID='" + flowcardid + "' AND FISREPORT=1 "
             + "ORDER BY FPROCESSSEQ ");
            // Same filter in descending order, so row 0 is the last reportable process. Example:
            // reportable P1, P3, P5 give First P1 and Last P5, and a card with one reportable
            // process returns it under both keys.
            strSqlWplanList.Add(@"SELECT FPROCESSID FROM dbo.T_SFC_FLOWCARDENTRY WHERE FINTERID='" + flowcardid + "' AND FISREPORT=1 "
               + "ORDER BY FPROCESSSEQ DESC");

            // Both queries run in one call; this method reads table 0 as the ascending result and
            // table 1 as the descending result.
            DataSet dsTemp = xAPServer.Database.SqlQuery(strSqlWplanList);

            if (dsTemp != null && dsTemp.Tables.Count > 0)
            {
                if (dsTemp.Tables[0] != null && dsTemp.Tables[0].Rows.Count > 0)
                {
                    firstInfo.Add("First", dsTemp.Tables[0].Rows[0]["FPROCESSID"]);
                }
                if (dsTemp.Tables[1] != null && dsTemp.Tables[1].Rows.Count > 0)
                {
                    firstInfo.Add("Last", dsTemp.Tables[1].Rows[0]["FPROCESSID"]);
                }

                // With no reportable entries the dictionary comes back empty. null is returned
                // only when no DataSet or no table came back.
                return firstInfo;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds one statement of the form IF NOT EXISTS(resource row) INSERT ... ELSE UPDATE ...
        /// . sqlStr holds the IF and the INSERT head, sqlStr1 the optional column names, sqlStr2
        /// the VALUES list and sqlStr3 the UPDATE. Every key found appends to all three in the same
        /// order, which keeps columns and values aligned.
        /// </summary>
        public static StringBuilder UpdateResourceState(Dictionary<string, object> resourceStateInfo,string resid,string userId)
        {
            StringBuilder sqlStr = new StringBuilder();
            StringBuilder sqlStr1 = new StringBuilder();
            StringBuilder sqlStr2 = new StringBuilder();
            StringBuilder sqlStr3 = new StringBuilder();
            resid = resid?.Replace("'", "''");
            userId = userId?.Replace("'", "''");

            // The INSERT branch always fills FINTERID with the resource id, C_YMD with GETDATE()
            // and C_USER with the user; optional columns follow.
            sqlStr.Append("IF NOT EXISTS( SELECT 1 FROM dbo.T_SFC_RESOURCEWORKSTATE WHERE FINTERID = '" + resid + "') INSERT INTO dbo.T_SFC_RESOURCEWORKSTATE ( FINTERID,C_YMD,C_USER");
            sqlStr2.Append(" VALUES( '" + resid + "',GETDATE(),'" + userId + "'");
            // SET FINTERID=FINTERID is a no-op assignment, so every optional field below can begin
            // with a comma.
            sqlStr3.Append("UPDATE dbo.T_SFC_RESOURCEWORKSTATE SET FINTERID=FINTERID ");
            // Example: {FMOID: M1, FTT: 5} for resource R and user U gives IF NOT EXISTS(...)
            // INSERT ...(FINTERID,C_YMD,C_USER ,FMOID ,FTT ,UID)
            // VALUES('R',GETDATE(),'U','M1','5',NEWID()) ELSE UPDATE ... SET FINTERID=FINTERID
            // ,FMOID='M1',FTT='5'WHERE FINTERID = 'R'.
            if (resourceStateInfo.ContainsKey("FMOID"))
            {
                sqlStr3.Append(string.Format(",FMOID='{0}'", SqlText(resourceStateInfo["FMOID"])));
                sqlStr1.Append(" ,FMOID ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FMOID"])));
            }
            if (resourceStateInfo.ContainsKey("FFLOWCARDID"))
            {
                sqlStr3.Append(string.Format(",FFLOWCARDID='{0}'", SqlText(resourceStateInfo["FFLOWCARDID"])));
                sqlStr1.Append(" ,FFLOWCARDID ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FFLOWCARDID"])));
            }
            if (resourceStateInfo.ContainsKey("FFLOWCARDDETAILID"))
            {
                sqlStr3.Append(string.Format(",FFLOWCARDDETAILID='{0}'", SqlText(resourceStateInfo["FFLOWCARDDETAILID"])));
                sqlStr1.Append(" ,FFLOWCARDDETAILID ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FFLOWCARDDETAILID"])));
            }
            if (resourceStateInfo.ContainsKey("FPROCESSID"))
            {
                sqlStr3.Append(string.Format(",FPROCESSID='{0}'", SqlText(resourceStateInfo["FPROCESSID"])));
                sqlStr1.Append(" ,FPROCESSID ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FPROCESSID"])));
            }
            if (resourceStateInfo.ContainsKey("FDATASTATUS"))
            {
                sqlStr3.Append(string.Format(",FDATASTATUS='{0}'", SqlText(resourceStateInfo["FDATASTATUS"])));
                sqlStr1.Append(" ,FDATASTATUS ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FDATASTATUS"])));
            }
            if (resourceStateInfo.ContainsKey("FCALLSTATUS"))
            {
                sqlStr3.Append(string.Format(",FCALLSTATUS='{0}'", SqlText(resourceStateInfo["FCALLSTATUS"])));
                sqlStr1.Append(" ,FCALLSTATUS ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FCALLSTATUS"])));
            }
            if (resourceStateInfo.ContainsKey("FSTATUSTIME"))
            {
                sqlStr3.Append(string.Format(",FSTATUSTIME='{0}'", SqlText(resourceStateInfo["FSTATUSTIME"])));
                sqlStr1.Append(" ,FSTATUSTIME ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FSTATUSTIME"])));
            }
            if (resourceStateInfo.ContainsKey("FREPORTQTY"))
            {
                sqlStr3.Append(string.Format(",FREPORTQTY='{0}'", SqlText(resourceStateInfo["FREPORTQTY"])));
                sqlStr1.Append(" ,FREPORTQTY ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FREPORTQTY"])));
            }
            if (resourceStateInfo.ContainsKey("FPLANMAKEQTY"))
            {
                sqlStr3.Append(string.Format(",FPLANMAKEQTY='{0}'", SqlText(resourceStateInfo["FPLANMAKEQTY"])));
                sqlStr1.Append(" ,FPLANMAKEQTY ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FPLANMAKEQTY"])));
            }
            // ACTUALRATIO changes only the UPDATE branch, so a newly inserted row gets no ratio.
            // The value stored under this key is never read. The TOTALMINUTE key is read instead,
            // and without it the indexer throws KeyNotFoundException.
            if (resourceStateInfo.ContainsKey("ACTUALRATIO"))
            {
                if (resourceStateInfo.ContainsKey("FREPORTQTY"))
                {
                    // T-SQL evaluates every SET expression against the row as it was before the
                    // update, so this uses the old OUTPUTQTY and TOTALMINUTE even if they are also
                    // assigned here. Example: stored 100 and 50, with FREPORTQTY 20 and
                    // TOTALMINUTE 10, give (100+20)/(50+10)*60 = 120.
                    sqlStr3.Append(string.Format(",ACTUALRATIO= (OUTPUTQTY + {0})/(TOTALMINUTE+{1})*60", resourceStateInfo["FREPORTQTY"], resourceStateInfo["TOTALMINUTE"]));
                }
                else
                {
                    // Without a report quantity only the minutes grow. Example: stored 100 and 50
                    // plus TOTALMINUTE 10 give 100/(50+10)*60 = 100.
                    sqlStr3.Append(string.Format(",ACTUALRATIO= OUTPUTQTY/(TOTALMINUTE+{0})*60", resourceStateInfo["TOTALMINUTE"]));
                }

            }
            if (resourceStateInfo.ContainsKey("FTT") )
            {
                sqlStr3.Append(string.Format(",FTT='{0}'", SqlText(resourceStateInfo["FTT"])));
                sqlStr1.Append(" ,FTT ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FTT"])));
            }
            if (resourceStateInfo.ContainsKey("OEE"))
            {
                sqlStr3.Append(string.Format(",OEE='{0}'", SqlText(resourceStateInfo["OEE"])));
                sqlStr1.Append(" ,OEE ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["OEE"])));
            }
            if (resourceStateInfo.ContainsKey("TEEP"))
            {
                sqlStr3.Append(string.Format(",TEEP='{0}'", SqlText(resourceStateInfo["TEEP"])));
                sqlStr1.Append(" ,TEEP ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["TEEP"])));
            }
            if (resourceStateInfo.ContainsKey("QUOTEDRATIO"))
            {
                sqlStr3.Append(string.Format(",QUOTEDRATIO='{0}'", SqlText(resourceStateInfo["QUOTEDRATIO"])));
                sqlStr1.Append(" ,QUOTEDRATIO ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["QUOTEDRATIO"])));
            }
            if (resourceStateInfo.ContainsKey("OUTPUTQTY"))
            {
                sqlStr3.Append(string.Format(",OUTPUTQTY='{0}'", SqlText(resourceStateInfo["OUTPUTQTY"])));
                sqlStr1.Append(" ,OUTPUTQTY ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["OUTPUTQTY"])));
            }
            // On update TOTALMINUTE accumulates, old value plus the given minutes, written
            // unquoted; on insert the given minutes are stored as a quoted literal.
            if (resourceStateInfo.ContainsKey("TOTALMINUTE"))
            {
                sqlStr3.Append(string.Format(",TOTALMINUTE=TOTALMINUTE+{0}", resourceStateInfo["TOTALMINUTE"]));
                sqlStr1.Append(" ,TOTALMINUTE ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["TOTALMINUTE"])));
            }
            if (resourceStateInfo.ContainsKey("FCOMPUTERID"))
            {
                sqlStr3.Append(string.Format(",FCOMPUTERID='{0}'", SqlText(resourceStateInfo["FCOMPUTERID"])));
                sqlStr1.Append(" ,FCOMPUTERID ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FCOMPUTERID"])));
            }
            if (resourceStateInfo.ContainsKey("FREPORTID") )
            {
                sqlStr3.Append(string.Format(",FREPORTID='{0}'", SqlText(resourceStateInfo["FREPORTID"])));
                sqlStr1.Append(" ,FREPORTID ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FREPORTID"])));
            }
            if (resourceStateInfo.ContainsKey("FREPORTDETAILID"))
            {
                sqlStr3.Append(string.Format(",FREPORTDETAILID='{0}'", SqlText(resourceStateInfo["FREPORTDETAILID"])));
                sqlStr1.Append(" ,FREPORTDETAILID ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FREPORTDETAILID"])));
            }
            if (resourceStateInfo.ContainsKey("FREPORTSTARTTIME"))
            {
                sqlStr3.Append(string.Format(",FREPORTSTARTTIME='{0}'", SqlText(resourceStateInfo["FREPORTSTARTTIME"])));
                sqlStr1.Append(" ,FREPORTSTARTTIME ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FREPORTSTARTTIME"])));
            }
            if (resourceStateInfo.ContainsKey("FINPUTBARTYPE"))
            {
                sqlStr3.Append(string.Format(",FINPUTBARTYPE='{0}'", SqlText(resourceStateInfo["FINPUTBARTYPE"])));
                sqlStr1.Append(" ,FINPUTBARTYPE ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FINPUTBARTYPE"])));
            }
            if (resourceStateInfo.ContainsKey("FINPUTBARCODE"))
            {
                sqlStr3.Append(string.Format(",FINPUTBARCODE='{0}'", SqlText(resourceStateInfo["FINPUTBARCODE"])));
                sqlStr1.Append(" ,FINPUTBARCODE ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FINPUTBARCODE"])));
            }
            if (resourceStateInfo.ContainsKey("FTEAMID"))
            {
                sqlStr3.Append(string.Format(",FTEAMID='{0}'", SqlText(resourceStateInfo["FTEAMID"])));
                sqlStr1.Append(" ,FTEAMID ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FTEAMID"])));
            }
            if (resourceStateInfo.ContainsKey("FSHIFTID"))
            {
                sqlStr3.Append(string.Format(",FSHIFTID='{0}'", SqlText(resourceStateInfo["FSHIFTID"])));
                sqlStr1.Append(" ,FSHIFTID ");
                sqlStr2.Append(string.Format(",'{0}'", SqlText(resourceStateInfo["FSHIFTID"])));
            }
            // UID is always the last insert column, filled on the server by NEWID(), and it closes
            // both the column list and the VALUES list.
            sqlStr1.Append(" ,UID)");
            sqlStr2.Append(" ,NEWID())");
            // The UPDATE targets the same resource row that the IF checked, so exactly one of the
            // two branches runs.
            sqlStr3.Append("WHERE FINTERID = '" + resid + "'");
            sqlStr.Append(sqlStr1).Append(sqlStr2).Append(" ELSE ").Append(sqlStr3);
            // The builder is returned without being executed; the caller decides when to run the
            // text.
            return sqlStr;
        }

        public static List<OperateLog> GetOperateLogInfos(APPServerContext context, string reportID, string resourceID,string phoneID)
        {
            try
            {
                // Quotes in the resource id and the phone id are doubled before they go into the
                // literals.
                resourceID = resourceID?.Replace("'", "''");
                phoneID = phoneID?.Replace("'", "''");
                // Takes the 20 newest log rows for this resource and phone, newest first. The
                // employee name comes from T_HR_EMPINFO matched on FNUMBER = FEMPID, and the LEFT
                // JOIN leaves it null when no employee matches.
                string strSql = $@"SELECT TOP 20 S.FRESOURCEID
                                      ,S.FREPORTID
                                      ,S2.FNAME AS FEMPNAME
                                      ,S.FOPERATETIME
                                      ,S.FDESCRIPTION
                                FROM T_PRD_OPERATELOG S
                                LEFT JOIN T_ENG_RESOURCE S1 on S1.FINTERID=S.FRESOURCEID
                                LEFT JOIN T_HR_EMPINFO S2 on S2.FNUMBER=S.FEMPID
                                WHERE S.FRESOURCEID='{resourceID}' AND S.FPHONEID='{phoneID}' 
                                ORDER BY S.FOPERATETIME DESC";
                return context.Database.SqlQuery<OperateLog>(strSql);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #endregion
    }
}
