/*
 * Creates production line material issue and return bills from scanned barcodes via
 * ISUBPICKMTRLService. Each action sends the InputBarCode<BD_BARCODERS2> body to the service by
 * closure and gives TryProcess the current LoginInfo. A null or failed result is converted into
 * O3AppException, and otherwise the "data" entry of the result's dictionary is returned. Both
 * actions are marked [Idempotent].
 */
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
    /// 生产发料与退料控制器
    /// </summary>
    [Authorize]
    public class SUBPICKMTRLController : BaseApiController<SelBillController>
    {
        /// <summary>
        /// The injected issue-and-return service, assigned once in the constructor.
        /// </summary>
        private readonly ISUBPICKMTRLService service;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="SUBPICKMTRLService"></param>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        public SUBPICKMTRLController(IMapper mapper, ILogger<SelBillController> logger,
       ISUBPICKMTRLService SUBPICKMTRLService) : base(mapper, logger)
        {
            service = SUBPICKMTRLService;
        }

        /// <summary>
        /// 创建生产线发料单
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SUBPICKMTRL([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            // LoginRequest is written with its full namespace because this file has no using for
            // Fendevo.NetCore.O3App.Domain.Models. The parameter receives LoginInfo and is not
            // used by the body.
            return await TryProcess(async (Fendevo.NetCore.O3App.Domain.Models.LoginRequest input) =>
            {
                //1.创建生产线发料单
                var p = await service.SUBPICKMTRL(request);
                // A null or RetStatus.Failure result becomes an O3AppException; a null result
                // yields a null message.
                if (p == null || p.Status == RetStatus.Failure)
                {
                    throw new O3AppException(p?.Message);
                }

                return ((Dictionary<string, object>)p.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 创建生产线退料单
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SUBRETURNMTRL([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (Fendevo.NetCore.O3App.Domain.Models.LoginRequest input) =>
            {
                //1.创建生产线退料单
                var p = await service.SUBRETURNMTRL(request);
                if (p == null || p.Status == RetStatus.Failure)
                {
                    throw new O3AppException(p?.Message);
                }

                // Same contract as SUBPICKMTRL: Data must be a Dictionary<string, object>
                // containing "data", or the cast or the lookup throws.
                return ((Dictionary<string, object>)p.Data)["data"];
            }, LoginInfo);
        }
    }
}
