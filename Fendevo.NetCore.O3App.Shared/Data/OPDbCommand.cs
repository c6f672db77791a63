/*
 * Wraps a provider DbCommand so that every execute call is reported through the owning
 * OPDbConnection's DiagnosticSource. Before the inner command runs, the database name and SQL text
 * are passed to Executing subscribers. Properties and parameters forward to the inner command.
 * Connection and Transaction keep the wrapper objects but give the inner command their unwrapped
 * provider counterparts. When checkWhere is set, the constructor loads an interceptor from the
 * "Fendevo.Data.Audit" assembly and subscribes its Executing handler; Dispose removes the handlers
 * and disposes the inner command.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    [ComVisible(false)]
    internal class OPDbCommand : DbCommand
    {
        /// <summary>
        /// Every execute method reads Listener, Provider and Database from this wrapper connection.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private OPDbConnection innerConnection;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private OPDbTransaction innerTransaction;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DbCommand innerDbCommand;

        /// <summary>
        /// Handlers collected in the constructor and subscribed to the events. They are kept so
        /// Dispose can unsubscribe exactly the same delegates.
        /// </summary>
        private List<OPDbCommand.ExecutingEvent> ExecutingEventList;
        private List<OPDbCommand.ExecutedEvent> ExecutedEventList;

        #region 实现 System.Data.Common.DbCommand 抽象方法
        public override string CommandText
        {
            get
            {
                return innerDbCommand.CommandText;
            }

            set
            {
                innerDbCommand.CommandText = value;
            }
        }
        public override int CommandTimeout
        {
            get
            {
                return innerDbCommand.CommandTimeout;
            }

            set
            {
                innerDbCommand.CommandTimeout = value;
            }
        }

        public override CommandType CommandType
        {
            get
            {
                return innerDbCommand.CommandType;
            }

            set
            {
                innerDbCommand.CommandType = value;
            }
        }

        public override bool DesignTimeVisible
        {
            get
            {
                return innerDbCommand.DesignTimeVisible;
            }

            set
            {
                innerDbCommand.DesignTimeVisible = value;
            }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get
            {
                return innerDbCommand.UpdatedRowSource;
            }

            set
            {
                innerDbCommand.UpdatedRowSource = value;
            }
        }

        /// <summary>
        /// Parameters live in the provider command's own collection. Parameters made by
        /// CreateDbParameter come from the same provider, which keeps them compatible with that
        /// collection.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection => innerDbCommand.Parameters;

        protected override DbConnection DbConnection
        {
            get
            {
                return innerConnection;
            }

            // Storing the wrapper keeps Connection returning the OPDbConnection, while the inner
            // command is given the provider's connection. A value that is not an OPDbConnection is
            // passed through as is and leaves innerConnection null.
            set
            {
                innerConnection = value as OPDbConnection;
                if (innerConnection == null)
                {
                    innerDbCommand.Connection = value;
                }
                else
                {
                    innerDbCommand.Connection = innerConnection.GetConnection();
                }
            }
        }

        protected override DbTransaction DbTransaction
        {
            get
            {
                return innerTransaction;
            }
            set
            {
                // An OPDbTransaction is unwrapped through GetTransaction for the inner command.
                // Any other value, including null, goes to the inner command directly, and
                // Transaction then reads back null.
                innerTransaction = value as OPDbTransaction;
                if (innerTransaction == null)
                {
                    innerDbCommand.Transaction = value;
                }
                else
                {
                    innerDbCommand.Transaction = innerTransaction.GetTransaction();
                }
            }
        }
        #endregion

        #region 扩展属性 Executing和Executed
        /// <summary>
        /// Both delegate types receive the connection's Database name and the inner command's
        /// CommandText.
        /// </summary>
        public delegate void ExecutingEvent(string dbName, string sql);
        public delegate void ExecutedEvent(string dbName, string sql);
        public event ExecutingEvent Executing;
        public event ExecutedEvent Executed;
        #endregion

        /// <summary>
        /// Passes false, so this constructor never loads an interceptor.
        /// </summary>
        public OPDbCommand(DbCommand command, OPDbConnection connection) : this(command, connection, false)
        {

        }
        /// <summary>
        /// With checkWhere set, the interceptor is loaded from "Fendevo.Data.Audit". If that
        /// assembly or an implementation in it is missing, a TypeLoadException is thrown and no
        /// command is created.
        /// </summary>
        public OPDbCommand(DbCommand command, OPDbConnection connection, bool checkWhere = false)
        {
            innerDbCommand = command;
            innerConnection = connection;

            ExecutingEventList = new List<OPDbCommand.ExecutingEvent>();
            ExecutedEventList = new List<OPDbCommand.ExecutedEvent>();

            if (checkWhere)
            {
                // If loading fails, the TypeLoadException propagates out of the constructor. This
                // happens through CreateDbCommand on a connection created with checkWhere set.
                var interceptor = ExtensionLoader.Instance.GetService<IDbCommandInterceptor>("Fendevo.Data.Audit");
                // The interceptor's Executing method becomes a handler that runs before every
                // execution of this command.
                ExecutingEventList.Add(interceptor.Executing);
            }

            // Subscribing from the lists, rather than directly, pairs each subscription with the
            // removal in Dispose.
            foreach (var executing in ExecutingEventList)
            {
                Executing += executing;
            }

            foreach (var executed in ExecutedEventList)
            {
                Executed += executed;
            }
        }

        #region 实现 System.Data.Common.DbCommand 抽象方法


        public override void Cancel()
        {
            innerDbCommand.Cancel();
        }

        public override void Prepare()
        {
            innerDbCommand.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            return innerDbCommand.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
           
            // The returned id is Guid.Empty when the event is disabled, and Operation is reported
            // as "ExecuteNonQuery".
            var operationId = innerConnection.Listener.BeforeExecuteDbCommand(innerConnection.Provider, this);
            try
            {
                // Executing runs inside the try block. A handler that throws is reported through
                // ExecuteDbCommandError and rethrown like a command failure, and the inner command
                // is then not run.
                Executing?.Invoke(innerConnection.Database, innerDbCommand.CommandText);
                return innerDbCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // A bare throw rethrows the original exception with its stack trace after it has
                // been reported.
                innerConnection.Listener.ExecuteDbCommandError(innerConnection.Provider, operationId, this, ex);
                throw;
            }
            finally
            {
                // Runs on success and on failure, so a failed execution produces an Error event
                // followed by an After event carrying the same id.
                innerConnection.Listener.AfterExecuteDbCommand(innerConnection.Provider, operationId, this);
            }
        }

        public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
        {
            var operationId = innerConnection.Listener.BeforeExecuteDbCommand(innerConnection.Provider, this);
            try
            {
                Executing?.Invoke(innerConnection.Database, innerDbCommand.CommandText);
                // In the async version, the catch and finally blocks run once the awaited task
                // finishes, so the After timestamp includes the full asynchronous wait.
                return await innerDbCommand.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                innerConnection.Listener.ExecuteDbCommandError(innerConnection.Provider, operationId, this, ex);
                throw;
            }
            finally
            {
                innerConnection.Listener.AfterExecuteDbCommand(innerConnection.Provider, operationId, this);
            }
        }

        public override object ExecuteScalar()
        {
            var operationId = innerConnection.Listener.BeforeExecuteDbCommand(innerConnection.Provider, this);
            try
            {
                Executing?.Invoke(innerConnection.Database, innerDbCommand.CommandText);
                // Scalar execution follows the same Before, Executing, Error and After sequence as
                // ExecuteNonQuery.
                return innerDbCommand.ExecuteScalar();
            }
            catch (Exception ex)
            {
                innerConnection.Listener.ExecuteDbCommandError(innerConnection.Provider, operationId, this, ex);
                throw;
            }
            finally
            {
                innerConnection.Listener.AfterExecuteDbCommand(innerConnection.Provider, operationId, this);
            }
        }

        public override async Task<object> ExecuteScalarAsync(CancellationToken cancellationToken)
        {
            var operationId = innerConnection.Listener.BeforeExecuteDbCommand(innerConnection.Provider, this);
            try
            {
                Executing?.Invoke(innerConnection.Database, innerDbCommand.CommandText);
                return await innerDbCommand.ExecuteScalarAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                innerConnection.Listener.ExecuteDbCommandError(innerConnection.Provider, operationId, this, ex);
                throw;
            }
            finally
            {
                innerConnection.Listener.AfterExecuteDbCommand(innerConnection.Provider, operationId, this);
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var operationId = innerConnection.Listener.BeforeExecuteDbCommand(innerConnection.Provider, this);
            try
            {
                Executing?.Invoke(innerConnection.Database, innerDbCommand.CommandText);
                // Returning the reader ends this method, so the After event is written before any
                // row is read. The reader itself is the provider's own reader, not a wrapper.
                return innerDbCommand.ExecuteReader(behavior);
            }
            catch (Exception ex)
            {
                innerConnection.Listener.ExecuteDbCommandError(innerConnection.Provider, operationId, this, ex);
                throw;
            }
            finally
            {
                innerConnection.Listener.AfterExecuteDbCommand(innerConnection.Provider, operationId, this);
            }
        }

        protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        {
            var operationId = innerConnection.Listener.BeforeExecuteDbCommand(innerConnection.Provider, this);
            try
            {
                Executing?.Invoke(innerConnection.Database, innerDbCommand.CommandText);
                // ExecuteReader and ExecuteReaderAsync calls on the wrapper reach these two
                // overrides through the DbCommand base class.
                return await innerDbCommand.ExecuteReaderAsync(behavior, cancellationToken);
            }
            catch (Exception ex)
            {
                innerConnection.Listener.ExecuteDbCommandError(innerConnection.Provider, operationId, this, ex);
                throw;
            }
            finally
            {
                innerConnection.Listener.AfterExecuteDbCommand(innerConnection.Provider, operationId, this);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Removes the delegates added in the constructor, then disposes the inner command
            // before calling the base.
            foreach (var executing in ExecutingEventList)
            {
                Executing -= executing;
            }

            foreach (var executed in ExecutedEventList)
            {
                Executed -= executed;
            }

            innerDbCommand.Dispose();
            base.Dispose(disposing);
        }
        #endregion

    }
}
