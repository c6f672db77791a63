/*
 * Spot-check repository. Both searches take untyped objects and return GETSPOTCHECK lists, and the
 * submit takes a SpotCheckType and returns a string-keyed dictionary.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Domain.Interface;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories
{
    public interface IDspotcheckRepository : IRepository<BaseEntity>
    {
        Task<List<GETSPOTCHECK>> SpotTaskSearch(object data);
        Task<List<GETSPOTCHECK>> SpotTaskSearchDetail(object data);
        Task<Dictionary<string,object>> SpotTaskSubmit(SpotCheckType SData);
    }
}
