namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using System;
    using Fendevo.NetCore.O3App.Domain.Interface;

    /// <summary>
    /// 用户消息
    /// </summary>
    public class SYS_USERMESSAGE : BaseEntity
    {
        /// <summary>
        /// The empty constructor leaves FISALL and FISSYS false and FDATETIME null. So a new
        /// message is neither broadcast nor a system notice and has no send time until set.
        /// UserMessages declares FDATETIME as a non-nullable DateTime, so copying into it must
        /// handle null here.
        /// </summary>
        public SYS_USERMESSAGE()
        { }

        /// <summary>
        /// 主题
        /// </summary>
        public string FTITLE { get; set; }

        /// <summary>
        /// 内容
        /// </summary>
        public string FINFO { get; set; }

        /// <summary>
        /// 发送日期
        /// </summary>
        public DateTime? FDATETIME { get; set; }

        /// <summary>
        /// 发送者
        /// </summary>
        public string FFROMUSER { get; set; }

        /// <summary>
        /// 接收者
        /// </summary>
        public string FTOUSER { get; set; }

        /// <summary>
        /// 所有用户
        /// </summary>
        public bool FISALL { get; set; }

        /// <summary>
        /// 系统通知
        /// </summary>
        public bool FISSYS { get; set; }

        /// <summary>
        /// 单据flexgide自动创建，无业务意义
        /// </summary>
        public string FINTERID { get; set; }

        /// <summary>
        /// 单据flexgide自动创建，无业务意义
        /// </summary>
        public string FGROUPID { get; set; }

        /// <summary>
        /// 单据flexgide自动创建，无业务意义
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
