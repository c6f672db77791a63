/*
 * Declares a service contract whose five members have the same names and signatures as those in
 * IQualityCheckRepository, so each operation has a matching repository method; every result is an
 * untyped object wrapped in a Task.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IServices
{
    using global::Fendevo.NetCore.O3App.Domain.Interface;
    using global::Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.Model;
    using Newtonsoft.Json.Linq;
    using System.Threading.Tasks;

    public interface IQualityCheckService : IService<BaseEntity>
    {
        Task<object> SearchQualityBill(JObject request);
        Task<object> GetQualityBill(JObject request);
        Task<object> SaveQualityBill(T_SFC_QUALITY bill);
        Task<object> QualityBillInspectionCompleted(T_SFC_QUALITY bill);
        Task<object> OpenWin(JObject request);
    }
}
