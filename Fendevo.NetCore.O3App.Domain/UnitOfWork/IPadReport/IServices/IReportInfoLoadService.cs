/*
 * Declares the asynchronous service contract for the report-loading operations, several of which
 * share names and return types with IReportInfoLoadRepository. Every member returns a Task; ten of
 * the thirteen take a Dictionary<string, string> of parameters, two take a JObject and one takes
 * nothing.
 */
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.Interface;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices
{
    public interface IReportInfoLoadService : IService<BaseEntity>
    {
        /// <summary>
        /// Has the same name, Dictionary&lt;string, string&gt; argument and List&lt;Basic&gt;
        /// result as the repository method of the same name; GetTeamEmpTwo below matches its
        /// repository counterpart in the same way.
        /// </summary>
        Task<List<Basic>> QueryResourceByWorkCenter(Dictionary<string, string> paramaters);
        Task<List<Basic>> GetTeamEmpTwo(Dictionary<string, string> paramaters);
       /// <summary>
        /// 加载历史报工表格，根据paramaters内容定制那些报工
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<List<ProductionAct>> ReloadReportHisReport(Dictionary<string, string> paramaters);
        /// <summary>
        /// Returns an untyped object rather than ReloadReportHisReport's List&lt;ProductionAct&gt;,
        /// so callers get no compile-time shape for the result.
        /// </summary>
        Task<object> ReloadReportHisReports(Dictionary<string, string> paramaters);
        /// <summary>
        /// 加载单个资源信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> ReloadSingeleResource(Dictionary<string, string> paramaters);

        /// <summary>
        /// Takes the same dictionary input and returns the same ProductionAct type as
        /// ReloadSingeleResource.
        /// </summary>
        Task<ProductionAct> ReloadSingeleResourceWeb(Dictionary<string, string> paramaters);
        /// <summary>
        /// 提交选择的资源
        /// </summary>
        /// <returns></returns>
        Task<List<ProductionAct>> SubmitResouces(JObject paramaters);

        /// <summary>
        /// 删除选中的资源信息
        /// </summary>
        /// <returns></returns>
        Task<List<string>> DeleteResources(JObject paramaters);

        /// <summary>
        /// 取物料条码
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<Dictionary<string, object>> GetBarcodeInfo(Dictionary<string, string> paramaters);

        /// <summary>
        /// //验证当前拿到的条码是否在扫描中
        /// </summary>
        /// <returns></returns>
        Task<bool> CheckSNReportBarcode(Dictionary<string, string> paramaters);

        /// <summary>
        /// 按TC条码取在制数量
        /// </summary>
        /// <returns></returns>
        Task<decimal> GetConutByTCCode(Dictionary<string, string> paramaters);
        /// <summary>
        /// 该方法需要手动重新加载系统参数
        /// </summary>
        /// <returns></returns>
        Task<Dictionary<string, object>> ReLoadReportSystemParam();

        /// <summary>
        /// The repository method of the same name takes a string and two ints instead of one
        /// dictionary, and both return an untyped object.
        /// </summary>
        Task<object> GetReportMessage(Dictionary<string, string> paramaters);
    }
}
