using Dapper.Contrib.Extensions;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    /// <summary>
    /// Base for Dapper repositories. Every call goes through the scoped factory's context for
    /// DatabaseName, so calls within one scope share a connection and any open transaction.
    /// Failures are logged with their inputs and rethrown with the original stack trace.
    /// </summary>
    internal abstract class BaseRepository<TEntity, TRepository> where TEntity : class, new()
    {
        private const string EntitySuffix = "Entity";
        private readonly IDapperContextFactory dapperContextFactory;

        protected IMapper Mapper { get; }

        protected ILogger Logger { get; }

        protected string DatabaseName { get; }

        /// <summary>
        /// The table name is the entity type name with "Entity" removed, e.g. OrderEntity becomes
        /// Order. Override this for tables that do not follow the rule.
        /// </summary>
        protected virtual string TableName => TableNameMapper.Invoke(typeof(TEntity));

        /// <summary>
        /// Replace Dapper.Contrib.Extensions.SqlMapperExtensions.TableNameMapper
        /// </summary>
        protected static Func<Type, string> TableNameMapper => (type) => $"{type.Name.Replace(EntitySuffix, string.Empty)}";

        public BaseRepository(IDapperContextFactory dapperContextFactory, IMapper mapper, Shared.ILogger<TRepository> logger, string databaseName)
        {
            this.dapperContextFactory = Guard.ArgumentNotNull(dapperContextFactory, nameof(dapperContextFactory));
            Mapper = Guard.ArgumentNotNull(mapper, nameof(mapper));
            Logger = Guard.ArgumentNotNull(logger, nameof(logger));
            DatabaseName = Guard.ArgumentNotNullOrWhiteSpace(databaseName, nameof(databaseName));
        }

        /// <summary>
        /// Runs once per closed generic type and sets process-wide Dapper.Contrib hooks, which
        /// affect every Dapper.Contrib call and not only this repository. Every run assigns the
        /// same values.
        /// </summary>
        static BaseRepository()
        {
            SqlMapperExtensions.GetDatabaseType = DbConnectionExtensions.GetDatabaseType;
            // Deferring to TableNameMapper gives insert, update and delete the same table names as
            // the hand-written select.
            SqlMapperExtensions.TableNameMapper = (type) => TableNameMapper.Invoke(type);
        }

        /// <summary>
        /// only for internal usage like ddd event store, not recommmended to use
        /// </summary>
        public async Task<List<TEntity>> QueryAsync(string sql, object? parameters = null, bool isReadDb = false)
        {
            Guard.ArgumentNotNullOrWhiteSpace(sql, nameof(sql));

            try
            {
                var entities = await GetDapperContext().QueryAsync<TEntity>(sql, parameters);

                // No rows yield an empty list, never null.
                return entities?.ToList() ?? new List<TEntity>();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, new { sql, parameters });

                throw;
            }
        }

        /// <summary>
        /// For common function, do not change repository/databases when call function
        /// if you really want to do this, please call be able to be explain your reason in code review
        /// </summary>
        public async Task<long> AddAsync(TEntity entity)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            try
            {
                // For a single entity Dapper.Contrib returns the generated key.
                return await GetDapperContext().AddAsync(entity);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, entity);

                throw;
            }
        }

        /// <summary>
        /// For common function, do not change repository/databases when call function
        /// if you really want to do this, please call be able to be explain your reason in code review
        /// </summary>
        public async Task<long> AddListAsync(IEnumerable<TEntity> entities)
        {
            Guard.ArgumentNotNull(entities, nameof(entities));

            try
            {
                // Passing a collection makes Dapper.Contrib insert each item and return the number
                // of inserted rows instead of a key.
                return await GetDapperContext().AddAsync(entities);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, entities);

                throw;
            }
        }

        /// <summary>
        /// For common function, do not change repository/databases when call function
        /// if you really want to do this, please call be able to be explain your reason in code review
        /// </summary>
        public async Task<bool> UpdateAsync(TEntity entity)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            try
            {
                // Returns false when no row matched the entity's key.
                return await GetDapperContext().UpdateAsync(entity);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, entity);

                throw;
            }
        }

        /// <summary>
        /// For common function, do not change repository/databases when call function
        /// if you really want to do this, please call be able to be explain your reason in code review
        /// </summary>
        public async Task<bool> UpdateListAsync(IEnumerable<TEntity> entities)
        {
            Guard.ArgumentNotNull(entities, nameof(entities));

            try
            {
                // Returns true if at least one row was updated.
                return await GetDapperContext().UpdateAsync(entities);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, entities);

                throw;
            }
        }

        /// <summary>
        /// For common function, do not change repository/databases when call function
        /// if you really want to do this, please call be able to be explain your reason in code review
        /// </summary>
        public async Task<bool> DeleteAsync(TEntity entity)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            try
            {
                // Returns false when no row matched the entity's key.
                return await GetDapperContext().DeleteAsync(entity);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, entity);

                throw;
            }
        }

        public async Task<T> ExecuteScalarAsync<T>(string sql, object? parameters = null)
        {
            Guard.ArgumentNotNullOrWhiteSpace(sql, nameof(sql));

            try
            {
                return await GetDapperContext().ExecuteScalarAsync<T>(sql, parameters);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, new { sql, parameters });

                throw;
            }
        }

        public async Task<TEntity?> QueryFirstAsync(string sql, object? parameters = null, bool isReadDb = false)
        {
            try
            {
                var entities = await GetDapperContext().QueryAsync<TEntity>(sql, parameters);

                // Returns null for no rows instead of throwing. The whole result is read first, so
                // the SQL should limit large results.
                return entities?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, new { sql, parameters });

                throw;
            }
        }

        public async Task<TEntity?> GetByIdAsync(long id)
        {
            // GetSelectSql ends in "where 1 = 1" so conditions can always be appended with "and",
            // e.g. "select * from Order where 1 = 1 and Id = @Id". An override must keep an open
            // where clause.
            var sql = GetSelectSql() + " and Id = @Id";

            try
            {
                var entities = await GetDapperContext().QueryAsync<TEntity>(sql, new { Id = id });

                return entities?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, new { sql, id });

                throw;
            }
        }

        public async Task<TEntity?> GetByGuidAsync(string guid)
        {
            const string guidKey = "Guid";
            // The column name and the parameter name must both be "Guid" to match the property of
            // the anonymous parameter object.
            var sql = GetSelectSql() + $" and {guidKey} = @{guidKey}";

            try
            {
                var entities = await GetDapperContext().QueryAsync<TEntity>(sql, new { Guid = guid });

                return entities?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, new { sql, guid });

                throw;
            }
        }

        protected virtual string GetSelectSql()
        {
            return $"select * from {TableName} where 1 = 1";
        }

        /// <summary>
        /// The factory must return a DapperContext. Any other IDapperContext becomes null here and
        /// fails on first use.
        /// </summary>
        protected virtual DapperContext GetDapperContext(bool @readonly = false)
        {
            return (dapperContextFactory.Create(DatabaseName, @readonly) as DapperContext)!;
        }
    }
}
