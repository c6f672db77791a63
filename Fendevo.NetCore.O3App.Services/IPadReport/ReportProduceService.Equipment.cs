/*
 * Binds or unbinds a list of equipment on the production report that a phone has open for one
 * resource. The request is checked field by field, and each equipment number is resolved from the
 * cached equipment table or, failing that, from a resource query. The phone's report data comes
 * from the cache, and a resource missing there is loaded from the database. After the repository
 * applies the change, EquipmentBinds is brought in line, a process log entry is written, and the
 * phone's report data is cached again for 60 minutes; a failure inside the try block is logged
 * with its message and rethrown.
 */
using Newtonsoft.Json;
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
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Memory;
using System.Net.Http;
using System.Data;
using System.Dynamic;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using System.Linq.Expressions;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    /// <summary>
    /// 业务逻辑服务实现
    /// </summary>
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {
        /// <summary>
        /// basicType 1 binds and 2 unbinds. Any other integer still reaches the repository call,
        /// leaves EquipmentBinds as it is, and is logged with the unbind wording.
        /// </summary>
        public async Task<ProductionAct> SubmitEmquipment(JObject paramaters) 
        {
            // reportMsg and equipmentData live outside the try block so the catch block can log
            // them; an early failure logs an empty ProductionAct and an empty name list.
            ProductionAct reportMsg = new ProductionAct();
            List<Basic> equipmentData = new List<Basic>();

            // basicType is checked before the try block, so a bad value throws without a log
            // entry; the catch block relies on it to choose the log wording.
            if (!paramaters.ContainsKey("basicType"))
            {
                throw (new O3AppException("【操作类型】传参信息错误，未定义", 400));
            }
            if (!int.TryParse(paramaters["basicType"].ToStringEx(), out var basicType)) throw (new O3AppException("【操作类型】传参类型错误，值设定有误", 400));

            try
            {
                if (!paramaters.ContainsKey("phoneID"))
                {
                    throw (new O3AppException("【手机ID】传参信息错误，未定义", 400));
                }
                if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
                {
                    throw (new O3AppException("【手机ID】信息为空", 400));
                }
                if (!paramaters.ContainsKey("resource"))
                {
                    throw (new O3AppException("【资源】传参信息错误，未定义", 400));
                }
                if (paramaters["resource"].ToStringEx().IsNullOrEmpty())
                {
                    throw (new O3AppException("【资源】信息为空", 400));
                }
                if (!paramaters.ContainsKey("data"))
                {
                    throw (new O3AppException("【设备列表】传参信息错误，未定义", 400));
                }
                // data must be a JSON string array of equipment numbers, and a null or empty list
                // is rejected.
                var equipmentList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx());
                if (equipmentList==null || equipmentList.Count <= 0)
                {
                    throw (new O3AppException("【设备列表】信息为空", 400));
                }

                //判断资源是否被占用
                var returnDic = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                string resourceID = returnDic["resourceID"];
                string reportID = returnDic["reportID"];


                List<Basic> listData = new List<Basic>();
                //先找缓存
                _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_ENG_EQUIPMENT.ToString(), out listData);
                if (listData == null) listData = new List<Basic>();

                foreach (var equipNO in equipmentList)
                {
                    if (!listData.Exists(o => o.FNO.Equals(equipNO)))
                    {
                        // Numbers missing from the cache are looked up one at a time with
                        // basicType "4", and the result must hold an exact FNO match or the call
                        // fails with 404. equipmentData keeps the order of the request list.
                        var tempData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string> { { "basicType", "4" }, { "basicNO", equipNO } });
                        if (tempData.Count <= 0 || !tempData.Exists(o => o.FNO.Equals(equipNO)))
                        {
                            throw (new O3AppException("设备信息【" + equipNO + "】未找到", 404));
                        }

                        equipmentData.Add(tempData.First(o => o.FNO.Equals(equipNO)));
                    }
                    else equipmentData.Add(listData.First(o => o.FNO.Equals(equipNO)));
                }

                #region 汇报信息
                // Report data is cached per phone, keyed by database alias plus phone ID.
                string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                ReportData reportData;
                //优先从缓存中捞取该手机的数据
                if (!_cache.TryGetValue(cacheName, out reportData))
                {
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
                }

                // Only a resource absent from the cached report data is loaded from the database,
                // and only the first returned row is added.
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    var tList = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (tList==null || tList.Count == 0)
                    {
                        throw (new O3AppException("当前资源汇报信息未找到，请重新加载", 404));
                    }
                    reportData.AllReport.Add(tList[0]);
                }

                reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));
                if (reportMsg == null)
                {
                    throw (new O3AppException("当前资源汇报信息未找到，请重新加载", 404));
                }

                // An empty reportID from the resource check skips the comparison; otherwise it
                // must equal the cached report's FReportID.
                if (!reportID.IsNullOrEmpty())
                {
                    if (!reportID.Equals(reportMsg.FReportID))
                    {
                        throw (new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400));
                    }
                }

                // Equipment changes need at least one employee duty entry on the report.
                if (reportMsg.EmpDutys.Count <= 0)
                {
                    throw (new O3AppException("资源中上岗信息为空", 400));
                }
                #endregion

                if (basicType == 1)
                {
                    // When binding, any requested item already bound (matched by FID) rejects the
                    // whole request. For example, if A is bound and the request resolves A and B,
                    // the error names A.
                    if (reportMsg.EquipmentBinds.Count > 0)
                    {
                        foreach (var sub in reportMsg.EquipmentBinds)
                        {
                            if (equipmentData.Exists(o => o.FID.Equals(sub.FID)))
                            {
                                throw (new O3AppException("设备信息【" + sub.FNAME + "】已绑定", 400));
                            }
                        }
                    }
                }

                // The repository runs before the in-memory list changes, and the cache is only
                // written at the end, so a repository failure leaves the cached report data as it
                // was.
                await repository.EmquipmentUpDownWork(basicType, equipmentData, reportMsg);

                switch (basicType)
                {
                    case 1:
                        reportMsg.EquipmentBinds.AddRange(equipmentData);
                        break;
                    case 2:
                        // Unbinding matches FNO against the request's raw numbers, while the bind
                        // check above compares FID.
                        reportMsg.EquipmentBinds.RemoveAll(o => equipmentList.Exists(q => q == o.FNO));
                        break;
                    default:
                        break;
                }
                //操作记录
                await repository.ProcessLogRepository(reportMsg, "设备" + string.Join(",", equipmentData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "绑定" : "解绑"), "", paramaters["phoneID"].ToStringEx());
                // The phone's entry is replaced with a fresh 60-minute expiration.
                _cache.Remove(cacheName);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }
            catch (Exception ex)
            {
                //操作记录
                await repository.ProcessLogRepository(reportMsg, "设备" + string.Join(",", equipmentData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "绑定" : "解绑"), ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                // The error is logged with its message before it reaches the caller.
                throw ex;
            }

            // The returned ProductionAct is the same object held in the cached report data.
            return reportMsg;
        }
    }
}
