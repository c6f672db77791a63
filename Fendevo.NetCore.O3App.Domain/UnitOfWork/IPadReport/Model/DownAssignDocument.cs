/*
 * Names a bill number and a file name, both strings.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    public class DownAssignDocument
    {
        public string FBillNO { get; set; }
        public string FFileName { get; set; }
    }
}
