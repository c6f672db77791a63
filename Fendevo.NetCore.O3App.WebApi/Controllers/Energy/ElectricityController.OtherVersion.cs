/*
 * Serves electricity, water and gas readings and an equipment tree over GET, each action
 * forwarding its query values to the injected electricity service. Every action follows the same
 * path: await the service, then treat a missing reply or Status 0 as failure by throwing
 * O3AppException with the reply's Message. Otherwise it casts Data to a string-keyed dictionary
 * and returns its "data" entry. TryProcess receives LoginInfo as its input and the action name as
 * method, so all actions share the same wrapping.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Energy.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.Energy
{
    public class ElectricityController : BaseApiController<ElectricityController>
    {
        /// <summary>
        /// The only dependency, held for the controller's lifetime and used by every data action.
        /// </summary>
        private readonly IElectricityService _ElectricityService;
        public ElectricityController(IMapper mapper, ILogger<ElectricityController> logger,
            IElectricityService ElectricityService) : base(mapper, logger)
        {
            _ElectricityService = ElectricityService;
        }

        /// <summary>
        /// Returns the default view rather than a BaseResponse, and does not call the service.
        /// </summary>
        public IActionResult Index()
        {
            return View();
        }

        [HttpGet]
        public async Task<BaseResponse<object>> getTreeList(int eType)
        {
            // eType is forwarded as it is; this action applies no range check to it.
            return await TryProcess(async (input) =>
            {
                var retMsg = await _ElectricityService.getTreeList(eType);
                // Status 0 marks a failed call; any other value, including a negative one, counts
                // as success and falls through to the data lookup.
                if (null == retMsg || retMsg.Status == 0)
                {
                    // The exception is built from the service's own Message, so the failure reason
                    // comes from the service rather than from this controller.
                    throw new O3AppException(retMsg.Message);
                }
                // Data must be a Dictionary<String, Object>, or the cast throws
                // InvalidCastException. A dictionary without a "data" key throws
                // KeyNotFoundException. Only that inner value is returned, and the rest of the
                // reply is dropped.
                return ((Dictionary<String, Object>)retMsg.Data)["data"];
            }, LoginInfo, method: nameof(getTreeList));
        }

        [HttpGet]
        public async Task<BaseResponse<object>> getElectricityOverView([FromQuery] string id)
        {
            return await TryProcess(async (input) =>
            {
                // id is passed through unchanged; an empty or missing value is not rejected here.
                var retMsg = await _ElectricityService.getElectricityOverView(id);
                if (null == retMsg || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                return ((Dictionary<String, Object>)retMsg.Data)["data"];
            }, LoginInfo, method: nameof(getElectricityOverView));
        }

        [HttpGet]
        public async Task<BaseResponse<object>> getUnitByPointNbr([FromQuery] string PointNbr)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _ElectricityService.getUnitByPointNbr(PointNbr);
                if (null == retMsg || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                return ((Dictionary<String, Object>)retMsg.Data)["data"];
            }, LoginInfo, method: nameof(getUnitByPointNbr));
        }

        [HttpGet]
        public async Task<BaseResponse<object>> getWaterOverView([FromQuery] string id)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _ElectricityService.getWaterOverView(id);
                if (null == retMsg || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                return ((Dictionary<String, Object>)retMsg.Data)["data"];
            }, LoginInfo, method: nameof(getWaterOverView));
        }

        [HttpGet]
        public async Task<BaseResponse<object>> getGasOverView([FromQuery] string id)
        {
            return await TryProcess(async (input) =>
            {
                var retMsg = await _ElectricityService.getGasOverView(id);
                if (null == retMsg || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                return ((Dictionary<String, Object>)retMsg.Data)["data"];
            }, LoginInfo, method: nameof(getGasOverView));
        }

        [HttpGet]
        public async Task<BaseResponse<object>> getElectList([FromQuery] string id,
            [FromQuery] string startdate, [FromQuery] string enddate)
        {
            return await TryProcess(async (input) =>
            {
                // startdate and enddate stay strings and are neither parsed nor ordered here, so
                // any date format, or a start after the end, is left for the service to judge.
                var retMsg = await _ElectricityService.getElectList(id, startdate, enddate);
                if (null == retMsg || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                return ((Dictionary<String, Object>)retMsg.Data)["data"];
            }, LoginInfo, method: nameof(getElectList));
        }

        [HttpGet]
        public async Task<BaseResponse<object>> getHistoryData([FromQuery] string boxNbr)
        {
            return await TryProcess(async (input) =>
            {
                // Keyed by box number instead of id, but otherwise the same status check and data
                // extraction as the overview actions.
                var retMsg = await _ElectricityService.getHistoryData(boxNbr);
                if (null == retMsg || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                return ((Dictionary<String, Object>)retMsg.Data)["data"];
            }, LoginInfo, method: nameof(getHistoryData));
        }

        [HttpGet]
        public async Task<BaseResponse<object>> getWaterList([FromQuery] string id,
            [FromQuery] string startdate, [FromQuery] string enddate)
        {
            return await TryProcess(async (input) =>
            {
                // Same shape as getElectList but for water data; the date strings again go through
                // unvalidated.
                var retMsg = await _ElectricityService.getWaterList(id, startdate, enddate);
                if (null == retMsg || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                return ((Dictionary<String, Object>)retMsg.Data)["data"];
            }, LoginInfo, method: nameof(getWaterList));
        }

        [HttpGet]
        public async Task<BaseResponse<object>> getGasList([FromQuery] string id,
            [FromQuery] string startdate, [FromQuery] string enddate)
        {
            return await TryProcess(async (input) =>
            {
                // Gas counterpart of getElectList and getWaterList, with the identical status
                // check and extraction.
                var retMsg = await _ElectricityService.getGasList(id, startdate, enddate);
                if (null == retMsg || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                return ((Dictionary<String, Object>)retMsg.Data)["data"];
            }, LoginInfo, method: nameof(getGasList));
        }
    }
}
