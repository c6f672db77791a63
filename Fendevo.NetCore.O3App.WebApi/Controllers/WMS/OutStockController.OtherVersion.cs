/*
 * Exposes the sales outbound, sales return and sales-check endpoints as thin wrappers over
 * IOutStockService. Every action awaits one service call inside the base TryProcess with
 * LoginInfo. It rejects a null or zero-Status reply by throwing O3AppException with the reply's
 * Message, and otherwise returns the "data" entry of the reply's Data dictionary. The four submit
 * actions carry [Idempotent]. The scan and check actions do not.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// [Authorize] on the class requires an authenticated caller for every action below.
    /// </summary>
    [Authorize]
    public class OutStockController : BaseApiController<SelBillController>
    {
        private readonly IOutStockService service;

        /// <summary>
        /// The logger's type argument is SelBillController, so its entries are categorized under
        /// that type's name rather than this controller's.
        /// </summary>
        public OutStockController(IMapper mapper, ILogger<SelBillController> logger, IOutStockService outStockService) :
            base(mapper, logger)
        {
            service = outStockService;
        }

        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SaleOutStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            // The lambda's input parameter is unused; the request is taken from the enclosing
            // method.
            return await TryProcess(async (input) =>
                {
                    var retMess = await service.SaleOutStockSubmit(request);
                    // Status 0 from the service is treated as failure, so no partial data reaches
                    // the caller.
                    if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                    return ((Dictionary<string, Object>)retMess.Data)["data"];
                }
                , LoginInfo);
        }

        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SaleInStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
                {
                    var retMess = await service.SaleInStockSubmit(request);
                    if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                    return ((Dictionary<string, Object>)retMess.Data)["data"];
                }
                , LoginInfo);
        }

        /// <summary>
        /// The Suit variants take the same BD_BARCODERS2 barcode payload as the plain outbound and
        /// return submits but call their own service methods.
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SaleOutStockSuitSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
                {
                    var retMess = await service.SaleOutStockSuitSubmit(request);
                    if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                    return ((Dictionary<string, Object>)retMess.Data)["data"];
                }
                , LoginInfo);
        }

        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SaleInStockSuitSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
                {
                    var retMess = await service.SaleInStockSuitSubmit(request);
                    if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                    return ((Dictionary<string, Object>)retMess.Data)["data"];
                }
                , LoginInfo);
        }

        /// <summary>
        /// 销售扫描来源单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> SaleCheckScanSourceBill([FromBody] JObject request)
        {
            // The raw JObject body is passed through unchanged, so this action applies no shape
            // checks of its own.
            return await TryProcess(async (input) =>
                {
                    var retMess = await service.SaleCheckScanSourceBill(request);
                    if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                    return ((Dictionary<string, Object>)retMess.Data)["data"];
                }
                , LoginInfo);
        }

        /// <summary>
        /// Shares the raw-JObject pattern with SaleCheckScanSourceBill and has no [Idempotent]
        /// attribute.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<Object>> SaleCheckScanCode([FromBody] JObject request)
        {
            return await TryProcess(async (input) =>
                {
                    var retMess = await service.SaleCheckScanCode(request);
                    if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                    return ((Dictionary<string, Object>)retMess.Data)["data"];
                }
                , LoginInfo);
        }

        /// <summary>
        /// The temporary-storage and submit actions take the same InputSalCheck body. They differ
        /// only in which service method they call.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> SaleCheckTemporaryStorage(
            [FromBody] InputSalCheck<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
                {
                    // The bill number, organization id and barcode list are unpacked from the body
                    // and passed as separate arguments rather than as the whole request.
                    var retMess = await service.SaleCheckTemporaryStorage(request.FBILLNO, request.orgID,
                        request.barcodeList);
                    if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                    return ((Dictionary<string, Object>)retMess.Data)["data"];
                }
                , LoginInfo);
        }

        [HttpPost]
        public async Task<BaseResponse<object>> SaleCheckSubmit([FromBody] InputSalCheck<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
                {
                    var retMess = await service.SaleCheckSubmit(request.FBILLNO, request.orgID, request.barcodeList);
                    if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                    // Data must be a Dictionary<string, Object> holding a "data" key. Otherwise
                    // the cast or the indexer throws before any value is returned.
                    return ((Dictionary<string, Object>)retMess.Data)["data"];
                }
                , LoginInfo);
        }
    }
}
