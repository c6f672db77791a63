using System.Collections.Generic;


namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.Model
{
    /// <summary>
    /// Request for a stocktaking scheme: the source bill number, the organisation and the barcodes
    /// scanned so far. barcodeList has no initializer, so it is null when the request leaves it out
    /// and must be checked before iterating.
    /// </summary>
    public class GetWIPSchemeFrom
    {
        /// <summary>
        /// 单据编号
        /// </summary>
        public string sourceBillNO { get; set; }
        /// <summary>
        /// 组织ID
        /// </summary>
        public string orgID { get; set; }
        /// <summary>
        /// 条码列表
        /// </summary>
        public List<WIPCodeInfo> barcodeList { get; set; }
    }
    /// <summary>
    /// Scheme header plus its inventory rows. FSTATUS is a plain int and FISCHECK a bool, and no
    /// values are checked here. WIPINVENTORYENTRY has no initializer, so a scheme without rows may
    /// carry null rather than an empty list. The rows use T_SFC_WIPINVENTORYENTRY, whose quantity
    /// is FACCOUNTQTY. The scanned barcode model WIPCodeInfo instead holds both FQTY and
    /// FADJUSTQTY, so copying between the two needs explicit field mapping.
    /// </summary>
    public class GetWIPSchemeTo
    {
        // 方案行号
        public string FINTERID { get; set; }
        // 方案编号
        public string FPLANNO { get; set; }
        // 方案名称
        public string FPLANNAME { get; set; }
        // 单据状态
        public int FSTATUS { get; set; }
        // 默认盘点仓库ID
        public string FSTOCKID { get; set; }
        // 默认盘点仓库编号
        public string FSTOCKNUMBER { get; set; }
        // 默认盘点仓库名称
        public string FSTOCKNAME { get; set; }
        // 检查条码使用负责人
        public bool FISCHECK { get; set; }
        // 物料信息
        public List<T_SFC_WIPINVENTORYENTRY> WIPINVENTORYENTRY { get; set; }
    }
    #region  模板类
    /// <summary>
    /// 扫描条码
    /// </summary>
    public class T_SFC_WIPINVENTORYENTRY
    {
        /// <summary>
        /// 条码
        /// </summary>
        public string FBARCODE { get; set; }
        /// <summary>
        /// 物料内码
        /// </summary>
        public string FMATERIALID { get; set; }
        /// <summary>
        /// 物料编码
        /// </summary>
        public string FMATERIALNUMBER { get; set; }
        /// <summary>
        /// 物料名称
        /// </summary>
        public string FMATERIALNAME { get; set; }
        /// <summary>
        /// 规格型号
        /// </summary>
        public string FSPECIFICATION { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public decimal FACCOUNTQTY { get; set; }
        /// <summary>
        /// 单位内码
        /// </summary>
        public string FUNITID { get; set; }
        /// <summary>
        /// 单位名称
        /// </summary>
        public string FUNITNAME { get; set; }
        /// <summary>
        /// 辅助属性内码
        /// </summary>
        public string FAUXPROPID { get; set; }
        /// <summary>
        /// 辅助属性名称
        /// </summary>
        public string FAUXPROPNAME { get; set; }
        /// <summary>
        /// 批次
        /// </summary>
        public string FLOT { get; set; }
        /// <summary>
        /// 仓库ID
        /// </summary>
        public string FSTOCKID { get; set; }
        /// <summary>
        /// 仓库名称
        /// </summary>
        public string FSTOCKNAME { get; set; }
        /// <summary>
        /// 仓库库位ID
        /// </summary>
        public string FSTOCKLOCID { get; set; }
        /// <summary>
        /// 仓库库位
        /// </summary>
        public string FSTOCKLOCNAME { get; set; }
        /// <summary>
        /// 工单号
        /// </summary>
        public string FICMOBILLNO { get; set; }
        /// <summary>
        /// 流转卡
        /// </summary>
        public string FFLOWCARDBILLNO { get; set; }
        /// <summary>
        /// 工序编码
        /// </summary>
        public string FPROCESSNUMBER { get; set; }
        /// <summary>
        /// 工序名称
        /// </summary>
        public string FPROCESSNAME { get; set; }
        /// <summary>
        /// 下序编码
        /// </summary>
        public string FNEXTPROCESSNUMBER { get; set; }
        /// <summary>
        /// 下序名称
        /// </summary>
        public string FNEXTPROCESSNAME { get; set; }
        /// <summary>
        /// 设备编码
        /// </summary>
        public string FRESOURCENUMBER { get; set; }
        /// <summary>
        /// 设备名称
        /// </summary>
        public string FRESOURCENAME { get; set; }
    }
    /// <summary>
    /// 实盘之前扫描的条码信息全部要返回前台
    /// </summary>
    public class WIPCodeInfo
    {
        /// <summary>
        /// 条码
        /// </summary>
        public string FBARCODE { get; set; }
        /// <summary>
        /// 物料内码
        /// </summary>
        public string FMATERIALID { get; set; }
        /// <summary>
        /// 物料编码
        /// </summary>
        public string FMATERIALNUMBER { get; set; }
        /// <summary>
        /// 物料名称
        /// </summary>
        public string FMATERIALNAME { get; set; }
        /// <summary>
        /// 规格型号
        /// </summary>
        public string FSPECIFICATION { get; set; }
        /// <summary>
        /// 实盘数量
        /// </summary>
        public decimal FQTY { get; set; }
        /// <summary>
        /// 账存数
        /// </summary>
        public decimal FADJUSTQTY { get; set; }
        /// <summary>
        /// 单位内码
        /// </summary>
        public string FUNITID { get; set; }
        /// <summary>
        /// 单位名称
        /// </summary>
        public string FUNITNAME { get; set; }
        /// <summary>
        /// 辅助属性内码
        /// </summary>
        public string FAUXPROPID { get; set; }
        /// <summary>
        /// 辅助属性名称
        /// </summary>
        public string FAUXPROPNAME { get; set; }
        /// <summary>
        /// 批次
        /// </summary>
        public string FLOT { get; set; }
        /// <summary>
        /// 仓库ID
        /// </summary>
        public string FSTOCKID { get; set; }
        /// <summary>
        /// 仓库编码
        /// </summary>
        public string FSTOCKNUMBER { get; set; }
        /// <summary>
        /// 仓库名称
        /// </summary>
        public string FSTOCKNAME { get; set; }
        /// <summary>
        /// 是否要求库位管理
        /// </summary>
        public bool FISOPENLOCATION { get; set; }
        /// <summary>
        /// 仓库库位ID
        /// </summary>
        public string FSTOCKLOCID { get; set; }
        /// <summary>
        /// 仓库库位编号
        /// </summary>
        public string FSTOCKLOCNUMBER { get; set; }
        /// <summary>
        /// 仓库库位名称
        /// </summary>
        public string FSTOCKLOCNAME { get; set; }
        /// <summary>
        /// 仓库库位
        /// </summary>
        public string FLOCATION { get; set; }
        /// <summary>
        /// 工单号
        /// </summary>
        public string FICMOBILLNO { get; set; }
        /// <summary>
        /// 流转卡
        /// </summary>
        public string FFLOWCARDBILLNO { get; set; }
        /// <summary>
        /// 工序编码
        /// </summary>
        public string FPROCESSNUMBER { get; set; }
        /// <summary>
        /// 工序名称
        /// </summary>
        public string FPROCESSNAME { get; set; }
        /// <summary>
        /// 货币内码
        /// </summary>
        public string FCURRCODE { get; set; }
        /// <summary>
        /// 下序编码
        /// </summary>
        public string FNEXTPROCESSNUMBER { get; set; }
        /// <summary>
        /// 下序名称
        /// </summary>
        public string FNEXTPROCESSNAME { get; set; }
        /// <summary>
        /// 下序条码
        /// </summary>
        public string FNEXTCODE { get; set; }
        /// <summary>
        /// 设备编码
        /// </summary>
        public string FRESOURCENUMBER { get; set; }
        /// <summary>
        /// 设备名称
        /// </summary>
        public string FRESOURCENAME { get; set; }
    }


    #endregion
}
