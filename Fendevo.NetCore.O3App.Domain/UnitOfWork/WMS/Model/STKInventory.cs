/*
 * Plain data carriers for one on-hand stock update. STKInventoryValue identifies a stock line by
 * organisation, keeper, owner, material, warehouse, location, stock status, lot, auxiliary
 * property, dates, supplier and units, and carries the signed change to apply. STKInventoryControl
 * holds three boolean switches that travel with such an update. Neither class validates, converts
 * or computes anything.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 即时库存更新值,BaseQty/SecUnitQty 为增减量(出库为负)
    /// </summary>
    public class STKInventoryValue
    {
        public string orgID { get; set; }
        /// <summary>
        /// 保管者类型
        /// </summary>
        public string KeeperType { get; set; }
        public string KeeperID { get; set; }
        /// <summary>
        /// 货主类型
        /// </summary>
        public string OwnType { get; set; }
        public string OwerID { get; set; }
        public string MaterialID { get; set; }
        public string StockID { get; set; }
        public string StockPlaceID { get; set; }
        public string StockStatusID { get; set; }
        public string Lot { get; set; }
        public string AuxPropID { get; set; }
        /// <summary>
        /// 生产日期
        /// </summary>
        public string KFDate { get; set; }
        /// <summary>
        /// 有效期至
        /// </summary>
        public string UsefulDate { get; set; }
        public string SupplyID { get; set; }
        public string BaseUnitID { get; set; }
        public string SecUnitID { get; set; }
        /// <summary>
        /// decimal keeps the signed deltas exact, so adding 0.1 three times and then -0.3 to the
        /// same line gives exactly zero, with no binary rounding residue.
        /// </summary>
        public decimal BaseQty { get; set; }
        /// <summary>
        /// The secondary-unit change is carried on its own; nothing here derives it from BaseQty or
        /// the reverse.
        /// </summary>
        public decimal SecUnitQty { get; set; }
    }

    /// <summary>
    /// 即时库存更新控制
    /// </summary>
    public class STKInventoryControl
    {
        /// <summary>
        /// 控制库存数量
        /// </summary>
        public bool ControlStockQty { get; set; }
        /// <summary>
        /// 虚拟仓
        /// </summary>
        public bool IsVirtual { get; set; }
        /// <summary>
        /// 使用库存服务
        /// </summary>
        public bool FIsUseInventory { get; set; }
    }
}
