namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 产品条码校验
    /// </summary>
    public class ProductBarcodeCheckRequest
    {
        /// <summary>
        /// 内屏条码
        /// </summary>
        public string Inner { get; set; }
        /// <summary>
        /// 中包装条码
        /// </summary>
        public string Middle { get; set; }
        /// <summary>
        /// 外包装条码
        /// </summary>
        public string Outer { get; set; }
    }
}
