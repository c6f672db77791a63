/*
 * Binds or unbinds a list of equipment on a resource's production report for one phone session. It
 * validates the request, resolves each equipment number from the cached device list or a database
 * query, then loads the session's ReportData from the memory cache (or creates it) and makes sure
 * the resource's report is in it. After checking the report ID and duty entries, it calls the
 * repository's EmquipmentUpDownWork, updates EquipmentBinds, writes a process log and stores the
 * session back for 60 minutes. Any failure is logged with the exception message and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.MemDataCache;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Helper;
using Fendevo.Data;
using Microsoft.Extensions.Caching.Memory;
using Fendevo.NetCore.O3App.Repositories;
using Microsoft.Extensions.DependencyInjection;


namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
	{

        #region 设备流程

        /// <summary>
        /// 绑定解绑设备
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<ProductionAct> SubmitEmquipment(JObject paramaters)
        {
            // Created before the try so the catch block can log against it; a failure before the
            // report lookup logs against this empty object.
            ProductionAct reportMsg = new ProductionAct();

            List<Basic> equipmentData = new List<Basic>();

            if (!paramaters.ContainsKey("basicType"))
                throw new O3AppException("【操作类型】传参信息错误，未定义", 400);

            // Parsed outside the try because the catch block builds its log text from basicType; 1
            // binds and 2 unbinds, and other values reach the repository without any cache change.
            if (!int.TryParse(paramaters["basicType"].ToStringEx(), out int basicType))
                throw new O3AppException("【操作类型】传参类型错误，值设定有误", 400);
            try
            {
                if (!paramaters.ContainsKey("phoneID"))
                    throw new O3AppException("【手机ID】传参信息错误，未定义", 400);

                if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
                    throw new O3AppException("【手机ID】信息为空", 400);

                if (!paramaters.ContainsKey("resource"))
                    throw new O3AppException("【资源】传参信息错误，未定义", 400);

                if (paramaters["resource"].ToStringEx().IsNullOrEmpty())
                    throw new O3AppException("【资源】信息为空", 400);

                if (!paramaters.ContainsKey("data"))
                    throw new O3AppException("【设备列表】传参信息错误，未定义", 400);


                // The data value is read as a string and deserialized into equipment numbers; null
                // or an empty list is rejected below.
                List<string> equipmentList = paramaters["data"].ToStringEx().JsonDeserialize<List<string>>();

                if (equipmentList == null || equipmentList.Count <= 0)
                    throw new O3AppException("【设备列表】信息为空", 400);


                // Only the "resourceID" and "reportID" entries of the returned dictionary are
                // used.
                Dictionary<string, string> retDicData = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                string resourceID = retDicData["resourceID"];
                string reportID = retDicData["reportID"];


                //取当前系统设备信息
                List<Basic> listData = new List<Basic>();
                // Key is DBAias plus the device table name; a missing entry becomes an empty list,
                // so every number falls through to the database query.
                _cache.TryGetValue(LoginInfo.DBAias + ReportCodes.BasicTableName.Device.ToString(), out listData);
                if (listData == null) listData = new List<Basic>();

                //验证设备信息
                foreach (string equipNO in equipmentList)
                {
                    if (!listData.Exists(o => o.FNO.Equals(equipNO)))
                    {
                        // Queries basic data of type "4" by number; the result must contain an
                        // exact FNO match, and the first match is used.
                        List<Basic> listDataTemp = await _iSysConfigData.QueryALLResource(new Dictionary<string, string> { { "basicType", "4" }, { "basicNO", equipNO } });

                        if (listDataTemp.Count <= 0 || !listDataTemp.Exists(o => o.FNO.Equals(equipNO)))
                            throw new O3AppException($"设备信息【{equipNO}】未找到", 404);

                        // Duplicate numbers in the request add the same device more than once.
                        equipmentData.Add(listDataTemp.First(o => o.FNO.Equals(equipNO)));
                    }
                    else
                    {
                        equipmentData.Add(listData.First(o => o.FNO.Equals(equipNO)));
                    }
                }



                // Session cache key is DBAias followed by phoneID, so each phone keeps one
                // ReportData per database.
                string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();

                if (!_cache.TryGetValue(cacheName, out ReportData reportData))
                {
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, System.DateTime.Now);
                }

                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    // Only the first report returned from the database is added to the session.
                    List<ProductionAct> reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (reportListTemp == null || reportListTemp.Count == 0) throw new O3AppException($"当前资源汇报信息未找到，请重新加载", 404);

                    reportData.AllReport.Add(reportListTemp[0]);
                }

                reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));
                if (reportMsg == null) throw new O3AppException($"当前资源汇报信息未找到，请重新加载", 404);

                // A blank reportID skips this comparison; otherwise it must equal the cached
                // report's FReportID.
                if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID)) throw new O3AppException($"资源中汇报ID和缓存中汇报ID不同", 400);

                if (reportMsg.EmpDutys.Count <= 0) throw new O3AppException($"资源中上岗信息为空", 400);


                //验证是否已绑定            
                if (basicType == 1)
                {
                    if (reportMsg.EquipmentBinds.Count > 0)
                    {
                        foreach (Basic sub in reportMsg.EquipmentBinds)
                        {
                            // Binding fails if any requested device's FID is already bound;
                            // unbinding does no such check.
                            if (equipmentData.Exists(o => o.FID.Equals(sub.FID))) throw new O3AppException($"设备信息【{sub.FNAME}】已绑定", 400);
                        }
                    }
                }



                //基础方法调用
                await (repository as IReportProduceRepository).EmquipmentUpDownWork(basicType, equipmentData, reportMsg);


                //更新缓存
                if (basicType == 1)
                    reportMsg.EquipmentBinds.AddRange(equipmentData);
                else if (basicType == 2)
                    reportMsg.EquipmentBinds.RemoveAll(o => equipmentList.Exists(q => q == o.FNO));

                // Runs after the repository call and the EquipmentBinds update; the text joins
                // device names with commas and says 绑定 only for type 1, 解绑 otherwise, and unlike
                // the catch it passes no error message.
                await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, $"设备{string.Join(",", equipmentData.Select(s => s.FNAME).ToList())}{(basicType == 1 ? "绑定" : "解绑")}", "", paramaters["phoneID"].ToStringEx());


                // reportMsg is an item of reportData.AllReport, so its binding changes are carried
                // in the stored session; Set restarts the 60-minute expiry.
                _cache.Remove(cacheName);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));

            }
            catch (Exception ex)
            {
                // Writes the same log text with the exception message, then rethrows so callers
                // still see the failure.
                await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, $"设备{string.Join(",", equipmentData.Select(s => s.FNAME).ToList())}{(basicType == 1 ? "绑定" : "解绑")}", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                throw ex;
            }

            // Returns the resource's report with its updated EquipmentBinds.
            return reportMsg;
        }

        #endregion
    }
}
