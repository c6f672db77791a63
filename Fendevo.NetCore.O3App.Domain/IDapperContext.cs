/*
 * A disposable database session that can begin, commit or roll back a transaction.
 */
using System;

namespace Fendevo.NetCore.O3App.Domain
{
    public interface IDapperContext : IDisposable
    {
        bool IsTransactionStarted { get; }

        void BeginTransaction();

        void Commit();

        void Rollback();
    }
}
