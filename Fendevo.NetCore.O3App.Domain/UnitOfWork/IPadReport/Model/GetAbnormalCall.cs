/*
 * Request shapes for listing and for acting on calls, with no logic.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System.Collections.Generic;

    public class GetAbnormalCall
    {
        public string Resource { get; set; }
        /// <summary>
        /// Page and Size are strings, not numbers, so any paging arithmetic must parse them first.
        /// </summary>
        public string Page { get; set; }
        public string Size { get; set; }
    }
    public class DoAbnormalCall
    {
        public string DoType { get; set; }
        /// <summary>
        /// Lets one request act on several records at once; it may be null if the caller sends
        /// none.
        /// </summary>
        public List<string> ListFInterID { get; set; }
        public string IsDule { get; set; }
        public string DuleUserID { get; set; }
        public string DuleTime { get; set; }
        public string DuleResult { get; set; }
        public string phoneID { get; set; }
        public string resource { get; set; }
        public string reportID { get; set; }
    }
}
