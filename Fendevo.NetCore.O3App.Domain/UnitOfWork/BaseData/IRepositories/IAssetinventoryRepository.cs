/*
 * Repository bound to IAS_ASSETSINVENTORY with a single query. Its argument is typed object, so
 * the compiler does not check the argument's shape.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories
{
    public interface IAssetinventoryRepository : IRepository<IAS_ASSETSINVENTORY>
    {
        Task<List<IAS_ASSETSINVENTORY>> GetAllAssetinventoryUnRead(object data);
    }
}
