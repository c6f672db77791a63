/*
 * Posts a miscellaneous inbound stock bill from scanned barcodes. Box codes are expanded into
 * their contents, and every code is checked against T_BD_BARCODERS. Item lines are then grouped
 * into bill headers by department and supplier. For each header, SQL text is built for the
 * summarized entry table, the per-barcode entry table and the header table, followed by barcode
 * status updates and sync-task rows, and all of it goes into one list. That list runs in a single
 * transaction, and only after commit are bills flagged for immediate sync pushed to ERP. Every
 * outcome is reported through a RetMessage whose Status stays Failure unless the whole path
 * succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public partial class MisInStockRepository
    {
        /// <summary>
        /// Validation never writes, because statements are only collected and run together at the
        /// end, so every early return leaves the database untouched; selBillList supplies the ERP
        /// sync flags for each generated header.
        /// </summary>
        public async Task<RetMessage> MisInStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {
            // Copied to a local so GetBillType can fill it through out for the first group, after
            // which later groups reuse the same value.
            var billTypeID = request.billTypeID;
            RetMessage jsonRet = new RetMessage();
            // Starts as Failure so every early return reports failure; only the two success paths
            // near the end change it.
            jsonRet.Status = RetStatus.Failure;
            jsonRet.Message = string.Empty;
            // Created up front because both success paths add a "data" entry to it.
            jsonRet.Data = new Dictionary<string, object>();
            try
            {
                // All reads, the generated statements and the transaction share this one context,
                // opened for the logged-in database alias and user.
                using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string strSQL = string.Empty;
                    // barcodeEntry1 keeps the scanned codes as given, while barcodeEntry2 holds
                    // item-level lines with each box replaced by its contents; scanning box B
                    // holding X and Y plus loose code Z gives entry1 = [B, Z] and entry2 = [X, Y,
                    // Z].
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    // 遍历放入列表
                    request.barcodeList.ForEach(o =>
                    {
                        // Defaulted so later code never meets a null FSRCINFO.
                        if (o.FSRCINFO == null)
                        {
                            o.FSRCINFO = new BD_BARCODERS2();
                        }
                        if (o.FISBOX == 1)//箱码
                        {
                            // Children take the box's FID, supplier, department, customer, stock,
                            // location and stock status, overwriting their own, so they group into
                            // the box's header and are stocked where the box is; FISBOX is forced
                            // to 1, which later also registers the box code for a status update.
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                // 将箱信息的字段补齐
                                o.FBOXINFO.ForEach(x =>
                                {
                                    if (x.FSRCINFO == null)
                                    {
                                        x.FSRCINFO = new BD_BARCODERS2();
                                    }
                                    x.FISBOX = 1;
                                    x.FID = o.FID;
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                    x.FSTOCKSTATUSID = o.FSTOCKSTATUSID;
                                });
                            }
                            // A box with a null or empty FBOXINFO adds nothing to barcodeEntry2
                            // but is still validated through barcodeEntry1.
                            if (o.FBOXINFO != null)
                            {
                                barcodeEntry2.AddRange(o.FBOXINFO);
                            }
                        }
                        else
                        {
                            barcodeEntry2.Add(o);
                        }
                        // Every scanned code, box or loose, goes here for the validation pass
                        // below.
                        barcodeEntry1.Add(o);
                    });
                    // FBOMID is read from the barcode table for each item-level line and replaces
                    // the client's value, because it is part of the grouping key and of both
                    // inserts; a code with no row aborts, and when there are several rows the
                    // first is used.
                    foreach (var item in barcodeEntry2)
                    {
                        DataTable dtCusor = context.Database.SqlQuery(@"SELECT
                                                                    S.FBOMID  --BOM版本                                                                  
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='" + item.FBARCODE?.Replace("'", "''") + @"'");
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = "条码【" + item.FBARCODE + "】信息未找到!";
                            return jsonRet;
                        }
                        item.FBOMID = dtCusor.Rows[0]["FBOMID"].ToStringEx();
                    }

                    // Top-level codes must exist exactly once and not be deleted; codes whose type
                    // is below Box must also not already be packed in a box and must pass the
                    // status check for this transaction type, while box codes skip those two
                    // checks.
                    foreach (var item in barcodeEntry1)
                    {
                        DataTable dtCusor = context.Database.SqlQuery(@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FBOMID  --BOM版本
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='" + item.FBARCODE?.Replace("'", "''") + @"'");
                        dtCusor.CaseSensitive = false;
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = $"条码【{item.FBARCODE}】信息未找到!";
                            return jsonRet;
                        }
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = $"条码【{item.FBARCODE}】信息存在多条记录!";
                            return jsonRet;
                        }
                        var selectDr = dtCusor.Rows[0];
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = $"条码【{item.FBARCODE}】已禁用!";
                            return jsonRet;
                        }
                        // This relies on the ordering of BarcodeType values: any type lower than
                        // Box counts as an individual item code.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = $"条码【{item.FBARCODE}】不符规则，原因:已入箱!";
                                return jsonRet;
                            }
                            // A non-empty message from the status check rejects the whole
                            // submission with that text.
                            var errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), item.FBARCODE);
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }
                    // All three dictionaries are keyed by the same generated header GUID: dicHead
                    // holds the header, dicEntry its summarized lines and dicEntry2 its
                    // per-barcode lines.
                    Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>();
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    // barcodeEntry2 is merged next into myInBillList: lines equal on all twenty
                    // key fields become one line whose FQTY, FBASEQTY and FSECUNITQTY are sums, so
                    // lines of 5 and 3 with the same material, lot and location give one line of
                    // 8, while a different lot keeps them apart.
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    // 需要合并行
                    var myInBillList = barcodeEntry2.GroupBy(o =>
                                                                     new { o.FUSEFULDATE, o.FSTOCKSTATUSID, o.FKEEPERTYPEID, o.FKEEPERID, o.FOWNERTYPEID, o.FOWNERID, o.FDEPTID, o.FSUPPLYID, o.FMATERIALID, o.FITEMNUMBER, o.FKFDATE, o.FKFPERIOD, o.FSTOCKID, o.FSTOCKLOCID, o.FUNITID, o.FBASEUNITID, o.FSECUNITID, o.FLOT, o.FAUXPROPID, o.FBOMID }).Select(p =>
                                                                         new BarCodeMsg<BD_BARCODERS2>()
                                                                         {
                                                                             FUSEFULDATE = p.Key.FUSEFULDATE,
                                                                             FSTOCKSTATUSID = p.Key.FSTOCKSTATUSID,
                                                                             FKEEPERTYPEID = p.Key.FKEEPERTYPEID,
                                                                             FKEEPERID = p.Key.FKEEPERID,
                                                                             FOWNERTYPEID = p.Key.FOWNERTYPEID,
                                                                             FOWNERID = p.Key.FOWNERID,
                                                                             FDEPTID = p.Key.FDEPTID,
                                                                             FSUPPLYID = p.Key.FSUPPLYID,
                                                                             FMATERIALID = p.Key.FMATERIALID,
                                                                             FITEMNUMBER = p.Key.FITEMNUMBER,
                                                                             FKFDATE = p.Key.FKFDATE,
                                                                             FKFPERIOD = p.Key.FKFPERIOD,
                                                                             FSTOCKID = p.Key.FSTOCKID,
                                                                             FSTOCKLOCID = p.Key.FSTOCKLOCID,
                                                                             FUNITID = p.Key.FUNITID,
                                                                             FBASEUNITID = p.Key.FBASEUNITID,
                                                                             FSECUNITID = p.Key.FSECUNITID,
                                                                             FLOT = p.Key.FLOT,
                                                                             FAUXPROPID = p.Key.FAUXPROPID,
                                                                             FBOMID = p.Key.FBOMID,
                                                                             FQTY = p.Sum(z => z.FQTY),
                                                                             FBASEQTY = p.Sum(z => z.FBASEQTY),
                                                                             FSECUNITQTY = p.Sum(z => z.FSECUNITQTY),
                                                                         }).ToList();
                    // Only scanned codes with a blank FSRCFORMID form groups, and each distinct
                    // department and supplier pair among them becomes one header.
                    var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new
                    {
                        o.FSRCFORMID,
                        o.FDEPTID,
                        o.FSUPPLYID
                    }).ToList();
                    foreach (var sub in notSoureGroups)
                    {
                        // The selection bill whose FSRCFORMID equals the group's key, via
                        // ToStringEx, supplies the header's FCANSYNERP and FCHECKERPSTOCK sync
                        // flags.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        // Bill type is resolved at most once; a non-empty message from GetBillType
                        // aborts before any header exists.
                        if (billTypeID.IsNullOrEmpty())
                        {
                            jsonRet.Message = GetBillType(string.Empty, string.Empty, selBillList, out billTypeID);
                            if (!string.IsNullOrEmpty(jsonRet.Message))
                            {
                                return jsonRet;
                            }
                        }
                        // This GUID string is the header's dictionary key, its UID and FINTERID,
                        // and the FINTERID of every entry row, which is what links the three
                        // tables.
                        var newID = Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD { FBILLTYPEID = billTypeID, FINTERID = newID, FDEPTID = sub.Key.FDEPTID, FSUPPLYID = sub.Key.FSUPPLYID, FTRANTYPE = request.TranType, FCOMPANYID = request.orgID, FISSYNTOERP = selBill.FCANSYNERP, FISNOWSYNERP = selBill.FCHECKERPSTOCK });
                        // Entry lists are drawn from all item-level lines by department and
                        // supplier alone; box children match through the pair copied from their
                        // box above.
                        dicEntry.Add(newID, (myInBillList.Where(o => o.FDEPTID == sub.Key.FDEPTID && o.FSUPPLYID == sub.Key.FSUPPLYID)).ToList());
                        dicEntry2.Add(newID, (barcodeEntry2.Where(o => o.FDEPTID == sub.Key.FDEPTID && o.FSUPPLYID == sub.Key.FSUPPLYID)).ToList());
                    }
                    // FENTRYID numbering restarts at 1 for each header and for each of its two
                    // entry tables.
                    var entryID = 1;
                    List<string> exeSqlList = new List<string>();
                    // Keyed by barcode so each code gets a single status update even if it appears
                    // on several lines.
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();

                    // CalculateInventory gets the merged lines and the still-empty statement list
                    // by ref, so anything it appends runs first and inside the same transaction; a
                    // non-empty return aborts before any write.
                    string retMess = APPWmsCommonFunc.CalculateInventory(context, request.orgID, myInBillList, true, ref exeSqlList);
                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }
                    // Summarized lines are processed before barcode lines because each summarized
                    // insert sets FBODYID on its matching barcode lines; reversing the two blocks
                    // would write FBODYID unset.
                    foreach (var sub in dicHead)
                    {
                        entryID = 1;
                        if (dicEntry.Any(o => o.Key.Equals(sub.Key)))
                        {
                            var dicvalue = (dicEntry.First(o => o.Key.Equals(sub.Key)));
                            if (dicvalue.Value != null)
                            {
                                dicvalue.Value.ForEach(o =>
                                {
                                    // This GUID becomes the summarized row's FDETAILID and the
                                    // FBODYID of matching barcode lines, tying ENTRY1 rows to
                                    // their ENTRY row.
                                    var materialDetailId = Guid.NewGuid().ToString();
                                    // FKFDATE and FUSEFULDATE are added as both column and value
                                    // only when their text parses as a date, which keeps the two
                                    // lists the same length; with a valid FKFDATE and an empty
                                    // FUSEFULDATE the insert has 22 columns and 22 values.
                                    // Quantities go in unquoted, and FBASEQTY fills FBASEUNITQTY.
                                    strSQL = @$"INSERT INTO T_STK_MISCELLANEOUSENTRY(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FSECUNITID
        ,FQTY
        ,FBASEUNITQTY
        ,FSECUNITQTY
        ,FSTOCKSTATUSID
        ,FBOMID
{(o.FKFDATE.ToStringEx().IsDate() ? "   ,FKFDATE\r\n" : "")}{(o.FUSEFULDATE.ToStringEx().IsDate() ? "   ,FUSEFULDATE\r\n" : "")}         )
VALUES(
      '{Guid.NewGuid().ToString()}',
      '{sub.Key}',
      {entryID++},
      '{materialDetailId}',
      '{EscapeSqlValue(o.FKEEPERTYPEID)}',
      '{EscapeSqlValue(o.FKEEPERID)}',
      '{EscapeSqlValue(o.FOWNERTYPEID)}',
      '{EscapeSqlValue(o.FOWNERID)}',
      '{EscapeSqlValue(o.FMATERIALID)}',
      '{o.FLOT?.Replace("'", "''")}',
      '{EscapeSqlValue(o.FAUXPROPID)}',
      '{EscapeSqlValue(o.FSTOCKID)}',
      '{EscapeSqlValue(o.FSTOCKLOCID)}',
      '{EscapeSqlValue(o.FUNITID)}',
      '{EscapeSqlValue(o.FBASEUNITID)}',
      '{EscapeSqlValue(o.FSECUNITID)}',
      {o.FQTY},
      {o.FBASEQTY},
      {o.FSECUNITQTY},
      '{EscapeSqlValue(o.FSTOCKSTATUSID)}',
     '{EscapeSqlValue(o.FBOMID)}'
{(o.FKFDATE.ToStringEx().IsDate() ? ", '" + EscapeSqlValue(o.FKFDATE) + "'\r\n" : "")}{(o.FUSEFULDATE.ToStringEx().IsDate() ? ", '" + EscapeSqlValue(o.FUSEFULDATE) + "'\r\n" : "")}       );
";
                                    // Only collected here; it runs later inside the transaction.
                                    exeSqlList.Add(strSQL);
                                    // Barcode lines are matched on 17 of the 20 grouping fields,
                                    // leaving out FITEMNUMBER, FKFPERIOD and FSECUNITID, so when
                                    // two summarized lines differ only in those fields, the one
                                    // processed later sets FBODYID last.
                                    if (dicEntry2.Any(a => a.Key.Equals(sub.Key)))
                                    {
                                        dicEntry2.First(m => m.Key.Equals(sub.Key)).Value.Where(p => p.FKEEPERTYPEID == o.FKEEPERTYPEID && p.FKEEPERID == o.FKEEPERID && p.FOWNERTYPEID == o.FOWNERTYPEID && p.FOWNERID == o.FOWNERID && p.FDEPTID == o.FDEPTID && p.FSUPPLYID == o.FSUPPLYID && p.FMATERIALID == o.FMATERIALID && p.FUNITID == o.FUNITID && p.FBASEUNITID == o.FBASEUNITID && p.FLOT == o.FLOT && p.FAUXPROPID == o.FAUXPROPID && p.FKFDATE == o.FKFDATE && p.FUSEFULDATE == o.FUSEFULDATE && p.FSTOCKSTATUSID == o.FSTOCKSTATUSID && p.FSTOCKID == o.FSTOCKID && p.FSTOCKLOCID == o.FSTOCKLOCID && p.FBOMID == o.FBOMID).ForEach(r =>
                                        {
                                            r.FBODYID = materialDetailId;
                                        });
                                    }
                                });
                            }
                        }
                        entryID = 1;
                        if (dicEntry2.Any(o => o.Key.Equals(sub.Key)))
                        {
                            var dicvalue = (dicEntry2.First(o => o.Key.Equals(sub.Key)));
                            if (dicvalue.Value != null)
                            {
                                dicvalue.Value.ForEach(o =>
                                {
                                    // Each barcode line gets a fresh FDETAILID, links to its
                                    // summarized row through FBODYID, and records both its own
                                    // code and its box code; FISBOX and FBARTYPE are written
                                    // unquoted.
                                    strSQL = @$"INSERT INTO T_STK_MISCELLANEOUSENTRY1(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FBODYID
        ,FTYPEID
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FSECUNITID
        ,FQTY
        ,FBASEUNITQTY
        ,FSECUNITQTY
        ,FISBOX
        ,FBOXBARCODE
        ,FBARCODE
        ,FBARTYPE
        ,FSTOCKSTATUSID
        ,FBOMID
{(o.FKFDATE.ToStringEx().IsDate() ? "   ,FKFDATE\r\n" : "")}{(o.FUSEFULDATE.ToStringEx().IsDate() ? "   ,FUSEFULDATE\r\n" : "")}         )
VALUES(
      '{Guid.NewGuid().ToString()}',
      '{sub.Key}',
      {entryID++},
      '{Guid.NewGuid().ToString()}',
      '{EscapeSqlValue(o.FBODYID)}',
      2,
      '{EscapeSqlValue(o.FKEEPERTYPEID)}',
      '{EscapeSqlValue(o.FKEEPERID)}',
      '{EscapeSqlValue(o.FOWNERTYPEID)}',
      '{EscapeSqlValue(o.FOWNERID)}',
      '{EscapeSqlValue(o.FMATERIALID)}',
      '{o.FLOT?.Replace("'", "''")}',
      '{EscapeSqlValue(o.FAUXPROPID)}',
      '{EscapeSqlValue(o.FSTOCKID)}',
      '{EscapeSqlValue(o.FSTOCKLOCID)}',
      '{EscapeSqlValue(o.FUNITID)}',
      '{EscapeSqlValue(o.FBASEUNITID)}',
      '{EscapeSqlValue(o.FSECUNITID)}',
      {o.FQTY},
      {o.FBASEQTY},
      {o.FSECUNITQTY},
      {o.FISBOX},
      '{o.FBOXBARCODE?.Replace("'", "''")}',
      '{o.FBARCODE?.Replace("'", "''")}',
      {o.FBARTYPE},
      '{EscapeSqlValue(o.FSTOCKSTATUSID)}',
     '{EscapeSqlValue(o.FBOMID)}'
{(o.FKFDATE.ToStringEx().IsDate() ? ", '" + EscapeSqlValue(o.FKFDATE) + "'\r\n" : "")}{(o.FUSEFULDATE.ToStringEx().IsDate() ? ", '" + EscapeSqlValue(o.FUSEFULDATE) + "'\r\n" : "")}       );
";
                                    exeSqlList.Add(strSQL);
                                    // The first line for a code wins, so a code scanned twice is
                                    // updated with the stock values of its first line.
                                    if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                    {
                                        updateBarcodeList.Add(o.FBARCODE, new TBarStatus() { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1 ? true : false, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                                    }
                                    if (o.FISBOX == 1)
                                    {
                                        // For box children the box code is registered too, and
                                        // since its stock fields were copied from the box, the box
                                        // keeps its own location.
                                        if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                        {
                                            updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus() { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1 ? true : false, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                                        }
                                    }
                                });
                            }
                        }
                        // 表头保存
                        sub.Value.FDATE = DateTime.Today;
                        // FDATE is set before NewDataRow copies the header, so the row handed to
                        // numbering already carries today's date.
                        sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_STK_MISCELLANEOUS", "FBILLNO", null, null);
                        // UID and FINTERID both take the header key, FDATE is interpolated with
                        // the current culture's DateTime format, creation and check stamps use
                        // GETDATE and the current user, FSTOCKERID falls back to empty when
                        // OperatorIdDic lacks "WHY", and every header gets the same request note.
                        strSQL = @$"INSERT INTO T_STK_MISCELLANEOUS(
         UID
        ,FINTERID
        ,FBILLTYPEID
        ,FBILLNO
        ,FDATE
        ,FTYPEID
        ,FDEPTID
        ,FSUPPLIERID
        ,FSTATUS
        ,C_YMD
        ,C_USER
        ,FCHECKDATE
        ,FCHECKERID
        ,FCOMPANYID
        ,FSTOCKERID
        ,FNOTE
         )
VALUES(
      '{sub.Key}',
      '{sub.Key}',
      '{EscapeSqlValue(sub.Value.FBILLTYPEID)}',
      '{EscapeSqlValue(sub.Value.FBILLNO)}',
      '{sub.Value.FDATE}',
      '2',
      '{EscapeSqlValue(sub.Value.FDEPTID)}',
      '{EscapeSqlValue(sub.Value.FSUPPLYID)}',
      40,
      GETDATE(),
      '{LoginInfo.UserID}',
      GETDATE(),
      '{LoginInfo.UserID}',
      '{EscapeSqlValue(sub.Value.FCOMPANYID)}',
      '{(LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "")}',
      '{request.Note?.Replace("'", "''")}'
       );
";
                        // Each header's statement follows its entry statements in the batch.
                        exeSqlList.Add(strSQL);
                    }
                    // 更新条码状态
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                    // Collects the keys of headers to push to ERP right after commit.
                    List<string> needNowSyn = new List<string>();
                    // 插入同步任务表
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        // Every header flagged FISSYNTOERP gets a sync-task statement inside the
                        // transaction, but only those also flagged FISNOWSYNERP are pushed
                        // immediately.
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP)
                        {
                            needNowSyn.Add(p.Key);
                        }
                    });
                    try
                    {
                        // All writes happen in this one transaction, so a failure in any
                        // statement, including those added by CalculateInventory, rolls back the
                        // whole batch.
                        await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                        context.Database.SqlQuery(exeSqlList);
                        await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // After the rollback the exception text is returned with Status still
                        // Failure.
                        await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }
                    // The ERP push runs only after commit, so a failed push cannot undo the stock
                    // posting; it is still reported as Success with the ERP error appended, and a
                    // null result counts as a failed push.
                    if (needNowSyn.Count > 0)
                    {
                        // 调用接口同步至ERP
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        if (result == null || !result.ExecuteResult)
                        {
                            jsonRet.Status = RetStatus.Success;
                            jsonRet.Data.Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】其他入库成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }
                    jsonRet.Status = RetStatus.Success;
                    // The message lists every generated bill number, joined by semicolons.
                    jsonRet.Data.Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】其他入库成功.");
                    return jsonRet;
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the transaction block, such as query errors during
                // validation, and sets Failure explicitly.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "其他入库异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Doubles apostrophes in strings so a value stays inside its quoted SQL literal ("A'B"
        /// becomes "A''B"); non-strings are returned unchanged and formatted by interpolation, and
        /// null interpolates as empty.
        /// </summary>
        private static object EscapeSqlValue(object value)
        {
            return value is string text ? text.Replace("'", "''") : value;
        }
    }
}
