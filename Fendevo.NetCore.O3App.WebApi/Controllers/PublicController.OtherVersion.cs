/*
 * Exposes one POST action that hands the raw JSON body to the injected public service's OpenWin
 * and runs that call through the base controller's TryProcess, so the caller gets back a
 * BaseResponse of object.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Public.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers
{
    /// <summary>
    /// Callers must pass the default authorization check before any action in this controller runs.
    /// </summary>
    [Authorize]
    public class PublicController : BaseApiController<PublicController>
    {
        private readonly IPublicService service;
        public PublicController(IMapper mapper,
            ILogger<PublicController> logger, IPublicService Service) : base(mapper, logger)
        {
            service = Service;
        }

        [HttpPost]
        public async Task<BaseResponse<object>> OpenWin([FromBody] JObject request)
        {
            return await TryProcess<JObject, object>(async (JObject input) => await service.OpenWin(input), request, "", "OpenWin");
        }
    }
}
