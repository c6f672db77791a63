/*
 * Request and response shapes for picking goods, with no behaviour. The first group loads a pick
 * list: PickInventoryParameter picks a source bill, and PickInventoryBarcodeParameter scans or
 * removes one barcode. PickInventoryGroup pairs one source entry with candidate barcodes, and
 * PickInventoryResult returns frozen and scanned rows. The second group models pick tasks: scan
 * and error-report inputs, a head with entries bundled in PickTaskListInfo, containers with their
 * material lists, inventory rows and barcode details. Every list property starts empty, while
 * nested object properties start null.
 */
using System;
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 获取拣货信息参数
    /// </summary>
    public class PickInventoryParameter
    {
        /// <summary>
        /// 源单类型
        /// </summary>
        public string SourceFormId { get; set; }
        /// <summary>
        /// 源单编号
        /// </summary>
        public string SourceBillNo { get; set; }
        /// <summary>
        /// A plain string, sent with the source form and bill number.
        /// </summary>
        public string OrgId { get; set; }
    }

    /// <summary>
    /// 拣货扫码/删除参数
    /// </summary>
    public class PickInventoryBarcodeParameter
    {
        /// <summary>
        /// true=删除;false=扫码
        /// </summary>
        public bool IsRemove { get; set; }
        /// <summary>
        /// 拣货单内码
        /// </summary>
        public string InterId { get; set; }
        /// <summary>
        /// The same field serves both actions; IsRemove decides which one applies.
        /// </summary>
        public string Barcode { get; set; }
    }

    /// <summary>
    /// 拣货条码信息
    /// </summary>
    public class PickInventoryBarcodeInfo
    {
        public string FBARCODE { get; set; }
        public string FMATERIALID { get; set; }
        public string FLOT { get; set; }
        public string FAUXPROPID { get; set; }
        public string FUNITID { get; set; }
        /// <summary>
        /// FQTY goes with FUNITID and FBASEQTY goes with FBASEUNITID; neither is computed from the
        /// other here.
        /// </summary>
        public decimal FQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public decimal FBASEQTY { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKLOCID { get; set; }
        /// <summary>
        /// These texts repeat descriptive values next to the IDs above, and nothing here keeps the
        /// two in step.
        /// </summary>
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public string FAUXPROPNAME { get; set; }
        public string FSTOCKLOCNAME { get; set; }
        public string FSTOCKNAME { get; set; }
    }

    /// <summary>
    /// 源单分录及其可拣条码
    /// </summary>
    public class PickInventoryGroup
    {
        /// <summary>
        /// The source entry is identified twice, once as an int and once as a string.
        /// </summary>
        public int FBILLENTRYID { get; set; }
        public string FBILLDETAILID { get; set; }
        public string FMATERIALID { get; set; }
        public string FLOT { get; set; }
        public string FAUXPROPID { get; set; }
        /// <summary>
        /// 需拣基本数量
        /// </summary>
        public decimal FBASEQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKLOCID { get; set; }
        /// <summary>
        /// Starts empty. The barcode quantities are not summed or checked against FBASEQTY here.
        /// </summary>
        public List<PickInventoryBarcodeInfo> BarcodeInfos { get; set; } = new List<PickInventoryBarcodeInfo>();
    }

    /// <summary>
    /// 拣货信息
    /// </summary>
    public class PickInventoryResult
    {
        /// <summary>
        /// The pick bill's ID and number, returned with both row lists.
        /// </summary>
        public string InterId { get; set; }
        public string BillNo { get; set; }
        /// <summary>
        /// 冻结行
        /// </summary>
        public List<PickInventoryResultBarcodeInfo> FrozenBarcodeList { get; set; } = new List<PickInventoryResultBarcodeInfo>();
        /// <summary>
        /// 已扫行
        /// </summary>
        public List<PickInventoryResultBarcodeInfo> ScannedBarcodeList { get; set; } = new List<PickInventoryResultBarcodeInfo>();
    }

    /// <summary>
    /// 拣货条码行
    /// </summary>
    public class PickInventoryResultBarcodeInfo
    {
        public string Barcode { get; set; }
        public string MaterialNumber { get; set; }
        public string MaterialName { get; set; }
        public string Specification { get; set; }
        public string Lot { get; set; }
        public string AuxPropName { get; set; }
        /// <summary>
        /// BarcodeQty, NeedQty, RemainQty and IsNeedSplit are each set directly; this class does
        /// not derive RemainQty or IsNeedSplit from the others.
        /// </summary>
        public decimal BarcodeQty { get; set; }
        public decimal NeedQty { get; set; }
        public decimal RemainQty { get; set; }
        public bool IsNeedSplit { get; set; }
        public string StockName { get; set; }
        public string StockLocName { get; set; }
        /// <summary>
        /// These use the same int and string types as FBILLENTRYID and FBILLDETAILID in
        /// PickInventoryGroup.
        /// </summary>
        public int SourceEntryId { get; set; }
        public string SourceDetailId { get; set; }
    }

    /// <summary>
    /// 拣货任务扫码参数
    /// </summary>
    public class PickTaskScanBarcodePara
    {
        /// <summary>
        /// Scanning needs the company, the barcode, the target inventory row, a quantity and a
        /// container.
        /// </summary>
        public string CompanyId { get; set; }
        public string Barcode { get; set; }
        /// <summary>
        /// 库存行内码
        /// </summary>
        public string InventoryRowDetailId { get; set; }
        /// <summary>
        /// A decimal, so partial quantities are allowed; no range is checked here.
        /// </summary>
        public decimal Qty { get; set; }
        public string ContainerId { get; set; }
    }

    /// <summary>
    /// 拣货任务异常上报参数
    /// </summary>
    public class PickTaskErrorReportPara
    {
        public string CompanyId { get; set; }
        /// <summary>
        /// Names both the task and one of its lines, and Reason holds free text.
        /// </summary>
        public string TaskId { get; set; }
        public string TaskDetailId { get; set; }
        /// <summary>
        /// 缺货数量
        /// </summary>
        public decimal OOSQty { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// 拣货任务单头(T_STK_PICKTAST)
    /// </summary>
    public class PickTaskHead
    {
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        /// <summary>
        /// FBILLTYPE and FTASKSTATUS are int codes whose values are not listed here.
        /// </summary>
        public int FBILLTYPE { get; set; }
        public int FTASKSTATUS { get; set; }
        public string FPICKER { get; set; }
        /// <summary>
        /// Nullable, so the start and end times stay null until set.
        /// </summary>
        public DateTime? FSTARTTIME { get; set; }
        public DateTime? FENDTIME { get; set; }
        public decimal FPICKAMOUNT { get; set; }
        public bool FISPOINTON { get; set; }
        public string FCOMPANYID { get; set; }
    }

    /// <summary>
    /// 拣货任务分录
    /// </summary>
    public class PickTaskEntry
    {
        public string FINTERID { get; set; }
        public int FENTRYID { get; set; }
        public string FDETAILID { get; set; }
        /// <summary>
        /// Five FSRC fields point back to the source line by ID, bill number, detail ID, entry
        /// number and form.
        /// </summary>
        public string FSRCID { get; set; }
        public string FSRCBILLNO { get; set; }
        public string FSRCDETAILID { get; set; }
        public int FSRCENTRYID { get; set; }
        public string FSRCFORMID { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public string FAUXPROPID { get; set; }
        public string FAUXPROPNAME { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNUMBER { get; set; }
        public string FUNITNAME { get; set; }
        /// <summary>
        /// FQTY goes with FUNITID and FBASEUNITQTY with FBASEUNITID; no conversion happens in this
        /// class.
        /// </summary>
        public decimal FQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public string FBASEUNITNUMBER { get; set; }
        public string FBASEUNITNAME { get; set; }
        public decimal FBASEUNITQTY { get; set; }
        public bool FISPOINTOVER { get; set; }
        public DateTime? FDELIVERYTIME { get; set; }
        /// <summary>
        /// FINCREASEQTY, FPICKEDQTY and FISCOMPLETED are set independently; nothing here marks a
        /// line complete from its quantities.
        /// </summary>
        public decimal FINCREASEQTY { get; set; }
        public decimal FPICKEDQTY { get; set; }
        public bool FISCOMPLETED { get; set; }
        /// <summary>
        /// 物料图片(Base64)
        /// </summary>
        public string FPICTUREBASE64 { get; set; }
    }

    /// <summary>
    /// 拣货任务列表行
    /// </summary>
    public class PickTaskListInfo
    {
        /// <summary>
        /// TaskHead starts null while TaskEntries starts empty, so code that reads the head must
        /// allow for null.
        /// </summary>
        public PickTaskHead TaskHead { get; set; }
        public List<PickTaskEntry> TaskEntries { get; set; } = new List<PickTaskEntry>();
    }

    /// <summary>
    /// 容器(T_BD_CONTAINER)
    /// </summary>
    public class PickTaskContainer
    {
        /// <summary>
        /// Only the ID, number and company are carried for a container.
        /// </summary>
        public string FINTERID { get; set; }
        public string FNUMBER { get; set; }
        public string FCOMPANYID { get; set; }
    }

    /// <summary>
    /// 容器及其可放物料
    /// </summary>
    public class PickTaskContainerWithMaterialInfo
    {
        public PickTaskContainer TaskContainer { get; set; }
        /// <summary>
        /// Starts empty. It holds plain strings, and whether they are IDs or numbers is not fixed
        /// here.
        /// </summary>
        public List<string> Materials { get; set; } = new List<string>();
    }

    /// <summary>
    /// 拣货任务库存行
    /// </summary>
    public class PickTaskInventoryInfo
    {
        /// <summary>
        /// Besides its own key fields, each inventory row carries FBODYID and the stock, status,
        /// owner and keeper that picking reads.
        /// </summary>
        public string FINTERID { get; set; }
        public int FENTRYID { get; set; }
        public string FDETAILID { get; set; }
        public string FBODYID { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public string FLOT { get; set; }
        public string FAUXPROPID { get; set; }
        public string FAUXPROPNAME { get; set; }
        public string FKFDATE { get; set; }
        public string FUSEFULDATE { get; set; }
        public decimal FQTY { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNAME { get; set; }
        public string FUNITNUMBER { get; set; }
        public decimal FBASEUNITQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public string FBASEUNITNAME { get; set; }
        public string FBASEUNITNUMBER { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKNUMBER { get; set; }
        public string FSTOCKNAME { get; set; }
        public string FSTOCKLOCID { get; set; }
        public string FSTOCKLOCNAME { get; set; }
        public string FSTOCKSTATUSID { get; set; }
        public string FSTOCKSTATUSNAME { get; set; }
        public string FOWNERTYPEID { get; set; }
        public string FOWNERID { get; set; }
        public string FKEEPERTYPEID { get; set; }
        public string FKEEPERID { get; set; }
        /// <summary>
        /// FPICKEDQTY and FISCOMPLETED also appear on PickTaskEntry, and nothing here keeps the two
        /// in step.
        /// </summary>
        public decimal FPICKEDQTY { get; set; }
        public bool FISCOMPLETED { get; set; }
    }

    /// <summary>
    /// 拣货任务条码信息
    /// </summary>
    public class PickTaskBarcodeInfo
    {
        /// <summary>
        /// Shares most fields with CallMaterialBarcodeInfo. It adds FINTERID and the secondary
        /// unit's name and number, and names the base quantity FBASEUNITQTY. It has no shelf-life
        /// fields.
        /// </summary>
        public string FINTERID { get; set; }
        public string FBARCODE { get; set; }
        public string FBARCODESTATUS { get; set; }
        /// <summary>
        /// As in CallMaterialBarcodeInfo, the int FSTOCKSTATUS sits apart from the string
        /// FSTOCKSTATUSID.
        /// </summary>
        public int FSTOCKSTATUS { get; set; }
        public int FBARTYPE { get; set; }
        public bool FISBOX { get; set; }
        public bool FISMIX { get; set; }
        public bool FINBOX { get; set; }
        public bool FDELETED { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public string FLOT { get; set; }
        public string FAUXPROPID { get; set; }
        public string FAUXPROPNAME { get; set; }
        public string FKFDATE { get; set; }
        public string FUSEFULDATE { get; set; }
        public decimal FQTY { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNAME { get; set; }
        public string FUNITNUMBER { get; set; }
        public decimal FBASEUNITQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public string FBASEUNITNAME { get; set; }
        /// <summary>
        /// The secondary-unit quantity and unit are plain values, with no flag here to say whether
        /// the secondary unit is in use.
        /// </summary>
        public decimal FSECUNITQTY { get; set; }
        public string FSECUNITID { get; set; }
        public string FSECUNITNAME { get; set; }
        public string FSECUNITNUMBER { get; set; }
        public string FSTOCKID { get; set; }
        public string FSTOCKNUMBER { get; set; }
        public string FSTOCKNAME { get; set; }
        public string FSTOCKLOCID { get; set; }
        public string FSTOCKLOCNAME { get; set; }
        public string FSTOCKSTATUSID { get; set; }
        public string FSTOCKSTATUSNAME { get; set; }
        public string FOWNERTYPEID { get; set; }
        public string FOWNERID { get; set; }
        public string FKEEPERTYPEID { get; set; }
        public string FKEEPERID { get; set; }
    }
}
