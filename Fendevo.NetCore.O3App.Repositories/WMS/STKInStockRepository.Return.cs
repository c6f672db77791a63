/*
 * Posts a purchase material return from scanned barcodes in one method. It expands boxes into
 * their line codes, checks each scanned code against T_BD_BARCODERS, then forms bill heads per
 * source form, source bill number and supplier FID. For each source group it spreads every line's
 * base quantity over the matching source rows. It then collects SQL for stock deductions, summary
 * and barcode entry rows, source quantity increments, head rows, barcode status and sync tasks,
 * and runs it all in one transaction before an optional immediate ERP push. dicHead and dicEntry2
 * share one generated key per bill, FBODYID links each barcode row to its summary row, and SqlText
 * doubles quotes in every text value spliced into the statements.
 */
using Microsoft.EntityFrameworkCore;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fendevo.NetCore.O3App.Repositories;

using Utils = Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public partial class STKInStockRepository : RepositoryBase<BaseEntity>, ISTKInStockRepository, IRepository<BaseEntity>
    {
        /// <summary>
        /// Validates the scanned codes, allocates them to source document lines, and writes the
        /// return bills, source quantity updates, stock movements, barcode status and ERP sync
        /// tasks in one transaction. Status 0 with a Message means nothing was written. Status 1
        /// means the bills were saved, even if the immediate ERP push then failed.
        /// </summary>
        public async System.Threading.Tasks.Task<RetMessage> PURRetStockSubmit(InputBarCode<BD_BARCODERS1> request, List<BOS_SELBILL> selBillList)
        {
            // Seeded from the request, but every group overwrites it through GetBillType's out
            // parameter before a head uses it, so the request value reaches no bill.
            string billTypeID = request.billTypeID;
            // The result starts as a failure, so every early return below reports Status 0 with
            // only Message set. Data is created as a Dictionary here because both success paths
            // cast it back to one to add their summary text.
            RetMessage jsonRet = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            // The outer try turns any exception from validation, SQL assembly or the ERP push into
            // a failure result. The inner try around the transaction handles rollback on its own.
            try
            {
            // One string is reused for every statement. Each is added to exeSqlList right after it
            // is built, so overwriting the variable later loses nothing already queued.
            var strSQL = string.Empty;
            // Created per call for the logged-in database and user. Every lookup, the source
            // queries and the final transaction run on this one context, and it is disposed on
            // every return path.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {

                #region 厂内外购退料

                #region 数据检查
                List<BarCodeMsg<BD_BARCODERS1>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS1>>();
                List<BarCodeMsg<BD_BARCODERS1>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS1>>();

                // barcodeEntry1 keeps each scanned code as given, with a box counted once, and is
                // used for validation. barcodeEntry2 holds the line-level codes, with a box
                // replaced by its contents; it feeds the bills.
                request.barcodeList.ForEach(o =>
                {
                    // FSRCINFO is defaulted so that the later writes of order, price and currency
                    // fields never hit a null object.
                    if (o.FSRCINFO == null)
                    {
                        o.FSRCINFO = new BD_BARCODERS1();
                    }
                    // A box scan adds only its contents to barcodeEntry2, so the box code itself
                    // is not a bill line. With a null FBOXINFO the box adds no lines at all but is
                    // still validated below.
                    if (o.FISBOX == 1)
                    {
                        // An empty or null content list is passed over here; only listed contents
                        // are rewritten.
                        if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                        {
                            // The contents are changed in place, so the same objects carry these
                            // copied fields into barcodeEntry2 and then into the bills.
                            o.FBOXINFO.ForEach(x =>
                            {
                                if (x.FSRCINFO == null)
                                {
                                    x.FSRCINFO = new BD_BARCODERS1();
                                }
                                // Box contents inherit the box's supplier, department, customer,
                                // stock and location, so grouping by FID and stock keeps them on
                                // the box's bill.
                                x.FISBOX = 1;
                                x.FID = o.FID;
                                x.FSUPPLYID = o.FSUPPLYID;
                                x.FDEPTID = o.FDEPTID;
                                x.FCUSTID = o.FCUSTID;
                                x.FSTOCKID = o.FSTOCKID;
                                x.FSTOCKLOCID = o.FSTOCKLOCID;
                            });
                        }
                        // AddRange adds the same object references, so later edits to these lines
                        // also show in the box's FBOXINFO list.
                        if (o.FBOXINFO != null) barcodeEntry2.AddRange(o.FBOXINFO);
                    }
                    else
                    {
                        // A plain scan is one bill line. The same object sits in
                        // request.barcodeList and both lists here, so clearing its source links
                        // later changes it everywhere.
                        barcodeEntry2.Add(o);
                    }
                    // Every scanned code, box or not, is queued for the checks below in scan
                    // order. The first failing code ends the whole call.
                    barcodeEntry1.Add(o);
                });

                // Only the scanned codes are checked here, so the contents of a box are not
                // validated one by one.
                foreach (var sub in barcodeEntry1)
                {
                    // Reads the master row of the scanned code, with quotes doubled before the
                    // code goes into the literal. Only deletion, type, packed state and stock
                    // status are used below.
                    DataTable dtCusor = context.Database.SqlQuery(@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='" + sub.FBARCODE?.Replace("'", "''") + "'");
                    // Makes later string comparisons within this table ignore case.
                    dtCusor.CaseSensitive = false;

                    // No master row means the code is unknown, so the submission is refused before
                    // anything is grouped or written.
                    if (dtCusor == null || dtCusor.Rows.Count <= 0)
                    {
                        jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                        return jsonRet;
                    }
                    // A code that matches more than one row is rejected rather than guessed.
                    if (dtCusor.Rows.Count > 1)
                    {
                        jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                        return jsonRet;
                    }
                    // Exactly one row exists here, so index 0 is the code's record.
                    DataRow selectDr = dtCusor.Rows[0];
                    // A code flagged as deleted is refused whatever its stock status.
                    if (selectDr["FDELETED"].ToBoolean())
                    {
                        jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE);
                        return jsonRet;
                    }

                    //是否箱码
                    if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                    {
                        // An item already packed in a box cannot be returned on its own.
                        if (selectDr["FINBOX"].ToBoolean())
                        {
                            jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", sub.FBARCODE);
                            return jsonRet;
                        }

                        // A non-empty string is the rejection message for this transaction type
                        // and stock status.
                        string errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE, sub.FSRCFORMID.ToStringEx());
                        // Only codes whose FBARTYPE is below BarcodeType.Box reach the packed and
                        // status checks; box codes pass once they exist and are not deleted.
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            // The checker's text is returned unchanged as the failure message.
                            jsonRet.Message = errorMsg;
                            return jsonRet;
                        }
                    }
                }

                // Both dictionaries share the generated FINTERID as key. Every head must get an
                // entry list, because the lookup further down uses First.
                Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>();
                // Heads without a source form are added first, in the loop just below, and heads
                // with one follow in the second loop.
                Dictionary<string, List<BarCodeMsg<BD_BARCODERS1>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS1>>>();

                // Scans with no source form: one bill per source bill number and supplier FID,
                // with all source links cleared.
                var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID }).ToList();
                //虚拟的外购退料出入库流程单
                foreach (var sub in notSoureGroups)
                {
                    // The key's form is blank here, so the entry found is the one whose FSRCFORMID
                    // matches that blank value. Its FCANSYNERP and FCHECKERPSTOCK become the
                    // head's sync flags.
                    var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                    //获取单据类型
                    jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                    // GetBillType reports a problem as a non-empty message and sets billTypeID
                    // through its out parameter; any message is returned as is.
                    if (!string.IsNullOrEmpty(jsonRet.Message))
                    {
                        return jsonRet;
                    }
                    // This GUID string is the head's FINTERID and the key shared by dicHead and
                    // dicEntry2. Later it is also written as both UID and FINTERID of the
                    // T_PUR_MRB row.
                    string newID = Guid.NewGuid().ToString();
                    // FSUPPLYID takes the scanned FID. FSRCBILLNO stays blank because these bills
                    // point to no source document, and the request's organisation is used
                    // directly.
                    dicHead.Add(newID, new HEAD
                    {
                        FBILLTYPEID = billTypeID,
                        FINTERID = newID,
                        FSUPPLYID = sub.Key.FID,
                        FTRANTYPE = request.TranType,
                        FSRCFORMID = sub.Key.FSRCFORMID,
                        FSRCBILLNO = string.Empty,
                        FCOMPANYID = request.orgID,
                        FISSYNTOERP = selBill.FCANSYNERP,
                        FISNOWSYNERP = selBill.FCHECKERPSTOCK
                    });
                    // Lines are taken from barcodeEntry2, not from the scanned list, so a box in
                    // this group contributes its contents. The match uses the same form, bill
                    // number and FID that formed the group.
                    var notSourceEntry2 = barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx() && o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx() && o.FID == sub.Key.FID).ToList();
                    // With the links blanked, these lines are skipped by the source quantity
                    // updates, which ignore empty FSRCFORMID.
                    notSourceEntry2.ForEach(o =>
                    {
                        o.FSRCFORMID = string.Empty;
                        o.FSRCID = string.Empty;
                        // FSRCENTRYID is numeric, so it is zeroed rather than blanked.
                        o.FSRCENTRYID = 0;
                        o.FSRCDETAILID = string.Empty;
                        o.FSRCBILLNO = string.Empty;
                        o.FSRCINFO.FPOID = string.Empty;
                        o.FSRCINFO.FPOENTREYID = 0;
                        o.FSRCINFO.FPOBILLNO = string.Empty;
                        o.FSRCINFO.FPODETAILID = string.Empty;
                    });
                    // The list is stored by reference, so the blanked lines are exactly what the
                    // inserts below write for this head.
                    dicEntry2.Add(newID, notSourceEntry2);
                }

                //生成退料单 明细备用
                List<BarCodeMsg<BD_BARCODERS1>> myInBillList = barcodeEntry2.Select(o =>
                {
                    // Copies are made after the source-less lines were blanked, so they carry the
                    // blanked links. Only the listed fields are copied; FSRCID, FSRCENTRYID and
                    // FSRCDETAILID stay unset until allocation writes them, and FSRCINFO is the
                    // same object as on the original line.
                    BarCodeMsg<BD_BARCODERS1> @do = new BarCodeMsg<BD_BARCODERS1>()
                    {
                        FUSEFULDATE = o.FUSEFULDATE,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                        FKEEPERTYPEID = o.FKEEPERTYPEID,
                        FKEEPERID = o.FKEEPERID,
                        FOWNERTYPEID = o.FOWNERTYPEID,
                        FOWNERID = o.FOWNERID,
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
                        FSECUNITID = o.FSECUNITID,
                        FLOT = o.FLOT,
                        FAUXPROPID = o.FAUXPROPID,
                        FQTY = o.FQTY,
                        FBASEQTY = o.FBASEQTY,
                        FSECUNITQTY = o.FSECUNITQTY,
                        FSRCFORMID = o.FSRCFORMID,
                        FSRCBILLNO = o.FSRCBILLNO,
                        FSRCINFO = o.FSRCINFO
                    };
                    return @do;
                }).ToList();
                // Scans with a source form: one bill per source form, source bill number and
                // supplier FID.
                var havaSoureGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID }).ToList();
                //检查是否整单出库
                var IsWholeOutData = barcodeEntry2.GroupBy(o => new { o.FSRCBILLNO, o.FMATERIALID })
                    .Select(o => new { o.Key.FSRCBILLNO, o.Key.FMATERIALID, FQTY = o.Sum(p => p.FQTY) })
                     .ToList();
                //虚拟的外购退料出入库流程单
                foreach (var sub in havaSoureGroups)
                {
                    //获取单据类型
                    var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID);
                    // Every source form must have a matching entry in selBillList, which supplies
                    // the check flags and the ERP sync flags.
                    if (selBill == null)
                    {
                        // Nothing has been written yet, so returning here leaves the database
                        // unchanged; the same holds for every check in this loop.
                        jsonRet.Message = "外购退料异常：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                        return jsonRet;
                    }
                    // A blank query means no source query is configured for this form and
                    // transaction type.
                    string tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType, selBill.FSRCFORMID, sub.Key.FSRCBILLNO, 0);
                    if (tempSQL.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = "外购退料异常：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                        return jsonRet;
                    }
                    // Set from the request or from the first source row below, then written to all
                    // three organisation columns of the head.
                    string FCOMPANYID = string.Empty;
                    // Each row is one source line, with its remaining base quantity in
                    // FBASEREMINANQTY and its order, price and currency fields used during
                    // allocation.
                    List<SOURCEBILLINFO> hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                    if (hisSourceBill == null || hisSourceBill.Count <= 0)
                    {
                        jsonRet.Message = "外购退料异常：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                        return jsonRet;
                    }
                    // A receive bill may be returned even when no line has remaining quantity.
                    // Every other form needs at least one line above zero.
                    if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0) && sub.Key.FSRCFORMID != "PUR_ReceiveBill")
                    {
                        jsonRet.Message = "外购退料异常：源单【" + sub.Key.FSRCBILLNO + "】中可出库数量小于等于零!";
                        return jsonRet;
                    }

                    // When the request has no organisation, the first source row's company is
                    // used.
                    if (request.orgID.IsNullOrEmpty())
                    {
                        FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                    }
                    else
                    {
                        FCOMPANYID = request.orgID;
                    }
                    //获取单据类型
                    jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                    // The bill type comes from the source form and the first source row's
                    // FBILLTYPEID, so every line in this group gets the same type.
                    if (!string.IsNullOrEmpty(jsonRet.Message))
                    {
                        return jsonRet;
                    }
                    //按领料单子分组
                    var myBarcodeGroups = barcodeEntry2.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FID == sub.Key.FID)
                        .GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });

                    //有可能跨仓库
                    var myTargetGroups = new List<TargetGroup>();
                    // Groups still use the full scanned lot, aux property and date, so two lots of
                    // one material start here as two target groups.
                    foreach (var bill in myBarcodeGroups)
                    {
                        // A target group holds only the five key fields, so they can be blanked
                        // and regrouped without touching the barcode lines.
                        myTargetGroups.Add(new TargetGroup
                        {
                            FMATERIALID = bill.Key.FMATERIALID,
                            FITEMNUMBER = bill.Key.FITEMNUMBER,
                            FLOT = bill.Key.FLOT,
                            FAUXPROPID = bill.Key.FAUXPROPID,
                            FKFDATE = bill.Key.FKFDATE
                        });
                    }

                    // Dimensions the form does not check are blanked so that the regrouping below
                    // merges groups that differ only in them. barList does not filter on an
                    // unchecked dimension, so without the merge the same barcodes would be
                    // allocated once per lot, aux or date.
                    if (!selBill.FISCHECKLOT)
                    {
                        myTargetGroups.ForEach(o => { o.FLOT = string.Empty; });
                    }
                    if (!selBill.FISCHECKAUX)
                    {
                        myTargetGroups.ForEach(o => { o.FAUXPROPID = string.Empty; });
                    }
                    if (!selBill.FISCHECKKFDATE)
                    {
                        myTargetGroups.ForEach(o => { o.FKFDATE = string.Empty; });
                    }

                    // Example: lots L1 and L2 of one material with lot checking off both become
                    // empty-lot groups here and merge into one, so that material is allocated once
                    // for the bill.
                    var myBillGroups = myTargetGroups.GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });

                    // Collects every allocated line for this source group; it becomes the entry
                    // list of the group's head.
                    List<BarCodeMsg<BD_BARCODERS1>> itemList = new List<BarCodeMsg<BD_BARCODERS1>>();
                    // Each pass handles one material and, where the form checks them, one lot, aux
                    // property and date.
                    foreach (var bill in myBillGroups)
                    {
                        // hisList holds references into hisSourceBill, so the remaining quantities
                        // decremented below carry over to later groups of the same material in
                        // this source bill.
                        List<SOURCEBILLINFO> hisList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();

                        // Deep copy, so splitting and relinking here leave myInBillList (used for
                        // stock deduction) untouched. Only form, bill number, FID and material are
                        // filtered at this point; each checked dimension narrows the list further
                        // below.
                        List<BarCodeMsg<BD_BARCODERS1>> barList = myInBillList.Where(o => o.FSRCFORMID.Equals(sub.Key.FSRCFORMID) && o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO) && o.FID == sub.Key.FID && o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy<List<BarCodeMsg<BD_BARCODERS1>>>();
                        //检查是否存在对应的批号
                        if (selBill.FISCHECKLOT)
                        {
                            // The source rows are narrowed first and an empty result fails the
                            // call. The scanned lines are then narrowed by the same lot, so both
                            // sides of the quantity check describe that lot.
                            hisList = hisList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            if (hisList == null || hisList.Count <= 0)
                            {
                                jsonRet.Message = "外购退料异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                return jsonRet;
                            }
                            barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                        }
                        //检查是否存在对应的辅助属性
                        if (selBill.FISCHECKAUX)
                        {
                            // A source row with no aux property accepts any scanned aux value.
                            hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                            if (hisList == null || hisList.Count <= 0)
                            {
                                jsonRet.Message = "外购退料异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                return jsonRet;
                            }
                            // Scanned lines must match the aux value exactly, although a source
                            // row with a blank aux property matches any value.
                            barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                        }
                        //检查是否存在对应的保质日期
                        if (selBill.FISCHECKKFDATE)
                        {
                            // A source row without shelf life (FKFPERIOD 0) accepts any date.
                            // Otherwise the dates must compare equal.
                            hisList = hisList.Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && Utils.CheckDateTime.CompareTime(o.FKFDATE, bill.Key.FKFDATE) == 0)).ToList();
                            if (hisList == null || hisList.Count <= 0)
                            {
                                jsonRet.Message = "外购退料异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                return jsonRet;
                            }
                            // Scanned lines are matched on the raw date text, while the source
                            // rows above were matched through CompareTime.
                            barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                        }
                        //检查是否超收
                        if (selBill.FISCONTROLQTY && sub.Key.FSRCFORMID != "PUR_ReceiveBill" && barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                        {
                            // Example: a scanned total of 12 in base units against 10 remaining
                            // refuses the whole submission when the form controls quantity;
                            // receive bills skip this test.
                            jsonRet.Message = "外购退料异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描基本单位数量【" + barList.Sum(o => o.FBASEQTY) + "】>可退料基本单位数量【" + hisList.Sum(o => o.FBASEREMINANQTY) + "】!";
                            return jsonRet;
                        }

                        // Holds the extra portions split off scanned lines for this material group
                        // only; it starts empty for each group.
                        List<BarCodeMsg<BD_BARCODERS1>> newList = new List<BarCodeMsg<BD_BARCODERS1>>();
                        // Allocation: each scanned line's base quantity is spread over the source
                        // rows in FSRCENTRYID order. The first portion stays on the scanned line
                        // itself and later portions become deep copies in newList. For example, a
                        // scan of 10 against rows with 4, 3 and 5 remaining gives portions 4, 3
                        // and 3, and the third row is left with 2.
                        foreach (var myItem in barList)
                        {
                            // What this scanned line still has to place. It drops to 0 once a row
                            // takes the rest.
                            decimal tempQty = myItem.FBASEQTY;
                            // True until the scanned line itself has taken a portion. The first
                            // portion overwrites the line's quantity and links; any later portion
                            // becomes a copy.
                            bool isScan = true;
                            // The loop ends when the quantity is placed or the source rows run
                            // out.
                            for (int i = 0; i < hisList.Count && tempQty > 0; i++)
                            {
                                // Example: two scans of 5 against rows with 6 and 4 left. The
                                // first takes 5 from row one, leaving 1; the second takes 1 from
                                // row one itself and 4 from row two as a copy.
                                decimal remainQty = hisList[i].FBASEREMINANQTY;
                                // Exhausted rows are skipped; when quantity is not controlled, the
                                // last row still takes the overflow.
                                if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < hisList.Count - 1))
                                {
                                    continue;
                                }
                                else
                                {
                                    //扫描数量小于等于源单剩余数量
                                    if (remainQty >= tempQty)
                                    {
                                        // Lower the row's remaining quantity so that later scanned
                                        // lines in this group draw only on what is left.
                                        hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                        //第一行
                                        if (isScan)
                                        {
                                            isScan = false;

                                            // The scanned line keeps this portion. When everything
                                            // fits in the first usable row, its size is unchanged
                                            // and it only gains the source links.
                                            myItem.FBASEQTY = tempQty;
                                            // FQTY is re-derived from the allocated base quantity,
                                            // so each portion's two quantities agree.
                                            myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
                                            //写入关联信息
                                            myItem.FSRCID = hisList[i].FSRCID;
                                            // These ids come from the row the portion was drawn
                                            // from, and the source quantity updates later match on
                                            // them.
                                            myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            myItem.FSRCINFO.FPOID = hisList[i].FORDERINTERID;
                                            myItem.FSRCINFO.FPOENTREYID = hisList[i].FORDERENTRYID;
                                            myItem.FSRCINFO.FPOBILLNO = hisList[i].FORDERBILLNO;
                                            myItem.FSRCINFO.FPODETAILID = hisList[i].FORDERDETAILID;
                                            // Price, tax, discount, currency and rate come from
                                            // the source row. They feed the amount calculation and
                                            // are part of the entry grouping later.
                                            myItem.FSRCINFO.FTAXPRICE = hisList[i].FTAXPRICE;
                                            myItem.FSRCINFO.FTAXRATE = hisList[i].FTAXRATE;
                                            myItem.FSRCINFO.FDISCOUNTRATE = hisList[i].FDISCOUNTRATE;
                                            myItem.FSRCINFO.FCURRENCYID = hisList[i].FCURRENCYID;
                                            myItem.FSRCINFO.FEXCHANGERATE = hisList[i].FEXCHANGERATE;
                                        }
                                        //第二行开始
                                        else
                                        {
                                            // Each later portion links to a different source and
                                            // order row, so it needs its own copy of FSRCINFO
                                            // rather than a shared one.
                                            BarCodeMsg<BD_BARCODERS1> tNewItem = myItem.CreateDeepCopy<BarCodeMsg<BD_BARCODERS1>>();
                                            tNewItem.FBASEQTY = tempQty;
                                            // The secondary quantity is zeroed on each split
                                            // portion, so it stays on the scanned line alone and
                                            // summing all portions gives the scanned figure.
                                            tNewItem.FSECUNITQTY = 0;
                                            // The unit quantity is recomputed from this portion's
                                            // base quantity with the same GetMaterQty2 call used
                                            // for the scanned line.
                                            tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty, 6);
                                            //写入关联信息
                                            tNewItem.FSRCID = hisList[i].FSRCID;
                                            // Same links as on the first portion, but taken from
                                            // row i, a later row than the one the scanned line
                                            // took.
                                            tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            tNewItem.FSRCINFO.FPOID = hisList[i].FORDERINTERID;
                                            tNewItem.FSRCINFO.FPOENTREYID = hisList[i].FORDERENTRYID;
                                            tNewItem.FSRCINFO.FPOBILLNO = hisList[i].FORDERBILLNO;
                                            tNewItem.FSRCINFO.FPODETAILID = hisList[i].FORDERDETAILID;
                                            tNewItem.FSRCINFO.FTAXPRICE = hisList[i].FTAXPRICE;
                                            tNewItem.FSRCINFO.FTAXRATE = hisList[i].FTAXRATE;
                                            tNewItem.FSRCINFO.FDISCOUNTRATE = hisList[i].FDISCOUNTRATE;
                                            tNewItem.FSRCINFO.FCURRENCYID = hisList[i].FCURRENCYID;
                                            tNewItem.FSRCINFO.FEXCHANGERATE = hisList[i].FEXCHANGERATE;
                                            // Copies go to newList, not to barList, so the foreach
                                            // over barList is not changed while it runs.
                                            newList.Add(tNewItem);
                                        }
                                        //数量满足时直接从最后一行跳出
                                        tempQty = 0;
                                    }
                                    //扫描数量大于源单剩余数量
                                    else
                                    {
                                        // Example with quantity control off: rows with 4 and 0
                                        // left, scan 6. Row one gives 4, leaving 2 to place; row
                                        // two is last, so it takes those 2 through this branch
                                        // although it had nothing left, and it stays at 0.
                                        hisList[i].FBASEREMINANQTY = 0;
                                        //最后一行源单
                                        if (i == hisList.Count - 1)
                                        {
                                            //第一行
                                            if (isScan)
                                            {
                                                isScan = false;

                                                // On the last row the scanned line takes all that is
                                                // left, which can be more than the row had.
                                                myItem.FBASEQTY = tempQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
                                                //写入关联信息
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                myItem.FSRCINFO.FPOID = hisList[i].FORDERINTERID;
                                                myItem.FSRCINFO.FPOENTREYID = hisList[i].FORDERENTRYID;
                                                myItem.FSRCINFO.FPOBILLNO = hisList[i].FORDERBILLNO;
                                                myItem.FSRCINFO.FPODETAILID = hisList[i].FORDERDETAILID;
                                                myItem.FSRCINFO.FTAXPRICE = hisList[i].FTAXPRICE;
                                                myItem.FSRCINFO.FTAXRATE = hisList[i].FTAXRATE;
                                                myItem.FSRCINFO.FDISCOUNTRATE = hisList[i].FDISCOUNTRATE;
                                                myItem.FSRCINFO.FCURRENCYID = hisList[i].FCURRENCYID;
                                                myItem.FSRCINFO.FEXCHANGERATE = hisList[i].FEXCHANGERATE;
                                            }
                                            //第二行开始
                                            else
                                            {
                                                BarCodeMsg<BD_BARCODERS1> tNewItem = myItem.CreateDeepCopy<BarCodeMsg<BD_BARCODERS1>>();
                                                tNewItem.FBASEQTY = tempQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty, 6);
                                                //写入关联信息
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FPOID = hisList[i].FORDERINTERID;
                                                tNewItem.FSRCINFO.FPOENTREYID = hisList[i].FORDERENTRYID;
                                                tNewItem.FSRCINFO.FPOBILLNO = hisList[i].FORDERBILLNO;
                                                tNewItem.FSRCINFO.FPODETAILID = hisList[i].FORDERDETAILID;
                                                tNewItem.FSRCINFO.FTAXPRICE = hisList[i].FTAXPRICE;
                                                tNewItem.FSRCINFO.FTAXRATE = hisList[i].FTAXRATE;
                                                tNewItem.FSRCINFO.FDISCOUNTRATE = hisList[i].FDISCOUNTRATE;
                                                tNewItem.FSRCINFO.FCURRENCYID = hisList[i].FCURRENCYID;
                                                tNewItem.FSRCINFO.FEXCHANGERATE = hisList[i].FEXCHANGERATE;
                                                newList.Add(tNewItem);
                                            }
                                            //数量满足时直接从最后一行跳出
                                            tempQty = 0;
                                        }
                                        else
                                        {
                                            //第一行
                                            if (isScan)
                                            {
                                                isScan = false;

                                                // Not the last row and too small: the scanned line
                                                // takes only what this row had, and the rest moves
                                                // on to the next row.
                                                myItem.FBASEQTY = remainQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, remainQty, 6);
                                                //写入关联信息
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                myItem.FSRCINFO.FPOID = hisList[i].FORDERINTERID;
                                                myItem.FSRCINFO.FPOENTREYID = hisList[i].FORDERENTRYID;
                                                myItem.FSRCINFO.FPOBILLNO = hisList[i].FORDERBILLNO;
                                                myItem.FSRCINFO.FPODETAILID = hisList[i].FORDERDETAILID;
                                                myItem.FSRCINFO.FTAXPRICE = hisList[i].FTAXPRICE;
                                                myItem.FSRCINFO.FTAXRATE = hisList[i].FTAXRATE;
                                                myItem.FSRCINFO.FDISCOUNTRATE = hisList[i].FDISCOUNTRATE;
                                                myItem.FSRCINFO.FCURRENCYID = hisList[i].FCURRENCYID;
                                                myItem.FSRCINFO.FEXCHANGERATE = hisList[i].FEXCHANGERATE;

                                            }
                                            //第二行开始
                                            else
                                            {
                                                BarCodeMsg<BD_BARCODERS1> tNewItem = myItem.CreateDeepCopy<BarCodeMsg<BD_BARCODERS1>>();
                                                // The copy takes the row's whole remainder; the
                                                // scanned line already holds an earlier row's
                                                // portion.
                                                tNewItem.FBASEQTY = remainQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, remainQty, 6);
                                                //写入关联信息
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FPOID = hisList[i].FORDERINTERID;
                                                tNewItem.FSRCINFO.FPOENTREYID = hisList[i].FORDERENTRYID;
                                                tNewItem.FSRCINFO.FPOBILLNO = hisList[i].FORDERBILLNO;
                                                tNewItem.FSRCINFO.FPODETAILID = hisList[i].FORDERDETAILID;
                                                tNewItem.FSRCINFO.FTAXPRICE = hisList[i].FTAXPRICE;
                                                tNewItem.FSRCINFO.FTAXRATE = hisList[i].FTAXRATE;
                                                tNewItem.FSRCINFO.FDISCOUNTRATE = hisList[i].FDISCOUNTRATE;
                                                tNewItem.FSRCINFO.FCURRENCYID = hisList[i].FCURRENCYID;
                                                tNewItem.FSRCINFO.FEXCHANGERATE = hisList[i].FEXCHANGERATE;
                                                // Once this copy is added the loop continues with
                                                // the reduced tempQty on the next row.
                                                newList.Add(tNewItem);
                                            }
                                            //数量不满足时
                                            tempQty = tempQty - remainQty;
                                        }
                                    }
                                }
                            }
                        }

                        // Split portions come before the scanned lines, which sets the FENTRYID
                        // order in T_PUR_MRBENTRY1.
                        itemList.AddRange(newList);
                        // barList lines now carry their first portion and source links.
                        itemList.AddRange(barList);
                    }

                    // One head per source group; the new GUID is both FINTERID and dictionary key.
                    string newID = Guid.NewGuid().ToString();
                    //HEAD
                    dicHead.Add(newID, new HEAD
                    {
                        FBILLTYPEID = billTypeID,
                        FINTERID = newID,
                        FSUPPLYID = sub.Key.FID,
                        FTRANTYPE = request.TranType,
                        FSRCFORMID = sub.Key.FSRCFORMID,
                        FSRCBILLNO = sub.Key.FSRCBILLNO,
                        FCOMPANYID = FCOMPANYID,
                        FISSYNTOERP = selBill.FCANSYNERP,
                        FISNOWSYNERP = selBill.FCHECKERPSTOCK
                    });
                    // The head and its allocated lines are stored under the same key; both
                    // dictionaries are read only after every group is processed.
                    dicEntry2.Add(newID, itemList);
                }
                #endregion

                #region 组装SQL
                // Statements are only collected here and nothing runs until the transaction below,
                // so a failure during assembly leaves the database unchanged. CalculateInventory
                // appends its statements by ref, so stock deductions come first in the batch, and
                // they use myInBillList, one entry per unsplit line with the scanned quantities.
                List<string> exeSqlList = new List<string>();
                // Keyed by barcode text, so a code that shows up on several split lines, or a box
                // code shared by its contents, gets one status update.
                Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();

                //条码表正常退料
                if (myInBillList.Exists(o => o.FSRCFORMID.ToUpper() != "PUR_RECEIVEBILL"))
                {
                    //需要在组装SQL前先执行、库存异动扣库存,这样如果存在库存数量不足则会做临时表出错退出
                    string retMess = APPWmsCommonFunc.CalculateInventory<BD_BARCODERS1>(context, request.orgID, myInBillList.Where(o => o.FSRCFORMID.ToUpper() != "PUR_RECEIVEBILL").ToList(), false, ref exeSqlList);
                    // A non-empty result means stock could not be deducted, and nothing is
                    // written.
                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }
                }
                #region 组装中间表
                // For each head the batch gets its summary rows, source quantity updates, barcode
                // rows and finally the head row, in that order.
                foreach (var sub in dicHead)
                {
                    string FCurrencyId = string.Empty;
                    decimal FExchangeRate = 0;
                    var dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));
                    // A head with no lines is still inserted, with an empty currency and an
                    // exchange rate of 0.
                    if (dicvalue.Value.Count() != 0)
                    {
                    // Price, tax and currency are part of the key, so lines linked to different
                    // source rows stay as separate entry rows.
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
                        o.FBASEUNITID,
                        o.FSECUNITID,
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
                        o.FSRCINFO.FPOID,
                        o.FSRCINFO.FPOENTREYID,
                        o.FSRCINFO.FPOBILLNO,
                        o.FSRCINFO.FPODETAILID,
                        o.FSRCINFO.FTAXPRICE,
                        o.FSRCINFO.FTAXRATE,
                        o.FSRCINFO.FDISCOUNTRATE,
                        o.FSRCINFO.FCURRENCYID,
                        o.FSRCINFO.FEXCHANGERATE
                    });
                    // Entry numbers count from 1 within each head, one per summary row.
                    int entryID = 1;
                    //设置FCURRENCYID
                    FCurrencyId = material.FirstOrDefault().Key.FCURRENCYID;
                    // The head's currency and rate come from the first group only; a bill with
                    // lines in several currencies carries that first one at head level.
                    FExchangeRate = material.FirstOrDefault().Key.FEXCHANGERATE;
                    foreach (var data in material)
                    {
                        // Lines that share every key field, such as two barcodes of one lot
                        // against the same source row, become one summary row with their
                        // quantities added.
                        var pickQty = data.Sum(o => o.FQTY);
                        var pickBaseQty = data.Sum(o => o.FBASEQTY);
                        var pickSecQty = data.Sum(o => o.FSECUNITQTY);
                        // Amounts are computed on the base quantity, not on FQTY.
                        Utils.CalculateAmount calculateAmount = new Utils.CalculateAmount(data.Key.FTAXPRICE, pickBaseQty, data.Key.FDISCOUNTRATE, data.Key.FTAXRATE, data.Key.FEXCHANGERATE, 2, 2, 4);
                        // This id becomes FBODYID on the barcode rows, tying each T_PUR_MRBENTRY1
                        // row to its summary row.
                        string materialDetailId = Guid.NewGuid().ToString();
                        //TEMP_IMP 插入临时表T_PUR_MRBENTRY
                        strSQL = @"INSERT INTO T_PUR_MRBENTRY(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FSRCID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSRCDETAILID
        ,FSRCENTRYID
        ,FORDERINTERID
        ,FORDERBILLNO
        ,FORDERDETAILID
        ,FORDERENTRYID
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FSUPPLYID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FSECUNITID
        ,FRMREALQTY
        ,FBASEUNITQTY
        ,FSECUNITQTY
        ,FPRICE
        ,FTAXPRICE
        ,FTAXRATE
        ,FTAXAMOUNT
        ,FDISCOUNTRATE
        ,FDISCOUNT
        ,FAMOUNT
        ,FALLAMOUNT
        ,FTAXAMOUNT_LC
        ,FAMOUNT_LC
        ,FALLAMOUNT_LC
        ,FSTOCKSTATUSID
" + (Utils.CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "")
    + (Utils.CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "")
        + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + sub.Key + @"',
      " + entryID++ + @",
      '" + materialDetailId + @"',
      '" + SqlText(data.Key.FSRCID) + @"',
      '" + SqlText(data.Key.FSRCFORMID) + @"',
      '" + SqlText(data.Key.FSRCBILLNO) + @"',
      '" + SqlText(data.Key.FSRCDETAILID) + @"',
      '" + SqlText(data.Key.FSRCENTRYID) + @"',
      '" + SqlText(data.Key.FPOID) + @"',
      '" + SqlText(data.Key.FPOBILLNO) + @"',
      '" + SqlText(data.Key.FPODETAILID) + @"',
      " + data.Key.FPOENTREYID + @",
      '" + SqlText(data.Key.FKEEPERTYPEID) + @"',
      '" + SqlText(data.Key.FKEEPERID) + @"',
      '" + SqlText(data.Key.FOWNERTYPEID) + @"',
      '" + SqlText(data.Key.FOWNERID) + @"',
      '" + SqlText(data.Key.FMATERIALID) + @"',
      '" + SqlText(data.Key.FLOT) + @"',
      '" + SqlText(data.Key.FAUXPROPID) + @"',
      '" + SqlText(data.Key.FID) + @"',
      '" + SqlText(data.Key.FSTOCKID) + @"',
      '" + SqlText(data.Key.FSTOCKLOCID) + @"',
      '" + SqlText(data.Key.FUNITID) + @"',
      '" + SqlText(data.Key.FBASEUNITID) + @"',
      '" + SqlText(data.Key.FSECUNITID) + @"',
      " + pickQty + @",
      " + pickBaseQty + @",
      " + pickSecQty + @",
      " + calculateAmount.FPRICE + @",
      " + calculateAmount.FTAXPRICE + @",
      " + calculateAmount.FTAXRATE + @",
      " + calculateAmount.FTAXAMOUNT + @",
      " + calculateAmount.FDISCOUNTRATE + @",
      " + calculateAmount.FDISCOUNT + @",
      " + calculateAmount.FAMOUNT + @",
      " + calculateAmount.FALLAMOUNT + @",
      " + calculateAmount.FTAXAMOUNT_LC + @",
      " + calculateAmount.FAMOUNT_LC + @",
      " + calculateAmount.FALLAMOUNT_LC + @",
      '" + SqlText(data.Key.FSTOCKSTATUSID) + @"'
" + (Utils.CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? @", '" + SqlText(data.Key.FKFDATE) + @"'
" : "") + (Utils.CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? @", '" + SqlText(data.Key.FUSEFULDATE) + @"'
" : "") + @"       );
";
                        // Each summary row is queued ahead of the barcode rows of this head.
                        exeSqlList.Add(strSQL);
                        // This must run before the per-barcode inserts below, which read FBODYID.
                        dicvalue.Value.Where(o => o.FKEEPERTYPEID == data.Key.FKEEPERTYPEID
                                                && o.FKEEPERID == data.Key.FKEEPERID
                                                && o.FOWNERTYPEID == data.Key.FOWNERTYPEID
                                                && o.FOWNERID == data.Key.FOWNERID
                                                && o.FID == data.Key.FID
                                                && o.FMATERIALID == data.Key.FMATERIALID
                                                && o.FUNITID == data.Key.FUNITID
                                                && o.FBASEUNITID == data.Key.FBASEUNITID
                                                && o.FLOT == data.Key.FLOT
                                                && o.FAUXPROPID == data.Key.FAUXPROPID
                                                && o.FKFDATE == data.Key.FKFDATE
                                                && o.FUSEFULDATE == data.Key.FUSEFULDATE
                                                && o.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID
                                                && o.FSTOCKID == data.Key.FSTOCKID
                                                && o.FSTOCKLOCID == data.Key.FSTOCKLOCID
                                                && o.FSRCDETAILID == data.Key.FSRCDETAILID
                                         ).ForEach(o =>
                                         {
                                             o.FBODYID = materialDetailId;
                                         });
                    }

                    //对应条码明细
                    var billGroup = dicvalue.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty()).GroupBy(o => new { o.FSRCFORMID, o.FSRCDETAILID, o.FSRCINFO.FPODETAILID });
                    // Lines whose form is blank or the literal text "null" are left out, so
                    // source-less bills update no source quantities.
                    foreach (var group in billGroup)
                    {
                        // Totals are per form, source line and order line, so several barcodes
                        // against one source row become one increment.
                        var pickQty = group.Sum(o => o.FQTY);
                        var pickBaseQty = group.Sum(o => o.FBASEQTY);
                        // The totals are incremented, not set, so each submission adds its
                        // quantity. Forms not listed update nothing.
                        switch (group.Key.FSRCFORMID.ToUpper())
                        {
                            // Only the order line itself is raised, matched by the source detail
                            // id.
                            case "PUR_PURCHASEORDER":
                                //更新来源单据行累计退料量
                                strSQL = string.Format(@"UPDATE T_PUR_POORDERENTRY
                                                  SET  FMRBQTY=FMRBQTY + {0}
                                                      ,FMRBBASEQTY=FMRBBASEQTY + {1}
                                                  WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, SqlText(group.Key.FSRCDETAILID));
                                exeSqlList.Add(strSQL);
                                break;
                            // A return application updates both its own line and the purchase
                            // order line.
                            case "PUR_MOBPURRETURN":
                                //更新来源单据行累计退料量
                                strSQL = string.Format(@"UPDATE T_PUR_MRAPPENTRY
                                                   SET FMRBQTY=FMRBQTY + {0}
                                                      ,FMRBBASEQTY=FMRBBASEQTY + {1}
                                                   WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, SqlText(group.Key.FSRCDETAILID));
                                exeSqlList.Add(strSQL);
                                //更新采购订单行累计退料量
                                strSQL = string.Format(@"UPDATE T_PUR_POORDERENTRY
                                                   SET  FMRBQTY=FMRBQTY + {0}
                                                       ,FMRBBASEQTY=FMRBBASEQTY + {1}
                                                   WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, SqlText(group.Key.FPODETAILID));
                                // The order line is found through the order detail id in FSRCINFO,
                                // which allocation copied from the source row.
                                exeSqlList.Add(strSQL);
                                break;
                            // For an inbound bill, only the purchase order line is updated.
                            case "STK_INSTOCK":
                                //更新采购订单行累计退料量
                                strSQL = string.Format(@"UPDATE T_PUR_POORDERENTRY
                                                   SET  FMRBQTY=FMRBQTY + {0}
                                                       ,FMRBBASEQTY=FMRBBASEQTY + {1}
                                                   WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, SqlText(group.Key.FPODETAILID));
                                exeSqlList.Add(strSQL);
                                break;
                            // A receive bill raises its own return columns and the order line. Its
                            // lines were also left out of the stock deduction and are left out of
                            // the barcode status update.
                            case "PUR_RECEIVEBILL":
                                //更新来源单据行累计退料量
                                strSQL = string.Format(@"UPDATE T_PUR_RECEIVEENTRY
                                                SET  FRETURNQTY=FRETURNQTY + {0}
                                                    ,FRETURNBASEQTY=FRETURNBASEQTY + {1}
                                                WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, SqlText(group.Key.FSRCDETAILID));
                                exeSqlList.Add(strSQL);
                                //更新采购订单行累计退料量
                                strSQL = string.Format(@"UPDATE T_PUR_POORDERENTRY
                                                   SET  FMRBQTY=FMRBQTY + {0}
                                                       ,FMRBBASEQTY=FMRBBASEQTY + {1}
                                                   WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, SqlText(group.Key.FPODETAILID));
                                exeSqlList.Add(strSQL);
                                break;
                        }
                    }

                    //条码明细表
                    int entryID2 = 1;
                    // One row per barcode line, including the split portions, so the rows sum to
                    // the summary row.
                    dicvalue.Value.ForEach(o =>
                    {
                        //TEMP_IMP 插入临时表T_PUR_MRBENTRY1
                        strSQL = @"INSERT INTO T_PUR_MRBENTRY1(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FBODYID
        ,FTYPEID
        ,FSRCID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSRCDETAILID
        ,FSRCENTRYID
        ,FORDERINTERID
        ,FORDERBILLNO
        ,FORDERDETAILID
        ,FORDERENTRYID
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
        ,FTAXPRICE
        ,FTAXRATE
        ,FDISCOUNTRATE
        ,FSUPPLYID
        ,FSTOCKSTATUSID
" + (Utils.CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "")
+ (Utils.CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "")
    + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + sub.Key + @"',
      " + entryID2++ + @",
      '" + Guid.NewGuid().ToString() + @"',
      '" + SqlText(o.FBODYID) + @"',
      2,
      '" + SqlText(o.FSRCID) + @"',
      '" + SqlText(o.FSRCFORMID) + @"',
      '" + SqlText(o.FSRCBILLNO) + @"',
      '" + SqlText(o.FSRCDETAILID) + @"',
      '" + SqlText(o.FSRCENTRYID) + @"',
      '" + SqlText(o.FSRCINFO.FPOID) + @"',
      '" + SqlText(o.FSRCINFO.FPOBILLNO) + @"',
      '" + SqlText(o.FSRCINFO.FPODETAILID) + @"',
      " + o.FSRCINFO.FPOENTREYID + @",
      '" + SqlText(o.FKEEPERTYPEID) + @"',
      '" + SqlText(o.FKEEPERID) + @"',
      '" + SqlText(o.FOWNERTYPEID) + @"',
      '" + SqlText(o.FOWNERID) + @"',
      '" + SqlText(o.FMATERIALID) + @"',
      '" + SqlText(o.FLOT) + @"',
      '" + SqlText(o.FAUXPROPID) + @"',
      '" + SqlText(o.FSTOCKID) + @"',
      '" + SqlText(o.FSTOCKLOCID) + @"',
      '" + SqlText(o.FUNITID) + @"',
      '" + SqlText(o.FBASEUNITID) + @"',
      '" + SqlText(o.FSECUNITID) + @"',
      " + o.FQTY + @",
      " + o.FBASEQTY + @",
      " + o.FSECUNITQTY + @",
      " + o.FISBOX + @",
      '" + SqlText(o.FBOXBARCODE) + @"',
      '" + SqlText(o.FBARCODE) + @"',
      " + o.FBARTYPE + @",
      " + o.FSRCINFO.FTAXPRICE + @",
      " + o.FSRCINFO.FTAXRATE + @",
      " + o.FSRCINFO.FDISCOUNTRATE + @",
      '" + SqlText(o.FID) + @"',
      '" + SqlText(o.FSTOCKSTATUSID) + @"'
" + (Utils.CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? @", '" + SqlText(o.FKFDATE) + @"'
" : "") + (Utils.CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? @", '" + SqlText(o.FUSEFULDATE) + @"'
" : "") + @"       );
";
                        // Each barcode row gets a new GUID as detail id and FTYPEID 2, while
                        // FBODYID ties it to its summary row.
                        exeSqlList.Add(strSQL);

                        //外购退料要更新条码状态,其它单据在后续业务流程操作
                        if (o.FSRCFORMID.ToUpper() != "PUR_RECEIVEBILL")
                        {
                            // Split portions share a barcode and box contents share a box code.
                            // The first line seen sets the stored stock, location and status.
                            if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                            {
                                // The stored box flag comes from the line; for box contents it is
                                // true, because FISBOX was set to 1 when the box was expanded.
                                updateBarcodeList.Add(o.FBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1 ? true : false, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                            }
                            if (o.FISBOX == 1)
                            {
                                // The box code named in FBOXBARCODE gets its own entry, filled
                                // from whichever of its contents comes first.
                                if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                {
                                    updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1 ? true : false, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                                }
                            }
                        }
                    });
                    }

                    //TEMP_IMP 插入临时表T_PUR_MRB
                    //创建单据编号
                    sub.Value.FDATE = DateTime.Today;
                    // The bill number is generated from the head values, so FDATE must be set
                    // first.
                    sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_PUR_MRB", "FBILLNO", null, null);
                    // Default return type; only the receive-bill case below changes it.
                    string FMRTYPE = "B";
                    // The return type is A for receive bills and B for everything else.
                    if (sub.Value.FSRCFORMID.ToUpperEx() == "PUR_RECEIVEBILL")
                    {
                        FMRTYPE = "A";
                    }
                    // The head row is queued after this head's entry rows. Fixed values (business
                    // type CG, type 2, status 40, mode A) are written as they stand, and both
                    // creator and checker are the logged-in user with the server's current time.
                    strSQL = @"INSERT INTO T_PUR_MRB(
         UID
        ,FINTERID
        ,FBILLTYPEID
        ,FBILLNO
        ,FBUSINESSTYPE
        ,FDATE
        ,FTYPEID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSUPPLYID
        ,FSTATUS
        ,C_YMD
        ,C_USER
        ,FCHECKDATE
        ,FCHECKERID
        ,FREQUIREORGID
        ,FPURCHASEORGID
        ,FCOMPANYID
        ,FCURRENCYID
        ,FEXCHANGERATE
        ,FMRTYPE
        ,FMRMODE
         )
