namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using Fendevo.NetCore.O3App.Domain.Interface;

    /// <summary>
    /// 个人日程
    /// </summary>
    public class T_BD_PERSONDIARY
    {
        /// <summary>
        /// 日期
        /// </summary>
        public string FDATE { get; set; }

        /// <summary>
        /// 日程标题
        /// </summary>
        public string FNAME { get; set; }


        /// <summary>
        /// 日程内容
        /// </summary>
        public string FCONTENT { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public string FSTARTTIME { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public string FENDTIME { get; set; }

        /// <summary>
        /// 内码
        /// </summary>
        public string FINTERID { get; set; }


    }
}
