// Stands in for Dapper.Contrib.Extensions.SqlMapperExtensions (package not served here):
// Insert/Update/Delete/Get by key on top of Dapper, with the TableNameMapper and GetDatabaseType hooks.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dapper.Contrib.Extensions
{
    public static class SqlMapperExtensions
    {
        public delegate string GetDatabaseTypeDelegate(IDbConnection connection);

        public delegate string TableNameMapperDelegate(Type type);

        /// <summary>Names the database kind of a connection (e.g. "mysqlconnection"); by default its type name.</summary>
        public static GetDatabaseTypeDelegate GetDatabaseType;

        /// <summary>When set, gives the table name of every entity type.</summary>
        public static TableNameMapperDelegate TableNameMapper;

        private static readonly ConcurrentDictionary<Type, EntityMap> Maps = new ConcurrentDictionary<Type, EntityMap>();

        public static T Get<T>(this IDbConnection connection, dynamic id, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var map = GetMap(typeof(T));
            var key = map.SingleKey();
            var quote = GetQuote(connection);
            var sql = $"select * from {quote(map.TableName)} where {quote(key.Name)} = @id";
            return connection.QueryFirstOrDefault<T>(sql, new { id = (object)id }, transaction, commandTimeout);
        }

        /// <summary>
        /// Inserts one entity and returns its generated key (also set on its [Key]/Id property; 0 when it has none), or inserts
        /// every item of a collection and returns the number of rows.
        /// </summary>
        public static async Task<int> InsertAsync<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var isList = TryGetElementType(typeof(T), out var type);
            var map = GetMap(type);
            var quote = GetQuote(connection);
            var columns = map.Properties.Where(p => !map.Keys.Contains(p) && !map.Computed.Contains(p)).ToList();
            var sql = $"insert into {quote(map.TableName)} ({string.Join(", ", columns.Select(p => quote(p.Name)))}) values ({string.Join(", ", columns.Select(p => "@" + p.Name))})";

            if (isList)
            {
                return await connection.ExecuteAsync(sql, entityToInsert, transaction, commandTimeout);
            }

            var keyProperty = map.Keys.FirstOrDefault();
            // With no key property this stub returns 0 without reading the identity, whereas
            // Dapper.Contrib still returns the generated identity in that case.
            if (keyProperty == null)
            {
                await connection.ExecuteAsync(sql, entityToInsert, transaction, commandTimeout);
                return 0;
            }

            // SCOPE_IDENTITY only sees the insert of its own batch; LAST_INSERT_ID is kept per connection.
            object identity;
            if (IsSqlServer(connection))
            {
                identity = await connection.ExecuteScalarAsync<object>(sql + "; select SCOPE_IDENTITY() id", entityToInsert, transaction, commandTimeout);
            }
            else
            {
                await connection.ExecuteAsync(sql, entityToInsert, transaction, commandTimeout);
                identity = await connection.ExecuteScalarAsync<object>("select LAST_INSERT_ID() id", null, transaction, commandTimeout);
            }

            var id = identity == null || identity is DBNull ? 0L : Convert.ToInt64(identity);
            if (keyProperty.CanWrite)
            {
                var keyType = Nullable.GetUnderlyingType(keyProperty.PropertyType) ?? keyProperty.PropertyType;
                keyProperty.SetValue(entityToInsert, Convert.ChangeType(id, keyType), null);
            }

            return (int)id;
        }

        /// <summary>Updates the row(s) of the entity (or of each item) by key; true when a row changed.</summary>
        public static async Task<bool> UpdateAsync<T>(this IDbConnection connection, T entityToUpdate, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            TryGetElementType(typeof(T), out var type);
            var map = GetMap(type);
            var keys = map.AllKeys();
            var quote = GetQuote(connection);
            var columns = map.Properties.Where(p => !keys.Contains(p) && !map.Computed.Contains(p));
            var sql = $"update {quote(map.TableName)} set {string.Join(", ", columns.Select(p => $"{quote(p.Name)} = @{p.Name}"))} where {WhereKeys(keys, quote)}";
            return await connection.ExecuteAsync(sql, entityToUpdate, transaction, commandTimeout) > 0;
        }

        /// <summary>Deletes the row(s) of the entity (or of each item) by key; true when a row was deleted.</summary>
        public static async Task<bool> DeleteAsync<T>(this IDbConnection connection, T entityToDelete, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            if (entityToDelete == null)
                throw new ArgumentException("Cannot Delete null Object", nameof(entityToDelete));

            TryGetElementType(typeof(T), out var type);
            var map = GetMap(type);
            var quote = GetQuote(connection);
            var sql = $"delete from {quote(map.TableName)} where {WhereKeys(map.AllKeys(), quote)}";
            return await connection.ExecuteAsync(sql, entityToDelete, transaction, commandTimeout) > 0;
        }

        private static string WhereKeys(List<PropertyInfo> keys, Func<string, string> quote)
        {
            return string.Join(" and ", keys.Select(p => $"{quote(p.Name)} = @{p.Name}"));
        }

        /// <summary>A collection (other than string) maps its element type; anything else maps itself.</summary>
        private static bool TryGetElementType(Type type, out Type elementType)
        {
            elementType = type;
            if (type == typeof(string)) return false;
            if (type.IsArray)
            {
                elementType = type.GetElementType();
                return true;
            }

            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (enumerable == null || !typeof(IEnumerable).IsAssignableFrom(type)) return false;
            elementType = enumerable.GetGenericArguments()[0];
            return true;
        }

        private static string DatabaseType(IDbConnection connection)
        {
            return (GetDatabaseType?.Invoke(connection) ?? connection.GetType().Name).ToLower();
        }

        private static bool IsSqlServer(IDbConnection connection)
        {
            return DatabaseType(connection) == "sqlconnection";
        }

        /// <summary>
        /// Every connection other than a SqlConnection is treated as MySQL in this stub (backtick
        /// quoting, LAST_INSERT_ID). Dapper.Contrib instead picks an adapter per known connection
        /// type and falls back to SQL Server for unknown ones.
        /// </summary>
        private static Func<string, string> GetQuote(IDbConnection connection)
        {
            if (IsSqlServer(connection)) return name => $"[{name}]";
            return name => $"`{name}`";
        }

        private static EntityMap GetMap(Type type)
        {
            return Maps.GetOrAdd(type, t => new EntityMap(t));
        }

        private class EntityMap
        {
            private readonly Type type;

            public EntityMap(Type type)
            {
                this.type = type;
                Properties = type.GetProperties().Where(p => p.GetCustomAttribute<WriteAttribute>()?.Write ?? true).ToList();
                ExplicitKeys = Properties.Where(p => p.GetCustomAttribute<ExplicitKeyAttribute>() != null).ToList();
                Keys = Properties.Where(p => p.GetCustomAttribute<KeyAttribute>() != null).ToList();
                // In this stub any [ExplicitKey] turns off the Id convention, whereas
                // Dapper.Contrib still takes a property named Id as the key when there is no
                // [Key], unless Id is itself an explicit key.
                if (Keys.Count == 0 && ExplicitKeys.Count == 0)
                {
                    var id = Properties.FirstOrDefault(p => string.Equals(p.Name, "id", StringComparison.CurrentCultureIgnoreCase));
                    if (id != null) Keys.Add(id);
                }
                Computed = Properties.Where(p => p.GetCustomAttribute<ComputedAttribute>() != null).ToList();
            }

            public List<PropertyInfo> Properties { get; }

            public List<PropertyInfo> Keys { get; }

            public List<PropertyInfo> ExplicitKeys { get; }

            public List<PropertyInfo> Computed { get; }

            /// <summary>The mapper wins, then [Table], then the type name.</summary>
            public string TableName => TableNameMapper?.Invoke(type) ?? type.GetCustomAttribute<TableAttribute>(false)?.Name ?? type.Name;

            public List<PropertyInfo> AllKeys()
            {
                var keys = Keys.Concat(ExplicitKeys).ToList();
                if (keys.Count == 0)
                    throw new ArgumentException($"Entity {type.Name} must have at least one [Key] or [ExplicitKey] property");
                return keys;
            }

            public PropertyInfo SingleKey()
            {
                // With no key this stub throws ArgumentException from AllKeys, whereas
                // Dapper.Contrib's Get throws DataException.
                var keys = AllKeys();
                if (keys.Count > 1)
                    throw new DataException($"Get<T> only supports an entity with a single [Key] or [ExplicitKey] property");
                return keys[0];
            }
        }
    }
}
