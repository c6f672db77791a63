/*
 * Declares a repository contract over BaseEntity with one asynchronous query that takes a JObject
 * and returns a string-keyed dictionary of object values.
 */
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories
{
    public interface ISTKInventoryRepository : IRepository<BaseEntity>
    {
        Task<Dictionary<string, object>> QueryInventory(JObject paramaters);
    }
}
