/*
 * Declares a service contract over BaseEntity with two submit members that take only an
 * InputBarCode<BD_BARCODERS2> request and return a RetMessage.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface IMisInStockService : IService<BaseEntity>
    {
        Task<RetMessage> MisInStockSubmit(InputBarCode<BD_BARCODERS2> request);
        Task<RetMessage> MisRetStockSubmit(InputBarCode<BD_BARCODERS2> request);
    }
}
