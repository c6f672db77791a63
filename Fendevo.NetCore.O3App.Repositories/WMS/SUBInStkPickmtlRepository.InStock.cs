/*
 * Turns one batch of scanned barcodes into outsourcing receipt documents and commits them,
 * together with source-line, barcode-status and sync-task updates, in a single database
 * transaction. Box barcodes are first expanded into their contents, and every scanned barcode is
 * checked against T_BD_BARCODERS. The leaf rows are then split into documents with no source and
 * documents per source bill, and scanned base quantities are spread across the source lines in
 * line order. dicHead and dicEntry2 share one new GUID key per document, and every statement is
 * queued in exeSqlList until the transaction runs. Documents flagged for immediate sync are
 * submitted to ERP only after the commit.
 */
using Microsoft.EntityFrameworkCore;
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
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// 描述：委外入库单
    /// </summary>
    public partial class SUBInStkPickmtlRepository : RepositoryBase<BaseEntity>, ISUBInStkPickmtlRepository
    {
        /// <summary>
        /// 扫描生成入库单
        /// </summary>
        /// <param name="request"></param>
        /// <param name="selBillList">单据类型规则</param>
        /// <returns></returns>
        public async Task<RetMessage> SUBInStkPickmtl(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {
            // Only a starting value. GetBillType overwrites it through its out parameter for every
            // document group, so each header takes the type of its own group.
            string billTypeID = request.billTypeID;
            // The result starts as Failure with an empty Data dictionary. Every early return sets
            // only Message, and Data receives its "data" entry only on the success paths at the
            // end.
            RetMessage jsonRet = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };

            try
            {
                // All lookups, bill-number creation and the final transaction use this one
                // context, which is opened with the logged-in database alias and user.
                using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string strSQL = string.Empty;
                    #region 处理数据

                    // barcodeEntry0 keeps the barcodes exactly as scanned, with boxes kept as
                    // boxes, for validation. barcodeEntry2 holds leaf rows, where a box is
                    // replaced by its contents, and it drives allocation and the entry inserts.
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry0 = new List<BarCodeMsg<BD_BARCODERS2>>(); //原始数据
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();

                    request.barcodeList.ForEach(o =>
                    {
                        // A missing FSRCINFO is replaced with an empty object, so the copies built
                        // at 179 never carry a null FSRCINFO.
                        if (o.FSRCINFO == null)
                        {
                            o.FSRCINFO = new BD_BARCODERS2();
                        }
                        // Each inner item of a box inherits the box's FID, supplier, department,
                        // customer, stock and location, overwriting its own values, and is flagged
                        // as a box item. For example, a box B holding items X and Y adds X and Y
                        // to barcodeEntry2 and adds B to barcodeEntry0.
                        if (o.FISBOX == 1)
                        {
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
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
                                });
                            }
                            // For a box, only its contents reach barcodeEntry2 and the box row
                            // itself does not. Because of this, entry rows and allocation always
                            // work on item-level quantities.
                            barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            barcodeEntry2.Add(o);
                        }
                        barcodeEntry0.Add(o);
                    });

                    //进行条码校验
                    foreach (var sub in barcodeEntry0)
                    {
                        // Reads the master row of each scanned barcode. Single quotes in the
                        // barcode are doubled so the value stays inside the SQL literal.
                        DataTable dtCusor = context.Database.SqlQuery(@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='" + sub.FBARCODE?.Replace("'", "''") + "'");//查询资料
                        // Makes string comparisons inside this DataTable case-insensitive.
                        dtCusor.CaseSensitive = false;
                        // No row, or more than one row, stops the whole request. Nothing has been
                        // queued or executed at this point, so nothing is written.
                        if (!(dtCusor != null && dtCusor.Rows.Count > 0))
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                            return jsonRet;
                        }
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                            return jsonRet;
                        }
                        DataRow selectDr = dtCusor.Rows[0];
                        // A barcode whose FDELETED value converts to true is rejected as disabled.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE);
                            return jsonRet;
                        }
                        // Only barcodes whose type value is below BarcodeType.Box get the in-box
                        // and stock-status checks. Box barcodes pass after the delete check alone.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            // An item barcode already packed into a box is rejected when scanned
                            // on its own.
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // CheckBarCodeStatus judges the stored stock status against the
                            // transaction type. A non-empty string is the error text, which is
                            // returned as it stands.
                            string errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE);
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }

                    #endregion 处理数据

                    // Both dictionaries use the same GUID key, which also becomes the document's
                    // FINTERID and UID. The loop at 491 relies on each header key having an entry
                    // list in dicEntry2.
                    Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>(); //主键，表头
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>(); //主键，表体

                    #region 【无源单信息】

                    // Groups the top-level scans that have no source form by form, bill number and
                    // FID, and each group becomes one document without a source. Because this
                    // reads request.barcodeList, a box is grouped by its own fields.
                    var notSourceBills = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace())
                        .GroupBy(o => new { FSRCFORMID = o.FSRCFORMID, FSRCBILLNO = o.FSRCBILLNO, FID = o.FID }).ToList();//满足条件的所有单据

                    #region 检查源单

                    foreach (var sub in notSourceBills)
                    {
                        // Looks up the rule for these groups by their source form id, which is
                        // blank here.
                        BOS_SELBILL selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        // GetBillType returns an error message, or an empty string on success, and
                        // sets billTypeID through its out parameter.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }

                        string newID = Guid.NewGuid().ToString();

                        dicHead.Add(newID, new HEAD()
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

                        List<BarCodeMsg<BD_BARCODERS2>> notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // Picks this group's leaf rows by comparing form, bill number and FID,
                        // with the strings compared through ToStringEx.
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx() && o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx() && o.FID == sub.Key.FID).ToList());
                        // The source-link fields are cleared so these rows are inserted without a
                        // source. Because FSRCFORMID is empty, they are also skipped by the
                        // source-quantity update at 589.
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

                    #endregion 检查源单

                    #endregion 【无源单信息】

                    #region 源单信息

                    // A field-by-field copy of every leaf row, made before allocation changes
                    // anything. It omits FSRCID, FSRCENTRYID, FSRCDETAILID and FBODYID, so
                    // allocation starts with those unset. It is also the list passed to
                    // CalculateInventory at 484.
                    List<BarCodeMsg<BD_BARCODERS2>> myInBillList = barcodeEntry2.Select(o =>
                    {
                        BarCodeMsg<BD_BARCODERS2> inItem = new BarCodeMsg<BD_BARCODERS2>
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
                        return inItem;
                    }).ToList();

                    // Groups the leaf rows that do have a source form by form, bill number and
                    // FID. Each group becomes one document tied to that source bill.
                    var havaSourceBills = barcodeEntry2.Where(o => !string.IsNullOrWhiteSpace(o.FSRCFORMID)).GroupBy(o => new { FSRCFORMID = o.FSRCFORMID, FSRCBILLNO = o.FSRCBILLNO, FID = o.FID }).ToList();
                    foreach (var sub in havaSourceBills)
                    {
                        // The rule for the source form is matched case-insensitively. Without a
                        // rule, the request stops.
                        BOS_SELBILL selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID.ToUpper() == sub.Key.FSRCFORMID.ToUpperEx());
                        if (selBill == null)
                        {
                            jsonRet.Message = $"委外入库异常：源单【{sub.Key.FSRCBILLNO}】出入库流程单据信息未找到!";
                            return jsonRet;
                        }

                        // CheckBill.GetSoureBillData supplies the SQL text that reads the source
                        // bill's lines. An empty result means no query is configured for this
                        // form.
                        string tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType, selBill.FSRCFORMID, sub.Key.FSRCBILLNO, 0);
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = $"委外入库异常：源单【{sub.Key.FSRCBILLNO}】查询信息未设置!";
                            return jsonRet;
                        }

                        string FCOMPANYID = String.Empty;
                        // Each returned line carries FBASEREMINANQTY, the base quantity still open
                        // for receipt. The request stops if no lines come back or if no line has a
                        // positive remaining quantity.
                        var hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        if (hisSourceBill == null || hisSourceBill.Count == 0)
                        {
                            jsonRet.Message = $"委外入库异常：源单【{sub.Key.FSRCBILLNO}】中信息未找到!";
                            return jsonRet;
                        }
                        if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            jsonRet.Message = $"委外入库异常：源单【{sub.Key.FSRCBILLNO}】中可入库数量小于等于零!";
                            return jsonRet;
                        }
                        // The header company is taken from request.orgID. When that is empty, it
                        // falls back to the company on the first source line.
                        if (request.orgID.IsNullOrEmpty())
                        {
                            FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                        }
                        else
                        {
                            FCOMPANYID = request.orgID;
                        }

                        // The bill type is resolved from the source form and the source bill's own
                        // FBILLTYPEID.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }

                        #region 检查单据

                        // Groups this document's leaf rows by material, item number, lot,
                        // auxiliary property and FKFDATE.
                        var myBarcodeGroups =
                          barcodeEntry2.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FID == sub.Key.FID)
                        .GroupBy(o => new { FMATERIALID = o.FMATERIALID, FITEMNUMBER = o.FITEMNUMBER, FLOT = o.FLOT, FAUXPROPID = o.FAUXPROPID, FKFDATE = o.FKFDATE });//满足条件的所有单据

                        List<TargetGroup> myTargetGroups = new List<TargetGroup>();
                        foreach (var bill in myBarcodeGroups)
                        {
                            myTargetGroups.Add(new TargetGroup
                            {
                                FMATERIALID = bill.Key.FMATERIALID,
                                FITEMNUMBER = bill.Key.FITEMNUMBER,
                                FLOT = bill.Key.FLOT,
                                FAUXPROPID = bill.Key.FAUXPROPID,
                                FKFDATE = bill.Key.FKFDATE,
                            });
                        }
                        // When the rule does not check lot, auxiliary property or FKFDATE, that
                        // attribute is blanked so the regrouping at 290 merges groups that differ
                        // only in it. For example, material M scanned in lots L1 and L2 with
                        // FISCHECKLOT false collapses to one key (M, "", ...) and is allocated
                        // once across both lots.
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

                        var myBillGroups =
                        myTargetGroups.GroupBy(o => new { FMATERIALID = o.FMATERIALID, FITEMNUMBER = o.FITEMNUMBER, FLOT = o.FLOT, FAUXPROPID = o.FAUXPROPID, FKFDATE = o.FKFDATE });//满足条件的所有单据

                        #endregion 检查单据

                        #region 生成信息

                        List<BarCodeMsg<BD_BARCODERS2>> itemList = new List<BarCodeMsg<BD_BARCODERS2>>();

                        foreach (var bill in myBillGroups)
                        {
                            // Source lines of the material are sorted by FSRCENTRYID, which is the
                            // order in which allocation fills them. The list is new, but its
                            // elements are the shared hisSourceBill objects, so remaining
                            // quantities reduced here stay reduced for later rows and keys in this
                            // document.
                            var hisList = hisSourceBill.Where(o =>
                              o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();

                            // Deep copies of this document's rows for the material. Allocation
                            // changes these copies and leaves myInBillList unchanged.
                            var barList = myInBillList.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FID == sub.Key.FID
                              && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy();
                            // The lot must match the source line exactly, and the scanned rows are
                            // narrowed to the same lot.
                            if (selBill.FISCHECKLOT)//检查批次
                            {
                                hisList = hisList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (hisList == null || hisList.Count == 0)
                                {
                                    jsonRet.Message = $"委外入库异常：源单【{sub.Key.FSRCBILLNO}】中物料【{bill.Key.FITEMNUMBER}】，批次【{bill.Key.FLOT}】信息未找到!";
                                    return jsonRet;
                                }

                                barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }
                            if (selBill.FISCHECKAUX)//检查辅助属性
                            {
                                // A source line with an empty auxiliary property accepts any
                                // scanned auxiliary value. The scanned rows themselves must equal
                                // the key exactly.
                                hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                                if (hisList == null || hisList.Count == 0)
                                {
                                    jsonRet.Message = $"委外入库异常：源单【{sub.Key.FSRCBILLNO}】中物料【{bill.Key.FITEMNUMBER}】，辅助属性【{bill.Key.FAUXPROPID}】信息未找到!";
                                    return jsonRet;
                                }

                                barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }
                            if (selBill.FISCHECKKFDATE)//检查保质日期
                            {
                                // A source line with FKFPERIOD 0 accepts any date. Otherwise its
                                // FKFDATE must compare equal to the key's date through
                                // CheckDateTime.CompareTime.
                                hisList = hisList.Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty()
                                && CheckDateTime.CompareTime(o.FKFDATE, bill.Key.FKFDATE) == 0)).ToList();
                                if (hisList == null || hisList.Count == 0)
                                {
                                    jsonRet.Message = $"委外入库异常：源单【{sub.Key.FSRCBILLNO}】中物料【{bill.Key.FITEMNUMBER}】，保质日期【{bill.Key.FKFDATE}】信息未找到!";
                                    return jsonRet;
                                }

                                barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }
                            //检查数量
                            if (selBill.FISCONTROLQTY)
                            {
                                // With quantity control on, the total scanned base quantity for
                                // the key must not exceed the total remaining on the filtered
                                // source lines. For example, a scan of 8 against lines with 3 and
                                // 4 remaining is rejected.
                                if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    jsonRet.Message = $"委外入库异常：源单【{sub.Key.FSRCBILLNO}】中物料【{bill.Key.FITEMNUMBER}】，扫描数量【{barList.Sum(o => o.FBASEQTY)}】>可入库数量【{hisList.Sum(o => o.FBASEREMINANQTY)}】!";
                                    return jsonRet;
                                }
                            }

                            List<BarCodeMsg<BD_BARCODERS2>> newList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            foreach (var myItem in barList)
                            {
                                decimal tempQty = myItem.FBASEQTY;
                                bool isScan = true;
                                // Stops when the row's quantity is used up or the lines run out.
                                // If every line is skipped, the row keeps its scanned quantity and
                                // its source fields stay unset.
                                for (int i = 0; i < hisList.Count && tempQty > 0; i++)
                                {
                                    decimal remainQty = hisList[i].FBASEREMINANQTY;
                                    // A line with nothing remaining is skipped when quantity is
                                    // controlled, or when it is not the last line. Without
                                    // control, the last line can still take quantity even at zero.
                                    if (remainQty <= decimal.Zero && (selBill.FISCONTROLQTY || i < hisList.Count - 1))
                                    {
                                    }
                                    else
                                    {
                                        // The line covers the rest of the row. It is reduced by
                                        // that amount, and the row, or a copy of it, takes the
                                        // rest together with this line's source ids. FQTY is
                                        // recomputed from the base quantity through GetMaterQty2.
                                        if (remainQty >= tempQty)
                                        {
                                            hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = tempQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty,6);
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
                                            tempQty = decimal.Zero;
                                        }
                                        else
                                        {
                                            // The line cannot cover the rest, so it is emptied.
                                            // What happens next depends on whether this is the
                                            // last line.
                                            hisList[i].FBASEREMINANQTY = decimal.Zero;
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
                                                // On any other line, only that line's remaining
                                                // quantity is taken, and the leftover carries on to
                                                // the next line.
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
                                                tempQty -= remainQty;
                                            }
                                        }
                                    }
                                }
                            }

                            // Both the split-off copies and the rewritten scanned rows become
                            // entry rows of this document.
                            itemList.AddRange(newList);

                            itemList.AddRange(barList);
                        }

                        #endregion 生成信息

                        #region 生成待调入单

                        // One header is created for each source group, using the company and bill
                        // type resolved above.
                        string newID = Guid.NewGuid().ToString();

                        dicHead.Add(newID, new HEAD()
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

                        #endregion 生成待调入单
                    }

                    #endregion 源单信息

                    #region 生成单据号

                    int entryID = 1;
                    List<string> exeSqlList = new List<string>();
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();

                    // CalculateInventory receives the pre-allocation copies and can append its own
                    // statements to exeSqlList through ref. A non-empty return aborts before
                    // anything runs.
                    string retMess = APPWmsCommonFunc.CalculateInventory( context, request.orgID, myInBillList, true,ref exeSqlList);
                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }

                    foreach (var sub in dicHead)
                    {
                        // Pairs each header with its entry rows through the shared GUID key. An
                        // empty entry list produces no summary entries and no source updates.
                        var dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));
                        if (dicvalue.Value.Count != 0)
                        {
                            #region 索引出库信息

                            // Rows that agree on every attribute, including the exact source line,
                            // collapse into one summary entry whose quantities are sums.
                            var material = dicvalue.Value.GroupBy(o => new
                            {
                                FUSEFULDATE = o.FUSEFULDATE,
                                FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                                FKEEPERTYPEID = o.FKEEPERTYPEID,
                                FKEEPERID = o.FKEEPERID,
                                FOWNERTYPEID = o.FOWNERTYPEID,
                                FOWNERID = o.FOWNERID,
                                FID = o.FID,
                                FMATERIALID = o.FMATERIALID,
                                FUNITID = o.FUNITID,
                                FBASEUNITID = o.FBASEUNITID,
                                FSECUNITID = o.FSECUNITID,
                                FLOT = o.FLOT,
                                FAUXPROPID = o.FAUXPROPID,
                                FKFDATE = o.FKFDATE,
                                FSTOCKID = o.FSTOCKID,
                                FSTOCKLOCID = o.FSTOCKLOCID,
                                FSRCFORMID = o.FSRCFORMID,
                                FSRCID = o.FSRCID,
                                FSRCBILLNO = o.FSRCBILLNO,
                                FSRCENTRYID = o.FSRCENTRYID,
                                FSRCDETAILID = o.FSRCDETAILID,
                            });

                            // Entry numbers restart at 1 for each document.
                            entryID = 1;
                            foreach (var data in material)
                            {
                                decimal pickQty = data.Sum(o => o.FQTY);
                                decimal pickBaseQty = data.Sum(o => o.FBASEQTY);
                                decimal pickSecQty = data.Sum(o => o.FSECUNITQTY);

                                // This id is the summary row's FDETAILID. It is stamped at 581
                                // onto each detail row as FBODYID to link detail rows to their
                                // summary row.
                                string materialDetailId = Guid.NewGuid().ToString();
                                // The FKFDATE and FUSEFULDATE columns are added only when the
                                // value parses as a date, and the VALUES part uses the same
                                // conditions, so column and value counts always match.
                                strSQL = @"INSERT INTO T_SUB_INSTKPICKMTLENTRY(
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
" + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "") + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + "',\r\n      '" + sub.Key + "',\r\n      " + (entryID++).ToString() + @",
      '" + materialDetailId + "',\r\n      '" + EscapeSqlText(data.Key.FSRCID) + @"',
      '" + EscapeSqlText(data.Key.FSRCFORMID) + "',\r\n      '" + EscapeSqlText(data.Key.FSRCBILLNO) + @"',
      " + data.Key.FSRCENTRYID.ToString() + @",
      '" + EscapeSqlText(data.Key.FSRCDETAILID) + "',\r\n      '" + EscapeSqlText(data.Key.FMATERIALID) + @"',
      '" + EscapeSqlText(data.Key.FLOT) + "',\r\n      '" + EscapeSqlText(data.Key.FAUXPROPID) + @"',
      '" + EscapeSqlText(data.Key.FSTOCKID) + "',\r\n      '" + EscapeSqlText(data.Key.FSTOCKLOCID) + @"',
      '" + EscapeSqlText(data.Key.FUNITID) + "',\r\n      '" + EscapeSqlText(data.Key.FBASEUNITID) + @"',
      " + pickQty.ToString() + @",
      " + pickBaseQty.ToString() + @",
      '" + EscapeSqlText(data.Key.FSECUNITID) + "',\r\n      " + pickSecQty.ToString() + @",
      '" + EscapeSqlText(data.Key.FKEEPERTYPEID) + "',\r\n      '" + EscapeSqlText(data.Key.FKEEPERID) + @"',
      '" + EscapeSqlText(data.Key.FOWNERTYPEID) + "',\r\n      '" + EscapeSqlText(data.Key.FOWNERID) + @"',
      '" + EscapeSqlText(data.Key.FSTOCKSTATUSID) + @"'
" + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? ", '" + EscapeSqlText(data.Key.FKFDATE) + "'\r\n" : "") + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? ", '" + EscapeSqlText(data.Key.FUSEFULDATE) + "'\r\n" : "") + @"       );
";
                                exeSqlList.Add(strSQL);

                                // Finds this summary group's rows again by the same fields used as
                                // the group key, so each row is given exactly its own group's
                                // FBODYID.
                                dicvalue.Value.Where(o => o.FID == data.Key.FID && o.FMATERIALID == data.Key.FMATERIALID && o.FUNITID == data.Key.FUNITID && o.FBASEUNITID == data.Key.FBASEUNITID && o.FLOT == data.Key.FLOT && o.FAUXPROPID == data.Key.FAUXPROPID && o.FKFDATE == data.Key.FKFDATE && o.FUSEFULDATE == data.Key.FUSEFULDATE && o.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID && o.FSTOCKID == data.Key.FSTOCKID && o.FSTOCKLOCID == data.Key.FSTOCKLOCID && o.FSRCDETAILID == data.Key.FSRCDETAILID
                                    && o.FKEEPERTYPEID == data.Key.FKEEPERTYPEID && o.FKEEPERID == data.Key.FKEEPERID && o.FOWNERTYPEID == data.Key.FOWNERTYPEID && o.FOWNERID == data.Key.FOWNERID && o.FSECUNITID == data.Key.FSECUNITID
                                    && o.FSRCFORMID == data.Key.FSRCFORMID && o.FSRCID == data.Key.FSRCID && o.FSRCBILLNO == data.Key.FSRCBILLNO && o.FSRCENTRYID == data.Key.FSRCENTRYID).ForEach(o =>
                                {
                                    o.FBODYID = materialDetailId;
                                });
                            }

                            #endregion 索引出库信息

                            #region 更新原始单据数量

                            // Rows with an empty source form, or with the literal text "null", are
                            // skipped. The rest are summed per source form and source detail line.
                            var billGroup = dicvalue.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty()).GroupBy(o => new { FSRCFORMID = o.FSRCFORMID, FSRCDETAILID = o.FSRCDETAILID });
                            foreach (var srcItem in billGroup)
                            {
                                decimal pickQty = srcItem.Sum(o => o.FQTY);
                                decimal pickBaseQty = srcItem.Sum(o => o.FBASEQTY);

                                //根据不同的单据更新执行情况
                                switch (Convert.ToString(srcItem.Key.FSRCFORMID).ToUpper())
                                {
                                    // Only purchase order lines are updated, with the received
                                    // quantity and base quantity added to FINSTOCKQTY and
                                    // FINSTOCKBASEQTY. Other source forms produce no statement
                                    // here.
                                    case "PUR_PURCHASEORDER":
                                        {
                                            strSQL = string.Format(@"UPDATE T_PUR_POORDERENTRY SET FINSTOCKQTY=FINSTOCKQTY+{0},FINSTOCKBASEQTY=FINSTOCKBASEQTY+{1}
                                                        WHERE FDETAILID='{2}'; ", pickQty, pickBaseQty, EscapeSqlText(srcItem.Key.FSRCDETAILID));
                                            exeSqlList.Add(strSQL);
                                            break;
                                        }
                                }
                            }

                            #endregion 更新原始单据数量
                        }

                        #region 明细信息

                        // Writes one detail row per leaf row, which keeps each barcode's own
                        // quantity, box flag and box barcode.
                        entryID = 1;
                        dicvalue.Value.ForEach(o =>
                        {
                            strSQL = @"INSERT INTO T_SUB_INSTKPICKMTLENTRY1(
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
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + "',\r\n      '" + o.FBODYID + "',\r\n      '" + sub.Key + "',\r\n      " + (entryID++).ToString() + @",
      '" + Guid.NewGuid().ToString() + "',\r\n      2,\r\n      '" + EscapeSqlText(o.FSRCID) + @"',
      '" + EscapeSqlText(o.FSRCFORMID) + "',\r\n      '" + EscapeSqlText(o.FSRCBILLNO) + @"',
      " + o.FSRCENTRYID.ToString() + @",
      '" + EscapeSqlText(o.FSRCDETAILID) + "',\r\n      '" + EscapeSqlText(o.FMATERIALID) + @"',
      '" + EscapeSqlText(o.FLOT) + "',\r\n      '" + EscapeSqlText(o.FAUXPROPID) + @"',
      '" + EscapeSqlText(o.FSTOCKID) + "',\r\n      '" + EscapeSqlText(o.FSTOCKLOCID) + @"',
      '" + EscapeSqlText(o.FUNITID) + "',\r\n      '" + EscapeSqlText(o.FBASEUNITID) + @"',
      " + o.FQTY.ToString() + @",
      " + o.FBASEQTY.ToString() + @",
      " + o.FISBOX.ToString() + @",
      '" + EscapeSqlText(o.FBARCODE) + "',\r\n      '" + EscapeSqlText(o.FSECUNITID) + @"',
      " + o.FSECUNITQTY.ToString() + @",
      '" + EscapeSqlText(o.FKEEPERTYPEID) + "',\r\n      '" + EscapeSqlText(o.FKEEPERID) + @"',
      '" + EscapeSqlText(o.FOWNERTYPEID) + "',\r\n      '" + EscapeSqlText(o.FOWNERID) + @"',
      '" + EscapeSqlText(o.FBARTYPE) + "',\r\n      '" + EscapeSqlText(o.FBOXBARCODE) + @"',
      '" + EscapeSqlText(o.FSTOCKSTATUSID) + @"'
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? ", '" + EscapeSqlText(o.FKFDATE) + "'\r\n" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? ", '" + EscapeSqlText(o.FUSEFULDATE) + "'\r\n" : "") + @"       );
";
                            exeSqlList.Add(strSQL);
                            // The first occurrence of a barcode decides its new stock, location
                            // and status.
                            if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                            {
                                updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                                {
                                    FSTOCKID = o.FSTOCKID,
                                    FSTOCKLOCID = o.FSTOCKLOCID,
                                    FISBOX = o.FISBOX == 1,
                                    FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                                });
                            }
                            // For box items, the enclosing box barcode is also registered with the
                            // item's stock, location and status. The first item seen sets the
                            // box's values.
                            if (o.FISBOX == 1)
                            {
                                if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                {
                                    updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus
                                    {
                                        FSTOCKID = o.FSTOCKID,
                                        FSTOCKLOCID = o.FSTOCKLOCID,
                                        FISBOX = o.FISBOX == 1,
                                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                                    });
                                }
                            }
                        });

                        #endregion 明细信息

                        #region 表头

                        // The bill number is generated from a DataRow built from the filled
                        // header, so FDATE must be set before CreateBilllNO is called.
                        sub.Value.FDATE = DateTime.Today;
                        sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_SUB_INSTKPICKMTL", "FBILLNO", null, null);//创建单据编号
                        // UID and FINTERID both take the GUID key. The group FID, held in
                        // HEAD.FDEPTID, is written to FSUPPLYID. The status and audit columns are
                        // filled with fixed values, GETDATE() and the current user.
                        strSQL = @"INSERT INTO T_SUB_INSTKPICKMTL(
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
      '" + sub.Key + "',\r\n      '" + sub.Key + "',\r\n      '" + EscapeSqlText(sub.Value.FBILLTYPEID) + "',\r\n      '" + EscapeSqlText(sub.Value.FBILLNO) + "',\r\n      '" + sub.Value.FDATE.ToString() + "',\r\n      '" + EscapeSqlText(sub.Value.FSRCFORMID) + "',\r\n      '" + EscapeSqlText(sub.Value.FSRCBILLNO) + "',\r\n      '" + EscapeSqlText(sub.Value.FDEPTID) + "',\r\n      40,\r\n      GETDATE(),\r\n      '" + EscapeSqlText(LoginInfo.UserID) + "',\r\n      GETDATE(),\r\n      '" + EscapeSqlText(LoginInfo.UserID) + "',\r\n      '" + EscapeSqlText(sub.Value.FCOMPANYID) + "'\r\n       );\r\n";
                        exeSqlList.Add(strSQL);

                        #endregion 表头
                    }

                    #endregion 生成单据号

                    // The barcode status statements are queued after all document inserts, so they
                    // run in the same transaction.
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));

                    // A sync task is queued for every header whose rule allows ERP sync. Only the
                    // headers flagged for immediate sync are collected for submission after the
                    // commit.
                    List<string> needNowSyn = new List<string>();
                    //写入wms任务单据
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP)
                        {
                            needNowSyn.Add(p.Key);
                        }
                    });

                    #region 执行事务操作

                    // The whole statement list runs inside one transaction. Any exception rolls
                    // back everything queued in exeSqlList and returns Failure with the exception
                    // text.
                    try
                    {
                        await context.Database.BeginTransactionAsync();
                        context.Database.SqlQuery(exeSqlList);
                        await context.Database.CommitTransactionAsync();
                    }
                    catch (Exception ex)
                    {
                        await context.Database.RollbackTransactionAsync();
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }
                    // ERP submission happens only after the commit. When it fails or returns
                    // nothing, the result is still Success, because the WMS documents are already
                    // saved, and the sync failure is reported in Data.
                    if (needNowSyn.Count > 0)
                    {
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        if (result == null || !result.ExecuteResult)
                        {
                            jsonRet.Status = RetStatus.Success;
                            jsonRet.Data.Add("data", $"WMS单号【{string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList())}】委外入库成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }

                    #endregion 执行事务操作

                    jsonRet.Status = RetStatus.Success;
                    jsonRet.Data.Add("data", $"单号【{string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList())}】委外入库成功.");
                    return await Task.Run(() => jsonRet);
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the inner transaction block, including failures
                // during validation and allocation.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "委外入库异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// 转义SQL字符串字面量中的单引号
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            // Convert.ToString turns null into an empty string, and every single quote is doubled,
            // so a'b becomes a''b inside the quoted literal.
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
