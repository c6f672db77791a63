/*
 * Declares the asynchronous repository contract for quality bills: JObject requests drive
 * searching, fetching and OpenWin, while saving and completing inspection take a typed
 * T_SFC_QUALITY bill; all five results are untyped objects.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IRepositories
{
    using global::Fendevo.NetCore.O3App.Domain.Interface;
    using global::Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.Model;
    using Newtonsoft.Json.Linq;
    using System.Threading.Tasks;

    public interface IQualityCheckRepository : IRepository<BaseEntity>
    {
        Task<object> SearchQualityBill(JObject request);
        Task<object> GetQualityBill(JObject request);
        Task<object> SaveQualityBill(T_SFC_QUALITY bill);
        Task<object> QualityBillInspectionCompleted(T_SFC_QUALITY bill);
        Task<object> OpenWin(JObject request);
    }
}
