/*
 * Provides authorized spare-part endpoints: a GET query and two POSTs. The query packs basicType,
 * equipID and sparePartName into one anonymous object and passes its ToJson string to the service.
 * The POSTs hand the bound SparePartStorage body straight to the service, one for stock in and out
 * and one for stocktaking. Each action goes through the base TryProcess with its own name as
 * method.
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
    /// <summary>
    /// Description  : 备件管理
    /// Date         : 2021-11-11
    /// </summary>
    [Authorize]
    public class SparePartController : BaseApiController<SparePartController>
    {
        /// <summary>
        /// Injected spare-part service that every action delegates to.
        /// </summary>
        private readonly ISpareParService service;

        public SparePartController(IMapper mapper, ILogger<SparePartController> logger, ISpareParService sparepartService) : base(mapper, logger)
        {
            service = sparepartService;
        }

        /// <summary>
        /// 备件查询
        /// </summary>
        /// <returns>ErrorCode:0 失败，1:成功返回</returns>
        [HttpGet]
        public async Task<BaseResponse<List<GetSparePart>>> GetSparePart(string basicType, string equipID, string sparePartName)
        {
            // Any of the three filters may be null when missing from the query string; they are
            // serialized as they are, with no defaulting here.
            var data = new { basicType, equipID, sparePartName };
            return await TryProcess((input) => service.GetSparePart(data.ToJson()),
               data, method: nameof(GetSparePart));
        }

        /// <summary>
        /// 新增备件出入库
        /// </summary>
        /// <returns>ErrorCode:0 失败，1:成功返回</returns>
        [HttpPost]
        public async Task<BaseResponse<string>> SparePartStorage([FromBody] SparePartStorage SData)
        {
            return await TryProcess(async (input) =>
            await service.SparePartStorage(SData), SData, method: nameof(SparePartStorage)
            );
        }


        /// <summary>
        /// 备件盘点
        /// </summary>
        /// <returns>ErrorCode:0 失败，1:成功返回</returns>
        [HttpPost]
        public async Task<BaseResponse<string>> SparePartInventory([FromBody] SparePartStorage SData)
        {
            // Takes the same body model as SparePartStorage; only the service method called
            // differs.
            return await TryProcess(async (input) =>
            await service.SparePartInventory(SData), SData, method: nameof(SparePartInventory)
            );
        }

    }
}
