/*
 * Takes authorized POST requests to submit scanned barcodes for this controller's stock receipts
 * and their returns, and forwards each InputBarCode<BD_BARCODERS2> body to IMisInStockService
 * inside TryProcess. A Failure status is rethrown as an O3AppException with the service message.
 * The two actions differ in what they return: the submit action unwraps the "data" entry, while
 * the return action sends back the whole result dictionary.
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
    public class MisInStockController : BaseApiController<MisInStockController>
    {
        /// <summary>
        /// This service is injected and is the target of both actions.
        /// </summary>
        readonly IMisInStockService service;
        public MisInStockController(
            IMapper mapper,
            ILogger<MisInStockController> logger
            , IMisInStockService Service
            ) : base(mapper, logger)
        {
            service = Service;
        }

        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> MisInStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess<LoginRequest, dynamic>(
                    async (input) =>
                    {
                        // The body is taken from the captured request; the lambda's input
                        // parameter goes unused.
                        var result = await service.MisInStockSubmit(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        // The "data" key must exist in a Dictionary<string, dynamic> Data, or the
                        // cast or the indexer throws.
                        return ((Dictionary<string, dynamic>)result.Data)["data"];
                    },
                LoginInfo, "", "MisInStockSubmit"
                );
        }
        /// <summary>
        /// The response type is Dictionary&lt;string, dynamic&gt; rather than dynamic, so callers
        /// get every key the service puts in Data, not just "data".
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<Dictionary<string, dynamic>>> MisRetStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess<LoginRequest, Dictionary<string, dynamic>>(
                async  (input) =>
                    {
                        var result = await service.MisRetStockSubmit(request);
                        if (result == null || result.Status == RetStatus.Failure)
                        {
                            throw new O3AppException(result.Message);
                        }
                        // No key is looked up here; only the cast to the dictionary type has to
                        // succeed.
                        return (Dictionary<string, dynamic>)result.Data;
                    },
                LoginInfo, "", "MisRetStockSubmit"
                );
        }
    }
}
