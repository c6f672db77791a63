/*
 * Holds one T_SFC_BARCODETC record as a plain property bag with no behaviour. Identifiers and
 * references are strings, FQTY is decimal, and the type, flag and status fields are ints. The int
 * and decimal fields read 0 when unset, and string fields read null.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    using System;

    /// <summary>
    /// 条码TC(T_SFC_BARCODETC)
    /// </summary>
    public class BarcodeTC
    {
        public string FINTERID { get; set; }
        public string FTCCODE { get; set; }
        public int FSOURCETRANTYPE { get; set; }
        public string FSOURCEINTERID { get; set; }
        public string FSOURCEDETAILID { get; set; }
        public string FMOBILLNO { get; set; }
        public decimal FQTY { get; set; }
        public string FCURPROCESSID { get; set; }
        public string FNEXTPROCESSID { get; set; }
        public string FMATERIALID { get; set; }
        public string FBATCHNO { get; set; }
        public string FUNITID { get; set; }
        public string FNOTE { get; set; }
        public int FISREPORTED { get; set; }
        public int FTCSTATUS { get; set; }
        public int FQUALITYSTATUS { get; set; }
        public string FREPORTDETAILID { get; set; }
        public string FBADREPORTDETAILID { get; set; }
        public int FISDEPLETE { get; set; }
        public int FISCHECK { get; set; }
        public string FCJGUID { get; set; }
        public string FWIPSTATUS { get; set; }
        public string FRESOURCEID { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKLOCID { get; set; }
        public string FCOMPANYID { get; set; }
        /// <summary>
        /// Nullable, so an unset creation time stays null instead of becoming DateTime.MinValue.
        /// </summary>
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
    }
}
