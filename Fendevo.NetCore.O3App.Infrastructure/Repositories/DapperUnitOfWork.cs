/*
 * Scopes one transaction on a shared IDapperContext: construction begins it, SaveChanges commits
 * it, and Dispose rolls it back if it is still open.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Threading;

namespace Fendevo.NetCore.O3App.Infrastructure.Repositories
{
    internal class DapperUnitOfWork : IDapperUnitOfWork, IDisposable
    {
        private readonly IDapperContext dapperContext;

        public DapperUnitOfWork(IDapperContext dapperContext)
        {
            this.dapperContext = Guard.ArgumentNotNull(dapperContext, nameof(dapperContext));

            // BeginTransaction throws if the context already has one open, so only one unit of
            // work can be active on a context until it commits or rolls back.
            this.dapperContext.BeginTransaction();
        }

        public void Dispose()
        {
            // rollback the unit of work if it is not commited or disposed
            if (dapperContext!.IsTransactionStarted)
            {
                dapperContext!.Rollback();
            }

            DebugPrint($"{nameof(DapperUnitOfWork)} disposed.");
        }

        /// <summary>
        /// save changes via commit transaction.
        /// </summary>
        public void SaveChanges()
        {
            // A second SaveChanges, or one after Dispose, lands here because Commit and Rollback
            // clear IsTransactionStarted.
            if (!dapperContext!.IsTransactionStarted)
            {
                throw new InvalidOperationException("Transaction have already been commited or disposed.");
            }

            dapperContext.Commit();
        }

        protected virtual void DebugPrint(string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [INFO] Thread {Thread.CurrentThread.ManagedThreadId}: {message}");
        }
    }
}
