using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories
{
    /// <summary>
    /// Every action takes the current ProductionAct, and all members are awaitable.
    /// ProcessReportRepository and AutoProcessAllCancel return a bool, and the batch, SN and TC
    /// reports return a result map. Callers decide what to do with these, e.g. passing a report map
    /// on to CommonAfterReportRepository as reportReturn.
    /// </summary>
    public interface IReportProduceRepository : IRepository<BaseEntity>
    {
        /// <summary>
        /// 人员列表上下班
        /// </summary>
        /// <param name="basicType"></param>
        /// <param name="employeeList"></param>
        /// <param name="production"></param>
        Task EmpUpDownWork(int basicType, List<Basic> employeeList, ProductionAct production,DateTime dtNow);

        /// <summary>
        /// Same parameters as EmpUpDownWork, but it returns a list of Basic, while EmpUpDownWork
        /// returns only a Task. Web callers rely on that list, so the two cannot be swapped.
        /// </summary>
        Task<List<Basic>> EmpUpDownWorkWeb(int basicType, List<Basic> employeeList, ProductionAct production, DateTime dtNow);
        /// <summary>
        /// 设备开机关机
        /// </summary>
        /// <param name="basicType"></param>
        /// <param name="production"></param>
        /// <returns></returns>
        Task EmquipmentUpDownWork(int basicType, List<Basic> equipmentData, ProductionAct production);
        /// <summary>
        /// 开始制令单
        /// </summary>
        /// <param name="paramaters"></param>
        /// <param name="production"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        Task ProcessStartRepository(APPServerContext context, JObject paramaters, ProductionAct production);
        /// <param name="paramaters"></param>
        /// <param name="production"></param>
        /// <param name="context"></param>
        /// <param name="phoneID"></param>
        /// <returns></returns>
        Task ProcessStartWebRepository(APPServerContext context, BatchProcessStart paramaters, ProductionAct production, string phoneID);
        /// <summary>
        /// 模具拆装
        /// </summary>
        /// <param name="isUp"></param>
        /// <param name="mouldData"></param>
        /// <param name="production"></param>
        /// <returns></returns>
        Task ProcessInputMouldRepository(bool isUp, List<Basic> mouldData, ProductionAct production);
        /// <summary>
        /// 投料
        /// </summary>
        /// <param name="receiveData"></param>
        /// <param name="paramaters"></param>
        /// <param name="production"></param>
        /// <returns></returns>
        Task ProcessInputMaterialRepository(Dictionary<string, object> receiveData, JObject paramaters, ProductionAct production);
        /// <summary>
        /// 呼叫开始
        /// </summary>
        /// <param name="callData"></param>
        /// <param name="production"></param>
        /// <returns></returns>
        Task ProcessWarningCallRepository(Basic callData, ProductionAct production);
        /// <summary>
        /// 设备重做机
        /// </summary>
        /// <param name="production"></param>
        /// <returns></returns>
        Task ProcessRemodelRepository(ProductionAct production);
        /// <summary>
        /// 设备调机
        /// </summary>
        /// <param name="dtInspection"></param>
        /// <param name="production"></param>
        /// <returns></returns>
        Task ProcessDebugMachineRepository(DataTable dtInspection, ProductionAct production);
        /// <summary>
        /// 暂停
        /// </summary>
        /// <param name="production"></param>
        /// <returns></returns>
        Task ProcessPauseRepository(JObject paramaters, ProductionAct production);
        /// <summary>
        /// Unlike ProcessPauseRepository it receives no JObject. Ending a pause can use only what
        /// is already held in production.
        /// </summary>
        Task ProcessPauseOverRepository(ProductionAct production);
        /// <summary>
        /// 取消报工
        /// </summary>
        /// <param name="dtFlowCard"></param>
        /// <param name="production"></param>
        /// <returns></returns>
        Task ProcessAllCancelRepository(DataTable dtFlowCard, ProductionAct production);
        /// <summary>
        /// 报工
        /// </summary>
        /// <param name="paramaters"></param>
        /// <param name="dtFlowCard"></param>
        /// <param name="production"></param>
        /// <returns></returns>
        Task<bool> ProcessReportRepository(JObject paramaters, DataTable dtFlowCard, ProductionAct production);
        /// <summary>
        /// 创建首数
        /// </summary>
        /// <param name="dtInspection"></param>
        /// <param name="production"></param>
        /// <param name="context"></param>
        /// <param name="reportClass"></param>
        /// <returns></returns>
        Task CreateFirstInspectionBillRepository(APPServerContext context, DataTable dtInspection, ProductionAct production, ReportClass reportClass);
        /// <summary>
        /// 批量数报工
        /// </summary>
        /// <param name="paramaters"></param>
        /// <param name="dtFlowCard"></param>
        /// <param name="production"></param>
        /// <param name="snQtyInfo"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        Task<Dictionary<string, object>> ProcessBatchReportRepository(APPServerContext context, JObject paramaters, DataTable dtFlowCard, ProductionAct production, DataTable snQtyInfo, int workStatus);
        /// <summary>
        /// SN报工
        /// </summary>
        /// <param name="paramaters"></param>
        /// <param name="dtFlowCard"></param>
        /// <param name="production"></param>
        /// <param name="snQtyInfo"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        Task<Dictionary<string, object>> ProcessSNReportRepository(APPServerContext context, JObject paramaters, DataTable dtFlowCard, ProductionAct production, DataTable snQtyInfo, int workStatus);
        /// <summary>
        /// TC报工
        /// </summary>
        /// <param name="paramaters"></param>
        /// <param name="dtFlowCard"></param>
        /// <param name="production"></param>
        /// <param name="snQtyInfo"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        Task<Dictionary<string, object>> ProcessTCReportRepository(APPServerContext context, JObject paramaters, DataTable dtFlowCard, ProductionAct production, DataTable snQtyInfo, int workStatus);
        /// <summary>
        /// 报工完以后的通用处理
        /// </summary>
        /// <param name="paramaters"></param>
        /// <param name="dtFlowCard"></param>
        /// <param name="production"></param>
        /// <param name="reportReturn"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        Task CommonAfterReportRepository(APPServerContext context, JObject paramaters, DataTable dtFlowCard, ProductionAct production, Dictionary<string, object> reportReturn);
        /// <summary>
        /// APP扫描条码进入之前进行判断，并取消报工人员
        /// </summary>
        /// <param name="context"></param>
        /// <param name="dtFlowCard"></param>
        /// <param name="production"></param>
        /// <returns></returns>
        Task<bool> AutoProcessAllCancel(APPServerContext context, DataTable dtFlowCard, ProductionAct production);
        /// <summary>
        /// 日志
        /// </summary>
        /// <param name="production"></param>
        /// <param name="logType"></param>
        /// <param name="msg"></param>
        /// <param name="phoneID"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        Task ProcessLogRepository(ProductionAct production, string logType, string msg, string phoneID, APPServerContext context = null);
    }
}
