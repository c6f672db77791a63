/*
 * Turns scanned barcodes into sales outbound or sales return documents, and runs the sales
 * outbound check flow that stages scans against an existing outbound bill and then marks it
 * reviewed. The four public submit entry points all share one Submit pipeline: expand boxes,
 * validate barcodes, split by source bill, check remaining source quantities, compute inventory
 * SQL, then build header, material-line and barcode-line inserts. The check methods first use
 * FindOutStock to locate the bill and reject one already reviewed, and Store to rebuild the staged
 * scan rows. Every write path ends in Execute, so all inserts and status SQL for one call commit
 * or roll back together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// 销售出库/销售退货(含套件)与销售出库核对
    /// </summary>
    [MapTo(typeof(IOutStockRepository), ServiceLifetime.Transient)]
    public class OutStockRepository : RepositoryBase<BaseEntity>, IOutStockRepository
    {
        /// <summary>
        /// Plain and suit outbound share this pipeline; the false isIn flag is the only thing that
        /// sets them apart from the return submits, and it is passed only to the inventory
        /// calculation.
        /// </summary>
        public Task<RetMessage> SaleOutStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
            => Submit(request, selBillList, "T_SAL_OUTSTOCK", false, "销售出库");

        public Task<RetMessage> SaleOutStockSuitSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
            => Submit(request, selBillList, "T_SAL_OUTSTOCK", false, "销售出库");

        /// <summary>
        /// Returns write to the return tables, and isIn is true only on this path, which changes
        /// how CalculateInventory treats the quantities.
        /// </summary>
        public Task<RetMessage> SaleInStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
            => Submit(request, selBillList, "T_SAL_RETURNSTOCK", true, "销售退货");

        public Task<RetMessage> SaleInStockSuitSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
            => Submit(request, selBillList, "T_SAL_RETURNSTOCK", true, "销售退货");

        /// <summary>
        /// 扫描条码生成单据: 条码校验、源单剩余数量校验、即时库存、单据头/物料分录/条码分录、条码状态、同步队列
        /// </summary>
        private async Task<RetMessage> Submit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList, string table, bool isIn, string name)
        {
            // The result starts as Failure, so every early return below reports failure with only
            // Message set; Status becomes Success only after the transaction commits.
            var ret = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            // One context serves every query, the bill-number generation and the final
            // transaction, and it is disposed when the method returns.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                try
                {
                    //1.箱码展开为明细条码
                    var details = new List<BarCodeMsg<BD_BARCODERS2>>();
                    // A box scanned with child barcodes is replaced in details by those children,
                    // each inheriting the box's source bill, customer, department and location; a
                    // box with no children, or any non-box code, enters details as itself.
                    foreach (var o in request.barcodeList)
                    {
                        o.FSRCINFO ??= new BD_BARCODERS2();
                        if (o.FISBOX == 1 && o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                        {
                            o.FBOXINFO.ForEach(x =>
                            {
                                x.FSRCINFO ??= new BD_BARCODERS2();
                                x.FISBOX = 1;
                                // The child keeps the box code in FBOXBARCODE; step 5 uses this to
                                // update the box's status along with its contents.
                                x.FBOXBARCODE = o.FBARCODE;
                                x.FSRCFORMID = o.FSRCFORMID;
                                x.FSRCBILLNO = o.FSRCBILLNO;
                                x.FCUSTID = o.FCUSTID;
                                x.FDEPTID = o.FDEPTID;
                                x.FSTOCKID = o.FSTOCKID;
                                x.FSTOCKLOCID = o.FSTOCKLOCID;
                                x.FSTOCKSTATUSID = o.FSTOCKSTATUSID;
                            });
                            details.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            details.Add(o);
                        }
                    }

                    //2.条码校验
                    foreach (var o in request.barcodeList)
                    {
                        var dt = context.Database.SqlQuery("SELECT FDELETED,FBARTYPE,FINBOX,FBASEQTY,FSTOCKSTATUS FROM T_BD_BARCODERS WHERE FBARCODE=" + context.GetDBParName("@FBARCODE"),
                            context.CreateParameter("@FBARCODE", o.FBARCODE ?? string.Empty));
                        // Exactly one barcode row is required: zero rows and duplicate rows get
                        // separate messages.
                        if (dt.Rows.Count != 1)
                        {
                            ret.Message = string.Format(dt.Rows.Count == 0 ? "条码【{0}】信息未找到!" : "条码【{0}】信息存在多条记录!", o.FBARCODE);
                            return ret;
                        }
                        var row = dt.Rows[0];
                        if (row["FDELETED"].ToBoolean())
                        {
                            ret.Message = string.Format("条码【{0}】已禁用!", o.FBARCODE);
                            return ret;
                        }
                        // Only barcode types below Box must still match their scanned quantity and
                        // must not be in a box; box-level codes skip both checks.
                        if (row["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            if (row["FBASEQTY"].ToDecimal() != o.FBASEQTY)
                            {
                                ret.Message = string.Format("条码【{0}】数量已经改变!", o.FBARCODE);
                                return ret;
                            }
                            if (row["FINBOX"].ToBoolean())
                            {
                                ret.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", o.FBARCODE);
                                return ret;
                            }
                        }
                        // CheckBarCodeStatus returns an empty string when the barcode's stock
                        // status fits this transaction type; any other text ends the submit.
                        ret.Message = CheckBill.CheckBarCodeStatus(request.TranType, row["FSTOCKSTATUS"].ToInt(), o.FBARCODE, o.FSRCFORMID ?? string.Empty);
                        if (!string.IsNullOrEmpty(ret.Message)) return ret;
                    }

                    //3.按源单、客户、部门分单
                    var heads = new Dictionary<string, HEAD>();
                    var entries = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    // One document is built per distinct source form, source bill, customer and
                    // department. A null source form or bill number is grouped as an empty string,
                    // so unsourced scans with the same customer and department share one document.
                    foreach (var group in details.GroupBy(o => (FSRCFORMID: o.FSRCFORMID ?? string.Empty, FSRCBILLNO: o.FSRCBILLNO ?? string.Empty, o.FCUSTID, o.FDEPTID)))
                    {
                        // The bill-selection entry is matched on source form ignoring case, and
                        // its FCANSYNERP and FCHECKERPSTOCK flags become the header's sync
                        // settings.
                        var selBill = selBillList.FirstOrDefault(o => (o.FSRCFORMID ?? string.Empty).ToUpper() == group.Key.FSRCFORMID.ToUpper());
                        string sourceBillTypeID = string.Empty;
                        // Only sourced groups are checked against remaining quantities; without a
                        // source form, sourceBillTypeID stays empty for GetBillType.
                        if (!group.Key.FSRCFORMID.IsNullOrWhiteSpace())
                        {
                            string sourceSql = CheckBill.GetSoureBillData(request.orgID, request.TranType, group.Key.FSRCFORMID, group.Key.FSRCBILLNO);
                            // An empty SQL from GetSoureBillData becomes an empty list and takes
                            // the same "source not found" exit as a query with no rows.
                            var sourceList = sourceSql.IsNullOrWhiteSpace() ? new List<SOURCEBILLINFO>() : context.Database.SqlQuery<SOURCEBILLINFO>(sourceSql);
                            if (sourceList.Count == 0)
                            {
                                ret.Message = name + "异常：源单【" + group.Key.FSRCBILLNO + "】信息未找到!";
                                return ret;
                            }
                            foreach (var material in group.GroupBy(o => o.FMATERIALID))
                            {
                                // Per material, the scanned base quantity is compared with the
                                // total remaining quantity over all matching source rows. Example:
                                // rows with 5 and 3 remaining allow 8, so scans of 6 and 3 (9)
                                // fail while 6 and 2 pass. A material absent from the source
                                // always fails.
                                var rows = sourceList.Where(o => o.FMATERIALID == material.Key).OrderBy(o => o.FSRCENTRYID).ToList();
                                decimal remain = rows.Sum(o => o.FBASEREMINANQTY);
                                if (rows.Count == 0 || material.Sum(o => o.FBASEQTY) > remain)
                                {
                                    ret.Message = name + "异常：源单【" + group.Key.FSRCBILLNO + "】中物料【" + material.First().FITEMNUMBER + "】扫描数量【"
                                        + material.Sum(o => o.FBASEQTY) + "】>可处理数量【" + remain + "】!";
                                    return ret;
                                }
                                // Every barcode of the material is linked to the first source row
                                // by FSRCENTRYID, even when the total quantity needs more than one
                                // source row.
                                material.ToList().ForEach(o =>
                                {
                                    o.FSRCID = rows[0].FSRCID;
                                    o.FSRCENTRYID = rows[0].FSRCENTRYID;
                                    o.FSRCDETAILID = rows[0].FSRCDETAILID;
                                });
                            }
                            // The document's bill type is derived from the first source row's bill
                            // type.
                            sourceBillTypeID = sourceList[0].FBILLTYPEID;
                        }
                        // GetBillType fills billTypeID; any non-empty message ends the submit
                        // before anything is written.
                        ret.Message = GetBillType(group.Key.FSRCFORMID, sourceBillTypeID, selBillList, out string billTypeID);
                        if (!string.IsNullOrEmpty(ret.Message)) return ret;
                        // This GUID is the header's FINTERID and UID and the key in both
                        // dictionaries, which is how step 5 pairs each header with its barcodes.
                        string id = Guid.NewGuid().ToString();
                        heads.Add(id, new HEAD
                        {
                            FINTERID = id,
                            FBILLTYPEID = billTypeID,
                            FDATE = request.FDate.ToDateTime() ?? DateTime.Today,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = group.Key.FSRCFORMID,
                            FSRCBILLNO = group.Key.FSRCBILLNO,
                            FCUSTID = group.Key.FCUSTID,
                            FDEPTID = group.Key.FDEPTID,
                            FCOMPANYID = request.orgID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        });
                        entries.Add(id, group.ToList());
                    }

                    //4.即时库存
                    var exeSqlList = new List<string>();
                    // Inventory is computed over all expanded barcodes at once, before any row is
                    // written; the SQL it appends to exeSqlList runs inside the same transaction
                    // as the document inserts.
                    ret.Message = APPWmsCommonFunc.CalculateInventory(context, request.orgID, details, isIn, ref exeSqlList);
                    if (!string.IsNullOrWhiteSpace(ret.Message)) return ret;

                    //5.单据
                    var commands = new List<(string, object[])>();
                    var updateBarcodeList = new Dictionary<string, TBarStatus>();
                    foreach (var head in heads)
                    {
                        // A bill number is generated for each header before its insert, using a
                        // data row built from the header and this transaction type.
                        head.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(head.Value), request.TranType, table, "FBILLNO", null, null);
                        // The header is written with FTYPEID 2 and FSTATUS 40, and the check date
                        // and checker are set to now and the current user.
                        commands.Add(Insert(context, table, new Dictionary<string, object>
                        {
                            ["UID"] = head.Key, ["FINTERID"] = head.Key, ["FBILLTYPEID"] = head.Value.FBILLTYPEID, ["FBILLNO"] = head.Value.FBILLNO,
                            ["FDATE"] = head.Value.FDATE, ["FTYPEID"] = 2, ["FSRCFORMID"] = head.Value.FSRCFORMID, ["FSRCBILLNO"] = head.Value.FSRCBILLNO,
                            ["FCUSTID"] = head.Value.FCUSTID ?? string.Empty, ["FDEPTID"] = head.Value.FDEPTID ?? string.Empty, ["FSTATUS"] = 40,
                            ["FCOMPANYID"] = head.Value.FCOMPANYID, ["FSTOCKORGID"] = head.Value.FCOMPANYID, ["FSALEORGID"] = head.Value.FCOMPANYID,
                            ["C_YMD"] = DateTime.Now, ["C_USER"] = LoginInfo.UserID, ["FCHECKDATE"] = DateTime.Now, ["FCHECKERID"] = LoginInfo.UserID
                        }));
                        // Material line numbers restart at 1 for each document.
                        int entryID = 1;
                        // Barcodes are merged into one material line only when every one of these
                        // fields matches, including the linked source row; a difference in lot,
                        // dates, location, units, keeper or owner gives a separate line. FQTY and
                        // FREALQTY get the same summed quantity.
                        foreach (var data in entries[head.Key].GroupBy(o => (o.FMATERIALID, o.FLOT, o.FAUXPROPID, o.FKFDATE, o.FUSEFULDATE, o.FSTOCKID, o.FSTOCKLOCID, o.FSTOCKSTATUSID,
                            o.FUNITID, o.FBASEUNITID, o.FSECUNITID, o.FKEEPERTYPEID, o.FKEEPERID, o.FOWNERTYPEID, o.FOWNERID, o.FSRCID, o.FSRCENTRYID, o.FSRCDETAILID)))
                        {
                            // detailID is this line's FDETAILID and is stored as FBODYID on each
                            // of its barcode rows, linking the ENTRY1 rows to their line.
                            string detailID = Guid.NewGuid().ToString();
                            var entry = new Dictionary<string, object>
                            {
                                ["UID"] = Guid.NewGuid().ToString(), ["FINTERID"] = head.Key, ["FENTRYID"] = entryID++, ["FDETAILID"] = detailID,
                                ["FSRCFORMID"] = head.Value.FSRCFORMID, ["FSRCID"] = data.Key.FSRCID ?? string.Empty, ["FSRCBILLNO"] = head.Value.FSRCBILLNO,
                                ["FSRCENTRYID"] = data.Key.FSRCENTRYID, ["FSRCDETAILID"] = data.Key.FSRCDETAILID ?? string.Empty, ["FMATERIALID"] = data.Key.FMATERIALID,
                                ["FLOT"] = data.Key.FLOT ?? string.Empty, ["FAUXPROPID"] = data.Key.FAUXPROPID ?? string.Empty, ["FSTOCKID"] = data.Key.FSTOCKID,
                                ["FSTOCKLOCID"] = data.Key.FSTOCKLOCID ?? string.Empty, ["FSTOCKSTATUSID"] = data.Key.FSTOCKSTATUSID, ["FUNITID"] = data.Key.FUNITID,
                                ["FBASEUNITID"] = data.Key.FBASEUNITID, ["FSECUNITID"] = data.Key.FSECUNITID ?? string.Empty, ["FKEEPERTYPEID"] = data.Key.FKEEPERTYPEID,
                                ["FKEEPERID"] = data.Key.FKEEPERID, ["FOWNERTYPEID"] = data.Key.FOWNERTYPEID, ["FOWNERID"] = data.Key.FOWNERID,
                                ["FQTY"] = data.Sum(o => o.FQTY), ["FREALQTY"] = data.Sum(o => o.FQTY), ["FBASEUNITQTY"] = data.Sum(o => o.FBASEQTY),
                                ["FSECUNITQTY"] = data.Sum(o => o.FSECUNITQTY)
                            };
                            // The date columns are added only when the value parses; otherwise
                            // they are left out of the insert altogether.
                            if (data.Key.FKFDATE.ToDateTime() != null) entry["FKFDATE"] = data.Key.FKFDATE.ToDateTime();
                            if (data.Key.FUSEFULDATE.ToDateTime() != null) entry["FUSEFULDATE"] = data.Key.FUSEFULDATE.ToDateTime();
                            commands.Add(Insert(context, table + "ENTRY", entry));
                            // Barcode row numbers restart at 1 under each material line.
                            int barEntryID = 1;
                            foreach (var o in data)
                            {
                                commands.Add(Insert(context, table + "ENTRY1", new Dictionary<string, object>
                                {
                                    ["UID"] = Guid.NewGuid().ToString(), ["FINTERID"] = head.Key, ["FBODYID"] = detailID, ["FENTRYID"] = barEntryID++,
                                    ["FDETAILID"] = Guid.NewGuid().ToString(), ["FBARCODE"] = o.FBARCODE, ["FBOXBARCODE"] = o.FBOXBARCODE ?? string.Empty,
                                    ["FISBOX"] = o.FISBOX, ["FBARTYPE"] = o.FBARTYPE, ["FMATERIALID"] = o.FMATERIALID, ["FQTY"] = o.FQTY, ["FBASEQTY"] = o.FBASEQTY
                                }));
                                // Status updates are keyed by barcode, so a code scanned twice
                                // gets one update, and the later scan's location wins.
                                updateBarcodeList[o.FBARCODE] = new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FSTOCKSTATUSID = o.FSTOCKSTATUSID };
                                // For barcodes that came out of a box, the box code is also queued
                                // with FISBOX set; every child of the box writes the same key, so
                                // the box gets a single update.
                                if (o.FISBOX == 1 && !o.FBOXBARCODE.IsNullOrEmpty())
                                {
                                    updateBarcodeList[o.FBOXBARCODE] = new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FSTOCKSTATUSID = o.FSTOCKSTATUSID, FISBOX = true };
                                }
                            }
                        }
                    }
                    // Barcode status SQL is appended after the inventory SQL, and Execute runs all
                    // of exeSqlList only after every insert command.
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                    var needNowSyn = new List<string>();
                    // Sync tasks are queued only for headers whose bill selection allows ERP sync;
                    // those flagged for immediate sync are also collected for the push after
                    // commit.
                    foreach (var head in heads.Where(o => o.Value.FISSYNTOERP))
                    {
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType, head.Value.FBILLNO, head.Key, head.Value.FISNOWSYNERP));
                        if (head.Value.FISNOWSYNERP) needNowSyn.Add(head.Key);
                    }

                    //6.事务
                    ret.Message = await Execute(context, commands, exeSqlList);
                    if (!string.IsNullOrEmpty(ret.Message)) return ret;

                    //7.同步ERP
                    string billNos = string.Join(";", heads.Select(o => o.Value.FBILLNO));
                    // Success is set before the ERP push: once the documents are committed, a
                    // failed sync still returns Success, with the failure text placed in Data.
                    ret.Status = RetStatus.Success;
                    if (needNowSyn.Count > 0)
                    {
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        // A null result from SubmitToERP counts as a failed sync, and the
                        // null-conditional access keeps the message from throwing.
                        if (result == null || !result.ExecuteResult)
                        {
                            ret.Data.Add("data", "WMS单号【" + billNos + "】" + name + "成功,同步ERP失败：" + result?.Message);
                            return ret;
                        }
                    }
                    ret.Data.Add("data", "单号【" + billNos + "】" + name + "成功.");
                    return ret;
                }
                catch (Exception ex)
                {
                    // This catches failures before the transaction, such as SQL errors in the
                    // lookups; failures inside Execute come back as a message and are not caught
                    // here.
                    ret.Status = RetStatus.Failure;
                    ret.Message = name + "异常," + ex.Message;
                    return ret;
                }
            }
        }

        /// <summary>
        /// 销售出库核对扫描源单: 返回销售出库单的物料明细及已暂存的条码
        /// </summary>
        public async Task<RetMessage> SaleCheckScanSourceBill(JObject request)
        {
            // Unlike Submit, there is no try/catch here, so a database exception reaches the
            // caller.
            var ret = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                string billNo = request["FBILLNO"].ToStringEx();
                // FindOutStock rejects a blank bill number, a bill not found in the organisation
                // and a bill already reviewed, passing back the reason in message.
                var head = FindOutStock(context, billNo, request["orgID"].ToStringEx(), out string message);
                if (head == null)
                {
                    ret.Message = message;
                    return ret;
                }
                string interID = head["FINTERID"].ToStringEx();
                // Material lines are returned in line order, with the real quantity exposed as
                // FQTY so the client can compare it with the scanned quantities.
                var entries = context.Database.SqlQuery(@"SELECT T1.FENTRYID,T1.FMATERIALID,T2.FNUMBER AS FITEMNUMBER,T2.FNAME AS FITEMNAME,T1.FLOT,T1.FUNITID,T1.FBASEUNITID,
                    T1.FREALQTY AS FQTY,T1.FBASEUNITQTY,T1.FSTOCKID,T1.FSTOCKLOCID
                    FROM T_SAL_OUTSTOCKENTRY T1 LEFT JOIN T_BD_MATERIAL T2 ON T2.FINTERID=T1.FMATERIALID
                    WHERE T1.FINTERID=" + context.GetDBParName("@FINTERID") + " ORDER BY T1.FENTRYID", context.CreateParameter("@FINTERID", interID));
                // The barcodes already staged for this bill by SaleCheckTemporaryStorage are
                // returned too, so a check can be resumed.
                var scanned = context.Database.SqlQuery("SELECT FBARCODE,FMATERIALID,FQTY,FBASEQTY FROM T_SAL_OUTSTOCKCHECK WHERE FINTERID=" + context.GetDBParName("@FINTERID"),
                    context.CreateParameter("@FINTERID", interID));
                ret.Data.Add("data", new { FINTERID = interID, FBILLNO = billNo, FSTATUS = head["FSTATUS"].ToInt(), ENTRY = entries, BARCODE = scanned });
                ret.Status = RetStatus.Success;
                return ret;
            }
        }

        /// <summary>
        /// 销售出库核对扫描条码: 条码须存在、未禁用、在库, 且物料在销售出库单上
        /// </summary>
        public async Task<RetMessage> SaleCheckScanCode(JObject request)
        {
            var ret = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // The scanned code is trimmed before lookup, and the trimmed value is both used in
                // messages and returned.
                string barcode = request["barCode"].ToStringEx().Trim();
                var head = FindOutStock(context, request["FBILLNO"].ToStringEx(), request["orgID"].ToStringEx(), out string message);
                if (head == null)
                {
                    ret.Message = message;
                    return ret;
                }
                var dt = context.Database.SqlQuery(@"SELECT S.FBARCODE,S.FMATERIALID,S3.FNUMBER AS FITEMNUMBER,S3.FNAME AS FITEMNAME,S.FLOT,S.FQTY,S.FBASEQTY,S.FUNITID,S.FBASEUNITID,
                    S.FSTOCKID,S.FSTOCKLOCID,S.FDELETED,S.FINBOX,S.FSTOCKSTATUS
                    FROM T_BD_BARCODERS S LEFT JOIN T_BD_MATERIAL S3 ON S3.FINTERID=S.FMATERIALID WHERE S.FBARCODE=" + context.GetDBParName("@FBARCODE"),
                    context.CreateParameter("@FBARCODE", barcode));
                // Only the zero-row case is rejected here; if several rows match, the first one is
                // used.
                if (dt.Rows.Count == 0)
                {
                    ret.Message = $"条码【{barcode}】信息未找到!";
                    return ret;
                }
                var row = dt.Rows[0];
                if (row["FDELETED"].ToBoolean())
                {
                    ret.Message = $"条码【{barcode}】已禁用!";
                    return ret;
                }
                if (row["FINBOX"].ToBoolean())
                {
                    ret.Message = $"条码【{barcode}】不符规则，原因:已入箱!";
                    return ret;
                }
                // Only a barcode currently in stock can be checked against an outbound bill.
                if (row["FSTOCKSTATUS"].ToInt() != (int)StockStatus.IN)
                {
                    ret.Message = $"条码【{barcode}】不符规则，原因:未处于入库状态!";
                    return ret;
                }
                // Only the material is matched against the bill here; quantities are compared in
                // SaleCheckSubmit.
                var onBill = context.Database.SqlQuery("SELECT 1 FROM T_SAL_OUTSTOCKENTRY WHERE FINTERID=" + context.GetDBParName("@FINTERID") + " AND FMATERIALID=" + context.GetDBParName("@FMATERIALID"),
                    context.CreateParameter("@FINTERID", head["FINTERID"].ToStringEx()), context.CreateParameter("@FMATERIALID", row["FMATERIALID"].ToStringEx()));
                if (onBill.Rows.Count == 0)
                {
                    ret.Message = $"条码【{barcode}】对应的物料【{row["FITEMNUMBER"]}】不在销售出库单中!";
                    return ret;
                }
                // The client receives the barcode's stored material, lot, quantities, units and
                // location rather than anything sent in the request.
                ret.Data.Add("data", new BarCodeMsg
                {
                    FBARCODE = barcode, FMATERIALID = row["FMATERIALID"].ToStringEx(), FITEMNUMBER = row["FITEMNUMBER"].ToStringEx(), FITEMNAME = row["FITEMNAME"].ToStringEx(),
                    FLOT = row["FLOT"].ToStringEx(), FQTY = row["FQTY"].ToDecimal(), FBASEQTY = row["FBASEQTY"].ToDecimal(), FUNITID = row["FUNITID"].ToStringEx(),
                    FBASEUNITID = row["FBASEUNITID"].ToStringEx(), FSTOCKID = row["FSTOCKID"].ToStringEx(), FSTOCKLOCID = row["FSTOCKLOCID"].ToStringEx()
                });
                ret.Status = RetStatus.Success;
                return ret;
            }
        }

        /// <summary>
        /// 销售出库核对暂存: 以本次扫描的条码替换该单已暂存的条码
        /// </summary>
        public async Task<RetMessage> SaleCheckTemporaryStorage(string FBILLNO, string orgID, List<BarCodeMsg<BD_BARCODERS2>> barcodeList)
        {
            var ret = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                var head = FindOutStock(context, FBILLNO, orgID, out string message);
                if (head == null)
                {
                    ret.Message = message;
                    return ret;
                }
                // Store deletes the bill's staged rows and inserts the given list in one
                // transaction, so an empty list clears the staging and a failure keeps the
                // previous staging.
                ret.Message = await Execute(context, Store(context, head["FINTERID"].ToStringEx(), barcodeList), new List<string>());
                if (!string.IsNullOrEmpty(ret.Message)) return ret;
                ret.Status = RetStatus.Success;
                // The message reports the number of list entries, duplicates included.
                ret.Data.Add("data", $"单号【{FBILLNO}】暂存{barcodeList.Count}个条码.");
                return ret;
            }
        }

        /// <summary>
        /// 销售出库核对提交: 条码按物料汇总须与销售出库单数量一致; 单据置为已复核, 条码置为销售出库, 清除暂存
        /// </summary>
        public async Task<RetMessage> SaleCheckSubmit(string FBILLNO, string orgID, List<BarCodeMsg<BD_BARCODERS2>> barcodeList)
        {
            var ret = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                var head = FindOutStock(context, FBILLNO, orgID, out string message);
                if (head == null)
                {
                    ret.Message = message;
                    return ret;
                }
                string interID = head["FINTERID"].ToStringEx();
                // Bill quantities are summed per material across all lines, because scanned
                // quantities are summed in the same way.
                var entries = context.Database.SqlQuery(@"SELECT T1.FMATERIALID,MAX(T2.FNUMBER) AS FITEMNUMBER,SUM(T1.FBASEUNITQTY) AS FBASEUNITQTY
                    FROM T_SAL_OUTSTOCKENTRY T1 LEFT JOIN T_BD_MATERIAL T2 ON T2.FINTERID=T1.FMATERIALID
                    WHERE T1.FINTERID=" + context.GetDBParName("@FINTERID") + " GROUP BY T1.FMATERIALID", context.CreateParameter("@FINTERID", interID));
                // Scanned base quantities are summed per material; a null material is keyed as an
                // empty string.
                var scanned = barcodeList.GroupBy(o => o.FMATERIALID).ToDictionary(o => o.Key ?? string.Empty, o => o.Sum(b => b.FBASEQTY));
                foreach (DataRow row in entries.Rows)
                {
                    // A material on the bill with no scans reads as 0 and fails unless its bill
                    // quantity is also 0. Example: a bill quantity of 10 passes with scans of 4
                    // and 6, and fails with 4 alone.
                    scanned.TryGetValue(row["FMATERIALID"].ToStringEx(), out decimal qty);
                    if (qty != row["FBASEUNITQTY"].ToDecimal())
                    {
                        ret.Message = $"物料【{row["FITEMNUMBER"]}】核对数量【{qty}】与单据数量【{row["FBASEUNITQTY"].ToDecimal()}】不符!";
                        return ret;
                    }
                }
                // Any scanned material that appears on no bill line also rejects the submit, and
                // the first such material is named.
                var extra = scanned.Keys.Except(entries.Rows.Cast<DataRow>().Select(r => r["FMATERIALID"].ToStringEx())).FirstOrDefault();
                if (extra != null)
                {
                    ret.Message = $"物料【{extra}】不在销售出库单中!";
                    return ret;
                }
                // Storing an empty list yields just the delete, so staging is cleared in the same
                // transaction that marks the bill reviewed.
                var commands = Store(context, interID, new List<BarCodeMsg<BD_BARCODERS2>>());
                // Status 50 is the value FindOutStock treats as reviewed, so after this commits
                // every check call on the bill is refused.
                commands.Add(("UPDATE T_SAL_OUTSTOCK SET FSTATUS=50 WHERE FINTERID=" + context.GetDBParName("@FINTERID"),
                    new object[] { context.CreateParameter("@FINTERID", interID) }));
                // Each barcode gets one status update, taken from its first occurrence in the
                // list.
                var status = barcodeList.GroupBy(o => o.FBARCODE).ToDictionary(o => o.Key, o => new TBarStatus
                {
                    FSTOCKID = o.First().FSTOCKID,
                    FSTOCKLOCID = o.First().FSTOCKLOCID,
                    FSTOCKSTATUSID = o.First().FSTOCKSTATUSID
                });
                // Barcode statuses are updated under the sales-review transaction type, after the
                // delete and the header update.
                ret.Message = await Execute(context, commands, CheckBill.UpdateBarStatus("销售复核", status));
                if (!string.IsNullOrEmpty(ret.Message)) return ret;
                ret.Status = RetStatus.Success;
                ret.Data.Add("data", $"单号【{FBILLNO}】复核成功.");
                return ret;
            }
        }

        /// <summary>
        /// Returns the bill's FINTERID and FSTATUS row, or null with a reason in message; every
        /// check method depends on it to refuse reviewed bills.
        /// </summary>
        private static DataRow FindOutStock(APPServerContext context, string billNo, string orgID, out string message)
        {
            message = string.Empty;
            if (billNo.IsNullOrWhiteSpace())
            {
                message = "销售出库单号为空";
                return null;
            }
            // The organisation filter is added only when orgID is given, while the company
            // parameter is always created, holding an empty string when orgID is null.
            var dt = context.Database.SqlQuery("SELECT FINTERID,FSTATUS FROM T_SAL_OUTSTOCK WHERE FBILLNO=" + context.GetDBParName("@FBILLNO")
                + (orgID.IsNullOrWhiteSpace() ? "" : " AND FCOMPANYID=" + context.GetDBParName("@FCOMPANYID")),
                context.CreateParameter("@FBILLNO", billNo), context.CreateParameter("@FCOMPANYID", orgID ?? string.Empty));
            if (dt.Rows.Count == 0)
            {
                message = $"销售出库单【{billNo}】信息未找到!";
                return null;
            }
            // Only the first matching row is examined, and a status of 50 is reported as already
            // reviewed.
            if (dt.Rows[0]["FSTATUS"].ToInt() == 50)
            {
                message = $"销售出库单【{billNo}】已复核!";
                return null;
            }
            return dt.Rows[0];
        }

        /// <summary>
        /// Builds, but does not run, the commands that replace a bill's staged check barcodes; the
        /// delete comes first so the new inserts survive it when Execute runs them in order.
        /// </summary>
        private static List<(string, object[])> Store(APPServerContext context, string interID, List<BarCodeMsg<BD_BARCODERS2>> barcodeList)
        {
            var commands = new List<(string, object[])>
            {
                ("DELETE FROM T_SAL_OUTSTOCKCHECK WHERE FINTERID=" + context.GetDBParName("@FINTERID"), new object[] { context.CreateParameter("@FINTERID", interID) })
            };
            foreach (var o in barcodeList)
            {
                commands.Add(Insert(context, "T_SAL_OUTSTOCKCHECK", new Dictionary<string, object>
                {
                    ["UID"] = Guid.NewGuid().ToString(), ["FINTERID"] = interID, ["FBARCODE"] = o.FBARCODE, ["FMATERIALID"] = o.FMATERIALID,
                    ["FQTY"] = o.FQTY, ["FBASEQTY"] = o.FBASEQTY, ["C_YMD"] = DateTime.Now, ["C_USER"] = context.UserID
                }));
            }
            return commands;
        }

        /// <summary>
        /// Builds a parameterised INSERT whose columns are the dictionary keys, in key order, with
        /// one parameter named "@" plus the key for each. Example: keys FA and FB give "INSERT INTO
        /// T (FA,FB) VALUES (...)" with two parameters; a null value is sent as an empty string.
        /// </summary>
        private static (string, object[]) Insert(APPServerContext context, string table, Dictionary<string, object> values)
        {
            var keys = values.Keys.ToList();
            return ("INSERT INTO " + table + " (" + string.Join(",", keys) + ") VALUES (" + string.Join(",", keys.Select(k => context.GetDBParName("@" + k))) + ")",
                keys.Select(k => (object)context.CreateParameter("@" + k, values[k] ?? string.Empty)).ToArray());
        }

        /// <summary>
        /// 在一个事务中执行, 返回异常信息(空为成功)
        /// </summary>
        private static async Task<string> Execute(APPServerContext context, List<(string, object[])> commands, List<string> exeSqlList)
        {
            // Runs the parameterised commands in list order and then the raw SQL strings, all in
            // one transaction. Any exception rolls everything back and comes back as a message, so
            // callers test for an empty string instead of catching.
            await context.Database.BeginTransactionAsync();
            try
            {
                foreach (var (sql, pars) in commands)
                {
                    await context.Database.SqlNonQueryAsync(sql, pars);
                }
                foreach (var sql in exeSqlList)
                {
                    // These statements run with no parameters, so they must carry their values
                    // inside the SQL text.
                    await context.Database.SqlNonQueryAsync(sql);
                }
                await context.Database.CommitTransactionAsync();
                return string.Empty;
            }
            catch (Exception ex)
            {
                await context.Database.RollbackTransactionAsync();
                return "执行事务操作异常," + ex.Message;
            }
        }
    }
}
