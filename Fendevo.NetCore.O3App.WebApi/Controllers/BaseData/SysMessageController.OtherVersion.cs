/*
 * Lets signed-in users page through their messages and unread announcements, count unread
 * messages, mark a message as read and fetch notices, with each action wrapping one
 * IUserMessageService call in TryProcess. Paging and id arguments are packed into an anonymous
 * object and turned into a string with ToJson before reaching the service. A second anonymous
 * object with the same values is what TryProcess receives as input, and the lambdas do not read
 * it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.WebApi.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Distributed;
using System.Collections.Generic;
using System.Security.Claims;
using System;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.Models;
using Microsoft.AspNetCore.Mvc;
using Fendevo.NetCore.O3App.WebApi.InputModels;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Microsoft.AspNetCore.Authorization;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.BaseData
{
    /// <summary>
    /// 系统消息表 
    /// </summary>
    [Authorize]
    public class SysMessageController : BaseApiController<SysMessageController>
    {
        private readonly IUserMessageService _service;
        public SysMessageController(IMapper mapper, ILogger<SysMessageController> logger, IUserMessageService Service) : base(mapper, logger)
        {
            _service = Service;
        }

        /// <summary>
        /// 获取个人所有消息
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<UserMessages>>> GetAllUserMessage(int pageNum , int pageCount)
        {
            return await TryProcess(async (input) =>
            {
                // This action calls the same service method, GetAllUserMessageRead, with the same
                // payload as the action of that name below, so for equal values such as pageNum 1
                // and pageCount 20 both send identical requests.
                return await _service.GetAllUserMessageRead(new { pageNum = pageNum, pageCount = pageCount }.ToJson());
            }, new {
                pageNum=pageNum,
                pageCount= pageCount
            });
        }

        /// <summary>
        /// 获取个人未读消息
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<GetAllUserMessageUnReadCountDto>>> GetAllUserMessageUnReadCount()
        {
            return await TryProcess(async (input) =>
            {
                // Takes no arguments, and LoginInfo is passed only to TryProcess, so identifying
                // the user is left to the service.
                return await _service.GetAllUserMessageUnReadCount();
            }, LoginInfo);
        }

        /// <summary>
        /// 获取个人所有已读消息
        /// </summary>
        /// <returns></returns>

        public async Task<BaseResponse<List<UserMessages>>> GetAllUserMessageRead(int pageNum , int pageCount)
        {
            // No HTTP verb attribute is set on this action or on UpdateMessageStatus.
            return await TryProcess(async (input) =>
            {
                return await _service.GetAllUserMessageRead(new { pageNum = pageNum, pageCount = pageCount }.ToJson());
            }, new
            {
                pageNum = pageNum,
                pageCount = pageCount
            });
        }

        /// <summary>
        /// 设为已读
        /// </summary>
        /// <returns></returns>
        public async Task<BaseResponse<List<UpdateMessageStatus>>> UpdateMessageStatus(string fInterid)
        {
            return await TryProcess(async (input) =>
            {
                // fInterid is not checked before being wrapped and serialized; the service decides
                // what an empty or unknown id means.
                return await _service.UpdateMessageStatus(new { fInterid = fInterid }.ToJson());
            }, new { fInterid = fInterid });
        }

        /// <summary>
        /// 获取个人未读公告
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<SYS_NEWS>>> GetAllNewsBulletinUnRead(int pageNum, int pageCount)
        {
            return await TryProcess(async (input) =>
            {
                // Uses the same pageNum and pageCount packing as the message lists above.
                return await _service.GetAllNewsBulletinUnRead(new { pageNum = pageNum, pageCount = pageCount }.ToJson());
            }, new { pageNum = pageNum, pageCount = pageCount });
        }

        /// <summary>
        /// 公告搬运和读写记录
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<BaseResponse<List<EnAnnou>>> Notice(GetNotice SData)
        {
            return await TryProcess(async (input) =>
            {
                // SData is bound from the request and passed unchanged, and it is also
                // TryProcess's input.
                return await _service.Notice(SData);
            }, SData);
        }
    }
}
