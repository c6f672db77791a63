using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IServices
{
    /// <summary>
    /// Members return object, List of object or string, so the shape of each reply is fixed by the
    /// implementation, not by this contract.
    /// </summary>
    public interface IInspectionService : IService<BaseEntity>
    {
        /// <summary>
        /// Takes the same request type as GetFirstInspection but returns a single object instead of
        /// a list. Callers must pick the one whose shape they expect.
        /// </summary>
        Task<object> GetFirstInspections(GetFirstInspection SData);
        /// <summary>
        /// List-returning counterpart of GetFirstInspections, with the same GetFirstInspection
        /// request.
        /// </summary>
        Task<List<object>> GetFirstInspection(GetFirstInspection SData);

        /// <summary>
        /// 保存首检
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<string> SaveFirstInspection(SaveFirstInspection SData);

        /// <summary>
        /// 1.3.3	制程首检判断
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<List<object>> GetProcessInspection(GetFirstInspection SData);
        /// <summary>
        /// Object-returning twin of GetProcessInspection, with the same request type. The singular
        /// name is the one that returns a list.
        /// </summary>
        Task<object> GetProcessInspections(GetFirstInspection SData);
        /// <summary>
        /// 条码识别
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<object> ScanProcessCode(ScanProcessCode SData);

        /// <summary>
        /// 制程首检
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<object> SaveProcessInspection(SaveProcessInspection SData);

        /// <summary>
        /// 获取分派单前导工序
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<object> GetAssignDocument(GetAssignDocument SData);
        /// <summary>
		/// 下达分派单
		/// </summary>
		/// <param name="SData.EmpId"></param>
		/// <param name="SData.SolutionCode"></param>
		/// <param name="SData.AssignReason"></param>
		/// <param name="SData.ResourceId"></param>
		/// <param name="SData.OperId"></param>
		/// <param name="SData.Auditors">审核人员,多个以,分开</param>
		/// <param name="SData.StartTime"></param>
		/// <param name="SData.EndTime"></param>
		/// <returns>{"msg":"","remark":""} 字段说明如下：
		/// 1）msg:来自服务器的消息，无消息则返回成功
		/// 2）remark：关键数据回传，则返回分派单ID或null</returns>
		Task<object> DownAssignDocument(DownAssignDocument SData);

		/// <summary>
		/// 获取异常通知单单头
		/// </summary>
		/// <param name="SData"></param>
		/// <returns></returns>
		Task<object> GetAbnormalCall(GetAbnormalCall SData);

		/// <summary>
		/// 获取异常通知单明细
		/// </summary>
		/// <param name="SData"></param>
		/// <returns></returns>
		Task<object> GetAbnormalCalls(GetAbnormalCall SData);
        /// <summary>
		/// 下达异常单
		/// </summary>
		/// <param name="SData"></param>
		/// <returns></returns>
		Task<string> DoAbnormalCall(DoAbnormalCall SData);
    }
}
