/*
 * Reads the spare-part list with each part's summed stock, records take-in and take-out bills that
 * adjust spare-part stock, and records stock-take bills with per-line surplus and loss. Each
 * public method opens its own APPServerContext from the caller's LoginInfo database alias and user
 * ID, and disposes it in a finally block whether the work succeeds or throws. Every statement is
 * built as SQL text with string.Format or interpolation, and text values placed inside quotes pass
 * through EscapeSql first. Only SparePartStorage wraps its writes in a transaction, committing
 * after all stock checks pass.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.Equipment
{
    /// <summary>
    /// The attribute pairs the class with ISpareParRepository and a transient lifetime, so each
    /// resolution gets a new instance; the class has no fields, so nothing is carried between
    /// calls.
    /// </summary>
    [MapTo(typeof(ISpareParRepository), ServiceLifetime.Transient)]
    public class SparePartRepository : RepositoryBase<Domain.Interface.BaseEntity>, ISpareParRepository
    {
        public SparePartRepository()
        {
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling each single quote, so
        /// O'Ring becomes O''Ring; a null value becomes an empty string rather than the text null.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Takes a JSON payload and reads its equipID and sparePartName members through a dynamic
        /// object, picking one of four WHERE clauses from which of the two are non-empty.
        /// </summary>
        public async Task<List<GetSparePart>> GetSparePart(object data)
        {
            dynamic getData = JsonOperator.JsonDeserialize<object>(data.ToString());
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            List<GetSparePart> reData;
            string SQL;
            try
            {
                reData = new List<GetSparePart>();
                SQL = string.Empty;
                // The correlated subquery totals every inventory row keyed by the part's FINTERID,
                // and ISNULL turns a part with no inventory rows into a quantity of 0 instead of
                // NULL.
                SQL = @"SELECT 
                        S.FBILLNO,
                        S.FNAME,
                        S.FEQMODEL,
                        S.FINTERID,
                        ISNULL((SELECT SUM(FCOUNT) FROM T_ENG_SPAREINVENTORY WHERE FINTERID=S.FINTERID),0 ) AS FQTY
                        FROM T_ENG_EQSPAREPARTSLIST S";
                // All four branches keep only parts with FSTATUS 40 and FDELETED 0. Because the
                // WHERE clause tests S2.FINTERID, parts not linked to the given equipment are
                // dropped even though the join is a LEFT JOIN.
                if (!string.IsNullOrEmpty(getData.equipID.ToString()) && !string.IsNullOrEmpty(getData.sparePartName.ToString()))
                {
                    SQL += string.Format(@" LEFT JOIN T_ENG_EQUIPMENTENTRY6 S2 ON S2.FSPAREPARTSID=S.FINTERID 
                               WHERE S.FSTATUS=40 AND S.FDELETED=0  AND S2.FINTERID='{0}' AND S.FNAME LIKE '%{1}%'", EscapeSql(getData.equipID), EscapeSql(getData.sparePartName));
                }
                else if (!string.IsNullOrEmpty(getData.equipID.ToString()))
                {
                    SQL += string.Format(@" LEFT JOIN T_ENG_EQUIPMENTENTRY6 S2 ON S2.FSPAREPARTSID=S.FINTERID
                               WHERE S.FSTATUS=40 AND S.FDELETED=0  AND S2.FINTERID='{0}'", EscapeSql(getData.equipID));
                }
                else if (!string.IsNullOrEmpty(getData.sparePartName.ToString()))
                {
                    // The name filter is a substring match: a sparePartName of bear matches any
                    // part whose FNAME contains bear anywhere.
                    SQL += string.Format(@" WHERE S.FSTATUS=40 AND S.FDELETED=0  AND S.FNAME LIKE '%{0}%'", EscapeSql(getData.sparePartName));
                }
                else {
                    SQL += " WHERE S.FSTATUS=40 AND S.FDELETED=0";
                }
                reData = await context.Database.SqlQueryAsync<GetSparePart>(SQL);
                return reData;
            }
            finally
            {
                // Runs on the success path and when the query throws, so the context is released
                // either way.
                context?.Dispose();
            }
        }

        /// <summary>
        /// 备件领用
        /// </summary>
        public async Task<string> SparePartStorage(SparePartStorage SData)
        {
            // Records one take-in or take-out bill: a header row, one detail row per input line,
            // then a stock change per distinct part. An empty string is returned on success; a
            // missing take-type or short stock ends the call with an O3AppException.
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            string errMsg;
            string SQL;
            string interID;
            string FSystemNO;
            Dictionary<string, object> headData;
            List<Dictionary<string, object>> listData;
            List<KeyValuePair<object, decimal>> groupForList;

            try
            {
                errMsg = string.Empty;
                SQL = string.Empty;
                interID = string.Empty;
                FSystemNO = string.Empty;
                headData = SData.data;
                listData = SData.SData;
                // The take-type check runs before the transaction begins and before anything is
                // written, so a request without it leaves the database untouched.
                if (headData["FAddStorageTypeID"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("领用类型必填!");
                }
                // The stock check below refuses a take-out after the bill and some stock rows are
                // written, so they are written in one transaction, which the refusal rolls back.
                context.Database.BeginTransaction();
                #region 领用表头
                // This generated key ties the header row to every detail row inserted below.
                interID = Guid.NewGuid().ToStringEx();
                //单据编号
                FSystemNO = CreateBilllNO(context, JsonOperator.JsonSerialize(new { date = DateTime.Now }), "ENG_EqSparePartsCollection", "T_ENG_EQSPAREPARTSSTORAGE", "FSYSTEMNO", "", "");
                // FISINANDOUT stores basicType as a bare number, FSOURCE is fixed text, status is
                // written as 40, and the current user is stored as both checker and creator.
                await context.Database.SqlNonQueryAsync(string.Format(@"INSERT INTO T_ENG_EQSPAREPARTSSTORAGE
                                                           (FINTERID,FISINANDOUT,FSOURCE,FSUPPLYID,FEQUIPMENTID,FADDSTORAGETYPEID
                                                           ,FADDSTORAGEDATE,FNUMBER,FSYSTEMNO,FSTATUS,FCHECKERID,C_USER,C_YMD,FCHECKDATE,UID) 
                                                           VALUES('{0}',{1},'移动端','{2}'
                                                           ,'{3}','{4}'
                                                           ,'{5}','{6}','{7}',{8},'{9}'
                                                           ,'{10}','{11}','{12}','{13}')",
                                                           interID,
                                                           SData.basicType.ToInt(),
                                                           EscapeSql(headData["FSupplyID"].ToStringEx()),
                                                           EscapeSql(headData["FEquipmentID"].ToStringEx()),
                                                           EscapeSql(headData["FAddStorageTypeID"].ToStringEx()),
                                                           DateTime.Now,
                                                           EscapeSql(headData["FNumber"].ToStringEx()),
                                                           FSystemNO,
                                                           40,
                                                           LoginInfo.UserID,
                                                           LoginInfo.UserID,
                                                           DateTime.Now,
                                                           DateTime.Now, Guid.NewGuid().ToStringEx()));

                #endregion
                #region 领用明细           
                // Detail lines are numbered from 1 in the order they arrive in the list, and each
                // gets its own FDETAILID and UID.
                int entryID = 1;
                foreach (Dictionary<string, object> sub in listData)
                {
                    // FMONEY is computed here rather than taken from the input: a price of 2.5
                    // with an amount of 4 stores 10.
                    await context.Database.SqlNonQueryAsync(string.Format(@"INSERT INTO T_ENG_EQSPAREPARTSSTORAGEENTRY
                                                           (FINTERID,FDETAILID,FENTRYID,FSPAREPARTSID
                                                           ,FADDSTORAGEPRICE,FAMOUNT,FMONEY,FDESCRIPTION,UID)
                                                           VALUES('{0}','{1}'
                                                           ,{2},'{3}',{4}
                                                           ,{5}
                                                           ,{6}
                                                           ,'{7}','{8}')", interID, Guid.NewGuid().ToStringEx(), entryID++, EscapeSql(sub["FSparePartID"]), 
                                                           sub["FAddStoragePrice"].ToDecimal(), 
                                                           sub["FAmount"].ToDecimal(), 
                                                           sub["FAddStoragePrice"].ToDecimal() * sub["FAmount"].ToDecimal(), 
                                                           EscapeSql(sub["FNote"]), Guid.NewGuid().ToStringEx()));

                }

                #endregion
                //更新备件库存
                //领出减少，领入增加
                //基本类型-1领出,1领入
                var listGroupByed = listData.GroupBy(x => x["FSparePartID"]).ToList();
                // Lines are grouped by part ID and their amounts summed, then multiplied by
                // basicType, so a take-out (-1) with two lines of 3 and 2 for the same part yields
                // -5. The stock check and the update therefore act once on the part's total rather
                // than line by line.
                groupForList = listGroupByed.ToDictionary(a => a.Key, b => SData.basicType.ToDecimal() * b.Sum(o => o["FAmount"].ToDecimal())).ToList();


                //更新备件库
                foreach (KeyValuePair<object, decimal> sub in groupForList)
                {
                    // Only take-outs are checked. With 4 in stock and a signed value of -5, 4 is
                    // less than 5 and the exception ends the call before the commit.
                    if (SData.basicType.ToInt() == -1)
                    {
                        var count = context.Database.SqlQuery($"SELECT SUM(FCOUNT) FROM T_ENG_SPAREINVENTORY WHERE FINTERID='{EscapeSql(sub.Key)}'");
                        if (count.Rows[0][0].ToDecimal() < -sub.Value.ToDecimal())
                        {
                            throw new O3AppException("备件领用失败，备件库存数量不足");
                        }
                    }

                    // The row is read again here because the update below builds its new count
                    // from the first row's FCount.
                    DataTable Inventory = context.Database.SqlQuery($"SELECT * FROM T_ENG_SPAREINVENTORY WHERE FINTERID='{EscapeSql(sub.Key)}'");

                    // With an existing row the new count is the old count plus the signed change,
                    // for example 10 + (-5) = 5, and the UPDATE writes it to every row with that
                    // FINTERID. With no row, a new one is inserted holding the signed change
                    // itself.
                    if (Inventory.Rows.Count > 0)
                    {
                        //更新
                        await context.Database.SqlNonQueryAsync(string.Format(@"UPDATE T_ENG_SPAREINVENTORY 
                                                                   SET FCOUNT={0}
                                                                   WHERE FINTERID='{1}'", Inventory.Rows[0]["FCount"].ToDecimal() +
                                                                   sub.Value.ToDecimal(), EscapeSql(sub.Key)));
                    }
                    else
                    {
                        //新增
                        await context.Database.SqlNonQueryAsync(string.Format(@"INSERT INTO T_ENG_SPAREINVENTORY(FINTERID,FCOUNT,UID) 
                                                                   VALUES('{0}',{1},'{2}')", EscapeSql(sub.Key), sub.Value.ToDecimal(), Guid.NewGuid().ToStringEx()));
                    }
                }


                // Reached only after every grouped part has passed its check and been written, so
                // the header, details and stock changes are committed together.
                context.Database.CommitTransaction();
                return errMsg;
            }
            finally
            {
                context?.Dispose();
            }

        }


        /// <summary>
        /// 备件盘点
        /// </summary>
        public async Task<string> SparePartInventory(SparePartStorage SData)
        {
            // Records a stock-take bill: a header and one detail row per counted part, each
            // holding the counted quantity, the book quantity and the surplus or loss between
            // them. Unlike SparePartStorage, it writes no inventory rows and opens no transaction.
            // An empty string is returned on success.
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            string errMsg;
            string SQL;
            string interID;
            string FBillNO;
            string FSTOCKPEOID;
            Dictionary<string, object> headData;
            List<Dictionary<string, object>> listData;

            try
            {
                errMsg = string.Empty;
                SQL = string.Empty;
                interID = string.Empty;
                FBillNO = string.Empty;
                FSTOCKPEOID = "";
                headData = SData.data;
                listData = SData.SData;
                #region 领用表头
                interID = Guid.NewGuid().ToStringEx();

                // A supplied bill number is used as is after a lookup; the call fails with code
                // 400 when that lookup returns a single existing bill with the same number.
                // Without a supplied number, one is generated for the stock-take table.
                if (!headData["FNumber"].ToStringEx().IsNullOrEmpty())
                {
                    DataTable FBillNOResult = context.Database.SqlQuery($@"SELECT 
                        S.FBILLNO                       
                        FROM T_ENG_SPARESTOCK S WHERE S.FBILLNO='{EscapeSql(headData["FNumber"].ToStringEx())}'");
                    if (FBillNOResult != null && FBillNOResult.Rows.Count == 1)
                    {
                        throw new O3AppException("盘点编号已重复！", 400);

                    }
                    FBillNO = headData["FNumber"].ToStringEx();
                }
                else
                {
                    //单据编号
                    FBillNO = CreateBilllNO(context, JsonOperator.JsonSerialize(new { date = DateTime.Now }), "ENG_SpareStock", "T_ENG_SPARESTOCK", "FBILLNO", "", "");
                }
                string FName = string.Empty;
                // An empty name falls back to the fixed default text.
                if (string.IsNullOrEmpty(headData["FName"].ToStringEx()))
                {
                    FName = "备件盘点";
                }
                else
                {
                    FName = headData["FName"].ToStringEx();
                }

                // The stock-taker comes from the header when given. Otherwise, when the login
                // carries a PAID and PAType is "1", the employee whose FNUMBER equals PAID
                // supplies the ID. In every other case, including no matching employee, it stays
                // empty.
                if (headData["FSTOCKPEOID"].ToStringEx() != "")
                {
                    FSTOCKPEOID = headData["FSTOCKPEOID"].ToStringEx();
                }
                else if (!LoginInfo.PAID.IsNullOrEmpty() && LoginInfo.PAType.Equals("1"))
                {
                    string fStockpeoID = context.Database.SqlQueryString($@"SELECT FINTERID FROM T_HR_EMPINFO WHERE FNUMBER='{EscapeSql(LoginInfo.PAID)}'");
                    if (fStockpeoID != "")
                    {
                        FSTOCKPEOID = fStockpeoID;
                    }
                }
                else
                {
                    FSTOCKPEOID = "";
                }

                //如果不环境存在用户检查，用C_USER会报错
                if (!string.IsNullOrEmpty(LoginInfo.UserID))
                {
                    // With a user ID both C_USER and FSTOCKPEOID are stored, even when FSTOCKPEOID
                    // is empty.
                    await context.Database.SqlNonQueryAsync(string.Format(@"INSERT INTO T_ENG_SPARESTOCK
                                                           (FINTERID,FSTOCKNAME,FSPAREDATE,FSTOCKPEOID,C_USER,FBILLNO,UID)
                                                            VALUES('{0}','{1}','{2}','{3}','{4}'
                                                            ,'{5}','{6}')", interID, EscapeSql(FName), DateTime.Now, EscapeSql(FSTOCKPEOID), LoginInfo.UserID, EscapeSql(FBillNO), Guid.NewGuid().ToStringEx()));
                }
                else
                {
                    //用户不存在，不记录用户FSTOCKPEOID,C_USER
                    await context.Database.SqlNonQueryAsync(string.Format(@"INSERT INTO T_ENG_SPARESTOCK
                                                           (FINTERID,FSTOCKNAME,FSPAREDATE,FBILLNO,UID)
                                                            VALUES('{0}','{1}','{2}'
                                                            ,'{3}','{4}')", interID, EscapeSql(FName), DateTime.Now, EscapeSql(FBillNO), Guid.NewGuid().ToStringEx()));

                }

                #endregion
                #region 领用明细
                int entryID = 1;
                // Surplus and loss are each clamped at zero, so at most one is positive. With
                // FAmount 12 counted against FQty 10 on the books, surplus is 2 and loss 0. With 7
                // against 10, surplus is 0 and loss 3. Equal values give 0 for both.
                foreach (Dictionary<string, object> sub in listData)
                {
                    //盘盈的数量
                    decimal FSURPLUS = sub["FAmount"].ToDecimal() - sub["FQty"].ToDecimal() > 0 ? (sub["FAmount"].ToDecimal() - sub["FQty"].ToDecimal()) : 0;
                    //盘亏的数量
                    decimal FLose = sub["FQty"].ToDecimal() - sub["FAmount"].ToDecimal() > 0 ? (sub["FQty"].ToDecimal() - sub["FAmount"].ToDecimal()) : 0;
                    // FAmount, the counted quantity, goes into FREALQUANTITY, and FQty, the book
                    // quantity, goes into FCOUNT. The part ID is stored in FSBOM.
                    await context.Database.SqlNonQueryAsync(string.Format(@"INSERT INTO T_ENG_SPARESTOCKENTRY
                                                               (FINTERID,FDETAILID,FENTRYID,FSBOM
                                                               ,FREALQUANTITY,FCOUNT,FSURPLUS,FLOSE,UID)
                                                               VALUES('{0}','{1}'
                                                               ,{2},'{3}',{4}
                                                               ,{5},{6},{7},'{8}')", interID, Guid.NewGuid().ToStringEx(), entryID++,
                                                               EscapeSql(sub["FSparePartID"]), sub["FAmount"].ToDecimal(), sub["FQty"].ToDecimal(), FSURPLUS, FLose, Guid.NewGuid().ToStringEx()));


                }
                #endregion
                return errMsg;
            }
            finally
            {
                context?.Dispose();
            }

        }
    }
}
