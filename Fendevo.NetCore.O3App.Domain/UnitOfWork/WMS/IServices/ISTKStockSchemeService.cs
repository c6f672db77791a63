using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    /// <summary>
    /// 库存混装&合拆
    /// </summary>
    public interface ISTKStockSchemeService : IService<BaseEntity>
    {
        /// <summary>
        /// 查询源单进度
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<QuerySourceInvPrgReturnDto> QuerySourceInvPrg(STKStockScheme SData);

        /// <summary>
        /// 领退料提交
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<string> SubmitBill(Barcode_Inv SData);
    }
}
