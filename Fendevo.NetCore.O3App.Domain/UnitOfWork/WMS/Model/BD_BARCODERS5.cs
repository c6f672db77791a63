namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 委外收货源单信息
    /// </summary>
    public class BD_BARCODERS5
    {
        /// <summary>
        /// 委外收货单内码
        /// </summary>
        public string FOEMRECEIVEID { get; set; }
        /// <summary>
        /// 委外收货单分录号
        /// </summary>
        public int FOEMRECEIVEENTRYID { get; set; }
        /// <summary>
        /// 委外收货单编号
        /// </summary>
        public string FOEMRECEIVEBILLNO { get; set; }
        /// <summary>
        /// 委外收货单分录内码
        /// </summary>
        public string FOEMRECEIVEDETAILID { get; set; }
        public string FOWNERID { get; set; }
        /// <summary>
        /// 委外订单内码
        /// </summary>
        public string FODID { get; set; }
        public string FODBILLNO { get; set; }
        public int FODENTRYID { get; set; }
        public string FODDETAILID { get; set; }
    }
}
