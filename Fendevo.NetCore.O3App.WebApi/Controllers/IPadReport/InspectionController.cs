/*
 * Exposes the inspection workflow as HTTP endpoints: first inspections, process inspections,
 * process-code scanning, assigned documents and abnormal calls. Each action binds a request model
 * and passes it, together with a lambda, to the inherited TryProcess, which returns the
 * BaseResponse the client receives. The lambda forwards the model to IInspectionService, which
 * does all the work. The controller keeps no state beyond the injected service, and no action
 * depends on another having run first.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.IPadReport
{
    /// <summary>
    /// Applied at class level, so every action below requires an authenticated user and
    /// unauthenticated requests are challenged before any action code runs.
    /// </summary>
    [Authorize]
    public class InspectionController : BaseApiController<InspectionController>
    {
        /// <summary>
        /// The only dependency used by the actions; each action is a thin pass-through to the
        /// matching method on this service.
        /// </summary>
        private readonly IInspectionService service;
        public InspectionController(IMapper mapper, ILogger<InspectionController> logger
            , IInspectionService inspectionService)
            : base(mapper, logger)
        {
            service = inspectionService;
        }

        [HttpGet]
        public async Task<BaseResponse<List<dynamic>>> GetFirstInspection(GetFirstInspection SData)
        {
            // The lambda ignores its input argument and reads the captured SData. That works
            // because SData is also the value handed to TryProcess as input, so both refer to the
            // same object.
            return await TryProcess(async (input) =>
            {
                return await service.GetFirstInspection(SData);
            }, SData);
        }

        /// <summary>
        /// Same request model as GetFirstInspection, but the result is one dynamic value instead of
        /// a list of dynamic rows, so clients pick the shape by action name.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<dynamic>> GetFirstInspections(GetFirstInspection SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetFirstInspections(SData);
            }, SData);
        }


        /// <summary>
        /// [FromBody] makes this save read its model from the JSON request body, while the GET
        /// actions bind their models from the request.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> SaveFirstInspection([FromBody] SaveFirstInspection SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.SaveFirstInspection(SData);
            }, SData);
        }

        /// <summary>
        /// Process inspections reuse the GetFirstInspection request model for both the list and the
        /// single-value variant below.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<dynamic>>> GetProcessInspection(GetFirstInspection SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetProcessInspection(SData);
            }, SData);
        }

        [HttpGet]
        public async Task<BaseResponse<dynamic>> GetProcessInspections(GetFirstInspection SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetProcessInspections(SData);
            }, SData);
        }

        [HttpGet]
        public async Task<BaseResponse<dynamic>> ScanProcessCode(ScanProcessCode SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.ScanProcessCode(SData);
            }, SData);
        }

        /// <summary>
        /// This is the only action in the controller decorated with the Idempotent filter, so
        /// whatever that filter enforces applies to this save alone and not to SaveFirstInspection
        /// or DoAbnormalCall.
        /// </summary>
        [HttpPost]
        [Fendevo.NetCore.O3App.WebApi.Filters.Idempotent]
        public async Task<BaseResponse<dynamic>> SaveProcessInspection([FromBody] SaveProcessInspection SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.SaveProcessInspection(SData);
            }, SData);
        }

        [HttpGet]
        public async Task<BaseResponse<dynamic>> GetAssignDocument(GetAssignDocument SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetAssignDocument(SData);
            }, SData);
        }

        [HttpGet]
        public async Task<BaseResponse<dynamic>> DownAssignDocument(DownAssignDocument SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.DownAssignDocument(SData);
            }, SData);
        }

        [HttpGet]
        public async Task<BaseResponse<dynamic>> GetAbnormalCall(GetAbnormalCall SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetAbnormalCall(SData);
            }, SData);
        }

        [HttpGet]
        public async Task<BaseResponse<dynamic>> GetAbnormalCalls(GetAbnormalCall SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetAbnormalCalls(SData);
            }, SData);
        }

        /// <summary>
        /// Like SaveFirstInspection, this returns a plain string inside the BaseResponse rather
        /// than a dynamic value.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> DoAbnormalCall([FromBody] DoAbnormalCall SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.DoAbnormalCall(SData);
            }, SData);
        }
    }
}
