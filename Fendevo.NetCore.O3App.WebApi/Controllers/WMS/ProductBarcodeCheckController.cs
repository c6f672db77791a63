/*
 * Checks that the barcodes scanned from an appliance's inner screen, optional middle package and
 * outer package are identical, and passes batches of such barcode sets to the product barcode
 * check service for saving. CheckBarcode does its comparison entirely in the controller, while
 * SubmitSave hands off to the injected service; both run their work through the base controller's
 * TryProcess. A mismatch is never returned as false but raised as an O3AppException, so a check
 * that completes always yields true.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 电器产品厂内码三包装二码对比
    /// </summary>
    [Authorize]
    public class ProductBarcodeCheckController : BaseApiController<ProductBarcodeCheckController>
    {
        /// <summary>
        /// Injected service used only by SubmitSave; CheckBarcode never touches it.
        /// </summary>
        private readonly IProductBarcodeCheckService productBarcodeCheckService;

        public ProductBarcodeCheckController(IMapper mapper,
            ILogger<ProductBarcodeCheckController> logger,
            IProductBarcodeCheckService productBarcodeCheckService)
            : base(mapper, logger)
        {
            this.productBarcodeCheckService = productBarcodeCheckService;
        }
        /// <summary>
        ///校验条码是否重复
        /// </summary>
        /// <param name="request">校验条码</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<bool>> CheckBarcode([FromBody] ProductBarcodeCheckRequest request)
        {
            return await this.TryProcess<ProductBarcodeCheckRequest, bool>(async input =>
            {
                // Inner and outer are both mandatory: a null, empty or whitespace-only value in
                // either stops the check before any comparison.
                if (input.Inner.IsNullOrWhiteSpace() || input.Outer.IsNullOrWhiteSpace())
                {
                    throw new O3AppException("内屏条码/外包装条码必录，不能为空");
                }
                // A missing or whitespace-only middle barcode selects the two-code comparison;
                // note the middle value is read from request, not from input.
                if (request.Middle.IsNullOrWhiteSpace())
                {
                    // string.Equals compares ordinally and case-sensitively, so "ab12" and "AB12"
                    // count as different barcodes.
                    if (input.Inner.Equals(input.Outer) == false)
                    {
                        throw new O3AppException("内屏条码和外包装条码为不同条码!!");
                    }

                    return await Task.FromResult(input.Inner.Equals(input.Outer));
                }
                else
                {
                    // Example: Inner "X9", Middle "X9", Outer "X9" passes; with Middle "X8" the
                    // second test fails and the exception below is thrown.
                    if (!input.Inner.Equals(input.Outer) || !input.Inner.Equals(input.Middle) || !input.Middle.Equals(input.Outer))
                    {
                        throw new O3AppException("内屏条码、中包装条码和外包装条码为不同条码!!");
                    }
                    return await Task.FromResult(input.Inner.Equals(input.Outer) && input.Inner.Equals(input.Middle) && input.Middle.Equals(input.Outer));
                }
            }, request);
        }


        /// <summary>
        ///提交保存
        /// </summary>
        /// <param name="barcodes">校验条码</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<bool>> SubmitSave([FromBody] List<ProductBarcodeCheckRequest> barcodes)
        { 

            return await this.TryProcess<List<ProductBarcodeCheckRequest>, bool>(async input =>
            {
                // No comparison is repeated here; the list goes to the service exactly as
                // received.
                return await productBarcodeCheckService.SubmitSave(input);
            }, barcodes);
        }
    }
}
