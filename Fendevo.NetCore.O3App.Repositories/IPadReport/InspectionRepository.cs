/*
 * Serves shop-floor quality and call data. It lists and saves first inspections (FWORKTYPE 3) and
 * process inspections (FWORKTYPE 2), turns a scanned code into an unsaved process-inspection
 * draft, lists the work files for a product and operation, and lists, answers and closes abnormal
 * calls. Every public method opens its own APPServerContext from LoginInfo, builds SQL text by
 * string formatting with request text quoted through SqlEscape, and disposes the context in
 * finally. The list methods first run a page query, then run one batch of detail queries keyed by
 * that page's IDs and split the detail rows per inspection. ScanProcessCode returns a head with an
 * empty FInterID plus scheme templates. SaveProcessInspection inserts that head on its first save
 * and returns the new key, and later saves update by that key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Microsoft.Extensions.DependencyInjection;
using System.Text;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;

namespace Fendevo.NetCore.O3App.Repositories.IPadReport
{
    /// <summary>
    /// The class is registered for IInspectionRepository with a transient lifetime. It keeps no
    /// state of its own, and every method builds its SQL from the request it is given.
    /// </summary>
    [MapTo(typeof(IInspectionRepository), ServiceLifetime.Transient)]
    public class InspectionRepository : RepositoryBase<BaseEntity>, IInspectionRepository
    {
        /// <summary>
        /// Only chains to the base constructor. LoginInfo is read inside each method when that
        /// method runs, so the database alias and user come from the login in effect at call time.
        /// </summary>
        public InspectionRepository() : base()
        {
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlEscape(string value)
        {
            // Doubling each single quote keeps the value inside a single-quoted SQL literal; for
            // example, O'Neil becomes O''Neil. A null value yields an empty string, never NULL.
            // The result is meant only for use between quotes.
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        #region 首检

        /// <summary>
        /// 获取首检单记录集
        /// </summary>
        /// <param name="SData">查询内容</param>
        /// <returns>获取首检单记录集</returns>
        public async Task<object> GetFirstInspections(GetFirstInspection SData)
        {
            // Each method opens its own context for the current login's database and user and
            // disposes it in finally. Nothing is kept between calls.
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // There is no catch at this level. A failed query or conversion reaches the caller
            // unchanged, and the finally block still disposes the context.
            try
            {
                // Pages start at 1, so page 1 gives an offset of 0 in the ROWNO filter. A page of
                // 0 gives a negative offset, and since ROWNO > -size admits row 1, it returns the
                // same rows as page 1.
                int page = SData.Page.ToInt();
                // Size serves both as the TOP count and as the step of the offset. Changing one
                // without the other would make pages overlap or skip rows.
                int size = SData.Size.ToInt();
                string status = SData.Status.ToStringEx();
                List<string> resource = SData.Resource.ToStringEx().JsonDeserialize<List<string>>();
                // With no status and no resource filter, sqlWhere stays empty and only FWORKTYPE 3
                // restricts both the page and the count.
                var sqlWhere = string.Empty;
                dynamic returnData = new { };
                // The filter pieces use the aliases T1 (inspection) and T5 (resource), so every
                // query they are spliced into must keep those aliases. Status "0" keeps untested
                // inspections and "1" tested ones; any other value applies no status filter.
                if (status == "0")
                {
                    sqlWhere += " AND (T1.FTESTRESULT='' OR T1.FTESTRESULT IS NULL) ";
                }
                else if (status == "1")
                {
                    // The two conditions are complementary. A given inspection appears under
                    // exactly one of status 0 and 1, and always in the unfiltered list.
                    sqlWhere += " AND (T1.FTESTRESULT!='' AND T1.FTESTRESULT IS NOT NULL) ";
                }
                // Resource is a JSON array of resource numbers, and null or an empty array means
                // all resources. Because T5 is filtered after the LEFT JOINs, a set filter drops
                // inspections that resolve to no resource.
                if (resource != null && resource.Count > 0)
                {
                    // For example, ["R01","R02"] becomes AND T5.FNUMBER IN ('R01','R02'). A number
                    // containing a quote has that quote doubled before joining.
                    sqlWhere += " AND T5.FNUMBER IN ('" + string.Join("','", resource.Select(SqlEscape)) + "') ";
                }
                // Each page row carries TOTALCOUNT, a count over the same join with the same
                // filter, since {1} and {2} both receive sqlWhere. Count therefore covers all
                // matching inspections, not just this page. Paging takes TOP size rows with ROWNO
                // > size*(page-1). For example, page 3 with size 20 returns rows 41 to 60, and
                // size 0 returns nothing.
                var sqlSearch = string.Format(@"SELECT TOP {0} X.*,(SELECT COUNT(1) FROM T_SFC_FIRSTINPECTION T1 LEFT JOIN
                               (
                                   SELECT DISTINCT
                                          FINTERID,
                                          FRESOURCESID,
                                          FPROCESSID,
                                          FCODE
                                   FROM T_SFC_REPORT
                                   WHERE ISNULL(FCODE, '') <> ''
                               ) A
                                   ON A.FCODE = T1.FCODE AND T1.FREPORTID=A.FINTERID
                               LEFT JOIN T_ENG_RESOURCE T5
                               ON T5.FINTERID = A.FRESOURCESID WHERE FWORKTYPE = 3 {1}) AS TOTALCOUNT FROM
                                (
                                     SELECT 
                                        ROW_NUMBER() OVER (ORDER BY T1.FDATE DESC, T1.C_YMD DESC) AS ROWNO,
                                        T1.FDATE AS FDate,
                                        T1.FINTERID AS FInterID,
                                        T4.FBILLNO AS FICMONO,  --任务单号
                                        T1.FFLOWCARDBILLNO AS FFlowCardNo,  --流转卡号
                                        T1.FCODE AS FCode, --工序识别码
                                        A.FBILLNO AS FReportNo, --汇报编号
                                        T2.FNUMBER AS FMaterialNo,  --产品编码
                                        T2.FNAME AS FMaterialName,  --产品名称 
                                        T5.FNUMBER AS FResourceNo,  --资源代码
                                        T7.FNUMBER AS FProcessNo,
                                        T7.FNAME AS FProcessName, --工序名称
                                        CONVERT(VARCHAR,T1.C_YMD,120) AS CreateTime, --创建时间
                                        T1.FTESTRESULT AS FTestResult,  --检验结果 0=合格,1=不合格
                                        T1.FSTATUS AS FStatus,  --数据状态
                                        T6.FNAME AS FStatusName,  --状态名称
                                        T1.FTESTTYPE AS FTestType,  --检验方式 1=全检;2=抽检
                                        T1.FQTY AS FQty,  --数量
                                        T1.FCOUNT AS FCount,  --送检数量
                                        T1.FACCEPTQTY AS FAcceptQty,  --合格数
                                        T1.FUNACCEPTQTY AS FUnAcceptQty  --不合格数
                                    FROM T_SFC_FIRSTINPECTION T1
                                    LEFT JOIN T_BD_MATERIAL T2 ON T2.FINTERID=T1.FMATERIALID
                                    LEFT JOIN T_SFC_FLOWCARD T3 ON T3.FINTERID=T1.FFLOWCARDID
                                    LEFT JOIN T_PRD_MO T4 ON T4.FINTERID=T3.FMOID
                                    LEFT JOIN (SELECT DISTINCT FINTERID,FBILLNO,FRESOURCESID,FPROCESSID,FCODE FROM T_SFC_REPORT WHERE ISNULL(FCODE,'')<>'') A ON A.FCODE = T1.FCODE AND T1.FREPORTID=A.FINTERID 
                                    LEFT JOIN T_ENG_RESOURCE T5 ON T5.FINTERID=A.FRESOURCESID
                                    LEFT JOIN T_SFC_PROCESS T7 ON T1.FPROCESSID=T7.FINTERID
                                    LEFT JOIN SYS_STATUS T6 ON T6.FITEMID=T1.FSTATUS
                                    WHERE T1.FWORKTYPE=3 {2} 
                                ) X WHERE ROWNO > {3} ORDER BY ROWNO ", size, sqlWhere, sqlWhere, size * (page - 1));

                // The page query has to run first, because the detail statements below filter on
                // its FInterID values.
                DataTable dtData = context.Database.SqlQuery(sqlSearch);
                // Only this page's IDs are used, so the detail queries fetch rows just for the
                // inspections shown.
                List<string> finteridList = dtData.Select().AsEnumerable().Select(o => o["FInterID"].ToStringEx()).ToList();
                // The four statements are collected here and sent together in a single SqlQuery
                // call further down.
                List<string> listsql = new List<string>();
                // The order of these statements fixes the table indexes used below. Table 0 holds
                // active bad reasons (FSTATUS 40, not deleted), 1 the scheme templates per
                // inspection, 2 the saved test entries, and 3 the saved bad-reason entries.
                listsql.Add(@"                            
                            SELECT 
                               FINTERID AS FInterID,
                               FNUMBER AS FNumber,
                               FNAME AS FName
                            FROM  T_QM_BADREASONS 
                            WHERE FSTATUS=40 AND FDELETED=0");
                // Template rows have an empty FDetailID, FEntryID 0 and zero values, so if the
                // client saves them they are inserted as new entries.
                listsql.Add($@"
                            SELECT 
                                T1.FINTERID AS FInterID,
                                '' AS FDetailID,
                                0 AS FEntryID,
                                T3.FINTERID AS FTestProjectID,        --检验项目内码
                                T3.FNUMBER AS FTestProjectNumber,    --检验项目编码
                                T3.FNAME AS FTestProjectName,        --检验项目名称
                                T2.FANALYSISWAY AS FAnalysisWay,     --分析方法
                                T2.FVALUE AS TargetValue,            --目标值
                                T2.FUPPERLIMIT AS FUpperLimit,		 --上限值
                                T2.FLWERLIMIT AS FLwerLimit,	     --下限值
                                0 AS FTestValue,                     --检验值(定量)
                                0 AS FTestResult,                    --检验结果
                                T2.FTESTWAY AS FTestWayID,                       --检验方法
                                T2.FTESTSTANDARD AS FTestStandardID,  --质量标准
                                T2.FTESTINSTRUMENT AS FTestInstrumentID      --质量标准
                            FROM T_SFC_FIRSTINPECTION T1 
                            LEFT JOIN T_QM_INSPECTSOLUTIONENTRY T2 ON T2.FINTERID=T1.FTESTWAYID
                            LEFT JOIN T_QM_INSPECTITEM T3 ON T3.FINTERID=T2.FINSPECTITEMID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FInterID");
                // Table 2 reads the entries already saved for each inspection. These rows carry
                // real FDetailID and FEntryID values, with the quantitative value returned as
                // FTestValue, and are sorted by inspection and entry number.
                listsql.Add($@"
                            SELECT
                              T1.FINTERID AS FInterID,
                              T1.FDETAILID AS FDetailID,
                              T1.FENTRYID AS FEntryID,
                              T2.FINTERID AS FTestProjectID,        --检验项目内码
                              T2.FNUMBER AS FTestProjectNumber,    --检验项目编码
                              T2.FNAME AS FTestProjectName,        --检验项目名称
                              T1.FANALYSISWAY AS FAnalysisWay,                     --分析方法
                              T1.FVALUE AS TargetValue,            --目标值
                              T1.FUPPERLIMIT AS FUpperLimit,					   --上限值
                              T1.FLWERLIMIT AS FLwerLimit,	                   --下限值
                              T1.FQUANTESTVALUE AS FTestValue,     --检验值(定量)
                              T1.FTESTRESULT AS FTestResult,                      --检验结果
                              T1.FTESTWAYID AS FTestWayID,                       --检验方法
                              T1.FTESTSTANDARDID AS FTestStandardID,                  --质量标准
                              T1.FTESTINSTRUMENTID AS FTestInstrumentID                 --质量标准
                            FROM T_SFC_FIRSTINPECTIONENTRY T1
                            LEFT JOIN T_QM_INSPECTITEM T2 ON T1.FTESTPROJECTID=T2.FINTERID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID,T1.FENTRYID");
                // Table 3 reads saved bad-reason rows. The LEFT JOIN keeps a row even when its
                // reason is no longer in T_QM_BADREASONS, and FFaultReasonName then comes back as
                // NULL.
                listsql.Add($@"
                            SELECT 
                                T1.FINTERID AS FInterID,
	                            T1.FDETAILID AS FDetailID,
	                            T1.FENTRYID AS FEntryID,
                                T1.FFAULTREASON AS FFaultReasonID,
	                            T2.FNAME AS FFaultReasonName,
	                            T1.FFAULTQTY AS FFaultQty
                            FROM T_SFC_FIRSTINPECTIONENTRY1 T1
                            LEFT JOIN T_QM_BADREASONS T2 ON T1.FFAULTREASON=T2.FINTERID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID,T1.FENTRYID
                            ");

                // All four result sets come back in one DataSet, in the order the statements were
                // added.
                DataSet dsAll = context.Database.SqlQuery(listsql);

                // Entries are appended in page order, so Body keeps the descending FDATE and C_YMD
                // order that ROWNO encodes.
                List<object> listFirstInspection = new List<object>();

                DataTable dtTestWay = new DataTable();
                DataTable dtTestItemData = new DataTable();
                DataTable dtBadReasonsData = new DataTable();
                int count = 0;

                // Rows arrive sorted by ROWNO, the order the outer ORDER BY gives them.
                foreach (DataRow item in dtData.Rows)
                {
                    // Every row carries the same TOTALCOUNT, so taking it from the last row is
                    // enough. An empty page leaves Count at 0.
                    count = item["TOTALCOUNT"].ToInt();
                    // CopyToDataTable throws on an empty sequence, so inspections with no matches
                    // get a fresh empty table. Each inspection gets its own detail tables, while
                    // table 0 is one instance shared by every row.
                    DataRow[] dtTemp = dsAll.Tables[1].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        // CopyToDataTable builds a new table with the source table's columns,
                        // holding copies of this inspection's template rows only.
                        dtTestWay = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        // A new DataTable has no columns at all. An inspection without templates
                        // is therefore sent with no schema, not just with no rows.
                        dtTestWay = new DataTable();
                    }
                    // The same split is applied to the saved test entries of table 2.
                    dtTemp = dsAll.Tables[2].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtTestItemData = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtTestItemData = new DataTable();
                    }
                    // And again to the saved bad-reason rows of table 3.
                    dtTemp = dsAll.Tables[3].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtBadReasonsData = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtBadReasonsData = new DataTable();
                    }

                    // TestProjectData carries table 0, which is the list of active bad reasons,
                    // not test projects. TestWayData carries this inspection's scheme templates,
                    // and TestItemData its saved entries.
                    listFirstInspection.Add(new
                    {
                        FDate = item["FDate"].ToStringEx(),        //日期
                        FInterID = item["FInterID"].ToStringEx(),                //内码
                        FICMONO = item["FICMONO"].ToStringEx(),                //任务单
                        FFlowCardNo = item["FFlowCardNo"].ToStringEx(),   //流转卡号
                        FCode = item["FCode"].ToStringEx(),//工序识别码
                        FReportNo = item["FReportNo"].ToStringEx(),  //汇报编号
                        FMaterialNo = item["FMaterialNo"].ToStringEx(),     //产品编码
                        FMaterialName = item["FMaterialName"].ToStringEx(),           //产品名称 
                        FResourceNo = item["FResourceNo"].ToStringEx(),           //资源
                        FProcessNo = item["FProcessNo"].ToStringEx(),           //工序
                        FProcessName = item["FProcessName"].ToStringEx(),           //工序
                        CreateTime = item["CreateTime"].ToStringEx(),           //创建时间
                        FTestResult = item["FTestResult"].ToStringEx(),    //检验结果 0=合格,1=不合格
                        FStatus = item["FStatus"].ToStringEx(),    //数据状态
                        FStatusName = item["FStatusName"].ToStringEx(),  //状态名称
                        FTestType = item["FTestType"].ToStringEx(),    //检验方式 1=全检;2=抽检
                        FQty = item["FQty"].ToDecimal(),//数量
                        FCount = item["FCount"].ToDecimal(), //送检数量
                        FAcceptQty = item["FAcceptQty"].ToDecimal(), //合格数
                        FUnAcceptQty = item["FUnAcceptQty"].ToDecimal(), //不合格数
                        TestProjectData = dsAll.Tables[0],
                        TestWayData = dtTestWay,
                        TestItemData = dtTestItemData,
                        BadReasonsData = dtBadReasonsData
                    });
                }

                // Body holds at most size entries, while Count is the filtered total. For example,
                // Count 45 with size 20 spans three pages, and the last page holds 5 entries.
                returnData = new
                {
                    Body = listFirstInspection,
                    Count = count,
                };

                // All queries have already run synchronously by this point; this only wraps the
                // finished value in a task.
                return await Task.Run(() => returnData);
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }


        /// <summary>
        /// 获取首检单记录集
        /// </summary>
        /// <param name="SData">查询内容</param>
        /// <returns>获取首检单记录集</returns>
        public async Task<List<object>> GetFirstInspection(GetFirstInspection SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // As in GetFirstInspections, errors propagate without a catch and finally disposes the
            // context.
            try
            {
                // Paging uses the same arithmetic as the counted variant. Page 2 with size 10
                // skips 10 rows and returns ROWNO 11 to 20.
                int page = SData.Page.ToInt();
                int size = SData.Size.ToInt();
                string status = SData.Status.ToStringEx();
                List<string> resource = SData.Resource.ToStringEx().JsonDeserialize<List<string>>();
                var sqlWhere = string.Empty;
                dynamic returnData = new { };
                // The status and resource filters are built the same way as in GetFirstInspections
                // and rely on the same T1 and T5 aliases.
                if (status == "0")
                {
                    sqlWhere += " AND (T1.FTESTRESULT='' OR T1.FTESTRESULT IS NULL) ";
                }
                else if (status == "1")
                {
                    sqlWhere += " AND (T1.FTESTRESULT!='' AND T1.FTESTRESULT IS NOT NULL) ";
                }
                if (resource != null && resource.Count > 0)
                {
                    sqlWhere += " AND T5.FNUMBER IN ('" + string.Join("','", resource.Select(SqlEscape)) + "') ";
                }
                // This is the same query as GetFirstInspections without TOTALCOUNT, FCode,
                // FReportNo and FProcessName, so the caller gets just the page as a list.
                var sqlSearch = string.Format(@"SELECT TOP {0} X.* FROM
                                (
                                     SELECT 
                                        ROW_NUMBER() OVER (ORDER BY T1.FDATE DESC, T1.C_YMD DESC) AS ROWNO,
                                        T1.FDATE AS FDate,
                                        T1.FINTERID AS FInterID,
                                        T4.FBILLNO AS FICMONO,  --任务单号
                                        T1.FFLOWCARDBILLNO AS FFlowCardNo,  --流转卡号
                                        T2.FNUMBER AS FMaterialNo,  --产品编码
                                        T2.FNAME AS FMaterialName,  --产品名称 
                                        T5.FNUMBER AS FResourceNo,  --资源代码
                                        T7.FNUMBER AS FProcessNo,
                                        CONVERT(VARCHAR,T1.C_YMD,120) AS CreateTime, --创建时间
                                        T1.FTESTRESULT AS FTestResult,  --检验结果 0=合格,1=不合格
                                        T1.FSTATUS AS FStatus,  --数据状态
                                        T6.FNAME AS FStatusName,  --状态名称
                                        T1.FTESTTYPE AS FTestType,  --检验方式 1=全检;2=抽检
                                        T1.FQTY AS FQty,  --数量
                                        T1.FCOUNT AS FCount,  --送检数量
                                        T1.FACCEPTQTY AS FAcceptQty,  --合格数
                                        T1.FUNACCEPTQTY AS FUnAcceptQty  --不合格数
                                    FROM T_SFC_FIRSTINPECTION T1
                                    LEFT JOIN T_BD_MATERIAL T2 ON T2.FINTERID=T1.FMATERIALID
                                    LEFT JOIN T_SFC_FLOWCARD T3 ON T3.FINTERID=T1.FFLOWCARDID
                                    LEFT JOIN T_PRD_MO T4 ON T4.FINTERID=T3.FMOID
                                    LEFT JOIN (SELECT DISTINCT FINTERID,FBILLNO,FRESOURCESID,FPROCESSID,FCODE FROM T_SFC_REPORT WHERE ISNULL(FCODE,'')<>'') A ON A.FCODE = T1.FCODE AND T1.FREPORTID=A.FINTERID 
                                    LEFT JOIN T_ENG_RESOURCE T5 ON T5.FINTERID=A.FRESOURCESID
                                    LEFT JOIN T_SFC_PROCESS T7 ON T1.FPROCESSID=T7.FINTERID
                                    LEFT JOIN SYS_STATUS T6 ON T6.FITEMID=T1.FSTATUS
                                    WHERE T1.FWORKTYPE=3 {1} 
                                ) X WHERE ROWNO > {2} ORDER BY ROWNO ", size, sqlWhere, size * (page - 1));

                // One query returns the page, and this variant computes no total.
                DataTable dtData = context.Database.SqlQuery(sqlSearch);
                // Only this page's IDs are used for the detail queries.
                List<string> finteridList = dtData.Select().AsEnumerable().Select(o => o["FInterID"].ToStringEx()).ToList();
                // The detail batch repeats the four statements of GetFirstInspections, so the
                // table indexes used in the loop below mean the same tables.
                List<string> listsql = new List<string>();
                // The statement order fixes the table indexes: 0 bad reasons, 1 templates, 2 saved
                // entries, 3 saved bad reasons.
                listsql.Add(@"                            
                            SELECT 
                               FINTERID AS FInterID,
                               FNUMBER AS FNumber,
                               FNAME AS FName
                            FROM  T_QM_BADREASONS 
                            WHERE FSTATUS=40 AND FDELETED=0");
                // Templates come from the inspection scheme that T1.FTESTWAYID points to, one row
                // per scheme entry. Because both joins are LEFT JOINs, an inspection whose scheme
                // has no entries still yields one row, with NULL project columns.
                listsql.Add($@"
                            SELECT 
                                T1.FINTERID AS FInterID,
                                '' AS FDetailID,
                                0 AS FEntryID,
                                T3.FINTERID AS FTestProjectID,        --检验项目内码
                                T3.FNUMBER AS FTestProjectNumber,    --检验项目编码
                                T3.FNAME AS FTestProjectName,        --检验项目名称
                                T2.FANALYSISWAY AS FAnalysisWay,     --分析方法
                                T2.FVALUE AS TargetValue,            --目标值
                                T2.FUPPERLIMIT AS FUpperLimit,		 --上限值
                                T2.FLWERLIMIT AS FLwerLimit,	     --下限值
                                0 AS FTestValue,                     --检验值(定量)
                                0 AS FTestResult,                    --检验结果
                                T2.FTESTWAY AS FTestWayID,                       --检验方法
                                T2.FTESTSTANDARD AS FTestStandardID,  --质量标准
                                T2.FTESTINSTRUMENT AS FTestInstrumentID      --质量标准
                            FROM T_SFC_FIRSTINPECTION T1 
                            LEFT JOIN T_QM_INSPECTSOLUTIONENTRY T2 ON T2.FINTERID=T1.FTESTWAYID
                            LEFT JOIN T_QM_INSPECTITEM T3 ON T3.FINTERID=T2.FINSPECTITEMID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FInterID");
                // Saved entries are read from T_SFC_FIRSTINPECTIONENTRY, the same table
                // SaveFirstInspection writes.
                listsql.Add($@"
                            SELECT
                              T1.FINTERID AS FInterID,
                              T1.FDETAILID AS FDetailID,
                              T1.FENTRYID AS FEntryID,
                              T2.FINTERID AS FTestProjectID,        --检验项目内码
                              T2.FNUMBER AS FTestProjectNumber,    --检验项目编码
                              T2.FNAME AS FTestProjectName,        --检验项目名称
                              T1.FANALYSISWAY AS FAnalysisWay,                     --分析方法
                              T1.FVALUE AS TargetValue,            --目标值
                              T1.FUPPERLIMIT AS FUpperLimit,					   --上限值
                              T1.FLWERLIMIT AS FLwerLimit,	                   --下限值
                              T1.FQUANTESTVALUE AS FTestValue,     --检验值(定量)
                              T1.FTESTRESULT AS FTestResult,                      --检验结果
                              T1.FTESTWAYID AS FTestWayID,                       --检验方法
                              T1.FTESTSTANDARDID AS FTestStandardID,                  --质量标准
                              T1.FTESTINSTRUMENTID AS FTestInstrumentID                 --质量标准
                            FROM T_SFC_FIRSTINPECTIONENTRY T1
                            LEFT JOIN T_QM_INSPECTITEM T2 ON T1.FTESTPROJECTID=T2.FINTERID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID,T1.FENTRYID");
                // Saved bad reasons come from T_SFC_FIRSTINPECTIONENTRY1, which
                // SaveFirstInspection keeps in step with the list it is sent.
                listsql.Add($@"
                            SELECT 
                                T1.FINTERID AS FInterID,
	                            T1.FDETAILID AS FDetailID,
	                            T1.FENTRYID AS FEntryID,
                                T1.FFAULTREASON AS FFaultReasonID,
	                            T2.FNAME AS FFaultReasonName,
	                            T1.FFAULTQTY AS FFaultQty
                            FROM T_SFC_FIRSTINPECTIONENTRY1 T1
                            LEFT JOIN T_QM_BADREASONS T2 ON T1.FFAULTREASON=T2.FINTERID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID,T1.FENTRYID
                            ");

                // One call returns the four tables in the order they were added above.
                DataSet dsAll = context.Database.SqlQuery(listsql);

                List<object> listFirstInspection = new List<object>();

                DataTable dtTestWay = new DataTable();
                DataTable dtTestItemData = new DataTable();
                DataTable dtBadReasonsData = new DataTable();

                // Each page row becomes one entry, so an empty page returns an empty list.
                foreach (DataRow item in dtData.Rows)
                {
                    // CopyToDataTable throws on no rows, hence the fresh empty tables. Table 0 is
                    // shared by all rows.
                    DataRow[] dtTemp = dsAll.Tables[1].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtTestWay = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtTestWay = new DataTable();
                    }
                    // These are the saved entries for this inspection only.
                    dtTemp = dsAll.Tables[2].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtTestItemData = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtTestItemData = new DataTable();
                    }
                    // These are the saved bad reasons for this inspection only.
                    dtTemp = dsAll.Tables[3].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtBadReasonsData = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtBadReasonsData = new DataTable();
                    }

                    // Unlike the GetFirstInspections entry, this one has no FCode, FReportNo or
                    // FProcessName, matching the columns this page query selects.
                    listFirstInspection.Add(new
                    {
                        FDate = item["FDate"].ToStringEx(),        //日期
                        FInterID = item["FInterID"].ToStringEx(),                //内码
                        FICMONO = item["FICMONO"].ToStringEx(),                //任务单
                        FFlowCardNo = item["FFlowCardNo"].ToStringEx(),   //流转卡号
                        FMaterialNo = item["FMaterialNo"].ToStringEx(),     //产品编码
                        FMaterialName = item["FMaterialName"].ToStringEx(),           //产品名称 
                        FResourceNo = item["FResourceNo"].ToStringEx(),           //资源
                        FProcessNo = item["FProcessNo"].ToStringEx(),           //工序
                        CreateTime = item["CreateTime"].ToStringEx(),           //创建时间
                        FTestResult = item["FTestResult"].ToStringEx(),    //检验结果 0=合格,1=不合格
                        FStatus = item["FStatus"].ToStringEx(),    //数据状态
                        FStatusName = item["FStatusName"].ToStringEx(),  //状态名称
                        FTestType = item["FTestType"].ToStringEx(),    //检验方式 1=全检;2=抽检
                        FQty = item["FQty"].ToDecimal(),//数量
                        FCount = item["FCount"].ToDecimal(), //送检数量
                        FAcceptQty = item["FAcceptQty"].ToDecimal(), //合格数
                        FUnAcceptQty = item["FUnAcceptQty"].ToDecimal(), //不合格数
                        TestProjectData = dsAll.Tables[0],
                        TestWayData = dtTestWay,
                        TestItemData = dtTestItemData,
                        BadReasonsData = dtBadReasonsData
                    });
                }

                returnData = new
                {
                    Body = listFirstInspection,
                    Count = listFirstInspection.Count,
                };

                // The caller receives the list itself, and its length is the page size actually
                // returned.
                return await Task.Run(() => listFirstInspection);
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }

        /// <summary>
        /// 保存首检信息
        /// </summary>
        /// <param name="SData">首检数据</param>
        /// <returns>保存结果</returns>
        public async Task<string> SaveFirstInspection(SaveFirstInspection SData)
        {
            // The context belongs to this call alone, and so does the transaction opened below. It
            // is disposed in finally after the commit or the rollback.
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                string retMsg = string.Empty;
                // Each list holds one dictionary per row, with keys such as FDetailID, FEntryID
                // and FTestValue. A missing key throws KeyNotFoundException. For FFaultQty in the
                // sum below this happens before the transaction, and for the other keys it happens
                // inside the transaction.
                List<Dictionary<string, object>> testItemData = SData.testItemData;
                List<Dictionary<string, object>> badReasonsData = SData.badReasonsData;
                // This rule is checked before any write: the fault quantities of all bad-reason
                // rows must add up exactly to FUnAcceptQty, for example 5 = 2 + 3. With no
                // bad-reason rows the sum is 0, so only FUnAcceptQty 0 passes. A null list makes
                // Select throw before the transaction starts.
                decimal sumFaultQty = badReasonsData.Select(s => s["FFaultQty"].ToDecimal()).Sum();
                // Decimal comparison ignores trailing zeros, so 5.0 against 5 passes, while 4.99
                // against 5 fails.
                if (SData.FUnAcceptQty != sumFaultQty)
                {
                    // This is thrown before BeginTransaction, so nothing has been written when the
                    // check fails.
                    throw new O3AppException("登记的不合格品数合计与不合格数量不相等!!");
                }

                // The inner try wraps only the transactional work. After this catch rethrows, the
                // outer finally still disposes the context.
                try
                {
                    // Every write below shares this transaction. Any exception rolls all of them
                    // back in the catch, including the header update.
                    context.Database.BeginTransaction();

                    // The escaped key is computed once and reused in every statement of this save:
                    // the header, the report lookup and the entry sync.
                    string fInterID = SqlEscape(SData.FInterID.ToStringEx());
                    // First inspections store FTESTRESULT exactly as sent, unlike process
                    // inspections, which map it to 1 or 2. Saving always sets FSTATUS 40 and
                    // records the current user and the database server time as checker and check
                    // date.
                    string mySql = string.Format(@" UPDATE T_SFC_FIRSTINPECTION 
                                                SET FTESTTYPE={0},FCOUNT={1}
                                                ,FQTY={2},FACCEPTQTY={3}
                                                ,FUNACCEPTQTY={4}, FTESTRESULT='{5}',
                                                FSTATUS=40, FCHECKERID='{6}', FCHECKDATE=GETDATE() 
                                                WHERE FINTERID='{7}'",
                        SData.FTestType.ToInt(), SData.FCount.ToDecimal(), SData.FQty.ToDecimal(), SData.FAcceptQty.ToDecimal(), SData.FUnAcceptQty.ToDecimal(), SqlEscape(SData.FTestResult.ToStringEx()), LoginInfo.UserID, fInterID);
                    // Zero rows updated means no first inspection has this FInterID. This method
                    // only updates, so it never creates a first inspection.
                    if (await context.Database.SqlNonQueryAsync(mySql) < 1)
                    {
                        // This rolls back through the catch below, and the report and the entries
                        // are left untouched.
                        throw new O3AppException("保存出错!!");
                    }

                    #region 更新工序汇报
                    // FREPORTID is read back from the stored header rather than taken from the
                    // request. The report used is therefore the one the inspection itself points
                    // at.
                    string reportInterid = context.Database.SqlQueryString(@"SELECT FREPORTID FROM T_SFC_FIRSTINPECTION 
                                                                            WHERE FINTERID='" + fInterID + "'");
                    // An inspection with no report link skips the report update entirely.
                    if (!string.IsNullOrEmpty(reportInterid))
                    {
                        // Ordering by C_YMD DESC picks the most recently created inspection on the
                        // same report.
                        DataTable dtLastData = context.Database.SqlQuery(@"SELECT TOP 1 FINTERID, FBILLNO,FTESTRESULT,FSTATUS 
                                                                    FROM T_SFC_FIRSTINPECTION 
                                                                    WHERE FREPORTID='" + SqlEscape(reportInterid) + @"' 
                                                                    ORDER BY C_YMD DESC");
                        // The header update above gave this inspection FREPORTID = reportInterid,
                        // so this query returns at least one row and Rows[0] exists. The report is
                        // changed only when this inspection is the newest one (by C_YMD) on that
                        // report, so saving an older inspection again leaves the report alone.
                        if (dtLastData.Rows[0]["FINTERID"].ToStringEx() == SData.FInterID.ToStringEx())
                        {
                            // This marks the report with FTYPEID 3 and FRUNTYPE 4 and stamps FDATE
                            // with the database server time. It must update one row, or the save
                            // rolls back.
                            mySql = "UPDATE S SET S.FTYPEID=3, S.FRUNTYPE=4, S.FDATE=GETDATE() FROM T_SFC_REPORT S WHERE S.FINTERID='" + SqlEscape(reportInterid) + "'";
                            // Zero rows here means the report row is missing. The save then rolls
                            // back, even though the inspection header was already updated.
                            if (await context.Database.SqlNonQueryAsync(mySql) < 1)
                            {
                                throw new O3AppException("保存出错!!");
                            }
                        }
                    }
                    #endregion

                    #region 检验项目
                    // The current entries are read inside the transaction, after the header
                    // update, so they show the rows this inspection already has.
                    DataTable dtTestHaveData = context.Database.SqlQuery(@"SELECT
                                                                    FDETAILID,
                                                                    FENTRYID
                                                                    FROM T_SFC_FIRSTINPECTIONENTRY
                                                                    WHERE FINTERID ='" + fInterID + "'");
                    List<string> delTestList = new List<string>();
                    foreach (DataRow itemDel in dtTestHaveData.Rows)
                    {
                        // For example, saved entries A, B and C with submitted A and C produce one
                        // delete, for B.
                        if (testItemData.Count > 0)
                        {
                            // Saved entries whose FDetailID is missing from the submission are
                            // deleted, and an empty submission deletes every entry of this
                            // inspection. The deletes run before the inserts, and inserted rows
                            // get fresh IDs, so nothing written later in this save can be hit by
                            // them.
                            if (testItemData.Where(o => o["FDetailID"].ToStringEx() == itemDel["FDETAILID"].ToStringEx()).ToList().Count < 1)
                            {
                                delTestList.Add(" DELETE FROM T_SFC_FIRSTINPECTIONENTRY WHERE FDETAILID='" + SqlEscape(itemDel["FDETAILID"].ToStringEx()) + "'; ");
                            }
                        }
                        else
                        {
                            delTestList.Add(" DELETE FROM T_SFC_FIRSTINPECTIONENTRY WHERE FDETAILID = '" + SqlEscape(itemDel["FDETAILID"].ToStringEx()) + "'; ");
                        }
                    }
                    if (delTestList.Count > 0)
                    {
                        foreach (string itemSql in delTestList)
                        {
                            // Each delete must remove at least one row. Zero rows throws and rolls
                            // back the whole save, header included.
                            if (await context.Database.SqlNonQueryAsync(itemSql) < 1)
                            {
                                throw new O3AppException("保存出错!!");
                            }
                        }
                    }
                    // Each submitted row is looked up by its FDetailID within this inspection, and
                    // the result decides between update and insert.
                    foreach (Dictionary<string, object> item in testItemData)
                    {
                        // The lookup uses the inspection and FDetailID together. An FDetailID that
                        // belongs to another inspection is treated as new here and inserted under
                        // this one.
                        DataTable ODKGXSJTestProject = context.Database.SqlQuery(@"SELECT * FROM T_SFC_FIRSTINPECTIONENTRY 
                                                                            WHERE FINTERID='" + fInterID + @"'
                                                                            AND FDETAILID='" + SqlEscape(item["FDetailID"].ToStringEx()) + @"'");
                        // An existing row is updated in place. Its FDetailID stays, and the entry
                        // number, target, limits, analysis way and test value are overwritten from
                        // the submission.
                        if (ODKGXSJTestProject.Rows.Count > 0)
                        {
                            var updataData = string.Empty;
                            // FAnalysisWay 1 stores the text value and the client's result as
                            // sent. FAnalysisWay 2 computes the result from the limits. Any other
                            // value stores a decimal in FOTHERTESTVALUE with the client's result.
                            if (item["FAnalysisWay"].ToInt() == 1)//定性
                            {
                                // For qualitative items, the value is stored as text and the
                                // result as the integer the client sent.
                                updataData += string.Format(@" ,FQUALTESTVALUE='{0}',FTESTRESULT={1}", SqlEscape(item["FTestValue"].ToStringEx()), item["FTestResult"].ToInt());// FTESTVALUE定性时 0=不合格,1=合格,2=让步
                            }
                            else if (item["FAnalysisWay"].ToInt() == 2)//定量
                            {
                                // The quantitative value goes to FQUANTESTVALUE, the column the
                                // list queries return as FTestValue.
                                updataData += string.Format(@" ,FQUANTESTVALUE={0}", item["FTestValue"].ToDecimal());
                                // Quantitative items are judged here, not by the client. The
                                // result is 1 when FLwerLimit <= value <= FUpperLimit, with both
                                // ends inclusive, and 2 otherwise. For example, limits 9.5 and
                                // 10.5 give 1 for 10.5 and 2 for 10.6. Any FTestResult sent for
                                // such an item is ignored.
                                if (item["FTestValue"].ToDecimal() >= item["FLwerLimit"].ToDecimal() && item["FTestValue"].ToDecimal() <= item["FUpperLimit"].ToDecimal()) //合格
                                {
                                    updataData += @" ,FTESTRESULT=1";
                                }
                                else
                                {
                                    // A lower limit above the upper limit lets no value pass, so
                                    // every value then gets 2.
                                    updataData += @" ,FTESTRESULT=2";
                                }
                            }
                            else
                            {
                                // Values of any other analysis way go to FOTHERTESTVALUE as a
                                // decimal.
                                updataData += string.Format(@" ,FOTHERTESTVALUE={0},FTESTRESULT={1}", item["FTestValue"].ToDecimal(), item["FTestResult"].ToInt());
                            }
                            // The WHERE repeats the inspection key and the FDetailID used in the
                            // lookup, so it targets the row just found.
                            await context.Database.SqlNonQueryAsync(string.Format(@"
                                                UPDATE T_SFC_FIRSTINPECTIONENTRY 
                                                SET 
                                                FENTRYID={0},FVALUE={1}
                                                ,FUPPERLIMIT={2},FLWERLIMIT={3}
                                                ,FANALYSISWAY='{4}'
                                                {5}
                                                WHERE FINTERID='{6}' AND FDETAILID='{7}'",
                                                item["FEntryID"].ToInt(), item["TargetValue"].ToDecimal(), item["FUpperLimit"].ToDecimal(), item["FLwerLimit"].ToDecimal(), item["FAnalysisWay"].ToInt(), updataData, fInterID, SqlEscape(item["FDetailID"].ToStringEx())));
                        }
                        else
                        {
                            // Rows not found always get a newly generated FDetailID. Template rows
                            // sent with an empty FDetailID, or any unknown ID, are therefore
                            // inserted as new entries, and the client's ID is not kept.
                            var fDetailID = (Guid.NewGuid()).ToStringEx();
                            // updataData collects the second-step SET list for the row being
                            // inserted.
                            var updataData = string.Empty;
                            // FDETAILID and UID get two separate GUIDs.
                            await context.Database.SqlNonQueryAsync(string.Format(@"
                                                INSERT INTO T_SFC_FIRSTINPECTIONENTRY
                                                (FINTERID,FDETAILID,FENTRYID,FTESTPROJECTID,FTESTWAYID
                                                ,FTESTSTANDARDID,FTESTINSTRUMENTID,FVALUE,FUPPERLIMIT
                                                ,FLWERLIMIT,FTESTRESULT,FANALYSISWAY,UID)
                                                VALUES('{0}','{1}'
                                                ,{2},'{3}'
                                                ,'{4}','{5}'
                                                ,'{6}',{7}
                                                ,{8},{9}
                                                ,{10},{11}
                                                ,'{12}')",
                                                fInterID, fDetailID, item["FEntryID"].ToInt(), SqlEscape(item["FTestProjectID"].ToStringEx()), SqlEscape(item["FTestWayID"].ToStringEx()),
                                                SqlEscape(item["FTestStandardID"].ToStringEx()), SqlEscape(item["FTestInstrumentID"].ToStringEx()), item["TargetValue"].ToDecimal(), item["FUpperLimit"].ToDecimal(),
                                                item["FLwerLimit"].ToDecimal(), item["FTestResult"].ToInt(), item["FAnalysisWay"].ToInt(),
                                                (Guid.NewGuid()).ToStringEx()));
                            // The insert above stored the client's FTestResult. This second
                            // statement adds the test value and, for quantitative items only,
                            // replaces that result with the computed one. Qualitative and other
                            // items keep the client's result.
                            if (item["FAnalysisWay"].ToInt() == 1)//定性
                            {
                                // Qualitative values are stored as escaped text, and the result
                                // stays as inserted.
                                updataData += @" FQUALTESTVALUE='" + SqlEscape(item["FTestValue"].ToStringEx()) + "'";
                            }
                            else if (item["FAnalysisWay"].ToInt() == 2)//定量
                            {
                                // The quantitative value and its computed result are applied
                                // together in one UPDATE after the insert.
                                updataData += string.Format(@" FQUANTESTVALUE={0}", item["FTestValue"].ToDecimal());
                                // This is the same inclusive test as in the update branch. With
                                // limits 9.5 and 10.5, a value of 9.4 gives 2 and 9.5 gives 1.
                                if (item["FTestValue"].ToDecimal() >= item["FLwerLimit"].ToDecimal() && item["FTestValue"].ToDecimal() <= item["FUpperLimit"].ToDecimal()) //合格
                                {
                                    updataData += string.Format(@" ,FTESTRESULT={0}", 1);
                                }
                                else
                                {
                                    updataData += string.Format(@" ,FTESTRESULT={0}", 2);
                                }
                            }
                            else
                            {
                                // Other analysis ways store only the decimal value here, and the
                                // result stays the one the client sent in the insert.
                                updataData += string.Format(@" FOTHERTESTVALUE={0}", item["FTestValue"].ToDecimal());
                            }
                            // This SET list has no leading comma because its columns follow SET
                            // directly. In the update branch the same pieces start with a comma
                            // because they follow FANALYSISWAY there.
                            await context.Database.SqlNonQueryAsync(@"UPDATE T_SFC_FIRSTINPECTIONENTRY SET " + updataData + @"
                                                               WHERE FDETAILID='" + fDetailID + @"'");
                        }
                    }
                    #endregion

                    #region 不良登记
                    // The bad-reason sync mirrors the test-entry sync. It uses
                    // T_SFC_FIRSTINPECTIONENTRY1 and the same FDetailID matching.
                    DataTable dtBadHaveData = context.Database.SqlQuery(@"SELECT
                                                                    FDETAILID,
                                                                    FENTRYID
                                                                    FROM T_SFC_FIRSTINPECTIONENTRY1
                                                                    WHERE FINTERID ='" + fInterID + "'");
                    List<string> delBadList = new List<string>();
                    foreach (DataRow itemDel in dtBadHaveData.Rows)
                    {
                        if (badReasonsData.Count > 0)
                        {
                            // Bad reasons are synced the same way as test entries. Saved rows
                            // missing from the submission are deleted, an empty submission deletes
                            // all of them, and each delete must hit a row.
                            if (badReasonsData.Where(o => o["FDetailID"].ToStringEx() == itemDel["FDETAILID"].ToStringEx()).ToList().Count < 1)
                            {
                                delBadList.Add(" DELETE FROM T_SFC_FIRSTINPECTIONENTRY1 WHERE FDETAILID='" + SqlEscape(itemDel["FDETAILID"].ToStringEx()) + "'; ");
                            }
                        }
                        else
                        {
                            delBadList.Add(" DELETE FROM T_SFC_FIRSTINPECTIONENTRY1 WHERE FDETAILID = '" + SqlEscape(itemDel["FDETAILID"].ToStringEx()) + "'; ");
                        }
                    }
                    if (delBadList.Count > 0)
                    {
                        foreach (string itemSql in delBadList)
                        {
                            // As with test entries, a delete that hits no row throws. That undoes
                            // the header, report and entry changes made so far.
                            if (await context.Database.SqlNonQueryAsync(itemSql) < 1)
                            {
                                throw new O3AppException("保存出错!!");
                            }
                        }
                    }
                    // Each submitted bad reason is matched by FDetailID within this inspection to
                    // choose between update and insert.
                    foreach (Dictionary<string, object> item in badReasonsData)
                    {
                        DataTable ODKGXSJFault = context.Database.SqlQuery(@"SELECT * FROM T_SFC_FIRSTINPECTIONENTRY1 
                                                                            WHERE FINTERID='" + fInterID + @"'
                                                                            AND FDETAILID='" + SqlEscape(item["FDetailID"].ToStringEx()) + @"'");
                        if (ODKGXSJFault.Rows.Count > 0)
                        {
                            // An update rewrites the entry number, reason and quantity and keeps
                            // the FDetailID.
                            await context.Database.SqlNonQueryAsync(string.Format(@"
                                                UPDATE T_SFC_FIRSTINPECTIONENTRY1 
                                                SET 
                                                FENTRYID={0},FFAULTREASON='{1}'
                                                ,FFAULTQTY={2}
                                                WHERE FINTERID='{3}' AND FDETAILID='{4}'",
                                                item["FEntryID"].ToInt(), SqlEscape(item["FFaultReasonID"].ToStringEx()), item["FFaultQty"].ToDecimal(), fInterID, SqlEscape(item["FDetailID"].ToStringEx())));
                        }
                        else
                        {
                            // New bad-reason rows always get a fresh FDetailID, so rows sent with
                            // an empty or unknown ID are inserted.
                            var fDetailID = (Guid.NewGuid()).ToStringEx();
                            // As with test entries, FDETAILID and UID get two separate GUIDs.
                            await context.Database.SqlNonQueryAsync(string.Format(@"
                                                INSERT INTO T_SFC_FIRSTINPECTIONENTRY1
                                                (FINTERID,FDETAILID,FENTRYID,FFAULTREASON,FFAULTQTY,UID)
                                                VALUES('{0}','{1}'
                                                ,{2},'{3}'
                                                ,{4},'{5}')",
                                                fInterID, fDetailID, item["FEntryID"].ToInt(), SqlEscape(item["FFaultReasonID"].ToStringEx()),
                                                item["FFaultQty"].ToDecimal(), (Guid.NewGuid()).ToStringEx()));
                        }
                    }
                    #endregion

                    // The commit comes only after the header, the report, the test entries and the
                    // bad reasons are all written.
                    context.Database.CommitTransaction();

                    // retMsg is set only after the commit, so a rolled-back save never returns the
                    // success text.
                    retMsg = "保存成功!!";
                    return await Task.Run(() => retMsg);
                }
                catch (Exception ex)
                {
                    // If BeginTransaction itself failed there is no transaction to roll back,
                    // hence the null check before rolling back and rethrowing.
                    if (context.Database.CurrentTransaction != null)
                    {
                        // The rollback undoes every statement since BeginTransaction, including
                        // the report and entry changes.
                        context.Database.RollbackTransaction();
                    }

                    // The exception is rethrown after the rollback, so callers see the failure
                    // itself, such as the O3AppException messages above.
                    throw ex;
                }
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }
        #endregion

        #region 过程检验

        /// <summary>
        /// 获取过程检验单记录集
        /// </summary>
        /// <param name="SData">查询内容</param>
        /// <returns>获取过程检验单记录集</returns>
        public async Task<List<object>> GetProcessInspection(GetFirstInspection SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // Paging works as in the first-inspection lists: it takes TOP size rows after
                // skipping size*(page-1).
                int page = SData.Page.ToInt();
                int size = SData.Size.ToInt();
                string status = SData.Status.ToStringEx();
                List<string> resource = SData.Resource.ToStringEx().JsonDeserialize<List<string>>();
                var sqlWhere = string.Empty;
                dynamic returnData = new { };
                // The status filter tests the stored FTESTRESULT. SaveProcessInspection stores '1'
                // or '2' when a result is given and an empty string when none is, so status 0
                // lists inspections saved without a result and status 1 those with one.
                if (status == "0")
                {
                    sqlWhere += " AND (T1.FTESTRESULT='' OR T1.FTESTRESULT IS NULL) ";
                }
                else if (status == "1")
                {
                    sqlWhere += " AND (T1.FTESTRESULT!='' AND T1.FTESTRESULT IS NOT NULL) ";
                }
                if (resource != null && resource.Count > 0)
                {
                    // The resource filter uses T5, the resource reached through the report whose
                    // FCODE and FINTERID match the inspection.
                    sqlWhere += " AND T5.FNUMBER IN ('" + string.Join("','", resource.Select(SqlEscape)) + "') ";
                }
                // FWORKTYPE 2 selects process inspections; first inspections use 3. The flow-card
                // number comes from the flow card itself (T7), and FReportId is returned so the
                // client can link the report.
                var sqlSearch = string.Format(@"SELECT TOP {0} X.* FROM
                                (
                                    SELECT 
                                        ROW_NUMBER() OVER (ORDER BY T1.FDATE DESC, T1.C_YMD DESC) AS ROWNO,
                                        T1.FDATE AS FDate,
                                        T1.FINTERID AS FInterID,
                                        T4.FBILLNO AS FICMONO,  --任务单号
                                        T7.FBILLNO AS FFlowCardNo,  --流转卡号
                                        T2.FNUMBER AS FMaterialNo,  --产品编码
                                        T2.FNAME AS FMaterialName,  --产品名称 
                                        T5.FNUMBER AS FResourceNo,  --资源代码
                                        T8.FNUMBER AS FProcessNo,
                                        CONVERT(VARCHAR,T1.C_YMD,120) AS CreateTime, --创建时间
                                        CASE T1.FTESTRESULT WHEN '1' THEN '0' WHEN '2' THEN '1' ELSE '' END AS FTestResult,  --检验结果 1=合格,2=不合格
                                        T1.FSTATUS AS FStatus,  --数据状态
                                        T6.FNAME AS FStatusName,  --状态名称
                                        T1.FTESTTYPE AS FTestType,  --检验方式 1=全检;2=抽检
                                        T1.FQTY AS FQty,  --数量
                                        T1.FCOUNT AS FCount,  --送检数量
                                        T1.FACCEPTQTY AS FAcceptQty,  --合格数
                                        T1.FUNACCEPTQTY AS FUnAcceptQty  --不合格数
                                        ,T1.FREPORTID AS FReportId
                                    FROM T_SFC_PROCESSINPECTION T1
                                    LEFT JOIN T_BD_MATERIAL T2 ON T2.FINTERID=T1.FMATERIALID
                                    LEFT JOIN T_SFC_FLOWCARD T3 ON T3.FINTERID=T1.FFLOWCARDID
                                    LEFT JOIN T_PRD_MO T4 ON T4.FINTERID=T3.FMOID
                                    LEFT JOIN (SELECT DISTINCT FINTERID,FRESOURCESID,FCODE FROM T_SFC_REPORT WHERE ISNULL(FCODE,'')<>'') A ON A.FCODE = T1.FCODE AND T1.FREPORTID=A.FINTERID
                                    LEFT JOIN T_ENG_RESOURCE T5 ON T5.FINTERID=A.FRESOURCESID
                                    LEFT JOIN T_SFC_PROCESS T8 ON T1.FPROCESSID=T8.FINTERID
                                    LEFT JOIN SYS_STATUS T6 ON T6.FITEMID=T1.FSTATUS
									LEFT JOIN T_SFC_FLOWCARD T7 ON T7.FINTERID=T1.FFLOWCARDID
                                    WHERE T1.FWORKTYPE=2 {1} 
                                ) X WHERE ROWNO > {2} ORDER BY ROWNO ", size, sqlWhere, size * (page - 1));

                // The page query runs before the detail batch, because the batch needs its IDs.
                DataTable dtData = context.Database.SqlQuery(sqlSearch);
                List<string> finteridList = dtData.Select().AsEnumerable().Select(o => o["FInterID"].ToStringEx()).ToList();
                List<string> listsql = new List<string>();
                // Table 0 is again the list of active bad reasons.
                listsql.Add(@"                            
                            SELECT 
                               FINTERID AS FInterID,
                               FNUMBER AS FNumber,
                               FNAME AS FName
                            FROM  T_QM_BADREASONS 
                            WHERE FSTATUS=40 AND FDELETED=0");
                // Unlike the first-inspection lists, templates here come from
                // T_SFC_PROCESSINPECTIONENTRY rows whose FINTERID equals the inspection's
                // FTESTWAYID.
                listsql.Add($@"
                            SELECT 
                                T1.FINTERID AS FInterID,
                                '' AS FDetailID,
                                0 AS FEntryID,
                                T3.FINTERID AS FTestProjectID,        --检验项目内码
                                T3.FNUMBER AS FTestProjectNumber,    --检验项目编码
                                T3.FNAME AS FTestProjectName,        --检验项目名称
                                T2.FANALYSISWAY AS FAnalysisWay,                     --分析方法
                                T2.FVALUE AS TargetValue,            --目标值
                                T2.FUPPERLIMIT AS FUpperLimit,						 --上限值
                                T2.FLWERLIMIT AS FLwerLimit,	                     --下限值
                                0 AS FTestValue,                     --检验值(定量)
                                0 AS FTestResult,                    --检验结果
                                T2.FTESTWAYID AS FTestWayID,                       --检验方法
                                T2.FTESTSTANDARDID AS FTestStandardID,                  --质量标准
                                T2.FTESTINSTRUMENTID AS FTestInstrumentID                --质量标准
                            FROM T_SFC_PROCESSINPECTION T1 
                            LEFT JOIN T_SFC_PROCESSINPECTIONENTRY T2 ON T2.FINTERID=T1.FTESTWAYID
                            LEFT JOIN T_QM_INSPECTITEM T3 ON T3.FINTERID=T2.FTESTPROJECTID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID");
                // Table 2 holds the saved entries from T_SFC_PROCESSINPECTIONENTRY, which
                // SaveProcessInspection writes.
                listsql.Add($@"
                            SELECT
                              T1.FINTERID AS FInterID,
                              T1.FDETAILID AS FDetailID,
                              T1.FENTRYID AS FEntryID,
                              T2.FINTERID AS FTestProjectID,        --检验项目内码
                              T2.FNUMBER AS FTestProjectNumber,    --检验项目编码
                              T2.FNAME AS FTestProjectName,        --检验项目名称
                              T1.FANALYSISWAY AS FAnalysisWay,                     --分析方法
                              T1.FVALUE AS TargetValue,            --目标值
                              T1.FUPPERLIMIT AS FUpperLimit,					   --上限值
                              T1.FLWERLIMIT AS FLwerLimit,	                   --下限值
                              T1.FQUANTESTVALUE AS FTestValue,     --检验值(定量)
                              T1.FTESTRESULT AS FTestResult,                      --检验结果
                              T1.FTESTWAYID AS FTestWayID,                       --检验方法
                              T1.FTESTSTANDARDID AS FTestStandardID,                  --质量标准
                              T1.FTESTINSTRUMENTID AS FTestInstrumentID                --质量标准
                            FROM T_SFC_PROCESSINPECTIONENTRY T1
                            LEFT JOIN T_QM_INSPECTITEM T2 ON T1.FTESTPROJECTID=T2.FINTERID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID,T1.FENTRYID");
                // Table 3 holds the saved bad reasons from T_SFC_PROCESSINPECTIONENTRY1.
                listsql.Add($@"
                            SELECT 
                                T1.FINTERID AS FInterID,
	                            T1.FDETAILID AS FDetailID,
	                            T1.FENTRYID AS FEntryID,
                                T1.FFAULTREASON AS FFaultReasonID,
	                            T2.FNAME AS FFaultReasonName,
	                            T1.FFAULTQTY AS FFaultQty
                            FROM T_SFC_PROCESSINPECTIONENTRY1 T1
                            LEFT JOIN T_QM_BADREASONS T2 ON T1.FFAULTREASON=T2.FINTERID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID,T1.FENTRYID
                            ");

                // One call returns the four tables in the order they were added.
                DataSet dsAll = context.Database.SqlQuery(listsql);

                List<object> listProcessInspection = new List<object>();

                DataTable dtTestWay = new DataTable();
                DataTable dtTestItemData = new DataTable();
                DataTable dtBadReasonsData = new DataTable();

                // Each page row is split against the three detail tables by its FInterID.
                foreach (DataRow item in dtData.Rows)
                {
                    // CopyToDataTable throws on no rows, so empty matches get a fresh empty table.
                    DataRow[] dtTemp = dsAll.Tables[1].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtTestWay = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtTestWay = new DataTable();
                    }
                    dtTemp = dsAll.Tables[2].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtTestItemData = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtTestItemData = new DataTable();
                    }
                    dtTemp = dsAll.Tables[3].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtBadReasonsData = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtBadReasonsData = new DataTable();
                    }

                    // The entry carries FReportId, and the query has already mapped its
                    // FTestResult: a stored '1' becomes '0', '2' becomes '1', and anything else
                    // becomes empty. For example, a saved result '2' reaches the client as '1'.
                    listProcessInspection.Add(new
                    {
                        FDate = item["FDate"].ToStringEx(),        //日期
                        FInterID = item["FInterID"].ToStringEx(),                //内码
                        FICMONO = item["FICMONO"].ToStringEx(),                //任务单
                        FFlowCardNo = item["FFlowCardNo"].ToStringEx(),   //流转卡号
                        FMaterialNo = item["FMaterialNo"].ToStringEx(),     //产品编码
                        FMaterialName = item["FMaterialName"].ToStringEx(),           //产品名称 
                        FResourceNo = item["FResourceNo"].ToStringEx(),           //资源
                        FProcessNo = item["FProcessNo"].ToStringEx(),           //工序
                        CreateTime = item["CreateTime"].ToStringEx(),           //创建时间
                        FTestResult = item["FTestResult"].ToStringEx(),    //检验结果 0=合格,1=不合格
                        FStatus = item["FStatus"].ToStringEx(),    //数据状态
                        FStatusName = item["FStatusName"].ToStringEx(),  //状态名称
                        FTestType = item["FTestType"].ToStringEx(),    //检验方式 1=全检;2=抽检
                        FQty = item["FQty"].ToDecimal(),//数量
                        FCount = item["FCount"].ToDecimal(), //送检数量
                        FAcceptQty = item["FAcceptQty"].ToDecimal(), //合格数
                        FUnAcceptQty = item["FUnAcceptQty"].ToDecimal(), //不合格数
                        FReportId = item["FReportId"].ToStringEx(),   //汇报Id
                        TestProjectData = dsAll.Tables[0],
                        TestWayData = dtTestWay,
                        TestItemData = dtTestItemData,
                        BadReasonsData = dtBadReasonsData
                    });
                }

                returnData = new
                {
                    Body = listProcessInspection
                };

                // The caller receives the list directly, without a total count.
                return await Task.Run(() => listProcessInspection);
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }

        /// <summary>
        /// 获取过程检验单记录集(分页)
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<object> GetProcessInspections(GetFirstInspection SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // Page 3 with size 10 skips 20 rows and returns ROWNO 21 to 30.
                int page = SData.Page.ToInt();
                int size = SData.Size.ToInt();
                string status = SData.Status.ToStringEx();
                List<string> resource = SData.Resource.ToStringEx().JsonDeserialize<List<string>>();
                var sqlWhere = string.Empty;
                dynamic returnData = new { };
                // These are the same status and resource filters as in GetProcessInspection.
                if (status == "0")
                {
                    sqlWhere += " AND (T1.FTESTRESULT='' OR T1.FTESTRESULT IS NULL) ";
                }
                else if (status == "1")
                {
                    sqlWhere += " AND (T1.FTESTRESULT!='' AND T1.FTESTRESULT IS NOT NULL) ";
                }
                if (resource != null && resource.Count > 0)
                {
                    sqlWhere += " AND T5.FNUMBER IN ('" + string.Join("','", resource.Select(SqlEscape)) + "') ";
                }
                // This is the paged variant of GetProcessInspection with the same columns plus
                // TOTALCOUNT. The count subquery reuses sqlWhere, so it must keep the aliases T1
                // and T5.
                var sqlSearch = string.Format(@"SELECT TOP {0} X.*,(SELECT COUNT(1) FROM T_SFC_PROCESSINPECTION T1 LEFT JOIN
               (
                   SELECT DISTINCT
                          FINTERID,
                          FRESOURCESID,
                          FCODE
                   FROM T_SFC_REPORT
                   WHERE ISNULL(FCODE, '') <> ''
               ) A
                   ON A.FCODE = T1.FCODE AND T1.FREPORTID=A.FINTERID
               LEFT JOIN T_ENG_RESOURCE T5
                   ON T5.FINTERID = A.FRESOURCESID WHERE FWORKTYPE = 2 {1}) AS TOTALCOUNT FROM
                                (
                                    SELECT 
                                        ROW_NUMBER() OVER (ORDER BY T1.FDATE DESC, T1.C_YMD DESC) AS ROWNO,
                                        T1.FDATE AS FDate,
                                        T1.FINTERID AS FInterID,
                                        T4.FBILLNO AS FICMONO,  --任务单号
                                        T7.FBILLNO AS FFlowCardNo,  --流转卡号
                                        T2.FNUMBER AS FMaterialNo,  --产品编码
                                        T2.FNAME AS FMaterialName,  --产品名称 
                                        T5.FNUMBER AS FResourceNo,  --资源代码
                                        T8.FNUMBER AS FProcessNo,
                                        CONVERT(VARCHAR,T1.C_YMD,120) AS CreateTime, --创建时间
                                        CASE T1.FTESTRESULT WHEN '1' THEN '0' WHEN '2' THEN '1' ELSE '' END AS FTestResult,  --检验结果 1=合格,2=不合格
                                        T1.FSTATUS AS FStatus,  --数据状态
                                        T6.FNAME AS FStatusName,  --状态名称
                                        T1.FTESTTYPE AS FTestType,  --检验方式 1=全检;2=抽检
                                        T1.FQTY AS FQty,  --数量
                                        T1.FCOUNT AS FCount,  --送检数量
                                        T1.FACCEPTQTY AS FAcceptQty,  --合格数
                                        T1.FUNACCEPTQTY AS FUnAcceptQty  --不合格数
                                        ,T1.FREPORTID AS FReportId
                                    FROM T_SFC_PROCESSINPECTION T1
                                    LEFT JOIN T_BD_MATERIAL T2 ON T2.FINTERID=T1.FMATERIALID
                                    LEFT JOIN T_SFC_FLOWCARD T3 ON T3.FINTERID=T1.FFLOWCARDID
                                    LEFT JOIN T_PRD_MO T4 ON T4.FINTERID=T3.FMOID
                                    LEFT JOIN (SELECT DISTINCT FINTERID,FRESOURCESID,FCODE FROM T_SFC_REPORT WHERE ISNULL(FCODE,'')<>'') A ON A.FCODE = T1.FCODE AND T1.FREPORTID=A.FINTERID
                                    LEFT JOIN T_ENG_RESOURCE T5 ON T5.FINTERID=A.FRESOURCESID
                                    LEFT JOIN T_SFC_PROCESS T8 ON T1.FPROCESSID=T8.FINTERID
                                    LEFT JOIN SYS_STATUS T6 ON T6.FITEMID=T1.FSTATUS
									LEFT JOIN T_SFC_FLOWCARD T7 ON T7.FINTERID=T1.FFLOWCARDID
                                    WHERE T1.FWORKTYPE=2 {2} 
                                ) X WHERE ROWNO > {3} ORDER BY ROWNO ", size, sqlWhere, sqlWhere, size * (page - 1));

                // Each returned row also carries TOTALCOUNT from the count subquery.
                DataTable dtData = context.Database.SqlQuery(sqlSearch);
                List<string> finteridList = dtData.Select().AsEnumerable().Select(o => o["FInterID"].ToStringEx()).ToList();
                List<string> listsql = new List<string>();
                // The detail batch matches GetProcessInspection's, so indexes 0 to 3 mean the same
                // tables.
                listsql.Add(@"                            
                            SELECT 
                               FINTERID AS FInterID,
                               FNUMBER AS FNumber,
                               FNAME AS FName
                            FROM  T_QM_BADREASONS 
                            WHERE FSTATUS=40 AND FDELETED=0");
                listsql.Add($@"
                            SELECT 
                                T1.FINTERID AS FInterID,
                                '' AS FDetailID,
                                0 AS FEntryID,
                                T3.FINTERID AS FTestProjectID,        --检验项目内码
                                T3.FNUMBER AS FTestProjectNumber,    --检验项目编码
                                T3.FNAME AS FTestProjectName,        --检验项目名称
                                T2.FANALYSISWAY AS FAnalysisWay,                     --分析方法
                                T2.FVALUE AS TargetValue,            --目标值
                                T2.FUPPERLIMIT AS FUpperLimit,						 --上限值
                                T2.FLWERLIMIT AS FLwerLimit,	                     --下限值
                                0 AS FTestValue,                     --检验值(定量)
                                0 AS FTestResult,                    --检验结果
                                T2.FTESTWAYID AS FTestWayID,                       --检验方法
                                T2.FTESTSTANDARDID AS FTestStandardID,                  --质量标准
                                T2.FTESTINSTRUMENTID AS FTestInstrumentID                --质量标准
                            FROM T_SFC_PROCESSINPECTION T1 
                            LEFT JOIN T_SFC_PROCESSINPECTIONENTRY T2 ON T2.FINTERID=T1.FTESTWAYID
                            LEFT JOIN T_QM_INSPECTITEM T3 ON T3.FINTERID=T2.FTESTPROJECTID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID");
                listsql.Add($@"
                            SELECT
                              T1.FINTERID AS FInterID,
                              T1.FDETAILID AS FDetailID,
                              T1.FENTRYID AS FEntryID,
                              T2.FINTERID AS FTestProjectID,        --检验项目内码
                              T2.FNUMBER AS FTestProjectNumber,    --检验项目编码
                              T2.FNAME AS FTestProjectName,        --检验项目名称
                              T1.FANALYSISWAY AS FAnalysisWay,                     --分析方法
                              T1.FVALUE AS TargetValue,            --目标值
                              T1.FUPPERLIMIT AS FUpperLimit,					   --上限值
                              T1.FLWERLIMIT AS FLwerLimit,	                   --下限值
                              T1.FQUANTESTVALUE AS FTestValue,     --检验值(定量)
                              T1.FTESTRESULT AS FTestResult,                      --检验结果
                              T1.FTESTWAYID AS FTestWayID,                       --检验方法
                              T1.FTESTSTANDARDID AS FTestStandardID,                  --质量标准
                              T1.FTESTINSTRUMENTID AS FTestInstrumentID                --质量标准
                            FROM T_SFC_PROCESSINPECTIONENTRY T1
                            LEFT JOIN T_QM_INSPECTITEM T2 ON T1.FTESTPROJECTID=T2.FINTERID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID,T1.FENTRYID");
                listsql.Add($@"
                            SELECT 
                                T1.FINTERID AS FInterID,
	                            T1.FDETAILID AS FDetailID,
	                            T1.FENTRYID AS FEntryID,
                                T1.FFAULTREASON AS FFaultReasonID,
	                            T2.FNAME AS FFaultReasonName,
	                            T1.FFAULTQTY AS FFaultQty
                            FROM T_SFC_PROCESSINPECTIONENTRY1 T1
                            LEFT JOIN T_QM_BADREASONS T2 ON T1.FFAULTREASON=T2.FINTERID
                            WHERE T1.FINTERID IN ('{string.Join("','", finteridList)}') ORDER BY T1.FINTERID,T1.FENTRYID
                            ");

                // All four detail tables arrive in one DataSet.
                DataSet dsAll = context.Database.SqlQuery(listsql);

                List<object> listProcessInspection = new List<object>();

                DataTable dtTestWay = new DataTable();
                DataTable dtTestItemData = new DataTable();
                DataTable dtBadReasonsData = new DataTable();
                int count = 0;

                foreach (DataRow item in dtData.Rows)
                {
                    // Every row carries the same TOTALCOUNT, and an empty page leaves Count at 0.
                    count = item["TOTALCOUNT"].ToInt();
                    // CopyToDataTable throws on no rows, so empty matches get a fresh empty table;
                    // table 0 is shared by all rows.
                    DataRow[] dtTemp = dsAll.Tables[1].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtTestWay = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtTestWay = new DataTable();
                    }
                    dtTemp = dsAll.Tables[2].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtTestItemData = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtTestItemData = new DataTable();
                    }
                    dtTemp = dsAll.Tables[3].Select("FInterID='" + item["FInterID"].ToStringEx() + "'");
                    if (dtTemp.Length > 0)
                    {
                        dtBadReasonsData = dtTemp.CopyToDataTable();
                    }
                    else
                    {
                        dtBadReasonsData = new DataTable();
                    }

                    // The entry has the same shape as in GetProcessInspection, including FReportId
                    // and the mapped FTestResult.
                    listProcessInspection.Add(new
                    {
                        FDate = item["FDate"].ToStringEx(),        //日期
                        FInterID = item["FInterID"].ToStringEx(),                //内码
                        FICMONO = item["FICMONO"].ToStringEx(),                //任务单
                        FFlowCardNo = item["FFlowCardNo"].ToStringEx(),   //流转卡号
                        FMaterialNo = item["FMaterialNo"].ToStringEx(),     //产品编码
                        FMaterialName = item["FMaterialName"].ToStringEx(),           //产品名称 
                        FResourceNo = item["FResourceNo"].ToStringEx(),           //资源
                        FProcessNo = item["FProcessNo"].ToStringEx(),           //工序
                        CreateTime = item["CreateTime"].ToStringEx(),           //创建时间
                        FTestResult = item["FTestResult"].ToStringEx(),    //检验结果 0=合格,1=不合格
                        FStatus = item["FStatus"].ToStringEx(),    //数据状态
                        FStatusName = item["FStatusName"].ToStringEx(),  //状态名称
                        FTestType = item["FTestType"].ToStringEx(),    //检验方式 1=全检;2=抽检
                        FQty = item["FQty"].ToDecimal(),//数量
                        FCount = item["FCount"].ToDecimal(), //送检数量
                        FAcceptQty = item["FAcceptQty"].ToDecimal(), //合格数
                        FUnAcceptQty = item["FUnAcceptQty"].ToDecimal(), //不合格数
                        FReportId = item["FReportId"].ToStringEx(),   //汇报Id
                        TestProjectData = dsAll.Tables[0],
                        TestWayData = dtTestWay,
                        TestItemData = dtTestItemData,
                        BadReasonsData = dtBadReasonsData
                    });
                }

                // Body holds this page, and Count holds the filtered total across all pages.
                returnData = new
                {
                    Body = listProcessInspection,
                    Count = count,
                };

                return await Task.Run(() => returnData);
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }


        /// <summary>
        /// 扫描条码
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<object> ScanProcessCode(ScanProcessCode SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                dynamic returnData = new { };
                // Codes are looked up in four tables, and the type number tells which one matched:
                // 1 flow-card entry code, 2 SN, 3 turnover code, 4 WIP barcode. UNION drops
                // duplicate rows, and only the first row's type is used below.
                string strSql = string.Format(@"SELECT FCODE AS FNUMBER, 1 AS FTYPEID, '工序流转卡' AS FTYPENAME FROM T_SFC_FLOWCARDENTRY WHERE FCODE = '{0}'
                                            UNION
                                            SELECT FSNCODE AS FNUMBER, 2 AS FTYPEID, 'SN序列号' AS FTYPENAME FROM T_SFC_BARCODESN WHERE FSNCODE = '{0}'
                                            UNION 
                                            SELECT FTCCODE AS FNUMBER, 3 AS FTYPEID, '周转码' AS FTYPENAME FROM T_SFC_BARCODETC WHERE FTCCODE = '{0}'
                                            UNION 
                                            SELECT FWIPCODE AS FNUMBER, 4 AS FTYPEID, '在制品条码' AS FTYPENAME FROM T_SFC_BARCODEWIP WHERE FWIPCODE = '{0}'", SqlEscape(SData.Barcode.ToStringEx()));
                // A code that exists in several of the tables gives one row per table it matches.
                DataTable dtBarType = context.Database.SqlQuery(strSql);
                // A code found in none of the four tables is rejected before anything else is
                // queried.
                if (dtBarType == null || dtBarType.Rows.Count == 0)
                {
                    throw new O3AppException("该条码不存在或不符合条件，不可检验！!");
                }
                // Only the first row's type decides which branch runs below.
                int codeType = dtBarType.Rows[0]["FTYPEID"].ToInt();
                string strTableName = "";
                string strStatus = "";

                // dtResult receives the lookup of whichever branch runs, and its first row feeds
                // the head.
                DataTable dtResult = new DataTable();
                DataTable Headdata = new DataTable();
                // WHERE 1=0 returns no rows but still gives Headdata the full column set of a
                // process-inspection head. NewRow below can then fill those columns by name for an
                // inspection that has not been saved yet.
                Headdata = context.Database.SqlQuery(@"SELECT
                                                    T1.FINTERID AS FInterID,
                                                    T1.FDATE AS FDate,
                                                    T4.FBILLNO AS FICMONO,  --任务单号
                                                    T1.FFLOWCARDDETAILID AS FFlowCardDetailID,  --工序识别内码
                                                    T1.FFLOWCARDID AS FFlowCardID,  --流转卡内码
                                                    T3.FBILLNO AS FFlowCardNo,  --流转卡号
                                                    T1.FMATERIALID AS FMaterialID,  --产品内码
                                                    T2.FNUMBER AS FMaterialNo,  --产品编码
                                                    T2.FNAME AS FMaterialName,  --产品名称 
                                                    T1.FUNITID AS FUnitID,  --单位内码
                                                    T1.FPROCESSID AS FProcessID,  --工序内码
                                                    T5.FNUMBER AS FProcessNO,  --工序号
                                                    T1.FINTERID AS FResourceNo,  --资源代码
                                                    CONVERT(VARCHAR,T1.C_YMD,120) AS CreateTime, --创建时间
                                                    T1.FTESTRESULT AS FTestResult,  --检验结果 0=合格,1=不合格
                                                    T1.FTESTWAYID AS FTestWayID,  --检验方案
                                                    T1.FTESTTYPE AS FTestType,  --检验方式 1=全检;2=抽检
                                                    T1.FQTY AS FQty,  --数量
                                                    T1.FCOUNT AS FCount,  --送检数量
                                                    T1.FACCEPTQTY AS FAcceptQty,  --合格数
                                                    T1.FUNACCEPTQTY AS FUnAcceptQty,  --不合格数
                                                    T1.FREPORTID AS FReportId
                                                FROM T_SFC_PROCESSINPECTION T1
                                                LEFT JOIN T_BD_MATERIAL T2 ON T1.FMATERIALID=T2.FINTERID
                                                LEFT JOIN T_SFC_FLOWCARD T3 ON T3.FINTERID=T1.FFLOWCARDID
                                                LEFT JOIN T_PRD_MO T4 ON T4.FINTERID=T3.FMOID
                                                LEFT JOIN T_SFC_PROCESS T5 ON T5.FINTERID=T1.FPROCESSID
                                                WHERE 1=0 ");
                string strSQL = string.Empty;
                // Type 1 is checked directly against the flow-card entry. The other types are
                // checked through their barcode table and the report entries.
                if (codeType == 1)
                {
                    // Flow-card codes (type 1) need an entry with process inspection enabled
                    // (FISCOURSEQC = 1). When several reports carry the code, the newest by report
                    // FDATE supplies FResourceNo and FReportId. No match leaves dtResult empty,
                    // and the check after this block turns that into an error.
                    strSQL = $@" 
                        SELECT TOP 1 
                            T1.FAUXQTY AS FAuxQty,
                            T1.FPRODUCTID AS FProductID, 
                            T1.FBATCHNO AS FBatchNO, 
                            T1.FINTERID AS FFlowCardID, 
                            T1.FBILLNO AS FFlowCardBillNo, 
                            OI.FBILLNO AS FICMONO,
                            T2.FDETAILID AS FFlowCardDetailID, 
                            T2.FCODE AS FCode, 
                            T2.FPROCESSID AS FProcessID, 
                            T3.FNUMBER AS FProcessNumber, 
                            T3.FNAME AS FProcessName, 
                            T4.FNUMBER AS FItemNumber, 
                            T4.FNAME AS FItemName, 
                            T4.FSPECIFICATION, 
                            --是否首检
                            T2.FISHEADQC AS FIsHeadQC,
                            T2.FINSPECTIONCYCLE AS FInspectionCycle,
                            T6.FINTERID AS FQCTypeID,  
                            T6.FNUMBER AS FQCTypeNumber, 
                            T6.FNAME AS FQCTypeName, 
                            T7.FINTERID AS FUnitID,
                            T7.FNUMBER AS FUnitNumber, 
                            T7.FNAME AS FUnitName,
                            T8.FNUMBER AS FResourceNo,
                            A.FINTERID AS FReportId
                        FROM T_SFC_FLOWCARDENTRY T2  
                        INNER JOIN T_SFC_FLOWCARD T1 ON T1.FINTERID=T2.FINTERID  
                        LEFT JOIN T_PRD_MO OI ON OI.FINTERID=T1.FMOID 
                        LEFT JOIN T_SFC_PROCESS T3 ON T2.FPROCESSID=T3.FINTERID 
                        LEFT JOIN T_BD_MATERIAL T4 ON T1.FPRODUCTID=T4.FINTERID 
                        LEFT JOIN T_QM_INSPECTSOLUTION T6 ON T6.FINTERID=T2.FCOURSEQCSCHEMEID 
                        LEFT JOIN T_BD_UNIT T7 ON T1.FUNITID=T7.FINTERID 
                        LEFT JOIN (SELECT DISTINCT FINTERID,FRESOURCESID,FCODE,FDATE FROM T_SFC_REPORT WHERE ISNULL(FCODE,'')<>'') A ON A.FCODE = T2.FCODE
                        LEFT JOIN T_ENG_RESOURCE T8 ON T8.FINTERID=A.FRESOURCESID
                        WHERE T2.FCODE='{SqlEscape(SData.Barcode.ToStringEx())}' AND T2.FISCOURSEQC = 1 
                        ORDER BY A.FDATE DESC";
                    // A flow-card code can return no rows here. That case is handled after the
                    // branches.
                    dtResult = context.Database.SqlQuery(strSQL);
                }
                else
                {
                    // fNumber holds the name of the code column in the chosen barcode table.
                    string fNumber = string.Empty;
                    // Each barcode type maps to its table and code column. These are spliced into
                    // the query as identifiers and come only from the fixed strings in these
                    // branches.
                    if (codeType == 2)
                    {
                        // SN barcodes use T_SFC_BARCODESN and its FSNCODE column.
                        strTableName = "T_SFC_BARCODESN";
                        strStatus = " AND T10.FSNSTATUS = 4 ";
                        fNumber = "FSNCODE";
                    }
                    else if (codeType == 3)
                    {
                        // Turnover codes use T_SFC_BARCODETC and its FTCCODE column.
                        strTableName = "T_SFC_BARCODETC";
                        strStatus = " AND T10.FTCSTATUS = 4 ";
                        fNumber = "FTCCODE";
                    }
                    else if (codeType == 4)
                    {
                        // WIP barcodes use T_SFC_BARCODEWIP and its FWIPCODE column.
                        strTableName = "T_SFC_BARCODEWIP";
                        strStatus = " AND T10.FWIPSTATUS = 3 ";
                        fNumber = "FWIPCODE";
                    }
                    else
                    {
                        string strSQLTableName = $@" 
                                    SELECT 'T_SFC_BARCODEWIP' TableName FROM T_SFC_BARCODEWIP WHERE FWIPCODE = '{SqlEscape(SData.Barcode.ToStringEx())}'          
                                    UNION           
                                    SELECT 'T_SFC_BARCODESN' TableName FROM T_SFC_BARCODESN WHERE  FSNCODE = '{SqlEscape(SData.Barcode.ToStringEx())}'";
                        DataTable dtTableName = context.Database.SqlQuery(strSQLTableName);
                        if (dtTableName.Rows.Count > 0)
                        {
                            strTableName = dtTableName.Rows[0]["TableName"].ToStringEx();
                            if (strTableName.Trim() == "T_SFC_BARCODEWIP")
                            {
                                strStatus = " AND T10.FWIPSTATUS = 3 ";
                                fNumber = "FWIPCODE";
                            }
                            else
                            {
                                strStatus = " AND T10.FSNSTATUS = 4 ";
                                fNumber = "FSNCODE";
                            }
                        }
                        else
                        {
                            throw new O3AppException("该条码不存在或不符合条件,不可检验!");
                        }
                    }
                    // A barcode qualifies only if its row has FIsCheck 0, FQualityStatus 0 and
                    // FIsDeplete 0. Its report entry must have data type E or J and FQUAQTY >
                    // FCHECKQTY, and the flow-card entry must have FIsCourseQC 1. T10 matches
                    // either by report detail or, when the barcode row has no report detail, by
                    // the entry's own FBARCODE. FUnCheckQty = FQUAQTY - FCHECKQTY + bad quantity
                    // of source type 1; for example, 10 - 4 + 2 = 8. When several entries match,
                    // the newest by FEDTIME wins.
                    strSQL = $@"
                        DECLARE @FCheckBadQty DECIMAL;      

                         SELECT @FCheckBadQty = ISNULL(SUM(FBADQTY), 0)                         
                         FROM T_SFC_REPORTENTRY5                         
                         WHERE FBODYID = (SELECT FReportDetailID FROM {strTableName} WHERE {fNumber} = '{SqlEscape(SData.Barcode.ToStringEx())}')  

                         SELECT  TOP 1       
                            T10.{fNumber} FSNBarcode ,    
                            T2.FPROCESSID AS FProcessID ,    
                            T8.FISCOURSEQC AS FIsCourseQC ,    
                            T2.FSDTIME AS FSdtime ,      
                            T2.FEDTIME AS FEdtime,       
                            T2.FTOTALSEC AS FTotalSec,    
                            T2.FWORKINGHOURSEC AS FWorkingHourSec,    
                            T2.FNOWORKINGHOURSEC AS FNOWorkingHourSec,
                            T2.FFLOWCARDDETAILID AS FFlowCardDetailID,
                            T2.FQTY AS FAuxQty,       
                            T2.FQUAQTY - T2.FCHECKQTY     
                            + ( SELECT  ISNULL(SUM(FBADQTY), 0)                        
                                FROM    T_SFC_REPORTENTRY5                        
                                WHERE   FBODYID = T2.FDETAILID                        
                                        AND FBADSOURCETYPE = 1                        
                            ) FUnCheckQty ,                        
                            T10.FQTY AS FQty ,          
                            T2.FBADQTY AS FBadQty,          
                            T2.FDETAILID AS FReportDetailID , 
                            T2.FFLOWCARDID AS FFlowCardID,
                            T3.* ,     
                            T3.FINTERID AS FReportId,
                            T6.FNUMBER AS FItemNumber ,    
                            T6.FNAME AS FItemName ,      
                            T6.FSPECIFICATION,      
                            T4.FNUMBER AS FProcessNumber ,    
                            T4.FNAME AS FProcessName ,    
                            T5.FPRODUCTID AS FProductID,
                            T5.FBILLNO AS FFlowCardBillNo ,    
                            T5.FBATCHNO AS FBatchNO,      
                            OI.FBILLNO AS FICMONO,
                            --T5.FAUXQTY AS FAuxQty,  
                            T7.FINTERID AS FUnitID,
                            T7.FNUMBER AS FUnitNumber ,    
                            T7.FNAME AS FUnitName ,      
                            T9.FINTERID AS FQCTypeID ,      
                            T9.FNUMBER AS FQCTypeNumber , 
                            T8.FSTARTMODE AS FStartMode,
                            --是否首检
                            T8.FISHEADQC AS FIsHeadQC,
                            T8.FINSPECTIONCYCLE AS FInspectionCycle,
                            T9.FNAME AS FQCTypeName,
                            T11.FNUMBER AS FResourceNo
                        FROM  T_SFC_REPORTENTRY T2      
                        INNER JOIN T_SFC_REPORT T3 ON T2.FINTERID = T3.FINTERID       
                        LEFT JOIN T_SFC_PROCESS T4 ON T3.FPROCESSID = T4.FINTERID    
                        LEFT JOIN T_SFC_FLOWCARD T5 ON T2.FFLOWCARDID = T5.FINTERID   
                        LEFT JOIN T_PRD_MO OI ON OI.FINTERID=T5.FMOID 
                        LEFT JOIN T_BD_MATERIAL T6 ON T5.FPRODUCTID = T6.FINTERID       
                        LEFT JOIN T_BD_UNIT T7 ON T5.FUNITID = T7.FINTERID    
                        LEFT JOIN T_SFC_FLOWCARDENTRY T8 ON T2.FFLOWCARDDETAILID = T8.FDETAILID      
                        LEFT JOIN T_QM_INSPECTSOLUTION T9 ON T9.FINTERID = T8.FCOURSEQCSCHEMEID    
                        LEFT JOIN {strTableName} T10 ON T10.FREPORTDETAILID = T2.FDETAILID OR ((T10.FREPORTDETAILID IS NULL OR T10.FREPORTDETAILID='')  AND T2.FBARCODE='{SqlEscape(SData.Barcode.ToStringEx())}') 
                        LEFT JOIN T_ENG_RESOURCE T11 ON T11.FINTERID=T3.FRESOURCESID
                        WHERE T10.{fNumber} = '{SqlEscape(SData.Barcode.ToStringEx())}'    
                            AND T8.FIsCourseQC = 1    
                            AND T2.FQUAQTY > 0        
                            AND (T2.FDATATYPE = 'E' OR T2.FDATATYPE = 'J')     
                            AND T10.FQualityStatus = 0                                                                         
                            AND T10.FIsCheck = 0                                                                         
                            AND T10.FIsDeplete = 0                                                                         
                            --{strStatus}
                            AND T2.FQUAQTY > T2.FCHECKQTY
                        ORDER BY T2.FEDTIME DESC";
                    // The first row is the newest qualifying report entry for this barcode.
                    dtResult = context.Database.SqlQuery(strSQL);
                    // For barcodes the error is raised here. Flow-card codes with no match reach
                    // the final else below instead.
                    if (dtResult.Rows.Count == 0)
                    {
                        throw new O3AppException("该条码不存在或不符合条件，不可检验！");
                    }
                }
                if (dtResult.Rows.Count > 0)
                {
                    // Only flow-card codes go through these report checks. Barcode codes were
                    // already matched against report entries in their own query.
                    if (codeType == 1)
                    {
                        // Flow-card codes get two more checks. First, some report must carry the
                        // code. Second, when FInspectionCycle is 0, that newest report must have
                        // at least one entry of FDATATYPE 'E'.
                        DataTable dtReport = context.Database.SqlQuery(@$"SELECT TOP 1 FINTERID,FBILLNO,FRUNTYPE 
                                                                    FROM T_SFC_REPORT
                                                                    WHERE FCODE = '{SqlEscape(SData.Barcode.ToStringEx())}' 
                                                                    ORDER BY FDATE DESC ");
                        // With no report for the code, the operation has not started, and no draft
                        // is returned.
                        if (dtReport.Rows.Count == 0)
                        {
                            throw new O3AppException("该条码对应的工序还没有开工，不能创建巡检单!");
                        }
                        // All entries of that newest report are read, and only their FDATATYPE is
                        // examined.
                        DataTable dtReportEntry=context.Database.SqlQuery(@$"SELECT FDETAILID,FDATATYPE 
                                                                        FROM T_SFC_REPORTENTRY 
                                                                        WHERE FINTERID = '{dtReport.Rows[0]["FINTERID"]}'");
                        if (dtResult.Rows[0]["FInspectionCycle"].ToDecimal() == 0)
                        {
                            // For example, a report whose entries are all of type J fails this
                            // check, while a single E entry is enough.
                            if (dtReportEntry.Rows.Count == 0 || dtReportEntry.Select("FDATATYPE='E'").Length <1)
                            {
                                throw new O3AppException("该条码对应的工序还未汇报，不能创建巡检单!");
                            }
                        }
                    }
                    

                    // The head row describes a new inspection. FInterID is empty so
                    // SaveProcessInspection inserts it, and the quantities start at zero. FCount
                    // is preset to the quantity found (FAuxQty), and FTestWayID to the inspection
                    // scheme that selects the templates below.
                    DataRow dr = Headdata.NewRow();
                    dr["FInterID"] = string.Empty;
                    dr["FTestResult"] = string.Empty;
                    dr["FTestType"] = 0;
                    // FICMONO is the bill number of the order reached through the flow card.
                    dr["FICMONO"] = dtResult.Rows[0]["FICMONO"];
                    dr["FFlowCardID"] = dtResult.Rows[0]["FFlowCardID"];
                    // Several columns are renamed on the way into the head. FFlowCardBillNo
                    // becomes FFlowCardNo, FProcessNumber becomes FProcessNO, FProductID becomes
                    // FMaterialID, FItemNumber becomes FMaterialNo, and FQCTypeID becomes
                    // FTestWayID.
                    dr["FFlowCardNo"] = dtResult.Rows[0]["FFlowCardBillNo"];
                    dr["FProcessID"] = dtResult.Rows[0]["FProcessID"];
                    dr["FProcessNO"] = dtResult.Rows[0]["FProcessNumber"];
                    dr["FFlowCardDetailID"] = dtResult.Rows[0]["FFlowCardDetailID"];
                    dr["FMaterialID"] = dtResult.Rows[0]["FProductID"];
                    dr["FMaterialNo"] = dtResult.Rows[0]["FItemNumber"];
                    dr["FMaterialName"] = dtResult.Rows[0]["FItemName"];
                    dr["FUnitID"] = dtResult.Rows[0]["FUnitID"];
                    // The accepted, unaccepted and quantity fields start at zero for the inspector
                    // to fill in.
                    dr["FAcceptQty"] = 0;
                    dr["FUnAcceptQty"] = 0;
                    dr["FQty"] = 0;
                    // For flow-card codes FAuxQty is the flow card's quantity; for barcodes it is
                    // the report entry's FQTY.
                    dr["FCount"] = dtResult.Rows[0]["FAuxQty"];
                    dr["FTestWayID"] = dtResult.Rows[0]["FQCTypeID"];
                    // FResourceNo comes from the report found by whichever branch ran above.
                    dr["FResourceNo"] = dtResult.Rows[0]["FResourceNo"];
                    // FReportId is carried into the head so that SaveProcessInspection can store
                    // it as FREPORTID on insert.
                    dr["FReportId"] = dtResult.Rows[0]["FReportId"];
                    // Head always holds exactly one row when the method returns.
                    Headdata.Rows.Add(dr);
                }
                else
                {
                    // This is where a flow-card code with no qualifying entry ends up.
                    throw new O3AppException("该条码不存在或不符合条件，不可检验！!");
                }
                // strBody holds the two statements whose results follow the head in the response.
                List<string> strBody = new List<string>();
                // Table 0 lists the active, undeleted bad reasons, the same list the inspection
                // list methods return.
                strBody.Add(@"
                                --不良原因
                                SELECT
                                   FINTERID AS FInterID,
                                   FNUMBER AS FNumber,
                                   FNAME AS FName
                                FROM  T_QM_BADREASONS
                                WHERE FSTATUS=40 AND FDELETED=0");
                // Template rows carry empty FInterID and FDetailID and zero values, so saving them
                // always inserts new entries under the new inspection.
                strBody.Add($@"
                                --样品一组检验方案
                                SELECT
                                    '' AS FInterID,
                                    '' AS FDetailID,
                                    0 AS FEntryID,
                                    T3.FINTERID AS FTestProjectID, --检验项目内码
                                    T3.FNUMBER AS FTestProjectNumber, --检验项目编码
                                    T3.FNAME AS FTestProjectName, --检验项目名称
                                    T2.FANALYSISWAY AS FAnalysisWay, --分析方法
                                    T2.FVALUE AS TargetValue, --目标值
                                    T2.FUPPERLIMIT AS FUpperLimit, --上限值
                                    T2.FLWERLIMIT AS FLwerLimit, --下限值
                                    0 AS FTestValue, --检验值(定量)
                                    0 AS FTestResult, --检验结果
                                    T2.FTESTWAY AS FTestWayID, --检验方法
                                    T2.FTESTSTANDARD AS FTestStandardID, --检验标准
                                    T2.FTESTINSTRUMENT AS FTestInstrumentID --检验仪器
                                FROM T_QM_INSPECTSOLUTIONENTRY T2
                                LEFT JOIN T_QM_INSPECTITEM T3 ON T3.FINTERID = T2.FINSPECTITEMID
                                WHERE T2.FINTERID = '{Headdata.Rows[0]["FTestWayID"]}'");

                // Both statements run together in one call.
                DataSet dsAll = context.Database.SqlQuery(strBody);
                // Here TestProjectData is the bad-reason list, as in the list methods.
                // TestItemData holds the scheme templates, which the list methods return as
                // TestWayData.
                returnData = new
                {
                    Head = Headdata,
                    TestProjectData = dsAll.Tables[0],
                    TestItemData = dsAll.Tables[1]
                };

                return await Task.Run(() => returnData);
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }


        /// <summary>
        /// 保存过程检验
        /// </summary>
        /// <param name="SData">过程检验数据</param>
        /// <returns>保存结果</returns>
        public async Task<object> SaveProcessInspection(SaveProcessInspection SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                dynamic returnData = new { };
                string retMsg = string.Empty;
                string mySql = string.Empty;
                // Both lists are required. A null list throws when it is counted or iterated
                // inside the transaction, and the save rolls back.
                List<Dictionary<string, object>> testItemData = SData.testItemData;
                List<Dictionary<string, object>> badReasonsData = SData.badReasonsData;
                try
                {
                    // The transaction starts before the code lookup, so every write from the
                    // barcode mark to the flow-card deduction commits or rolls back together.
                    context.Database.BeginTransaction();
                    // An empty FInterID means a new inspection. A fresh GUID becomes its key and
                    // the insert branch below is taken. The key is returned at the end so the
                    // client can send it on later saves.
                    string FInterID = !string.IsNullOrEmpty(SData.FInterID.ToStringEx()) ? SqlEscape(SData.FInterID.ToStringEx()) : Guid.NewGuid().ToString();
                    // The barcode type is resolved again from FCode, with the same lookup
                    // ScanProcessCode uses, to know which barcode table to mark.
                    string strSql = string.Format(@"SELECT FCODE AS FNUMBER, 1 AS FTYPEID, '工序流转卡' AS FTYPENAME FROM T_SFC_FLOWCARDENTRY WHERE FCODE = '{0}'
                                            UNION
                                            SELECT FSNCODE AS FNUMBER, 2 AS FTYPEID, 'SN序列号' AS FTYPENAME FROM T_SFC_BARCODESN WHERE FSNCODE = '{0}'
                                            UNION 
                                            SELECT FTCCODE AS FNUMBER, 3 AS FTYPEID, '周转码' AS FTYPENAME FROM T_SFC_BARCODETC WHERE FTCCODE = '{0}'
                                            UNION 
                                            SELECT FWIPCODE AS FNUMBER, 4 AS FTYPEID, '在制品条码' AS FTYPENAME FROM T_SFC_BARCODEWIP WHERE FWIPCODE = '{0}'", SqlEscape(SData.FCode.ToStringEx()));
                    // The lookup runs inside the transaction and reads the code tables before this
                    // save changes them.
                    DataTable dtBarType = context.Database.SqlQuery(strSql);
                    // A code found in none of the four tables stops the save before any write.
                    if (dtBarType == null || dtBarType.Rows.Count == 0)
                    {
                        throw new O3AppException("该条码不存在或不符合条件，不可检验！!");
                    }
                    // As in ScanProcessCode, only the first matching row decides the type.
                    int codeType = dtBarType.Rows[0]["FTYPEID"].ToInt();
                    string strTableName = "";

                    string fNumber = string.Empty;
                    // Flow-card codes skip the barcode update entirely.
                    if (codeType != 1)
                    {
                        if (codeType == 2)
                        {
                            strTableName = "T_SFC_BARCODESN";
                            fNumber = "FSNCODE";
                        }
                        else if (codeType == 3)
                        {
                            strTableName = "T_SFC_BARCODETC";
                            fNumber = "FTCCODE";
                        }
                        else if (codeType == 4)
                        {
                            strTableName = "T_SFC_BARCODEWIP";
                            fNumber = "FWIPCODE";
                        }
                        // Only scanned barcodes (types 2 to 4) are marked, and only once a result
                        // is given. FISCHECK becomes 1, and FQUALITYSTATUS becomes 0 for a client
                        // result of "0" and 1 for anything else. ScanProcessCode requires FIsCheck
                        // = 0 and FQualityStatus = 0, so a barcode saved with a result can no
                        // longer be scanned for inspection. Flow-card codes (type 1) have no
                        // barcode row to mark.
                        if (!string.IsNullOrEmpty(SData.FTestResult.ToStringEx()))
                        {
                            // For example, FTestResult "0" sets FISCHECK=1 and FQUALITYSTATUS=0,
                            // while "1" sets FQUALITYSTATUS=1.
                            mySql = string.Format(@"UPDATE {0} SET FISCHECK=1,FQUALITYSTATUS={1} WHERE {2}='{3}'", strTableName, SData.FTestResult == "0" ? 0 : 1, fNumber, SqlEscape(SData.FCode.ToStringEx()));
                            // Zero rows updated throws, and the whole save is undone.
                            if (await context.Database.SqlNonQueryAsync(mySql) < 1)
                            {
                                throw new O3AppException("更新条码出错！");
                            }
                        }
                    }
                    // A new inspection has no earlier unaccepted quantity, so its whole
                    // FUnAcceptQty counts as the change.
                    decimal prevUnAcceptQty = 0;
                    // A non-empty key means the inspection exists and is updated rather than
                    // inserted. The same value decided between the sent key and a new GUID above.
                    if (SData.FInterID.ToStringEx() != "")
                    {
                        // The stored FUNACCEPTQTY is read before the header update overwrites it,
                        // and it is the base for the flow-card deduction below.
                        prevUnAcceptQty = context.Database.SqlQueryString(@"SELECT FUNACCEPTQTY FROM T_SFC_PROCESSINPECTION WHERE FINTERID='" + FInterID + "'").ToDecimal();
                        // Status 0 keeps the inspection open while no result is given; any result
                        // sets status 40.
                        int FStatus = string.IsNullOrEmpty(SData.FTestResult.ToStringEx()) ? 0 : 40;
                        // FTESTRESULT is stored as '1' when the client sends "0", as '2' for any
                        // other result, and empty when no result is given. The list queries map '1'
                        // and '2' back to the client's '0' and '1'.
                        mySql = string.Format(@" UPDATE T_SFC_PROCESSINPECTION 
                                   SET FTESTTYPE={0},FCOUNT={1}
                                       ,FQTY={2},FACCEPTQTY={3}
                                       ,FUNACCEPTQTY={4}, FTESTRESULT='{5}'
                                       ,FUNITID='{6}', FSTATUS={7}
                                       ,FCHECKERID='{8}', FCHECKDATE=GETDATE() 
                                   WHERE FINTERID='{9}' ",
                            SData.FTestType.ToInt(), SData.FCount.ToDecimal(), SData.FQty.ToDecimal(), SData.FAcceptQty.ToDecimal(), SData.FUnAcceptQty.ToDecimal(), string.IsNullOrEmpty(SData.FTestResult.ToStringEx()) ? "" : (SData.FTestResult == "0" ? "1" : "2"), SqlEscape(SData.FUnitID.ToStringEx()), FStatus, LoginInfo.UserID, FInterID);
                        // Zero rows updated means the given FInterID does not exist, and the save
                        // rolls back.
                        if (await context.Database.SqlNonQueryAsync(mySql) < 1)
                        {
                            throw new O3AppException("保存出错！");
                        }
                    }
                    else
                    {
                        // A new inspection gets its bill number from CreateBilllNO for the
                        // process-inspection bill type. It also gets FWORKTYPE 2 so the
                        // process-inspection lists pick it up. FCODE is taken from the flow-card
                        // entry rather than the scanned code, because that is the code the lists
                        // join to T_SFC_REPORT on.
                        string fBillNO = CreateBilllNO(context, new { FDate = DateTime.Now }.JsonSerialize(), "SFC_ProcessInpection", "T_SFC_ProcessInpection", "FBILLNO", "", "");
                        // Status follows the same rule as on update: 0 without a result, 40 with
                        // one.
                        int fStatus = string.IsNullOrEmpty(SData.FTestResult.ToStringEx()) ? 0 : 40;
                        string fCode = context.Database.SqlQueryString(@"SELECT FCODE FROM T_SFC_FLOWCARDENTRY WHERE FDETAILID='" + SqlEscape(SData.FFlowCardDetailID.ToStringEx()) + "'").ToStringEx();
                        // FDATE, FCHECKDATE and C_YMD come from DateTime.Now written into quoted
                        // literals, so they use the application server's clock and current culture
                        // format. C_USER and FCHECKERID are the current user.
                        mySql = string.Format(@"INSERT INTO T_SFC_PROCESSINPECTION
                                (FINTERID,FBILLNO,FWORKTYPE,FDATE,FTESTWAYID,FMATERIALID
                                ,FPROCESSID,FFLOWCARDID,FFLOWCARDDETAILID,FCODE,FUNITID
                                ,FTESTTYPE,FQTY,FCOUNT,FAcceptQty,FUNACCEPTQTY,FTESTRESULT
                                ,FSTATUS,FCHECKERID,FCHECKDATE,UID,C_USER,C_YMD,FREPORTID)
                           VALUES('{0}','{1}',{2},'{3}','{4}'
                                ,'{5}','{6}'
                                ,'{7}','{8}'
                                ,'{9}','{10}'
                                ,{11},{12},{13}
                                ,{14},{15},'{16}'
                                ,{17},'{18}','{19}','{20}','{21}','{22}','{23}')",
                            FInterID, fBillNO, 2, DateTime.Now, SqlEscape(SData.FTestWayID.ToStringEx()), SqlEscape(SData.FMaterialID.ToStringEx()),
                            SqlEscape(SData.FProcessID.ToStringEx()), SqlEscape(SData.FFlowCardID.ToStringEx()), SqlEscape(SData.FFlowCardDetailID.ToStringEx()),
                            SqlEscape(fCode), SqlEscape(SData.FUnitID.ToStringEx()), SData.FTestType.ToInt(), SData.FQty.ToDecimal(), SData.FCount.ToDecimal(), SData.FAcceptQty.ToDecimal(), SData.FUnAcceptQty.ToDecimal(), string.IsNullOrEmpty(SData.FTestResult.ToStringEx()) ? "" : (SData.FTestResult == "0" ? "1" : "2"), fStatus, LoginInfo.UserID.ToStringEx(), DateTime.Now,
                            Guid.NewGuid().ToStringEx(), LoginInfo.UserID.ToStringEx(), DateTime.Now, SqlEscape(SData.FReportId.ToStringEx()));
                        // The insert must add exactly one header row, or everything rolls back.
                        if (await context.Database.SqlNonQueryAsync(mySql) < 1)
                        {
                            throw new O3AppException("保存出错！");
                        }
                    }

                    #region 检验项目
                    // Test entries are synced the same way as in SaveFirstInspection. Saved
                    // entries missing from the submission are deleted, and each delete must remove
                    // a row. Quantitative results are then computed from the limits.
                    DataTable dtTestHaveData = context.Database.SqlQuery(@"SELECT
                                                                    FDETAILID,
                                                                    FENTRYID
                                                                    FROM T_SFC_PROCESSINPECTIONENTRY
                                                                    WHERE FINTERID ='" + FInterID + "'");
                    // Existing entries are compared with the submitted FDetailIDs exactly as in
                    // SaveFirstInspection. A new inspection has no entries yet, so nothing is
                    // deleted for it.
                    List<string> delTestList = new List<string>();
                    foreach (DataRow itemDel in dtTestHaveData.Rows)
                    {
                        if (testItemData.Count > 0)
                        {
                            if (testItemData.Where(o => o["FDetailID"].ToStringEx() == itemDel["FDETAILID"].ToStringEx()).ToList().Count < 1)
                            {
                                delTestList.Add(" DELETE FROM T_SFC_PROCESSINPECTIONENTRY WHERE FDETAILID='" + SqlEscape(itemDel["FDETAILID"].ToStringEx()) + "'; ");
                            }
                        }
                        else
                        {
                            delTestList.Add(" DELETE FROM T_SFC_PROCESSINPECTIONENTRY WHERE FDETAILID = '" + SqlEscape(itemDel["FDETAILID"].ToStringEx()) + "'; ");
                        }
                    }
                    if (delTestList.Count > 0)
                    {
                        foreach (string itemSql in delTestList)
                        {
                            if (await context.Database.SqlNonQueryAsync(itemSql) < 1)
                            {
                                throw new O3AppException("保存出错!!");
                            }
                        }
                    }
                    // Template rows sent with an empty FDetailID find no saved row, so they are
                    // inserted under FInterID with fresh GUIDs.
                    foreach (Dictionary<string, object> item in testItemData)
                    {
                        DataTable ODKGXSJTestProject = context.Database.SqlQuery(@"SELECT * FROM T_SFC_PROCESSINPECTIONENTRY 
                                                                            WHERE FINTERID='" + FInterID + @"'
                                                                            AND FDETAILID='" + SqlEscape(item["FDetailID"].ToStringEx()) + @"'");
                        if (ODKGXSJTestProject.Rows.Count > 0)
                        {
                            var updataData = string.Empty;
                            if (item["FAnalysisWay"].ToInt() == 1)//定性
                            {
                                updataData += string.Format(@" ,FQUALTESTVALUE='{0}',FTESTRESULT={1}", SqlEscape(item["FTestValue"].ToStringEx()), item["FTestResult"].ToInt());// FTESTVALUE定性时 0=不合格,1=合格,2=让步
                            }
                            else if (item["FAnalysisWay"].ToInt() == 2)//定量
                            {
                                updataData += string.Format(@" ,FQUANTESTVALUE={0}", item["FTestValue"].ToDecimal());
                                // This is the same inclusive limit test as in SaveFirstInspection.
                                // For example, limits 0.8 and 1.2 give 1 for 1.2 and 2 for 1.21.
                                if (item["FTestValue"].ToDecimal() >= item["FLwerLimit"].ToDecimal() && item["FTestValue"].ToDecimal() <= item["FUpperLimit"].ToDecimal()) //合格
                                {
                                    updataData += @" ,FTESTRESULT=1";
                                }
                                else
                                {
                                    updataData += @" ,FTESTRESULT=2";
                                }
                            }
                            else
                            {
                                updataData += string.Format(@" ,FOTHERTESTVALUE={0},FTESTRESULT={1}", item["FTestValue"].ToDecimal(), item["FTestResult"].ToInt());
                            }
                            // The update touches only the row that matches both the inspection key
                            // and the FDetailID.
                            await context.Database.SqlNonQueryAsync(string.Format(@"
                                                UPDATE T_SFC_PROCESSINPECTIONENTRY 
                                                SET 
                                                FENTRYID={0},FVALUE={1}
                                                ,FUPPERLIMIT={2},FLWERLIMIT={3}
                                                ,FANALYSISWAY='{4}'
                                                {5}
                                                WHERE FINTERID='{6}' AND FDETAILID='{7}'",
                                                item["FEntryID"].ToInt(), item["TargetValue"].ToDecimal(), item["FUpperLimit"].ToDecimal(), item["FLwerLimit"].ToDecimal(), item["FAnalysisWay"].ToInt(), updataData, FInterID, SqlEscape(item["FDetailID"].ToStringEx())));
                        }
                        else
                        {
                            var fDetailID = (Guid.NewGuid()).ToStringEx();
                            var updataData = string.Empty;
                            // The insert first stores the client's result. The statement after it
                            // adds the value and, for quantitative items, the computed result.
                            await context.Database.SqlNonQueryAsync(string.Format(@"
                                                INSERT INTO T_SFC_PROCESSINPECTIONENTRY
                                                (FINTERID,FDETAILID,FENTRYID,FTESTPROJECTID,FTESTWAYID
                                                ,FTESTSTANDARDID,FTESTINSTRUMENTID,FVALUE,FUPPERLIMIT
                                                ,FLWERLIMIT,FTESTRESULT,FANALYSISWAY,UID)
                                                VALUES('{0}','{1}'
                                                ,{2},'{3}'
                                                ,'{4}','{5}'
                                                ,'{6}',{7}
                                                ,{8},{9}
                                                ,{10},{11}
                                                ,'{12}')",
                                                FInterID, fDetailID, item["FEntryID"].ToInt(), SqlEscape(item["FTestProjectID"].ToStringEx()), SqlEscape(item["FTestWayID"].ToStringEx()),
                                                SqlEscape(item["FTestStandardID"].ToStringEx()), SqlEscape(item["FTestInstrumentID"].ToStringEx()), item["TargetValue"].ToDecimal(), item["FUpperLimit"].ToDecimal(),
                                                item["FLwerLimit"].ToDecimal(), item["FTestResult"].ToInt(), item["FAnalysisWay"].ToInt(),
                                                (Guid.NewGuid()).ToStringEx()));
                            if (item["FAnalysisWay"].ToInt() == 1)//定性
                            {
                                updataData += @" FQUALTESTVALUE='" + SqlEscape(item["FTestValue"].ToStringEx()) + "'";
                            }
                            else if (item["FAnalysisWay"].ToInt() == 2)//定量
                            {
                                updataData += string.Format(@" FQUANTESTVALUE={0}", item["FTestValue"].ToDecimal());
                                if (item["FTestValue"].ToDecimal() >= item["FLwerLimit"].ToDecimal() && item["FTestValue"].ToDecimal() <= item["FUpperLimit"].ToDecimal()) //合格
                                {
                                    updataData += string.Format(@" ,FTESTRESULT={0}", 1);
                                }
                                else
                                {
                                    updataData += string.Format(@" ,FTESTRESULT={0}", 2);
                                }
                            }
                            else
                            {
                                updataData += string.Format(@" FOTHERTESTVALUE={0}", item["FTestValue"].ToDecimal());
                            }
                            await context.Database.SqlNonQueryAsync(@"UPDATE T_SFC_PROCESSINPECTIONENTRY SET " + updataData + @"
                                                               WHERE FDETAILID='" + fDetailID + @"'");
                        }
                    }
                    #endregion

                    #region 不良登记
                    // Bad-reason rows are synced the same way: missing ones are deleted, known IDs
                    // are updated, and unknown or empty IDs are inserted with fresh GUIDs.
                    DataTable dtBadHaveData = context.Database.SqlQuery(@"SELECT
                                                                    FDETAILID,
                                                                    FENTRYID
                                                                    FROM T_SFC_PROCESSINPECTIONENTRY1
                                                                    WHERE FINTERID ='" + FInterID + "'");
                    List<string> delBadList = new List<string>();
                    foreach (DataRow itemDel in dtBadHaveData.Rows)
                    {
                        if (badReasonsData.Count > 0)
                        {
                            if (badReasonsData.Where(o => o["FDetailID"].ToStringEx() == itemDel["FDETAILID"].ToStringEx()).ToList().Count < 1)
                            {
                                delBadList.Add(" DELETE FROM T_SFC_PROCESSINPECTIONENTRY1 WHERE FDETAILID='" + SqlEscape(itemDel["FDETAILID"].ToStringEx()) + "'; ");
                            }
                        }
                        else
                        {
                            delBadList.Add(" DELETE FROM T_SFC_PROCESSINPECTIONENTRY1 WHERE FDETAILID = '" + SqlEscape(itemDel["FDETAILID"].ToStringEx()) + "'; ");
                        }
                    }
                    if (delBadList.Count > 0)
                    {
                        foreach (string itemSql in delBadList)
                        {
                            // A delete that removes nothing throws and undoes the whole save.
                            if (await context.Database.SqlNonQueryAsync(itemSql) < 1)
                            {
                                throw new O3AppException("保存出错!!");
                            }
                        }
                    }
                    // Each submitted bad reason is either updated in place or inserted with fresh
                    // GUIDs.
                    foreach (Dictionary<string, object> item in badReasonsData)
                    {
                        DataTable ODKGXSJFault = context.Database.SqlQuery(@"SELECT * FROM T_SFC_PROCESSINPECTIONENTRY1 
                                                                            WHERE FINTERID='" + FInterID + @"'
                                                                            AND FDETAILID='" + SqlEscape(item["FDetailID"].ToStringEx()) + @"'");
                        if (ODKGXSJFault.Rows.Count > 0)
                        {
                            await context.Database.SqlNonQueryAsync(string.Format(@"
                                                UPDATE T_SFC_PROCESSINPECTIONENTRY1 
                                                SET 
                                                FENTRYID={0},FFAULTREASON='{1}'
                                                ,FFAULTQTY={2}
                                                WHERE FINTERID='{3}' AND FDETAILID='{4}'",
                                                item["FEntryID"].ToInt(), SqlEscape(item["FFaultReasonID"].ToStringEx()), item["FFaultQty"].ToDecimal(), FInterID, SqlEscape(item["FDetailID"].ToStringEx())));
                        }
                        else
                        {
                            var fDetailID = (Guid.NewGuid()).ToStringEx();
                            await context.Database.SqlNonQueryAsync(string.Format(@"
                                                INSERT INTO T_SFC_PROCESSINPECTIONENTRY1
                                                (FINTERID,FDETAILID,FENTRYID,FFAULTREASON,FFAULTQTY,UID)
                                                VALUES('{0}','{1}'
                                                ,{2},'{3}'
                                                ,{4},'{5}')",
                                                FInterID, fDetailID, item["FEntryID"].ToInt(), SqlEscape(item["FFaultReasonID"].ToStringEx()),
                                                item["FFaultQty"].ToDecimal(), (Guid.NewGuid()).ToStringEx()));
                        }
                    }
                    #endregion

                    #region 更新流转卡
                    DataTable flowCardEntry = context.Database.SqlQuery(@"SELECT FQUAQTY FROM T_SFC_FLOWCARDENTRY WHERE FDETAILID='" + SqlEscape(SData.FFlowCardDetailID.ToStringEx()) + "'");
                    // The flow-card entry's FQUAQTY is reduced by the change in the unaccepted
                    // quantity since the last save and must not go below zero. For example,
                    // 50 - 3 leaves 47, while 2 - 3 throws and rolls back the whole save, header
                    // and entries included. Rows[0] throws when FFlowCardDetailID matches no
                    // entry, which also ends in a rollback.
                    if (flowCardEntry.Rows[0]["FQUAQTY"].ToDecimal() - (SData.FUnAcceptQty.ToDecimal() - prevUnAcceptQty) >= 0)
                    {
                        // An unaccepted quantity lower than before gives a negative change, which
                        // adds back. For example, previous 5 and now 2 subtracts -3, which raises
                        // FQUAQTY by 3.
                        var updateFlowCardEntry = string.Format(@"UPDATE T_SFC_FLOWCARDENTRY SET FQUAQTY=FQUAQTY-({0}) WHERE FDETAILID='{1}'", SData.FUnAcceptQty.ToDecimal() - prevUnAcceptQty, SqlEscape(SData.FFlowCardDetailID.ToStringEx()));
                        if (await context.Database.SqlNonQueryAsync(updateFlowCardEntry) < 1)
                        {
                            // Zero rows updated throws, even though the entry was read just
                            // before.
                            throw new O3AppException("更新工序流转卡出错!!");
                        }
                    }
                    else
                    {
                        throw new O3AppException("不合格数已超过工序流转卡的合格数，提交失败!!");
                    }
                    #endregion

                    // The commit comes only after the header, the barcode mark, the entries, the
                    // bad reasons and the flow-card deduction have all succeeded.
                    context.Database.CommitTransaction();

                    // ret holds the message, and fInterID holds the escaped key used in this save.
                    returnData = new
                    {
                        ret = "保存成功！",
                        fInterID = FInterID
                    };

                    // fInterID is the key of the saved inspection, which is new when none was
                    // sent, for use on later saves.
                    return await Task.Run(() => returnData);
                }
                catch (Exception ex)
                {
                    // If BeginTransaction itself failed there is nothing to roll back.
                    if (context.Database.CurrentTransaction != null)
                    {
                        context.Database.RollbackTransaction();
                    }
                    // The exception reaches the caller after the rollback.
                    throw ex;
                }
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }
        #endregion

        #region 相关文件

        /// <summary>
        /// 获取相关文件
        /// </summary>
        /// <param name="SData">查询内容</param>
        /// <returns>获取相关文件</returns>
        public async Task<object> GetAssignDocument(GetAssignDocument SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                dynamic returnData = new { };

                string FProcessID = SData.FProcessID.ToStringEx();
                string FItemID = SData.FItemID.ToStringEx();
                string FName = SData.FName.ToStringEx();

                var sqlWhere = string.Empty;
                // An empty name adds no filter. Otherwise the document name must contain the text
                // anywhere, so "plan" matches "control plan v2".
                if (!string.IsNullOrEmpty(FName))
                {
                    sqlWhere += " AND FNAME LIKE '%" + SqlEscape(FName) + "%' ";
                }

                // The value stored under WFMUpload is used as the upload root path, and its last
                // backslash segment becomes the URL folder.
                Hashtable PBCursor = context.PBValue("WFMUpload,C,;");

                // FileServerUrl is read from the parameter table on every call.
                var serverIP = context.Database.SqlQueryString("SELECT FVALUE FROM SYS_DEPARAMETERS WHERE FNUMBER = 'FileServerUrl' ");
                if (serverIP.IsNullOrEmpty())
                {
                    // Without a FileServerUrl parameter, links point at the local machine.
                    serverIP = "http://127.0.0.1";
                }
                var filePath = PBCursor["WFMUpload"].ToStringEx();
                // For example, D:\Upload\WFM gives WFM and links of the form
                // serverIP/WFM/FBILLNO/encoded-name. A path with no backslash is used whole,
                // because LastIndexOf returns -1.
                var fileCut = filePath.Substring(filePath.LastIndexOf("\\") + 1);
                var fileLink = serverIP + "/" + fileCut + "/";
                // File names are URL-encoded as GB2312 bytes. On .NET Core this code page is
                // available only after a code-pages encoding provider is registered; otherwise
                // GetEncoding throws.
                Encoding ed = System.Text.Encoding.GetEncoding("gb2312");
                // Only documents for this product and operation are listed, and only if they have
                // a file name, are not deleted, are already effective (FEFFECTIVEDATE null or not
                // after now) and not expired (FEXPIRYDATE null or later than now). They come
                // newest first. FilePath joins the upload root, bill number and file name with
                // backslashes.
                var sqlSearch = $@"SELECT
                                FINTERID,
                                '{serverIP}' AS ServerIP,
                                '{filePath}' + FBILLNO + '\' + FFILENAME AS FilePath,
                                C_YMD AS FDate,
                                C_USER AS FUploader,
                                FNAME,
                                FBILLNO,
                                FFILENAME,
                                FTYPE,
                                CASE WHEN FTYPE='1' THEN '过程标准文件'
                                     WHEN FTYPE='2' THEN '控制计划'
                                     WHEN FTYPE='3' THEN '异常控制文件'
                                END AS FTypeName
                            FROM T_SFC_WORKFILEMANAGE
                            WHERE FFILENAME !='' AND FDELETED=0 AND FMATERIALID='" + SqlEscape(FItemID) + @"' AND FPROCESSID='" + SqlEscape(FProcessID) + @"'
                            AND (FEFFECTIVEDATE IS NULL OR FEFFECTIVEDATE<=GETDATE()) 
                            AND (FEXPIRYDATE IS NULL OR FEXPIRYDATE > GETDATE()) " + sqlWhere + " ORDER BY C_YMD DESC";
                // Rows come back with the newest upload first.
                DataTable dt = context.Database.SqlQuery(sqlSearch);
                // FileLink is added after the query and filled row by row below, before the table
                // is split by type.
                dt.Columns.Add("FileLink", typeof(string));
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Only the file name is encoded; FBILLNO goes into the link as stored.
                    string finalLink = fileLink + dt.Rows[i]["FBILLNO"]?.ToString() + "/" + HttpUtility.UrlEncode(dt.Rows[i]["FFILENAME"].ToStringEx(), ed);
                    // HttpUtility.UrlEncode turns a space into + and other non-ASCII bytes into
                    // %XX, using the GB2312 byte values for Chinese characters.
                    dt.Rows[i]["FileLink"] = finalLink;
                }

                // Rows are split by FTYPE 1, 2 and 3, and rows of any other type are left out. The
                // Length checks are needed because CopyToDataTable throws when there are no rows.
                returnData = new
                {
                    TechnologyData = dt.Select("FTYPE='1'").Length > 0 ? dt.Select("FTYPE='1'").CopyToDataTable() : new DataTable(),
                    PlanData = dt.Select("FTYPE='2'").Length > 0 ? dt.Select("FTYPE='2'").CopyToDataTable() : new DataTable(),
                    AbnormalData = dt.Select("FTYPE='3'").Length > 0 ? dt.Select("FTYPE='3'").CopyToDataTable() : new DataTable()
                };

                return await Task.Run(() => returnData);
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }

        #endregion

        #region 异常呼叫

        /// <summary>
        /// 获取异常信息
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<object> GetAbnormalCall(GetAbnormalCall SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                dynamic returnData = new { };
                // Page and size count groups here, not alarms.
                int page = SData.Page.ToInt();
                int size = SData.Size.ToInt();
                List<string> resource = SData.Resource.ToStringEx().JsonDeserialize<List<string>>();
                var sqlWhere = string.Empty;
                // The resource filter refers to T2, which is the resource table in both inner
                // queries.
                if (resource != null && resource.Count > 0)
                {
                    sqlWhere += " AND T2.FNUMBER IN ('" + string.Join("','", resource.Select(SqlEscape)) + "') ";
                }
                // This pages by group, not by alarm. XX numbers the groups of open alarms
                // (resource, product, flow-card number, operation) by their latest call time and
                // takes size groups after size*(page-1). X then joins every open alarm of those
                // groups back. For example, page 2 with size 5 returns all alarms of groups 6 to
                // 10. Alarms without a flow card still join their group because a NULL flow-card
                // number is matched to NULL explicitly, while = alone never matches NULL. sqlWhere
                // refers to T2 and is applied on both sides.
                var sqlSearch = string.Format(@"
                                SELECT XX.ROWNO,X.* FROM
                                (
	                                SELECT 
		                                T1.FINTERID,
		                                T2.FNUMBER AS FResourceNo,
		                                T3.FNUMBER AS FProductNumber,
		                                T5.FBILLNO AS FFlowCardBillNO,
		                                T1.FPROCESSID,
		                                T6.FNAME AS FProcessName,
		                                ISNULL(T7.USER_NAME,ISNULL(T8.FNAME,'')) AS FCallName,
		                                T9.FNAME AS FTypeName,
		                                T1.FCALLTIME,
		                                DATEDIFF(MINUTE, T1.FCALLTIME, ISNULL(T1.FRESPONSETIME,GETDATE())) AS FCallTimeLengh,
		                                ISNULL(T10.USER_NAME,ISNULL(T11.FNAME,'')) as FRespondName,
		                                T1.FRESPONSETIME,
		                                T1.FDULESTATUS,
		                                CASE T1.FDULESTATUS WHEN 2 THEN '异常呼叫'
			                                WHEN 3 THEN '处理中'
			                                WHEN 4 THEN '呼叫关闭'
			                                WHEN 5 THEN '处理完成'
		                                END AS FDuleStatusName
	                                FROM T_SFC_ANDONWARNING T1 
	                                LEFT JOIN T_ENG_RESOURCE T2 on T2.FINTERID=T1.FRESOURCEID  --资源
	                                LEFT JOIN T_BD_MATERIAL T3 ON T3.FINTERID=T1.FPRODUCTID  --产品
	                                LEFT JOIN T_SFC_FLOWCARDENTRY T4 ON T4.FDETAILID=T1.FWORKFLOWCARDDETAILID
	                                LEFT JOIN T_SFC_FLOWCARD T5 ON T5.FINTERID=T4.FINTERID  --流转卡
	                                LEFT JOIN T_SFC_PROCESS T6 on T6.FINTERID=T1.FPROCESSID  --工序
	                                LEFT JOIN SYS_LOGINUSER T7 on T7.USER_ID=T1.FCALLID  --呼叫人
	                                LEFT JOIN T_HR_EMPINFO T8 on T8.FINTERID=T1.FCALLID
	                                LEFT JOIN T_AS_WARNINGEVENT T9 on T9.FINTERID=T1.FEVENTID  --呼叫事件
	                                LEFT JOIN SYS_LOGINUSER T10 on T10.USER_ID=T1.FRESPONSEID  --响应人
	                                LEFT JOIN T_HR_EMPINFO T11 on T11.FINTERID=T1.FRESPONSEID  
                                    WHERE T1.FDULESTATUS NOT IN (4,5) {0}
                                ) X
                                INNER JOIN	
                                (	
	                                SELECT TOP {1} A.* FROM
	                                (
		                                SELECT 
			                                ROW_NUMBER() OVER (ORDER BY MAX(T1.FCALLTIME) DESC,T2.FNumber,T3.FNumber,T5.FBillNO,T1.FPROCESSID) AS ROWNO,
			                                T2.FNUMBER AS FResourceNo,
			                                T3.FNUMBER AS FProductNumber,
			                                T5.FBILLNO AS FFlowCardBillNO,
			                                T1.FPROCESSID
			                                FROM T_SFC_ANDONWARNING T1 
			                                LEFT JOIN T_ENG_RESOURCE T2 on T2.FINTERID=T1.FRESOURCEID  --资源
			                                LEFT JOIN T_BD_MATERIAL T3 ON T3.FINTERID=T1.FPRODUCTID  --产品
			                                LEFT JOIN T_SFC_FLOWCARDENTRY T4 ON T4.FDETAILID=T1.FWORKFLOWCARDDETAILID
			                                LEFT JOIN T_SFC_FLOWCARD T5 ON T5.FINTERID=T4.FINTERID  --流转卡
                                         WHERE T1.FDULESTATUS NOT IN (4,5) {2}
                                         GROUP BY T2.FNUMBER,T3.FNUMBER,T5.FBILLNO,T1.FPROCESSID
		                                ) A WHERE ROWNO > {3} ORDER BY A.ROWNO
                                ) XX ON XX.FResourceNo=X.FResourceNo AND XX.FProductNumber=X.FProductNumber 
		                                AND (XX.FFlowCardBillNO=X.FFlowCardBillNO OR (XX.FFlowCardBillNO IS NULL AND X.FFlowCardBillNO IS NULL)) AND XX.FPROCESSID=X.FPROCESSID 
                                ORDER BY XX.ROWNO ", sqlWhere, size, sqlWhere, size * (page - 1));
                // Rows come back ordered by group number, which the grouping loop below relies on.
                DataTable dt = context.Database.SqlQuery(sqlSearch);
                // One entry per group is collected here.
                List<dynamic> listAbnormalCall = new List<dynamic>();
                // groupKey starts empty and ROWNO is never empty, so the first row always opens a
                // group.
                string groupKey = string.Empty;
                foreach (DataRow item in dt.Rows)
                {
                    // Rows arrive ordered by ROWNO, so each group's rows are contiguous and one
                    // entry is emitted at the first row of each group. DataGroup is never empty
                    // because the current row itself matches it.
                    if (groupKey != item["ROWNO"].ToStringEx())
                    {
                        var itemAbnormalCall = new
                        {
                            FResourceNo = item["FResourceNo"].ToStringEx(),
                            FProductNumber = item["FProductNumber"].ToStringEx(),
                            FFlowCardBillNO = item["FFlowCardBillNO"].ToStringEx(),
                            FProcessID = item["FProcessID"].ToStringEx(),
                            FProcessName = item["FProcessName"].ToStringEx(),
                            DataGroup = dt.Select("ROWNO=" + item["ROWNO"].ToStringEx()).CopyToDataTable()
                        };
                        // The group's header fields come from its first row. Its alarms are copied
                        // into DataGroup, where Select compares ROWNO as a number and keeps every
                        // column of the result.
                        listAbnormalCall.Add(itemAbnormalCall);
                    }
                    // The key is updated after every row, so a new entry starts only when ROWNO
                    // changes.
                    groupKey = item["ROWNO"].ToStringEx();
                }
                // Body is the list of groups, and no total count is returned.
                returnData = new
                {
                    Body = listAbnormalCall
                };

                return await Task.Run(() => returnData);
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }

        /// <summary>
        /// 获取异常列表
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<object> GetAbnormalCalls(GetAbnormalCall SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                dynamic returnData = new { };
                // Page and size count individual alarms here. Page 2 with size 15 returns ROWNO 16
                // to 30.
                int page = SData.Page.ToInt();
                int size = SData.Size.ToInt();
                List<string> resource = SData.Resource.ToStringEx().JsonDeserialize<List<string>>();
                var sqlWhere = string.Empty;
                // This is the same T2 resource filter as in GetAbnormalCall. It is spliced into
                // both the count and the page query.
                if (resource != null && resource.Count > 0)
                {
                    sqlWhere += " AND T2.FNUMBER IN ('" + string.Join("','", resource.Select(SqlEscape)) + "') ";
                }
                // This is flat paging by alarm, newest call first. TOTALCOUNT counts open alarms
                // that have a resource row and pass the same resource filter. FCallTimeLengh
                // counts minute boundaries from the call to the response, or to now while
                // unanswered; for example, 08:00 to 08:25 gives 25.
                var sqlSearch = string.Format(@"
                                SELECT  TOP {0} X.ROWNO,X.*,(SELECT COUNT(1) FROM T_SFC_ANDONWARNING T1
                                                    INNER JOIN dbo.T_ENG_RESOURCE T2 ON T1.FRESOURCEID=T2.FINTERID
                                                     WHERE T1.FDULESTATUS NOT IN (4,5) {1}) AS TOTALCOUNT FROM
                                (
	                                SELECT 
		                                T1.FINTERID,ROW_NUMBER() OVER (ORDER BY T1.FCALLTIME DESC, T1.C_YMD DESC) AS ROWNO,
                                        T1.FRESOURCEID as FResourceId,
		                                T2.FNUMBER AS FResourceNo,
		                                T3.FNUMBER AS FProductNumber,
		                                T5.FBILLNO AS FFlowCardBillNO,
		                                T1.FPROCESSID,
		                                T6.FNAME AS FProcessName,
		                                ISNULL(T7.USER_NAME,ISNULL(T8.FNAME,'')) AS FCallName,
		                                T9.FNAME AS FTypeName,
		                                T1.FCALLTIME,
		                                DATEDIFF(MINUTE, T1.FCALLTIME, ISNULL(T1.FRESPONSETIME,GETDATE())) AS FCallTimeLengh,
		                                ISNULL(T10.USER_NAME,ISNULL(T11.FNAME,'')) as FRespondName,
		                                T1.FRESPONSETIME,
		                                T1.FDULESTATUS,
		                                CASE T1.FDULESTATUS WHEN 2 THEN '异常呼叫'
			                                WHEN 3 THEN '处理中'
			                                WHEN 4 THEN '呼叫关闭'
			                                WHEN 5 THEN '处理完成'
		                                END AS FDuleStatusName,
                                        T12.FINTERID AS FReportId
	                                FROM T_SFC_ANDONWARNING T1 
	                                LEFT JOIN T_ENG_RESOURCE T2 on T2.FINTERID=T1.FRESOURCEID  --资源
	                                LEFT JOIN T_BD_MATERIAL T3 ON T3.FINTERID=T1.FPRODUCTID  --产品
	                                LEFT JOIN T_SFC_FLOWCARDENTRY T4 ON T4.FDETAILID=T1.FWORKFLOWCARDDETAILID
	                                LEFT JOIN T_SFC_FLOWCARD T5 ON T5.FINTERID=T4.FINTERID  --流转卡
	                                LEFT JOIN T_SFC_PROCESS T6 on T6.FINTERID=T1.FPROCESSID  --工序
	                                LEFT JOIN SYS_LOGINUSER T7 on T7.USER_ID=T1.FCALLID  --呼叫人
	                                LEFT JOIN T_HR_EMPINFO T8 on T8.FINTERID=T1.FCALLID
	                                LEFT JOIN T_AS_WARNINGEVENT T9 on T9.FINTERID=T1.FEVENTID  --呼叫事件
	                                LEFT JOIN SYS_LOGINUSER T10 on T10.USER_ID=T1.FRESPONSEID  --响应人
	                                LEFT JOIN T_HR_EMPINFO T11 on T11.FINTERID=T1.FRESPONSEID 
                                    LEFT JOIN T_SFC_REPORT T12 ON T1.FREBILLNO=T12.FBILLNO
                                    WHERE T1.FDULESTATUS NOT IN (4,5) {2}
                                ) X WHERE ROWNO > {3}
                                ORDER BY X.ROWNO ", size, sqlWhere, sqlWhere, size * (page - 1));
                DataTable dt = context.Database.SqlQuery(sqlSearch);
                List<dynamic> listAbnormalCall = new List<dynamic>();
                string groupKey = string.Empty;
                // Each row becomes one flat entry, in page order.
                List<dynamic> listTotalCall = new List<dynamic>();
                int count = 0;
                foreach (DataRow item in dt.Rows)
                {
                    // Every row carries the same TOTALCOUNT, so the last row's value is enough. An
                    // empty page leaves Count at 0.
                    count = item["TOTALCOUNT"].ToInt();
                    // The entry includes FResourceId and FReportId, which comes from the report
                    // whose bill number matches FREBILLNO. The grouped variant returns neither.
                    listTotalCall.Add(new
                    {
                        FINTERID = item["FINTERID"].ToStringEx(),
                        FResourceId = item["FResourceId"].ToStringEx(),
                        FResourceNo = item["FResourceNo"].ToStringEx(),
                        FProductNumber = item["FProductNumber"].ToStringEx(),
                        FFlowCardBillNO = item["FFlowCardBillNO"].ToStringEx(),
                        FProcessID = item["FProcessID"].ToStringEx(),
                        FProcessName = item["FProcessName"].ToStringEx(),
                        FCallName = item["FCallName"].ToStringEx(),
                        FTypeName = item["FTypeName"].ToStringEx(),
                        FCALLTIME = item["FCALLTIME"].ToStringEx(),
                        FCallTimeLengh = item["FCallTimeLengh"].ToStringEx(),
                        FRespondName = item["FRespondName"].ToStringEx(),
                        FRESPONSETIME = item["FRESPONSETIME"].ToStringEx(),
                        FDULESTATUS = item["FDULESTATUS"].ToStringEx(),
                        FDuleStatusName = item["FDuleStatusName"].ToStringEx(),
                        FReportId = item["FReportId"].ToStringEx()
                    });
                }
                // Count is the total across pages, while Body holds only this page.
                returnData = new
                {
                    Body = listTotalCall,
                    Count = count
                };

                return await Task.Run(() => returnData);
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }

        /// <summary>
        /// 异常呼叫处理
        /// </summary>
        /// <param name="SData">处理内容</param>
        /// <returns>异常呼叫处理</returns>
        public async Task<string> DoAbnormalCall(DoAbnormalCall SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                string retMsg = string.Empty;
                // DoType is compared as text: "1" responds and "2" closes.
                string doType = SData.DoType.ToStringEx();
                // The chosen action is applied to each listed alarm ID in turn.
                List<string> listFInterID = SData.ListFInterID;

                try
                {
                    // The transaction covers every alarm in the list, so a failure undoes the
                    // updates already made for earlier IDs.
                    context.Database.BeginTransaction();
                    // DoType "1" responds: each listed alarm gets the current user as responder,
                    // the application server's current time, and status 3. The number of rows
                    // updated is not checked.
                    if (doType == "1") //响应
                    {
                        // Status 3 keeps the alarm in the open lists of the three read methods,
                        // which leave out only statuses 4 and 5.
                        for (int i = 0; i < listFInterID.Count; i++)
                        {
                            // DateTime.Now goes into a quoted literal in the server's current
                            // culture format, so the database has to parse that format.
                            await context.Database.SqlNonQueryAsync(
                            string.Format(@"UPDATE T_SFC_ANDONWARNING 
                                                               SET FRESPONSEID='{0}',FRESPONSETIME='{1}'
                                                                   ,FDULESTATUS={2} 
                                                               WHERE FINTERID='{3}'"
                            , LoginInfo.UserID, DateTime.Now, 3, SqlEscape(listFInterID[i].ToStringEx())));
                        }
                    }
                    else if (doType == "2") //关闭
                    {
                        // DoType "2" closes each listed alarm. Any other DoType apart from "1"
                        // writes nothing, but still commits and returns the success message.
                        for (int i = 0; i < listFInterID.Count; i++)
                        {
                            // updateSql gathers the extra SET pieces, each starting with a comma,
                            // and they are appended after FCLOSETIME.
                            string updateSql = string.Empty;
                            // IsDule true marks the alarm handled (status 5) with handler, time
                            // and result. False only closes it (status 4). The handler defaults to
                            // the current user when none is sent.
                            if (SData.IsDule.ToStringEx().ToBoolean())
                            {
                                //处理人默认为空则当前登录人
                                string userID = SData.DuleUserID.ToStringEx().IsNullOrEmpty() ? LoginInfo.UserID : SqlEscape(SData.DuleUserID.ToStringEx());
                                // The handling time is the client's DuleTime. The close and
                                // response times come from the application server's DateTime.Now.
                                updateSql += string.Format(@",FDULEID='{0}',FDULETIME='{1}'
                                        ,FDULERESULT='{2}',FDULESTATUS={3}", userID, SData.DuleTime.ToDateTime(), SqlEscape(SData.DuleResult.ToStringEx()), 5);//处理完成
                            }
                            else
                            {
                                // Without handling, only status 4 is added.
                                updateSql += string.Format(@",FDULESTATUS={0}", 4);
                            }
                            // The alarm is read before the close update, so FRESPONSEID shows its
                            // state from before this call.
                            DataTable abnormalCallBatch = context.Database.SqlQuery(@"SELECT * FROM T_SFC_ANDONWARNING 
                                                                               WHERE FINTERID='" + SqlEscape(listFInterID[i].ToStringEx()) + "'");
                            // When no alarm has this ID, no responder fields are added and the
                            // close statement below updates nothing.
                            if (abnormalCallBatch.Rows.Count > 0)
                            {
                                // An alarm closed without a response also gets the closing user
                                // and time as responder. This applies when its row is found,
                                // before the close statement runs.
                                if (abnormalCallBatch.Rows[0]["FRESPONSEID"].ToStringEx().IsNullOrEmpty())
                                {
                                    // An alarm that was already answered keeps its responder and
                                    // response time.
                                    updateSql += string.Format(@",FRESPONSEID='{0}',FRESPONSETIME='{1}'", LoginInfo.UserID, DateTime.Now);
                                }
                            }
                            // Every closed alarm gets the current user and time as closer, plus
                            // the pieces collected in updateSql.
                            await context.Database.SqlNonQueryAsync(
                            string.Format(@"UPDATE T_SFC_ANDONWARNING SET FCLOSEID='{0}',FCLOSETIME='{1}'
                                                                                             {2} WHERE FINTERID='{3}'", LoginInfo.UserID, DateTime.Now, updateSql, SqlEscape(listFInterID[i])));
                            //1.如果资源设置了呼叫事件且与呼叫单事件一致则:资源工作状态回滚到呼叫开始前
                            DataTable callEvent = context.Database.SqlQuery(@"SELECT A.FRESOURCEID,C.FNUMBER,D.FREPORTID,D.FDATASTATUS FROM T_SFC_ANDONWARNING A
                                                                          LEFT JOIN T_AS_WARNINGEVENT B on B.FINTERID=A.FEVENTID
                                                                          LEFT JOIN T_BAS_ASSISTANTDATAENTRY C ON C.FINTERID = B.FTYPEID
                                                                          LEFT JOIN T_SFC_RESOURCEWORKSTATE D ON A.FRESOURCEID=D.FINTERID
                                                                       WHERE A.FINTERID='" + SqlEscape(listFInterID[i]) + "'");
                            // The restore runs only when the resource's work-state row has
                            // FREPORTID equal to the caller's reportID. A null reportID never
                            // matches, because string.Equals(null) is false.
                            if (callEvent.Rows.Count > 0)
                            {
                                if (callEvent.Rows[0]["FREPORTID"].ToStringEx().Equals(SData.reportID))//获取报工人员工ID相同
                                {
                                    // && binds tighter than ||, so each event number is checked
                                    // with its own state: ES with K, MS with F, OS with L, QS with
                                    // H. Only for these pairs is FDATASTATUS set back to
                                    // FPREDATASTATUS.
                                    if (callEvent.Rows[0]["FNUMBER"].ToStringEx().Equals("ES") && callEvent.Rows[0]["FDATASTATUS"].ToStringEx().Equals("K")
                                    || callEvent.Rows[0]["FNUMBER"].ToStringEx().Equals("MS") && callEvent.Rows[0]["FDATASTATUS"].ToStringEx().Equals("F")
                                    || callEvent.Rows[0]["FNUMBER"].ToStringEx().Equals("OS") && callEvent.Rows[0]["FDATASTATUS"].ToStringEx().Equals("L")
                                    || callEvent.Rows[0]["FNUMBER"].ToStringEx().Equals("QS") && callEvent.Rows[0]["FDATASTATUS"].ToStringEx().Equals("H"))
                                    {
                                        // FDATASTATUS is restored from FPREDATASTATUS on the
                                        // resource's work-state row, whose FINTERID is the alarm's
                                        // FRESOURCEID.
                                        await context.Database.SqlNonQueryAsync(@"UPDATE T_SFC_RESOURCEWORKSTATE SET FDATASTATUS=FPREDATASTATUS 
                                                                                WHERE FINTERID='" + SqlEscape(callEvent.Rows[0]["FRESOURCEID"].ToStringEx()) + "'");
                                    }
                                }
                            }
                        }
                    }

                    // Responses, closes and resource-state restores for all listed alarms commit
                    // together, or all roll back in the catch.
                    context.Database.CommitTransaction();

                    retMsg = "保存成功!!";
                    return await Task.Run(() => retMsg);
                }
                catch (Exception ex)
                {
                    // If BeginTransaction itself failed there is nothing to roll back.
                    if (context.Database.CurrentTransaction != null)
                    {
                        // The rollback covers every alarm processed so far in this call.
                        context.Database.RollbackTransaction();
                    }
                    throw ex;
                }
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }

        /// <summary>
        /// 获取资源最新异常信息
        /// </summary>
        /// <param name="resourceID"></param>
        /// <returns></returns>
        public async Task<List<object>> GetAbnormalCallResource(string resourceID)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                List<object> listAbnormalCall = new List<object>();
                // This returns all open alarms of one resource (status not 4 or 5), newest call
                // first, without paging.
                var sqlSearch = @"
                                SELECT X.* FROM(SELECT 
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
                                            WHERE S.FDULESTATUS NOT IN (4,5)  AND S.FRESOURCEID='" + SqlEscape(resourceID) + @"')X
                                            ORDER BY X.ROWNO";
                // Each open alarm of the resource becomes one entry, in ROWNO order.
                DataTable dt = context.Database.SqlQuery(sqlSearch);
                // Each open alarm row becomes one entry, and a resource ID with no open alarms
                // returns an empty list.
                foreach (DataRow item in dt.Rows)
                {
                    var itemAbnormalCall = new
                    {
                        FINTERID = item["FINTERID"].ToStringEx(),
                        FResourceNo = item["FResourceNo"].ToStringEx(),
                        FProductNumber = item["FProductNumber"].ToStringEx(),
                        FFlowCardBillNO = item["FFlowCardBillNO"].ToStringEx(),
                        FProcessID = item["FProcessID"].ToStringEx(),
                        FProcessName = item["FProcessName"].ToStringEx(),
                        FCallName = item["FCallName"].ToStringEx(),
                        FTypeName = item["FTypeName"].ToStringEx(),
                        FCALLTIME = item["FCALLTIME"].ToStringEx(),
                        FCallTimeLengh = item["FCallTimeLengh"].ToStringEx(),
                        FRespondName = item["FRespondName"].ToStringEx(),
                        FRESPONSETIME = item["FRESPONSETIME"].ToStringEx(),
                        FDULESTATUS = item["FDULESTATUS"].ToStringEx(),
                        FDuleStatusName = item["FDuleStatusName"].ToStringEx()
                    };
                    listAbnormalCall.Add(itemAbnormalCall);
                }

                // The list itself is returned, with no wrapper and no count.
                return await Task.Run(() => listAbnormalCall);
            }
            finally
            {
                if (context != null)
                    context.Dispose();
            }
        }

        #endregion
    }
}
