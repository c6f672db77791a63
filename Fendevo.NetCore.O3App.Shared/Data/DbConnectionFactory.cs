/*
 * Turns a database name into a provider connection that is not yet opened. The endpoint is looked
 * up by name and either the main or the read-only connection string is chosen. A SqlClient or
 * MySQL connection is then created through its provider factory. The result is wrapped in
 * OPDbConnection together with the endpoint's CheckWhere, its provider name and a shared
 * diagnostic listener.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    /// <summary>
    /// 按站点配置创建提供程序的连接，并以 OPDbConnection 包装
    /// </summary>
    internal class DbConnectionFactory : IDbConnectionFactory
    {
        /// <summary>
        /// One listener serves all connections. It is named after this namespace,
        /// Fendevo.NetCore.O3App.Shared.Data, so subscribers pick it out by that name.
        /// </summary>
        private static readonly DiagnosticListener Listener = new DiagnosticListener(typeof(DbConnectionFactory).Namespace);

        private readonly IDbEndpointProvider endpointProvider;

        public DbConnectionFactory(IDbEndpointProvider endpointProvider)
        {
            this.endpointProvider = Guard.ArgumentNotNull(endpointProvider, nameof(endpointProvider));
        }

        public DbConnection GetConnection(string dbName, bool @readonly = false)
        {
            // Endpoints are fetched on every call, so the provider's current set is used; names
            // match under the dictionary's key comparer.
            if (!endpointProvider.GetEndpoints().TryGetValue(dbName, out var endpoint))
            {
                throw new KeyNotFoundException("未找到数据库配置：" + dbName);
            }

            // A read-only request falls back to the main connection string when no read-only
            // string is configured or it is blank.
            var connectionString = @readonly && !string.IsNullOrWhiteSpace(endpoint.ReadonlyConnectionString)
                ? endpoint.ReadonlyConnectionString
                : endpoint.ConnectionString;

            var connection = GetProviderFactory(endpoint.Provider).CreateConnection();
            connection.ConnectionString = connectionString;
            // The chosen string is set on both the inner connection and the wrapper.
            return new OPDbConnection(connection, endpoint.CheckWhere, endpoint.Provider, Listener) { ConnectionString = connectionString };
        }

        private static DbProviderFactory GetProviderFactory(string provider)
        {
            // Provider names must match these invariant names exactly, including case; any other
            // value throws NotSupportedException.
            switch (provider)
            {
                case "MySql.Data.MySqlClient":
                    return MySqlClientFactory.Instance;
                case "System.Data.SqlClient":
                    return SqlClientFactory.Instance;
                default:
                    throw new NotSupportedException("不支持的数据库提供程序：" + provider);
            }
        }
    }
}
