/*
 * Exposes two authorized controllers that forward paged or per-user queries to injected services:
 * asset-inventory records and personal messages. Each action packs its query parameters into an
 * anonymous object and hands that object to TryProcess from BaseApiController. Inside the lambda
 * it passes either the object's ToJson form or the bound request body to the service. The lambda
 * ignores its input argument and uses the captured value instead, so what TryProcess receives and
 * what the service receives come from the same object. No state is shared beyond the service each
 * controller stores at construction.
 */
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.WebApi.Models;
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using Newtonsoft.Json;
using System;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.BaseData
{
    [Authorize]
    public class AssetinventoryController : BaseApiController<AssetinventoryController>
    {
        private readonly IAssetinventoryServices _service;

        public AssetinventoryController(IMapper mapper, ILogger<AssetinventoryController> logger, IAssetinventoryServices Service) : base(mapper, logger)
        {
            _service = Service;
        }

        /// <summary>
        /// 资产盘点
        /// </summary>
        /// <param name="pageNum">页码</param>
        /// <param name="pageCount">条数</param>
        [HttpGet]
        public async Task<BaseResponse<List<IAS_ASSETSINVENTORY>>> GetAllAssetinventoryUnRead(int pageNum, int pageCount)
        {
            // The anonymous type takes its property names from these variables, so renaming
            // pageNum or pageCount renames the properties that ToJson is given.
            var data = new { pageNum, pageCount };
            var r = await TryProcess(async input =>
            {
                // The captured data is used rather than the lambda's input parameter, so both
                // always refer to the same values.
                var response = await _service.GetAllAssetinventoryUnRead(data.ToJson());
                return response;
            }, data);
            return r;
        }


    }

    [Authorize]
    public class PersonalMessageController : BaseApiController<PersonalMessageController>
    {
        private readonly IPersonalMessageService _service;

        public PersonalMessageController(IMapper mapper, ILogger<PersonalMessageController> logger, IPersonalMessageService Service) : base(mapper, logger)
        {
            _service = Service;
        }

        /// <summary>
        /// 个人消息栏(消息中心，系统首页)
        /// </summary>
        /// <param name="pageNum">页码</param>
        /// <param name="pageCount">条数</param>
        [HttpGet]
        public async Task<BaseResponse<GetPersonalMessage>> GetAllPersonalMessage(string userId, int pageNum, int pageCount)
        {
            // userId comes from the query string and is sent next to the paging values, which
            // limits the messages to one user's list.
            var data = new { userId, pageNum, pageCount };
            var r = await TryProcess(async input =>
            {
                var response = await _service.GetAllPersonalMessage(data.ToJson());
                return response;
            }, data);
            return r;
        }

        /// <summary>
        /// 个人消息栏修改
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<GetPersonalMessage>> UpdatePersonalMessage([FromBody] UpdatePersonalMeaasge data)
        {
            // The body-bound model is passed both as TryProcess's input and directly to the
            // service, with no conversion to JSON in between.
            var r = await TryProcess<UpdatePersonalMeaasge, GetPersonalMessage>(async input =>
            {
                var response = await _service.UpdatePersonalMessage(data);
                return response;
            }, data);
            return r;
        }
        /// <summary>
        /// 未读个人消息数量
        /// </summary>
        public async Task<BaseResponse<object>> GetCountUnReadPersonalMessage(string userId)
        {
            var data = new { userId };
            var r = await TryProcess(async input =>
            {
                // Casting to Task<object> lets the awaited value be object, matching
                // BaseResponse<object>; the cast succeeds only when the service actually returns a
                // Task<object>.
                var response = await (Task<object>)_service.GetCountUnReadPersonalMessage(data.ToJson());
                return response;
            }, data);
            return r;
        }

    }
}
