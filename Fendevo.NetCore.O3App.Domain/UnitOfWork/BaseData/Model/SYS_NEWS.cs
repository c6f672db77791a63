namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using System;
    using Fendevo.NetCore.O3App.Domain.Interface;

    /// <summary>
    /// 用户通知单
    /// </summary>
    public class SYS_NEWS : BaseEntity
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
        /// 公告正文
        /// </summary>
        public string FCONTENT { get; set; }

        /// <summary>
        /// Same flag as in SYS_ENANNOU, where it marks a notice open to all users. It is false by
        /// default, so a notice is not public unless this is set.
        /// </summary>
        public bool FISOUTALL { get; set; }

        /// <summary>
        /// 所有用户必看
        /// </summary>
        public bool FISINALL { get; set; }

        /// <summary>
        /// FSTATUS
        /// </summary>
        public int FSTATUS { get; set; }

        /// <summary>
        /// 确认日期
        /// </summary>
        public DateTime? FCHECKDATE { get; set; }

        /// <summary>
        /// 发布日期
        /// </summary>
        public DateTime? C_YMD { get; set; }

    }
}
