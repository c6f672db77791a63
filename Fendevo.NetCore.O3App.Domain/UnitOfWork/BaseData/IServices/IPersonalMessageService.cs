/*
 * Service over SYS_PRESONINFO whose three methods repeat IPersonalMessageRepository's signatures
 * exactly, including the object result of the unread count.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices
{
    public interface IPersonalMessageService : IService<SYS_PRESONINFO>
    {
        Task<GetPersonalMessage> GetAllPersonalMessage(object data);

        Task<GetPersonalMessage> UpdatePersonalMessage(UpdatePersonalMeaasge data);
        Task<object> GetCountUnReadPersonalMessage(object data);
    }
}
