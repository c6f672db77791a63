/*
 * Creates stock transfer bills from scanned barcodes. The POST body, an
 * InputBarCode<BD_BARCODERS2>, goes to ISTKTransferService. A null or failed result is raised as
 * O3AppException, and otherwise the "data" entry of the result is returned. TryProcess receives
 * LoginInfo, while the body travels by closure.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// STK调拨
    /// </summary>
    [Authorize]
    public class STKTransferController : BaseApiController<STKTransferController>
    {
        /// <summary>
        /// The injected transfer service, set once in the constructor.
        /// </summary>
        private readonly ISTKTransferService service;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="Service"></param>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        public STKTransferController(IMapper mapper, ILogger<STKTransferController> logger, ISTKTransferService Service) : base(mapper, logger)
        {
            service = Service;

        }

        /// <summary>
        /// 创建调拨单
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> STKTransferSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (LoginRequest input) =>
            {
                //1.创建调拨单
                var p = await service.STKTransferSubmit(request);
                // A null result gives an O3AppException with a null message, since p?.Message
                // yields null.
                if (p == null || p.Status == RetStatus.Failure)
                {
                    throw new O3AppException(p?.Message);
                }

                // Data must be a Dictionary<string, object> with a "data" key; otherwise the cast
                // or the indexer throws.
                return ((Dictionary<string, object>)p.Data)["data"];
            }, LoginInfo);
        }
    }

}
