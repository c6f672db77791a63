/*
 * Declares a service contract over BaseEntity with the same method names as IOEMInStockRepository,
 * but each takes only the InputBarCode<BD_BARCODERS5> request, with no BOS_SELBILL list.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface IOEMInStockService : IService<BaseEntity>
    {
        Task<RetMessage> InStockSubmit(InputBarCode<BD_BARCODERS5> request);
        Task<RetMessage> RetStockSubmit(InputBarCode<BD_BARCODERS5> request);
    }
}
