/*
 * Checks asset-inventory requests and forwards them to the inventory repository. A request missing
 * an identifier is rejected with an O3AppException carrying code 400 before the repository is
 * called. The constructor passes the repository to the base class and to Init, and each method
 * casts it back to IAssetInventoryRepository.
 */
using System.Collections.Generic;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.Model;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.Assets
{
    /// <summary>
    /// Registered for IAssetInventoryService with a transient lifetime, so each resolution creates
    /// a new instance.
    /// </summary>
    [MapTo(typeof(IAssetInventoryService), ServiceLifetime.Transient)]
    public class AssetInventoryService : ServiceBase<BaseEntity, IAssetInventoryRepository>, IAssetInventoryService
    {
        public AssetInventoryService(IAssetInventoryRepository repository) : base(repository)
        {
            Init(repository);
        }

        public async Task<List<GetAssetInventory>> GetAssetInventory(Inventory SData)
        {
            if (SData.FBILLNO == null) { throw new O3AppException("资产盘点方案条码信息错误,未定义!!", 400); }

            return await (repository as IAssetInventoryRepository).GetAssetInventory(SData);
        }

        public async Task<List<GetAssets>> GetAssets(Inventory SData)
        {
            if (SData.FBILLNO == null) { throw new O3AppException("资产条码信息错误,未定义!!", 400); }

            return await (repository as IAssetInventoryRepository).GetAssets(SData);
        }

        /// <summary>
        /// 新增临时订单
        /// </summary>
        public async Task<string> TemporaryStorage(Temporary SData)
        {
            // The checks run in order, so the first one that fails sets the message. Here only an
            // empty ToString result is rejected.
            if (SData.basicType.ToString() == "") { throw new O3AppException("资产盘点操作类型信息错误,未定义!!", 400); }

            if (SData.FINTERID == null || SData.FBILLNO == null)
            { throw new O3AppException("资产盘点信息错误,未定义!!", 400); }

            // The payload is cast directly to a list of dictionaries, so a payload of any other
            // type throws InvalidCastException. An empty list is rejected.
            if (((List<Dictionary<string, object>>)SData.SData).Count == 0)
            { throw new O3AppException("暂存资产信息错误,未定义!!", 400); }

            return await (repository as IAssetInventoryRepository).TemporaryStorage(SData);
        }
    }
}
