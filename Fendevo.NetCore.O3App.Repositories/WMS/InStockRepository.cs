/*
 * Declares the in-stock repository, mapped to IInStockRepository with a transient lifetime and
 * inheriting its data access from RepositoryBase over BaseEntity.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{

    [MapTo(typeof(IInStockRepository), ServiceLifetime.Transient)]
    public partial class InStockRepository : RepositoryBase<BaseEntity>, IInStockRepository
    {
        /// <summary>
        /// Parameterless and empty, so setup is left to the base constructor.
        /// </summary>
        public InStockRepository() { }

    }
}
