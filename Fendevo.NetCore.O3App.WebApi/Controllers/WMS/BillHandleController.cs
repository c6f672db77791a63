/*
 * Serves transaction and bill handling for the warehouse: a list of transaction types, bill
 * details, a barcode check and a check before submission. Each action runs one IBillHandleService
 * call inside TryProcess with LoginInfo. QuerySelBill returns the service's list directly. The
 * other three throw O3AppException on a null or Failure result, and otherwise return the "data"
 * entry of the result's Data dictionary. QueryBillInfo and QueryBarCode pass the raw JSON body
 * through, so the service decides which fields are read.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class BillHandleController : BaseApiController<BillHandleController>
    {
        /// <summary>
        /// This injected bill-handling service is shared by all four actions and set only in the
        /// constructor.
        /// </summary>
        private readonly IBillHandleService _Service;
        public BillHandleController(IMapper mapper, ILogger<BillHandleController> logger, IBillHandleService Service) : base(mapper, logger)
        {
            _Service = Service;
        }
        /// <summary>
        /// 交易列表
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<TRAN_INFO>>> QuerySelBill()
        {
            // There is no status check here: the service's TRAN_INFO list becomes the response
            // payload as it is.
            return await this.TryProcess<Domain.Models.LoginRequest, List<TRAN_INFO>> (async (input) =>
            {
                return await _Service.QuerySelBill();
            }, LoginInfo);
        }

        /// <summary>
        /// 单据信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> QueryBillInfo([FromBody] JObject data)
        {
            var result = await this.TryProcess<LoginRequest, object>(async (input) =>
            {
                // The JObject body is not inspected here, so whatever fields it holds go to the
                // service as they are.
                var result = await _Service.QueryBillInfo(data);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
            }, LoginInfo);
            return result;
        }
        /// <summary>
        /// 条码校验
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> QueryBarCode([FromBody] JObject data)
        {
            var result = await this.TryProcess<LoginRequest, object>(async (input) =>
            {
                // The barcode check follows the same pattern. The body goes through untouched, a
                // Failure throws, and Data["data"] is returned.
                var result = await _Service.QueryBarCode(data);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"]; ;
            }, LoginInfo);
            return result;
        }
        /// <summary>
        /// 提交校验
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> CheckSubmit([FromBody] CheckBarCode<BD_BARCODERS2> request)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // request must not be null, since its fields are read directly. They go to the
                // service as organisation ID, transaction type, bill number and barcode list, in
                // that order.
                var result = await _Service.CheckSubmit(request.orgID, request.tranType, request.fbillNo, request.barcodeList);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new O3AppException(result.Message);
                }
                // Data must be a string-keyed dictionary with a "data" key. Otherwise the cast or
                // the indexer throws inside TryProcess.
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"]; ;
            }, LoginInfo);
            return result;
        }
    }
}
