/*
 * Wraps one lazily created MySqlConnection so that queries and commands share it. GetConnection
 * creates, repairs or reopens that connection on demand, and ExecQuery and ExecuteNonQuery call it
 * before each statement. The connection stays open between calls until Dispose closes it and
 * clears it. After Dispose, the next GetConnection call builds a fresh connection, so one instance
 * can be reused.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;

namespace Fendevo.NetCore.O3App.Services.CommonFunction
{
    public class MySqlUtils : IDisposable
    {
        public MySqlUtils()
        {
        }

        private string _connectionString;

        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        /// <summary>
        /// This property is settable, so a caller can inject a connection; GetConnection then
        /// reuses it instead of creating one.
        /// </summary>
        public MySqlConnection Connection { get; set; }

        /// <summary>
        /// 获取数据库连接.
        /// </summary>
        /// <returns></returns>
        public MySqlConnection GetConnection()
        {
            try
            {
                if (this.Connection == null)
                {
                    this.Connection = new MySqlConnection();
                    this.Connection.ConnectionString = _connectionString;
                }

                // A connection in the Broken state is closed first, so the next check sees it as
                // Closed and reopens it.
                if (this.Connection.State == ConnectionState.Broken)
                {
                    this.Connection.Close();
                }

                if (this.Connection.State == ConnectionState.Closed)
                {
                    // The connection string is copied again on every reopen. If ConnectionString
                    // changes after the first call, the change takes effect the next time the
                    // connection is closed and reopened.
                    this.Connection.ConnectionString = _connectionString;
                    this.Connection.Open();
                }
                return this.Connection;
            }
            catch (Exception ex)
            {
                // Only the original message is kept in the new exception, after the prefix.
                throw new Exception("获取连接失败.\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// 连接释放.
        /// </summary>
        public void Dispose()
        {
            if (this.Connection != null)
            {
                if (this.Connection.State != ConnectionState.Closed)
                {
                    this.Connection.Close();
                }

                this.Connection.Dispose();
                // Clearing the reference lets GetConnection build a new connection after disposal
                // instead of using a disposed one.
                this.Connection = null;
            }
        }

        /// <summary>
        /// 执行SQL查询语句.
        /// </summary>
        /// <param name="strSQL"></param>
        /// <returns></returns>
        public DataTable ExecQuery(string strSQL)
        {
            DataSet DS = new DataSet();
            try
            {
                // Disposing the adapter does not close the shared connection, so it stays open for
                // later calls.
                using (MySqlDataAdapter SqlDA = new MySqlDataAdapter(strSQL, GetConnection()))
                {
                    SqlDA.Fill(DS);
                    // This throws when Fill produced no table. The catch below wraps the error
                    // again, so the caller sees an exception whose inner exception carries the
                    // same message.
                    if (DBNull.Value.Equals(DS) || DS.Tables.Count < 1 || DBNull.Value.Equals(DS.Tables[0]))
                    {
                        throw new Exception("查询结果为空.");
                    }

                    return DS.Tables[0];
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 执行SQL语句.
        /// </summary>
        /// <param name="strSQL"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string strSQL)
        {
            int iResult = 0;
            try
            {
                using (MySqlCommand sqlCMD = new MySqlCommand(strSQL, GetConnection()))
                {
                    // This returns the number of rows the statement affected.
                    iResult = sqlCMD.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return iResult;
        }
    }

}
