/*
 * Generic data-access contract for Entity-derived types. It covers inserts and updates for one
 * entity or a sequence, raw-SQL queries that return a list, a paged PageResult or the first row,
 * scalar execution, and lookup by numeric id or guid string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.Models;

namespace Fendevo.NetCore.O3App.Domain
{
    public interface IBaseRepository<TEntity> where TEntity : Entity
    {
        Task<long> AddAsync(TEntity entity);

        Task<long> AddAsync(IEnumerable<TEntity> entities);

        Task<bool> UpdateAsync(TEntity entity);

        Task<bool> UpdateAsync(IEnumerable<TEntity> entities);

        Task<List<TEntity>> QueryAsync(string sql, object parameters = null, bool isReadDb = false);

        /// <summary>
        /// The request type must derive from PagingQueryRequest, whose nullable Start and Length
        /// describe the window, while the result's TotalCount reports the overall count.
        /// </summary>
        Task<PageResult<TEntity>> PagingQueryAsync<TPagingRequest>(
            string sql,
            TPagingRequest parameters,
            bool isReadDb = false) where TPagingRequest : PagingQueryRequest;

        Task<TEntity> QueryFirstAsync(string sql, object parameters = null, bool isReadDb = false);

        Task<T> ExecuteScalarAsync<T>(string sql, object parameters = null);

        Task<TEntity> GetByIdAsync(long id);

        Task<TEntity> GetByGuidAsync(string guid);
    }
}
