/*
 * Serves production material picking and returns with data access against the logged-in user's
 * database. It reads barcode check records and source bill rows, issues new bill numbers, reads
 * system parameters, converts quantities to an auxiliary unit, and builds and runs update
 * statements. Each method opens its own APPServerContext from LoginInfo and disposes it before
 * returning, so no connection or transaction is shared between calls. GetUpdateInventoryQtySqlStr
 * only gathers inventory update statements into a list; they run when that list is handed to
 * ExecuteTransactionAsync, which applies them all or none. Failures reach callers as
 * O3AppException carrying only the original message.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// 仓库仓储类(生产领料)
    /// </summary>
    [MapTo(typeof(IPickMtrlRepository), ServiceLifetime.Transient)]
    public class PickMtrlRepository : RepositoryBase<BaseEntity>, IPickMtrlRepository
    {
        #region 取条码检查记录
        /// <summary>
        /// 取条码检查记录
        /// </summary>
        /// <param name="barcode">条码</param>
        /// <returns></returns>
        public async Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfoAsync(string barcode)
        {
            // The try also covers creating the context, so a connection failure here also arrives
            // as O3AppException; the other methods create the context outside their try, so such a
            // failure reaches their callers unwrapped.
            try
            {
                await using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // A null barcode becomes an empty string and each single quote is doubled, so
                    // a barcode such as AB'1 is sent as the literal 'AB''1'.
                    string sqlStr = @"SELECT * FROM T_BD_BARCODERS
                                WHERE FBARCODE ='" + (barcode ?? string.Empty).Replace("'", "''") + "'";
                    return await dbContext.Database.SqlQueryAsync<BarcodeCheckInfo>(sqlStr);
                }
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }
        }
        #endregion

        #region 取来源单据 
        /// <summary>
        /// 取来源单据
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <returns></returns>

        public async Task<List<SOURCEBILLINFO>> GetSourceBillDataAsync(string sqlStr)
        {
            await using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                try
                {
                    // The query text comes from the caller and runs as given, with its result
                    // columns mapped onto SOURCEBILLINFO.
                    return await dbContext.Database.SqlQueryAsync<SOURCEBILLINFO>(sqlStr);
                }
                catch (Exception ex)
                {
                    throw new O3AppException(ex.Message);
                }
            }
        }
        #endregion

        #region 取生成生产领料单 新的单据编码
        /// <summary>
        /// 取生成生产领料单 新的单据编码
        /// </summary>
        /// <param name="strJson">JSON数据</param>
        /// <returns></returns>
        public async Task<string> CreateBillNo(string strJson, int billType)
        {
            await using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                try
                {

                    string strBillNo;
                    // Only the picking and return bill types get a number, and any other value
                    // returns an empty string rather than throwing. For example, ProduceReturnBill
                    // draws from PRD_RETURNMTRL and stores the number in FBILLNO of
                    // T_PRD_RETURNMTRL.
                    switch (billType)
                    {
                        case (int)BILL_TYPE.ProduceDispatchingBill: //生产领料单
                            strBillNo = CreateBilllNO(dbContext, strJson, "PRD_PICKMTRL", "T_PRD_PICKMTRL", "FBILLNO", null, null);
                            break;
                        case (int)BILL_TYPE.ProduceReturnBill: //生产退料单
                            strBillNo = CreateBilllNO(dbContext, strJson, "PRD_RETURNMTRL", "T_PRD_RETURNMTRL", "FBILLNO", null, null);
                            break;
                        default:
                            strBillNo = "";
                            break;
                    }
                    return strBillNo;
                }
                catch (Exception ex)
                {
                    throw new O3AppException(ex.Message);
                }
            }
        }
        #endregion

        #region 取系统参数配置信息
        /// <summary>
        /// 取系统参数配置信息
        /// </summary>
        /// <param name="key">KEY</param>
        /// <returns>系统参数配置信息</returns>
        public async Task<Hashtable> GetSystemParameters(string key)
        {
            await using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                try
                {
                    // The Hashtable is returned as PBValue builds it for the key; nothing here is
                    // awaited except disposing the context.
                    return dbContext.PBValue(key); ;
                }
                catch (Exception ex)
                {
                    throw new O3AppException(ex.Message);
                }
            }
        }
        #endregion

        /// <summary>
        /// 取物料辅助单位数量
        /// </summary>
        /// <param name="materialId">物料ID </param>
        /// <param name="unitFrom"> 来自单位 </param>
        /// <param name="unitTo">辅助单位</param>
        /// <param name="qty">数量</param>
        /// <returns></returns>
        public decimal GetQty2(string materialId, string unitFrom, string unitTo, decimal qty)
        {
            using (APPServerContext dbContextInit = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Runs synchronously and disposes the context as soon as GetMaterQty2 returns; the
                // trailing 6 is passed through unchanged.
                return GetMaterQty2(dbContextInit, materialId, unitFrom, unitTo, qty, 6); ;
            }
        }

        #region 执行更新操作的SQL　事物处理
        public async Task<int> ExecuteTransactionAsync(List<string> sqlStrList)
        {
            await using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                try
                {
                    // All statements share one transaction, so either every statement is committed
                    // or, on the first failure, all earlier ones are rolled back.
                    await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                    // Sums the rows reported by each statement, so three statements affecting 2, 0
                    // and 5 rows return 7. An empty list begins and commits an empty transaction
                    // and returns 0.
                    int affectRowCount = 0;
                    foreach (string strSQLstr in sqlStrList)
                    {
                        affectRowCount += await dbContext.Database.SqlNonQueryAsync(strSQLstr); ;
                    }
                    await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
                    return affectRowCount;
                }
                catch (Exception ex)
                {
                    // The rollback runs before the error is wrapped; if the rollback itself
                    // throws, that exception replaces the original one.
                    await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                    throw new O3AppException(ex.Message);
                }
            }
        }
        #endregion



        /// <summary>
        /// 取得更新库存和条码信息的SQL语句
        /// </summary>
        /// <param name="orgID">业务组织ID</param>
        /// <param name="inputMaterialList">物料信息</param>
        /// <param name="isPlus">领入否</param> 
        /// <param name="exeSqlStrList">SQL语句列表</param> 
        /// <returns>异常条码</returns>
        public string GetUpdateInventoryQtySqlStr(string orgID, List<BarCodeMsg<BD_BARCODERS2>> inputMaterialList, bool isPlus, ref List<string> exeSqlStrList)
        {
            using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                try
                {
                    // Statements are only appended to exeSqlStrList here and nothing is executed.
                    // The returned string holds whatever barcodes CalculateInventory reports as
                    // abnormal.
                    return APPWmsCommonFunc.CalculateInventory<BD_BARCODERS2>(dbContext, orgID, inputMaterialList, isPlus, ref exeSqlStrList);
                }
                catch (Exception ex)
                {
                    throw new O3AppException(ex.Message);
                }
            }
        }
    }
}
