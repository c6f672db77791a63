/*
 * Handles sales bills as web API actions: a bill list query, bill header and barcode lookups
 * taking a free-form JObject body, and a sales outbound submit. Every call goes through the base
 * controller's TryProcess with LoginInfo and the action name. Except for QuerySelBill, each action
 * turns a Status of 0 into an O3AppException and otherwise returns the "data" entry of the
 * result's Data dictionary.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 单据处理
    /// </summary>
    [Authorize]
    public class BillHandleController : BaseApiController<BillHandleController>
    {
        /// <summary>
        /// Set once in the constructor and used by all four actions.
        /// </summary>
        private readonly IBillHandleService _Service;
       
        /// <summary>
        /// The mapper and logger go to the base controller, and the service is kept for the
        /// actions.
        /// </summary>
        public BillHandleController(IMapper mapper, ILogger<BillHandleController> logger, IBillHandleService Service) : base(mapper, logger)
        {
            _Service = Service;
        }
        /// <summary>
        /// 销售单查询
        /// </summary>        
        [HttpGet]        
        public async Task<BaseResponse<List<TRAN_INFO>>> QuerySelBill()
        {
            return await TryProcess(async input =>
            {
                // The List<TRAN_INFO> from the service is returned as is, with no Status check or
                // dictionary unwrapping.
                return await _Service.QuerySelBill();
            }, LoginInfo, "", nameof(QuerySelBill));
        }

        /// <summary>
        /// 销售单单头查询
        /// </summary>
        /// <param name="data"></param>
        /// <returns> </returns>
        /// <remarks>
        ///  [{
        ///    "OrgID":""          订货单ID/销售订单ID
        ///    "FBillNo":"",       销售订单编号
        /// }]
        /// </remarks>  
        [HttpPost]
        public async Task<BaseResponse<object>> QueryBillInfo([FromBody] JObject data)
        {
            return await TryProcess(async input =>
            {
                // The JObject body is passed through untouched, so the service alone decides which
                // of its fields are read.
                var retMess = await _Service.QueryBillInfo(data);
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                else
                {
                    // The cast needs Data to be a Dictionary<string, object> with a "data" key;
                    // otherwise the cast or the lookup throws inside TryProcess.
                    return ((Dictionary<string, object>)retMess.Data)["data"];
                }
            }, LoginInfo, "", nameof(QueryBillInfo));
        }

        /// <summary>
        /// 销售单查询条码
        /// </summary>
        /// <param name="data"></param>
        /// <returns> </returns>
        /// <remarks>
        ///  [{
        ///    "OrgID":""          订货单ID/销售订单ID
        ///    "FBillNo":"",       销售订单编号
        /// }]
        /// </remarks>  
        [HttpPost]
        public async Task<BaseResponse<object>> QueryBarCode([FromBody] JObject data)
        {
            return await TryProcess(async input =>
            {
                // Receives the same JObject shape as QueryBillInfo but asks the service for the
                // bill's barcodes.
                var retMess = await _Service.QueryBarCode(data);
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMess.Data)["data"];
                }
            }, LoginInfo, "", nameof(QueryBarCode));
        }


        /// <summary>
        /// 销售出库提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns> </returns>
        /// <remarks>
        ///  {
        ///    "fbillNo":"",       订单编号
        ///    "tranType":"",       单据类型
        ///    "orgId":"",       orgid
        ///    "barcodeList"[
        ///    {
        ///    "barcode":"",       条形码
        ///    "lotNo":"",       批次号
        ///    "fqty":0,       数量
        ///    }
        ///    ]
        /// }
        /// </remarks>  
        [HttpPost]
        public async Task<BaseResponse<object>> CheckSubmit([FromBody] CheckBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async input =>
            {
                // The request is split into its organisation, transaction type, bill number and
                // barcode list, passed in that order.
                var retMess = await _Service.CheckSubmit(request.orgID, request.tranType, request.fbillNo, request.barcodeList);
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                else
                {
                    // On success only the "data" entry goes back to the client.
                    return ((Dictionary<string, object>)retMess.Data)["data"];
                }
            }, LoginInfo, "", nameof(CheckSubmit));
        }
    }
}
