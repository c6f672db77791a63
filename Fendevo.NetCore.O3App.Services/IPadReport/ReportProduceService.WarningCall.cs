/*
 * Handles three tablet requests about andon calls and inspection against the report a phone holds
 * for a resource. ProcessWarningCallServices records a warning call, DoAbnormalCallWeb passes a
 * response or close request to the inspection service, and CheckInspectionStatusServices runs an
 * inspection check. Each method validates its input first and resolves the resource and report IDs
 * through _iReportCheck.JudgeResourceIsUsed. It then finds the resource's ProductionAct in a
 * per-phone ReportData held in the memory cache, loading it from the database through
 * _iReportInfoLoad when it is absent. The first two methods then refresh AndonCallInfos, write an
 * operation log through the repository (also on failure) and store the ReportData back in the
 * cache for 60 minutes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums;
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
    public partial class ReportProduceService : ServiceBase<Domain.Interface.BaseEntity, IReportProduceRepository>, IReportProduceService
    {

        #region 业务通讯事件

        /// <summary>
        /// 由汇报执行呼叫
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<ProductionAct> ProcessWarningCallServices(JObject paramaters)
        {
            // Stays null until a call code is matched at the end of the lookup block, and the
            // catch block checks it before writing a failure log.
            Basic callData = null;
            // Starts as an empty ProductionAct so the failure log in the catch block always has an
            // object to pass, even when the method fails before the cached report is found.
            ProductionAct reportMsg = new ProductionAct();
            try
            {
                #region 验证参数
                // Keys are checked in the order phoneID, resource, reportID, fCode, callNO, each
                // first for presence and then for a non-empty string value, so only the first bad
                // key is reported, always with code 400.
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

                if (!paramaters.ContainsKey("reportID"))
                {
                    throw new O3AppException("【汇报ID】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["reportID"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【汇报ID】信息为空", 400);
                }

                if (!paramaters.ContainsKey("fCode"))
                {
                    throw new O3AppException("【工序识别码】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["fCode"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【工序识别码】信息为空", 400);
                }

                if (!paramaters.ContainsKey("callNO"))
                {
                    throw new O3AppException("【呼叫代码】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["callNO"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【呼叫代码】信息为空", 400);
                }

                #endregion

                // Runs after input validation, so a malformed request reports 400 before this 500
                // asking the user to log in again.
                if (ReportParams.IsIni == false)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }

                // The returned dictionary must hold the keys "resourceID" and "reportID"; the
                // Dictionary indexer below throws KeyNotFoundException if either is missing.
                Dictionary<string, string> filterParams = _iReportCheck.JudgeResourceIsUsed(TypeExtend.ToStringEx(paramaters["phoneID"]),
                                                                            TypeExtend.ToStringEx(paramaters["resource"]));

                string resourceID = filterParams["resourceID"];
                string reportID = filterParams["reportID"];
                // The report ID known to the system for this resource must match the one the
                // client sent, by ordinal, case-sensitive comparison; otherwise it throws 500.
                if (!reportID.Equals(TypeExtend.ToStringEx(paramaters["reportID"])))
                {
                    throw new O3AppException("当前资源中汇报ID和系统中汇报ID不同", 500);
                }


                List<Basic> warningCalls = new List<Basic>();

                if (!TypeExtend.ToStringEx(paramaters["callNO"]).IsNullOrEmpty())
                {
                    // On a cache miss TryGetValue sets warningCalls to null, which the next check
                    // replaces with an empty list so the Count and Exists calls below can run.
                    _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_AS_WARNINGEVENT.ToString(), out warningCalls);
                    if (warningCalls == null)
                    {
                        warningCalls = new List<Basic>();
                    }
                    // Only when the cached list has no entry whose FNO equals callNO are the
                    // configuration records queried with basicType "14" and basicNO set to callNO.
                    // The result replaces the list for this call only and is not written back to
                    // the cache.
                    if (!(warningCalls.Count > 0 && warningCalls.Exists(o => o.FNO.Equals(TypeExtend.ToStringEx(paramaters["callNO"])))))
                    {
                         warningCalls=await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "14" }, { "basicNO", TypeExtend.ToStringEx(paramaters["callNO"]) } });
                    }

                    // Repeats the same test on the possibly re-queried list, so a code found
                    // neither in the cache nor in the query fails with 404.
                    if (!(warningCalls.Count > 0 && warningCalls.Exists(o => o.FNO.Equals(TypeExtend.ToStringEx(paramaters["callNO"])))))
                    {
                        throw new O3AppException("呼叫类别信息【" + TypeExtend.ToStringEx(paramaters["callNO"]) + "】未找到", 404);
                    }
                    // If several entries share the FNO, the first one in list order is used.
                    callData = warningCalls.First(o => o.FNO.Equals(TypeExtend.ToStringEx(paramaters["callNO"])));
                }

                // Used only as the creation time when a new ReportData has to be built.
                DateTime nowTime = DateTime.Now;
                // Cache key is the DBAias value joined directly to phoneID, with no separator; for
                // example "DB1" and "P7" give "DB1P7". All three methods use the same key.
                string cacheName = LoginInfo.DBAias + TypeExtend.ToStringEx(paramaters["phoneID"]);
                //从缓存中读取报工数据
                ReportData reportData = null;
                // A ReportData found in the cache is that cached instance, so the AllReport.Add
                // below changes the cached data at once. A new instance reaches the cache only
                // through the Set at the end.
                if (!_cache.TryGetValue(cacheName, out reportData))
                {
                    reportData = new ReportData(TypeExtend.ToStringEx(paramaters["phoneID"]), LoginInfo.UserID, nowTime);
                }

                ProductionAct resourceReport = reportData.AllReport.Find(o => o.ResourcesID.Equals(resourceID));

                // When no report for this resource is held, only the first ProductionAct returned
                // from the database is added; an empty or null result throws 404.
                if (resourceReport == null)
                {
                    //重新加载
                    List<ProductionAct> reportDatas = await _iReportInfoLoad.GetReportDataFromDB(TypeExtend.ToStringEx(paramaters["phoneID"]), resourceID);
                    if (reportDatas == null || reportDatas.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(reportDatas[0]);
                }

                // Re-read after the possible add, so reportMsg is the instance held inside
                // reportData, and later assignments such as AndonCallInfos are carried into the
                // cache when it is saved.
                reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));

                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }

                // A cached report whose FReportID differs from the resource's current report ID is
                // rejected with 400 instead of being used.
                if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID))
                {
                    throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                }

                if (reportMsg.FReportID.IsNullOrEmpty())
                {
                    throw new O3AppException("当前资源汇报信息为空，请重新加载", 404);
                }
                // At least one entry in EmpDutys is required before a call can be recorded.
                if (reportMsg.EmpDutys.Count <= 0)
                {
                    throw new O3AppException("当前资源中上岗信息为空", 404);
                }



                // callData is non-null here: callNO was validated as non-empty, so the lookup
                // block always ran and either set callData or threw.
                await repository.ProcessWarningCallRepository(callData, reportMsg);

                //读取安灯异常信息
                reportMsg.AndonCallInfos = await (_iInspection.GetAbnormalCallResource(resourceID));

                #region 新增成功记录并退出

                //保存安灯操作日志
                await repository.ProcessLogRepository(reportMsg,
                   "安灯呼叫：" + callData.FNAME,
                   "", TypeExtend.ToStringEx(paramaters["phoneID"]));

                // Removing and then setting the entry restarts its 60-minute absolute expiration
                // from now. This happens only on the success path.
                _cache.Remove(cacheName);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));



                #endregion
            }
            catch (Exception ex)
            {
                // On any failure, a log with the exception message is written only when callData
                // converts to a non-empty string, and then the exception is rethrown to the
                // caller.
                if (!TypeExtend.IsNullOrEmpty(callData.ToStringEx()))
                {
                    await repository.ProcessLogRepository(reportMsg, "安灯呼叫：" + callData.FNAME,
                                           TypeExtend.ToStringEx(ex.Message), TypeExtend.ToStringEx(paramaters["phoneID"]));
                }
                throw ex;
            }
            // Returns the resource's report with its freshly loaded andon call list.
            return reportMsg;
        }

        #endregion

        /// <summary>
        /// Validates a typed request and resolves the same cached report as
        /// ProcessWarningCallServices. It then hands the whole request to
        /// _iInspection.DoAbnormalCall and returns fixed success text.
        /// </summary>
        public async Task<string> DoAbnormalCallWeb(DoAbnormalCall SData)
        {

            ProductionAct reportMsg = new ProductionAct();

            try
            {
                #region 验证参数

                // DoType is checked for null before its string form is compared with "" further
                // down. ListFInterID must be non-null and contain at least one ID.
                if (SData.DoType == null)
                {
                    throw new O3AppException("传参信息错误，操作类型未定义", 400);
                }
                if (SData.ListFInterID == null)
                {
                    throw new O3AppException("传参信息错误，内码列表未定义", 400);
                }
                if (SData.ListFInterID.Count == 0)
                {
                    throw new O3AppException("未勾选需要操作的数据", 400);
                }
                if (TypeExtend.ToStringEx(SData.DoType) == "")
                {
                    throw new O3AppException("操作类型为空", 400);
                }

                if (SData.phoneID.IsNullOrEmpty())
                {
                    throw new O3AppException("【手机ID】信息为空", 400);
                }

                if (SData.resource.IsNullOrEmpty())
                {
                    throw new O3AppException("【资源】信息为空", 400);
                }
                if (SData.reportID.IsNullOrEmpty())
                {
                    throw new O3AppException("【汇报ID】信息为空", 400);
                }

                #endregion

                // The client's reportID must match the system's report ID for the resource, as in
                // ProcessWarningCallServices; there is no ReportParams.IsIni check in this method.
                Dictionary<string, string> filterParams = _iReportCheck.JudgeResourceIsUsed(SData.phoneID, SData.resource);

                string resourceID = filterParams["resourceID"];
                string reportID = filterParams["reportID"];
                if (!reportID.Equals(SData.reportID))
                {
                    throw new O3AppException("当前资源中汇报ID和系统中汇报ID不同", 500);
                }

                DateTime nowTime = DateTime.Now;
                string cacheName = LoginInfo.DBAias + SData.phoneID;
                //从缓存中读取报工数据
                ReportData reportData = null;
                // Same cache key, lookup and database fallback as ProcessWarningCallServices, so
                // both methods read and update one ReportData per phone.
                if (!_cache.TryGetValue(cacheName, out reportData))
                {
                    reportData = new ReportData(SData.phoneID, LoginInfo.UserID, nowTime);
                }

                ProductionAct resourceReport = reportData.AllReport.Find(o => o.ResourcesID.Equals(resourceID));

                if (resourceReport == null)
                {
                    //重新加载
                    List<ProductionAct> reportDatas = await _iReportInfoLoad.GetReportDataFromDB(SData.phoneID, resourceID);
                    if (reportDatas == null || reportDatas.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(reportDatas[0]);
                }

                reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));

                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }

                if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID))
                {
                    throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                }

                if (reportMsg.FReportID.IsNullOrEmpty())
                {
                    throw new O3AppException("当前资源汇报信息为空，请重新加载", 404);
                }
                if (reportMsg.EmpDutys.Count <= 0)
                {
                    throw new O3AppException("当前资源中上岗信息为空", 404);
                }


                #region 验证参数

                // Extra fields are required only when DoType is "2". For example, DoType "2" with
                // IsDule true and an empty DuleTime fails with 400, while DoType "1" skips this
                // block entirely.
                if (TypeExtend.ToStringEx(SData.DoType) == "2")
                {

                    if (SData.IsDule == null)
                    {
                        throw new O3AppException("传参信息错误，是否处理未定义", 400);
                    }

                    // IsDule is turned into a string and then into a boolean by
                    // TypeExtend.ToBoolean; the handler user, time and result are required only
                    // when that gives true.
                    if (TypeExtend.ToBoolean(TypeExtend.ToStringEx(SData.IsDule)))
                    {
                        if (SData.DuleUserID == null)
                        {
                            throw new O3AppException("传参信息错误，处理人未定义", 400);
                        }
                        if (SData.DuleTime == null)
                        {
                            throw new O3AppException("传参信息错误，处理时间未定义", 400);
                        }
                        if (SData.DuleResult == null)
                        {
                            throw new O3AppException("传参信息错误，处理结果未定义", 400);
                        }
                        if (TypeExtend.ToStringEx(SData.DuleTime).IsNullOrEmpty())
                        {
                            throw new O3AppException("处理时间为空", 400);
                        }
                    }
                }

                #endregion

                // Runs only after the cached report and its duty records have been confirmed, so a
                // request for a resource without a loaded report or without staff changes nothing.
                await _iInspection.DoAbnormalCall(SData);

                //读取安灯异常信息
                reportMsg.AndonCallInfos = await (_iInspection.GetAbnormalCallResource(resourceID));

                #region 新增成功记录并退出

                //保存安灯操作日志

                await repository.ProcessLogRepository(reportMsg, "安灯呼叫" + (TypeExtend.ToStringEx(SData.DoType) == "1" ? "响应" : "关闭"),
                       "", SData.phoneID);

                // Refreshes the per-phone cache entry for another 60 minutes, saving the updated
                // AndonCallInfos and any report loaded from the database.
                _cache.Remove(cacheName);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));



                #endregion
            }
            catch (Exception ex)
            {

                // Unlike ProcessWarningCallServices, the failure log is always written. Its label
                // is the response text when DoType is "1" and the close text otherwise. reportMsg
                // may still be the empty object from the start if the failure came early.
                await repository.ProcessLogRepository(reportMsg, "安灯呼叫" + (TypeExtend.ToStringEx(SData.DoType) == "1" ? "响应" : "关闭"),
                                                        TypeExtend.ToStringEx(ex.Message), SData.phoneID);

                throw ex;
            }
            // The caller gets this fixed text; the updated report itself is not returned.
            return "保存成功";
        }


        /// <summary>
        /// 检查质检状态
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<string> CheckInspectionStatusServices(Dictionary<string, string> paramaters)
        {

            #region 验证参数
            // Values come from a string dictionary and are read directly; only phoneID and
            // resource are required, and no report ID is taken from the client.
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }
            if (paramaters["phoneID"].IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }

            if (!paramaters.ContainsKey("resource"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义", 400);
            }
            if (paramaters["resource"].IsNullOrEmpty())
            {
                throw new O3AppException("【资源】信息为空", 400);
            }
            #endregion


            if (ReportParams.IsIni == false)
            {
                throw new O3AppException("系统参数加载已失效,请重新登录", 500);
            }

            Dictionary<string, string> filterParams = _iReportCheck.JudgeResourceIsUsed(TypeExtend.ToStringEx(paramaters["phoneID"]),
                                                                            TypeExtend.ToStringEx(paramaters["resource"]));

            string resourceID = filterParams["resourceID"];
            // With no client report ID, this value is checked only against the cached report's
            // FReportID below.
            string reportID = filterParams["reportID"];

            DateTime nowTime = DateTime.Now;
            string cacheName = LoginInfo.DBAias + TypeExtend.ToStringEx(paramaters["phoneID"]);
            //从缓存中读取报工数据
            ReportData reportData = null;
            // The cache is read here but never written back, so a report loaded from the database
            // reaches the cache only if the ReportData was already cached.
            if (!_cache.TryGetValue(cacheName, out reportData))
            {
                reportData = new ReportData(TypeExtend.ToStringEx(paramaters["phoneID"]), LoginInfo.UserID, nowTime);
            }

            ProductionAct resourceReport = reportData.AllReport.Find(o => o.ResourcesID.Equals(resourceID));

            if (resourceReport == null)
            {
                //重新加载
                List<ProductionAct> reportDatas = await _iReportInfoLoad.GetReportDataFromDB(TypeExtend.ToStringEx(paramaters["phoneID"]), resourceID);
                if (reportDatas == null || reportDatas.Count == 0)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                reportData.AllReport.Add(reportDatas[0]);
            }

            ProductionAct reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));

            if (reportMsg == null)
            {
                throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
            }

            if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID))
            {
                throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
            }

            if (reportMsg.FReportID.IsNullOrEmpty())
            {
                throw new O3AppException("当前资源汇报信息为空，请重新加载", 404);
            }
            if (reportMsg.EmpDutys.Count <= 0)
            {
                throw new O3AppException("当前资源中上岗信息为空", 404);
            }


            // Its return value is ignored, so the method returns the fixed text whenever this call
            // completes without throwing.
            _iReportCheck.CheckInspectionStatus(reportMsg);


            return "检查通过";

        }

    }
}
