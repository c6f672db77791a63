using Newtonsoft.Json;
using Fendevo.Data;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    /// <summary>
    /// Mixes synchronous members (SqlQuery, QtyUnitConvert) with Task-returning ones. Two members
    /// run a list of statements: ExecuteSqlAsync with a list, and ExecuteTransactionAsync. SqlQuery
    /// of T requires T to be a class with a public parameterless constructor.
    /// </summary>
    public interface ICallMaterialRepository : IRepository<BaseEntity>
    {
        /// <summary>
        /// 查询数据
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        DataTable SqlQuery(string sql);

        /// <summary>
        /// 泛型查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <returns></returns>
        List<T> SqlQuery<T>(string sql) where T : class, new();

        /// <summary>
        /// 兼容老代码的数据库连接方式
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <returns></returns>
        Task<List<T>> SqlQueryAsync<T>(string sql) where T : class, new();

        /// <summary>
        /// 使用Ado.net默认连接字符串执行事务
        /// </summary>
        /// <param name="sqlList"></param>
        /// <returns></returns>
        Task<int> ExecuteSqlAsync(List<string> sqlList);
        
        /// <summary>
        /// .Net Core方式事务执行
        /// </summary>
        /// <param name="sqlList"></param>
        /// <returns></returns>
        Task<int> ExecuteTransactionAsync(List<string> sqlList);

        /// <summary>
        /// 使用Ado.net默认连接字符串执行单条更新sql
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        Task<int> ExecuteSqlAsync(string sql);

        /// <summary>
        /// 创建编码
        /// </summary>
        /// <param name="billInfoJson"></param>
        /// <returns></returns>
        Task<string> CreateBillNo(string billInfoJson);

        /// <summary>
        /// 物料单位转换
        /// </summary>
        /// <param name="materialId"></param>
        /// <param name="unitFrom"></param>
        /// <param name="unitTo"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        decimal QtyUnitConvert(string materialId, string unitFrom, string unitTo, decimal qty);
    }
}
