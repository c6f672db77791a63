using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    [MapTo(typeof(IOEMInStockRepository), ServiceLifetime.Transient)]
    public partial class OEMInStockRepository : RepositoryBase<BaseEntity>, IOEMInStockRepository, IRepository<BaseEntity>
    { }
}
