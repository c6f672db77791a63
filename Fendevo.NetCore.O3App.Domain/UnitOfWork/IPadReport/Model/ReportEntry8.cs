/*
 * Holds one T_SFC_REPORTENTRY8 record. It has the same key and process fields as ReportEntry1,
 * plus FTYPE, FITEMID and a start and end time with a total. It has no behaviour.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    /// <summary>
    /// 报工停工记录(T_SFC_REPORTENTRY8)
    /// </summary>
    public class ReportEntry8
    {
        public string FINTERID { get; set; }
        public string FBODYID { get; set; }
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public string FWORKCENTERID { get; set; }
        public string FRESOURCESID { get; set; }
        public string FFLOWCARDID { get; set; }
        public string FFLOWCARDDETAILID { get; set; }
        public string FPROCESSID { get; set; }
        public string FCODE { get; set; }
        public int FTYPE { get; set; }
        public string FITEMID { get; set; }
        public DateTime? FSDTIME { get; set; }
        /// <summary>
        /// 未结束的停工为 null
        /// </summary>
        public DateTime? FEDTIME { get; set; }
        /// <summary>
        /// Set directly; nothing here derives it from FSDTIME and FEDTIME, including while FEDTIME
        /// is still null.
        /// </summary>
        public decimal FTOTALSEC { get; set; }
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
    }
}
