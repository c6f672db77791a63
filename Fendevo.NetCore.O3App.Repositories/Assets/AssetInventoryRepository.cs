/*
 * Backs the asset stocktake screens against the T_IAS_ASSETS tables. GetAssetInventory loads a
 * plan by bill number, refuses it once ENTRY1 has rows, and attaches the staged counts from
 * ENTRY3. GetAssets looks up one asset card. TemporaryStorage either replaces the staged ENTRY3
 * counts or moves them into ENTRY2, so ENTRY3 acts as a scratch area shared by the save and submit
 * paths. Each method opens its own context for the logged-in user.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.Assets
{
    [MapTo(typeof(IAssetInventoryRepository), ServiceLifetime.Transient)]
    public class AssetInventoryRepository : RepositoryBase<BaseEntity>, IAssetInventoryRepository
    {
        public AssetInventoryRepository()
        {
        }

        /// <summary>
        /// Turns any value into text and doubles each single quote so it stays inside a quoted SQL
        /// literal, e.g. O'Neil becomes O''Neil; a null result becomes an empty string.
        /// </summary>
        private static string SqlEscape(object value)
        {
            string text = Convert.ToString(value);
            return text == null ? string.Empty : text.Replace("'", "''");
        }

        #region 获取资产盘点方案
        public async Task<List<GetAssetInventory>> GetAssetInventory(Inventory SData)
        {
            using (var context = new Data.APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // Resolves the internal FINTERID from the bill number; every later query keys on
                // this id, and an empty result means the plan does not exist.
                string finterID = context.Database.SqlQueryString("SELECT FINTERID FROM T_IAS_ASSETSINVENTORY WHERE FBILLNO='" + SqlEscape(SData.FBILLNO) + "'");
                if (finterID == "")
                {
                    throw new Domain.O3AppException("该资产盘点方案不存在!!");
                }
                // Once ENTRY1 holds any row for the plan, it is rejected instead of being loaded
                // for counting.
                DataTable card = context.Database.SqlQuery("SELECT * FROM T_IAS_ASSETSINVENTORYENTRY1 WHERE FINTERID='" + SqlEscape(finterID) + "'");
                if (card.Rows.Count > 0)
                {
                    throw new Domain.O3AppException("该盘点方案已产生资产差异表!!");
                }
                // Header fields are read again by the same bill number that the id lookup just
                // found, and the reData[0] assignment below depends on this.
                var reData = await context.Database.SqlQueryAsync<GetAssetInventory>("SELECT FINTERID,FBILLNO,FNAME FROM T_IAS_ASSETSINVENTORY WHERE FBILLNO='" + SqlEscape(SData.FBILLNO) + "'");
                // Staged counts from ENTRY3 are left-joined to the asset card, so a staged asset
                // id with no card still appears, with null number, name, model and FNUM.
                card = context.Database.SqlQuery(@"SELECT T02.FASSETID,
                                                T03.FNUMBER,T03.FNAME,T03.FMODEL,T03.FNUM,
                                                T02.FQTY
                                                FROM T_IAS_ASSETSINVENTORYENTRY3 T02
                                                LEFT JOIN T_IAS_ASSETS T03 ON T03.FINTERID=T02.FASSETID
                                                WHERE T02.FINTERID='" + SqlEscape(finterID) + "'");
                if (card.Rows.Count > 0)
                {
                    reData[0].Deposit = card;
                }
                return reData;
            }
        }
        #endregion

        #region 获取实物卡片
        public async Task<List<GetAssets>> GetAssets(Inventory SData)
        {
            using (var context = new Data.APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // The request's FBILLNO carries an asset card number here and is matched against
                // FNUMBER, not against a stocktake bill.
                var reData = await context.Database.SqlQueryAsync<GetAssets>(@"SELECT FINTERID,FNUMBER,FNAME,FMODEL,FNUM 
                                                                                        FROM T_IAS_ASSETS 
                                                                                        WHERE FNUMBER='" + SqlEscape(SData.FBILLNO.ToStringEx()) + "'");
                if (reData.Count <= 0)
                {

                    throw new Domain.O3AppException("该资产信息不存在!!");
                }
                return reData;
            }
        }
        #endregion

        #region 暂存盘点方案
        public async Task<string> TemporaryStorage(Temporary SData)
        {
            string reData = string.Empty;
            using (var context = new Data.APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                var listData = SData.SData;
                // Existence is checked by bill number, but every write below keys on
                // SData.FINTERID, so the caller must send the id that belongs to this bill.
                DataTable card = context.Database.SqlQuery("SELECT * FROM T_IAS_ASSETSINVENTORY WHERE FBILLNO='" + SqlEscape(SData.FBILLNO) + "'");
                if (card.Rows.Count == 0)
                {
                    throw new Domain.O3AppException("该资产盘点方案不存在!!");
                }
                // Both branches run inside one transaction, so a save's delete and inserts, or a
                // submit's inserts and delete, are committed together.
                context.Database.BeginTransaction();
                // basicType 1 rewrites the staged counts and 2 moves them into ENTRY2; any other
                // value commits without writing and returns an empty string.
                switch (SData.basicType.ToStringEx())
                {
                    case "1":
                        // Staging is replaced, not merged: all ENTRY3 rows of the plan are deleted
                        // before the list is inserted again.
                        await context.Database.SqlNonQueryAsync("DELETE FROM T_IAS_ASSETSINVENTORYENTRY3 WHERE FINTERID='" + SqlEscape(SData.FINTERID.ToStringEx()) + "'");
                        for (int i = 0; i < listData.Count; i++)
                        {
                            // Each row gets two fresh GUIDs, for FDETAILID and UID, and the item's
                            // FNUM goes into FQTY as an unquoted number.
                            await context.Database.SqlNonQueryAsync(@"INSERT INTO T_IAS_ASSETSINVENTORYENTRY3
                                                                   (FDETAILID,FINTERID,FASSETID,FQTY,UID)
                                                                   VALUES('" + Guid.NewGuid().ToStringEx() + @"','" + SqlEscape(SData.FINTERID.ToStringEx()) + @"'
                                                                   ,'" + SqlEscape(listData[i]["FASSETID"].ToStringEx()) + @"'," + listData[i]["FNUM"].ToDecimal() + @"
                                                                   ,'" + Guid.NewGuid().ToStringEx() + @"')");
                        }
                        reData = "暂存成功!!";
                        break;
                    case "2":
                        string fEntryID = context.Database.SqlQueryString(@"SELECT MAX(FENTRYID) FROM T_IAS_ASSETSINVENTORYENTRY2 
                                                                         WHERE FINTERID = '" + SqlEscape(SData.FINTERID.ToStringEx()) + "'");
                        int FENTRYID = fEntryID.ToInt() + 1;
                        for (int a = 0; a < listData.Count; a++)
                        {
                            // FENTRYID++ hands out the current number and then advances it, so
                            // with an existing maximum of 4, three submitted rows get 5, 6 and 7.
                            await context.Database.SqlNonQueryAsync(@"INSERT INTO T_IAS_ASSETSINVENTORYENTRY2
                                                                   (FDETAILID,FINTERID,FASSETID,FNUM,FNOTE,UID,FENTRYID)
                                                                   VALUES('" + Guid.NewGuid().ToStringEx() + @"','" + SqlEscape(SData.FINTERID.ToStringEx()) + @"'
                                                                   ,'" + SqlEscape(listData[a]["FASSETID"].ToStringEx()) + @"'," + listData[a]["FNUM"].ToDecimal() + @"
                                                                   ,'" + SqlEscape(listData[a]["FNOTE"].ToStringEx()) + @"','" + Guid.NewGuid().ToStringEx() + @"'
                                                                   ," + FENTRYID++ + @")");
                        }
                        // After the counts are in ENTRY2 the staging rows are cleared, so a later
                        // load shows no pending staged counts.
                        await context.Database.SqlNonQueryAsync("DELETE FROM T_IAS_ASSETSINVENTORYENTRY3 WHERE FINTERID='" + SqlEscape(SData.FINTERID.ToStringEx()) + "'");
                        reData = "提交成功!!";
                        break;
                    default:
                        break;
                }
                context.Database.CommitTransaction();
                return await Task.Run(() => reData);
            }
        }
        #endregion
    }
}
