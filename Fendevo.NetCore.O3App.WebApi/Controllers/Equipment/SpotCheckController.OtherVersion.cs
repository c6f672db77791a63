/*
 * Offers authorized spot-check endpoints: a paged PC search, a per-task detail lookup by finterid,
 * and a POST that submits a spot-check work order. The two queries wrap their string parameters in
 * an anonymous object and send its ToJson string to the injected service. The submit action passes
 * the bound SpotCheckType body to TryProcess.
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
    /// Description  : 点检管理
    /// Date         : 2021-11-11
    /// </summary>
    [Authorize]
    public class SpotCheckController : BaseApiController<SpotCheckController>
    {
        private readonly IDspotcheckService service;

        public SpotCheckController(IMapper mapper, ILogger<SpotCheckController> logger, IDspotcheckService spotcheckService) : base(mapper, logger)
        {
            service = spotcheckService;
        }
        /// <summary>
        /// PC端点检查询
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<GETSPOTCHECK>>> SpotTaskSearch(string pageIndex, string pageSize, string searchType, string type, string searchData)
        {
            // pageIndex and pageSize arrive as strings and are neither parsed nor range-checked
            // here, so non-numeric text reaches the service unchanged.
            var data = new { pageIndex, pageSize, searchType, type, searchData };
            return await TryProcess((input) => service.SpotTaskSearch(data.ToJson()),
               data, method: nameof(SpotTaskSearch));
        }

        /// <summary>
        ///  手机端点检查询
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<GETSPOTCHECK>>> SpotTaskSearchDetail(string finterid)
        {
            // finterid alone identifies the task; it is wrapped the same way as the search
            // parameters, so the service always receives a JSON string.
            var data = new { finterid };
            return await TryProcess((input) => service.SpotTaskSearchDetail(data.ToJson()),
               data, method: nameof(SpotTaskSearchDetail));
        }

        /// <summary>
        /// 点检工单提交
        /// </summary>
        /// <returns>ErrorCode:0 失败，1:成功返回</returns>
        [HttpPost]
        public async Task<BaseResponse<Dictionary<string, object>>> SpotTaskSubmit([FromBody] SpotCheckType SData)
        {
            // The service is called with the lambda's input parameter, not with SData directly;
            // SData is the value supplied to TryProcess alongside the action name.
            return await TryProcess(async (input) =>
            await service.SpotTaskSubmit(input), SData, method: nameof(SpotTaskSubmit)
            );
        }
    }

}
