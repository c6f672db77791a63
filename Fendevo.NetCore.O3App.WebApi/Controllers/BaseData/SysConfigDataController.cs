/*
 * Exposes base-data operations for the app and iPad clients as authenticated Web API actions, each
 * a thin wrapper that forwards to ISysConfigDataService. Every action passes a lambda and an input
 * value to the inherited TryProcess, which produces the BaseResponse, and the lambda receives that
 * value as input. Query-string dictionaries, request bodies, ids and the uploaded file reach the
 * service unchanged, because this controller does no filtering or validation of its own. Actions
 * whose service call needs no arguments pass LoginInfo as the input instead.
 */
using Fendevo.NetCore.O3App.Domain.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.WebApi.Models;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.BaseData
{
    /// <summary>
    /// Applies to every action here, so ASP.NET Core rejects requests without an authenticated user
    /// before any action runs.
    /// </summary>
    [Authorize]
    public class SysConfigDataController : BaseApiController<SysConfigDataController>
    {
        /// <summary>
        /// Assigned once from dependency injection and used by every action of this controller
        /// instance.
        /// </summary>
        private readonly ISysConfigDataService _service;

        /// <summary>
        /// The mapper and logger go to the base controller, and only the service is kept here.
        /// </summary>
        public SysConfigDataController(IMapper mapper, ILogger<SysConfigDataController> logger, ISysConfigDataService Service) : base(mapper, logger)
        {
            _service = Service;
        }

        #region 获取最新App下载地址

        /// <summary>
        /// 获取最新App下载地址
        /// </summary>
        /// <param name="appType">类型：1-安卓；2-苹果</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<TBdAppversion>> GetLatestAppInfo(int appType)
        {
            // The lambda reads the captured appType rather than input, so LoginInfo is only what
            // TryProcess receives. The appType is forwarded as given, for example 1 for Android or
            // 2 for Apple, and any other number is forwarded unchanged.
            return await this.TryProcess(async input =>
            {
                return await _service.GetLatestAppInfo(appType);
            }, LoginInfo);
        }

        #endregion
		
        #region  轮播图
        public async Task<BaseResponse<List<T_BAS_IMAGEPAGEVIEW>>> CarouselMap()
        {
            // The service call takes no arguments, so the result is never narrowed per request
            // here.
            return await this.TryProcess(async input =>
            {
                return await _service.GetAllImagePageView();
            }, LoginInfo);
        }
        #endregion

        #region 查询库存（IPAD）
        [HttpGet]
        public async Task<BaseResponse<List<T_BD_STOCK>>> SearchStock([FromQuery] Dictionary<string, string> paramaters)
        {
            // The query string binds into the dictionary, so ?a=1&b=2 becomes {a:"1", b:"2"} and
            // arrives at the service as input. An empty query gives an empty dictionary.
            return await this.TryProcess(async input =>
            {
                return await _service.GetAllStock(input);
            }, paramaters);
        }
        #endregion

        #region 查询库存组织

        [HttpGet]
        public async Task<BaseResponse<List<BD_FLEXVALUES>>> SearchStockPlace([FromQuery] Dictionary<string, string> paramaters)
        {
            // Uses the same query-dictionary pattern as SearchStock, with the keys interpreted by
            // GetAllFlexValues.
            return await this.TryProcess(async input =>
            {
                return await _service.GetAllFlexValues(input);
            }, paramaters);
        }
        #endregion

        #region 个人日记
        [HttpGet]
        public async Task<BaseResponse<List<T_BD_PERSONDIARY>>> PersonDiary([FromQuery] Dictionary<string, string> paramaters)
        {
            // Forwards the query dictionary unchanged, so any narrowing of the diary list is done
            // by GetAllPersonDiary.
            return await this.TryProcess(async input =>
            {
                return await _service.GetAllPersonDiary(input);
            }, paramaters);
        }



        #region 编辑日记
        [HttpPost]
        public async Task<BaseResponse<List<T_BD_PERSONDIARY>>> EditPersonDiary([FromBody] T_BD_PERSONDIARY diary)
        {
            // The diary is deserialized from the JSON body and passed as input. The response type
            // is a list rather than the single edited diary.
            return await this.TryProcess(async input =>
            {
                return await _service.UpdatePersonDiary(input);
            }, diary);
        }

        #endregion
        #region 按ID删除日记
        [HttpGet]
        public async Task<BaseResponse<string>> DelPersonDiary([FromQuery] string interId)
        {
            // The id string is forwarded as given and turned into no other type here.
            return await this.TryProcess(async input =>
            {
                return await _service.DeletePersonDiary(input);
            }, interId);
        }

        #endregion



        #endregion

        #region 个人事项
        /// <summary>
        /// 获取个人事项
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<T_BD_PERSONALMATTERS>>> PersonalMatters()
        {
            return await this.TryProcess(async input =>
            {
                // Takes no parameters, and the LoginInfo handed to TryProcess is not read by the
                // lambda.
                return await _service.GetAllPersonalMatters();
            }, LoginInfo);
        }
        /// <summary>
        /// 更新个人事项
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<List<T_BD_PERSONALMATTERS>>> PersonalMatter([FromBody] JObject data)
        {
            return await this.TryProcess(async input =>
            {
                // The raw JSON body is kept as a JObject with no fixed model. The lambda uses the
                // captured data, which is the same object passed as input.
                return await _service.UpdatePersonalMatters(data);
            }, data);
        }


        #endregion

        #region 单据查询
        [HttpGet]
        public async Task<BaseResponse<List<Basic>>> QueryResource([FromQuery] Dictionary<string, string> paramaters)
        {
            return await this.TryProcess(async input =>
            {
                // The query dictionary is forwarded whole, so the keys that select the resource
                // are defined by QueryALLResource.
                return await _service.QueryALLResource(input);
            }, paramaters);
        }
        #endregion 
        #region App 查询资料
        /// <summary>
        /// App 查询资料
        /// </summary>
        /// <param name="useNO"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<LoginRequest>> QueryLoginUserInfo(string useNO)
        {
            return await this.TryProcess(async input =>
            {
                // useNO binds as a simple value and reaches the service as input.
                return await _service.QueryLoginUserInfo(input);
            }, useNO);
        }

        #endregion 

        #region 上传头像
        [HttpPost]
        public async Task<BaseResponse<string>> Upload(IFormFile file)
        {
            return await this.TryProcess(async input =>
            {
                // The uploaded file is forwarded as the IFormFile instance that was bound.
                return await _service.Upload(input);
            }, file);
        }

        #endregion

        #region 蓝牙打印数据查询
        [HttpGet]
        public async Task<BaseResponse<List<SysPrintData>>> SysPrintIteam(SysPrintIteam SData)
        {
            return await this.TryProcess(async input =>
            {
                // The lambda uses the captured SData, which is also the value given to TryProcess.
                return await _service.SysPrintIteam(SData);
            }, SData);
        }






        #region 蓝牙列表查询
        [HttpGet]
        public async Task<BaseResponse<List<Basic>>> QueryBluetooth(SysPrintIteam SData)
        {
            // Takes the same SysPrintIteam model as SysPrintIteam but calls SysPrintBluetooth.
            // LoginInfo is the input, while SData is captured directly.
            return await this.TryProcess(async input =>
            {
                return await _service.SysPrintBluetooth(SData);
            }, LoginInfo);
        }
        #endregion


        #endregion
    }
}
