/*
 * Serves lookups for fixed sales packing lists: the packing list itself, the booking (source bill)
 * details, barcodes, stock and stock status. QuerySelBill returns the service's list directly from
 * two query-string values. The other four take a free-form JObject body, pass it unchanged to
 * ISelBillService and get back a RetMessage. Each RetMessage goes through the same check: Status 0
 * throws with the service's message, and otherwise entries are pulled out of Data, which must be a
 * Dictionary<string, object>. Every action passes LoginInfo as TryProcess's input and reaches its
 * arguments through the closure.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>销售固定装箱单控制器  
    /// </summary> 
    [Authorize]
    public class SelBillController : BaseApiController<SelBillController>
    {
        /// <summary>
        /// Set once in the constructor and shared by every action.
        /// </summary>
        private readonly ISelBillService service;
        /// <summary>构造
        /// </summary>
        /// <param name="mapper">映射构造器</param>
        /// <param name="logger">日志构造器</param>
        /// <param name="Service">销售固定装箱单服务</param>
        public SelBillController(IMapper mapper, ILogger<SelBillController> logger, ISelBillService Service)
          : base(mapper, logger)
        {
            service = Service;
        }
        /// <summary>查询销售固定装箱单
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<BOS_SELBILL>>> QuerySelBill(string orgID,string fNO)
        {
            // orgID and fNO go to the service as given, with no blank check at this level.
            return await TryProcess(async (input) =>
            {
                return await service.QuerySelBill(orgID, fNO);
            }, LoginInfo);
        }

        /// <summary>查询订舱详情
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<List<object>>> QuerySourceBillInfo([FromBody] JObject data)
        {
            return await TryProcess(async (input) =>
            {
                // The JObject body is not inspected here, so the expected fields are defined by
                // the service.
                RetMessage retMess = await service.QuerySourceBillInfo(data);
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                // The result order is fixed: index 0 holds "data1" and index 1 holds "data2". Both
                // keys must exist, or the dictionary indexer throws KeyNotFoundException.
                List<object> result = new List<object>() {
                    ((Dictionary<string, object>)retMess.Data)["data1"], ((Dictionary<string, object>)retMess.Data)["data2"]
                };
                return result;
            }, LoginInfo);
        }

        /// <summary>查询条码
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<dynamic>> QueryBarCode([FromBody] JObject data)
        {
            return await TryProcess(async (input) =>
            {
                RetMessage retMess = await service.QueryBarCode(data);
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                // Returns only the "data" entry; any other keys in Data are dropped.
                return ((Dictionary<string, object>)retMess.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>查询库存
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<dynamic>> QueryStockData([FromBody] JObject data)
        {
            return await TryProcess(async (input) =>
            {
                // Uses the same success check and unwrapping as QueryBarCode, applied to the stock
                // query.
                RetMessage retMess =await service.QueryStockData(data);
                if (retMess==null || retMess.Status==0)
                {
                    throw new O3AppException(retMess.Message);
                }
                return ((Dictionary<string, object>)retMess.Data)["data"];
            }, LoginInfo);
        }

        /// <summary>查询库存状态
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<dynamic>> QueryStockStatus([FromBody] JObject data)
        {
            return await TryProcess(async (input) =>
            {
                // Status lookups follow the identical pattern, so a change to the RetMessage
                // contract affects all four JObject actions alike.
                RetMessage retMess = await service.QueryStockStatus(data);
                if (retMess == null || retMess.Status == 0)
                {
                    throw new O3AppException(retMess.Message);
                }
                return ((Dictionary<string, object>)retMess.Data)["data"];
            }, LoginInfo);
        }

    }
}
