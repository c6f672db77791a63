/*
 * Header row with type and status ints, dates, stock and location ids, quantities and audit
 * fields.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    public class WipStockBill
    {
        /// <summary>
        /// Empty, so every field keeps its type default.
        /// </summary>
        public WipStockBill()
        {
        }

        public int FTYPEID { get; set; }
        /// <summary>
        /// Written fully qualified though System is imported; it is the same nullable DateTime as
        /// the other date fields.
        /// </summary>
        public System.DateTime? FDATE { get; set; }
        public int FTRANTYPE { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKLOCID { get; set; }
        public string FDCSTOCKID { get; set; }
        public string FDCSTOCKLOCID { get; set; }
        public string FICMODETAILID { get; set; }
        public string FFLOWCARDID { get; set; }
        /// <summary>
        /// FQTY and FBADQTY are separate decimals defaulting to 0; no relation between them is
        /// checked.
        /// </summary>
        public decimal FQTY { get; set; }
        public decimal FBADQTY { get; set; }
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        public string FGROUPID { get; set; }
        /// <summary>
        /// Int, starting at 0.
        /// </summary>
        public int FSTATUS { get; set; }
        /// <summary>
        /// Bool, starting false.
        /// </summary>
        public bool FDELETED { get; set; }
        public string FCOMPANYID { get; set; }
        /// <summary>
        /// Nullable audit timestamps, each paired with a string user field.
        /// </summary>
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
        public DateTime? M_YMD { get; set; }
        public string M_USER { get; set; }
        public string UID { get; set; }
    }
}
