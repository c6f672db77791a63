/*
 * Static helpers shared by WMS repositories. CalculateInventory groups barcodes by every stock
 * dimension and sums their quantities. For each group it asks CheckBill.UpdateInventoryQty for an
 * update statement and appends that SQL to the caller's list instead of running it, so the caller
 * can execute it inside its own transaction. UpdateStkInventoryByConvertBill fills default keeper
 * and owner values and feeds the lines into CalculateInventory. CkeckFStockStatusId vets a stock
 * status for a transaction type, and SubmitToERP works directly on the queue table in a context of
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// WMS 公共方法: 即时库存计算、同步ERP
    /// </summary>
    public static class APPWmsCommonFunc
    {
        /// <summary>
        /// 新主键
        /// </summary>
        public static string UID()
        {
            // Each call returns a new GUID in its default string format.
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// 库存计算: 按库存维度汇总条码数量, isIn 为入库(加库存), 否则出库(减库存, 校验库存数量)。
        /// 生成的SQL加入 exeSqlList, 返回错误信息(空为通过)
        /// </summary>
        public static string CalculateInventory<T>(APPServerContext context, string orgID, List<BarCodeMsg<T>> barcodeList, bool isIn, ref List<string> exeSqlList)
        {
            // Each element is cast to the non-generic BarCodeMsg, so a single implementation
            // serves every barcode payload type.
            return CalculateInventory(context, orgID, barcodeList.Cast<BarCodeMsg>().ToList(), isIn, ref exeSqlList);
        }

        private static string CalculateInventory(APPServerContext context, string orgID, List<BarCodeMsg> barcodeList, bool isIn, ref List<string> exeSqlList)
        {
            // The key covers keeper, owner, material, stock, location, status, lot, aux property,
            // both dates, supplier and both units. Barcodes that differ in any of these become
            // separate inventory rows. Example: two barcodes of 5 and 3 with identical keys form
            // one group with a base quantity of 8.
            var groups = barcodeList.GroupBy(o => new
            {
                o.FKEEPERTYPEID,
                o.FKEEPERID,
                o.FOWNERTYPEID,
                o.FOWNERID,
                o.FMATERIALID,
                o.FSTOCKID,
                o.FSTOCKLOCID,
                o.FSTOCKSTATUSID,
                o.FLOT,
                o.FAUXPROPID,
                o.FKFDATE,
                o.FUSEFULDATE,
                o.FSUPPLYID,
                o.FBASEUNITID,
                o.FSECUNITID
            });
            foreach (var item in groups)
            {
                // Base and secondary quantities are summed separately for each group.
                decimal baseQty = item.Sum(o => o.FBASEQTY);
                decimal secQty = item.Sum(o => o.FSECUNITQTY);
                // For outbound the base quantity is negated, so a group of 8 is passed as -8. The
                // secondary quantity is passed unsigned in both directions.
                var value = new STKInventoryValue
                {
                    orgID = orgID,
                    KeeperType = item.Key.FKEEPERTYPEID,
                    KeeperID = item.Key.FKEEPERID,
                    OwnType = item.Key.FOWNERTYPEID,
                    OwerID = item.Key.FOWNERID,
                    MaterialID = item.Key.FMATERIALID,
                    StockID = item.Key.FSTOCKID,
                    StockPlaceID = item.Key.FSTOCKLOCID,
                    StockStatusID = item.Key.FSTOCKSTATUSID,
                    Lot = item.Key.FLOT,
                    AuxPropID = item.Key.FAUXPROPID,
                    KFDate = item.Key.FKFDATE,
                    UsefulDate = item.Key.FUSEFULDATE,
                    SupplyID = item.Key.FSUPPLYID,
                    BaseUnitID = item.Key.FBASEUNITID,
                    SecUnitID = item.Key.FSECUNITID,
                    BaseQty = isIn ? baseQty : -baseQty,
                    SecUnitQty = secQty
                };
                // Stock-quantity control is requested only for outbound, so only withdrawals are
                // checked against the stock on hand.
                var control = new STKInventoryControl { ControlStockQty = !isIn, FIsUseInventory = false };
                string message = CheckBill.UpdateInventoryQty(context, value, control, out string strSQL);
                // The first group that returns a message stops processing, and that message is
                // returned. SQL already added for earlier groups stays in exeSqlList, so a caller
                // must not execute the list after a non-empty result.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
                // A group can pass without producing SQL, in which case nothing is added.
                if (!string.IsNullOrEmpty(strSQL))
                {
                    exeSqlList.Add(strSQL);
                }
            }
            // An empty result means every group passed; an empty barcode list also returns an
            // empty result.
            return string.Empty;
        }

        /// <summary>
        /// 库存状态转换单更新库存: convertType 2 为转出(按分录库存状态减库存),
        /// 1 为转入(按待检库存状态 KCZT03_SYS 加库存)。sqlList 返回本次生成的SQL
        /// </summary>
        public static string UpdateStkInventoryByConvertBill(APPServerContext context, List<BarCodeMsg> entryList, string orgID, int convertType, ref List<string> sqlList)
        {
            // sqlList is replaced with a new list rather than appended to, so anything the caller
            // had in it is dropped.
            sqlList = new List<string>();
            // Blank keeper and owner types default to ORG_Organizations, and blank keeper and
            // owner ids default to orgID. For convertType 1 the status is replaced with the fixed
            // KCZT03_SYS id; otherwise the entry's own status is kept.
            var list = entryList.Select(o => new BarCodeMsg
            {
                FKEEPERTYPEID = o.FKEEPERTYPEID.IsNullOrEmpty() ? "ORG_Organizations" : o.FKEEPERTYPEID,
                FKEEPERID = o.FKEEPERID.IsNullOrEmpty() ? orgID : o.FKEEPERID,
                FOWNERTYPEID = o.FOWNERTYPEID.IsNullOrEmpty() ? "ORG_Organizations" : o.FOWNERTYPEID,
                FOWNERID = o.FOWNERID.IsNullOrEmpty() ? orgID : o.FOWNERID,
                FMATERIALID = o.FMATERIALID,
                FSTOCKID = o.FSTOCKID,
                FSTOCKLOCID = o.FSTOCKLOCID,
                FSTOCKSTATUSID = convertType == 1 ? "KCZT03_SYS" : o.FSTOCKSTATUSID,
                FLOT = o.FLOT,
                FAUXPROPID = o.FAUXPROPID,
                FKFDATE = o.FKFDATE,
                FUSEFULDATE = o.FUSEFULDATE,
                FSUPPLYID = o.FSUPPLYID,
                FBASEUNITID = o.FBASEUNITID,
                FSECUNITID = o.FSECUNITID,
                FBASEQTY = o.FBASEQTY,
                FSECUNITQTY = o.FSECUNITQTY
            }).ToList();
            // Only convertType 1 adds stock. Every other value, not just 2, subtracts with a stock
            // check.
            return CalculateInventory(context, orgID, list, convertType == 1, ref sqlList);
        }

        /// <summary>
        /// 库存状态是否允许本业务: 不可用的状态一律不允许, 销售出库不允许"不可销售", 领料不允许"不可领料"
        /// </summary>
        public static bool CkeckFStockStatusId(string tranType, string statusType, bool available, bool notSale, bool notGet, out string msg)
        {
            msg = string.Empty;
            // Transaction types are compared in upper case. Types that are not listed get only the
            // availability check.
            switch (tranType.ToUpperEx())
            {
                case "SAL_OUTSTOCK":
                case "SAL_OUTSTOCK_SUIT":
                    if (notSale) msg = "库存状态不允许销售!";
                    break;
                case "PRD_PICKMTRL":
                case "PRD_FEEDMTRL":
                case "SP_PICKMTRL":
                case "SUB_PICKMTRL":
                case "STK_OEMPICK":
                case "SUB_OUTSTKPICKMTL":
                    if (notGet) msg = "库存状态不允许领料!";
                    break;
            }
            // An unavailable status overwrites any earlier message, so its text wins when several
            // rules fail.
            if (!available) msg = "库存状态不可用!";
            // Returns true exactly when no rule set a message.
            return msg.Length == 0;
        }

        /// <summary>
        /// 立即同步ERP: 单据(内码或单号)在同步队列 T_SYN_QUEUE 中等待的任务立即处理并移出队列,
        /// 返回处理的单号; 数据库异常时返回失败及原因
        /// </summary>
        public static ToERPResult SubmitToERP(string dbAias, string tranType, List<string> billList)
        {
            // The result starts as a failure and becomes true only after both queue statements
            // have run.
            var result = new ToERPResult { ExecuteResult = false, Message = string.Empty };
            try
            {
                using (var context = new APPServerContext(dbAias, string.Empty))
                {
                    // Duplicates are removed so that each id gets one parameter. Each value is
                    // matched against both FSRCID and FSRCNO, so callers may pass internal ids or
                    // bill numbers.
                    var ids = billList.Distinct().ToList();
                    // Parameter names are @ID0, @ID1 and so on, in the provider's parameter
                    // syntax. Example: two ids give "FSRCID IN (@ID0,@ID1) OR FSRCNO IN
                    // (@ID0,@ID1)".
                    var names = ids.Select((o, i) => context.GetDBParName("@ID" + i)).ToList();
                    // The factory creates new parameter objects on every call, so the select and
                    // the delete each receive their own array.
                    Func<object[]> pars = () => ids.Select((o, i) => (object)context.CreateParameter("@ID" + i, o))
                        .Append(context.CreateParameter("@FSRCFORMID", tranType)).ToArray();
                    string where = " WHERE FSRCFORMID=" + context.GetDBParName("@FSRCFORMID")
                        + " AND (FSRCID IN (" + string.Join(",", names) + ") OR FSRCNO IN (" + string.Join(",", names) + "))";
                    // Bill numbers are read before the delete, which removes the same rows.
                    var dt = context.Database.SqlQuery("SELECT FSRCNO FROM T_SYN_QUEUE" + where, pars());
                    // The async delete is waited on synchronously because this method itself is
                    // synchronous.
                    context.Database.SqlNonQueryAsync("DELETE FROM T_SYN_QUEUE" + where, pars()).GetAwaiter().GetResult();
                    result.ExecuteResult = true;
                    // The message lists the distinct FSRCNO values found. It is empty when no
                    // queued row matched, while ExecuteResult is still true.
                    result.Message = string.Join(",", dt.Rows.Cast<System.Data.DataRow>().Select(r => r["FSRCNO"].ToStringEx()).Distinct());
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from opening the context, becomes a failed result
                // with the exception text; nothing is rethrown.
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
