/*
 * Asset-inventory data access. Two queries share the same Inventory filter model, and one call
 * takes a Temporary model and returns a string; the entity type is BaseEntity.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using System.Collections.Generic;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.Model;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.IRepositories
{
    public interface IAssetInventoryRepository : IRepository<BaseEntity>
    {
        Task<List<GetAssetInventory>> GetAssetInventory(Inventory SData);
        Task<List<GetAssets>> GetAssets(Inventory SData);
        Task<string> TemporaryStorage(Temporary SData);
    }
}
