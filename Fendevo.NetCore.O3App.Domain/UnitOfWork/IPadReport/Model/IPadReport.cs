using System;


namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model {
    #region  条码SN基础模
    /// <summary>
    /// 条码单主表
    /// </summary>
    public class BarcodeSN {
        /// <summary>
        /// The public parameterless constructor lets Newtonsoft.Json and object mappers create
        /// instances. FTYPEID, FSOURCETRANTYPE, FISREPORTED and FQUALITYSTATUS are plain ints
        /// holding the codes listed on each, and nothing here rejects other values. FWIPSTATUS is
        /// also an int, so the listed codes "00", "01" and "02" arrive as 0, 1 and 2.
        /// </summary>
        public BarcodeSN() { }

        #region from_ref_generate_models
        /// <summary>
        /// 序列码
        /// </summary>
        public string FSNCODE { get; set; }
        /// <summary>
        /// 条码
        /// </summary>
        public string FBARCODE { get; set; }
        /// <summary>
        /// 0=序列码,1=箱码,2=栈板码,3=流转卡编码
        /// </summary>
        public int FTYPEID { get; set; }
        /// <summary>
        /// 源单类型：0=工票,1=合格品报工单,2=入库通知单,3=出货通知单
        /// </summary>
        public int FSOURCETRANTYPE { get; set; }
        /// <summary>
        /// 源单FID
        /// </summary>
        public string FSOURCEINTERID { get; set; }
        /// <summary>
        /// 源单主键
        /// </summary>
        public string FSOURCEDETAILID { get; set; }
        /// <summary>
        /// 生产任务单号
        /// </summary>
        public string FMOBILLNO { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public decimal FQTY { get; set; }
        /// <summary>
        /// 本工序
        /// </summary>
        public string FCURPROCESSID { get; set; }
        /// <summary>
        /// 下工序
        /// </summary>
        public string FNEXTPROCESSID { get; set; }
        /// <summary>
        /// 物料ID
        /// </summary>
        public string FMATERIALID { get; set; }
        /// <summary>
        /// 批号
        /// </summary>
        public string FBATCHNO { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public string FUNITID { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string FNOTE { get; set; }
        /// <summary>
        /// 是否上报：0=未上报,2=完全上报
        /// </summary>
        public int FISREPORTED { get; set; }
        /// <summary>
        /// 单据状态
        /// </summary>
        public int FSNSTATUS { get; set; }
        /// <summary>
        /// 质检状态：0=待报检,1=待质检,2=质检完成
        /// </summary>
        public int FQUALITYSTATUS { get; set; }
        /// <summary>
        /// 关联报工单单据主键
        /// </summary>
        public string FREPORTDETAILID { get; set; }
        /// <summary>
        /// 关联报废单单据主表
        /// </summary>
        public string FBADREPORTDETAILID { get; set; }
        /// <summary>
        /// 是否已消耗
        /// </summary>
        public int FISDEPLETE { get; set; }
        /// <summary>
        /// 是否被检查过条码
        /// </summary>
        public int FISCHECK { get; set; }
        /// <summary>
        /// 传递过来的单据分录的GUID
        /// </summary>
        public string FCJGUID { get; set; }
        // 在制品状态(00-进行中 01-转交接班 02-已交接班)
        public int FWIPSTATUS { get; set; }
        // 设备
        public string FRESOURCEID { get; set; }
        // 仓库
        public string FSTOCKID { get; set; }
        // 库位
        public string FSTOCKLOCID { get; set; }
        /// <summary>
        /// The record fields from here on are shared one for one with BarcodeWIP, so a change to
        /// one block should be matched in the other.
        /// </summary>
        public string FINTERID { get; set; }
        public string FGROUPID { get; set; }
        /// <summary>
        /// FSTATUS is kept separately from FSNSTATUS, and neither is derived from the other here.
        /// </summary>
        public int FSTATUS { get; set; }
        public bool FDELETED { get; set; }
        public string FCOMPANYID { get; set; }
        /// <summary>
        /// Creation and modification stamps are nullable and stay null until written.
        /// </summary>
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
        public DateTime? M_YMD { get; set; }
        public string M_USER { get; set; }
        public string UID { get; set; }
        #endregion
    }
    /// <summary>
    /// Work-in-progress barcode record. Unlike the nullable dates elsewhere, FDATE is a plain
    /// DateTime, so an unset date becomes DateTime.MinValue. Process codes appear both as ids and
    /// as numbers (FCODE and FNEXTCODE), and the two pairs are filled independently.
    /// </summary>
    public class BarcodeWIP {
        /// <summary>
        /// Same parameterless constructor as BarcodeSN, for serializers and mappers.
        /// </summary>
        public BarcodeWIP() { }

        #region from_ref_generate_models
        /// <summary>
        /// 工单条码/合格品生成单条码/废品单条码
        /// </summary>
        public string FWIPCODE { get; set; }
        /// <summary>
        /// 用于标识此单是否被创建为生产任务单
        /// </summary>
        public int FBARSTATUS { get; set; }
        /// <summary>
        /// 用于标识条码来自合格品生成单/废品单
        /// </summary>
        public string FREPORTNO { get; set; }
        /// <summary>
        /// 生成日期
        /// </summary>
        public DateTime FDATE { get; set; }
        /// <summary>
        /// 流转卡
        /// </summary>
        public string FFLOWCARDID { get; set; }
        /// <summary>
        /// FFLOWCARDID对应关联的表单内码
        /// </summary>
        public string FFLOWCARDDETAILID { get; set; }
        /// <summary>
        /// 条码类型（工票，领料单，入库单，出库单，销售单）
        /// </summary>
        public string FBARTYPE { get; set; }
        /// <summary>
        /// 生产任务单内码
        /// </summary>
        public string FMOID { get; set; }
        /// <summary>
        /// 生产任务单编号
        /// </summary>
        public string FMOBILLNO { get; set; }
        /// <summary>
        /// 关联生产任务单分录内码
        /// </summary>
        public string FMODETAILID { get; set; }
        /// <summary>
        /// 生产任务单分录行号
        /// </summary>
        public int FMOENTRYID { get; set; }
        /// <summary>
        /// 条码对应的数量
        /// </summary>
        public decimal FQTY { get; set; }
        /// <summary>
        /// 不合格品数量
        /// </summary>
        public decimal FBADQTY { get; set; }
        /// <summary>
        /// 员工内码
        /// </summary>
        public string FEMPID { get; set; }
        /// <summary>
        /// 本工序
        /// </summary>
        public string FPROCESSID { get; set; }
        /// <summary>
        /// 本工序编号
        /// </summary>
        public string FCODE { get; set; }
        /// <summary>
        /// 下工序
        /// </summary>
        public string FNEXTPROCESSID { get; set; }
        /// <summary>
        /// 下工序编码
        /// </summary>
        public string FNEXTCODE { get; set; }
        /// <summary>
        /// 物料ID
        /// </summary>
        public string FMATERIALID { get; set; }
        /// <summary>
        /// 物料批次号
        /// </summary>
        public string FBATCHNO { get; set; }
        /// <summary>
        /// 物料对应的单位
        /// </summary>
        public string FUNITID { get; set; }
        /// <summary>
        /// 报工类型
        /// </summary>
        public string FQSTYPE { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string FNOTE { get; set; }
        /// <summary>
        /// 单据是否上报
        /// </summary>
        public int FISREPORTED { get; set; }
        /// <summary>
        /// 在制品状态
        /// </summary>
        public int FWIPSTATUS { get; set; }
        /// <summary>
        /// 质检状态
        /// </summary>
        public int FQUALITYSTATUS { get; set; }
        /// <summary>
        /// 关联报工单单据主键
        /// </summary>
        public string FREPORTDETAILID { get; set; }
        /// <summary>
        /// 关联报废单单据主表
        /// </summary>
        public string FBADREPORTDETAILID { get; set; }
        /// <summary>
        /// 是否已消耗
        /// </summary>
        public int FISDEPLETE { get; set; }
        /// <summary>
        /// 是否被检查过条码
        /// </summary>
        public int FISCHECK { get; set; }
        /// <summary>
        /// 传递过来的单据分录的GUID
        /// </summary>
        public string FCJGUID { get; set; }
        // 设备
        public string FRESOURCEID { get; set; }
        // 仓库
        public string FSTOCKID { get; set; }
        // 库位
        public string FSTOCKLOCID { get; set; }
        /// <summary>
        /// Shared record block, identical to the one in BarcodeSN.
        /// </summary>
        public string FINTERID { get; set; }
        public string FGROUPID { get; set; }
        public int FSTATUS { get; set; }
        public bool FDELETED { get; set; }
        public string FCOMPANYID { get; set; }
        public DateTime? C_YMD { get; set; }
        public string C_USER { get; set; }
        public DateTime? M_YMD { get; set; }
        public string M_USER { get; set; }
        public string UID { get; set; }


        #endregion
    }
    /// <summary>
    /// 条码基础信息(可缓存)
    /// </summary>
    public class Basic {
        /// <summary>
        /// 条码单主表
        /// </summary>
        public string FID { get; set; }
        /// <summary>
        /// 基础编号
        /// </summary>
        public string FNO { get; set; }
        /// <summary>
        /// 基础名称
        /// </summary>
        public string FNAME { get; set; }
        /// <summary>
        /// 关联工序编号
        /// </summary>
        public string FPROCESSNO { get; set; }
        /// <summary>
        /// 关联PHONE主键
        /// </summary>
        public string FPHONEID { get; set; }
        /// <summary>
        /// 组织ID
        /// </summary>
        public string FCOMPANYID { get; set; }
        /// <summary>
        /// 时间
        /// </summary>
        public DateTime FTIME { get; set; }
    }
    /// <summary>
    /// A reduced form of Basic holding only id, number, name and company, without process, phone
    /// link or time.
    /// </summary>
    public class SourceBasic {
        /// <summary>
        /// 条码单主表
        /// </summary>
        public string FID { get; set; }
        /// <summary>
        /// 基础编号
        /// </summary>
        public string FNO { get; set; }
        /// <summary>
        /// 基础名称
        /// </summary>
        public string FNAME { get; set; }
        /// <summary>
        /// 维度Id
        /// </summary>
        public string FCOMPANYID { get; set; }
    }

    /// <summary>
    /// Shift state of one employee. FGZ is a code and FGZName its text, while FIsWork is a separate
    /// flag with no tie to FGZ enforced here. Both times are nullable, so a missing start or end
    /// stays null.
    /// </summary>
    public class Employee {
        /// <summary>
        /// 员工内码
        /// </summary>
        public string FEmpID { get; set; }
        /// <summary>
        /// 员工编号
        /// </summary>
        public string FEmpNumber { get; set; }
        /// <summary>
        /// 员工姓名
        /// </summary>
        public string FEmpName { get; set; }
        /// <summary>
        /// 关联组别
        /// </summary>
        public string FDutyID { get; set; }
        /// <summary>
        /// 上班状态
        /// </summary>
        public string FGZ { get; set; }
        /// <summary>
        /// 上班状态描述
        /// </summary>
        public string FGZName { get; set; }
        /// <summary>
        /// 是否正在工作状态
        /// </summary>
        public bool FIsWork { get; set; }
        /// <summary>
        /// 上班时间
        /// </summary>
        public DateTime? FStartTime { get; set; }
        /// <summary>
        /// 工作结束
        /// </summary>
        public DateTime? FEndTime { get; set; }
    }
    /// <summary>
    /// Trimmed employee record holding only identity and start time. FStartTime is nullable, as it
    /// is in Employee.
    /// </summary>
    public class EmpDuty {
        /// <summary>
        /// 员工内码
        /// </summary>
        public string FEmpID { get; set; }
        /// <summary>
        /// 员工编号
        /// </summary>
        public string FEmpNumber { get; set; }
        /// <summary>
        /// 员工姓名
        /// </summary>
        public string FEmpName { get; set; }
        /// <summary>
        /// 工作开始时间
        /// </summary>
        public DateTime? FStartTime { get; set; }
    }
    /// <summary>
    /// 首件检查参数: Resource：工序id
    /// </summary>
    public class GetFirstInspection {

        /// <summary>
        /// 工序ID
        /// </summary>
        public string Resource { get; set; }

        /// <summary>
        /// 当前索引页
        /// </summary>
        public string Page { get; set; }

        /// <summary>
        /// 每页数据量
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// 单据状态
        /// </summary>
        public string Status { get; set; }

    }
    #endregion
}
