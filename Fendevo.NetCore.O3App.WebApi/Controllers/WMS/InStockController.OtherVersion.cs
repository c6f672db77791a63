using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 出入库
    /// </summary>
    [Authorize]
    public class InStockController : BaseApiController<SelBillController>
    {
        private readonly IInStockService service;

        public InStockController(IMapper mapper, ILogger<SelBillController> logger, IInStockService Service) : base(mapper, logger)
        {
            service = Service;
        }

        /// <summary>
        /// 生产入库申请提交 
        /// </summary>
        /// <param name="request"></param>
        /// <returns> </returns>
        /// <remarks>
        ///  {
        ///    "fbillNo":""          单据编号
        ///    "tranType":"",       单据类型
        ///    "orgID":"",       组织ID
        ///    "thirdId":"",       第三方单据
        ///    "wwarehouse":"",       仓库编号
        ///    "operatorId":0,       操作人ID
        ///    "creatorId":0},       创建人
        ///    "barCodeModel":[{
        ///       "thirdId":""       车间ID
        ///       "barcode":"",     条形码
        ///       "fqty":0,     数量
        ///       "lotNo":"",       批次编号
        ///       "location":"",       货位
        ///       "itemNo":"",       物料编号
        ///    }],
        /// }
        /// </remarks>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> InStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async input =>
            {
                // The whole InputBarCode request goes to the service. InStockSubmit and
                // RetStockSubmit share this request shape and differ only in the service method
                // they call.
                var retMess = await service.InStockSubmit(request);
                // A Status of 0 means the submit failed, and its Message is thrown as an
                // O3AppException.
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                else
                {
                    // Data must be a Dictionary<string, object> holding "data". Otherwise the cast
                    // or the lookup throws after the service call has already run.
                    return ((Dictionary<string, object>)retMess.Data)["data"];
                }
            }, LoginInfo, "", nameof(InStockSubmit));
        }


        /// <summary>
        /// 退货入库申请提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns> </returns>
        /// <remarks>
        ///  {
        ///    "fbillNo":""          单据编号
        ///    "tranType":"",       单据类型
        ///    "orgID":"",       组织ID
        ///    "thirdId":"",       第三方单据
        ///    "wwarehouse":"",       仓库编号
        ///    "operatorId":0,       操作人ID
        ///    "creatorId":0},       创建人
        ///    "barCodeModel":[{
        ///       "thirdId":""       车间ID
        ///       "barcode":"",     条形码
        ///       "fqty":0,     数量
        ///       "lotNo":"",       批次编号
        ///       "location":"",       货位
        ///       "itemNo":"",       物料编号
        ///    }],
        /// }
        /// </remarks>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> RetStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async input =>
            {
                // Return receipts use the same request shape and remarks as InStockSubmit, so a
                // field change to one request affects both endpoints.
                var retMess = await service.RetStockSubmit(request);
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                else
                {
                    // The same "data" unwrapping applies here: a missing key or a different Data
                    // type throws after the service has run.
                    return ((Dictionary<string, object>)retMess.Data)["data"];
                }
            }, LoginInfo, "", nameof(RetStockSubmit));
        }

    }
}
