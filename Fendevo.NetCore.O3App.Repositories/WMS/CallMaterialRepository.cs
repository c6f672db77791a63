/*
 * Runs raw SQL text and two helper lookups against a database context built from LoginInfo.DBAias
 * and LoginInfo.UserID. Every method opens its own APPServerContext and disposes it before
 * returning, so calls share no connection or transaction state. Query methods return a DataTable
 * or a list of T. Write methods wrap their statements in a transaction that is committed on
 * success and rolled back on any exception. Failures reach the caller as O3AppException carrying
 * only the original exception's message.
 */
using System.Data;
using System.Collections.Generic;
using System;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Shared.Utils;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain;
using Microsoft.AspNetCore.Http;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// <see cref="ICallMaterialRepository"/>实现
    /// </summary>
    [MapTo(typeof(ICallMaterialRepository), ServiceLifetime.Transient)]
    public class CallMaterialRepository : RepositoryBase<Domain.Interface.BaseEntity>, ICallMaterialRepository
    {

        #region SQL
        #region 执行SQL语句
        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns>数据集</returns>
        public DataTable SqlQuery(string sql)
        {

            //获取数据
            try
            {
                // A new context per call means the DataTable is fully built before the using block
                // disposes the connection.
                using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))//新开数据库连接 
                {
                    return dbContext.Database.SqlQuery(sql);
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message is carried over, so callers must catch O3AppException, not the
                // provider's own exception types.
                throw new O3AppException(ex.Message);
            }
        }
        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns>指定类型的集合数据</returns>
        public List<T> SqlQuery<T>(string sql) where T : class, new()
        {
            //获取数据
            try
            {
                // T needs a public parameterless constructor because of the class, new()
                // constraint.
                using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))//新开数据库连接 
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
        /// 执行SQL语句
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <returns>指定类型的集合数据</returns>
        public async Task<List<T>> SqlQueryAsync<T>(string sql) where T : class, new()
        {
            //获取数据
            try
            {
                // The await using declaration disposes the context asynchronously when the method
                // exits, including after the catch rethrows.
                await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);//新开数据库连接 
                // The inner call is awaited here, so its failures are caught below rather than
                // escaping through an unawaited task.
                return await dbContext.Database.SqlQueryAsync<T>(sql);

            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// 执行SQL，返回受影响行数。
        /// </summary>
        /// <param name="sqlList">SQL语句列表</param>
        /// <returns>受影响行数</returns>
        public async Task<int> ExecuteSqlAsync(List<string> sqlList)
        {
            // The context is declared outside the try so that the catch block can still use it to
            // roll back.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);//新开数据库连接 
            // This holds the running sum of affected rows across all statements.
            var count = 0;
            try
            {
                // All statements in the list share this one transaction, so they succeed or fail
                // together.
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                foreach (var sql in sqlList)
                {
                    // Statements run in list order. For example, statements affecting 2, 0 and 5
                    // rows give a count of 7.
                    count += await dbContext.Database.SqlNonQueryAsync(sql);
                }

                // An empty list still opens and commits a transaction, and the method returns 0.
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ///新增需要回滚处理
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                // The rollback runs before the rethrow, so none of the list's statements stay
                // applied after a failure.
                throw new O3AppException(ex.Message);

            }
            // This is reached only after a successful commit.
            return count;
        }
        /// <summary>
        /// 提交事务
        /// </summary>
        /// <param name="sqlList"></param>
        /// <returns></returns>
        public async Task<int> ExecuteTransactionAsync(List<string> sqlList)
        {
            // Follows the same steps as the list overload of ExecuteSqlAsync: one transaction,
            // statements run in order, and the affected-row counts summed.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);//新开数据库连接 
            var count = 0;
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                foreach (var sql in sqlList)
                {
                    // The first statement that throws stops the loop, and the catch below rolls
                    // back any earlier statements.
                    count += await dbContext.Database.SqlNonQueryAsync(sql);
                }
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ///新增需要回滚处理
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(ex.Message);
            }
            return count;
        }
        /// <summary>
        /// 执行SQL，返回受影响行数
        /// </summary>
        /// <param name="sql"></param>
        /// <returns>受影响行数</returns>
        public async Task<int> ExecuteSqlAsync(string sql)
        {
            // Even this single statement runs inside an explicit transaction, so a failure is
            // rolled back before the exception is rethrown.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);//新开数据库连接 
            try
            {
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                // The affected-row count is captured before the commit, and it is returned only if
                // the commit succeeds.
                int ret = await dbContext.Database.SqlNonQueryAsync(sql);
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
                return ret;
            }
            catch (Exception ex)
            {
                // Rollback is awaited before wrapping the error, so the transaction is closed
                // before disposal.
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(ex.Message);
            }
        }

        #endregion


        #endregion



        #region  拉转单功能不依赖入参模型

        /// <summary>
        /// 创建单据编码
        /// </summary>
        /// <param name="billInfoJson"></param>
        /// <returns></returns>
        public async Task<string> CreateBillNo(string billInfoJson)
        {
            // A dedicated context is opened only for generating the number, and it is disposed
            // once the result is returned.
            await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);//新开数据库连接 
            try
            {
                // The bill number is produced by CreateBilllNO from the caller's JSON plus the
                // fixed STK_PICKINVENTORY, T_STK_PICKINVENTORY and FBILLNO arguments, with two
                // empty trailing arguments.
                return CreateBilllNO(dbContext,billInfoJson,"STK_PICKINVENTORY"
                                                           , "T_STK_PICKINVENTORY",
                                                           "FBILLNO", "", "");
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }




        /// <summary>
        /// 根据单位转换获取物料数量。
        /// </summary>
        /// <param name="materialId">物料内码</param>
        /// <param name="unitFrom">原始单位</param>
        /// <param name="unitTo">目标单位</param>
        /// <param name="qty">数量</param>
        /// <returns>目标单位数量</returns>
        public decimal QtyUnitConvert(string materialId, string unitFrom, string unitTo, decimal qty)
        {
            // This is the only synchronous helper here that uses a plain using block, so the
            // context is disposed synchronously.
            using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                try
                {
                    // The material id, both unit codes and the quantity are passed unchanged to
                    // GetMaterQty2, and its result is returned as the converted quantity.
                    return GetMaterQty2(dbContext, materialId, unitFrom, unitTo, qty);
                }
                catch (Exception ex)
                {
                    throw new O3AppException(ex.Message);
                }
            }
        }

        #endregion


    }
}
