using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Repositories.ESOP
{
    /// <summary>
    /// ESOP仓储：ESOPService 自行查询，仓储只提供登录信息
    /// </summary>
    [MapTo(typeof(IESOPRepository), ServiceLifetime.Transient)]
    public class ESOPRepository : RepositoryBase<BaseEntity>, IESOPRepository
    {
    }
}
