/*
 * Runs the simple-production barcode submits from a PDA: picking, material return to stock,
 * stock-in and stock-out. Each sends an InputBarCode<BD_BARCODERS2> batch to the matching
 * ISimpleProductionService submit method. Every action carries the Idempotent filter attribute,
 * passes LoginInfo as TryProcess's input, uses the captured request, and checks the returned
 * RetMessage the same way: Status 0 throws O3AppException with the service's message. Picking
 * returns the whole Data dictionary, while the other three return only its "data" entry.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 简单生产
    /// </summary>
    [Authorize]
    public class SimpleProductionController : BaseApiController<SimpleProductionController>
    {
        /// <summary>
        /// Set once in the constructor and shared by all four actions.
        /// </summary>
        private readonly ISimpleProductionService _service;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="mapper">映射构造器</param>
        /// <param name="logger">日志构造器</param>
        /// <param name="service">简单生产服务</param>
        public SimpleProductionController(IMapper mapper, ILogger<SimpleProductionController> logger, ISimpleProductionService service)
          : base(mapper, logger)
        {
            _service = service;
        }

        /// <summary>
        /// 简单生产–领料
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<Dictionary<string, object>>> SimplePickMtrl([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
            {
                RetMessage retMsg = await _service.SimplePickMtrlSubmit(request);
                // Status 0 is the only failure value tested, and the failure text comes from
                // Message.
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }

                // Unlike the other actions, picking hands back every key of Data. The cast throws
                // InvalidCastException if Data is not a Dictionary<string, object>.
                return (Dictionary<string, object>)retMsg.Data;
            }, LoginInfo);
        }

        /// <summary>
        /// 简单生产–退料入库
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> SimpleReturnMtrl([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
            {
                RetMessage retMsg = await _service.SimpleReturnMtrlSubmit(request);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }

                // Only the "data" entry is returned; if that key is missing, the indexer raises
                // KeyNotFoundException.
                return ((Dictionary<string, object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 简单生产–入库
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> SimpleInStock([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
            {
                // Stock-in uses the same success check and "data" unwrapping as the return action.
                RetMessage retMsg = await _service.SimpleInStockSubmit(request);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }

                return ((Dictionary<string, object>)retMsg.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 简单生产–出库
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> SimpleOutStock([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
            {
                // Stock-out follows the same check and unwrapping as stock-in; only the service
                // call differs.
                RetMessage retMsg = await _service.SimpleOutStockSubmit(request);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }

                return ((Dictionary<string, object>)retMsg.Data)["data"];
            }, LoginInfo);
        }
    }
}
