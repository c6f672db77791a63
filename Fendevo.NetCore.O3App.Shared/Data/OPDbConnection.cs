/*
 * Wraps a provider DbConnection and reports activity through a DiagnosticSource under a provider
 * name. Reported activity covers opening, closing and disposing the connection, committing or
 * rolling back its transactions, and running commands created from it. Commands and transactions
 * it creates are wrapped in OPDbCommand and OPDbTransaction, which read Listener and Provider back
 * from this object. Connection properties forward to the inner connection, and its StateChange
 * events are raised again from the wrapper. checkWhere is passed to every command created here.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    [ComVisible(false)]
    internal class OPDbConnection : DbConnection, IDisposable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DbConnection innerConnection;

        /// <summary>
        /// 是否需要检测SQL语句要求带where过滤条件
        /// </summary>
        private readonly bool checkWhere;

        public override string ConnectionString { get => innerConnection.ConnectionString; set => innerConnection.ConnectionString = value; }
        public override string Database => innerConnection.Database;
        public override string DataSource => innerConnection.DataSource;
        public override string ServerVersion => innerConnection.ServerVersion;
        public override ConnectionState State => innerConnection.State;
        public override int ConnectionTimeout => innerConnection.ConnectionTimeout;

        /// <summary>
        /// 数据库提供程序
        /// </summary>
        public string Provider { get; private set; }

        /// <summary>
        /// 用于 Diagnostics 事件发送
        /// </summary>
        public DiagnosticSource Listener { get; private set; }

        /// <summary>
        /// Subscribes to the inner connection's StateChange; Dispose removes that subscription.
        /// </summary>
        internal OPDbConnection(DbConnection connection, bool checkWhere, string provider, DiagnosticSource diagnosticListener)
        {
            this.checkWhere = checkWhere;
            innerConnection = connection;

            innerConnection.StateChange += OnStateChange;

            Provider = provider;
            Listener = diagnosticListener;
        }

        private void OnStateChange(object sender, StateChangeEventArgs e)
        {
            // base.OnStateChange raises the wrapper's own StateChange with the inner event's
            // arguments. Code holding the wrapper therefore sees the inner connection's
            // transitions.
            base.OnStateChange(e);
        }

        /// <summary>
        /// Used by OPDbCommand so the inner command is bound to the provider connection rather than
        /// to this wrapper.
        /// </summary>
        internal DbConnection GetConnection()
        {
            return innerConnection;
        }

        internal string GetDatabaseType()
        {
            // Lower-cased runtime type name; for example, a connection of type SqlConnection gives
            // "sqlconnection".
            return innerConnection.GetType().Name.ToLower();
        }

        /// <summary>
        /// 打开数据库连接
        /// </summary>
        public override void Open()
        {
            // Reports Before, then Error if the open throws, then After from finally, with
            // Operation reported as "Open".
            var operationId = Listener.BeforeOpenConnection(Provider, this);
            try
            {
                innerConnection.Open();
            }
            catch (Exception ex)
            {
                Listener.OpenConnectionError(Provider, operationId, this, ex);
                throw;
            }
            finally
            {
                Listener.AfterOpenConnection(Provider, operationId, this);
            }
        }

        public override async Task OpenAsync(CancellationToken cancellationToken)
        {
            var operationId = Listener.BeforeOpenConnection(Provider, this);
            try
            {
                // OpenAsync reports the same events with Operation "OpenAsync". The After event is
                // written only once the awaited open has finished.
                await innerConnection.OpenAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Listener.OpenConnectionError(Provider, operationId, this, ex);
                throw;
            }
            finally
            {
                Listener.AfterOpenConnection(Provider, operationId, this);
            }
        }

        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        public override void Close()
        {
            // Close uses the same pattern with the close events and Operation "Close".
            var operationId = Listener.BeforeCloseConnection(Provider, this);
            try
            {
                innerConnection.Close();
            }
            catch (Exception ex)
            {
                Listener.CloseConnectionError(Provider, operationId, this, ex);
                throw;
            }
            finally
            {
                Listener.AfterCloseConnection(Provider, operationId, this);
            }
        }

        /// <summary>
        /// 改变数据库
        /// </summary>
        /// <param name="databaseName">新的数据库名称</param>
        public override void ChangeDatabase(string databaseName)
        {
            innerConnection.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Passes this wrapper to the transaction so its Commit and Rollback can reach Listener
            // and Provider.
            return new OPDbTransaction(innerConnection.BeginTransaction(isolationLevel), this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OPDbCommand(innerConnection.CreateCommand(), this, checkWhere);
        }

        private bool disposedValue = false;
        protected override void Dispose(bool disposing)
        {
            // Makes a second Dispose call a no-op.
            if (disposedValue)
            {
                return;
            }

            // Disposing the inner connection is reported with the close events, with Operation
            // "Dispose" through CallerMemberName.
            if (disposing)
            {
                // 移除托管状态(托管对象)
                var operationId = Listener.BeforeCloseConnection(Provider, this);
                try
                {
                    innerConnection.Dispose();
                }
                catch (Exception ex)
                {
                    Listener.CloseConnectionError(Provider, operationId, this, ex);
                    throw;
                }
                finally
                {
                    Listener.AfterCloseConnection(Provider, operationId, this);
                }
            }
            else
            {
                // disposing is false on the finalization path. The inner connection is not touched
                // beyond reading State, and a connection left open is only traced as a leak.
                if (innerConnection.State == ConnectionState.Open)
                {
                    Trace.TraceError("垃圾回收时检测到数据库连接有泄漏，请及时关闭数据库连接或使用using语法" + Environment.NewLine + HidePassword(ConnectionString));
                }
            }
            innerConnection.StateChange -= OnStateChange;

            base.Dispose(disposing);

            disposedValue = true;
        }

        /// <summary>
        /// Parses the string with DbConnectionStringBuilder, removes any Password and Pwd keys
        /// (matched case-insensitively by the builder) and rebuilds it. A string the builder cannot
        /// parse throws ArgumentException and yields an empty string, so none of it reaches the
        /// trace.
        /// </summary>
        private static string HidePassword(string connectionString)
        {
            try
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                builder.Remove("Password");
                builder.Remove("Pwd");
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

    }
}
