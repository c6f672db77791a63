/*
 * Turns a request of scanned barcodes into outbound documents written to T_SUB_OUTSTKPICKMTL and
 * its two entry tables. SUBOutStkPickmtl expands box barcodes into their contents and checks each
 * scanned barcode against T_BD_BARCODERS. It then builds one header per source form, source bill
 * and FID, spreading the quantities of barcodes that have a source bill across that bill's rows.
 * Every change (inventory, detail rows, barcode rows, source quantities, barcode status, sync
 * tasks and headers) is collected as SQL text in one list and run in a single transaction. SqlText
 * quotes the values spliced into that SQL, and any failed check returns before anything is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public partial class SUBInStkPickmtlRepository : RepositoryBase<O3App.Domain.Interface.BaseEntity>, O3App.Domain.UnitOfWork.WMS.IRepositories.ISUBInStkPickmtlRepository
    {
        #region 委外退料单    
        /// <summary>
        /// Returns a RetMessage whose Status stays Failure with a Message on any early exit; on
        /// success Status is Success and Data["data"] holds the created bill numbers, plus an ERP
        /// sync error when the immediate submit fails after commit.
        /// </summary>
        public async Task<RetMessage> SUBOutStkPickmtl(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {
            // Starts from the request's bill type, but each GetBillType call below overwrites it
            // through its out parameter before a header uses it.
            string billTypeID = request.billTypeID;
            // Built as Failure up front so every early return only has to set Message; Data is
            // created here because the success paths add to it.
            var jsonRet = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                using APPServerContext context = new(LoginInfo.DBAias, LoginInfo.UserID);
                string strSQL = string.Empty;
                #region 待接收条码信息
                // barcodeEntry1 keeps the scanned barcodes as sent (boxes as boxes) for
                // validation; barcodeEntry2 holds the item-level rows (box contents or plain
                // barcodes) that become document lines.
                List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry1 = new();
                List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry2 = new();
                request.barcodeList.ForEach(o =>
                {
                    // Defaulting FSRCINFO here matters later: the source-update grouping reads
                    // FSRCINFO.FORDERDETAILID on every line.
                    o.FSRCINFO ??= new BD_BARCODERS2();
                    // For a box, only its FBOXINFO children go to barcodeEntry2, so the box
                    // barcode itself never becomes a document line.
                    if (o.FISBOX == 1)
                    {
                        if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                        {
                            o.FBOXINFO.ForEach(x =>
                            {
                                x.FSRCINFO ??= new BD_BARCODERS2();
                                // Children inherit the box's FID, supplier, department, customer,
                                // stock and location, so the box's grouping key and target
                                // location win over whatever the child carried.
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

                #region 条码效验
                // Only the scanned barcodes are validated here; box contents added to
                // barcodeEntry2 are not queried individually.
                foreach (var msg in barcodeEntry1)
                {
                    // The barcode is quoted by doubling single quotes, the same rule SqlText
                    // applies.
                    DataTable dtCusor = context.Database.SqlQuery($@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='{msg.FBARCODE?.Replace("'", "''")}'");
                    dtCusor.CaseSensitive = false;
                    // Exactly one T_BD_BARCODERS row must exist: zero rows or duplicates both stop
                    // the whole request.
                    if (dtCusor == null || dtCusor.Rows.Count <= 0)
                    {
                        jsonRet.Message = $"条码【{msg.FBARCODE}】信息未找到!";
                        return jsonRet;
                    }
                    else if (dtCusor.Rows.Count > 1)
                    {
                        jsonRet.Message = $"条码【{msg.FBARCODE}】信息存在多条记录!";
                        return jsonRet;
                    }
                    var selectDr = dtCusor.Rows[0];
                    if (TypeExtend.ToBoolean(selectDr["FDELETED"]))
                    {
                        jsonRet.Message = $"条码【{msg.FBARCODE}】已禁用!";
                        return jsonRet;
                    }
                    // Types below BarcodeType.Box get two extra checks (already packed into a box,
                    // stock status for this TranType); box barcodes skip them.
                    if (TypeExtend.ToInt(selectDr["FBARTYPE"]) < (int)BarcodeType.Box)
                    {
                        if (TypeExtend.ToBoolean(selectDr["FINBOX"]))
                        {
                            jsonRet.Message = $"条码【{msg.FBARCODE}】不符规则，原因:已入箱!";
                            return jsonRet;
                        }
                        // CheckBill.CheckBarCodeStatus returns an empty string when the status is
                        // acceptable, otherwise the message returned to the caller.
                        var errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, TypeExtend.ToInt(selectDr["FSTOCKSTATUS"]), msg.FBARCODE);
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            jsonRet.Message = errorMsg;
                            return jsonRet;
                        }
                    }
                }
                #endregion

                // dicHead and dicEntry2 share the same generated GUID keys: one header and its
                // list of lines per group, looked up together when SQL is built.
                Dictionary<string, HEAD> dicHead = new();
                Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new();

                #region 无来源单据
                // Groups the scanned barcodes (boxes, not their contents) that have no source
                // form; each distinct FSRCFORMID/FSRCBILLNO/FID combination becomes its own
                // header.
                var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(
                    o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID }).ToList();
                foreach (var sub in notSoureGroups)
                {
                    // Looks up the flow settings by the group's (blank) source form; FCANSYNERP
                    // and FCHECKERPSTOCK from it decide ERP sync for this header.
                    BOS_SELBILL selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == TypeExtend.ToStringEx(sub.Key.FSRCFORMID));
                    jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                    if (!string.IsNullOrEmpty(jsonRet.Message))
                        return jsonRet;
                    // The GUID serves as header FINTERID, as the dicHead/dicEntry2 key and later
                    // as the UID of the header row.
                    var newID = Guid.NewGuid().ToString();
                    // FDEPTID here stores the group's FID; the header insert writes it into
                    // FSUPPLYID.
                    dicHead.Add(newID, new()
                    {
                        FBILLTYPEID = billTypeID,
                        FINTERID = newID,
                        FDEPTID = sub.Key.FID,
                        FTRANTYPE = request.TranType,
                        FSRCFORMID = sub.Key.FSRCFORMID,
                        FSRCBILLNO = sub.Key.FSRCBILLNO,
                        FCOMPANYID = request.orgID,
                        FISSYNTOERP = selBill.FCANSYNERP,
                        FISNOWSYNERP = selBill.FCHECKERPSTOCK
                    });
                    var notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    // Lines are taken from barcodeEntry2, so a box in this group contributes its
                    // children that share the same keys.
                    notSourceEntry2.AddRange(barcodeEntry2.Where(o =>
                        TypeExtend.ToStringEx(o.FSRCFORMID) == TypeExtend.ToStringEx(sub.Key.FSRCFORMID) && TypeExtend.ToStringEx(o.FSRCBILLNO) == TypeExtend.ToStringEx(sub.Key.FSRCBILLNO) && o.FID == sub.Key.FID).ToList());
                    // Clears every source reference so these lines insert with empty source fields
                    // and are skipped by the source-quantity updates, whose filter drops empty
                    // FSRCFORMID.
                    notSourceEntry2.ForEach(o =>
                    {
                        o.FSRCFORMID = string.Empty;
                        o.FSRCID = string.Empty;
                        o.FSRCENTRYID = 0;
                        o.FSRCDETAILID = string.Empty;
                        o.FSRCBILLNO = string.Empty;
                    });
                    dicEntry2.Add(newID, notSourceEntry2);
                }

                // Takes a field-by-field snapshot of every line after the no-source clearing but
                // before any splitting. It feeds the inventory calculation and is deep-copied into
                // barList, so the allocation below never changes these quantities. FSRCINFO is
                // assigned by reference, not cloned.
                List<BarCodeMsg<BD_BARCODERS2>> myInBillList = barcodeEntry2.Select(o => new BarCodeMsg<BD_BARCODERS2>()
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
                    FSRCINFO = o.FSRCINFO,
                    FKEEPERID = o.FKEEPERID,
                    FKEEPERTYPEID = o.FKEEPERTYPEID,
                    FOWNERID = o.FOWNERID,
                    FOWNERTYPEID = o.FOWNERTYPEID
                }
               ).ToList();
                #endregion 无来源单据

                #region 有来源单据  

                // Unlike the no-source grouping, this groups the item-level lines, so box contents
                // with a source are matched to the source bill line by line.
                var havaSoureGroups =
                      barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(
                     o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID }
                 ).ToList();
                foreach (var sub in havaSoureGroups)
                {
                    // The source form is matched case-insensitively against the flow settings; a
                    // missing entry aborts the whole request.
                    BOS_SELBILL selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID.ToUpper() == (sub.Key.FSRCFORMID).ToUpperEx());
                    if (selBill == null)
                    {
                        jsonRet.Message = $"委外退货异常：源单【{sub.Key.FSRCBILLNO}】出入库流程单据信息未找到!";
                        return jsonRet;
                    }
                    // CheckBill.GetSoureBillData only yields the SQL text; an empty result means
                    // no query is set up for this source form and TranType.
                    string tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType, selBill.FSRCFORMID, sub.Key.FSRCBILLNO);
                    if (tempSQL.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = $"委外退货异常：源单【{sub.Key.FSRCBILLNO}】查询信息未设置!";
                        return jsonRet;
                    }
                    string FCOMPANYID = string.Empty;
                    // Each SOURCEBILLINFO row is one source line carrying its remaining returnable
                    // base quantity (FBASEREMINANQTY); the allocation below consumes it in place.
                    List<SOURCEBILLINFO> hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                    if (hisSourceBill == null || hisSourceBill.Count <= 0)
                    {
                        jsonRet.Message = $"委外退货异常：源单【{sub.Key.FSRCBILLNO}】中信息未找到!";
                        return jsonRet;
                    }
                    // Rejects the bill only when every line is used up; one line with quantity
                    // left lets the group through to the per-material checks.
                    if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                    {
                        jsonRet.Message = $"委外退货异常：源单【{sub.Key.FSRCBILLNO}】中可退货数量小于等于零!";
                        return jsonRet;
                    }
                    // An explicit orgID in the request takes precedence; otherwise the company of
                    // the first source line is used for the header.
                    if (request.orgID.IsNullOrEmpty())
                    {
                        FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                    }
                    else
                    {
                        FCOMPANYID = request.orgID;
                    }
                    // Unlike the no-source path, the source bill's own FBILLTYPEID is passed so
                    // the bill type can depend on it.
                    jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                    if (!string.IsNullOrEmpty(jsonRet.Message))
                        return jsonRet;

                    // First groups the lines by material, item number, lot, auxiliary property and
                    // FKFDATE to get the distinct combinations scanned.
                    var myBarcodeGroups = barcodeEntry2.Where(o =>
                          o.FSRCFORMID == sub.Key.FSRCFORMID &&
                          o.FSRCBILLNO == sub.Key.FSRCBILLNO &&
                          o.FID == sub.Key.FID).GroupBy(
                     o => new
                     {
                         o.FMATERIALID,
                         o.FITEMNUMBER,
                         o.FLOT,
                         o.FAUXPROPID,
                         o.FKFDATE
                     });
                    List<TargetGroup> myTargetGroups = new();
                    foreach (var bill in myBarcodeGroups)
                    {
                        myTargetGroups.Add(new()
                        {
                            FMATERIALID = bill.Key.FMATERIALID,
                            FITEMNUMBER = bill.Key.FITEMNUMBER,
                            FLOT = bill.Key.FLOT,
                            FAUXPROPID = bill.Key.FAUXPROPID,
                            FKFDATE = bill.Key.FKFDATE,
                        });
                    }
                    // Dimensions the flow does not check are blanked, so they stop splitting
                    // groups. Example: material M scanned in lots A and B gives two targets; with
                    // FISCHECKLOT off both become (M, "") and the regrouping below merges them
                    // into one.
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
                    // Regrouping after the blanking removes the duplicates it created, so each
                    // combination is matched against the source bill once.
                    var myBillGroups = myTargetGroups.GroupBy(
                    o => new
                    {
                        o.FMATERIALID,
                        o.FITEMNUMBER,
                        o.FLOT,
                        o.FAUXPROPID,
                        o.FKFDATE
                    });

                    List<BarCodeMsg<BD_BARCODERS2>> itemList = new();
                    foreach (var bill in myBillGroups)
                    {
                        // Source lines for this material in FSRCENTRYID order, which fixes the
                        // order quantities are taken from. These are the same objects as in
                        // hisSourceBill, so quantity consumed here stays consumed for later groups
                        // of the same bill.
                        List<SOURCEBILLINFO> hisList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();
                        // Deep copies of the snapshot lines for this group and material. Editing
                        // them during allocation leaves myInBillList unchanged, and the copies are
                        // what gets written as lines.
                        var barList = myInBillList.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FID == sub.Key.FID && o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy();
                        if (selBill.FISCHECKLOT)
                        {
                            // Lot is matched exactly; no matching source line for the scanned lot
                            // aborts the request.
                            hisList = hisList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            if (hisList == null || hisList.Count <= 0)
                            {
                                jsonRet.Message = $"委外退货异常：源单【{sub.Key.FSRCBILLNO}】中物料【{bill.Key.FITEMNUMBER}】，批次【{bill.Key.FLOT}】信息未找到!";
                                return jsonRet;
                            }
                            barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                        }
                        if (selBill.FISCHECKAUX)
                        {
                            // A source line with an empty auxiliary property accepts any scanned
                            // value; one with a value must match exactly.
                            hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                            if (hisList == null || hisList.Count <= 0)
                            {
                                jsonRet.Message = $"委外退货异常：源单【{sub.Key.FSRCBILLNO}】中物料【{bill.Key.FITEMNUMBER}】，辅助属性【{bill.Key.FAUXPROPID}】信息未找到!";
                                return jsonRet;
                            }
                            barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                        }
                        if (selBill.FISCHECKKFDATE)
                        {
                            // Source lines with FKFPERIOD 0 (no shelf-life tracking) accept any
                            // date. The rest need a non-empty FKFDATE that
                            // CheckDateTime.CompareTime reports equal to the scanned one.
                            hisList = hisList.Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && CheckDateTime.CompareTime(o.FKFDATE, bill.Key.FKFDATE) == 0)).ToList();
                            if (hisList == null || hisList.Count <= 0)
                            {
                                jsonRet.Message = $"委外退货异常：源单【{sub.Key.FSRCBILLNO}】中物料【{bill.Key.FITEMNUMBER}】，保质日期【{bill.Key.FKFDATE}】信息未找到!";
                                return jsonRet;
                            }
                            barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                        }
                        if (selBill.FISCONTROLQTY)
                        {
                            // With quantity control on, the total scanned base quantity for this
                            // combination may not exceed what the remaining source lines still
                            // allow. Example: scanned 12 against remaining 5 + 6 = 11 fails.
                            if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                            {
                                jsonRet.Message = $"委外退货异常：源单【{sub.Key.FSRCBILLNO}】中物料【{bill.Key.FITEMNUMBER}】，扫描数量【{barList.Sum(o => o.FBASEQTY)}】>可退货数量【{hisList.Sum(o => o.FBASEREMINANQTY)}】!";
                                return jsonRet;
                            }
                        }
                        // newList collects the extra copies created when one barcode spans several
                        // source lines; the barcode itself keeps the first portion.
                        List<BarCodeMsg<BD_BARCODERS2>> newList = new();
                        foreach (var myItem in barList)
                        {
                            // tempQty is the part of this barcode's base quantity still
                            // unassigned; the loop stops once it reaches zero or the source lines
                            // run out.
                            decimal tempQty = myItem.FBASEQTY;
                            // isScan is true until the barcode itself has taken a portion; any
                            // later portion goes to a deep copy instead.
                            bool isScan = true;
                            for (int i = 0; i < hisList.Count && tempQty > 0; i++)
                            {
                                decimal remainQty = hisList[i].FBASEREMINANQTY;
                                #region 剩余可退货数量小于等于零，启用源单控制或不是最后一行时跳过
                                // Used-up lines are skipped, except the last line when quantity
                                // control is off; that line then absorbs whatever remains even
                                // past its balance.
                                if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < hisList.Count - 1))
                                {
                                    continue;
                                }
                                #endregion
                                // This line covers the rest: its balance drops by tempQty and the
                                // remaining quantity is linked to this source line.
                                if (remainQty >= tempQty)
                                {
                                    hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                    if (isScan)
                                    {
                                        isScan = false;
                                        myItem.FBASEQTY = tempQty;
                                        // FQTY is recomputed from the assigned base quantity via
                                        // GetMaterQty2 with the base unit and unit, so both
                                        // quantities match the split.
                                        myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
                                        myItem.FSRCID = hisList[i].FSRCID;
                                        myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                        myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                        myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                    }
                                    else
                                    {
                                        // A later portion becomes a separate line, a deep copy
                                        // carrying the portion's quantity and this source line's
                                        // references.
                                        BarCodeMsg<BD_BARCODERS2> tNewItem = myItem.CreateDeepCopy();
                                        tNewItem.FBASEQTY = tempQty;
                                        tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty, 6);
                                        tNewItem.FSRCID = hisList[i].FSRCID;
                                        tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                        tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                        tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                        newList.Add(tNewItem);
                                    }
                                    tempQty = 0;
                                }
                                else
                                {
                                    // The line cannot cover the rest, so its whole balance is
                                    // taken.
                                    hisList[i].FBASEREMINANQTY = 0;
                                    // On the last line, the full remainder is assigned anyway,
                                    // even beyond the balance. This only happens when
                                    // FISCONTROLQTY is off, since the earlier sum check stops an
                                    // over-scan when it is on.
                                    if (i == hisList.Count - 1)
                                    {
                                        if (isScan)
                                        {
                                            isScan = false;
                                            myItem.FBASEQTY = tempQty;
                                            myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
                                            myItem.FSRCID = hisList[i].FSRCID;
                                            myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                        }
                                        else
                                        {
                                            BarCodeMsg<BD_BARCODERS2> tNewItem = myItem.CreateDeepCopy();
                                            tNewItem.FBASEQTY = tempQty;
                                            tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty, 6);
                                            tNewItem.FSRCID = hisList[i].FSRCID;
                                            tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            newList.Add(tNewItem);
                                        }
                                        tempQty = 0;
                                    }
                                    else
                                    {
                                        if (isScan)
                                        {
                                            isScan = false;
                                            myItem.FBASEQTY = remainQty;
                                            myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, remainQty, 6);
                                            myItem.FSRCID = hisList[i].FSRCID;
                                            myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                        }
                                        else
                                        {
                                            BarCodeMsg<BD_BARCODERS2> tNewItem = myItem.CreateDeepCopy();
                                            tNewItem.FBASEQTY = remainQty;
                                            tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, remainQty, 6);
                                            tNewItem.FSRCID = hisList[i].FSRCID;
                                            tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            newList.Add(tNewItem);
                                        }
                                        // The remainder carries into the next source line.
                                        tempQty -= remainQty;
                                    }
                                }
                            }
                        }
                        // Split copies first, then the barcodes themselves (now holding their
                        // first portion); together their base quantities add back up to the
                        // scanned totals.
                        itemList.AddRange(newList);
                        itemList.AddRange(barList);
                    }
                    // Same header structure as the no-source path, but the company comes from
                    // FCOMPANYID resolved above and the lines are the allocated itemList.
                    string newID = Guid.NewGuid().ToString();
                    dicHead.Add(newID, new()
                    {
                        FBILLTYPEID = billTypeID,
                        FINTERID = newID,
                        FDEPTID = sub.Key.FID,
                        FTRANTYPE = request.TranType,
                        FSRCFORMID = sub.Key.FSRCFORMID,
                        FSRCBILLNO = sub.Key.FSRCBILLNO,
                        FCOMPANYID = FCOMPANYID,
                        FISSYNTOERP = selBill.FCANSYNERP,
                        FISNOWSYNERP = selBill.FCHECKERPSTOCK
                    });
                    dicEntry2.Add(newID, itemList);
                }

                #endregion

                #endregion

                #region 执行事务
                // Restarted per header below, so entry numbers count 1, 2, 3… inside each
                // document.
                int entryID = 1;
                List<string> exeSqlList = new();
                // Keyed by barcode so each barcode (and each parent box) gets one status update,
                // even when a barcode was split into several lines.
                Dictionary<string, TBarStatus> updateBarcodeList = new();
                // The inventory change is computed from the unsplit snapshot with every group's
                // lines together. Its SQL goes into exeSqlList first; a returned message aborts
                // before any SQL is run.
                var retMess = APPWmsCommonFunc.CalculateInventory(context, request.orgID, myInBillList, false, ref exeSqlList);
                if (!retMess.IsNullOrWhiteSpace())
                {
                    jsonRet.Message = retMess;
                    return jsonRet;
                }
                foreach (var sub in dicHead)
                {
                    // dicEntry2 always has an entry for each dicHead key because both were added
                    // together under the same GUID.
                    var dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));

                    #region 更新子表信息
                    if (dicvalue.Value.Count != 0)
                    {
                        // Lines that agree on every listed field (dates, status, owner, keeper,
                        // units, lot, location and full source reference) merge into one detail
                        // row whose quantities are summed.
                        var material = dicvalue.Value.GroupBy(
                                      o => new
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
                                          o.FSRCDETAILID
                                      });
                        entryID = 1;
                        #region 更新子表信息
                        foreach (var data in material)
                        {
                            decimal outQty = data.Sum(o => o.FQTY);
                            decimal outBaseQty = data.Sum(o => o.FBASEQTY);
                            decimal outSecQty = data.Sum(o => o.FSECUNITQTY);
                            // This id is written as the detail row's FDETAILID and copied into
                            // each member line's FBODYID, linking barcode rows to their detail
                            // row.
                            string materialDetailId = Guid.NewGuid().ToString();
                            // FKFDATE and FUSEFULDATE are added to both the column list and the
                            // value list under the same IsDate test, which keeps columns and
                            // values aligned; a non-date value leaves the column out.
                            strSQL = $@"INSERT INTO T_SUB_OUTSTKPICKMTLENTRY(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FSRCID
        ,FSRCFORMID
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
        ,FREALQTY
        ,FBASEUNITQTY
        ,FSECUNITID
        ,FSECUNITQTY
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FSTOCKSTATUSID
{(CheckDateTime.IsDate(TypeExtend.ToStringEx(data.Key.FKFDATE)) == true ? $"   ,FKFDATE{Environment.NewLine}" : "")}
{(CheckDateTime.IsDate(TypeExtend.ToStringEx(data.Key.FUSEFULDATE)) == true ? $"   ,FUSEFULDATE{Environment.NewLine}" : "")}
         )
VALUES(
      '{Guid.NewGuid().ToString()}',
      '{sub.Key}',
      {entryID++.ToString()},
      '{materialDetailId}',
      '{SqlText(data.Key.FSRCID)}',
      '{SqlText(data.Key.FSRCFORMID)}',
      '{SqlText(data.Key.FSRCBILLNO)}',
      {data.Key.FSRCENTRYID.ToString()},
      '{SqlText(data.Key.FSRCDETAILID)}',
      '{SqlText(data.Key.FMATERIALID)}',
      '{SqlText(data.Key.FLOT)}',
      '{SqlText(data.Key.FAUXPROPID)}',
      '{SqlText(data.Key.FSTOCKID)}',
      '{SqlText(data.Key.FSTOCKLOCID)}',
      '{SqlText(data.Key.FUNITID)}',
      '{SqlText(data.Key.FBASEUNITID)}',
      {outQty.ToString()},
      {outBaseQty.ToString()},
      '{SqlText(data.Key.FSECUNITID)}',
      {outSecQty.ToString()},
      '{SqlText(data.Key.FKEEPERTYPEID)}',
      '{SqlText(data.Key.FKEEPERID)}',
      '{SqlText(data.Key.FOWNERTYPEID)}',
      '{SqlText(data.Key.FOWNERID)}',
      '{SqlText(data.Key.FSTOCKSTATUSID)}'
{(CheckDateTime.IsDate(TypeExtend.ToStringEx(data.Key.FKFDATE)) == true ? $", '{SqlText(data.Key.FKFDATE)}'{Environment.NewLine}" : "")}
{(CheckDateTime.IsDate(TypeExtend.ToStringEx(data.Key.FUSEFULDATE)) == true ? $", '{SqlText(data.Key.FUSEFULDATE)}'{Environment.NewLine}" : "")}
       );
";
                            exeSqlList.Add(strSQL);
                            #endregion

                            #region 更新条码明细
                            // data.Contains already limits this to the group's own lines; the
                            // field checks only restate its key.
                            var myBarList = dicvalue.Value.Where(o => data.Contains(o) && o.FID == data.Key.FID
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
                                                              && o.FSRCDETAILID == data.Key.FSRCDETAILID);
                            // FBODYID must be set here before the barcode-row inserts below, which
                            // write it out.
                            myBarList.ForEach(o =>
                            {
                                o.FBODYID = materialDetailId;
                            });
                            #endregion
                        }
                        #endregion

                        #region 源单更新
                        // Only lines still tied to a source form are counted; the literal text
                        // "null" is treated like an empty form id.
                        var billGroup = dicvalue.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty()).GroupBy(
                                o => new { o.FSRCFORMID, o.FSRCDETAILID, o.FSRCINFO.FORDERDETAILID });
                        foreach (var srcItem in billGroup)
                        {
                            decimal outQty = srcItem.Sum(o => o.FQTY);
                            decimal outBaseQty = srcItem.Sum(o => o.FBASEQTY);
                            // The form id is compared in upper case; forms not listed here get no
                            // source-quantity update.
                            switch (srcItem.Key.FSRCFORMID.ToUpper())
                            {
                                #region 采购退料申请单
                                case "PUR_MOBPURRETURN":
                                    // For this form both the request line (by FSRCDETAILID) and
                                    // its order line (by FORDERDETAILID) have their counters
                                    // increased.
                                    strSQL = $@"UPDATE T_PUR_MRAPPENTRY SET FMRBQTY=FMRBQTY+{outQty},FMRBBASEQTY=FMRBBASEQTY+{outBaseQty}
                                                        WHERE FDETAILID='{SqlText(srcItem.Key.FSRCDETAILID)}'; ";
                                    exeSqlList.Add(strSQL);
                                    strSQL = $@"UPDATE T_PUR_POORDERENTRY SET FINSTOCKQTY=FINSTOCKQTY+{outQty},FINSTOCKBASEQTY=FINSTOCKBASEQTY+{outBaseQty}
                                                        WHERE FDETAILID='{SqlText(srcItem.Key.FORDERDETAILID)}'; ";
                                    exeSqlList.Add(strSQL);
                                    break;
                                #endregion

                                #region 委外退料申请单	
                                // This empty case label falls through to the next one, so both
                                // forms run the same T_PUR_POORDERENTRY update.
                                case "SUB_INSTKPICKMTL":
                                #endregion

                                #region 采购订单
                                case "PUR_PURCHASEORDER":
                                    strSQL = $@"UPDATE T_PUR_POORDERENTRY SET FINSTOCKQTY=FINSTOCKQTY+{outQty},FINSTOCKBASEQTY=FINSTOCKBASEQTY+{outBaseQty}
                                                        WHERE FDETAILID='{SqlText(srcItem.Key.FORDERDETAILID)}'; ";
                                    exeSqlList.Add(strSQL);
                                    break;
                                    #endregion
                            }
                        }
                        #endregion
                    }
                    #endregion

                    #region 更新条码信息ENTRY1 
                    // Barcode rows are numbered per header independently of the detail rows above.
                    entryID = 1;

                    dicvalue.Value.ForEach(o =>
                    {
                        // One row per line, split copies included, so a barcode spread over two
                        // source lines appears twice. FTYPEID is always 2 here, and the optional
                        // date columns follow the same IsDate rule as the detail rows.
                        strSQL = $@"INSERT INTO T_SUB_OUTSTKPICKMTLENTRY1(
         UID
        ,FBODYID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FTYPEID
        ,FSRCID
        ,FSRCFORMID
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
        ,FBOXBARCODE
        ,FSTOCKSTATUSID
{(CheckDateTime.IsDate(TypeExtend.ToStringEx(o.FKFDATE)) == true ? $"   ,FKFDATE{Environment.NewLine}" : "")}
{(CheckDateTime.IsDate(TypeExtend.ToStringEx(o.FUSEFULDATE)) == true ? $"   ,FUSEFULDATE{Environment.NewLine}" : "")}
         )
VALUES(
      '{Guid.NewGuid().ToString()}',
      '{SqlText(o.FBODYID)}',
      '{sub.Key}',
      {entryID++.ToString()},
      '{Guid.NewGuid().ToString()}',
      2,
      '{SqlText(o.FSRCID)}',
      '{SqlText(o.FSRCFORMID)}',
      '{SqlText(o.FSRCBILLNO)}',
      {o.FSRCENTRYID.ToString()},
      '{SqlText(o.FSRCDETAILID)}',
      '{SqlText(o.FMATERIALID)}',
      '{SqlText(o.FLOT)}',
      '{SqlText(o.FAUXPROPID)}',
      '{SqlText(o.FSTOCKID)}',
      '{SqlText(o.FSTOCKLOCID)}',
      '{SqlText(o.FUNITID)}',
      '{SqlText(o.FBASEUNITID)}',
      {o.FQTY.ToString()},
      {o.FBASEQTY.ToString()},
      {o.FISBOX.ToString()},
      '{SqlText(o.FBARCODE)}',
      '{SqlText(o.FSECUNITID)}',
      {o.FSECUNITQTY.ToString()},
      '{SqlText(o.FKEEPERTYPEID)}',
      '{SqlText(o.FKEEPERID)}',
      '{SqlText(o.FOWNERTYPEID)}',
      '{SqlText(o.FOWNERID)}',
      '{SqlText(o.FBARTYPE.ToString())}',
      '{SqlText(o.FBOXBARCODE)}',
      '{SqlText(o.FSTOCKSTATUSID)}'
{(CheckDateTime.IsDate(TypeExtend.ToStringEx(o.FKFDATE)) == true ? $", '{SqlText(o.FKFDATE)}'{Environment.NewLine}" : "")}
{(CheckDateTime.IsDate(TypeExtend.ToStringEx(o.FUSEFULDATE)) == true ? $", '{SqlText(o.FUSEFULDATE)}'{Environment.NewLine}" : "")}
       );
";
                        exeSqlList.Add(strSQL);
                        #region 条码状态更新
                        // The first line seen for a barcode decides its stock, location and
                        // status; later split rows of the same barcode are ignored here.
                        if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                        {
                            updateBarcodeList.Add(o.FBARCODE, new()
                            {
                                FSTOCKID = o.FSTOCKID,
                                FSTOCKLOCID = o.FSTOCKLOCID,
                                FISBOX = o.FISBOX == 1 ? true : false,
                                FSTOCKSTATUSID = o.FSTOCKSTATUSID
                            });
                        }
                        // A line taken from a box also records the parent box barcode, so the
                        // box's status is updated along with its contents.
                        if (o.FISBOX == 1)
                        {
                            if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                            {
                                updateBarcodeList.Add(o.FBOXBARCODE, new()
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

                    #region 更新头部信息

                    // The date must be set before CheckBill.NewDataRow, since CreateBilllNO builds
                    // the number from that row.
                    sub.Value.FDATE = DateTime.Today;
                    sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_SUB_INSTKPICKMTL", "FBILLNO", null, null);

                    // The header row uses the GUID key as both UID and FINTERID, records the
                    // current user as creator and checker, and writes the group's FID from FDEPTID
                    // into FSUPPLYID.
                    strSQL = $@"INSERT INTO T_SUB_OUTSTKPICKMTL(
         UID
        ,FINTERID
        ,FBILLTYPEID
        ,FBILLNO
        ,FDATE
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSUPPLYID
        ,FSTATUS
        ,C_YMD
        ,C_USER
        ,FCHECKDATE
        ,FCHECKERID
        ,FCOMPANYID
         )
VALUES(
      '{sub.Key}',
      '{sub.Key}',
      '{SqlText(sub.Value.FBILLTYPEID)}',
      '{SqlText(sub.Value.FBILLNO)}',
      '{sub.Value.FDATE.ToString()}',
      '{SqlText(sub.Value.FSRCFORMID)}',
      '{SqlText(sub.Value.FSRCBILLNO)}',
      '{SqlText(sub.Value.FDEPTID)}',
      40,
      GETDATE(),
      '{SqlText(LoginInfo.UserID)}',
      GETDATE(),
      '{SqlText(LoginInfo.UserID)}',
      '{SqlText(sub.Value.FCOMPANYID)}'
       );
";
                    // Header inserts come after their lines in exeSqlList; all of them run in the
                    // same batch below.
                    exeSqlList.Add(strSQL);
                    #endregion

                }
                #region 更新条码状态
                // Status updates for every barcode across all headers are built in one call from
                // the collected dictionary.
                exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                #endregion

                #region 是否同步ERP
                List<string> needNowSyn = new();
                // Every header flagged for sync gets a sync-task statement in the same
                // transaction; those also flagged FISNOWSYNERP are listed for immediate submit
                // after commit.
                dicHead.Where(o => o.Value.FISSYNTOERP).ToList().ForEach(p =>
                {
                    exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                    if (p.Value.FISNOWSYNERP)
                    {
                        needNowSyn.Add(p.Key);
                    }
                });

                #endregion

                #region 执行事务操作

                // Everything collected above runs in one transaction, so any failing statement
                // rolls back inventory, documents, source counters and barcode status together.
                try
                {
                    //执行SQL
                    await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                    context.Database.SqlQuery(exeSqlList);
                    await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                    jsonRet.Message = "执行事务操作异常," + ex.Message;
                    return jsonRet;
                }

                // The submit happens only after the commit, so a sync failure cannot undo the
                // saved documents.
                if (needNowSyn.Count > 0)
                {
                    var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                    if (result == null || !result.ExecuteResult)
                    {
                        // A failed immediate sync still reports Success, because the documents are
                        // already committed; the sync error goes into the message.
                        jsonRet.Status = RetStatus.Success;
                        jsonRet.Data.Add("data", $"WMS单号【{string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList())}】委外退货成功,同步ERP失败：{result?.Message}");
                        return jsonRet;
                    }
                    else
                    {
                        jsonRet.Status = RetStatus.Success;
                        jsonRet.Data.Add("data", $"单号【{string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList())}】委外退货成功.");
                        return await Task.Run(() => jsonRet);
                    }
                }
                else
                {
                    jsonRet.Status = RetStatus.Success;
                    jsonRet.Data.Add("data", $"单号【{string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList())}】委外退货成功.");
                    return await Task.Run(() => jsonRet);
                }
                #endregion

            }
            catch (Exception ex)
            {
                // Catches errors from validation, allocation and SQL building (the transaction has
                // its own handler) and reports them as Failure.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "委外入库异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Converts any value to text and doubles its single quotes for use inside quoted SQL
        /// literals; Convert.ToString turns null into an empty string, so null fields are written
        /// as ''.
        /// </summary>
        private static string SqlText(object value)
        {
            return Convert.ToString(value)?.Replace("'", "''");
        }

        #endregion

    }
}
