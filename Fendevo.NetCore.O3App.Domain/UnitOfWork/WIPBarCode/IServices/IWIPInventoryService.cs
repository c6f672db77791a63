using System.Threading.Tasks;

using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.IServices
{
    /// <summary>
    /// Mirrors IWIPInventoryRepository. GetWIPScheme and UpdateWIPBarcode share the
    /// GetWIPSchemeFrom request type.
    /// </summary>
    public interface IWIPInventoryService: IService<BaseEntity>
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
