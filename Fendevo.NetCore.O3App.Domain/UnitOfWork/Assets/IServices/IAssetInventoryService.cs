/*
 * Service-layer counterpart whose three signatures match IAssetInventoryRepository one for one. It
 * extends IService rather than IRepository.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using System.Collections.Generic;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.Model;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.IServices
{
    public interface IAssetInventoryService : IService<BaseEntity>
    {
        Task<List<GetAssetInventory>> GetAssetInventory(Inventory SData);
        Task<List<GetAssets>> GetAssets(Inventory SData);
        Task<string> TemporaryStorage(Temporary SData);
    }
}
