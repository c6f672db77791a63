/*
 * Exposes two ESOP lookups to authorized callers. Each action passes its input unchanged to the
 * injected IESOPService through the base controller's TryProcess and returns the service's result
 * inside a BaseResponse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.ESOP;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.ESOP
{
    [Authorize]
    public class ESOPController:BaseApiController<ESOPController>
    {
        /// <summary>
        /// This service reference is the only state the controller keeps, and every action forwards
        /// its work to it.
        /// </summary>
        private readonly IESOPService service;

        public ESOPController(IMapper mapper,ILogger<ESOPController> logger,IESOPService service) : base(mapper, logger)
        {
            this.service = service;
        }

        [HttpPost]
        public async Task<BaseResponse<object>> GetAnnounceAndFile([FromBody] ESOPRequest request)
        {
            // The request comes from the JSON body, and the result is typed only as object, so the
            // service decides its shape.
            return await TryProcess(async input =>
            {
                return await service.GetAnnounceAndFile(input) ;
            }, request);
        }

        [HttpGet]
        public async Task<BaseResponse<Domain.Models.ESOP.ESopStationResponse>> GetSourceAndCode(string stationCode)
        {
            // stationCode is a plain string bound by name, such as from the query string, and it
            // reaches the service with no check here.
            return await TryProcess(async input =>
            {
                return await service.GetSourceAndCode(input);
            }, stationCode);
        }
    }
}
