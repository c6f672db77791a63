/*
 * Handles bin-related stock queries and bill submission through ISTKStockSchemeService.
 * QuerySourceInvPrg takes an STKStockScheme query and returns a QuerySourceInvPrgReturnDto.
 * SubmitBill posts a Barcode_Inv body and returns a string. Both delegate straight to the service
 * through TryProcess and return its typed result, without the status check used in the barcode
 * bill controllers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// STK调仓
    /// </summary>
    [Authorize]
    public class STKStockSchemeController : BaseApiController<STKStockSchemeController>
    {
        /// <summary>
        /// The injected scheme service, shared by both actions.
        /// </summary>
        private readonly ISTKStockSchemeService service;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="STKStockSchemeService"></param>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        public STKStockSchemeController(IMapper mapper, ILogger<STKStockSchemeController> logger,
       ISTKStockSchemeService STKStockSchemeService) : base(mapper, logger)
        {
            service = STKStockSchemeService;
        }

        /// <summary>
        /// 查询仓位条码对应情况
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<QuerySourceInvPrgReturnDto>> QuerySourceInvPrg(STKStockScheme SData)
        {
            // Returns the service's QuerySourceInvPrgReturnDto directly; the captured SData and
            // input are the same object.
            return await TryProcess(async (STKStockScheme input) =>
            {
                //获取数据
                return await service.QuerySourceInvPrg(SData);
            }, SData);
        }
         /// <summary>
        /// 仓位调拨提交单据
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> SubmitBill([FromBody] Barcode_Inv SData)
        {
            // The service returns a string, which matches the BaseResponse<string> result type of
            // this action.
            return await TryProcess(async (Barcode_Inv input) =>
            {
                //获取数据
                return await service.SubmitBill(SData);
            }, SData);
        }
    }
}
