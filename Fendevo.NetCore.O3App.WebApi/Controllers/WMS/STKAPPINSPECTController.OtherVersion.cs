/*
 * Exposes the sampling-inspection operations as HTTP endpoints, each a thin pass-through that
 * hands its request model to TryProcess and awaits the matching ISTKAPPINSPECTService method on
 * the input. The GET endpoints look up AQL sample sizes, ACRE sample quantities, test items,
 * single-value pass checks, stock-in inspection lists and barcode-derived material and lot
 * details. The POST endpoints submit results and upload an attachment. No validation or
 * transformation happens here, so every rule about the data lives in the service. For the pilot
 * factory without an inspection order, InspectionItems builds the items and InspectionItemsSubmit
 * posts them.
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
using System.Data;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>抽检控制器  
    /// </summary> 
    [Authorize]
    public class STKAPPINSPECTController : BaseApiController<STKAPPINSPECTController>
    {
        /// <summary>
        /// The single service that every action delegates to; it is set once in the constructor.
        /// </summary>
        private readonly ISTKAPPINSPECTService service;
        /// <summary>构造
        /// </summary>
        /// <param name="mapper">映射构造器</param>
        /// <param name="logger">日志构造器</param>
        /// <param name="inspectService">抽检服务</param>
        public STKAPPINSPECTController(IMapper mapper, ILogger<STKAPPINSPECTController> logger, ISTKAPPINSPECTService inspectService) : base(mapper, logger)
        {
            service = inspectService;
        }

        /// <summary>普通物料 内包抽检获取AQL
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<object>> GetAQL(getAQL SData)
        {
            // The AQL result is typed object, so the response shape is whatever the service
            // returns.
            return await TryProcess(async (input) =>
            {
                return await service.GetAQL(input);
            }, SData);
        } 
        /// <summary>获取检测项目
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<DataTable>> GetTestItems(GetTestItems SData)
        {
            // Test items come back as a raw DataTable, so its columns are defined by the service's
            // query rather than by a model.
            return await TryProcess(async (input) =>
            {
                return await service.GetTestItems(input);
            }, SData);
        }

        /// <summary>单项是否合格
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<bool>> ValueIsQualified(ValueIsQualified SData)
        {
            // Returns the service's pass or fail verdict for one measured value.
            return await TryProcess(async (input) =>
            {
                return await service.ValueIsQualified(input);
            }, SData);
        }

        /// <summary>入库质检单
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<DataTable>> InStockInspectionList(InStockInspectionListRequest SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.InStockInspectionList(input);
            }, SData);
        }

        /// <summary>ACRE抽检获取AQL
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<FSampleQtyACRE>> GetACRE(GetACRE SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.GetACRE(input);
            }, SData);
        }

        /// <summary>条码扫描获取料号和批号
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<GetBDInformation>>> GetBDInformation(GetBDInformationParameter SData)
        {
            // A scanned barcode can yield several entries, hence the list of material and lot
            // results.
            return await TryProcess(async (input) =>
            {
                return await service.GetBDInformation(input);
            }, SData);
        }

        /// <summary>测试项目条码扫描检验
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<bool>> TestBarcode(TestBarcode SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.TestBarcode(input);
            }, SData);
        }
 
        /// <summary>生成检验项目  纯检验，无质检单  试点工厂使用功能
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<List<InspectionItemsDetails>>> InspectionItems(InspectionItems SData)
        {
            return await TryProcess(async (input) =>
            {
                return await service.InspectionItems(input);
            }, SData);
        }

        /// <summary>检验项目提交 纯检验，无质检单  试点工厂使用功能
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> InspectionItemsSubmit([FromBody] InspectionItemsSubmit SData)
        {
            // The string returned by the service is passed straight back as the response payload.
            return await TryProcess(async (input) =>
            {
                return await service.InspectionItemsSubmit(input);
            }, SData);
        }

        /// <summary>STKAPPINSPECT提交
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse> SubmitSTKAPPInspect([FromBody] StkAppInspectSubmitRequest request)
        {
            // Unlike the other actions this returns no payload; the non-generic BaseResponse only
            // reports the outcome.
            return await TryProcess(async (input) =>
            {
                await service.SubmitSTKAPPInspect(input);
            }, request);
        }

        /// <summary>试点工厂上传附件
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> UploadTestFile([FromForm] UploadTestFile SData)
        {
            // Form binding carries the file upload here, and the lambda passes SData itself rather
            // than input to the service.
            return await TryProcess(async (input) =>
            {
                return await service.UploadTestFile(SData);
            }, SData);
        }
    }
}
