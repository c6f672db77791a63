/*
 * Spare-part repository with one untyped query plus storage and inventory calls. The two calls
 * both take SparePartStorage and return a string.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories
{
    public interface ISpareParRepository : IRepository<BaseEntity>
    {
        Task<List<GetSparePart>> GetSparePart(object data);
        Task<string> SparePartStorage(SparePartStorage SData);
        Task<string> SparePartInventory(SparePartStorage SData);
    }
}
