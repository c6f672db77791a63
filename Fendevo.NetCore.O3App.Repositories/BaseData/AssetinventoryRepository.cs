/*
 * Returns one page of stocktake plans from T_IAS_ASSETSINVENTORY, ordered by name descending. The
 * request JSON supplies pageNum and pageCount. Every plan is paged alike, with no per-user or
 * read-state filter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.IRepositories;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Newtonsoft.Json;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.Repositories.BaseData
{
    /// <summary>
    /// 资产盘点处理类
    /// </summary>
    [MapTo(typeof(IAssetinventoryRepository), ServiceLifetime.Transient)]
    public class AssetinventoryRepository : RepositoryBase<IAS_ASSETSINVENTORY>, IAssetinventoryRepository
    {
        public AssetinventoryRepository()
        {
        }

        /// <summary>
        /// 取得未查看完成的资产盘点数据
        /// </summary>
        public async Task<List<IAS_ASSETSINVENTORY>> GetAllAssetinventoryUnRead(Object data)
        {
            // The argument's ToString text is parsed as JSON and its fields are read dynamically.
            var getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

            // ROW_NUMBER ranks all plans by FNAME descending, and the window keeps ranks
            // ({1}-1)*{2}+1 to {1}*{2}, so pageNum 3 with pageCount 20 yields rows 41 to 60. Both
            // values pass through ToInt first, so only whole numbers are written into the SQL.
            var sql = string.Format(@"SELECT FBILLNO, FNAME, FDATE, FNOTE, FSTATUS, FCHECKDATE FROM (
                              SELECT     
							  FBILLNO,
                              FNAME,
							  FDATE,
							  FNOTE,
							  FSTATUS,
							  FCHECKDATE
                              , ROW_NUMBER() OVER (ORDER BY FNAME DESC) AS FROWNUM
                              FROM T_IAS_ASSETSINVENTORY) T
                              WHERE FROWNUM BETWEEN ({1}-1)*{2}+1 AND {1}*{2}
                              ORDER BY FNAME DESC ", LoginInfo.UserID, TypeExtend.ToInt((object)getData.pageNum), TypeExtend.ToInt((object)getData.pageCount));
            var retData = await context.Database.SqlQueryAsync<IAS_ASSETSINVENTORY>(sql);
            return retData;
        }

    }
}
