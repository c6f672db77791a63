/*
 * Holds a report id with decimal pass and bad counts.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    public class ReportClass
    {
        public string FReportID { get; set; }
        public decimal FPassQty { get; set; }
        public decimal FBadQty { get; set; }
    }
}
