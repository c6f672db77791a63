/*
 * Issues production line feed and return bills from scanned barcodes through
 * ISUBInStkPickmtlService. Both actions take an InputBarCode<BD_BARCODERS2> body and pass
 * LoginInfo to TryProcess, while the body reaches the service by closure. Each raises
 * O3AppException on a null or failed result and returns only the "data" entry of the result's
 * dictionary. Both actions are marked [Idempotent].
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
    /// 生产补料&退料
    /// </summary>
    [Authorize]
    public class SUBInStkPickmtlController : BaseApiController<SelBillController>
    {
        /// <summary>
        /// The injected service for both the feed and the return action.
        /// </summary>
        private readonly ISUBInStkPickmtlService service;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="subInStkPickmtlService"></param>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        public SUBInStkPickmtlController(IMapper mapper, ILogger<SelBillController> logger, ISUBInStkPickmtlService subInStkPickmtlService) : base(mapper, logger)
        {
            service = subInStkPickmtlService;
        }

        /// <summary>
        /// STK创建生产线补料单
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SUBInStkPickmtl([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            // Here input holds LoginInfo and is not read; the service is called with the captured
            // request body instead.
            return await TryProcess(async (LoginRequest input) =>
            {
                //1.创建STK生产发料单
                var p = await service.SUBInStkPickmtl(request);
                // A null result, or one whose Status is RetStatus.Failure, is raised as an
                // O3AppException carrying its message.
                if (p == null || p.Status == RetStatus.Failure)
                {
                    throw new O3AppException(p?.Message);
                }

                return ((Dictionary<string, object>)p.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// STK创建生产线退料
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> SUBOutStkPickmtl([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (LoginRequest input) =>
            {
                //1.创建生产退料单
                var p = await service.SUBOutStkPickmtl(request);
                if (p == null || p.Status == RetStatus.Failure)
                {
                    throw new O3AppException(p?.Message);
                }

                // The unwrapping is identical to SUBInStkPickmtl: a Data that is not a dictionary,
                // or a missing "data" key, throws instead of returning.
                return ((Dictionary<string, object>)p.Data)["data"];
            }, LoginInfo);
        }
    }

}
