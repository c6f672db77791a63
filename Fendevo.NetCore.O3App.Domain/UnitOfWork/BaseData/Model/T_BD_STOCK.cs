/*
 * Warehouse record with internal id, number, a property code and a flag for whether location-level
 * management is enabled.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    public class T_BD_STOCK 
    {
        #region  基础属性字段

        public string FINTERID { get; set; }

        public string FNUMBER { get; set; }

        /// <summary>
        /// 仓库属性
        /// </summary>
        public string FSTOCKPROPERTY { get; set; }

        /// <summary>
        /// 是否启用库位管理
        /// </summary>
        public bool FISOPENLOCATION { get; set; }

        #endregion
    }
}
