/*
 * Posts a stock transfer built from barcode input to ISTKTransferService and reports the outcome.
 * The service answers with a RetMessage. A missing answer or Status 0 becomes an O3AppException
 * carrying the service message; otherwise only the "data" entry of its Data is returned through
 * the base TryProcess wrapper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;
namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class STKTransferController : BaseApiController<STKTransferController>
    {
        public STKTransferController(IMapper mapper, ILogger<STKTransferController> logger, ISTKTransferService Service) : base(mapper, logger)
        {
            service = Service;
        }

        private readonly ISTKTransferService service;
        [HttpPost]
        public async Task<BaseResponse<object>> STKTransferSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async input =>
            {
                RetMessage retMess = await service.STKTransferSubmit(request);
                // The null test runs before Status is read. If the service returned nothing,
                // retMess?.Message yields null instead of throwing.
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess?.Message);
                }
                // TryProcess receives LoginInfo from the base controller as its payload argument,
                // while the request reaches the service through the lambda's closure.
                return retMess.Data["data"];
            }, LoginInfo, "", nameof(STKTransferSubmit));
        }
    }
}
