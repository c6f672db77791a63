/*
 * Validates request parameters from handheld (PDA) and PC report screens, throws an O3AppException
 * naming the bad field when a key is missing or empty, and then passes the call to
 * IReportInfoLoadRepository. The report methods share one IMemoryCache entry per device, keyed by
 * LoginInfo.DBAias plus the phoneID, which holds a ReportData whose AllReport list is that
 * device's report rows and is stored for 60 minutes. A refresh (basicType 1) reloads that list
 * from the database, while a load (basicType 2) reads only the cache, so a refresh must come
 * before any load. SubmitResouces and DeleteResources also change a second entry, keyed by DBAias
 * plus the Resource table name, whose Basic rows get FPHONEID set or cleared and are stored again
 * for 10 minutes. ReLoadReportSystemParam reads the system parameters into ReportParams and
 * returns a subset of flags.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums;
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
    /// <summary>
    /// PDA数据读取
    /// </summary>
    [MapTo(typeof(IReportInfoLoadService), ServiceLifetime.Transient)]
    public class ReportInfoLoadService : ServiceBase<Domain.Interface.BaseEntity, IReportInfoLoadRepository>, IReportInfoLoadService
    {
        /// <summary>
        /// Memory cache shared by all calls; it holds the per-device ReportData entries and the
        /// Resource list of Basic rows.
        /// </summary>
        private readonly IMemoryCache _cache;
        public ReportInfoLoadService(IReportInfoLoadRepository repository /*继承接口的实例*/
            , IMemoryCache memoryCache /*缓存*/)
           : base(repository)
        {
            Init(repository);
            _cache = memoryCache;  //缓存使用
        }


        /// <summary>
        /// 客户端刷新工作中心信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<List<Basic>> QueryResourceByWorkCenter(Dictionary<string, string> paramaters)
        {
            // Only the presence of the "data" key is checked; its value is not parsed here and the
            // whole dictionary goes to the repository.
            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【工作中心】传参信息错误，未定义");
            }

            return await (repository as IReportInfoLoadRepository).QueryResourceByWorkCenter(paramaters);
        }

        /// <summary>
        /// 二级界面返回的是员工信息，带有是否开启班组替代字符串
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<List<Basic>> GetTeamEmpTwo(Dictionary<string, string> paramaters)
        {
            // The checks run in order: basicType must exist and parse as an int, then basicNO must
            // exist and be non-empty. The parsed basicType is not used here; the whole dictionary
            // is passed on.
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义");
            }

            int basicType = 0;
            if (!int.TryParse(paramaters["basicType"].ToStringEx(), out basicType))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误");
            }

            if (!paramaters.ContainsKey("basicNO"))
            {
                throw new O3AppException("【代码】传参信息错误，未定义");
            }

            if (paramaters["basicNO"].IsNullOrEmpty())
            {
                throw new O3AppException("【代码】信息为空");
            }

            return await (repository as IReportInfoLoadRepository).GetTeamEmpTwo(paramaters);
        }

    
        /// <summary>
        /// 页面刷新的时候读取报工主记录
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<List<ProductionAct>> ReloadReportHisReport(Dictionary<string, string> paramaters)
        {
            // Checks run in order: basicType must parse as an int, phoneID must be non-empty, and
            // data must be present. The first check that fails decides the message.
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义");
            }

            int basicType = 0;
            if (!int.TryParse(paramaters["basicType"], out basicType))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误");
            }

            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义");
            }

            if (paramaters["phoneID"].IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空");
            }

            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义");
            }

            // The key joins the database alias and the phone ID, so the same phone gets a separate
            // entry under each alias. For example, alias "DB1" and phone "P7" give "DB1P7".
            string cacheName = LoginInfo.DBAias + paramaters["phoneID"];//每个登录者只能有一个缓存区
            // "data" is a JSON array of resource numbers such as ["R1","R2"]. An empty array "[]"
            // means no filter is applied further down.
            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"]);
            List<ProductionAct> listPro = new List<ProductionAct>();
            ReportData reportData = null;
            // Only 1 (refresh from database) and 2 (load from cache) are handled.
            switch (basicType)
            {
                case 1: //刷新
                    try
                    {
                        // Reads every report row bound to this phone from the database, not only
                        // the requested resources.
                        List<ProductionAct> reportList = await (repository as IReportInfoLoadRepository).GetReportDataFromDB(paramaters["phoneID"]);
                        if (reportList.Count > 0)
                        {
                            // When an entry exists, its list is emptied and refilled in place, so
                            // the same ReportData object carries the new rows.
                            if (_cache.TryGetValue(cacheName, out reportData))
                            {
                                reportData.AllReport.Clear();
                                reportData.AllReport.AddRange(reportList);

                                // The entry is removed and then set again below, which gives it a
                                // fresh 60-minute expiration.
                                _cache.Remove(cacheName);
                            }
                            else
                            {
                                reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                                reportData.AllReport.AddRange(reportList);
                            }

                            _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
                        }
                        else
                        {
                            // An empty database result returns an empty ReportData that is never
                            // cached, and any existing cache entry is left as it was.
                            reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    break;
                case 2: //加载
                    // A load never touches the database. A missing or expired entry gives
                    // DataNotFound, and the message asks the user to refresh the screen.
                    if (!_cache.TryGetValue(cacheName, out reportData))
                    {
                        throw new O3AppException("当前设备缓存信息为空，请刷新界面！", (int)MesToPDAErrorCode.DataNotFound);
                    }
                    break;
            }


            // Rows are filtered by ResourcesNO. For example, cached rows R1, R2 and R3 with a
            // filter of ["R1","R3"] return two rows.
            if (resourceList.Count > 0)
            {
                listPro = reportData.AllReport.Where(item => resourceList.Contains(item.ResourcesNO)).ToList();
            }
            else
            {
                // With no filter, the cached AllReport list object itself is returned, not a copy.
                listPro = reportData.AllReport;
            }

            return listPro;
        }

        /// <summary>
        /// PC重新加载报工信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<object> ReloadReportHisReports(Dictionary<string, string> paramaters)
        {
            // Same validation, caching and filtering as ReloadReportHisReport; only the shape of
            // the result differs, for the PC grid.
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义");
            }

            int basicType = 0;
            if (!int.TryParse(paramaters["basicType"], out basicType))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误");
            }

            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义");
            }

            if (paramaters["phoneID"].IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空");
            }

            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义");
            }

            string cacheName = LoginInfo.DBAias + paramaters["phoneID"];//每个登录者只能有一个缓存区
            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"]);
            List<ProductionAct> listPro = new List<ProductionAct>();
            ReportData reportData = null;
            switch (basicType)
            {
                // Refresh reloads all rows for the phone and re-caches them for 60 minutes; an
                // empty result leaves the cache untouched.
                case 1: //刷新
                    try
                    {
                        List<ProductionAct> reportList = await (repository as IReportInfoLoadRepository).GetReportDataFromDB(paramaters["phoneID"]);
                        if (reportList.Count > 0)
                        {
                            if (_cache.TryGetValue(cacheName, out reportData))
                            {
                                reportData.AllReport.Clear();
                                reportData.AllReport.AddRange(reportList);
                                _cache.Remove(cacheName);
                            }
                            else
                            {
                                reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                                reportData.AllReport.AddRange(reportList);
                            }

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
                // Load reads only the cache and fails with DataNotFound when the entry is absent.
                case 2: //加载
                    if (!_cache.TryGetValue(cacheName, out reportData))
                    {
                        throw new O3AppException("当前设备缓存信息为空，请刷新界面！", (int)MesToPDAErrorCode.DataNotFound);
                    }
                    break;
            }

            
            if (resourceList.Count > 0)
            {
                listPro = reportData.AllReport.Where(item => resourceList.Contains(item.ResourcesNO)).ToList();
            }
            else
            {
                listPro = reportData.AllReport;
            }

            // The result is wrapped as rows plus total. The total counts the filtered rows, so
            // three rows filtered to two give total = 2.
            return new
            {
                rows = listPro,
                total = listPro.Count
            };
        }

        /// <summary>
        /// 单个资源刷新工时、产量信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<ProductionAct> ReloadSingeleResource(Dictionary<string, string> paramaters)
        {
            // Both phoneID and resourceID must be present and non-empty.
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义");
            }

            if (paramaters["phoneID"].IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空");
            }

            if (!paramaters.ContainsKey("resourceID"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义");
            }

            if (paramaters["resourceID"].IsNullOrEmpty())
            {
                throw new O3AppException("【资源】信息为空");
            }

            string cacheName = LoginInfo.DBAias + paramaters["phoneID"];//每个登录者只能有一个缓存区
            List<ProductionAct> listPro = new List<ProductionAct>();
            ReportData reportData = null;

            // On a cache miss, only this one resource is read from the database, and a new entry
            // holding just that row is cached for 60 minutes.
            if (!_cache.TryGetValue(cacheName, out reportData))
            {
                reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);
                // This overload reads the rows for a single resource of the phone.
                List<ProductionAct> reportList = await (repository as IReportInfoLoadRepository).GetReportDataFromDB(paramaters["phoneID"],paramaters["resourceID"]);
                if (reportList.Count == 0)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", (int)MesToPDAErrorCode.DataNotFound);
                }

                // If the repository returns several rows, only the first is kept.
                reportData.AllReport.Add(reportList[0]);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }

           

            // On a cache hit no database query runs, so the row reflects the last refresh. The
            // match is by ResourcesID, not ResourcesNO.
            ProductionAct reportInfo = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(paramaters["resourceID"]));
           
            // A cached entry that lacks this resource raises the same not-found error; it does not
            // fall back to the database.
            if (reportInfo == null)
            {
                throw new O3AppException("当前资源汇报信息未找到，请重新加载", (int)MesToPDAErrorCode.DataNotFound);
            }

            return reportInfo;
        } 

        /// <summary>
        /// 单个资源刷新工时、产量信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<ProductionAct> ReloadSingeleResourceWeb(Dictionary<string, string> paramaters)
        {
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义");
            }

            if (paramaters["phoneID"].IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空");
            }

            if (!paramaters.ContainsKey("resourceID"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义");
            }

            if (paramaters["resourceID"].IsNullOrEmpty())
            {
                throw new O3AppException("【资源】信息为空");
            }

            string cacheName = LoginInfo.DBAias + paramaters["phoneID"];//每个登录者只能有一个缓存区
            ReportData reportData = null;

            // Unlike ReloadSingeleResource, the database is always queried first, so the returned
            // row is current even when the cache holds an older one.
            List<ProductionAct> reportList = await (repository as IReportInfoLoadRepository).GetReportDataFromDB(paramaters["phoneID"], paramaters["resourceID"]);
            if (reportList.Count == 0)
            {
                throw new O3AppException("当前资源汇报信息未找到，请重新加载", (int)MesToPDAErrorCode.DataNotFound);
            }

            // The cache is only seeded when no entry exists; an existing entry is not updated with
            // the fetched row.
            if (!_cache.TryGetValue(cacheName, out reportData))
            {
                reportData = new ReportData(paramaters["phoneID"], LoginInfo.UserID, DateTime.Now);              
                reportData.AllReport.Add(reportList[0]);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }



            // The fetched database row is returned, not the cached one.
            ProductionAct reportInfo = reportList[0];

            return reportInfo;
        }

        /// <summary>
        /// 先手动输入电子档资源id
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<List<ProductionAct>> SubmitResouces(JObject paramaters)
        {
            // Parameters arrive as a JObject, so each value is converted with ToStringEx before it
            // is checked or used.
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义");
            }

            if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空");
            }

            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义");
            }

            // "data" holds a JSON array string of resource numbers; a null or empty list is
            // rejected.
            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx());
            if (resourceList == null || resourceList.Count <= 0)
            {
                throw new O3AppException("【资源】信息为空");
            }

            string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();//每个登录者只能有一个缓存区

            List<string> idList = new List<string>();
            List<ProductionAct> reportList = new List<ProductionAct>();
            ReportData reportData;
            // Requested numbers already in the cache (matched by ResourcesNO) are taken from it,
            // and the rest are gathered for a database lookup. For example, with R1 cached, a
            // request for R1 and R2 takes R1 from the cache and queries R2.
            if (_cache.TryGetValue(cacheName, out reportData))
            {
                foreach (var sub in resourceList)
                {
                    if (reportData.AllReport.Exists(o => o.ResourcesNO.Equals(sub)))
                    {
                        // Takes the first cached row with this number.
                        reportList.Add(reportData.AllReport.FirstOrDefault(o => o.ResourcesNO.Equals(sub)));
                        continue;
                    }
                    else
                    {
                        idList.Add(sub);
                    }
                }
            }
            else
            {
                // With no cache entry, every requested number goes to the database. idList then
                // refers to the same list object as resourceList.
                idList = resourceList;
            }

            if (idList.Count > 0)
            {
                // Rows fetched from the database are appended after the rows found in the cache.
                reportList.AddRange(await (repository as IReportInfoLoadRepository).SubmitResouces(paramaters["phoneID"].ToStringEx(), idList));
            }

            //存储之前判断是否存在了其他pda汇报资源了
            if (idList.Count > 0)
            {
                // The key is the alias plus the enum member name "Resource". This block runs only
                // when something was fetched, so a request served fully from the cache writes
                // nothing.
                string sourceCacheName = LoginInfo.DBAias + BasicTableName.Resource.ToString();

                List<Basic> listSourceData;
                if (_cache.TryGetValue(sourceCacheName, out listSourceData))
                {
                    // Every requested number is marked with this phone's ID, including those
                    // already cached, not only those in idList.
                    foreach (var sub in resourceList)
                    {
                        Basic subBasic = listSourceData.FirstOrDefault(o => o.FNO == sub);
                        if (subBasic != null)
                        {
                            subBasic.FPHONEID = paramaters["phoneID"].ToStringEx();
                        }
                    }

                    // The list is stored again for a fresh 10 minutes. If the Resource entry did
                    // not exist, it is not created here.
                    _cache.Remove(sourceCacheName);
                    _cache.Set(sourceCacheName, listSourceData, TimeSpan.FromMinutes(10));
                }

                ReportData reportDataCache;
                // Rows with the same ResourcesID as any returned row are removed first and then
                // added again below, so no resource appears twice. Rows taken from the cache are
                // re-added as the same objects and move to the end of the list.
                if (_cache.TryGetValue(cacheName, out reportDataCache))
                {
                    foreach (var sub in reportList)
                    {
                        ProductionAct subProductionAct = reportDataCache.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(sub.ResourcesID));
                        if (subProductionAct != null)
                        {
                            reportDataCache.AllReport.Remove(subProductionAct);
                        }

                    }
                    _cache.Remove(cacheName);
                }
                else
                {
                    // When no entry exists, a new ReportData is started for this phone and user.
                    reportDataCache = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
                }


                reportDataCache.AllReport.AddRange(reportList);
                // The list is stored again for a fresh 60 minutes.
                _cache.Set(cacheName, reportDataCache, TimeSpan.FromMinutes(60));
            }
            // Cached rows come first in request order, followed by the rows the repository
            // returned.
            return reportList;
        }

        /// <summary>
        /// 父级界面资源页面list删除行按钮
        /// </summary>
        /// <param name="paramaters"></param>
        public async Task<List<string>> DeleteResources(JObject paramaters)
        {
            // Same phoneID and data checks as SubmitResouces; data must decode to a non-empty list
            // of resource numbers.
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义");
            }

            if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空");
            }

            if (!paramaters.ContainsKey("data"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义");
            }

            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx());
            if (resourceList == null || resourceList.Count <= 0)
            {
                throw new O3AppException("【资源】信息为空");
            }

            // The repository returns lists of strings under the keys "delResourceIdList" and
            // "isreportList", and both are read below.
            var returnData = await (repository as IReportInfoLoadRepository).DeleteResources(paramaters["phoneID"].ToStringEx(), resourceList);
           
            //清除原先资源绑定pdaid num关系
            string sourceCacheName = LoginInfo.DBAias + BasicTableName.Resource.ToString();

            List<Basic> listSourceData;
            if (_cache.TryGetValue(sourceCacheName, out listSourceData))
            {
                foreach (var sub in resourceList)
                {
                    Basic subBasic = listSourceData.FirstOrDefault(o => o.FNO == sub);
                    if (subBasic != null)
                    {
                        // Clears the phone binding on each listed resource in the cached Resource
                        // list. The list is then stored again for 10 minutes, and only if it
                        // already existed.
                        subBasic.FPHONEID = string.Empty;
                    }
                }

                _cache.Remove(sourceCacheName);
                _cache.Set(sourceCacheName, listSourceData, TimeSpan.FromMinutes(10));
            }

            string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();//每个登录者只能有一个缓存区
            ReportData reportDataCache;
            if (_cache.TryGetValue(cacheName, out reportDataCache))
            {
                // Cached rows are removed by the ResourcesID values the repository reports as
                // deleted, not by the resource numbers sent in the request.
                reportDataCache.AllReport.RemoveAll(o => returnData["delResourceIdList"].Exists(p => p == o.ResourcesID));
                _cache.Remove(cacheName);
                _cache.Set(cacheName, reportDataCache, TimeSpan.FromMinutes(60));
            }

            // The "isreportList" list from the repository is the result.
            return returnData["isreportList"];
        }

        /// <summary>
        /// 条码扫描界面的数据获取
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> GetBarcodeInfo(Dictionary<string, string> paramaters)
        {
            // basicType must parse as an int, and barCode must be present and non-empty.
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【数据类型】传参信息错误，未定义");
            }

            int basicType = 0;
            if (!int.TryParse(paramaters["basicType"], out basicType))
            {
                throw new O3AppException("【数据类型】传参类型错误，值设定有误");
            }

            if (!paramaters.ContainsKey("barCode"))
            {
                throw new O3AppException("【条码】传参信息错误，未定义");
            }

            if (paramaters["barCode"].IsNullOrEmpty())
            {
                throw new O3AppException("【扫描条码】信息为空");
            }

            Dictionary<string, object> returnDic = new Dictionary<string, object>();

            // A basicType other than 1, 2 or 3 leaves returnDic empty, so it ends in the not-found
            // error below.
            switch (basicType)
            {
                case 1: //返回code类型-1-半成品箱子  2-料卡  3-流转卡  4-作业指导书  5-异常     
                    returnDic = await (repository as IReportInfoLoadRepository).GetBarcodeType(paramaters["barCode"]);
                    break;
                case 2: //物料信息
                    // The boolean picks plain material information (false) or versioned material
                    // information (true) for the same barcode.
                    returnDic = await (repository as IReportInfoLoadRepository).GetMaterialInfoByBarcode(false, paramaters["barCode"]);
                    break;
                case 3: //版本物料信息
                    returnDic = await (repository as IReportInfoLoadRepository).GetMaterialInfoByBarcode(true, paramaters["barCode"]);
                    break;
            }

            // An empty result from any branch is reported with the HTTP 404 code as its error
            // number.
            if (returnDic.Keys.Count <= 0)
            {
                throw new O3AppException("条码信息未找到!", (int)System.Net.HttpStatusCode.NotFound);
            }

            return returnDic;
        }


        /// <summary>
        /// 工序的SN条码扫描，并且显示SN为FULL则一箱数量已经满啦
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<bool> CheckSNReportBarcode(Dictionary<string, string> paramaters)
        {
            // flowCardId and barCode must both be present and non-empty; the check result comes
            // straight from the repository.
            if (!paramaters.ContainsKey("flowCardId"))
            {
                throw new O3AppException("【流转卡】传参信息错误，未定义");
            }

            if (paramaters["flowCardId"].IsNullOrEmpty())
            {
                throw new O3AppException("【流转卡】信息为空");
            }

            if (!paramaters.ContainsKey("barCode"))
            {
                throw new O3AppException("【条码】传参信息错误，未定义");
            }

            if (paramaters["barCode"].IsNullOrEmpty())
            {
                throw new O3AppException("【扫描条码】信息为空");
            }
          
            bool res= await (repository as IReportInfoLoadRepository).CheckSNReportBarcodeInfo(paramaters["flowCardId"], paramaters["barCode"]);
            return res;
        }


        /// <summary>
        /// TC扫描获取条码信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<decimal> GetConutByTCCode(Dictionary<string, string> paramaters)
        {
            // flowCardId and tcBarCode must both be present and non-empty; the repository returns
            // the quantity as a decimal.
            if (!paramaters.ContainsKey("flowCardId"))
            {
                throw new O3AppException("【流转卡】传参信息错误，未定义");
            }

            if (paramaters["flowCardId"].IsNullOrEmpty())
            {
                throw new O3AppException("【流转卡】信息为空");
            }

            if (!paramaters.ContainsKey("tcBarCode"))
            {
                throw new O3AppException("【条码】传参信息错误，未定义");
            }

            if (paramaters["tcBarCode"].IsNullOrEmpty())
            {
                throw new O3AppException("【扫描条码】信息为空");
            }

            decimal res = await (repository as IReportInfoLoadRepository).GetConutByTCCode(paramaters["flowCardId"], paramaters["tcBarCode"]);
            return res;
        }

        /// <summary>
        /// 返回的参数重载信息
        /// </summary>
        /// <returns></returns>
        public async Task<Dictionary<string,object>> ReLoadReportSystemParam()
        {
            // Every later read uses a fixed string key into this result, and each value is
            // converted with ToString, Convert.ToInt32 or Convert.ToBoolean.
            var PBCursor = await (repository as IReportInfoLoadRepository).InitSystemParam();

            // Each character position switches one display flag, and only '1' means true. For
            // example, "1010000" turns on ShowSetup and ShowFirstOff and turns the other five off.
            // A shorter string leaves the remaining flags as they were, and characters after the
            // seventh are ignored.
            string value = PBCursor["CJ-CJ_REPORTTYPE"].ToString();
            for (int i = 0; i < value.Length; i++)
            {
                char myChar = value[i];
                switch (i)
                {
                    case 0:
                        ReportParams.ShowSetup = myChar == '1';
                        break;
                    case 1:
                        ReportParams.ShowDebugMachine = myChar == '1';
                        break;
                    case 2:
                        ReportParams.ShowFirstOff = myChar == '1';
                        break;
                    case 3:
                        ReportParams.ShowBreakTime = myChar == '1';
                        break;
                    case 4:
                        ReportParams.ShowMealTime = myChar == '1';
                        break;
                    case 5:
                        ReportParams.ShowSkipFirstOff = myChar == '1';
                        break;
                    case 6:
                        ReportParams.ShowReSetup = myChar == '1';
                        break;
                }
            }

            ReportParams.CJ_FORMAT1 = PBCursor["CJ-CJ_FORMAT1"].ToString();
            ReportParams.CJ_FORMAT2 = PBCursor["CJ-CJ_FORMAT2"].ToString();
            ReportParams.CJ_FORMAT3 = PBCursor["CJ-CJ_FORMAT3"].ToString();
            ReportParams.CJ_FORMAT4 = PBCursor["CJ-CJ_FORMAT4"].ToString();  //允许超计划/重工/返工
            ReportParams.CJ_FORMAT5 = PBCursor["CJ-CJ_FORMAT5"].ToString();

            // Convert.ToInt32 and Convert.ToBoolean throw on text they cannot convert, and that
            // stops the loading at that point.
            ReportParams.CR_TIME = Convert.ToInt32(PBCursor["PB-CR_TIME"]);
            ReportParams.PB_LINEWAHO = PBCursor["PB-PB_LINEWAHO"].ToString();
            ReportParams.FileServerIP = PBCursor["WO-WO_DOWNLOADIP"].ToString();

            ReportParams.FNeedWorkInProcessYN = Convert.ToBoolean(PBCursor["FNeedWorkInProcessYN"]);

            ReportParams.DefaultInStock = Convert.ToBoolean(PBCursor["DefaultInStock"]);

            ReportParams.WA_TIME = Convert.ToInt32(PBCursor["CJ-WA_TIME"]);
            // A wait time of zero or less is replaced by 3. For example, -1 gives 3, and
            // WorkToStopTime then copies the same value.
            ReportParams.WA_TIME = ReportParams.WA_TIME <= 0 ? 3 : ReportParams.WA_TIME;
            ReportParams.WorkToStopTime = ReportParams.WA_TIME;

            ReportParams.FTradeType = PBCursor["FTradeType"].ToString();


            ReportParams.HX_TIMEA = Convert.ToInt32(PBCursor["PB-HX_TIMEA"]);
            ReportParams.HX_TIMEB = Convert.ToInt32(PBCursor["PB-HX_TIMEB"]);
            ReportParams.FIsCloseToReport = Convert.ToBoolean(PBCursor["FIsCloseToReport"]);
            ReportParams.FIsInputForPPbom = Convert.ToBoolean(PBCursor["FIsInputForPPbom"]);
            ReportParams.FIsInputAfterStart = Convert.ToBoolean(PBCursor["FIsInputAfterStart"]);
            ReportParams.FIsWipTrack = Convert.ToBoolean(PBCursor["FIsWipTrack"]);
            ReportParams.FIsStartWip = Convert.ToBoolean(PBCursor["FIsStartWip"]);

            ReportParams.FIsContrlShift = Convert.ToBoolean(PBCursor["FIsContrlShift"]);
            ReportParams.FIsContrlTeam = Convert.ToBoolean(PBCursor["FIsContrlTeam"]);
            ReportParams.FIsCheckProcess = Convert.ToBoolean(PBCursor["FIsCheckProcess"]);
            ReportParams.FIsPrintLabel = Convert.ToBoolean(PBCursor["FIsPrintLabel"]);
            ReportParams.FIsMustDule = Convert.ToBoolean(PBCursor["FIsMustDule"]);
            ReportParams.FIsInputloginUser = Convert.ToBoolean(PBCursor["FIsInputloginUser"]);
            ReportParams.FIsInputTimeForReportBeginTime = Convert.ToBoolean(PBCursor["FIsInputTimeForReportBeginTime"]);
            ReportParams.FIsWorkCenterOnlyLogin = Convert.ToBoolean(PBCursor["FIsWorkCenterOnlyLogin"]);
            ReportParams.FIsCloseAfterReport = Convert.ToBoolean(PBCursor["FIsCloseAfterReport"]);
            ReportParams.RT01A1 = PBCursor["RT01A1"].ToString(); //RT01A1可为多个，形式：sys_bsc_constant_id1=sys_bsc_constant_desc1; sys_bsc_constant_id2=sys_bsc_constant_desc2;

            // The list is rebuilt from scratch on every call, so entries from an earlier load do
            // not remain.
            ReportParams.GZList = new Dictionary<string, string>();
            // Parsing only starts when the text contains ';'. A single pair without any ';' yields
            // an empty list, while "01=X;02=Y;" yields two entries.
            if (!string.IsNullOrEmpty(ReportParams.RT01A1) && ReportParams.RT01A1.Contains(";"))
            {
                List<string> idList = ReportParams.RT01A1.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (string sub in idList)
                {
                    if (sub.Contains("="))
                    {
                        // Only the text before the first '=' and the text after it up to any
                        // second '=' are used: "a=b=c" gives key "a" and value "b".
                        string[] idArr = sub.Split('=');
                        // When a key repeats, the first value is kept.
                        if (!ReportParams.GZList.Keys.Contains(idArr[0]))
                        {
                            ReportParams.GZList.Add(idArr[0], idArr[1]);
                        }
                    }
                }
            }

            ReportParams.FIsShowOPCErr = Convert.ToBoolean(PBCursor["FIsShowOPCErr"]);
            ReportParams.FIsShowMESInfoServerErr = Convert.ToBoolean(PBCursor["FIsShowMESInfoServerErr"]);
            ReportParams.FIsClearLSW = Convert.ToBoolean(PBCursor["FIsClearLSW"]);

            //SPID/PORT->电科IP
            string FA_IP = PBCursor["PB-FA_IP"].ToString();
            // The expected form is host;port. The text before ';' becomes wIP and the text after
            // it is parsed as the port number.
            if (FA_IP.Contains(";"))
            {
                string[] splitstr = PBCursor["PB-FA_IP"].ToString().Split(';');
                ReportParams.wIP = splitstr[0];
                ReportParams.wPort = Convert.ToInt32(splitstr[1]);
            }
            else
            {
                ReportParams.wIP = "127.0.0.1";  //未设置时默认本机模拟设备127.0.0.1
                ReportParams.wPort = 5555;   //端口5555       FAIP/Port		FAIP配置的是下位机的IP和Port，须使用分号(";")作为分隔符														
            }
            // The variable is reused for the material input way. "2" selects 2, and any other
            // value, including "1", selects 1.
            FA_IP = PBCursor["FMateralInputWay"].ToString();
            switch (FA_IP)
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

            ReportParams.UploadIP = PBCursor["UploadIP"].ToString();

            ReportParams.BarcodeRule = PBCursor["RFIDRule"].ToString();
            ReportParams.CheckInspectionTime = Convert.ToInt32(PBCursor["CheckInspectionTime"]);
            ReportParams.FCreateRepair = Convert.ToBoolean(PBCursor["FCreateRepair"]);

            // Set only after every field above has been assigned. An exception earlier on leaves
            // it unchanged.
            ReportParams.IsIni = true;


            // Only these twelve flags are returned to the client; every other loaded value is kept
            // only in ReportParams.
            Dictionary<string, object> returnDic = new Dictionary<string, object>()
           {
               { "ShowSetup",ReportParams.ShowSetup},
                { "ShowDebugMachine" , ReportParams.ShowDebugMachine},
                { "ShowFirstOff" , ReportParams.ShowFirstOff},
                { "ShowBreakTime" , ReportParams.ShowBreakTime},
                { "ShowMealTime" , ReportParams.ShowMealTime},

                { "ShowReSetup" , ReportParams.ShowReSetup},
                { "ShowSkipFirstOff" , ReportParams.ShowSkipFirstOff},
                { "FIsContrlShift" , ReportParams.FIsContrlShift},
                { "FIsContrlTeam" , ReportParams.FIsContrlTeam},
                { "FIsCloseToReport" , ReportParams.FIsCloseToReport},

                { "FIsInputloginUser" , ReportParams.FIsInputloginUser},
                { "FIsPrintLabel" , ReportParams.FIsPrintLabel}
           };

            return returnDic;
        }


        /// <summary>
        /// 报工信息和WIP信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<object> GetReportMessage(Dictionary<string, string> paramaters)
        {
            // loginId must be present and non-empty, and the page key must exist. page and size
            // are converted with ToInt and passed to the repository, which handles the paging.
            if (!paramaters.ContainsKey("loginId"))
            {
                throw new O3AppException("【登录人】传参信息错误，未定义");
            }

            if (paramaters["loginId"].IsNullOrEmpty())
            {
                throw new O3AppException("【登录人】信息为空");
            }
            if (!paramaters.ContainsKey("page"))
            {
                throw new O3AppException("【页数】传参信息错误，未定义");
            }

            if (paramaters["size"].IsNullOrEmpty())
            {
                throw new O3AppException("【页显示数量】信息为空");
            }
            return await (repository as IReportInfoLoadRepository).GetReportMessage(paramaters["loginId"], paramaters["page"].ToInt(), paramaters["size"].ToInt());
        }

    }
}
