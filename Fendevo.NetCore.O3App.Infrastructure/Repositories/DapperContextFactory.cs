/*
 * Hands out one DapperContext per database name and read/write mode, caching it in a dictionary so
 * that every repository asking for the same key during the factory's scoped lifetime shares its
 * connection and any transaction open on it. Disposal closes every cached context, and later
 * Create calls throw.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Data;
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Infrastructure.Repositories
{
    [MapTo(typeof(IDapperContextFactory), ServiceLifetime.Scoped)]
    internal sealed class DapperContextFactory : IDapperContextFactory, IDisposable
    {
        private readonly IDbConnectionFactory dbConnectionFactory;

        /// <summary>
        /// The finalizer passes false, so it only marks the factory disposed and leaves the cached
        /// contexts untouched.
        /// </summary>
        ~DapperContextFactory()
        {
            Dispose(false);
        }

        private ConcurrentDictionary<string, IDapperContext> contexts = new();
        private bool disposed = false;

        public DapperContextFactory(IDbConnectionFactory dbConnectionFactory)
        {
            this.dbConnectionFactory = Guard.ArgumentNotNull(dbConnectionFactory, nameof(dbConnectionFactory));
        }

        public IDapperContext Create(string dbName = "PDAServerContext", bool @readonly = false)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(DapperContextFactory), $"{nameof(DapperContextFactory)} is disposed");
            }

            // Key example: dbName "Orders" with readonly true gives "Orders_read"; the same name
            // with readonly false maps to a separate "Orders_write" context and connection.
            var contextKey = dbName + "_" + (@readonly ? "read" : "write");
            DebugPrint("Connection created: " + contextKey);

            if (!contexts.TryGetValue(contextKey, out var dapperContext))
            {
                // DapperContext opens the connection in its constructor when it is closed.
                dapperContext = new DapperContext(dbConnectionFactory.GetConnection(dbName, @readonly));//maybe multiple connections for the same key, but we take the last one
                contexts.AddOrUpdate(contextKey, dapperContext, (oldKey, oldValue) => dapperContext);
            }

            return dapperContext;
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// docs: https://learn.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose
        /// implementation of Microsoft docs: Implement a Basic Dispose Pattern
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Protect from being called multiple times.
                if (contexts != null && contexts.Count > 0)
                {
                    // Each context's Dispose rolls back a still-open transaction and closes its
                    // connection, so uncommitted work is lost here.
                    foreach (var item in contexts)
                    {
                        item.Value.Dispose();
                    }

                    contexts.Clear();
                    contexts = null;
                }

                DebugPrint("DapperContextFactory disposed.");
            }

            // Set on both paths, so a second Dispose returns early and Create throws
            // ObjectDisposedException.
            disposed = true;
        }

        private void DebugPrint(string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [INFO] Thread {Thread.CurrentThread.ManagedThreadId}: {message}");
        }
    }
}
