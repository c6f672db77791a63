/*
 * Serves user messages, news bulletins and customer notices through authenticated actions that
 * delegate to IUserMessageService. Paging and id arguments are packed into an anonymous object and
 * serialized with ToJson for the service. A separate, unserialized anonymous object with the same
 * values goes to the inherited TryProcess as its input. The lambdas read the captured arguments
 * rather than input, and GetAllUserMessage and GetAllUserMessageRead call the same service method
 * with the same arguments.
 */
using Fendevo.NetCore.O3App.Domain.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.WebApi.Models;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.BaseData
{
    [Authorize]
    public class SysMessageController : BaseApiController<SysMessageController>
    {
        /// <summary>
        /// Set once from dependency injection and shared by all actions of this controller
        /// instance.
        /// </summary>
        private readonly IUserMessageService _service;

        public SysMessageController(IMapper mapper, ILogger<SysMessageController> logger, IUserMessageService Service) : base(mapper, logger)
        {
            _service = Service;
        }

        #region 获取消息
        [HttpGet]
        public async Task<BaseResponse<List<UserMessages>>> GetAllUserMessage(int pageNum, int pageCount)
        {
            return await this.TryProcess(async input =>
            {
                // With pageNum 2 and pageCount 20 the JSON carries properties pageNum and
                // pageCount. These names come from the anonymous members, so renaming those
                // members changes the keys the service reads.
                return await _service.GetAllUserMessageRead(new { pageNum = pageNum, pageCount = pageCount }.ToJson());
            }, new { pageNum = pageNum, pageCount = pageCount });
        }
        #endregion

        #region 获取未读消息总数
        [HttpGet]
        public async Task<BaseResponse<List<GetAllUserMessageUnReadCountDto>>> GetAllUserMessageUnReadCount()
        {
            return await this.TryProcess(async input =>
            {
                // No arguments are needed, so LoginInfo is passed as an input that the lambda
                // ignores.
                return await _service.GetAllUserMessageUnReadCount();
            }, LoginInfo);
        }
        #endregion

        #region 根据账号获取已读取的消息
        public async Task<BaseResponse<List<UserMessages>>> GetAllUserMessageRead(int pageNum, int pageCount)
        {
            return await this.TryProcess(async input =>
            {
                // Builds exactly the same JSON and service call as GetAllUserMessage.
                return await _service.GetAllUserMessageRead(new { pageNum = pageNum, pageCount = pageCount }.ToJson());
            }, new { pageNum = pageNum, pageCount = pageCount });
        }
        #endregion

        #region 更改消息状态
        public async Task<BaseResponse<List<UpdateMessageStatus>>> UpdateMessageStatus(string fInterid)
        {
            return await this.TryProcess(async input =>
            {
                // The id is wrapped as {fInterid: ...} JSON, so the service reads it under that
                // key.
                return await _service.UpdateMessageStatus(new { fInterid = fInterid }.ToJson());
            }, new { fInterid = fInterid });
        }
        #endregion

        #region 公告管理
        #region 未查看新闻公告查询

        [HttpGet]
        public async Task<BaseResponse<List<SYS_NEWS>>> GetAllNewsBulletinUnRead(int pageNum, int pageCount)
        {
            return await this.TryProcess(async input =>
            {
                // Uses the same paging JSON shape as the message listings.
                return await _service.GetAllNewsBulletinUnRead(new { pageNum = pageNum, pageCount = pageCount }.ToJson());
            }, new { pageNum = pageNum, pageCount = pageCount });
        }
        #endregion

        #endregion

        #region 客户公告
        #region 查询客户公告 

        [HttpGet]
        public async Task<BaseResponse<List<EnAnnou>>> Notice(GetNotice SData)
        {
            return await this.TryProcess(async input =>
            {
                // Unlike the other actions in this controller, the model object is passed to the
                // service directly rather than serialized to JSON.
                return await _service.Notice(SData);
            }, SData);
        }

        #endregion



        #endregion
    }
}
