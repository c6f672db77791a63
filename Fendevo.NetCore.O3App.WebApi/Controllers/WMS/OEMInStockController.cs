/*
 * Takes authorized POST requests to submit scanned BD_BARCODERS5 barcodes for OEM
 * production-report receipts and their returns, and forwards each body unchanged to
 * IOEMInStockService. Each action wraps the call in TryProcess along with LoginInfo and its action
 * name. A Failure status becomes an O3AppException with the service message. Otherwise the "data"
 * entry of the Data dictionary is the payload. This controller mirrors the plain receipt
 * controller, but it uses the BD_BARCODERS5 barcode model and its own service.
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
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class OEMInStockController : BaseApiController<OEMInStockController>
    {
        /// <summary>
        /// Injected once through the constructor; both actions call it and share no other state.
        /// </summary>
        readonly IOEMInStockService service;
        public OEMInStockController(
            IMapper mapper,
            ILogger<OEMInStockController> logger
            , IOEMInStockService Service
            ) : base(mapper, logger)
        {
            service = Service;
        }

        /// <summary>
        /// OEM报工入库
        /// </summary>
        /// <param name="request">扫码请求</param>
        /// <returns>RetMessage</returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> InStockSubmit([FromBody] InputBarCode<BD_BARCODERS5> request)
        {
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        // The request travels to the service exactly as it was bound from the
                        // body; nothing is checked or changed here first.
                        var result = await service.InStockSubmit(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        // Data has to be a Dictionary<string, dynamic> that contains "data"; any
                        // other shape throws during the cast or the lookup, and never returns a
                        // partial result.
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "InStockSubmit"
                );
        }
        /// <summary>
        /// OEM报工入库退货提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> RetStockSubmit([FromBody] InputBarCode<BD_BARCODERS5> request)
        {
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        // Same steps as InStockSubmit but aimed at the return operation; the name
                        // "RetStockSubmit" passed to TryProcess identifies it.
                        var result = await service.RetStockSubmit(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "RetStockSubmit"
                );
        }
    }
}
