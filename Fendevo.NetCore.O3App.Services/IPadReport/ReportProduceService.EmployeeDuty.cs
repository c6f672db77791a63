/*
 * Handles batch on-duty and off-duty for employees across one or more resources in a handheld
 * report session. SubmitEmployeeWeb validates the JSON input. It then resolves team, shift and
 * employee records from the memory cache, falling back to _iSysConfigData.QueryALLResource for
 * anything not cached. Next it takes the phone's ReportData from the cache, or creates one, and
 * calls OnAndOffDuty once per resource, writing a process log for each attempt. OnAndOffDuty makes
 * sure the resource's ProductionAct is loaded, applies team and shift, persists through
 * repository.EmpUpDownWorkWeb and then updates the report's employee lists. After the loop the
 * ReportData is stored back under the phone's cache key.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    public partial class ReportProduceService : ServiceBase<Domain.Interface.BaseEntity, IReportProduceRepository>, IReportProduceService
    {
        /// <summary>
        /// 职员批量上下岗（读）
        /// </summary>
        /// <param name="paramaters">入参</param>
        public async Task<string> SubmitEmployeeWeb(JObject paramaters)
        {
            #region 传参检测

            if (!paramaters.ContainsKey("phoneID"))
            {
                throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
            }

            // The phone ID is later part of the session cache key and is passed to every log entry
            // and resource check, so it must be present and non-empty.
            if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty())
            {
                throw new O3AppException("【手机ID】信息为空", 400);
            }

            if (!paramaters.ContainsKey("basicType"))
            {
                throw new O3AppException("【操作类型】传参信息错误，未定义", 400);
            }

            // Only 1 (on duty) and 2 (off duty) change the cached employee lists in OnAndOffDuty,
            // but any integer passes this check.
            if (!int.TryParse(paramaters["basicType"].ToStringEx(), out int basicType))
            {
                throw new O3AppException("【操作类型】传参类型错误，值设定有误", 400);
            }

            if (!paramaters.ContainsKey("resource"))
            {
                throw new O3AppException("【资源】传参信息错误，未定义", 400);
            }

            // The resource value is a JSON array of resource numbers, e.g. ["R1","R2"]; each
            // element is processed in order by the loop below.
            List<string> resourceList = JsonOperator.JsonDeserialize<List<string>>(paramaters["resource"].ToStringEx());
            if (resourceList == null || resourceList.Count <= 0)
            {
                throw new O3AppException("【资源】信息为空", 400);
            }

            // The ?? fallback lets a call other than on duty proceed with an empty employee list.
            List<string> employeeList = JsonOperator.JsonDeserialize<List<string>>(paramaters["data"].ToStringEx()) ?? new List<string>();
            // On duty needs at least one employee, because OnAndOffDuty reads emplistData[0] when
            // the report has no team.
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

            // Team and shift are optional; when they stay empty, their lookup is skipped and the
            // report keeps its current team and shift.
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

            #endregion

            #region 验证班组、班次、职员

            List<Basic> listData = new List<Basic>();
            Basic teamData = null;
            if (!teamNO.IsNullOrEmpty())
            {
                // Cached basic data is keyed by database alias plus table name, so each database
                // has its own list.
                _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_PRD_SHIFTGROUP.ToString(), out listData);

                if (listData == null)
                {
                    listData = new List<Basic>();
                }

                // A team missing from the cache is queried with basic type 8 and its number; the
                // query result replaces listData.
                if (listData.Count <= 0 || listData.Exists(o => o.FNO.Equals(teamNO)) == false)
                {
                    listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() {
                        {"basicType","8"},
                        {"basicNO",teamNO}
                    });
                }

                // The team is still absent after the database query, so it does not exist and the
                // request fails with 404.
                if (listData.Count <= 0 || listData.Exists(o => o.FNO.Equals(teamNO)) == false)
                {
                    throw new O3AppException("班组信息【" + teamNO + "】未找到", 404);
                }

                teamData = listData.First(o => o.FNO.Equals(teamNO));
            }

            Basic shiftData = null;
            if (!shiftNO.IsNullOrEmpty())
            {
                // listData is reused here for shifts, which use basic type 9 when queried.
                _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_ENG_SHIFTSLICE.ToString(), out listData);

                if (listData == null)
                {
                    listData = new List<Basic>();
                }

                if (listData.Count <= 0 || listData.Exists(o => o.FNO.Equals(shiftNO)) == false)
                {
                    listData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() {
                        {"basicType","9"},
                        {"basicNO",shiftNO}
                    });
                }

                if (listData.Count <= 0 || listData.Exists(o => o.FNO.Equals(shiftNO)) == false)
                {
                    throw new O3AppException("班次信息【" + shiftNO + "】未找到", 404);
                }

                shiftData = listData.First(o => o.FNO.Equals(shiftNO));
            }

            List<Basic> emplistData = new List<Basic>();
            // The employee list is read from the cache once; employees not in it are queried one
            // by one with basic type 10.
            _cache.TryGetValue(LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_HR_EMPINFO.ToString(), out listData);

            if (listData == null)
            {
                listData = new List<Basic>();
            }

            // Output order follows the input. For ["E1","E2"] with only E1 cached, E1 comes from
            // the cache and E2 from a query; an unknown number aborts the whole batch with 404
            // before anything is written.
            foreach (var empNO in employeeList)
            {
                if (listData.Exists(o => o.FNO.Equals(empNO)) == false)
                {
                    var lNewData = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>() {
                        {"basicType","10"},
                        {"basicNO",empNO}
                    });

                    if (lNewData.Count <= 0 || lNewData.Exists(o => o.FNO.Equals(empNO)) == false)
                    {
                        throw new O3AppException("职员信息【" + empNO + "】未找到", 404);
                    }

                    emplistData.Add(lNewData.First(o => o.FNO.Equals(empNO)));
                }
                else
                {
                    emplistData.Add(listData.First(o => o.FNO.Equals(empNO)));
                }
            }

            #endregion

            #region 循环处理职员批量上下岗

            // One ReportData per phone per database holds the reports of every resource that phone
            // has touched.
            string cacheName = LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
            if (!_cache.TryGetValue(cacheName, out ReportData reportData))
            {
                // A new session starts with no reports; OnAndOffDuty loads each resource's report
                // from the database on first use.
                reportData = new ReportData(paramaters["phoneID"].ToStringEx(), LoginInfo.UserID, DateTime.Now);
            }

            foreach (var resource in resourceList)
            {
                try
                {
                    await OnAndOffDuty(paramaters, resource, reportData, teamData, shiftData, basicType, emplistData);

                    #region 记录过程日志

                    // The log entry is found by ResourcesNO, while OnAndOffDuty matches by
                    // ResourcesID, so model can be null here.
                    var model = reportData.AllReport.FirstOrDefault(o => o.ResourcesNO.Equals(resource));

                    // The log text is the employee names joined by commas followed by the action,
                    // e.g. "Zhang,Li员工批量上岗".
                    await this.repository.ProcessLogRepository(model, String.Join(",", emplistData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "员工批量上岗" : "员工批量下岗"), "", paramaters["phoneID"].ToStringEx());
                    #endregion
                }
                catch (Exception e)
                {
                    #region 异常记录日志
                    // The failure is logged with the exception message before rethrowing, so the
                    // rest of the resources are not processed. Resources handled earlier in the
                    // loop have already been persisted.
                    var model = reportData.AllReport.FirstOrDefault(o => o.ResourcesNO.Equals(resource));

                    await this.repository.ProcessLogRepository(model, String.Join(",", emplistData.Select(s => s.FNAME).ToList()) + (basicType == 1 ? "员工批量上岗" : "员工批量下岗"), e.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());

                    throw e;
                    #endregion
                }
            }

            // Removing before setting refreshes the entry so its 60-minute expiration restarts
            // from now.
            _cache.Remove(cacheName);
            _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));

            return "上下岗成功";

            #endregion
        }

        /// <summary>
        /// 上下岗时的赋值与更新（写）
        /// </summary>
        /// <param name="paramaters">入参</param>
        /// <param name="resource">设备/工位ID</param>
        /// <param name="reportData">手机缓存数据</param>
        /// <param name="teamData">班组</param>
        /// <param name="shiftData">班次</param>
        /// <param name="basicType">操作类型：1. 上岗；2. 下岗</param>
        /// <param name="emplistData">职员列表</param>
        public async Task OnAndOffDuty(JObject paramaters, string resource, ReportData reportData, Basic teamData, Basic shiftData, int basicType, List<Basic> emplistData)
        {
            #region 验证资源
            
            // The check returns the internal resource ID and the report ID currently bound to this
            // resource for this phone.
            var lResourceData = _iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), resource);
            string resourceID = lResourceData["resourceID"];
            string reportID = lResourceData["reportID"];

            // Only the first row returned from the database is added to the session.
            if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
            {
                var lNewData = await _iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), resourceID);
                if (lNewData == null || lNewData.Count == 0)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                else
                {
                    reportData.AllReport.Add(lNewData[0]);
                }
            }

            ProductionAct reportMsg = reportData.AllReport.FirstOrDefault(o => o.ResourcesID.Equals(resourceID));
            if (reportMsg == null)
            {
                throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
            }
            else
            {
                // An empty reportID skips this check; otherwise the resource's report must match
                // the report held in the session.
                if (!reportID.IsNullOrEmpty() && !reportID.Equals(reportMsg.FReportID))
                {
                    throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                }
            }

            #endregion

            #region 赋值班组、班次

            // A team or shift passed in explicitly overwrites whatever the report already holds.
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

            // One timestamp is shared by the schedule lookup, the database write and the start
            // times in the cached lists, so all three agree.
            DateTime dateTime = DateTime.Now;

            // On duty without a team takes the schedule of the first employee at the current time.
            // The shift from that schedule is used only if the report still has none, so an
            // explicit shift wins.
            if (reportMsg.TeamID.IsNullOrEmpty() && basicType == 1)
            {
                var dt = await _iReportInfoLoad.GetTeamShift(emplistData[0].FID, dateTime);
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (reportMsg.TeamID.IsNullOrEmpty())
                    {
                        reportMsg.TeamID = dt.Rows[0]["FTeamID"].ToStringEx();
                        reportMsg.TeamNO = dt.Rows[0]["FTeamNO"].ToStringEx();
                        reportMsg.TeamName = dt.Rows[0]["FTeamName"].ToStringEx();
                    }
                    if (reportMsg.ShiftID.IsNullOrEmpty())
                    {
                        reportMsg.ShiftID = dt.Rows[0]["FShiftID"].ToStringEx();
                        reportMsg.ShiftNO = dt.Rows[0]["FShiftNO"].ToStringEx();
                        reportMsg.ShiftName = dt.Rows[0]["FShiftName"].ToStringEx();
                    }
                }
            }
            #endregion

            #region 数据持久化，职员上下岗报工

            // The cached lists below are built from the employees the repository returns, not from
            // emplistData.
            List<Basic> dataEmp = await this.repository.EmpUpDownWorkWeb(
                basicType, emplistData, reportMsg, dateTime);

            switch (basicType)
            {
                case 1:

                    // Each returned employee is added to both EmpDutys and EmpReports with the
                    // same start time; EmpReports entries are marked as working.
                    foreach (var item in dataEmp)
                    {
                        reportMsg.EmpDutys.Add(new EmpDuty()
                        {
                            FEmpID = item.FID,
                            FEmpNumber = item.FNO,
                            FEmpName = item.FNAME,
                            FStartTime = dateTime,
                        });
                    }

                    foreach (var item in dataEmp)
                    {
                        reportMsg.EmpReports.Add(new Employee()
                        {
                            FEmpID = item.FID,
                            FEmpNumber = item.FNO,
                            FEmpName = item.FNAME,
                            FStartTime = dateTime,
                            FIsWork = true
                        });
                    }

                    break;
                case 2:
                    // Off duty clears every employee from both lists, not only those named in the
                    // request.
                    reportMsg.EmpDutys.Clear();
                    reportMsg.EmpReports.Clear();

                    break;
            }
             
            #endregion
        }
    }
}
