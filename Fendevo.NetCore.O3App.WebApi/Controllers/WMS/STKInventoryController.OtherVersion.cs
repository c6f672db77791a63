/*
 * Lets an authenticated caller query stock inventory by posting a JSON filter, which goes
 * unchanged to ISTKInventoryService.QueryInventory. The result is a dictionary of named values. It
 * comes back inside a BaseResponse built by the base TryProcess wrapper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.WebApi.Controllers.WPN;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using Fendevo.NetCore.O3App.WebApi.Models.ViewModels;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class STKInventoryController : BaseApiController<SelBillController>
    {
        public STKInventoryController(IMapper mapper, ILogger<SelBillController> logger,ISTKInventoryService Service) : base(mapper, logger)
        {
            service = Service;
        }

        private readonly ISTKInventoryService service;
        [HttpPost]
        public async Task<BaseResponse<Dictionary<string, object>>> QueryInventory([FromBody] JObject request)
        {
            // The action name is passed to TryProcess as a string literal rather than through
            // nameof. Renaming the method will not update it.
            return await TryProcess(async input =>
            {
                return await service.QueryInventory(request);
            }, request, "", "QueryInventory");
        }
    }
}
