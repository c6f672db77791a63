/*
 * Serves warehouse in/out operations by querying bill types, source bill data, barcodes and stock
 * information through ISelBillService. Apart from QuerySelBill, which takes two plain string
 * parameters, each action receives a raw JSON object and passes it untouched to the service, which
 * returns a result with Status, Message and Data. The controller turns a Failure status into an
 * O3AppException carrying the service's message, and otherwise unpacks named entries from Data,
 * which must be a Dictionary<string, object>. TryProcess is given the current LoginInfo as its
 * input, although none of the lambdas read it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 微信出入库作业
    /// </summary>
    [Authorize]
    public class SelBillController : BaseApiController<SelBillController>
    {
        private readonly ISelBillService service;
        public SelBillController(IMapper mapper,
                                    ILogger<SelBillController> logger,
                                    ISelBillService Service)
            : base(mapper, logger)
        {
            service = Service;
        }

        /// <summary>
        /// 获取支持生产任务入库的库存状态
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="fNO"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<BOS_SELBILL>>> QuerySelBill(string orgID, string fNO)
        {
            // LoginInfo is passed as the processed input but ignored by the lambda; orgID and fNO
            // reach the service as received, with no null or empty check.
            return await this.TryProcess<LoginRequest, List<BOS_SELBILL>>(async input =>
            {
                var result =await service.QuerySelBill(orgID, fNO);
                return result;
            }, LoginInfo);
        }

        /// <summary>
        /// 获取数据包
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<List<object>>> QuerySourceBillInfo([FromBody]JObject data)
        {
            return await this.TryProcess<LoginRequest, List<object>>(async input =>
            {
                var result = await service.QuerySourceBillInfo(data);
                // A Failure status becomes an O3AppException carrying the service's Message.
                if (result == null||result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                else
                {
                     // Data must be a Dictionary<string, object> holding both "data1" and "data2":
                     // a missing key throws KeyNotFoundException and any other Data type throws
                     // InvalidCastException. The client receives the values by position, index 0
                     // being data1 and index 1 data2.
                     return new List<object>() { ((Dictionary<string, object>)result.Data)["data1"], ((Dictionary<string, object>)result.Data)["data2"] };
                }
            }, LoginInfo);
        }

        /// <summary>
        /// 条码查询
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> QueryBarCode([FromBody]JObject data)
        {
            return await this.TryProcess<LoginRequest, object>(async input =>
            {
                var result = await service.QueryBarCode(data);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                else
                {
                    // Only the "data" entry of the result dictionary is returned; any other
                    // entries are dropped.
                    return ((Dictionary<string, object>)result.Data)["data"];
                }
            }, LoginInfo);
        }


        /// <summary>
        /// 获取库存状态
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> QueryStockStatus([FromBody]JObject data)
        {
            return await this.TryProcess<LoginRequest, object>(async input =>
            {
                var result = await service.QueryStockStatus(data);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                else
                {
                    // Same unpacking as QueryBarCode: the "data" key must be present or the lookup
                    // throws.
                    return ((Dictionary<string, object>)result.Data)["data"];
                }
            }, LoginInfo);
        }

        /// <summary>
        /// 获取库存状态
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> QueryStockData([FromBody]JObject data)
        {
            // Identical in shape to QueryStockStatus; the two differ only in which service method
            // they call.
            return await this.TryProcess<LoginRequest, object>(async input =>
            {
                var result = await service.QueryStockData(data);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)result.Data)["data"];
                }
            }, LoginInfo);
        }




    }
}
