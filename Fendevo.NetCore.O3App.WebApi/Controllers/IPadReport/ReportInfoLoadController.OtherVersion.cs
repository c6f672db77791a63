/*
 * Serves the production reporting endpoints for loading resources by work center, team attendance,
 * historical reports, submitting and deleting resources, checking scanned barcodes, and refreshing
 * parameters and messages. Every action forwards its raw input to IReportInfoLoadService through
 * TryProcess. GET actions bind the query string into a Dictionary<string, string>, POST actions
 * take the body as an untyped JObject, and the lambda passes its input argument on to the service.
 * The controller reads no keys itself, so which keys are required, and in what format, is up to
 * the service. It holds no state besides the injected service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model.Settings;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.IPadReport
{
    /// <summary>
    /// No action here opts out of this attribute, so every endpoint requires an authorized caller.
    /// </summary>
    [Authorize]
    public class ReportInfoLoadController : BaseApiController<ReportInfoLoadController>
    {


        /// <summary>
        /// This is the single dependency that all actions delegate to. It is set once in the
        /// constructor.
        /// </summary>
        private readonly IReportInfoLoadService service;

        public ReportInfoLoadController(
            IMapper mapper,
            ILogger<ReportInfoLoadController> logger,
          IReportInfoLoadService reportInfoLoadService
            ) : base(mapper, logger)
        {

            // The mapper and logger are handed to the base controller. Only the service is kept
            // here.
            service = reportInfoLoadService;
        }
        /// <summary>
        /// 根据工作中心上资源
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<Basic>>> QueryResourceByWorkCenter([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // Unlike the inspection controller, this lambda forwards the input it receives
                // rather than capturing paramaters. paramaters itself goes in as TryProcess's
                // second argument.
                return await service.QueryResourceByWorkCenter(input);
            }, paramaters);
        }
        /// <summary>
        /// 获取可报考勤信息
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<Basic>>> GetTeamFromEmp([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // The action name and the service method differ: GetTeamFromEmp calls
                // GetTeamEmpTwo.
                return await service.GetTeamEmpTwo(input);
            }, paramaters);
        }
        /// <summary>
        /// 加载历史报工
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<ProductionAct>>> ReloadHisReport([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // This single variant returns List<ProductionAct>. ReloadHisReports below calls
                // ReloadReportHisReports and returns its result as an untyped object.
                return await service.ReloadReportHisReport(input);
            }, paramaters);
        }
        /// <summary>
        /// 加载历史报工多个
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> ReloadHisReports([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.ReloadReportHisReports(input);
            }, paramaters);
        }
        /// <summary>
        /// 重载资源
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<ProductionAct>> ReloadSingeleResource([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // This returns a single ProductionAct, where the historical reload actions return
                // a list or an untyped object.
                return await service.ReloadSingeleResource(input);
            }, paramaters);
        }
        /// <summary>
        /// 重载资源(网页端)
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<ProductionAct>> ReloadSingeleResourceWeb([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // This takes the same input shape as ReloadSingeleResource but calls the service's
                // ReloadSingeleResourceWeb method.
                return await service.ReloadSingeleResourceWeb(input);
            }, paramaters);
        }
        /// <summary>
        /// 提交资源
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<List<ProductionAct>>> SubmitResouces([FromBody] JObject paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // The JObject body reaches the service unchanged, so any JSON object shape is
                // accepted at this layer. The service's ProductionAct list is returned.
                return await service.SubmitResouces(input);
            }, paramaters);
        }
        /// <summary>
        /// 删除资源
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<List<string>>> DeleteResources([FromBody] JObject paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // This is also a POST with a JObject body. The service's list of strings is
                // returned wrapped in BaseResponse<List<string>>.
                return await service.DeleteResources(input);
            }, paramaters);
        }
        /// <summary>
        /// 扫描获取信息
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<Dictionary<string, object>>> GetBarcodeInfo([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // The result is a string-keyed dictionary of values assembled by the service from
                // the query input.
                return await service.GetBarcodeInfo(input);
            }, paramaters);
        }

        /// <summary>
        /// 检查资源是否需要报工
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<bool>> CheckSNReportBarcode([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // The service answers with a bool, which is wrapped in BaseResponse<bool>.
                return await service.CheckSNReportBarcode(input);
            }, paramaters);
        }

        /// <summary>
        /// 通过完工条码获取数量
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<decimal>> GetConutByTCCode([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // The quantity comes back as a decimal, so fractional counts pass through
                // unrounded.
                return await service.GetConutByTCCode(input);
            }, paramaters);
        }
        /// <summary>
        /// 刷新其他
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<Dictionary<string, object>>> ReLoadReportSystemParam()
        {
            return await TryProcess(async (input) =>
            {
                // No query is read. string.Empty is passed as TryProcess's input, and the lambda
                // does not use it.
                return await service.ReLoadReportSystemParam();
            }, string.Empty);
        }

        /// <summary>
        /// 刷新消息
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetReportMessage([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // This follows the same pass-through pattern, and the message result is returned
                // as an untyped object.
                return await service.GetReportMessage(input);
            }, paramaters);
        }
    }
}
