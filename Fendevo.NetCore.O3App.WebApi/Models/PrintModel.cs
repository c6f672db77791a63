using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.WebApi.Models
{
    /// <summary>
    /// 打印模板/条码信息查询参数
    /// </summary>
    public class PrintModel
    {
        /// <summary>
        /// 数据库别名
        /// </summary>
        public string DBAias { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// 模板编号
        /// </summary>
        public string FMOULD { get; set; }

        /// <summary>
        /// 条码列表
        /// </summary>
        public List<string> FBarcode { get; set; }
    }
}
