/*
 * Cancels completion reports for a batch of resources sent from one phone, in three passes. The
 * first pass checks each entry, loads its report record into the per-phone ReportData object,
 * checks its flow card and collects the results in listResource, logging each check. The second
 * pass applies every collected cancellation inside one database transaction and rolls back on the
 * first failure. The third pass reloads each resource's report record from the database and writes
 * the updated ReportData back to the memory cache. No database change is made unless every entry
 * passes the first pass.
 */
using Microsoft.AspNetCore.Http;
using StatusCodes = Microsoft.AspNetCore.Http.StatusCodes;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {

        #region 批量完工注销
        /// <summary>
        /// 批量完工注销
        /// </summary>
        /// <param name="paramaters">手机号,完工注销信息</param>
        /// <returns>返回服务器消息</returns>
        public async Task<string> ProcessAllCancelServicesWeb(JObject paramaters)
        {
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", StatusCodes.Status400BadRequest);
            }
            // The key can be present but hold an empty or null value, so this is checked
            // separately from the missing-key case above.
            if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", StatusCodes.Status400BadRequest);
            }
            if (!paramaters.ContainsKey("barCodeInfo"))
            {
                throw new O3AppException("【批次完工注销】传参信息错误，未定义", StatusCodes.Status400BadRequest);
            }

            List<BatchProcessCancel> barCodeInfo = paramaters["barCodeInfo"].ToObject<List<BatchProcessCancel>>();

            // A JSON null yields a null list and an empty array yields zero items; both are
            // rejected here before any resource work starts.
            if (barCodeInfo == null || barCodeInfo.Count <= 0)
            {
                throw new O3AppException("【批次完工注销】信息为空", StatusCodes.Status400BadRequest);
            }

            if (!ReportParams.IsIni)
            {
                throw new O3AppException("系统参数加载已失效,请重新登录", StatusCodes.Status500InternalServerError);
            }

            // The cache key joins the database alias with the phone ID, so for alias "A" and phone
            // "P01" the key is "AP01". This keeps phones on different databases apart.
            var cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
            ReportData reportData;
            // On a cache miss, a fresh ReportData starts with no report records, and the loop
            // below fills it from the database.
            if (!_cache.TryGetValue<ReportData>(cacheName, out reportData))
            {
                reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
            }

            // The context is created before the try so the finally block can dispose it on every
            // exit path.
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

            try
            {
                List<Dictionary<string, object>> listResource = new List<Dictionary<string, object>>();
                foreach (var batchProcessCancel in barCodeInfo)
                {
                    // This starts as an empty record so the catch block can still log when the
                    // failure happens before the real report record is found.
                    ProductionAct reportMsg = new ProductionAct();

                    try
                    {
                        if (batchProcessCancel.resource.IsNullOrEmpty())
                        {
                            throw new O3AppException("资源【" + batchProcessCancel.resource + "】：【资源】信息为空", StatusCodes.Status400BadRequest);
                        }
                        if (batchProcessCancel.reportID.IsNullOrEmpty())
                        {
                            throw new O3AppException("资源【" + batchProcessCancel.resource + "】：【汇报内码】信息为空", StatusCodes.Status400BadRequest);
                        }
                        if (batchProcessCancel.fCode.IsNullOrEmpty())
                        {
                            throw new O3AppException("资源【" + batchProcessCancel.resource + "】：【工序识别码】信息为空", StatusCodes.Status400BadRequest);
                        }

                        //获取资源Id
                        var resourceInfo = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), batchProcessCancel.resource);
                        // The ID in the request must match the report ID the system currently
                        // holds for this resource. Otherwise the entry is rejected before anything
                        // is loaded.
                        string resourceID = resourceInfo["resourceID"];
                        string reportID = resourceInfo["reportID"];
                        //检查当前资源和系统中汇报ID是否一致
                        if (!reportID.Equals(batchProcessCancel.reportID))
                        {
                            throw new O3AppException("当前资源【" + batchProcessCancel.resource + "】中汇报ID和系统中汇报ID不同", StatusCodes.Status500InternalServerError);
                        }

                        #region 汇报信息
                        //在线程缓存中没有汇报信息则先取汇报信息
                        if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                        {
                            // Only the first returned record is kept for the resource. Later
                            // entries for the same resource reuse it from reportData instead of
                            // querying again.
                            var reportDataList = await _iReportInfoLoad.GetReportDataFromDB(
                                                                 paramaters["phoneID"].ToStringEx(),
                                                                 resourceID);
                            if (reportDataList == null || reportDataList.Count == 0)
                            {
                                throw new O3AppException("当前资源【" + batchProcessCancel.resource + "】汇报信息未找到，请重新加载", StatusCodes.Status404NotFound);
                            }
                            else
                            {
                                reportData.AllReport.Add(reportDataList[0]);
                            }
                        }

                        //从当前线程缓存中获取汇报信息
                        reportMsg = reportData.AllReport.Where(o => o.ResourcesID.Equals(resourceID)).FirstOrDefault();

                        if (reportMsg == null)
                        {
                            throw new O3AppException("当前资源【" + batchProcessCancel.resource + "】汇报信息未找到，请重新加载", StatusCodes.Status404NotFound);
                        }

                        //检查当前资源和系统中汇报ID是否一致
                        if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID))
                        {
                            throw new O3AppException("资源【" + batchProcessCancel.resource + "】中汇报ID和缓存中汇报ID不同", StatusCodes.Status400BadRequest);
                        }
                        #endregion

                        //检查加工单
                        DataTable flowCardInfo = _iReportCheck.CheckFlowCardInfo(
                                                                    batchProcessCancel.fCode, 1,
                                                                    batchProcessCancel.resource, false);

                        // The apply and refresh loops read these entries back by the same string
                        // keys, so a renamed key must change in all three places.
                        Dictionary<string, object> resourceItem = new Dictionary<string, object>();
                        resourceItem.Add("resID", resourceID);
                        resourceItem.Add("resNo", batchProcessCancel.resource);
                        resourceItem.Add("resReportMsg", reportMsg);
                        resourceItem.Add("resFlowCard", flowCardInfo);
                        listResource.Add(resourceItem);
                        // This validation log is passed no context, unlike the log inside the
                        // transaction, so it is not part of the transaction.
                        await repository.ProcessLogRepository(reportMsg, "批量完工注销校验", "", paramaters["phoneID"].ToStringEx());
                    }
                    catch (Exception ex)
                    {
                        await repository.ProcessLogRepository(reportMsg, "批量完工注销校验", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                        // Any failed entry stops the whole batch here, before the transaction is
                        // opened.
                        throw ex;
                    }
                }

                // The transaction is opened only after all entries have passed validation. A batch
                // with one bad entry therefore changes nothing.
                try
                {
                    //开启事务
                    context.Database.BeginTransaction();
                    //进行整体操作
                    foreach (var resItem in listResource)
                    {
                        ProductionAct reportMsg = resItem["resReportMsg"] as ProductionAct;
                        try
                        {
                            await repository.AutoProcessAllCancel(context, resItem["resFlowCard"] as DataTable, resItem["resReportMsg"] as ProductionAct);
                            //记录
                            await repository.ProcessLogRepository(reportMsg, "批量完工注销", "", paramaters["phoneID"].ToStringEx(), context);
                        }
                        catch (Exception ex)
                        {
                            // The rollback comes before the failure log, which is passed no
                            // context, so the error log is written outside the rolled-back
                            // transaction.
                            if (context.Database.CurrentTransaction != null)
                            {
                                context.Database.RollbackTransaction();
                            }
                            await repository.ProcessLogRepository(reportMsg, "批量完工注销", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                            throw ex;
                        }
                    }
                    // The commit is reached only when every entry's cancellation and success log
                    // completed without an exception.
                    context.Database.CommitTransaction();
                }
                catch (Exception ex)
                {
                    // This handles failures outside the per-entry catch, such as BeginTransaction
                    // or CommitTransaction throwing. It rolls back only if a transaction is still
                    // current.
                    if (context.Database.CurrentTransaction != null)
                    {
                        context.Database.RollbackTransaction();
                    }
                    throw ex;
                }

                //更新汇报信息
                foreach (var resItem in listResource)
                {
                    // This pass runs after the commit. An exception here leaves the cancellations
                    // in the database and skips only the cache update.
                    var reportat = await _iReportInfoLoad.GetReportDataFromDB(
                                                      paramaters["phoneID"].ToStringEx(), resItem["resID"].ToStringEx());
                    if (reportat == null || reportat.Count == 0)
                    {
                        throw new O3AppException("当前资源" + resItem["resNo"].ToStringEx() + "汇报信息未找到，请重新加载", StatusCodes.Status404NotFound);
                    }
                    //删除之前的线程和缓存中的汇报信息，换成最新的汇报信息
                    reportData.AllReport.Remove(resItem["resReportMsg"] as ProductionAct);
                    // The old record is replaced with the reloaded one, so later calls for this
                    // phone see the state after cancellation.
                    reportData.AllReport.Add(reportat[0]);
                }
                _cache.Remove(cacheName);
                // The entry is removed first and then stored again with a 60-minute expiry counted
                // from now.
                _cache.Set<ReportData>(cacheName, reportData, TimeSpan.FromMinutes(60));
                return "批次完工注销成功";
            }
            finally
            {
                // The context is disposed whether the method returns or throws, including after
                // validation or rollback failures.
                context?.Dispose();
            }
        }
        #endregion
    }
}
