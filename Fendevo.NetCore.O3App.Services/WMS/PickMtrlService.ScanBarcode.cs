/*
 * Records scanned barcodes against warehouse picking documents and synchronizes barcode state back
 * to the database, all through the IPickMtrlRepository held as Repository. ScanBarcode sets stock
 * status and logs the scan. It stops with a joined message if any barcode carries error type 100
 * or 1000. Otherwise, inside one unit-of-work transaction, it updates header totals, works out a
 * fractional box count from source-document quantities, and saves that count and the barcode
 * records. BarcodesNowSynchronization uses the repository's transaction to sync detail lists,
 * rewrite each barcode's stock, location and status, run sync tasks for collected bill ids, and
 * save records on success. Both roll back and rethrow on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Services.ERPSyn;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using System.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.CMM;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.PUR.Model;


namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(IPickMtrlService), ServiceLifetime.Transient)]
    public class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        /// <summary>
        /// 转义筛选表达式字符串中的单引号
        /// </summary>
        private static string SqlValue(object value)
        {
            // Doubles single quotes so the value can sit inside a quoted literal of a
            // DataTable.Select filter, e.g. A'B becomes A''B. Convert.ToString turns a null object
            // into an empty string.
            return Convert.ToString(value)?.Replace("'", "''");
        }

        /// <summary>
        /// 在事务中创建带参数的命令(参数值按字符串绑定)
        /// </summary>
        private static IDbCommand CreateCommand(IDbTransaction dbTran, string sql, IDictionary<string, object> parameters)
        {
            // The caller owns and must dispose the returned command. Every value is bound as a
            // string, so a null value reaches the database as an empty string rather than DBNull.
            var command = dbTran.Connection.CreateCommand();
            // Enlisting the command in the transaction lets it run with the same transaction as
            // the other writes and see their uncommitted rows.
            command.Transaction = dbTran;
            command.CommandText = sql;
            foreach (var item in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = item.Key;
                parameter.Value = Convert.ToString(item.Value);
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>
        /// 扫描条码(返写单据明细)
        /// </summary>
        /// <param name="barcodeList"></param>
        /// <param name="createorId"></param>
        /// <param name="billType"></param>
        /// <returns></returns>
        public string ScanBarcode(List<BarCodeMsg<BD_BARCODERS2>> barcodeList, string createorId, string deptId, string billType)
        {
            #region 库存状态
            (this.Repository as IPickMtrlRepository).SetStockStatus(barcodeList);
            #endregion
            #region 扫描日志记录
            (this.Repository as IPickMtrlRepository).ScanLogSave(barcodeList, createorId, deptId, billType);
            #endregion

            #region 去除错误的数据
            // Both error checks run after SetStockStatus and ScanLogSave, which are not given a
            // transaction, so those writes happen even when an error message is returned. If type
            // 100 and type 1000 errors are both present, only the type 100 messages are returned.
            var billErrorList = barcodeList.Where(w => w.FCODETYPE == 100).Select(s => $"{s.FSRCBILLNO}真实库存与实扫数不一致").ToList();
            if (billErrorList.Count > 0)
            {
                return string.Join(";", billErrorList);
            }
            //错误信息不在处理
            billErrorList = barcodeList.Where(w => w.FCODETYPE == 1000).Select(s => $"{s.FSRCBILLNO}该物料检验不合格,不允许扫入ERP").ToList();
            if (billErrorList.Count > 0)
            {
                return string.Join(";", billErrorList);
            }
            barcodeList = barcodeList.Where(w => w.FCODETYPE != 100 && w.FCODETYPE != 1000).ToList();
            #endregion

            // The transaction starts only after validation, and every write below receives dbTran,
            // so header totals, box count and barcode records commit or roll back together.
            IDbTransaction dbTran = this.Repository.UnitOfWork.Begin();
            try
            {
                (this.Repository as IPickMtrlRepository).UpdateHeadSum(createorId, barcodeList, dbTran, true);
                #region 统计箱号
                // Only boxed barcodes with a source form, bill number and BOM count here.
                // Convert.ToString maps null to an empty string, so null and empty fields are
                // treated alike.
                var haveSourceDatas = barcodeList.Where(q => q.FISBOX == 1 && !Convert.ToString(q.FSRCFORMID).Equals("")
                   && !Convert.ToString(q.FSRCBILLNO).Equals("") && !Convert.ToString(q.FBOMID).Equals("")).ToList();

                // Accumulates each barcode's FQTY divided by a per-box quantity, so partial boxes
                // add fractions rather than whole units.
                decimal boxCount = 0;
                #region  扫码源单
                var haveSourceGroups = haveSourceDatas.GroupBy(q => new
                {
                    q.FSRCFORMID,
                    q.FSRCBILLNO,
                    q.FSRCENTRYID,
                    q.FID,
                    q.FDEPTID,
                    q.FBOMID
                }).ToList();

                foreach (var haveSourceGroup in haveSourceGroups)
                {
                    // The form list is queried again for every group. A group whose source form is
                    // not in that list adds nothing to boxCount.
                    var billForm = this.Repository.UnitOfWork.FindSQL<BOS_SELBILL>("SELECT * FROM T_BAS_BILLFORMID where FIMPMENTPARENT = '' UNION SELECT * FROM T_BAS_BILLFORMID where FlAG = 1 ");
                    var selBill = billForm.FirstOrDefault(s => s.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID);
                    if (selBill == null) continue;
                    var entryGroups = haveSourceGroup.GroupBy(i => new
                    {
                        i.FMATERIALID,
                        i.FLOT,
                        i.FAUXPROPID,
                        i.FKFDATE
                    }).ToList();
                    DataTable srcData = new DataTable();
                    // Purchase orders and outstock applications are looked up by bill number plus
                    // the material-control flag. All other forms are matched on the group's FID
                    // and bill number.
                    switch (selBill.FSRCFORMID)
                    {
                        case "PUR_PURCHASEORDER":
                            srcData = this.Repository.UnitOfWork.FindFormIDAndBillNo(selBill.FSRCFORMID, (s => s.FBILLNO), (s => (s.FMATERIALCONTROL == 1 ? 1 : 0) == 1 && s.FBILLNO == haveSourceGroup.Key.FSRCBILLNO), "FMATERIALID,FLOT,FAUXPROPID,FKFDATE");
                            break;
                        case "SAL_OUTSTOCKAPPLY":
                            srcData = this.Repository.UnitOfWork.FindFormIDAndBillNo(selBill.FSRCFORMID, (s => s.FBILLNO), (s => (s.FMATERIALCONTROL == 1 ? 1 : 0) == 1 && s.FBILLNO == haveSourceGroup.Key.FSRCBILLNO), "FMATERIALID,FLOT,FAUXPROPID,FKFDATE");
                            break;
                        default:
                            srcData = this.Repository.UnitOfWork.FindFormIDAndBillNo(selBill.FSRCFORMID, (s => s.FBILLNO), (s => s.FID == haveSourceGroup.Key.FID && s.FBILLNO == haveSourceGroup.Key.FSRCBILLNO), "FMATERIALID,FLOT,FAUXPROPID,FKFDATE");
                            break;
                    }
                    if (srcData == null)
                    {
                        continue;
                    }
                    // Starting at 1 means a group where no entry group reaches the assignment
                    // below divides each quantity by 1, so each barcode counts its FQTY.
                    decimal? sum = 1;
                    foreach (var entryGroup in entryGroups)
                    {
                        // FMATERIALID is written without quotes and so is compared as a number.
                        // The other three keys are quoted and escaped through SqlValue.
                        var sourceData = srcData.Select("FMATERIALID=" + entryGroup.Key.FMATERIALID + " and FLOT='" + SqlValue(entryGroup.Key.FLOT) + "' and FAUXPROPID='" + SqlValue(entryGroup.Key.FAUXPROPID) + "' and FKFDATE='" + SqlValue(entryGroup.Key.FKFDATE) + "'");
                        if (sourceData == null || sourceData.Length == 0) { continue; }

                        var lisData = new DataTable();
                        // Reads one non-null F_PKJE stored for this material and source entry. The
                        // read runs inside dbTran, so rows written earlier in the same transaction
                        // are visible.
                        using (var command = CreateCommand(dbTran, "SELECT F_PKJE FROM T_WHS_BARCODERS2 WHERE FMATERIALID=@FMATERIALID AND FSRCFORMID=@FSRCFORMID AND FSRCBILLNO=@FSRCBILLNO AND FSRCENTRYID=@FSRCENTRYID AND FDEPTID=@FDEPTID AND F_PKJE IS NOT NULL LIMIT 1", new Dictionary<string, object>
                        {
                            { "@FMATERIALID", entryGroup.Key.FMATERIALID },
                            { "@FSRCFORMID", haveSourceGroup.Key.FSRCFORMID },
                            { "@FSRCBILLNO", haveSourceGroup.Key.FSRCBILLNO },
                            { "@FSRCENTRYID", haveSourceGroup.Key.FSRCENTRYID },
                            { "@FDEPTID", haveSourceGroup.Key.FDEPTID }
                        }))
                        using (var reader = command.ExecuteReader())
                        {
                            lisData.Load(reader);
                        }
                        if (lisData == null || lisData.Rows.Count == 0)
                        {
                            continue;
                        }
                        decimal pkValue = 0;
                        // A value that does not parse as a decimal is treated as 100, which
                        // selects the source-quantity divisor below.
                        if (!decimal.TryParse(lisData.Rows[0]["F_PKJE"].ToString(), out pkValue))
                        {
                            pkValue = 100;
                        }

                        // Only F_PKJE equal to 100 uses the source row's FASSISTTOTALQTY as the
                        // divisor, and any other value resets it to 1. For example,
                        // FASSISTTOTALQTY 20 and FQTY 5 add 0.25 to boxCount.
                        sum = pkValue == 100 && sourceData != null && sourceData.Length > 0 ? sourceData[0]["FASSISTTOTALQTY"].ToDecimal() : 1;
                    }
                    // The divisor is whatever the entry-group loop last set, or 1 when no entry
                    // group found a source row, as in the no-source branch. The rows summed are
                    // matched on the group key without FID.
                    boxCount += haveSourceDatas.Where(b => b.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID && b.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO && b.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID && b.FDEPTID == haveSourceGroup.Key.FDEPTID && b.FBOMID == haveSourceGroup.Key.FBOMID).Sum(a => a.FQTY / sum).ToDecimal();

                }
                #endregion

                #region 无源单
                // Unlike the sourced branch, this filter does not require FISBOX, so unboxed
                // barcodes with a BOM but no source form or bill are included.
                var noSourceDatas = barcodeList.Where(q =>
                   Convert.ToString(q.FSRCFORMID).Equals("")
                   && Convert.ToString(q.FSRCBILLNO).Equals("")
                   && !Convert.ToString(q.FBOMID).Equals("")).ToList();

                // Every group here has an empty or null FSRCFORMID. A group therefore continues
                // past the selBill check only if the form list has an entry whose FSRCFORMID
                // equals that same value.
                var noSourceGroups = noSourceDatas.GroupBy(q => new { q.FSRCFORMID, q.FSRCBILLNO, q.FID })
                    .ToList();
                foreach (var noSourceGroup in noSourceGroups)
                {
                    var billForm = this.Repository.UnitOfWork.FindSQL<BOS_SELBILL>("SELECT * FROM T_BAS_BILLFORMID where FIMPMENTPARENT = '' UNION SELECT * FROM T_BAS_BILLFORMID where FlAG = 1 ");
                    var selBill = billForm.FirstOrDefault(o => o.FSRCFORMID == noSourceGroup.Key.FSRCFORMID);
                    if (selBill == null) continue;
                    var entryGroups = noSourceGroup.GroupBy(i => new
                    {
                        i.FMATERIALID,
                        i.FLOT,
                        i.FAUXPROPID,
                        i.FKFDATE
                    }).ToList();
                    // Here the source rows are fetched and the divisor chosen separately for each
                    // entry group. Each group's quantities are divided by its own FASSISTTOTALQTY,
                    // with no F_PKJE check.
                    foreach (var entryGroup in entryGroups)
                    {
                        DataTable srcData = null;
                        switch (selBill.FSRCFORMID)
                        {
                            case "PUR_PURCHASEORDER":
                                srcData = this.Repository.UnitOfWork.FindFormIDAndBillNo(selBill.FSRCFORMID, (s => s.FBILLNO), (s => (s.FMATERIALCONTROL == 1 ? 1 : 0) == 1 && s.FBILLNO == noSourceGroup.Key.FSRCBILLNO), "FMATERIALID,FLOT,FAUXPROPID,FKFDATE");
                                break;
                            case "SAL_OUTSTOCKAPPLY":
                                srcData = this.Repository.UnitOfWork.FindFormIDAndBillNo(selBill.FSRCFORMID, (s => s.FBILLNO), (s => (s.FMATERIALCONTROL == 1 ? 1 : 0) == 1 && s.FBILLNO == noSourceGroup.Key.FSRCBILLNO), "FMATERIALID,FLOT,FAUXPROPID,FKFDATE");
                                break;
                            default:
                                srcData = this.Repository.UnitOfWork.FindFormIDAndBillNo(selBill.FSRCFORMID, (s => s.FBILLNO), (s => s.FID == noSourceGroup.Key.FID && s.FBILLNO == noSourceGroup.Key.FSRCBILLNO), "FMATERIALID,FLOT,FAUXPROPID,FKFDATE");
                                break;
                        }
                        if (srcData == null) continue;
                        var sourceData = srcData.Select("FMATERIALID=" + entryGroup.Key.FMATERIALID + " and FLOT='" + SqlValue(entryGroup.Key.FLOT) + "' and FAUXPROPID='" + SqlValue(entryGroup.Key.FAUXPROPID) + "' and FKFDATE='" + SqlValue(entryGroup.Key.FKFDATE) + "'");
                        // Falls back to 1 when no source row matches. For example, FQTY 12 with
                        // FASSISTTOTALQTY 24 contributes 0.5.
                        var sum = sourceData != null && sourceData.Length > 0 ? sourceData[0]["FASSISTTOTALQTY"].ToDecimal() : 1;
                        boxCount += entryGroup.Sum(a => a.FQTY / sum).ToDecimal();
                    }
                }
                #endregion
                (this.Repository as IPickMtrlRepository).UpdateBoxCount(boxCount, billType, createorId, barcodeList, dbTran);
                #endregion
                #region 统计单据实体
                // The string returned by SaveBarCodeRs becomes the method's result once the commit
                // succeeds.
                string dbIds = (this.Repository as IPickMtrlRepository).SaveBarCodeRs(createorId, barcodeList, dbTran);
                #endregion
                dbTran.Commit();
                return dbIds;
            }
            catch (Exception)
            {
                // Rollback undoes only the work done with dbTran. The bare throw keeps the
                // original stack trace for the caller.
                dbTran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// 先同步明细表在更新仓库状态
        /// </summary>
        /// <param name="barcodeList"></param>
        /// <param name="createorId"></param>
        /// <param name="billType"></param>
        /// <param name="autoSave"></param>
        /// <returns></returns>
        public string BarcodesNowSynchronization(List<BarCodeMsg<BD_BARCODERS2>> barcodeList, string createorId, string billType, bool autoSave)
        {
            // An empty list returns this message before any transaction is obtained.
            if (barcodeList.Count == 0)
            {
                return "当前没有可用的条码信息";
            }
            string result = string.Empty;
            var delErrorBill = new List<Int64>();
            IDbTransaction dbTran = (this.Repository as IPickMtrlRepository).NewTransaction;
            try
            {
                var sqlStr = string.Empty;
                var exeSqlStrList = new List<string>();

                // A non-empty error from SynchronToList rolls back the transaction and is returned
                // in place of ids, so no barcode updates run.
                string error = (this.Repository as IPickMtrlRepository).SynchronToList(billType, barcodeList, createorId, dbTran, delErrorBill);
                if (!string.IsNullOrEmpty(error))
                {
                    dbTran.Rollback();
                    return error;
                }

                #region 更新条码状态
                exeSqlStrList.Clear();
                var updateBarcodeList = new Dictionary<string, TBarStatus>();
                // The Where filter is evaluated lazily, so ContainsKey sees entries added earlier
                // in this loop. A repeated barcode therefore keeps its first occurrence instead of
                // making Add throw.
                foreach (var b in barcodeList.Where(b => !string.IsNullOrEmpty(b.FBARCODE) && !updateBarcodeList.ContainsKey(b.FBARCODE)))
                {
                    updateBarcodeList.Add(b.FBARCODE, new TBarStatus()
                    {
                        FSTOCKID = b.FSTOCKID,
                        FSTOCKLOCID = b.FSTOCKLOCID,
                        FISBOX = b.FISBOX == 1,
                        FSTOCKSTATUSID = b.FSTOCKSTATUSID
                    });
                    // A box barcode takes the stock, location and status of the first barcode that
                    // names it.
                    if (b.FISBOX == 1 && !updateBarcodeList.ContainsKey(b.FBOXBARCODE))
                    {
                        updateBarcodeList.Add(b.FBOXBARCODE, new TBarStatus()
                        {
                            FSTOCKID = b.FSTOCKID,
                            FSTOCKLOCID = b.FSTOCKLOCID,
                            FISBOX = b.FISBOX == 1,
                            FSTOCKSTATUSID = b.FSTOCKSTATUSID
                        });
                    }
                }
                var updateCommands = new List<KeyValuePair<string, Dictionary<string, object>>>();
                foreach (var b in updateBarcodeList)
                {
                    // Every barcode gets FISUSE reset to 0, while stock, location and status come
                    // from parameters.
                    sqlStr = "update bd_Barcoders2 set FSTOCKID=@FSTOCKID,FSTOCKLOCID=@FSTOCKLOCID,FISUSE=0";
                    if (b.Value.FISBOX == true)
                    {
                        // For boxes on the two listed bill types, FISBOX is set to the value
                        // returned by UpdateCanUseBarCodeCount. For all other bill types it is set
                        // to 1. The value is placed directly into the SQL text rather than bound
                        // as a parameter.
                        var isBox = billType == "ListXoutStock1" || billType ==
                                    "ListCheckOut1"
                            ? (this.Repository as IPickMtrlRepository).UpdateCanUseBarCodeCount(b.Key)
                            : 1;
                        sqlStr += $",FISBOX={isBox}";
                    }
                    sqlStr += ",FSTOCKSTATUSID=@FSTOCKSTATUSID WHERE FBARCODE=@FBARCODE";
                    updateCommands.Add(new KeyValuePair<string, Dictionary<string, object>>(sqlStr, new Dictionary<string, object>
                    {
                        { "@FSTOCKID", b.Value.FSTOCKID },
                        { "@FSTOCKLOCID", b.Value.FSTOCKLOCID },
                        { "@FSTOCKSTATUSID", b.Value.FSTOCKSTATUSID },
                        { "@FBARCODE", b.Key }
                    }));
                }
                // All statements are built first and then run one by one in dictionary order
                // inside dbTran.
                foreach (var updateCommand in updateCommands)
                {
                    using (var command = CreateCommand(dbTran, updateCommand.Key, updateCommand.Value))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                #endregion

                #region 执行同步
                exeSqlStrList.Clear();
                // Builds a sync-task statement for each id in the list handed to SynchronToList
                // and runs them as one batch in the same transaction.
                foreach (var p in delErrorBill)
                {
                    exeSqlStrList.Add(Fendevo.NetCore.O3App.Repositories.WMS.CheckBill.GetSynTask(billType, Convert.ToString(p), "", true));
                }
                dbTran.ExecuteBatch(exeSqlStrList);
                #endregion
                // FirstOrDefault on an empty List<long> yields 0, so the last argument is then the
                // string "0".
                var dbIds = (this.Repository as IPickMtrlRepository).BarcodeSynchronization(barcodeList, createorId, dbTran, billType, Convert.ToString(delErrorBill.FirstOrDefault()));
                // Records are saved only on this exact success string. Otherwise the repository's
                // message is returned, and the transaction is still committed.
                if (dbIds == "提交成功")
                    dbIds = (this.Repository as IPickMtrlRepository).SaveBarCodeRs(createorId, barcodeList, dbTran, billType);
                dbTran.Commit();
                return dbIds;
            }
            catch (Exception)
            {
                dbTran.Rollback();
                throw;
            }
        }
    }
}
