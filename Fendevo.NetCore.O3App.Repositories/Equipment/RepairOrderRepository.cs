/*
 * Repair-order repository whose behaviour all comes from RepositoryBase over BaseEntity; MapTo
 * pairs it with IRepairOrderRepository under a transient lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.Interface;  
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;

namespace Fendevo.NetCore.O3App.Repositories.Equipment
{
    [MapTo(typeof(IRepairOrderRepository), ServiceLifetime.Transient)]
    public partial class RepairOrderRepository : RepositoryBase<BaseEntity>, IRepairOrderRepository
    {
        /// <summary>
        /// Takes no arguments and sets no state.
        /// </summary>
        public RepairOrderRepository()
        {
        }
    }
}
