/*
 * Accepts posted barcode input for two material operations, SUBPICKMTRL and SUBRETURNMTRL, and
 * forwards each to the ISUBPICKMTRLService method of the same name. Both actions carry the
 * project's Idempotent filter and share one result rule. A null RetMessage or Status 0 becomes an
 * O3AppException with the service message; otherwise only the "data" entry of Data is returned.
 * The result goes back through the base TryProcess wrapper, which is handed LoginInfo as its
 * payload.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class SUBPICKMTRLController : BaseApiController<SelBillController>
    {
        public SUBPICKMTRLController(IMapper mapper, ILogger<SelBillController> logger, ISUBPICKMTRLService SUBPICKMTRLService) : base(mapper, logger)
        {
            service = SUBPICKMTRLService;
        }

        private readonly ISUBPICKMTRLService service;
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SUBPICKMTRL([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async input =>
            {
                RetMessage retMess = await service.SUBPICKMTRL(request);
               
                // Failure is checked before Data is touched. A null or Status 0 result therefore
                // never reaches the Data["data"] lookup below.
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess?.Message);
                }
                // The caller sees only this entry of the service's Data.
                return retMess.Data["data"];
            }, LoginInfo, "", nameof(SUBPICKMTRL));
        }


        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SUBRETURNMTRL([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async input =>
            {
                // Follows the same path as SUBPICKMTRL, calling the service's SUBRETURNMTRL with
                // the same InputBarCode<BD_BARCODERS2> request.
                RetMessage retMess = await service.SUBRETURNMTRL(request);

                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess?.Message);
                }
                // On success, just the "data" entry is returned, exactly as in SUBPICKMTRL.
                return retMess.Data["data"];
            }, LoginInfo, "", nameof(SUBRETURNMTRL));
        }
    }
}
