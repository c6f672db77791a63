/*
 * Processes one production report submitted from a device as a JSON object: it checks the required
 * keys, confirms the resource's active report ID, resolves team and shift, and finds the report
 * row for the resource in the per-device cached data. It then checks the flow card and, in one
 * database transaction, writes the report through the repository method that matches the report
 * mode, runs the common follow-up, and may auto-close the work. After commit it reloads the row if
 * a close happened, writes a log, and stores the device's report data back in the cache. The cache
 * key is the login database alias plus the phone ID. Any failure is logged with its message and
 * rethrown.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    /// <summary>
    /// 生产汇报处理类
    /// </summary>
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {
        /// <summary>
        /// 汇报执行方法
        /// </summary>
        /// <returns>通用Controller 返回值</returns>
        public async Task<ProductionAct> ProcessReportServices(JObject paramaters)
        {
            // Both objects are created before the try so the outer catch can build its log text
            // even when validation fails early; in that case the log carries whatever a freshly
            // constructed instance holds.
            ProductionAct reportMsg = new ProductionAct();
            ReportClass reportClass = new ReportClass();
            try
            {
                #region 数据传递检查

                #region 传值检查

                // Each required key gets two checks, presence first and then a non-empty string
                // value; either failure throws a 400 before any cache or database work.
                if (!paramaters.ContainsKey("phoneID"))
                {
                    throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
                }

                if (TypeExtend.ToStringEx(paramaters["phoneID"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【手机ID】信息为空", 400);
                }

                if (!paramaters.ContainsKey("resource"))
                {
                    throw new O3AppException("【资源】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["resource"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【资源】信息为空", 400);
                }

                //班组编码
                string teamNO = string.Empty;
                if (!paramaters.ContainsKey("team"))
                {
                    throw new O3AppException("【班组】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["team"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【班组】信息为空", 400);
                }
                teamNO = TypeExtend.ToStringEx(paramaters["team"]);

                //班次编码
                string shiftNO = string.Empty;
                if (!paramaters.ContainsKey("shift"))
                {
                    throw new O3AppException("【班次】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["shift"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【班次】信息为空", 400);
                }
                shiftNO = TypeExtend.ToStringEx(paramaters["shift"]);

                if (!paramaters.ContainsKey("isClose"))
                {
                    throw new O3AppException("【汇报状态】传参信息错误，未定义", 400);
                }

                // isClose only has to parse as an integer; a value such as "yes" fails with a 400.
                if (!int.TryParse(TypeExtend.ToStringEx(paramaters["isClose"]), out int isClose))
                {
                    throw new O3AppException("【汇报状态】传参类型错误，值设定有误", 400);
                }

                if (!paramaters.ContainsKey("submitData"))
                {
                    throw new O3AppException("【汇报信息】传参信息错误，未定义", 400);
                }
                // Both submitData and data must be present whatever the mode, though data is only
                // deserialized in the SN branch below.
                if (!paramaters.ContainsKey("data"))                //针对不良品录入
                {
                    throw new O3AppException("【汇报不良信息】传参信息错误，未定义", 400);
                }
                // The pass and bad quantities from this object drive the zero-quantity check, the
                // auto-close arithmetic and both log messages.
                reportClass = paramaters["submitData"].ToObject<ReportClass>();

                #endregion

                //从缓存中取出基础信息列表信息
                List<Basic> listData = null;

                // Halts with a 500 when the static parameter flag is not set, since later steps
                // read ReportParams settings.
                if (!ReportParams.IsIni)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }

                // The returned dictionary must contain both resourceID and reportID, because the
                // indexers below throw when a key is missing.
                Dictionary<string, string> retDicData = _iReportCheck.JudgeResourceIsUsed(TypeExtend.ToStringEx(paramaters["phoneID"]), TypeExtend.ToStringEx(paramaters["resource"]));

                //当前资源ID
                string resourceID = retDicData["resourceID"];
                string reportID = retDicData["reportID"];

                // The report ID held for the resource must equal the one the device submitted, so
                // a report from a stale screen is rejected before any data is touched.
                if (!reportID.Equals(reportClass.FReportID))
                {
                    throw new O3AppException("当前资源中汇报ID和系统中汇报ID不同", 500);
                }
                //基础信息非必录项目，但是在汇报是必须传进数据库如果为空则传空值

                /*****基础信息缓存****/
                //汇报班组
                Basic teamData = null;
                // teamNO was already checked to be non-empty, so this block always runs. The
                // cached team list is tried first; if it is missing or lacks the code, a single
                // query with basicType 8 replaces the local list, and the query result is not
                // written back to the cache. Example: cache holds teams A and B, request names C,
                // the query runs, and if C is still absent a 404 is thrown.
                if (!teamNO.IsNullOrEmpty())
                {
                    _cache.TryGetValue(LoginInfo.DBAias + BasicTableName.Team.ToString(), out listData);
                    // TryGetValue leaves the out variable null when the key is absent, so an empty
                    // list stands in to keep the Count and Exists calls working.
                    if (listData == null)
                        listData = new List<Basic>();

                    if (listData.Count <= 0 || (!listData.Exists(o => o.FNO.Equals(teamNO))))
                    {
                        listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "8" }, { "basicNO", teamNO } });
                    }

                    if (listData.Count <= 0 || (!listData.Exists(o => o.FNO.Equals(teamNO))))
                    {
                        throw new O3AppException("班组信息【" + teamNO + "】未找到", 404);
                    }
                    // First cannot fail here because the Exists check above guarantees a match.
                    teamData = listData.First(o => o.FNO.Equals(teamNO));
                }

                //汇报班次
                Basic shiftData = null;
                // Same lookup as for the team, using the shift cache key and basicType 9; listData
                // is reread from that key so no team entries carry over.
                if (!shiftNO.IsNullOrEmpty())
                {
                    _cache.TryGetValue(LoginInfo.DBAias + BasicTableName.Shift.ToString(), out listData);
                    if (listData == null)
                        listData = new List<Basic>();

                    if (listData.Count <= 0 || (!listData.Exists(o => o.FNO.Equals(shiftNO))))
                    {
                        listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "9" }, { "basicNO", shiftNO } });
                    }

                    if (listData.Count <= 0 || (!listData.Exists(o => o.FNO.Equals(shiftNO))))
                    {
                        throw new O3AppException("班次信息【" + shiftNO + "】未找到", 404);
                    }
                    shiftData = listData.First(o => o.FNO.Equals(shiftNO));
                }


                //以下开始获取缓存汇报数据
                string cacheName = LoginInfo.DBAias + TypeExtend.ToStringEx(paramaters["phoneID"]);
                // When the device has no cached data, a new ReportData is built from the phone ID,
                // the current user and the current time; it only reaches the cache in the final
                // Set.
                if (!_cache.TryGetValue<ReportData>(cacheName, out ReportData reportData))
                {
                    reportData = new ReportData(TypeExtend.ToStringEx(paramaters["phoneID"]), LoginInfo.UserID, DateTime.Now);
                }
                // When the resource has no entry, it is loaded from the database and only the
                // first returned row is added.
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    //如果没找当前资源则重新加载  一般情况不会遇到这种情况 除非刚刚开工页面未刷新 在去汇报
                    List<ProductionAct> reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(TypeExtend.ToStringEx(paramaters["phoneID"]),
                                            resourceID);
                    if (reportListTemp == null || reportListTemp.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(reportListTemp[0]);
                }
                // The first entry matching the resource is the row this report works on and the
                // method's usual return value.
                reportMsg = reportData.AllReport.Where(o => o.ResourcesID.Equals(resourceID)).FirstOrDefault();
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                // The resource's report ID was already matched against the submitted one, so this
                // check catches a cached row belonging to a different report.
                if (!reportID.IsNullOrEmpty())
                {
                    if (!reportID.Equals(reportMsg.FReportID))
                    {
                        throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                    }
                }
                //检查流程卡信息
                DataTable dtFlowCard = _iReportCheck.CheckFlowCardInfo(reportMsg.FCode, 0, TypeExtend.ToStringEx(paramaters["resource"]), true, reportClass);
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
                // A flow card that reports by turnover code requires the work to have been started
                // with the WK input bar type; otherwise a 500 is thrown.
                if (TypeExtend.ToInt(dtFlowCard.Rows[0]["FREPORTMODE"]) == (int)ReportMode.WC && reportMsg.FInputBarType != (int)InputBarType.WK)
                {
                    throw new O3AppException("当前为周转码汇报，但不是以周转码开工的，请确认！", 500);
                }
                #endregion


                #region 所有数据检查无误 开始执行具体的汇报逻辑
                // Every repository call below gets this context, so all writes share the single
                // transaction begun inside the try.
                using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    try
                    {
                        context.Database.BeginTransaction();
                        // With basicType 2 the quantity check is skipped and a first-inspection
                        // bill is created only when the flow card has FISHEADQC set; any other
                        // value needs a non-zero quantity and a passing inspection-status check.
                        if (TypeExtend.ToInt(paramaters["basicType"]) == 2)   //作业不用检查
                        {
                            if (TypeExtend.ToBoolean(dtFlowCard.Rows[0]["FISHEADQC"]))
                            {
                                await ((IReportProduceRepository)repository).CreateFirstInspectionBillRepository(context, dtFlowCard, reportMsg, reportClass);
                            }
                        }
                        else
                        {
                            // Example: 0 passed and 0 bad throws a 400, and the catch below rolls
                            // the transaction back.
                            if ((reportClass.FPassQty + reportClass.FBadQty) == 0)
                            {
                                throw new O3AppException("【汇报数据】合格数+不合格数为0，不能汇报", 400);
                            }
                            _iReportCheck.CheckInspectionStatus(reportMsg);
                        }


                        // snQtyInfo stays an empty table unless a turnover-code or process-card
                        // check fills it; the auto-close tests read its Rows[0] only behind a
                        // start-mode test that matches the check which filled it, except in WC
                        // mode, where it is always filled.
                        Dictionary<string, object> res = new Dictionary<string, object>();
                        DataTable snQtyInfo = new DataTable();
                        // Quality and Common share the batch path, SN adds per-serial checks, and
                        // WC always checks the turnover code; any other mode writes nothing here
                        // and leaves res empty.
                        switch ((ReportMode)reportMsg.FReportMode)
                        {
                            case ReportMode.Quality:
                            case ReportMode.Common:
                                #region 常规 批次/流程卡模式   开始检查

                                //只有周转码模式 开工类型  才检查周转码是否够扣减
                                if (TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.WC)
                                {
                                    // The two start-mode tests compare one value, so at most one
                                    // of these checks fills snQtyInfo.
                                    snQtyInfo = _iReportCheck.DoCheckTCBeforeReport(reportMsg, reportClass, TypeExtend.ToInt(paramaters["basicType"]));
                                }

                                //只有工序流转卡模式 开工类型  才检查WP是否够扣减
                                if (TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.WORKPROCUDURE)
                                {
                                    snQtyInfo = _iReportCheck.DoCheckWipBeforeReport(reportMsg, reportClass, TypeExtend.ToInt(paramaters["basicType"]));
                                }
                                res = await ((IReportProduceRepository)repository).ProcessBatchReportRepository(context, paramaters, dtFlowCard, reportMsg, snQtyInfo, TypeExtend.ToInt(paramaters["basicType"]));

                                #endregion
                                break;
                            case ReportMode.SN:
                                //只有周转码模式 开工类型  才检查周转码是否够扣减
                                if (TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.WC)
                                {
                                    snQtyInfo = _iReportCheck.DoCheckTCBeforeReport(reportMsg, reportClass, TypeExtend.ToInt(paramaters["basicType"]));
                                }
                                //只有工序流转卡模式 开工类型  才检查WP是否够扣减
                                if (TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.WORKPROCUDURE)
                                {
                                    snQtyInfo = _iReportCheck.DoCheckWipBeforeReport(reportMsg, reportClass, TypeExtend.ToInt(paramaters["basicType"]));
                                }

                                //检查序列号
                                List<ReportBad> reportSnList = paramaters["data"].ToObject<List<ReportBad>>();
                                foreach (var item in reportSnList)
                                {
                                    _iReportCheck.CheckSnReport(reportMsg, reportClass, dtFlowCard, item.FSNCode, TypeExtend.ToInt(paramaters["basicType"]));
                                }


                                res = await ((IReportProduceRepository)repository).ProcessSNReportRepository(context, paramaters, dtFlowCard, reportMsg, snQtyInfo, TypeExtend.ToInt(paramaters["basicType"]));
                                break;
                            case ReportMode.WC:
                                // In WC mode the turnover-code check runs whatever the start mode,
                                // so snQtyInfo always has data for the close test below.
                                snQtyInfo = _iReportCheck.DoCheckTCBeforeReport(reportMsg, reportClass, TypeExtend.ToInt(paramaters["basicType"]));

                                res = await ((IReportProduceRepository)repository).ProcessTCReportRepository(context, paramaters, dtFlowCard, reportMsg, snQtyInfo, TypeExtend.ToInt(paramaters["basicType"]));
                                break;
                        }

                        //执行其他
                        await ((IReportProduceRepository)repository).CommonAfterReportRepository(context, paramaters, dtFlowCard, reportMsg, res);

                        // Holds the result of the last AutoProcessAllCancel that ran; only a true
                        // value triggers the reload after commit.
                        bool cancelRes = false;
                        //是否自动关闭
                        switch ((ReportMode)reportMsg.FReportMode)
                        {
                            case ReportMode.Quality:
                            case ReportMode.Common:
                                //按开工数量终止工单
                                if ((TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.WC                                       //启用周转码
                                    && (TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FTOTQUAQTY"]) + reportClass.FPassQty + reportClass.FBadQty) == TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FQTY"]))
                                    || (TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.WORKPROCUDURE                          //启用完工流转卡
                                    && (TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FTOTQTY"]) + reportClass.FPassQty + reportClass.FBadQty) == TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FQTY"])))
                                {
                                    cancelRes = await ((IReportProduceRepository)repository).AutoProcessAllCancel(context, dtFlowCard, reportMsg);
                                }
                                // For batch start the close depends on the repository reporting
                                // isComplete and on the FIsCloseAfterReport setting; res must
                                // contain isComplete or the indexer throws.
                                if (TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.Batch          //开工模式 按批
                                    && TypeExtend.ToBoolean(res["isComplete"])     //是否完工，汇报后检查是否最后一道工序
                                    )
                                {
                                    if (ReportParams.FIsCloseAfterReport)
                                    {
                                        cancelRes = await ((IReportProduceRepository)repository).AutoProcessAllCancel(context, dtFlowCard, reportMsg);
                                    }

                                }
                                break;
                            case ReportMode.SN:
                                // && binds tighter than ||, so this reads as SN start with exactly
                                // one unit reported, or the turnover-code total test, or the
                                // process-card total test. Example: SN start, 1 passed and 0 bad
                                // closes at once.
                                if ((TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.SN                     //开工模式 按序列号
                                      && (reportClass.FBadQty + reportClass.FPassQty == 1)
                                      )
                                    || (TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.WC                    //启用周转码
                                        && (TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FTOTQUAQTY"]) + reportClass.FPassQty + reportClass.FBadQty) == TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FQTY"])
                                        || (TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.WORKPROCUDURE    //启用完工流转卡
                                        && (TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FTOTQTY"])+reportClass.FPassQty+reportClass.FBadQty)==TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FQTY"]))
                                        ))
                                {
                                    cancelRes = await ((IReportProduceRepository)repository).AutoProcessAllCancel(context, dtFlowCard, reportMsg);
                                }

                                if (TypeExtend.ToInt(dtFlowCard.Rows[0]["FSTARTMODE"]) == (int)StartMode.Batch          //开工模式 按批
                                  && TypeExtend.ToBoolean(res["isComplete"])     //是否完工，汇报后检查是否最后一道工序
                                    )
                                {
                                    //汇报完成后是否关闭
                                    if (ReportParams.FIsCloseAfterReport)
                                    {
                                        cancelRes = await ((IReportProduceRepository)repository).AutoProcessAllCancel(context, dtFlowCard, reportMsg);
                                    }

                                }
                                break;
                            case ReportMode.WC:
                                // WC mode always compares FTOTQUAQTY plus this report's quantities
                                // with FQTY, whatever the start mode.
                                if ((TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FTOTQUAQTY"]) + reportClass.FPassQty + reportClass.FBadQty) == TypeExtend.ToDecimal(snQtyInfo.Rows[0]["FQTY"]))
                                {
                                    cancelRes = await ((IReportProduceRepository)repository).AutoProcessAllCancel(context, dtFlowCard, reportMsg);
                                }
                                break;
                        }
                        // Commit comes only after the report write, the common follow-up and any
                        // close, so all of them land together or not at all.
                        context.Database.CommitTransaction();

                        // The reload and the 404 below run after CommitTransaction, so a failure
                        // here does not undo the written report.
                        if (cancelRes)
                        {
                            //汇报加载的时候去掉ID未设置条件
                            List<ProductionAct> reportListTempp = await _iReportInfoLoad.GetReportDataFromDB(TypeExtend.ToStringEx(paramaters["phoneID"]),
                                                    resourceID);
                            if (reportListTempp == null || reportListTempp.Count == 0)
                            {
                                throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                            }
                            // After a close, the reloaded row replaces the in-memory one in the
                            // cached report data and becomes the return value.
                            int cachedIndex = reportData.AllReport.FindIndex(o => o.ResourcesID.Equals(resourceID));
                            if (cachedIndex >= 0)
                            {
                                reportData.AllReport[cachedIndex] = reportListTempp[0];
                            }
                            reportMsg = reportListTempp[0];
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rollback is attempted only while a transaction is open; the exception
                        // then goes on to the outer catch, which logs it again with its message.
                        if (context.Database.CurrentTransaction != null)
                        {
                            context.Database.RollbackTransaction();
                        }
                        throw ex;
                    }
                    // The success log uses an empty error text; its message repeats the pass and
                    // bad quantities from the submitted data.
                    await ((IReportProduceRepository)repository).ProcessLogRepository(reportMsg, "汇报（合格数：" + reportClass.FPassQty.ToString()
                            + "不良数：" + reportClass.FBadQty.ToString() + "）", "", TypeExtend.ToStringEx(paramaters["phoneID"]), null);

                    //最后把缓存刷新，避免给逻辑处理以及页面刷新  产生影响
                    //通过timespan方式
                    _cache.Remove(cacheName);
                    // The entry written back includes any row added from the database or replaced
                    // after a close; the TimeSpan overload makes it expire 60 minutes after this
                    // write.
                    _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
                }
                #endregion
            }
            catch (Exception ex)
            {
                // reportMsg may still be the empty instance from the start when the failure came
                // before the resource row was found; throw keeps the original stack trace.
                await ((IReportProduceRepository)repository).ProcessLogRepository(reportMsg, "汇报（合格数：" + reportClass.FPassQty.ToString()
                    + "不良数：" + reportClass.FBadQty.ToString() + "）", TypeExtend.ToStringEx(ex.Message), TypeExtend.ToStringEx(paramaters["phoneID"]), null);
                throw;
            }

            // Returns the cached row with team and shift applied, or the freshly reloaded row when
            // a close happened.
            return reportMsg;
        }
    }
}
