/*
 * Adds two stock queries to the same partial repository, each opening and disposing its own
 * APPServerContext. QueryStockData checks the scanned location text and sets the shared OrgID on
 * the instance. It then parses the location with AnalyzingStock and attaches the matching source
 * bill rows and the related stock status list when the request supplies what they need.
 * QueryStockStatus ignores its input and returns the full stock status list. Both return a
 * RetMessage that starts as Failure and holds a single "data" entry on success.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public partial class SelBillRepository : RepositoryBase<BaseEntity>, ISelBillRepository
    {
        /// <summary>
        /// Returns the parsed LOCATION under "data". Missing or blank required input yields a
        /// failure message rather than an exception.
        /// </summary>
        public async Task<RetMessage> QueryStockData(JObject data)
        {
            RetMessage jsonRet = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                string stockData = data["stockData"].ToStringEx();
                string sourceTranType = data["sourceTranType"].ToStringEx().ToUpper();
                string sourceBillNo = data["sourceBillNO"].ToStringEx();
                string tranType = data["tranType"].ToStringEx().ToUpper();
                string orgID = (data["orgID"].ToStringEx());

                // QM_STKAPPCHANGE is the only target type allowed without location text; every
                // other type returns a failure when stockData is blank.
                switch (data.Property("tranType").Value.ToString().ToUpperEx())
                {
                    case "QM_STKAPPCHANGE":
                        //目标单据 转代表 转仓库 质检移仓单
                        break;
                    default:
                        if (StringExtensions.IsNullOrWhiteSpace(stockData))
                        {
                            jsonRet.Message = "传参类型错误，位置信息为空";
                            return jsonRet;
                        }
                        break;
                }

                #region 库存扫描

                if (StringExtensions.IsNullOrWhiteSpace(tranType))
                {
                    jsonRet.Message = "传参类型错误，目标单据信息为空";
                    return jsonRet;
                }
                // OrgID is set on the repository instance before the location is parsed, and it
                // stays set for later calls on the same instance.
                OrgID = orgID;
                // The flag passed here comes from CheckBill.IsUsedVirtual for the target type.
                LOCATION location = await AnalyzingStock(context, stockData, CheckBill.IsUsedVirtual(tranType));
                //先解析条码是否满足直接下推条件

                if (StringExtensions.IsNullOrWhiteSpace(tranType))
                {
                    jsonRet.Message = "传参类型错误，目标单据信息为空";
                    return jsonRet;
                }
                //如果目标单据不为空、源单不为空，则增加反写通过，按单扫描源单，用于反写条码
                if (!StringExtensions.IsNullOrWhiteSpace(sourceTranType) && !StringExtensions.IsNullOrWhiteSpace(sourceBillNo))
                {
                    // FSRCINFO is replaced with the source bill rows only when both source type
                    // and bill number are given; otherwise it keeps whatever AnalyzingStock
                    // returned.
                    location.FSRCINFO = await context.Database.SqlQueryAsync<SOURCEBILLINFO>(CheckBill.GetSoureBillData(orgID, tranType, sourceTranType, sourceBillNo, 0));
                }
                //根据单据上的物料状态，把多样化的管理状态一并查出来。
                if (!StringExtensions.IsNullOrEmpty(location.FSTOCKSTATUSTYPE))
                {
                    // The status list is looked up only when the parsed location carries a status
                    // type, passing false, whereas QueryStockStatus passes an empty type and true.
                    location.FSTOCKSTATUSALL = await GetStockStatus(context, location.FSTOCKSTATUSTYPE, false);
                }
                jsonRet.Data.Add("data", location);
                jsonRet.Status = RetStatus.Success;

                #endregion

                return jsonRet;
            }
            finally
            {
                // The null-conditional call disposes the context on every exit path.
                context?.Dispose();
            }
        }

        /// <summary>
        /// The JObject argument is never read; each call returns the complete status list under
        /// "data".
        /// </summary>
        public async Task<RetMessage> QueryStockStatus(JObject data)
        {
            RetMessage jsonRet = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                List<Basic> stocks = await GetStockStatus(context, string.Empty, true);
                jsonRet.Data.Add("data", stocks);
                jsonRet.Status = RetStatus.Success;
                return jsonRet;
            }
            finally
            {
                context?.Dispose();
            }
        }
    }
}
