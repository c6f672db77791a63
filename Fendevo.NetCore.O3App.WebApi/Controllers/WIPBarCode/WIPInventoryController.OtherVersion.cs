/*
 * Serves work-in-process barcode operations: reading a WIP scheme, fetching WIP barcodes and
 * updating through a GetWIPSchemeFrom model. Each operation goes through the injected
 * IWIPInventoryService and the base TryProcess wrapper. GetWIPBarcode alone unwraps the service's
 * RetMessage: it raises an O3AppException when the call failed and returns only the entry under
 * "data".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Controllers.WMS;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WIPBarCode
{
    [Authorize]
    public class WIPInventoryController : BaseApiController<WIPInventoryController>
    {
        private readonly IWIPInventoryService service;
        public WIPInventoryController(IMapper mapper, ILogger<WIPInventoryController> logger, IWIPInventoryService WIPInventoryService) : base(mapper, logger)
        {
            service = WIPInventoryService;
        }

        /// <summary>
        /// 获取在制方案
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<GetWIPSchemeTo>> GetWIPScheme(GetWIPSchemeFrom SData)
        {
            // GetWIPScheme is a GET whose GetWIPSchemeFrom parameter has no [FromBody]. The result
            // is typed as GetWIPSchemeTo all the way to the BaseResponse.
            return await TryProcess(async input =>
            {
                return await service.GetWIPScheme(SData);
            }, SData, "", nameof(GetWIPScheme));
        }


        [HttpPost]
        public async Task<BaseResponse<object>> GetWIPBarcode([FromBody] JObject data)
        {
            return await TryProcess(async input =>
            {
                RetMessage retMess = await service.GetWIPBarcode(data);

                // A null RetMessage and a Status of 0 both count as failure. In the null case,
                // retMess?.Message gives the exception a null message instead of throwing
                // NullReferenceException.
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess?.Message);
                }

                // Only the "data" entry of the service's Data is returned, so any other entries in
                // Data never reach the caller.
                return retMess.Data["data"];
            }, data, "", nameof(GetWIPBarcode));
        }
        /// <summary>
        /// Takes the same GetWIPSchemeFrom model as GetWIPScheme, but from the JSON body. Its
        /// service result is returned as is, without the RetMessage check.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> UpdateWIPBarcode([FromBody] GetWIPSchemeFrom SData)
        {
            return await TryProcess(async input =>
            {
                return await service.UpdateWIPBarcode(SData);
            }, SData, "", nameof(UpdateWIPBarcode));
        }
    }
}
