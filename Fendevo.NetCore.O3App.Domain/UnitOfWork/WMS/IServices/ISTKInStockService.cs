using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    /// <summary>
    /// 来料入库服务
    /// </summary>
    public interface ISTKInStockService : IService<BaseEntity>
    {
        /// <summary>
        /// 来料入库单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<RetMessage> STKInStockSubmit(InputBarCode<BD_BARCODERS1> request);

        /// <summary>
        /// 采退发货单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<RetMessage> PURRetStockSubmit(InputBarCode<BD_BARCODERS1> request);
    }
}
