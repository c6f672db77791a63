/*
 * Keeps one MySqlConnection per instance and opens it on demand to run raw SQL text.
 * ConnectionString must be set before the first call to ExecQuery or ExecuteNonQuery, because both
 * open the connection through GetConnection. The connection stays open between calls and is closed
 * and released only by Dispose, so callers should dispose the instance, for example with a using
 * block.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;

namespace Fendevo.NetCore.O3App.Services.CommonFunction
{
    public class MySqlUtils : IDisposable
    {
        private string _connectionString = null;

        public MySqlUtils()
        {
        }

        public string ConnectionString
        {
            get => _connectionString;
            set => _connectionString = value;
        }

        public MySqlConnection Connection { get; set; } = null;

        #region 获取连接对象

        /// <summary>
        /// Creates the connection on first use, closes a broken connection so it can be reopened,
        /// and reopens a closed one with the current ConnectionString. A connection that is already
        /// open is returned unchanged.
        /// </summary>
        public MySqlConnection GetConnection()
        {
            try
            {
                if (Connection == null)
                {
                    Connection = new MySqlConnection();
                    Connection.ConnectionString = _connectionString;
                }
                if (Connection.State == ConnectionState.Broken)
                {
                    Connection.Close();
                }
                if (Connection.State == ConnectionState.Closed)
                {
                    Connection.ConnectionString = _connectionString;
                    Connection.Open();
                }
                return Connection;
            }
            catch (Exception e)
            {
                // Any creation or open failure is rethrown as a new Exception whose text is a
                // prefix plus only the original message.
                throw new Exception("获取连接失败.\r\n" + e.Message);
            }
        }

        #endregion 获取连接对象

        #region 释放资源

        public void Dispose()
        {
            if (Connection != null)
            {
                if (Connection.State != ConnectionState.Closed)
                {
                    Connection.Close();
                }
                Connection.Dispose();
                // Clearing the reference lets a later GetConnection on this same instance build a
                // fresh connection.
                Connection = null;
            }
        }

        #endregion 释放资源

        #region 查询

        /// <summary>
        ///　执行SQL语句查询结果集。
        /// </summary>
        /// <param name="strSQL"> SQL语句</param>
        /// <returns>查询结果集</returns>
        public DataTable ExecQuery(string strSQL)
        {
            DataSet ds = new DataSet();
            try
            {
                using (MySqlDataAdapter adapter = new MySqlDataAdapter(strSQL, GetConnection()))
                {
                    adapter.Fill(ds);
                    // If the query produces no result table, this throws instead of returning. A
                    // table with zero rows still counts as a result and is returned.
                    if (DBNull.Value.Equals(ds) || ds.Tables.Count < 1 || DBNull.Value.Equals(ds.Tables[0]))
                    {
                        throw new Exception("查询结果为空.");
                    }
                    return ds.Tables[0];
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, so the empty-result error
                // above also reaches the caller wrapped once.
                throw new Exception(ex.Message, ex);
            }
        }

        #endregion 查询

        #region 修改数据库

        public int ExecuteNonQuery(string strSQL)
        {
            int num = 0;
            try
            {
                using (MySqlCommand command = new MySqlCommand(strSQL, GetConnection()))
                {
                    // The affected-row count from MySQL becomes the method's return value. It
                    // stays 0 only if the statement changed nothing, since failures throw instead.
                    num = command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return num;
        }

        #endregion 修改数据库
    }
}
