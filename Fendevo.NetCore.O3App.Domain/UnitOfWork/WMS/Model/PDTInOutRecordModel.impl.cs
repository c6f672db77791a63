using System;
using System.Collections.Generic;
using Fendevo.NetCore.O3App.Shared.Utils;


namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 扫描 条码
    /// </summary>
    public class Barcode_Inv
    {
        /// <summary>
        /// Request body keyed by source bill number and organisation. submitData rows are
        /// dictionaries of object values, so every value must be cast or type-checked by whoever
        /// reads it. The list is null unless sent.
        /// </summary>
        public string sourceBillNO { get; set; }
        public string orgid { get; set; }
        public List<Dictionary<string, object>> submitData { get; set; }
    }


    /// <summary>
    /// 采购入库
    /// </summary>
    public class InputBarCode<T>
    {

        /// <summary>
        /// Goods-in request. T is the source-order payload attached to each barcode through
        /// BarCodeMsg&lt;T&gt;.FSRCINFO, so one request carries barcodes of a single payload type.
        /// </summary>
        public string orgID { get; set; }
        public string InOrgID { get; set; }

        /// <summary>
        /// Kept as a string. Nothing here parses or validates it, so its format is whatever sender
        /// and receiver agree on.
        /// </summary>
        public string FDate { get; set; }
        public string billTypeID { get; set; }


        public string Note { get; set; }
        public string TranType { get; set; }

        /// <summary>
        /// No constructor initialises this list, so it is null when the sender omits it.
        /// </summary>
        public List<BarCodeMsg<T>> barcodeList { get; set; }




    }


    /// <summary>
    /// Stock-count check request. fbillNo names the bill being counted. barcodeList, like the one
    /// in InputBarCode&lt;T&gt;, is null unless supplied.
    /// </summary>
    public class CheckBarCode<T>
    {
        public string orgID { get; set; }
        public string tranType { get; set; }
        public string fbillNo { get; set; } //需要盘点的单据号
        public List<BarCodeMsg<T>> barcodeList { get; set; }
    }








    /// <summary>
    /// One scanned barcode with its item, unit, location, owner and source-bill details.
    /// FSTOCKSTATUS, FKID, FINBOX, C_USER, FBARTYPE and FISBOX are public fields; the rest are
    /// properties. Reflection that looks only at properties will not see the fields.
    /// </summary>
    public class BarCodeMsg
    {

        /// <summary>
        /// Int status starting at 0. It is separate from the string FSTOCKSTATUSID and
        /// FSRCSTOCKSTATUSID properties further down, and setting one does not change the others.
        /// </summary>
        public int FSTOCKSTATUS = 0;

        public string FKID;

        /// <summary>
        /// An int here, while BarcodeCheckInfo.FINBOX is a bool, so copying between the two needs
        /// an explicit conversion.
        /// </summary>
        public int FINBOX;

        public string C_USER;

        /// <summary>
        /// The six in/out organisation and owner members start as empty strings, so an unfilled
        /// message gives "" rather than null. Assigning null still replaces the default.
        /// </summary>
        public string InOrgID { get; set; } = "";

        public string InOwnerID { get; set; } = "";

        public string InOwnerTypeID { get; set; } = "";


        public string OutOrgID { get; set; } = "";

        public string OutOwnerID { get; set; } = "";

        public string OutOwnerTypeID { get; set; } = "";


        /// <summary>
        /// 物料ID
        /// </summary>
        public string FINMATERIALID { get; set; }

        /// <summary>
        /// 物料id
        /// </summary>
        public string FID { get; set; }

        /// <summary>
        /// 供应商item
        /// </summary>
        public string FSUPPLYNAME { get; set; }

        /// <summary>
        /// 上架任务单编号
        /// </summary>
        public string FNO { get; set; }

        /// <summary>
        /// 物料名称
        /// </summary>
        public string FNAME { get; set; }

        /// <summary>
        /// 整箱条码
        /// </summary>
        public string FBOXBARCODE { get; set; }

        /// <summary>
        /// 条码
        /// </summary>
        public string FBARCODE { get; set; }

        /// <summary>
        /// 物料内码
        /// </summary>
        public string FMATERIALID { get; set; }

        /// <summary>
        /// 物料类型（代码）
        /// </summary>
        public string FITEMNUMBER { get; set; }

        /// <summary>
        /// 物料类型（名称）
        /// </summary>
        public string FITEMNAME { get; set; }
        /// <summary>
        /// FBOMID and FMODELNO both start as "", unlike most string members here, which start as
        /// null.
        /// </summary>
        public string FBOMID { get; set; } = "";
        public string FMODELNO { get; set; } = "";
        /// <summary>
        /// 规格
        /// </summary>
        public string FSPECIFICATION { get; set; }

        /// <summary>
        /// 批号
        /// </summary>
        public string FLOT { get; set; }

        /// <summary>
        /// 款式代码
        /// </summary>
        public string FAUXPROPID { get; set; }

        /// <summary>
        /// 款式名称
        /// </summary>
        public string FAUXPROPNAME { get; set; }


        /// <summary>
        /// 是否进行生产日期管理F
        /// </summary>
        public bool FISKFPERIOD { get; set; }


        /// <summary>
        /// 保质期
        /// </summary>
        public int FKFPERIOD { get; set; }

        /// <summary>
        /// 保质期的单位
        /// </summary>
        public int FKFUNIT { get; set; }


        /// <summary>
        /// 生产日期
        /// </summary>
        public string FKFDATE { get; set; }

        /// <summary>
        /// 有效期至
        /// </summary>
        public string FEXPIRYDATE { get; set; }

        /// <summary>
        /// 使用效期
        /// </summary>
        public string FUSEFULDATE { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public decimal FBASEQTY { get;  set; }

        /// <summary>
        /// 库存基本计量单位id
        /// </summary>
        public string FBASEUNITID { get; set; }

        /// <summary>
        /// Code of the base unit whose id is FBASEUNITID. Nothing here keeps the id, code and name
        /// in step, so set them together.
        /// </summary>
        public string FBASEUNITNUMBER { get; set; }


        public string FBASEUNITNAME { get; set; }


        /// <summary>
        /// 输入数量
        /// </summary>
        public decimal FQTY { get;  set; }

        #region 盘点差异量
        /// <summary>
        /// Backing field for FADJUSTQTY. The property reads and writes it with no check, so any
        /// sign or size passes through unchanged. The initial value is 0.
        /// </summary>
        private decimal FADJUSTQTY_discrepancy = 0; // 盘点差异量
        /// <summary>
        /// 盘点差异量
        /// </summary>
        public decimal FADJUSTQTY
        {
            get { return FADJUSTQTY_discrepancy; }
            set { FADJUSTQTY_discrepancy = value; }
        }
        #endregion


        /// <summary>
        /// Starts at 2 unless assigned. BarcodeCheckInfo has an int property of the same name, so
        /// the value copies across directly.
        /// </summary>
        public int FBARTYPE = (int)BarcodeType.Material;

        /// <summary>
        /// 盘点差异量（基本单位）
        /// </summary>
        public decimal FADJUSTBASEQTY { get;  set; }

        /// <summary>
        /// 单位id
        /// </summary>
        public string FUNITID { get;  set; }

        public string FUNITNAME { get;  set; }

        /// <summary>
        /// 仓位
        /// </summary>
        public string FLOCATION { get; set; }

        /// <summary>
        /// 仓库内码
        /// </summary>
        public string FSTOCKID { get; set; }

        /// <summary>
        /// 仓库代码
        /// </summary>
        public string FSTOCKNO { get; set; }

        /// <summary>
        /// 仓库名称
        /// </summary>
        public string FSTOCKNAME { get; set; }

        /// <summary>
        /// 仓位内码
        /// </summary>
        public string FSTOCKLOCID { get; set; }

        /// <summary>
        /// 仓位名称
        /// </summary>
        public string FSTOCKLOCNAME { get; set; }


        /// <summary>
        /// 上架区的仓库内码
        /// </summary>
        public string FSRCSTOCKID { get; set; }

        /// <summary>
        /// 上架区的仓位内码
        /// </summary>
        public string FSRCSTOCKLOCID { get; set; }


        /// <summary>
        /// 单据类型内码
        /// </summary>
        public string FSRCFORMID { get; set; }

        public string FSRCNAME { get; set; }


        /// <summary>
        /// 采购订单单据内码
        /// </summary>
        public string FSRCID { get; set; }

        /// <summary>
        /// 上架任务单单据编号
        /// </summary>
        public string FSRCBILLNO { get; set; }

        /// <summary>
        /// 上架任务单单据子表id
        /// </summary>
        public int FSRCENTRYID { get; set; }

        /// <summary>
        /// 上架任务单单据子表内码
        /// </summary>
        public string FSRCDETAILID { get; set; }

        public string FCOMPANYID { get; set; }

        /// <summary>
        /// 部门
        /// </summary>
        public string FDEPTID { get; set; }

        /// <summary>
        /// 供应商内码
        /// </summary>
        public string FSUPPLYID { get; set; }

        /// <summary>
        /// 客户内码
        /// </summary>
        public string FCUSTID { get; set; }

        /// <summary>
        /// 是否有辅助单位
        /// </summary>
        public bool FISSECUNIT { get;  set; }

        /// <summary>
        /// 辅助单位数量
        /// </summary>
        public decimal FSECUNITQTY { get;  set; }

        /// <summary>
        /// 辅助单位
        /// </summary>
        public string FSECUNITID { get; set; }


        /// <summary>
        /// Name for FSECUNITID. FISSECUNIT, FSECUNITQTY, FSECUNITID and this name are independent
        /// members; nothing here clears the quantity when FISSECUNIT is false.
        /// </summary>
        public string FSECUNITNAME { get; set; }


        /// <summary>
        /// 货主类型内码
        /// </summary>
        public string FOWNERTYPEID { get; set; }

        /// <summary>
        /// 货主内码
        /// </summary>
        public string FOWNERID { get; set; }
        /// <summary>
        /// 保管者类型b
        /// </summary>
        public string FKEEPERTYPEID { get; set; }

        /// <summary>
        /// 保管者内码
        /// </summary>
        public string FKEEPERID { get; set; }


        /// <summary>
        /// 源仓库库存状态内码
        /// </summary>
        public string FSRCSTOCKSTATUSID { get; set; }

        /// <summary>
        /// Note the extra F after SRC, unlike FSRCSTOCKSTATUSID above. Payloads bind by exact name,
        /// so renaming either one stops existing data from reaching it.
        /// </summary>
        public string FSRCFSTOCKSTATUSNAME { get; set; }


        /// <summary>
        /// 库存状态内码
        /// </summary>
        public string FSTOCKSTATUSID { get; set; }

        public string FSTOCKSTATUSNAME { get; set; }


        /// <summary>
        /// 上架任务 帐单子表Id
        /// </summary>
        public string FBODYID { get; set; }


        /// <summary>
        /// 料车号
        /// </summary>
        public string FCARNO { get; set; }


        public string FPRODUCTID { get; set; }
        public string FPRODUCTNO { get; set; }
        /// <summary>
        /// 生产类型： 产 工 委 无
        /// </summary>
        public string FWWINTYPE { get; set; }
        /// <summary>
        /// Both booleans default to false. FENBOMID states its false default explicitly.
        /// </summary>
        public bool FISOPENLOCATION { get; set; }
        public bool FENBOMID { get; set; } = false;
        /// <summary>
        /// Int field starting at 0, whereas BarcodeCheckInfo.FISBOX is a bool, so convert when
        /// copying between them.
        /// </summary>
        public int FISBOX = 0;
        /// <summary>
        /// 所属单据内码(生成单据时填写)
        /// </summary>
        public string FPARENTID { get; set; }
        /// <summary>
        /// 所属单据分录号(生成单据时填写)
        /// </summary>
        public string FENTRYID { get; set; }
        /// <summary>
        /// 出入库锁库记录， 出库给指定锁库数量
        /// </summary>
        public string FSCSPNUMBER { get; set; }

        /// <summary>
        /// 标识 成品入库（指定） 锁库数量
        /// </summary>
        public string FSPNUMBER { get; set; }

    }


    /// <summary>
    /// 开放出来 获取 原订单 多余信息
    /// </summary>
    public class BarCodeMsg<T> : BarCodeMsg
    {
        /// <summary>
        /// Starts FBOXINFO as an empty list so box contents can be appended without a null check. A
        /// payload carrying null for it replaces the list.
        /// </summary>
        public BarCodeMsg()
        {
            FBOXINFO = new List<BarCodeMsg<T>>();
        }
        /// <summary>
        /// Source-order payload of type T. It is null for reference types until set, and the type's
        /// zero value otherwise.
        /// </summary>
        public T FSRCINFO { get; set; }
        /// <summary>
        /// Nested barcodes share the same T, so a box lists its inner barcodes, and each may hold
        /// its own FBOXINFO. Nothing here limits the depth.
        /// </summary>
        public List<BarCodeMsg<T>> FBOXINFO { get; set; }

    }









    /// <summary>
    /// Source reference holding purchase order and purchase requisition ids, bill numbers and line
    /// numbers, plus inspection and pricing data. Line numbers are ints defaulting to 0; detail ids
    /// are strings.
    /// </summary>
    public class BD_BARCODERS1
    {
        public string FPOID { get; set; }
        /// <summary>
        /// Spelled FPOENTREYID. Keep the spelling, since payloads bind by exact member name.
        /// </summary>
        public int FPOENTREYID { get; set; }
        public string FPOBILLNO { get; set; }
        public string FPODETAILID { get; set; }

        /// <summary>
        /// 采购申请单ID
        /// </summary>
        public string FPURID { get; set; }
        /// <summary>
        /// 采购申请单编号
        /// </summary>
        public string FPURBILLNO { get; set; }
        /// <summary>
        /// 采购申请单行号
        /// </summary>
        public int FPURENTRYID { get; set; }
        /// <summary>
        /// 采购申请单行ID
        /// </summary>
        public string FPURDETAILID { get; set; }

        /// <summary>
        /// Spelled FSUPPLIERID here, whereas other classes in this file use FSUPPLYID. Any mapping
        /// between them has to name each side explicitly.
        /// </summary>
        public string FSUPPLIERID { get; set; }

        /// <summary>
        /// 检验单编号
        /// </summary>
        public string FINSPECTID { get; set; }
        /// <summary>
        /// 检验日期
        /// </summary>
        public DateTime? FINSPECTDATE { get; set; } = null;

        /// <summary>
        /// 含税单价
        /// </summary>
        public decimal FTAXPRICE { get; set; }
        /// <summary>
        /// 税率(%)
        /// </summary>
        public decimal FTAXRATE { get; set; }
        /// <summary>
        /// 折扣率（%）
        /// </summary>
        public decimal FDISCOUNTRATE { get; set; }
        /// <summary>
        /// 币别
        /// </summary>
        public string FCURRENCYID { get; set; }
        /// <summary>
        /// 汇率
        /// </summary>
        public decimal FEXCHANGERATE { get; set; }

        /// <summary>
        /// 需求组织
        /// </summary>
        public string FSETTLEID { get; set; }
        /// <summary>
        /// 销售组织
        /// </summary>
        public string FCHARGEID { get; set; }

        /// <summary>
        /// Defaults to an empty string, unlike the other strings in this class, which start as
        /// null.
        /// </summary>
        public string FPAZEYFXM { get; set; } = "";
    }

    /// <summary>
    /// Source reference for production and subcontract work. It holds the task, material list, BOM,
    /// subcontract order and sales order, each as an id, a bill number, an int line number and a
    /// string line id, plus pricing. Int line numbers default to 0, so 0 cannot be told apart from
    /// a line that was never sent.
    /// </summary>
    public class BD_BARCODERS2
    {
        /// <summary>
        /// 生产委外任务
        /// </summary>
        public string FMOID { get; set; }
        /// <summary>
        /// 生产委外任务单号
        /// </summary>
        public string FMOBILLNO { get; set; }
        /// <summary>
        /// 生产委外任务行号
        /// </summary>
        public int FMOENTRYID { get; set; }

        /// <summary>
        /// 生产委外任务行内码
        /// </summary>
        public string FMODETAILID { get; set; }
        /// <summary>
        /// 委外用料清单
        /// </summary>
        public string FREPORTID { get; set; }
        /// <summary>
        /// 委外用料清单单号
        /// </summary>
        public string FREPORTBILLNO { get; set; }
        /// <summary>
        /// 委外用料清单行号
        /// </summary>
        public int FREPORTENTRYID { get; set; }
        /// <summary>
        /// 委外用料清单行内码
        /// </summary>
        public string FREPORTDETAILID { get; set; }


        /// <summary>
        /// 物料清单
        /// </summary>
        public string FPPBOMID { get; set; }
        /// <summary>
        /// 物料清单编号
        /// </summary>
        public string FPPBOMBILLNO { get; set; }
        /// <summary>
        /// 物料清单行号
        /// </summary>
        public int FPPBOMENTRYID { get; set; }
        /// <summary>
        /// 物料清单行内码
        /// </summary>
        public string FPPBOMDETAILID { get; set; }
        /// <summary>
        /// 生产委外订单BOM
        /// </summary>
        public string FBOMID { get; set; }        /// <summary>
                                                  /// 子项行标识
                                                  /// </summary>
        public string FROWID { get; set; }
        /// <summary>
        /// 行类型
        /// </summary>
        public string FROWTYPE { get; set; }
        /// <summary>
        /// 父项物料ID
        /// </summary>
        public string FPARENTMATID { get; set; }


        public string FCUSTID { get; set; }
        /// <summary>
        /// 委外订单
        /// </summary>
        public string FODID { get; set; }
        /// <summary>
        /// 委外订单单号
        /// </summary>
        public string FODBILLNO { get; set; }
        /// <summary>
        /// 委外订单行内码
        /// </summary>
        public string FODDETAILID { get; set; }
        /// <summary>
        /// 委外订单行号
        /// </summary>
        public int FODENTRYID { get; set; }

        /// <summary>
        /// 销售订单
        /// </summary>
        public string FORDERINTERID { get; set; }
        /// <summary>
        /// 销售订单单号
        /// </summary>
        public string FORDERBILLNO { get; set; }
        /// <summary>
        /// 销售订单行ID标识
        /// </summary>
        public string FORDERDETAILID { get; set; }
        /// <summary>
        /// 销售订单行号
        /// </summary>
        public int FORDERENTRYID { get; set; }



        /// <summary>
        /// 含税单价
        /// </summary>
        public decimal FTAXPRICE { get; set; }
        /// <summary>
        /// 税率(%)
        /// </summary>
        public decimal FTAXRATE { get; set; }
        /// <summary>
        /// 折扣率（%）
        /// </summary>
        public decimal FDISCOUNTRATE { get; set; }
        /// <summary>
        /// 币别
        /// </summary>
        public string FCURRENCYID { get; set; }
        /// <summary>
        /// 汇率
        /// </summary>
        public decimal FEXCHANGERATE { get; set; }


    }
    /// <summary>
    /// Receipt-notice reference with the same pricing members as BD_BARCODERS1 and BD_BARCODERS2.
    /// The rate fields are percentages, so 13 means 13 percent, not 0.13.
    /// </summary>
    public class BD_BARCODERS3
    {
        /// <summary>
        /// 采购收料通知单ID
        /// </summary>
        public string FREQID { get; set; }
        /// <summary>
        /// 采购收料通知单编号
        /// </summary>
        public string FREQBILLNO { get; set; }
        /// <summary>
        /// 采购收料通知单行号
        /// </summary>
        public int FREQENTRYID { get; set; }
        /// <summary>
        /// 采购收料通知单行ID
        /// </summary>
        public string FREQDETAILID { get; set; }

        /// <summary>
        /// 含税单价
        /// </summary>
        public decimal FTAXPRICE { get; set; }
        /// <summary>
        /// 税率(%)
        /// </summary>
        public decimal FTAXRATE { get; set; }
        /// <summary>
        /// 折扣率（%）
        /// </summary>
        public decimal FDISCOUNTRATE { get; set; }
        /// <summary>
        /// 币别
        /// </summary>
        public string FCURRENCYID { get; set; }
        /// <summary>
        /// 汇率
        /// </summary>
        public decimal FEXCHANGERATE { get; set; }
    }
    /// <summary>
    /// FBOXINFO is a single string here, unlike the list of the same name on BarCodeMsg&lt;T&gt;.
    /// Its content format is set by whoever fills it.
    /// </summary>
    public class BD_BARCODERS4
    {
        public string FBARCODE { get; set; }
        public string FBOXINFO { get; set; }
    }


    /// <summary>
    /// Links a barcode and its box code to a source line through FINTERID, FDETAILID and FENTRYID.
    /// The empty constructor leaves every string null and FENTRYID at 0.
    /// </summary>
    public class BD_BARCODERSENTRY
    {
        public BD_BARCODERSENTRY() { }
        public string FINTERID { get; set; }
        /// <summary>
        /// 源单ID
        /// </summary>
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public string FBOXCODE { get; set; }
        public string FBARCODE { get; set; }
    }



    /// <summary>
    /// 验收入库模型
    /// </summary>
    public class BARCODE
    {
        /// <summary>
        /// Acceptance goods-in line. FSCSTOCKID and FSCSTOCKPLACEID use the same names that
        /// BARCODE_TRAN documents as the source warehouse and bin.
        /// </summary>
        public string FNUMBER { get; set; }
        public int FSRCENTRYID { get; set; }
        public string FSRCDETAILID { get; set; }
        public string FSRCFORMID { get; set; }
        public string FSRCBILLNO { get; set; }
        public string FDEPTID { get; set; }
        public decimal FQTY { get; set; }
        public string FSCSTOCKID { get; set; }
        public string FSCSTOCKPLACEID { get; set; }
        public string FUNITID { get; set; }
        public string FITEMID { get; set; }

    }

    /// <summary>
    /// Differs from Barcode_Inv only in letter case. C# treats them as two unrelated types, so
    /// check which one a signature expects.
    /// </summary>
    public class BARCODE_INV
    {

        public string FNUMBER { get; set; }
        public decimal FQTY { get; set; }
        public string FSCSTOCKID { get; set; }
        public string FSCSTOCKPLACEID { get; set; }

    }



    /// <summary>
    /// Transfer line. SC members are the source warehouse and bin; DC members are the target. FQTY
    /// is the transfer quantity and has no sign or range check.
    /// </summary>
    public class BARCODE_TRAN
    {
        /// <summary>
        /// 单据内码
        /// </summary>
        public string FNUMBER { get; set; }
        public int FENTRYID { get; set; }
        /// <summary>
        /// Source type code as an int. The mixed-case classes below name the same value
        /// FSourceTranType, so case-sensitive binding treats them as different members.
        /// </summary>
        public int FSOURCETRANTYPE { get; set; }
        /// <summary>
        /// 源单编号
        /// </summary>
        public string FSOURCEBILLNO { get; set; }
        /// <summary>
        /// 调拨数量
        /// </summary>
        public decimal FQTY { get; set; }
        /// <summary>
        /// 目标仓库内码
        /// </summary>
        public string FDCSTOCKID { get; set; }
        /// <summary>
        /// 目标仓位内码
        /// </summary>
        public string FDCSTOCKPLACEID { get; set; }
        /// <summary>
        /// 源仓库内码
        /// </summary>
        public string FSCSTOCKID { get; set; }
        /// <summary>
        /// 源仓位内码
        /// </summary>
        public string FSCSTOCKPLACEID { get; set; }

        /// <summary>
        /// 单位内码
        /// </summary>
        public string FUNITID { get; set; }
        /// <summary>
        /// 物料内码
        /// </summary>
        public string FITEMID { get; set; }
    }


    /// <summary>
    /// Uses mixed-case names such as FNumber and FQty, unlike the upper-case classes above.
    /// FDetailID is a string here, while BARCODE_SU and the DT classes hold an int FEntryID.
    /// </summary>
    public class BARCODE_CUST
    {
        /// <summary>
        /// 单据内码editby2016/4/27
        /// </summary>
        public string FNumber { get; set; }
        /// <summary>
        /// 明细内码 add by 2016/3/20
        /// </summary>
        public string FDetailID { get; set; }
        /// <summary>
        /// 源单类型内码editby2016/4/27
        /// </summary>
        public int FSourceTranType { get; set; }
        /// <summary>
        /// 源单编号editby2016/4/27
        /// </summary>
        public string FSourceBillNo { get; set; }
        /// <summary>
        /// 销售商内码editby2016/4/27
        /// </summary>
        public string FCustID { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public decimal FQty { get; set; }
        /// <summary>
        /// 仓库内码
        /// </summary>
        public string FSCStockID { get; set; }
        /// <summary>
        /// 仓位内码
        /// </summary>
        public string FSCStockPlaceID { get; set; }
        /// <summary>
        /// 源单内码editby2016/4/27
        /// </summary>
        public string FSourceInterID { get; set; }
        /// <summary>
        /// 【库存)单位内码editby2016/4/27
        /// </summary>
        public string FUnitID { get; set; }
        /// <summary>
        /// 物料内码editby2016/4/27
        /// </summary>
        public string FItemID { get; set; }
        /// <summary>
        /// 物料编码editby2016/4/27
        /// </summary>
        public string FItemNumber { get; set; }

    }
    public class BARCODE_SU
    {
        /// <summary>
        /// 单据内码editby2016/4/27
        /// </summary>
        public string FNumber { get; set; }
        /// <summary>
        /// 明细内码 add by 2016/3/20
        /// </summary>
        public int FEntryID { get; set; }
        /// <summary>
        /// 源单类型内码editby2016/4/27
        /// </summary>
        public int FSourceTranType { get; set; }
        /// <summary>
        /// 源单编号editby2016/4/27
        /// </summary>
        public string FSourceBillNo { get; set; }
        /// <summary>
        /// 供应商内码 editby2016/4/27
        /// </summary>
        public string FSupplyID { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public decimal FQty { get; set; }
        /// <summary>
        /// 仓库内码
        /// </summary>
        public string FSCStockID { get; set; }
        /// <summary>
        /// 仓位内码
        /// </summary>
        public string FSCStockPlaceID { get; set; }

        /// <summary>
        /// 【库存)单位内码
        /// </summary>
        public string FUnitID { get; set; }
        /// <summary>
        /// 物料内码editby2016/4/27
        /// </summary>
        public string FItemID { get; set; }
    }

    /// <summary>
    /// Adds department and production-line ids to the layout of BARCODE_SU.
    /// </summary>
    public class BARCODE_DT_SU
    {
        /// <summary>
        /// 单据内码editby2016/4/27
        /// </summary>
        public string FNumber { get; set; }
        /// <summary>
        /// 明细内码 add by 2016/3/20
        /// </summary>
        public int FEntryID { get; set; }
        /// <summary>
        /// 源单类型内码editby2016/4/27
        /// </summary>
        public int FSourceTranType { get; set; }
        /// <summary>
        /// 源单编号editby2016/4/27
        /// </summary>
        public string FSourceBillNo { get; set; }


        /// <summary>
        /// 部门内码 editby2016/4/27
        /// </summary>
        public string FDeptID { get; set; }
        /// <summary>
        /// 供应商内码 editby2016/4/27
        /// </summary>
        public string FSupplyID { get; set; }
        /// <summary>
        /// 生产线内码 editby2016/4/27
        /// </summary>
        public string FProductLineID { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public decimal FQty { get; set; }
        /// <summary>
        /// 仓库内码
        /// </summary>
        public string FSCStockID { get; set; }
        /// <summary>
        /// 仓位内码
        /// </summary>
        public string FSCStockPlaceID { get; set; }

        /// <summary>
        /// 【库存)单位内码
        /// </summary>
        public string FUnitID { get; set; }
        /// <summary>
        /// 物料内码editby2016/4/27
        /// </summary>
        public string FItemID { get; set; }
    }

    /// <summary>
    /// Customer form with a department id, otherwise laid out like BARCODE_DT_SU without the
    /// production line.
    /// </summary>
    public class BARCODE_DT_CU
    {
        /// <summary>
        /// 单据内码editby2016/4/27
        /// </summary>
        public string FNumber { get; set; }
        /// <summary>
        /// 明细内码 add by 2016/3/20
        /// </summary>
        public int FEntryID { get; set; }
        /// <summary>
        /// 源单类型内码editby2016/4/27
        /// </summary>
        public int FSourceTranType { get; set; }
        /// <summary>
        /// 源单编号editby2016/4/27
        /// </summary>
        public string FSourceBillNo { get; set; }


        /// <summary>
        /// 部门内码 editby2016/4/27
        /// </summary>
        public string FDeptID { get; set; }
        /// <summary>
        /// 客户内码 editby2016/4/27
        /// </summary>
        public string FCustID { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public decimal FQty { get; set; }
        /// <summary>
        /// 仓库内码
        /// </summary>
        public string FSCStockID { get; set; }
        /// <summary>
        /// 仓位内码
        /// </summary>
        public string FSCStockPlaceID { get; set; }

        /// <summary>
        /// 【库存)单位内码
        /// </summary>
        public string FUnitID { get; set; }
        /// <summary>
        /// 物料内码editby2016/4/27
        /// </summary>
        public string FItemID { get; set; }
    }


    /// <summary>
    /// 单据头信息
    /// </summary>
    public class HEAD
    {
        /// <summary>
        /// BillTypeID
        /// </summary>
        public string FBILLTYPEID { get; set; }
        /// <summary>
        /// 单据内码
        /// </summary>
        public string FINTERID { get; set; }
        /// <summary>
        /// 单据编号
        /// </summary>
        public string FBILLNO { get; set; }
        /// <summary>
        /// 单据日期
        /// </summary>
        public DateTime FDATE { get; set; }
        /// <summary>
        /// 单据类型（1:材料出库单；22:成品入库；10：其他入库等）
        /// </summary>
        public int FTYPEID { get; set; }
        /// <summary>
        /// 部门内码
        /// </summary>
        public string FDEPTID { get; set; }
        /// <summary>
        /// 部门编码
        /// </summary>
        public string FDEPTNUMBER { get; set; }
        /// <summary>
        /// 供应商内码
        /// </summary>
        public string FSUPPLYID { get; set; }
        /// <summary>
        /// 供应商编码
        /// </summary>
        public string FSUPPLYIDNUMBER { get; set; }
        /// <summary>
        /// 客户内码
        /// </summary>
        public string FCUSTID { get; set; }
        /// <summary>
        /// 客户编码
        /// </summary>
        public string FCUSTNUMBER { get; set; }
        /// <summary>
        /// 业务类型（标准采购入库：STD_PURCHASE 标准销售出库：STD_SALE 外购入库：PUR 委外加工入库：OEM 产品入库：MAKE 其他入 库：OTHER 材料出库：MATERIAL 产品领用：SEL_OUT 其他出库：QTTCK 调拨：TRANSFER）
        /// </summary>
        public string FTRANTYPE { get; set; }
        /// <summary>
        /// 源单类型ID
        /// </summary>
        public string FSRCFORMID { get; set; }
        /// <summary>
        /// 源单编码
        /// </summary>
        public string FSRCBILLNO { get; set; }
        /// <summary>
        /// 领料员
        /// </summary>
        public string FPICKERID { get; set; }

        /// <summary>
        /// 业务实体
        /// </summary>
        public string FCOMPANYID { get; set; }

        /// <summary>
        /// 销售组织
        /// </summary>
        public string FSALEORGID { get; set; }
        /// <summary>
        /// 库存组织
        /// </summary>
        public string FSTOCKORGID { get; set; }
        /// <summary>
        /// 调拨类型
        /// </summary>
        public string FTRANSFERTYPE { get; set; }
        /// <summary>
        /// 配置项目
        /// </summary>
        public string FYFXM { get; set; }
        /// <summary>
        /// 是否已同步金蝶K3
        /// </summary>
        public bool FISSYNTOERP { get; set; }
        /// <summary>
        /// 是否立即同步金蝶K3
        /// </summary>
        public bool FISNOWSYNERP { get; set; }
        /// <summary>
        /// 货主
        /// </summary>
        public string FOWNERID { get; set; }
        /// <summary>
        /// 货主类型
        /// </summary>
        public string FOWNERTYPEID { get; set; }
        /// <summary>
        /// 调出货主
        /// </summary>
        public string FINOWNERID { get; set; }
        /// <summary>
        /// 调出货主类型
        /// </summary>
        public string FINOWNERTYPEID { get; set; }

        /// <summary>
        /// 合同编号
        /// </summary>
        public string F_SALECONTRACTNO { get; set; } = "";

        /// <summary>
        /// 收货地址
        /// </summary>
        public string F_RECEIVEADDRESS { get; set; } = "";



    }
    /// <summary>
    /// 分组
    /// </summary>
    public class TargetGroup
    {
        /// <summary>
        /// 分录内码
        /// </summary>
        public int FENTRYID { get; set; }
        /// <summary>
        /// 物料内码
        /// </summary>
        public string FMATERIALID { get; set; }

        /// <summary>
        /// 物料代码
        /// </summary>
        public string FITEMNUMBER { get; set; }

        /// <summary>
        /// 批号
        /// </summary>
        public string FLOT { get; set; }

        /// <summary>
        /// 款式代码
        /// </summary>
        public string FAUXPROPID { get; set; }
        /// <summary>
        /// 生产日期
        /// </summary>
        public string FKFDATE { get; set; }

        /// <summary>
        /// 目标仓库
        /// </summary>
        public string FSTOCKID { get; set; }
        /// <summary>
        /// 目标仓位
        /// </summary>
        public string FSTOCKLOCID { get; set; }
        /// <summary>
        /// 生产类型
        /// </summary>
        public string FWWINTYPE { get; set; }

    }
    /// <summary>
    /// Check result for one barcode. FINBOX and FISBOX are bools here but ints on BarCodeMsg, while
    /// FBARTYPE and FSTOCKSTATUS are ints on both.
    /// </summary>
    public class BarcodeCheckInfo
    {
        public string FBARCODE { get; set; }

        public int FBARTYPE { get; set; }

        public bool FINBOX { get; set; }
        public bool FISBOX { get; set; }
        public int FBARCODESTATUS { get; set; }
        public int FSTOCKSTATUS { get; set; }
        public decimal FQTY { get; set; }
        public bool FDELETED { get; set; }
        public string FUNITID { get; set; }
        public string FBASEUNITID { get; set; }
        public string FMATERIALID { get; set; }

    }

    /// <summary>
    /// Adds the number of the sales bill being counted. Everything else, including barcodeList,
    /// comes from InputBarCode&lt;T&gt;.
    /// </summary>
    public class InputSalCheck<T> : InputBarCode<T>
    {

        /// <summary>
        /// 要盘点的销售单单号
        /// </summary>
        public string FBILLNO { get; set; }
    }
}
