/*
 * Handles process-level production operations (picking material, returning material, putting work
 * into stock and taking it out) by forwarding scanned barcode sets to ISimpleProductionService.
 * Each POST action is marked [Idempotent], runs inside TryProcess with the current LoginInfo as
 * its unused input, and submits the captured request to the matching service Submit method. A
 * Failure result becomes an O3AppException with the service's message; otherwise the Data
 * dictionary is unpacked. SimplePickMtrl returns the whole dictionary, while the other three
 * return only its "data" entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    ///工序作业
    /// </summary>
    [Authorize]
    public class SimpleProductionController : BaseApiController<SimpleProductionController>
    {
        /// <summary>
        /// Only dependency; each action calls exactly one of its Submit methods.
        /// </summary>
        private readonly ISimpleProductionService _service;
        public SimpleProductionController(IMapper mapper,
                                          ILogger<SimpleProductionController> logger,
                                            ISimpleProductionService service)
            : base(mapper, logger)
        {
            _service = service;
        }

        /// <summary>
        /// 工序扫描领料
        /// </summary>
        /// <param name="request">自制产品条码表+工序扩展条码表</param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<Dictionary<string, object>>> SimplePickMtrl([FromBody]InputBarCode<BD_BARCODERS2> request)
        {

            return await this.TryProcess<LoginRequest, Dictionary<string, object>>(async input =>
            {
                // The request sent is the captured action parameter, not TryProcess's input, which
                // is LoginInfo.
                var result = await _service.SimplePickMtrlSubmit(request);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                else
                {
                    // Unlike the other actions, the entire Data dictionary is returned, so the
                    // client sees every key the service sets; Data must be a Dictionary<string,
                    // object> or the cast throws InvalidCastException.
                    return (Dictionary<string, object>)result.Data;
                }
            }, LoginInfo);
        }


        /// <summary>
        /// 工序拉式返料
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SimpleReturnMtrl([FromBody]InputBarCode<BD_BARCODERS2> request)
        {
            return await this.TryProcess<LoginRequest, object>(async input =>
            {
                var result = await _service.SimpleReturnMtrlSubmit(request);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                else
                {
                    // Only the "data" entry is returned; a result without that key throws
                    // KeyNotFoundException.
                    return ((Dictionary<string, object>)result.Data)["data"];
                }
            }, LoginInfo);
        }


        /// <summary>
        ///工序交仓/入仓
        /// </summary>
        /// <param name="request">自制产品条码表+工序扩展条码表</param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SimpleInStock([FromBody]InputBarCode<BD_BARCODERS2> request)
        {
            return await this.TryProcess<LoginRequest, object>(async input =>
            {
                // Status checking and unpacking match SimpleReturnMtrl; only the service method
                // differs.
                var result = await _service.SimpleInStockSubmit(request);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)result.Data)["data"];
                }
            }, LoginInfo);
        }

        /// <summary>
        /// 工序出仓
        /// </summary>
        /// <param name="request">自制产品条码表+工序扩展条码表</param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SimpleOutStock([FromBody]InputBarCode<BD_BARCODERS2> request)
        {
            // Assigning the response to a local before returning changes nothing; the flow matches
            // the other submits.
            var response = await this.TryProcess<LoginRequest, object>(async input =>
            {
                var result = await _service.SimpleOutStockSubmit(request);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)result.Data)["data"];
                }
            }, LoginInfo);

            return response;
        }
    }
}
