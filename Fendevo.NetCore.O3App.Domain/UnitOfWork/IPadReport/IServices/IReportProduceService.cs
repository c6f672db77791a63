using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using System.Threading.Tasks;
using Fendevo.Data;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Fendevo.NetCore.O3App.Domain.Interface;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices
{
    /// <summary>
    /// Tablet calls return the updated ProductionAct. The Web variants return a string instead, so
    /// one caller cannot use both forms interchangeably.
    /// </summary>
    public interface IReportProduceService : IService<BaseEntity>
    {
        /// <summary>
        /// 提交人员信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> SubmitEmployee(JObject paramaters);

        /// <summary>
        /// Same JObject input as SubmitEmployee, but it returns a string, not the ProductionAct.
        /// </summary>
        Task<string> SubmitEmployeeWeb(JObject paramaters);
        /// <summary>
        /// 提交设备信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> SubmitEmquipment(JObject paramaters);
        /// <summary>
        /// 制令单开工
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> ProcessStartServices(JObject paramaters);

        /// <summary>
        /// String-returning counterpart of ProcessStartServices, taking the same JObject.
        /// </summary>
        Task<string> ProcessStartServicesWeb(JObject paramaters);
        /// <summary>
        /// 拆装模
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> ProcessInputMould(JObject paramaters);
        /// <summary>
        /// 投料
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> ProcessInputMaterialServices(JObject paramaters);
        /// <summary>
        /// 异常报警
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> ProcessWarningCallServices(JObject paramaters);

        /// <summary>
        /// 下达异常单
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<string> DoAbnormalCallWeb(DoAbnormalCall SData);


        /// <summary>
        /// Returns a string, whereas the repository CheckInspectionStatus returns nothing. The
        /// service is the only layer here that gives the caller a reply value.
        /// </summary>
        Task<string> CheckInspectionStatusServices(Dictionary<string, string> paramaters);
        /// <summary>
        /// 切换状态
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> ProcessChangeStateServices(JObject paramaters);

        /// <summary>
        /// 取消报工
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> ProcessAllCancelServices(JObject paramaters);

        /// <summary>
        /// String-returning counterpart of ProcessAllCancelServices, taking the same JObject.
        /// </summary>
        Task<string> ProcessAllCancelServicesWeb(JObject paramaters);

        /// <summary>
        /// 报工
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Task<ProductionAct> ProcessReportServices(JObject paramaters);
    }
}
