/*
 * Defines request shapes for splitting, merging, boxing and unboxing barcodes and for importing
 * barcode lists. Most are a header with a list of per-barcode rows, and none of those lists has an
 * initializer, so each stays null until the caller fills it. Quantities are decimals in every row
 * type except OutBoxInputBarcodeInfo.
 */
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    #region 拆箱
    /// <summary>
    /// Barcode has no default and stays null, CurrentUnitId and TranType default to "", both flags
    /// to false, and RemainQty to 0.
    /// </summary>
    public class SplitInputDto
    {
        public decimal RemainQty { get; set; }
        public string Barcode { get; set; }
        public bool IsAutoSplit { get; set; } = false;
        public List<SplitInputBarcodeInfo> SplitInfo { get; set; }
        public bool IsPickInventory { get; set; } = false;
        public string CurrentUnitId { get; set; } = "";
        public string TranType { get; set; } = "";
    }
    /// <summary>
    /// Qty and FSECUNITQTY are separate decimals with no conversion between them here.
    /// </summary>
    public class SplitInputBarcodeInfo
    {
        public string Barcode { get; set; }
        public decimal Qty { get; set; }
        public decimal FSECUNITQTY { get; set; }
    }
    #endregion
    #region 合箱
    public class MergeInputDto
    {
        public List<MergeInputBarcodeInfo> MergeInfo { get; set; }
    }
    /// <summary>
    /// Qty and BaseQty are set independently, and nothing here checks that they agree.
    /// </summary>
    public class MergeInputBarcodeInfo
    {
        public string Barcode { get; set; }
        public decimal Qty { get; set; }
        public decimal BaseQty { get; set; }
    }
    #endregion
    #region 装箱
    public class InBoxInputDto
    {
        /// <summary>
        /// IsMix and IsAdd are nullable, so each has three states: true, false or not given.
        /// </summary>
        public bool? IsMix { get; set; }
        public int BoxCodeType { get; set; }
        public bool? IsAdd { get; set; }
        public string BoxCode { get; set; }
        public List<InBoxInputBarcodeInfo> InBoxInfo { get; set; }
    }
    #endregion

    public class ImportStockTakingBarcodeDto
    {
        public string TranType { get; set; }
        public string orgid { get; set; }
        public List<ImportStockTakingBarcode> InBoxInfo { get; set; }
    }
    /// <summary>
    /// FNO is an int here but a string in ImportBarcode, so code reading it cannot treat the two
    /// row types alike.
    /// </summary>
    public class ImportStockTakingBarcode
    {
        public int FNO { get; set; }
        public string Barcode { get; set; }
        public decimal Qty { get; set; }
    }
    /// <summary>
    /// The row list is named InBoxInfo as in ImportStockTakingBarcodeDto but holds ImportBarcode
    /// rows, which add FBILLNO and FENTRYID.
    /// </summary>
    public class ImportBarcodeDto
    {
        public string TranType { get; set; }
        public string orgid { get; set; }
        public List<ImportBarcode> InBoxInfo { get; set; }
    }
    public class ImportBarcode
    {
        public string FBILLNO { get; set; }
        public int FENTRYID { get; set; }
        public string Barcode { get; set; }
        public string FNO { get; set; }
        public decimal Qty { get; set; }
    }
    /// <summary>
    /// MixBoxFactor is a string, matching MIXBOXFACTOR in BarcodeInfoDto3; the quantities are
    /// decimals defaulting to 0 and IsBox is nullable.
    /// </summary>
    public class InBoxInputBarcodeInfo
    {
        public string Barcode { get; set; }
        public int BarStatus { get; set; }
        public bool? IsBox { get; set; }
        public int CartonNumber { get; set; }
        public decimal Qty { get; set; }
        public string UnitId { get; set; }
        public decimal BaseQty { get; set; }
        public string BaseUnitId { get; set; }
        public string MixBoxFactor { get; set; }
    }
    /// <summary>
    /// Flags here are plain bools, so an unset FISBOX, FINBOX or FDELETED reads false, unlike the
    /// nullable flags of BarcodeInfoDto1 to 3.
    /// </summary>
    public class InBoxBarcodeInfoDto
    {
        public string FBARCODE { get; set; }
        public string FMATERIALID { get; set; }
        public bool FISBOX { get; set; }
        public bool FINBOX { get; set; }
        public int FBARTYPE { get; set; }
        public int FBARCODESTATUS { get; set; }
        public bool FDELETED { get; set; }
        public string FKEEPERTYPEID { get; set; }
        public string FKEEPERID { get; set; }
        public string FOWNERTYPEID { get; set; }
        public string FOWNERID { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKLOCID { get; set; }
    }

    #region 出箱
    public class OutBoxInputDto
    {
        public string BoxCode { get; set; }
        public bool IsNull { get; set; }
        public string OrgId { get; set; }
        public List<OutBoxInputBarcodeInfo> OutBoxInfo { get; set; }
    }
    /// <summary>
    /// Qty and BaseQty are ints, unlike the decimal quantities of the other row types, so they hold
    /// whole numbers only and a value such as 2.5 cannot be carried.
    /// </summary>
    public class OutBoxInputBarcodeInfo
    {
        public string Barcode { get; set; }
        public string DetailId { get; set; }
        public int Qty { get; set; }
        public string UnitId { get; set; }
        public int BaseQty { get; set; }
        public string BaseUnitId { get; set; }
        public string MaterialId { get; set; }
    }
    #endregion
}
