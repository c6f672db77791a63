/*
 * Cancels completion reports for a batch of resources sent from one device, in three phases: it
 * validates every item, applies all cancellations in one database transaction, then reloads the
 * affected report rows into the per-device memory cache. The validation phase collects, for each
 * item, the resource ID, resource number, cached report record and flow-card table into a list,
 * and the later phases read that list back by key. The only database writes before every item
 * passes validation are log rows. The cache entry is rewritten only after the transaction commits.
 */
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Repositories.IPadReport;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;


namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {
        /// <summary>
        /// Expects a "phoneID" string and a "barCodeInfo" array that is deserialised into
        /// BatchProcessCancel items. It throws O3AppException with status 400 for missing or empty
        /// input and 500 when report parameters are not initialised, and it returns a fixed success
        /// message.
        /// </summary>
        public async Task<string> ProcessAllCancelServicesWeb(JObject paramaters)
        {
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }

            if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }

            if (!paramaters.ContainsKey("barCodeInfo"))
            {
                throw new O3AppException("【批次完工注销】传参信息错误，未定义", 400);
            }

            // A "barCodeInfo" that is present but null or empty yields null or zero items, and the
            // check just below rejects it.
            List<BatchProcessCancel> batchProcessCancels = paramaters["barCodeInfo"].ToObject<List<BatchProcessCancel>>();

            if (batchProcessCancels == null || batchProcessCancels.Count <= 0)
            {
                throw new O3AppException("【批次完工注销】信息为空", 400);
            }

            if (!ReportParams.IsIni)
            {
                throw new O3AppException("系统参数加载已失效,请重新登录", 500);
            }

            // The cache key joins the login database alias with the phone ID, so the same phone
            // under two databases gets two separate entries.
            string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();

            // On a cache miss a fresh ReportData is built for this phone and user. It is put in
            // the cache only at the end of a fully successful run.
            if (!_cache.TryGetValue(cacheName, out ReportData reportData))
            {
                reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
            }

            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

            try
            {
                List<Dictionary<string, object>> listResource = new List<Dictionary<string, object>>();

                foreach (BatchProcessCancel batchProcessCancel in batchProcessCancels)
                {
                    // Starts as an empty record so that the catch below still has an object to log
                    // when validation fails before the cached report is found.
                    ProductionAct reportMsg = new ProductionAct();

                    try
                    {
                        if (batchProcessCancel.resource.IsNullOrEmpty())
                        {
                            throw new O3AppException("资源【" + batchProcessCancel.resource + "】：【资源】信息为空", 400);
                        }

                        if (batchProcessCancel.reportID.IsNullOrEmpty())
                        {
                            throw new O3AppException("资源【" + batchProcessCancel.resource + "】：【汇报内码】信息为空", 400);
                        }

                        if (batchProcessCancel.fCode.IsNullOrEmpty())
                        {
                            throw new O3AppException("资源【" + batchProcessCancel.resource + "】：【工序识别码】信息为空", 400);
                        }

                        // The lookup returns the resource's internal ID and the report ID
                        // currently bound to that resource, and the request's report ID must match
                        // the bound one exactly.
                        Dictionary<string, string> retDicData = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), batchProcessCancel.resource);

                        string resourceID = retDicData["resourceID"];
                        string reportID = retDicData["reportID"];

                        if (!reportID.Equals(batchProcessCancel.reportID))
                        {
                            throw new O3AppException("当前资源【" + batchProcessCancel.resource + "】中汇报ID和系统中汇报ID不同", 500);
                        }

                        //当前资源ID有任务数据否
                        if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                        {
                            //生成待汇报数据－按资源分类
                            List<ProductionAct> reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);

                            // Only the first row returned for the resource is kept, so ReportData
                            // holds one report per resource ID.
                            if (reportListTemp == null || reportListTemp.Count == 0)
                            {
                                throw new O3AppException("当前资源【" + batchProcessCancel.resource + "】汇报信息未找到，请重新加载", 404);
                            }
                            reportData.AllReport.Add(reportListTemp[0]);
                        }

                        reportMsg = reportData.AllReport.Where(o => o.ResourcesID.Equals(resourceID)).FirstOrDefault();

                        if (reportMsg == null)
                        {
                            throw new O3AppException("当前资源【" + batchProcessCancel.resource + "】汇报信息未找到，请重新加载", 404);
                        }

                        // This second check compares against the cached report, which can differ
                        // from the database binding even when the earlier check passed.
                        if (!reportID.IsNullOrEmpty())
                        {
                            if (!reportID.Equals(reportMsg.FReportID))
                            {
                                throw new O3AppException("资源【" + batchProcessCancel.resource + "】中汇报ID和缓存中汇报ID不同", 400);
                            }
                        }

                        //检验流转卡
                        DataTable dtFlowCard = _iReportCheck.CheckFlowCardInfo(batchProcessCancel.fCode
                                                                    , 1
                                                                    , batchProcessCancel.resource
                                                                    , false
                                                                    , null);

                        // Holds the data for one item, which the transaction and refresh phases
                        // read back by these exact keys, so the keys must stay in step with those
                        // reads.
                        Dictionary<string, object> keyValues = new Dictionary<string, object>();
                        keyValues.Add("resID", resourceID);
                        keyValues.Add("resNo", batchProcessCancel.resource);
                        keyValues.Add("resReportMsg", reportMsg);
                        keyValues.Add("resFlowCard", dtFlowCard);
                        listResource.Add(keyValues);


                        //检验通过 记录成功日志
                        await repository.ProcessLogRepository(reportMsg, "批量完工注销校验", "", paramaters["phoneID"].ToStringEx(), null);
                    }
                    catch (Exception ex)
                    {
                        // 其他错误
                        await repository.ProcessLogRepository(reportMsg, "批量完工注销校验", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx(), null);
                        // One failing item aborts the whole batch. For example, with three items
                        // where the second fails, the first gets a success log row, but no
                        // transaction is ever opened and nothing is cancelled.
                        throw ex;
                    }
                }

                #region 执行具体业务 有报错全部回滚
                try
                {
                    // All items share this single transaction, and the repository cancellation and
                    // log calls are given this same context.
                    context.Database.BeginTransaction();

                    foreach (Dictionary<string, object> resItem in listResource)
                    {
                        ProductionAct reportMsg = resItem["resReportMsg"] as ProductionAct;
                        try
                        {
                            await repository.AutoProcessAllCancel(context
                                                                                        , resItem["resFlowCard"] as DataTable
                                                                                        , resItem["resReportMsg"] as ProductionAct);

                            //执行数据库操作
                            await repository.ProcessLogRepository(reportMsg, "批量完工注销", "", paramaters["phoneID"].ToStringEx(), context);
                        }
                        catch (Exception ex)
                        {
                            // The first failed item triggers a rollback that also undoes the items
                            // processed before it. Its failure log is then written with a null
                            // context instead of the rolled-back one.
                            if (context.Database.CurrentTransaction != null)
                            {
                                context.Database.RollbackTransaction();
                            }

                            await repository.ProcessLogRepository(reportMsg, "批量完工注销", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx(), null);

                            throw ex;
                        }
                    }

                    // Reached only when every item in the list succeeded.
                    context.Database.CommitTransaction();
                }
                catch (Exception ex)
                {
                    // Also catches failures from beginning or committing the transaction. The
                    // CurrentTransaction check skips the rollback when no transaction is active.
                    if (context.Database.CurrentTransaction != null)
                    {
                        context.Database.RollbackTransaction();
                    }
                    throw ex;
                }
                #endregion

                #region 刷新最新值

                // Runs after the commit. If a reload finds no rows it throws 404 even though the
                // cancellations are already committed, and the cache is left unwritten.
                foreach (Dictionary<string, object> resItem in listResource)
                {
                    List<ProductionAct> reportListTempp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resItem["resID"].ToStringEx());

                    if (reportListTempp == null || reportListTempp.Count == 0)
                    {
                        throw new O3AppException("当前资源" + resItem["resNo"].ToStringEx() + "汇报信息未找到，请重新加载", 404);
                    }
                    // Removal matches the exact record reference captured during validation, which
                    // is then replaced by the freshly loaded first row.
                    reportData.AllReport.Remove(resItem["resReportMsg"] as ProductionAct);
                    reportData.AllReport.Add(reportListTempp[0]);
                }

                _cache.Remove(cacheName);
                // Stores the updated entry with a 60-minute lifetime counted from now.
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));

                #endregion
                return "批次完工注销成功";
            }
            finally
            {
                // Disposes the context on every path, including validation failures where no
                // transaction was started.
                if (context != null)
                    context.Dispose();
            }
        }
    }
}
