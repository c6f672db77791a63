/*
 * Serves one authorised GET action that pages through a department's uncounted asset records,
 * packing the paging arguments into JSON and forwarding it to the injected service through
 * TryProcess.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.BaseData
{
    /// <summary>
    /// Description  : 资产盘点管理
    /// Date         : 2021-8-24
    /// </summary>
    [Authorize]
    public class AssetinventoryController : BaseApiController<AssetinventoryController>
    {
        private readonly IAssetinventoryServices _service;

        public AssetinventoryController(IMapper mapper, ILogger<AssetinventoryController> logger, IAssetinventoryServices Service) : base(mapper, logger)
        {
            _service = Service;
        }

        /// <summary>
        /// 获取本部门所有未盘点的资产
        /// </summary>
        /// <returns>ErrorCode:0 失败，1:成功返回</returns>
        [HttpGet]
        public async Task<BaseResponse<List<IAS_ASSETSINVENTORY>>> GetAllAssetinventoryUnRead(int pageNum, int pageCount)
        {
            // The property names pageNum and pageCount become the JSON keys the service reads, so
            // renaming a parameter renames its key; neither value is range-checked here.
            var data = new
            {
                pageNum,
                pageCount
            };
            // The lambda ignores its input and serialises the captured data object, the same
            // object passed as TryProcess's second argument, with callerName set explicitly.
            return await TryProcess((input) => _service.GetAllAssetinventoryUnRead(data.ToJson()),
               data, callerName: nameof(GetAllAssetinventoryUnRead));
        }
    }
}
