using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    /// <summary>
    /// 委外补料
    /// </summary>
    public interface ISUBInStkPickmtlService : IService<BaseEntity>
    {
        /// <summary>
        /// 委外入库补料提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<RetMessage> SUBInStkPickmtl(InputBarCode<BD_BARCODERS2> request);

        /// <summary>
        /// 委外拆卸补料提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<RetMessage> SUBOutStkPickmtl(InputBarCode<BD_BARCODERS2> request);
    }
}
