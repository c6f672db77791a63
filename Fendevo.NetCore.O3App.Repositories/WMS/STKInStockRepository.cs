/*
 * Declares the repository that the MapTo attribute ties to ISTKInStockRepository with a transient
 * lifetime; its data access is inherited from RepositoryBase over BaseEntity.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    [MapTo(typeof(ISTKInStockRepository), ServiceLifetime.Transient)]
    public partial class STKInStockRepository : RepositoryBase<BaseEntity>, ISTKInStockRepository
    {
        /// <summary>
        /// Takes no arguments and adds no setup beyond the base constructor.
        /// </summary>
        public STKInStockRepository()
        {
        }
    }
}
