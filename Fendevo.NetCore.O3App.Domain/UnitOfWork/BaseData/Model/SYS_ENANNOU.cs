namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using System;
    using Fendevo.NetCore.O3App.Domain.Interface;

    /// <summary>
    /// 用户公告
    /// </summary>
    public class SYS_ENANNOU : BaseEntity
    {
        /// <summary>
        /// The empty constructor leaves every field at its default: strings null, flags false,
        /// FSTATUS 0 and all dates null. So a new notice has no FCHECKDATE or C_YMD until one is
        /// set. BaseEntity adds no members.
        /// </summary>
        public SYS_ENANNOU()
        { }

        /// <summary>
        /// 公告标题
        /// </summary>
        public string FNAME { get; set; }

        /// <summary>
        /// 公告正文
        /// </summary>
        public string FCONTENT { get; set; }

        /// <summary>
        /// 公开所有用户
        /// </summary>
        public bool FISOUTALL { get; set; }

        /// <summary>
        /// 所有用户必看
        /// </summary>
        public bool FISINALL { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string FNOTE { get; set; }

        /// <summary>
        /// imgid
        /// </summary>
        public string FIMAGE { get; set; }

        /// <summary>
        /// 确认人ID
        /// </summary>
        public string FCHECKERID { get; set; }

        /// <summary>
        /// 确认日期
        /// </summary>
        public DateTime? FCHECKDATE { get; set; }

        /// <summary>
        /// 单据内码
        /// </summary>
        public string FINTERID { get; set; }

        /// <summary>
        /// FBILLNO
        /// </summary>
        public string FBILLNO { get; set; }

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
