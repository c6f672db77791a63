/*
 * Handles two tablet shop-floor reporting actions for a resource bound to a phone: process
 * changeover, machine debugging, pause and end of pause in ProcessChangeStateServices, and
 * completion cancellation in ProcessAllCancelServices. Both methods check the JObject parameters,
 * confirm that system parameters are loaded, and resolve the resource's ID and current report ID
 * through _iReportCheck.JudgeResourceIsUsed. They then look for the phone's ReportData in the
 * memory cache under the DB alias plus the phone ID. If that data lacks the resource's record,
 * they load it from the database. After the repository call they write a log entry and store the
 * ReportData back in the cache for 60 minutes. On any exception they log the error text with
 * whatever record they have so far and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;          

using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;      
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;

using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Shared;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    /// <summary>
    /// 服务实现
    /// </summary>
    public partial class ReportProduceService : ServiceBase<BaseEntity,IReportProduceRepository>, IReportProduceService
    {
        #region 工序换型
        /// <summary>
        /// 工序换型、工序调机、工序暂停、结束暂停
        /// </summary>
        public async Task<ProductionAct> ProcessChangeStateServices(JObject paramaters)
        {
            // reportMsg starts as an empty ProductionAct so the catch block has an object to pass
            // to the log call when a failure happens before the real record is found.
            ProductionAct reportMsg = new ProductionAct();     
            // operateType stays empty until a switch case picks an operation, so errors raised
            // before that point are logged with an empty operation name.
            string operateType = string.Empty;
            try
            {
                #region 入参判断
                // Each required key is checked twice, first for presence and then for a non-empty
                // value, so a missing key and an empty value give different 400 messages.
                if (!paramaters.ContainsKey("phoneID"))                                                    
                {
                    throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["phoneID"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【手机ID】信息为空", 400);
                }
                if (!paramaters.ContainsKey("resource"))
                {
                    throw new O3AppException("【资源】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["resource"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【资源】信息为空", 400);
                }
                if (!paramaters.ContainsKey("basicType"))
                {
                    throw new O3AppException("【操作类型】传参信息错误，未定义", 400);
                }
                // basicType must parse as an integer: "3" passes and "pause" throws 400. The
                // switch below reads the parameter again through TypeExtend.ToInt instead of using
                // intBasicType.
                int intBasicType = 0;
                if (!int.TryParse(TypeExtend.ToStringEx(paramaters["basicType"])
                    , out intBasicType))
                {
                    throw new O3AppException("【操作类型】传参类型错误，值设定有误", 400);
                }
                // Team and shift are optional. When they are absent they stay empty and their
                // lookups below are skipped.
                string teamNO = string.Empty;                //班组
                string shiftNO = string.Empty;               //班次
                if (paramaters.ContainsKey("team"))
                {
                    teamNO = TypeExtend.ToStringEx(paramaters["team"]);
                }
                if(paramaters.ContainsKey("shift"))
                {
                    shiftNO = TypeExtend.ToStringEx(paramaters["shift"]);
                }
                #endregion

                #region 系统、资源判断
                // If ReportParams.IsIni is false, the system parameters are not loaded, and the
                // 500 error asks the user to log in again before any resource work starts.
                if (!ReportParams.IsIni)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录",500);
                }
                // The returned dictionary is read by the keys "resourceID" and "reportID". An
                // empty reportID later turns off the check that compares it with the cached
                // record.
                Dictionary<string, string> dicResultTemp = _iReportCheck.JudgeResourceIsUsed(TypeExtend.ToStringEx(paramaters["phoneID"]), TypeExtend.ToStringEx(paramaters["resource"]));
                string resourceID = dicResultTemp["resourceID"];
                string reportID = dicResultTemp["reportID"];
                List<Basic> compList = null;
                Basic teamData = null;
                if (!teamNO.IsNullOrEmpty())
                {
                    // The team lookup first tries the cached shift-group list, keyed by DB alias
                    // plus table name. If the list is missing or lacks the team number, it queries
                    // basic type "8" by that number. The query result is not written back to the
                    // cache here.
                    _cache.TryGetValue(LoginInfo.DBAias + Fendevo.NetCore.O3App.Domain.Enums.ReportCodes.BasicTableName.T_PRD_SHIFTGROUP.ToString(), out compList);
                    if (compList == null)
                    {
                        compList = new List<Basic>();
                    }
                    if (compList.Count <= 0 || !compList.Exists(o => o.FNO.Equals(teamNO)))
                    {
                        Dictionary<string, string> teamQuery = new Dictionary<string, string>();
                        teamQuery.Add("basicType", "8");
                        teamQuery.Add("basicNO", teamNO);
                        compList = await _iSysConfigData.QueryALLResource(teamQuery);
                    }
                    // The same test repeated after the query decides not-found. For example, team
                    // "A1" missing from both the cache and the query result gives a 404.
                    if (compList.Count <= 0 || !compList.Exists(o => o.FNO.Equals(teamNO)))
                    {
                        throw new O3AppException("班组信息【" + teamNO + "】未找到", 404);
                    }
                    // If several entries share the number, the first one is used.
                    teamData = compList.Where(o => o.FNO.Equals(teamNO)).First();
                }
                Basic shiftData = null;
                if (!shiftNO.IsNullOrEmpty())
                {
                    // The shift lookup follows the same steps with the T_ENG_SHIFTSLICE cache
                    // entry and basic type "9". TryGetValue overwrites compList, so the team
                    // lookup's list does not carry over.
                    _cache.TryGetValue(LoginInfo.DBAias + Fendevo.NetCore.O3App.Domain.Enums.ReportCodes.BasicTableName.T_ENG_SHIFTSLICE.ToString(), out compList);
                    if (compList == null)
                    {
                        compList = new List<Basic>();
                    }
                    if (compList.Count <= 0 || !compList.Exists(o => o.FNO.Equals(shiftNO)))
                    {
                        Dictionary<string, string> shiftQuery = new Dictionary<string, string>();
                        shiftQuery.Add("basicType", "9");
                        shiftQuery.Add("basicNO", shiftNO);
                        compList = await _iSysConfigData.QueryALLResource(shiftQuery);
                    }
                    if (compList.Count <= 0 || !compList.Exists(o => o.FNO.Equals(shiftNO)))
                    {
                        throw new O3AppException("班次信息【" + shiftNO + "】未找到", 404);
                    }
                    shiftData = compList.Where(o => o.FNO.Equals(shiftNO)).First();
                }

                #endregion

                #region 获取最新数据
                // The key joins the DB alias and the phone ID, so each phone on each database has
                // one ReportData holding records for all its resources.
                string cacheName = LoginInfo.DBAias + TypeExtend.ToStringEx(paramaters["phoneID"]);  //缓存名称
                ReportData reportData;                                                             //报工数据
                // On a cache miss, an empty ReportData is built for this phone, user and time. It
                // reaches the cache only at the end of a successful run.
                if(!_cache.TryGetValue(cacheName, out reportData))
                {
                    reportData = new ReportData(TypeExtend.ToStringEx(paramaters["phoneID"]), LoginInfo.UserID, DateTime.Now);
                }

                // If the phone's data lacks this resource, only the first record loaded from the
                // database is added.
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    List<ProductionAct> tempLisMsg = await _iReportInfoLoad.GetReportDataFromDB(TypeExtend.ToStringEx(paramaters["phoneID"]), resourceID);
                    if (tempLisMsg == null || tempLisMsg.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(tempLisMsg[0]);
                }
                //获取汇报数据
                reportMsg = reportData.AllReport.Where(o => o.ResourcesID.Equals(resourceID)).FirstOrDefault();
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404); 
                }
                // The cached record must carry the same report ID as the resource, but this is
                // checked only when the resource has one.
                if (!reportID.IsNullOrEmpty())
                {
                    if (!reportID.Equals(reportMsg.FReportID))
                    {
                        throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                    }
                }
                // A team or shift given in the request overwrites the record's values before any
                // defaulting from the roster.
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
                DateTime timeNow = DateTime.Now;
                // Defaulting runs only when the record still has no team and has at least one duty
                // employee. It uses the first employee's team and shift at the current time. A
                // record that already has a team but no shift keeps its empty shift.
                if (reportMsg.TeamID.IsNullOrEmpty() && reportMsg.EmpDutys.Count > 0)
                {
                    DataTable dt9 = await _iReportInfoLoad.GetTeamShift(reportMsg.EmpDutys[0].FEmpID, timeNow);
                    if (dt9 != null && dt9.Rows.Count > 0)
                    {
                        if(reportMsg.TeamID.IsNullOrEmpty())
                        {
                            reportMsg.TeamID = TypeExtend.ToStringEx(dt9.Rows[0]["FTeamID"]);
                            reportMsg.TeamNO = TypeExtend.ToStringEx(dt9.Rows[0]["FTeamNO"]);
                            reportMsg.TeamName = TypeExtend.ToStringEx(dt9.Rows[0]["FTeamName"]);
                        }
                        if(reportMsg.ShiftID.IsNullOrEmpty())
                        {
                            reportMsg.ShiftID = TypeExtend.ToStringEx(dt9.Rows[0]["FShiftID"]);
                            reportMsg.ShiftNO = TypeExtend.ToStringEx(dt9.Rows[0]["FShiftNO"]);
                            reportMsg.ShiftName = TypeExtend.ToStringEx(dt9.Rows[0]["FShiftName"]);
                        }
                    }
                }


                #endregion

                #region 操作模式
                // basicType selects the operation: 1 changeover, 2 debugging, 3 pause, 4 end of
                // pause. Any other value throws 400.
                switch (TypeExtend.ToInt(paramaters["basicType"]))
                {
                    case 1:  //工序换型

                        // When the process requires a mounted mould (FIsUpperMold), at least one
                        // entry in MouldInfos must exist.
                        if (reportMsg.FIsUpperMold)
                        {
                            if (reportMsg.MouldInfos.Count <= 0)
                            {
                                throw new Exception("当前工序必须上模");
                            }
                        }
                        operateType = "工序换型";
                        await repository.ProcessRemodelRepository(reportMsg);
                        break;

                    case 2:  //工序调机
                        if (reportMsg.FIsUpperMold)
                        {
                            if (reportMsg.MouldInfos.Count <= 0)
                            {
                                throw new Exception("当前工序必须上模");
                            }
                        }
                        // For processes that need real feeding, the first inventory line with FQty
                        // at or below zero is turned into a string, and a non-empty result throws.
                        if (reportMsg.FIsFeed)   //实际投料判断库存
                        {
                            if (!TypeExtend.IsNullOrEmpty(reportMsg.MatInventorys.FirstOrDefault(s => s.FQty <= 0.0M).ToStringEx()))
                            {
                                throw new Exception("工序所投料不齐全");
                            }
                        }
                        // The inspection solution table from CheckInspectSolution goes to the
                        // debug repository call together with the record.
                        System.Data.DataTable dtSOL = _iReportCheck.CheckInspectSolution(reportMsg);
                        operateType = "工序调机";
                        await repository.ProcessDebugMachineRepository(dtSOL, reportMsg);
                        break;

                    case 3:        //工序暂停
                        // A pause is refused while FDataStatus is H, F, K or L, which the message
                        // calls andon stoppage states.
                        if (reportMsg.FDataStatus.Equals("H") || reportMsg.FDataStatus.Equals("F") || reportMsg.FDataStatus.Equals("K") || reportMsg.FDataStatus.Equals("L"))
                        {
                            throw new O3AppException("当前资源处于安灯停工状态，不能工序暂停", 400);
                        }
                        operateType = "工序暂停";
                        // Pause is the only operation whose repository call receives the full
                        // request parameters.
                        await repository.ProcessPauseRepository(paramaters, reportMsg);
                        break;

                    case 4:  //结束暂停
                        operateType = "结束暂停";
                        await repository.ProcessPauseOverRepository(reportMsg);
                        break;

                    default:
                        throw new O3AppException("当前操作模式未定义", 400);
                }
                #endregion

                #region 日志
                // The success log passes an empty error text. The catch block passes ex.Message in
                // that place.
                await repository.ProcessLogRepository(reportMsg, operateType, "", TypeExtend.ToStringEx(paramaters["phoneID"]));
                #endregion

                #region 缓存处理
                // The entry is rewritten with a fresh 60-minute expiry. Because reportMsg is taken
                // from reportData.AllReport, the team and shift values set on it above are stored
                // with it.
                _cache.Remove(cacheName);                                             //移除
                _cache.Set(cacheName, reportData, TimeSpan.FromMinutes(60));          //写缓存  
                #endregion 
                
            }
            catch (System.Exception ex)
            {
                // On failure, the log gets the reportMsg and operateType set so far, the exception
                // is rethrown, and the cache is left unchanged.
                await repository.ProcessLogRepository(reportMsg, operateType, TypeExtend.ToStringEx(ex.Message), TypeExtend.ToStringEx(paramaters["phoneID"]));
                throw ex;
            }
            return reportMsg;
        }

        #endregion

        #region 完成注销
        /// <summary>
        /// 完成注销
        /// </summary>
        public async Task<ProductionAct> ProcessAllCancelServices(JObject paramaters)
        {
            // reportListTempp receives the records reloaded after cancellation, and its first
            // element is what the method returns.
            List<ProductionAct> reportListTempp = new List<ProductionAct>();
            ProductionAct reportMsg = new ProductionAct();
            try
            {
                #region 检查
                #region 入参判断
                if (!paramaters.ContainsKey("phoneID"))
                {
                    throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["phoneID"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【手机ID】信息为空", 400);
                }
                if (!paramaters.ContainsKey("resource"))
                {
                    throw new O3AppException("【资源】传参信息错误，未定义", 400);
                }
                if (TypeExtend.ToStringEx(paramaters["resource"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【资源】信息为空", 400);
                }
                // Cancellation also requires the report ID and the process code fCode, both
                // non-empty.
                if(!paramaters.ContainsKey("reportID"))
                {
                    throw new O3AppException("【汇报内码】传参信息错误，未定义", 400);
                }
                if(TypeExtend.ToStringEx(paramaters["reportID"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【汇报内码】信息为空", 400);
                }
                if(!paramaters.ContainsKey("fCode"))
                {
                    throw new O3AppException("【工序识别码】传参信息错误，未定义", 400);
                }
                if(TypeExtend.ToStringEx(paramaters["fCode"]).IsNullOrEmpty())
                {
                    throw new O3AppException("【工序识别码】信息为空", 400);
                }
                #endregion

                #region 系统、资源、工序识别码判断
                if (!ReportParams.IsIni)
                {
                    throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                }
                Dictionary<string,string> dicResultTemp = _iReportCheck.JudgeResourceIsUsed(TypeExtend.ToStringEx(paramaters["phoneID"]),TypeExtend.ToStringEx(paramaters["resource"])) ;
                string resourceID = dicResultTemp["resourceID"];
                // The request's reportID must equal the resource's current one, or a 500 is
                // thrown. A resource with an empty report ID therefore fails, because the request
                // value cannot be empty.
                string reportID = dicResultTemp["reportID"];

                //校验一维码是非有效
                if (!reportID.Equals(TypeExtend.ToStringEx(paramaters["reportID"])))
                {
                    throw new O3AppException("当前资源中汇报ID和系统中汇报ID不同", 500);
                }
                #endregion

                #region 获取最新数据
                string CacheName = LoginInfo.DBAias + TypeExtend.ToStringEx(paramaters["phoneID"]);  //缓存名称
                ReportData reportData;                                                             //报工数据
                if(!_cache.TryGetValue(CacheName, out reportData))
                {
                    reportData = new ReportData(TypeExtend.ToStringEx(paramaters["phoneID"]), LoginInfo.UserID, DateTime.Now);
                }
                if (!reportData.AllReport.Exists(o => o.ResourcesID.Equals(resourceID)))
                {
                    List<ProductionAct> tempLisMsg = await _iReportInfoLoad.GetReportDataFromDB(TypeExtend.ToStringEx(paramaters["phoneID"]), resourceID);
                    if (tempLisMsg == null || tempLisMsg.Count == 0)
                    {
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    reportData.AllReport.Add(tempLisMsg[0]);
                }
                //获取汇报数据
                reportMsg = reportData.AllReport.Where(o => o.ResourcesID.Equals(resourceID)).FirstOrDefault();
                if (reportMsg == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }
                // At this point reportID equals the non-empty request value, so the comparison
                // with the cached record always runs.
                if (!reportID.IsNullOrEmpty())
                {
                    if (!reportID.Equals(reportMsg.FReportID))
                    {
                        throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                    }
                }
                #endregion

                #region 一维码判断
                //判断一维码是否有效
                System.Data.DataTable dtFlow = _iReportCheck.CheckFlowCardInfo(TypeExtend.ToStringEx(paramaters["fCode"]), 1, TypeExtend.ToStringEx(paramaters["resource"]), false, null);
                #endregion
                #endregion

                #region 完工注销
                // The cancellation runs in its own APPServerContext for the login's DB alias and
                // user, inside an explicit transaction. It receives the flow card table from
                // CheckFlowCardInfo, checked with mode 1 against the resource. On failure it rolls
                // back only if a transaction is open, and rethrows to the outer catch for logging.
                using (APPServerContext appSC = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    try
                    {
                        appSC.Database.BeginTransaction();
                        await repository.AutoProcessAllCancel(appSC, dtFlow, reportMsg);
                        appSC.Database.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        if (appSC.Database.CurrentTransaction != null)
                        {
                            appSC.Database.RollbackTransaction();
                        }
                        throw ex;
                    }
                }

                #endregion

                #region 获取最新数据
                // After the commit, the resource's record is reloaded from the database so the
                // cache reflects the state after cancellation.
                reportListTempp = await _iReportInfoLoad.GetReportDataFromDB(TypeExtend.ToStringEx(paramaters["phoneID"]),resourceID);
                if (reportListTempp == null || reportListTempp.Count==0)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载",404); 
                }
                // Remove uses the same reference that was found earlier, so exactly the stale
                // record is replaced by the reloaded first one.
                reportData.AllReport.Remove(reportMsg);
                reportData.AllReport.Add(reportListTempp[0]);
                // The log entry uses the record as it was before cancellation, not the reloaded
                // one.
                await repository.ProcessLogRepository(reportMsg, "完工注销", "",TypeExtend.ToStringEx(paramaters["phoneID"]));
                #endregion

                #region 缓存处理
                // The entry is rewritten with the replaced record and a fresh 60-minute expiry.
                _cache.Remove(CacheName);                                             //移除
                _cache.Set(CacheName, reportData, TimeSpan.FromMinutes(60));          //写缓存  
                #endregion 

            }
            catch (System.Exception ex)
            {
                // If the failure came before the record was found, reportMsg here is still the
                // empty placeholder.
                await repository.ProcessLogRepository(reportMsg, "完工注销", TypeExtend.ToStringEx(ex.Message), TypeExtend.ToStringEx(paramaters["phoneID"]));
                throw ex;
            }
            // The reloaded record is returned rather than reportMsg, so the caller sees the state
            // after cancellation.
            return reportListTempp[0];
        }
        #endregion
    }
}
