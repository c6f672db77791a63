/*
 * Exposes two POST actions, SUBInStkPickmtl and SUBOutStkPickmtl, that pass an
 * InputBarCode<BD_BARCODERS2> to the matching ISUBInStkPickmtlService method. Both actions carry
 * the project's Idempotent filter and unwrap the service's RetMessage the same way. A null result
 * or Status 0 raises an O3AppException with the service message; anything else returns the "data"
 * entry of Data. Each lambda uses the captured request, while TryProcess receives LoginInfo as its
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
using System.Threading.Tasks;
namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class SUBInStkPickmtlController : BaseApiController<SelBillController>
    {
        public SUBInStkPickmtlController(IMapper mapper, ILogger<SelBillController> logger, ISUBInStkPickmtlService subInStkPickmtlService) : base(mapper, logger)
        {
            service = subInStkPickmtlService;
        }

        private readonly ISUBInStkPickmtlService service;
    
        /// <summary>
        /// 倒冲参360
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SUBInStkPickmtl([FromBody]InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async input =>
            {
                RetMessage retMess = await service.SUBInStkPickmtl(request);

                // Status 0 marks a failed service call. The thrown O3AppException takes the
                // service's message, which is null when no RetMessage came back.
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess?.Message);
                }

                // Only Data["data"] is handed back to TryProcess, so other entries in the
                // service's Data are dropped.
                return retMess.Data["data"];
            }, LoginInfo, "", nameof(SUBInStkPickmtl));
        }


        /// <summary>
        /// 倒冲参390
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SUBOutStkPickmtl([FromBody]InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async input =>
            {
                // Same flow as SUBInStkPickmtl, but calls the service's SUBOutStkPickmtl with the
                // same request type.
                RetMessage retMess = await service.SUBOutStkPickmtl(request);

                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess?.Message);
                }

                return retMess.Data["data"];
            }, LoginInfo, "", nameof(SUBOutStkPickmtl));
        }
    }
}
