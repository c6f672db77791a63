/*
 * Declares the repository contract for two submit operations with one shared signature. Each takes
 * an InputBarCode<BD_BARCODERS2> request and a List<BOS_SELBILL> of selected bills, and returns a
 * RetMessage asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    /// <summary>
    /// IMisInStockRepository declares the same pair of signatures under different method names.
    /// </summary>
    public interface IInStockRepository : IRepository<BaseEntity>
    {
        /// <summary>
        /// 采购入库
        /// </summary>
        /// <param name="request">条码信息</param>
        /// <param name="selBillList">选择单据</param>
        /// <returns></returns>
        Task<RetMessage> InStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);

        /// <summary>
        /// 采购退库
        /// </summary>
        /// <param name="request">条码信息</param>
        /// <param name="selBillList">选择单据</param>
        /// <returns></returns>
        Task<RetMessage> RetStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList);
    }
}
