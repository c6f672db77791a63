/*
 * Disposable unit of work exposing a single SaveChanges operation.
 */
using System;

namespace Fendevo.NetCore.O3App.Domain
{
    public interface IDapperUnitOfWork : IDisposable
    {
        void SaveChanges();
    }
}
