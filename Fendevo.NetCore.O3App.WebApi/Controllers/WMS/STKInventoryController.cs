/*
 * Answers stock inventory queries. The single POST action forwards the raw JObject body to
 * ISTKInventoryService and returns the dictionary it gets back through TryProcess.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 库存查询接口
    /// </summary>
    [Authorize]
    public class STKInventoryController : BaseApiController<SelBillController>
    {
        /// <summary>
        /// The injected inventory service, used only by QueryInventory.
        /// </summary>
        private readonly ISTKInventoryService service;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="Service"></param>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        public STKInventoryController(IMapper mapper, ILogger<SelBillController> logger, ISTKInventoryService Service) : base(mapper, logger)
        {
            service = Service;
        }

        /// <summary>
        /// 查询库存
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<Dictionary<string, object>>> QueryInventory([FromBody] JObject request)
        {
            // The lambda reads the captured request rather than input, though both refer to the
            // same JObject.
            return await TryProcess(async (JObject input) =>
            {
                //1.查询库存
                Dictionary<string, object> p = await service.QueryInventory(request);
                // The dictionary from the service is returned whole, without the "data" extraction
                // done in the barcode controllers.
                return p;
            }, request);
        }
    }

}
