using Fendevo.NetCore.O3App.Domain.Interface;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Public.IRepositories
{
    /// <summary>
    /// A single untyped entry point serves every popup lookup. Both the request fields and the
    /// result shape depend on the implementation.
    /// </summary>
    public interface IPublicRepository: IRepository<BaseEntity>
    {
        /// <summary>
        /// 弹窗统一公共查询 Go / Supplier / WorkCenter/ Item / WarehouseBin等
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<object> OpenWin(JObject request);
    }
}
