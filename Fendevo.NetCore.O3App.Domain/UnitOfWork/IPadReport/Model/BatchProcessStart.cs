/*
 * Two request bodies: one starts a batch report from a scanned code, the other cancels a report by
 * its id. Neither validates its input.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    public class BatchProcessStart
    {
        public string barCode { get; set; }
        public string barType { get; set; }
        public string resource { get; set; }
        public string team { get; set; }
        public string shift { get; set; }
        /// <summary>
        /// The only numeric field here; it defaults to 0 when the caller omits it.
        /// </summary>
        public decimal reportQty { get; set; }
        public string flowcardDetailID { get; set; }
        public string resourceId { get; set; }
    }


    public class BatchProcessCancel
    {
        public string resource { get; set; }
        public string reportID { get; set; }
        public string fCode { get; set; }
    }
}
