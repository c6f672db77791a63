/*
 * Serves energy-consumption queries by delegating each one to the injected IElectricityService: a
 * consumption tree, electricity, water and gas overviews and period lists, unit lookup and history
 * data. Every action follows one pattern: it calls TryProcess with the controller's LoginInfo as
 * input and awaits the matching service method inside the lambda. If the status is Failure, the
 * action throws O3AppException with the service message; otherwise it unwraps the payload. The
 * payload must be a Dictionary<string, object> holding a "data" entry, and only that entry's value
 * goes back to the caller. The lambda never reads its input, so LoginInfo reaches TryProcess only.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Energy.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.Energy
{
	public class ElectricityController: BaseApiController<ElectricityController>
	{
        private readonly IElectricityService _ElectricityService;

        public ElectricityController(IMapper mapper, ILogger<ElectricityController> logger, IElectricityService ElectricityService ) : base(mapper, logger)
        {
            _ElectricityService = ElectricityService;
        }

        /// <summary>
        /// Returns the default view and is the only action that skips both TryProcess and the
        /// service.
        /// </summary>
        public IActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// 获取综合能耗树
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<Object>> getTreeList(int eType)
        {
            // LoginRequest is the input type argument because LoginInfo is the value passed in. An
            // object result lets the unwrapped entry keep whatever runtime type the service
            // stored.
            return await TryProcess<LoginRequest, Object>(async input =>
            {

                // eType is forwarded unchanged. Which tree comes back depends only on how the
                // service reads this number.
                var response = await _ElectricityService.getTreeList(eType);
                if (response == null || response.Status == RetStatus.Failure)
                {
                    // The service's own message becomes the exception text, so the caller sees
                    // that message instead of a payload.
                    throw new O3AppException(response.Message);
                }
                // If Data is not a Dictionary<string, object>, the cast throws
                // InvalidCastException, and a missing "data" key throws KeyNotFoundException. Both
                // are thrown inside the lambda, on the same path as the O3AppException above.
                return ((Dictionary<string, object>)response.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 获取电能概览
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<Object>> getElectricityOverView([FromQuery]string id)
        {
            return await TryProcess<LoginRequest, Object>(async input =>
            {

                // The id is passed through as raw query text, with no check or parsing in this
                // controller.
                var response = await _ElectricityService.getElectricityOverView(id);
                if (response == null || response.Status == RetStatus.Failure)
                {
                    throw new O3AppException(response.Message);
                }
                return ((Dictionary<string, object>)response.Data)["data"];
            }, LoginInfo);
        }


        /// <summary>
        /// 根据测点编号获取单位
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> getUnitByPointNbr([FromQuery] string PointNbr)
        {
            return await TryProcess<LoginRequest, Object>(async input =>
            {

                // PointNbr is bound by name from the query string. If the parameter is absent, the
                // service receives null.
                var response = await _ElectricityService.getUnitByPointNbr(PointNbr);
                if (response == null || response.Status == RetStatus.Failure)
                {
                    throw new O3AppException(response.Message);
                }
                return ((Dictionary<string, object>)response.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 获取用水概览
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> getWaterOverView([FromQuery]string id)
        {
            return await TryProcess<LoginRequest, Object>(async input =>
            {

                // This follows the electricity overview exactly, with the same id contract and the
                // same "data" unwrapping.
                var response = await _ElectricityService.getWaterOverView(id);
                if (response == null || response.Status == RetStatus.Failure)
                {
                    throw new O3AppException(response.Message);
                }
                return ((Dictionary<string, object>)response.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 获取天然气概览
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> getGasOverView([FromQuery]string id)
        {
            return await TryProcess<LoginRequest, Object>(async input =>
            {

                var response = await _ElectricityService.getGasOverView(id);
                if (response == null || response.Status == RetStatus.Failure)
                {
                    throw new O3AppException(response.Message);
                }
                return ((Dictionary<string, object>)response.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 获取综合能耗-用电概况
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<Object>> getElectList([FromQuery]string id, [FromQuery] string startdate, [FromQuery] string enddate)
        {
            return await TryProcess<LoginRequest, Object>(async input =>
            {

                // startdate and enddate stay strings here. Their format, and whether start comes
                // before end, are left entirely to the service.
                var response = await _ElectricityService.getElectList(id, startdate, enddate);
                if (response == null || response.Status == RetStatus.Failure)
                {
                    throw new O3AppException(response.Message);
                }
                return ((Dictionary<string, object>)response.Data)["data"];
            }, LoginInfo);
        }


        /// <summary>
        /// 获取历史数据
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> getHistoryData([FromQuery]string boxNbr)
        {
            return await TryProcess<LoginRequest, Object>(async input =>
            {

                // boxNbr is the only key for history data. No date range is taken, so any limiting
                // of the period is up to the service.
                var response = await _ElectricityService.getHistoryData(boxNbr);
                if (response == null || response.Status == RetStatus.Failure)
                {
                    throw new O3AppException(response.Message);
                }
                return ((Dictionary<string, object>)response.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 获取综合能耗-用水概况
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> getWaterList([FromQuery]string id, [FromQuery] string startdate, [FromQuery] string enddate)
        {
            return await TryProcess<LoginRequest, Object>(async input =>
            {

                // This uses the same period contract as getElectList: an id plus unparsed start
                // and end strings.
                var response = await _ElectricityService.getWaterList(id, startdate, enddate);
                if (response == null || response.Status == RetStatus.Failure)
                {
                    throw new O3AppException(response.Message);
                }
                return ((Dictionary<string, object>)response.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>
        /// 获取综合能耗-用天然气概况
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> getGasList([FromQuery]string id, [FromQuery] string startdate, [FromQuery] string enddate)
        {
            return await TryProcess<LoginRequest, Object>(async input =>
            {

                // Gas usage takes the same three strings as the water and electricity lists and
                // comes back through the same "data" unwrapping.
                var response = await _ElectricityService.getGasList(id, startdate, enddate);
                if (response == null || response.Status == RetStatus.Failure)
                {
                    throw new O3AppException(response.Message);
                }
                return ((Dictionary<string, object>)response.Data)["data"];
            }, LoginInfo);
        }

    }
}
