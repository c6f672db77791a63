/*
 * Payload for saving an inspection tied to a resource, material, process, flow card and report.
 * Its detail lines are lists of string-keyed dictionaries.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System.Collections.Generic;

    public class SaveProcessInspection
    {
        public string FInterID { get; set; }
        public string FResourceID { get; set; }
        /// <summary>
        /// Decimal here, while SaveFirstInspection types FTestType as string, so the two payloads
        /// cannot share this field's values without conversion.
        /// </summary>
        public decimal FTestType { get; set; }
        public string FTestWayID { get; set; }
        /// <summary>
        /// FQty, FCount, FAcceptQty and FUnAcceptQty are independent decimals; no sum or range is
        /// enforced.
        /// </summary>
        public decimal FQty { get; set; }
        public decimal FCount { get; set; }
        public decimal FAcceptQty { get; set; }
        public decimal FUnAcceptQty { get; set; }
        /// <summary>
        /// A string, unlike the int FTestResult in SaveFirstInspection.
        /// </summary>
        public string FTestResult { get; set; }
        public string FUnitID { get; set; }
        public string FMaterialID { get; set; }
        public string FProcessID { get; set; }
        public string FFlowCardID { get; set; }
        public string FFlowCardDetailID { get; set; }
        public string FCode { get; set; }
        public string FReportId { get; set; }
        /// <summary>
        /// Loose key-value lines; nothing here checks their keys or that the lists are non-null.
        /// </summary>
        public List<Dictionary<string, object>> testItemData { get; set; }
        public List<Dictionary<string, object>> badReasonsData { get; set; }


    }
}
