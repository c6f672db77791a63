/*
 * Flat row model with string ids, decimal quantities, integer codes and audit fields. It carries
 * no behaviour.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    public class ReportEntry5
    {
        /// <summary>
        /// Sets nothing, so strings start null, decimals and ints start at 0, FDELETED starts false
        /// and the nullable dates start null.
        /// </summary>
        public ReportEntry5()
        {
        }

        public string FRESOURCESID { get; set; }
        public string FWORKCENTERID { get; set; }
        public string FFLOWCARDID { get; set; }
        public string FFLOWCARDDETAILID { get; set; }
        public string FPROCESSID { get; set; }
        public string FCODE { get; set; }
        /// <summary>
        /// Nullable, so a missing time stays null.
        /// </summary>
        public DateTime? FOPTIME { get; set; }
        public string FEMPID { get; set; }
        public string FBADREASONSID { get; set; }
        public string FPREFLOWCARDID { get; set; }
        public string FPREFLOWCARDDETAILID { get; set; }
        public string FPREPROCESSID { get; set; }
        public string FPRECODE { get; set; }
        /// <summary>
        /// FBADQTY, FBADQTYSETTLED and FMODIFYQTY are independent decimals; nothing here ties one
        /// to another.
        /// </summary>
        public decimal FBADQTY { get; set; }
        public decimal FBADQTYSETTLED { get; set; }
        /// <summary>
        /// An int code; no allowed values are checked in this class.
        /// </summary>
        public int FBADSOURCETYPE { get; set; }
        public decimal FMODIFYQTY { get; set; }
        public string FINTERID { get; set; }
        public int FENTRYID { get; set; }
        public string FBODYID { get; set; }
        public string FDETAILID { get; set; }
        public int FSTATUS { get; set; }
        /// <summary>
        /// A bool flag rather than a physical removal marker kept elsewhere; it defaults to false.
        /// </summary>
        public bool FDELETED { get; set; }
        public string FCOMPANYID { get; set; }
        /// <summary>
        /// C_YMD and M_YMD are nullable timestamps, each followed by a string user field.
        /// </summary>
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
        public DateTime? M_YMD { get; set; }
        public string M_USER { get; set; }
        public string UID { get; set; }
    }
}
