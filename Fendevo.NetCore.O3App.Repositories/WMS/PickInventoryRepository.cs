/*
 * Runs raw SQL for pick-inventory work against the database picked by the current login, and
 * builds bill numbers and converts quantities through base-class helpers. Every method opens its
 * own APPServerContext from LoginInfo.DBAias and LoginInfo.UserID, does one job and disposes it,
 * so no connection or transaction spans two calls. Any failure is rethrown as O3AppException built
 * from the original message alone. Write methods run inside a transaction that commits on success
 * and rolls back before rethrowing.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// The attribute names IPickInventoryRepository with a transient lifetime, so each resolution
    /// should give a new instance.
    /// </summary>
    [MapTo(typeof(IPickInventoryRepository), ServiceLifetime.Transient)]
    public class PickInventoryRepository : RepositoryBase<BaseEntity>, IPickInventoryRepository
    {
        /// <summary>
        /// Returns the query's rows as a DataTable; the context is disposed as soon as the call
        /// returns from inside the using block.
        /// </summary>
        public DataTable SqlQuery(string sql)
        {
            try
            {
                using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    return dbContext.Database.SqlQuery(sql);
                }
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Maps each row to a new T, which must be a class with a parameterless constructor.
        /// </summary>
        public List<T> SqlQuery<T>(string sql) where T : class, new()
        {
            try
            {
                using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    return dbContext.Database.SqlQuery<T>(sql);
                }
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// The await using keeps the context alive until the awaited query finishes, then disposes
        /// it asynchronously.
        /// </summary>
        public async Task<List<T>> SqlQueryAsync<T>(string sql) where T : class, new()
        {
            try
            {
                await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
                return await dbContext.Database.SqlQueryAsync<T>(sql);
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Same path as SqlQuery&lt;T&gt;, fixed to PickInventoryBarcodeInfo rows.
        /// </summary>
        public List<PickInventoryBarcodeInfo> GetBarcodeInfos(string sql)
        {
            try
            {
                using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    return dbContext.Database.SqlQuery<PickInventoryBarcodeInfo>(sql);
                }
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// All statements run in list order inside one transaction, so if the third of five throws,
        /// the first two are rolled back too. An empty list begins and commits with nothing run.
        /// The method returns 0 after a commit.
        /// </summary>
        public async Task<int> ExecuteSqlAsync(List<string> sqlList)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            int iResult = 0;
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(continueOnCapturedContext: false);
                foreach (var sql in sqlList)
                {
                    await dbContext.Database.SqlNonQueryAsync(sql);
                }
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(continueOnCapturedContext: false);
                return iResult;
            }
            catch (Exception ex)
            {
                  // The rollback runs before the await using disposes the context; if the rollback
                  // itself throws, that exception replaces the wrapped one.
                  await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(continueOnCapturedContext: false);
                  throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// Single-statement form of the list overload, with the same transaction, rollback and
        /// return of 0.
        /// </summary>
        public async Task<int> ExecuteSqlAsync(string sql)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            int iResult = 0;
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(continueOnCapturedContext: false);
                await dbContext.Database.SqlNonQueryAsync(sql);
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(continueOnCapturedContext: false);
                return iResult;
            }
            catch (Exception ex)
            {
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(continueOnCapturedContext: false);
                throw new O3AppException(ex.Message);
            }
        }

        public async Task<string> CreateBillNo(string billInfoJson)
        {
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
               // CreateBilllNO runs synchronously on the context, given the bill key, table and
               // column, with empty strings for the last two arguments.
               return this.CreateBilllNO(dbContext, billInfoJson, "STK_PICKINVENTORY", "T_STK_PICKINVENTORY", "FBILLNO", "", "");
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        public decimal QtyUnitConvert(string materialId,string unitFrom,string unitTo,decimal qty)
        {
            using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                try
                {
                    // The try sits inside the using, so the context is still disposed after the
                    // exception is wrapped.
                    return this.GetMaterQty2(dbContext, materialId, unitFrom, unitTo, qty, 6);
                }
                catch (Exception ex)
                {
                    throw new O3AppException(ex.Message);
                }
            }
        }
    }
}
