/*
 * Message repository over SYS_USERMESSAGE. Most calls take an untyped object argument, and Notice
 * takes a typed GetNotice request.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories
{
    public interface IUserMessageRepository : IRepository<SYS_USERMESSAGE>
    {
        Task<List<UserMessages>> GetAllUserMessage(object data);

        /// <summary>
        /// The only member without an argument. It returns a list of count records rather than a
        /// single number.
        /// </summary>
        Task<List<GetAllUserMessageUnReadCountDto>> GetAllUserMessageUnReadCount();


        Task<List<UserMessages>> GetAllUserMessageRead(object data);

        Task<List<UpdateMessageStatus>> UpdateMessageStatus(object data);

        Task<List<SYS_NEWS>> GetAllNewsBulletinUnRead(object data);

        Task<List<EnAnnou>> Notice(GetNotice SData);
    }
}
