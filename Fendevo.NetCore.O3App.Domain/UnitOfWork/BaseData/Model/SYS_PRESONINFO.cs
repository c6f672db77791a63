namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using System;
    using Fendevo.NetCore.O3App.Domain.Interface;

    /// <summary>
    /// SYS_PRESONINFO
    /// </summary>
    public class SYS_PRESONINFO : BaseEntity
    {
        /// <summary>
        /// 事项编号
        /// </summary>
        public string FNUMBER { get; set; }

        /// <summary>
        /// 事项标题
        /// </summary>
        public string FNAME { get; set; }

        /// <summary>
        /// 事项内容
        /// </summary>
        public string FCONTENT { get; set; }

        /// <summary>
        /// 事项状态
        /// </summary>
        public string FINFOSTATUS { get; set; }

        /// <summary>
        /// 接收人
        /// </summary>
        public string FRECEIVER { get; set; }

        /// <summary>
        /// 单据内码
        /// </summary>
        public string FINTERID { get; set; }

        /// <summary>
        /// FGROUPID
        /// </summary>
        public string FGROUPID { get; set; }

        /// <summary>
        /// FSTATUS
        /// </summary>
        public int FSTATUS { get; set; }

        /// <summary>
        /// 作废标志
        /// </summary>
        public bool FDELETED { get; set; }

        /// <summary>
        /// 账套内码
        /// </summary>
        public string FCOMPANYID { get; set; }

        /// <summary>
        /// 创建日期
        /// </summary>
        public DateTime? C_YMD { get; set; }

        /// <summary>
        /// 创建人
        /// </summary>
        public string C_USER { get; set; }

        /// <summary>
        /// 最后修改日期
        /// </summary>
        public DateTime? M_YMD { get; set; }

        /// <summary>
        /// 最后修改人
        /// </summary>
        public string M_USER { get; set; }

        /// <summary>
        /// UID
        /// </summary>
        public string UID { get; set; }

    }
}
