using Dapper;
using Dapper.Contrib.Extensions;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    /// <summary>
    /// Wraps one connection and at most one active transaction. Every command passes the open
    /// transaction, so until Commit or Rollback all commands through this context join it.
    /// </summary>
    internal class DapperContext : IDapperContext, IDisposable
    {
        private IDbTransaction? transaction;

        public bool IsTransactionStarted { get; private set; }

        public IDbConnection Connection { get; private set; }

        public DapperContext(IDbConnection connection)
        {
            Connection = Guard.ArgumentNotNull(connection, nameof(connection));

            // do not open connection more than once, e.g. the state is not closed,
            // which may cause resource leak because we do not close that connection.
            if (Connection.State == ConnectionState.Closed)
            {
                Connection.Open();

                DebugPrint("Connection started.");
            }
        }

        protected virtual void DebugPrint(string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [INFO] Thread {Thread.CurrentThread.ManagedThreadId}: {message}");
        }

        /// <summary>
        /// Only one transaction at a time; a second call throws until Commit or Rollback.
        /// </summary>
        public void BeginTransaction()
        {
            if (IsTransactionStarted)
                throw new InvalidOperationException("Transaction is already started.");

            transaction = Connection.BeginTransaction();
            IsTransactionStarted = true;

            DebugPrint("Transaction started.");
        }

        public void Commit()
        {
            if (!IsTransactionStarted)
                throw new InvalidOperationException("No transaction started.");

            // Only the flag is reset. The transaction object stays referenced until Dispose or the
            // next BeginTransaction replaces it.
            transaction!.Commit();
            //保留原有Transaction方便多次Commit/Rollback
            IsTransactionStarted = false;
            DebugPrint("Transaction committed.");
        }

        public void Rollback()
        {
            if (!IsTransactionStarted)
                throw new InvalidOperationException("No transaction started.");

            transaction!.Rollback();
            //保留原有Transaction方便多次Commit/Rollback
            IsTransactionStarted = false;
            DebugPrint("Transaction rollbacked and disposed.");
        }

        /// <summary>
        /// When no transaction is open, as after Commit or Rollback, Dapper runs the command
        /// outside one.
        /// </summary>
        public async Task<int> ExecuteAsync(string sql, object? param = null, int? commandTimeout = default)
        {
            return await Connection.ExecuteAsync(sql, param, IsTransactionStarted ? transaction : null, commandTimeout, CommandType.Text);
        }

        public async Task<IDataReader> ExecuteReaderAsync(string sql, object? param = null, int? commandTimeout = default)
        {
            return await Connection.ExecuteReaderAsync(sql, param, IsTransactionStarted ? transaction : null, commandTimeout, CommandType.Text);
        }

        public async Task<T> ExecuteScalarAsync<T>(string sql, object? param = null, int? commandTimeout = default)
        {
            return await Connection.ExecuteScalarAsync<T>(sql, param, IsTransactionStarted ? transaction : null, commandTimeout, CommandType.Text);
        }

        public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object? param = null, int? commandTimeout = default)
        {
            return await Connection.QueryAsync<T>(sql, param, IsTransactionStarted ? transaction : null, commandTimeout, CommandType.Text);
        }

        public async Task<long> AddAsync<T>(T entity, int? commandTimeout = default) where T : class
        {
            return await Connection.InsertAsync(entity, IsTransactionStarted ? transaction : null, commandTimeout);
        }

        public async Task<bool> UpdateAsync<T>(T entity, int? commandTimeout = default) where T : class
        {
            return await Connection.UpdateAsync(entity, IsTransactionStarted ? transaction : null, commandTimeout);
        }

        public async Task<bool> DeleteAsync<T>(T entity, int? commandTimeout = default) where T : class
        {
            return await Connection.DeleteAsync(entity, IsTransactionStarted ? transaction : null, commandTimeout);
        }

        public void Dispose()
        {
            // rollback transaction because you can only close the transaction by commiting or rolling back.
            // please note that we will commit the transaction outside DapperContext instead of here,
            // so the transaction should be rollbacked here if it is not commited or disposed.
            if (IsTransactionStarted)
            {
                // Rollback clears the flag, so this rollback runs at most once.
                Rollback();
            }

            // Disposed even after a commit, because Commit keeps the reference.
            if (transaction != null)
            {
                transaction.Dispose();
            }

            // dispose connection
            Connection.Close();

            DebugPrint("Connection closed.");
        }
    }
}
