/*
 * Exposes authorized endpoints for a user's personal messages: paging through them, marking one as
 * read, and counting the unread ones. The queries pack their query-string values into an anonymous
 * object, serialize it with ToJson and hand the service one string. The update passes its posted
 * body model straight through. Every action runs through the base TryProcess.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.BaseData
{
    /// <summary>
    /// Description  : 个人消息通知
    /// Date         : 2021-8-24
    /// </summary>
    [Authorize]
    public class PersonalMessageController : BaseApiController<PersonalMessageController>
    {
        /// <summary>
        /// Injected through the constructor; each action delegates to it, and the controller keeps
        /// no state of its own between requests.
        /// </summary>
        private readonly IPersonalMessageService _service;

        public PersonalMessageController(IMapper mapper, ILogger<PersonalMessageController> logger, IPersonalMessageService Service) : base(mapper, logger)
        {
            _service = Service;
        }

        /// <summary>
        /// 获取所有个人消息通知
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<GetPersonalMessage>> GetAllPersonalMessage(string userId, int pageNum, int pageCount)
        {
            // pageNum and pageCount are passed on as given, with no range check here, so zero or
            // negative values reach the service unchanged.
            var data = new
            {
                userId,
                pageNum,
                pageCount
            };
            // The lambda ignores its input and serializes the captured object instead. That same
            // object is handed to TryProcess, with the action name as callerName.
            return await TryProcess((input) => _service.GetAllPersonalMessage(data.ToJson()),
               data, callerName: nameof(GetAllPersonalMessage));
        }

        /// <summary>
        /// 修改设置个人消息已读
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<GetPersonalMessage>> UpdatePersonalMessage([FromBody] UpdatePersonalMeaasge data)
        {
            return await TryProcess(async (input) =>
            await _service.UpdatePersonalMessage(data), data, callerName: nameof(UpdatePersonalMessage)
            );
        }

        /// <summary>
        /// 获取个人未读消息数量
        /// </summary>
        public async Task<BaseResponse<object>> GetCountUnReadPersonalMessage(string userId)
        {
            var data = new
            {
                userId
            };
            return await TryProcess((input) => _service.GetCountUnReadPersonalMessage(data.ToJson()),
               data, callerName: nameof(GetCountUnReadPersonalMessage));
        }
    }
}
