/*
 * Handles a start-of-work scan from a handheld device. It checks the request fields, resolves the
 * team and shift from the memory cache or the database, and finds the device's report entry for
 * the resource. It then validates the barcode according to its type to get a quantity and an
 * optional flow-card detail id. Finally it writes the start inside a database transaction and
 * stores the device's report data back in the cache. Cache keys are LoginInfo.DBAias plus a
 * suffix, and a failure after the edits begin rolls the report object back from a JSON snapshot.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums.ReportCodes;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {
        /// <summary>
        /// Returns the ProductionAct held inside the device's ReportData, edited in place. It also
        /// adds reportQty and flowcardDetailID to paramaters, and JObject.Add throws if the caller
        /// already sent either key.
        /// </summary>
        public async Task<ProductionAct> ProcessStartServices(JObject paramaters)
        {
            // An empty instance lets the outer catch log even when validation fails early; its
            // FInputBarCode is then null.
            ProductionAct productionAct = new ProductionAct();
            // Holds a JSON copy of the report before editing; null means there is nothing to
            // restore.
            string before = null;

            try
            {
                #region 参数检查；
                // 手机ID检查；
                if (!paramaters.ContainsKey("phoneID"))
                {
                    throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
                }
                // A present but empty value gets its own 400 message, separate from a missing key.
                if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【手机ID】信息为空", 400);
                }

                // 资源检查；
                if (!paramaters.ContainsKey("resource"))
                {
                    throw new O3AppException("【资源】传参信息错误，未定义", 400);
                }
                if (paramaters["resource"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【资源】信息为空", 400);
                }

                // 班组检查；
                string teamNO = string.Empty;
                if (!paramaters.ContainsKey("team"))
                {
                    throw new O3AppException("【班组】传参信息错误，未定义", 400);
                }
                // Only the key is required here; an empty team skips the lookup below and leaves
                // the team fields as "".
                teamNO = paramaters["team"].ToStringEx();

                // 班次检查；
                string shiftNO = string.Empty;
                if (!paramaters.ContainsKey("shift"))
                {
                    throw new O3AppException("【班次】传参信息错误，未定义", 400);
                }
                // As with team, an empty shift is allowed and skips the shift lookup.
                shiftNO = paramaters["shift"].ToStringEx();

                // 扫描条码类型检查；
                if (!paramaters.ContainsKey("barType"))
                {
                    // Only presence is checked here; the value is checked by the switch on barType
                    // further down.
                    throw new O3AppException("【条码类型】传参信息错误，未定义", 400);
                }

                // 扫描条码检查；
                if (!paramaters.ContainsKey("barCode"))
                {
                    throw new O3AppException("【扫描条码】传参信息错误，未定义", 400);
                }
                if (paramaters["barCode"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【扫描条码】信息为空", 400);
                }
                #endregion

                #region 变量设置；
                decimal reportQty = 0;
                string sn = string.Empty;


                List<Basic> bizBasics = null;

                // Report parameters must already be loaded, or the user is told with a 500 to log
                // in again.
                if (!ReportParams.IsIni)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }
                #endregion

                #region 判断资源是否已被占用；
                // The returned dictionary must hold resourceID, reportID and standPro; a missing
                // key makes the indexer throw KeyNotFoundException.
                Dictionary<string, string> judge = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                productionAct.ResourcesID = judge["resourceID"];
                string reportID = judge["reportID"];
                #endregion

                #region 班组检查；
                Basic teamBasic = null;
                if (!teamNO.IsNullOrEmpty())
                {
                    // A cache miss leaves bizBasics null, which is replaced by an empty list;
                    // bizBasics is reused later for the shift lookup.
                    _cache.TryGetValue(LoginInfo.DBAias + BasicTableName.T_PRD_SHIFTGROUP, out bizBasics);
                    if (bizBasics == null)
                    {
                        bizBasics = new List<Basic>();
                    }

                    // The cached list is trusted only if it already contains this team number;
                    // otherwise the database is queried for that number alone.
                    if (bizBasics.Count <= 0 || !bizBasics.Exists(c => c.FNO == teamNO))
                    {
                        bizBasics = await _iSysConfigData.QueryALLResource(new Dictionary<string, string> { { "basicType", "8" }, { "basicNO", teamNO } });
                    }
                    // Checked again after the query, so an unknown team ends in a 404.
                    if (bizBasics.Count <= 0 || !bizBasics.Exists(c => c.FNO == teamNO))
                    {
                        throw new O3AppException($"班组信息【{teamNO}】未找到", 404);
                    }
                    teamBasic = bizBasics.First(c => c.FNO == teamNO);
                }
                #endregion

                #region 班次检查；
                Basic shiftBasic = null;
                if (!shiftNO.IsNullOrEmpty())
                {
                    // Same pattern as the team lookup, with its own cache key and basicType.
                    _cache.TryGetValue(LoginInfo.DBAias + BasicTableName.T_ENG_SHIFTSLICE, out bizBasics);
                    if (bizBasics == null)
                    {
                        bizBasics = new List<Basic>();
                    }

                    if (bizBasics.Count <= 0 || !bizBasics.Exists(c => c.FNO == shiftNO))
                    {
                        bizBasics = await _iSysConfigData.QueryALLResource(new Dictionary<string, string> { { "basicType", "9" }, { "basicNO", shiftNO } });
                    }
                    if (bizBasics.Count <= 0 || !bizBasics.Exists(c => c.FNO == shiftNO))
                    {
                        throw new O3AppException($"班次信息【{shiftNO}】未找到", 404);
                    }
                    shiftBasic = bizBasics.First(c => c.FNO == shiftNO);
                }
                #endregion

                #region 初始汇报单；
                ReportData aReportData;
                // Per-device cache key: for example alias "A" and phone "P1" give "AP1". The same
                // key is rewritten after a successful save.
                string ReportKey = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                if (!_cache.TryGetValue(ReportKey, out aReportData))
                {
                    // A device with no cached data starts a new ReportData stamped with the
                    // current user and time.
                    aReportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
                }
                if (!aReportData.AllReport.Exists(c => c.ResourcesNO == paramaters["resource"].ToStringEx()))
                {
                    // The entry is loaded by the resource id from the resource check, and only the
                    // first row returned is added.
                    List<ProductionAct> aDatas = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), productionAct.ResourcesID);
                    if (aDatas == null || aDatas.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    aReportData.AllReport.Add(aDatas[0]);
                }
                // From here productionAct is the object inside aReportData, so every edit below
                // changes the data that will be cached.
                productionAct = aReportData.AllReport.FirstOrDefault(c => c.ResourcesNO == paramaters["resource"].ToStringEx());
                if (productionAct == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                // An empty reportID skips the check; otherwise it must match the cached report's
                // id.
                if (!reportID.IsNullOrEmpty() && !reportID.Equals(productionAct.FReportID))
                {
                    throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                }

                #endregion

                #region 检查条码是否存在，数量是否满足；

                // Type 1 yields only a quantity. Type 2 yields an sn with a quantity of 1. Types 3
                // and 4 yield both through the out parameter.
                switch (Convert.ToInt32(paramaters["barType"]))
                {
                    case 1:
                        reportQty = _iReportCheck.CheckFcode(paramaters["barCode"].ToStringEx(), paramaters["resource"].ToStringEx());
                        break;
                    case 2:
                        sn = _iReportCheck.CheckSNAndReturnFlowDetailId(productionAct.ResourcesID, paramaters["barCode"].ToStringEx(), 1, paramaters["resource"].ToStringEx());
                        reportQty = 1;
                        break;
                    case 3:
                        sn = _iReportCheck.CheckTCAndReturnFlowDetailId(productionAct.ResourcesID, paramaters["barCode"].ToStringEx(), 1, paramaters["resource"].ToStringEx(), out reportQty);
                        break;
                    case 4:
                        sn = _iReportCheck.CheckWIPAndReturnFlowDetailId(productionAct.ResourcesID, paramaters["barCode"].ToStringEx(), productionAct, out reportQty);
                        break;
                    default:
                        throw new O3AppException("当前条码对应的开工模式未定义", 400);
                }

                // With no sn the barcode itself is checked in mode 1; otherwise the sn is checked
                // in mode 2.
                if (sn.IsNullOrEmpty())
                {
                    _iReportCheck.CanResourceUse(1, paramaters["barCode"].ToStringEx(), productionAct.ResourcesID, paramaters["resource"].ToStringEx());
                }
                else
                {
                    _iReportCheck.CanResourceUse(2, sn, productionAct.ResourcesID, paramaters["resource"].ToStringEx());
                }
                #endregion

                #region 构建更新的参数；
                // A failed save puts the cached report back as it was.
                before = JsonConvert.SerializeObject(productionAct);
                // Team and shift fields become empty strings when no team or shift was supplied.
                productionAct.ReportStartTimeLength = 0;
                productionAct.FInputBarType = paramaters["barType"].ToInt();
                productionAct.FInputBarCode = paramaters["barCode"].ToStringEx();
                productionAct.TeamID = teamBasic != null ? teamBasic.FID : "";
                productionAct.TeamNO = teamBasic != null ? teamBasic.FNO : "";
                productionAct.TeamName = teamBasic != null ? teamBasic.FNAME : "";
                productionAct.ShiftID = shiftBasic != null ? shiftBasic.FID : "";
                productionAct.ShiftNO = shiftBasic != null ? shiftBasic.FNO : "";
                productionAct.ShiftName = shiftBasic != null ? shiftBasic.FNAME : "";
                // A non-numeric standPro throws here, after the snapshot is taken, so the catch
                // restores the report.
                productionAct.StandPro = Convert.ToDecimal(judge["standPro"]);
                // The repository call receives paramaters, so these derived values travel with the
                // request fields.
                paramaters.Add("reportQty", reportQty.ToString());
                paramaters.Add("flowcardDetailID", sn);
                #endregion

                #region 修改数据库数据；
                // Each call opens its own context for the login's database alias and user.
                using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    try
                    {
                        dbContext.Database.BeginTransaction();
                        await repository.ProcessStartRepository(dbContext, paramaters, productionAct);
                        dbContext.Database.CommitTransaction();
                        // After commit the snapshot is dropped, so a later failure, such as in
                        // logging, does not undo edits that match the database.
                        before = null;
                    }
                    catch (Exception e)
                    {
                        // Rollback only happens while a transaction is still open.
                        if (dbContext.Database.CurrentTransaction != null)
                        {
                            dbContext.Database.RollbackTransaction();
                        }
                        throw e;
                    }

                    // Success log with an empty message. If it throws, the outer catch logs again
                    // but restores nothing.
                    await repository.ProcessLogRepository(productionAct, $"条码{productionAct.FInputBarCode}开工", "", paramaters["phoneID"].ToStringEx());
                    //更新汇报单：刷新缓存；
                    _cache.Remove(ReportKey);
                    // Writes aReportData back for 60 minutes; this is also how a newly built
                    // ReportData first enters the cache.
                    _cache.Set(ReportKey, aReportData, TimeSpan.FromMinutes(60));
                }
                #endregion

            }
            catch (Exception e)
            {
                // Logs the error message, even for validation failures where productionAct is
                // still the empty initial instance.
                await repository.ProcessLogRepository(productionAct, $"条码{productionAct.FInputBarCode}开工", e.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                // PopulateObject overwrites the same instance, so the object inside aReportData
                // returns to its pre-edit values. Replace rebuilds collections instead of
                // appending to them.
                if (before != null) JsonConvert.PopulateObject(before, productionAct, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                throw e;
            }

            // The caller gets the same instance that was stored in the cache.
            return productionAct;
        }
    }
}
