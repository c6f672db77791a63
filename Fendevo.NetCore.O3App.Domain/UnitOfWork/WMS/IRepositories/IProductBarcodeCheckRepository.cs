/*
 * Declares a repository contract over BaseEntity with one asynchronous member that takes a
 * string-to-string dictionary and returns a string list.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface IProductBarcodeCheckRepository : IRepository<BaseEntity>
    {
        Task<List<string>> ExecuteAsync(Dictionary<string, string> sqlList);
    }
}
