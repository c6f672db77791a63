using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.WebApi.Models
{
    /// <summary>
    /// 蓝牙打印配置查询参数
    /// </summary>
    public class QueryPrintConfigModel
    {
        /// <summary>
        /// 条码列表
        /// </summary>
        public List<string> BarcodeList { get; set; }

        /// <summary>
        /// 组织ID
        /// </summary>
        public string OrgId { get; set; }

        /// <summary>
        /// 打印机品牌（DT、TSC）
        /// </summary>
        public string PrinterBrand { get; set; }

        /// <summary>
        /// 打印配置编号
        /// </summary>
        public string ConfigNumber { get; set; }
    }
}
