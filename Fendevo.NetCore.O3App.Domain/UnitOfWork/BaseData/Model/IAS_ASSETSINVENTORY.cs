namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using System;
    using Fendevo.NetCore.O3App.Domain.Interface;

    /// <summary>
    /// 资产盘点单
    /// </summary>
    public class IAS_ASSETSINVENTORY : BaseEntity
    {      
        /// <summary>
        /// 单据编号
        /// </summary>
        public string FBILLNO { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public string FNAME { get; set; }

        /// <summary>
        /// 日期
        /// </summary>
        public DateTime? FDATE { get; set; }

        /// <summary>
        /// 盘点计划
        /// </summary>
        public decimal FNOTE { get; set; }

        /// <summary>
        /// 进度
        /// </summary>
        public int FSTATUS { get; set; }


        /// <summary>
        /// 确认日期
        /// </summary>
        public DateTime? FCHECKDATE { get; set; }

    }
}
