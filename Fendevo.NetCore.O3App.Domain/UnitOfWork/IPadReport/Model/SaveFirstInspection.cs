/*
 * Payload for saving one inspection, with loose test-item and bad-reason line lists.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System.Collections.Generic;

    public class SaveFirstInspection
    {
        public string FInterID { get; set; }
        public string FTestType { get; set; }
        public decimal FQty { get; set; }
        public decimal FCount { get; set; }
        public decimal FAcceptQty { get; set; }
        public decimal FUnAcceptQty { get; set; }
        /// <summary>
        /// An int here, whereas SaveProcessInspection types its FTestResult as string.
        /// </summary>
        public int FTestResult { get; set; }
        /// <summary>
        /// Lists of string-keyed dictionaries, so key names and value types are only agreed by
        /// convention and may be null.
        /// </summary>
        public List<Dictionary<string, object>> testItemData { get; set; }
        public List<Dictionary<string, object>> badReasonsData { get; set; }
    }
}
