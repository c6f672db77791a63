using System;
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// Header of a simple stock-count plan. FBARCODE has no initialiser, so it is null until the
    /// sender supplies a list. FLOSEDATE is nullable and stays null when no cut-off date is sent.
    /// </summary>
    public class STKStockSchemeHead
    {

        /// <summary>
        /// 简单盘点方案内码
        /// </summary>
        public string FINTERID { get; set; }

        /// <summary>
        /// 简单盘点方案编码
        /// </summary>
        public string FBILLNO { get; set; }

        /// <summary>
        /// 简单盘点方案名称
        /// </summary>
        public string FNAME { get; set; }


        /// <summary>
        /// 物料条码
        /// </summary>
        public List<string> FBARCODE { get; set; }

        /// <summary>
        /// 要盘点的仓库内码
        /// </summary>
        public string FSTOCKID { get; set; }
        /// <summary>
        /// Warehouse code for FSTOCKID. The entry class below uses the same name for the warehouse
        /// code.
        /// </summary>
        public string FSTOCKNUMBER { get; set; }


        public string FSTOCKNAME { get; set; }

        /// <summary>
        /// 起始仓库内码
        /// </summary>
        public string FSTOCKIDTO { get; set; }
        /// <summary>
        /// The id ends in IDTO, while the code and name read STOCKTO. Binders match on the exact
        /// member name, so keep each spelling as it is.
        /// </summary>
        public string FSTOCKTONUMBER { get; set; }



        /// <summary>
        /// 起始仓库名称
        /// </summary>
        public string FSTOCKTONAME { get; set; }


        /// <summary>
        /// 截止日期
        /// </summary>
        public DateTime? FLOSEDATE { get; set; }
    }

    /// <summary>
    /// One plan line. The decimal quantities default to 0, so a line sent without a quantity reads
    /// as zero rather than missing. FKFDATE is a string and is not parsed here.
    /// </summary>
    public class STKStockSchemeEntry
    {


        /// <summary>
        /// 物料内码
        /// </summary>
        public string FMATERIALID { get; set; }

        /// <summary>
        /// 物料代码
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
        /// 仓库内码
        /// </summary>
        public string FSTOCKID { get; set; }

        /// <summary>
        /// 仓库代码
        /// </summary>
        public string FSTOCKNUMBER { get; set; }

        /// <summary>
        /// 仓库名称
        /// </summary>
        public string FSTOCKNAME { get; set; }

        /// <summary>
        /// 仓位
        /// </summary>
        public string FSTOCKLOCID { get; set; }
        public string FSTOCKLOCNAME { get; set; }
        public string FSTOCKORGID { get; set; }
        public string FSTOCKORGNAME { get; set; }


        /// <summary>
        /// 保管者类别
        /// </summary>
        public string FKEEPERTYPEID { get; set; }

        /// <summary>
        /// 保管者
        /// </summary>
        public string FKEEPERID { get; set; }

        /// <summary>
        /// 货主类型
        /// </summary>
        public string FOWNERTYPEID { get; set; }

        /// <summary>
        /// 货主
        /// </summary>
        public string FOWNERID { get; set; }


        /// <summary>
        /// 辅助属性内码
        /// </summary>
        public string FAUXPROPID { get; set; }

        /// <summary>
        /// 辅助属性
        /// </summary>
        public string FAUXPROPNAME { get; set; }

        /// <summary>
        /// 库存状态
        /// </summary>
        public string FSTOCKSTATUSID { get; set; }
        public string FSTOCKSTATUSNAME { get; set; }


        /// <summary>
        /// BOM内码
        /// </summary>
        public string FBOMID { get; set; }

        /// <summary>
        /// 业务关联子项
        /// </summary>
        public string FMTONO { get; set; }

        /// <summary>
        /// 计量单位内码
        /// </summary>
        public string FBASEUNITID { get; set; }
        public string FBASEUNITNUMBER { get; set; }
        public string FBASEUNITNAME { get; set; }

        /// <summary>
        /// 基本单位数量
        /// </summary>
        public decimal FBASEUNITQTY { get; set; }

        /// <summary>
        /// 计量单位内码
        /// </summary>
        public string FSTOCKUNITID { get; set; }
        public string FSTOCKUNITNUMBER { get; set; }
        public string FSTOCKUNITNAME { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public decimal FQTY { get; set; }


        /// <summary>
        /// 生产日期
        /// </summary>
        public string FKFDATE { get; set; }

        /// <summary>
        /// 批号
        /// </summary>
        public string FLOT { get; set; }


        /// <summary>
        /// 总汇数量
        /// </summary>
        public decimal FSUMQTY { get; set; }




    }

    public class QuerySourceInvPrgReturnDto
    {
        public QuerySourceInvPrgReturnDto()
        {
            // Starts empty so entries can be added or enumerated at once. HeadInfo has no default
            // and stays null until set.
            this.OnBillEntryInfo = new List<STKStockSchemeEntry>();
        }
        public STKStockSchemeHead HeadInfo { get; set; }
        public List<STKStockSchemeEntry> OnBillEntryInfo { get; set; }
    }



}
