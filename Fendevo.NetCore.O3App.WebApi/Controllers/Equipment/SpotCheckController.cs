/*
 * Provides spot-check task endpoints backed by IDspotcheckService: a paged task search, a detail
 * lookup by finterid and a submission of checked items. The two GETs serialize their query values
 * to JSON for the service. The POST hands its SpotCheckType body to the service through
 * TryProcess's input parameter rather than the captured variable, and returns an untyped
 * dictionary.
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
    ///设备点检相关
    ///时间:2020-11-18
    ///</summary>
    [Authorize()]
    public class SpotCheckController : BaseApiController<SpotCheckController>
    {
        /// <summary>
        /// Injected once and used by all three actions.
        /// </summary>
        private readonly IDspotcheckService service;

        /// <summary>
        /// Initializes a new instance of the <see cref="SpotCheckController"/> class.
        /// </summary>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        /// <param name="spotcheckService"></param>
        public SpotCheckController(IMapper mapper, ILogger<SpotCheckController> logger,
            IDspotcheckService spotcheckService) : base(mapper, logger)
        {
            this.service = spotcheckService;
        }

        /// <summary>
        /// 设备-点检任务-查询点检工单
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<GETSPOTCHECK>>> SpotTaskSearch(string pageIndex, string pageSize, string searchType, string type, string searchData)
        {
            return await TryProcess(async (input) =>
            {
                // pageIndex and pageSize are strings here, so paging arithmetic and defaults for
                // missing values are left to the service.
                return await service.SpotTaskSearch(new
                {
                    pageIndex,
                    pageSize,
                    searchType,
                    type,
                    searchData
                }.ToJson());
            }, new
            {
                pageIndex,
                pageSize,
                searchType,
                type,
                searchData
            });
        }

        /// <summary>
        /// 设备-点检任务-查看点检项点
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<GETSPOTCHECK>>> SpotTaskSearchDetail(string finterid)
        {
            return await TryProcess(async (input) =>
            {
                // Both GET actions return List<GETSPOTCHECK>, so the detail lookup reuses the
                // task-search model.
                return await service.SpotTaskSearchDetail(new
                {
                    finterid
                }.ToJson());
            }, new
            {
                finterid
            });
        }

        /// <summary>
        /// 设备-点检任务-点检项点提交
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<Dictionary<string, object>>> SpotTaskSubmit([FromBody] SpotCheckType SData)
        {
            return await TryProcess(async (input) =>
            {
                // The lambda passes its input rather than SData, so the service receives whatever
                // TryProcess supplies as input. A change to how TryProcess forwards its second
                // argument changes what gets submitted here.
                Dictionary<string, object> result = await service.SpotTaskSubmit(input);
                return result;
            }, SData);
        }


    }
}
