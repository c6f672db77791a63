/*
 * Accepts PDA-scanned barcode batches for simple-production stock-in and material-return stock-in
 * and forwards each to ISTKInStockService. It turns the service's RetMessage into either an
 * exception or the "data" entry of its result dictionary. Both actions carry the Idempotent filter
 * attribute and pass LoginInfo, not the request, as TryProcess's input; the request body reaches
 * the service through the closure.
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
    /// <summary>PDA产品入库条码扫描  简易生产
    /// </summary> 
    [Authorize]
    public class STKInStockController : BaseApiController<STKInStockController>
    {
        private readonly ISTKInStockService service;
        /// <summary>构造
        /// </summary>
        /// <param name="mapper">映射构造器</param>
        /// <param name="logger">日志构造器</param>
        /// <param name="Service">产品入库条码扫描服务</param>
        public STKInStockController(IMapper mapper, ILogger<STKInStockController> logger, ISTKInStockService Service)
          : base(mapper, logger)
        {
            service = Service;
        }

        /// <summary>简单生产–入库
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> STKInStockSubmit([FromBody] InputBarCode<BD_BARCODERS1> request)
        {
            return await TryProcess(async (input) =>
            {
                RetMessage retMess = await service.STKInStockSubmit(request);
                // Status 0 is the failure signal, and its Message becomes the O3AppException text;
                // any other status is treated as success.
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                // Data must be a Dictionary<string, object> holding a "data" key, or the cast or
                // indexer throws; e.g. Status 1 with Data {"data": list} returns that list.
                return ((Dictionary<string, object>)retMess.Data)["data"];
            }, LoginInfo);
        }


        /// <summary>简单生产–退料入库
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<dynamic>> PURRetStockSubmit([FromBody] InputBarCode<BD_BARCODERS1> request)
        {
            return await TryProcess(async (input) =>
            {
                // Uses the same success check and unwrapping as the stock-in action; only the
                // service call differs.
                RetMessage retMess = await service.PURRetStockSubmit(request);
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                return ((Dictionary<string, object>)retMess.Data)["data"];
            }, LoginInfo);
        }
    }
}
