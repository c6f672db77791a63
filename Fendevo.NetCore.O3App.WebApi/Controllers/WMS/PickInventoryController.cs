/*
 * Exposes warehouse picking, stock-count and barcode operations as authorized HTTP actions, each
 * forwarding its input to one of two injected services. Every action follows one pattern: it runs
 * a lambda inside the base class's TryProcess along with LoginInfo and its own action name, awaits
 * one service call, turns a Failure status into an O3AppException carrying the service's message,
 * and otherwise returns the "data" entry of the result's Data dictionary. Barcode splitting goes
 * to the barcode service; all other actions go to the pick-inventory service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 领料拣货(盘点)
    /// </summary>
    [Authorize]
    public class PickInventoryController : BaseApiController<PickInventoryController>
    {
        /// <summary>
        /// Serves every action here except SplitBarcode; being readonly, it keeps the instance
        /// injected through the constructor.
        /// </summary>
        private readonly Domain.UnitOfWork.WMS.IServices.IPickInventoryService _pickInventoryService;
        /// <summary>
        /// Called only by SplitBarcode in this controller.
        /// </summary>
        private readonly Domain.UnitOfWork.WMS.IServices.IBarcodeService _barcodeService;
        /// <summary>
        /// mapper and logger go straight to the base constructor; this class itself stores only the
        /// two services.
        /// </summary>
        public PickInventoryController(Shared.IMapper mapper, Shared.ILogger<PickInventoryController> logger, Domain.UnitOfWork.WMS.IServices.IPickInventoryService pickInventoryService, Domain.UnitOfWork.WMS.IServices.IBarcodeService barcodeService) :
             base(mapper, logger)
        {
            _pickInventoryService = pickInventoryService;
            _barcodeService = barcodeService;
        }


        /// <summary>
        /// 获取盘点明细
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> GetPickInventoryDetail([FromBody] PickInventoryParameter para)
        {
            #region
            // The last argument is the action's own name via nameof, so TryProcess receives a name
            // that follows any rename; LoginInfo and the empty string are passed the same way in
            // every action.
            return await TryProcess<LoginRequest, object>(async input =>
            {
                var res = await _pickInventoryService.GetPickInventoryDetail(para);
                // A Failure status from the service is rethrown as O3AppException built from
                // res.Message, so the error text is whatever the service reported.
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    // Data must be a Dictionary<string, object> holding a "data" key: another type
                    // throws InvalidCastException and a missing key throws KeyNotFoundException.
                    // Only the inner value is returned and the rest of the dictionary is dropped.
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(GetPickInventoryDetail)); 
            #endregion
        }

        /// <summary>
        /// 盘点扫条码和删除方法
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> BarcodeOperate([FromBody] PickInventoryBarcodeParameter para)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // The controller does not choose between scanning and removing; para is handed to
                // the service unchanged.
                var res = await _pickInventoryService.ScanOrRemoveBarcode(para);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(BarcodeOperate));
            #endregion
        }


        /// <summary>
        /// 拆条码
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> SplitBarcode([FromBody] SplitInputDto para)
        {

            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // This action uses the barcode service, yet its result is unwrapped the same way,
                // so that service's result must also carry a dictionary with a "data" key.
                var res = await _barcodeService.SplitBarcode(para);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(SplitBarcode));
            #endregion

        }

        /// <summary>
        /// 获取拣货任务列表
        /// </summary>
        /// <param name="type">0：配送任务 1：拣货任务</param>
        [HttpGet]
        public async Task<BaseResponse<object>> GetPickTaskList(string companyId, int type)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // companyId and type come from the query string and are forwarded without any
                // check here, so a type outside the documented values is left to the service to
                // handle.
                var res = await _pickInventoryService.GetPickTaskList(companyId,type);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(GetPickTaskList));
            #endregion
        }

        /// <summary>
        /// 领取拣货任务
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> TakePickTask(string companyId, string billNo)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // companyId and billNo are forwarded as received; whatever taking the task changes
                // happens inside the service call, since this method does nothing else.
                var res = await _pickInventoryService.TakePickTask(companyId,billNo);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(TakePickTask));
            #endregion
        }


        /// <summary>
        /// 根据托盘号查询超市相关货物信息
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetContainerInfo(string companyId, string containerNo)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // The container number is looked up within the given company; no other filtering
                // happens in the controller.
                var res = await _pickInventoryService.GetContainerInfo(companyId, containerNo);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(GetContainerInfo));
            #endregion
        }

        /// <summary>
        /// 配送受获取拣货要求
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> PickTaskGetInventoryInfo(string taskSubRowDetailId)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // Only the task row detail id is sent, without a company id, unlike the
                // neighbouring GET actions that pass companyId.
                var res = await _pickInventoryService.GetInventoryInfo(taskSubRowDetailId);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(PickTaskGetInventoryInfo));
            #endregion
        }

        /// <summary>
        /// 配送扫描时查询物料信息
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> PickTaskQueryBarcode(string companyId, string barcode)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // companyId and barcode are passed from the query string exactly as received.
                var res = await _pickInventoryService.QueryBarcode(companyId, barcode);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(PickTaskQueryBarcode));
            #endregion
        }


        /// <summary>
        /// 拣货配送扫描条码
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> PickTaskScanBarcode([FromBody] PickTaskScanBarcodePara para)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // The whole posted body is forwarded; a Failure status or a result without a
                // "data" entry ends the request with an exception.
                var res = await _pickInventoryService.ScanBarcode(para);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(PickTaskScanBarcode));
            #endregion
        }

        /// <summary>
        /// 拣货配送异常上报
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> PickTaskErrorReport([FromBody] PickTaskErrorReportPara para)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // The posted error report goes to the service as is; the returned "data" value is
                // passed back to the client.
                var res = await _pickInventoryService.ErrorReport(para);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(PickTaskErrorReport));
            #endregion
        }
    }
}
