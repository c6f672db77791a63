/*
 * Starts production on a batch of resources sent from one phone, in two passes. The first pass
 * checks each entry: it resolves the resource, looks up team and shift, and loads the resource's
 * report row into the per-phone ReportData held in memory cache. It then checks the barcode by its
 * type to get a quantity and flowcard detail ID, stamps the row and logs the check. The second
 * pass saves every entry inside one database transaction on a shared context. A failure in either
 * pass rolls back the transaction and replays undo actions that restore the stamped rows; on
 * success ReportData is cached again for 60 minutes.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums.ReportCodes;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;

#endregion

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    public partial class ReportProduceService
    {
        /// <summary>
        /// Checks run in a fixed order: phoneID is present and non-empty, barCodeInfo is present
        /// and a non-empty list, then ReportParams.IsIni. Each failure throws O3AppException with
        /// status 400 or 500 before any cache or database work.
        /// </summary>
        public async Task<string> BatchStart(JObject paramaters)
        {
            // Declared outside the loop and reset for each entry, so a barcode case that leaves
            // one unset gives 0 or an empty string, not the previous entry's value.
            decimal qty;
            string flowcardDetailID;
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }

            if ((paramaters["phoneID"]).ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }

            if (!paramaters.ContainsKey("barCodeInfo"))
            {
                throw new O3AppException("【批次开工】传参信息错误，未定义", 400);
            }

            var processStartList = paramaters["barCodeInfo"].ToObject<List<BatchProcessStart>>();
            // The null check also covers a barCodeInfo that deserializes to no list.
            if (processStartList == null || processStartList.Count <= 0)
            {
                throw new O3AppException("【批次开工】信息为空", 400);
            }

            if (!ReportParams.IsIni)
            {
                throw new O3AppException("系统参数加载已失效,请重新登录", 500);
            }

            //缓存ID
            var cacheKey = this.LoginInfo.DBAias + (paramaters["phoneID"]).ToStringEx();
            // The key joins the database alias and phone ID, so each phone gets its own ReportData
            // per database. On a miss a new ReportData is built from the phone ID, user ID and
            // current time, and it is written to the cache only after the whole batch succeeds.
            if (!this._cache.TryGetValue(cacheKey, out ReportData reportData))
            {
                reportData = new ReportData((paramaters["phoneID"]).ToStringEx(), this.LoginInfo.UserID, DateTime.Now);
            }

            // One context serves every save and log in the second pass, so they all share its
            // single transaction.
            using var dbcontext = new APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID);
            // Holds one restore action per stamped row; the outer catch runs them.
            List<Action> undo = new List<Action>();
            try
            {
                foreach (BatchProcessStart processStart in processStartList)
                {
                    //这里是为了后续错误处理，记录日志
                    var errProcess = new ProductionAct();
                    // Starts as an empty ProductionAct so the catch below can still log a failure
                    // that occurs before the resource's cached row is found.
                    try
                    {
                        if (processStart.barCode.IsNullOrEmpty())
                        {
                            throw new O3AppException($"资源【{processStart.resource}】：【扫描条码】信息为空", 400);
                        }

                        //初始化
                        qty = 0;
                        flowcardDetailID = string.Empty;
                        List<Basic> basicList;
                        // The returned lookup supplies resourceID, reportID and standPro; standPro
                        // is applied to the row further down.
                        var 判断资源是否被开工 = this._iReportCheck.JudgeResourceIsUsed((paramaters["phoneID"]).ToStringEx(), processStart.resource);
                        var resourceID = 判断资源是否被开工["resourceID"];
                        var reportID = 判断资源是否被开工["reportID"];

                        //检查资源班组是否存在
                        Basic team = null;
                        if (!processStart.team.IsNullOrEmpty())
                        {
                            // Team list comes from the cache under the alias plus the Team table
                            // name; a null result becomes an empty list.
                            this._cache.TryGetValue(this.LoginInfo.DBAias + BasicTableName.Team, out basicList);
                            basicList ??= new List<Basic>();
                            // When the cached list is empty or lacks the trimmed team number, it
                            // is replaced by a query with basicType 8 and the untrimmed number.
                            // The query result is not written back to the cache.
                            if (basicList.Count <= 0 || !basicList.Exists(e=>e.FNO.Equals(processStart.team.Trim()) ))
                            {
                                var tempBasicList = await this._iSysConfigData.QueryALLResource(new Dictionary<string, string> { { "basicType", "8" }, { "basicNO", processStart.team } });

                                basicList = tempBasicList;
                            }

                            // A team still not found after the query fails the entry with 404.
                            if (basicList.Count <= 0 || !basicList.Exists(e=>e.FNO.Equals(processStart.team.Trim())))
                            {
                                throw new O3AppException(
                                    $"资源【{processStart.resource}】：班组信息【{processStart.team}】未找到", 404);
                            }
                            
                            team = basicList.First(e => e.FNO.Equals(processStart.team.Trim()));
                        }

                        //检查资源班次是否存在
                        Basic shift = null;
                        if (!processStart.shift.IsNullOrEmpty())
                        {
                            this._cache.TryGetValue(this.LoginInfo.DBAias + BasicTableName.TeamShift,
                                out basicList);
                            basicList ??= new List<Basic>();
                            // Same lookup as for the team, using the TeamShift cache entry and
                            // basicType 9.
                            if (basicList.Count <= 0 || !basicList.Exists(e=>e.FNO.Equals(processStart.shift.Trim()) ))
                            {
                                var tempBasicList = await this._iSysConfigData.QueryALLResource(new Dictionary<string, string> { { "basicType", "9" }, { "basicNO", processStart.shift } });

                                basicList = tempBasicList;
                            }
                            
                            if (basicList.Count <= 0 || !basicList.Exists(e=>e.FNO.Equals(processStart.shift.Trim())))
                            {
                                throw new O3AppException(
                                    $"资源【{processStart.resource}】：班次信息【{processStart.shift}】未找到", 404);
                            }
                            
                            shift = basicList.First(e => e.FNO.Equals(processStart.shift.Trim()));
                        }

                        //日志记录使用的信息
                        if (!reportData.AllReport.Exists(e => e.FResourceID.Equals(resourceID)))
                        {
                            //缓存中没有该资源，进行资源的资源读取
                            var list = await this._iReportInfoLoad.GetReportDataFromDB((paramaters["phoneID"]).ToStringEx(),
                                resourceID);
                            // When AllReport has no row for this resource, rows are loaded for
                            // this phone and resource and only the first is kept.
                            if (list == null || list.Count == 0)
                            {
                                throw new O3AppException($"当前资源【{processStart.resource}】汇报信息未找到，请重新加载",
                                    404);
                            }

                            reportData.AllReport.Add(list[0]);
                        }

                        errProcess = reportData.AllReport.FirstOrDefault(e => e.FResourceID.Equals(resourceID));
                        if (errProcess == null)
                        {
                            throw new O3AppException($"当前资源【{processStart.resource}】汇报信息未找到，请重新加载", 404);
                        }

                        // TakeWhile stops at the current entry by reference, so only earlier
                        // entries are compared, and their resourceId is set only after they pass.
                        // Example: entries A and B both resolve to resource R; A passes and gets
                        // resourceId R, so at B the sequence is [A] and the check throws.
                        if (processStartList.TakeWhile(p => p != processStart).Any(p => resourceID.Equals(p.resourceId)))
                        {
                            throw new O3AppException($"资源【{processStart.resource}】在本批次中重复", 400);
                        }

                        // An empty reportID from the lookup skips this check.
                        if (!reportID.IsNullOrEmpty() && !reportID.Equals(errProcess.FReportID))
                        {
                            throw new O3AppException($"资源【{processStart.resource}】中汇报ID和缓存中汇报ID不同", 400);
                        }

                        // 1 returns the quantity and leaves flowcardDetailID empty; 2 fixes the
                        // quantity at 1; 3 and 4 set the quantity through ref, and 4 also gets the
                        // cached row. Any other type throws 400.
                        switch (Convert.ToInt32(processStart.barType))
                        {
                            case 1: // 检查流程卡
                                qty = this._iReportCheck.CheckFcode(processStart.barCode, processStart.resource);
                                break;
                            case 2: // 检查序列号
                                flowcardDetailID =
                                    this._iReportCheck.CheckSNAndReturnFlowDetailId(resourceID, processStart.barCode, 1
                                        , processStart.resource);
                                qty = 1;
                                break;
                            case 3: // 检查周转卡
                                flowcardDetailID =
                                    this._iReportCheck.CheckTCAndReturnFlowDetailId(resourceID, processStart.barCode, 1
                                        , processStart.resource, ref qty);
                                break;
                            case 4: // 检查流转条码
                                flowcardDetailID =
                                    this._iReportCheck.CheckWIPAndReturnFlowDetailId(resourceID, processStart.barCode,
                                        errProcess, ref qty);
                                break;
                            default:
                                throw new O3AppException(
                                    $"资源【{processStart.resource}】：当前条码对应的开工模式未定义", 400);
                        }

                        // check是否已经开工
                        if (flowcardDetailID.IsNullOrEmpty())
                        {
                            // With no flowcard detail ID the usage check runs in mode 1 on the
                            // barcode; otherwise mode 2 runs on the detail ID.
                            _iReportCheck.CanResourceUse(1, processStart.barCode, resourceID, processStart.resource);
                        }
                        else
                        {
                            _iReportCheck.CanResourceUse(2, flowcardDetailID, resourceID, processStart.resource);
                        }

                        // A failed batch puts the cached row back as it was, also what the save wrote on it.
                        ProductionAct act = errProcess; string prev = JsonConvert.SerializeObject(act);
                        // The snapshot is taken before any field below changes. Inserting at index
                        // 0 makes undo run newest first, and Replace makes PopulateObject build
                        // new collections instead of adding to the existing ones.
                        undo.Insert(0, () => JsonConvert.PopulateObject(prev, act, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }));
                        errProcess.ReportStartTimeLength = 0;
                        //外层检查需要填写
                        errProcess.FInputBarType = processStart.barType.ToInt();
                        errProcess.FInputBarCode = processStart.barCode;
                        // A missing team or shift leaves its ID, number and name as empty strings.
                        errProcess.TeamID = team?.FID ?? "";
                        errProcess.TeamNO = team?.FNO ?? "";
                        errProcess.TeamName = team?.FNAME ?? "";
                        errProcess.ShiftID = shift?.FID ?? "";
                        errProcess.ShiftNO = shift?.FNO ?? "";
                        errProcess.ShiftName = shift?.FNAME ?? "";
                        errProcess.StandPro = Convert.ToDecimal(判断资源是否被开工["standPro"]);
                        // Results go onto the entry for the second pass; resourceId also feeds the
                        // duplicate check for later entries.
                        processStart.reportQty = qty.ToDecimal();
                        processStart.flowcardDetailID = flowcardDetailID;
                        processStart.resourceId = resourceID;
                        await ((IReportProduceRepository)this.repository).ProcessLogRepository(errProcess, "批量开工：条码" + processStart.barCode + "开工校验", "", (paramaters["phoneID"]).ToStringEx());
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged with the exception message and rethrown, so the
                        // outer catch runs the undo actions.
                        await ((IReportProduceRepository)this.repository).ProcessLogRepository(errProcess, "批量开工：条码" + processStart.barCode + "开工校验", (ex.Message).ToStringEx(), (paramaters["phoneID"]).ToStringEx());
                        throw;
                    }
                }

                // The transaction starts only after every entry has passed validation.
                dbcontext.Database.BeginTransaction();
                foreach (BatchProcessStart processStart in processStartList)
                {
                    // Finds the row by the resourceId stored on the entry during the first pass.
                    var detailModel = reportData.AllReport.FirstOrDefault(e=>e.FResourceID.Equals(processStart.resourceId));
                    try
                    {
                        // Save and log both get dbcontext, so both sit inside the transaction.
                        await ((IReportProduceRepository)this.repository).ProcessStartWebRepository(dbcontext, processStart, detailModel, (paramaters["phoneID"]).ToStringEx());
                        await ((IReportProduceRepository)this.repository).ProcessLogRepository(detailModel, "批量开工：条码" + processStart.barCode + "开工", "", (paramaters["phoneID"]).ToStringEx(), dbcontext);
                    }
                    catch (Exception ex)
                    {
                        // Rolls back before writing the failure log, which is called without
                        // dbcontext; the outer catch checks CurrentTransaction again before its
                        // own rollback.
                        if (dbcontext.Database.CurrentTransaction != null)
                        {
                            dbcontext.Database.RollbackTransaction();
                        }
                        await ((IReportProduceRepository)this.repository).ProcessLogRepository(detailModel, "批量开工：条码" + processStart.barCode + "开工", (ex.Message).ToStringEx(), (paramaters["phoneID"]).ToStringEx());
                        throw;
                    }
                }
                // Commits only after every entry has been saved and logged.
                dbcontext.Database.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Runs for failures in either pass and restores every row stamped so far.
                foreach (Action u in undo) u();
                if (dbcontext.Database.CurrentTransaction != null)
                {
                    dbcontext.Database.RollbackTransaction();
                }

                throw ex;
            }
            
            //使用过后移除缓存
            this._cache.Remove(cacheKey);
            // Uses an expiration 60 minutes after this call.
            this._cache.Set(cacheKey, reportData, TimeSpan.FromMinutes(60));

            return "批次开工成功";
        }
    }
}
