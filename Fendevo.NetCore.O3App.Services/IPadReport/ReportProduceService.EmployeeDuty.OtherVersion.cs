/*
 * Records employees going on duty or off duty across several production resources for one device,
 * based on a JSON request. SubmitEmployeeWeb validates the request, resolves optional team and
 * shift records and the employee records, and loads the device's ReportData. Records are read from
 * the memory cache first and from _iSysConfigData when missing. It then calls OnAndOffDuty once
 * per resource and logs every attempt, successful or failed. OnAndOffDuty finds or loads the
 * resource's ProductionAct, fills team and shift, and hands the change to the repository before
 * updating the in-memory duty lists. The ReportData is written back to the cache, keyed by DBAias
 * plus phoneID, only after every resource succeeds.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    /// <summary>
    /// 	ReportProduce服务
    /// </summary>
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {
        #region 提交
        /// <summary>
        /// 职员上下岗
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<string> SubmitEmployeeWeb(JObject paramaters)
        {
            // Each required key is checked for presence before its value, so a missing key and a
            // blank value raise different 400 messages.
            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }
            else if (StringExtensions.IsNullOrEmpty(paramaters["phoneID"].ToStringEx()))
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }
            // basicType must parse as an int; 1 means on duty, and 2 clears the duty lists in
            // OnAndOffDuty.
            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【操作类型】传参信息错误，未定义", 400);
            }
            else if (!int.TryParse(paramaters["basicType"].ToStringEx(), out int basicType))
            {
                throw new O3AppException("【操作类型】传参类型错误，值设定有误", 400);
            }
            // resource must be a JSON array of resource numbers with at least one entry, for
            // example ["R1","R2"].
            if (!paramaters.ContainsKey("resource"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义", 400);
            }
            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["resource"].ToStringEx());
            if (resourceList == null || resourceList.Count <= 0)
            {
                throw new O3AppException("【资源】信息为空", 400);
            }
            // data is deserialized before its presence is checked, and it is only required when
            // going on duty.
            List<string> employeeList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx());
            if (basicType == 1)
            {
                if (!paramaters.ContainsKey("data"))
                {
                    throw new O3AppException("【职员列表】传参信息错误，未定义", 400);
                }
                if (employeeList == null || employeeList.Count <= 0)
                {
                    throw new O3AppException("【职员列表】信息为空", 400);
                }
            }
            // An off-duty request may omit data, so the loops and the name join below work on an
            // empty list.
            employeeList ??= new List<string>();
            string teamNO = string.Empty;
            string shiftNO = string.Empty;
            // team and shift are optional; when absent, the matching Basic stays null and
            // OnAndOffDuty leaves the report's values in place.
            if (paramaters.ContainsKey("team"))
            {
                teamNO = paramaters["team"].ToStringEx();
            }
            if (paramaters.ContainsKey("shift"))
            {
                shiftNO = paramaters["shift"].ToStringEx();
            }
            // listData is reused for the team, shift and employee lookups, and each lookup
            // reassigns it from its own cache key.
            List<Basic> listData = default;
            Basic teamData = null;
            if (!StringExtensions.IsNullOrEmpty(teamNO))
            {
                // TryGetValue sets listData to null when the key is missing, which is why ??=
                // follows.
                _cache.TryGetValue(LoginInfo.DBAias + ReportCodes.BasicTableName.班组.ToString(), out listData);
                listData ??= new List<Basic>();
                // When the cache lacks the team number, it is queried directly with basicType 8;
                // the result is not written back to the cache.
                if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(teamNO)))
                {
                    listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "8" }, { "basicNO", teamNO } });
                }
                // The check runs again after the fallback query, so an unknown number ends with a
                // 404 whichever source was used.
                if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(teamNO)))
                {
                    throw new O3AppException("班组信息【" + teamNO + "】未找到", 404);
                }
                teamData = listData.First(o => o.FNO.Equals(teamNO));
            }
            Basic shiftData = null;
            if (!StringExtensions.IsNullOrEmpty(shiftNO))
            {
                // Same lookup as the team, using the shift cache key and basicType 9 for the
                // fallback query.
                _cache.TryGetValue(LoginInfo.DBAias + ReportCodes.BasicTableName.班次.ToString(), out listData);
                listData ??= new List<Basic>();
                if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(shiftNO)))
                {
                    listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "9" }, { "basicNO", shiftNO } });
                }
                if (listData.Count <= 0 || !listData.Exists(o => o.FNO.Equals(shiftNO)))
                {
                    throw new O3AppException("班次信息【" + shiftNO + "】未找到", 404);
                }
                shiftData = listData.First(o => o.FNO.Equals(shiftNO));
            }
            // emplistData keeps the request order, and each employee number resolves to exactly
            // one Basic.
            List<Basic> emplistData = new List<Basic>();
            _cache.TryGetValue(LoginInfo.DBAias + ReportCodes.BasicTableName.员工.ToString(), out listData);
            listData ??= new List<Basic>();
            foreach (var empNO in employeeList)
            {
                if (!listData.Exists(o => o.FNO.Equals(empNO)))
                {
                    // A cache miss queries one employee at a time with basicType 10, and the first
                    // unknown number aborts the request before any resource is touched.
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
            // Report state is cached per database alias plus device, so the same phoneID under
            // another alias gets separate state.
            string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
            // With no cached state, a fresh ReportData is created for this device, the current
            // user and the current time.
            if (!_cache.TryGetValue(cacheName, out ReportData reportData))
            {
                reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
            }
            // Resources are handled in the given order; a failure on one stops the loop, but
            // changes already sent for earlier resources are not undone here.
            foreach (string resource in resourceList)
            {
                try
                {
                    // The log entry is looked up by ResourcesNO, the resource number from the
                    // request, while OnAndOffDuty matches on the resolved ResourcesID.
                    await OnAndOffDuty(paramaters, resource, reportData, teamData, shiftData, basicType, emplistData);
                    ProductionAct reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesNO.Equals(resource));
                    // The log text is the employee names joined by commas plus an on-duty or
                    // off-duty suffix; any basicType other than 1 logs the off-duty suffix.
                    await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, string.Join(",", emplistData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "员工批量上岗" : "员工批量下岗"), "", paramaters["phoneID"].ToStringEx());
                }
                catch (Exception ex)
                {
                    // The failure is logged with the exception message before the exception is
                    // rethrown, so the caller still sees the error.
                    ProductionAct reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesNO.Equals(resource));
                    await (repository as IReportProduceRepository).ProcessLogRepository(reportMsg, string.Join(",", emplistData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "员工批量上岗" : "员工批量下岗"), ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                    throw ex;
                }
            }
            // Reached only when every resource succeeded; the entry is replaced with a 60-minute
            // expiry.
            _cache.Remove(cacheName);
            _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));
            return "上下岗成功";
        }
        /// <summary>
        /// 职员上下岗
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task OnAndOffDuty(JObject paramaters, string resource, ReportData reportData, Basic teamData, Basic shiftData, int basicType, List<Basic> emplistData)
        {
            // JudgeResourceIsUsed maps the resource number to resourceID and, when a report is
            // open, reportID.
            var retDicData = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), resource);
            string resourceID = retDicData["resourceID"];
            string reportID = retDicData["reportID"];
            //是否在本地缓存中
            if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
            {
                // A resource missing from the device's state is loaded from the database, and only
                // the first returned report is kept.
                List<ProductionAct> reportListTemp = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                if (reportListTemp == null || reportListTemp.Count == 0)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                reportData.AllReport.Add(reportListTemp[0]);
            }
            ProductionAct reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));
            if (reportMsg == null)
            {
                throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
            }
            // A non-empty reportID must match the cached report's FReportID, otherwise the cached
            // state is stale for this resource and a 400 is raised.
            if (!StringExtensions.IsNullOrEmpty(reportID))
            {
                if (!reportID.Equals(reportMsg.FReportID))
                {
                    throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                }
            }
            // Explicit team and shift values from the request overwrite whatever the report
            // already holds.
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
            // One timestamp is shared by the schedule lookup, the repository call and every new
            // duty entry, so they all agree.
            DateTime opDate = DateTime.Now;
            // When going on duty with no team known, the team and shift are taken from the first
            // employee's schedule at opDate; the caller has already ensured that list is
            // non-empty.
            if (StringExtensions.IsNullOrEmpty(reportMsg.TeamID) && basicType == 1)
            {
                DataTable dtEmpInfo = await _iReportInfoLoad.GetTeamShift(emplistData[0].FID, opDate);
                if (dtEmpInfo != null && dtEmpInfo.Rows.Count > 0)
                {
                    if (StringExtensions.IsNullOrEmpty(reportMsg.TeamID))
                    {
                        reportMsg.TeamID = dtEmpInfo.Rows[0]["FTeamID"].ToStringEx();
                        reportMsg.TeamNO = dtEmpInfo.Rows[0]["FTeamNO"].ToStringEx();
                        reportMsg.TeamName = dtEmpInfo.Rows[0]["FTeamName"].ToStringEx();
                    }
                    // The schedule's shift is used only when no shift was given, so a requested
                    // shift is kept even when the schedule supplies the team.
                    if (StringExtensions.IsNullOrEmpty(reportMsg.ShiftID))
                    {
                        reportMsg.ShiftID = dtEmpInfo.Rows[0]["FShiftID"].ToStringEx();
                        reportMsg.ShiftNO = dtEmpInfo.Rows[0]["FShiftNO"].ToStringEx();
                        reportMsg.ShiftName = dtEmpInfo.Rows[0]["FShiftName"].ToStringEx();
                    }
                }
            }
            // The repository performs the change and returns the employees to add locally, which
            // need not be every employee in emplistData.
            List<Basic> resourceEmp = await (repository as IReportProduceRepository).EmpUpDownWorkWeb(basicType, emplistData, reportMsg, opDate);
            switch (basicType)
            {
                // For example, two returned employees add two EmpDuty entries and two Employee
                // entries, each starting at opDate.
                case 1:
                    foreach (Basic emp in resourceEmp)
                    {
                        reportMsg.EmpDutys.Add(new EmpDuty()
                        {
                            FEmpID = emp.FID,
                            FEmpNumber = emp.FNO,
                            FEmpName = emp.FNAME,
                            FStartTime = opDate
                        });
                    }
                    // EmpReports gets a matching entry for each employee, marked as working.
                    foreach (Basic emp in resourceEmp)
                    {
                        reportMsg.EmpReports.Add(new Employee()
                        {
                            FEmpID = emp.FID,
                            FEmpNumber = emp.FNO,
                            FEmpName = emp.FNAME,
                            FStartTime = opDate,
                            FIsWork = true
                        });
                    }
                    break;
                // Going off duty clears both lists entirely, whichever employees were sent; any
                // other basicType leaves them unchanged.
                case 2:
                    reportMsg.EmpDutys.Clear();
                    reportMsg.EmpReports.Clear();
                    break;
            }
        }
        #endregion
    }
}
