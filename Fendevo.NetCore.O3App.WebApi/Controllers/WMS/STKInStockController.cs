/*
 * Creates stock-in bills from scanned barcodes. Both actions forward an
 * InputBarCode<BD_BARCODERS1> body to ISTKInStockService, check the returned status and unwrap its
 * "data" entry. The body reaches the service through the lambda's closure, while TryProcess is
 * given the current LoginInfo as its argument. Both actions carry [Idempotent].
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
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
    /// STK入库
    /// </summary>
    [Authorize]
    public class STKInStockController : BaseApiController<STKInStockController>
    {
        /// <summary>
        /// The injected stock-in service, assigned once in the constructor and used by both
        /// actions.
        /// </summary>
        private readonly ISTKInStockService service;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="Service"></param>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        public STKInStockController(IMapper mapper, ILogger<STKInStockController> logger, ISTKInStockService Service) : base(mapper, logger)
        {
            service = Service;
        }

        /// <summary>
        /// 创建入库单
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> STKInStockSubmit([FromBody] InputBarCode<BD_BARCODERS1> request)
        {
            // The LoginRequest parameter is filled from LoginInfo and is not read here; request is
            // captured from the enclosing method.
            return await TryProcess(async (LoginRequest input) =>
            {
                //1.创建生产入库发料单
                var p = await service.STKInStockSubmit(request);
                // A null or RetStatus.Failure result turns into an O3AppException with the service
                // message, so the lambda returns nothing in that case.
                if (p == null || p.Status == RetStatus.Failure)
                {
                    throw new O3AppException(p?.Message);
                }

                return ((Dictionary<string, object>)p.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 创建生产退料入库单
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> PURRetStockSubmit([FromBody] InputBarCode<BD_BARCODERS1> request)
        {
            return await TryProcess(async (LoginRequest input) =>
            {
                //1.创建生产退料入库单
                var p = await service.PURRetStockSubmit(request);
                if (p == null || p.Status == RetStatus.Failure)
                {
                    throw new O3AppException(p?.Message);
                }

                // Same unwrapping as STKInStockSubmit: Data must be a Dictionary<string, object>
                // holding a "data" key, or the cast or the lookup throws.
                return ((Dictionary<string, object>)p.Data)["data"];
            }, LoginInfo);
        }
    }

}
