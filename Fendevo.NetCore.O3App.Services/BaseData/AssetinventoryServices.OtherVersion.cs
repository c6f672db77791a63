/*
 * Exposes asset-inventory operations as a transient service registered under
 * IAssetinventoryServices. The constructor hands the repository to the base class. Queries reach
 * the repository through the base-class field, which is cast back to IAssetinventoryRepository.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ProOrder.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.BaseData
{
    /// <summary>
    /// 资产盘点业务实现
    /// </summary>
    [MapTo(typeof(IAssetinventoryServices), ServiceLifetime.Transient)]
    public class AssetinventoryServices : ServiceBase<IAS_ASSETSINVENTORY, IAssetinventoryRepository>, IAssetinventoryServices
    {
        public AssetinventoryServices(IAssetinventoryRepository repository)
            : base(repository)
        {
            this.Init(repository);
        }

        public async Task<List<IAS_ASSETSINVENTORY>> GetAllAssetinventoryUnRead(object data)
        {
            // The base field is typed generically, so it is cast to reach the repository-specific
            // query; the request data is forwarded unchanged.
            return await ((IAssetinventoryRepository)this.repository).GetAllAssetinventoryUnRead(data);//待盘点列表
        }
    }
}
