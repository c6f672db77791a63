/*
 * Exposes user message, news and notice queries through a service registered for
 * IUserMessageService with a transient lifetime. Almost every method hands its argument unchanged
 * to the matching method of the injected repository and returns that result. Only Notice does work
 * of its own: it checks the request fields that the chosen type needs, throws an O3AppException
 * with code 400 on bad input, and then forwards the untouched request.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Services.BaseData
{
    [MapTo(typeof(IUserMessageService), ServiceLifetime.Transient)]
    public class UserMessageService : ServiceBase<SYS_USERMESSAGE, IUserMessageRepository>, IUserMessageService
    {
        public UserMessageService(IUserMessageRepository repository) : base(repository)
        {
            Init(repository);
        }

        /// <summary>
        /// 获取未读消息
        /// </summary>
        /// <returns></returns>
        public async Task<List<UserMessages>> GetAllUserMessage(dynamic data)
        {
            // Because data is dynamic, the call to the repository is bound at runtime, so the
            // overload is chosen from the argument's actual type rather than at compile time.
            return await repository.GetAllUserMessage(data);
        }

        /// <summary>
        /// 获取未读消息数量
        /// </summary>
        /// <returns></returns>
        public async Task<List<GetAllUserMessageUnReadCountDto>> GetAllUserMessageUnReadCount()
        {
            return await repository.GetAllUserMessageUnReadCount();
        }

        /// <summary>
        /// 获取已读消息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<UserMessages>> GetAllUserMessageRead(dynamic data)
        {
            return await repository.GetAllUserMessageRead(data);
        }

        /// <summary>
        /// 批量更新消息为已读状态
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<UpdateMessageStatus>> UpdateMessageStatus(dynamic data)
        {
            return await repository.UpdateMessageStatus(data);
        }

        /// <summary>
        /// 获取未读新闻和公告
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<SYS_NEWS>> GetAllNewsBulletinUnRead(object data)
        {
            return await repository.GetAllNewsBulletinUnRead(data);
        }

        /// <summary>
        /// 查询公告新闻
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<List<EnAnnou>> Notice(GetNotice SData)
        {
            // A missing type is rejected before anything reaches the repository.
            if (SData.basicType == null)
            {
                throw new O3AppException("传参信息错误，未定义", 400);
            }
            int basicType;
            // The parsed number is discarded and only confirms that the value is an integer: "2"
            // passes, while "abc" or "2.5" throw.
            if (!int.TryParse(SData.basicType.ToString(), out basicType))
            {
                throw new O3AppException("类别信息错误，值设定有误", 400);
            }
            // The switch compares the text rather than the parsed number, so a value like "02"
            // passes the parse above but matches neither case. Such a value, like any other
            // numeric type such as "1", goes to the repository without further checks.
            switch (SData.basicType.ToString())
            {
                case "2":
                    // Type 2 is the paged query, and it needs both paging fields to be present and
                    // numeric. The parsed values are used for that check only.
                    if (SData.pageSize == null || SData.pageIndex == null)
                    {
                        throw new O3AppException("页码信息错误，未定义", 400);
                    }
                    int pageSize;
                    if (!int.TryParse(SData.pageSize.ToString(), out pageSize))
                    {
                        throw new O3AppException("页码信息错误，值设定有误", 400);
                    }
                    int pageIndex;
                    if (!int.TryParse(SData.pageIndex.ToString(), out pageIndex))
                    {
                        throw new O3AppException("页码信息错误，值设定有误", 400);
                    }
                    break;
                case "3":
                    // Type 3 only requires UID to be present; its format is not checked.
                    if (SData.UID == null)
                    {
                        throw new O3AppException("UID信息错误，未定义", 400);
                    }
                    break;
            }
            // The original request object is forwarded, not the parsed integers.
            return await repository.Notice(SData);
        }
               
    }
}
