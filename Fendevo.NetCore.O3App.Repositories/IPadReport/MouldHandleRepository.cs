/*
 * Builds raw SQL text for the mould and jig table T_ENG_MOULDANDJIG and the report entry table
 * T_SFC_REPORTENTRY4, then runs it through the context's database. It reads the moulds still
 * mounted on one step of a work report, sets mould status in bulk either from a list of IDs or
 * from every mould a report used, and moves a report's output quantity from remaining life into
 * used life. Every string value is passed through Quote before being spliced into the SQL. The
 * update methods replace any failure with an O3AppException carrying code 500, while the read
 * rethrows the caught exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;

namespace Fendevo.NetCore.O3App.Repositories.IPadReport
{
    public static class MouldHandleRepository
    {
        /// <summary>
        /// 获取已经领用的模具、治具
        /// </summary>
        /// <param name="context"></param>
        /// <param name="reportID">报工单ID</param>
        /// <param name="fCode">工序代码</param>
        /// <returns></returns>
        public static List<MouldInfo> GetMouldInfos(APPServerContext context, string reportID, string fCode)
        {
            try
            {
                // Matches entries to moulds on FMOULDID and keeps only rows whose FDOWNTIME is
                // still null, meaning the mould has not been taken down, oldest mount first.
                // Because of the LEFT JOIN, an entry whose mould ID has no matching mould row
                // still comes back, with null mould fields. NOLOCK lets the read see uncommitted
                // rows.
                string sql = string.Format(@"
                                 SELECT 
			                        S1.FINTERID
		                           ,S1.FNUMBER
		                           ,S1.FNAME
		                           ,S.FUPTIME AS FSTARTTIME
		                           ,S.FDOWNTIME AS FENDTIME
		                         FROM T_SFC_REPORTENTRY4(NOLOCK) S
		                         LEFT JOIN T_ENG_MOULDANDJIG(NOLOCK) S1 ON S1.FINTERID=S.FMOULDID
		                         WHERE S.FINTERID='{0}' AND S.FCode='{1}' AND FDOWNTIME IS NULL
		                         ORDER BY S.FUPTIME ASC ", Quote(reportID), Quote(fCode));
                return context.Database.SqlQuery<MouldInfo>(sql);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 批量更新模具或者治具状态
        /// </summary>
        /// <param name="context"></param>
        /// <param name="mouldStatus">模具状态定义：15:报修|20:在库使用|30:维修中|50:正在报废 60:已报废</param>
        /// <param name="mouldData">模具ID列表</param>
        /// <returns></returns>
        public static async Task UpdateMouldStatus(APPServerContext context, string mouldStatus, List<Basic> mouldData)
        {
            try
            {
                // Each FID is quoted and the IDs are joined with ',' inside the outer quotes, so
                // the IDs A and B produce IN ('A','B'). A null list throws inside Select, and that
                // surfaces as the O3AppException below.
                var sql = string.Format(" UPDATE T_ENG_MOULDANDJIG SET FMOULDSTATUS='" + Quote(mouldStatus) + "' WHERE FINTERID IN ('" + string.Join("','", mouldData.Select(o => Quote(o.FID)).ToList()) + "')");
                await context.Database.SqlNonQueryAsync(sql);
            }
            catch
            {
                // The original exception is dropped, so callers see only this message and code
                // 500.
                throw new O3AppException("更新模治具状态失败!", 500);
            }
        }

        /// <summary>
        /// 根据报工单
        /// </summary>
        /// <param name="context"></param>
        /// <param name="mouldStatus">模具状态定义：15:报修|20:在库使用|30:维修中|50:正在报废 60:已报废</param>
        /// <param name="reportId"></param>
        /// <returns></returns>
        public static async Task UpdateMouldStatusByReport(APPServerContext context, string mouldStatus, string reportId)
        {
            try
            {
                // Unlike GetMouldInfos, this ignores the step code and FDOWNTIME and takes every
                // mould ever mounted on the report, which is any entry with FUPTIME set.
                var sql = string.Format(" UPDATE T_ENG_MOULDANDJIG SET FMOULDSTATUS='" + Quote(mouldStatus) + "' WHERE FINTERID IN (SELECT DISTINCT FMOULDID FROM T_SFC_REPORTENTRY4 WHERE FINTERID='" + Quote(reportId) + "' AND FUPTIME IS NOT NULL )");
                await context.Database.SqlNonQueryAsync(sql);
            }
            catch
            {
                throw new O3AppException("更新模治具状态失败!", 500);
            }
        }

        /// <summary>
        /// 根据报工单，工序更新模具/治具使用寿命
        /// </summary>
        /// <param name="context"></param>
        /// <param name="reportClass">报工单对象</param>
        /// <param name="reportId">报工单ID</param>
        /// <param name="fCode">工序代码</param>
        /// <returns></returns>
        public static async Task UpdateMouldByReport(APPServerContext context, ReportClass reportClass, string reportId, string fCode)
        {
            try
            {
                // Usage is (good + bad quantity) times FNUMOFPOINTS, with 0 points counted as 1.
                // For example, 8 good, 2 bad and 4 points moves 40 from FREMAINLIFE to
                // FCOLUSELIFE, and with 0 points it moves 10. Only moulds listed for this report
                // and step are changed.
                var sql = string.Format($@" UPDATE dbo.T_ENG_MOULDANDJIG
                                                SET FREMAINLIFE = FREMAINLIFE - {reportClass.FPassQty + reportClass.FBadQty} * (CASE FNUMOFPOINTS
                                                                                     WHEN 0 THEN
                                                                                         1
                                                                                     ELSE
                                                                                         FNUMOFPOINTS
                                                                                 END
                                                                                ),
                                                    FCOLUSELIFE = FCOLUSELIFE +{reportClass.FPassQty + reportClass.FBadQty} * (CASE FNUMOFPOINTS
                                                                                     WHEN 0 THEN
                                                                                         1
                                                                                     ELSE
                                                                                         FNUMOFPOINTS
                                                                                 END
                                                                                )
                                                WHERE FINTERID IN
                                                      (
                                                          SELECT FMOULDID FROM dbo.T_SFC_REPORTENTRY4 WHERE FINTERID = '{Quote(reportId)}' AND FCODE = '{Quote(fCode)}'
                                                      );");
                await context.Database.SqlNonQueryAsync(sql);
            }
            catch
            {
                throw new O3AppException("更新模治具使用寿命失败!", 500);
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string Quote(string value)
        {
            // Doubles each single quote so the value stays inside a SQL string literal, and a null
            // input returns null.
            return value?.Replace("'", "''");
        }
    }
}
