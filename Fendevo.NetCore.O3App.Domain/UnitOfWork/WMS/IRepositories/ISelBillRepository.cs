/*
 * Declares a repository contract over BaseEntity for lookups. One member takes an organisation id
 * and a data string and returns a BOS_SELBILL list. The other four take a JObject and return a
 * RetMessage.
 */
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface ISelBillRepository : IRepository<BaseEntity>
    {
        Task<List<BOS_SELBILL>> QuerySelBill(string orgID, string data);
        Task<RetMessage> QuerySourceBillInfo(JObject data);
        Task<RetMessage> QueryBarCode(JObject data);
        Task<RetMessage> QueryStockData(JObject data);
        Task<RetMessage> QueryStockStatus(JObject data);
    }
}
