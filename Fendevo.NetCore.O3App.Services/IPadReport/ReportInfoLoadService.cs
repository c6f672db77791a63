/*
 * Backs the tablet-side production report screen. Each public method checks a string-keyed
 * request, hands lookups to the report repository, and shapes the result. For each device it keeps
 * a working set of report rows in the injected memory cache, keyed by the login's database alias
 * plus the phone ID. The reload, single-resource, submit and delete methods read and rewrite that
 * entry with a 60-minute expiry. Submit and delete also patch a phone binding in a separately
 * cached resource list that expires after 10 minutes. Loading the system parameters fills
 * ReportParams and returns a subset of its flags to the client.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums.ReportCodes;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    /// <summary>
    /// 服务
    /// </summary>
    [MapTo(typeof(IReportInfoLoadService), ServiceLifetime.Transient)]
    public class ReportInfoLoadService : ServiceBase<Domain.Interface.BaseEntity, IReportInfoLoadRepository>,
        IReportInfoLoadService
    {
        /// <summary>
        /// The service is registered transient, so nothing held on the instance outlives a request.
        /// Every per-device report set and the cached resource list are kept in this cache so they
        /// survive between calls.
        /// </summary>
        IMemoryCache _cache;

        public ReportInfoLoadService(IReportInfoLoadRepository repository, IMemoryCache memoryCache) : base(repository)
        {
            Init(repository);
            _cache = memoryCache;
        }
        /// <summary>
        ///  根据工作中心获取资源
        /// </summary>
        /// <param name="data">CRU00002；T</param>
        /// <returns></returns>
        public async Task<List<Basic>> QueryResourceByWorkCenter(Dictionary<string, string> paramaters)
        {
            // Only the key's presence is checked. An empty or null value still goes to the
            // repository together with the whole dictionary.
            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【工作中心】传参信息错误，未定义", 400);
            }
            //6.	通过传入参数"工作中心编码"查询该工作中心下所有资源信息(FSTOCKPLACEID,FPLACEID)
            return await repository.QueryResourceByWorkCenter(paramaters);
        }
        /// <summary>
        ///  选择组织或班组（人员）
        /// </summary>
        /// <param name="data">{"basicNo" : "","basicType" : "类型值" }(组织=1；班组=3；人员=4)</param>
        /// <returns></returns>
        public async Task<List<Basic>> GetTeamEmpTwo(Dictionary<string, string> paramaters)
        {
            // Each guard tests the key before the indexer reads it, so a missing key becomes an
            // O3AppException with status 400 instead of a KeyNotFoundException.
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义", 400);
            }
            // The value must parse as an integer to pass, for example "3". Text such as "x" is
            // rejected. The repository still receives the original dictionary, not the parsed
            // number.
            if (!Int32.TryParse(paramaters["basicType"].ToStringEx(), out int dateTypeValue))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误", 400);
            }
            if (!paramaters.ContainsKey("basicNO"))
            {
                throw new O3AppException("【代码】传参信息错误，未定义", 400);
            }
            // This catches a key that is present but null or empty, which the presence check above
            // lets through.
            if (paramaters["basicNO"].IsNullOrEmpty())
            {
                throw new O3AppException("【代码】信息为空", 400);
            }
            return await repository.GetTeamEmpTwo(paramaters);
        }
        /// <summary>
        /// 刷新汇报界面
        /// </summary>
        /// <param name="data">{"basicType" : "类型值", "phoneId" : "手机编号"} (从数据库PHONE_ID_M表刷新=1，从缓存里刷新=2)</param>
        /// <returns></returns>
        public async Task<List<ProductionAct>> ReloadReportHisReport(Dictionary<string, string> paramaters)
        {
            // The guards run in a fixed order: type, then phone ID, then resource list. The first
            // failure decides which 400 message the client sees.
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义", 400);
            }
            if (!Int32.TryParse(paramaters["basicType"], out int dateTypeValue))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误", 400);
            }

            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }
            if (paramaters["phoneID"].IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }
            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义", 400);
            }
            // The cache key is the database alias followed by the phone ID. For example, alias "A"
            // and phone "P7" give "AP7", so the same phone under two aliases gets two separate
            // entries.
            string cacheName = LoginInfo.DBAias + paramaters["phoneID"];
            // The "data" value is a JSON array of resource numbers such as ["R1","R2"]. An empty
            // array "[]" means no filtering later on.
            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"]);
            List<ProductionAct> resultList = new List<ProductionAct>();
            ReportData reportData = null;
            // Type 1 rebuilds the device's rows from the database and refreshes the cache. Type 2
            // only reads what an earlier call cached.
            switch (dateTypeValue)
            {
                // 从数据库刷新数据
                case 1:
                    try
                    {
                        //销毁缓存从新刷新
                        List<ProductionAct> dbList = await repository.GetReportDataFromDB(paramaters["phoneID"], string.Empty);
                        if (dbList.Count > 0)
                        {
                            // An existing cached ReportData is reused and its list is replaced in
                            // place. Removing and setting it again restarts the 60-minute expiry
                            // from now.
                            if (_cache.TryGetValue(cacheName, out reportData))
                            {
                                reportData.AllReport.Clear();
                                reportData.AllReport.AddRange(dbList);
                                _cache.Remove(cacheName);
                            }
                            else
                            {
                                // A new entry is stamped with the current login user and the
                                // current time before the database rows are added.
                                reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                                reportData.AllReport.AddRange(dbList);
                            }
                            _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
                        }
                        else
                        {
                            // When the database returns no rows, an empty ReportData is used for
                            // this response only. It is not cached, so any entry already in the
                            // cache keeps its old rows.
                            reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    break;
                //从缓存刷新数据
                case 2:
                    if (!_cache.TryGetValue(cacheName, out reportData))
                    {
                        // A cache miss uses code 2 rather than 400, the same code the
                        // single-resource methods use when a row is missing.
                        throw new O3AppException("当前设备缓存信息为空，请刷新界面！", 2);
                    }
                    break;
            }
            if (resourceList.Count > 0)
            {
                // Rows are filtered on ResourcesNO against the requested numbers. For example, a
                // request ["R2"] against cached rows R1, R2 and R3 returns only R2.
                resultList = reportData.AllReport.Where(item => resourceList.Contains(item.ResourcesNO)).ToList();
            }
            else
            {
                // With no filter, the very list held inside the cache entry is returned, not a
                // copy. Changes made to it by a caller would show up in the cache.
                resultList = reportData.AllReport;
            }
            return resultList;

        }
        /// <summary>
        /// 刷新汇报界面(加入数据总数)
        /// </summary>
        /// <param name="data">{"basicType" : "类型值", "phoneId" : "手机编号"} (从数据库PHONE_ID_M表刷新=1，从缓存里刷新=2)</param>
        /// <returns></returns>
        public async Task<object> ReloadReportHisReports(Dictionary<string, string> paramaters)
        {
            // The validation, cache handling and filtering are the same as in
            // ReloadReportHisReport. Only the shape of the returned object differs.
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义", 400);
            }
            if (!Int32.TryParse(paramaters["basicType"], out int dateTypeValue))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误", 400);
            }

            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }
            if (paramaters["phoneID"].IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }
            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义", 400);
            }
            // Same cache key rule as the other reload: alias plus phone ID.
            string cacheName = LoginInfo.DBAias + paramaters["phoneID"];
            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"]);
            List<ProductionAct> resultList = new List<ProductionAct>();
            ReportData reportData = null;
            switch (dateTypeValue)
            {
                // 从数据库刷新数据
                case 1:
                    try
                    {
                        //销毁缓存从新刷新
                        List<ProductionAct> dbList = await repository.GetReportDataFromDB(paramaters["phoneID"], string.Empty);
                        // As in the other reload, an empty database result is never cached and
                        // leaves any existing entry untouched.
                        if (dbList.Count > 0)
                        {
                            if (_cache.TryGetValue(cacheName, out reportData))
                            {
                                reportData.AllReport.Clear();
                                reportData.AllReport.AddRange(dbList);
                                _cache.Remove(cacheName);
                            }
                            else
                            {
                                reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                                reportData.AllReport.AddRange(dbList);
                            }
                            // Set is called on both branches where rows were found, so the entry
                            // always ends up with a fresh 60-minute expiry.
                            _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
                        }
                        else
                        {
                            reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    break;
                //从缓存刷新数据
                case 2:
                    if (!_cache.TryGetValue(cacheName, out reportData))
                    {
                        throw new O3AppException("当前设备缓存信息为空，请刷新界面！", 2);
                    }
                    break;
            }
            if (resourceList.Count > 0)
            {
                resultList = reportData.AllReport.Where(item => resourceList.Contains(item.ResourcesNO)).ToList();
            }
            else
            {
                // The count below is taken after filtering. For example, three cached rows
                // filtered down to one give totalCount 1.
                resultList = reportData.AllReport;
            }
            //重新加载时让前端知道当前刷新后数据总数
            return new
            {
                listPro = resultList,
                totalCount = resultList.Count,
            };

        }
        /// <summary>
        /// 刷新单个资源
        /// </summary>
        /// <param name="data">{ "resourceID" : "资源代码（"" = 新增）", "reportType" : "汇报类型（字典定义）", "phoneID" : "手机编号"}</param>
        /// <returns></returns>
        public async Task<ProductionAct> ReloadSingeleResource(Dictionary<string, string> paramaters)
        {
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }
            if (paramaters["phoneID"].IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }
            if (!paramaters.ContainsKey("resourceID"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义", 400);
            }
            if (paramaters["resourceID"].IsNullOrEmpty())
            {
                throw new O3AppException("【资源】信息为空", 400);
            }
            string cacheName = LoginInfo.DBAias + paramaters["phoneID"];
            List<ProductionAct> resultList = new List<ProductionAct>();
            ReportData reportData = null;
            // On a cache miss, only this one resource is loaded from the database. The new entry
            // for the device then holds just that single row, so a later reload of type 2 would
            // see only this resource.
            if (!_cache.TryGetValue(cacheName, out reportData))
            {
                reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                List<ProductionAct> production = await repository.GetReportDataFromDB(paramaters["phoneID"], paramaters["resourceID"]);
                if (production.Count == 0)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 2);
                }
                // Only the first returned row is kept, even if the repository returns several.
                reportData.AllReport.Add(production[0]);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }
            // The lookup here is by ResourcesID, while the reload filters use ResourcesNO. On a
            // cache hit no database call is made, so the row comes back exactly as cached. If the
            // entry exists but lacks this resource, the method throws code 2 without trying the
            // database.
            ProductionAct production1 = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(paramaters["resourceID"]));
            if (production1 == null)
            {
                throw new O3AppException("当前资源汇报信息未找到，请重新加载", 2);
            }
            return production1;
        }
        /// <summary>
        /// 刷新单个资源（网页）
        /// </summary>
        /// <param name="data">{ "resourceID" : "资源代码（"" = 新增）", "reportType" : "汇报类型（字典定义）", "phoneID" : "手机编号"}</param>
        /// <returns></returns>
        public async Task<ProductionAct> ReloadSingeleResourceWeb(Dictionary<string, string> paramaters)
        {
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }
            if (paramaters["phoneID"].IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }
            if (!paramaters.ContainsKey("resourceID"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义", 400);
            }
            if (paramaters["resourceID"].IsNullOrEmpty())
            {
                throw new O3AppException("【资源】信息为空", 400);
            }
            string cacheName = LoginInfo.DBAias + paramaters["phoneID"];
            ReportData reportData = null;
            // Unlike ReloadSingeleResource, the database is always queried first, so the returned
            // row reflects current data whether or not the cache holds it.
            List<ProductionAct> production = await repository.GetReportDataFromDB(paramaters["phoneID"], paramaters["resourceID"]);
            if (production.Count == 0)
            {
                throw new O3AppException("当前资源汇报信息未找到，请重新加载", 2);
            }
            // The fresh row is cached only when the device has no entry yet. An existing entry is
            // left as it is, so its copy of this resource is not updated.
            if (!_cache.TryGetValue(cacheName, out reportData))
            {
                reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                reportData.AllReport.Add(production[0]);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }
            // The row from the database is returned, not any cached copy.
            return production[0];
        }
        /// <summary>
        /// 名称说清了
        /// </summary>
        /// <param name="data">{"resourceIdArray" : ["资源ID（字符串数组）"],"phoneID" : "手机编号（FID）"}</param>
        /// <returns></returns>
        public async Task<List<ProductionAct>> SubmitResouces(JObject paramaters)
        {
            // The parameters arrive as a JObject. Values are JTokens, so they are turned into
            // strings with ToStringEx before any check or use.
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }
            if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }
            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义", 400);
            }
            // The "data" token is turned back into JSON text and read as a list of resource
            // numbers. Null or empty lists are rejected, so at least one resource always reaches
            // the steps below.
            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx());
            if (resourceList == null || resourceList.Count <= 0)
            {
                throw new O3AppException("【资源】信息为空", 400);
            }
            // 1. 缓存中获取汇报数据对象 作为 整个方法的基础 获取不到或报错时 缓存汇报对象
            string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
            // idList collects the requested resources that must come from the repository, because
            // no cached row has their number.
            List<string> idList = new List<string>();
            //组装好的返回数据
            List<ProductionAct> reportList = new List<ProductionAct>();
            #region 缓存中存在时
            // On a cache hit, requested numbers are split in two. For example, a request [R1,R2]
            // against a cache holding R1 puts the cached R1 into reportList and R2 into idList.
            if (_cache.TryGetValue(cacheName, out ReportData reportData))
            {
                // 2.1.1 循环操作resourceId数据集（resourceIdArray）前台传入 传入对象包括（提交 开始 停止 完工）
                foreach (string sub in resourceList)
                {
                    // Exists and FirstOrDefault use the same predicate, so the row added below is
                    // never null.
                    if (reportData.AllReport.Exists(o => o.ResourcesNO.Equals(sub)))
                    {
                        reportList.Add(reportData.AllReport.FirstOrDefault(o => o.ResourcesNO.Equals(sub)));
                        continue;
                    }
                    else
                    {
                        idList.Add(sub);
                    }
                }
            }
            #endregion
            #region 缓存中不存在时，缓存对象为空；
            else
            {
                // On a cache miss, every requested resource is fetched. idList becomes the same
                // list object as resourceList.
                idList = resourceList;
            }
            #endregion
            // Rows fetched from the repository are added after the reused cached rows. The
            // returned order is therefore cached matches in request order, then fetched rows in
            // repository order.
            if (idList.Count > 0)
            {
                //缓存中不存时根据传入资源列表从后台数据库获取缓存对象集
                reportList.AddRange(await repository.SubmitResouces(paramaters["phoneID"].ToStringEx(), idList));
            }
            // 操作210108 工序资源对应表中的绑定人记录
            if (idList.Count > 0)
            {
                // 获取对应的工序信息数据集
                string cacheNameProcess = LoginInfo.DBAias + BasicTableName.T_ENG_RESOURCE;
                // The resource list has its own cache key: the alias plus the table name constant.
                // The loop covers every requested number, not only the fetched ones, matching each
                // against Basic.FNO.
                if (_cache.TryGetValue(cacheNameProcess, out List<Basic> processList))
                {
                    foreach (string sub in resourceList)
                    {
                        Basic process = processList.FirstOrDefault(o => o.FNO == sub);
                        if (process != null)
                        {
                            // 工序对应的资源信息 设备绑定设置成当前手机编号
                            process.FPHONEID = paramaters["phoneID"].ToStringEx();
                        }
                    }
                    // The Basic objects were changed in place. Removing and setting the list again
                    // restarts its 10-minute expiry.
                    _cache.Remove(cacheNameProcess);
                    _cache.Set(cacheNameProcess, processList, TimeSpan.FromMinutes(10));
                }
                // 更新后更新到缓存中
                if (_cache.TryGetValue(cacheName, out ReportData reportDataAdd))
                {
                    //插入新的资源信息前先移除之前存储在缓存中的数据；
                    foreach (ProductionAct sub in reportList)
                    {
                        // Every row about to be added is first removed by ResourcesID, so a
                        // resource appears only once. For example, cache [R1,R3] plus reportList
                        // [R1,R2] becomes [R3] and then [R3,R1,R2].
                        ProductionAct existsProduct = reportDataAdd.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(sub.ResourcesID));
                        if (existsProduct != null)
                        {
                            reportDataAdd.AllReport.Remove(existsProduct);
                        }
                    }
                    _cache.Remove(cacheName);
                }
                else
                {
                    // If the device entry expired or never existed, a new one is created for the
                    // current user and time, and it will hold only this submission's rows.
                    reportDataAdd = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
                }
                reportDataAdd.AllReport.AddRange(reportList);
                // The entry is set again in both cases, giving a fresh 60-minute expiry.
                _cache.Set(cacheName, reportDataAdd, TimeSpan.FromMinutes(60));
            }
            return reportList;
        }

        /// <summary>
        /// 删除资源
        /// </summary>
        /// <param name="data">{"resourceIdArray" : ["资源ID（字符串数组）"],"phoneID" : "手机编号（FID）"}</param>
        /// <returns></returns>
        public async Task<List<string>> DeleteResources(JObject paramaters)
        {
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }
            if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }
            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义", 400);
            }
            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx());
            if (resourceList == null || resourceList.Count <= 0)
            {
                throw new O3AppException("【资源】信息为空", 400);
            }
            // The repository result must hold the keys "delResourceIdList" and "isreportList".
            // Both are read below with the indexer, which throws KeyNotFoundException if either is
            // missing.
            Dictionary<string, List<string>> returnData = await repository.DeleteResources(paramaters["phoneID"].ToStringEx(), resourceList);
            // 操作210108 工序资源对应表中的绑定人记录
            // 获取对应的工序信息数据集
            string cacheNameProcess = LoginInfo.DBAias + BasicTableName.T_ENG_RESOURCE;
            // The phone binding is cleared for every requested number found in the cached resource
            // list, whatever the repository reports as deleted. The list is then re-set with a
            // fresh 10-minute expiry.
            if (_cache.TryGetValue(cacheNameProcess, out List<Basic> processList))
            {
                foreach (string sub in resourceList)
                {
                    Basic process = processList.FirstOrDefault(o => o.FNO == sub);
                    if (process != null)
                    {
                        // 清空工序对应资源的设备绑定
                        process.FPHONEID = string.Empty;
                    }
                }
                _cache.Remove(cacheNameProcess);
                _cache.Set(cacheNameProcess, processList, TimeSpan.FromMinutes(10));
            }

            // 从缓存中移除数据
            string pNo = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
            if (_cache.TryGetValue(pNo, out ReportData reportData))
            {
                // returnData["delResourceIdList"] 源数据中resourceID
                reportData.AllReport.RemoveAll(o => returnData["delResourceIdList"].Exists(p => p == o.ResourcesID));
                _cache.Remove(pNo);
                // Re-setting the entry after the in-place removal restarts its 60-minute expiry.
                _cache.Set(pNo, reportData, TimeSpan.FromMinutes(60));
            }
            // The method returns only the repository's "isreportList" entry, never the deleted
            // IDs.
            return returnData["isreportList"];
        }
        /// <summary>
        /// 根据条码获取物料信息
        /// </summary>
        /// <param name="data">{ "barType" : "类型值" "barCode" : "条码字符串" "basicType" : "(条码解析=1；物料信息=2；工单信息=3)"" }</param>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> GetBarcodeInfo(Dictionary<string, string> paramaters)
        {
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义", 400);
            }
            // basicType picks the lookup: 1 reads the barcode type, while 2 and 3 both read
            // material info and differ only by the boolean passed.
            if (!Int32.TryParse(paramaters["basicType"], out int dateTypeValue))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误", 400);
            }
            if (!paramaters.ContainsKey("barCode"))
            {
                throw new O3AppException("【条码】传参信息错误，未定义", 400);
            }
            if (paramaters["barCode"].IsNullOrEmpty())
            {
                throw new O3AppException("【扫描条码】信息为空", 400);
            }
            Dictionary<string, object> reDic = new Dictionary<string, object>();
            // Any other integer leaves reDic as the empty dictionary created above. Such a request
            // ends in the 404 below rather than a 400.
            switch (dateTypeValue)
            {
                case 1:
                    reDic = await repository.GetBarcodeType(paramaters["barCode"]);
                    break;
                case 2:
                    // 工单物料相关获取
                    reDic = await repository.GetMaterialInfoByBarcode(false, paramaters["barCode"]);
                    break;
                case 3:
                    // 传入条码为配送单条码
                    reDic = await repository.GetMaterialInfoByBarcode(true, paramaters["barCode"]);
                    break;
                default:
                    break;
            }
            // An empty result from any branch is turned into a 404 "not found" error, so callers
            // never receive an empty dictionary.
            if (reDic.Keys.Count <= 0)
            {
                throw new O3AppException("条码信息未找到!", 404);
            }
            return reDic;
        }
        /// <summary>
        /// 检查是否需要校验物料条码
        /// </summary>
        /// <param name="data">{"flowCardId" : "流转卡编号","barcode" : "传入条码"}</param>
        /// <returns></returns>
        public async Task<bool> CheckSNReportBarcode(Dictionary<string, string> paramaters)
        {
            if (!paramaters.ContainsKey("flowCardId"))
            {
                throw new O3AppException("【流转卡】传参信息错误，未定义", 400);
            }
            if (paramaters["flowCardId"].IsNullOrEmpty())
            {
                throw new O3AppException("【流转卡】信息为空", 400);
            }
            // Both values must be present and non-empty. They go to the repository in the order
            // flow card first, then barcode.
            if (!paramaters.ContainsKey("barCode"))
            {
                throw new O3AppException("【条码】传参信息错误，未定义", 400);
            }
            if (paramaters["barCode"].IsNullOrEmpty())
            {
                throw new O3AppException("【扫描条码】信息为空", 400);
            }
            return await repository.CheckSNReportBarcodeInfo(paramaters["flowCardId"], paramaters["barCode"]);
        }
        /// <summary>
        /// 根据条码获取数量
        /// </summary>
        /// <param name="data">{"flowCardId" : "流转卡编号","tcBarCode" : "传入条码"}</param>
        /// <returns></returns>
        public async Task<decimal> GetConutByTCCode(Dictionary<string, string> paramaters)
        {
            // Same two-key guard pattern as CheckSNReportBarcode, but the barcode key is
            // "tcBarCode".
            if (!paramaters.ContainsKey("flowCardId"))
            {
                throw new O3AppException("【流转卡】传参信息错误，未定义", 400);
            }
            if (paramaters["flowCardId"].IsNullOrEmpty())
            {
                throw new O3AppException("【流转卡】信息为空", 400);
            }
            if (!paramaters.ContainsKey("tcBarCode"))
            {
                throw new O3AppException("【条码】传参信息错误，未定义", 400);
            }
            if (paramaters["tcBarCode"].IsNullOrEmpty())
            {
                throw new O3AppException("【扫描条码】信息为空", 400);
            }
            return await repository.GetConutByTCCode(paramaters["flowCardId"], paramaters["tcBarCode"]);
        }
        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> ReLoadReportSystemParam()
        {
            // Each setting below is read from the Hashtable by key. A missing key yields null.
            // ToString on null throws NullReferenceException, while Convert.ToInt32 and
            // Convert.ToBoolean turn null into 0 and false.
            Hashtable systemParam = await repository.InitSystemParam();
            string strTemp = systemParam["CJ-CJ_REPORTTYPE"].ToString();
            // Each character position of this string sets one display flag, with '1' meaning true.
            // For example, "1010011" sets ShowSetup, ShowFirstOff, ShowSkipFirstOff and
            // ShowReSetup true and the rest false. Characters past position 6 are ignored, and a
            // shorter string leaves the later flags at their previous values.
            for (int i = 0; i < strTemp.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        ReportParams.ShowSetup = strTemp[i] == '1';
                        break;
                    case 1:
                        ReportParams.ShowDebugMachine = strTemp[i] == '1';
                        break;
                    case 2:
                        ReportParams.ShowFirstOff = strTemp[i] == '1';
                        break;
                    case 3:
                        ReportParams.ShowBreakTime = strTemp[i] == '1';
                        break;
                    case 4:
                        ReportParams.ShowMealTime = strTemp[i] == '1';
                        break;
                    case 5:
                        ReportParams.ShowSkipFirstOff = strTemp[i] == '1';
                        break;
                    case 6:
                        ReportParams.ShowReSetup = strTemp[i] == '1';
                        break;
                    default:
                        break;
                }
            }

            // Every value is stored on ReportParams rather than in the return value. Most of them
            // reach the client only through ReportParams.
            ReportParams.CJ_FORMAT1 = systemParam["CJ-CJ_FORMAT1"].ToString();
            // 产品资料汇报显示格式
            ReportParams.CJ_FORMAT2 = systemParam["CJ-CJ_FORMAT2"].ToString();
            // 工序资料汇报显示格式
            ReportParams.CJ_FORMAT3 = systemParam["CJ-CJ_FORMAT3"].ToString();
            // 资源资料汇报显示格式
            ReportParams.CJ_FORMAT4 = systemParam["CJ-CJ_FORMAT4"].ToString();
            // 机型资料汇报显示格式
            ReportParams.CJ_FORMAT5 = systemParam["CJ-CJ_FORMAT5"].ToString();
            // 完工停止时间允许汇报超前时间（单位：秒）
            ReportParams.CR_TIME = Convert.ToInt32(systemParam["PB-CR_TIME"]);
            // H_PB_LINEWIP 156 汇报定位条码 产线WIP编号关键字
            ReportParams.PB_LINEWAHO = systemParam["PB-PB_LINEWAHO"].ToString();
            // H_WO_DOWNLOADIP 661 汇报界面PAD链接IIS服务器IP地址
            ReportParams.FileServerIP = systemParam["WO-WO_DOWNLOADIP"].ToString();
            // System_PARA 1189 生产汇报,若是投料模式，投料有差异时，要求不允许汇报完工
            ReportParams.FNeedWorkInProcessYN = Convert.ToBoolean(systemParam["FNeedWorkInProcessYN"]);
            ReportParams.DefaultInStock = Convert.ToBoolean(systemParam["DefaultInStock"]);
            // 单次持续离线时间限制（单位：秒）
            ReportParams.WA_TIME = Convert.ToInt32(systemParam["CJ-WA_TIME"]);
            // A missing key gives 0 here, and any value of zero or below becomes 3. WorkToStopTime
            // then copies the final value.
            ReportParams.WA_TIME = ReportParams.WA_TIME <= 0 ? 3 : ReportParams.WA_TIME;
            ReportParams.WorkToStopTime = ReportParams.WA_TIME;
            ReportParams.FTradeType = systemParam["FTradeType"].ToString();
            ReportParams.HX_TIMEA = Convert.ToInt32(systemParam["PB-HX_TIMEA"]);
            ReportParams.HX_TIMEB = Convert.ToInt32(systemParam["PB-HX_TIMEB"]);
            ReportParams.FIsCloseToReport = Convert.ToBoolean(systemParam["FIsCloseToReport"]);
            ReportParams.FIsInputForPPbom = Convert.ToBoolean(systemParam["FIsInputForPPbom"]);
            ReportParams.FIsInputAfterStart = Convert.ToBoolean(systemParam["FIsInputAfterStart"]);
            ReportParams.FIsWipTrack = Convert.ToBoolean(systemParam["FIsWipTrack"]);
            ReportParams.FIsStartWip = Convert.ToBoolean(systemParam["FIsStartWip"]);
            ReportParams.FIsContrlShift = Convert.ToBoolean(systemParam["FIsContrlShift"]);
            ReportParams.FIsContrlTeam = Convert.ToBoolean(systemParam["FIsContrlTeam"]);
            ReportParams.FIsCheckProcess = Convert.ToBoolean(systemParam["FIsCheckProcess"]);
            ReportParams.FIsPrintLabel = Convert.ToBoolean(systemParam["FIsPrintLabel"]);
            ReportParams.FIsMustDule = Convert.ToBoolean(systemParam["FIsMustDule"]);
            ReportParams.FIsInputloginUser = Convert.ToBoolean(systemParam["FIsInputloginUser"]);
            ReportParams.FIsInputTimeForReportBeginTime = Convert.ToBoolean(systemParam["FIsInputTimeForReportBeginTime"]);
            ReportParams.FIsWorkCenterOnlyLogin = Convert.ToBoolean(systemParam["FIsWorkCenterOnlyLogin"]);
            ReportParams.FIsCloseAfterReport = Convert.ToBoolean(systemParam["FIsCloseAfterReport"]);
            ReportParams.RT01A1 = systemParam["RT01A1"].ToString();
            // A new dictionary is made on every call, so pairs from an earlier load do not carry
            // over.
            ReportParams.GZList = new Dictionary<string, string>();
            // The text is read as "key=value" pairs separated by ';'. It is parsed only if it
            // contains a ';', so a single pair with no semicolon is ignored.
            if (!string.IsNullOrEmpty(ReportParams.RT01A1) && ReportParams.RT01A1.Contains(";"))
            {
                List<string> Arr = ReportParams.RT01A1.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (var arr in Arr)
                {
                    // Pieces without '=' are skipped, and when a key repeats, the first one wins.
                    // For example, "a=1;b=2;a=3" gives a=1 and b=2. With "a=1=2", only "a" and "1"
                    // are used.
                    if (arr.Contains("="))
                    {
                        string[] brr = arr.Split('=');
                        if (!ReportParams.GZList.Keys.Contains(brr[0]))
                        {
                            ReportParams.GZList.Add(brr[0], brr[1]);
                        }
                    }
                }
            }
            ReportParams.FIsShowOPCErr = Convert.ToBoolean(systemParam["FIsShowOPCErr"]);
            ReportParams.FIsShowMESInfoServerErr = Convert.ToBoolean(systemParam["FIsShowMESInfoServerErr"]);
            ReportParams.FIsClearLSW = Convert.ToBoolean(systemParam["FIsClearLSW"]);
            // The value is read as "host:port". For example, "host:6000" gives wIP "host" and
            // wPort 6000. A port that is not numeric makes Convert.ToInt32 throw FormatException.
            strTemp = systemParam["PB-FA_IP"].ToString();
            if (strTemp.Contains(":"))
            {
                string[] IPTemp = systemParam["PB-FA_IP"].ToString().Split(':');
                ReportParams.wIP = IPTemp[0];
                ReportParams.wPort = Convert.ToInt32(IPTemp[1]);
            }
            else
            {
                // Without a colon, both the IP and the port fall back to fixed built-in values.
                ReportParams.wIP = "127.0.0.1";
                ReportParams.wPort = 5555;
            }
            // H_FMateralInputWay 586 汇报界面的物料输入方式 1 下拉选择 2 扫描录入
            strTemp = systemParam["FMateralInputWay"].ToString();
            // Only "2" selects scan entry. "1", an empty string or any other text selects 1.
            switch (strTemp)
            {
                case "1":
                    ReportParams.FMateralInputWay = 1;
                    break;
                case "2":
                    ReportParams.FMateralInputWay = 2;
                    break;
                default:
                    ReportParams.FMateralInputWay = 1;
                    break;
            }
            ReportParams.UploadIP = systemParam["UploadIP"].ToString();
            ReportParams.BarcodeRule = systemParam["RFIDRule"].ToString();
            // 检验单时限
            ReportParams.CheckInspectionTime = Convert.ToInt32(systemParam["CheckInspectionTime"]);
            ReportParams.FCreateRepair = Convert.ToBoolean(systemParam["FCreateRepair"]);
            // IsIni is set only after every read above has succeeded. An exception on any key
            // leaves it at its previous value.
            ReportParams.IsIni = true;
            // Only these twelve flags are returned to the caller. The other settings loaded above
            // stay on ReportParams.
            Dictionary<string, object> returnValue = new Dictionary<string, object>() {
                { "ShowSetup",ReportParams.ShowSetup },
                { "ShowDebugMachine",ReportParams.ShowDebugMachine },
                { "ShowFirstOff",ReportParams.ShowFirstOff },
                { "ShowBreakTime",ReportParams.ShowBreakTime },
                { "ShowMealTime",ReportParams.ShowMealTime },
                { "ShowReSetup",ReportParams.ShowReSetup },
                { "ShowSkipFirstOff",ReportParams.ShowSkipFirstOff },
                { "FIsContrlShift",ReportParams.FIsContrlShift },
                { "FIsContrlTeam",ReportParams.FIsContrlTeam },
                { "FIsCloseToReport",ReportParams.FIsCloseToReport },
                { "FIsInputloginUser",ReportParams.FIsInputloginUser },
                { "FIsPrintLabel",ReportParams.FIsPrintLabel }
            };
            return returnValue;
        }
        /// <summary>
        /// 获取登录人汇报记录
        /// pageIndex 前端和数据库下标不对应，数据库第一页是零  前端是1
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<object> GetReportMessage(Dictionary<string, string> paramaters)
        {
            // loginId and page are checked for presence; size is checked for emptiness.
            if (!paramaters.ContainsKey("loginId"))
            {
                throw new O3AppException("【登录人】传参信息错误，未定义", 400);
            }
            if (paramaters["loginId"].IsNullOrEmpty())
            {
                throw new O3AppException("【登录人】信息为空", 400);
            }
            if (!paramaters.ContainsKey("page"))
            {
                throw new O3AppException("【页数】传参信息错误，未定义", 400);
            }
            if (paramaters["size"].IsNullOrEmpty())
            {
                throw new O3AppException("【页显示数量】信息为空", 400);
            }
            // page and size are converted with ToInt before being passed to the repository with
            // the login ID.
            return await repository.GetReportMessage(paramaters["loginId"], paramaters["page"].ToInt(), paramaters["size"].ToInt());
        }
    }

}
