namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 条码解析传入对象
    /// </summary>
    public class ResolBarCodeAfferent
    {
        /// <summary>
        /// 条码数据
        /// </summary>
        public string BarCodeMes { get; set; }
        /// <summary>
        /// 单据类型
        /// </summary>
        public string FormId { get; set; }
    }

    /// <summary>
    /// 条码解析返回对象,RetStatus 取 RetStatus.OKStatus/NGStatus
    /// </summary>
    public class ResolBarCodeReturn
    {
        public string RetStatus { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// 解析出的条码
        /// </summary>
        public string BarCode { get; set; }
    }

    /// <summary>
    /// 通用返回对象,RetStatus 取 RetStatus.OKStatus/NGStatus
    /// </summary>
    public class CommonRetObj
    {
        public string RetStatus { get; set; }
        public string Message { get; set; }
        public object DataObj { get; set; }
    }
}
