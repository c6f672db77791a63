/*
 * Handles stock-scheme work in two steps. QuerySourceInvPrg looks up source inventory data for an
 * STKStockScheme, and SubmitBill submits a Barcode_Inv and returns a string from the service. Both
 * calls go through ISTKStockSchemeService inside the base TryProcess wrapper, which produces a
 * typed BaseResponse for each.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Controllers.WPN;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;
namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class STKStockSchemeController : BaseApiController<STKStockSchemeController>
    {
        public STKStockSchemeController(IMapper mapper, ILogger<STKStockSchemeController> logger, ISTKStockSchemeService STKStockSchemeService) : base(mapper, logger)
        {
            service = STKStockSchemeService;
        }

        private readonly ISTKStockSchemeService service;
       
        /// <summary>
        /// QuerySourceInvPrg is a GET and its STKStockScheme parameter has no [FromBody], unlike
        /// SubmitBill's Barcode_Inv, which is read from the JSON body.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<QuerySourceInvPrgReturnDto>> QuerySourceInvPrg(STKStockScheme SData)
        {
            return await TryProcess(async input =>
            {
                return await service.QuerySourceInvPrg(SData);
            }, SData, "", "QuerySourceInvPrg");
        }


        [HttpPost]
        public async Task<BaseResponse<string>> SubmitBill([FromBody] Barcode_Inv SData)
        {
            return await TryProcess(async input =>
            {
                // The string returned by SubmitBill flows straight into BaseResponse<string>. Both
                // action names are literals, so they must be kept in step with the method names by
                // hand.
                return await service.SubmitBill(SData);
            }, SData, "", "SubmitBill");
        }
    }
}
