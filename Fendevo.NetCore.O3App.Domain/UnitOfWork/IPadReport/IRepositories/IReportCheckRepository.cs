using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.Interface;


namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories
{
    /// <summary>
    /// Every member here is synchronous, unlike the Task-returning report repositories, so each
    /// call blocks the caller until the check finishes. The void Check methods return nothing, so a
    /// failed check can reach the caller only as an exception or as a change to the objects passed
    /// in.
    /// </summary>
    public interface IReportCheckRepository : IRepository<BaseEntity>
    {
        /// <summary>
        /// 验证资源是否被占用
        /// </summary>
        /// <param name="phoneID"></param>
        /// <param name="resourceNO"></param>
        /// <returns></returns>
        Dictionary<string, string> JudgeResourceIsUsed(string phoneID, string resourceNO);

        /// <summary>
        /// 判断是否可以拿该资源服务器操作，如果该资源被独占，需要先停止
        /// </summary>
        /// <param name="fResID"></param>
        /// <param name="resourceNO"></param>
        void CanResourceUse(int wType, string wValue, string fResID, string resourceNO);

        /// <summary>
        /// 验证工单内制令单的完整性
        /// </summary>
        /// <param name="moudleData"></param>
        void CheckMouldInFlowCard(List<Basic> moudleData, ProductionAct reportMsg);

        /// <summary>
        /// 获取领单信息
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        Dictionary<string, object> CheckUseMaterialInfo(JObject paramaters, ProductionAct reportMsg);

        /// <summary>
        /// Takes only the report state and returns nothing. Any rejection has to come back as an
        /// exception or through reportMsg.
        /// </summary>
        void CheckInspectionStatus(ProductionAct reportMsg);

        /// <summary>
        /// Works from the same report state as CheckInspectionStatus but hands the rows back as a
        /// DataTable. The caller must know its columns, because nothing here types them.
        /// </summary>
        DataTable CheckInspectSolution(ProductionAct reportMsg);

        /// <summary>
        /// 验证制令单
        /// </summary>
        /// <param name="fCode"></param>
        /// <param name="operationType"></param>
        /// <param name="resourceNo"></param>
        /// <param name="IsReport"></param>
        /// <param name="reportClass"></param>
        /// <returns></returns>
        DataTable CheckFlowCardInfo(string fCode, int operationType, string resourceNo, bool IsReport = false, ReportClass reportClass = null);

        /// <summary>
        /// 提取报工通用sql(根据DB_Sequence修改代码)
        /// </summary>
        /// <param name="Fcode"></param>
        /// <param name="resourceNo"></param>        
        decimal CheckFcode(string Fcode, string resourceNo);

        /// <summary>
        /// 查询序列号信息
        /// </summary>
        /// <param name="resourceID"></param>
        /// <param name="SNCode"></param>
        /// <param name="resourceNo"></param>
        /// <returns></returns>
        string CheckSNAndReturnFlowDetailId(string resourceID, string SNCode, int operateType, string resourceNo);

        /// <summary>
        /// Same inputs as CheckSNAndReturnFlowDetailId, plus a quantity through reportQty. Being an
        /// out parameter, reportQty is always assigned when the method returns normally, even if
        /// the caller ignores it.
        /// </summary>
        string CheckTCAndReturnFlowDetailId(string resourceID, string TCCode, int operateType, string resourceNo, out decimal reportQty);
        
        /// <summary>
        /// 判断WIP是否合法
        /// </summary>
        /// <param name="resourceID"></param>
        /// <param name="WIPCode"></param>
        /// <param name="productionAct"></param>
        /// <param name="reportQty"></param>
        /// <returns></returns>
        string CheckWIPAndReturnFlowDetailId(string resourceID, string WIPCode, ProductionAct productionAct, out decimal reportQty);

        /// <summary>
        /// 判断TC报工前的相关判断
        /// </summary>
        /// <param name="productionAct"></param>
        /// <param name="reportClass"></param>
        /// <param name="workStatus"></param>
        DataTable DoCheckTCBeforeReport(ProductionAct productionAct, ReportClass reportClass, int workStatus);

        /// <summary>
        /// 判断WIP报工前的相关判断
        /// </summary>
        /// <param name="productionAct"></param>
        /// <param name="reportClass"></param>
        /// <returns></returns>
        DataTable DoCheckWipBeforeReport(ProductionAct productionAct, ReportClass reportClass, int workStatus);

        /// <summary>
        /// 序列号报工信息判断
        /// </summary>
        /// <param name="productionAct"></param>
        /// <param name="reportClass"></param>
        /// <param name="dtFlowCard"></param>
        /// <param name="snCode"></param>
        void CheckSnReport(ProductionAct productionAct, ReportClass reportClass, DataTable dtFlowCard, string snCode, int workStatus);
    }
}
