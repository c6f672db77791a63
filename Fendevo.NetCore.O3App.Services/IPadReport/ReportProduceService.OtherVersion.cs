/*
 * Puts employees on duty or takes them off duty at a production resource for a tablet request,
 * keeping per-phone report state in the memory cache in step with the database. SubmitEmployee
 * first validates the JSON parameters and resolves the resource through the report-check
 * repository. It then resolves the team, the shift and each employee, trying cached basic-data
 * lists first and the config repository next. It loads the resource's report into the phone's
 * cached ReportData when absent, writes the change through the produce repository, mirrors it in
 * the report's duty and report lists, logs the action and stores the ReportData again for sixty
 * minutes. Failures inside the main block are logged with their message and then rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Entity;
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
    [MapTo(typeof(IReportProduceService), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient)]
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {

        /// <summary>
        /// Shared across calls; holds basic-data lists keyed by database alias plus table name, and
        /// ReportData keyed by database alias plus phone ID.
        /// </summary>
        private IMemoryCache _cache;
        private IReportCheckRepository _iReportCheck;
        private ISysConfigDataRepository _iSysConfigData;
        private IReportInfoLoadRepository _iReportInfoLoad;
        private IInspectionRepository _iInspection;

        /// <summary>
        /// Fields are assigned first, then each repository, the base one included, goes through
        /// Init in the same order as the parameters.
        /// </summary>
        public ReportProduceService(IReportProduceRepository repository, IMemoryCache memoryCache, IReportCheckRepository iReportCheckRepository, ISysConfigDataRepository iSysConfigDataRepository, IReportInfoLoadRepository iReportInfoLoadRepository, IInspectionRepository inspectionRepository) : base(repository)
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

        /// <summary>
        /// 员工上下岗提交
        /// </summary>
        /// <param name="paramaters">传过来的参数</param>
        public async Task<ProductionAct> SubmitEmployee(JObject paramaters)
        {
            // Both are declared before the try so the catch block can log them; if an error occurs
            // before they are filled, the log gets an empty ProductionAct and a short or empty
            // name list.
            ProductionAct reportMsg = new ProductionAct();
            List<Basic> emplistData = new List<Basic>();
            string cacheName = string.Empty;
            // These checks run outside the try block, so a missing phone ID or bad operation type
            // is thrown without writing a log entry.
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
            // Any integer is accepted here: 1 means on duty and 2 means off duty. Other values
            // skip the list changes below but are still logged with the off-duty text.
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
                // The data field must hold a JSON array of employee numbers, for example
                // ["E01","E02"]; null or an empty array is rejected with 400.
                List<string> employeeList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx() as string);
                if (employeeList == null || employeeList.Count <= 0)
                {
                    throw new O3AppException("【职员列表】信息为空", 400);
                }

                // Team and shift are optional; an absent key leaves the number empty, which skips
                // its lookup block below.
                string teamNO = string.Empty;
                string shiftNO = string.Empty;
                if (paramaters.ContainsKey("team"))
                {
                    teamNO = paramaters["team"].ToStringEx();
                }
                if (paramaters.ContainsKey("shift"))
                {
                    shiftNO = paramaters["shift"].ToStringEx();
                }
                //验证资源是否被占用--根据标识
                List<Basic> listData = null;
                // The returned dictionary must carry resourceID and reportID keys, since indexing
                // a missing key throws KeyNotFoundException; an empty reportID turns off the
                // report ID comparison further down.
                Dictionary<string, string> retDicData = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), paramaters["resource"].ToStringEx());
                string resourceID = retDicData["resourceID"];
                string reportID = retDicData["reportID"];

                #region 班组相关
                Basic teamData = null;
                if (!teamNO.IsNullOrEmpty())
                {
                    // When the cache has no entry, TryGetValue leaves listData null, so it is
                    // replaced by an empty list before the Exists checks.
                    _cache.TryGetValue((LoginInfo.DBAias + BasicTableName.WKTM.ToString()), out listData);
                    if (listData == null) listData = new List<Basic>();
                    // The cache is only a first choice: if the team number is not in it, the
                    // database is queried with basic type 8 for that number alone, e.g. team T01
                    // missing from the cache gives a query for basicNO T01.
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(teamNO)))
                    {
                        listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "8" }, { "basicNO", teamNO } });
                    }
                    // The re-check covers a query result that still lacks the number, turning it
                    // into a 404 instead of an InvalidOperationException from First.
                    if (!listData.Exists(o => o.FNO.Equals(teamNO)))
                    {
                        throw new O3AppException("班组信息【" + teamNO + "】未找到", 404);
                    }
                    teamData = listData.First(o => o.FNO.Equals(teamNO));
                }
                #endregion

                #region 班次相关
                Basic shiftData = null;
                if (!shiftNO.IsNullOrEmpty())
                {
                    _cache.TryGetValue((LoginInfo.DBAias + BasicTableName.SHIFT.ToString()), out listData);
                    if (listData == null) listData = new List<Basic>();
                    if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(shiftNO)))
                    {
                        // Same pattern as the team block, with basic type 9 for shifts; listData
                        // is reloaded from the shift cache key rather than reused from the team
                        // lookup.
                        listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "9" }, { "basicNO", shiftNO } });
                    }
                    if (!listData.Exists(o => o.FNO.Equals(shiftNO)))
                    {
                        throw new O3AppException("班次信息【" + shiftNO + "】未找到", 404);
                    }

                    shiftData = listData.First(o => o.FNO.Equals(shiftNO));
                }
                #endregion

                #region 职员相关
                // Employees are resolved one at a time, so a cache miss costs one query with basic
                // type 10 for that number only. The first unknown number aborts the whole request
                // with 404, and emplistData keeps the input order.
                _cache.TryGetValue((LoginInfo.DBAias + BasicTableName.HR_EMP.ToString()), out listData);
                if (listData == null) listData = new List<Basic>();
                foreach (string empNO in employeeList)
                {
                    if (!listData.Exists(o => o.FNO.Equals(empNO)))
                    {
                        List<Basic> listDataTemp = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "10" }, { "basicNO", empNO } });
                        if (listDataTemp.Count <= 0 || !listDataTemp.Exists(o => o.FNO.Equals(empNO)))
                        {
                            throw new O3AppException("职员信息【" + empNO + "】未找到", 404);
                        }
                        emplistData.Add(listDataTemp.First(o => o.FNO.Equals(empNO)));
                    }
                    else
                    {
                        emplistData.Add(listData.First(o => o.FNO.Equals(empNO)));
                    }
                }
                #endregion

                // Report state is cached per phone within the current database alias; a missing
                // entry starts a fresh ReportData for this phone and user, which is stored only
                // once the whole call succeeds.
                cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
                //存缓存
                ReportData reportData;
                if (!_cache.TryGetValue(cacheName, out reportData))
                {
                    reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
                }

                #region 数据库查询相关信息
                // Only the first report returned from the database for this phone and resource is
                // added; an empty result is a 404 asking the client to reload.
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    List<ProductionAct> reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                    if (reportListTemp == null || reportListTemp.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(reportListTemp[0]);
                }
                // reportMsg is the object held in reportData.AllReport, so every later change to
                // it is part of what gets written back to the cache.
                reportMsg = reportData.AllReport.Where(o => o.ResourcesID.Equals(resourceID)).FirstOrDefault();
                if (null == reportMsg)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                // When the resource check returned a report ID, it must match the cached report's
                // FReportID; a mismatch means the cached report is not the one on the resource,
                // and the request fails with 400.
                if (!reportID.IsNullOrEmpty())
                {
                    if (!reportID.Equals(reportMsg.FReportID))
                    {
                        throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                    }
                }
                #endregion

                #region 验证人员是否可以上岗还是下岗
                // Going on duty fails if any requested employee is already in the duty list,
                // matched by employee ID, and the first matching duty entry names that employee in
                // the error; going off duty has no such check.
                if (basicType == 1)///上岗判断资源中是否有值
                {
                    if (reportMsg.EmpDutys.Count > 0)
                    {
                        foreach (var sub in reportMsg.EmpDutys)
                        {
                            if (emplistData.Exists(o => o.FID.Equals(sub.FEmpID)))
                            {
                                throw new O3AppException("职员信息【" + sub.FEmpName + "】已上岗", 400);
                            }
                        }
                    }
                }
                #endregion

                #region  赋值班组和班次相关
                //赋值班组班次
                if (teamData != null)
                {
                    // A team or shift given explicitly in the request overrides whatever the
                    // cached report held.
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

                //根据员工和时间查询班组班次
                DateTime dateTime = DateTime.Now;
                // Only when going on duty with no team known from the request or the report is the
                // team and shift looked up as scheduled for the first employee at the current
                // time; the same dateTime is later used as start time and passed to the
                // repository.
                if (reportMsg.TeamID.IsNullOrEmpty() && basicType == 1)
                {
                    DataTable dtEmpInfo = await _iReportInfoLoad.GetTeamShift(emplistData[0].FID, dateTime);
                    if (dtEmpInfo != null && dtEmpInfo.Rows.Count > 0)
                    {
                        // Team is always empty at this point, so it is filled from the first row;
                        // shift is filled only if neither the request nor the report already set
                        // one.
                        if (reportMsg.TeamID.IsNullOrEmpty())
                        {
                            reportMsg.TeamID = dtEmpInfo.Rows[0]["FTeamID"].ToStringEx();
                            reportMsg.TeamNO = dtEmpInfo.Rows[0]["FTeamNO"].ToStringEx();
                            reportMsg.TeamName = dtEmpInfo.Rows[0]["FTeamName"].ToStringEx();
                        }
                        if (reportMsg.ShiftID.IsNullOrEmpty())
                        {
                            reportMsg.ShiftID = dtEmpInfo.Rows[0]["FShiftID"].ToStringEx();
                            reportMsg.ShiftNO = dtEmpInfo.Rows[0]["FShiftNO"].ToStringEx();
                            reportMsg.ShiftName = dtEmpInfo.Rows[0]["FShiftName"].ToStringEx();
                        }
                    }
                }

                #endregion

                #region 员工上下岗处理
                // The database change comes before the in-memory lists are edited, so a repository
                // failure leaves reportMsg's duty lists unchanged and goes to the catch block.
                await (repository as IReportProduceRepository).EmpUpDownWork(basicType, emplistData, reportMsg, dateTime);
                switch (basicType)
                {
                    case 1:
                        #region 员工上岗
                        foreach (Basic emp in emplistData)
                        {
                            // Each employee gets an entry in both EmpDutys and EmpReports with the
                            // same start time, and is marked as working in the report list.
                            reportMsg.EmpDutys.Add(
                                new EmpDuty()
                                {
                                    FEmpID = emp.FID,
                                    FEmpNumber = emp.FNO,
                                    FEmpName = emp.FNAME,
                                    FStartTime = dateTime,
                                }
                                );
                        }
                        foreach (Basic emp in emplistData)
                        {
                            reportMsg.EmpReports.Add(new Employee()
                            {
                                FEmpID = emp.FID,
                                FEmpNumber = emp.FNO,
                                FEmpName = emp.FNAME,
                                FStartTime = dateTime,
                                FIsWork = true,
                            });
                        }
                        #endregion
                        break;
                    case 2:
                        #region 员工下岗
                        // Off-duty removal matches by the employee numbers sent in, removing at
                        // most one entry per number from each list; numbers not on duty are
                        // skipped without error. For ["E01","E02"] with only E01 on duty, only
                        // E01's entries go.
                        foreach (string empNO in employeeList)
                        {
                            EmpDuty sub = reportMsg.EmpDutys.FirstOrDefault(o => o.FEmpNumber == empNO);
                            if (sub != null)
                            {
                                reportMsg.EmpDutys.Remove(sub);
                            }
                            Employee subReport = reportMsg.EmpReports.FirstOrDefault(o => o.FEmpNumber == empNO);
                            if (subReport != null)
                            {
                                reportMsg.EmpReports.Remove(subReport);
                            }
                        }
                        #endregion
                        break;
                }

                #endregion
                // The log text is the comma-joined employee names plus the action, e.g. names A
                // and B going on duty give "A,B员工上岗"; the empty third argument is the error
                // message slot that the catch block fills.
                await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, string.Join(",", emplistData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "员工上岗" : "员工下岗"), "", paramaters["phoneID"].ToStringEx());
                //重新存缓存
                _cache.Remove(cacheName);
                // Removing and then setting stores the updated ReportData with a fresh 60-minute
                // expiry counted from now.
                _cache.Set<ReportData>(cacheName, reportData, TimeSpan.FromMinutes(60));
            }
            catch (Exception ex)
            {
                // The failure is logged with the same description plus the exception message, then
                // rethrown to the caller.
                await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, string.Join(",", emplistData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "员工上岗" : "员工下岗"), ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                throw ex;
            }
            return reportMsg;
        }

    }
}
