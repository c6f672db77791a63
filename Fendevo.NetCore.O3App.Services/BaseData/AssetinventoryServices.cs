/*
 * Provides asset inventory records through IAssetinventoryServices by passing each query straight
 * to the injected repository. The constructor gives the repository to both the base class and Init
 * before any query can run. GetAllAssetinventoryUnRead adds no checks of its own.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IServices;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using System.Collections.Generic;
using Fendevo.NetCore.O3App.Domain;
using System.Data.Common;
using Fendevo.Data;
using MySql.Data.MySqlClient;
using Fendevo.NetCore.O3App.Shared.Utils;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.Enums.ReportCodes;
using Microsoft.AspNetCore.Http;
using Microsoft.CSharp.RuntimeBinder;
using Fendevo.NetCore.O3App.Services.CommonFunction;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Services.BaseData
{
    /// <summary>
    /// The attribute pairs this class with IAssetinventoryServices and a transient lifetime, so
    /// each resolution gets a new instance with its own repository reference.
    /// </summary>
    [MapTo(typeof(IAssetinventoryServices), ServiceLifetime.Transient)]
    public class AssetinventoryServices : ServiceBase<IAS_ASSETSINVENTORY, IAssetinventoryRepository>, IAssetinventoryServices
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public AssetinventoryServices(IAssetinventoryRepository repository)
            : base(repository)
        {
            Init(repository);
        }

        public async Task<List<IAS_ASSETSINVENTORY>> GetAllAssetinventoryUnRead(object data)
        {
            // The data argument is forwarded unchanged, so the repository alone decides the
            // filtering and what counts as unread.
            return await this.repository.GetAllAssetinventoryUnRead(data);
        }
    }
}
