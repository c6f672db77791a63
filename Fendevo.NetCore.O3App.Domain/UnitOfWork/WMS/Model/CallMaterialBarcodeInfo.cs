/*
 * Carries the details of one barcode scanned when materials are called, as settable properties
 * with no behaviour. It holds barcode type, status and box flags, the material, lot and auxiliary
 * property, quantities with their units, stock and location, owner and keeper, and secondary-unit
 * and shelf-life settings. IDs travel with their number and name texts.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 叫料条码信息
    /// </summary>
    public class CallMaterialBarcodeInfo
    {
        public string FBARCODE { get; set; }
        public int FBARTYPE { get; set; }
        public string FBARCODESTATUS { get; set; }
        public bool FISBOX { get; set; }
        public bool FISMIX { get; set; }
        public string FBOXCODETYPE { get; set; }
        public bool FINBOX { get; set; }
        /// <summary>
        /// The int FSTOCKSTATUS and the string FSTOCKSTATUSID are separate fields, and neither is
        /// derived from the other.
        /// </summary>
        public int FSTOCKSTATUS { get; set; }
        public string FSTOCKSTATUSID { get; set; }
        public string FSTOCKSTATUSNAME { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public string FLOT { get; set; }
        public string FAUXPROPID { get; set; }
        public string FAUXPROPNAME { get; set; }
        /// <summary>
        /// FBASEQTY and FQTY are two quantities tied to their own unit IDs; no conversion between
        /// them is done here.
        /// </summary>
        public decimal FBASEQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public string FBASEUNITNUMBER { get; set; }
        public string FBASEUNITNAME { get; set; }
        public decimal FQTY { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNUMBER { get; set; }
        public string FUNITNAME { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKNUMBER { get; set; }
        public string FSTOCKNAME { get; set; }
        public string FSTOCKLOCID { get; set; }
        public string FSTOCKLOCNAME { get; set; }
        /// <summary>
        /// These dates are strings, so no date parsing or checking happens in this class.
        /// </summary>
        public string FKFDATE { get; set; }
        public string FUSEFULDATE { get; set; }
        public string FKEEPERID { get; set; }
        public string FKEEPERTYPEID { get; set; }
        public string FOWNERID { get; set; }
        public string FOWNERTYPEID { get; set; }
        public bool FDELETED { get; set; }
        public string FKID { get; set; }
        /// <summary>
        /// 是否启用辅助单位
        /// </summary>
        public bool FISSECUNIT { get; set; }
        /// <summary>
        /// Filled independently of FISSECUNIT, so it may hold a value even when that flag is false.
        /// </summary>
        public decimal FSECUNITQTY { get; set; }
        public string FSECUNITID { get; set; }
        /// <summary>
        /// 是否启用保质期
        /// </summary>
        public bool FISKFPERIOD { get; set; }
        /// <summary>
        /// Two ints whose meaning as a period and its unit is not fixed here; they are read
        /// alongside FISKFPERIOD.
        /// </summary>
        public int FKFPERIOD { get; set; }
        public int FKFUNIT { get; set; }
    }
}
