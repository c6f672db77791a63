/*
 * Starts a batch of production runs for one device. The device ID and the barcode entries come
 * from a JSON object. Every entry is checked first: its team and shift are resolved, its
 * resource's report record is loaded from the cached ReportData (or from the database), duplicate
 * resources are rejected, and the barcode is checked by its type. As each entry passes, the cached
 * ProductionAct for its resource is changed in place, and an undo snapshot of it is kept. Only
 * after all entries pass are they saved inside one database transaction. Any failure replays the
 * snapshots and rethrows; success stores the ReportData in the memory cache for 60 minutes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Enums;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.IPadReport
{
    public partial class ReportProduceService
    {
        /// <summary>
        /// 【批次开工】
        /// 先校验全部条码，再在同一事务中保存开工信息，最后重置缓存
        /// </summary>
        /// <param name="paramaters">{"phoneID":"SOP10001","barCodeInfo":[{"resource":"PROCESSA03A01","barType":"1","barCode":"MSOP2206043","reportQty":"0","flowcardDetailID":"","resourceId":"","lastqty":"0","lineADD":"0","team":"WH_7","shift":"SHIFT-2","remark":null}]}</param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        async Task<string> Domain.UnitOfWork.IPadReport.IServices.IReportProduceService.ProcessStartServicesWeb(JObject paramaters)
        {
            //1、判断手机识别号和批量开工信息是否为空
            //<json>: { "phoneID":"SOP10001","barCodeInfo":[{"resource":"PROCESSA03A01","barType":"1","barCode":"MSOP2206043","reportQty":"0","flowcardDetailID":"","resourceId":"","lastqty":"0","lineADD":"0","team":"WH_7","shift":"SHIFT-2","remark":null}] }
            if (!paramaters.ContainsKey("phoneID")) throw new O3AppException("【手机ID】传参信息错误，未定义", 400); else if (paramaters["phoneID"].ToStringEx().IsNullOrEmpty()) throw new O3AppException("【手机ID】信息为空", 400);
            // A present but null or non-array barCodeInfo either fails the conversion below or
            // yields null; a null list is turned into the "empty" 400 error.
            if (!paramaters.ContainsKey("barCodeInfo")) throw new O3AppException("【批次开工】传参信息错误，未定义", 400);
            List<BatchProcessStart> barCodeInfos = paramaters["barCodeInfo"].ToObject<List<BatchProcessStart>>();
            if (barCodeInfos == null || barCodeInfos.Count == 0) throw new O3AppException("【批次开工】信息为空", 400);
            //2、判断参数是否已加载,检查内存信息，没有就新建
            if (!ReportParams.IsIni) throw new O3AppException("系统参数加载已失效,请重新登录", 500);
            // The cache key is the database alias followed directly by the phone ID; for example,
            // alias "DB1" with phone "SOP10001" gives "DB1SOP10001".
            string strCache = this.LoginInfo.DBAias + paramaters["phoneID"].ToStringEx();
            // On a cache miss, a fresh ReportData is built here; it reaches the cache only if the
            // whole batch saves, through the Set at the end.
            if (!_cache.TryGetValue(strCache, out ReportData rData)) rData = new ReportData(phoneID: paramaters["phoneID"].ToStringEx(), userID: this.LoginInfo.UserID, DateTime.Now);
            //3、循环开工信息
            using APPServerContext entity = new APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID);
            // This value is never changed; it is the only value returned, and every failure path
            // leaves by an exception instead.
            string flag = "批次开工成功";
            // Holds one restore action per validated entry, newest first, so replaying the list in
            // order undoes the changes in reverse.
            List<Action> _undo = new List<Action>();

            foreach (BatchProcessStart processStart in barCodeInfos)
            {
                // This starts as an empty act so that the failure log below has an object even
                // when validation fails before the resource's act is found.
                ProductionAct _productionAct = new ProductionAct();
                try
                {
                    if (processStart.barCode.IsNullOrEmpty()) throw new O3AppException($"资源【{processStart.resource}】：【扫描条码】信息为空", 400);
                    decimal _parLotQty = 0;
                    string _flowDetailID = string.Empty;
                    List<Basic> _basicCache = null;
                    // The returned dictionary must contain "resourceID", "reportID" and
                    // "standPro"; a missing key throws KeyNotFoundException, which takes the same
                    // undo-and-rethrow path.
                    Dictionary<string, string> dicDatas = this._iReportCheck.JudgeResourceIsUsed(paramaters["phoneID"].ToStringEx(), processStart.resource);
                    string _resourceID = dicDatas["resourceID"], _reportID = dicDatas["reportID"];
                    //1、查找资源对应的班组班次
                    Basic _team = null;
                    if (!processStart.team.IsNullOrEmpty())
                    {
                        _cache.TryGetValue(this.LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_PRD_SHIFTGROUP, out _basicCache);
                        if (_basicCache == null) _basicCache = new List<Basic>();
                        // The cached list is queried only when it lacks this team number; the
                        // queried list is used for this entry alone and is not written back to the
                        // cache.
                        if (!(_basicCache.Count > 0 && _basicCache.Exists(t => t.FNO == processStart.team)))
                        {
                            _basicCache = await this._iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "8" }, { "basicNO", processStart.team } });
                        }
                        if (!(_basicCache.Count > 0 && _basicCache.Exists(t => t.FNO == processStart.team))) throw new O3AppException($"资源【{processStart.resource}】：班组信息【{processStart.team}】未找到", 404); else _team = _basicCache.First(t => t.FNO == processStart.team);
                    }
                    Basic _shift = null;
                    if (!processStart.shift.IsNullOrEmpty())
                    {
                        // This reuses the same local list variable as the team lookup; the shift
                        // check below works on whatever this lookup or query leaves in it.
                        _cache.TryGetValue(this.LoginInfo.DBAias + Domain.Enums.ReportCodes.BasicTableName.T_ENG_SHIFTSLICE, out _basicCache);
                        if (_basicCache == null) _basicCache = new List<Basic>();
                        if (!(_basicCache.Count > 0 && _basicCache.Exists(t => t.FNO == processStart.shift)))
                        {
                            _basicCache = await this._iSysConfigData.QueryALLResource(new Dictionary<string, string>() { { "basicType", "9" }, { "basicNO", processStart.shift } });
                        }
                        if (!(_basicCache.Count > 0 && _basicCache.Exists(t => t.FNO == processStart.shift))) throw new O3AppException($"资源【{processStart.resource}】：班次信息【{processStart.shift}】未找到", 404); else _shift = _basicCache.First(t => t.FNO == processStart.shift);
                    }
                    //2、生产开工信息
                    //(1)校验资源是否正确
                    if (!(rData.AllReport.Exists(c => c.ResourcesID == _resourceID)))
                    {
                        // The first record returned is appended to the cached report list, so
                        // later entries and later batches on this resource find it without a
                        // database call.
                        var re1 = await this._iReportInfoLoad.GetReportDataFromDB(paramaters["phoneID"].ToStringEx(), _resourceID);
                        if (re1 == null || re1.Count == 0)
                        {
                            throw new O3AppException($"当前资源【{processStart.resource}】汇报信息未找到，请重新加载", 404);
                        }
                        else
                        {
                            rData.AllReport.Add(re1[0]);
                        }
                    }
                    _productionAct = rData.AllReport.FirstOrDefault(c => c.ResourcesID == _resourceID);
                    if (_productionAct == null)
                    {
                        throw new O3AppException($"当前资源【{processStart.resource}】汇报信息未找到，请重新加载", 404);
                    }
                    else
                    {
                        // An empty reportID skips this comparison; otherwise it must match the
                        // cached record's FReportID.
                        if (!_reportID.IsNullOrEmpty())
                        {
                            if (!_reportID.Equals(_productionAct.FReportID)) throw new O3AppException($"资源【{processStart.resource}】中汇报ID和缓存中汇报ID不同", 400);
                        }
                    }
                    // Only entries before this one are scanned, and each of them already had
                    // resourceId overwritten with its resolved ID further down, so the second
                    // entry naming the same resource is rejected.
                    if (barCodeInfos.TakeWhile(p => p != processStart).Any(p => _resourceID.Equals(p.resourceId))) throw new O3AppException($"资源【{processStart.resource}】在本批次中重复", 400);
                    //(2)根据条码类型判断条码信息
                    switch (Convert.ToInt32(processStart.barType))
                    {
                        case 1: _parLotQty = this._iReportCheck.CheckFcode(processStart.barCode, processStart.resource); break;
                        case 2: _flowDetailID = this._iReportCheck.CheckSNAndReturnFlowDetailId(_resourceID, processStart.barCode, 1, processStart.resource); _parLotQty = 1; break;
                        case 3: _flowDetailID = this._iReportCheck.CheckTCAndReturnFlowDetailId(_resourceID, processStart.barCode, 1, processStart.resource, out _parLotQty); break;
                        case 4: _flowDetailID = this._iReportCheck.CheckWIPAndReturnFlowDetailId(_resourceID, processStart.barCode, _productionAct, out _parLotQty); break;
                        default: throw new O3AppException($"资源【{processStart.resource}】：当前条码对应的开工模式未定义", 400);
                    }
                    //(3)1使用中、该条码是否可用， flowcardID="", flowcardDetailID=""  特殊的开工模式无效
                    if (_flowDetailID.IsNullOrEmpty())
                    {
                        // Without a flow detail ID, usability is checked in mode 1 against the raw
                        // barcode; otherwise it is checked in mode 2 against the flow detail ID.
                        this._iReportCheck.CanResourceUse(1, processStart.barCode, _resourceID, processStart.resource);
                    }
                    else
                    {
                        this._iReportCheck.CanResourceUse(2, _flowDetailID, _resourceID, processStart.resource);
                    }
                    //(4)赋值
                    // A failed batch puts the cached act back as it was, also what the save wrote on it.
                    ProductionAct _act = _productionAct; string _prev = JsonConvert.SerializeObject(_act);
                    // The snapshot is taken before any field below changes. Replace handling makes
                    // PopulateObject swap in new collections instead of appending to the existing
                    // ones.
                    _undo.Insert(0, () => JsonConvert.PopulateObject(_prev, _act, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }));
                    _productionAct.ReportStartTimeLength = 0;

                    _productionAct.FInputBarType = processStart.barType.ToInt();
                    _productionAct.FInputBarCode = processStart.barCode;
                    _productionAct.TeamID = _team != null ? _team.FID : "";
                    _productionAct.TeamNO = _team != null ? _team.FNO : "";
                    _productionAct.TeamName = _team != null ? _team.FNAME : "";
                    _productionAct.ShiftID = _shift != null ? _shift.FID : "";
                    _productionAct.ShiftNO = _shift != null ? _shift.FNO : "";
                    _productionAct.ShiftName = _shift != null ? _shift.FNAME : "";
                    // A standPro value that is not numeric throws here, after the undo action has
                    // been registered, so the act is still restored.
                    _productionAct.StandPro = Convert.ToDecimal(dicDatas["standPro"]);

                    // These values are written back onto the input entry because the save loop
                    // finds the act by resourceId and passes the entry on to the repository.
                    processStart.reportQty = _parLotQty;
                    processStart.flowcardDetailID = _flowDetailID;
                    processStart.resourceId = _resourceID;
                    //处理日志记录
                    await ((Domain.UnitOfWork.IPadReport.IRepositories.IReportProduceRepository)this.repository).ProcessLogRepository(_productionAct, $"批量开工：条码{processStart.barCode}开工校验", "", paramaters["phoneID"].ToStringEx());
                }
                catch (Exception ex)
                {
                    // This log call runs before the undo replay, so it records the act with the
                    // changes made so far.
                    await ((Domain.UnitOfWork.IPadReport.IRepositories.IReportProduceRepository)this.repository).ProcessLogRepository(_productionAct, $"批量开工：条码{processStart.barCode}开工校验", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                    foreach (Action _u in _undo) _u();
                    throw ex;
                }
            }

            //开始保存数据
            try
            {
                // The transaction is opened only after every entry has passed validation, so a bad
                // entry never starts any database work.
                entity.Database.BeginTransaction();
                foreach (BatchProcessStart processStart in barCodeInfos)
                {
                    ProductionAct _productionAct = rData.AllReport.FirstOrDefault(c => c.ResourcesID == processStart.resourceId);
                    try
                    {
                        // The success log below is given the context, so it is part of the
                        // transaction, while the failure log after a rollback is written without
                        // it.
                        await ((Domain.UnitOfWork.IPadReport.IRepositories.IReportProduceRepository)this.repository).ProcessStartWebRepository(entity, processStart, _productionAct, paramaters["phoneID"].ToStringEx());
                        //处理日志记录
                        await ((Domain.UnitOfWork.IPadReport.IRepositories.IReportProduceRepository)this.repository).ProcessLogRepository(_productionAct, $"批量开工：条码{processStart.barCode}开工", "", paramaters["phoneID"].ToStringEx(), entity);
                    }
                    catch (Exception ex)
                    {
                        // The rollback happens here before the failure is logged, and the
                        // exception is then rethrown to the outer catch. That catch runs the undo
                        // list and finds no open transaction left.
                        if (entity.Database.CurrentTransaction != null)
                        {
                            entity.Database.RollbackTransaction();
                        }
                        await ((Domain.UnitOfWork.IPadReport.IRepositories.IReportProduceRepository)this.repository).ProcessLogRepository(_productionAct, $"批量开工：条码{processStart.barCode}开工", ex.Message.ToStringEx(), paramaters["phoneID"].ToStringEx());
                        throw ex;
                    }
                }
                // Committing here makes all entries in the batch take effect together.
                entity.Database.CommitTransaction();
            }
            catch (Exception ex)
            {
                // This restores the cached acts both after a save failure and after a failure
                // during the commit itself.
                foreach (Action _u in _undo) _u();
                if (entity.Database.CurrentTransaction != null)
                {
                    entity.Database.RollbackTransaction();
                }
                throw ex;
            }

            //重置缓存信息
            _cache.Remove(strCache);
            // The ReportData is re-inserted with a 60-minute expiration measured from now. This
            // includes any report records that were loaded from the database during validation.
            _cache.Set<ReportData>(strCache, rData, TimeSpan.FromMinutes(60));

            return flag;
        }
    }
}
