/*
 * Exposes warehouse barcode operations over HTTP: looking up barcode, work-order and stock-taking
 * records, importing barcodes, changing barcode details, splitting and merging barcodes, and
 * packing barcodes into or out of boxes. Each action passes a lambda that calls the injected
 * IBarcodeService to TryProcess along with LoginInfo, and returns what TryProcess builds. Eleven
 * of the twelve actions treat a null result or a Failure status as an error by throwing
 * O3AppException. Ten of them then cast the result's Data to a string-keyed dictionary and return
 * one entry from it. GetBarcodeMsg skips the status check and returns the service result as it is,
 * and GetBarcodeInfoIsAdd checks the status but returns the whole result.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// The class-level [Authorize] applies to every action below, so each one needs an
    /// authenticated caller.
    /// </summary>
    [Authorize]
    public class BarcodeController : BaseApiController<BarcodeController>
    {
        /// <summary>
        /// This barcode service does the work for every action; it is set once in the constructor
        /// and is readonly afterwards.
        /// </summary>
        private readonly IBarcodeService _barcodeService;

        /// <summary>
        /// The mapper and logger go to the base controller, and only the barcode service is kept
        /// here.
        /// </summary>
        public BarcodeController(IMapper mapper, ILogger<BarcodeController> logger, IBarcodeService barcodeService) : base(mapper, logger)
        {
            _barcodeService = barcodeService;
        }

        #region 条码基础档案基础信息

        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="orgId">组织ID</param>
        /// <param name="billType">单据类型</param>
        /// <returns></returns>
        public async Task<BaseResponse<Domain.UnitOfWork.WMS.Model.BarCodeMsg>> GetBarcodeMsg([FromQuery] string barcode, [FromQuery] string orgId, [FromQuery] string billType)
        {
            // This action has no status check. Whatever BarCodeMsg the service returns, including
            // a failed lookup, goes straight to TryProcess as the payload.
            return await this.TryProcess<Domain.Models.LoginRequest, Domain.UnitOfWork.WMS.Model.BarCodeMsg>(async (input) =>
            {
                return await _barcodeService.GetBarCodeMsg(barcode, orgId, billType);
            }, LoginInfo);
        }
        #endregion

        /// <summary>
        /// 获取工单基础信息
        /// </summary>
        /// <param name="barcode">工单号</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<object>> GetMESWorkOrderInfo([FromQuery] string barcode)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                var result = await _barcodeService.GetMESWorkOrderInfo(barcode);
                // A missing result or a Failure status ends the lambda with O3AppException, so the
                // unwrapping below runs only on success.
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                // Data must be a Dictionary<string, object>, or the cast throws
                // InvalidCastException. The indexer throws KeyNotFoundException when there is no
                // "data" key. For example, if Data holds "data" and "count", only the "data" value
                // reaches the caller.
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"]; ;
            }, LoginInfo);
            return result;
        }

        /// <summary>
        /// 获取盘点条码基础档案信息
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="orgId">组织ID</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<object>> GetStockTakingBarcodeInfo([FromQuery] string barcode, [FromQuery] string orgId)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // The barcode and organisation ID go to the stock-taking lookup unchanged. The
                // check and unwrap below follow the same pattern as the work-order lookup.
                var result = await _barcodeService.GetStockTakingBarcodeInfo(barcode, orgId);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
            }, LoginInfo);
            return result;
        }

        /// <summary>
        /// 盘点调整条码导入
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> ImportStockTakingBarCode([FromBody] ImportBarcodeDto inputDto)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // This uses the same ImportBarcodeDto type as ImportBarCode, but calls the
                // service's stock-taking import.
                var result = await _barcodeService.ImportStockTakingBarCode(inputDto);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
            }, LoginInfo);
            return result;
        }

        #region 库内条码管理
        /// <summary>
        /// 根据条码获取基本档案
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="billType">单据类型 必填</param>
        /// <param name="orgId">组织ID</param>
        /// <param name="isMix">条码是否支持混码</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<object>> GetBarcodeInfo([FromQuery] string barcode, [FromQuery] int billType, [FromQuery] string orgId, [FromQuery] bool isMix = false)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // billType binds as an integer and isMix defaults to false. A query with only
                // barcode and orgId therefore reaches the service with billType 0, because a
                // missing int binds to its default, and isMix false.
                var result = await _barcodeService.GetBarcodeInfo(barcode, billType, orgId, isMix);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
            }, LoginInfo);
            return result;
        }

        /// <summary>
        /// 根据条码获取新增基本档案
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="orgId">组织ID</param>
        /// <param name="isMix">条码是否支持混码</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<RetMessage>> GetBarcodeInfoIsAdd([FromQuery] string barcode, [FromQuery] string orgId, [FromQuery] bool isMix = false)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, RetMessage>(async (input) =>
            {
                var result = await _barcodeService.GetBarcodeInfoIsAdd(barcode, orgId, isMix);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                // The whole RetMessage is returned, with Status, Message and Data, instead of one
                // Data entry. A Failure result never gets this far because of the check above.
                return result;
            }, LoginInfo);
            return result;
        }
        #endregion

        #region 条码拆分合并
        /// <summary>
        /// 条码拆分
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> SplitBarcode([FromBody] SplitInputDto inputDto)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // The split is already done by the service before TranType is examined here, so
                // TranType only decides which part of the reply is returned.
                var result = await _barcodeService.SplitBarcode(inputDto);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                // After ToStringEx and ToUpperEx, TranType is compared with "STK_BARCODESPLIT".
                // For example, a TranType of "STK_BARCODESPLIT" returns Data["datainfo"], and any
                // other value returns Data["data"]. Either key must exist in the dictionary, or
                // the indexer throws.
                if (inputDto.TranType.ToStringEx().ToUpperEx()== "STK_BARCODESPLIT")
                {
                    return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["datainfo"];
                }
                else
                {
                    return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
                }
               
            }, LoginInfo);
            return result;
        }

        /// <summary>
        /// 条码合并
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> MergeBarcode([FromBody] MergeInputDto inputDto)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // The whole MergeInputDto goes to the service in one call, and only the "data"
                // entry of a successful reply is returned.
                var result = await _barcodeService.MergeBarcode(inputDto);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
            }, LoginInfo);
            return result;
        }
        #endregion

        #region 条码修改
        /// <summary>
        /// 条码信息修改
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> UpBarcodeInfo([FromBody] Domain.UnitOfWork.WMS.Model.UpBarCodeInfoDto inputDto)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // The edited barcode details go to the service as one DTO. A Failure status is
                // turned into O3AppException before Data is read.
                var result = await _barcodeService.UpBarcodeInfo(inputDto);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
            }, LoginInfo);
            return result;
        }
        #endregion

        #region 条码导入
        /// <summary>
        /// 条码导入
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> ImportBarCode([FromBody] ImportBarcodeDto inputDto)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // This is the general barcode import. The stock-taking import above uses the same
                // input type but a different service method.
                var result = await _barcodeService.ImportBarCode(inputDto);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
            }, LoginInfo);
            return result;
        }
        #endregion

        #region 装箱、卸箱
        /// <summary>
        /// 装箱处理
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> InBox([FromBody] InBoxInputDto inputDto)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // Packing and unpacking use separate DTOs and service calls, but share the same
                // failure check and "data" unwrapping.
                var result = await _barcodeService.InBox(inputDto);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
            }, LoginInfo);
            return result;
        }

        /// <summary>
        /// 卸箱处理
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> OutBox([FromBody] OutBoxInputDto inputDto)
        {
            var result = await this.TryProcess<Domain.Models.LoginRequest, object>(async (input) =>
            {
                // A Failure reply from the unpacking call stops here with the service's message.
                // Otherwise Data["data"] is returned.
                var result = await _barcodeService.OutBox(inputDto);
                if (result == null || result.Status == RetStatus.Failure)
                {
                    throw new Domain.O3AppException(result.Message);
                }
                return ((System.Collections.Generic.Dictionary<string, object>)(result.Data))["data"];
            }, LoginInfo);
            return result;
        }
        #endregion
    }
}
