/*
 * Inspection repository covering first, process and abnormal-call work. Results are mostly untyped
 * object or List<object>, so callers rely on the runtime shape.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories
{
    public interface IInspectionRepository : IRepository<BaseEntity>
    {

        /// <summary>
        /// The plural name returns a single object, while the singular form below returns
        /// List&lt;object&gt;; both take the GetFirstInspection model.
        /// </summary>
        Task<object> GetFirstInspections(GetFirstInspection SData);
        Task<List<object>> GetFirstInspection(GetFirstInspection SData);
        Task<string> SaveFirstInspection(SaveFirstInspection SData);
        /// <summary>
        /// Process queries reuse the GetFirstInspection model as their filter.
        /// </summary>
        Task<List<object>> GetProcessInspection(GetFirstInspection SData);
        Task<object> GetProcessInspections(GetFirstInspection SData);
        Task<object> ScanProcessCode(ScanProcessCode SData);
        Task<object> SaveProcessInspection(SaveProcessInspection SData);
        Task<object> GetAssignDocument(GetAssignDocument SData);
        Task<object> GetAbnormalCall(GetAbnormalCall SData);
        /// <summary>
        /// The only call keyed by a bare string resourceID rather than a request model.
        /// </summary>
        Task<List<object>> GetAbnormalCallResource(string resourceID);
        Task<object> GetAbnormalCalls(GetAbnormalCall SData);
        Task<string> DoAbnormalCall(DoAbnormalCall SData);
    }
}
