/*
 * Service counterpart of IAssetinventoryRepository over IAS_ASSETSINVENTORY, with the identical
 * single object-typed query signature.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices
{
    public interface IAssetinventoryServices : IService<IAS_ASSETSINVENTORY>
    {
        Task<List<IAS_ASSETSINVENTORY>> GetAllAssetinventoryUnRead(object data);
    }
}
