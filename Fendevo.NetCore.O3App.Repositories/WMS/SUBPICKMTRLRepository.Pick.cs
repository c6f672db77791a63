/*
 * Turns scanned barcodes into outsourced material-pick (委外领料) bills and writes them to the
 * database in one transaction. Boxes are first expanded into their contents, and every scanned
 * barcode is checked against T_BD_BARCODERS. Barcodes without a source form are grouped into
 * headers with their source links cleared. Barcodes with a source have their base quantity
 * allocated across the source bill's open lines, split into copies when one barcode spans several
 * lines. dicHead and dicEntry2 share one generated key per header, and exeSqlStrList collects
 * every statement in execution order: inventory changes, summary and detail entries, PPBOM
 * updates, headers, barcode status and sync tasks. After the commit, headers flagged for immediate
 * sync are submitted to the ERP.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Fendevo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public partial class SUBPICKMTRLRepository : RepositoryBase<Domain.Interface.BaseEntity>, ISUBPICKMTRLRepository
    {
        /// <summary>
        /// 委外领料
        /// </summary>
        /// <returns></returns>
        public async Task<RetMessage> SUBPICKMTRL(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {

            // Only a starting value: every GetBillType call overwrites it through its out
            // parameter, so each header gets the bill type resolved for its own group.
            var billTypeID = request.billTypeID;
            // Starts as a failure with an empty Data dictionary. Every early return sends it back
            // with only Message set; only the two success paths set Status to Success and add a
            // "data" entry.
            var jsonRet = new RetMessage() { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object> { } };
            try
            {
                // All reads, the generated bill numbers and the final transaction use this one
                // context, and the using block disposes it on every return path, early ones
                // included.
                using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))//创建数据库上下文对象
                {
                    string strSQL = string.Empty;

                    var barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS2>>();//提交inout表数据（汇总）
                    var barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();//提交inout表数据（非汇总）
                    // Splits the scan into two views. barcodeEntry1 always gets the scanned
                    // barcode itself and is used for validation. barcodeEntry2 gets a box's
                    // contents in place of the box, or the plain barcode, and is used for
                    // allocation and posting.
                    request.barcodeList.ForEach(o =>
                    {

                        //非汇总单据单条码
                        if (o.FSRCINFO == null) o.FSRCINFO = new BD_BARCODERS2();
                        // A scanned box (FISBOX == 1) is posted through the barcodes it contains,
                        // not through its own record.
                        if (o.FISBOX == 1)
                        {

                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                // Each content barcode is flagged FISBOX = 1 and takes the box's
                                // FID, supplier, department, customer, stock and location. This
                                // overwrites whatever values the content items had, so all
                                // contents post to the box's location.
                                o.FBOXINFO.ForEach(x =>
                                {
                                    // FSRCINFO must exist because the no-source clearing and the
                                    // allocation loop write into its fields directly.
                                    if (x.FSRCINFO == null) x.FSRCINFO = new BD_BARCODERS2();

                                    x.FISBOX = 1;
                                    x.FID = o.FID;
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                });
                            }
                            barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            barcodeEntry2.Add(o);
                        }
                        barcodeEntry1.Add(o);
                    });

                    // Checks each scanned barcode, including box barcodes, before any SQL is
                    // built. The first failure returns at once, so a request with one bad barcode
                    // produces nothing.
                    foreach (var sub in barcodeEntry1)
                    {
                        // Single quotes are doubled so the text can sit inside the quoted SQL
                        // literal below, the same rule SqlText applies.
                        var barcodeText = sub.FBARCODE?.Replace("'", "''");
                        var dtCusor = context.Database.SqlQuery($@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='{barcodeText}'");
                        // Makes string comparisons inside the returned DataTable ignore case.
                        dtCusor.CaseSensitive = false;

                        // The barcode text must match exactly one row: zero rows means it is
                        // unknown, and more than one means it is not unique. Either case stops the
                        // request.
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                            return jsonRet;
                        }
                        else if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                            return jsonRet;
                        }

                        var selectDr = dtCusor.Rows[0];

                        //被禁用
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            // A disabled barcode (FDELETED true) is rejected whatever its type.
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE);
                            return jsonRet;
                        }

                        // Only barcode types numbered below BarcodeType.Box get the in-box and
                        // stock-status checks. Box-type barcodes pass on to posting once they
                        // exist and are not disabled.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            //被装箱
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // CheckBarCodeStatus gets the transaction type and the barcode's
                            // current stock status. An empty result means the barcode may be used,
                            // and any text becomes the error message.
                            var errorMsg = CheckBill.CheckBarCodeStatus(request.TranType
                                                                    , selectDr["FSTOCKSTATUS"].ToInt()
                                                                    , sub.FBARCODE);

                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }


                    // Each header's GUID is both its FINTERID and its key in dicEntry2. The
                    // posting loop pairs headers with entry lists by this key, so the two
                    // dictionaries must always be filled together.
                    var dicHead = new Dictionary<string, HEAD> { };//领料单头
                    var dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();//领料单体

                    // Groups the scanned barcodes that have no source form. With FSRCFORMID blank
                    // in every member, headers are split in practice by FSRCBILLNO and supplier.
                    var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o=>new {
                        o.FSRCFORMID,
                        o.FSRCBILLNO,
                        o.FSUPPLYID
                    }).ToList();

                    foreach (var sub in notSoureGroups)
                    {
                        // The bill-flow settings row for the form; its FCANSYNERP and
                        // FCHECKERPSTOCK flags are copied onto the header.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());

                        // GetBillType returns an error text, empty when it succeeds, and writes
                        // the resolved bill type into billTypeID. An empty source bill type is
                        // passed because there is no source bill to read it from.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, "", selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }

                        // A fresh GUID per group becomes the header key, the FINTERID of all its
                        // entry rows and the id later handed to sync.
                        var newID = Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FSUPPLYID = sub.Key.FSUPPLYID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = request.orgID,
                            FISSYNTOERP=selBill.FCANSYNERP,
                            FISNOWSYNERP=selBill.FCHECKERPSTOCK
                        });

                        //无源单条码清空源单数量
                        var notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // Takes the posting-level barcodes matching this group. ToStringEx is
                        // applied to both sides of the form and bill-number comparison, while the
                        // supplier is compared directly.
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx() 
                                                                        && o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx()
                                                                        && o.FSUPPLYID == sub.Key.FSUPPLYID).ToList());

                        // Clears the source, MO and PPBOM links on these entries. The inserted
                        // rows then carry no reference to a source bill, and the later PPBOM
                        // update skips them because their FSRCFORMID is empty.
                        notSourceEntry2.ForEach(o =>
                        {
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;

                            o.FSRCINFO.FMOID = string.Empty;
                            o.FSRCINFO.FMOENTRYID = 0;
                            o.FSRCINFO.FMOBILLNO = string.Empty;
                            o.FSRCINFO.FMODETAILID = string.Empty;

                            o.FSRCINFO.FPPBOMID = string.Empty;
                            o.FSRCINFO.FPPBOMBILLNO = string.Empty;
                            o.FSRCINFO.FPPBOMENTRYID = 0;
                            o.FSRCINFO.FPPBOMDETAILID = string.Empty;
                        });
                        // The cleared entries go under the same key as the header just added.
                        dicEntry2.Add(newID, notSourceEntry2);

                    }



                    // Snapshot of barcodeEntry2 taken before any allocation. It feeds
                    // CalculateInventory and is the pool barList copies are drawn from, so changes
                    // made during allocation never reach it. FSRCID, FSRCENTRYID and FSRCDETAILID
                    // are not copied, so allocation has to stamp them.
                    var myInBillList = barcodeEntry2.Select(o =>
                        new BarCodeMsg<BD_BARCODERS2>()
                        {
                            FUSEFULDATE = o.FUSEFULDATE,
                            FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                            FSUPPLYID = o.FSUPPLYID,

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
                            FSECUNITID=o.FSECUNITID,
                            FSECUNITQTY=o.FSECUNITQTY,
                            FSRCFORMID = o.FSRCFORMID,
                            FSRCBILLNO = o.FSRCBILLNO,
                            FSRCINFO = o.FSRCINFO,
                            FKEEPERID = o.FKEEPERID,
                            FKEEPERTYPEID = o.FKEEPERTYPEID,
                            FOWNERID = o.FOWNERID,
                            FOWNERTYPEID = o.FOWNERTYPEID
                        }).ToList();

                    // Barcodes with a source are grouped by form, bill number, source entry and
                    // supplier. Each group yields its own header, so one source bill scanned
                    // against two entry lines produces two pick bills.
                    var haveSourceGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace())
                          .GroupBy(o => new
                          {
                              o.FSRCFORMID,
                              o.FSRCBILLNO,
                              o.FSRCENTRYID,
                              o.FSUPPLYID
                          }).ToList();

                    foreach (var sub in haveSourceGroups)
                    {
                        // The settings row for the form decides which keys are matched
                        // (FISCHECKLOT, FISCHECKAUX, FISCHECKKFDATE), whether over-picking is
                        // blocked (FISCONTROLQTY) and how the bill syncs.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID);
                        if (selBill == null)
                        {
                            jsonRet.Message = "委外领料异常：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return jsonRet;
                        }

                        // GetSoureBillData returns the query text that reads the open lines of
                        // this source bill and entry for the organisation and transaction type. An
                        // empty result means no query is configured for the form.
                        var tempSQL = CheckBill.GetSoureBillData(request.orgID,request.TranType ,selBill.FSRCFORMID, sub.Key.FSRCBILLNO, sub.Key.FSRCENTRYID);
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "委外领料异常：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                            return jsonRet;
                        }

                        var FCOMPANYID = string.Empty;
                        // Each row carries the remaining base quantity FBASEREMINANQTY and the
                        // source, MO and PPBOM identifiers that allocation stamps onto the
                        // barcodes.
                        var hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        if (hisSourceBill == null || hisSourceBill.Count <= 0)
                        {
                            jsonRet.Message = "委外领料异常：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }
                        else
                        {
                            // Rejects only when every line has nothing left. A mix of open and
                            // exhausted lines is accepted, and allocation skips the exhausted
                            // ones.
                            if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                            {
                                jsonRet.Message = "委外领料异常：源单【" + sub.Key.FSRCBILLNO + "】中可领料数量小于等于零!";
                                return jsonRet;
                            }
                            // The header company is the request organisation when one is given,
                            // otherwise the company of the first source row.
                            if (request.orgID.IsNullOrEmpty())
                            {
                                FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                            }
                            else
                            {
                                FCOMPANYID = request.orgID;
                            }
                        }

                        // Here the bill type is resolved from the form together with the source
                        // bill's own FBILLTYPEID.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }

                        // Within this source group, barcodes are grouped by material, item number,
                        // lot, auxiliary property and shelf-life date, giving one target per
                        // distinct combination.
                        var barcodeGroups = barcodeEntry2.Where(b => b.FSRCFORMID == sub.Key.FSRCFORMID
                                                            && b.FSRCBILLNO == sub.Key.FSRCBILLNO
                                                            && b.FSRCENTRYID == sub.Key.FSRCENTRYID
                                                            && b.FSUPPLYID == sub.Key.FSUPPLYID
                                    ).GroupBy(b => new { b.FMATERIALID, b.FITEMNUMBER, b.FLOT, b.FAUXPROPID, b.FKFDATE });

                        var myTargetGroups = new List<TargetGroup>();
                        foreach (var bill in barcodeGroups)
                        {
                            myTargetGroups.Add(new TargetGroup()
                            {
                                FMATERIALID = bill.Key.FMATERIALID,
                                FITEMNUMBER = bill.Key.FITEMNUMBER,
                                FLOT = bill.Key.FLOT,
                                FAUXPROPID = bill.Key.FAUXPROPID,
                                FKFDATE=bill.Key.FKFDATE
                            });
                        }

                        // Keys the form does not check are blanked so that targets differing only
                        // in them merge in the next GroupBy. Example: with FISCHECKLOT false,
                        // targets (A, lot1) and (A, lot2) both become (A, "") and form one bill
                        // group.
                        if (!selBill.FISCHECKLOT)
                        {
                            myTargetGroups.ForEach(o => o.FLOT = string.Empty);
                        }
                        if (!selBill.FISCHECKAUX)
                        {
                            myTargetGroups.ForEach(o => o.FAUXPROPID = string.Empty);
                        }
                        if (!selBill.FISCHECKKFDATE)
                        {
                            myTargetGroups.ForEach(o => o.FKFDATE = string.Empty);
                        }

                        // One allocation pass runs per distinct combination of the keys still in
                        // force.
                        var myBillGroups = myTargetGroups.GroupBy(
                            o => new
                            {
                                o.FMATERIALID,
                                o.FITEMNUMBER,
                                o.FLOT,
                                o.FAUXPROPID,
                                o.FKFDATE
                            });



                        // Collects the allocated rows of every bill group; after the loop it
                        // becomes this header's entry list.
                        var itemList = new List<BarCodeMsg<BD_BARCODERS2>>();

                        foreach (var bill in myBillGroups)
                        {
                            // This material's source lines in ascending FSRCENTRYID order, which
                            // is the order quantity is consumed. hisList holds the same
                            // SOURCEBILLINFO objects as hisSourceBill, so quantity consumed here
                            // stays consumed for later bill groups of the same material in this
                            // source group.
                            var hisList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID))
                            .OrderBy(o => o.FSRCENTRYID).ToList();

                            #region ***按批号********
                            // Deep copies of the snapshot rows for this source bill, supplier and
                            // material, limited to barcodes in the current source group by
                            // matching barcode text. Working on copies keeps myInBillList
                            // unchanged for the inventory calculation.
                            var barList = myInBillList.Where(o => o.FSRCFORMID.Equals(sub.Key.FSRCFORMID) &&
                                                     o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO) &&
                                                     o.FSUPPLYID == sub.Key.FSUPPLYID &&
                                                     sub.Any(s => s.FBARCODE == o.FBARCODE) &&
                                                     o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy();

                            // With lot checking on, source lines must have exactly this lot (an
                            // error if none do), and only barcodes of the same lot take part.
                            if (selBill.FISCHECKLOT)
                            {
                                hisList = hisList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "委外领料异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();

                            }
                            if (selBill.FISCHECKAUX)
                            {
                                // A source line with no auxiliary property matches any barcode; a
                                // line that has one must equal the group's value. Barcodes are
                                // filtered to the exact value.
                                hisList = hisList.Where(o => (o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)))).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "委外领料异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }
                            if (selBill.FISCHECKKFDATE)
                            {
                                // Source lines with FKFPERIOD 0 match any date. Lines with a shelf
                                // life need a date that CompareTime reports as equal to the
                                // group's date.
                                hisList = hisList.Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && CheckDateTime.CompareTime(o.FKFDATE, bill.Key.FKFDATE) == 0)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "委外领料异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();

                            }

                            //先控制汇总查看是否超领
                            if (selBill.FISCONTROLQTY)
                            {
                                // Whole-group check before any line is touched. Example: barcodes
                                // of 30 and 50 base units (80) against lines with 40 and 30
                                // remaining (70) are rejected with both totals in the message.
                                if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    jsonRet.Message = "委外领料异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描数量【" + barList.Sum(o => o.FBASEQTY) + "】>可领料数量【" + hisList.Sum(o => o.FBASEREMINANQTY) + "】!";
                                    return jsonRet;
                                }
                            }
                            // Receives the extra copies made when one barcode is spread over
                            // several source lines; the barcode object itself keeps its first
                            // portion.
                            var newList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            foreach (var inputMtrl in barList)
                            {
                                // tempQty is the part of this barcode's base quantity not yet
                                // placed. isScan stays true until the barcode object itself has
                                // been stamped with its first portion.
                                var tempQty = inputMtrl.FBASEQTY;
                                var isScan = true;
                                // Stops as soon as the barcode is fully placed. If every line is
                                // skipped, the barcode keeps its quantity and gets no source
                                // stamp.
                                for (var i = 0; i < hisList.Count && tempQty > 0; i++)
                                {
                                    var remainQty = hisList[i].FBASEREMINANQTY;
                                    // An exhausted line is skipped, except the last line when
                                    // quantity is not controlled. That last line then takes
                                    // whatever remains, even beyond what it had left.
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < hisList.Count - 1))
                                    {
                                        continue;
                                    }
                                    else if (remainQty >= tempQty)
                                    {
                                        //更新可领料数量
                                        hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                        // The first portion rewrites the barcode object itself;
                                        // later portions become copies in newList.
                                        if (isScan)
                                        {
                                            isScan = false;
                                            inputMtrl.FBASEQTY = tempQty;
                                            // FQTY is recomputed from the base portion with
                                            // GetMaterQty2 for the material and its base and
                                            // picking units, not scaled from the original FQTY.
                                            inputMtrl.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty);

                                            inputMtrl.FSRCID = hisList[i].FSRCID;
                                            inputMtrl.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            inputMtrl.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            inputMtrl.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            //物料相关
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
                                            // A further portion of the same barcode becomes a copy
                                            // with its own quantity and source stamp, so one
                                            // FBARCODE can appear on several detail rows.
                                            var tNewItem = inputMtrl.CreateDeepCopy();
                                            tNewItem.FBASEQTY = tempQty;
                                            tNewItem.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty);

                                            tNewItem.FSRCID = hisList[i].FSRCID;
                                            tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            //物料相关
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
                                        // The line covered the rest of the barcode, so the loop
                                        // ends; the line keeps remainQty - tempQty for later
                                        // barcodes.
                                        tempQty = 0;
                                    }
                                    else
                                    {
                                        // The line cannot cover the rest, so all of it is consumed
                                        // here.
                                        hisList[i].FBASEREMINANQTY = 0;
                                        // On the last line the whole remainder is posted against
                                        // it anyway, and the barcode is finished.
                                        if (i == (hisList.Count - 1))
                                        {
                                            if (isScan)
                                            {
                                                isScan = false;
                                                inputMtrl.FBASEQTY = tempQty;
                                                inputMtrl.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty);

                                                inputMtrl.FSRCID = hisList[i].FSRCID;
                                                inputMtrl.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                inputMtrl.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                inputMtrl.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                //物料相关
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
                                                tNewItem.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty);

                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                //物料相关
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
                                            tempQty = 0;
                                        }
                                        else
                                        {
                                            // On an earlier line only remainQty is taken and the
                                            // rest carries to the next line. Example: barcode 50
                                            // against L1 = 20 and L2 = 100: the barcode gets 20 on
                                            // L1, a copy gets 30 on L2, and L2 is left with 70.
                                            if (isScan)
                                            {
                                                isScan = false;
                                                inputMtrl.FBASEQTY = remainQty;
                                                inputMtrl.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, remainQty);

                                                inputMtrl.FSRCID = hisList[i].FSRCID;
                                                inputMtrl.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                inputMtrl.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                inputMtrl.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                //物料相关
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
                                                tNewItem.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, remainQty);

                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                //物料相关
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
                                            // Carries the unplaced remainder to the next source
                                            // line.
                                            tempQty = tempQty - remainQty;
                                        }
                                    }
                                }
                            }
                            // Split copies go first, then the barcodes themselves, which were
                            // changed in place.
                            itemList.AddRange(newList);
                            itemList.AddRange(barList);
                            #endregion
                        }

                            // One header per source group, built only after all of its bill groups
                            // have allocated without error.
                            var newID = Guid.NewGuid().ToString();
                            dicHead.Add(newID, new HEAD
                            {
                                FBILLTYPEID = billTypeID,
                                FINTERID = newID,
                                FSUPPLYID = sub.Key.FSUPPLYID,
                                FTRANTYPE = request.TranType,
                                FSRCFORMID = sub.Key.FSRCFORMID,
                                FSRCBILLNO = sub.Key.FSRCBILLNO,
                                FCOMPANYID = FCOMPANYID,
                                FISSYNTOERP = selBill.FCANSYNERP,
                                FISNOWSYNERP = selBill.FCHECKERPSTOCK,

                            });
                            // Stored under the same key as the header, as the posting loop
                            // requires.
                            dicEntry2.Add(newID, itemList);

                    }
                    //执行操作
                    var entryId = 1;
                    string sqlStr = "";
                    var exeSqlStrList = new List<string> { };
                    var updateBarcodeList = new Dictionary<string, TBarStatus> { };

                    // Inventory changes are computed from the pre-allocation snapshot. The
                    // statements are appended to exeSqlStrList by ref, so they run before every
                    // bill insert, and a non-empty return is an error that stops the request.
                    var retMess = APPWmsCommonFunc.CalculateInventory<BD_BARCODERS2>(context, request.orgID, myInBillList, false, ref exeSqlStrList);
                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }
                    // Builds the summary rows, PPBOM updates and detail rows for each header in
                    // turn.
                    foreach (var head in dicHead)
                    {
                        // Every header key was added to dicEntry2 alongside it, so a match is
                        // always there.
                        var dicvalue = dicEntry2.First(p => p.Key.Equals(head.Key));

                        // A header with no entries produces no entry rows, but the header loop
                        // further down still inserts its T_SUB_PICKMTRL row.
                        if (dicvalue.Value.Count() == 0)
                            continue;

                        // Barcode portions sharing storage, owner, units, lot, dates, stock status
                        // and all source, MO and PPBOM links are summed into one
                        // T_SUB_PICKMTRLENTRY row.
                        var material = dicvalue.Value.GroupBy(o => new
                        {
                            o.FUSEFULDATE,
                            o.FSTOCKSTATUSID,
                            o.FKEEPERTYPEID,
                            o.FKEEPERID,
                            o.FOWNERTYPEID,
                            o.FOWNERID,
                            o.FSUPPLYID,
                            o.FMATERIALID,
                            o.FUNITID,
                            o.FSECUNITID,
                            o.FBASEUNITID,
                            o.FLOT,
                            o.FAUXPROPID,
                            o.FKFDATE,
                            o.FSTOCKID,
                            o.FSTOCKLOCID,
                            o.FSRCFORMID,
                            o.FSRCID,
                            o.FSRCBILLNO,
                            o.FSRCENTRYID,
                            o.FSRCDETAILID,
                            o.FSRCINFO.FPPBOMID,
                            o.FSRCINFO.FPPBOMBILLNO,
                            o.FSRCINFO.FPPBOMENTRYID,
                            o.FSRCINFO.FPPBOMDETAILID,
                            o.FSRCINFO.FMOID,
                            o.FSRCINFO.FMOBILLNO,
                            o.FSRCINFO.FMOENTRYID,
                            o.FSRCINFO.FMODETAILID
                        });
                        // Entry numbers restart at 1 for every header.
                        entryId = 1;

                        foreach (var data in material)
                        {
                            // Becomes FDETAILID of the summary row and FBODYID of each of its
                            // barcode rows, which is what links the two tables.
                            var materialDetailId = Guid.NewGuid().ToString();

                            // The summed FQTY is written as both FMUSTQTY and FREALQTY, so
                            // required and actual quantities are always equal.
                            var pickQty = data.Sum(o => o.FQTY); //总领料数量
                            var pickBaseQty = data.Sum(o => o.FBASEQTY); //总领料数量
                            var secUnitQty = data.Sum(o => o.FSECUNITQTY); //总辅助领料数量

                            // Column order must match the Format arguments below. The MO and PPBOM
                            // entry ids go into the ...ENTRYSEQ columns, and the detail ids go
                            // into the ...ENTRYID columns.
                            sqlStr = @"INSERT INTO T_SUB_PICKMTRLENTRY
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
                                       FUNITID,
                                       FBASEUNITID,
                                       FMUSTQTY,
                                       FREALQTY,
                                       FBASEUNITQTY,
                                       FSUPPLYID,
                                       FSECUNITID,
                                       FSECUNITQTY,
                                       FKEEPERID,
                                       FKEEPERTYPEID,
                                       FOWNERID,
                                       FOWNERTYPEID,
                                       FSTOCKSTATUSID";

                            // The two date columns are added only when FKFDATE is a valid date.
                            // The same test governs the values appended after formatting, so
                            // columns and values always pair up.
                            if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                            {
                                sqlStr += ",FKFDATE,FUSEFULDATE";
                            }
                            // Text values are wrapped in quotes and numbers left bare.
                            // Placeholders 0 to 34 match the 35 Format arguments in order; the
                            // closing parenthesis comes after the optional date values.
                            sqlStr +=
                                       @")
                                   VALUES
                                   (
                                       '{0}',
                                       '{1}',
                                       '{2}',
                                       '{3}',
                                       '{4}',
                                       '{5}',
                                       '{6}',
                                        {7},
                                       '{8}',
                                       '{9}',
                                       '{10}',
                                        {11},
                                       '{12}',
                                       '{13}',
                                       '{14}',
                                        {15},
                                       '{16}',
                                       '{17}',
                                       '{18}',
                                       '{19}',
                                       '{20}',
                                       '{21}',
                                       '{22}',
                                       '{23}',
                                        {24},
                                        {25},
                                        {26},
                                       '{27}',
                                       '{28}',
                                        {29},
                                       '{30}',
                                       '{31}',
                                       '{32}',
                                       '{33}',
                                       '{34}'
                                   ";

                            // Only the template holds placeholders. The date values are appended
                            // after formatting, so braces in them are never read as placeholders.
                            sqlStr = String.Format(sqlStr,
                            Guid.NewGuid().ToStringEx(),
                            head.Key,
                            entryId++,
                            materialDetailId,
                            SqlText(data.Key.FSRCFORMID),
                            SqlText(data.Key.FSRCID),
                            SqlText(data.Key.FSRCBILLNO),
                            data.Key.FSRCENTRYID,
                            SqlText(data.Key.FSRCDETAILID),
                            SqlText(data.Key.FMOID),
                            SqlText(data.Key.FMOBILLNO),
                            data.Key.FMOENTRYID,
                            SqlText(data.Key.FMODETAILID),
                            SqlText(data.Key.FPPBOMID),
                            SqlText(data.Key.FPPBOMBILLNO),
                            data.Key.FPPBOMENTRYID,
                            SqlText(data.Key.FPPBOMDETAILID),
                            SqlText(data.Key.FMATERIALID),
                            SqlText(data.Key.FLOT),
                            SqlText(data.Key.FAUXPROPID),
                            SqlText(data.Key.FSTOCKID),
                            SqlText(data.Key.FSTOCKLOCID),
                            SqlText(data.Key.FUNITID),
                            SqlText(data.Key.FBASEUNITID),
                            pickQty,
                            pickQty,
                            pickBaseQty,
                            SqlText(data.Key.FSUPPLYID),
                            SqlText(data.Key.FSECUNITID),
                            secUnitQty,
                            SqlText(data.Key.FKEEPERID),
                            SqlText(data.Key.FKEEPERTYPEID),
                            SqlText(data.Key.FOWNERID),
                            SqlText(data.Key.FOWNERTYPEID),
                            SqlText(data.Key.FSTOCKSTATUSID));
                            // Appends FKFDATE and FUSEFULDATE in the same order as the columns
                            // added above.
                            if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                            {
                                sqlStr += ",'" + SqlText(data.Key.FKFDATE) + "','" + SqlText(data.Key.FUSEFULDATE) + "'";
                            }
                            sqlStr += ")";
                            // Statements are only queued here; nothing is written until the
                            // transaction at the end.
                            exeSqlStrList.Add(sqlStr);



                            // Stamps FBODYID on the barcode rows of this summary group. Membership
                            // through data.Contains already limits the set, and the field
                            // comparisons repeat the group key.
                            dicvalue.Value.Where(o =>  //同单
                              data.Contains(o) &&
                              o.FSUPPLYID == data.Key.FSUPPLYID &&
                              o.FMATERIALID == data.Key.FMATERIALID &&
                              o.FUNITID == data.Key.FUNITID &&
                              o.FBASEUNITID == data.Key.FBASEUNITID &&
                              o.FLOT == data.Key.FLOT &&
                              o.FAUXPROPID == data.Key.FAUXPROPID &&
                              o.FKFDATE == data.Key.FKFDATE &&
                              o.FUSEFULDATE == data.Key.FUSEFULDATE &&
                              o.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID &&
                              o.FSTOCKID == data.Key.FSTOCKID &&
                              o.FSTOCKLOCID == data.Key.FSTOCKLOCID &&
                              o.FSRCINFO.FPPBOMDETAILID == data.Key.FPPBOMDETAILID)
                              .ForEach(o => { o.FBODYID = materialDetailId; });
                        }


                        //物料挨个对应工单
                        var billGroup = dicvalue.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty() ).GroupBy(o=> new { o.FSRCFORMID, o.FSRCINFO.FPPBOMDETAILID });
                        // Only rows with a real source form (not empty and not the text "null")
                        // are grouped by form and PPBOM detail, so no-source entries never touch
                        // PPBOM lines.
                        foreach (var srcItem in billGroup)
                        {
                            var pickQty = srcItem.Sum(o => o.FQTY); //总领料数量
                            var pickBaseQty = srcItem.Sum(o => o.FBASEQTY); //总领料数量

                            // Only the SUB_SUBREQORDER form updates PPBOM lines; any other form
                            // adds no statement here.
                            switch (srcItem.Key.FSRCFORMID) {
                                //领料任务单
                                case "SUB_SUBREQORDER":
                                    // Adds the picked quantity to the PPBOM line's picked totals
                                    // and removes the same amounts from its not-picked totals, in
                                    // both picking and base units.
                                    exeSqlStrList.Add(string.Format(@"UPDATE T_SUB_PPBOMENTRY
                                                SET FPICKEDQTY=FPICKEDQTY+{0},
                                                    FBASEPICKEDQTY=FBASEPICKEDQTY+{1},
                                                    FNOPICKEDQTY=FNOPICKEDQTY-{2},
                                                    FBASENOPICKEDQTY=FBASENOPICKEDQTY-{3}
                                                WHERE FDETAILID='{4}';", pickQty, pickBaseQty, pickQty, pickBaseQty, SqlText(srcItem.Key.FPPBOMDETAILID)));
                                    break;
                            }
                        }

                        // Numbers the detail rows of this header from 1 independently of the
                        // summary rows.
                        int entryID = 1;
                        dicvalue.Value.ForEach(v =>
                        {
                            // One T_SUB_PICKMTRLENTRY1 row per barcode portion, written with
                            // FTYPEID "2" and linked to its summary row through FBODYID. The same
                            // ...ENTRYSEQ and ...ENTRYID column mapping applies.
                            sqlStr = @"INSERT INTO T_SUB_PICKMTRLENTRY1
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

                            // The same date-column rule as the summary row, decided here per
                            // barcode row.
                            if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                            {
                                sqlStr += ",FKFDATE,FUSEFULDATE";
                            }
                            // Placeholders 0 to 39 match the 40 Format arguments; FTYPEID, the
                            // quantities, FISBOX and the entry ids are the unquoted ones.
                            sqlStr += @" )
                               VALUES
                               (
                                   '{0}',
                                   '{1}',
                                   '{2}',
                                   '{3}',
                                   '{4}',
                                   {5},
                                   '{6}',
                                   '{7}',
                                   '{8}',
                                    {9},
                                   '{10}',
                                   '{11}',
                                   '{12}',
                                    {13},
                                   '{14}',
                                   '{15}',
                                   '{16}',
                                    {17},
                                   '{18}',
                                   '{19}',
                                   '{20}',
                                   '{21}',
                                   '{22}',
                                   '{23}',
                                   '{24}',
                                   '{25}',
                                   '{26}',
                                    {27},
                                    {28},
                                    {29},
                                   '{30}',
                                   '{31}',
                                   '{32}',
                                    {33},
                                   '{34}',
                                   '{35}',
                                   '{36}',
                                   '{37}',
                                   '{38}',
                                   '{39}'
                               ";

                            // A new GUID fills FDETAILID, and entryID advances once per barcode
                            // row.
                            sqlStr = String.Format(sqlStr,
                            Guid.NewGuid().ToStringEx(),
                            v.FBODYID,
                            head.Key,
                            entryID++,
                            Guid.NewGuid().ToString(),
                            "2",
                            SqlText(v.FSRCFORMID),
                            SqlText(v.FSRCID),
                            SqlText(v.FSRCBILLNO),
                            v.FSRCENTRYID,
                            SqlText(v.FSRCDETAILID),
                            SqlText(v.FSRCINFO.FMOID),
                            SqlText(v.FSRCINFO.FMOBILLNO),
                            v.FSRCINFO.FMOENTRYID,
                            SqlText(v.FSRCINFO.FMODETAILID),
                            SqlText(v.FSRCINFO.FPPBOMID),
                            SqlText(v.FSRCINFO.FPPBOMBILLNO),
                            v.FSRCINFO.FPPBOMENTRYID,
                            SqlText(v.FSRCINFO.FPPBOMDETAILID),
                            SqlText(v.FMATERIALID),
                            SqlText(v.FLOT),
                            SqlText(v.FAUXPROPID),
                            SqlText(v.FSTOCKID),
                            SqlText(v.FSTOCKLOCID),
                            SqlText(v.FSTOCKSTATUSID),
                            SqlText(v.FUNITID),
                            SqlText(v.FBASEUNITID),
                            v.FQTY,
                            v.FBASEQTY,
                            v.FISBOX,
                            SqlText(v.FBARCODE),
                            SqlText(v.FSUPPLYID),
                            SqlText(v.FSECUNITID),
                            v.FSECUNITQTY,
                            SqlText(v.FKEEPERID),
                            SqlText(v.FKEEPERTYPEID),
                            SqlText(v.FOWNERID),
                            SqlText(v.FOWNERTYPEID),
                            SqlText(v.FBARTYPE),
                            SqlText(v.FBOXBARCODE));
                            // Date values follow the same order as the columns added above.
                            if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                            {
                                sqlStr += ",'" + SqlText(v.FKFDATE) + "','" + SqlText(v.FUSEFULDATE) + "'";
                            }
                            sqlStr += ")";
                            // Queued after this header's summary rows and PPBOM updates.
                            exeSqlStrList.Add(sqlStr);

                            //汇总关联条码
                            if (!updateBarcodeList.ContainsKey(v.FBARCODE))
                            {
                                // Keyed by barcode text, so only the first portion of a split
                                // barcode records a status, with that portion's stock, location
                                // and status.
                                updateBarcodeList.Add(v.FBARCODE, new TBarStatus
                                {
                                    FSTOCKID = v.FSTOCKID,
                                    FSTOCKLOCID = v.FSTOCKLOCID,
                                    FISBOX = v.FISBOX == 1,
                                    FSTOCKSTATUSID = v.FSTOCKSTATUSID
                                });
                            }
                            // For box contents the box barcode is also recorded, so the box's
                            // status is updated together with its contents.
                            if (v.FISBOX == 1)
                            {
                                if (!updateBarcodeList.ContainsKey(v.FBOXBARCODE))
                                {
                                    updateBarcodeList.Add(v.FBOXBARCODE, new TBarStatus
                                    {
                                        FSTOCKID = v.FSTOCKID,
                                        FSTOCKLOCID = v.FSTOCKLOCID,
                                        FISBOX = v.FISBOX == 1,
                                        FSTOCKSTATUSID = v.FSTOCKSTATUSID
                                    });
                                }
                            }
                        });
                    }


                    // Headers are inserted after all their entries have been generated; FBILLNO
                    // must be set here because the sync tasks and the success message read it.
                    foreach (var v in dicHead)
                    {
                        // The bill date is the server's current date without time.
                        v.Value.FDATE = DateTime.Today;
                        // CreateBilllNO derives the number from a data row built from this header,
                        // for the SUB_PICKMTRL form stored in T_SUB_PICKMTRL.FBILLNO.
                        v.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(v.Value), "SUB_PICKMTRL", "T_SUB_PICKMTRL", "FBILLNO", null, null);

                        // Writes FTYPEID 2 and the fixed status value 40. Creation and check times
                        // use the database's GETDATE(), the login user is both creator and
                        // checker, and FPICKERID is empty.
                        sqlStr = string.Format(@"INSERT INTO T_SUB_PICKMTRL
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
                               FPICKERID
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
                           )", Guid.NewGuid().ToStringEx(), v.Key, SqlText(v.Value.FBILLTYPEID), SqlText(v.Value.FBILLNO), v.Value.FDATE,
                                                      SqlText(v.Value.FSRCFORMID), SqlText(v.Value.FSRCBILLNO),
                                                      SqlText(v.Value.FDEPTID), SqlText(v.Value.FSUPPLYID), SqlText(v.Value.FCOMPANYID), 40, SqlText(LoginInfo.UserID), SqlText(LoginInfo.UserID));
                        // Header inserts are queued after every entry row of every header.
                        exeSqlStrList.Add(sqlStr);
                    }

                    // Barcode status statements come after all bill rows and use the transaction
                    // type to choose the new status.
                    exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                    // Collects the ids of headers that must be pushed to the ERP immediately after
                    // the commit.
                    var needNowSyn = new List<string>();
                    // Only headers whose settings allow ERP sync get a sync-task statement; it is
                    // part of the same transaction as the bill.
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        // GetSynTask receives the bill number, header id and immediate-sync flag,
                        // so FBILLNO must already be set.
                        exeSqlStrList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP)
                            needNowSyn.Add(p.Key);
                    });


                    // Every queued statement runs in one transaction, so inventory, bill rows,
                    // PPBOM quantities, barcode statuses and sync tasks are written together or
                    // not at all.
                    try
                    {
                        // The transaction is opened on the same context that all statements run
                        // through.
                        await context.Database.BeginTransactionAsync();
                        // Runs the whole list in order; any exception lands in the catch, which
                        // rolls back everything.
                        context.Database.SqlQuery(exeSqlStrList);
                        await context.Database.CommitTransactionAsync();
                    }
                    catch (Exception ex)
                    {
                        await context.Database.RollbackTransactionAsync();
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }

                    // Immediate submission happens only after a successful commit, so the WMS
                    // bills already exist whatever the ERP answers.
                    if (needNowSyn.Count > 0)
                    {
                        // Submits the collected header ids with the database alias and transaction
                        // type.
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        if (result == null || !result.ExecuteResult)
                        {
                            // A failed or missing ERP result still reports success, because the
                            // bills are committed; the message names the bills and carries the ERP
                            // error text.
                            jsonRet.Status = RetStatus.Success;
                            ((Dictionary<string, object>)jsonRet.Data).Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】委外领料成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }
                    // Full success reports every generated bill number, joined with semicolons.
                    jsonRet.Status = RetStatus.Success;
                    ((Dictionary<string, object>)jsonRet.Data).Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】委外领料成功.");


                    // Returns the finished jsonRet.
                    return await Task.Run(() => { return jsonRet; });

                }
            }
            catch (Exception ex)
            {
                // Any exception outside the transaction block, such as one from a query or a
                // bill-number call, ends as a failure with the exception message; no statements
                // have run at that point.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "委外领料异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Used for every text value placed inside a quoted SQL literal above.
        /// </summary>
        private static string SqlText(object value)
        {
            // Doubles single quotes so the value cannot end the literal early. A null value gives
            // null, which String.Format writes as an empty string, leaving '' in the statement.
            return value?.ToString().Replace("'", "''");
        }

    }
}
