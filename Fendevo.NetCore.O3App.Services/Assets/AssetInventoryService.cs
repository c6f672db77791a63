/*
 * Validates asset-inventory requests and passes them to the injected inventory repository, which
 * does the querying and staging. Each public method checks required fields first and throws
 * O3AppException with status 400 before any repository call, so rejected input never reaches the
 * repository.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Services.Assets
{
	/// <summary>
	/// 资产盘点
	/// </summary>
	[MapTo(typeof(IAssetInventoryService), ServiceLifetime.Transient)]
	public  class AssetInventoryService : ServiceBase<BaseEntity, IAssetInventoryRepository>, IAssetInventoryService
	{
		public AssetInventoryService(IAssetInventoryRepository repository) : base(repository)
        {
            Init(repository);
		}
		public async Task<List<GetAssetInventory>> GetAssetInventory(Inventory SData)
		{
			// Only null is rejected; an empty bill number string passes through to the repository.
			if (SData.FBILLNO == null) { throw new O3AppException("资产盘点方案条码信息错误,未定义!!", 400); }
			return await repository.GetAssetInventory(SData);
		}
		public async Task<List<GetAssets>> GetAssets(Inventory SData)
		{
			if (SData.FBILLNO == null) { throw new O3AppException("资产条码信息错误,未定义!!", 400); }
			return await repository.GetAssets(SData);
		}
		public async Task<string> TemporaryStorage(Temporary SData)
        {
			// The checks run in order and stop at the first failure: operation type, then the two
			// identifiers, then an empty item list.
			if(SData.basicType.ToString()== ""){ throw new O3AppException("资产盘点操作类型信息错误,未定义!!", 400); }
			if(SData.FINTERID ==null || SData.FBILLNO ==null){ throw new O3AppException("资产盘点信息错误,未定义!!", 400); }
			if(SData.SData.Count ==0) { throw new O3AppException("暂存资产信息错误,未定义!!", 400); }
			return await repository.TemporaryStorage(SData);
		}
	}
}
