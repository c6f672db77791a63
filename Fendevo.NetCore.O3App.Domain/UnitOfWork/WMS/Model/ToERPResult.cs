/*
 * Carries whether an ERP synchronisation call succeeded and the message text describing its
 * outcome.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 同步ERP结果
    /// </summary>
    public class ToERPResult
    {
        public bool ExecuteResult { get; set; }
        public string Message { get; set; }
    }
}
