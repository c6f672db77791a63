/*
 * Serves call-material bills as web API actions: querying bill info, confirming submissions,
 * looking up a barcode, starting delivery for one bill and sending a list of bills. Each action
 * calls the injected ICallMaterialService inside the base controller's TryProcess with LoginInfo
 * and the action name. Each action then throws an O3AppException carrying the Message when Status
 * is 0, and otherwise returns the "data" entry of the result's Data dictionary. The actions return
 * the non-generic BaseResponse.
 */
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 叫料单
    /// </summary>
    public class CallMaterialController : BaseApiController<CallMaterialController>
    {
        /// <summary>
        /// Assigned in the constructor and used by every action.
        /// </summary>
        private ICallMaterialService _callMaterialService;
        /// <summary>
        /// The mapper and logger go to BaseApiController, and the service is stored for the
        /// actions.
        /// </summary>
        public CallMaterialController(IMapper mapper, ILogger<CallMaterialController> logger, ICallMaterialService callMaterialService) : base(mapper, logger)
        {
            _callMaterialService = callMaterialService;
        }

        /// <summary>
        /// 查叫料单信息
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse> GetCallBillInfo([FromBody] GetCallMaterialBillInfoPara para)
        {
            return await TryProcess(async input =>
            {
                // Query parameters arrive as a GetCallMaterialBillInfoPara in the POST body
                // instead of the query string.
                var retMsg = await _callMaterialService.GetCallBillInfo(para);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    // Data must be a Dictionary<string, object> with a "data" key; otherwise the
                    // cast or the lookup throws inside TryProcess.
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }
            }, LoginInfo, "", nameof(GetCallBillInfo));
        }

        /// <summary>
        /// 叫料单确认提交
        /// </summary>
        /// <param name="callBills"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse> CallMaterialSubmit([FromBody] List<CallMaterialSubmitHead> callBills)
        {
            return await TryProcess(async input =>
            {
                // Several bill heads can be confirmed in one request, because the whole list is
                // passed to the service in a single call.
                var retMsg = await _callMaterialService.CallMaterialSubmit(callBills);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }
            }, LoginInfo, "", nameof(CallMaterialSubmit));
        }

        /// <summary>
        /// 查询条码
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse> CallMaterialQueryBarcode([FromQuery] string barcode)
        {
            return await TryProcess(async input =>
            {
                // A single barcode is taken from the query string; a result with Status 0 ends the
                // request with an O3AppException.
                var retMsg = await _callMaterialService.CallMaterialQueryBarcode(barcode);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }
            }, LoginInfo, "", nameof(CallMaterialQueryBarcode));

        }

        /// <summary>
        /// 叫料单开始送料
        /// </summary>
        /// <param name="billNo"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse> StartSend([FromQuery] string billNo)
        {
            return await TryProcess(async input =>
            {
                // Works on one bill number from the query string, whereas SendTo accepts a list in
                // the body.
                var retMsg = await _callMaterialService.StartSend(billNo);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(StartSend));
        }

        /// <summary>
        /// 送料
        /// </summary>
        /// <param name="billNo"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse> SendTo([FromBody] List<string> billNo)
        {
            return await TryProcess(async input =>
            {
                // The whole list of bill numbers goes to the service in one call, and its outcome
                // is checked once as a single Status.
                var retMsg = await _callMaterialService.SendTo(billNo);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    // The payload under "data" is returned for the whole batch.
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(SendTo));
        }
    }
}
