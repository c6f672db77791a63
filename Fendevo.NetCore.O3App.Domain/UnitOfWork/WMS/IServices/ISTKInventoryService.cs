/*
 * Declares an inventory query that takes loosely typed JSON parameters and returns its result as a
 * string-keyed dictionary.
 */
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    public interface ISTKInventoryService : IService<BaseEntity>
    {
        Task<Dictionary<string, object>> QueryInventory(JObject paramaters);
    }
}
