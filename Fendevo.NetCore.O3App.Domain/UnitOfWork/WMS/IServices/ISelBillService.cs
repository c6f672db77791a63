/*
 * Declares a query for selectable bills by organization, plus four JSON-driven lookups for source
 * bill details, barcodes, stock data and stock status, which report their outcome in a RetMessage
 * rather than a typed result.
 */
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    /// <summary>
    /// 可用单据查询
    /// </summary>
    public interface ISelBillService : IService<BaseEntity>
    {
        /// <summary>
        /// 查询可用单据
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        Task<List<BOS_SELBILL>> QuerySelBill(string orgID, string data);

        /// <summary>
        /// 查询源单信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        Task<RetMessage> QuerySourceBillInfo(JObject data);
        /// <summary>
        /// These take an untyped JObject, so which fields each query expects is set by the
        /// implementation.
        /// </summary>
        Task<RetMessage> QueryBarCode(JObject data);
        Task<RetMessage> QueryStockData(JObject data);
        Task<RetMessage> QueryStockStatus(JObject data);
    }
}
