namespace Fendevo.NetCore.O3App.Shared.Data
{
    /// <summary>
    /// 数据库站点配置
    /// </summary>
    public class DbEndpoint
    {
        /// <summary>
        /// 数据库提供程序：MySql.Data.MySqlClient 或 System.Data.SqlClient
        /// </summary>
        public string Provider { get; set; }

        /// <summary>
        /// 读写连接字符串
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// 只读连接字符串，为空时只读连接也使用 ConnectionString
        /// </summary>
        public string ReadonlyConnectionString { get; set; }

        /// <summary>
        /// 是否需要检测SQL语句要求带where过滤条件
        /// </summary>
        public bool CheckWhere { get; set; }
    }
}
