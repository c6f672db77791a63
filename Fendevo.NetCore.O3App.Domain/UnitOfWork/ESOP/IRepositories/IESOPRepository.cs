/*
 * Declares an ESOP repository contract that adds no members to IRepository over BaseEntity.
 */
using Fendevo.NetCore.O3App.Domain.Interface;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.IRepositories
{
    public interface IESOPRepository : IRepository<BaseEntity>
    {
    }
}
