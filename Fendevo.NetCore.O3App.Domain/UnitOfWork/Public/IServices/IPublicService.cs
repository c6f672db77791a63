using Fendevo.NetCore.O3App.Domain.Interface;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Public.IServices
{
    /// <summary>
    /// Same signature as IPublicRepository.OpenWin, with the same untyped request and result.
    /// </summary>
    public interface IPublicService: IService<BaseEntity>
    {
        /// <summary>
        /// 弹窗统一公共查询 Go / Supplier / WorkCenter/ Item / WarehouseBin等
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<object> OpenWin(JObject request);
    }
}
