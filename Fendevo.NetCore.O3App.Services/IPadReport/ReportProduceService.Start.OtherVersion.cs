/*
 * Starts production work on a reporting resource from a handheld device, either for one scanned
 * barcode or for a list of them. Both methods resolve the resource through
 * _iReportCheck.JudgeResourceIsUsed and find the device's report row (ProductionAct) inside a
 * ReportData cached under DB alias plus phone ID, loading it from the database when it is absent.
 * They then resolve optional team and shift codes from cache or _iSysConfigData and fill the row's
 * start fields. The save runs through repository.ProcessStartRepository inside a transaction,
 * followed by a log entry and a 60-minute re-cache of the ReportData. The single start rethrows
 * any failure after logging it, while the batch start restores the cached row, logs the failed
 * item and continues with the next one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.O3SyncBase;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    /// <summary>
    /// 汇报--生产汇报接口
    /// </summary>
    public partial class ReportProduceService : ServiceBase<BaseEntity, IReportProduceRepository>, IReportProduceService
    {

        /// <summary>
        ///  汇报报工开工作业
        /// </summary>
        /// <param name="paramaters">
        /// phonID:"手机唯一标识",
        /// resource:"资源编码",
        /// team:"班组编码",
        /// shift:"班次编码",
        /// barType:"条码类型",
        /// barCode:"条码",
        /// FCode:"不良代码",
        /// FRemark:"备注"
        /// </param>
        /// <returns></returns>
        public async Task<ProductionAct> ProcessStart(JObject paramaters)
        {
            // Starts as an empty row so the outer catch can still read FInputBarCode when a check
            // fails before the cached row is found. On success it is replaced by the row held in
            // rData.AllReport, so every edit below also changes the cached object.
            ProductionAct data = new ProductionAct();
            try
            {
                //初始化传参

                if (!paramaters.ContainsKey("phoneID"))
                    throw new O3AppException("【手机ID】传参信息错误，未定义", 400);
                // A missing key and a blank value are reported separately, both as 400.
                if (TypeExtend.ToStringEx(paramaters["phoneID"]).IsNullOrEmpty())
                    throw new O3AppException("【手机ID】信息为空", 400);

                if (!paramaters.ContainsKey("resource"))
                    throw new O3AppException("【资源】传参信息错误，未定义", 400);
                if (TypeExtend.ToStringEx(paramaters["resource"]).IsNullOrEmpty())
                    throw new O3AppException("【资源】信息为空", 400);
                // Team and shift keys must exist but may be empty. An empty value skips the lookup
                // below and leaves the row's team or shift fields as empty strings.
                string teamNO = "";
                string shiftNO = "";
                if (!paramaters.ContainsKey("team"))
                    throw new O3AppException("【班组】传参信息错误，未定义", 400);
                teamNO = TypeExtend.ToStringEx(paramaters["team"]);
                if (!paramaters.ContainsKey("shift"))
                    throw new O3AppException("【班次】传参信息错误，未定义", 400);
                shiftNO = TypeExtend.ToStringEx(paramaters["shift"]);
                // Only the presence of barType is required here; its value is checked by the
                // switch further down, which rejects anything but 1 to 4.
                if (!paramaters.ContainsKey("barType"))
                    throw new O3AppException("【条码类型】传参信息错误，未定义", 400);
                if (!paramaters.ContainsKey("barCode"))
                    throw new O3AppException("【扫描条码】传参信息错误，未定义", 400);
                if (TypeExtend.ToStringEx(paramaters["barCode"]).IsNullOrEmpty())
                    throw new O3AppException("【扫描条码】信息为空", 400);

                // FlowCardDetailID stays empty unless barType 2, 3 or 4 sets it, and an empty
                // value selects mode 1 of CanResourceUse below.
                decimal okQty = 0;
                string FlowCardDetailID = "";
                string FReportID = "";

                List<Basic> listTeam = null;
                List<Basic> listShift = null;

                // Reporting parameters must be loaded before any check runs, otherwise the user is
                // told to log in again with a 500. The reData returned next must contain
                // resourceID, reportID and standPro, since the dictionary indexer throws on a
                // missing key.
                if (!ReportParams.IsIni) throw new O3AppException("系统参数加载已失效,请重新登录", 500);

                //根据当前资源判断当前操作人可以操作
                //的资源返回对应的资源编码和标准产能
                Dictionary<string, string> reData = _iReportCheck.JudgeResourceIsUsed(
                    TypeExtend.ToStringEx(paramaters["phoneID"]),
                    TypeExtend.ToStringEx(paramaters["resource"]));

                //设置当前资源的ID
                string resourceID = reData["resourceID"];
                //更新FReportID
                FReportID = reData["reportID"];

                Basic team = null;

                // Lookup order is the cached list under DB alias plus the enum name, then a
                // database query filtered by basic type and code when the cache is empty or lacks
                // the code. Matching trims FNO but not teamNO, so a stored "T01  " matches the
                // input "T01", while the input "T01 " matches nothing.
                if (!teamNO.IsNullOrEmpty())
                {
                    //遍历班组数据看看有没有这个班组
                    _cache.TryGetValue(LoginInfo.DBAias + ReportCodes.BasicTableName.TeamNO.ToString(), out listTeam);
                    // TryGetValue leaves the out value null on a miss; an empty list makes the
                    // next test go to the database.
                    if (listTeam == null) listTeam = new List<Basic>();
                    if (listTeam.Count <= 0 || !listTeam.Exists(m => m.FNO.Trim().Equals(teamNO)))
                    {
                        //这里可能是没有其他人点开过班组参数，
                        //所以这里有可能缓存里面没有，
                        //如果没有就查询一遍
                        listTeam = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>()
                       {{"basicType",((int)ReportCodes.BasicTableName.TeamNO).ToString()},
                            {"basicNO",teamNO}});
                    }

                    // Repeating the test covers the query result; a code still not found ends the
                    // call with 404, which the outer catch logs.
                    if (listTeam.Count <= 0 || !listTeam.Exists(m => m.FNO.Trim().Equals(teamNO)))
                        throw new O3AppException("班组信息【" + teamNO + "】未找到", 404);

                    //获取
                    team = listTeam.First(m => m.FNO.Trim().Equals(teamNO));
                }

                Basic shift = null;
                // Same cache-then-database lookup as for the team, using the shift basic type.
                if (!shiftNO.IsNullOrEmpty())
                {
                    _cache.TryGetValue(LoginInfo.DBAias + ReportCodes.BasicTableName.ShiftNO.ToString(), out listShift);
                    if (listShift == null) listShift = new List<Basic>();
                    if (listShift.Count <= 0 || !listShift.Exists(m => m.FNO.Trim().Equals(shiftNO)))
                    {
                        //这里可能是没有其他人点开过班次参数，
                        //所以这里有可能缓存里面没有，
                        //如果没有就查询一遍
                        listShift = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>()
                       {{"basicType",((int)ReportCodes.BasicTableName.ShiftNO).ToString()},
                            {"basicNO",shiftNO}});
                    }

                    // Not found after the query gives 404.
                    if (listShift.Count <= 0 || !listShift.Exists(m => m.FNO.Trim().Equals(shiftNO)))
                        throw new O3AppException("班次信息【" + shiftNO + "】未找到", 404);

                    //获取
                    shift = listShift.First(m => m.FNO.Trim().Equals(shiftNO));

                }

                //先判断缓存中当前资源的汇报数据
                string key = LoginInfo.DBAias + TypeExtend.ToStringEx(paramaters["phoneID"]);

                // Each device in each database keeps its own ReportData, which holds one row per
                // resource.
                ReportData rData;
                // A miss builds an empty ReportData for this phone and user; it only reaches the
                // cache after a successful save.
                if (!_cache.TryGetValue(key, out rData))
                {
                    //重新初始化
                    rData = new ReportData(TypeExtend.ToStringEx(paramaters["phoneID"]), LoginInfo.UserID, DateTime.Now);
                }

                //不存在的话就从数据库中查询出来
                if (!rData.AllReport.Exists(m => m.FResourceID.Equals(resourceID)))
                {
                    //加载汇报数据
                    List<ProductionAct> rep = await _iReportInfoLoad.GetReportDataFromDB(TypeExtend.ToStringEx(paramaters["phoneID"])
                        , resourceID);
                    // Only the first returned row is kept. No row means there is no report data to
                    // start against, which gives 404.
                    if (rep == null || rep.Count == 0)
                    {
                        //数据库中为未查询到
                        throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                    }
                    rData.AllReport.Add(rep[0]);
                    rep = null;
                }

                // Reading the row back from the list works whether it was already cached or has
                // just been added.
                data = rData.AllReport.FirstOrDefault(m => m.FResourceID.Equals(resourceID));
                if (data == null)
                {
                    throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                }

                // An empty reportID from JudgeResourceIsUsed skips this check. A non-empty one
                // must equal the row's FReportID exactly, otherwise the start is refused with 400.
                if (!FReportID.IsNullOrEmpty())
                {
                    //如果缓存里面标记了汇报ID，那么从这个里面取出的就必须
                    //和缓存中的汇报ID一致
                    if (!FReportID.Equals(data.FReportID))
                    {
                        throw new O3AppException("资源中汇报ID和缓存中汇报ID不同", 400);
                    }
                }



                // The barcode type chooses which check runs and how okQty and FlowCardDetailID are
                // set; each check throws on a code it does not accept.
                switch (Convert.ToInt32(paramaters["barType"]))
                {
                    // Type 1 leaves FlowCardDetailID empty, so the resource check below uses mode
                    // 1 with the raw barcode.
                    case 1:
                        //条码
                        //包括三种条码：检验条码
                        // 在制品条码、工单条码
                        okQty = _iReportCheck.CheckFcode(TypeExtend.ToStringEx(paramaters["barCode"])
                            , TypeExtend.ToStringEx(paramaters["resource"]));
                        break;
                    // Type 2 counts a serial number as exactly one piece.
                    case 2:
                        //序列号
                        FlowCardDetailID = _iReportCheck.CheckSNAndReturnFlowDetailId(resourceID
                            , TypeExtend.ToStringEx(paramaters["barCode"])
                            , 1
                            , TypeExtend.ToStringEx(paramaters["resource"]));
                        okQty = 1;
                        break;
                    // Type 3 receives its quantity through the out parameter.
                    case 3:
                        //投料码
                        FlowCardDetailID = _iReportCheck.CheckTCAndReturnFlowDetailId(resourceID
                            , TypeExtend.ToStringEx(paramaters["barCode"])
                            , 1
                            , TypeExtend.ToStringEx(paramaters["resource"])
                            , out okQty);
                        break;
                    // Type 4 also hands the report row to the check, and the quantity comes back
                    // through out.
                    case 4:
                        //在制品条码
                        FlowCardDetailID = _iReportCheck.CheckWIPAndReturnFlowDetailId(resourceID
                            , TypeExtend.ToStringEx(paramaters["barCode"])
                            , data
                            , out okQty);
                        break;
                    // Any other value, such as 0 or 5, is rejected with 400.
                    default:
                        throw new O3AppException("当前条码对应的开工模式未定义", 400);
                }

                //判断当前的资源时候可以开工
                if (FlowCardDetailID.IsNullOrEmpty())
                {
                    // Mode 1 checks the resource against the scanned barcode itself.
                    _iReportCheck.CanResourceUse(1, TypeExtend.ToStringEx(paramaters["barCode"])
                        , resourceID
                        , TypeExtend.ToStringEx(paramaters["resource"]));
                }
                else
                {
                    // Mode 2 checks it against the flow card detail ID returned by the barcode
                    // check.
                    _iReportCheck.CanResourceUse(2, FlowCardDetailID
                        , resourceID
                        , TypeExtend.ToStringEx(paramaters["resource"]));
                }

                //经过上面的判断，当前产品时可以开工的
                //所以初始化赋值，后面压硬盘的时候好传参
                data.ReportStartTimeLength = 0L;
                // These start fields travel with the parameters to ProcessStartRepository, and
                // ReportStartTimeLength has just been reset to 0.
                data.FInputBarType = TypeExtend.ToInt(paramaters["barType"]);
                data.FInputBarCode = TypeExtend.ToStringEx(paramaters["barCode"]);
                // When no team was given, its ID, number and name are stored as empty strings, and
                // the shift fields follow the same rule.
                data.TeamID = team != null ? team.FID : "";
                data.TeamNO = team != null ? team.FNO : "";
                data.TeamName = team != null ? team.FNAME : "";
                data.ShiftID = shift != null ? shift.FID : "";
                data.ShiftNO = shift != null ? shift.FNO : "";
                data.ShiftName = shift != null ? shift.FNAME : "";
                // standPro arrives as text, so "12.5" becomes 12.5m. Convert.ToDecimal gives 0 for
                // null and throws FormatException for non-numeric text.
                data.StandPro = Convert.ToDecimal(reData["standPro"]);
                // JObject.Add throws when the property already exists, so the caller must not send
                // reportQty or flowcardDetailID. The computed quantity and detail ID reach
                // ProcessStartRepository inside this same JObject.
                paramaters.Add("reportQty", okQty.ToString());
                paramaters.Add("flowcardDetailID", FlowCardDetailID);




                // A new context per call, disposed by the using block.
                using (APPServerContext context = new APPServerContext(LoginInfo.DBAias
                , LoginInfo.UserID))
                {
                    try
                    {
                        // Only the save runs inside the transaction. The log write and cache
                        // refresh come after the commit, so a failure in them cannot undo the
                        // committed start.
                        context.Database.BeginTransaction();
                        await repository.ProcessStartRepository(context, paramaters, data);
                        //提交事务
                        context.Database.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        // Rollback only happens when a transaction is open; if BeginTransaction
                        // itself threw, there is none.
                        if (context.Database.CurrentTransaction != null)
                        {
                            //回滚事务
                            context.Database.RollbackTransaction();
                        }
                        // Passed on to the outer catch, which logs the message.
                        throw ex;
                    }

                    //写报工记录表
                    await repository.ProcessLogRepository(data, "条码" + data.FInputBarCode
                        + "开工"
                        , ""
                        , TypeExtend.ToStringEx(paramaters["phoneID"]));

                    //更新缓存数据
                    _cache.Remove(key);
                    // Remove then Set replaces the entry with rData, which holds the updated row.
                    // The 60 minutes are counted from this save.
                    _cache.Set(key, rData, TimeSpan.FromMinutes(60));

                }
            }
            catch (Exception ex)
            {
                // The failure log may use the empty placeholder row, in which case the text
                // carries no barcode. The exception is then rethrown so the caller sees it.
                await repository.ProcessLogRepository(data, "条码" + data.FInputBarCode
                    + "开工"
                    , TypeExtend.ToStringEx(ex.Message)
                    , TypeExtend.ToStringEx(paramaters["phoneID"]));
                throw ex;
            }

            // Returns the cached row with its start fields filled.
            return data;
        }

        /// <summary>
        /// 批量开工
        /// </summary>
        /// <param name="phonID">实施人的手机唯一标识号</param>
        /// <param name="resource">资源编码</param>
        /// <param name="team">班组编码，当前操作员的班组编码</param>
        /// <param name="shift">班次编码，当前操作员的班次编码</param>
        /// <param name="batchs">扫描的汇报条码列表</param>
        /// <returns></returns>
        public async Task<string> ProcessBatchStart(JObject paramaters)
        {
            // Declared outside the try so that the catch and finally blocks can reach them;
            // context is disposed in finally whatever happens.
            List<BatchProcessStart> batchs = null;
            string key = "";
            ReportData rData = null;
            Dictionary<string, string> reData = null;
            APPServerContext context = null;
            string resourceID = null;
            try
            {
                //初始化传参
                if (!paramaters.ContainsKey("batchs"))
                    throw new O3AppException("【批量条码】传参信息错误，未定义", 400);
                // Each deserialized BatchProcessStart carries its own resource, barcode, type,
                // team, shift, quantity, time and user.
                batchs = TypeExtend.ToJson<List<BatchProcessStart>>(paramaters["batchs"]);

                // An empty list passes this test, the loop runs zero times and the completion
                // message is still returned.
                if (batchs == null) throw new O3AppException("【批量条码】传参为空", 400);
                string DBAlias = LoginInfo.DBAias;
                if (!ReportParams.IsIni) throw new O3AppException("系统参数加载已失效,请重新登录", 500);
                //先判断缓存中当前资源的汇报数据
                key = LoginInfo.DBAias + TypeExtend.ToStringEx(paramaters["phoneID"]);
                //存储报工信息的实体
                if (!_cache.TryGetValue(key, out rData))
                {
                    //重新初始化
                    rData = new ReportData(TypeExtend.ToStringEx(paramaters["phoneID"]), LoginInfo.UserID, DateTime.Now);
                }
                // One context is shared by all items, and each item that reaches the save opens
                // and commits or rolls back its own transaction on it. Earlier successful items
                // therefore stay committed when a later one fails.
                context = new APPServerContext(DBAlias, LoginInfo.UserID);
                // Item errors are caught inside the loop, so one bad item does not stop the rest.
                // Only errors raised before the loop or by the item failure log reach the outer
                // catch.
                foreach (var item in batchs)
                {
                    // undo stays null until the row is snapshotted, so a failure before that point
                    // has nothing to restore.
                    Action undo = null;
                    try
                    {
                        // Items may name different resources, so the resource is resolved again
                        // for each one.
                        if (item.resource.IsNullOrEmpty())
                            throw new O3AppException("该数据【资源】不存在,批量报工失败", 400);

                        reData = _iReportCheck.JudgeResourceIsUsed(
                            TypeExtend.ToStringEx(paramaters["phoneID"]),
                            item.resource);

                        //设置当前资源的ID
                        resourceID = reData["resourceID"];
                        //更新FReportID
                        var FReportID = reData["reportID"];

                        //不存在的话就从数据库中查询出来
                        if (!rData.AllReport.Exists(m => m.FResourceID.Equals(resourceID)))
                        {
                            //加载汇报数据
                            List<ProductionAct> rep = await _iReportInfoLoad.GetReportDataFromDB(TypeExtend.ToStringEx(paramaters["phoneID"])
                                , resourceID);
                            // Same rule as the single start: only the first row is kept, and no
                            // row gives 404.
                            if (rep == null || rep.Count == 0)
                            {
                                //数据库中为未查询到
                                throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                            }
                            rData.AllReport.Add(rep[0]);
                            rep = null;
                        }


                        ProductionAct data = rData.AllReport.FirstOrDefault(m => m.FResourceID.Equals(resourceID));
                        if (data == null)
                        {
                            throw new O3AppException("当前资源汇报信息未找到，请重新加载", 404);
                        }

                        // Same report ID rule as the single start, with both IDs and the resource
                        // number in the message.
                        if (!FReportID.IsNullOrEmpty())
                        {
                            //如果缓存里面标记了汇报ID，那么从这个里面取出的就必须
                            //和缓存中的汇报ID一致
                            if (!FReportID.Equals(data.FReportID))
                            {
                                throw new O3AppException("当前资源中：【" + data.FResourceNO + "】当前汇报ID：【" + data.FReportID +
                                    "】缓存中汇报ID：【" + FReportID + "】不同", 400);
                            }
                        }
                        // A locked row is refused before anything is changed on it.
                        if (data.IsLock)
                        {
                            //自从从iPad段传过来汇报数据，到现在提交到数据库之前，有其他人把当前资源禁用或者加锁
                            throw new O3AppException("当前资源：" + data.FResourceName + "已经禁用，开工失败", 400);
                        }


                        //修改报告ID为本批次相关条码
                        // A failed item puts the cached row back as it was, also what the save wrote on it.
                        string prev = JsonConvert.SerializeObject(data);
                        // ObjectCreationHandling.Replace makes PopulateObject build fresh lists
                        // and nested objects from the snapshot instead of adding to the existing
                        // ones. For example, a list that had 2 entries when snapshotted and 3
                        // after the save comes back with 2, not 5.
                        undo = () => JsonConvert.PopulateObject(prev, data, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                        // After the check above, this changes the row only when reportID is empty,
                        // in which case FReportID becomes an empty string.
                        data.FReportID = FReportID;

                        //开工相关内容
                        paramaters["resource"] = item.resource;
                        // The indexer replaces existing values, unlike Add, so each pass leaves
                        // only the current item's values in the shared JObject.
                        paramaters["barCode"] = item.barCode;
                        paramaters["barType"] = item.barType;
                        paramaters["team"] = item.team;
                        paramaters["shift"] = item.shift;
                        // The quantity is stored as text.
                        paramaters["reportQty"] = item.reportQty.ToString();
                        paramaters["reportTime"] = item.reportTime;
                        paramaters["reportuser"] = item.reportuser;

                        //验证条码数据 
                        paramaters = this._iReportCheck.BatchCheckCodeValidate(resourceID, paramaters);

                        //初始化data开工相关参数
                        Basic team = null;
                        // From here on, paramaters is the JObject returned by
                        // BatchCheckCodeValidate, and later items overwrite that object. The team
                        // lookup mirrors the single start, except that the cache key is DB alias
                        // plus the numeric basic type.
                        if (!item.team.IsNullOrEmpty())
                        {
                            //遍历班组数据看看有没有这个班组
                            _cache.TryGetValue(DBAlias + ((int)ReportCodes.BasicTableName.TeamNO).ToString(), out List<Basic> listTeam);
                            if (listTeam == null) listTeam = new List<Basic>();
                            if (listTeam.Count <= 0 || !listTeam.Exists(m => m.FNO.Trim().Equals(item.team)))
                            {
                                //这里可能是没有其他人点开过班组参数，
                                //所以这里有可能缓存里面没有，
                                //如果没有就查询一遍
                                listTeam = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>()
                               {{"basicType",((int)ReportCodes.BasicTableName.TeamNO).ToString()},
                            {"basicNO",item.team}});
                            }

                            if (listTeam.Count <= 0 || !listTeam.Exists(m => m.FNO.Trim().Equals(item.team)))
                                throw new O3AppException("班组信息【" + item.team + "】未找到", 404);

                            //获取
                            team = listTeam.First(m => m.FNO.Trim().Equals(item.team));
                        }



                        Basic shift = null;
                        if (!item.shift.IsNullOrEmpty())
                        {
                            // Shift lookup follows the same numeric-key rule as the team.
                            _cache.TryGetValue(DBAlias + ((int)ReportCodes.BasicTableName.ShiftNO).ToString(), out List<Basic> listShift);
                            if (listShift == null) listShift = new List<Basic>();
                            if (listShift.Count <= 0 || !listShift.Exists(m => m.FNO.Trim().Equals(item.shift)))
                            {
                                //这里可能是没有其他人点开过班次参数，
                                //所以这里有可能缓存里面没有，
                                //如果没有就查询一遍
                                listShift = await _iSysConfigData.QueryALLResource(new Dictionary<string, string>()
                               {{"basicType",((int)ReportCodes.BasicTableName.ShiftNO).ToString()},
                            {"basicNO",item.shift}});
                            }

                            if (listShift.Count <= 0 || !listShift.Exists(m => m.FNO.Trim().Equals(item.shift)))
                                throw new O3AppException("班次信息【" + item.shift + "】未找到", 404);

                            //获取
                            shift = listShift.First(m => m.FNO.Trim().Equals(item.shift));
                        }
                        // Same start fields as the single start, but the barcode type and code
                        // come straight from the item.
                        data.ReportStartTimeLength = 0L;
                        data.FInputBarType = item.barType;
                        data.FInputBarCode = item.barCode;
                        data.TeamID = team != null ? team.FID : "";
                        data.TeamNO = team != null ? team.FNO : "";
                        data.TeamName = team != null ? team.FNAME : "";
                        data.ShiftID = shift != null ? shift.FID : "";
                        data.ShiftNO = shift != null ? shift.FNO : "";
                        data.ShiftName = shift != null ? shift.FNAME : "";
                        data.StandPro = Convert.ToDecimal(reData["standPro"]);

                        //开工相关数据
                        paramaters["phoneID"] = (TypeExtend.ToStringEx(paramaters["phoneID"]));

                        try
                        {
                            //新开启一个事务，每次循环线事务开启，循环加入数据库集合中，保存数据,如果出问题，回滚事务，抛出报错信息，并将报错和错误信息记录到数据库中
                            if (context == null) context = new APPServerContext(DBAlias, LoginInfo.UserID);
                            // A transaction is opened for each item.
                            context.Database.BeginTransaction();

                            // The save runs only when repository is an IReportProduceRepository;
                            // otherwise the transaction commits with nothing written.
                            if ((repository as IReportProduceRepository) != null)
                                await (repository as IReportProduceRepository).ProcessStartRepository(context, paramaters, data);
                            //提交事务
                            context.Database.CommitTransaction();
                            // After the commit the row matches the database, so a later failure in
                            // logging or caching must not roll it back.
                            undo = null;
                        }
                        catch (Exception ex)
                        {
                            // Rollback only while a transaction is open.
                            if (context.Database.CurrentTransaction != null)
                            {
                                //回滚事务
                                context.Database.RollbackTransaction();
                            }
                            // Passed on to the item catch, which restores the row.
                            throw ex;
                        }
                        //写报工记录表
                        if ((repository as IReportProduceRepository) != null)

                            await (repository as IReportProduceRepository).ProcessLogRepository(data, "条码" + data.FInputBarCode
                            + "开工"
                            , ""
                             , TypeExtend.ToStringEx(paramaters["phoneID"]), null);

                        //更新缓存数据
                        _cache.Remove(key);
                        // The cache is refreshed after each successful item, so rows saved earlier
                        // stay cached even when later items fail.
                        _cache.Set(key, rData, TimeSpan.FromMinutes(60));

                    }
                    catch (Exception ex)
                    {
                        // The row is restored first, then the failure is logged with a null row
                        // and the item's barcode.
                        undo?.Invoke();
                        if ((repository as IReportProduceRepository) != null)
                            await (repository as IReportProduceRepository).ProcessLogRepository(null, "条码" + item.barCode
                            + "开工"
                            , TypeExtend.ToStringEx(ex.Message)
                              , TypeExtend.ToStringEx(paramaters["phoneID"]), null);

                        // Moves on to the next item.
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // The log for a failure outside the loop carries an empty text and only the
                // message.
                if ((repository as IReportProduceRepository) != null)
                    await (repository as IReportProduceRepository).ProcessLogRepository(null, ""
                    , TypeExtend.ToStringEx(ex.Message)
                    , TypeExtend.ToStringEx(paramaters["phoneID"]), null);
                // Rethrown to the caller after logging.
                throw ex;
            }
            finally
            {
                // The shared context is released whether the batch ends normally or by an
                // exception.
                context?.Dispose();
            }
            // Same message however many items failed; failed items appear only in the report log.
            return "批量开工完毕，未开工的条码，请查看报工记录，重新进行开工";
        }
    }

}
