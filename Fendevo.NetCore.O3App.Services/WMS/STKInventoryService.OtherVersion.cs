/*
 * Checks the JSON parameters of an inventory-count scan and passes them unchanged to the
 * repository's QueryInventory, whose dictionary is returned. Every rejected input raises an
 * O3AppException with code 400 and never reaches the repository.
 */
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;

using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Services;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 盘点业务
    /// </summary>
    [MapTo(typeof(ISTKInventoryService), ServiceLifetime.Transient)]
    public class STKInventoryService : ServiceBase<BaseEntity, ISTKInventoryRepository>, ISTKInventoryService
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository">仓储</param>
        public STKInventoryService(ISTKInventoryRepository repository) : base(repository)
        {
            Init(repository);
        }

        /// <summary>
        /// 扫描盘点
        /// </summary>
        /// <param name="paramaters"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> QueryInventory(JObject paramaters)
        {
            // scanType must be present and its text form must parse as an int; the two failures
            // give different messages.
            if (!paramaters.ContainsKey("scanType"))
            {
                throw new O3AppException("【查询类型】传参类型错误，未定义", 400);
            }
            if (!int.TryParse(paramaters["scanType"].ToStringEx(), out int scanType))
            {
                throw new O3AppException("【查询类型】传参类型错误，值设定有误", 400);
            }
            // Mode 1 is a barcode scan and needs a non-empty barCodeNum. Any other integer, such
            // as 0, 2 or -1, takes the manual branch, which needs the keys count, itemNumber,
            // itemName, stockData and lot to exist but does not check their values.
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
                if (!paramaters.ContainsKey("count") || !paramaters.ContainsKey("itemNumber") || !paramaters.ContainsKey("itemName") ||
                    !paramaters.ContainsKey("stockData") || !paramaters.ContainsKey("lot"))
                {
                    throw new O3AppException("传参信息错误，存在未定义的参数", 400);
                }
            }
            // The parameters object reaches the repository as received, including any extra keys.
            return await (repository as ISTKInventoryRepository).QueryInventory(paramaters);
        }
    }
}
