/*
 * Exposes the warehouse inspection workflow as HTTP endpoints: reading AQL sample sizes and
 * accept/reject values, listing inspection orders and test items, judging values, looking up
 * barcodes, recording and submitting inspection items, submitting the inspection itself and
 * uploading test files. Every action is a thin pass-through that hands its bound parameter object
 * to TryProcess from the base controller and, inside the lambda, awaits the matching method of the
 * injected ISTKAPPINSPECTService. No validation, shaping or shared state lives in this controller,
 * so any rule about call order or allowed values has to be enforced by the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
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
    /// <summary>
    /// 微信仓库关检
    /// </summary>
    [Authorize]
    public class STKAPPINSPECTController : BaseApiController<STKAPPINSPECTController>
    {
        /// <summary>
        /// Sole dependency; every action in this controller forwards to it.
        /// </summary>
        private readonly ISTKAPPINSPECTService service;
        public STKAPPINSPECTController(IMapper mapper,
                                    ILogger<STKAPPINSPECTController> logger,
                                    ISTKAPPINSPECTService inspectService)
            : base(mapper, logger)
        {
            service = inspectService;
        }

        /// <summary>
        /// 获取AQL设定表中的样本数量,关联无菌CA/RCA验证方式2
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<object>> GetAQL(getAQL SData)
        {
            // The lambda calls the service with the captured SData instead of its own input
            // argument; every action below follows this same pattern.
            return await this.TryProcess<getAQL, object>(async input =>
            {
                return await service.GetAQL(SData);
            }, SData);
        }

        /// <summary>
        /// 获取检测项目
        /// </summary>
        /// <param name="SData"></param> 
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<DataTable>> GetTestItems(GetTestItems SData)
        {
            // The result is a DataTable, so its columns are whatever the service builds rather
            // than a typed model.
            return await this.TryProcess<GetTestItems, DataTable>(async input =>
            {
                return await service.GetTestItems(SData);
            }, SData);
        }

        /// <summary>
        /// 判断合格值
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<bool>> ValueIsQualified(ValueIsQualified SData)
        {
            // Only the bool verdict comes back; the rule deciding whether a value qualifies is
            // applied by the service.
            return await this.TryProcess<ValueIsQualified, bool>(async input =>
            {
                return await service.ValueIsQualified(SData);
            }, SData);
        }

        /// <summary>
        /// 获取检验单列表
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<DataTable>> InStockInspectionList(InStockInspectionListRequest SData)
        {
            return await this.TryProcess<InStockInspectionListRequest, DataTable>(async input =>
            {
                return await service.InStockInspectionList(SData);
            }, SData);
        }

        /// <summary>
        /// 获取AQL设定表中的样本和ACRE - 抽检值
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<FSampleQtyACRE>> GetACRE(GetACRE SData)
        {
            // FSampleQtyACRE carries the sample quantity together with the accept/reject (AC/RE)
            // values from the AQL table.
            return await this.TryProcess<GetACRE, FSampleQtyACRE>(async input =>
            {
                return await service.GetACRE(SData);
            }, SData);
        }

        /// <summary>
        /// 获取检验单抽检数量等相关信息
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<GetBDInformation>>> GetBDInformation(GetBDInformationParameter SData)
        {
            return await this.TryProcess<GetBDInformationParameter, List<GetBDInformation>>(async input =>
            {
                return await service.GetBDInformation(SData);
            }, SData);
        }

        /// <summary>
        /// 获取来料检条码信息
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<bool>> TestBarcode(TestBarcode SData)
        {
            // The true or false answer for the scanned incoming-inspection barcode is decided
            // entirely by the service.
            return await this.TryProcess<TestBarcode, bool>(async input =>
            {
                return await service.TestBarcode(SData);
            }, SData);
        }


        /// <summary>
        /// 检验项记录
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<System.Collections.Generic.List<InspectionItemsDetails>>> InspectionItems(InspectionItems SData)
        {
            return await this.TryProcess<InspectionItems, System.Collections.Generic.List<InspectionItemsDetails>>(async input =>
            {
                return await service.InspectionItems(SData);
            }, SData);
        }


        /// <summary>
        /// 使用检验工作记录年月表提交
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<string>> InspectionItemsSubmit([FromBody]InspectionItemsSubmit SData)
        {
            // Holding the response in a local before returning it has no effect; the flow is the
            // same as the direct returns elsewhere.
            var response = await this.TryProcess<InspectionItemsSubmit, string>(async input =>
            {
                return await service.InspectionItemsSubmit(SData);
            }, SData);
            return response;
        }


        /// <summary>
        /// 提交微信库检
        /// </summary>
        /// <param name="request"> 微信库检 </param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse> SubmitSTKAPPInspect([FromBody]StkAppInspectSubmitRequest request)
        {
            // Uses the TryProcess overload without a result type, so the response carries no data
            // payload, only the status TryProcess sets.
            return await TryProcess<StkAppInspectSubmitRequest>(async input =>
            {
                await service.SubmitSTKAPPInspect(input);
            }, request);
        }

        /// <summary>
        /// 来料检上传测试文件
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<string>> UploadTestFile([FromForm]UploadTestFile SData)
        {
            // [FromForm] binds SData from form fields, which is how a multipart file upload
            // arrives; the returned string comes from the service.
            return await this.TryProcess<UploadTestFile, string>(async input =>
            {
                return await service.UploadTestFile(SData);
            }, SData);
        }


    }
}
