/*
 * Line row with barcode, material, batch, unit, stock and location ids, flow card, process and
 * order references, a quantity and several integer codes. It carries no behaviour.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    public class WipStockBillEntry
    {
        /// <summary>
        /// Empty, so strings start null, ints and decimals 0, FDELETED false and dates null.
        /// </summary>
        public WipStockBillEntry()
        {
        }

        public int FTYPEID { get; set; }
        public string FBARCODE { get; set; }
        public string FMATERIALID { get; set; }
        public string FUNITID { get; set; }
        public string FBATCHNO { get; set; }
        /// <summary>
        /// FSTOCKID and FDCSTOCKID, with their location fields, are separate pairs; nothing
        /// requires them to differ or match.
        /// </summary>
        public string FSTOCKID { get; set; }
        public string FSTOCKLOCID { get; set; }
        public string FDCSTOCKID { get; set; }
        public string FDCSTOCKLOCID { get; set; }
        public string FFLOWCARDID { get; set; }
        public string FFLOWCARDDETAILID { get; set; }
        public string FPROCESSID { get; set; }
        public string FPTNO { get; set; }
        public string FHPROCESSID { get; set; }
        public string FHPTNO { get; set; }
        public string FICMOID { get; set; }
        public string FICMOBILLNO { get; set; }
        public string FICMODETAILID { get; set; }
        /// <summary>
        /// Decimal quantity, 0 unless set, with no sign check.
        /// </summary>
        public decimal FQTY { get; set; }
        /// <summary>
        /// FBARSTATUS, FTYPE and FBARTYPE are independent int codes whose allowed values are not
        /// checked here.
        /// </summary>
        public int FBARSTATUS { get; set; }
        public int FTYPE { get; set; }
        public int FBARTYPE { get; set; }
        public string FRESOURCESID { get; set; }
        public string FINTERID { get; set; }
        public string FDETAILID { get; set; }
        /// <summary>
        /// An int line number alongside the string FINTERID and FDETAILID ids.
        /// </summary>
        public int FENTRYID { get; set; }
        public int FSTATUS { get; set; }
        public bool FDELETED { get; set; }
        public string FCOMPANYID { get; set; }
        /// <summary>
        /// Nullable audit timestamps, each followed by its string user field.
        /// </summary>
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
        public DateTime? M_YMD { get; set; }
        public string M_USER { get; set; }
        public string UID { get; set; }
    }

}
