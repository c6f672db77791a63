/*
 * Checks that the barcodes scanned from a product's inner screen, optional middle pack and outer
 * pack are identical, and sends a batch of checked barcode sets to the barcode-check service for
 * the final production stock-in submit. Both endpoints hand their work to the base class's
 * TryProcess as a lambda. CheckBarcode does its comparison inline without touching the service,
 * while SubmitSave delegates entirely.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// 产品条码核对
    /// </summary>
    [Authorize]
    public class ProductBarcodeCheckController : BaseApiController<ProductBarcodeCheckController>
    {
        /// <summary>
        /// Injected through the constructor; only SubmitSave uses it.
        /// </summary>
        private readonly IProductBarcodeCheckService productBarcodeCheckService;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="mapper">映射构造器</param>
        /// <param name="logger">日志构造器</param>
        /// <param name="productBarcodeCheckService">产品条码核对</param>
        public ProductBarcodeCheckController(IMapper mapper, ILogger<ProductBarcodeCheckController> logger, IProductBarcodeCheckService productBarcodeCheckService)
          : base(mapper, logger)
        {
            this.productBarcodeCheckService = productBarcodeCheckService;
        }

        /// <summary>
        /// 校验条码正确性
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<bool>> CheckBarcode([FromBody] ProductBarcodeCheckRequest request)
        {
            // A mismatch never produces false: every failing case throws O3AppException, so when
            // this returns normally the result is true.
            return await TryProcess(input =>
            {
                if (request.Inner.IsNullOrWhiteSpace() || request.Outer.IsNullOrWhiteSpace())
                {
                    throw new O3AppException("内屏条码/外包装条码必录，不能为空");
                }
                // With no middle barcode the check reduces to inner versus outer; e.g. Inner "X1",
                // Outer "X1", Middle blank returns true, while Outer "X2" throws.
                if (request.Middle.IsNullOrWhiteSpace())
                {
                    if (!request.Inner.Equals(request.Outer))
                    {
                        throw new O3AppException("内屏条码和外包装条码为不同条码!!");
                    }

                    return Task.FromResult(request.Inner.Equals(request.Outer));
                }

                // When a middle barcode is present all three must match; Inner "X1", Middle "X1",
                // Outer "X2" throws. string.Equals is ordinal and case-sensitive, so "ab" and "AB"
                // count as different barcodes.
                if (!request.Inner.Equals(request.Outer) || !request.Inner.Equals(request.Middle) || !request.Middle.Equals(request.Outer))
                {
                    throw new O3AppException("内屏条码、中包装条码和外包装条码为不同条码!!");
                }
                
                
                return Task.FromResult(request.Inner.Equals(request.Outer)&& request.Inner.Equals(request.Middle) && request.Middle.Equals(request.Outer));

            }, request, string.Empty, nameof(CheckBarcode));
        }

        /// <summary>
        /// 产品条码核对最后提交生产入库
        /// </summary>
        /// <param name="barcodes"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<bool>> SubmitSave([FromBody] List<ProductBarcodeCheckRequest> barcodes)
        {
            return await TryProcess(async (input) =>
            {
                // The list is passed on unchanged, so any per-item validation happens in the
                // service.
                return await productBarcodeCheckService.SubmitSave(input);
            }, barcodes, string.Empty, nameof(SubmitSave));
        }
    }
}
