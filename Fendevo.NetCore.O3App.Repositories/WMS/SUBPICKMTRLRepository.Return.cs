/*
 * Turns a list of scanned barcodes into subcontract material return slips and writes them in one
 * database transaction. Boxes are expanded into their contents, and every scanned code is checked
 * against T_BD_BARCODERS. The leaf lines are then grouped into slips: lines without a source form
 * by bill number and FID, and lines with one by form, bill number, source entry and FID. For
 * sourced lines, each line's base quantity is spread over the matching source rows in entry order.
 * dicHead and dicEntry2 share one GUID key per slip, and every write is appended as SQL text to
 * exeSqlStrList: the stock calculation, entry rows, pick quantity updates, barcode detail rows,
 * headers, barcode status and sync tasks. Only after the commit are slips flagged for immediate
 * sync pushed to the ERP.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using Fendevo.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// 委外退料
    /// </summary>
    public partial class SUBPICKMTRLRepository : RepositoryBase<BaseEntity>, ISUBPICKMTRLRepository
    {
        /// <summary>
        /// 委外退料
        /// </summary>
        /// <param name="request"></param>
        /// <param name="selBillList"></param>
        /// <returns></returns>
        public async Task<RetMessage> SUBRETURNMTRL(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {
            // Starts as the request's bill type, but each slip overwrites it through GetBillType
            // just before building its header, so every header's FBILLTYPEID comes from
            // GetBillType for that slip.
            var billTypeID = request.billTypeID;
            // Status stays 0 on every error path. Message carries the reason, and Data carries the
            // success text.
            var jsonRet = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            // Everything below is covered by the outer catch, which turns any exception into a
            // failure message. This includes the box expansion, the allocation, the commit and the
            // ERP push.
            try
            {
                // One context serves every barcode query, source query, unit conversion, bill
                // number and the transaction. The using block disposes it on every return path,
                // including the many early error returns.
                using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    //分离出箱装物料
                    var strSQL = string.Empty;
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    // barcodeEntry1 keeps what was scanned, with boxes as themselves, for the
                    // barcode checks. barcodeEntry2 holds the leaf lines, with each box replaced
                    // by its contents; these become slip lines and stock moves.
                    request.barcodeList.ForEach(o =>
                    {
                        //初始化对象
                        if (o.FSRCINFO == null)
                            o.FSRCINFO = new BD_BARCODERS2();
                        //泛型要求两边类型一致，转换一下
                        if (o.FISBOX == 1)
                        {
                            // Box contents inherit FID, partner, stock and location from the box,
                            // so they group onto the same slip as the box.
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                //明细表赋值
                                o.FBOXINFO.ForEach(x =>
                                {
                                    //初始化对象
                                    if (x.FSRCINFO == null)
                                        x.FSRCINFO = new BD_BARCODERS2();
                                    // Marking contents as box lines makes their ENTRY1 rows carry
                                    // FISBOX 1. It also makes the detail loop queue FBOXBARCODE
                                    // for a status update, next to the content code itself.
                                    x.FISBOX = 1;
                                    // FID is part of every grouping key below and becomes the
                                    // slip's FSUPPLYID.
                                    x.FID = o.FID;
                                    // FSUPPLYID follows the box because it is part of the entry
                                    // grouping key and is written into both the entry and the
                                    // detail rows.
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    // Contents are written to the box's stock and location,
                                    // whatever values they arrived with. These two fields reach
                                    // the entry rows, the detail rows and the barcode status
                                    // update.
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                });
                            }
                            // Only the contents become lines, so the box code itself gets no
                            // ENTRY1 row of its own. A box whose list is empty adds no lines here,
                            // but it is still checked below.
                            barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else barcodeEntry2.Add(o);
                        // A box is checked by its own code, not by the codes inside it.
                        barcodeEntry1.Add(o);
                    });
                    //检查条码信息
                    foreach (var sub in barcodeEntry1)
                    {
                        // Doubling single quotes lets the barcode sit inside the SQL string
                        // literal; a'b becomes a''b.
                        var barcode = sub.FBARCODE?.Replace("'", "''");
                        // The stored row for this code is read from T_BD_BARCODERS, so the checks
                        // below use the database state and not the flags the client sent.
                        var dtCusor = context.Database.SqlQuery($@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='{barcode}'");
                        // With CaseSensitive off, string comparisons inside the returned DataTable
                        // ignore case.
                        dtCusor.CaseSensitive = false;
                        // An unknown barcode stops the whole request before anything is written.
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            // Returning here leaves Status at Failure with only the message set.
                            // Nothing has been queued or written yet, because all writes happen
                            // later in one batch.
                            jsonRet.Message = $"条码【{sub.FBARCODE}】信息未找到!";
                            return jsonRet;
                        }
                        // A barcode must match exactly one row.
                        if (dtCusor.Rows.Count > 1)
                        {
                            // The request is refused rather than picking one of several rows for
                            // the same code.
                            jsonRet.Message = $"条码【{sub.FBARCODE}】信息存在多条记录!";
                            return jsonRet;
                        }
                        // From here on, this single row stands for the scanned code.
                        DataRow selectDr = dtCusor.Rows[0];
                        // A set FDELETED flag rejects the code for every bar type, before the
                        // type-specific checks run.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = $"条码【{sub.FBARCODE}】已禁用!";
                            return jsonRet;
                        }
                        // Only bar types below 3 get the in-box and stock-status checks. The rest
                        // need only exist and not be disabled.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            //检查是否已经装箱
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                // A lower-type code that sits inside a box is refused when it is
                                // scanned on its own. Box-type codes skip this block entirely.
                                jsonRet.Message = $"条码【{sub.FBARCODE}】不符规则，原因:已入箱!";
                                return jsonRet;
                            }

                            // A non-empty message rejects the barcode for this transaction type
                            // and is returned as is.
                            var errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE);
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }
                    // 按源单类型和源单号汇总
                    var dicHead = new Dictionary<string, HEAD>();
                    // dicHead and dicEntry2 share keys. Each slip gets one new GUID, used as its
                    // FINTERID and by all of its lines.
                    var dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    //获取非委外源单
                    var notSoureGroups = request.barcodeList
                        .Where(o => o.FSRCFORMID.IsNullOrWhiteSpace())
                        .GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID })
                        .ToList();
                    // Groups are built from request.barcodeList, so a box counts with its own
                    // FSRCFORMID, FSRCBILLNO and FID. Its contents join the slip only when their
                    // own form and bill number match and they carry the same FID. Example:
                    // blank-form scans with bill numbers A and B under one FID give two slips.
                    foreach (var sub in notSoureGroups)
                    {
                        // Takes the first bill whose FSRCFORMID equals the group's blank form. Its
                        // FCANSYNERP and FCHECKERPSTOCK become the slip's two sync flags.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        // billTypeID is overwritten through the out parameter for each slip.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                            return jsonRet;
                        // This GUID is the slip's FINTERID and its key in dicHead and dicEntry2.
                        // It is also the FINTERID of every entry and detail row, and the value
                        // queued for immediate ERP sync.
                        var newID = Guid.NewGuid().ToString();
                        // Without a source, the company is always the request's orgID. The sourced
                        // path, by contrast, falls back to the first source row's company.
                        dicHead.Add(newID, new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FSUPPLYID = sub.Key.FID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = request.orgID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        });
                        // Collects the leaf lines whose form, bill number and FID match this
                        // group. Form and bill number are compared through ToStringEx on both
                        // sides.
                        var notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx() &&
                            o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx() &&
                            o.FID == sub.Key.FID).ToList());
                        //非委外只带基本信息，不带上源单信息
                        notSourceEntry2.ForEach(o =>
                        {
                            // These are the same objects as in barcodeEntry2 and, for loose scans,
                            // in request.barcodeList. The blanking is therefore visible there too,
                            // and in myInBillList, which is copied after this loop.
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;
                            // FSRCINFO is later shared by reference with the myInBillList copies,
                            // so the manufacturing order and PPBOM fields are blank for the stock
                            // calculation as well.
                            o.FSRCINFO.FMOID = string.Empty;
                            o.FSRCINFO.FMOENTRYID = 0;
                            o.FSRCINFO.FMOBILLNO = string.Empty;
                            o.FSRCINFO.FMODETAILID = string.Empty;
                            o.FSRCINFO.FPPBOMID = string.Empty;
                            o.FSRCINFO.FPPBOMBILLNO = string.Empty;
                            o.FSRCINFO.FPPBOMENTRYID = 0;
                            o.FSRCINFO.FPPBOMDETAILID = string.Empty;
                        });
                        // A group whose match finds no leaf lines still gets its header, with an
                        // empty line list. Such a slip later produces a header row but no entry or
                        // detail rows.
                        dicEntry2.Add(newID, notSourceEntry2);
                    }
                    // A separate set of line objects, used for the stock calculation and as the
                    // pool the allocation copies from. FSRCINFO is the same object as in
                    // barcodeEntry2.
                    var myInBillList = barcodeEntry2
                        .Select(o => new BarCodeMsg<BD_BARCODERS2>()
                        {
                            FUSEFULDATE = o.FUSEFULDATE,
                            FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                            FID = o.FID,
                            FISBOX = o.FISBOX,
                            FBOXBARCODE = o.FBOXBARCODE,
                            FBARCODE = o.FBARCODE,
                            FBARTYPE = o.FBARTYPE,
                            FMATERIALID = o.FMATERIALID,
                            FITEMNUMBER = o.FITEMNUMBER,
                            FKFDATE = o.FKFDATE,
                            FKFPERIOD = o.FKFPERIOD,
                            FSTOCKID = o.FSTOCKID,
                            FSTOCKLOCID = o.FSTOCKLOCID,
                            FUNITID = o.FUNITID,
                            FBASEUNITID = o.FBASEUNITID,
                            FLOT = o.FLOT,
                            FAUXPROPID = o.FAUXPROPID,
                            FQTY = o.FQTY,
                            FBASEQTY = o.FBASEQTY,
                            FSECUNITID = o.FSECUNITID,
                            FSECUNITQTY = o.FSECUNITQTY,
                            FSRCFORMID = o.FSRCFORMID,
                            FSRCBILLNO = o.FSRCBILLNO,
                            FSRCENTRYID = o.FSRCENTRYID,
                            FSRCINFO = o.FSRCINFO,
                            FKEEPERID = o.FKEEPERID,
                            FKEEPERTYPEID = o.FKEEPERTYPEID,
                            FOWNERID = o.FOWNERID,
                            FOWNERTYPEID = o.FOWNERTYPEID,
                        }).ToList();

                    //获取委外源单
                    var haveSourceGroups = barcodeEntry2
                        .Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace())
                        .GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FSRCENTRYID, o.FID })
                        .ToList();
                    // Each group becomes its own slip, so one scanned source bill yields one slip
                    // per source entry and FID. Example: codes scanned against entries 1 and 2 of
                    // the same bill give two slips. A failure in any later group discards every
                    // slip built so far, because nothing is written before the transaction.
                    foreach (var haveSourceGroup in haveSourceGroups)
                    {
                        // The matched bill supplies the checking flags and the ERP settings for
                        // this slip.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID);
                        // Without a matching bill there are no check flags or ERP settings for the
                        // slip, so the whole request stops.
                        if (selBill == null)
                        {
                            jsonRet.Message = "委外退料异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return jsonRet;
                        }
                        //查找源单信息
                        var tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType, selBill.FSRCFORMID, haveSourceGroup.Key.FSRCBILLNO, haveSourceGroup.Key.FSRCENTRYID);
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "委外退料异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】查询信息未设置!";
                            return jsonRet;
                        }
                        var FCOMPANYID = string.Empty;
                        // Each row carries a source line's remaining base quantity. The allocation
                        // below lowers these values on the returned objects in memory.
                        List<SOURCEBILLINFO> hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        if (hisSourceBill == null || hisSourceBill.Count == 0)
                        {
                            jsonRet.Message = "委外退料异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }
                        // Rejected only when every source row is used up; partly open rows pass
                        // here.
                        if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            jsonRet.Message = "委外退料异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中可退料数量小于等于零!";
                            return jsonRet;
                        }

                        // The request's organisation wins. Without one, the first source row's
                        // company is used.
                        if (request.orgID.IsNullOrEmpty()) FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                        else FCOMPANYID = request.orgID;

                        // The first source row's FBILLTYPEID is passed in, so a bill with several
                        // rows takes its type from whichever row the query returns first.
                        jsonRet.Message = GetBillType(haveSourceGroup.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                            return jsonRet;
                        // 检验物料明细是否正确
                        var barcodeGroups = barcodeEntry2
                            .Where(b => b.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID
                                && b.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO
                                && b.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID
                                && b.FID == haveSourceGroup.Key.FID)
                            .GroupBy(b => new { b.FMATERIALID, b.FITEMNUMBER, b.FLOT, b.FAUXPROPID, b.FKFDATE })
                            .ToList();
                        // The keys are copied into TargetGroup objects so that blanking the
                        // unchecked fields below leaves the barcode lines themselves untouched.
                        var tempEntryGroups = new List<TargetGroup>();
                        foreach (var barcodeGroup in barcodeGroups)
                        {
                            tempEntryGroups.Add(
                                new TargetGroup()
                                {
                                    FMATERIALID = barcodeGroup.Key.FMATERIALID,
                                    FITEMNUMBER = barcodeGroup.Key.FITEMNUMBER,
                                    FLOT = barcodeGroup.Key.FLOT,
                                    FAUXPROPID = barcodeGroup.Key.FAUXPROPID,
                                    FKFDATE = barcodeGroup.Key.FKFDATE
                                }
                            );
                        }
                        // Dimensions the bill does not check are blanked so the grouping below
                        // merges them. Two lots of one material become one group when lot checking
                        // is off.
                        if (!selBill.FISCHECKLOT) //不校验批号
                            tempEntryGroups.ForEach(o => o.FLOT = string.Empty);
                        if (!selBill.FISCHECKAUX) //不校验辅助属性
                            tempEntryGroups.ForEach(o => o.FAUXPROPID = string.Empty);
                        if (!selBill.FISCHECKKFDATE) //不校验保质期
                            tempEntryGroups.ForEach(o => o.FKFDATE = string.Empty);
                        //分组
                        var myBillGroups = tempEntryGroups.
                            GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });
                        // Gathers every line of the slip across all material groups, including the
                        // split copies.
                        var itemList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        foreach (var bill in myBillGroups)
                        {
                            //先获取源单物料信息
                            var hisList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();
                            // Lines are taken from myInBillList, matched on this source group and
                            // material. The list passes through CreateDeepCopy before the
                            // allocation edits its items. With lot checking off, this holds every
                            // lot of the material.
                            var barList = myInBillList.Where(o => o.FSRCFORMID.Equals(haveSourceGroup.Key.FSRCFORMID) && o.FSRCBILLNO.Equals(haveSourceGroup.Key.FSRCBILLNO) && o.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID && o.FID == haveSourceGroup.Key.FID && o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy();
                            // With lot checking on, both sides keep only the group's lot. A lot
                            // missing from the source rows stops the request.
                            if (selBill.FISCHECKLOT)
                            {
                                //根据批号过滤出源单中批次相同的进行
                                hisList = hisList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "委外退料异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }
                                //根据批号过滤入库单中批次相同的进行
                                barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }
                            if (selBill.FISCHECKAUX)
                            {
                                // Source rows without an auxiliary property accept any scanned
                                // one.
                                hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "委外退料异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }
                                // Scanned lines need an exact auxiliary property match, while
                                // source rows with no auxiliary property were kept above.
                                barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }
                            if (selBill.FISCHECKKFDATE)
                            {
                                // Source rows with FKFPERIOD 0 accept any date. The others need a
                                // date that CompareTime finds equal to the scanned one.
                                hisList = hisList.Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && CheckDateTime.CompareTime(o.FKFDATE, bill.Key.FKFDATE) == 0)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "委外退料异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }
                                // Scanned lines are matched on the date text exactly, not through
                                // CompareTime as the source rows were.
                                barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }
                            // Under quantity control, the scanned base total must fit within the
                            // remaining total of the filtered source rows. Example: 30 scanned
                            // against 10 and 15 left is rejected.
                            if (selBill.FISCONTROLQTY)
                            {
                                if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    jsonRet.Message = "委外退料异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描数量【" + barList.Sum(o => o.FBASEQTY).ToString() + "】>可退料数量【" + hisList.Sum(o => o.FBASEREMINANQTY).ToString() + "】!";
                                    return jsonRet;
                                }
                            }
                            // Split copies created while allocating this material group.
                            var newList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            //按源单行顺序分配退料数量
                            foreach (var inputMtrl in barList)
                            {
                                // tempQty is what is left of this line's base quantity to place. A
                                // line whose base quantity is zero or less never enters the loop
                                // and keeps its scanned quantities and source fields.
                                var tempQty = inputMtrl.FBASEQTY;
                                // isScan stays true until the first portion is placed. It decides
                                // whether a portion reuses the line itself or becomes a copy.
                                var isScan = true;
                                var i = 0;
                                // Worked trace: a line of 12 meets rows with 5 and 10 left. Row 0
                                // is not the last and has less than 12, so the line itself takes
                                // 5, points to row 0 and leaves 7. Row 1 has 10, which covers 7,
                                // so a copy with 7 points to row 1, and row 1 keeps 3.
                                while (i < hisList.Count && tempQty > 0)
                                {
                                    // This is the value as already lowered by earlier lines and
                                    // earlier material groups of this slip.
                                    var remainQty = hisList[i].FBASEREMINANQTY;
                                    // Rows with nothing left are skipped; without quantity
                                    // control the last row still takes what is left over.
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < hisList.Count - 1))
                                    {
                                        i++;
                                        continue;
                                    }
                                    // The row can take the whole rest of this line in one portion.
                                    if (remainQty >= tempQty)
                                    {
                                        // Lowering the row here makes the next line of the group
                                        // start from what this line left behind.
                                        hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                        // The first portion reuses the scanned line itself. Every
                                        // later portion is a copy with its own quantity and source
                                        // links, collected in newList.
                                        if (isScan)
                                        {
                                            isScan = false;
                                            // FBASEQTY is rewritten to the placed portion. For a
                                            // first portion that fits, this equals the full
                                            // scanned quantity.
                                            inputMtrl.FBASEQTY = tempQty;
                                            // The unit quantity is recalculated from the allocated
                                            // base quantity, separately for each portion.
                                            inputMtrl.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty, 6);
                                            // The line now points at the source row it draws from,
                                            // replacing the source entry it was scanned against.
                                            // The row's FMODETIALID feeds the line's FMODETAILID.
                                            inputMtrl.FSRCID = hisList[i].FSRCID;
                                            inputMtrl.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            inputMtrl.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            inputMtrl.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            inputMtrl.FSRCINFO.FMOID = hisList[i].FMOID;
                                            inputMtrl.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                            inputMtrl.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                            inputMtrl.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                            inputMtrl.FSRCINFO.FPPBOMID = hisList[i].FPPBOMID;
                                            inputMtrl.FSRCINFO.FPPBOMBILLNO = hisList[i].FPPBOMBILLNO;
                                            inputMtrl.FSRCINFO.FPPBOMENTRYID = hisList[i].FPPBOMENTRYID;
                                            inputMtrl.FSRCINFO.FPPBOMDETAILID = hisList[i].FPPBOMDETAILID;
                                        }
                                        else
                                        {
                                            // The copy starts from the line as already updated for
                                            // its first portion, then gets its own quantity and
                                            // source links.
                                            var tNewItem = inputMtrl.CreateDeepCopy();
                                            tNewItem.FBASEQTY = tempQty;
                                            tNewItem.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty, 6);
                                            tNewItem.FSRCID = hisList[i].FSRCID;
                                            tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            tNewItem.FSRCINFO.FMOID = hisList[i].FMOID;
                                            tNewItem.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                            tNewItem.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                            tNewItem.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                            tNewItem.FSRCINFO.FPPBOMID = hisList[i].FPPBOMID;
                                            tNewItem.FSRCINFO.FPPBOMBILLNO = hisList[i].FPPBOMBILLNO;
                                            tNewItem.FSRCINFO.FPPBOMENTRYID = hisList[i].FPPBOMENTRYID;
                                            tNewItem.FSRCINFO.FPPBOMDETAILID = hisList[i].FPPBOMDETAILID;
                                            newList.Add(tNewItem);
                                        }
                                        // The barcode is fully placed, which ends the loop for it.
                                        tempQty = 0;
                                    }
                                    else
                                    {
                                        // The row is drained in both branches below. On the last
                                        // row the full rest is placed anyway; on any other row
                                        // only the row's remainder is placed.
                                        hisList[i].FBASEREMINANQTY = 0;
                                        // The last source row takes whatever is still unassigned,
                                        // even beyond its remaining quantity. Its remaining
                                        // quantity is set to zero rather than going negative.
                                        if (i == hisList.Count - 1)
                                        {
                                            // Example without quantity control: 12 meets rows with
                                            // 5 and 0 left. Row 0 gives 5 to the line itself. Row
                                            // 1 is the last, so it is not skipped despite its 0,
                                            // and a copy takes the remaining 7.
                                            if (isScan)
                                            {
                                                isScan = false;
                                                inputMtrl.FBASEQTY = tempQty;
                                                inputMtrl.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty, 6);
                                                inputMtrl.FSRCID = hisList[i].FSRCID;
                                                inputMtrl.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                inputMtrl.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                inputMtrl.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                inputMtrl.FSRCINFO.FMOID = hisList[i].FMOID;
                                                inputMtrl.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                                inputMtrl.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                                inputMtrl.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                                inputMtrl.FSRCINFO.FPPBOMID = hisList[i].FPPBOMID;
                                                inputMtrl.FSRCINFO.FPPBOMBILLNO = hisList[i].FPPBOMBILLNO;
                                                inputMtrl.FSRCINFO.FPPBOMENTRYID = hisList[i].FPPBOMENTRYID;
                                                inputMtrl.FSRCINFO.FPPBOMDETAILID = hisList[i].FPPBOMDETAILID;
                                            }
                                            else
                                            {
                                                var tNewItem = inputMtrl.CreateDeepCopy();
                                                tNewItem.FBASEQTY = tempQty;
                                                tNewItem.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty, 6);
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FMOID = hisList[i].FMOID;
                                                tNewItem.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                                tNewItem.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                                tNewItem.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                                tNewItem.FSRCINFO.FPPBOMID = hisList[i].FPPBOMID;
                                                tNewItem.FSRCINFO.FPPBOMBILLNO = hisList[i].FPPBOMBILLNO;
                                                tNewItem.FSRCINFO.FPPBOMENTRYID = hisList[i].FPPBOMENTRYID;
                                                tNewItem.FSRCINFO.FPPBOMDETAILID = hisList[i].FPPBOMDETAILID;
                                                newList.Add(tNewItem);
                                            }
                                            // Placing everything on the last row ends the loop for
                                            // this line.
                                            tempQty = 0;
                                        }
                                        else
                                        {
                                            // Not the last row, so this portion is exactly the
                                            // row's remaining quantity, and the rest moves on to
                                            // the next row.
                                            if (isScan)
                                            {
                                                isScan = false;
                                                // Here the line's quantity is cut down to the row's
                                                // remainder, not to the scanned amount.
                                                inputMtrl.FBASEQTY = remainQty;
                                                inputMtrl.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, remainQty, 6);
                                                inputMtrl.FSRCID = hisList[i].FSRCID;
                                                inputMtrl.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                inputMtrl.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                inputMtrl.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                inputMtrl.FSRCINFO.FMOID = hisList[i].FMOID;
                                                inputMtrl.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                                inputMtrl.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                                inputMtrl.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                                inputMtrl.FSRCINFO.FPPBOMID = hisList[i].FPPBOMID;
                                                inputMtrl.FSRCINFO.FPPBOMBILLNO = hisList[i].FPPBOMBILLNO;
                                                inputMtrl.FSRCINFO.FPPBOMENTRYID = hisList[i].FPPBOMENTRYID;
                                                inputMtrl.FSRCINFO.FPPBOMDETAILID = hisList[i].FPPBOMDETAILID;
                                            }
                                            else
                                            {
                                                var tNewItem = inputMtrl.CreateDeepCopy();
                                                tNewItem.FBASEQTY = remainQty;
                                                tNewItem.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, remainQty, 6);
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FMOID = hisList[i].FMOID;
                                                tNewItem.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                                tNewItem.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                                tNewItem.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                                tNewItem.FSRCINFO.FPPBOMID = hisList[i].FPPBOMID;
                                                tNewItem.FSRCINFO.FPPBOMBILLNO = hisList[i].FPPBOMBILLNO;
                                                tNewItem.FSRCINFO.FPPBOMENTRYID = hisList[i].FPPBOMENTRYID;
                                                tNewItem.FSRCINFO.FPPBOMDETAILID = hisList[i].FPPBOMDETAILID;
                                                newList.Add(tNewItem);
                                            }
                                            // This row is used up; the rest carries on to the next
                                            // row.
                                            tempQty -= remainQty;
                                        }
                                    }
                                    // Advances even after a full placement, where tempQty at 0
                                    // ends the loop anyway.
                                    i++;
                                }
                            }
                            // Both the split copies and the original lines, which now hold their
                            // first portions, go on the slip.
                            itemList.AddRange(newList);
                            // barList items are added after the copies, and this order sets the
                            // order of the ENTRY1 numbering for the slip.
                            itemList.AddRange(barList);
                        }
                        // The header is created only after every material group passes, so a
                        // failed check in any group leaves no header for this source group.
                        var newID = Guid.NewGuid().ToString();
                        // FCOMPANYID here is the value chosen above: either the request's orgID or
                        // the first source row's company.
                        dicHead.Add(newID, new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FSUPPLYID = haveSourceGroup.Key.FID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = haveSourceGroup.Key.FSRCFORMID,
                            FSRCBILLNO = haveSourceGroup.Key.FSRCBILLNO,
                            FCOMPANYID = FCOMPANYID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        });
                        // The slip's line list holds the allocated copies from barList and
                        // newList, not the barcodeEntry2 objects.
                        dicEntry2.Add(newID, itemList);
                    }
                    //构造插入数据
                    var sqlStr = "";
                    var entryId = 1;
                    // Statements run in the order they are added: the stock calculation first,
                    // then for each slip its entry rows, pick updates, detail rows and header,
                    // then barcode status and sync tasks.
                    var exeSqlStrList = new List<string>();
                    // Keyed by barcode text, so a code seen on several lines or slips is updated
                    // only once, with the values of its first line.
                    var updateBarcodeList = new Dictionary<string, TBarStatus>();
                    //计算库存
                    var retMess = APPWmsCommonFunc.CalculateInventory(context, request.orgID, myInBillList, true, ref exeSqlStrList);
                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }
                    // Each pass adds all statements for one slip.
                    foreach (var head in dicHead)
                    {
                        // Every key in dicHead has a matching list in dicEntry2, since both are
                        // added together when a slip is created.
                        var dicvalue = dicEntry2.First(p => p.Key.Equals(head.Key));
                        //------------------HEAD---------------------------
                        #region HEAD
                        if (dicvalue.Value.Count != 0)
                        {
                            // One T_SUB_RETURNMTRLENTRY row per distinct combination of these
                            // fields, with quantities summed over the barcode lines in it.
                            var material = dicvalue.Value.GroupBy(o => new
                            {
                                o.FUSEFULDATE,
                                o.FSTOCKSTATUSID,
                                o.FKEEPERTYPEID,
                                o.FKEEPERID,
                                o.FOWNERTYPEID,
                                o.FOWNERID,
                                o.FID,
                                o.FMATERIALID,
                                o.FUNITID,
                                o.FSECUNITID,
                                o.FBASEUNITID,
                                o.FLOT,
                                o.FAUXPROPID,
                                o.FKFDATE,
                                o.FSTOCKID,
                                o.FSTOCKLOCID,
                                o.FSUPPLYID,
                                o.FSRCFORMID,
                                o.FSRCID,
                                o.FSRCBILLNO,
                                o.FSRCENTRYID,
                                o.FSRCDETAILID,
                                o.FSRCINFO.FPPBOMID,
                                o.FSRCINFO.FPPBOMENTRYID,
                                o.FSRCINFO.FPPBOMBILLNO,
                                o.FSRCINFO.FPPBOMDETAILID,
                                o.FSRCINFO.FMOID,
                                o.FSRCINFO.FMOBILLNO,
                                o.FSRCINFO.FMOENTRYID,
                                o.FSRCINFO.FMODETAILID,
                            });
                            // Entry numbers restart at 1 for each slip. The post-increment inside
                            // the string makes the first row 1.
                            entryId = 1;
                            // Each group becomes one entry row: its key values fill the text
                            // columns and its sums fill the quantity columns.
                            foreach (var data in material)
                            {
                                // This GUID becomes the entry row's FDETAILID and is also stamped
                                // on the group's barcode lines as FBODYID.
                                var materialDetailId = Guid.NewGuid().ToString();
                                // FAPPQTY and FACTUALQTY both receive this summed unit quantity.
                                var pickQty = data.Sum(o => o.FQTY);
                                // Base and secondary quantities are summed the same way as the
                                // unit quantity.
                                var pickBaseQty = data.Sum(o => o.FBASEQTY);
                                var secUnitQty = data.Sum(o => o.FSECUNITQTY);
                                // Values bind to these columns by position, so any column added
                                // here needs a value at the same place in the VALUES list. Text
                                // values pass through QuoteSqlText, and numbers are written
                                // unquoted.
                                sqlStr = @"INSERT INTO T_SUB_RETURNMTRLENTRY
                                   (
                                       UID,
                                       FINTERID,
                                       FENTRYID,
                                       FDETAILID,
                                       FSRCFORMID,
                                       FSRCID,
                                       FSRCBILLNO,
                                       FSRCENTRYID,
                                       FSRCDETAILID,
                                       FMOID,
                                       FMOBILLNO,
                                       FMOENTRYSEQ,
                                       FMOENTRYID,
                                       FPPBOMID,
                                       FPPBOMBILLNO,
                                       FPPBOMENTRYSEQ,
                                       FPPBOMENTRYID,
                                       FMATERIALID,
                                       FLOT,
                                       FAUXPROPID,
                                       FSTOCKID,
                                       FSTOCKLOCID,
                                       FSTOCKSTATUSID,
                                       FUNITID,
                                       FBASEUNITID,
                                       FAPPQTY,
                                       FACTUALQTY,
                                       FBASEUNITQTY,
                                       FSUPPLYID,
                                       FSECUNITID,
                                       FSECUNITQTY,
                                       FKEEPERID,
                                       FKEEPERTYPEID,
                                       FOWNERID,
                                       FOWNERTYPEID
                                   ";
                                // The date columns are added only when FKFDATE is a date. The
                                // values list uses the same test, so both lists keep the same
                                // length.
                                if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                                {
                                    sqlStr += ",FKFDATE,FUSEFULDATE";
                                }
                                sqlStr += $@")
                                   VALUES
                                   (
                                       '{System.Guid.NewGuid().ToStringEx()}',
                                       '{head.Key}',
                                       '{entryId++}',
                                       '{materialDetailId}',
                                       '{QuoteSqlText(data.Key.FSRCFORMID)}',
                                       '{QuoteSqlText(data.Key.FSRCID)}',
                                       '{QuoteSqlText(data.Key.FSRCBILLNO)}',
                                        {data.Key.FSRCENTRYID},
                                       '{QuoteSqlText(data.Key.FSRCDETAILID)}',
                                       '{QuoteSqlText(data.Key.FMOID)}',
                                       '{QuoteSqlText(data.Key.FMOBILLNO)}',
                                        {data.Key.FMOENTRYID},
                                       '{QuoteSqlText(data.Key.FMODETAILID)}',
                                       '{QuoteSqlText(data.Key.FPPBOMID)}',
                                       '{QuoteSqlText(data.Key.FPPBOMBILLNO)}',
                                        {data.Key.FPPBOMENTRYID},
                                       '{QuoteSqlText(data.Key.FPPBOMDETAILID)}',
                                       '{QuoteSqlText(data.Key.FMATERIALID)}',
                                       '{QuoteSqlText(data.Key.FLOT)}',
                                       '{QuoteSqlText(data.Key.FAUXPROPID)}',
                                       '{QuoteSqlText(data.Key.FSTOCKID)}',
                                       '{QuoteSqlText(data.Key.FSTOCKLOCID)}',
                                       '{QuoteSqlText(data.Key.FSTOCKSTATUSID)}',
                                       '{QuoteSqlText(data.Key.FUNITID)}',
                                       '{QuoteSqlText(data.Key.FBASEUNITID)}',
                                        {pickQty},
                                        {pickQty},
                                        {pickBaseQty},
                                       '{QuoteSqlText(data.Key.FSUPPLYID)}',
                                       '{QuoteSqlText(data.Key.FSECUNITID)}',
                                        {secUnitQty},
                                       '{QuoteSqlText(data.Key.FKEEPERID)}',
                                       '{QuoteSqlText(data.Key.FKEEPERTYPEID)}',
                                       '{QuoteSqlText(data.Key.FOWNERID)}',
                                       '{QuoteSqlText(data.Key.FOWNERTYPEID)}'";
                                // Same test as for the column list, so the values match the
                                // columns.
                                if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                                {
                                    sqlStr += $@",'{QuoteSqlText(data.Key.FKFDATE)}','{QuoteSqlText(data.Key.FUSEFULDATE)}'";
                                }
                                sqlStr += ")";
                                // The entry row joins the batch immediately, ahead of this slip's
                                // pick updates and detail rows.
                                exeSqlStrList.Add(sqlStr);
                                // Stamp the barcode lines with this entry row's FDETAILID. The
                                // ENTRY1 inserts further down read it as FBODYID, so this loop
                                // must run before them.
                                dicvalue.Value.Where(o => data.Contains(o) && o.FID == data.Key.FID &&
                                    o.FMATERIALID == data.Key.FMATERIALID &&
                                    o.FUNITID == data.Key.FUNITID &&
                                    o.FBASEUNITID == data.Key.FBASEUNITID &&
                                    o.FLOT == data.Key.FLOT &&
                                    o.FAUXPROPID == data.Key.FAUXPROPID &&
                                    o.FKFDATE == data.Key.FKFDATE &&
                                    o.FSTOCKID == data.Key.FSTOCKID &&
                                    o.FSTOCKLOCID == data.Key.FSTOCKLOCID &&
                                    o.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID &&
                                    o.FSRCINFO.FPPBOMDETAILID == data.Key.FPPBOMDETAILID).ForEach(o =>
                                    {
                                        // This assignment changes the line objects held in
                                        // dicEntry2 themselves, which the ENTRY1 loop reads later
                                        // for FBODYID.
                                        o.FBODYID = materialDetailId;
                                    });
                            }
                        }
                        //修改委外计划汇总单
                        //按照FSRCFORMID，FPPBOMID 汇总一次修改。
                        var billGroup = dicvalue.Value
                            .Where(o => o.FSRCFORMID != "null" && !string.IsNullOrEmpty(o.FSRCFORMID)).
                            GroupBy(o => new { o.FSRCFORMID, o.FSRCINFO.FPPBOMDETAILID });

                        foreach (var srcItem in billGroup)
                        {
                            // Sums over all lines of the slip with this form and PPBOM detail, so
                            // split portions that point at the same PPBOM detail are reversed in a
                            // single update.
                            var pickQty = srcItem.Sum(o => o.FQTY);
                            var pickBaseQty = srcItem.Sum(o => o.FBASEQTY);
                            // Only these two source forms update T_SUB_PPBOMENTRY. Every other
                            // form is skipped.
                            switch (srcItem.Key.FSRCFORMID.ToUpper())
                            {
                                // Matching is on the upper-cased form id, so the stored form id's
                                // letter case does not matter.
                                case "SUB_PICKMTRL":
                                    break;
                                case "SUB_SUBREQORDER":
                                    break;
                                default:
                                    // continue skips the update for this group and moves on to the
                                    // next form and detail pair.
                                    continue;
                            }
                            // A return reverses the pick: the picked quantity falls and the
                            // not-picked quantity rises by the same amount, in both units.
                            // Example: returning 5 turns picked 20 and not picked 0 into 15 and 5.
                            exeSqlStrList.Add(string.Format(@"UPDATE T_SUB_PPBOMENTRY
                                            SET FPICKEDQTY=FPICKEDQTY-{0},
                                                FBASEPICKEDQTY=FBASEPICKEDQTY-{1},
                                                FNOPICKEDQTY=FNOPICKEDQTY+{2},
                                                FBASENOPICKEDQTY=FBASENOPICKEDQTY+{3}
                                            WHERE FDETAILID='{4}';",
                                pickQty,
                                pickBaseQty,
                                pickQty,
                                pickBaseQty,
                                QuoteSqlText(srcItem.Key.FPPBOMDETAILID)
                                ));
                        }
                        // ENTRY1 numbering also restarts at 1 per slip, independent of the entry
                        // rows.
                        entryId = 1;
                        // One T_SUB_RETURNMTRLENTRY1 row per barcode line, including each split
                        // part, linked to its entry row through FBODYID.
                        dicvalue.Value.ForEach(v =>
                        {
                            // Each barcode line gets a fresh UID and a fresh FDETAILID, FBODYID
                            // from the entry row stamped earlier, and FTYPEID written as 2.
                            // Columns and values again bind by position.
                            sqlStr = @"INSERT INTO T_SUB_RETURNMTRLENTRY1
                               (
                                   UID,
                                   FBODYID,
                                   FINTERID,
                                   FENTRYID,
                                   FDETAILID,
                                   FTYPEID,
                                   FSRCFORMID,
                                   FSRCID,
                                   FSRCBILLNO,
                                   FSRCENTRYID,
                                   FSRCDETAILID,
                                   FMOID,
                                   FMOBILLNO,
                                   FMOENTRYSEQ,
                                   FMOENTRYID,
                                   FPPBOMID,
                                   FPPBOMBILLNO,
                                   FPPBOMENTRYSEQ,
                                   FPPBOMENTRYID,
                                   FMATERIALID,
                                   FLOT,
                                   FAUXPROPID,
                                   FSTOCKID,
                                   FSTOCKLOCID,
                                   FSTOCKSTATUSID,
                                   FUNITID,
                                   FBASEUNITID,
                                   FQTY,
                                   FBASEUNITQTY,
                                   FISBOX,
                                   FBARCODE,
                                   FSUPPLYID,
                                   FSECUNITID,
                                   FSECUNITQTY,
                                   FKEEPERID,
                                   FKEEPERTYPEID,
                                   FOWNERID,
                                   FOWNERTYPEID,
                                   FBARTYPE,
                                   FBOXBARCODE";
                            // The same date test as for the entry rows, applied here to each line
                            // separately.
                            if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                            {
                                sqlStr += ",FKFDATE,FUSEFULDATE";
                            }
                            sqlStr += $@")
                                   VALUES
                                   (
                                   '{System.Guid.NewGuid().ToStringEx()}',
                                   '{v.FBODYID}',
                                   '{head.Key}',
                                   '{entryId++}',
                                   '{System.Guid.NewGuid().ToStringEx()}',
                                    {2},
                                   '{QuoteSqlText(v.FSRCFORMID)}',
                                   '{QuoteSqlText(v.FSRCID)}',
                                   '{QuoteSqlText(v.FSRCBILLNO)}',
                                    {v.FSRCENTRYID},
                                   '{QuoteSqlText(v.FSRCDETAILID)}',
                                   '{QuoteSqlText(v.FSRCINFO.FMOID)}',
                                   '{QuoteSqlText(v.FSRCINFO.FMOBILLNO)}',
                                    {v.FSRCINFO.FMOENTRYID},
                                   '{QuoteSqlText(v.FSRCINFO.FMODETAILID)}',
                                   '{QuoteSqlText(v.FSRCINFO.FPPBOMID)}',
                                   '{QuoteSqlText(v.FSRCINFO.FPPBOMBILLNO)}',
                                    {v.FSRCINFO.FPPBOMENTRYID},
                                   '{QuoteSqlText(v.FSRCINFO.FPPBOMDETAILID)}',
                                   '{QuoteSqlText(v.FMATERIALID)}',
                                   '{QuoteSqlText(v.FLOT)}',
                                   '{QuoteSqlText(v.FAUXPROPID)}',
                                   '{QuoteSqlText(v.FSTOCKID)}',
                                   '{QuoteSqlText(v.FSTOCKLOCID)}',
                                   '{QuoteSqlText(v.FSTOCKSTATUSID)}',
                                   '{QuoteSqlText(v.FUNITID)}',
                                   '{QuoteSqlText(v.FBASEUNITID)}',
                                    {v.FQTY},
                                    {v.FBASEQTY},
                                    {v.FISBOX},
                                   '{QuoteSqlText(v.FBARCODE)}',
                                   '{QuoteSqlText(v.FSUPPLYID)}',
                                   '{QuoteSqlText(v.FSECUNITID)}',
                                    {v.FSECUNITQTY},
                                   '{QuoteSqlText(v.FKEEPERID)}',
                                   '{QuoteSqlText(v.FKEEPERTYPEID)}',
                                   '{QuoteSqlText(v.FOWNERID)}',
                                   '{QuoteSqlText(v.FOWNERTYPEID)}',
                                    {v.FBARTYPE},
                                   '{QuoteSqlText(v.FBOXBARCODE)}'";
                            if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                            {
                                sqlStr += $@",'{QuoteSqlText(v.FKFDATE)}','{QuoteSqlText(v.FUSEFULDATE)}'";
                            }
                            sqlStr += ")";
                            // The detail row is queued before its barcode is recorded for the
                            // status update.
                            exeSqlStrList.Add(sqlStr);
                            // Each barcode gets one status update. Split parts of the same barcode
                            // share it, so the first line seen decides the stock, location and
                            // status written.
                            if (!updateBarcodeList.ContainsKey(v.FBARCODE))
                            {
                                updateBarcodeList
                                    .Add(v.FBARCODE, new TBarStatus()
                                    {
                                        FSTOCKID = v.FSTOCKID,
                                        FSTOCKLOCID = v.FSTOCKLOCID,
                                        FISBOX = v.FISBOX == 1 ? true : false,
                                        FSTOCKSTATUSID = v.FSTOCKSTATUSID
                                    });
                            }
                            // Lines that came from a box also queue the box barcode once, using
                            // the values of the first such line.
                            if (v.FISBOX == 1)
                            {
                                if (!updateBarcodeList.ContainsKey(v.FBOXBARCODE))
                                {
                                    updateBarcodeList
                                        .Add(v.FBOXBARCODE, new TBarStatus()
                                        {
                                            FSTOCKID = v.FSTOCKID,
                                            FSTOCKLOCID = v.FSTOCKLOCID,
                                            FISBOX = v.FISBOX == 1 ? true : false,
                                            FSTOCKSTATUSID = v.FSTOCKSTATUSID
                                        });
                                }
                            }
                        });
                        // FDATE is set before the header is turned into a row for numbering, so
                        // the number generator sees it.
                        head.Value.FDATE = DateTime.Today;
                        // The bill number is drawn per slip inside this loop, through the same
                        // context and before the transaction starts. It is reused for the header
                        // insert, the success text and the sync task.
                        head.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(head.Value), "SUB_RETURNMTRL", "T_SUB_RETURNMTRL", "FBILLNO", null, null);
                        // The header carries FTYPEID 2, like its ENTRY1 rows, and a fixed FSTATUS
                        // of 40. The creation and check stamps both use the current user and the
                        // server time.
                        sqlStr = string.Format(@"INSERT INTO T_SUB_RETURNMTRL
                           (
                               UID,
                               FINTERID,
                               FBILLTYPEID,
                               FBILLNO,
                               FDATE,
                               FTYPEID,
                               FSRCFORMID,
                               FSRCBILLNO,
                               FDEPTID,
                               FSUPPLYID,
                               FCOMPANYID,
                               FSTATUS,
                               C_YMD,
                               C_USER,
                               FCHECKDATE,
                               FCHECKERID,
                               FRETURNERID
                           )
                           VALUES
                           (
                               '{0}',
                               '{1}',
                               '{2}',
                               '{3}',
                               '{4}',
                                2,
                               '{5}',
                               '{6}',
                               '{7}',
                               '{8}',
                               '{9}',
                                {10},
                                GETDATE(),
                               '{11}',
                                GETDATE(),
                               '{12}',
                               ''
                           )", System.Guid.NewGuid().ToStringEx(), head.Key, QuoteSqlText(head.Value.FBILLTYPEID),
                        QuoteSqlText(head.Value.FBILLNO),
                        head.Value.FDATE,
                        QuoteSqlText(head.Value.FSRCFORMID),
                        QuoteSqlText(head.Value.FSRCBILLNO),
                        QuoteSqlText(head.Value.FDEPTID),
                        QuoteSqlText(head.Value.FSUPPLYID),
                        QuoteSqlText(head.Value.FCOMPANYID),
                        40,
                        LoginInfo.UserID,
                        LoginInfo.UserID);
                        // The header is queued after its entry and detail rows, so within the
                        // batch the lines are inserted before their header.
                        exeSqlStrList.Add(sqlStr);
                        #endregion
                    }
                    //修改条码信息
                    exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                    // Holds the FINTERID keys of the slips to push right after the commit.
                    var needNowSyn = new List<string>();
                    // Sync tasks are queued in the same batch for every slip whose bill allows ERP
                    // sync. Only slips flagged FISNOWSYNERP are also pushed right after the
                    // commit.
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        // GetSynTask returns a statement that joins the same batch, so a sync task
                        // is written only when the slips are committed.
                        exeSqlStrList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP) needNowSyn.Add(p.Key);
                    });
                    // All collected statements run in one transaction. Any failure rolls
                    // everything back and returns the database error text.
                    try
                    {
                        // The transaction opens only after all statements are built, so every
                        // validation failure above returns without opening it.
                        await context.Database.BeginTransactionAsync();
                        // The whole list is handed over in one call, in the order it was built.
                        context.Database.SqlQuery(exeSqlStrList);
                        await context.Database.CommitTransactionAsync();
                    }
                    catch (Exception ex)
                    {
                        // Rolling back drops the slips, pick updates, barcode status and sync
                        // tasks together.
                        await context.Database.RollbackTransactionAsync();
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }
                    //立即同步ERP
                    if (needNowSyn.Count > 0)
                    {
                        // The push runs after the commit, outside the transaction, so its failure
                        // cannot undo the committed slips.
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        if (result == null || !result.ExecuteResult)
                        {
                            // Success is still reported, because the slips are committed. The data
                            // text lists the new bill numbers and the sync error.
                            jsonRet.Status = RetStatus.Success;
                            // result may be null, in which case the sync error text is empty.
                            jsonRet.Data.Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】委外退料成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }
                    // All bill numbers are joined with semicolons in the success text, in dicHead
                    // enumeration order.
                    jsonRet.Status = RetStatus.Success;
                    jsonRet.Data.Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】委外退料成功.");
                    // Task.Run only wraps the finished result.
                    return await Task.Run(() => jsonRet);
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends here with Status 0. If it happens after the commit, the
                // slips stay written.
                jsonRet.Status = RetStatus.Failure;
                // The exception text is appended after a fixed prefix, and Status is set to
                // Failure again.
                jsonRet.Message = "委外退料异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// 转换为SQL字符串常量内容（单引号转义）
        /// </summary>
        private static string QuoteSqlText(object value)
        {
            // Null stays null, and string interpolation prints null as empty, so the column gets
            // ''. Example: ab'c becomes ab''c.
            return value?.ToString()?.Replace("'", "''");
        }
    }
}
