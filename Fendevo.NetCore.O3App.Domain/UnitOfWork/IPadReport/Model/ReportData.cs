/*
 * Container for one device session: who and when, plus the list of its reports.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;
    using System.Collections.Generic;

    public class ReportData
    {
        /// <summary>
        /// Sets the three identity values and creates an empty AllReport list, so the list is never
        /// null after construction; EndTime is left at DateTime.MinValue until assigned.
        /// </summary>
        public ReportData(string phoneID, string userID, DateTime startTime)
        {
            PhoneID = phoneID;
            UserID = userID;
            StartTime = startTime;
            AllReport = new List<ProductionAct>();
        }

        public string PhoneID { get; set; }
        public string UserID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Holds ProductionAct instances, each of which starts with its own generated
        /// FReportDetailID.
        /// </summary>
        public List<ProductionAct> AllReport { get; set; }
    }
}
