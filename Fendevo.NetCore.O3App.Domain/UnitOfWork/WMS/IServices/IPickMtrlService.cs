/*
 * Declares a service contract over BaseEntity with three asynchronous submit members. Each takes
 * an InputBarCode<BD_BARCODERS2> request and returns a RetMessage.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface IPickMtrlService : IService<BaseEntity>
    {
        Task<RetMessage> PickMtrlSubmit(InputBarCode<BD_BARCODERS2> request);
        Task<RetMessage> ReturnMtrlSubmit(InputBarCode<BD_BARCODERS2> request);
        Task<RetMessage> FeedMtrlSubmit(InputBarCode<BD_BARCODERS2> request);
    }
}
