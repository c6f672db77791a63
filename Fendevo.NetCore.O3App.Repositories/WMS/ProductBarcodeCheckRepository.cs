/*
 * Runs a batch of barcode update statements, one per barcode, on a fresh context and reports the
 * barcodes whose statement changed no rows.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// 仓库仓储类(产品条码检查)
    /// </summary>
    [MapTo(typeof(IProductBarcodeCheckRepository), ServiceLifetime.Transient)]
    public class ProductBarcodeCheckRepository : RepositoryBase<BaseEntity>, IProductBarcodeCheckRepository
    {

        #region 执行更新SQL
        /// <summary>
        /// 执行更新SQL
        /// </summary>
        /// <param name="sqlList">条码与更新SQL的对应列表</param>
        /// <returns>异常状态条码 </returns>
        public async Task<List<string>> ExecuteAsync(Dictionary<string, string> sqlList)
        {
            await using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                List<string> errorBarcode = new List<string>();
                // Statements run one by one without a transaction, so earlier updates stay applied
                // if a later one changes nothing or throws, and exceptions propagate unwrapped.
                foreach (var sql in sqlList)
                {
                    // A statement affecting no rows marks its barcode, so {A: 1 row, B: 0 rows}
                    // returns [B], and an empty dictionary returns an empty list.
                    if (await dbContext.Database.SqlNonQueryAsync(sql.Value) <= 0)
                    {
                        errorBarcode.Add(sql.Key);
                    }
                }
                return errorBarcode;
            }
        } 
        #endregion
    }
}
