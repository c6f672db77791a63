/*
 * Handles two shop-floor requests from a handheld device, identified by phoneID: mounting or
 * removing moulds on a resource, and feeding material by barcode. Both methods check the JObject
 * fields and confirm the resource through JudgeResourceIsUsed. They then find that resource's
 * ProductionAct inside a per-device ReportData kept in the memory cache, loading it from the
 * database when it is missing. After the repository write and a log entry, the whole ReportData is
 * stored back in the cache for 60 minutes. On any exception, both write a log entry carrying the
 * error message and rethrow.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.DbProvider;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Repositories.UnitOfWork.IPadReport.Repositories;
using Fendevo.NetCore.O3App.Services;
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
        /// When isUp is true the listed moulds are mounted on the resource, and when false they are
        /// removed. Mould numbers from "data" are resolved to Basic records and checked against the
        /// act's MouldInfos. The change is then persisted through the repository, and the cached
        /// MouldInfos are edited to match.
        /// </summary>
        public async Task<ProductionAct> ProcessInputMould(JObject paramaters)
        {
            // Both are declared before the try so the catch block can log them. A failure before
            // the act is found logs an empty ProductionAct together with only the mould records
            // gathered so far.
            ProductionAct reportMsg = new ProductionAct();
            List<Basic> mouldData = new List<Basic>();
            // This check sits outside the try, so a missing isUp throws without writing a log
            // entry.
            if (!paramaters.ContainsKey("isUp"))
            {

                throw new O3AppException("【上下模类型】传参信息错误，未定义", 400);
            }
            bool isUp = paramaters["isUp"].ToBoolean();
            try
            {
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
                // "data" is expected to hold a JSON array of mould numbers as a string, e.g.
                // ["M01","M02"]. A null result or an empty array is rejected just below.
                List<string> mouldList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx());
                if (mouldList == null || !(mouldList.Count > 0))
                {

                    throw new O3AppException("【模具列表】信息为空", 400);
                }

                // A 500 is raised here, telling the user to log in again, whenever the shared
                // report parameters are not loaded.
                if (!ReportParams.IsIni)
                {

                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }

                //检查下发单是否可用
                var retDicData = this._iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                // resourceID picks the ProductionAct out of the cache. reportID may be empty, in
                // which case the cross-check further down is skipped.
                var resourceID = retDicData["resourceID"];
                var reportID = retDicData["reportID"];

                DateTime dtNow = DateTime.Now;
                // There is one cache entry per database alias and device, e.g. alias "A" with
                // phone "P9" gives key "AP9". Its ReportData can hold acts for several resources.
                string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                if (!this._cache.TryGetValue(cacheName, out ReportData reportData))
                {
                    // A newly built ReportData lives only in this call until the Set at the end,
                    // so a request that throws leaves nothing cached for it.
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, dtNow);

                }
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    // When the resource is not yet in the device's cached data, it is loaded from
                    // the database. Only the first returned record is kept.
                    var reportListTemp = await this._iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (reportListTemp == null || reportListTemp.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);

                    }
                    //加入
                    reportData.AllReport.Add(reportListTemp[0]);
                }

                reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);

                }
                // This guards against the cached act being for a different report than the one the
                // resource currently points to.
                if (!reportID.IsNullOrEmpty())
                {
                    if (!reportID.Equals(reportMsg.FReportID))
                    {
                        throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                    }
                }
                //检查模具信息 以及可用性等                
                var listData = new List<Basic>();
                // The shared mould master list is read from the cache. If it is absent, an empty
                // list is used, so every number falls back to a single-record query below.
                this._cache.TryGetValue(LoginInfo.DBAias + ReportCodes.BasicTableName.表_模具信息.ToString(), out listData);
                if (listData == null)
                    listData = new List<Basic>();
                // Each iteration either adds one record or throws. As a result, mouldData follows
                // the order of mouldList, and a number repeated in the request is added twice. An
                // unknown number aborts the request before anything is written.
                foreach (var mouldNO in mouldList)
                {
                    if (!listData.Exists(o => o.FNO.Equals(mouldNO)))
                    {
                        // The basic-data query is filtered by the enum's integer value as
                        // basicType and by the single mould number as basicNO.
                        var listDataTemp = await this._iSysConfigData.QueryALLResource(new Dictionary<string, string> { { "basicType", ((int)ReportCodes.BasicTableName.表_模具信息).ToString() }, { "basicNO", mouldNO } });
                        if (listDataTemp.Count > 0 && listDataTemp.Exists(o => o.FNO.Equals(mouldNO)))
                        {
                            mouldData.Add(listDataTemp.First(o => o.FNO.Equals(mouldNO)));
                        }
                        else
                        {
                            throw new O3AppException($"模具信息【{mouldNO}】未找到", 404);

                        }
                    }
                    else
                    {
                        mouldData.Add(listData.First(o => o.FNO.Equals(mouldNO)));

                    }
                }
                if (!(mouldData.Count > 0))
                {
                    throw new O3AppException("模具信息未找到", 404);
                }
                //检查上下模
                if (isUp)
                {
                    // The rules for mounting are left to CheckMouldInFlowCard, which receives the
                    // resolved moulds and the act.
                    this._iReportCheck.CheckMouldInFlowCard(mouldData, reportMsg);
                }
                else
                {
                    // Removal needs every requested mould to have an open MouldInfo row, where
                    // FINTERID equals the Basic FID and FENDTIME has no value.
                    if (reportMsg.MouldInfos.Count > 0)
                    {
                        foreach (var item in mouldData)
                        {
                            if (!reportMsg.MouldInfos.Exists(o => o.FINTERID.Equals(item.FID) && !o.FENDTIME.HasValue))
                            {
                                throw new O3AppException($"模具信息【{item.FNAME}】未上模，不可以下模", 500);
                            }
                        }
                    }
                    else
                    {
                        throw new O3AppException($"没有已上模的模治具", 500);
                    }

                }
                // The database write comes before the cached MouldInfos are edited, so if the
                // repository throws, the edits below never happen.
                await (this.repository as IReportProduceRepository).ProcessInputMouldRepository(isUp, mouldData, reportMsg);
                //修改缓存中的内容
                if (isUp)
                {
                    foreach (var mould in mouldData)
                    {
                        // A closed row for the same mould is reopened with a new start time and a
                        // cleared end time, instead of a second row being added. Only the first
                        // closed row found is changed.
                        if (reportMsg.MouldInfos.Exists(o => o.FINTERID == mould.FID && o.FENDTIME.HasValue))
                        {
                            reportMsg.MouldInfos.FirstOrDefault(o => o.FINTERID == mould.FID && o.FENDTIME.HasValue).FSTARTTIME = dtNow;
                            reportMsg.MouldInfos.FirstOrDefault(o => o.FINTERID == mould.FID && o.FENDTIME.HasValue).FENDTIME = null;
                        }
                        else
                        {
                            //加入
                            reportMsg.MouldInfos.Add(new MouldInfo
                            {
                                FINTERID = mould.FID,
                                FNUMBER = mould.FNO,
                                FNAME = mould.FNAME,
                                FSTARTTIME = dtNow
                            });
                        }
                    }
                    // Open rows are those with no FENDTIME, including moulds mounted earlier. For
                    // example, with FMouldCount 3 and two open rows, FIsMouldAll is false, and
                    // mounting the third makes it true.
                    int mouldCount = reportMsg.MouldInfos.Where(w => w.FENDTIME.IsNullOrEmpty()).ToList().Count;
                    reportMsg.FIsMouldAll = reportMsg.FMouldCount == mouldCount ? true : false;
                }
                else
                {
                    // Each removed mould has its first open row closed at dtNow. FIsMouldAll is
                    // then set false whatever rows remain open.
                    foreach (var mould in mouldData)
                    {
                        if (reportMsg.MouldInfos.Exists(o => o.FINTERID == mould.FID && !o.FENDTIME.HasValue))
                        {
                            reportMsg.MouldInfos.FirstOrDefault(o => o.FINTERID == mould.FID && !o.FENDTIME.HasValue).FENDTIME = dtNow;
                        }
                    }
                    reportMsg.FIsMouldAll = false;
                }
                //记录日志
                await (this.repository as IReportProduceRepository).ProcessLogRepository(reportMsg, $"模具{string.Join(",", mouldData.Select(s => s.FNAME).ToList())}{(isUp ? "工序上模" : "工序下模")}", "", paramaters["phoneID"].ToStringEx());
                //更新缓存  
                this._cache.Remove(cacheName);
                // The entry is removed and set again, which stores the updated ReportData with a
                // fresh 60-minute expiry counted from now.
                this._cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));


            }
            catch (Exception ex)
            {
                // The failure log uses the same text as the success log, with the exception
                // message added. It records whichever moulds had been resolved before the error,
                // and then the exception is rethrown.
                await (this.repository as IReportProduceRepository).ProcessLogRepository(reportMsg, $"模具{string.Join(",", mouldData.Select(s => s.FNAME).ToList())}{(isUp ? "工序上模" : "工序下模")}", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                throw ex;
            }
            // The returned act reflects the cached MouldInfos and FIsMouldAll after the update.
            return reportMsg;
        }
        /// <summary>
        /// Records a material feed for a resource. The request needs phoneID, resource, barType,
        /// barCode, and an fQty above zero. The act is located the same way as for moulds, and
        /// CheckUseMaterialInfo applies the material rules before the repository records the feed.
        /// </summary>
        public async Task<ProductionAct> ProcessInputMaterialServices(JObject paramaters)
        {
            // Declared before the try so the catch block can log against it. It stays an empty
            // ProductionAct when validation fails.
            ProductionAct reportMsg = new ProductionAct();
            try
            {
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
                // The quantity must be greater than 0, so a value of 0.5 passes.
                if (paramaters["fQty"].ToStringEx().IsNullOrEmpty() || paramaters["fQty"].ToDecimal() <= 0)
                {

                    throw new O3AppException("【条码数量】应该大于0", 400);
                }

                if (!ReportParams.IsIni)
                {

                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }
                //检查下发单是否可用
                var retDicData = this._iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                // As in the mould path, an empty reportID skips the comparison with the cached
                // act's FReportID.
                var resourceID = retDicData["resourceID"];
                var reportID = retDicData["reportID"];

                DateTime dtNow = DateTime.Now;
                string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                if (!this._cache.TryGetValue(cacheName, out ReportData reportData))
                {
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, dtNow);

                }
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    var reportListTemp = await this._iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (reportListTemp == null || reportListTemp.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);

                    }
                    //加入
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

                // This catches an act that has no report ID at all, which the reportID comparison
                // above lets through when both are empty.
                if (reportMsg.FReportID.IsNullOrEmpty())
                {
                    throw new O3AppException("当前资源汇报信息为空，请重新加载", 404);
                }
                // At least one EmpDutys entry must be present before material can be fed.
                if (!(reportMsg.EmpDutys.Count > 0))
                {
                    throw new O3AppException("当前资源中上岗信息为空", 404);
                }
                //检查领料规则
                var receiveData = this._iReportCheck.CheckUseMaterialInfo(paramaters, reportMsg);
                // The result of CheckUseMaterialInfo goes to the repository together with the raw
                // request parameters. Nothing in this method edits the act afterwards; it is
                // simply stored back in the cache below.
                await (this.repository as IReportProduceRepository).ProcessInputMaterialRepository(receiveData, paramaters, reportMsg);
                //记录日志
                await (this.repository as IReportProduceRepository).ProcessLogRepository(reportMsg, $"物料条码{paramaters["barCode"].ToStringEx()}工序投料", "", paramaters["phoneID"].ToStringEx());
                //更新缓存
                this._cache.Remove(cacheName);
                // The entry is re-stored the same way as for moulds, resetting the 60-minute
                // expiry.
                this._cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }
            catch (Exception ex)
            {
                // The failure is logged under the barcode from the request, together with the
                // exception message, and then the exception is rethrown.
                await (this.repository as IReportProduceRepository).ProcessLogRepository(reportMsg, $"物料条码{paramaters["barCode"].ToStringEx()}工序投料", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                throw ex;
            }
            // Returns the act found for the resource, as held in the cached ReportData.
            return reportMsg;
        }
    }
}
