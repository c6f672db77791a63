/*
 * Publishes DiagnosticSource events around opening and closing connections, running commands, and
 * committing or rolling back transactions. Each step has a Before method and a pair of After and
 * Error methods. When a listener is enabled for its event name, the Before method writes a payload
 * and returns a new operation id. The After and Error methods take that id back so a listener can
 * match up the events of one operation. Every event name is a provider prefix from
 * CreateSqlClientPrefix followed by the method's own name. Every payload carries a raw Stopwatch
 * timestamp. The OPDbConnection, OPDbCommand and OPDbTransaction wrappers call Before first, then
 * Error if the step throws, then After from a finally block.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    /// <summary>
    /// <see cref="DiagnosticListener"/> 扩展方法的集合
    /// </summary>
    internal static class DiagnosticListenerExtensions
    {
        /// <summary>
        /// 写入 DbConnection.Open执行之前的监听信息[BeforeOpenConnection]
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static Guid BeforeOpenConnection(
            this DiagnosticSource listener,
            string dbProvider,
            DbConnection connection,
            [CallerMemberName] string operation = "")
        {
            // Here the name checked and written is the prefix plus "BeforeOpenConnection". For
            // "Npgsql" that is "Npgsql.BeforeOpenConnection"; for an unlisted provider it is just
            // "BeforeOpenConnection".
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            // IsEnabled is asked first, so when nobody listens for this name no Guid is generated
            // and no payload object is allocated.
            if (listener.IsEnabled(sqlClientPrefix + nameof(BeforeOpenConnection)))
            {
                // A new id for each call identifies this one open attempt. The caller must pass it
                // on to AfterOpenConnection or OpenConnectionError so the events can be paired.
                var operationId = Guid.NewGuid();

                // A listener that reads the anonymous payload by property name depends on these
                // exact names. Timestamp is in Stopwatch ticks, not a DateTime: elapsed time is
                // (After timestamp − Before timestamp) / Stopwatch.Frequency. For example, 30,000
                // ticks at a frequency of 10,000,000 is 3 ms.
                listener.Write(sqlClientPrefix + nameof(BeforeOpenConnection),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        ConnectionObject = connection,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });

                return operationId;
            }

            // When this event is disabled the caller gets Guid.Empty. It passes that unchanged to
            // the After and Error methods, which can still write it if their own names are
            // enabled.
            return Guid.Empty;
        }

        /// <summary>
        /// 写入 DbConnection.Open执行之后的监听信息[AfterOpenConnection]
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void AfterOpenConnection(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            DbConnection connection,
            [CallerMemberName] string operation = "")
        {
            // The After name shares the Before name's prefix only if the caller passes the same
            // dbProvider string to both methods.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            // Enablement is checked per event name, independent of whether BeforeOpenConnection
            // was enabled for the same operation.
            if (listener.IsEnabled(sqlClientPrefix + nameof(AfterOpenConnection)))
            {
                // operationId is written as received; nothing checks that it came from a matching
                // Before call. Operation is filled in by CallerMemberName, e.g. "Open" or
                // "OpenAsync" when called from OPDbConnection, unless the caller passes it.
                listener.Write(sqlClientPrefix + nameof(AfterOpenConnection),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        ConnectionObject = connection,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }

        /// <summary>
        /// 写入 打开DbConnection出错的监听信息[OpenConnectionError]
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="ex"></param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void OpenConnectionError(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            DbConnection connection,
            Exception ex,
            [CallerMemberName] string operation = "")
        {
            // The exception is only reported here; it is neither caught nor rethrown, so the
            // caller stays responsible for rethrowing it.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(OpenConnectionError)))
            {
                // The callers in these wrappers also write AfterOpenConnection from finally, so a
                // failed open yields an Error event followed by an After event with the same
                // OperationId.
                listener.Write(sqlClientPrefix + nameof(OpenConnectionError),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        ConnectionObject = connection,
                        Exception = ex,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }

        /// <summary>
        /// 写入DbConnection.Close执行之前的监听信息[BeforeCloseConnection]
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static Guid BeforeCloseConnection(
            this DiagnosticSource listener,
            string dbProvider,
            DbConnection connection,
            [CallerMemberName] string operation = "")
        {
            // Close follows the same pattern. When called from OPDbConnection.Dispose,
            // CallerMemberName makes Operation "Dispose" rather than "Close", which lets a
            // listener tell the two apart.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(BeforeCloseConnection)))
            {
                // A fresh id for this close attempt, to be handed to AfterCloseConnection or
                // CloseConnectionError.
                var operationId = Guid.NewGuid();

                listener.Write(sqlClientPrefix + nameof(BeforeCloseConnection),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        ConnectionObject = connection,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });

                return operationId;
            }

            // Disabled case: the caller still runs the close and passes this empty id along.
            return Guid.Empty;
        }

        /// <summary>
        /// 写入 DbConnection.Close执行之后的监听信息[AfterCloseConnection]
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void AfterCloseConnection(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            DbConnection connection,
            [CallerMemberName] string operation = "")
        {
            // Callers write this from a finally block, so it appears whether or not the close or
            // dispose succeeded.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(AfterCloseConnection)))
            {
                listener.Write(sqlClientPrefix + nameof(AfterCloseConnection),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        ConnectionObject = connection,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }

        /// <summary>
        /// 写入 关闭DbConnection出错的监听信息[CloseConnectionError]
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="ex"></param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void CloseConnectionError(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            DbConnection connection,
            Exception ex,
            [CallerMemberName] string operation = "")
        {
            // Payload is the same as the After event plus Exception. It is written just before the
            // caller rethrows.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(CloseConnectionError)))
            {
                listener.Write(sqlClientPrefix + nameof(CloseConnectionError),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        ConnectionObject = connection,
                        Exception = ex,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }

        /// <summary>
        /// 写入DbCommand.ExecuteReader之前的监听信息
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="command">DbCommand实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static Guid BeforeExecuteDbCommand(
            this DiagnosticSource listener,
            string dbProvider,
            DbCommand command,
            [CallerMemberName] string operation = "")
        {
            // Command events carry the command under Command and have no ConnectionObject
            // property.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(BeforeExecuteDbCommand)))
            {
                var operationId = Guid.NewGuid();

                // The command passed is the OPDbCommand wrapper, so CommandText and Parameters
                // read from it are forwarded from the provider command. Operation names the
                // wrapper method that called, such as "ExecuteNonQuery", "ExecuteScalarAsync" or
                // "ExecuteDbDataReader".
                listener.Write(sqlClientPrefix + nameof(BeforeExecuteDbCommand),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        Provider = dbProvider,
                        Command = command,
                        Timestamp = Stopwatch.GetTimestamp()
                    });

                return operationId;
            }

            // With the event disabled, execution still goes ahead; only the reporting is skipped.
            return Guid.Empty;
        }

        /// <summary>
        /// 写入DbCommand.ExecuteReader之后的监听信息
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="command">DbCommand实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void AfterExecuteDbCommand(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            DbCommand command,
            [CallerMemberName] string operation = "")
        {
            // For data readers OPDbCommand writes this as soon as the reader is returned. The
            // interval from Before to After therefore covers starting the query, not reading its
            // rows.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(AfterExecuteDbCommand)))
            {
                listener.Write(sqlClientPrefix + nameof(AfterExecuteDbCommand),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        Command = command,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }

        /// <summary>
        /// 写入DbCommand.ExecuteReader出错的监听信息
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="command">DbCommand实例</param>
        /// <param name="ex"></param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void ExecuteDbCommandError(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            DbCommand command,
            Exception ex,
            [CallerMemberName] string operation = "")
        {
            // This method receives whatever the execute call threw. That includes exceptions
            // raised by Executing handlers, because OPDbCommand invokes them inside the same try
            // block.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(ExecuteDbCommandError)))
            {
                // Exception sits alongside Command, so a listener can log the failing SQL together
                // with the error.
                listener.Write(sqlClientPrefix + nameof(ExecuteDbCommandError),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        Command = command,
                        Exception = ex,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }

        /// <summary>
        /// 写入DbTransaction提交之前监听的信息
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="isolationLevel"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static Guid BeforeCommitTransaction(
            this DiagnosticSource listener,
            string dbProvider,
            IsolationLevel isolationLevel,
            DbConnection connection,
            [CallerMemberName] string operation = "")
        {
            // Transaction events add IsolationLevel. OPDbTransaction reads it once and passes the
            // same value to Before, After and Error.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(BeforeCommitTransaction)))
            {
                var operationId = Guid.NewGuid();

                // ConnectionObject is the OPDbConnection wrapper that owns the transaction, not
                // the provider's own connection object.
                listener.Write(sqlClientPrefix + nameof(BeforeCommitTransaction),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        IsolationLevel = isolationLevel,
                        ConnectionObject = connection,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });

                return operationId;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// 写入DbTransaction提交之后监听的信息
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="isolationLevel"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void AfterCommitTransaction(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            IsolationLevel isolationLevel,
            DbConnection connection,
            [CallerMemberName] string operation = "")
        {
            // Written from the caller's finally block, so it follows both successful and failed
            // commits.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(AfterCommitTransaction)))
            {
                listener.Write(sqlClientPrefix + nameof(AfterCommitTransaction),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        IsolationLevel = isolationLevel,
                        ConnectionObject = connection,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }

        /// <summary>
        /// 写入DbTransaction提交出错之后监听的信息
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="isolationLevel"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="ex"></param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void CommitTransactionError(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            IsolationLevel isolationLevel,
            DbConnection connection,
            Exception ex,
            [CallerMemberName] string operation = "")
        {
            // Only reports the failure; OPDbTransaction.Commit rethrows the exception afterwards.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(CommitTransactionError)))
            {
                listener.Write(sqlClientPrefix + nameof(CommitTransactionError),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        IsolationLevel = isolationLevel,
                        ConnectionObject = connection,
                        Exception = ex,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }

        /// <summary>
        /// 写入DbTransaction回退之前监听的信息
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="isolationLevel"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static Guid BeforeRollbackTransaction(
            this DiagnosticSource listener,
            string dbProvider,
            IsolationLevel isolationLevel,
            DbConnection connection,
            [CallerMemberName] string operation = "")
        {
            // Rollback mirrors the commit events under its own names, with a fresh id when enabled
            // and Guid.Empty otherwise.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(BeforeRollbackTransaction)))
            {
                var operationId = Guid.NewGuid();

                listener.Write(sqlClientPrefix + nameof(BeforeRollbackTransaction),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        IsolationLevel = isolationLevel,
                        ConnectionObject = connection,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });

                return operationId;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// 写入DbTransaction回退之后监听的信息
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="isolationLevel"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void AfterRollbackTransaction(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            IsolationLevel isolationLevel,
            DbConnection connection,
            [CallerMemberName] string operation = "")
        {
            // Written from a finally block by OPDbTransaction.Rollback, after a successful or
            // failed rollback alike.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(AfterRollbackTransaction)))
            {
                listener.Write(sqlClientPrefix + nameof(AfterRollbackTransaction),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        IsolationLevel = isolationLevel,
                        ConnectionObject = connection,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }

        /// <summary>
        /// 写入DbTransaction回退出错之后监听的信息
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="dbProvider"></param>
        /// <param name="operationId"></param>
        /// <param name="isolationLevel"></param>
        /// <param name="connection">DbConnection实例</param>
        /// <param name="ex"></param>
        /// <param name="operation">.Net方法名称 或 Command.CommandText内容</param>
        public static void RollbackTransactionError(
            this DiagnosticSource listener,
            string dbProvider,
            Guid operationId,
            IsolationLevel isolationLevel,
            DbConnection connection,
            Exception ex,
            [CallerMemberName] string operation = "")
        {
            // Payload matches AfterRollbackTransaction plus the Exception that the caller rethrows
            // afterwards.
            var sqlClientPrefix = CreateSqlClientPrefix(dbProvider);
            if (listener.IsEnabled(sqlClientPrefix + nameof(RollbackTransactionError)))
            {
                listener.Write(sqlClientPrefix + nameof(RollbackTransactionError),
                    new
                    {
                        OperationId = operationId,
                        Operation = operation,
                        IsolationLevel = isolationLevel,
                        ConnectionObject = connection,
                        Exception = ex,
                        Provider = dbProvider,
                        Timestamp = Stopwatch.GetTimestamp()
                    });
            }
        }


        /// <summary>
        /// Maps a provider invariant name to an event-name prefix. Only three exact, case-sensitive
        /// strings are recognised, and each gets a trailing dot so the method name can be appended
        /// directly.
        /// </summary>
        private static string CreateSqlClientPrefix(string provider)
        {
            // This empty default applies to any other provider and to null, which matches no case
            // without throwing. For example, "npgsql" or "Microsoft.Data.SqlClient" yield
            // unprefixed names such as "AfterExecuteDbCommand".
            var sqlClientPrefix = string.Empty;
            switch (provider)
            {
                case "System.Data.SqlClient":
                    sqlClientPrefix = "System.Data.SqlClient.";
                    break;
                case "MySql.Data.MySqlClient":
                    sqlClientPrefix = "MySql.Data.MySqlClient.";
                    break;
                case "Npgsql":
                    sqlClientPrefix = "Npgsql.";
                    break;
            }
            return sqlClientPrefix;
        }
    }
}
