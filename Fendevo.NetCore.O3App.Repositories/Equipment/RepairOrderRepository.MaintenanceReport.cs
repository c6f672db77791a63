/*
 * Records a maintenance report for one work-order line, taken from the first row of SData.repair,
 * either on a repair work order (basicType 1, the T_ENG_EPMTWOMANAGE tables) or on a
 * maintenance-plan work order (basicType 2, the T_ENG_WORKORDERMANAGE tables). Each branch reads
 * the order header and rejects a missing order or one at status 3. It then opens a transaction,
 * moves the header status forward from the reported line's status and the IsAutoCheck parameter,
 * and writes the line. After that it replaces the line's spare-part and staff child rows. The plan
 * branch can also advance the linked equipment task schedule. One APPServerContext serves both
 * branches and is disposed in finally.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.Equipment
{
    public partial class RepairOrderRepository : RepositoryBase<BaseEntity>, IRepairOrderRepository
    {
        /// <summary>
        /// SData supplies basicType, the repair rows (only repair[0] is read), the spareParts rows
        /// and the empData rows, all read through string keys. Any basicType other than 1 or 2
        /// makes no database change and still returns the success text.
        /// </summary>
        public async Task<string> MaintenanceReport(UpdateMaintenanceReport SData)
        {
            // The context is opened for the logged-in user's database alias and user id. The
            // finally block disposes it on every exit, including the O3AppException throws.
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                string retMsg = string.Empty;
                string detailID = string.Empty;
                string startTime = string.Empty;
                string maintDate = string.Empty;
                // Header status set when the reported line is the last open one: 3 when auto-check
                // is on, otherwise 2.
                int FORDERSTATUS = 0;
                // Only the plan branch fills this list. It holds schedule UPDATE statements that
                // run together as one batch, joined with semicolons, before the commit.
                List<string> sqlList = new List<string>();
                // Holds the FRELATIONID values of child rows about to be deleted. Because each
                // lookup filters on a single FRELATIONID, it has at most one distinct value.
                List<string> idList = new List<string>();
                var repair = SData.repair;
                var spareParts = SData.spareParts;
                var empData = SData.empData;
                // A 1-based FENTRYID counter for child rows. It is reset to 1 before each child
                // table, so spare-part rows and staff rows are each numbered 1..n on their own.
                int entryID = 1;
                #region 检查是否自动验收
                // Rows[0] requires the IsAutoCheck parameter row to exist. If the row is absent,
                // the call throws before any write.
                DataTable dtResult = context.Database.SqlQuery("SELECT FVALUE FROM SYS_PARAMETERS WHERE FNUMBER='IsAutoCheck'");
                // Only the exact value "Y" turns on auto-check. "y", empty or any other value
                // leaves finished orders at status 2.
                bool isAutoCheck = dtResult.Rows[0]["FVALUE"].ToStringEx().Equals("Y");
                #endregion

                #region 维修工单
                // Repair work orders are handled only when basicType's text is "1". The plan
                // switch below handles "2", so at most one branch runs.
                switch (SData.basicType.ToString())
                {
                    case "1":
                        // The header is found by the reported line's FInterID. FASTARTTIME is read
                        // so that an existing start time is kept and is used for the cost
                        // calculation.
                        dtResult = context.Database.SqlQuery($"SELECT FBILLNO,FORDERSTATUS,FASTARTTIME,FMAINTDATE FROM T_ENG_EPMTWOMANAGE WHERE FINTERID='{SqlText(repair[0]["FInterID"])}'");
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                            throw new O3AppException("当前单据信息未找到");

                        // Status 3 counts as accepted. Such an order rejects any further report
                        // before the transaction starts.
                        if (dtResult.Rows[0]["FORDERSTATUS"].ToInt() == 3)
                            throw new O3AppException("当前单据已验收");

                        startTime = dtResult.Rows[0]["FAStartTime"].ToStringEx();
                        maintDate = dtResult.Rows[0]["FMaintDate"].ToStringEx();
                        // The transaction starts only after the existence and status checks, so
                        // those rejections happen before any write.
                        context.Database.BeginTransaction();

                        // If the header has no start time, the current time stands in. It is
                        // written back for status "1" and used as the start for status "2".
                        if (startTime.IsNullOrEmpty())
                            startTime = DateTime.Now.ToString();
                        // The client sends the line status. "1" marks the header as started, and
                        // "2" means the line is finished. Any other value leaves the header
                        // unchanged, but the line and child rows are still written below.
                        switch (repair[0]["FOrderStatus"].ToStringEx())
                        {
                            case "1":
                                await context.Database.SqlNonQueryAsync(@$"UPDATE T_ENG_EPMTWOMANAGE 
                                                                            SET FASTARTTIME='{startTime.ToDateTime()}',FSTATUSAFTERMAINT=2,FORDERSTATUS=1
                                                                            WHERE FINTERID='{SqlText(repair[0]["FInterID"])}'");
                                break;
                            case "2":
                                // The check looks for other lines of this order that are not yet
                                // at status 2. The reported line is excluded because its own new
                                // status is written only after this check.
                                DataTable openLines = context.Database.SqlQuery($"SELECT FDETAILID FROM T_ENG_EPMTWOMANAGEENTRY1 WHERE FORDERSTATUS<>2 AND FINTERID='{SqlText(repair[0]["FInterID"])}' AND FDETAILID<>'{SqlText(repair[0]["FDetailID"])}'");
                                // With no other open line, finishing this one closes the header.
                                // It gets an end time, a labour cost and status 2 or 3.
                                if (openLines.Rows.Count < 1)
                                {
                                    // The cost is in minutes, from the start time to now. For
                                    // example, a start of 08:00 and a report at 09:30 give 90;
                                    // TotalMinutes keeps fractions such as 90.5.
                                    TimeSpan FAMANUALCOST = DateTime.Now - startTime.ToDateTime().Value;
                                    decimal FMAMIN = FAMANUALCOST.TotalMinutes.ToDecimal();
                                    if (isAutoCheck)
                                    {
                                        FORDERSTATUS = 3;
                                    }
                                    else
                                    {
                                        FORDERSTATUS = 2;
                                    }
                                    await context.Database.SqlNonQueryAsync(@$"UPDATE T_ENG_EPMTWOMANAGE 
                                                                            SET FAENDTIME='{DateTime.Now}',FAMANUALCOST={FMAMIN},FSTATUSAFTERMAINT=0,
                                                                            FORDERSTATUS={FORDERSTATUS}
                                                                            WHERE FINTERID='{SqlText(repair[0]["FInterID"])}'");
                                }
                                else
                                {
                                    // While other lines are still open, the header stays at status
                                    // 1 with FSTATUSAFTERMAINT 2.
                                    await context.Database.SqlNonQueryAsync($@"UPDATE T_ENG_EPMTWOMANAGE 
                                                                            SET FSTATUSAFTERMAINT=2,
                                                                            FORDERSTATUS=1
                                                                            WHERE FINTERID='{SqlText(repair[0]["FInterID"])}'");
                                }

                                break;
                            default:
                                break;
                        }
                        string FMaintManID = string.Empty;
                        // A line created on the client has no database row yet. It is inserted
                        // with a new FDetailID, and every other line is updated in place by
                        // FDetailID.
                        if (repair[0]["IsNew"].ToBoolean())                        
                        {
                            // The new line continues the order's FENTRYID sequence. With no
                            // existing lines MAX is empty and the entry gets 1; with a maximum of
                            // 4 it gets 5.
                            object obj= context.Database.SqlQueryString(@$"SELECT MAX(FENTRYID) 
                                                                   FROM T_ENG_EPMTWOMANAGEENTRY1
                                                                   WHERE FInterID='{SqlText(repair[0]["FInterID"])}'");

                            // The fresh GUID is written back into repair[0] so the child-row
                            // deletes and inserts below link to the new line. With a fresh id, the
                            // delete lookups find nothing.
                            repair[0]["FDetailID"] = $"{Guid.NewGuid()}";
                            int fentryID = obj.IsNullOrEmpty() ? 1 : obj.ToInt() + 1;
                            // The line's maintenance person is the first staff row's FMaintID, or
                            // an empty string when no staff rows were sent.
                            if (empData.Count > 0)
                            {
                                FMaintManID = empData[0]["FMaintID"].ToString();
                            }
                            else
                            {
                                FMaintManID = "";
                            }
                            // FISFINISHED is stored as the text of a C# bool, "True" when the
                            // reported status is 2 and "False" otherwise.
                            await context.Database.SqlNonQueryAsync(@$"INSERT INTO T_ENG_EPMTWOMANAGEENTRY1                 
                                                                           (FINTERID,FENTRYID,FDETAILID,FMACHINEPARTID,FISFINISHED,FORDERSTATUS,FIMAGE,
                                                                            FCONTENTSANDREQUIREMENTS,FNOTE,FMAINTMANID,UID) 
                                                                            VALUES('{SqlText(repair[0]["FInterID"])}',{fentryID},'{SqlText(repair[0]["FDetailID"])}',
                                                                            '{SqlText(repair[0]["FMachinePartID"])}','{repair[0]["FOrderStatus"].ToInt() == 2}',
                                                                            {repair[0]["FOrderStatus"].ToInt()},'{SqlText(repair[0]["FImage"])}',
                                                                            '{SqlText(repair[0]["FRequirements"])}','{SqlText(repair[0]["FNote"])}',
                                                                            '{SqlText(FMaintManID)}','{Guid.NewGuid().ToStringEx()}')");
                        }
                        else
                        {
                            if (empData.Count > 0)
                            {
                                FMaintManID = empData[0]["FMaintID"].ToString();
                            }
                            else
                            {
                                FMaintManID = "";
                            }
                            // The existing line is overwritten with the reported status, finished
                            // flag, image, requirements, note and maintenance person.
                            await context.Database.SqlNonQueryAsync($@"UPDATE T_ENG_EPMTWOMANAGEENTRY1 
                                                                            SET FISFINISHED='{repair[0]["FOrderStatus"].ToInt() == 2}'
                                                                            ,FORDERSTATUS={repair[0]["FOrderStatus"].ToInt()}
                                                                            ,FIMAGE='{SqlText(repair[0]["FImage"])}'
                                                                            ,FCONTENTSANDREQUIREMENTS='{SqlText(repair[0]["FRequirements"])}'
                                                                            ,FNOTE='{SqlText(repair[0]["FNote"])}'
                                                                            ,FMAINTMANID='{SqlText(FMaintManID)}'
                                                                            WHERE FDETAILID='{SqlText(repair[0]["FDetailID"])}'");
                        }

                        // Spare-part rows are replaced, not merged. Rows linked to this line
                        // through FRELATIONID are deleted before the submitted list is inserted.
                        // An empty spareParts list therefore leaves the line with no spare parts.
                        dtResult = context.Database.SqlQuery($"SELECT FRELATIONID FROM T_ENG_EPMTWOMANAGEENTRY2 WHERE FINTERID='{SqlText(repair[0]["FInterID"])}' AND FRELATIONID='{SqlText(repair[0]["FDetailID"])}'");
                        if (dtResult != null && dtResult.Rows.Count > 0)
                        {
                            idList = dtResult.AsEnumerable().Select(o => o["FRELATIONID"].ToStringEx()).Distinct().ToList();
                            await context.Database.SqlNonQueryAsync($"DELETE FROM T_ENG_EPMTWOMANAGEENTRY2 WHERE FINTERID='{SqlText(repair[0]["FInterID"])}' AND FRELATIONID IN('{string.Join("','", idList.Select(o => SqlText(o)))}')");
                        }

                        // Each spare part gets a fresh FDETAILID and UID and is linked to the line
                        // by FRELATIONID. Its FQty goes into the FCOUNT column.
                        if (spareParts.Count > 0)
                        {
                            entryID = 1;
                            idList.Clear();
                            for (int i = 0; i < spareParts.Count; i++)
                            {
                                detailID = $"{Guid.NewGuid()}";

                                await context.Database.SqlNonQueryAsync(@$"INSERT INTO T_ENG_EPMTWOMANAGEENTRY2 
                                                                (FINTERID,FRELATIONID,FDETAILID,FENTRYID,FSPAREPARTID
                                                                ,FCOUNT,FMACHINEPARTID,UID)
                                                                VALUES('{SqlText(repair[0]["FInterID"])}','{SqlText(repair[0]["FDetailID"])}'
                                                                ,'{detailID}',{entryID++},'{SqlText(spareParts[i]["FInterID"])}'
                                                                ,{spareParts[i]["FQty"].ToDecimal()},'{SqlText(repair[0]["FMachinePartID"])}'
                                                                ,'{$"{Guid.NewGuid()}"}')");

                            }
                        }

                        // Staff rows in ENTRY3 are replaced the same way, by delete then insert,
                        // keyed on the line's FDetailID.
                        dtResult = context.Database.SqlQuery($"SELECT FRELATIONID FROM T_ENG_EPMTWOMANAGEENTRY3 WHERE FINTERID='{SqlText(repair[0]["FInterID"])}' AND FRELATIONID='{SqlText(repair[0]["FDetailID"])}'");
                        if (dtResult != null && dtResult.Rows.Count > 0)
                        {
                            idList = dtResult.AsEnumerable().Select(o => o["FRELATIONID"].ToStringEx()).Distinct().ToList();
                            await context.Database.SqlNonQueryAsync($"DELETE FROM T_ENG_EPMTWOMANAGEENTRY3 WHERE FINTERID='{SqlText(repair[0]["FInterID"])}' AND FRELATIONID IN('{string.Join("','", idList.Select(o => SqlText(o)))}')");
                        }

                        // Each staff row stores its FMaintID and FACraftTime, numbered 1..n
                        // through entryID.
                        if (empData.Count > 0)
                        {
                            entryID = 1;
                            idList.Clear();
                            for (int i = 0; i < empData.Count; i++)
                            {
                                detailID = $"{Guid.NewGuid()}";

                                await context.Database.SqlNonQueryAsync(@$"INSERT INTO T_ENG_EPMTWOMANAGEENTRY3 
                                                                               (FINTERID,FRELATIONID,FDETAILID,FENTRYID
                                                                               ,FMAINTMANID,FACRAFTTIME,FMACHINEPARTID,UID) 
                                                                               VALUES('{SqlText(repair[0]["FInterID"])}','{SqlText(repair[0]["FDetailID"])}'
                                                                               ,'{detailID}',{entryID++},'{SqlText(empData[i]["FMaintID"])}'
                                                                               ,{empData[i]["FACraftTime"].ToDecimal()}
                                                                               ,'{SqlText(repair[0]["FMachinePartID"])}'
                                                                               ,'{$"{Guid.NewGuid()}"}')");
                            }
                        }
                        // The commit covers the header, line and child-row writes of the repair
                        // branch as one unit.
                        context.Database.CommitTransaction();

                        break;
                    default:
                        break;
                }
                #endregion

                #region 维修计划
                // The maintenance-plan branch runs only when basicType's text is "2".
                switch (SData.basicType.ToString())
                {
                    case "2":
                        // FMAINTTYPE is read in addition to the repair branch's columns. It picks
                        // which task-project table holds the schedule that may be advanced.
                        dtResult = context.Database.SqlQuery($"SELECT FBILLNO,FORDERSTATUS,FASTARTTIME,FMAINTTYPE,FMAINTDATE FROM T_ENG_WORKORDERMANAGE WHERE FINTERID='{SqlText(repair[0]["FInterID"])}'");
                        if (dtResult == null || dtResult.Rows.Count <= 0)
                            throw new O3AppException("当前单据信息未找到");

                        if (dtResult.Rows[0]["FORDERSTATUS"].ToInt() == 3)
                            throw new O3AppException("当前单据已验收");

                        // isFirstFinish is taken from the header status before this report changes
                        // it. It is false only when the order is already at status 2, so a repeat
                        // report on a finished order does not advance the schedule again.
                        bool isFirstFinish = !(dtResult.Rows[0]["FORDERSTATUS"].ToInt() == 2);
                        int maintType = dtResult.Rows[0]["FMAINTTYPE"].ToInt();
                        startTime = dtResult.Rows[0]["FASTARTTIME"].ToStringEx();
                        maintDate = dtResult.Rows[0]["FMAINTDATE"].ToStringEx();
                        // The transaction opens after the existence and status checks, as in the
                        // repair branch.
                        context.Database.BeginTransaction();

                        if (startTime.IsNullOrEmpty())
                            startTime = DateTime.Now.ToString();
                        // The header status handling matches the repair branch, applied to
                        // T_ENG_WORKORDERMANAGE.
                        switch (repair[0]["FOrderStatus"].ToStringEx())
                        {
                            case "1":
                                await context.Database.SqlNonQueryAsync(@$"UPDATE T_ENG_WORKORDERMANAGE 
                                                                            SET FASTARTTIME='{startTime.ToDateTime()}',FSTATUSAFTERMAINT=2,FORDERSTATUS=1
                                                                            WHERE FINTERID='{SqlText(repair[0]["FInterID"])}'");
                                break;
                            case "2":

                                // As in the repair branch, only other lines not at status 2 are
                                // counted. A null result is also treated as having no open lines.
                                DataTable dt = context.Database.SqlQuery($"SELECT FDETAILID FROM T_ENG_WORKORDERMANAGEENTRY1 WHERE FORDERSTATUS<>2 AND FINTERID='{SqlText(repair[0]["FInterID"])}' AND FDETAILID<>'{SqlText(repair[0]["FDetailID"])}'");
                                if (dt == null || dt.Rows.Count < 1)
                                {
                                    // The labour minutes run from the header start time to now.
                                    // For example, 45 minutes and 30 seconds gives 45.5.
                                    TimeSpan FAMANUALCOST = DateTime.Now - startTime.ToDateTime().Value;
                                    decimal FMAMIN = FAMANUALCOST.TotalMinutes.ToDecimal();
                                    if (isAutoCheck)
                                    {
                                        FORDERSTATUS = 3;
                                    }
                                    else
                                    {
                                        FORDERSTATUS = 2;
                                    }
                                    await context.Database.SqlNonQueryAsync(@$"UPDATE T_ENG_WORKORDERMANAGE 
                                                                            SET FAENDTIME='{DateTime.Now}',FAMANUALCOST={FMAMIN},FSTATUSAFTERMAINT=0,
                                                                            FORDERSTATUS={FORDERSTATUS}
                                                                            WHERE FINTERID='{SqlText(repair[0]["FInterID"])}'");
                                }
                                else
                                {
                                    await context.Database.SqlNonQueryAsync($@"UPDATE T_ENG_WORKORDERMANAGE 
                                                                            SET FSTATUSAFTERMAINT=2,
                                                                            FORDERSTATUS=1
                                                                            WHERE FINTERID='{SqlText(repair[0]["FInterID"])}'");
                                }

                                break;
                            default:

                                break;
                        }

                        string FMaintManID = string.Empty;
                        // Plan lines are never inserted here. The line is updated only if a row
                        // with this FDetailID exists, and the child-row replacement below runs
                        // either way.
                        dtResult = context.Database.SqlQuery($@"SELECT * 
                                                                   FROM T_ENG_WORKORDERMANAGEENTRY1
                                                                   WHERE FDETAILID='{SqlText(repair[0]["FDetailID"])}'");

                        if (dtResult.Rows.Count > 0)
                        {
                            if (empData.Count > 0)
                            {
                                FMaintManID = empData[0]["FMaintID"].ToString();
                            }
                            else
                            {
                                FMaintManID = "";
                            }
                            // Besides the fields the repair branch writes, a plan line also stores
                            // the machine-stop flag, and FMAINTDATE is set to the current time.
                            await context.Database.SqlNonQueryAsync(@$"UPDATE T_ENG_WORKORDERMANAGEENTRY1 
                                                                            SET FISFINISHED='{repair[0]["FOrderStatus"].ToInt() == 2}'
                                                                            ,FORDERSTATUS={repair[0]["FOrderStatus"].ToInt()}
                                                                            ,FIMAGE='{SqlText(repair[0]["FImage"])}'
                                                                            ,FCONTENTSANDREQUIREMENTS='{SqlText(repair[0]["FRequirements"])}'
                                                                            ,FNOTE='{SqlText(repair[0]["FNote"])}'
                                                                            ,FISSTOPMACHINE={repair[0]["FIsStopMachine"].ToInt()}
                                                                            ,FMAINTDATE='{DateTime.Now.ToStringEx()}'
                                                                            ,FMAINTMANID='{SqlText(FMaintManID)}'
                                                                            WHERE FDETAILID='{SqlText(repair[0]["FDetailID"])}'");
                        }
                        // Spare-part rows in ENTRY2 are replaced by delete then insert, linked
                        // through FRELATIONID to the line's FDetailID.
                        dtResult = context.Database.SqlQuery($"SELECT FRELATIONID FROM T_ENG_WORKORDERMANAGEENTRY2 WHERE FINTERID='{SqlText(repair[0]["FInterID"])}' AND FRELATIONID='{SqlText(repair[0]["FDetailID"])}'");
                        if (dtResult != null && dtResult.Rows.Count > 0)
                        {
                            idList = dtResult.AsEnumerable().Select(o => o["FRELATIONID"].ToStringEx()).Distinct().ToList();
                            await context.Database.SqlNonQueryAsync($"DELETE FROM T_ENG_WORKORDERMANAGEENTRY2 WHERE FINTERID='{SqlText(repair[0]["FInterID"])}' AND FRELATIONID IN('{string.Join("','", idList.Select(o => SqlText(o)))}')");
                        }

                        // The quantity goes into FSPAREPARTCOUNT in this table, where the repair
                        // branch uses FCOUNT.
                        if (spareParts.Count > 0)
                        {
                            entryID = 1;
                            for (int i = 0; i < spareParts.Count; i++)
                            {
                                detailID = $"{Guid.NewGuid()}";
                                idList.Add(detailID);
                                await context.Database.SqlNonQueryAsync(@$"INSERT INTO T_ENG_WORKORDERMANAGEENTRY2 
                                                                (FINTERID,FRELATIONID,FDETAILID,FENTRYID,FSPAREPARTID
                                                                ,FSPAREPARTCOUNT,FMACHINEPARTID,UID)
                                                                VALUES('{SqlText(repair[0]["FInterID"])}','{SqlText(repair[0]["FDetailID"])}'
                                                                ,'{detailID}',{entryID++},'{SqlText(spareParts[i]["FInterID"])}'
                                                                ,{spareParts[i]["FQty"].ToDecimal()},'{SqlText(repair[0]["FMachinePartID"])}'
                                                                ,'{$"{Guid.NewGuid()}"}')");

                            }
                        }

                        // Staff rows for plan lines live in ENTRY5 and are replaced the same way.
                        dtResult = context.Database.SqlQuery($@"SELECT FRELATIONID FROM T_ENG_WORKORDERMANAGEENTRY5 
                                                                    WHERE FINTERID='{SqlText(repair[0]["FInterID"])}' AND FRELATIONID='{SqlText(repair[0]["FDetailID"])}'");
                        if (dtResult != null && dtResult.Rows.Count > 0)
                        {
                            idList = dtResult.AsEnumerable().Select(o => o["FRELATIONID"].ToStringEx()).Distinct().ToList();
                            await context.Database.SqlNonQueryAsync($"DELETE FROM T_ENG_WORKORDERMANAGEENTRY5 WHERE FINTERID='{SqlText(repair[0]["FInterID"])}' AND FRELATIONID IN('{string.Join("','", idList.Select(o => SqlText(o)))}')");
                        }

                        // Each staff row takes the next entryID from 1 and stores FMaintID and
                        // FACraftTime.
                        if (empData.Count > 0)
                        {
                            entryID = 1;
                            for (int i = 0; i < empData.Count; i++)
                            {
                                detailID = $"{Guid.NewGuid()}";
                                idList.Add(detailID);

                                await context.Database.SqlNonQueryAsync(@$"INSERT INTO T_ENG_WORKORDERMANAGEENTRY5 
                                                                               (FINTERID,FRELATIONID,FDETAILID,FENTRYID
                                                                               ,FMAINTMANID,FACRAFTTIME,FMACHINEPARTID,UID) 
                                                                               VALUES('{SqlText(repair[0]["FInterID"])}','{SqlText(repair[0]["FDetailID"])}'
                                                                               ,'{detailID}',{entryID++},'{SqlText(empData[i]["FMaintID"])}'
                                                                               ,{empData[i]["FACraftTime"].ToDecimal()}
                                                                               ,'{SqlText(repair[0]["FMachinePartID"])}'
                                                                               ,'{$"{Guid.NewGuid()}"}')");
                            }
                        }

                        // The schedule is advanced only when the header was not already at status
                        // 2, has a maintenance date and has type 1, 2 or 3. The condition does not
                        // check the reported line's status, so a status "1" report on an
                        // unfinished order also qualifies.
                        if (isFirstFinish && !(maintDate.IsNullOrEmpty())
                            && (maintType == 1 || maintType == 2 || maintType == 3))
                        {
                            string tableName = string.Empty;
                            // The maintenance type selects the task-project entry table whose row
                            // holds the cycle settings for this line.
                            switch (maintType)
                            {
                                case 1://维修保养
                                    tableName = "T_ENG_EQMTTASKPROJECTENTRY1";
                                    break;
                                case 2://日常维护
                                    tableName = "T_ENG_EQMTTASKPROJECTENTRY2";
                                    break;
                                case 3://周期保养
                                    tableName = "T_ENG_EQMTTASKPROJECTENTRY3";
                                    break;
                                default:

                                    break;
                            }

                            // The schedule row is the one that the reported plan line points to
                            // through FEQMAINTENTRYDETAILID. If no row matches, nothing is queued.
                            dtResult = context.Database.SqlQuery(@$"
                                                                      SELECT
                                                                      S.FMAINTCOUNT,
                                                                      S.FUNIT,
                                                                      S.FCYCLE,
                                                                      S.FDETAILID  
                                                                      FROM {tableName} S 
                                                                      INNER JOIN T_ENG_WORKORDERMANAGEENTRY1 S2 ON S2.FEQMAINTENTRYDETAILID=S.FDETAILID  
                                                                      WHERE S2.FDETAILID='{SqlText(repair[0]["FDetailID"])}'");

                            if (dtResult.Rows.Count > 0)
                            {
                                // The count goes up by one for this report, so a schedule showing
                                // 4 is saved as 5.
                                int eqMaintCount = dtResult.Rows[0]["FMAINTCOUNT"].ToInt() + 1;
                                string eqMaintDetailID = dtResult.Rows[0]["FDETAILID"].ToStringEx();
                                // The header's FMAINTDATE string is parsed as the base date. It is
                                // stored as the previous maintenance date and is the start point
                                // for the next one.
                                DateTime newDateTime = Convert.ToDateTime(maintDate);
                                DateTime nextMaintDate = DateTime.Now;
                                // FUNIT 1 adds FCYCLE days, and 2 adds FCYCLE weeks, so a cycle of
                                // 3 adds 21 days. 3 adds FCYCLE months, and AddMonths clamps a
                                // 31st to the last day of a shorter month. Any other unit leaves
                                // the next date as the current time.
                                switch (dtResult.Rows[0]["FUNIT"].ToInt())
                                {
                                    case 1: //天
                                        nextMaintDate = newDateTime.AddDays(dtResult.Rows[0]["FCYCLE"].ToInt());
                                        break;
                                    case 2://周
                                        nextMaintDate = newDateTime.AddDays(dtResult.Rows[0]["FCYCLE"].ToInt()*7);
                                        break;
                                    case 3://月
                                        nextMaintDate = newDateTime.AddMonths(dtResult.Rows[0]["FCYCLE"].ToInt());
                                        break;
                                    default:

                                        break;
                                }
                                // The update is only queued here. Both dates are inserted as
                                // DateTime text in the current culture's format.
                                sqlList.Add($@"UPDATE {tableName} 
                                                   SET FMAINTCOUNT={eqMaintCount}, FPREVMAINTDATE='{newDateTime}', FNEXTMAINTDATE='{nextMaintDate}' 
                                                   WHERE FDETAILID='{SqlText(eqMaintDetailID)}'");
                            }
                        }
                        // The queued schedule updates run in one call, inside the transaction,
                        // before the commit.
                        if (sqlList.Count > 0)
                        {
                            await context.Database.SqlNonQueryAsync(sqlList.ToJoinStr(";"));
                        }
                        // The commit covers the header, line, child rows and schedule writes of
                        // the plan branch together.
                        context.Database.CommitTransaction();

                        break;
                    default:
                        break;
                }
                #endregion


                // retMsg is not assigned anywhere above, so a call that does not throw always
                // returns the fixed success text.
                if (retMsg == "")
                {
                    retMsg = @"提交成功";
                }
                return retMsg;
            }
            finally
            {
                // Disposal runs whether the method returns or throws, which also ends the
                // context's use of the database connection.
                context?.Dispose();
            }
        }
    }
}
