/*
 * Holds one T_SFC_REPORTENTRY record as settable properties with no behaviour. Start and end times
 * are nullable. The quantity and second counts are decimals that default to 0, and FREPORTTYPE and
 * FBARCODETYPE are int codes whose values are not listed here.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    /// <summary>
    /// 报工单(T_SFC_REPORTENTRY)
    /// </summary>
    public class ReportEntry
    {
        public string FINTERID { get; set; }
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public DateTime? FDATE { get; set; }
        public string FWORKCENTERID { get; set; }
        public string FRESOURCESID { get; set; }
        public string FTEAMID { get; set; }
        public string FSHIFTID { get; set; }
        public string FFLOWCARDID { get; set; }
        public string FFLOWCARDDETAILID { get; set; }
        public string FPROCESSID { get; set; }
        public string FCODE { get; set; }
        public DateTime? FSDTIME { get; set; }
        public DateTime? FEDTIME { get; set; }
        /// <summary>
        /// A plain settable value; nothing in this class computes it from FSDTIME and FEDTIME.
        /// </summary>
        public decimal FTOTALSEC { get; set; }
        public int FREPORTTYPE { get; set; }
        /// <summary>
        /// FQTY, FQUAQTY and FBADQTY are set independently; this class does not check that they add
        /// up.
        /// </summary>
        public decimal FQTY { get; set; }
        public decimal FQUAQTY { get; set; }
        public decimal FBADQTY { get; set; }
        public string FDATATYPE { get; set; }
        public decimal FNOWORKINGHOURSEC { get; set; }
        public decimal FWORKINGHOURSEC { get; set; }
        public int FBARCODETYPE { get; set; }
        public string FBARCODE { get; set; }
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
    }
}
