/*
 * Service twin of ISpareParRepository. Storage and inventory both take the SparePartStorage model
 * and return a string.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IServices
{
    public interface ISpareParService : IService<BaseEntity>
    {
        Task<List<GetSparePart>> GetSparePart(object data);
        Task<string> SparePartStorage(SparePartStorage SData);
        Task<string> SparePartInventory(SparePartStorage SData);
    }
}
