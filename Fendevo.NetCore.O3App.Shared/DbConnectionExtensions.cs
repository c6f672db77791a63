/*
 * Reports a connection's kind as its lowercased type name. An OPDbConnection delegates to itself
 * so that the wrapped provider connection is named, not the wrapper.
 */
using System.Data;
using Fendevo.NetCore.O3App.Shared.Data;

namespace Fendevo.NetCore.O3App.Shared
{
    public static class DbConnectionExtensions
    {
        /// <summary>
        /// 数据库连接类型名（小写），OPDbConnection 取其内部提供程序连接的类型名
        /// </summary>
        public static string GetDatabaseType(this IDbConnection connection)
        {
            if (connection is OPDbConnection opDbConnection)
            {
                return opDbConnection.GetDatabaseType();
            }
            // For example, a SqlConnection gives "sqlconnection".
            return connection.GetType().Name.ToLower();
        }
    }
}
