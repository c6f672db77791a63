namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using Fendevo.NetCore.O3App.Domain.Interface;

    /// <summary>
    /// 个人事项
    /// </summary>
    public class T_BD_PERSONALMATTERS
    {
        /// <summary>
        /// 事项内容
        /// </summary>
        public string FINFO { get; set; }

        /// <summary>
        /// 事项日期
        /// </summary>
        public string FPERSONALDATE { get; set; }


    }
}
