/*
 * Flat row model resembling ReportEntry5 but with type, sequence, quantity, material, batch, unit
 * and barcode fields instead of bad-quantity ones.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    public class ReportEntry6
    {
        /// <summary>
        /// Sets nothing, so every field starts at its type default: strings null, ints and decimals
        /// 0, FDELETED false, dates null.
        /// </summary>
        public ReportEntry6()
        {
        }

        public string FRESOURCESID { get; set; }
        public string FWORKCENTERID { get; set; }
        public string FFLOWCARDID { get; set; }
        public string FFLOWCARDDETAILID { get; set; }
        public string FPROCESSID { get; set; }
        public string FCODE { get; set; }
        public string FTYPE { get; set; }
        /// <summary>
        /// FSEQ is an int and starts at 0; no ordering between rows is enforced here.
        /// </summary>
        public int FSEQ { get; set; }
        /// <summary>
        /// Decimal, defaulting to 0.
        /// </summary>
        public decimal FQTY { get; set; }
        public DateTime? FOPTIME { get; set; }
        public string FEMPID { get; set; }
        public string FMATERIALID { get; set; }
        public string FBATCHNO { get; set; }
        public string FUNITID { get; set; }
        /// <summary>
        /// FMBARCODE and FSNBARCODE are separate strings; neither is checked against the other.
        /// </summary>
        public string FMBARCODE { get; set; }
        public string FINTERID { get; set; }
        public int FENTRYID { get; set; }
        public string FBODYID { get; set; }
        public string FDETAILID { get; set; }
        public int FSTATUS { get; set; }
        public bool FDELETED { get; set; }
        public string FCOMPANYID { get; set; }
        /// <summary>
        /// Nullable audit timestamps paired with string user fields.
        /// </summary>
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
        public DateTime? M_YMD { get; set; }
        public string M_USER { get; set; }
        public string UID { get; set; }
        public string FSNBARCODE { get; set; }
    }
}
