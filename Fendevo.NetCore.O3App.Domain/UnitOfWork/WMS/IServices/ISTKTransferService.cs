using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    /// <summary>
    /// 调拨单
    /// </summary>
    public interface ISTKTransferService : IService<BaseEntity>
    {
        /// <summary>
        /// 调拨单提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<RetMessage> STKTransferSubmit(InputBarCode<BD_BARCODERS2> request);
    }
}
