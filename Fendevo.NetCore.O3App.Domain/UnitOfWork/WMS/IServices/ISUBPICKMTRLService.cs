using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    /// <summary>
    /// 委外领退
    /// </summary>
    public interface ISUBPICKMTRLService : IService<BaseEntity>
    {

        /// <summary>
        /// 委外领料
        /// </summary>
        /// <returns></returns>
        Task<RetMessage> SUBPICKMTRL(InputBarCode<BD_BARCODERS2> request);

        /// <summary>
        /// 委外退料
        /// </summary>
        /// <returns></returns>
        Task<RetMessage> SUBRETURNMTRL(InputBarCode<BD_BARCODERS2> request);
    }
}
