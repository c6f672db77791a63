/*
 * Serves the iPad and web screens of a production reporting flow: scanning the reporting employee
 * and the equipment, starting production, scanning mould and material, raising abnormal calls,
 * stop and cancel actions, and a final submission. Every action except GetComputerId hands its raw
 * input unchanged to a matching IReportProduceService method through the base controller's
 * TryProcess and returns that result. The iPad actions return ProductionAct data, while the Web
 * variants return a string. GetComputerId calls no service and builds its response directly.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.IPadReport
{
    /// <summary>
    /// Authorize is set on the class and no action opts out, so every endpoint here requires an
    /// authorized caller, GetComputerId included.
    /// </summary>
    [Authorize]
    public class ReportProduceController : BaseApiController<ReportInfoLoadController>
    {
        /// <summary>
        /// Holds the injected service that does all the reporting work. The controller keeps no
        /// other state.
        /// </summary>
        private readonly IReportProduceService _service;
        public ReportProduceController(IMapper mapper, ILogger<ReportInfoLoadController> logger, IReportProduceService reportProduceService) : base(mapper, logger)
        {
            _service = reportProduceService;
        }

        #region 批次分析（IPad底層專用）
        /// <summary>
        /// 1.掃描報工人員
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> SubmitEmployee([FromBody] JObject paramaters)
        {
            // The body binds to a free-form JObject, so any JSON object gets through. Its field
            // names and types are checked only by the service method.
            return await TryProcess(async input =>
            {
                return await _service.SubmitEmployee(input);
            }, paramaters);
        }

        /// <summary>
        /// 1-1.掃描報工人員
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<string>> SubmitEmployeeWeb([FromBody] JObject paramaters)
        {
            // Takes the same kind of input as SubmitEmployee, but the web service method returns a
            // string instead of a ProductionAct.
            return await TryProcess(async input =>
            {
                return await _service.SubmitEmployeeWeb(input);
            }, paramaters);
        }
        /// <summary>
        /// 2.掃描設備
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> SubmitEmquipment([FromBody] JObject paramaters)
        {
            // Equipment scan. As with the other iPad steps, the ProductionAct that the service
            // returns goes back to the client.
            return await TryProcess(async input =>
            {
                return await _service.SubmitEmquipment(input);
            }, paramaters);
        }
        /// <summary>
        /// 3.點選開始生產
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessStart([FromBody] JObject paramaters)
        {
            return await TryProcess(async input =>
            {
                // The action name differs from the service method it calls, ProcessStartServices.
                // The Web variant below has the same summary and calls ProcessStartServicesWeb.
                return await _service.ProcessStartServices(input);
            }, paramaters);
        }

        /// <summary>
        /// 3.點選開始生產
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<string>> ProcessStartWeb([FromBody] JObject paramaters)
        {
            return await TryProcess(async input =>
            {
                return await _service.ProcessStartServicesWeb(input);
            }, paramaters);
        }
        /// <summary>
        /// 4.掃描模具
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessInputMould([FromBody] JObject paramaters)
        {
            return await TryProcess(async input =>
            {
                // Mould scan and the material scan below follow the same pattern, so any field
                // rules for either scan sit in the service.
                return await _service.ProcessInputMould(input);
            }, paramaters);
        }
        /// <summary>
        /// 5.掃描原料
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessInputMaterial([FromBody] JObject paramaters)
        {
            return await TryProcess(async input =>
            {
                return await _service.ProcessInputMaterialServices(input);
            }, paramaters);
        }
        /// <summary>
        ///6.呼叫維修
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessWarningCall([FromBody] JObject paramaters)
        {
            return await TryProcess(async input =>
            {
                // Repair call from the iPad flow. The web screen uses DoAbnormalCallWeb instead,
                // which takes a typed model.
                return await _service.ProcessWarningCallServices(input);
            }, paramaters);
        }

        /// <summary>
        /// 6-1.异常呼叫紀錄（網頁）
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<string>> DoAbnormalCallWeb([FromBody] DoAbnormalCall SData)
        {
            // Unlike the other POST actions, the body binds to the typed DoAbnormalCall model
            // rather than a JObject, and the lambda passes SData itself to the service.
            return await TryProcess(async input =>
            {
                return await _service.DoAbnormalCallWeb(SData);
            }, SData);
        }

        /// <summary>
        /// 6-2.查詢當前PQC狀態（網頁）
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<string>> CheckInspectionStatus([FromQuery] Dictionary<string, string> paramaters)
        {
            // This GET action binds the query string into a string dictionary and hands it to the
            // service whole. The service decides which keys are needed.
            return await TryProcess(async input =>
            {
                return await _service.CheckInspectionStatusServices(input);
            }, paramaters);
        }

        /// <summary>
        /// 7.點擊換模&其他停機
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessChangeState([FromBody] JObject paramaters)
        {
            return await TryProcess(async input =>
            {
                // One endpoint covers both mould change and other stops. The controller has no
                // parameter for the stop kind, so any distinction must travel inside the JSON
                // body.
                return await _service.ProcessChangeStateServices(input);
            }, paramaters);
        }
        /// <summary>
        /// 8.點擊取消
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessAllCancel([FromBody] JObject paramaters)
        {
            return await TryProcess(async input =>
            {
                // iPad cancel, which returns ProductionAct. The Web cancel below takes the same
                // JObject input but returns a string.
                return await _service.ProcessAllCancelServices(input);
            }, paramaters);
        }

        /// <summary>
        /// 8-1.點擊取消(網頁)
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<string>> ProcessAllCancelWeb([FromBody] JObject paramaters)
        {
            return await TryProcess(async input =>
            {
                return await _service.ProcessAllCancelServicesWeb(input);
            }, paramaters);
        }

        /// <summary>
        /// 9.送出Dashboard
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessReport([FromBody] JObject paramaters)
        {
            return await TryProcess(async input =>
            {
                // Final step of the numbered flow: it sends the report to the dashboard through
                // ProcessReportServices.
                return await _service.ProcessReportServices(input);
            }, paramaters);
        }

        [HttpGet]
        public BaseResponse<string> GetComputerId()
        {
            // Builds a new random GUID on every call and stores nothing, so each call yields a
            // fresh id. Guid.ToString gives 36 characters as hex groups of 8-4-4-4-12 joined by
            // hyphens. The status is set to 200 here rather than coming from TryProcess.
            return new BaseResponse<string>()
            {
                Data = Guid.NewGuid().ToString(),
                Message = "",
                Success = true,
                StatusCode = StatusCodes.Status200OK
            };
        }

        #endregion
    }
}
