/*
 * Service twin of IDspotcheckRepository with identical signatures, including the untyped search
 * arguments and the dictionary that SpotTaskSubmit returns.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices
{
    public interface IDspotcheckService : IService<BaseEntity>
    {
        Task<List<GETSPOTCHECK>> SpotTaskSearch(object data);
        Task<List<GETSPOTCHECK>> SpotTaskSearchDetail(object data);
        Task<Dictionary<string, object>> SpotTaskSubmit(SpotCheckType SData);
    }
}
