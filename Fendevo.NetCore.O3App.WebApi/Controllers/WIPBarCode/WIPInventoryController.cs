/*
 * Serves WIP barcode and bin queries and transfers through authorized endpoints that delegate to
 * IWIPInventoryService via TryProcess. GetWIPScheme is a GET that binds GetWIPSchemeFrom, and
 * UpdateWIPBarcode binds the same type from the body. GetWIPBarcode takes a JObject, checks the
 * service's status and unwraps the result itself, while the other two return the service result
 * directly.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WIPBarCode
{
    /// <summary>
    /// 测试调仓
    /// </summary>
    [Authorize]
    public class WIPInventoryController : BaseApiController<WIPInventoryController>
    {
        /// <summary>
        /// The single injected service used by all three actions, assigned once in the constructor.
        /// </summary>
        private readonly IWIPInventoryService service;


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="WIPInventoryService"></param>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        public WIPInventoryController(IMapper mapper, ILogger<WIPInventoryController> logger, IWIPInventoryService WIPInventoryService) : base(mapper, logger)
        {
            service = WIPInventoryService;
        }
        /// <summary>
        /// 查询仓位条码对应情况
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<GetWIPSchemeTo>> GetWIPScheme(GetWIPSchemeFrom SData)
        {
            // The lambda ignores input and passes the captured SData instead, which is the same
            // object TryProcess was given.
            return await TryProcess(async (GetWIPSchemeFrom input) =>
            {
                //获取数据
                return await service.GetWIPScheme(SData);
            }, SData);
        }
        /// <summary>
        /// 老调仓接口，获取条码信息
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> GetWIPBarcode([FromBody] JObject data)
        {
            return await TryProcess(async (JObject input) =>
            {
                //1.获取条码信息
                var p = await service.GetWIPBarcode(data);
                // A null result, or one whose Status is RetStatus.Failure, becomes an
                // O3AppException carrying the service message. For a null result that message is
                // null.
                if (p == null || p.Status == RetStatus.Failure)
                {
                    throw new O3AppException(p?.Message);
                }
                // Only the "data" entry of the result's Data dictionary is returned. If Data is
                // not a Dictionary<string, object>, the cast throws InvalidCastException, and a
                // missing "data" key throws KeyNotFoundException.
                return ((Dictionary<string, object>)p.Data)["data"];
            }, data);
        }

        /// <summary>
        /// 老调仓接口，头尾调拨
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> UpdateWIPBarcode([FromBody] GetWIPSchemeFrom SData)
        {
            return await TryProcess(async (GetWIPSchemeFrom input) =>
            {
                //执行头尾调拨
                return await service.UpdateWIPBarcode(SData);
            }, SData);
        }
    }
}
