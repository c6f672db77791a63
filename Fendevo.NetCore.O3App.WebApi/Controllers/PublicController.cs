/*
 * Exposes an authorized POST endpoint that takes a raw JSON body and hands it, through the base
 * controller's TryProcess, to the injected public service, returning the service's result wrapped
 * in a BaseResponse.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Public.IServices;

namespace Fendevo.NetCore.O3App.WebApi.Controllers
{
    /// <summary>
    /// Placed on the class, this attribute requires an authenticated caller for every action in
    /// this controller.
    /// </summary>
    [Authorize]
    public class PublicController: BaseApiController<PublicController>
    {
        private readonly IPublicService service;

        public PublicController(
            IMapper mapper,
            ILogger<PublicController> logger,
            IPublicService Service) : base(mapper, logger)
        {
            service = Service;
        }

        [HttpPost]
        public async Task<BaseResponse<dynamic>> OpenWin([FromBody] JObject request)
        {
            return await TryProcess(async input => {
                return await service.OpenWin(input);
            }, request);
        }
        
    }
}
