/*
 * Serves the data behind production reporting: resources by work center, teams for an employee,
 * earlier report history, barcode lookups and checks, counts, system parameters and messages. It
 * also submits and deletes reported resources. Query actions bind the whole query string into a
 * string dictionary, and the two write actions take the raw JSON body as a JObject, so no schema
 * is checked here. Key names and validation are left to IReportInfoLoadService. Each action passes
 * its raw input to the inherited TryProcess, and the lambda forwards that same input to the
 * service.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.IPadReport
{
    /// <summary>
    /// Class-level attribute that requires authentication for every action in this controller.
    /// </summary>
    [Authorize]
    public class ReportInfoLoadController : BaseApiController<ReportInfoLoadController>
    {
        private readonly IReportInfoLoadService service;
        public ReportInfoLoadController(IMapper mapper, ILogger<ReportInfoLoadController> logger
            , IReportInfoLoadService reportInfoLoadService)
            : base(mapper, logger)
        {
            service = reportInfoLoadService;
        }

        /// <summary>
        /// The dictionary collects every query-string pair, so a request with two parameters
        /// arrives as a two-entry dictionary. The service must look up the keys it needs and handle
        /// any that are absent.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<Basic>>> QueryResourceByWorkCenter([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                // Unlike InspectionController, this lambda uses input, the value TryProcess passes
                // back, rather than the captured argument.
                return await service.QueryResourceByWorkCenter(input);
            }, paramaters);
        }

        /// <summary>
        /// The action name differs from the service method it calls (GetTeamEmpTwo). Clients
        /// address GetTeamFromEmp, so renaming the service method does not change the endpoint.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<Basic>>> GetTeamFromEmp([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetTeamEmpTwo(input);
            }, paramaters);
        }

        /// <summary>
        /// Returns the history as typed ProductionAct records, while ReloadHisReports below returns
        /// an untyped dynamic result from the same kind of query input.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<ProductionAct>>> ReloadHisReport([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.ReloadReportHisReport(input);
            }, paramaters);
        }

        [HttpGet]
        public async Task<BaseResponse<dynamic>> ReloadHisReports([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.ReloadReportHisReports(input);
            }, paramaters);
        }

        /// <summary>
        /// This and ReloadSingeleResourceWeb take the same input and return one ProductionAct, but
        /// they call separate service methods.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<ProductionAct>> ReloadSingeleResource([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.ReloadSingeleResource(input);
            }, paramaters);
        }

        [HttpGet]
        public async Task<BaseResponse<ProductionAct>> ReloadSingeleResourceWeb([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.ReloadSingeleResourceWeb(input);
            }, paramaters);
        }

        /// <summary>
        /// JObject keeps the posted JSON unchanged, so nested arrays or objects reach the service
        /// intact. The result is the list of ProductionAct records returned by the service.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<List<ProductionAct>>> SubmitResouces([FromBody] JObject paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.SubmitResouces(input);
            }, paramaters);
        }

        /// <summary>
        /// Also takes the raw JSON body and returns a list of strings produced by the service.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<List<string>>> DeleteResources([FromBody] JObject paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.DeleteResources(input);
            }, paramaters);
        }

        [HttpGet]
        public async Task<BaseResponse<Dictionary<string, object>>> GetBarcodeInfo([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetBarcodeInfo(input);
            }, paramaters);
        }

        /// <summary>
        /// The boolean result comes straight from the service; this action adds no interpretation.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<bool>> CheckSNReportBarcode([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.CheckSNReportBarcode(input);
            }, paramaters);
        }

        /// <summary>
        /// The service's decimal result is returned as is inside the BaseResponse.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<decimal>> GetConutByTCCode([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetConutByTCCode(input);
            }, paramaters);
        }
        /// <summary>
        /// This action takes no parameters. string.Empty fills TryProcess's input argument, and the
        /// lambda never reads it.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<Dictionary<string, object>>> ReLoadReportSystemParam()
        {
            return await TryProcess(async (input) =>
            {
                return await service.ReLoadReportSystemParam();
            }, string.Empty);
        }

        /// <summary>
        /// Returns an untyped object, so the response shape is whatever the service builds.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetReportMessage([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetReportMessage(input);
            }, paramaters);
        }
    }
}
