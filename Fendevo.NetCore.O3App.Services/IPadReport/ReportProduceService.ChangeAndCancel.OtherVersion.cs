/*
 * Applies state changes and full cancellation to the production report bound to a device's
 * resource, as a partial of ReportProduceService. Both methods follow the same path: they check
 * the JObject parameters, resolve the resource and its report ID through _iReportCheck, take the
 * ProductionAct from a per-device ReportData cache entry or load it from the database, then call
 * repository methods and log the outcome. The cache key is LoginInfo.DBAias plus phoneID, and the
 * entry is written back with a 60-minute expiry only after a successful run. Failures are logged
 * through ProcessLogRepository with the exception message and then rethrown.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using BasicTableName = Fendevo.NetCore.O3App.Domain.Enums.ReportCodes.BasicTableName;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {
        /// <summary>
        /// Changes the working state of the report on a resource: basicType 1 to 4 selects the
        /// operation, after optional team and shift overrides and a team or shift fallback. Returns
        /// the ProductionAct held in the cache entry.
        /// </summary>
        public async Task<ProductionAct> ProcessChangeStateServices(JObject paramaters)
        {
            // Starts as an empty object so the catch block has a report to log even when
            // validation fails before any report is found.
            ProductionAct reportMsg = new ProductionAct();

            // Stays empty until a switch case sets it, so failures in validation or lookup are
            // logged with an empty operation name.
            string operateType = string.Empty;

            try
            {
                // Each required key must exist and be non-empty, and basicType must also parse as
                // an int; any failure throws O3AppException with code 400.
                if (!paramaters.ContainsKey("phoneID"))
                {
                    throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
                }
                if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【手机ID】信息为空", 400);
                }
                if (!paramaters.ContainsKey("resource"))
                {
                    throw new O3AppException("【资源】传参信息错误，未定义", 400);
                }
                if (paramaters["resource"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【资源】信息为空", 400);
                }
                if (!paramaters.ContainsKey("basicType"))
                {
                    throw new O3AppException("【操作类型】传参信息错误，未定义", 400);
                }
                if (!int.TryParse(paramaters["basicType"].ToStringEx(), out int basicType))
                {
                    throw new O3AppException("【操作类型】传参类型错误，值设定有误", 400);
                }
                // Team and shift are optional; when a key is absent or empty, its lookup is
                // skipped and the report's current values stay in place.
                string teamNO = string.Empty;
                string shiftNO = string.Empty;
                if (paramaters.ContainsKey("team"))
                {
                    teamNO = paramaters["team"].ToStringEx();
                }
                if (paramaters.ContainsKey("shift"))
                {
                    shiftNO = paramaters["shift"].ToStringEx();
                }
                // Processing is refused with code 500 while ReportParams.IsIni is false.
                if (!ReportParams.IsIni)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }
                // The result must hold both "resourceID" and "reportID" keys, or the dictionary
                // indexer throws; reportID may be empty, which the check further down accepts.
                Dictionary<string, string> retDicData = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                string resourceID = retDicData["resourceID"];
                string reportID = retDicData["reportID"];
                List<Basic> listData = null;
                Basic teamData = null;
                if (!teamNO.IsNullOrEmpty())
                {
                    // Looks in the cached team list first and queries with basicType "8" only when
                    // the cache is missing or lacks teamNO; if the team is still absent after the
                    // query, code 404 is thrown.
                    _cache.TryGetValue(LoginInfo.DBAias + BasicTableName.BDTeam.ToString(), out listData);
                    if (listData == null) listData = new List<Basic>();
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(teamNO)))
                    {
                        listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>(){
                            {"basicType","8"},{"basicNO",teamNO}
                        });
                    }
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(teamNO)))
                    {
                        throw new O3AppException("班组信息【" + teamNO + "】未找到", 404);
                    }
                    teamData = listData.First(o => o.FNO.Equals(teamNO));
                }

                Basic shiftData = null;
                if (!shiftNO.IsNullOrEmpty())
                {
                    // listData is reused here: TryGetValue overwrites it with the cached shift
                    // list, and a miss falls back to a query with basicType "9".
                    _cache.TryGetValue(LoginInfo.DBAias + BasicTableName.BDShift.ToString(), out listData);
                    if (listData == null) listData = new List<Basic>();
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(shiftNO)))
                    {
                        listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>(){
                            {"basicType","9"},{"basicNO",shiftNO}
                        });
                    }
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(shiftNO)))
                    {
                        throw new O3AppException("班次信息【" + shiftNO + "】未找到", 404);
                    }
                    shiftData = listData.First(o => o.FNO.Equals(shiftNO));
                }

                // One cache entry per database alias and device holds a ReportData whose AllReport
                // list can carry reports for several resources.
                string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                if (!_cache.TryGetValue(cacheName, out ReportData reportData))
                {
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
                }

                // Only the first report returned from the database for this device and resource is
                // added; an empty result throws 404.
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    List<ProductionAct> reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (reportListTemp == null || reportListTemp.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(reportListTemp[0]);
                }
                // After the load above a match is expected, but a null match still throws 404
                // rather than continuing with an empty report.
                reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                // The ID check runs only when the resource lookup returned a report ID; an empty
                // reportID skips it.
                if (!reportID.IsNullOrEmpty())
                {
                    if (!reportID.Equals(reportMsg.FReportID))
                    {
                        throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                    }
                }
                // Explicit team and shift values from the request replace whatever the report
                // held, before the fallback below runs.
                if (teamData != null)
                {
                    reportMsg.TeamID = teamData.FID;

                    reportMsg.TeamNO = teamData.FNO;

                    reportMsg.TeamName = teamData.FNAME;
                }

                if (shiftData != null)
                {
                    reportMsg.ShiftID = shiftData.FID;

                    reportMsg.ShiftNO = shiftData.FNO;

                    reportMsg.ShiftName = shiftData.FNAME;
                }

                DateTime sysTime = DateTime.Now;

                // When no team is set and at least one employee is on duty, the first employee's
                // team and shift at the current time are read; only fields that are still empty
                // are filled, so a shift from the request is kept.
                if (reportMsg.TeamID.IsNullOrEmpty() && reportMsg.EmpDutys.Count > 0)
                {
                    DataTable dtEmpInfo = await _iReportInfoLoad.GetTeamShift(reportMsg.EmpDutys[0].FEmpID, sysTime);

                    if (dtEmpInfo != null && dtEmpInfo.Rows.Count > 0)
                    {
                        if (reportMsg.TeamID.IsNullOrEmpty())
                        {
                            reportMsg.TeamID = dtEmpInfo.Rows[0]["FTeamID"].ToStringEx();

                            reportMsg.TeamNO = dtEmpInfo.Rows[0]["FTeamNO"].ToStringEx();

                            reportMsg.TeamName = dtEmpInfo.Rows[0]["FTeamName"].ToStringEx();
                        }
                        if (reportMsg.ShiftID.IsNullOrEmpty())
                        {
                            reportMsg.ShiftID = dtEmpInfo.Rows[0]["FShiftID"].ToStringEx();

                            reportMsg.ShiftNO = dtEmpInfo.Rows[0]["FShiftNO"].ToStringEx();

                            reportMsg.ShiftName = dtEmpInfo.Rows[0]["FShiftName"].ToStringEx();
                        }
                    }
                }
                // The value is read from the parameters again, not from the parsed basicType; any
                // value other than 1 to 4 throws 400 before a repository call and is logged with
                // an empty operation name.
                switch (paramaters["basicType"].ToInt())
                {
                    case 1:
                        // A process flagged FIsUpperMold needs at least one MouldInfos entry
                        // before changeover or debugging can proceed.
                        if (reportMsg.FIsUpperMold && !(reportMsg.MouldInfos.Count > 0))
                            throw new Exception("当前工序必须上模");
                        operateType = "工序换型";
                        await ((IReportProduceRepository)repository).ProcessRemodelRepository(reportMsg);
                        break;
                    case 2:
                        if (reportMsg.FIsUpperMold && !(reportMsg.MouldInfos.Count > 0))
                            throw new Exception("当前工序必须上模");
                        // For feeding processes, remainder holds the first inventory line with
                        // FQty of zero or less, or null if none; that value decides whether the
                        // feed is rejected as incomplete.
                        if (reportMsg.FIsFeed)
                        {
                            var remainder = reportMsg.MatInventorys.FirstOrDefault(s => s.FQty <= 0);
                            if (!remainder.IsNullOrEmpty())
                                throw new Exception("工序所投料不齐全");
                        }
                        // The inspection result is computed before the repository call and passed
                        // into ProcessDebugMachineRepository together with the report.
                        var dtInspection = _iReportCheck.CheckInspectSolution(reportMsg);
                        operateType = "工序调机";
                        await ((IReportProduceRepository)repository).ProcessDebugMachineRepository(dtInspection, reportMsg);
                        break;
                    case 3:
                        // The condition throws when FDataStatus is "H", "F", "K" or "L"; for
                        // example "F" makes the inner conjunction false, its negation true, and
                        // the pause is refused.
                        if (!(!reportMsg.FDataStatus.Equals("H") &&
                            !reportMsg.FDataStatus.Equals("F") &&
                            !reportMsg.FDataStatus.Equals("K")) ||
                            reportMsg.FDataStatus.Equals("L"))
                        {
                            throw new O3AppException("当前资源处于安灯停工状态，不能工序暂停", 400);
                        }
                        operateType = "工序暂停";
                        await ((IReportProduceRepository)repository).ProcessPauseRepository(paramaters, reportMsg);
                        break;
                    case 4:
                        operateType = "结束暂停";
                        await ((IReportProduceRepository)repository).ProcessPauseOverRepository(reportMsg);
                        break;
                    default:
                        throw new O3AppException("当前操作模式未定义", 400);
                }
                // A success is logged with an empty message; the failure path uses the same call
                // with the exception text.
                await ((IReportProduceRepository)repository).ProcessLogRepository(reportMsg, operateType, "", paramaters["phoneID"].ToStringEx());
                // The entry is removed and set again so the updated ReportData is stored with a
                // fresh 60-minute expiry.
                _cache.Remove(cacheName);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }
            catch (Exception ex)
            {
                // Logs the failure with whatever reportMsg and operateType held when the exception
                // was raised, then rethrows it to the caller.
                await ((IReportProduceRepository)repository).ProcessLogRepository(reportMsg, operateType, ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());

                throw ex;
            }

            return reportMsg;
        }

        /// <summary>
        /// Cancels all completion for the report on a resource inside a database transaction, then
        /// reloads the report from the database and returns the reloaded copy instead of the cached
        /// object.
        /// </summary>
        public async Task<ProductionAct> ProcessAllCancelServices(JObject paramaters)
        {
            // Stays empty until the post-commit reload, so the final return only runs after that
            // reload produced at least one report.
            List<ProductionAct> reportListTempp = new List<ProductionAct>();

            ProductionAct reportMsg = new ProductionAct();
            try
            {
                // Besides phoneID and resource, reportID and fCode are required and must be
                // non-empty, or 400 is thrown.
                if (!paramaters.ContainsKey("phoneID"))
                {
                    throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
                }
                if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【手机ID】信息为空", 400);
                }
                if (!paramaters.ContainsKey("resource"))
                {
                    throw new O3AppException("【资源】传参信息错误，未定义", 400);
                }
                if (paramaters["resource"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【资源】信息为空", 400);
                }
                if (!paramaters.ContainsKey("reportID"))
                {
                    throw new O3AppException("【汇报内码】传参信息错误，未定义", 400);
                }
                if (paramaters["reportID"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【汇报内码】信息为空", 400);
                }
                if (!paramaters.ContainsKey("fCode"))
                {
                    throw new O3AppException("【工序识别码】传参信息错误，未定义", 400);
                }
                if (paramaters["fCode"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【工序识别码】信息为空", 400);
                }
                if (!ReportParams.IsIni)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }
                Dictionary<string, string> retDicData = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                string resourceID = retDicData["resourceID"];
                string reportID = retDicData["reportID"];
                // Unlike the state-change path, the caller's reportID must match the one from the
                // resource lookup, so an empty lookup result against a non-empty parameter throws
                // 500.
                if (!reportID.Equals(paramaters["reportID"].ToStringEx()))
                {
                    throw new O3AppException("当前资源中汇报ID和系统中汇报ID不同", 500);
                }

                string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                if (!_cache.TryGetValue(cacheName, out ReportData reportData))
                {
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
                }
                // Same cache load as the state-change path: fetch from the database when this
                // resource is not yet in the device's ReportData.
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    List<ProductionAct> reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (reportListTemp == null || reportListTemp.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(reportListTemp[0]);
                }
                reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                if (!reportID.IsNullOrEmpty())
                {
                    if (!reportID.Equals(reportMsg.FReportID))
                    {
                        throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                    }
                }

                // The flow card is checked before the transaction opens, so a failure here leaves
                // the database untouched.
                var dtFlowCard = _iReportCheck.CheckFlowCardInfo(paramaters["fCode"].ToStringEx(), 1, paramaters["resource"].ToStringEx(), false, null);

                // The context is built from LoginInfo.DBAias and LoginInfo.UserID;
                // AutoProcessAllCancel runs on this context so its writes commit or roll back
                // together.
                using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    try
                    {
                        context.Database.BeginTransaction();
                        await ((IReportProduceRepository)repository).AutoProcessAllCancel(context, dtFlowCard, reportMsg);
                        context.Database.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        // Rollback runs only while a transaction is still open, then the original
                        // exception is rethrown to the outer handler.
                        if (context.Database.CurrentTransaction != null)
                        {
                            context.Database.RollbackTransaction();
                        }
                        throw ex;
                    }
                    // The reload runs after the commit; if it returns nothing, the cancellation
                    // stays committed while the cache is left unchanged and the error is logged.
                    reportListTempp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (reportListTempp == null || reportListTempp.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    // The stale cached report is replaced by the freshly loaded one so later calls
                    // for this device see the post-cancel state.
                    reportData.AllReport.Remove(reportMsg);
                    reportData.AllReport.Add(reportListTempp[0]);
                    await ((IReportProduceRepository)repository).ProcessLogRepository(reportMsg, "完工注销", "", paramaters["phoneID"].ToStringEx());
                    _cache.Remove(cacheName);
                    _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
                }
            
            }
            catch (Exception ex)
            {
                await ((IReportProduceRepository)repository).ProcessLogRepository(reportMsg, "完工注销", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                throw ex;
            }
            // Returns the first report reloaded after the commit, not the cached reportMsg that
            // was passed to the repository.
            return reportListTempp[0];
        }
    }
}
