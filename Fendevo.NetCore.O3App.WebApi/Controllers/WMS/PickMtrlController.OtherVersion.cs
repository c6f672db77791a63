/*
 * Exposes three authorized POST endpoints that send picking, return and feed barcode submissions
 * to the injected pick-material service. Each action runs its work through the base class's
 * TryProcess, passing LoginInfo and the action's own name. A null reply or a Status of 0 is turned
 * into an O3AppException carrying the reply's message. Otherwise the action hands back the "data"
 * entry of the reply's Data dictionary.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.WebApi.Filters;
namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class PickMtrlController : BaseApiController<SelBillController>
    {
        #region Service
        /// <summary>
        /// Set only in the constructor and used by all three actions.
        /// </summary>
        private readonly IPickMtrlService _pickMtrlService;
        #endregion 

        public PickMtrlController(IMapper mapper, ILogger<SelBillController> logger, 
         IPickMtrlService pickMtrlService )
              : base(mapper, logger)
        {
            this._pickMtrlService = pickMtrlService;
        }

        /// <summary>
        /// 发料条码提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> PickMtrlSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess<LoginRequest, object>(async input =>
            {


                var retMsg = await _pickMtrlService.PickMtrlSubmit(request);
                // A reply counts as success only when it is non-null and its Status is not 0. For
                // a null reply, retMsg?.Message yields null, so the exception carries no message
                // text.
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg?.Message);
                }

                // Data must be a Dictionary<string, object> with a "data" key, or the cast or the
                // lookup throws.
                return ((Dictionary<string, object>)retMsg.Data)["data"];


            }, LoginInfo, "", "PickMtrlSubmit");
        }

        /// <summary>
        /// 退料条码提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> ReturnMtrlSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            // Same flow as PickMtrlSubmit, but calls the service's return method and is labelled
            // ReturnMtrlSubmit.
            return await TryProcess<LoginRequest, object>(async input =>
            {


                var retMsg = await _pickMtrlService.ReturnMtrlSubmit(request);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg?.Message);
                }

                return ((Dictionary<string, object>)retMsg.Data)["data"];


            }, LoginInfo, "", "ReturnMtrlSubmit");
        }

        /// <summary>
        /// 补料条码提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> FeedMtrlSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            // Same flow again, calling the service's feed method under the FeedMtrlSubmit label.
            return await TryProcess<LoginRequest, object>(async input =>
            {


                var retMsg = await _pickMtrlService.FeedMtrlSubmit(request);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg?.Message);
                }

                return ((Dictionary<string, object>)retMsg.Data)["data"];


            }, LoginInfo, "", "FeedMtrlSubmit");
        }
    }
}
