/*
 * Exposes asset stock-take operations over HTTP to signed-in callers. Each action forwards its
 * request object to IAssetInventoryService through the base class's TryProcess wrapper and returns
 * that call's BaseResponse. Two GET actions read inventory tasks and assets using the same
 * Inventory filter, and one POST action submits a Temporary object read from the request body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.Assets
{
    [Authorize]
    public class AssetInventoryController : BaseApiController<AssetInventoryController>
    {
        /// <summary>
        /// Assigned only in the constructor; every action reads it.
        /// </summary>
        private readonly IAssetInventoryService service;
        /// <summary>
        /// The injected assetInventoryService is the single service behind all three actions.
        /// </summary>
        public AssetInventoryController(IMapper mapper, ILogger<AssetInventoryController> logger, IAssetInventoryService assetInventoryService) : base(mapper, logger)
        {
            this.service = assetInventoryService;
        }

        /// <summary>
        /// 获取盘点任务
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<GetAssetInventory>>> GetAssetInventory(Inventory SData)
        {
            // The lambda ignores its input argument and calls the service with the captured SData,
            // which is also the object TryProcess receives as input; the other two actions follow
            // the same pattern.
            return await TryProcess(async (input) =>
            {
                return await this.service.GetAssetInventory(SData);
            }, SData);
        }


        /// <summary>
        /// 资产盘点功能
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<GetAssets>>> GetAssets(Inventory SData)
        {
            return await TryProcess(async (input) =>
            {
                return await this.service.GetAssets(SData);
            }, SData);
        }

        /// <summary>
        /// Excel保存
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<string>> TemporaryStorage([FromBody]Temporary SData)
        {
            // FromBody makes SData come from the request body, while the GET actions above do not
            // mark where their parameter is bound from.
            return await TryProcess(async (input) =>
            {
                return await this.service.TemporaryStorage(SData);
            }, SData);
        }
    }
}
