/*
 * Puts employees on duty or takes them off duty for a production resource, driven by a JSON
 * request from a handheld device identified by phoneID. SubmitEmployee checks the parameters and
 * resolves team, shift and employee records, first from lists in the memory cache and otherwise
 * through the config repository. It then takes the device's ReportData from the cache, or the
 * resource's report from the database, and applies the change through the repository. It updates
 * the duty and report lists of that resource's ProductionAct, writes a process log and stores
 * ReportData back in the cache for 60 minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    [MapTo(typeof(IReportProduceService), ServiceLifetime.Transient)]
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {
        /// <summary>
        /// Shared memory cache; keys are prefixed with LoginInfo.DBAias and hold either basic data
        /// lists (suffix is a table name) or a device's ReportData (suffix is the phoneID).
        /// </summary>
        private IMemoryCache _cache;
        private IReportCheckRepository _iReportCheck;
        private ISysConfigDataRepository _iSysConfigData;
        private IReportInfoLoadRepository _iReportInfoLoad;
        private IInspectionRepository _iInspection;

        public ReportProduceService(IReportProduceRepository repository, IMemoryCache memoryCache
            , IReportCheckRepository iReportCheckRepository
            , ISysConfigDataRepository iSysConfigDataRepository
            , IReportInfoLoadRepository iReportInfoLoadRepository
            , IInspectionRepository inspectionRepository
            ) : base(repository)
        {
            _cache = memoryCache;
            _iReportCheck = iReportCheckRepository;
            _iSysConfigData = iSysConfigDataRepository;
            _iReportInfoLoad = iReportInfoLoadRepository;
            _iInspection = inspectionRepository;
            Init(repository);
            Init(_iReportCheck);
            Init(_iSysConfigData);
            Init(_iReportInfoLoad);
            Init(_iInspection);
        }

        #region 职员上下岗

        /// <summary>
        /// 职员上下岗操作
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<ProductionAct> SubmitEmployee(JObject paramaters)
        {
            // Both are created before the try block so the catch block can always log; if a
            // failure happens before they are filled, the log gets an empty ProductionAct and an
            // empty name list.
            ProductionAct reportMsg = new ProductionAct();
            List<Basic> emplistData = new List<Basic>();
            // The phoneID and basicType checks run outside the try block, so these errors are
            // thrown without a process log entry.
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }
            if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【操作类型】传参信息错误，未定义", 400);
            }
            // basicType 1 means going on duty and 2 means going off duty; any other integer passes
            // here, skips the list changes below, and is logged with the off-duty text.
            if (!int.TryParse(paramaters["basicType"].ToStringEx(), out int basicType))
            {
                throw new O3AppException("【操作类型】传参类型错误，值设定有误", 400);
            }
            try
            {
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
                    throw new O3AppException("【职员列表】传参信息错误，未定义", 400);
                }
                // data holds a JSON array of employee numbers, for example ["E01","E02"]; a null
                // or empty list is rejected before anything is looked up.
                List<string> employeeList = (List<string>)paramaters["data"].ToStringEx().JsonDeserialize<List<string>>();
                if (employeeList == null || employeeList.Count <= 0)
                {
                    throw new O3AppException("【职员列表】信息为空", 400);
                }
                // Team and shift are optional; a missing or empty value skips that lookup and
                // leaves the report's current values unchanged.
                string teamNO = string.Empty, shiftNO = string.Empty;
                if (paramaters.ContainsKey("team"))
                {
                    teamNO = paramaters["team"].ToStringEx();
                }
                if (paramaters.ContainsKey("shift"))
                {
                    shiftNO = paramaters["shift"].ToStringEx();
                }

                List<Basic> listData = null;
                string cacheName;
                // The returned dictionary gives the resource's ID and the report ID currently tied
                // to it; reportID may be empty and is only compared when present.
                var use = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                string resourceID = use["resourceID"];
                string reportID = use["reportID"];

                //班组
                Basic teamData = null;
                if (!teamNO.IsNullOrEmpty())
                {
                    // The cached team list is used only if it contains teamNO; otherwise a
                    // repository query with basicType 8 replaces listData for this call, and the
                    // result is not written back to the cache.
                    _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_PRD_SHIFTGROUP.ToString(), out listData);
                    if (listData == null)
                    {
                        listData = new List<Basic>();
                    }
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(teamNO)))
                    {
                        listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() {
                            { "basicType","8"},
                            { "basicNO",teamNO}
                        });
                    }
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(teamNO)))
                    {
                        throw new O3AppException("班组信息【" + teamNO + "】未找到", 404);
                    }
                    teamData = listData.First(o => o.FNO.Equals(teamNO));
                }
                //班次
                Basic shiftData = null;
                if (!shiftNO.IsNullOrEmpty())
                {
                    // Same lookup pattern as the team, using the shift table key and basicType 9.
                    _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_ENG_SHIFTSLICE.ToString(), out listData);
                    if (listData == null)
                    {
                        listData = new List<Basic>();
                    }
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(shiftNO)))
                    {
                        listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() {
                            { "basicType","9"},
                            { "basicNO",shiftNO}
                        });
                    }
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(shiftNO)))
                    {
                        throw new O3AppException("班次信息【" + shiftNO + "】未找到", 404);
                    }
                    shiftData = listData.First(o => o.FNO.Equals(shiftNO));
                }

                // Employees are resolved one by one. If the cache holds E01 but not E02, E01 comes
                // from the cache and E02 costs one query with basicType 10. Any unknown number
                // throws 404 before anything is written.
                _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_HR_EMPINFO.ToString(), out listData);
                if (listData == null)
                {
                    listData = new List<Basic>();
                }
                foreach (string empNO in employeeList)
                {
                    if (!listData.Exists(o => o.FNO.Equals(empNO)))
                    {
                        var empData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() {
                            { "basicType","10"},
                            { "basicNO",empNO}
                        });
                        if (empData.Count <= 0 || !empData.Exists(o => o.FNO.Equals(empNO)))
                        {
                            throw new O3AppException("职员信息【" + empNO + "】未找到", 404);
                        }
                        emplistData.Add(empData.First(o => o.FNO.Equals(empNO)));
                    }
                    else
                    {
                        emplistData.Add(listData.First(o => o.FNO.Equals(empNO)));
                    }
                }

                // The per-device cache entry collects one ProductionAct per resource; a new
                // ReportData is created for the phone and current user when none is cached.
                cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                if (!_cache.TryGetValue(cacheName, out ReportData reportData))
                {
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
                }

                // On a cache miss for this resource, only the first row returned from the database
                // is added to the device's report list.
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    var dt = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (dt == null || dt.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(dt[0]);
                }
                reportMsg = reportData.AllReport.Where(o => o.ResourcesID.Equals(resourceID)).FirstOrDefault();
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                // Guards against the cached report having drifted from the report currently bound
                // to the resource.
                if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID))
                {
                    throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                }
                // Only going on duty checks for duplicates, matching by employee FID; one employee
                // already on duty rejects the whole request.
                if (basicType == 1 && reportMsg.EmpDutys.Count > 0)
                {
                    foreach (EmpDuty sub in reportMsg.EmpDutys)
                    {
                        if (emplistData.Exists(o => o.FID.Equals(sub.FEmpID)))
                        {
                            throw new O3AppException("职员信息【" + sub.FEmpName + "】已上岗", 400);
                        }
                    }
                }
                // An explicitly passed team or shift always overwrites what the report already
                // holds.
                if (teamData != null)
                {
                    reportMsg.TeamID = teamData.FID;
                    reportMsg.TeamNO = teamData.FNO;
                    reportMsg.TeamName = teamData.FNAME;
                }
                if (shiftData != null)
                {
                    reportMsg.ShiftID = shiftData.FID;
                    reportMsg.ShiftNO = shiftData.FNO;
                    reportMsg.ShiftName = shiftData.FNAME;
                }
                var now = DateTime.Now;
                // If there is still no team when going on duty, the schedule of the first listed
                // employee at the current time supplies team and shift. Each one is filled only if
                // it is still empty, so an explicitly given shift is kept.
                if (reportMsg.TeamID.IsNullOrEmpty() && basicType == 1)
                {
                    var dtTeamShift = await _iReportInfoLoad.GetTeamShift(emplistData[0].FID, now);
                    if (dtTeamShift != null && dtTeamShift.Rows.Count > 0)
                    {
                        if (reportMsg.TeamID.IsNullOrEmpty())
                        {
                            reportMsg.TeamID = dtTeamShift.Rows[0]["FTeamID"].ToStringEx();
                            reportMsg.TeamNO = dtTeamShift.Rows[0]["FTeamNO"].ToStringEx();
                            reportMsg.TeamName = dtTeamShift.Rows[0]["FTeamName"].ToStringEx();
                        }
                        if (reportMsg.ShiftID.IsNullOrEmpty())
                        {
                            reportMsg.ShiftID = dtTeamShift.Rows[0]["FShiftID"].ToStringEx();
                            reportMsg.ShiftNO = dtTeamShift.Rows[0]["FShiftNO"].ToStringEx();
                            reportMsg.ShiftName = dtTeamShift.Rows[0]["FShiftName"].ToStringEx();
                        }
                    }
                }
                // The same timestamp is passed to the database and to the in-memory entries below.
                // The duty lists are changed only after this call returns.
                await this.repository.EmpUpDownWork(basicType, emplistData, reportMsg, now);
                switch (basicType)
                {
                    // Each employee gets both a duty entry and a report entry with the same start
                    // time.
                    case 1:
                        foreach (Basic sub in emplistData)
                        {
                            reportMsg.EmpDutys.Add(
                                new EmpDuty()
                                {
                                    FEmpID = sub.FID,
                                    FEmpNumber = sub.FNO,
                                    FEmpName = sub.FNAME,
                                    FStartTime = now
                                }
                            );
                        }
                        foreach (Basic sub in emplistData)
                        {
                            reportMsg.EmpReports.Add(
                                new Employee()
                                {
                                    FEmpID = sub.FID,
                                    FEmpNumber = sub.FNO,
                                    FEmpName = sub.FNAME,
                                    FStartTime = now,
                                    FIsWork = true
                                }
                            );
                        }
                        break;
                    case 2:
                        // Removal matches by employee number from the request and removes at most
                        // the first matching duty and report entry; numbers not on duty are
                        // ignored silently.
                        foreach (string empNO in employeeList)
                        {
                            var duty = reportMsg.EmpDutys.Where(o => o.FEmpNumber == empNO).FirstOrDefault();
                            if (duty != null)
                            {
                                reportMsg.EmpDutys.Remove(duty);
                            }
                            var empInfo = reportMsg.EmpReports.Where(o => o.FEmpNumber == empNO).FirstOrDefault();
                            if (empInfo != null)
                            {
                                reportMsg.EmpReports.Remove(empInfo);
                            }
                        }
                        break;
                }
                // The log text is the comma-joined employee names followed by the on-duty or
                // off-duty marker; the empty third argument is the error message slot used in the
                // catch block.
                await this.repository.ProcessLogRepository(reportMsg, (String.Join(",", emplistData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "员工上岗" : "员工下岗"))
                    , "", paramaters["phoneID"].ToStringEx(), null);
                // Removing and then setting again stores the updated ReportData with a fresh
                // 60-minute expiry.
                _cache.Remove(cacheName);
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            }
            catch (Exception ex)
            {
                // Failures inside the try block are logged with the exception message and then
                // thrown again, so the caller still receives the original O3AppException or
                // database error.
                await this.repository.ProcessLogRepository(reportMsg
                 , (String.Join(",", emplistData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "员工上岗" : "员工下岗"))
                 , ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx(), null);
                throw ex;
            }
            // Returns the resource's updated ProductionAct, including its current duty and report
            // lists.
            return reportMsg;
        }

        #endregion
    }
}
