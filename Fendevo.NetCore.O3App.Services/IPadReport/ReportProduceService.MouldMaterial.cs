/*
 * Handles two shop-floor requests from a handheld client: mounting or unmounting moulds on a
 * resource, and feeding material by barcode. Both methods check the JObject fields and resolve the
 * resource through _iReportCheck.JudgeResourceIsUsed. They then find that resource's ProductionAct
 * in a ReportData cache entry keyed by database alias plus phone ID, loading it from the database
 * if it is absent. After that they validate, persist through the repository, write a log entry and
 * store the cache entry again for 60 minutes. Both methods use the same cache key, so they read
 * and mutate the same cached ProductionAct objects, and on any exception they log the message
 * before rethrowing.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Mail;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    /// <summary>
    /// app生产报工接口实现类
    /// </summary>
    public partial class ReportProduceService : Fendevo.NetCore.O3App.Services.ServiceBase<Fendevo.NetCore.O3App.Domain.Interface.BaseEntity, Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories.IReportProduceRepository>, Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices.IReportProduceService
    {
        /// <summary>
        /// 处理模具上模下模操作
        /// </summary>
        /// <param name="paramaters">请求信息</param>
        /// <returns></returns>
        public async Task<Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model.ProductionAct> ProcessInputMould(JObject paramaters)
        {
            // Starts as an empty ProductionAct so the catch block's log call has an object to
            // pass, even when the failure comes before the cached report is found.
            ProductionAct reportMsg = new ProductionAct();
            // Collects the resolved moulds in request order; the catch block joins their names for
            // the log, so it is empty when the failure comes before any mould is resolved.
            List<Basic> mouldData = new List<Basic>();
            // isUp is checked and read before the try block because the catch block needs it for
            // the log text, so a missing isUp throws without writing a failure log entry.
            if (!paramaters.ContainsKey("isUp"))
            {
                throw new O3AppException("【上下模类型】传参信息错误，未定义", 400);
            }
            bool isUp = paramaters["isUp"].ToBoolean();
            try
            {
                #region  参数解析和检查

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
                if (!paramaters.ContainsKey("data"))
                {
                    throw new O3AppException("【模具列表】传参信息错误，未定义", 400);
                }
                // "data" is a JSON array of mould numbers as a string, for example ["M01","M02"];
                // a null or empty result is rejected, so the loop below always runs at least once.
                List<string> mouldList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx());
                if (mouldList == null || mouldList.Count <= 0)
                {
                    throw new O3AppException("【模具列表】信息为空", 400);
                }
                string reportID = string.Empty;
                if (!ReportParams.IsIni)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }
                #endregion
                #region  检查资源是否可用
                // The returned dictionary must hold the keys "resourceID" and "reportID"; reportID
                // may be empty, which skips the report ID comparison further down.
                Dictionary<string, string> res = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                string resourceID = res["resourceID"];
                reportID = res["reportID"];
                #endregion
                DateTime dtNow = DateTime.Now;
                #region  检查缓存和缓存数据
                // Same key format as in ProcessInputMaterialServices, so mould and material
                // operations from one phone share one ReportData.
                string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                ReportData reportData;
                // A freshly built ReportData is not cached here; it is stored only at the end,
                // after the whole operation succeeds.
                if (!_cache.TryGetValue<ReportData>(cacheName, out reportData))
                {
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, dtNow);
                }
                // When the resource is not in the cached list, only the first record loaded from
                // the database is added.
                if (!reportData.AllReport.Exists((ProductionAct o) => o.ResourcesID.Equals(resourceID)))
                {
                    var tempList = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if ((tempList == null) || (tempList.Count == 0))
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(tempList[0]);
                }
                // reportMsg refers to the object inside reportData.AllReport, so the later edits
                // to MouldInfos and FIsMouldAll change the cached data that is written back at the
                // end.
                reportMsg = reportData.AllReport.FirstOrDefault((ProductionAct o) => o.ResourcesID.Equals(resourceID));
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                // A non-empty resource report ID that differs from the cached one means the cached
                // report belongs to another report, so the request is rejected.
                if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID))
                {
                    throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                }
               
                #endregion
                #region  检查模工具信息数据和信息是否可用
                var listData = new List<Basic>();
                // Mould and jig base data cached per database alias; when nothing is cached the
                // list stays empty and every mould number is queried.
                _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_ENG_MOULDANDJIG.ToString(), out listData);
                if (listData == null)
                {
                    listData = new List<Basic>();
                }
                // Each number is taken from the cache or else queried with the filters shown.
                // Query results are not added to the cache, and a number given twice adds two
                // entries to mouldData.
                foreach (var mouldNO in mouldList)
                {
                    if (!listData.Exists((o) => { return o.FNO.Equals(mouldNO); }))
                    {
                        List<Basic> tempD = await _iSysConfigData.
                            QueryALLResource(new Dictionary<string, string>() { { "basicType", "12" }, { "basicNO", mouldNO } });
                        if (tempD.Count <= 0 || !tempD.Exists((o) => { return o.FNO.Equals(mouldNO); }))
                        {
                            throw new O3AppException("模具信息【" + mouldNO + "】未找到", 404);
                        }
                        mouldData.Add(tempD.First((o) => { return o.FNO.Equals(mouldNO); }));
                    }
                    else
                    {
                        mouldData.Add(listData.First((o) => { return o.FNO.Equals(mouldNO); }));
                    }
                }
                if (mouldData.Count <= 0)
                {
                    throw new O3AppException("模具信息未找到", 404);
                }
                #endregion
                #region  检查上下模信息
                // Mounting checks are delegated to CheckMouldInFlowCard. Unmounting requires every
                // requested mould to have an open MouldInfo, one whose FINTERID matches the
                // mould's FID and that has no FENDTIME.
                if (isUp)
                {
                    _iReportCheck.CheckMouldInFlowCard(mouldData, reportMsg);
                }
                else
                {
                    // A report with no mould records fails with its own message before the
                    // per-mould check.
                    if (reportMsg.MouldInfos.Count > 0)
                    {
                        foreach (var item in mouldData)
                        {
                            //当前模具未上模
                            if (!reportMsg.MouldInfos.Exists((o) => { return o.FINTERID.Equals(item.FID) && (!o.FENDTIME.HasValue); }))
                            {
                                throw new O3AppException("模具信息【" + item.FNAME + "】未上模，不可以下模", 500);
                            }
                        }
                    }
                    else
                    {
                        throw new O3AppException("没有已上模的模治具", 500);
                    }
                }
                #endregion
                #region  保存上下模信息并处理临时信息
                // Persisting comes before the in-memory update, so if the repository throws, the
                // cached MouldInfos stay unchanged.
                await repository.ProcessInputMouldRepository(isUp, mouldData, reportMsg);
                if (isUp)
                {
                    foreach (var mould in mouldData)
                    {
                        // Remounting a mould that has a closed record reopens the first such
                        // record, setting the start to now and clearing the end, instead of adding
                        // a new row. Otherwise a new open record is added.
                        if (reportMsg.MouldInfos.Exists(o => (o.FINTERID == mould.FID) && o.FENDTIME.HasValue))
                        {
                            reportMsg.MouldInfos.FirstOrDefault(o => o.FINTERID == mould.FID && o.FENDTIME.HasValue).FSTARTTIME = dtNow;
                            reportMsg.MouldInfos.FirstOrDefault(o => o.FINTERID == mould.FID && o.FENDTIME.HasValue).FENDTIME = null;
                        }
                        else
                        {
                            reportMsg.MouldInfos.Add(new MouldInfo()
                            {
                                FINTERID = mould.FID,
                                FNUMBER = mould.FNO,
                                FNAME = mould.FNAME,
                                FSTARTTIME = dtNow
                            });
                        }
                    }
                    // Counts open records. FIsMouldAll is true only when that count equals
                    // FMouldCount; for example, with FMouldCount 3 and two moulds open, it is
                    // false.
                    int mouldUpCount = reportMsg.MouldInfos.Where(w => w.FENDTIME.IsNullOrEmpty()).ToList().Count;
                    if (reportMsg.FMouldCount == mouldUpCount)
                    {
                        reportMsg.FIsMouldAll = true;
                    }
                    else
                    {
                        reportMsg.FIsMouldAll = false;
                    }
                }
                else
                {
                    // Closes the first open record of each mould at dtNow. After any unmount not
                    // all moulds can be mounted, so FIsMouldAll is cleared.
                    foreach (var mould in mouldData)
                    {
                        if (reportMsg.MouldInfos.Exists(o => (o.FINTERID == mould.FID) && (!o.FENDTIME.HasValue)))
                        {
                            reportMsg.MouldInfos.FirstOrDefault(o => o.FINTERID == mould.FID && !o.FENDTIME.HasValue).FENDTIME = dtNow;
                        }
                    }
                    reportMsg.FIsMouldAll = false;
                }
                // Log text is built from the joined mould names plus the direction; an empty error
                // message marks a successful operation.
                await repository.ProcessLogRepository(reportMsg, ("模具" + string.Join(",", mouldData.Select(s => s.FNAME).ToList())) + (isUp ? "工序上模" : "工序下模"), "", paramaters["phoneID"].ToStringEx());
                // Removing and then setting rewrites the entry with a fresh 60-minute expiry.
                _cache.Remove(cacheName);
                _cache.Set<ReportData>(cacheName, reportData, TimeSpan.FromMinutes(60.0));
                #endregion
            }
            catch (Exception ex)
            {
                // Logs the failure with the exception message; reportMsg may still be the empty
                // initial object if the failure came early.
                await repository.ProcessLogRepository(reportMsg, ("模具" + string.Join(",", mouldData.Select(s => s.FNAME).ToList())) + (isUp ? "工序上模" : "工序下模"), ex.Message.ToStringEx(),paramaters["phoneID"].ToStringEx());
                throw ex;
            }
            // Returns the cached ProductionAct with its updated mould records.
            return reportMsg;
        }
        /// <summary>
        /// 处理物料投料操作
        /// </summary>
        /// <param name="paramaters">请求信息</param>
        /// <returns></returns>
        public async Task<Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model.ProductionAct> ProcessInputMaterialServices(JObject paramaters)
        {
            // Starts empty so the catch block's log call has an object even when the failure comes
            // before the cached report is found.
            ProductionAct reportMsg = new ProductionAct();
            // Declared outside the try block but assigned only after the parameter and resource
            // checks pass.
            DateTime dtNow;
            try
            {
                #region  参数解析和检查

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
                // Barcode type, barcode and quantity are required here in addition to the phone ID
                // and resource; the whole JObject goes on to CheckUseMaterialInfo and the
                // repository.
                if (!paramaters.ContainsKey("barType"))
                {
                    throw new O3AppException("【条码类型】传参信息错误，未定义", 400);
                }
                if (paramaters["barType"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【条码类型】信息为空", 400);
                }
                if (!paramaters.ContainsKey("barCode"))
                {
                    throw new O3AppException("【条码】传参信息错误，未定义", 400);
                }
                if (paramaters["barCode"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【条码】信息为空", 400);
                }
                if (!paramaters.ContainsKey("fQty"))
                {
                    throw new O3AppException("【条码数量】传参信息错误，未定义", 400);
                }
                // The quantity must be greater than 0, so 0.5 passes while 0 and negatives are
                // rejected.
                if (paramaters["fQty"].ToStringEx().IsNullOrEmpty() || paramaters["fQty"].ToDecimal() <= 0m)
                {
                    throw new O3AppException("【条码数量】应该大于0", 400);
                }
                // Parameters loaded at login must still be initialised; the request fails with 500
                // otherwise.
                if (!ReportParams.IsIni)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }
                #endregion
                #region  检查资源是否可用
                // Resolves the resource ID and its report ID as in ProcessInputMould.
                Dictionary<string, string> res = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                string resourceID = res["resourceID"];
                string reportID = res["reportID"];
                #endregion
                dtNow = DateTime.Now;
                #region  检查缓存和缓存数据
                // Same key as in ProcessInputMould, so both methods work on the same cached
                // ReportData.
                string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                ReportData reportData;
                if (!_cache.TryGetValue<ReportData>(cacheName, out reportData))
                {
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, dtNow);
                }
                // When the resource is missing from the cache, only the first record loaded from
                // the database is added.
                if (!reportData.AllReport.Exists((ProductionAct o) => o.ResourcesID.Equals(resourceID)))
                {
                    var tempList = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if ((tempList == null) || (tempList.Count == 0))
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(tempList[0]);
                }
                // reportMsg refers to the object held in reportData.AllReport, so changes made to
                // it later are stored with the cache entry.
                reportMsg = reportData.AllReport.FirstOrDefault((ProductionAct o) => o.ResourcesID.Equals(resourceID));
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID))
                {
                    throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                }
                // Unlike mould handling, feeding material also requires a non-empty report ID and
                // at least one EmpDutys entry on the report.
                if (reportMsg.FReportID.IsNullOrEmpty())
                {
                    throw new O3AppException("当前资源汇报信息为空，请重新加载", 404);
                }
                if (reportMsg.EmpDutys.Count <= 0)
                {
                    throw new O3AppException("当前资源中上岗信息为空", 404);
                }
                #endregion

                #region  检查投料信息
                // CheckUseMaterialInfo checks the request against the report and returns a
                // dictionary that is passed on unchanged to the repository.
                Dictionary<string, object> dataDic = _iReportCheck.CheckUseMaterialInfo(paramaters, reportMsg);
                #endregion
                #region  保存投料信息并处理临时信息
                // The repository receives the checked dictionary, the raw parameters and the
                // report; any changes it makes to reportMsg are kept by the cache write below.
                await repository.ProcessInputMaterialRepository(dataDic, paramaters, reportMsg);
                #endregion 
                // Success log named by barcode, with an empty error message.
                await repository.ProcessLogRepository(reportMsg, ("物料条码" + paramaters["barCode"].ToStringEx()) + "工序投料", "", paramaters["phoneID"].ToStringEx());
                // Removing and then setting stores the entry again with a fresh 60-minute expiry.
                _cache.Remove(cacheName);
                _cache.Set<ReportData>(cacheName, reportData, TimeSpan.FromMinutes(60.0));
            }
            catch (Exception ex)
            {
                // Failure log uses the barcode and the exception message before rethrowing.
                await repository.ProcessLogRepository(reportMsg, ("物料条码" + paramaters["barCode"].ToStringEx()) + "工序投料", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                throw ex;
            }
            // Returns the report for the resource as held in the cache.
            return reportMsg;
        }
    }
}
