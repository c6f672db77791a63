namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 源单信息
    /// </summary>
    public class SOURCEBILLINFO
    {
        /// <summary>
        /// 单据类型内码
        /// </summary>
        public string FBILLTYPEID { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string FNOTE { get; set; }
        #region//上游单据            
        /// <summary>
        /// 完工入库单ID,参考：596df4edb8cdd2
        /// </summary>
        public string FSRCID { get; set; }
        /// <summary>
        /// 完工入库单编号
        /// </summary>
        public string FSRCBILLNO { get; set; }
        /// <summary>
        /// 完工入库单行号
        /// </summary>
        public int FSRCENTRYID { get; set; }
        /// <summary>
        /// 源单内码
        /// </summary>
        public string FSRCDETAILID { get; set; }

        /// <summary>
        /// 生产任务单ID
        /// </summary>
        public string FMOID { get; set; }
        /// <summary>
        /// 生产任务单编号
        /// </summary>
        public string FMOBILLNO { get; set; }
        /// <summary>
        /// 生产任务单行号
        /// </summary>
        public int FMOENTRYID { get; set; }
        /// <summary>
        /// 生产任务单行内码
        /// </summary>
        public string FMODETIALID { get; set; }
        /// <summary>
        /// 开工日期
        /// </summary>
        public string FCONVEYDATE { get; set; }

        /// <summary>
        /// 需求组织类型
        /// </summary>
        public int FORDERTYPEID { get; set; }
        /// <summary>
        /// 需求订单内码
        /// </summary>
        public string FORDERINTERID { get; set; }
        /// <summary>
        /// 需求订单编号
        /// </summary>
        public string FORDERBILLNO { get; set; }
        /// <summary>
        /// 需求订单行号
        /// </summary>
        public int FORDERENTRYID { get; set; }
        /// <summary>
        /// 需求订单行内码
        /// </summary>
        public string FORDERDETAILID { get; set; }
        /// <summary>
        /// 采购订单编号
        /// </summary>
        public string FPOORDERBILLNO { get; set; }
        /// <summary>
        /// 生产用料表ID
        /// </summary>
        public string FPPBOMID { get; set; }
        /// <summary>
        /// 生产用料表编码
        /// </summary>
        public string FPPBOMBILLNO { get; set; }
        /// <summary>
        /// 生产用料表行号
        /// </summary>
        public int FPPBOMENTRYID { get; set; }
        /// <summary>
        /// 生产用料表行内码
        /// </summary>
        public string FPPBOMDETAILID { get; set; }


        /// <summary>
        /// 物料清单
        /// </summary>
        public string FBOMID { get; set; }

        /// <summary>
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


        #endregion
        #region//物料相关            
        /// <summary>
        /// 数量
        /// </summary>
        public decimal FAUXQTY { get; set; }


        /// <summary>
        /// 收发比例
        /// </summary>
        public decimal FRELATIONQTY { get; set; }

        /// <summary>
        /// 剩余数量
        /// </summary>
        public decimal FREMINANQTY { get; set; }

        /// <summary>
        /// 基本单位剩余数量
        /// </summary>
        public decimal FBASEREMINANQTY { get; set; }

        /// <summary>
        /// 检查入库在途余额
        /// </summary>
        public bool FCHECKINCOMING { get; set; }
        /// <summary>
        /// 物料批次号
        /// </summary>
        public string FLOT { get; set; }
        /// <summary>
        /// 款式代码
        /// </summary>
        public string FAUXPROPID { get; set; }

        /// <summary>
        /// Display name for the auxiliary property whose id is FAUXPROPID. Nothing in this class
        /// keeps the two in step, so whoever fills one fills the other. The quantities above are
        /// decimals defaulting to 0: FREMINANQTY is the remaining quantity and FBASEREMINANQTY the
        /// base-unit remainder. No conversion between them happens here, so they agree only as far
        /// as the sender makes them. FCHECKINCOMING, FISKFPERIOD and FKFPERIOD read false or 0 when
        /// absent. FKFDATE and FCONVEYDATE are strings and are never parsed in this class.
        /// </summary>
        public string FAUXPROPNAME { get; set; }

        /// <summary>
        /// 是否使用生产日期
        /// </summary>
        public bool FISKFPERIOD { get; set; }

        /// <summary>
        /// 保质期
        /// </summary>
        public int FKFPERIOD { get; set; }
        /// <summary>
        /// 生产日期
        /// </summary>
        public string FKFDATE { get; set; }

        /// <summary>
        /// 产品物料编码
        /// </summary>
        public string FPRODUCTNUMBER { get; set; }

        /// <summary>
        /// 产品物料名称
        /// </summary>
        public string FPRODUCTNAME { get; set; }
        /// <summary>
        /// 产品物料规格
        /// </summary>
        public string FPRODUCTSPEC { get; set; }
        /// <summary>
        /// 物料内码
        /// </summary>
        public string FMATERIALID { get; set; }
        /// <summary>
        /// 主物料内码
        /// </summary>
        public string FMASTERID { get; set; }
        /// <summary>
        /// 物料代码
        /// </summary>
        public string FITEMNUMBER { get; set; }
        /// <summary>
        /// 物料型号
        /// </summary>
        public string FITEMNAME { get; set; }
        /// <summary>
        /// 规格型号
        /// </summary>
        public string FSPECIFICATION { get; set; }
        /// <summary>
        /// 库存计量单位ID
        /// </summary>
        public string FUNITID { get; set; }
        /// <summary>
        /// 基本计量单位ID
        /// </summary>
        public string FBASEUNITID { get; set; }
        /// <summary>
        /// 基本单位代码
        /// </summary>
        public string FUNITNUMBER { get; set; }

        /// <summary>
        /// 基本单位名称
        /// </summary>
        public string FUNITNAME { get; set; }
        /// <summary>
        /// 货主类型内码
        /// </summary>
        public string FOWNERTYPEID { get; set; }

        /// <summary>
        /// 货主编码
        /// </summary>
        public string FOWNERNO { get; set; }

        /// <summary>
        /// 货主名称
        /// </summary>
        public string FOWNERNAME { get; set; }

        #endregion
        #region//供应商相关            
        /// <summary>
        /// 供应商内码
        /// </summary>
        public string FSUPPLYID { get; set; }

        /// <summary>
        /// 供应商编码
        /// </summary>
        public string FSUPPLYNUMBER { get; set; }

        /// <summary>
        /// 供应商名称
        /// </summary>
        public string FSUPPLYNAME { get; set; }


        #endregion
        #region//仓库相关            
        /// <summary>
        /// 部门内码
        /// </summary>
        public string FDEPTID { get; set; }

        /// <summary>
        /// 部门编码
        /// </summary>
        public string FDEPTNUMBER { get; set; }

        /// <summary>
        /// 部门名称
        /// </summary>
        public string FDEPTNAME { get; set; }

        /// <summary>
        /// 客户内码
        /// </summary>
        public string FCUSTID { get; set; }
        /// <summary>
        /// 客户编码
        /// </summary>
        public string FCUSTNUMBER { get; set; }
        /// <summary>
        /// 客户名称
        /// </summary>
        public string FCUSTNAME { get; set; }


        /// <summary>
        /// 仓库内码
        /// </summary>
        public string FSTOCKID { get; set; }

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
        /// 组织
        /// </summary>
        public string FCOMPANYID { get; set; }

        /// <summary>
        /// 单据状态
        /// </summary>
        public int FBSTATUS { get; set; }


        /// <summary>
        /// 配置项目
        /// </summary>
        public string FPAZEYFXM { get; set; }


        /// <summary>
        /// 领料员
        /// </summary>
        public string FPICKERID { get; set; }


        /// <summary>
        /// 需求组织
        /// </summary>
        public string FSETTLEID { get; set; }
        /// <summary>
        /// 销售组织
        /// </summary>
        public string FCHARGEID { get; set; }

        /// <summary>
        /// 库存组织
        /// </summary>
        public string FSTOCKORGID { get; set; } = "";
        /// <summary>
        /// Defaults to an empty string like FSTOCKORGID above, so both organisation ids read as ""
        /// rather than null when the source bill leaves them out. The members after it mix their
        /// defaults. FTRANSTYPE starts at 0, while the contract number, the sales and demand
        /// organisations and the address have no initialiser and stay null. FACTRECEIVEQTY and
        /// FHISQTY hold quantities as strings, unlike the decimal remainders, so they must be
        /// parsed before any sum or comparison.
        /// </summary>
        public string FSTOCKORGINID { get; set; } = "";

        /// <summary>
        /// 单据类型
        /// </summary>
        public int FTRANSTYPE { get; set; } = 0;



        /// <summary>
        /// 合同编号
        /// </summary>
        public string F_SALECONTRACTNO { get; set; }
        /// <summary>
        /// 销售组织
        /// </summary>
        public string FSALEORGID { get; set; }

        /// <summary>
        /// 需求组织
        /// </summary>
        public string FDEMANDORGID { get; set; }

        /// <summary>
        /// 实际出库
        /// </summary>
        public string FACTRECEIVEQTY { get; set; }

        /// <summary>
        /// 预发布量
        /// </summary>
        public string FHISQTY { get; set; }

        /// <summary>
        /// 收货地址
        /// </summary>
        public string F_RECEIVEADDRESS { get; set; }



        #endregion
    }
}
