using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    [MapTo(typeof(ISUBPICKMTRLRepository), ServiceLifetime.Transient)]
    public partial class SUBPICKMTRLRepository : RepositoryBase<BaseEntity>, ISUBPICKMTRLRepository
    {
    }

}
