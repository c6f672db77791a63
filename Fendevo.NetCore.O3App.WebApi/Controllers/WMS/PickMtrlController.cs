/*
 * Exposes three authorized POST actions for material picking, production return and line-feed
 * scanning; each takes the same barcode input model, marked with the Idempotent filter attribute,
 * and forwards it to the matching method of the injected material service. Each call runs inside
 * TryProcess with LoginInfo and the action name; a Failure status becomes an O3AppException
 * carrying the service's message, and otherwise the "data" entry of the result's Data dictionary
 * is returned.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 领料拣货
    /// </summary>
    [Authorize]
    public class PickMtrlController : BaseApiController<SelBillController>
    {
        /// <summary>
        /// The only service here, set once in the constructor and read by all three actions.
        /// </summary>
        private readonly IPickMtrlService _pickMtrlService;
        public PickMtrlController(Shared.IMapper mapper, Shared.ILogger<SelBillController> logger, IPickMtrlService pickMtrlService) :
             base(mapper, logger)
        {
            _pickMtrlService = pickMtrlService;
        }

        /// <summary>
        /// 领料出库-创建调拨单
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> PickMtrlSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // The whole InputBarCode request is forwarded; the controller does not inspect its
                // barcode list.
                var res = await _pickMtrlService.PickMtrlSubmit(request);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    // Data must be a Dictionary<string, object> containing "data", otherwise the
                    // cast or the indexer throws.
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(PickMtrlSubmit));
            #endregion
        }

        /// <summary>
        /// 生产退料-创建单据
        /// </summary>
        [HttpPost]
        [Idempotent]

        public async Task<BaseResponse<object>> ReturnMtrlSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // Same request type as picking, but sent to the return method, so the service
                // alone decides what each submission creates.
                var res = await _pickMtrlService.ReturnMtrlSubmit(request);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(ReturnMtrlSubmit));
            #endregion
        }

        /// <summary>
        /// 中筒上线扫描-创建采购入库单
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> FeedMtrlSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            #region
            return await TryProcess<LoginRequest, object>(async input =>
            {
                // Third action on the same model; its result is unwrapped exactly like the other
                // two.
                var res = await _pickMtrlService.FeedMtrlSubmit(request);
                if (res == null || res.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(res.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)res.Data)["data"];
                }
            }, LoginInfo, "", nameof(FeedMtrlSubmit));
            #endregion
        }
    }
}
