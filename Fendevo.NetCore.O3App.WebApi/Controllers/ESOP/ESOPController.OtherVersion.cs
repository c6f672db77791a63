/*
 * Exposes two authorized endpoints that hand either a JSON request body or a station code to the
 * injected ESOP service. Each call is wrapped by the base controller's TryProcess, which returns
 * the service result inside a BaseResponse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.IServices;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.ESOP;
using Fendevo.NetCore.O3App.Domain.Models.ESOP;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.ESOP
{
    [Authorize]
    public class ESOPController: BaseApiController<ESOPController>
    {
        private readonly IESOPService service;

        public ESOPController(IMapper mapper, ILogger<ESOPController> logger, IESOPService service)
          : base(mapper, logger)
        {
            this.service = service;
        }

        [HttpPost]
        public async Task<BaseResponse<object>> GetAnnounceAndFile([FromBody]  ESOPRequest request)
        {
            // The cast gives TryProcess a delegate with fixed input and output types. The output
            // here is object, so the response data has whatever shape the service returns.
            return await TryProcess((Func<ESOPRequest, Task<object>>)(async input => {
                return await service.GetAnnounceAndFile(input);
  }), request);
        }

        [HttpGet]
        public async Task<BaseResponse<ESopStationResponse>> GetSourceAndCode(string stationCode)
        {
            // On this GET, stationCode is bound from the request and reaches the service
            // unchanged, or as null when the caller leaves it out.
            return await TryProcess((Func<string, Task<ESopStationResponse>>)(async input => {
                return await service.GetSourceAndCode(input);
      }), stationCode);
        }
    }
}
