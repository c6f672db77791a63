/*
 * Validates scanned barcodes and records them as consigned-material receipts, writing a receipt
 * header, summary entry lines and per-barcode detail lines, and can queue or trigger a sync to the
 * ERP system. InStockSubmit first flattens box barcodes into their child barcodes and checks each
 * scanned code against T_BD_BARCODERS. It then builds one header per group of source form, source
 * bill and customer, spreading the scanned base quantities over the remaining quantities of the
 * source bill lines. All INSERT and UPDATE statements are collected as strings and run in one
 * transaction, and the immediate ERP submit happens only after commit. EscapeSqlLiteral doubles
 * single quotes for every text value placed in those statements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.Data;
using Microsoft.EntityFrameworkCore;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public partial class OEMInStockRepository : RepositoryBase<BaseEntity>, IOEMInStockRepository
    {
        /// <summary>
        /// Returns a RetMessage whose Status stays Failure, with a text Message, on any validation
        /// failure or exception. On success it puts a summary string under the "data" key of Data.
        /// selBillList supplies the per-source-form settings that are looked up by FSRCFORMID: lot,
        /// auxiliary property and shelf-date matching, quantity control and ERP sync flags. Mutates
        /// the barcode objects in request.barcodeList, including box children and source fields.
        /// </summary>
        public async Task<RetMessage> InStockSubmit(InputBarCode<BD_BARCODERS5> request, List<BOS_SELBILL> selBillList)
        {
            // Starts from the request value, but every GetBillType call replaces it through its
            // out parameter before it is written to a header.
            string billTypeID = request.billTypeID;
            // Data is created up front so the success paths can add to it without a null check.
            RetMessage jsonRet = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                // One context serves all reads, unit conversions and the final transaction, so
                // every statement runs against the same database alias and user.
                using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string strSQL = string.Empty;

                    #region 验证方案
                    // barcodeEntry1 keeps the entries exactly as scanned (boxes and loose codes)
                    // for validation. barcodeEntry2 holds what is actually received: the children
                    // of boxes plus loose codes.
                    List<BarCodeMsg<BD_BARCODERS5>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS5>>();
                    List<BarCodeMsg<BD_BARCODERS5>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS5>>();

                    // Children of a box inherit the box's owner, warehouse, location, stock status
                    // and source fields. Later source grouping and allocation therefore treat them
                    // like loose barcodes from the same source line.
                    request.barcodeList.ForEach(o =>
                    {
                        // Later steps write FOEMRECEIVE* fields through FSRCINFO, so an empty
                        // object is put in place whenever it is missing.
                        if (o.FSRCINFO == null) { o.FSRCINFO = new BD_BARCODERS5(); }
                        if (o.FISBOX == 1)
                        {
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                o.FBOXINFO.ForEach(x =>
                                {
                                    if (x.FSRCINFO == null) { x.FSRCINFO = new BD_BARCODERS5(); }
                                    x.FISBOX = 1;
                                    // FID is copied from the box, so children are grouped in the
                                    // entry table under the same FID as their box.
                                    x.FID = o.FID;
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                    x.FSRCFORMID = o.FSRCFORMID;
                                    x.FSRCBILLNO = o.FSRCBILLNO;
                                    x.FSRCENTRYID = o.FSRCENTRYID;
                                    x.FSRCID = o.FSRCID;
                                    x.FSRCDETAILID = o.FSRCDETAILID;
                                    x.FSTOCKSTATUSID = o.FSTOCKSTATUSID;
                                });
                            }
                            // A box entry with FISBOX 1 but no children adds nothing to
                            // barcodeEntry2, so it produces no receipt lines.
                            if (o.FBOXINFO != null) barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            // Entries with FISBOX other than 1 are received as they are.
                            barcodeEntry2.Add(o);
                        }

                        // Boxes as well as loose codes go here, so the box barcode itself is
                        // checked in the loop below.
                        barcodeEntry1.Add(o);
                    });

                    // Each scanned code must match exactly one row in T_BD_BARCODERS. The first
                    // failing code ends the method, and no statements have been built yet at that
                    // point.
                    foreach (var sub in barcodeEntry1)
                    {
                        // The barcode is put inside a quoted literal, with single quotes doubled.
                        DataTable dtCusor = context.Database.SqlQuery($@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='{sub.FBARCODE?.Replace("'", "''")}'");
                        dtCusor.CaseSensitive = false;
                        // Zero rows means the barcode is unknown, and the check returns before
                        // anything is written.
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                            return jsonRet;
                        }
                        // More than one row for the same FBARCODE is also rejected, because the
                        // checks below read only Rows[0].
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                            return jsonRet;
                        }

                        DataRow selectDr = dtCusor.Rows[0];
                        // FDELETED set means the barcode is disabled, and the whole submit is
                        // refused.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE);
                            return jsonRet;
                        }

                        // The quantity, in-box and stock-status checks apply only to types ranked
                        // below BarcodeType.Box. Box-type codes only need to exist and not be
                        // deleted.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            // The scanned FQTY must equal the stored quantity exactly. For
                            // example, a stored 10 against a scanned 9.5 fails with the
                            // changed-quantity message.
                            if (selectDr["FQTY"].ToDecimal() != sub.FQTY)
                            {
                                jsonRet.Message = string.Format("条码【{0}】数量已经改变!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // A non-box code that is already packed into a box may not be received
                            // on its own.
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // CheckBarCodeStatus decides from the transaction type and the stored
                            // FSTOCKSTATUS. A non-empty result is returned as the failure message.
                            string errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE, "");
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }

                    // Both dictionaries are keyed by the same generated header id. Each header
                    // added to dicHead gets its entry list in dicEntry2 under that key, and the
                    // write phase relies on this pairing.
                    Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>();
                    // Values are the lines to be written for that header, already split and linked
                    // to source lines where a source exists.
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS5>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS5>>>();

                    // Top-level scans with a blank source form become receipts without a source.
                    // One header is made per distinct source bill number and customer among them.
                    var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace())
                                                .GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FCUSTID }).ToList();
                    foreach (var sub in notSoureGroups)
                    {
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        // A non-empty return from GetBillType is an error text and aborts. An
                        // empty return means billTypeID has been set for this header.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message)) { return jsonRet; }

                        // The generated GUID serves as the dictionary key and the FINTERID of the
                        // header and of all its entry rows.
                        string newID = Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD
                        {
                            
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FTYPEID = 2,
                            FCUSTID = sub.Key.FCUSTID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = request.orgID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        });
                        // Received lines are matched by comparing ToStringEx of the source fields,
                        // so a null and a blank source form fall into the same group.
                        List<BarCodeMsg<BD_BARCODERS5>> notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS5>>();
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx() &&
                                                                          o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx() &&
                                                                          o.FCUSTID == sub.Key.FCUSTID).ToList());
                        // Every source link is cleared, so these lines are written with empty
                        // source ids, entry id 0 and empty FOEMRECEIVE* fields.
                        notSourceEntry2.ForEach(o =>
                        {
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;

                            o.FSRCINFO.FOEMRECEIVEID = string.Empty;
                            o.FSRCINFO.FOEMRECEIVEENTRYID = 0;
                            o.FSRCINFO.FOEMRECEIVEBILLNO = string.Empty;
                            o.FSRCINFO.FOEMRECEIVEDETAILID = string.Empty;
                        });
                        // These lines keep their scanned quantities, because no source allocation
                        // is done for them.
                        dicEntry2.Add(newID, notSourceEntry2);
                    }

                    // Flat copies of the received lines are made for the inventory calculation and
                    // as the pool for source allocation. FSRCINFO is carried over as the same
                    // object reference. The copies are made after the no-source clearing above, so
                    // they already carry the cleared source fields.
                    List<BarCodeMsg<BD_BARCODERS5>> myInBillList = barcodeEntry2.Select(o =>
                    {
                        BarCodeMsg<BD_BARCODERS5> by = new BarCodeMsg<BD_BARCODERS5>
                        {
                            FUSEFULDATE = o.FUSEFULDATE,
                            FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                            FID = o.FID,
                            FCUSTID = o.FCUSTID,

                            //BODYINFO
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
                            FSRCID = o.FSRCID,
                            FSRCINFO=o.FSRCINFO,
                            FKEEPERID=o.FKEEPERID,
                            FKEEPERTYPEID=o.FKEEPERTYPEID,
                            FOWNERID=o.FOWNERID,
                            FOWNERTYPEID=o.FOWNERTYPEID
                        };
                        return by;
                    }).ToList();

                    // Received lines that have a source form are grouped by form, bill number and
                    // customer, and each group becomes one header.
                    var havaSoureGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace())
                                                .GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FCUSTID }).ToList();
                    foreach (var sub in havaSoureGroups)
                    {
                        // The source form must be configured in selBillList, or the whole submit
                        // fails.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID);
                        if (selBill == null)
                        {
                            jsonRet.Message = "受托入库异常：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return jsonRet;
                        }

                        // CheckBill supplies the SQL that reads the source bill's lines with their
                        // remaining quantities. A blank result means no query is set up for this
                        // form and transaction type.
                        var tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType.ToUpperEx(), selBill.FSRCFORMID, sub.Key.FSRCBILLNO, 0);
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "受托入库异常：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                            return jsonRet;
                        }

                        string FCOMPANYID = string.Empty;
                        // Each returned row is one source bill line, with its material, lot,
                        // auxiliary property, shelf date and remaining quantity in both the bill
                        // unit and the base unit.
                        var hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        if (hisSourceBill == null || hisSourceBill.Count <= 0)
                        {
                            jsonRet.Message = "受托入库异常：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }
                        // The group is rejected only when every source line has zero or negative
                        // remaining quantity. One line with quantity left is enough to continue.
                        if (hisSourceBill.All(o => o.FREMINANQTY <= 0))
                        {
                            jsonRet.Message = "受托入库异常：源单【" + sub.Key.FSRCBILLNO + "】中可入库数量小于等于零!";
                            return jsonRet;
                        }
                        // An organisation in the request takes priority. Otherwise the company of
                        // the first source line is used.
                        if (request.orgID.IsNullOrEmpty())
                        {
                            FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                        }
                        else
                        {
                            FCOMPANYID = request.orgID;
                        }

                        // The first source line's bill type is passed so that GetBillType can
                        // derive the receipt bill type from the source bill.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message)) { return jsonRet; }

                        // Lines of this group are bucketed by material and by each attribute that
                        // may take part in matching.
                        var barcodeGroups = barcodeEntry2.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID &&
                                                                      o.FSRCBILLNO == sub.Key.FSRCBILLNO &&
                                                                      o.FCUSTID == sub.Key.FCUSTID
                                                                 ).GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });

                        // Only the attribute keys are copied into TargetGroup objects, so they can
                        // be blanked without touching the barcode lines.
                        List<TargetGroup> tempEntryGroups = new List<TargetGroup>();
                        foreach (var bill in barcodeGroups)
                        {
                            tempEntryGroups.Add(new TargetGroup
                            {
                                FMATERIALID = bill.Key.FMATERIALID,
                                FITEMNUMBER = bill.Key.FITEMNUMBER,
                                FLOT = bill.Key.FLOT,
                                FAUXPROPID = bill.Key.FAUXPROPID,
                                FKFDATE = bill.Key.FKFDATE
                            });
                        }
                        // Attributes that this source form does not check are blanked. Regrouping
                        // then merges buckets that differ only in those attributes. Example: the
                        // same material in lots A and B without lot checking gives a single group,
                        // so each barcode is allocated once.
                        if (!selBill.FISCHECKLOT)
                        {
                            tempEntryGroups.ForEach(o => o.FLOT = string.Empty);
                        }
                        if (!selBill.FISCHECKAUX)
                        {
                            tempEntryGroups.ForEach(o => o.FAUXPROPID = string.Empty);
                        }
                        if (!selBill.FISCHECKKFDATE)
                        {
                            tempEntryGroups.ForEach(o => o.FKFDATE = string.Empty);
                        }

                        // Each of these groups is allocated independently against the source lines
                        // that match it.
                        var entryGroups = tempEntryGroups.GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });

                        List<BarCodeMsg<BD_BARCODERS5>> materialList = new List<BarCodeMsg<BD_BARCODERS5>>();
                        foreach (var bill in entryGroups)
                        {
                            // Candidate source lines for the material are ordered by FSRCENTRYID,
                            // so lower entry ids are filled first.
                            List<SOURCEBILLINFO> srcBillList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();

                            // Picks this group's received lines from myInBillList and works on the
                            // result of CreateDeepCopy rather than on the myInBillList entries.
                            // The FQTY and source fields set below therefore do not change the
                            // list given to CalculateInventory.
                            List<BarCodeMsg<BD_BARCODERS5>> inputMtrlList = myInBillList.Where(o => o.FSRCFORMID.Equals(sub.Key.FSRCFORMID)
                                                                            && o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO) && o.FCUSTID == sub.Key.FCUSTID
                                                                            && o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy<List<BarCodeMsg<BD_BARCODERS5>>>();

                            // With lot checking, both the source lines and the scanned lines are
                            // narrowed to the group's lot, and no matching source lot is an error.
                            if (selBill.FISCHECKLOT)
                            {
                                srcBillList = srcBillList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (srcBillList == null || srcBillList.Count <= 0)
                                {
                                    jsonRet.Message = "受托入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }

                                inputMtrlList = inputMtrlList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }

                            if (selBill.FISCHECKAUX)
                            {
                                // A source line with an empty auxiliary property accepts any
                                // scanned value. A filled one must equal the group's value.
                                srcBillList = srcBillList.Where(o => o.FAUXPROPID.IsNullOrEmpty() ||
                                                                    (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)))
                                                         .ToList();
                                if (srcBillList == null || srcBillList.Count <= 0)
                                {
                                    jsonRet.Message = "受托入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }

                                inputMtrlList = inputMtrlList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }


                            if (selBill.FISCHECKKFDATE)
                            {
                                // A source line with shelf period 0 accepts any date. Otherwise
                                // its date must compare equal (CompareTime returns 0) with the
                                // group's date.
                                srcBillList = srcBillList.Where(o => o.FKFPERIOD == 0 ||
                                                                    (o.FKFPERIOD > 0 &&
                                                                       (
                                                                           !o.FKFDATE.IsNullOrEmpty() &&
                                                                            CheckDateTime.CompareTime(o.FKFDATE, bill.Key.FKFDATE) == 0
                                                                       )
                                                                    )
                                                          ).ToList();
                                if (srcBillList == null || srcBillList.Count <= 0)
                                {
                                    jsonRet.Message = "受托入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }

                                inputMtrlList = inputMtrlList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }


                            // Under quantity control, the scanned base total may not exceed the
                            // remaining base total. For example, scanning 12 against lines with 7
                            // and 3 left (10) is rejected.
                            if (selBill.FISCONTROLQTY
                                   && inputMtrlList.Sum(o => o.FBASEQTY) > srcBillList.Sum(o => o.FBASEREMINANQTY))
                            {
                                jsonRet.Message = "受托入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描数量【" + inputMtrlList.Sum(o => o.FBASEQTY).ToString() + "】>可入库数量【" + srcBillList.Sum(o => o.FBASEREMINANQTY).ToString() + "】!";
                                return jsonRet;
                            }


                            // Collects extra lines split off a scanned line when its quantity
                            // spans several source lines.
                            List<BarCodeMsg<BD_BARCODERS5>> newList = new List<BarCodeMsg<BD_BARCODERS5>>();
                            foreach (var item in inputMtrlList)
                            {
                                // tempQty is the part of this scanned line not yet assigned to a
                                // source line. isScan is true until the first portion has been
                                // written back onto the scanned line itself.
                                decimal tempQty = item.FBASEQTY;
                                bool isScan = true;
                                for (int i = 0; i < srcBillList.Count; i++)
                                {
                                    // Stops walking source lines once the scanned quantity is
                                    // fully assigned.
                                    if (tempQty <= 0) { break; }


                                    decimal remainQty = srcBillList[i].FBASEREMINANQTY;
                                    // Empty source lines are skipped under quantity control.
                                    // Without control, they are skipped only if they are not the
                                    // last one, so the last line can absorb the excess.
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < srcBillList.Count - 1))
                                    {
                                        continue;
                                    }

                                    // The source line can take the rest: its remaining quantity is
                                    // reduced by tempQty. Because srcBillList is shared by all
                                    // scanned lines of the group, later lines see what is left.
                                    if (remainQty >= tempQty)
                                    {
                                        srcBillList[i].FBASEREMINANQTY = remainQty - tempQty;

                                        // The first portion reuses the scanned line, and FQTY is
                                        // recomputed from the base quantity by GetMaterQty2 with 6
                                        // as its last argument.
                                        if (isScan)
                                        {
                                            isScan = false;


                                            item.FBASEQTY = tempQty;
                                            item.FQTY = GetMaterQty2(context, item.FMATERIALID, item.FBASEUNITID, item.FUNITID, tempQty, 6);
                                            item.FSRCID = srcBillList[i].FSRCID;
                                            item.FSRCENTRYID = srcBillList[i].FSRCENTRYID;
                                            item.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                            item.FSRCBILLNO = srcBillList[i].FSRCBILLNO;

                                            item.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                            item.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                            item.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                            item.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;
                                        }
                                        else
                                        {
                                            // Later portions become copies of the scanned line
                                            // with FSECUNITQTY set to 0, so the secondary-unit
                                            // quantity stays only on the first portion.
                                            var tNewItem = item.CreateDeepCopy<BarCodeMsg<BD_BARCODERS5>>();
                                            tNewItem.FBASEQTY = tempQty;
                                            tNewItem.FSECUNITQTY = 0;
                                            tNewItem.FQTY = GetMaterQty2(context, item.FMATERIALID, item.FBASEUNITID, item.FUNITID, tempQty, 6);
                                            tNewItem.FSRCID = srcBillList[i].FSRCID;
                                            tNewItem.FSRCENTRYID = srcBillList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = srcBillList[i].FSRCBILLNO;

                                            tNewItem.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                            tNewItem.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                            tNewItem.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                            tNewItem.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;

                                            newList.Add(tNewItem);
                                        }
                                        // Setting tempQty to 0 makes the next iteration break out.
                                        tempQty = 0;
                                    }
                                    else
                                    {
                                        // This source line cannot take the whole rest, so it is
                                        // used up completely.
                                        srcBillList[i].FBASEREMINANQTY = 0;
                                        // On the last candidate line, the entire rest goes to that
                                        // line even beyond its remaining quantity. Example: one
                                        // line with 3 left and a scan of 5 (no quantity control)
                                        // gives a single portion of 5 linked to that line.
                                        if (i == srcBillList.Count - 1)
                                        {
                                            if (isScan)
                                            {
                                                isScan = false;


                                                item.FBASEQTY = tempQty;
                                                item.FQTY = GetMaterQty2(context, item.FMATERIALID, item.FBASEUNITID, item.FUNITID, tempQty, 6);
                                                item.FSRCID = srcBillList[i].FSRCID;
                                                item.FSRCENTRYID = srcBillList[i].FSRCENTRYID;
                                                item.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                                item.FSRCBILLNO = srcBillList[i].FSRCBILLNO;

                                                item.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                                item.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                                item.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                                item.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;
                                            }
                                            else
                                            {
                                                var tNewItem = item.CreateDeepCopy<BarCodeMsg<BD_BARCODERS5>>();
                                                tNewItem.FBASEQTY = tempQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, item.FMATERIALID, item.FBASEUNITID, item.FUNITID, tempQty, 6);
                                                tNewItem.FSRCID = srcBillList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = srcBillList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = srcBillList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                                tNewItem.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                                tNewItem.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;

                                                newList.Add(tNewItem);
                                            }


                                            tempQty = 0;
                                        }
                                        else
                                        {
                                            // On lines that are not the last, only remainQty is
                                            // assigned and the rest moves on. Example: scan 10
                                            // against lines with 4, 0 and 8 left under control
                                            // gives 4 on the scanned line, skips the empty line,
                                            // then a copy of 6, and leaves 2 on the third line.
                                            if (isScan)
                                            {
                                                isScan = false;

                                                // The scanned line is shrunk to this source line's
                                                // share. The remaining share goes into copies added
                                                // to newList.
                                                item.FBASEQTY = remainQty;
                                                item.FQTY = GetMaterQty2(context, item.FMATERIALID, item.FBASEUNITID, item.FUNITID, remainQty, 6);
                                                item.FSRCID = srcBillList[i].FSRCID;
                                                item.FSRCENTRYID = srcBillList[i].FSRCENTRYID;
                                                item.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                                item.FSRCBILLNO = srcBillList[i].FSRCBILLNO;

                                                item.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                                item.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                                item.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                                item.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;
                                            }
                                            else
                                            {
                                                var tNewItem = item.CreateDeepCopy<BarCodeMsg<BD_BARCODERS5>>();
                                                tNewItem.FBASEQTY = remainQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, item.FMATERIALID, item.FBASEUNITID, item.FUNITID, remainQty, 6);
                                                tNewItem.FSRCID = srcBillList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = srcBillList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = srcBillList[i].FSRCBILLNO;

                                                tNewItem.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                                tNewItem.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                                tNewItem.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;

                                                newList.Add(tNewItem);
                                            }

                                            // What is left moves on to the next source line in
                                            // entry-id order.
                                            tempQty = tempQty - remainQty;
                                        }
                                    }
                                }
                            }

                            // Split-off copies go in first, then the scanned lines themselves.
                            // Both carry source links and go to the same header.
                            materialList.AddRange(newList);
                            materialList.AddRange(inputMtrlList);
                        }

                        // This header stores the resolved company rather than request.orgID
                        // directly. The no-source headers take request.orgID as it is.
                        string newID = Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FCUSTID = sub.Key.FCUSTID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = FCOMPANYID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        });
                        dicEntry2.Add(newID, materialList);
                    }

                    #endregion

                    // entryID numbers FENTRYID within each table and header, and is reset before
                    // each table.
                    int entryID = 1;
                    var exeSqlList = new List<string>();
                    // Keyed by barcode text, so each barcode, and each box code, gets one status
                    // update even if it appears on several lines.
                    var updateBarcodeList = new Dictionary<string, TBarStatus>();

                    // The inventory calculation sees every received line. exeSqlList is passed by
                    // ref and is then executed in the same transaction as the inserts. A non-empty
                    // return aborts before anything is written.
                    var retMess = APPWmsCommonFunc.CalculateInventory<BD_BARCODERS5>(context, request.orgID, myInBillList, true, ref exeSqlList);
                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }

                    // For each header, entry summary rows are built first, so that FBODYID is set
                    // before the detail rows refer to it. The header row comes last, once its bill
                    // number is known.
                    foreach (var head in dicHead)
                    {
                        #region 第一步：构造表体

                        entryID = 1;
                        // First cannot fail here, because every dicHead key was added to dicEntry2
                        // together with its header.
                        var dicvalue = dicEntry2.First(p => p.Key.Equals(head.Key));
                        if (dicvalue.Value.Count > 0)
                        {
                            // Lines that agree on every field in this key collapse into one row of
                            // T_STK_OEMINSTOCKENTRY, with quantities summed. Lines split across
                            // different source lines stay separate, because source ids are part of
                            // the key.
                            var material = dicvalue.Value.GroupBy(o => new
                            {
                                o.FUSEFULDATE,
                                o.FSTOCKSTATUSID,
                                o.FKEEPERTYPEID,
                                o.FKEEPERID,
                                o.FOWNERTYPEID,
                                o.FOWNERID,
                                o.FID,
                                o.FCUSTID,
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
                                o.FSRCINFO.FOEMRECEIVEID,
                                o.FSRCINFO.FOEMRECEIVEBILLNO,
                                o.FSRCINFO.FOEMRECEIVEENTRYID,
                                o.FSRCINFO.FOEMRECEIVEDETAILID
                            });

                            foreach (var data in material)
                            {
                                // This id becomes the row's FDETAILID and is stamped as FBODYID on
                                // the matching detail lines below.
                                string materialDetailId = Guid.NewGuid().ToString();
                                // FMUSTQTY and FREALQTY both get the summed FQTY, and FBASEUNITQTY
                                // gets the base sum.
                                decimal pickQty = data.Sum(o => o.FQTY);
                                decimal pickBaseQty = data.Sum(o => o.FBASEQTY);
                                decimal secUnitQty = data.Sum(o => o.FSECUNITQTY);

                                #region 构造HEAD
                                // FKFDATE and FUSEFULDATE are added to both the column list and
                                // the values only when CheckDateTime.IsDate accepts them, so blank
                                // or unparsable dates are left out rather than inserted.
                                strSQL = @"INSERT INTO T_STK_OEMINSTOCKENTRY(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FSRCFORMID
        ,FSRCID
        ,FSRCBILLNO
        ,FSRCENTRYID
        ,FSRCDETAILID
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FMUSTQTY
        ,FREALQTY
        ,FBASEUNITQTY
        ,FSECUNITID
        ,FSECUNITQTY
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FSTOCKSTATUSID
" + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "")
  + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "") + @"         )
VALUES(
      '" + (Guid.NewGuid().ToString()) + @"',
      '" + (head.Key) + @"',
      " + (entryID++) + @",
      '" + (materialDetailId) + @"',
      '" + EscapeSqlLiteral(data.Key.FSRCFORMID) + @"',
      '" + EscapeSqlLiteral(data.Key.FSRCID) + @"',
      '" + EscapeSqlLiteral(data.Key.FSRCBILLNO) + @"',
      " + (data.Key.FSRCENTRYID) + @",
      '" + EscapeSqlLiteral(data.Key.FSRCDETAILID) + @"',
      '" + EscapeSqlLiteral(data.Key.FMATERIALID) + @"',
      '" + EscapeSqlLiteral(data.Key.FLOT) + @"',
      '" + EscapeSqlLiteral(data.Key.FAUXPROPID) + @"',
      '" + EscapeSqlLiteral(data.Key.FSTOCKID) + @"',
      '" + EscapeSqlLiteral(data.Key.FSTOCKLOCID) + @"',
      '" + EscapeSqlLiteral(data.Key.FUNITID) + @"',
      '" + EscapeSqlLiteral(data.Key.FBASEUNITID) + @"',
      " + (pickQty) + @",
      " + (pickQty) + @",
      " + (pickBaseQty) + @",
      '" + EscapeSqlLiteral(data.Key.FSECUNITID) + @"',
      " + (secUnitQty) + @",
      '" + EscapeSqlLiteral(data.Key.FKEEPERTYPEID) + @"',
      '" + EscapeSqlLiteral(data.Key.FKEEPERID) + @"',
      '" + EscapeSqlLiteral(data.Key.FOWNERTYPEID) + @"',
      '" + EscapeSqlLiteral(data.Key.FOWNERID) + @"',
      '" + EscapeSqlLiteral(data.Key.FSTOCKSTATUSID) + @"'
" + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? ", '" + EscapeSqlLiteral(data.Key.FKFDATE) + "'\r\n" : "")
  + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? ", '" + EscapeSqlLiteral(data.Key.FUSEFULDATE) + "'\r\n" : "") + @"       );
";
                                exeSqlList.Add(strSQL);
                                #endregion

                                #region 构造表体
                                // Links the detail lines to the summary row through FBODYID. The
                                // lines are matched on a subset of the grouping key, ending with
                                // FSRCDETAILID.
                                dicvalue.Value.Where(o => o.FCUSTID == data.Key.FCUSTID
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
                                                         && o.FSRCDETAILID == data.Key.FSRCDETAILID).ToList().ForEach(o =>
                                                             {
                                                                 o.FBODYID = materialDetailId;
                                                             });
                                #endregion
                            }
                        }
                        #endregion

                        #region 第二步：构造表体二

                        // One T_STK_OEMINSTOCKENTRY1 row is written per received line. It carries
                        // FBODYID, the barcode, the box barcode and a fixed FTYPEID of 2.
                        entryID = 1;
                        dicvalue.Value.ForEach(o =>
                        {
                            // Date columns follow the same IsDate rule as the entry table, and
                            // FBOXBARCODE is always written last.
                            strSQL = @"INSERT INTO T_STK_OEMINSTOCKENTRY1(
         UID
        ,FBODYID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FTYPEID
        ,FSRCFORMID
        ,FSRCID
        ,FSRCBILLNO
        ,FSRCENTRYID
        ,FSRCDETAILID
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FQTY
        ,FBASEUNITQTY
        ,FISBOX
        ,FBARCODE
        ,FSECUNITID
        ,FSECUNITQTY
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FBARTYPE
        ,FSTOCKSTATUSID
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "")
  + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "") + @"        ,FBOXBARCODE
         )
VALUES(
      '" + (Guid.NewGuid().ToString()) + @"',
      '" + EscapeSqlLiteral(o.FBODYID) + @"',
      '" + (head.Key) + @"',
      " + (entryID++) + @",
      '" + (Guid.NewGuid().ToString()) + @"',
           2,
      '" + EscapeSqlLiteral(o.FSRCFORMID) + @"',
      '" + EscapeSqlLiteral(o.FSRCID) + @"',
      '" + EscapeSqlLiteral(o.FSRCBILLNO) + @"',
      " + (o.FSRCENTRYID) + @",
      '" + EscapeSqlLiteral(o.FSRCDETAILID) + @"',
      '" + EscapeSqlLiteral(o.FMATERIALID) + @"',
      '" + EscapeSqlLiteral(o.FLOT) + @"',
      '" + EscapeSqlLiteral(o.FAUXPROPID) + @"',
      '" + EscapeSqlLiteral(o.FSTOCKID) + @"',
      '" + EscapeSqlLiteral(o.FSTOCKLOCID) + @"',
      '" + EscapeSqlLiteral(o.FUNITID) + @"',
      '" + EscapeSqlLiteral(o.FBASEUNITID) + @"',
      " + (o.FQTY) + @",
      " + (o.FBASEQTY) + @",
      " + (o.FISBOX) + @",
      '" + EscapeSqlLiteral(o.FBARCODE) + @"',
      '" + EscapeSqlLiteral(o.FSECUNITID) + @"',
      " + (o.FSECUNITQTY) + @",
      '" + EscapeSqlLiteral(o.FKEEPERTYPEID) + @"',
      '" + EscapeSqlLiteral(o.FKEEPERID) + @"',
      '" + EscapeSqlLiteral(o.FOWNERTYPEID) + @"',
      '" + EscapeSqlLiteral(o.FOWNERID) + @"',
      '" + EscapeSqlLiteral(o.FBARTYPE) + @"',
      '" + EscapeSqlLiteral(o.FSTOCKSTATUSID) + @"'
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? ", '" + EscapeSqlLiteral(o.FKFDATE) + "'\r\n" : "")
  + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? ", '" + EscapeSqlLiteral(o.FUSEFULDATE) + "'\r\n" : "") + @"     ,'" + EscapeSqlLiteral(o.FBOXBARCODE) + @"'
       );
";
                            exeSqlList.Add(strSQL);

                            #region 更改条码占用状态
                            // The first line that mentions a barcode decides its target warehouse,
                            // location and stock status in the status update.
                            if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                            {
                                updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                                {
                                    FSTOCKID = o.FSTOCKID,
                                    FSTOCKLOCID = o.FSTOCKLOCID,
                                    FISBOX = o.FISBOX == 1 ? true : false,
                                    FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                });
                            }
                            // For a box child, the parent box code is queued as well, with the
                            // child's warehouse data and FISBOX true.
                            if (o.FISBOX == 1)
                            {
                                if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                {
                                    updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus
                                    {
                                        FSTOCKID = o.FSTOCKID,
                                        FSTOCKLOCID = o.FSTOCKLOCID,
                                        FISBOX = o.FISBOX == 1 ? true : false,
                                        FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                    });
                                }
                            }
                            #endregion
                        });
                        #endregion

                        #region 第三步：构造表头
                        // The date is set before the bill-number call, so the row built by
                        // NewDataRow already carries it.
                        head.Value.FDATE = DateTime.Today;
                        // The generated FBILLNO is stored on the HEAD object. The sync task and
                        // the final message read it from there.
                        head.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(head.Value), request.TranType,
                                                            "T_STK_OEMINSTOCK",
                                                            "FBILLNO", null, null);
                        // The header is written with fixed FTYPEID 2 and FSTATUS 40. Creation and
                        // check time both use GETDATE(), and both user columns use the logged-in
                        // user.
                        strSQL = @"INSERT INTO T_STK_OEMINSTOCK(
         UID
        ,FINTERID
        ,FBILLTYPEID
        ,FBILLNO
        ,FDATE
        ,FTYPEID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FCUSTID
        ,FSTATUS
        ,C_YMD
        ,C_USER
        ,FCHECKDATE
        ,FCHECKERID
        ,FCOMPANYID
         )
VALUES(
      '" + (Guid.NewGuid().ToString().ToStringEx()) + @"',
      '" + (head.Key) + @"',
      '" + EscapeSqlLiteral(head.Value.FBILLTYPEID) + @"',
      '" + EscapeSqlLiteral(head.Value.FBILLNO) + @"',
      '" + (head.Value.FDATE.ToString()) + @"',
      2,
      '" + EscapeSqlLiteral(head.Value.FSRCFORMID) + @"',
      '" + EscapeSqlLiteral(head.Value.FSRCBILLNO) + @"',
      '" + EscapeSqlLiteral(head.Value.FCUSTID) + @"',
      40,
      GETDATE(),
      '" + EscapeSqlLiteral(LoginInfo.UserID) + @"',
      GETDATE(),
      '" + EscapeSqlLiteral(LoginInfo.UserID) + @"',
      '" + EscapeSqlLiteral(head.Value.FCOMPANYID) + @"'
       );
";
                        exeSqlList.Add(strSQL);
                        #endregion
                    }

                    // Barcode status updates follow all document inserts and run inside the same
                    // transaction.
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType.ToUpperEx(), updateBarcodeList));

                    #region 第四步：构造同步任务
                    //--1.插入ERP任务表
                    List<string> needNowSyn = new List<string>();
                    // Only headers whose source form allows ERP sync get a task row. Those that
                    // also need an immediate sync are remembered by header id for submitting after
                    // commit.
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType.ToUpperEx(), p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP)
                        {
                            needNowSyn.Add(p.Key);
                        }
                    });
                    #endregion

                    #region 执行事务
                    // Every collected statement runs in one transaction, so a failure in any
                    // insert or update rolls all of them back.
                    try
                    {
                        //开始事务
                        await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                        // The whole list is handed over at once, in the order it was built.
                        context.Database.SqlQuery(exeSqlList);
                        await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // After a rollback, the method returns Failure with the database error
                        // text, and no ERP submit is attempted.
                        await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }
                    #endregion

                    #region 立即同步
                    // The immediate submit runs only after a successful commit, so the receipts
                    // stay saved even if it fails.
                    if (needNowSyn.Count > 0)
                    {
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        // A failed or missing submit result still returns Success, because the
                        // receipt is committed. The sync error is added to the "data" text.
                        if (result == null || !result.ExecuteResult)
                        {
                            jsonRet.Status = RetStatus.Success;
                            jsonRet.Data.Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】受托加工材料入库成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }
                    #endregion

                    // The success message lists the new bill numbers joined with semicolons, in
                    // dicHead order.
                    jsonRet.Status = RetStatus.Success;
                    jsonRet.Data.Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】受托加工材料入库成功.");
                    return jsonRet;
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the transaction block, including those during validation
                // or SQL building, ends up here before anything is committed.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "受托加工材料入库异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal. A null value
        /// gives null, which adds nothing when concatenated into the statement.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            return value?.ToString().Replace("'", "''");
        }
    }
}
