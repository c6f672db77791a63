/*
 * Holds a code, an id and two decimal quantities, with no logic.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    public class ReportBad
    {
        public string FSNCode { get; set; }
        public string FID { get; set; }
        public decimal FQty { get; set; }
        public decimal FQualityQty { get; set; }
    }
}
