/*
 * Accepts, deletes and creates two kinds of maintenance order by running hand-built SQL. basicType
 * "1" works on the T_ENG_EPMTWOMANAGE tables and "2" on the T_ENG_WORKORDERMANAGE tables. Each
 * public method opens its own APPServerContext from LoginInfo and branches on basicType.
 * Acceptance and deletion first load the header, refusing a missing one or one whose FORDERSTATUS
 * is already 3, then write between BeginTransaction and CommitTransaction. Request text reaches
 * the SQL through SqlText and numbers through ToDecimal or ToInt. Any other basicType skips all
 * database work.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.Equipment
{
    /// <summary>
    /// 保养维修单据
    /// </summary>
    public partial class RepairOrderRepository : RepositoryBase<BaseEntity>, IRepairOrderRepository
    {
        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(object value)
        {
            // ToStringEx turns the value into text and each single quote is then doubled. For
            // example, O'Neil becomes O''Neil, so inside a '{0}' literal the value ends only at
            // the closing quote the format string supplies.
            return value.ToStringEx().Replace("'", "''");
        }

        /// <summary>
        /// 零件单据验收
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> PartReportAcceptance(UpdatePartReportAcceptance SData)
        {
            // Each call builds a fresh context from the caller's database alias and user ID, and
            // the using block disposes it once the method returns or throws.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Nothing in this method assigns retMsg before the check at the end, so a run that
                // does not throw returns the submit-success text.
                string retMsg = string.Empty;
                DataTable dtResult;
                // Only the first entry, repair[0], is read in both branches; any further entries
                // in the payload are ignored.
                var repair = SData.SData;

                // Rows[0] needs the IsAutoCheck parameter row to exist; with no row the indexer
                // throws before either branch runs.
                var dtAutoCheck = context.Database.SqlQuery("SELECT FVALUE FROM SYS_PARAMETERS WHERE FNUMBER='IsAutoCheck'");
                // The flag is true only for an exact, case-sensitive "Y"; "y" or "Yes" gives
                // false.
                bool isAutoCheck = dtAutoCheck.Rows[0]["FVALUE"].ToStringEx().Equals("Y");
                // basicType is compared as a string, so a numeric 1 and the text "1" select the
                // same case; any other value matches no case and falls through to the success
                // message.
                switch (SData.basicType.ToString())
                {
                    //设备类型点检
                    case "1":
                        // Loads the header by the first row's FInterID so the status can be
                        // checked before anything is written.
                        dtResult = context.Database.SqlQuery(
                        string.Format("SELECT FBILLNO,FORDERSTATUS,FASTARTTIME,FMAINTDATE FROM T_ENG_EPMTWOMANAGE WHERE FINTERID='{0}'",
                                         SqlText(repair[0]["FInterID"])));
                        // Both a null table and an empty result count as "not found" and throw
                        // before any transaction is opened.
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                        {
                            throw new O3AppException("当前单据信息未找到");
                        }
                        // Status 3 is the accepted state that OrderReportAcceptance writes. An
                        // accepted order rejects further line updates with an "already accepted"
                        // error.
                        if (dtResult.Rows[0]["FORDERSTATUS"].ToInt() == 3)
                        {
                            throw new O3AppException("当前单据已验收");
                        }

                        // The transaction starts only after both checks, so a failed check throws
                        // with no transaction begun on this context.
                        context.Database.BeginTransaction();
                        // Looks up the detail line by FDetailID. The line is not required to
                        // belong to the header just checked, because the two IDs come from
                        // separate fields.
                        dtResult = context.Database.SqlQuery(
                            string.Format("SELECT * FROM T_ENG_EPMTWOMANAGEENTRY1 WHERE FDETAILID='{0}'",
                                          SqlText(repair[0]["FDetailID"])));
                        // When no line matches, nothing is updated, yet the transaction is still
                        // committed and success is returned.
                        if (dtResult.Rows.Count > 0)
                        {
                            // FScore goes in unquoted as a decimal, so "4.5" is written as 4.5.
                            // Condition and explanation are quoted text that has passed through
                            // SqlText.
                            await context.Database.SqlNonQueryAsync(
                                string.Format(@"UPDATE T_ENG_EPMTWOMANAGEENTRY1 
                                                                           SET FCONDITION='{0}'
                                                                           ,FSCORE={1}
                                                                           ,FEXPLAIN='{2}'
                                                                           WHERE FDETAILID='{3}'",
                                           SqlText(repair[0]["FCondition"]),
                                           repair[0]["FScore"].ToDecimal(),
                                           SqlText(repair[0]["FExplain"]),
                                           SqlText(repair[0]["FDetailID"])));
                        }
                        // Commits the single line update; the header's FORDERSTATUS is not changed
                        // by this method.
                        context.Database.CommitTransaction();
                        break;
                    //工单类型维修
                    case "2":
                        // The work-order branch does the same checks and update as branch 1, but
                        // against T_ENG_WORKORDERMANAGE and its ENTRY1 table. The header query
                        // here also selects FMAINTTYPE.
                        dtResult = context.Database.SqlQuery(
                        string.Format(@"SELECT FBILLNO,FORDERSTATUS,FASTARTTIME,FMAINTTYPE,FMAINTDATE 
                                                                FROM T_ENG_WORKORDERMANAGE 
                                                                WHERE FINTERID='{0}'",
                                         SqlText(repair[0]["FInterID"])));
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                        {
                            throw new O3AppException("当前单据信息未找到");
                        }
                        // The query returns FORDERSTATUS, and the "FOrderStatus" lookup still
                        // finds it because the DataTable column indexer falls back to a
                        // case-insensitive match.
                        if (dtResult.Rows[0]["FOrderStatus"].ToInt() == 3)
                        {
                            throw new O3AppException("当前单据已验收");
                        }

                        // As in branch 1, the transaction begins only after the existence and
                        // status checks have passed.
                        context.Database.BeginTransaction();
                        // The FDetailID lookup in T_ENG_WORKORDERMANAGEENTRY1 decides whether the
                        // update below runs at all.
                        dtResult = context.Database.SqlQuery(
                            string.Format("SELECT * FROM T_ENG_WORKORDERMANAGEENTRY1 WHERE FDETAILID='{0}'",
                                          SqlText(repair[0]["FDetailID"])));
                        if (dtResult.Rows.Count > 0)
                        {
                            // Writes the same three fields as branch 1: FCONDITION, FSCORE as an
                            // unquoted decimal, and FEXPLAIN.
                            await context.Database.SqlNonQueryAsync(
                                string.Format(@"UPDATE T_ENG_WORKORDERMANAGEENTRY1 
                                                                           SET FCONDITION='{0}'
                                                                           ,FSCORE={1}
                                                                           ,FEXPLAIN='{2}'
                                                                           WHERE FDETAILID='{3}'",
                                           SqlText(repair[0]["FCondition"]),
                                           repair[0]["FScore"].ToDecimal(),
                                           SqlText(repair[0]["FExplain"]),
                                           SqlText(repair[0]["FDetailID"])));
                        }
                        // Commits even when the detail line was missing and no row changed.
                        context.Database.CommitTransaction();
                        break;
                }

                // retMsg is still empty here on every path that reaches this point, so the fixed
                // success text is what the caller receives.
                if (retMsg == "")
                {
                    retMsg = "提交成功";
                }
                return retMsg;
            }
        }

        /// <summary>
        /// 保养维修单据验收
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> OrderReportAcceptance(UpdatePartReportAcceptance SData)
        {
            // Marks a whole order as accepted. The per-line checks above are done by
            // PartReportAcceptance; this method closes the header.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // sqlAdd collects optional SET fragments, each starting with a comma so it can be
                // spliced after the preceding assignment in the UPDATE.
                string retMsg = string.Empty, sqlAdd = string.Empty;
                DataTable dtResult;
                var repair = SData.SData;

                // The same IsAutoCheck read as in PartReportAcceptance; a missing parameter row
                // throws at Rows[0].
                var dtAutoCheck = context.Database.SqlQuery("SELECT FVALUE FROM SYS_PARAMETERS WHERE FNUMBER='IsAutoCheck'");
                bool isAutoCheck = dtAutoCheck.Rows[0]["FVALUE"].ToStringEx().Equals("Y");
                // Only "1" and "2" do any work; other values return the success text without
                // touching the order.
                switch (SData.basicType.ToString())
                {
                    //设备类型保养
                    case "1":
                        // Header existence and status check, done before the transaction starts.
                        dtResult = context.Database.SqlQuery(
                            string.Format(@"SELECT FBILLNO,FORDERSTATUS,FASTARTTIME,FMAINTDATE FROM T_ENG_EPMTWOMANAGE WHERE FINTERID='{0}'",
                                          SqlText(repair[0]["FInterID"])));
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                        {
                            throw new O3AppException("当前单据信息未找到");
                        }
                        // An order already at status 3 cannot be accepted a second time, because
                        // the UPDATE below is the step that sets status 3.
                        if (dtResult.Rows[0]["FOrderStatus"].ToInt() == 3)
                        {
                            throw new O3AppException("当前单据已验收");
                        }

                        // Everything from here to the commit runs inside the transaction opened on
                        // this context.
                        context.Database.BeginTransaction();
                        // Re-reads the header inside the transaction; the UPDATE runs only if it
                        // is still found.
                        dtResult = context.Database.SqlQuery(
                            string.Format("SELECT * FROM T_ENG_EPMTWOMANAGE WHERE FINTERID='{0}'",
                                          SqlText(repair[0]["FInterID"])));
                        if (dtResult.Rows.Count > 0)
                        {
                            // A stop start time is written only when its text parses as a date.
                            // Blank or unparseable input leaves FMACHINESTOPSTART as it was
                            // instead of writing a bad value.
                            if (CheckDateTime.IsDate(repair[0]["FMachineStopStart"].ToStringEx()))
                            {
                                sqlAdd += string.Format(",FMACHINESTOPSTART='{0}'", SqlText(repair[0]["FMachineStopStart"]));
                            }
                            // The stop end time follows the same rule, so either bound can be set
                            // without the other.
                            if (CheckDateTime.IsDate(repair[0]["FMachineStopEnd"].ToStringEx()))
                            {
                                sqlAdd += string.Format(",FMACHINESTOPEND='{0}'", SqlText(repair[0]["FMachineStopEnd"]));
                            }

                            // CalculateMaintTime receives the raw start and end values even when
                            // they failed the date check above. Its result becomes FASTOPTIME, and
                            // whether it is above zero decides FISSTOPMACHINE.
                            decimal stopTime = CheckDateTime.CalculateMaintTime(repair[0]["FMachineStopStart"], repair[0]["FMachineStopEnd"]);
                            // sqlAdd lands right after FFAULTCLEARANCE. The bool stopTime > 0 is
                            // formatted as the text 'True' or 'False', so a stop time of 0 stores
                            // 'False'. FORDERSTATUS=3 marks the order accepted, which later blocks
                            // acceptance and deletion in this file.
                            string sql = string.Format(@"UPDATE T_ENG_EPMTWOMANAGE 
                                                                           SET FFAULTCLEARANCE='{0}'
                                                                           {1}
                                                                           ,FASTOPTIME='{2}'
                                                                           ,FISSTOPMACHINE='{3}'
                                                                           ,FTOTALSCORE={4}
                                                                           ,FSTATUSAFTERMAINT={5}
                                                                           ,FORDERSTATUS=3
                                                                           WHERE FINTERID='{6}'",
                                         SqlText(repair[0]["FFaultClearance"]),
                                         sqlAdd,
                                         stopTime,
                                         stopTime > 0,
                                         repair[0]["FTotalScore"].ToDecimal(),
                                         repair[0]["FStatusAfterMaint"].ToInt(),
                                         SqlText(repair[0]["FInterID"]));
                            // The header update is the only write in this branch; the detail
                            // tables are not touched.
                            await context.Database.SqlNonQueryAsync(sql);
                        }
                        // Commits the acceptance. If the re-read found no row, nothing was written
                        // but the commit and success message still happen.
                        context.Database.CommitTransaction();
                        break;
                    //工单类型维修
                    case "2":
                        // The work-order branch runs the same acceptance flow against
                        // T_ENG_WORKORDERMANAGE.
                        dtResult = context.Database.SqlQuery(
                        string.Format(@"SELECT FBILLNO,FORDERSTATUS,FASTARTTIME,FMAINTTYPE,FMAINTDATE 
                                                                FROM T_ENG_WORKORDERMANAGE 
                                                                WHERE FINTERID='{0}'",
                                         SqlText(repair[0]["FInterID"])));
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                        {
                            throw new O3AppException("当前单据信息未找到");
                        }
                        // Same guard as branch 1: an order already at status 3 is rejected with
                        // "already accepted".
                        if (dtResult.Rows[0]["FOrderStatus"].ToInt() == 3)
                        {
                            throw new O3AppException("当前单据已验收");
                        }

                        context.Database.BeginTransaction();
                        // Re-reads the header by FInterID inside the transaction before building
                        // the update.
                        dtResult = context.Database.SqlQuery(
                            string.Format("SELECT * FROM T_ENG_WORKORDERMANAGE WHERE FINTERID='{0}'",
                                          SqlText(repair[0]["FInterID"])));
                        if (dtResult.Rows.Count > 0)
                        {
                            // Only parseable start and end times are added to sqlAdd, as in branch
                            // 1.
                            if (CheckDateTime.IsDate(repair[0]["FMachineStopStart"].ToStringEx()))
                            {
                                sqlAdd += string.Format(",FMACHINESTOPSTART='{0}'", SqlText(repair[0]["FMachineStopStart"]));
                            }
                            if (CheckDateTime.IsDate(repair[0]["FMachineStopEnd"].ToStringEx()))
                            {
                                sqlAdd += string.Format(",FMACHINESTOPEND='{0}'", SqlText(repair[0]["FMachineStopEnd"]));
                            }

                            // Same stop-time calculation as branch 1; its value fills FASTOPTIME
                            // and decides FISSTOPMACHINE.
                            decimal stopTime = CheckDateTime.CalculateMaintTime(repair[0]["FMachineStopStart"], repair[0]["FMachineStopEnd"]);
                            // This table has no FFAULTCLEARANCE assignment, so FASTOPTIME comes
                            // first and the comma-led sqlAdd fragments follow it. The other
                            // columns, including FORDERSTATUS=3, match branch 1.
                            string SQL = string.Format(@"UPDATE T_ENG_WORKORDERMANAGE 
                                                                           SET FASTOPTIME='{0}'
                                                                           {1}
                                                                           ,FISSTOPMACHINE='{2}'
                                                                           ,FTOTALSCORE={3}
                                                                           ,FSTATUSAFTERMAINT={4}
                                                                           ,FORDERSTATUS=3
                                                                           WHERE FINTERID='{5}'",
                                         stopTime,
                                         sqlAdd,
                                         stopTime > 0,
                                         repair[0]["FTotalScore"].ToDecimal(),
                                         repair[0]["FStatusAfterMaint"].ToInt(),
                                         SqlText(repair[0]["FInterID"]));
                            // Executes the header update that sets status 3 on the work order.
                            await context.Database.SqlNonQueryAsync(SQL);
                        }
                        // Commits the work-order acceptance.
                        context.Database.CommitTransaction();
                        break;
                }

                // retMsg is never set in this method, so the caller always receives the fixed
                // success text here.
                if (retMsg == "")
                {
                    retMsg = "提交成功";
                }
                return retMsg;
            }
        }

        /// <summary>
        /// 删除单据体及备品备件
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> DelBodyAndSparePart(DeleteBill SData)
        {
            // Deletes one detail line (ENTRY1) together with the ENTRY2 rows tied to it. SData.fID
            // is a detail ID, not a header ID.
            string retMsg;
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                retMsg = string.Empty;
                string sqlAdd = string.Empty;
                DataTable dtResult;
                // As in the other methods, only "1" and "2" do any work.
                switch (SData.basicType.ToString())
                {
                    //设备类型点检
                    case "1":
                        // Here the transaction is opened before the existence and status checks,
                        // so those reads run inside it.
                        context.Database.BeginTransaction();
                        // Finds the header through the detail line. The WHERE filter on S2 drops
                        // headers that have no matching detail, so an unknown fID returns no rows
                        // and throws "not found".
                        dtResult = context.Database.SqlQuery
                            (@"SELECT 
                                                                  S.FBILLNO,
                                                                  S.FORDERSTATUS
                                                                  FROM T_ENG_EPMTWOMANAGE S
                                                                  LEFT JOIN T_ENG_EPMTWOMANAGEENTRY1 S2 ON S2.FINTERID=S.FINTERID
                                                                  WHERE S2.FDETAILID='" + SqlText(SData.fID) + "'");
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                        {
                            throw new O3AppException("删除失败，当前单据信息未找到");
                        }
                        // A detail line under an accepted header (status 3) cannot be deleted.
                        if (dtResult.Rows[0]["FOrderStatus"].ToInt() == 3)
                        {
                            throw new O3AppException("删除失败，当前单据已验收");
                        }

                        //删除子单据
                        await context.Database.SqlNonQueryAsync
                            ($@"DELETE S
                                                     FROM T_ENG_EPMTWOMANAGEENTRY2 S
                                                     LEFT JOIN T_ENG_EPMTWOMANAGEENTRY1 S2 ON S2.FINTERID=S.FINTERID AND S2.FMACHINEPARTID=S.FMACHINEPARTID
                                                     WHERE S2.FDETAILID='" + SqlText(SData.fID) + "'");
                        //删除单据体
                        await context.Database.SqlNonQueryAsync
                            ($@"DELETE S
                                                                       FROM T_ENG_EPMTWOMANAGEENTRY1 S
                                                                       WHERE S.FDETAILID='" + SqlText(SData.fID) + "'");
                        // ENTRY2 rows matching the line's FINTERID and FMACHINEPARTID are deleted
                        // before the ENTRY1 line itself. That order is required because the ENTRY2
                        // delete finds its rows through the join to the ENTRY1 line.
                        context.Database.CommitTransaction();
                        break;
                    //工单类型维修
                    case "2":
                        // Same flow for work orders, using T_ENG_WORKORDERMANAGEENTRY1 and ENTRY2.
                        context.Database.BeginTransaction();
                        // The header is found through the detail line's FDETAILID; no matching
                        // line means the delete is refused.
                        dtResult = context.Database.SqlQuery
                            (@"SELECT 
                                                                  S.FBILLNO,
                                                                  S.FORDERSTATUS 
                                                                  FROM T_ENG_WORKORDERMANAGE S
                                                                  LEFT JOIN T_ENG_WORKORDERMANAGEENTRY1 S2 ON S2.FINTERID=S.FINTERID
                                                                  WHERE S2.FDETAILID='" + SqlText(SData.fID) + "'");
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                        {
                            throw new O3AppException("删除失败，当前单据信息未找到");
                        }
                        // Refuses to delete a line from an accepted work order.
                        if (dtResult.Rows[0]["FOrderStatus"].ToInt() == 3)
                        {
                            throw new O3AppException("删除失败，当前单据已验收");
                        }

                        //删除子单据
                        await context.Database.SqlNonQueryAsync
                            ($@"DELETE S
                                                   FROM T_ENG_WORKORDERMANAGEENTRY2 S
                                                   LEFT JOIN T_ENG_WORKORDERMANAGEENTRY1 S2 ON S2.FINTERID=S.FINTERID AND S2.FMACHINEPARTID=S.FMACHINEPARTID
                                                   WHERE S2.FDETAILID='" + SqlText(SData.fID) + "'");
                        //删除单据体
                        await context.Database.SqlNonQueryAsync
                            ($@"DELETE S
                                                                       FROM T_ENG_WORKORDERMANAGEENTRY1 S
                                                                       WHERE S.FDETAILID='" + SqlText(SData.fID) + "'");
                        // Commits after the ENTRY2 delete and then the ENTRY1 delete, the same
                        // order and reason as in branch 1.
                        context.Database.CommitTransaction();
                        break;
                }

                if (retMsg == "")
                {
                    retMsg = "删除成功";
                }
                // retMsg is always empty up to here, so a run that does not throw returns the
                // delete-success text.
                return await Task.Run(() => retMsg);
            }
        }

        /// <summary>
        /// 保养维修对象删除
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> DelOrderService(DeleteBill SData)
        {
            // Deletes an entire order. Here fID is the header's FINTERID, and every entry table is
            // cleared by that same ID.
            string retMsg;
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                retMsg = string.Empty;
                string sqlAdd = string.Empty;
                DataTable dtResult;
                switch (SData.basicType.ToString())
                {
                    //设备类型点检
                    case "1":
                        // The transaction is begun before the header lookup, as in
                        // DelBodyAndSparePart.
                        context.Database.BeginTransaction();
                        // Looks up the header directly by FINTERID, with no join.
                        dtResult = context.Database.SqlQuery
                            (@"SELECT 
                                                                  S.FBILLNO,
                                                                  S.FORDERSTATUS
                                                                  FROM T_ENG_EPMTWOMANAGE S
                                                                  WHERE S.FINTERID='" + SqlText(SData.fID) + "'");
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                        {
                            throw new O3AppException("删除失败，当前单据信息未找到");
                        }
                        // An accepted order (status 3) cannot be deleted.
                        if (dtResult.Rows[0]["FOrderStatus"].ToInt() == 3)
                        {
                            throw new O3AppException("删除失败，当前单据已验收");
                        }

                        //删除订单的相关数据
                        await context.Database.SqlNonQueryAsync
                            ($@"DELETE S FROM T_ENG_EPMTWOMANAGE S WHERE S.FINTERID='" + SqlText(SData.fID) + @"'
                                                                       DELETE S FROM T_ENG_EPMTWOMANAGEENTRY1 S WHERE S.FINTERID='" + SqlText(SData.fID) + @"'
                                                                       DELETE S FROM T_ENG_EPMTWOMANAGEENTRY2 S WHERE S.FINTERID='" + SqlText(SData.fID) + @"'
                                                                       DELETE S FROM T_ENG_EPMTWOMANAGEENTRY3 S WHERE S.FINTERID='" + SqlText(SData.fID) + @"'
                                                                       DELETE S FROM T_ENG_EPMTWOMANAGEENTRY4 S WHERE S.FINTERID='" + SqlText(SData.fID) + "'");
                        // One batch removes the header and ENTRY1 to ENTRY4. Each statement
                        // filters its own table by FINTERID, so the order of the statements within
                        // the batch does not affect which rows go.
                        context.Database.CommitTransaction();
                        break;
                    //工单类型维修
                    case "2":
                        // The work-order branch clears a different set of tables: the header plus
                        // ENTRY1, 2, 4, 5 and 7, with no ENTRY3 or ENTRY6.
                        context.Database.BeginTransaction();
                        dtResult = context.Database.SqlQuery
                            (@"SELECT 
                                                                  S.FBILLNO,
                                                                  S.FORDERSTATUS 
                                                                  FROM T_ENG_WORKORDERMANAGE S
                                                                  WHERE S.FINTERID='" + SqlText(SData.fID) + "'");
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                        {
                            throw new O3AppException("删除失败，当前单据信息未找到");
                        }
                        // Same accepted-order guard as branch 1.
                        if (dtResult.Rows[0]["FOrderStatus"].ToInt() == 3)
                        {
                            throw new O3AppException("删除失败，当前单据已验收");
                        }

                        //删除订单的相关数据
                        await context.Database.SqlNonQueryAsync
                            ($@"DELETE S FROM T_ENG_WORKORDERMANAGE S WHERE S.FINTERID='" + SqlText(SData.fID) + @"'
                                                                       DELETE S FROM T_ENG_WORKORDERMANAGEENTRY1 S WHERE S.FINTERID='" + SqlText(SData.fID) + @"'
                                                                       DELETE S FROM T_ENG_WORKORDERMANAGEENTRY2 S WHERE S.FINTERID='" + SqlText(SData.fID) + @"'
                                                                       DELETE S FROM T_ENG_WORKORDERMANAGEENTRY4 S WHERE S.FINTERID='" + SqlText(SData.fID) + @"'
                                                                       DELETE S FROM T_ENG_WORKORDERMANAGEENTRY5 S WHERE S.FINTERID='" + SqlText(SData.fID) + @"'
                                                                       DELETE S FROM T_ENG_WORKORDERMANAGEENTRY7 S WHERE S.FINTERID='" + SqlText(SData.fID) + "'");
                        // Commits the batched delete.
                        context.Database.CommitTransaction();
                        break;
                }

                if (retMsg == "")
                {
                    retMsg = "删除成功";
                }
                // Returns the delete-success text whenever no exception was thrown.
                return await Task.Run(() => retMsg);
            }
        }

        /// <summary>
        /// 创建保养维修单据
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> CreateOrder(CreateOrder SData)
        {
            // Inserts a new order header and returns its generated bill number to the caller.
            string retMsg;
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                retMsg = string.Empty;
                string sqlAdd = string.Empty;
                // billNO stays empty when basicType is neither "1" nor "2", and that empty string
                // is what gets returned.
                string billNO = string.Empty;
                var repair = SData.repair;
                switch (SData.basicType.ToString())
                {
                    //设备类型点保养
                    case "1":
                        // The transaction begins before CreateBilllNO, so numbering and the insert
                        // share this context. The call receives a JSON payload carrying the
                        // current time under Date, plus the rule key, table and column names.
                        context.Database.BeginTransaction();
                        //生成单据编号
                        billNO = CreateBilllNO(context, JsonOperator.JsonSerialize(new { Date = DateTime.Now }), "ENG_EPMTWOMANAGE", "T_ENG_EPMTWOMANAGE", "FBILLNO", "", "");
                        // The header is inserted with FORDERSTATUS 1, so it can be accepted and
                        // deleted later. FINTERID and UID each get their own new GUID. The
                        // request's FConditionResume, FReasonResume and FMaintManID fill
                        // FCASESKETCH, FCAUSESKETCH and FREPAIRLEADER. FPRIORITY goes in unquoted
                        // as an int, and the accident fields are included here.
                        await context.Database.SqlNonQueryAsync
                            (string.Format(@"INSERT INTO T_ENG_EPMTWOMANAGE
                                                                        (FORDERSTATUS,FORDERTYPE,FORDERFROM,FNAME,FMAINTDATE,FMACHINEID,FPRIORITY
                                                                        ,FREPAIRBYSELF,FISSTOPMACHINE,FCASESKETCH,FCAUSESKETCH,FREPAIRLEADER,FACCIDENTDATE
                                                                        ,FAPPLYFORDATE,FACCIDENTTYPE,FFAULTDEGREE,FINTERID,FBILLNO,UID) 
                                                                        VALUES({0},{1},{2},'{3}','{4}'
                                                                        ,'{5}',{6}
                                                                        ,'{7}','{8}'
                                                                        ,'{9}','{10}'
                                                                        ,'{11}','{12}'
                                                                        ,'{13}','{14}'
                                                                        ,'{15}','{16}'
                                                                        ,'{17}','{18}')",
                                                        1, 2, 5, SqlText(repair[0]["FName"]),
                                                        SqlText(repair[0]["FMaintDate"]), SqlText(repair[0]["FMachineID"]), repair[0]["FPriority"].ToInt(),
                                                        SqlText(repair[0]["FRepairBySelf"]), SqlText(repair[0]["FIsStopMachine"]), SqlText(repair[0]["FConditionResume"]),
                                                        SqlText(repair[0]["FReasonResume"]), SqlText(repair[0]["FMaintManID"]), SqlText(repair[0]["FAccidentDate"]), SqlText(repair[0]["FApplyForDate"]),
                                                        SqlText(repair[0]["FAccidentType"]), SqlText(repair[0]["FFaultDegree"]), Guid.NewGuid().ToStringEx(), billNO, Guid.NewGuid().ToStringEx()));
                        // Commits the numbering and the insert together.
                        context.Database.CommitTransaction();
                        break;
                    //工单类型维修
                    case "2":
                        // For work orders the payload key is CreateDate rather than Date, and the
                        // rule key is ENG_WorkOrderManage.
                        context.Database.BeginTransaction();
                        //生成单据编号
                        billNO = CreateBilllNO(context, JsonOperator.JsonSerialize(new { CreateDate = DateTime.Now }), "ENG_WorkOrderManage", "T_ENG_WORKORDERMANAGE", "FBILLNO", "", "");
                        // FORDERFROM is 1 here instead of 5. The resume fields map to columns of
                        // the same name, and there are no accident columns.
                        await context.Database.SqlNonQueryAsync
                            (string.Format(@"INSERT INTO T_ENG_WORKORDERMANAGE
                                                                        (FORDERSTATUS,FORDERTYPE,FORDERFROM,FNAME,FMAINTDATE,FMACHINEID,FPRIORITY
                                                                        ,FREPAIRBYSELF,FISSTOPMACHINE,FCONDITIONRESUME,FREASONRESUME,FREPAIRLEADER
                                                                        ,FINTERID,FBILLNO,UID) 
                                                                        VALUES({0},{1},{2},'{3}','{4}'
                                                                        ,'{5}',{6}
                                                                        ,'{7}','{8}'
                                                                        ,'{9}','{10}'
                                                                        ,'{11}','{12}'
                                                                        ,'{13}','{14}')",
                                                        1, 2, 1, SqlText(repair[0]["FName"]),
                                                        SqlText(repair[0]["FMaintDate"]), SqlText(repair[0]["FMachineID"]), repair[0]["FPriority"].ToInt(),
                                                        SqlText(repair[0]["FRepairBySelf"]), SqlText(repair[0]["FIsStopMachine"]), SqlText(repair[0]["FConditionResume"]),
                                                        SqlText(repair[0]["FReasonResume"]), SqlText(repair[0]["FMaintManID"]), Guid.NewGuid().ToStringEx(), billNO, Guid.NewGuid().ToStringEx()));
                        context.Database.CommitTransaction();
                        break;
                }

                // The caller receives the bill number rather than a success message; it is empty
                // only when no branch ran.
                retMsg = billNO;
                return await Task.Run(() => retMsg);
            }
        }
    }
}
