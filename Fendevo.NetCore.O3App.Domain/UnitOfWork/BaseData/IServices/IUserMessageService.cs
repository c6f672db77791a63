/*
 * Service over SYS_USERMESSAGE with the same six signatures as IUserMessageRepository. Every
 * method except the unread count takes either an untyped object or a GetNotice request.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices
{
    public interface IUserMessageService : IService<SYS_USERMESSAGE>
    {
        Task<List<UserMessages>> GetAllUserMessage(object data);
        Task<List<GetAllUserMessageUnReadCountDto>> GetAllUserMessageUnReadCount();
        Task<List<UserMessages>> GetAllUserMessageRead(object data);
        Task<List<UpdateMessageStatus>> UpdateMessageStatus(object data);

        Task<List<SYS_NEWS>> GetAllNewsBulletinUnRead(object data);

        Task<List<EnAnnou>> Notice(GetNotice SData);
    }
}
