using System.Data.Common;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    /// <summary>
    /// 数据库连接工厂
    /// </summary>
    public interface IDbConnectionFactory
    {
        /// <summary>
        /// 按数据库名创建连接（未打开），readonly 为 true 时使用只读连接
        /// </summary>
        DbConnection GetConnection(string dbName, bool @readonly = false);
    }
}
