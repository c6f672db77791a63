/*
 * Exposes quality inspection bills over authorized POST endpoints. Each action passes its body to
 * TryProcess from the base controller, together with a lambda that forwards the body to the
 * injected IQualityCheckService. Search, get and open-window requests arrive as free-form JObject
 * bodies, while save and completion requests bind to the T_SFC_QUALITY model. Apart from the
 * service reference the controller holds no state, so its actions do not depend on one another or
 * on call order.
 */
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.Model;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.MES
{
    /// <summary>
    /// 质量检查
    /// </summary>
    [Authorize]
    public class QualityCheckController : BaseApiController<QualityCheckController>
    {
        /// <summary>
        /// The injected service behind every action in this controller. It is set once in the
        /// constructor and never reassigned.
        /// </summary>
        private readonly IQualityCheckService service;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="Service"></param>
        /// <param name="mapper"></param>
        /// <param name="logger"></param>
        public QualityCheckController(IMapper mapper, ILogger<QualityCheckController> logger, IQualityCheckService Service) : base(mapper, logger)
        {
            service = Service;
        }

        /// <summary>
        /// 查询检验单
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> SearchQualityBill([FromBody] JObject request)
        {
            // The lambda receives the same JObject that TryProcess gets as its second argument, so
            // the service sees the request body unchanged.
            return await TryProcess(async (JObject input) =>
            {
                return await service.SearchQualityBill(input);
            }, request);
        }
        /// <summary>
        /// 返回检验单
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> GetQualityBill([FromBody] JObject request)
        {
            return await TryProcess(async (JObject input) =>
            {
                return await service.GetQualityBill(input);
            }, request);
        }
        /// <summary>
        /// 保存检验单
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> SaveQualityBill([FromBody] T_SFC_QUALITY request)
        {
            
            // The bound T_SFC_QUALITY body goes to the service as is, because this controller
            // checks none of its fields itself.
            return await TryProcess(async (T_SFC_QUALITY input) =>
            {
                return await service.SaveQualityBill(input);
            }, request);
        }
        /// <summary>
        /// 检验单检验完成
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> QualityBillInspectionCompleted([FromBody] T_SFC_QUALITY request)
        {
            
            // This action uses the same T_SFC_QUALITY model as SaveQualityBill, and only the
            // service method called differs.
            return await TryProcess(async (T_SFC_QUALITY input) =>
            {
                return await service.QualityBillInspectionCompleted(input);
            }, request);
        }

        /// <summary>
        /// 打开指定窗口
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> OpenWin([FromBody] JObject request)
        {
            return await TryProcess(async (JObject input) =>
            {
                return await service.OpenWin(input);
            }, request);
        }

    }
}
