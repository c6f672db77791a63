/*
 * Validates a JSON query for current stock, then passes it unchanged to the repository. scanType
 * must be present and parse as an int. A value of 1 means a barcode lookup, which needs a
 * non-empty barCodeNum; any other number needs the keys count, itemNumber, itemName, stockData and
 * lot.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 即时库存查询
    /// </summary>
    [MapTo(typeof(ISTKInventoryService), ServiceLifetime.Transient)]
    public class STKInventoryService : ServiceBase<Domain.Interface.BaseEntity, ISTKInventoryRepository>, ISTKInventoryService
    {
        public STKInventoryService(ISTKInventoryRepository repository) : base(repository)
        {
            Init(repository);
        }

        /// <param name="paramaters"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<Dictionary<string, object>> QueryInventory(JObject paramaters)
        {
            #region 参数验证
            if (!paramaters.ContainsKey("scanType"))
            {
                throw new O3AppException("【查询类型】传参类型错误，未定义", 400);
            }
            int scanType;
            // Values such as "abc" or "1.5" fail int.TryParse and are rejected; every failure here
            // is an O3AppException with code 400.
            if(!int.TryParse(paramaters["scanType"].ToStringEx(),out scanType))
                throw new O3AppException("【查询类型】传参类型错误，值设定有误", 400);
            if (scanType == 1)
            {
                if (!paramaters.ContainsKey("barCodeNum"))
                {
                    throw new O3AppException("【条码】传参类型错误，未定义", 400);
                }

                if (string.IsNullOrEmpty(paramaters["barCodeNum"].ToStringEx()))
                {
                    throw new O3AppException("【条码】传参类型错误，值不能为空", 400);
                }
            }
            else
            {
                // Only the presence of these five keys is checked, not their values, so for
                // scanType 2 a request with all five keys set to empty still reaches the
                // repository.
                if (!paramaters.ContainsKey("count") || !paramaters.ContainsKey("itemNumber") ||
                    !paramaters.ContainsKey("itemName") || !paramaters.ContainsKey("stockData") ||
                    !paramaters.ContainsKey("lot"))
                {
                    throw new O3AppException("传参信息错误，存在未定义的参数", 400);
                }
            }
            #endregion
            
            return await repository.QueryInventory(paramaters);
        }
    }
}
