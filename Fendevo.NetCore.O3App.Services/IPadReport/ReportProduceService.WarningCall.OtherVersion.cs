/*
 * Handles three requests for a production resource: raising an andon call from the tablet,
 * responding to or closing abnormal calls from the web, and checking whether the resource's
 * inspection status allows a submission. Each method validates its input and asks the report check
 * service which resource ID and report ID belong to the phone and resource. It then takes the
 * per-phone ReportData from the memory cache, keyed by LoginInfo.DBAias plus the phone ID, and
 * loads the resource's report from the database when the cache lacks it. After shared checks on
 * report ID and on-duty staff, the first two methods write the action, refresh the andon call
 * list, log it and store the ReportData again for 60 minutes; the third only runs the status
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.Interface;

using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    public partial class ReportProduceService : ServiceBase<Domain.Interface.BaseEntity, IReportProduceRepository >, IReportProduceService
    {
        /// <summary>
        /// 处理Ipad点击安灯呼叫传递的相关参数
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<Domain.UnitOfWork.IPadReport.Model.ProductionAct> ProcessWarningCallServices(JObject paramaters)
        {
            // Stays null until the call type is resolved; the catch block relies on this null to
            // skip the failure log, because the log text needs the call type's FNAME.
            Domain.UnitOfWork.IPadReport.Model.Basic callData = null;
            // Starts as an empty object so the failure log in the catch block has something to
            // pass when the error occurs before the resource's report is found.
            Domain.UnitOfWork.IPadReport.Model.ProductionAct reportMsg = new Domain.UnitOfWork.IPadReport.Model.ProductionAct();
            try
            {
                // Five keys are required, and each fails in two distinct ways, both with code 400:
                // the key is missing, or its value renders empty through ToStringEx. For example,
                // {"phoneID":""} passes the key check and fails the empty check.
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
                    throw new O3AppException("【汇报ID】传参信息错误，未定义", 400);
                }
                if (paramaters["reportID"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【汇报ID】信息为空", 400);
                }
                if (!paramaters.ContainsKey("fCode"))
                {
                    throw new O3AppException("【工序识别码】传参信息错误，未定义", 400);
                }
                if (paramaters["fCode"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【工序识别码】信息为空", 400);
                }
                if (!paramaters.ContainsKey("callNO"))
                {
                    throw new O3AppException("【呼叫代码】传参信息错误，未定义", 400);
                }
                if (paramaters["callNO"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("【呼叫代码】信息为空", 400);
                }

                // The shared report parameters must have been loaded; otherwise the call is
                // refused with 500 and a request to log in again.
                if (!ReportParams.IsIni)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }

                // The returned dictionary supplies the resource's ID and its current report ID.
                // The report ID must equal the one the client sent, so a request built on an older
                // report for this resource is rejected.
                Dictionary<string, string> retDicData = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                var resourceID = retDicData["resourceID"]; var reportID = retDicData["reportID"];
                if (!reportID.Equals(paramaters["reportID"].ToStringEx()))
                {
                    throw new O3AppException("当前资源中汇报ID和系统中汇报ID不同", 500);
                }

                var listData = new List<Domain.UnitOfWork.IPadReport.Model.Basic>();
                if (!paramaters["callNO"].ToStringEx().IsNullOrEmpty())
                {
                    // Call types are looked up first in the cached PAD_CALLTYPE basic list for
                    // this database alias. A cache miss leaves listData null, so it is replaced by
                    // an empty list before Exists is used.
                    _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.PAD_CALLTYPE.ToString(), out listData);
                    if (listData == null)
                        listData = new List<Domain.UnitOfWork.IPadReport.Model.Basic>();
                    bool isExistCurType = false;
                    if (listData.Count > 0)
                    {
                        if (listData.Exists(o => o.FNO.Equals(paramaters["callNO"].ToStringEx())))
                        {
                            isExistCurType = true;
                        }
                    }
                    // When the code is not in the cached list, basic type 14 is queried for that
                    // call number alone. The result replaces listData rather than being merged,
                    // and it is not written back to the cache here.
                    if (!isExistCurType)
                    {
                        listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "14" }, { "basicNO", paramaters["callNO"].ToStringEx() } });
                    }
                    // Checked again after the possible reload; a code found in neither source ends
                    // with 404.
                    bool isExistCurType11 = false;
                    if (listData.Count > 0)
                    {
                        if (listData.Exists(o => o.FNO.Equals(paramaters["callNO"].ToStringEx())))
                        {
                            isExistCurType11 = true;
                        }
                    }
                    if (!isExistCurType11)
                    {
                        throw new O3AppException("呼叫类别信息【" + paramaters["callNO"].ToStringEx() + "】未找到", 404);
                    }

                    // If several entries share the same FNO, the first one in the list becomes the
                    // call type.
                    callData = listData.First(o => o.FNO.Equals(paramaters["callNO"].ToStringEx()));
                }

                // Used only as the creation time when a new ReportData has to be built for this
                // phone.
                var dtNow = DateTime.Now;
                var cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                Domain.UnitOfWork.IPadReport.Model.ReportData reportData;
                // One ReportData per phone holds the reports of every resource that phone has
                // worked with, in AllReport.
                if (!_cache.TryGetValue(cacheName, out reportData))
                {
                    reportData = new Domain.UnitOfWork.IPadReport.Model.ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, dtNow);
                }

                //如果当前汇报缓存中没有当前资源的汇报信息，则进行查询
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    // Only the first row returned from the database is added to the phone's report
                    // list.
                    var reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (reportListTemp == null || reportListTemp.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(reportListTemp[0]);
                }
                reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));

                //如果没有找到对应的汇报信息则提示
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }

                // When the resource reports an ID, the cached report must carry the same one,
                // which catches a cache entry left over from an earlier report on the same
                // resource.
                if (!reportID.IsNullOrEmpty())
                {
                    if (!reportID.Equals(reportMsg.FReportID))
                    {
                        throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                    }
                }
                if (reportMsg.FReportID.IsNullOrEmpty())
                {
                    throw new O3AppException("当前资源汇报信息为空，请重新加载", 404);
                }
                // At least one on-duty employee must be recorded on the report before a call can
                // be raised.
                if (reportMsg.EmpDutys.Count <= 0)
                {
                    throw new O3AppException("当前资源中上岗信息为空", 404);
                }

                // Records the call from the resolved call type and the report. The andon call list
                // is then reloaded for the resource, so the returned report reflects the new call.
                await (repository as IReportProduceRepository).ProcessWarningCallRepository(callData, reportMsg);

                //异常呼叫数据
                reportMsg.AndonCallInfos = await _iInspection.GetAbnormalCallResource(resourceID);
                    
                // Logs success with an empty error text. The ReportData is then removed and stored
                // again with a fresh 60-minute expiry, so it now includes any report just loaded
                // from the database.
                await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, "安灯呼叫：" + callData.FNAME, "", paramaters["phoneID"].ToStringEx());
                _cache.Remove(cacheName);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }
            catch (Exception ex)
            {
                // A failure is logged only once the call type is known. The exception is then
                // rethrown to the caller.
                if(!TypeExtend.IsNullOrEmpty(callData))
                    await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, "安灯呼叫：" + callData.FNAME, ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                throw ex;
            }

            // Returns the report whose AndonCallInfos was refreshed after the call.
            return reportMsg;
        }

        /// <summary>
        /// Web页面异常呼叫响应和异常呼叫处理 和 项目看板异常呼叫的关闭
        /// 2020-03-01
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<string> DoAbnormalCallWeb(DoAbnormalCall SData)
        {
            // Kept non-null for the failure log in the catch block, which runs even when no report
            // was found.
            Domain.UnitOfWork.IPadReport.Model.ProductionAct reportMsg = new Domain.UnitOfWork.IPadReport.Model.ProductionAct();
            try
            {
                // Checks run in a fixed order: DoType and ListFInterID must not be null, at least
                // one internal ID must be selected, and DoType must not render empty. After that,
                // phone, resource and report ID must be non-empty.
                if (SData.DoType == null)
                {
                    throw new O3AppException("传参信息错误，操作类型未定义", 400);
                }
                if (SData.ListFInterID == null)
                {
                    throw new O3AppException("传参信息错误，内码列表未定义", 400);
                }
                var listFInterID = SData.ListFInterID;
                if (listFInterID.Count == 0)
                {
                    throw new O3AppException("未勾选需要操作的数据", 400);
                }
                if (SData.DoType.ToStringEx() == "")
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
                //判断资源是否被使用
                Dictionary<string, string> retDicData = _iReportCheck.JudgeResourceIsUsed(SData.phoneID, SData.resource);
                // As in the andon call method, the system's report ID for the resource must match
                // the client's, or the request fails with 500.
                var resourceID = retDicData["resourceID"]; var reportID = retDicData["reportID"];
                if (!reportID.Equals(SData.reportID))
                {
                    throw new O3AppException("当前资源中汇报ID和系统中汇报ID不同", 500);
                }

                var dtNow = DateTime.Now;
                var cacheName = LoginInfo.DBAias + SData.phoneID;
                Domain.UnitOfWork.IPadReport.Model.ReportData reportData;
                // Uses the same per-phone cache entry and database fallback as the andon call
                // method.
                if (!_cache.TryGetValue(cacheName, out reportData))
                {
                    reportData = new Domain.UnitOfWork.IPadReport.Model.ReportData(SData.phoneID, LoginInfo.UserID, dtNow);
                }

                //如果当前汇报缓存中没有当前资源的汇报信息，则进行查询
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    var reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(SData.phoneID, resourceID);
                    if (reportListTemp == null || reportListTemp.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(reportListTemp[0]);
                }
                reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));

                //如果没有找到对应的汇报信息则提示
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
                if (reportMsg.FReportID.IsNullOrEmpty())
                {
                    throw new O3AppException("当前资源汇报信息为空，请重新加载", 404);
                }
                if (reportMsg.EmpDutys.Count <= 0)
                {
                    throw new O3AppException("当前资源中上岗信息为空", 404);
                }
                // Only DoType "2" needs the handling fields. IsDule must always be defined, and
                // when it reads true the handler user, time and result must be defined and the
                // time must be non-empty. A DoType of "1" skips all of these checks.
                if (SData.DoType.ToStringEx() == "2")
                {
                    if (SData.IsDule == null)
                    {
                        throw new O3AppException("传参信息错误，是否处理未定义", 400);
                    }
                    if(SData.IsDule.ToStringEx().ToBoolean())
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
                        if (SData.DuleTime.ToStringEx().IsNullOrEmpty())
                        {
                            throw new O3AppException("处理时间为空", 400);
                        } 
                    }
                }
                // The inspection service applies the action to every selected ID. The resource's
                // andon call list is then reloaded into the report.
                await _iInspection.DoAbnormalCall(SData);
                //异常呼叫数据
                reportMsg.AndonCallInfos = await _iInspection.GetAbnormalCallResource(resourceID);
                // The log label says response for DoType "1" and closing for any other value.
                await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, "安灯呼叫" + (SData.DoType.ToStringEx() == "1" ? "响应" : "关闭") + "", "", SData.phoneID);
                _cache.Remove(cacheName);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }
            catch (Exception ex)
            {
                // Unlike the andon call method, every failure is logged here, with the exception
                // message as the error text, before the exception is rethrown.
                await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, "安灯呼叫" + (SData.DoType.ToStringEx() == "1" ? "响应" : "关闭") + "", ex.Message.ToStringEx(), SData.phoneID);
                throw ex;
            }
            // A fixed success message is returned; no record data comes back to the caller.
            return "保存成功";
        }

        //检查当前资源的状态是否满足提交的状态要求
        public async Task<string> CheckInspectionStatusServices(Dictionary<string, string> paramaters)
        {
            // Only phoneID and resource are required. They are read straight from the string
            // dictionary rather than from JSON.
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

            if (!ReportParams.IsIni)
            {
                throw new O3AppException("系统参数加载已失效,请重新登录", 500);
            }
            Dictionary<string, string> retDicData = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
            // The client sends no report ID here, so the system's report ID is compared only
            // against the cached report further down.
            var resourceID = retDicData["resourceID"]; var reportID = retDicData["reportID"];

            var dtNow = DateTime.Now;
            var cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
            Domain.UnitOfWork.IPadReport.Model.ReportData reportData;
            // Follows the same cache and database lookup as the other methods, but nothing is
            // written back to the cache here.
            if (!_cache.TryGetValue(cacheName, out reportData))
            {
                reportData = new Domain.UnitOfWork.IPadReport.Model.ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, dtNow);
            }

            //如果当前汇报缓存中没有当前资源的汇报信息，则进行查询
            if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
            {
                var reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                if (reportListTemp == null || reportListTemp.Count == 0)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                reportData.AllReport.Add(reportListTemp[0]);
            }
            var reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));

            //如果没有找到对应的汇报信息则提示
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
            if (reportMsg.FReportID.IsNullOrEmpty())
            {
                throw new O3AppException("当前资源汇报信息为空，请重新加载", 404);
            }
            if (reportMsg.EmpDutys.Count <= 0)
            {
                throw new O3AppException("当前资源中上岗信息为空", 404);
            }

            // Returns the fixed pass text only when the status check returns without throwing.
            _iReportCheck.CheckInspectionStatus(reportMsg);
            return "检查通过";
        }
    }
}
