using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    /// <summary>
    /// MES库存共用程序
    /// </summary>
    public interface IMisInStockRepository : IRepository<BaseEntity>
    {
        /// <summary>
        /// 生产入库
        /// </summary>
        /// <param name="request">条码信息</param>
        /// <param name="selBillList">选择单据列表</param>
        /// <returns></returns>
        Task<RetMessage> MisInStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);

        /// <summary>
        /// 生产退库
        /// </summary>
        /// <param name="request">条码信息</param>
        /// <param name="selBillList">选择单据列表</param>
        /// <returns></returns>
        Task<RetMessage> MisRetStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);
    }
}
