/*
 * Keeps the database in step with each tablet action on one production resource: staff and
 * equipment going on and off duty, starting a report from a flow card step, mounting and removing
 * moulds, feeding material, andon calls, run-type changes, quantity reports and ending the report.
 * Each public method either opens its own short-lived context or works in one the caller passes
 * in, writes parameterized SQL through Exec or SQL text built by the shared handle repositories,
 * and then mirrors the change into the ProductionAct it was given. StartReport has to run first,
 * because it fills FReportID, FFlowCardDetailID, FCode and the other ids that later mould,
 * material, run-type and report writes key on. AutoProcessAllCancel closes everything still open
 * and resets the resource row. Calls share state only through the database rows and the
 * ProductionAct; the class declares no fields of its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.Repositories.IPadReport
{
    /// <summary>
    /// 汇报--生产汇报数据持久化
    /// Serves ReportProduceService: it keeps the tables that
    /// ReportInfoLoadRepository.GetReportDataFromDB reads (resource work state, staff, equipment,
    /// report, pause entries, moulds, andon calls) in step with each tablet action.
    /// Report FTYPEID/FRUNTYPE: 1/1 started, 1/2 changeover, 2/3 machine set-up, 3/4 producing
    /// (as the first inspection sets it), FRUNTYPE 5 paused. The resource's FDATASTATUS is B (running, which
    /// DeleteResources keeps) from the start until the report ends, then G (idle) again.
    /// </summary>
    [MapTo(typeof(IReportProduceRepository), ServiceLifetime.Transient)]
    public class ReportProduceRepository : RepositoryBase<BaseEntity>, IReportProduceRepository
    {
        /// <summary>
        /// Every call gets a new context bound to the logged-in user's database alias and user id,
        /// and callers dispose it with using, so two public methods never share a context unless
        /// one is passed in.
        /// </summary>
        private APPServerContext NewContext() => new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

        /// <summary>
        /// The parameter is created from the context's own connection, so it matches whatever
        /// ADO.NET provider that connection uses. A null value becomes DBNull.Value, so the
        /// statement receives SQL NULL.
        /// </summary>
        private static DbParameter NewParameter(APPServerContext context, string name, object value)
        {
            DbParameter parameter = context.Database.GetDbConnection().CreateCommand().CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }

        private static Task<int> Exec(APPServerContext context, string sql, params (string, object)[] values)
        {
            return context.Database.SqlNonQueryAsync(sql, values.Select(v => (object)NewParameter(context, v.Item1, v.Item2)).ToArray());
        }

        /// <summary>
        /// ProcessHandleRepository.UpdateResourceState turns the column/value pairs into SQL text
        /// for the work-state row of production.ResourcesID, and that text runs as one statement;
        /// only the columns named in the dictionary are touched.
        /// </summary>
        private Task<int> SetState(APPServerContext context, ProductionAct production, Dictionary<string, object> state)
        {
            return context.Database.SqlNonQueryAsync(ProcessHandleRepository.UpdateResourceState(state, production.ResourcesID, LoginInfo.UserID).ToString());
        }

        /// <summary>
        /// basicType 1 puts every listed employee on duty with one T_SFC_RESOURCEWORKEMP row each,
        /// all stamped with dtNow, and then writes the team and shift onto the resource state.
        /// basicType 2 takes staff off duty, either every row of the resource when allOff is set or
        /// only the listed employees. Any other basicType writes nothing. The list comes back
        /// unchanged so the web caller can return it.
        /// </summary>
        private async Task<List<Basic>> StaffUpDown(int basicType, List<Basic> employeeList, ProductionAct production, DateTime dtNow, bool allOff)
        {
            using APPServerContext context = NewContext();
            if (basicType == 1)
            {
                foreach (Basic emp in employeeList)
                {
                    await Exec(context, @"INSERT INTO T_SFC_RESOURCEWORKEMP(UID,FRESOURCEID,FEMPID,FSTARTTIME,FTEAMID,FSHIFTID,C_YMD,C_USER)
                                          VALUES(@uid,@res,@emp,@now,@team,@shift,@now,@user)",
                        ("@uid", Guid.NewGuid().ToString()), ("@res", production.ResourcesID), ("@emp", emp.FID), ("@now", dtNow),
                        ("@team", production.TeamID), ("@shift", production.ShiftID), ("@user", LoginInfo.UserID));
                }
                // This runs after the loop and also when the list is empty, so a going-on-duty
                // call with no employees still records the production's team and shift on the
                // resource.
                await SetState(context, production, new Dictionary<string, object> { { "FTEAMID", production.TeamID }, { "FSHIFTID", production.ShiftID } });
            }
            else if (basicType == 2)
            {
                if (allOff)
                {
                    // With allOff the list is ignored, so even an empty list clears every on-duty
                    // row of the resource.
                    await Exec(context, "DELETE FROM T_SFC_RESOURCEWORKEMP WHERE FRESOURCEID=@res", ("@res", production.ResourcesID));
                }
                else
                {
                    foreach (Basic emp in employeeList)
                    {
                        await Exec(context, "DELETE FROM T_SFC_RESOURCEWORKEMP WHERE FRESOURCEID=@res AND FEMPID=@emp", ("@res", production.ResourcesID), ("@emp", emp.FID));
                    }
                }
            }
            return employeeList;
        }

        public async Task EmpUpDownWork(int basicType, List<Basic> employeeList, ProductionAct production, DateTime dtNow)
        {
            // Only the listed employees are removed here, so going off duty with an empty list
            // removes nobody.
            await StaffUpDown(basicType, employeeList, production, dtNow, false);
        }

        public Task<List<Basic>> EmpUpDownWorkWeb(int basicType, List<Basic> employeeList, ProductionAct production, DateTime dtNow)
        {
            // The web caller clears every duty of the resource when going off duty.
            return StaffUpDown(basicType, employeeList, production, dtNow, true);
        }

        /// <summary>
        /// basicType 1 inserts one row per item, stamped with the database clock (GETDATE()) and
        /// not a caller-supplied time as for staff. Every other value deletes that item's row for
        /// this resource. An empty list writes nothing.
        /// </summary>
        public async Task EmquipmentUpDownWork(int basicType, List<Basic> equipmentData, ProductionAct production)
        {
            using APPServerContext context = NewContext();
            foreach (Basic equipment in equipmentData)
            {
                if (basicType == 1)
                {
                    await Exec(context, @"INSERT INTO T_SFC_RESOURCEWORKEQUIP(UID,FRESOURCEID,FEQUIPID,C_YMD,C_USER) VALUES(@uid,@res,@equip,GETDATE(),@user)",
                        ("@uid", Guid.NewGuid().ToString()), ("@res", production.ResourcesID), ("@equip", equipment.FID), ("@user", LoginInfo.UserID));
                }
                else
                {
                    await Exec(context, "DELETE FROM T_SFC_RESOURCEWORKEQUIP WHERE FRESOURCEID=@res AND FEQUIPID=@equip", ("@res", production.ResourcesID), ("@equip", equipment.FID));
                }
            }
        }

        /// <summary>
        /// 开工：读流转卡工序，建立汇报单并把资源状态指向它
        /// </summary>
        private async Task StartReport(APPServerContext context, ProductionAct production, string barType, string barCode, decimal reportQty, string flowcardDetailID)
        {
            // Finds the flow card step. A non-empty flowcardDetailID matches on FDETAILID;
            // otherwise the scanned code is matched on FCODE, and a null detail id is turned into
            // "" so that branch applies. The ISNULL defaults keep the quantity and flag columns at
            // 0, so the ToDecimal and ToBoolean reads below see zero or false and never DBNull.
            DataTable flow = context.Database.SqlQuery(@"SELECT T1.FINTERID,T1.FDETAILID,T1.FPROCESSID,T1.FCODE,T2.FMOID,T2.FMODETAILID,T2.FBILLNO,T2.FBATCHNO,T2.FPRODUCTID,T2.FUNITID,
                    T3.FBILLNO AS FMOBILLNO,T4.FNUMBER AS FPROCESSNO,T4.FNAME AS FPROCESSNAME,T5.FNUMBER AS FPRODUCTNO,T5.FNAME AS FPRODUCTNAME,
                    ISNULL(T1.FAUXQTY,0) AS FAUXQTY,ISNULL(T1.FTOTALFINISHQTY,0) AS FTOTALFINISHQTY,ISNULL(T1.FQUAQTY,0) AS FQUAQTY,ISNULL(T1.FISHEADQC,0) AS FISHEADQC,
                    ISNULL(T1.FISFEED,0) AS FISFEED,ISNULL(T1.FISUPPERMOLD,0) AS FISUPPERMOLD,ISNULL(T1.FINSPECTIONCYCLE,0) AS FINSPECTIONCYCLE,
                    ISNULL(T1.FREPORTMODE,0) AS FREPORTMODE,ISNULL(T1.FSNMODE,0) AS FSNMODE
                    FROM T_SFC_FLOWCARDENTRY T1 LEFT JOIN T_SFC_FLOWCARD T2 ON T2.FINTERID=T1.FINTERID
                    LEFT JOIN T_PRD_MO T3 ON T3.FINTERID=T2.FMOID LEFT JOIN T_SFC_PROCESS T4 ON T4.FINTERID=T1.FPROCESSID
                    LEFT JOIN T_BD_MATERIAL T5 ON T5.FINTERID=T2.FPRODUCTID
                    WHERE (@detail<>'' AND T1.FDETAILID=@detail) OR (@detail='' AND T1.FCODE=@code)",
                NewParameter(context, "@detail", flowcardDetailID ?? ""), NewParameter(context, "@code", barCode));
            // The lookup fails before anything is written, so an unknown code leaves no report and
            // no state change behind.
            if (flow.Rows.Count == 0)
            {
                throw new O3AppException("条码【" + barCode + "】对应的工序流转卡未找到", 404);
            }
            // Only the first returned row is used for the report, the state and the ProductionAct.
            DataRow row = flow.Rows[0];
            DateTime now = DateTime.Now;
            string reportID = Guid.NewGuid().ToString();
            // The bill number is "RP" followed by the local time from year down to milliseconds,
            // 17 digits in all.
            string billNo = "RP" + now.ToString("yyyyMMddHHmmssfff");
            // reportQty is the start quantity (开工数量) that the report checks hold the report entries against.
            await Exec(context, @"INSERT INTO T_SFC_REPORT(FINTERID,FBILLNO,FDATE,FRESOURCESID,FWORKCENTERID,FTEAMID,FSHIFTID,FTYPEID,FRUNTYPE,FWORKTYPE,
                                     FFLOWCARDID,FFLOWCARDDETAILID,FPROCESSID,FCODE,FSTARTQTY,C_YMD,C_USER)
                                  VALUES(@id,@no,@now,@res,@wc,@team,@shift,1,1,3,@fc,@fcd,@proc,@code,@qty,@now,@user)",
                ("@id", reportID), ("@no", billNo), ("@now", now), ("@res", production.ResourcesID), ("@wc", production.WorkCenterID),
                ("@team", production.TeamID), ("@shift", production.ShiftID), ("@fc", row["FINTERID"].ToStringEx()), ("@fcd", row["FDETAILID"].ToStringEx()),
                ("@proc", row["FPROCESSID"].ToStringEx()), ("@code", row["FCODE"].ToStringEx()), ("@qty", reportQty), ("@user", LoginInfo.UserID));
            // Marks the step as started (FPROCESSSTATUS 1). ISNULL keeps the first actual start
            // date when the same step is started again later.
            await Exec(context, "UPDATE T_SFC_FLOWCARDENTRY SET FPROCESSSTATUS=1, FACTUALSTARTDATE=ISNULL(FACTUALSTARTDATE,@now) WHERE FDETAILID=@fcd",
                ("@now", now), ("@fcd", row["FDETAILID"].ToStringEx()));
            // Points the resource at the new report and step, resets its reported quantity to 0
            // and sets FDATASTATUS to B. FREPORTDETAILID is taken from production rather than
            // created here, and both times are stored as yyyy-MM-dd HH:mm:ss text.
            await SetState(context, production, new Dictionary<string, object>
            {
                { "FMOID", row["FMOID"].ToStringEx() }, { "FFLOWCARDID", row["FINTERID"].ToStringEx() }, { "FFLOWCARDDETAILID", row["FDETAILID"].ToStringEx() },
                { "FPROCESSID", row["FPROCESSID"].ToStringEx() }, { "FSTATUSTIME", now.ToString("yyyy-MM-dd HH:mm:ss") }, { "FREPORTQTY", 0 },
                { "FREPORTID", reportID }, { "FREPORTDETAILID", production.FReportDetailID }, { "FREPORTSTARTTIME", now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "FINPUTBARTYPE", barType }, { "FINPUTBARCODE", barCode }, { "FTEAMID", production.TeamID }, { "FSHIFTID", production.ShiftID },
                { "FDATASTATUS", "B" }
            });
            // The step code goes onto the same work-state row in a separate statement.
            await Exec(context, "UPDATE T_SFC_RESOURCEWORKSTATE SET FCODE=@code WHERE FINTERID=@res", ("@code", row["FCODE"].ToStringEx()), ("@res", production.ResourcesID));

            // Copying the ids into production lets the later mould, material, run-type and report
            // calls of the same session key on them without reading the report again.
            production.FReportID = reportID;
            production.FReportNO = billNo;
            production.FFlowCardID = row["FINTERID"].ToStringEx();
            production.FFlowCardDetailID = row["FDETAILID"].ToStringEx();
            production.FProcessID = row["FPROCESSID"].ToStringEx();
            production.FCode = row["FCODE"].ToStringEx();
            production.FMOID = row["FMOID"].ToStringEx();
            production.FMODETAILID = row["FMODETAILID"].ToStringEx();
            production.FReportedQty = 0;
            // The step's own settings, as ReportInfoLoadRepository.GetReportDataFromDB reads them for a started resource.
            production.FFlowCardNO = row["FBILLNO"].ToStringEx();
            production.FBatchNO = row["FBATCHNO"].ToStringEx();
            production.FMONO = row["FMOBILLNO"].ToStringEx();
            production.FProcessNO = row["FPROCESSNO"].ToStringEx();
            production.FProcessName = row["FPROCESSNAME"].ToStringEx();
            production.ProductID = row["FPRODUCTID"].ToStringEx();
            production.ProductNO = row["FPRODUCTNO"].ToStringEx();
            production.ProductName = row["FPRODUCTNAME"].ToStringEx();
            production.ProductUnitID = row["FUNITID"].ToStringEx();
            production.FPlanQty = row["FAUXQTY"].ToDecimal();
            production.FTotalFinishQty = row["FTOTALFINISHQTY"].ToDecimal();
            production.FQuaQty = row["FQUAQTY"].ToDecimal();
            // Remaining quantity is plan minus total finished; for example a plan of 100 with 40
            // finished leaves 60.
            production.FLastQty = production.FPlanQty - production.FTotalFinishQty;
            production.FIsHeadQC = row["FISHEADQC"].ToBoolean();
            production.FIsFeed = row["FISFEED"].ToBoolean();
            production.FIsUpperMold = row["FISUPPERMOLD"].ToBoolean();
            // FIsMouldAll is always the inverse of the step's upper-mould flag.
            production.FIsMouldAll = !production.FIsUpperMold;
            production.FInspectionCycle = row["FINSPECTIONCYCLE"].ToDecimal();
            production.FReportMode = row["FREPORTMODE"].ToInt();
            production.FSnMode = row["FSNMODE"].ToInt();
            // WorkState 1 and RunType 1 match the FTYPEID 1 and FRUNTYPE 1 just written to the
            // report.
            production.WorkState = 1;
            production.RunType = 1;
            production.FDataStatus = "B";
            production.WorkBeginTime = now;
            production.FThisStartTime = now;
        }

        /// <summary>
        /// Reads the four start fields from the tablet's JSON and runs StartReport in the caller's
        /// context; the caller owns and disposes that context.
        /// </summary>
        public Task ProcessStartRepository(APPServerContext context, JObject paramaters, ProductionAct production)
        {
            return StartReport(context, production, paramaters["barType"].ToStringEx(), paramaters["barCode"].ToStringEx(),
                paramaters["reportQty"].ToDecimal(), paramaters["flowcardDetailID"].ToStringEx());
        }

        public Task ProcessStartWebRepository(APPServerContext context, BatchProcessStart paramaters, ProductionAct production, string phoneID)
        {
            // Same start as the tablet path, with the fields taken from the typed batch request.
            return StartReport(context, production, paramaters.barType, paramaters.barCode, paramaters.reportQty, paramaters.flowcardDetailID);
        }

        /// <summary>
        /// Mounting inserts one T_SFC_REPORTENTRY4 row per mould, tied to the current report and
        /// step, with FUPTIME from the database clock. Removing stamps FDOWNTIME on that mould's
        /// open row for this report. Both need FReportID from StartReport. After the loop the mould
        /// status changes for the whole list at once.
        /// </summary>
        public async Task ProcessInputMouldRepository(bool isUp, List<Basic> mouldData, ProductionAct production)
        {
            using APPServerContext context = NewContext();
            foreach (Basic mould in mouldData)
            {
                if (isUp)
                {
                    await Exec(context, @"INSERT INTO T_SFC_REPORTENTRY4(UID,FINTERID,FDETAILID,FRESOURCESID,FFLOWCARDID,FFLOWCARDDETAILID,FPROCESSID,FCODE,FMOULDID,FUPTIME,C_YMD,C_USER)
                                          VALUES(@uid,@rid,@did,@res,@fc,@fcd,@proc,@code,@mould,GETDATE(),GETDATE(),@user)",
                        ("@uid", Guid.NewGuid().ToString()), ("@rid", production.FReportID), ("@did", Guid.NewGuid().ToString()), ("@res", production.ResourcesID),
                        ("@fc", production.FFlowCardID), ("@fcd", production.FFlowCardDetailID), ("@proc", production.FProcessID), ("@code", production.FCode),
                        ("@mould", mould.FID), ("@user", LoginInfo.UserID));
                }
                else
                {
                    // The FDOWNTIME IS NULL filter touches only the open row, so removing a mould
                    // a second time, or one never mounted, updates nothing.
                    await Exec(context, "UPDATE T_SFC_REPORTENTRY4 SET FDOWNTIME=GETDATE() WHERE FINTERID=@rid AND FMOULDID=@mould AND FDOWNTIME IS NULL",
                        ("@rid", production.FReportID), ("@mould", mould.FID));
                }
            }
            // 上模检查 (CheckMouldInFlowCard) 只放行状态 1/3 的模具：上模记为 2 (使用中)，下模回到 1
            await MouldHandleRepository.UpdateMouldStatus(context, isUp ? "2" : "1", mouldData);
        }

        /// <summary>
        /// 投料：写入工序投料表 T_SFC_REPORTENTRY3 (GetMaterialInventory / CheckMaterialAndReduceAsync 读取并扣减)
        /// </summary>
        public async Task ProcessInputMaterialRepository(Dictionary<string, object> receiveData, JObject paramaters, ProductionAct production)
        {
            using APPServerContext context = NewContext();
            // The fed quantity goes into both FQTY and FMARGINQTY, with FOUTQTY 0. For example,
            // feeding 50 writes FQTY 50, FOUTQTY 0 and FMARGINQTY 50, so the whole amount starts
            // out as remaining margin.
            decimal qty = paramaters["fQty"].ToDecimal();
            await Exec(context, @"INSERT INTO T_SFC_REPORTENTRY3(UID,FINTERID,FDETAILID,FCODE,FMATERIALID,FAUXPROPID,FBATCHNO,FMBARCODE,FSEQ,FQTY,FOUTQTY,FMARGINQTY,C_YMD,C_USER)
                                  VALUES(@uid,@rid,@did,@code,@mat,@aux,@lot,@bar,@seq,@qty,0,@qty,GETDATE(),@user)",
                ("@uid", Guid.NewGuid().ToString()), ("@rid", production.FReportID), ("@did", production.FReportDetailID), ("@code", production.FCode),
                ("@mat", receiveData["FMATERIALID"].ToStringEx()), ("@aux", receiveData["FAUXPROPID"].ToStringEx()), ("@lot", paramaters["fBatchNO"].ToStringEx()),
                ("@bar", paramaters["barCode"].ToStringEx()), ("@seq", receiveData["FSEQ"].ToInt()), ("@qty", qty), ("@user", LoginInfo.UserID));
            // Only the in-memory flag is set; nothing about feeding is written to the resource
            // state.
            production.FIsFeeded = true;
        }

        /// <summary>
        /// Records the andon call with FDULESTATUS 2. The calling and creating user are both the
        /// login user, and UID and FINTERID are two separate new GUIDs. The call is tied to the
        /// current report, step and product.
        /// </summary>
        public async Task ProcessWarningCallRepository(Basic callData, ProductionAct production)
        {
            using APPServerContext context = NewContext();
            await Exec(context, @"INSERT INTO T_SFC_ANDONWARNING(UID,FINTERID,FRESOURCEID,FPRODUCTID,FWORKFLOWCARDDETAILID,FPROCESSID,FREPORTID,FEVENTID,FCALLID,FCALLTIME,FDULESTATUS,C_YMD,C_USER)
                                  VALUES(@uid,@id,@res,@prod,@fcd,@proc,@rid,@event,@caller,GETDATE(),2,GETDATE(),@user)",
                ("@uid", Guid.NewGuid().ToString()), ("@id", Guid.NewGuid().ToString()), ("@res", production.ResourcesID), ("@prod", production.ProductID),
                ("@fcd", production.FFlowCardDetailID), ("@proc", production.FProcessID), ("@rid", production.FReportID), ("@event", callData.FID),
                ("@caller", LoginInfo.UserID), ("@user", LoginInfo.UserID));
            // QueryALLResource (basicType 14) returns the event's warning type number in FPHONEID.
            string status = ProcessHandleRepository.GetDataStatusByWarning(callData.FPHONEID);
            // When the warning type maps to no status, the resource keeps its current status and
            // only the warning row is written.
            if (!status.IsNullOrEmpty())
            {
                // SQL Server evaluates every right-hand side against the row as it was before the
                // update, so FPREDATASTATUS receives the old status while FDATASTATUS takes the
                // new one.
                await Exec(context, "UPDATE T_SFC_RESOURCEWORKSTATE SET FPREDATASTATUS=FDATASTATUS, FDATASTATUS=@status WHERE FINTERID=@res",
                    ("@status", status), ("@res", production.ResourcesID));
                production.FDataStatus = status;
            }
        }

        /// <summary>
        /// 切换汇报运行状态：关闭未结束的状态段，开始新的状态段
        /// </summary>
        private async Task ChangeRunType(APPServerContext context, ProductionAct production, int typeID, int runType, string itemID)
        {
            // First closes every open segment of the report and stores its length in seconds; for
            // example, a segment started at 10:00:00 and closed at 10:05:30 gets 330. Then one new
            // open segment is inserted with the same timestamp. The order matters: inserting first
            // would let the UPDATE close the new segment at once with 0 seconds.
            DateTime now = DateTime.Now;
            await Exec(context, "UPDATE T_SFC_REPORTENTRY8 SET FEDTIME=@now, FTOTALSEC=DATEDIFF(SECOND,FSDTIME,@now) WHERE FINTERID=@rid AND FEDTIME IS NULL",
                ("@now", now), ("@rid", production.FReportID));
            List<ReportEntry8> entries = new List<ReportEntry8>
            {
                new ReportEntry8
                {
                    // Each segment gets FENTRYID 1 and hangs under the production's report detail
                    // id through FBODYID; FEDTIME stays null until the next run-type change or the
                    // end of the report closes it.
                    FINTERID = production.FReportID, FBODYID = production.FReportDetailID, FDETAILID = Guid.NewGuid().ToString(), FENTRYID = 1,
                    FWORKCENTERID = production.WorkCenterID, FRESOURCESID = production.ResourcesID, FFLOWCARDID = production.FFlowCardID,
                    FFLOWCARDDETAILID = production.FFlowCardDetailID, FPROCESSID = production.FProcessID, FCODE = production.FCode,
                    FTYPE = runType, FITEMID = itemID, FSDTIME = now, FEDTIME = null, FTOTALSEC = 0, C_YMD = now, C_USER = LoginInfo.UserID
                }
            };
            await context.Database.SqlNonQueryAsync(ProcessHandleRepository.ReportEntry8(entries));
            // The report header follows the new segment. On the resource only the status time
            // changes, and the in-memory state is updated last.
            await Exec(context, "UPDATE T_SFC_REPORT SET FTYPEID=@type, FRUNTYPE=@run WHERE FINTERID=@rid", ("@type", typeID), ("@run", runType), ("@rid", production.FReportID));
            await SetState(context, production, new Dictionary<string, object> { { "FSTATUSTIME", now.ToString("yyyy-MM-dd HH:mm:ss") } });
            production.WorkState = typeID;
            production.RunType = runType;
        }

        public async Task ProcessRemodelRepository(ProductionAct production)
        {
            using APPServerContext context = NewContext();
            // Changeover: type 1, run type 2.
            await ChangeRunType(context, production, 1, 2, "");
        }

        public async Task ProcessDebugMachineRepository(DataTable dtInspection, ProductionAct production)
        {
            using APPServerContext context = NewContext();
            // Machine set-up: type 2, run type 3. The first-inspection bill is created only when
            // the step requires head QC and scheme rows were supplied. Its ReportClass carries
            // only the report id, so the bill's quantity comes from that class's defaults.
            await ChangeRunType(context, production, 2, 3, "");
            // 调机后生成首检单
            if (production.FIsHeadQC && dtInspection != null && dtInspection.Rows.Count > 0)
            {
                await CreateFirstInspectionBillRepository(context, dtInspection, production, new ReportClass { FReportID = production.FReportID });
            }
        }

        public async Task ProcessPauseRepository(JObject paramaters, ProductionAct production)
        {
            using APPServerContext context = NewContext();
            // A pause keeps the current WorkState as the type and sets run type 5. The optional
            // "data" value is stored as the new segment's FITEMID.
            await ChangeRunType(context, production, production.WorkState, 5, paramaters.ContainsKey("data") ? paramaters["data"].ToStringEx() : "");
        }

        public async Task ProcessPauseOverRepository(ProductionAct production)
        {
            using APPServerContext context = NewContext();
            // The run type before the pause is the latest closed entry that is no pause.
            string before = context.Database.SqlQueryString(@"SELECT TOP 1 FTYPE FROM T_SFC_REPORTENTRY8 WHERE FINTERID=@rid AND FTYPE<>5 ORDER BY FSDTIME DESC",
                NewParameter(context, "@rid", production.FReportID));
            // With no earlier non-pause segment the run type falls back to 1. For example,
            // segments of types 1, 3 and 5 give 3, so production resumes in set-up. The lookup
            // runs before ChangeRunType closes the open pause segment, and FTYPE<>5 excludes that
            // segment anyway.
            await ChangeRunType(context, production, production.WorkState, before.IsNullOrEmpty() ? 1 : before.ToInt(), "");
        }

        public async Task ProcessAllCancelRepository(DataTable dtFlowCard, ProductionAct production)
        {
            using APPServerContext context = NewContext();
            // The boolean from AutoProcessAllCancel is dropped here, so ending a resource with no
            // open report is silently a no-op.
            await AutoProcessAllCancel(context, dtFlowCard, production);
        }

        public async Task<bool> ProcessReportRepository(JObject paramaters, DataTable dtFlowCard, ProductionAct production)
        {
            using APPServerContext context = NewContext();
            // The quantity report and the follow-up mould, material and state updates share one
            // context. The report type is 1 and no SN data is passed. The return value says
            // whether the step's cumulative finished quantity has reached its plan.
            Dictionary<string, object> result = await ProcessBatchReportRepository(context, paramaters, dtFlowCard, production, null, 1);
            await CommonAfterReportRepository(context, paramaters, dtFlowCard, production, result);
            return result["isComplete"].ToBoolean();
        }

        public async Task CreateFirstInspectionBillRepository(APPServerContext context, DataTable dtInspection, ProductionAct production, ReportClass reportClass)
        {
            // Numbered and typed (FWORKTYPE 3) as SaveProcessInspection does its bills; the lists join the scheme on FTESTWAYID.
            string billNo = CreateBilllNO(context, new { FDate = DateTime.Now }.JsonSerialize(), "SFC_FirstInpection", "T_SFC_FirstInpection", "FBILLNO", "", "");
            await Exec(context, @"INSERT INTO T_SFC_FIRSTINPECTION(UID,FINTERID,FBILLNO,FWORKTYPE,FDATE,FREPORTID,FFLOWCARDID,FFLOWCARDBILLNO,FFLOWCARDDETAILID,FPROCESSID,FCODE,FMATERIALID,
                                      FTESTWAYID,FQTY,FSTATUS,C_YMD,C_USER)
                                  VALUES(@uid,@id,@no,3,GETDATE(),@rid,@fc,@fcno,@fcd,@proc,@code,@mat,@sol,@qty,0,GETDATE(),@user)",
                ("@uid", Guid.NewGuid().ToString()), ("@id", Guid.NewGuid().ToString()), ("@no", billNo), ("@rid", production.FReportID), ("@fc", production.FFlowCardID),
                ("@fcno", production.FFlowCardNO), ("@fcd", production.FFlowCardDetailID), ("@proc", production.FProcessID), ("@code", production.FCode),
                ("@mat", production.ProductID), ("@sol", dtInspection.Columns.Contains("FINTERID") && dtInspection.Rows.Count > 0 ? dtInspection.Rows[0]["FINTERID"].ToStringEx() : ""),
                ("@qty", reportClass.FPassQty + reportClass.FBadQty), ("@user", LoginInfo.UserID));
        }

        /// <summary>
        /// 写汇报明细、不良明细并累计流转卡工序数量
        /// </summary>
        public async Task<Dictionary<string, object>> ProcessBatchReportRepository(APPServerContext context, JObject paramaters, DataTable dtFlowCard, ProductionAct production, DataTable snQtyInfo, int workStatus)
        {
            // submitData carries the pass and bad quantities. The entry number is the existing
            // entry count plus one; for example, two earlier entries make this one 3.
            ReportClass reportClass = paramaters["submitData"].ToObject<ReportClass>();
            DateTime now = DateTime.Now;
            string detailID = Guid.NewGuid().ToString();
            int entryID = context.Database.SqlQueryString("SELECT COUNT(1) FROM T_SFC_REPORTENTRY WHERE FINTERID=@rid", NewParameter(context, "@rid", production.FReportID)).ToInt() + 1;
            // The span runs from WorkBeginTime to now, and pause seconds are subtracted for
            // working time. For example, a start at 08:00, now 09:00 and 600 paused seconds give
            // 3600 total and 3000 working. Without a begin time the span is 0. WorkBeginTime is
            // not moved here.
            DateTime start = production.WorkBeginTime ?? now;
            await context.Database.SqlNonQueryAsync(ProcessHandleRepository.ReportEntry(new ReportEntry
            {
                FINTERID = production.FReportID, FDETAILID = detailID, FENTRYID = entryID, FDATE = now, FWORKCENTERID = production.WorkCenterID,
                FRESOURCESID = production.ResourcesID, FTEAMID = production.TeamID, FSHIFTID = production.ShiftID, FFLOWCARDID = production.FFlowCardID,
                FFLOWCARDDETAILID = production.FFlowCardDetailID, FPROCESSID = production.FProcessID, FCODE = production.FCode, FSDTIME = start, FEDTIME = now,
                FTOTALSEC = (int)(now - start).TotalSeconds, FREPORTTYPE = workStatus, FQTY = reportClass.FPassQty + reportClass.FBadQty,
                FQUAQTY = reportClass.FPassQty, FBADQTY = reportClass.FBadQty, FDATATYPE = "E", FNOWORKINGHOURSEC = production.PauseTimeLength,
                FWORKINGHOURSEC = (int)(now - start).TotalSeconds - production.PauseTimeLength, FBARCODETYPE = production.FInputBarType,
                FBARCODE = production.FInputBarCode, C_YMD = now, C_USER = LoginInfo.UserID
            }));
            // Bad lines go into T_SFC_REPORTENTRY5 under the new detail id, numbered from 1 in
            // list order, with the current step also recorded as the previous step and source type
            // 1.
            List<ReportBad> bads = paramaters.ContainsKey("data") ? paramaters["data"].ToObject<List<ReportBad>>() : null;
            if (bads != null && bads.Count > 0)
            {
                await context.Database.SqlNonQueryAsync(ProcessHandleRepository.ReportEntry5(bads.Select((bad, i) => new ReportEntry5
                {
                    FINTERID = production.FReportID, FBODYID = detailID, FDETAILID = Guid.NewGuid().ToString(), FENTRYID = i + 1,
                    FWORKCENTERID = production.WorkCenterID, FRESOURCESID = production.ResourcesID, FFLOWCARDID = production.FFlowCardID,
                    FFLOWCARDDETAILID = production.FFlowCardDetailID, FPROCESSID = production.FProcessID, FCODE = production.FCode, FEMPID = LoginInfo.PAID,
                    FOPTIME = now, FBADREASONSID = bad.FID, FPREFLOWCARDID = production.FFlowCardID, FPREFLOWCARDDETAILID = production.FFlowCardDetailID,
                    FPREPROCESSID = production.FProcessID, FPRECODE = production.FCode, FBADQTY = bad.FQty, FBADSOURCETYPE = 1, C_YMD = now, C_USER = LoginInfo.UserID
                }).ToList()));
            }
            // Quantities are added in SQL, and the total is then read back, so the completion
            // check sees the database total rather than the in-memory one. For example, 95
            // finished plus a report of 5 gives 100; against a plan of 100, isComplete is true.
            // With a plan of 0, any total counts as complete.
            await Exec(context, @"UPDATE T_SFC_FLOWCARDENTRY SET FTOTALFINISHQTY=ISNULL(FTOTALFINISHQTY,0)+@qty, FQUAQTY=ISNULL(FQUAQTY,0)+@pass WHERE FDETAILID=@fcd",
                ("@qty", reportClass.FPassQty + reportClass.FBadQty), ("@pass", reportClass.FPassQty), ("@fcd", production.FFlowCardDetailID));
            decimal finished = context.Database.SqlQueryString("SELECT ISNULL(FTOTALFINISHQTY,0) FROM T_SFC_FLOWCARDENTRY WHERE FDETAILID=@fcd",
                NewParameter(context, "@fcd", production.FFlowCardDetailID)).ToDecimal();
            // The plan comes from the caller's flow card table when it has an FAUXQTY column and
            // at least one row; otherwise from production.FPlanQty.
            decimal plan = dtFlowCard != null && dtFlowCard.Rows.Count > 0 && dtFlowCard.Columns.Contains("FAUXQTY") ? dtFlowCard.Rows[0]["FAUXQTY"].ToDecimal() : production.FPlanQty;
            return new Dictionary<string, object>
            {
                { "reportDetailID", detailID }, { "passQty", reportClass.FPassQty }, { "badQty", reportClass.FBadQty }, { "isComplete", finished >= plan }
            };
        }

        /// <summary>
        /// After the batch report, every SN named in the bad lines, plus the scanned code when the
        /// bar type is 2, is marked reported under the new detail id. SNs in the bad list get
        /// quality status 1, the others 0. For example, bad SN A with scanned SN B sets A to 1 and
        /// B to 0. Distinct keeps each SN to a single update.
        /// </summary>
        public async Task<Dictionary<string, object>> ProcessSNReportRepository(APPServerContext context, JObject paramaters, DataTable dtFlowCard, ProductionAct production, DataTable snQtyInfo, int workStatus)
        {
            Dictionary<string, object> result = await ProcessBatchReportRepository(context, paramaters, dtFlowCard, production, snQtyInfo, workStatus);
            List<ReportBad> bads = paramaters.ContainsKey("data") ? paramaters["data"].ToObject<List<ReportBad>>() : new List<ReportBad>();
            string snCode = production.FInputBarType == 2 ? production.FInputBarCode : "";
            foreach (string sn in bads.Select(o => o.FSNCode).Append(snCode).Where(o => !o.IsNullOrEmpty()).Distinct())
            {
                await Exec(context, "UPDATE T_SFC_BARCODESN SET FISREPORTED=1, FREPORTDETAILID=@did, FQUALITYSTATUS=@bad WHERE FSNCODE=@sn",
                    ("@did", result["reportDetailID"]), ("@bad", bads.Exists(o => o.FSNCode == sn) ? 1 : 0), ("@sn", sn));
            }
            return result;
        }

        public async Task<Dictionary<string, object>> ProcessTCReportRepository(APPServerContext context, JObject paramaters, DataTable dtFlowCard, ProductionAct production, DataTable snQtyInfo, int workStatus)
        {
            Dictionary<string, object> result = await ProcessBatchReportRepository(context, paramaters, dtFlowCard, production, snQtyInfo, workStatus);
            // The scanned code is marked reported here whatever its bar type.
            await Exec(context, "UPDATE T_SFC_BARCODETC SET FISREPORTED=1, FREPORTDETAILID=@did WHERE FTCCODE=@tc",
                ("@did", result["reportDetailID"]), ("@tc", production.FInputBarCode));
            return result;
        }

        /// <summary>
        /// Runs after a quantity report: it updates the moulds, reduces the fed material against
        /// the new detail id, then writes the new reported total to the resource state and mirrors
        /// it in memory.
        /// </summary>
        public async Task CommonAfterReportRepository(APPServerContext context, JObject paramaters, DataTable dtFlowCard, ProductionAct production, Dictionary<string, object> reportReturn)
        {
            ReportClass reportClass = paramaters["submitData"].ToObject<ReportClass>();
            await MouldHandleRepository.UpdateMouldByReport(context, reportClass, production.FReportID, production.FCode);
            // The material helper itself decides whether the step consumes fed material.
            await MaterialHandleRepository.CheckMaterialAndReduceAsync(context, production, reportClass.FPassQty, reportClass.FBadQty,
                reportReturn["reportDetailID"].ToStringEx(), production.FInputBarCode);
            // The state is written from FReportedQty before the in-memory increment, so both end
            // up with the same total; for example, 20 already reported plus 5 passed and 1 bad
            // writes 26, and FReportedQty then becomes 26.
            await SetState(context, production, new Dictionary<string, object> { { "FREPORTQTY", production.FReportedQty + reportClass.FPassQty + reportClass.FBadQty } });
            production.FReportedQty += reportClass.FPassQty + reportClass.FBadQty;
            production.FTotalFinishQty += reportClass.FPassQty + reportClass.FBadQty;
            production.FQuaQty += reportClass.FPassQty;
            // Remaining quantity is recomputed from the updated in-memory total and does not read
            // the database again.
            production.FLastQty = production.FPlanQty - production.FTotalFinishQty;
        }

        /// <summary>
        /// 结束当前汇报：关闭状态段与模具，完工时关闭工序，清空资源状态
        /// </summary>
        public async Task<bool> AutoProcessAllCancel(APPServerContext context, DataTable dtFlowCard, ProductionAct production)
        {
            // Returns false without writing anything when no report is open. Otherwise every open
            // segment and mould row is closed with one shared timestamp, the moulds go back to
            // status 1, and the report is marked 9/9 with its end time.
            if (production.FReportID.IsNullOrEmpty())
            {
                return false;
            }
            DateTime now = DateTime.Now;
            await Exec(context, "UPDATE T_SFC_REPORTENTRY8 SET FEDTIME=@now, FTOTALSEC=DATEDIFF(SECOND,FSDTIME,@now) WHERE FINTERID=@rid AND FEDTIME IS NULL",
                ("@now", now), ("@rid", production.FReportID));
            await Exec(context, "UPDATE T_SFC_REPORTENTRY4 SET FDOWNTIME=@now WHERE FINTERID=@rid AND FDOWNTIME IS NULL", ("@now", now), ("@rid", production.FReportID));
            await MouldHandleRepository.UpdateMouldStatusByReport(context, "1", production.FReportID);
            await Exec(context, "UPDATE T_SFC_REPORT SET FTYPEID=9, FRUNTYPE=9, FENDTIME=@now WHERE FINTERID=@rid", ("@now", now), ("@rid", production.FReportID));
            decimal finished = context.Database.SqlQueryString("SELECT ISNULL(FTOTALFINISHQTY,0) FROM T_SFC_FLOWCARDENTRY WHERE FDETAILID=@fcd",
                NewParameter(context, "@fcd", production.FFlowCardDetailID)).ToDecimal();
            // The step is closed only when the finished total reaches a positive plan; for
            // example, 100 finished against a plan of 100 closes it, while a plan of 0 never does.
            if (finished >= production.FPlanQty && production.FPlanQty > 0)
            {
                await ProcessHandleRepository.OverAndCloseOpearte(context, new Dictionary<string, object>
                {
                    { "FFlowCardID", production.FFlowCardID }, { "FFlowCardDetailID", production.FFlowCardDetailID }, { "NowTime", now },
                    { "FCode", production.FCode }, { "FMODETAILID", production.FMODETAILID }
                });
            }
            // Clears every link from the resource to the report and step and sets it back to G.
            // The staff and equipment duty rows are left in place.
            await Exec(context, @"UPDATE T_SFC_RESOURCEWORKSTATE SET FREPORTID=NULL, FREPORTDETAILID=NULL, FMOID=NULL, FFLOWCARDID=NULL, FFLOWCARDDETAILID=NULL,
                                     FPROCESSID=NULL, FCODE=NULL, FINPUTBARTYPE=NULL, FINPUTBARCODE=NULL, FREPORTQTY=0, FDATASTATUS='G', FSTATUSTIME=@now WHERE FINTERID=@res",
                ("@now", now), ("@res", production.ResourcesID));
            return true;
        }

        public async Task ProcessLogRepository(ProductionAct production, string logType, string msg, string phoneID, APPServerContext context = null)
        {
            // The description is the log type alone, or "type：message" when a message is given. A
            // null production leaves the resource and report ids null.
            List<OperateLog> logs = new List<OperateLog>
            {
                new OperateLog
                {
                    FINTERID = Guid.NewGuid().ToString(), FPHONEID = phoneID, FRESOURCEID = production?.ResourcesID, FREPORTID = production?.FReportID,
                    FEMPID = LoginInfo.PAID, FOPERATETIME = DateTime.Now, FDESCRIPTION = msg.IsNullOrEmpty() ? logType : logType + "：" + msg,
                    C_YMD = DateTime.Now, C_USER = LoginInfo.UserID
                }
            };
            // With a caller context the log is written inside the caller's work; otherwise a
            // short-lived context of its own is used.
            if (context != null)
            {
                await context.Database.SqlNonQueryAsync(ProcessHandleRepository.InsertOperateLog(logs));
                return;
            }
            using APPServerContext logContext = NewContext();
            await logContext.Database.SqlNonQueryAsync(ProcessHandleRepository.InsertOperateLog(logs));
        }
    }
}
