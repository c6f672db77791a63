/*
 * Takes authorized POST requests to submit scanned barcodes for stock receipts and for their
 * returns, and passes each InputBarCode<BD_BARCODERS2> body unchanged to the injected
 * IInStockService. Both actions run inside TryProcess with LoginInfo and their own action name. A
 * Failure status from the service becomes an O3AppException that carries the service's message. On
 * success, only the "data" entry of the result's Data dictionary is sent back to the caller.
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
    public class InStockController : BaseApiController<SelBillController>
    {
        /// <summary>
        /// This is the only dependency the actions use beyond the base class, and it is set once in
        /// the constructor.
        /// </summary>
        readonly IInStockService service;
        public InStockController(
            IMapper mapper,
            ILogger<SelBillController> logger
            , IInStockService Service
            ) : base(mapper, logger)
        {
            service = Service;
        }

        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> InStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        // The body comes from the captured request parameter; the lambda's input
                        // argument is never read.
                        var result = await service.InStockSubmit(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        // Data must be a Dictionary<string, dynamic> that holds a "data" key;
                        // otherwise the cast throws InvalidCastException or the indexer throws
                        // KeyNotFoundException, so the service's result shape is part of this
                        // endpoint's contract.
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "InStockSubmit"
                );
        }
        /// <summary>
        /// 手机入库退货提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> RetStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        // Same flow as InStockSubmit, but for the return path; only the service
                        // method and the action name given to TryProcess differ.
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
