/*
 * Wraps a provider DbTransaction so that Commit and Rollback are reported through the owning
 * OPDbConnection's DiagnosticSource. Each is reported as Before, Error and After events carrying
 * the isolation level. Connection returns the wrapper connection. OPDbCommand unwraps this object
 * through GetTransaction when it is assigned as a command's transaction.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    internal class OPDbTransaction : DbTransaction
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly OPDbConnection innerConnection;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DbTransaction innerTransaction;

        /// <summary>
        /// Read from the inner transaction on each access.
        /// </summary>
        public override IsolationLevel IsolationLevel => innerTransaction.IsolationLevel;

        /// <summary>
        /// Returns the OPDbConnection wrapper, so it compares equal to the connection that began
        /// the transaction, which callers hold.
        /// </summary>
        protected override DbConnection DbConnection => innerConnection;

        internal OPDbTransaction(DbTransaction transaction, OPDbConnection connection)
        {
            innerTransaction = transaction;
            innerConnection = connection;
        }

        internal DbTransaction GetTransaction()
        {
            return innerTransaction;
        }

        public override void Commit()
        {
            // Read once, before the commit, so the Before, Error and After events all carry the
            // same value.
            var isolationLevel = IsolationLevel;
            var operationId = innerConnection.Listener.BeforeCommitTransaction(innerConnection.Provider, isolationLevel, innerConnection);
            try
            {
                innerTransaction.Commit();
            }
            catch (Exception ex)
            {
                innerConnection.Listener.CommitTransactionError(innerConnection.Provider, operationId, isolationLevel, innerConnection, ex);
                throw;
            }
            finally
            {
                // Runs whether or not the commit succeeded, so a failed commit produces Error
                // followed by After with the same id.
                innerConnection.Listener.AfterCommitTransaction(innerConnection.Provider, operationId, isolationLevel, innerConnection);
            }
        }

        public override void Rollback()
        {
            // Rollback reads the level once for the same reason and reports with Operation
            // "Rollback".
            var isolationLevel = IsolationLevel;
            var operationId = innerConnection.Listener.BeforeRollbackTransaction(innerConnection.Provider, isolationLevel, innerConnection);
            try
            {
                innerTransaction.Rollback();
            }
            catch (Exception ex)
            {
                innerConnection.Listener.RollbackTransactionError(innerConnection.Provider, operationId, isolationLevel, innerConnection, ex);
                throw;
            }
            finally
            {
                innerConnection.Listener.AfterRollbackTransaction(innerConnection.Provider, operationId, isolationLevel, innerConnection);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes only the provider transaction.
            innerTransaction.Dispose();
        }
    }
}
