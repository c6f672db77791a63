/*
 * Exposes production reporting actions, each passing its raw input to the injected report produce
 * service through TryProcess and returning the result in a BaseResponse. Most POST actions accept
 * an untyped JObject body, so this layer checks no fields and the service reads whatever keys it
 * needs. Some actions come in a pair, with and without a Web suffix; in each pair the Web version
 * returns a string and the other returns a ProductionAct. DoAbnormalCallWeb binds a typed body,
 * CheckInspectionStatus reads the query string into a dictionary, and GetComputerId calls no
 * service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.IPadReport
{
    [Authorize]
    public class ReportProduceController : BaseApiController<ReportInfoLoadController>
    {
        private readonly IReportProduceService _service;

        /// <summary>
        /// Both the base class and the logger use ReportInfoLoadController as their type argument.
        /// As a result, entries logged through this logger fall under that type's category.
        /// </summary>
        public ReportProduceController(IMapper mapper, ILogger<ReportInfoLoadController> logger, IReportProduceService reportProduceService)
            : base(mapper, logger)
        {
            _service = reportProduceService;
        }

        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> SubmitEmployee([FromBody] JObject paramaters)
        {
            // The parsed JObject goes to the service unchanged. A missing or misspelled key is not
            // caught here.
            return await TryProcess(
                async (input) => await _service.SubmitEmployee(input),
                paramaters);
        }

        [HttpPost]
        public async Task<BaseResponse<string>> SubmitEmployeeWeb([FromBody] JObject paramaters)
        {
            return await TryProcess(
                async (input) => await _service.SubmitEmployeeWeb(input),
                paramaters);
        }

        /// <summary>
        /// The action name SubmitEmquipment is also the URL segment. A caller must use this exact
        /// spelling.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> SubmitEmquipment([FromBody] JObject paramaters)
        {
            return await TryProcess(
                async (input) => await _service.SubmitEmquipment(input),
                paramaters);
        }

        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessStart([FromBody] JObject paramaters)
        {
            // Action and service method names differ here, with ProcessStart calling
            // ProcessStartServices, so a search by action name will not find the service method.
            return await TryProcess(
            async (input) => await _service.ProcessStartServices(input),
            paramaters);
        }

        [HttpPost]
        public async Task<BaseResponse<string>> ProcessStartWeb([FromBody] JObject paramaters)
        {
            return await TryProcess(
            async (input) => await _service.ProcessStartServicesWeb(input),
            paramaters);
        }

        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessInputMould([FromBody] JObject paramaters)
        {
            return await TryProcess(
            async (input) => await _service.ProcessInputMould(input),
            paramaters);
        }

        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessInputMaterial([FromBody] JObject paramaters)
        {
            return await TryProcess(
            async (input) => await _service.ProcessInputMaterialServices(input),
            paramaters);
        }

        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessWarningCall([FromBody] JObject paramaters)
        {
            return await TryProcess(
            async (input) => await _service.ProcessWarningCallServices(input),
            paramaters);
        }

        [HttpPost]
        public async Task<BaseResponse<string>> DoAbnormalCallWeb([FromBody] DoAbnormalCall SData)
        {
            // As with the other typed bodies, the lambda uses the captured SData rather than its
            // input parameter.
            return await TryProcess(
            async (input) => await _service.DoAbnormalCallWeb(SData),
            SData);
        }

        [HttpGet]
        public async Task<BaseResponse<string>> CheckInspectionStatus([FromQuery] Dictionary<string, string> paramaters)
        {
            // With [FromQuery] on a dictionary, each query-string key and value becomes an entry.
            // For example, ?station=A&order=7 gives the entries station=A and order=7.
            return await TryProcess(
            async (input) => await _service.CheckInspectionStatusServices(input),
            paramaters);

        }

        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessChangeState([FromBody] JObject paramaters)
        {
            return await TryProcess(
            async (input) => await _service.ProcessChangeStateServices(input),
            paramaters);

        }

        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessAllCancel([FromBody] JObject paramaters)
        {
            // Like the other calls, ProcessAllCancel expects its body as a JObject, and its result
            // comes back in a BaseResponse.
            return await TryProcess(
            async (input) => await _service.ProcessAllCancelServices(input),
            paramaters);

        }

        [HttpPost]
        public async Task<BaseResponse<string>> ProcessAllCancelWeb([FromBody] JObject paramaters)
        {
            return await TryProcess(
            async (input) => await _service.ProcessAllCancelServicesWeb(input),
            paramaters);
        }

        [HttpPost]
        public async Task<BaseResponse<ProductionAct>> ProcessReport([FromBody] JObject paramaters)
        {
            return await TryProcess(
            async (input) => await _service.ProcessReportServices(input),
            paramaters);
        }

        [HttpGet]
        public BaseResponse<string> GetComputerId()
        {
            // Builds the response directly without TryProcess. It returns a new random GUID on
            // every call, so a client that wants a stable id must keep the first value it
            // receives. Success and a 200 status are set outright because no step here can report
            // failure.
            return new BaseResponse<string>
            {
                Data = System.Guid.NewGuid().ToString(),
                Message = "",
                Success = true,
                StatusCode = 200
            };
        }
    }
}
