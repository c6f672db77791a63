/*
 * Repository over SYS_PRESONINFO. Reading and updating both return a GetPersonalMessage, while the
 * unread count comes back as an untyped object that callers must cast.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories
{
    public interface IPersonalMessageRepository : IRepository<SYS_PRESONINFO>
    {
        Task<GetPersonalMessage> GetAllPersonalMessage(object data);
        Task<GetPersonalMessage> UpdatePersonalMessage(UpdatePersonalMeaasge data);

        Task<object> GetCountUnReadPersonalMessage(object data);

    }
}
