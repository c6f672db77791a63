/*
 * Serves spare-part endpoints on top of an injected ISpareParService. One authenticated GET
 * queries parts by type, equipment and name, and two POSTs send a SparePartStorage body to either
 * the storage or the inventory operation. Every action is wrapped in TryProcess like the other
 * equipment controllers.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.Equipment
{
    ///<summary>
    ///设备配件
    ///时间:2021/1/26
    ///</summary>
    [Authorize()]
    public class SparePartController : BaseApiController<SparePartController>
    {
        /// <summary>
        /// The only dependency; it is assigned in the constructor and used by all three actions.
        /// </summary>
        private readonly ISpareParService service;

        /// <summary>
        /// Initializes a new instance of the <see cref="SparePartController"/> class.
        /// </summary>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        /// <param name="sparepartService"></param>
        public SparePartController(IMapper mapper, ILogger<SparePartController> logger,
            ISpareParService sparepartService) : base(mapper, logger)
        {
            this.service = sparepartService;
        }


        /// <summary>
        /// 配件-可用（确认库存并完成入仓）
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<GetSparePart>>> GetSparePart(string basicType, string equipID,string sparePartName)
        {
            return await TryProcess(async (input) =>
            {
                // The anonymous object's property names become the serialized keys sent to the
                // service, so they follow the parameter names. Any of the three values is null
                // when it is left out of the query.
                return await service.GetSparePart(new
                {
                    basicType,
                    equipID,
                    sparePartName
                }.ToJson());
            }, new
            {
                basicType,
                equipID,
                sparePartName
            });
        }

        /// <summary>
        /// 设备工单-配件备份-入仓
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> SparePartStorage([FromBody] SparePartStorage SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.SparePartStorage(SData);
            }, SData);
        }

        /// <summary>
        /// 设备工单-配件备份-盘点
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> SparePartInventory([FromBody] SparePartStorage SData)
        {
            return await TryProcess(async (input) =>
            {
                // This action and SparePartStorage take the same SparePartStorage model; only the
                // service method chosen tells a storage entry from a stock count.
                return await service.SparePartInventory(SData);
            }, SData);
        }


    }
}
