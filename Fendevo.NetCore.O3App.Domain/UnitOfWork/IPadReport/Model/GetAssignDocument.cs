/*
 * Carries three string keys for a lookup, with no behaviour.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    public class GetAssignDocument
    {
        public string FProcessID { get; set; }
        public string FItemID { get; set; }
        public string FName { get; set; }
    }
}
