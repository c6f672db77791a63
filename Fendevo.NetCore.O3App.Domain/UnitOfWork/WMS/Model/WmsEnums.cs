namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 资料状态(FSTATUS)
    /// </summary>
    public enum ItemStatus
    {
        /// <summary>
        /// 已审核
        /// </summary>
        Ok = 40
    }

    /// <summary>
    /// 物料属性(FERPCLSID)
    /// </summary>
    public enum ERPCLS
    {
        /// <summary>
        /// 自制
        /// </summary>
        SelfCreated = 2
    }

    /// <summary>
    /// 条码库存状态(FSTOCKSTATUS): 0为待入库, 1为已入库
    /// </summary>
    public enum StockStatus
    {
        /// <summary>
        /// 已入库
        /// </summary>
        IN = 1
    }

    /// <summary>
    /// 单据类型(生成单号)
    /// </summary>
    public enum BILL_TYPE
    {
        /// <summary>
        /// 生产领料单
        /// </summary>
        ProduceDispatchingBill = 1,
        /// <summary>
        /// 生产退料单
        /// </summary>
        ProduceReturnBill = 2
    }
}
