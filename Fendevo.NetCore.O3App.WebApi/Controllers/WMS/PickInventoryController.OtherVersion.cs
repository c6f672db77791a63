/*
 * Serves the picking workflow over two injected services: IPickInventoryService for bill details,
 * pick tasks, containers, inventory, barcode scans and error reports, and IBarcodeService for
 * splitting a barcode. Every action awaits one service call inside the base TryProcess with
 * LoginInfo. A null or zero-Status reply becomes an O3AppException carrying the reply's Message,
 * and a successful reply yields the "data" entry of its Data dictionary. Lookups are GET actions
 * with query-style parameters. Actions that change scanned barcodes or report errors are POST
 * actions with a JSON body.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class PickInventoryController : BaseApiController<PickInventoryController>
    {
        /// <summary>
        /// Handles every action in this controller except SplitBarcode.
        /// </summary>
        private readonly IPickInventoryService _pickInventoryService;
        /// <summary>
        /// Used only by SplitBarcode.
        /// </summary>
        private readonly IBarcodeService _barcodeService;

        public PickInventoryController(IMapper mapper, ILogger<PickInventoryController> logger,
            IPickInventoryService pickInventoryService,IBarcodeService barcodeService) : base(mapper, logger)
        {
            _pickInventoryService = pickInventoryService;
            _barcodeService = barcodeService;
        }


        #region 单据获取物料

        /// <summary>
        /// Loads the material lines of a bill described by a PickInventoryParameter body.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> GetPickInventoryDetail(
            [FromBody] PickInventoryParameter para)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _pickInventoryService.GetPickInventoryDetail(para);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                // The cast requires Data to be a Dictionary<string, Object>. A reply without a
                // "data" key throws KeyNotFoundException.
                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// The route name differs from the service method: it calls ScanOrRemoveBarcode, so one
        /// endpoint handles both adding and removing a scanned barcode, as chosen by the service
        /// from the parameter.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> BarcodeOperate([FromBody] PickInventoryBarcodeParameter para)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _pickInventoryService.ScanOrRemoveBarcode(para);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// Splitting goes through the barcode service rather than the pick service, with the
        /// SplitInputDto body passed unchanged.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> SplitBarcode([FromBody] SplitInputDto para)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _barcodeService.SplitBarcode(para);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }
        #endregion


        #region 领料出库

        /// <summary>
        /// The companyId and type values come from the request URL because a GET action has no
        /// body. Both are forwarded as given.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetPickTaskList(string companyId, int type)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _pickInventoryService.GetPickTaskList(companyId, type);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// Takes a pick task by bill number for the given company. The controller only forwards the
        /// two values and unwraps the reply.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> TakePickTask(string companyId, string billNo)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _pickInventoryService.TakePickTask(companyId, billNo);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// Looks up a container by number within a company. A failed lookup surfaces as an
        /// O3AppException with the service's Message.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetContainerInfo(string companyId, string containerNo)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _pickInventoryService.GetContainerInfo(companyId, containerNo);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// The route name differs from the service method, GetInventoryInfo, which is keyed by a
        /// task sub-row detail id alone without a company id.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> PickTaskGetInventoryInfo(string taskSubRowDetailId)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _pickInventoryService.GetInventoryInfo(taskSubRowDetailId);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// Calls the service's QueryBarcode. It is a GET lookup, unlike the POST scan action below.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> PickTaskQueryBarcode(string companyId, string barcode)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _pickInventoryService.QueryBarcode(companyId, barcode);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// Calls the service's ScanBarcode with the whole PickTaskScanBarcodePara body.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> PickTaskScanBarcode([FromBody] PickTaskScanBarcodePara para)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _pickInventoryService.ScanBarcode(para);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// Calls the service's ErrorReport with the PickTaskErrorReportPara body. Like every action
        /// here it has no [Idempotent] attribute.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> PickTaskErrorReport([FromBody] PickTaskErrorReportPara para)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _pickInventoryService.ErrorReport(para);
                if (retMsg == null || retMsg.Status == 0)
                    throw new O3AppException(retMsg.Message);

                // Same unwrapping as the other actions: only the "data" entry of the reply's
                // dictionary reaches the caller.
                return ((Dictionary<string, Object>)retMsg.Data)["data"];
            }, LoginInfo);
        }


        #endregion
    }
}
