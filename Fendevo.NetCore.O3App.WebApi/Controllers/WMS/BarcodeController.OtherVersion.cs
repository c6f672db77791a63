/*
 * Exposes the warehouse barcode operations as web API actions. Each action passes its query or
 * body arguments to the injected IBarcodeService inside the base controller's TryProcess, along
 * with LoginInfo, an empty string and the action's own name. Most actions follow one shape: a
 * result whose Status is 0 is turned into an O3AppException carrying its Message. Otherwise the
 * value stored under the "data" key of the result's Data dictionary is returned. GetBarcodeMsg
 * passes the service result through unchanged, GetBarcodeInfoIsAdd returns the whole RetMessage,
 * and SplitBarcode chooses between two dictionary keys according to the transaction type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// The attribute sits on the class, so ASP.NET Core requires an authenticated caller for every
    /// action below.
    /// </summary>
    [Authorize]
    public class BarcodeController : BaseApiController<BarcodeController>
    {
        /// <summary>
        /// The service is set once in the constructor and is shared by every action of the
        /// controller instance.
        /// </summary>
        private readonly IBarcodeService _barcodeService;
        /// <summary>
        /// The mapper and logger are handed to BaseApiController; only the barcode service is kept
        /// here.
        /// </summary>
        public BarcodeController(IMapper mapper, ILogger<BarcodeController> logger, IBarcodeService barcodeService) : base(mapper, logger)
        {
            _barcodeService = barcodeService;
        }

        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="barcode"></param>
        /// <param name="orgId"></param>
        /// <param name="billType"></param>
        /// <returns></returns>
        public async Task<BaseResponse<BarCodeMsg>> GetBarcodeMsg([FromQuery] string barcode, [FromQuery] string orgId, [FromQuery] string billType)
        {
            // TryProcess gets the lambda, the current LoginInfo, an empty string and the action
            // name, and its returned BaseResponse is what the client receives, so the lambda only
            // supplies the payload.
            return await TryProcess(async input =>
            {
                // Unlike the other actions there is no Status check; the BarCodeMsg from the
                // service goes to TryProcess unchanged.
                return await _barcodeService.GetBarCodeMsg(barcode, orgId, billType);
            }, LoginInfo, "", nameof(GetBarcodeMsg));
        }

        /// <summary>
        /// 调拨根据MES生产任务创建条码箱号获取任务单信息
        /// </summary>
        /// <param name="barcode">任务单号1=数量</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<object>> GetMESWorkOrderInfo([FromQuery] string barcode)
        {
            return await TryProcess(async input =>
            {
                var retMsg = await _barcodeService.GetMESWorkOrderInfo(barcode);
                // Status 0 marks a failed service call; throwing ends the lambda, so no payload is
                // produced for that request.
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    // Data must be a Dictionary<string, object> holding a "data" key; any other
                    // type fails the cast with InvalidCastException, and a missing key throws
                    // KeyNotFoundException, both raised inside TryProcess.
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(GetMESWorkOrderInfo));
        }

        /// <summary>
        /// 盘点根据条码获取条码信息
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="orgId">orgId</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<object>> GetStockTakingBarcodeInfo([FromQuery] string barcode, [FromQuery] string orgId)
        {
            return await TryProcess(async input =>
            {
                // The stock-taking lookup is scoped by orgId as well as barcode, and its result is
                // unwrapped the same way as the other actions.
                var retMsg = await _barcodeService.GetStockTakingBarcodeInfo(barcode, orgId);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(GetStockTakingBarcodeInfo));
        }

        /// <summary>
        /// 导入盘点条码箱号
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> ImportStockTakingBarCode([FromBody] ImportBarcodeDto inputDto)
        {
            return await TryProcess(async input =>
            {
                // Takes the same ImportBarcodeDto as ImportBarCode but goes through the service's
                // stock-taking import.
                var retMsg = await _barcodeService.ImportStockTakingBarCode(inputDto);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(ImportStockTakingBarCode));
        }


        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="billType">单据类型:2销售出库,6生产领料,7其他出库,8其他入库</param>
        /// <param name="orgId">orgId</param>
        /// <param name="isMix">是否销售混装</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<object>> GetBarcodeInfo([FromQuery] string barcode, [FromQuery] int billType, [FromQuery] string orgId, [FromQuery] bool isMix = false)
        {
            return await TryProcess(async input =>
            {
                // billType is bound from the query string as an int, and isMix is false when the
                // parameter is left out.
                var retMsg = await _barcodeService.GetBarcodeInfo(barcode, billType, orgId, isMix);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }
            }, LoginInfo, "", nameof(GetBarcodeInfo));
        }

        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <param name="orgId">orgId</param>
        /// <param name="isMix">是否销售混装</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<RetMessage>> GetBarcodeInfoIsAdd([FromQuery] string barcode, [FromQuery] string orgId, [FromQuery] bool isMix = false)
        {
            return await TryProcess(async input =>
            {
                var retMsg = await _barcodeService.GetBarcodeInfoIsAdd(barcode, orgId, isMix);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    // The whole RetMessage is returned, so clients get Status, Message and Data
                    // instead of only the "data" entry.
                    return retMsg;
                }
            }, LoginInfo, "", nameof(GetBarcodeInfoIsAdd));
        }


        /// <summary>
        /// 拆条码
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> SplitBarcode([FromBody]SplitInputDto inputDto)
        {
            return await TryProcess(async input =>
            {
                // The full DTO is forwarded; TranType is read from it afterwards to decide how to
                // unwrap the result.
                var retMsg = await _barcodeService.SplitBarcode(inputDto);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    // TranType is normalised through ToStringEx and ToUpperEx before being
                    // compared with the upper-case literal; for example, a TranType of
                    // STK_BARCODESPLIT takes the "datainfo" branch, while any other value falls
                    // through to "data".
                    if (inputDto.TranType.ToStringEx().ToUpperEx() == "STK_BARCODESPLIT")
                    {
                        // For this transaction type the service result is expected to carry its
                        // payload under "datainfo", so the lookup throws KeyNotFoundException if
                        // that key is absent.
                        return ((Dictionary<string, object>)retMsg.Data)["datainfo"];
                    }
                    else
                    {
                        return ((Dictionary<string, object>)retMsg.Data)["data"];
                    }
                }

            }, LoginInfo, "", nameof(SplitBarcode));
        }

        /// <summary>
        /// 并条码
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> MergeBarcode([FromBody]MergeInputDto inputDto)
        {
            return await TryProcess(async input =>
            {
                // Merging follows the same Status check and "data" unwrapping as splitting,
                // without the transaction-type branch.
                var retMsg = await _barcodeService.MergeBarcode(inputDto);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(MergeBarcode));
        }

        /// <summary>
        /// 修改条码信息
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> UpBarcodeInfo([FromBody]UpBarCodeInfoDto inputDto)
        {
            return await TryProcess(async input =>
            {
                // The edited barcode fields travel in UpBarCodeInfoDto, and the reply is the
                // "data" entry of the service result.
                var retMsg = await _barcodeService.UpBarcodeInfo(inputDto);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(UpBarcodeInfo));
        }

        /// <summary>
        /// 导入条码
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> ImportBarCode([FromBody] ImportBarcodeDto inputDto)
        {
            return await TryProcess(async input =>
            {
                // General barcode import; the stock-taking variant above takes the same DTO type
                // but calls a different service method.
                var retMsg = await _barcodeService.ImportBarCode(inputDto);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(ImportBarCode));
        }

        /// <summary>
        /// 装箱
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> InBox([FromBody] InBoxInputDto inputDto)
        {
            return await TryProcess(async input =>
            {
                // Boxing is a POST whose InBoxInputDto goes to the service unchanged, and only the
                // "data" entry comes back.
                var retMsg = await _barcodeService.InBox(inputDto);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(InBox));
        }

        /// <summary>
        /// 出箱
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<object>> OutBox([FromBody] OutBoxInputDto inputDto)
        {
            return await TryProcess(async input =>
            {
                // Unboxing mirrors InBox with its own input type, using the same failure and
                // unwrapping steps.
                var retMsg = await _barcodeService.OutBox(inputDto);
                if (retMsg == null || retMsg.Status == 0)
                {
                    throw new O3AppException(retMsg.Message);
                }
                else
                {
                    return ((Dictionary<string, object>)retMsg.Data)["data"];
                }

            }, LoginInfo, "", nameof(OutBox));
        }
    }
}
