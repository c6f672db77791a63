/*
 * Declares a partial repository class that implements ISUBInStkPickmtlRepository, marked for
 * transient lifetime, and takes all its behavior from RepositoryBase over BaseEntity.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    [MapTo(typeof(ISUBInStkPickmtlRepository), ServiceLifetime.Transient)]
    public partial class SUBInStkPickmtlRepository : RepositoryBase<BaseEntity>, ISUBInStkPickmtlRepository
    {
        /// <summary>
        /// Does no setup of its own; only the parameterless base constructor runs.
        /// </summary>
        public SUBInStkPickmtlRepository()
        {
        }
    }
}
