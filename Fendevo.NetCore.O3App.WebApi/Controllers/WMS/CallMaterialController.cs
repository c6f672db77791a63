/*
 * Handles material calls: fetching call bill details, submitting calls, querying a barcode,
 * starting a send for one bill and sending a list of bills. Each action wraps one
 * ICallMaterialService call in TryProcess with LoginInfo. It throws O3AppException when the
 * service result is null or has Failure status, and otherwise returns the "data" entry of the
 * result's Data dictionary. The actions are declared to return the non-generic BaseResponse, and
 * the object payload is whatever that dictionary entry holds.
 */
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.Models;
using System.Collections.Generic;
using Microsoft.AspNetCore.Hosting;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    public class CallMaterialController : BaseApiController<CallMaterialController>
    {
        /// <summary>
        /// This is the material-call service used by all five actions. It is assigned only in the
        /// constructor.
        /// </summary>
        private ICallMaterialService _callMaterialService;

        public CallMaterialController(IMapper mapper, ILogger<CallMaterialController> logger, ICallMaterialService callMaterialService) : base(mapper, logger)
        {
            _callMaterialService = callMaterialService;
        }

        [HttpPost]
        public async Task<BaseResponse> GetCallBillInfo([FromBody]GetCallMaterialBillInfoPara para)
        {
            return await TryProcess<LoginRequest, object>(async req =>
            {
                // The query parameters come from the request body as one object and go to the
                // service unchanged.
                var ret = await _callMaterialService.GetCallBillInfo(para);
                if (ret == null || ret.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(ret.Message);
                }
                // If Data is not a Dictionary<string, object>, the cast throws
                // InvalidCastException. If the "data" key is missing, the indexer throws
                // KeyNotFoundException.
                return ((Dictionary<string, object>)(ret.Data))["data"];
            }, LoginInfo);
        }
        [HttpPost]
        public async Task<BaseResponse> CallMaterialSubmit([FromBody]List<CallMaterialSubmitHead> callBills)
        {
            return await TryProcess<LoginRequest, object>(async req =>
            {
                // All call bill heads go to the service in one call. An empty list is not rejected
                // here and is passed on as it is.
                var ret = await _callMaterialService.CallMaterialSubmit(callBills);
                if (ret == null || ret.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(ret.Message);
                }
                return ((Dictionary<string, object>)(ret.Data))["data"];
            }, LoginInfo);
        }
        [HttpGet]
        public async Task<BaseResponse> CallMaterialQueryBarcode([FromQuery]string barcode)
        {
            return await TryProcess<LoginRequest, object>(async req =>
            {
                // A Failure status for this barcode becomes an O3AppException with the service's
                // message. Otherwise Data["data"] is returned.
                var ret = await _callMaterialService.CallMaterialQueryBarcode(barcode);
                if (ret == null || ret.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(ret.Message);
                }
                return ((Dictionary<string, object>)(ret.Data))["data"];
            }, LoginInfo);
        }
        [HttpGet]
        public async Task<BaseResponse> StartSend([FromQuery]string billNo)
        {
            return await TryProcess<LoginRequest, object>(async req =>
            {
                // StartSend takes a single bill number from the query string, while SendTo below
                // takes a list of bill numbers from the body.
                var ret = await _callMaterialService.StartSend(billNo);
                if (ret == null || ret.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(ret.Message);
                }
                return ((Dictionary<string, object>)(ret.Data))["data"];
            }, LoginInfo);
        }
        [HttpPost]
        public async Task<BaseResponse> SendTo([FromBody]List<string> billNo)
        {
            return await TryProcess<LoginRequest, object>(async req =>
            {
                // The whole list of bill numbers is sent in one service call, so one Failure
                // status fails the request for the whole list.
                var ret = await _callMaterialService.SendTo(billNo);
                if (ret == null || ret.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(ret.Message);
                }
                return ((Dictionary<string, object>)(ret.Data))["data"];
            }, LoginInfo);
        }
    }
}
