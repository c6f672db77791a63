namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using Fendevo.NetCore.O3App.Domain.Interface;

    /// <summary>
    /// 库位信息
    /// </summary>
    public class BD_FLEXVALUES
    {
        /// <summary>
        /// 货架内码
        /// </summary>
        public string FSTOCKINTERID { get; set; }

        /// <summary>
        /// 货架代码
        /// </summary>
        public string FSTOCKNUMBER { get; set; }

        /// <summary>
        /// 库位代码
        /// </summary>
        public string FNUMBER{ get; set; }
    }
}
