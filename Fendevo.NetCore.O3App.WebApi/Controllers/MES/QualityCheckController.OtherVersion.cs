/*
 * Exposes quality-inspection bill operations over HTTP: searching bills, loading one bill's
 * details, saving a bill, marking its inspection complete, and building the content of a
 * query-condition window. Each action passes its request body to the injected IQualityCheckService
 * inside the base controller's TryProcess, which wraps the service result in a
 * BaseResponse<object>. The controller keeps no state besides the service reference set in the
 * constructor. It does not reshape the data in either direction.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Controllers.WPN;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.MES
{
    /// <summary>
    /// [Authorize] on the class means every action below requires an authenticated caller.
    /// </summary>
    [Authorize]
    public class QualityCheckController : BaseApiController<QualityCheckController>
    {
        /// <summary>
        /// The mapper and logger are handed to the base controller. Only the service is kept here.
        /// </summary>
        public QualityCheckController(IMapper mapper, ILogger<QualityCheckController> logger,IQualityCheckService Service) : base(mapper, logger)
        {
            service = Service;
        }

        private readonly IQualityCheckService service;
        /// <summary>
        /// 根据输入内容查询质检单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> SearchQualityBill([FromBody] JObject request)
        {
            // The JObject is forwarded untouched. The controller does not check which fields it
            // holds, so field names and validation are left to the service.
            return await TryProcess(async input =>
            {
                return await service.SearchQualityBill(input);
            }, request, "", nameof(SearchQualityBill));
        }
        /// <summary>
        /// 获得质检单详情
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> GetQualityBill([FromBody] JObject request)
        {
            return await TryProcess(async input =>
            {
                return await service.GetQualityBill(input);
            }, request, "", nameof(GetQualityBill));
        }

        /// <summary>
        /// 保存质检单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> SaveQualityBill([FromBody] T_SFC_QUALITY request)
        {
            // Unlike the search, detail and window actions, this action and
            // QualityBillInspectionCompleted bind the body to the T_SFC_QUALITY model rather than
            // a JObject. The posted JSON must therefore match that model's shape.
            return await TryProcess(async input =>
            {
                return await service.SaveQualityBill(input);
            }, request, "", nameof(SaveQualityBill));
        }

        /// <summary>
        /// 质检单检验完成
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> QualityBillInspectionCompleted([FromBody] T_SFC_QUALITY request)
        {
            return await TryProcess(async input =>
            {
                return await service.QualityBillInspectionCompleted(input);
            }, request, "", nameof(QualityBillInspectionCompleted));
        }
        /// <summary>
        /// 生成查询条件窗口输出内容
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> OpenWin([FromBody] JObject request)
        {
            // Returns whatever the service builds for the query-condition window, with no change
            // made here.
            return await TryProcess(async input =>
            {
                return await service.OpenWin(input);
            }, request, "", nameof(OpenWin));
        }
    }
}
