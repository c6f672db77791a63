/*
 * Serves the inspection workflow over HTTP: first inspection reports looked up by order number and
 * by production order, production-order scanning, dispatch documents, and abnormal calls. Each
 * action is a thin pass-through. It hands its request model to TryProcess along with a lambda that
 * calls the matching IInspectionService method, and whatever TryProcess returns becomes the typed
 * BaseResponse. The controller keeps no state besides the injected service and sets no order
 * between calls such as scanning a production order and saving its report.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Filters;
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
    public class InspectionController : BaseApiController<InspectionController>
    {


        /// <summary>
        /// This is the one dependency that every action delegates to. It is readonly, so it is
        /// assigned once in the constructor.
        /// </summary>
        private readonly IInspectionService service;

        /// <summary>
        /// The mapper and logger go to the base controller. Only the inspection service is stored
        /// here.
        /// </summary>
        public InspectionController(
            IMapper mapper,
            ILogger<InspectionController> logger,
          IInspectionService inspectionService
            ) : base(mapper, logger)
        {

            service = inspectionService;
        }

        /// <summary>
        /// 获取订单号首检报告
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<object>>> GetFirstInspection(GetFirstInspection SData)
        {

            // The lambda uses the captured SData directly and ignores its input argument. SData is
            // also passed as TryProcess's second argument.
            return await TryProcess(async (input) =>
            {
                // The explicit cast fixes the lambda's result type to List<object> so it matches
                // BaseResponse<List<object>>. A service result of any other runtime type throws
                // InvalidCastException here, while a null result passes through as null.
                return (List<object>)await service.GetFirstInspection(SData);
            }, SData);
        }
        /// <summary>
        /// 获取订单号首检报告
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetFirstInspections(GetFirstInspection SData)
        {

            return await TryProcess(async (input) =>
            {
                // This is the plural variant. It takes the same query model, but the service
                // result is returned as a plain object with no cast.
                return await service.GetFirstInspections(SData);
            }, SData);
        }
        /// <summary>
        /// 保存首检报告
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
        /// 获取生产单号首检报告
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<object>>> GetProcessInspection(GetFirstInspection SData)
        {

            return await TryProcess(async (input) =>
            {
                // This reuses the GetFirstInspection query model and, like GetFirstInspection,
                // casts the service result to List<object>.
                return (List<object>)await service.GetProcessInspection(SData);
            }, SData);
        }

        /// <summary>
        /// 获取生产单号首检报告
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetProcessInspections(GetFirstInspection SData)
        {

            return await TryProcess(async (input) =>
            {
                // This uses the same GetFirstInspection model as the single version and returns
                // the result untyped.
                return await service.GetProcessInspections(SData);
            }, SData);
        }
        /// <summary>
        /// 扫描生产单
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> ScanProcessCode(ScanProcessCode SData)
        {

            return await TryProcess(async (input) =>
            {
                return await service.ScanProcessCode(SData);
            }, SData);
        }
        /// <summary>
        /// 保存生产单号首检报告
        /// </summary>
        [HttpPost, Idempotent]
        public async Task<BaseResponse<object>> SaveProcessInspection([FromBody] SaveProcessInspection SData)
        {

            // Only this action carries the Idempotent filter. The other POST actions,
            // SaveFirstInspection and DoAbnormalCall, do not.
            return await TryProcess(async (input) =>
            {
                return await service.SaveProcessInspection(SData);
            }, SData);
        }

        /// <summary>
        /// 获取派工单
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetAssignDocument(GetAssignDocument SData)
        {

            return await TryProcess(async (input) =>
            {
                return await service.GetAssignDocument(SData);
            }, SData);
        }

        /// <summary>
        /// 下载派工单
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> DownAssignDocument(DownAssignDocument SData)
        {

            return await TryProcess(async (input) =>
            {
                // The download result is returned inside BaseResponse<object> like every other
                // action, not as a file result.
                return await service.DownAssignDocument(SData);
            }, SData);
        }
        /// <summary>
        /// 扫描异常
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetAbnormalCall(GetAbnormalCall SData)
        {

            return await TryProcess(async (input) =>
            {
                return await service.GetAbnormalCall(SData);
            }, SData);
        }
        /// <summary>
        /// 获取异常单
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetAbnormalCalls(GetAbnormalCall SData)
        {

            return await TryProcess(async (input) =>
            {
                // This takes the same GetAbnormalCall model as the scan action above but calls the
                // plural service method.
                return await service.GetAbnormalCalls(SData);
            }, SData);
        }
        /// <summary>
        /// 处理异常
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> DoAbnormalCall([FromBody] DoAbnormalCall SData)
        {

            return await TryProcess(async (input) =>
            {
                // The body is bound into the DoAbnormalCall model, and the service's string result
                // is wrapped in BaseResponse<string>.
                return await service.DoAbnormalCall(SData);
            }, SData);
        }

    }
}
