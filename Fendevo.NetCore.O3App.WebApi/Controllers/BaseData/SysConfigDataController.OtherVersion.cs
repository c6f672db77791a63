/*
 * Serves shared data to signed-in clients: the latest app version, carousel images, stock and
 * location lookups, personal to-dos and followed items, resources, login user details, file upload
 * and printer lookups. Every action is a thin pass-through that runs one ISysConfigDataService
 * call inside the base class's TryProcess and returns its BaseResponse. The second TryProcess
 * argument varies: query dictionaries, bodies and scalars are passed and then used as the lambda's
 * input, while several actions pass the base-class LoginInfo and call the service with values
 * captured from the action instead.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.InputModels;
using Fendevo.NetCore.O3App.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.BaseData
{
    /// <summary>
    /// 基础设置
    /// </summary>
    [Authorize]
    public class SysConfigDataController : BaseApiController<SysConfigDataController>
    {
        /// <summary>
        /// Injected service that holds all the logic; the controller adds no checks of its own.
        /// </summary>
        private readonly ISysConfigDataService _service;
        public SysConfigDataController(IMapper mapper, ILogger<SysConfigDataController> logger, ISysConfigDataService Service) : base(mapper, logger)
        {
            _service = Service;
        }


        /// <summary>
        /// 获取当前最新的版本信息
        /// </summary>
        /// <param name="appType"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<TBdAppversion>> GetLatestAppInfo(int appType)
        {
            // LoginInfo is passed only as the TryProcess input; the lambda ignores it and sends
            // appType straight to the service.
            return await TryProcess(async (input) =>
            {
                return await _service.GetLatestAppInfo(appType);
            }, LoginInfo);
        }

        /// <summary>
        /// 查询轮播图信息
        /// </summary>
        /// <returns></returns>
        public async Task<BaseResponse<List<T_BAS_IMAGEPAGEVIEW>>> CarouselMap()
        {
            // No HTTP verb attribute is applied to this action, unlike its neighbours, and since
            // the service call takes no arguments LoginInfo is not consumed.
            return await TryProcess(async (input) =>
            {
                return await _service.GetAllImagePageView();
            }, LoginInfo);
        }

        /// <summary>
        /// 查询物料
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<T_BD_STOCK>>> SearchStock([FromQuery]Dictionary<string, string> paramaters)
        {
            // The query-string dictionary becomes TryProcess's input and reaches GetAllStock
            // through the lambda's input parameter; SearchStockPlace, PersonDiary and
            // QueryResource work the same way.
            return await TryProcess(async (input) =>
            {
                return await _service.GetAllStock(input);
            }, paramaters);
        }

        /// <summary>
        /// 查询仓位
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<BD_FLEXVALUES>>> SearchStockPlace([FromQuery]Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await _service.GetAllFlexValues(input);
            }, paramaters);
        }

        /// <summary>
        /// 查询个人待办
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<T_BD_PERSONDIARY>>> PersonDiary([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await _service.GetAllPersonDiary(input);
            }, paramaters);
        }
        /// <summary>
        /// 修改个人待办
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<List<T_BD_PERSONDIARY>>> EditPersonDiary([FromBody] T_BD_PERSONDIARY diary)
        {
            return await TryProcess(async (input) =>
            {
                // The posted diary entry is handed to UpdatePersonDiary through input, and the
                // result comes back typed as a list of diary entries.
                return await _service.UpdatePersonDiary(input);
            }, diary);
        }

        /// <summary>
        /// 删除个人待办
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<string>> DelPersonDiary([FromQuery]string interId)
        {
            return await TryProcess(async (input) =>
            {
                // Deletion is exposed as a GET that takes interId from the query string and
                // forwards it unchanged.
                return await _service.DeletePersonDiary(input);
            }, interId);
        }

        /// <summary>
        /// 查询个人关注
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<T_BD_PERSONALMATTERS>>> PersonalMatters()
        {
            return await TryProcess(async (input) =>
            {
                // Takes no parameters, so which user's followed items are returned is left to the
                // service; LoginInfo is only passed to TryProcess.
                return await _service.GetAllPersonalMatters();
            }, LoginInfo);
        }

        /// <summary>
        /// 收藏（关注）
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<BaseResponse<List<T_BD_PERSONALMATTERS>>> PersonalMatter([FromBody] JObject data)
        {
            return await TryProcess(async (input) =>
            {
                // The raw JObject body is forwarded without binding to a typed model, so no model
                // validation of its fields happens in this controller.
                return await _service.UpdatePersonalMatters(data);
            }, data);
        }

        /// <summary>
        /// 获取资源信息
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model.Basic>>> QueryResource([FromQuery] Dictionary<string, string> paramaters)
        {
            return await TryProcess(async (input) =>
            {
                return await _service.QueryALLResource(input);
            }, paramaters);
        }
        /// <summary>
        /// 获取登录人信息
        /// </summary>
        /// <param name="useNO"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<Domain.Models.LoginRequest>> QueryLoginUserInfo(string useNO)
        {
            return await TryProcess(async (input) =>
            {
                // useNO comes from the query string and is passed on as input without any check
                // for null or empty.
                return await _service.QueryLoginUserInfo(input);
            }, useNO);
        }

        /// <summary>
        /// Accepts one uploaded file from a multipart form field named file and forwards the
        /// IFormFile to the service, whose string result is returned.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<string>> Upload(IFormFile file)
        {
            return await TryProcess(async (input) =>
            {
                return await _service.Upload(input);
            }, file);
        }


        /// <summary>
        /// 获取打印机信息
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<SysPrintData>>> SysPrintIteam(SysPrintIteam SData)
        {
            return await TryProcess(async (input) =>
            {
                // The lambda uses the captured SData rather than input, though both refer to the
                // same object.
                return await _service.SysPrintIteam(SData);
            }, SData);
        }

        /// <summary>
        /// 获取蓝牙打印机的mac地址
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model.Basic>>> QueryBluetooth(SysPrintIteam SData)
        {
            return await TryProcess(async (input) =>
            {
                // Takes the same SysPrintIteam filter as SysPrintIteam, but passes LoginInfo to
                // TryProcess and calls SysPrintBluetooth with the captured SData.
                return await _service.SysPrintBluetooth(SData);
            }, LoginInfo);
        }
    }
}
