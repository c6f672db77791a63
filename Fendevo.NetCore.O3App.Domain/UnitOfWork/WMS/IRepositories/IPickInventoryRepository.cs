/*
 * Declares a repository contract over BaseEntity for raw SQL access. It offers synchronous and
 * asynchronous queries that return a DataTable or typed lists, execution of one statement or a
 * batch with an int result, and bill number creation from a JSON string. It also converts a
 * decimal quantity between two units of a material.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface IPickInventoryRepository: IRepository<BaseEntity>
    {
        DataTable SqlQuery(string sql);
        /// <summary>
        /// The class and new() constraints let an implementation create T instances itself.
        /// </summary>
        List<T> SqlQuery<T>(string sql) where T : class, new();

        List<PickInventoryBarcodeInfo> GetBarcodeInfos(string sql);

        Task<List<T>> SqlQueryAsync<T>(string sql) where T : class, new();

        Task<int> ExecuteSqlAsync(List<string> sqlList);
        Task<int> ExecuteSqlAsync(string sql);

        Task<string> CreateBillNo(string billInfoJson);

        decimal QtyUnitConvert(string materialId, string unitFrom, string unitTo, decimal qty);
    }
}
