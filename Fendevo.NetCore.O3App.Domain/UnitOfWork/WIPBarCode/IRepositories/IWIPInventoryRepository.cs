using System.Threading.Tasks;

using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.Model;
using Fendevo.NetCore.O3App.Shared;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.IRepositories
{
    /// <summary>
    /// Same three members and signatures as IWIPInventoryService. A change to one needs the same
    /// change in the other.
    /// </summary>
    public interface IWIPInventoryRepository: IRepository<BaseEntity>
    {
        /// <summary>
        /// 获取WIP打印方案
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<GetWIPSchemeTo> GetWIPScheme(GetWIPSchemeFrom SData);

        /// <summary>
        /// 获取WIP条码
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        Task<RetMessage> GetWIPBarcode(JObject data);

        /// <summary>
        /// 更新条码
        /// </summary>
        /// <param name="sData"></param>
        /// <returns></returns>
        Task<object> UpdateWIPBarcode(GetWIPSchemeFrom sData);
    }
}
