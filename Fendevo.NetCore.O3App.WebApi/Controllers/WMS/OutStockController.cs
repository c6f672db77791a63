/*
 * Takes authorized POST requests for sales outbound work and delegates each one to
 * IOutStockService. There are three kinds of call. Four submit actions (outbound, return, and
 * their "Suit" versions) pass the InputBarCode<BD_BARCODERS2> body unchanged and carry
 * [Idempotent]. Two scan actions pass a raw JObject for source-bill and item scans. Two actions
 * for temporary storage and check submission split an InputSalCheck into bill number, organization
 * ID and barcode list. Every action wraps its call in TryProcess with LoginInfo and its own name,
 * turns a Failure status into an O3AppException with the service message, and returns the "data"
 * entry of the Data dictionary. The controller keeps no state between calls; any order among scan,
 * storage and submit rests with the service.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.Models;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class OutStockController : BaseApiController<SelBillController>
    {
        /// <summary>
        /// The one injected service behind every action in this controller.
        /// </summary>
        readonly IOutStockService service;
        public OutStockController(
            IMapper mapper,
            ILogger<SelBillController> logger
            , IOutStockService outStockService
            ) : base(mapper, logger)
        {
            service = outStockService;
        }

        //---出库
        /// <summary>
        /// 销售出库提交
        /// </summary>
        /// <param name="request">扫码请求</param>
        /// <returns>RetMessage</returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> SaleOutStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            // The outbound submission is forwarded as is; the lambda's input argument is never
            // read.
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        var result = await service.SaleOutStockSubmit(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        // This key lookup is repeated in every action: Data must be a
                        // Dictionary<string, dynamic> with a "data" key, or the cast or the
                        // indexer throws.
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "SaleOutStockSubmit"
                );
        }
        //---出库退货
        /// <summary>
        /// 销售出库退货提交
        /// </summary>
        /// <param name="request">扫码请求</param>
        /// <returns>RetMessage</returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> SaleInStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            // Submits the sales return; despite the "InStock" name it belongs to the outbound
            // return flow, as the summary above states.
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        var result = await service.SaleInStockSubmit(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "SaleInStockSubmit"
                );
        }

        /// <summary>
        /// 销售出库提交
        /// </summary>
        /// <param name="request">扫码请求</param>
        /// <returns>RetMessage</returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> SaleOutStockSuitSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            // The "Suit" variant of the outbound submission goes to its own service method; the
            // request type and the unwrapping are the same as in SaleOutStockSubmit.
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        var result = await service.SaleOutStockSuitSubmit(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "SaleOutStockSuitSubmit"
                );
        }

        /// <summary>
        /// 销售出库退货
        /// </summary>
        /// <param name="request">扫码请求</param>
        /// <returns>RetMessage</returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> SaleInStockSuitSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            // Return counterpart of SaleOutStockSuitSubmit, with the same request model and result
            // handling.
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        var result = await service.SaleInStockSuitSubmit(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "SaleInStockSuitSubmit"
                );
        }

        //---销售源单扫码
        /// <summary>
        /// 销售源单扫码
        /// </summary>
        /// <param name="request">扫码请求</param>
        /// <returns>RetMessage</returns>
        [HttpPost]
        public async Task<BaseResponse<dynamic>> SaleCheckScanSourceBill([FromBody] JObject request)
        {
            // The body binds to a Newtonsoft JObject, so no fields are declared or checked at this
            // layer; the service reads whatever keys the client sends.
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        // The JObject is forwarded untouched, and the service decides which keys
                        // it needs.
                        var result = await service.SaleCheckScanSourceBill(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "SaleCheckScanSourceBill"
                );
        }

        //---出库商品扫码
        /// <summary>
        /// 销售出库商品扫码
        /// </summary>
        /// <param name="request">扫码请求</param>
        /// <returns>RetMessage</returns>
        [HttpPost]
        public async Task<BaseResponse<dynamic>> SaleCheckScanCode([FromBody] JObject request)
        {
            // Item-level scan check, with the same untyped JObject handling as
            // SaleCheckScanSourceBill.
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        var result = await service.SaleCheckScanCode(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "SaleCheckScanCode"
                );
        }

        //---暂存提交
        /// <summary>
        /// 销售出库暂存
        /// </summary>
        /// <param name="request">扫码请求</param>
        /// <returns>RetMessage</returns>
        [HttpPost]
        public async Task<BaseResponse<dynamic>> SaleCheckTemporaryStorage([FromBody] InputSalCheck<BD_BARCODERS2> request)
        {
            // Unlike the four submit actions above, this one and SaleCheckSubmit have no
            // [Idempotent] attribute.
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        // The InputSalCheck is unpacked into three arguments, so the service only
                        // ever sees FBILLNO, orgID and barcodeList; any other fields on the
                        // request are dropped here.
                        var result = await service.SaleCheckTemporaryStorage(request.FBILLNO, request.orgID,
                            request.barcodeList);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "SaleCheckTemporaryStorage"
                );
        }
        /// <summary>
        /// 销售出库提交
        /// </summary>
        /// <param name="request">扫码请求</param>
        /// <returns>RetMessage</returns>
        [HttpPost]
        public async Task<BaseResponse<dynamic>> SaleCheckSubmit([FromBody] InputSalCheck<BD_BARCODERS2> request)
        {
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        // Takes the same three arguments as SaleCheckTemporaryStorage and passes
                        // them to the final submit method instead of the storage one.
                        var result = await service.SaleCheckSubmit(request.FBILLNO, request.orgID,
                            request.barcodeList);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        // The response is unwrapped from "data" in the same way as in the other
                        // actions.
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "SaleCheckSubmit"
                );
        }
    }
}