VALUES(
      '" + sub.Key + @"',
      '" + sub.Key + @"',
      '" + SqlText(sub.Value.FBILLTYPEID) + @"',
      '" + SqlText(sub.Value.FBILLNO) + @"',
      'CG',
      '" + sub.Value.FDATE + @"',
      '2',
      '" + SqlText(sub.Value.FSRCFORMID) + @"',
      '" + SqlText(sub.Value.FSRCBILLNO) + @"',
      '" + SqlText(sub.Value.FSUPPLYID) + @"',
      40,
      GETDATE(),
      '" + SqlText(LoginInfo.UserID) + @"',
      GETDATE(),
      '" + SqlText(LoginInfo.UserID) + @"',
      '" + SqlText(sub.Value.FCOMPANYID) + @"',
      '" + SqlText(sub.Value.FCOMPANYID) + @"',
      '" + SqlText(sub.Value.FCOMPANYID) + @"',
      '" + SqlText(FCurrencyId) + @"',
      " + FExchangeRate + @",
      '" + FMRTYPE + @"',
      'A'
       );
";
                    exeSqlList.Add(strSQL);
                }
                #endregion

                #region 更新条码表
                // Barcode status statements follow the bill inserts in the same batch.
                if (updateBarcodeList.Count > 0)
                {
                    // UpdateBarStatus turns the whole dictionary into statements that follow every
                    // head in the batch.
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                }
                #endregion

                #region T3对接信息
                // Collects the keys, which are the FINTERID values, of bills to push right after
                // the commit.
                List<string> needNowSyn = new List<string>();
                // Bills flagged for sync get a queued task. Those also flagged FISNOWSYNERP are
                // pushed right after the commit.
                dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                {
                    // The queued task is part of the same batch, so it exists only if the bills
                    // commit.
                    exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                    if (p.Value.FISNOWSYNERP)
                    {
                        needNowSyn.Add(p.Key);
                    }
                });
                #endregion

                #endregion

                #region 执行SQL
                // Any failure rolls back everything, including the stock deductions added earlier.
                try
                {
                    // The whole list is handed over in one call inside this transaction: stock
                    // statements, then per head its entries, source updates and head row, then
                    // barcode status and sync tasks.
                    await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                    context.Database.SqlQuery(exeSqlList);
                    await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Rollback undoes every statement in the batch, and the message carries the
                    // database error text.
                    await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                    jsonRet.Message = "执行事务操作异常," + ex.Message;
                    return jsonRet;
                }
                #endregion

                #region 同步ERP
                // Runs only when some head had both sync flags set; with an empty list nothing is
                // pushed.
                if (needNowSyn.Count > 0)
                {
                    // The push runs after the commit, so an ERP failure leaves the WMS bills
                    // saved. Status stays 1 and the failure is reported in Data.
                    var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                    // A null result counts as a failure, and result?.Message then adds no text
                    // after the colon.
                    if (result == null || !result.ExecuteResult)
                    {
                        jsonRet.Status = RetStatus.Success;  //成功返回值,前台判断是否停留
                        ((Dictionary<string, object>)jsonRet.Data).Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】外购退料成功,同步ERP失败：" + result?.Message);
                        // Returns before the plain success text, so Data holds only this message
                        // with every new bill number and the ERP error.
                        return jsonRet;
                    }
                }
                #endregion

                // Reached when no bill needed an immediate push or the push succeeded; Data lists
                // every new bill number.
                jsonRet.Status = RetStatus.Success;  //成功返回值,前台判断是否停留
                ((Dictionary<string, object>)jsonRet.Data).Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】外购退料成功.");
                return jsonRet;

                #endregion
            }//using
            }
            catch (Exception ex)
            {
                // Any unexpected error before or after the transaction comes back as Status 0 with
                // the exception text.
                jsonRet.Status = RetStatus.Failure;
                // Failure is set explicitly, whatever path led here, and the exception text is
                // appended to the message.
                jsonRet.Message = "外购退料异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Doubles single quotes for use inside a string literal. A null value gives null, which
        /// concatenates as an empty string.
        /// </summary>
        private static string SqlText(object value)
        {
            // Used for every text value spliced into the statements, while numbers are
            // concatenated directly. Example: ab'c becomes ab''c.
            return value?.ToString()?.Replace("'", "''");
        }
    }
}
