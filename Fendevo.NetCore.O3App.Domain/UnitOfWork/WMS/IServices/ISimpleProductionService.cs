using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    /// <summary>
    /// 生产简单领料
    /// </summary>
    public interface ISimpleProductionService: IService<BaseEntity>
    {
        /// <summary>
        /// 领料提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<RetMessage> SimplePickMtrlSubmit(InputBarCode<BD_BARCODERS2> request);

        /// <summary>
        /// 退料提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<RetMessage> SimpleReturnMtrlSubmit(InputBarCode<BD_BARCODERS2> request);

        /// <summary>
        /// 生产入库
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<RetMessage> SimpleInStockSubmit(InputBarCode<BD_BARCODERS2> request);

        /// <summary>
        /// 生产出库
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<RetMessage> SimpleOutStockSubmit(InputBarCode<BD_BARCODERS2> request);
    }
}
