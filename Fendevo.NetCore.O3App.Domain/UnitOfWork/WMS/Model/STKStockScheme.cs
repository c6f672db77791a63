namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 盘点方案查询参数
    /// </summary>
    public class STKStockScheme
    {
        /// <summary>
        /// 盘点方案编码
        /// </summary>
        public string sourceBillNO { get; set; }
        public string orgID { get; set; }
    }
}
