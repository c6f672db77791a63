/*
 * Posts a purchase inbound from scanned barcodes. Boxes are flattened into item rows, and each
 * scanned barcode is validated against T_BD_BARCODERS. One inbound head is built per source group:
 * rows linked to a purchase order or receive bill are checked against that bill's remaining
 * quantity and spread across its lines, while rows without a source become heads with their source
 * links cleared. Inventory, entry, per-barcode, source write-back, barcode status and sync-task
 * statements are collected as SQL text and run in one transaction. Heads flagged for immediate
 * sync are then pushed to ERP, and an ERP failure still reports success with a note.
 */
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
    public partial class STKInStockRepository : RepositoryBase<BaseEntity>, ISTKInStockRepository
    {
        /// <summary>
        /// 外购入库
        /// </summary>
        /// <param name="request"> 条码集合</param>
        /// <param name="selBillList">  出入库流程单据信息集合</param>
        /// <returns></returns>
        public async Task<RetMessage> STKInStockSubmit(InputBarCode<BD_BARCODERS1> request, List<BOS_SELBILL> selBillList)
        {
            // Starts as the request's bill type, but every GetBillType call below overwrites it
            // through its out parameter, so each head gets the type resolved for its own source
            // group rather than the request's value.
            string billTypeID = request.billTypeID;
            // Defaults to Failure with an empty message. Every validation exit returns this object
            // after setting only Message, so only the two success paths at the end change Status.
            RetMessage jsonRet = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, dynamic>() };
            try
            {
                // One context, disposed when the using block ends, serves all the reads, the bill
                // number generation and the final transaction, so every step below works through
                // the same context and login.
                using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string strSQL = string.Empty;
                    // barcodeEntry1 holds what was scanned (box and loose barcodes) and is used
                    // only for validation. barcodeEntry2 holds item-level rows, with each box
                    // replaced by its contents, and it drives grouping, allocation and the SQL.
                    List<BarCodeMsg<BD_BARCODERS1>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS1>>();
                    List<BarCodeMsg<BD_BARCODERS1>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS1>>();

                    // A box (FISBOX 1) contributes its FBOXINFO children to barcodeEntry2 after
                    // they inherit the box's FID, supplier, department, customer, stock, location
                    // and stock status; a non-box contributes itself. FSRCINFO is created when
                    // null so later steps can assign its fields without checking.
                    request.barcodeList.ForEach(o =>
                    {
                        // 填充物料条码
                        if (o.FSRCINFO == null) o.FSRCINFO = new BD_BARCODERS1();
                        // A box whose FBOXINFO is null or empty adds nothing to barcodeEntry2, so
                        // it is validated but produces no inbound lines.
                        if (o.FISBOX == 1)
                        {
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                // 填充物料条码
                                o.FBOXINFO.ForEach(x =>
                                {
                                    if (x.FSRCINFO == null) x.FSRCINFO = new BD_BARCODERS1();
                                    // Marks each child as boxed, so later steps write it with
                                    // FISBOX 1 and also register its FBOXBARCODE for a status
                                    // update.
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
                            if (o.FBOXINFO != null) barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            // A loose item is both validated and posted as itself.
                            barcodeEntry2.Add(o);
                        }
                        // Every scanned item, box or not, is validated below, whereas only
                        // barcodeEntry2 rows become inbound lines.
                        barcodeEntry1.Add(o);
                    });

                    #region 条码逐个检验

                    // 判断条码合法性
                    foreach (BarCodeMsg<BD_BARCODERS1> sub in barcodeEntry1)
                    {
                        // Each scanned barcode needs exactly one row in T_BD_BARCODERS that is not
                        // deleted, and the first failing barcode stops the whole submit with a
                        // message naming it. Single quotes in the barcode are doubled before it is
                        // placed in the query text.
                        DataTable dtCusor = context.Database.SqlQuery(@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='" + sub.FBARCODE.ToStringEx().Replace("'", "''") + @"'");
                        dtCusor.CaseSensitive = false;
                        // No row means the barcode is unknown. More than one row is also rejected,
                        // because the checks below read only the first row.
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            // 未检索到物料条码信息
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                            return jsonRet;
                        }
                        if (dtCusor.Rows.Count > 1)
                        {
                            // 条码不唯一
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                            return jsonRet;
                        }
                        DataRow selectDr = dtCusor.Rows[0];
                        // A set FDELETED flag means the barcode is disabled, and the submit stops.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            // 条码已被禁用
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE);
                            return jsonRet;
                        }
                        // Barcode types numerically below BarcodeType.Box count as item barcodes.
                        // They are rejected when already packed into a box (FINBOX), and their
                        // FSTOCKSTATUS must pass CheckBarCodeStatus for this transaction type. Box
                        // barcodes skip both checks.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)  // 箱码的话就不判断
                        {
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", sub.FBARCODE);
                                return jsonRet;
                            }
                            else
                            {
                                // CheckBarCodeStatus reports a problem as a message; a null or
                                // empty string means the status is accepted for this transaction
                                // type.
                                string errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE, "");
                                if (!string.IsNullOrEmpty(errorMsg))
                                {
                                    jsonRet.Message = errorMsg;
                                    return jsonRet;
                                }
                            }
                        }
                    }
                    #endregion

                    #region 组织新的物料条码

                    // Both dictionaries use the same new GUID as key: dicHead holds an inbound
                    // head and dicEntry2 holds its item rows. The SQL phase pairs them by that
                    // key, so a head must never be added without its list.
                    Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>();
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS1>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS1>>>();

                    // 非入库通知单
                    var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace())
                                                            .GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID, o.FSUPPLYID })
                                                            .ToList();
                    // Groups of request items without a source form are keyed by source bill
                    // number, FID and supplier, so each distinct combination becomes a separate
                    // head with no source.
                    foreach (var sub in notSoureGroups)
                    {
                        // The process bill is matched by source form only, so every no-source
                        // group shares the same sync flags.
                        BOS_SELBILL selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        // GetBillType is called with an empty source bill type; any non-empty
                        // return is treated as an error and ends the submit.
                        string errorMsg = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            jsonRet.Message = errorMsg;
                            return jsonRet;
                        }

                        // A fresh GUID identifies the head. It becomes FINTERID, and in the SQL
                        // phase it is also the head's UID and the FINTERID of its entry and
                        // per-barcode rows.
                        string newID = Guid.NewGuid().ToString();
                        // FISSYNTOERP and FISNOWSYNERP copy the process bill's flags and later
                        // decide whether a sync task is queued and whether the head is pushed to
                        // ERP right after commit.
                        dicHead.Add(newID, new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FSUPPLYID = sub.Key.FSUPPLYID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = string.Empty,
                            FCOMPANYID = request.orgID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK,
                        });

                        List<BarCodeMsg<BD_BARCODERS1>> notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS1>>();

                        // Picks this group's item rows from barcodeEntry2 using the same four key
                        // fields, comparing source form and bill number through ToStringEx.
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx()
                                                                          && o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx()
                                                                          && o.FSUPPLYID == sub.Key.FSUPPLYID
                                                                          && o.FID == sub.Key.FID).ToList());
                        // Clears every source and order link on these rows, so their entry lines
                        // carry no source. The write-back step skips rows with an empty
                        // FSRCFORMID, so source documents are left untouched.
                        notSourceEntry2.ForEach(o =>
                        {
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;
                            o.FSRCINFO.FPOID = string.Empty;
                            o.FSRCINFO.FPOENTREYID = 0;
                            o.FSRCINFO.FPOBILLNO = string.Empty;
                            o.FSRCINFO.FPODETAILID = string.Empty;
                        });
                        // These rows become the head's items unchanged; they skip the source
                        // checks and quantity allocation entirely.
                        dicEntry2.Add(newID, notSourceEntry2);
                    }

                    // 入库通知单，这里要做必检的，扫描数量不能大于可入库数量，不必检数量可以大于可入库数量
                    List<BarCodeMsg<BD_BARCODERS1>> myInBillList = barcodeEntry2.Select(o =>
                       {
                           // myInBillList is a field-by-field copy of every barcodeEntry2 row,
                           // taken after no-source rows were cleared but before allocation, so it
                           // keeps each row's full scanned base quantity. It feeds
                           // CalculateInventory and is the pool from which each group's allocation
                           // list is drawn.
                           BarCodeMsg<BD_BARCODERS1> tempBox = new BarCodeMsg<BD_BARCODERS1>()
                           {
                               FUSEFULDATE = o.FUSEFULDATE,
                               FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                               FKEEPERTYPEID = o.FKEEPERTYPEID,
                               FKEEPERID = o.FKEEPERID,
                               FOWNERTYPEID = o.FOWNERTYPEID,
                               FOWNERID = o.FOWNERID,
                               FID = o.FID,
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
                               FSECUNITID = o.FSECUNITID,
                               FLOT = o.FLOT,
                               FAUXPROPID = o.FAUXPROPID,
                               FQTY = o.FQTY,
                               FBASEQTY = o.FBASEQTY,
                               FSECUNITQTY = o.FSECUNITQTY,
                               FSRCFORMID = o.FSRCFORMID,
                               FSRCBILLNO = o.FSRCBILLNO,
                               FSRCINFO = o.FSRCINFO,
                               FWWINTYPE = o.FWWINTYPE
                           };
                           return tempBox;
                       }).ToList();
                    // Item rows that do have a source form are grouped by form, bill number, FID
                    // and supplier, and each group becomes one head linked to that source bill.
                    var havaSoureGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID, o.FSUPPLYID }).ToList();

                    foreach (var sub in havaSoureGroups)
                    {
                        // The process bill for the source form supplies the control flags used
                        // below (lot, auxiliary property, shelf-life date, quantity) and the ERP
                        // sync flags. If no process bill matches, the submit stops.
                        BOS_SELBILL selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID);
                        if (selBill == null)
                        {
                            jsonRet.Message = "外购入库异常：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return jsonRet;
                        }
                        // 获取源单信息是动态的
                        string tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType, selBill.FSRCFORMID, sub.Key.FSRCBILLNO, 0);
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "外购入库异常：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                            return jsonRet;
                        }
                        string FCOMPANYID = string.Empty;
                        // Each SOURCEBILLINFO row is one source line with its remaining base
                        // quantity FBASEREMINANQTY, its order links and its pricing. The
                        // allocation below lowers these remaining quantities on the same objects.
                        List<SOURCEBILLINFO> hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        if (hisSourceBill == null || hisSourceBill.Count <= 0)
                        {
                            jsonRet.Message = "外购入库异常：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }
                        // The bill is rejected only when no line has remaining quantity. A mix of
                        // used-up and open lines passes, and the allocation then decides per line
                        // whether a used-up line is skipped.
                        if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            jsonRet.Message = "外购入库异常：源单【" + sub.Key.FSRCBILLNO + "】中可入库数量小于等于零!";
                            return jsonRet;
                        }
                        // The request's orgID takes precedence; only when it is empty does the
                        // company come from the first source line.
                        if (request.orgID.IsNullOrEmpty())
                        {
                            FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                        }
                        else
                        {
                            FCOMPANYID = request.orgID;
                        }
                        // The bill type is resolved from the first source line's FBILLTYPEID. The
                        // result goes straight into jsonRet.Message, so a non-empty result can be
                        // returned as it is.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message)) return jsonRet;

                        // 创建关联数据
                        var myBarcodeGroups = barcodeEntry2.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID
                                                                    && o.FSRCBILLNO == sub.Key.FSRCBILLNO
                                                                    && o.FSUPPLYID == sub.Key.FSUPPLYID
                                                                    && o.FID == sub.Key.FID)
                                                               .GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });
                        // The grouping above splits this head's rows by material and by the lot,
                        // auxiliary property and shelf-life date they were scanned with.
                        // TargetGroup then blanks the dimensions the process bill does not
                        // control, so the regroup merges them. Example: with lot control off,
                        // material M scanned in lots A and B gives two groups; both become lot
                        // empty and merge into one.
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
                        // Only the TargetGroup copies are blanked here; the barcode rows keep
                        // their own lot, auxiliary property and date values.
                        if (!selBill.FISCHECKLOT)
                        {
                            // 不管控批次就要设置为空合并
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
                        var myBillGroups = myTargetGroups.GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });
                        // itemList collects this head's final rows across all merged groups:
                        // split-off copies plus rewritten originals.
                        List<BarCodeMsg<BD_BARCODERS1>> itemList = new List<BarCodeMsg<BD_BARCODERS1>>();

                        foreach (var bill in myBillGroups)
                        {
                            // Candidate source lines for the material are ordered by FSRCENTRYID,
                            // so allocation fills lower-numbered lines first. hisList holds the
                            // same objects as hisSourceBill, so quantity consumed by one group
                            // stays consumed for later groups of the same bill.
                            List<SOURCEBILLINFO> hisList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();
                            // These are barcode rows for the same head and material, taken from
                            // myInBillList through CreateDeepCopy; allocation rewrites these rows
                            // and adds them to itemList. When a dimension is not controlled, the
                            // list is not filtered on it, so all the material's rows go into its
                            // single merged group.
                            List<BarCodeMsg<BD_BARCODERS1>> barList = myInBillList.Where(o => o.FSRCFORMID.Equals(sub.Key.FSRCFORMID)
                                                                                              && o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO) && o.FID == sub.Key.FID && o.FSUPPLYID == sub.Key.FSUPPLYID
                                                                                              && o.FMATERIALID.Equals(bill.Key.FMATERIALID))
                                                                                              .ToList().CreateDeepCopy();
                            #region 管控批次、辅助属性、保质、数量汇总

                            // Each controlled dimension narrows both lists: source lines must
                            // accept the group's value, and barcode rows must carry it exactly.
                            // For lots, a source line with an empty lot accepts any lot. If no
                            // source line remains, the submit stops, naming the material and the
                            // value.
                            if (selBill.FISCHECKLOT)
                            {
                                // 获取匹配的源单数据
                                hisList = hisList.Where(o => o.FLOT.IsNullOrEmpty() || o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "外购入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }
                            // Same rule for auxiliary property: an empty value on a source line
                            // matches any scanned value.
                            if (selBill.FISCHECKAUX)
                            {
                                // 获取匹配的源单数据
                                hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "外购入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }
                            // A source line with FKFPERIOD 0 accepts any date. Otherwise it needs
                            // a non-empty FKFDATE that CheckDateTime.CompareTime reports as equal
                            // (returns 0) to the group's date.
                            if (selBill.FISCHECKKFDATE)
                            {
                                // 获取匹配的源单数据
                                hisList = hisList.Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && 0 == CheckDateTime.CompareTime(o.FKFDATE, bill.Key.FKFDATE))).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "外购入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }
                            // Compares the group's total scanned base quantity with the total
                            // remaining on the matching lines, before allocation. Example:
                            // scanning 12 against remaining 5 and 6 fails and both totals appear
                            // in the message; against 5 and 8 it passes.
                            if (selBill.FISCONTROLQTY)
                            {
                                if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    jsonRet.Message = "外购入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描基本单位数量【"
                                                        + barList.Sum(o => o.FBASEQTY) + "】>可入库基本单位数量【" + hisList.Sum(o => o.FBASEREMINANQTY) + "】!";
                                    return jsonRet;
                                }
                            }
                            #endregion

                            #region 数量分摊

                            List<BarCodeMsg<BD_BARCODERS1>> newList = new List<BarCodeMsg<BD_BARCODERS1>>();
                            // Each barcode row's base quantity is spread over the source lines in
                            // order. The first portion rewrites the barcode row itself (isScan).
                            // Each further portion is a deep copy added to newList with
                            // FSECUNITQTY 0, so the secondary quantity is counted only once. FQTY
                            // is recomputed from each portion's base quantity through
                            // GetMaterQty2.
                            foreach (BarCodeMsg<BD_BARCODERS1> myItem in barList)
                            {
                                // tempQty is what still has to be placed for this barcode row.
                                decimal tempQty = myItem.FBASEQTY;

                                bool isScan = true;
                                // The loop ends when the row is fully placed (tempQty 0) or the
                                // lines run out.
                                for (int i = 0; i < hisList.Count && tempQty > 0; i++)
                                {
                                    decimal remainQty = hisList[i].FBASEREMINANQTY;
                                    // Lines with nothing remaining are skipped. Without quantity
                                    // control, the last line is still used, so any excess always
                                    // has a line to go to.
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < hisList.Count - 1))
                                    {
                                        continue;
                                    }
                                    else if (remainQty >= tempQty)
                                    {
                                        // The line can take everything left: its remaining
                                        // quantity drops by tempQty, and the portion takes the
                                        // line's source links, order links and pricing.
                                        hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                        if (isScan)
                                        {
                                            isScan = false;
                                            myItem.FBASEQTY = tempQty;
                                            myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty);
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
                                            myItem.FSRCINFO.FSETTLEID = hisList[i].FSETTLEID;
                                            myItem.FSRCINFO.FCHARGEID = hisList[i].FCHARGEID;
                                            myItem.FSRCINFO.FPAZEYFXM = hisList[i].FPAZEYFXM;
                                        }
                                        else
                                        {
                                            BarCodeMsg<BD_BARCODERS1> tNewItem = myItem.CreateDeepCopy();
                                            tNewItem.FBASEQTY = tempQty;
                                            tNewItem.FSECUNITQTY = 0;
                                            tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty);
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
                                            tNewItem.FSRCINFO.FSETTLEID = hisList[i].FSETTLEID;
                                            tNewItem.FSRCINFO.FCHARGEID = hisList[i].FCHARGEID;
                                            tNewItem.FSRCINFO.FPAZEYFXM = hisList[i].FPAZEYFXM;
                                            newList.Add(tNewItem);
                                        }
                                        // Setting tempQty to 0 ends the loop for this row.
                                        tempQty = 0;
                                    }
                                    else
                                    {
                                        // The line cannot take everything, so its remaining
                                        // quantity is set to 0.
                                        hisList[i].FBASEREMINANQTY = 0;
                                        // On the last line, the whole remainder goes there anyway.
                                        // Example: lines with 5 and 8 remaining and a barcode of
                                        // 10: the row itself takes 5 from the first line, then a
                                        // copy takes 5 from the second, leaving it 3. Without
                                        // control and with lines of 5 and 3, the copy takes all 5
                                        // from the last line, which drops to 0.
                                        if (i == hisList.Count - 1)
                                        {
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = tempQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty);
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
                                                myItem.FSRCINFO.FSETTLEID = hisList[i].FSETTLEID;
                                                myItem.FSRCINFO.FCHARGEID = hisList[i].FCHARGEID;
                                                myItem.FSRCINFO.FPAZEYFXM = hisList[i].FPAZEYFXM;
                                            }
                                            else
                                            {
                                                BarCodeMsg<BD_BARCODERS1> tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = tempQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty);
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
                                                tNewItem.FSRCINFO.FSETTLEID = hisList[i].FSETTLEID;
                                                tNewItem.FSRCINFO.FCHARGEID = hisList[i].FCHARGEID;
                                                tNewItem.FSRCINFO.FPAZEYFXM = hisList[i].FPAZEYFXM;
                                                newList.Add(tNewItem);
                                            }
                                            tempQty = 0;
                                        }
                                        else
                                        {
                                            // Not the last line: this portion takes exactly the
                                            // line's remaining quantity, and the rest moves on to
                                            // the following lines.
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = remainQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, remainQty);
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
                                                myItem.FSRCINFO.FSETTLEID = hisList[i].FSETTLEID;
                                                myItem.FSRCINFO.FCHARGEID = hisList[i].FCHARGEID;
                                                myItem.FSRCINFO.FPAZEYFXM = hisList[i].FPAZEYFXM;
                                            }
                                            else
                                            {
                                                BarCodeMsg<BD_BARCODERS1> tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = remainQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, remainQty);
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
                                                tNewItem.FSRCINFO.FSETTLEID = hisList[i].FSETTLEID;
                                                tNewItem.FSRCINFO.FCHARGEID = hisList[i].FCHARGEID;
                                                tNewItem.FSRCINFO.FPAZEYFXM = hisList[i].FPAZEYFXM;
                                                newList.Add(tNewItem);
                                            }
                                            // The unplaced remainder moves on to the next line.
                                            tempQty -= remainQty;
                                        }
                                    }
                                }
                            }

                            // Split-off copies are added before the rewritten originals; both end
                            // up among the head's items.
                            itemList.AddRange(newList);

                            #endregion

                            itemList.AddRange(barList);
                        }

                        // One head per source group, keyed by a new GUID that is shared with its
                        // item list. FSRCBILLNO keeps the source bill number and FCOMPANYID is the
                        // company resolved above.
                        string newID = Guid.NewGuid().ToString();
                        HEAD myHead = new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FSUPPLYID = sub.Key.FSUPPLYID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = FCOMPANYID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        };

                        dicHead.Add(newID, myHead);
                        // Registers the head and its item rows under the same key for the SQL
                        // phase.
                        dicEntry2.Add(newID, itemList);
                    }

                    #endregion

                    // All writes are collected here as SQL text and run together at the end.
                    // updateBarcodeList keeps one status entry per barcode.
                    List<string> exeSqlList = new List<string>();
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();

                    #region 更新库存

                    // CalculateInventory receives the pre-allocation copies and appends its
                    // statements to exeSqlList through ref, so inventory statements come before
                    // the document inserts. A non-empty return is an error and stops the submit.
                    string retMess = APPWmsCommonFunc.CalculateInventory(context, request.orgID, myInBillList, true, ref exeSqlList);
                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }
                    #endregion

                    #region 拼接SQL
                    // For each head, this builds its entry rows, source write-backs and
                    // per-barcode rows, and finally the head insert.
                    foreach (KeyValuePair<string, HEAD> sub in dicHead)
                    {
                        string FCurrencyId = string.Empty;
                        decimal FExchangeRate = 0;
                        string FSettleId = string.Empty;
                        string FChargeId = string.Empty;
                        // Every head was added together with a dicEntry2 list under the same key,
                        // so this lookup always finds one.
                        KeyValuePair<string, List<BarCodeMsg<BD_BARCODERS1>>> dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));
                        // An empty item list writes no entry rows. The head is still inserted,
                        // with empty currency, settlement and charge and an exchange rate of 0.
                        if (dicvalue.Value.Count != 0)
                        {
                            // One T_STK_INSTOCKENTRY row is written per distinct combination of
                            // stock, owner, material, units, lot, dates, source and order links,
                            // and pricing. Barcode rows that share all of these are summed into
                            // one line.
                            var material = dicvalue.Value.GroupBy(o => new { o.FUSEFULDATE, o.FSTOCKSTATUSID, o.FKEEPERTYPEID, o.FKEEPERID, o.FOWNERTYPEID, o.FOWNERID, o.FID, o.FSUPPLYID, o.FMATERIALID, o.FUNITID, o.FBASEUNITID, o.FSECUNITID, o.FLOT, o.FAUXPROPID, o.FKFDATE, o.FSTOCKID, o.FSTOCKLOCID, o.FSRCFORMID, o.FSRCID, o.FSRCBILLNO, o.FSRCENTRYID, o.FSRCDETAILID, o.FSRCINFO.FPOID, o.FSRCINFO.FPOENTREYID, o.FSRCINFO.FPOBILLNO, o.FSRCINFO.FPODETAILID, o.FSRCINFO.FTAXPRICE, o.FSRCINFO.FTAXRATE, o.FSRCINFO.FDISCOUNTRATE, o.FSRCINFO.FCURRENCYID, o.FSRCINFO.FEXCHANGERATE, o.FSRCINFO.FSETTLEID, o.FSRCINFO.FCHARGEID, o.FWWINTYPE, o.FSRCINFO.FPAZEYFXM });
                            // FENTRYID numbers entries from 1 within each head.
                            int entryID = 1;
                            // The head's currency, exchange rate, settlement and charge are taken
                            // from the first entry group.
                            FCurrencyId = material.FirstOrDefault().Key.FCURRENCYID;
                            FExchangeRate = material.FirstOrDefault().Key.FEXCHANGERATE;
                            FSettleId = material.FirstOrDefault().Key.FSETTLEID;
                            FChargeId = material.FirstOrDefault().Key.FCHARGEID;
                            foreach (var data in material)
                            {
                                // The group's quantities are summed. The amount calculation below
                                // uses the summed base quantity with the group's tax price,
                                // discount rate, tax rate and exchange rate.
                                decimal pickQty = data.Sum(o => o.FQTY);
                                decimal pickBaseQty = data.Sum(o => o.FBASEQTY);
                                decimal pickSecQty = data.Sum(o => o.FSECUNITQTY);

                                CalculateAmount calculateAmount = new CalculateAmount(data.Key.FTAXPRICE, pickBaseQty, data.Key.FDISCOUNTRATE, data.Key.FTAXRATE, data.Key.FEXCHANGERATE, 2, 2, 4);
                                // materialDetailId becomes the entry's FDETAILID. It is then
                                // written to matching barcode rows as FBODYID, which links each
                                // per-barcode row to its entry.
                                string materialDetailId = Guid.NewGuid().ToString();
                                // FKFDATE and FUSEFULDATE are appended to both the column list and
                                // the value list only when they parse as dates, and in the same
                                // order, so columns and values stay aligned. String values pass
                                // through SqlLiteral; numbers are concatenated as they are.
                                strSQL = @"INSERT INTO T_STK_INSTOCKENTRY(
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
        ,FREALQTY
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
        ,FWWINTYPE
        ,FRESEARCHPROJECT
" + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "") + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + SqlLiteral(sub.Key) + @"',
      " + (entryID++) + @",
      '" + materialDetailId + @"',
      '" + SqlLiteral(data.Key.FSRCID) + @"',
      '" + SqlLiteral(data.Key.FSRCFORMID) + @"',
      '" + SqlLiteral(data.Key.FSRCBILLNO) + @"',
      '" + SqlLiteral(data.Key.FSRCDETAILID) + @"',
      '" + SqlLiteral(data.Key.FSRCENTRYID) + @"',
      '" + SqlLiteral(data.Key.FPOID) + @"',
      '" + SqlLiteral(data.Key.FPOBILLNO) + @"',
      '" + SqlLiteral(data.Key.FPODETAILID) + @"',
      " + data.Key.FPOENTREYID + @",
      '" + SqlLiteral(data.Key.FKEEPERTYPEID) + @"',
      '" + SqlLiteral(data.Key.FKEEPERID) + @"',
      '" + SqlLiteral(data.Key.FOWNERTYPEID) + @"',
      '" + SqlLiteral(data.Key.FOWNERID) + @"',
      '" + SqlLiteral(data.Key.FMATERIALID) + @"',
      '" + SqlLiteral(data.Key.FLOT) + @"',
      '" + SqlLiteral(data.Key.FAUXPROPID) + @"',
      '" + SqlLiteral(data.Key.FID) + @"',
      '" + SqlLiteral(data.Key.FSTOCKID) + @"',
      '" + SqlLiteral(data.Key.FSTOCKLOCID) + @"',
      '" + SqlLiteral(data.Key.FUNITID) + @"',
      '" + SqlLiteral(data.Key.FBASEUNITID) + @"',
      '" + SqlLiteral(data.Key.FSECUNITID) + @"',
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
      '" + SqlLiteral(data.Key.FSTOCKSTATUSID) + @"',
      '" + SqlLiteral(data.Key.FWWINTYPE) + @"',
      '" + SqlLiteral(data.Key.FPAZEYFXM) + @"'
" + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? ", '" + SqlLiteral(data.Key.FKFDATE) + "'\r\n" : "") + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? ", '" + SqlLiteral(data.Key.FUSEFULDATE) + "'\r\n" : "") + @"       );
";
                                exeSqlList.Add(strSQL);
                                // Sets FBODYID on the rows this entry covers. Rows are matched on
                                // keeper, owner, FID, material, units, lot, dates, stock status,
                                // stock, location, source detail, research project
                                // (case-insensitive) and FWWINTYPE.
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
                                                       && o.FSRCINFO.FPAZEYFXM.Equals(data.Key.FPAZEYFXM, StringComparison.OrdinalIgnoreCase)
                                                       && o.FWWINTYPE == data.Key.FWWINTYPE).ForEach(o => { o.FBODYID = materialDetailId; });
                            }
                            // Writes the posted quantity back to the source, summed per source
                            // form, source detail and order detail. Rows whose FSRCFORMID is empty
                            // or the text "null" are skipped, which covers rows whose source was
                            // cleared.
                            var billGroup = dicvalue.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty()).GroupBy(o => new { o.FSRCFORMID, o.FSRCDETAILID, o.FSRCINFO.FPODETAILID });
                            foreach (var group in billGroup)
                            {
                                decimal pickQty = group.Sum(o => o.FQTY);
                                decimal pickBaseQty = group.Sum(o => o.FBASEQTY);
                                // A purchase order source raises its line's in-stock quantities. A
                                // receive bill source raises both the receive line and the
                                // purchase order line it came from (FPODETAILID). Other forms
                                // write nothing back.
                                switch (group.Key.FSRCFORMID.ToUpper())
                                {
                                    case "PUR_PURCHASEORDER":  // 采购订单
                                        strSQL = string.Format(@"UPDATE T_PUR_POORDERENTRY
                                               SET  FINSTOCKQTY=FINSTOCKQTY + {0}
                                                   ,FINSTOCKBASEQTY=FINSTOCKBASEQTY + {1}
                                               WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, group.Key.FSRCDETAILID.ToStringEx().Replace("'", "''"));
                                        exeSqlList.Add(strSQL);
                                        break;
                                    case "PUR_RECEIVEBILL":  // 收货通知单
                                        strSQL = string.Format(@"UPDATE T_PUR_RECEIVEENTRY
                                               SET  FINSTOCKQTY=FINSTOCKQTY + {0}
                                                   ,FINSTOCKBASEQTY=FINSTOCKBASEQTY + {1}
                                               WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, group.Key.FSRCDETAILID.ToStringEx().Replace("'", "''"));
                                        exeSqlList.Add(strSQL);
                                        strSQL = string.Format(@"UPDATE T_PUR_POORDERENTRY
                                               SET  FINSTOCKQTY=FINSTOCKQTY + {0}
                                                   ,FINSTOCKBASEQTY=FINSTOCKBASEQTY + {1}
                                               WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, group.Key.FPODETAILID.ToStringEx().Replace("'", "''"));
                                        exeSqlList.Add(strSQL);
                                        break;
                                }
                            }
                            int entryID2 = 1; // 体现表单数据对象的父子关系
                            dicvalue.Value.ForEach(o =>
                            {
                                // Writes one T_STK_INSTOCKENTRY1 row per item row, split copies
                                // included, carrying the FBODYID set above. Date columns follow
                                // the same conditional rule as the entry insert.
                                strSQL = @"INSERT INTO T_STK_INSTOCKENTRY1(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FBODYID
        ,FTYPEID
        ,FSRCID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSRCENTRYID
        ,FSRCDETAILID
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
        ,FSTOCKSTATUSID
        ,FWWINTYPE
        ,FRESEARCHPROJECT
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "") + @"        )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + SqlLiteral(sub.Key) + @"',
      " + (entryID2++) + @",
      '" + Guid.NewGuid().ToString() + @"',
      '" + SqlLiteral(o.FBODYID) + @"',
      2,
      '" + SqlLiteral(o.FSRCID) + @"',
      '" + SqlLiteral(o.FSRCFORMID) + @"',
      '" + SqlLiteral(o.FSRCBILLNO) + @"',
      " + o.FSRCENTRYID + @",
      '" + SqlLiteral(o.FSRCDETAILID) + @"',
      '" + SqlLiteral(o.FSRCINFO.FPOID) + @"',
      '" + SqlLiteral(o.FSRCINFO.FPOBILLNO) + @"',
      '" + SqlLiteral(o.FSRCINFO.FPODETAILID) + @"',
      " + o.FSRCINFO.FPOENTREYID + @",
      '" + SqlLiteral(o.FKEEPERTYPEID) + @"',
      '" + SqlLiteral(o.FKEEPERID) + @"',
      '" + SqlLiteral(o.FOWNERTYPEID) + @"',
      '" + SqlLiteral(o.FOWNERID) + @"',
      '" + SqlLiteral(o.FMATERIALID) + @"',
      '" + SqlLiteral(o.FLOT) + @"',
      '" + SqlLiteral(o.FAUXPROPID) + @"',
      '" + SqlLiteral(o.FSTOCKID) + @"',
      '" + SqlLiteral(o.FSTOCKLOCID) + @"',
      '" + SqlLiteral(o.FUNITID) + @"',
      '" + SqlLiteral(o.FBASEUNITID) + @"',
      '" + SqlLiteral(o.FSECUNITID) + @"',
      " + o.FQTY + @",
      " + o.FBASEQTY + @",
      " + o.FSECUNITQTY + @",
      " + o.FISBOX + @",
      '" + SqlLiteral(o.FBOXBARCODE) + @"',
      '" + SqlLiteral(o.FBARCODE) + @"',
      " + o.FBARTYPE + @",
      " + o.FSRCINFO.FTAXPRICE + @",
      " + o.FSRCINFO.FTAXRATE + @",
      " + o.FSRCINFO.FDISCOUNTRATE + @",
      '" + SqlLiteral(o.FSTOCKSTATUSID) + @"',
      '" + SqlLiteral(o.FWWINTYPE) + @"',
     '" + SqlLiteral(o.FSRCINFO.FPAZEYFXM) + @"'
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? ", '" + SqlLiteral(o.FKFDATE) + "'\r\n" : "") + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? ", '" + SqlLiteral(o.FUSEFULDATE) + "'\r\n" : "") + @"       );
";
                                exeSqlList.Add(strSQL);
                                // Only the first row for a barcode registers its status, so split
                                // copies of the same barcode add nothing.
                                if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                {
                                    updateBarcodeList.Add(o.FBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1 ? true : false, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                                }
                                // For boxed rows the box barcode is registered too, using the
                                // stock data of the first child seen.
                                if (o.FISBOX == 1)
                                {
                                    if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                    {
                                        updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1 ? true : false, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                                    }
                                }
                            });
                        }

                        #region 插入单据头
                        string searchSql = string.Empty;
                        // 取供应商、采购组相关的数据
                        switch (sub.Value.FSRCFORMID.ToStringEx().ToUpper())
                        {
                            case "PUR_PURCHASEORDER":
                                searchSql = @"SELECT  FCOMPANYID as FDEMANDORGID,  '' AS FRECEIVEDEPTID, '' AS FRECEIVERID,FPURCHASEDEPTID AS FPURDEPTID, FPURCHASERID FROM T_PUR_POORDER
                                        WHERE FBILLNO = '" + sub.Value.FSRCBILLNO.ToStringEx().Replace("'", "''") + "'";
                                break;
                            case "PUR_RECEIVEBILL":
                                searchSql = @"SELECT FDEMANDORGID, FRECEIVEDEPTID,FRECEIVERID,FPURDEPTID,FPURCHASERID FROM T_PUR_RECEIVE
                                        WHERE FBILLNO = '" + sub.Value.FSRCBILLNO.ToStringEx().Replace("'", "''") + "'";
                                break;
                            default:
                                break;
                        }
                        string FRECEIVEDEPTID = string.Empty;
                        string FRECEIVERID = string.Empty;
                        string FPURDEPTID = string.Empty;
                        string FPURCHASERID = string.Empty;
                        string FDEMANDORGID = string.Empty;
                        // Only purchase order and receive bill sources have a lookup. For other
                        // forms, the receiving, purchasing and demand fields stay empty, apart
                        // from the demand organization fallback below.
                        if (!searchSql.IsNullOrEmpty())
                        {
                            DataTable dtData = context.Database.SqlQuery(searchSql);
                            if (dtData != null && dtData.Rows.Count > 0)
                            {
                                // A value of "0" from the source bill is treated as none and left
                                // empty.
                                if (dtData.Rows[0]["FRECEIVEDEPTID"].ToStringEx() != "0")
                                {
                                    FRECEIVEDEPTID = dtData.Rows[0]["FRECEIVEDEPTID"].ToStringEx();
                                }
                                if (dtData.Rows[0]["FRECEIVERID"].ToStringEx() != "0")
                                {
                                    FRECEIVERID = dtData.Rows[0]["FRECEIVERID"].ToStringEx();
                                }
                                if (dtData.Rows[0]["FPURDEPTID"].ToStringEx() != "0")
                                {
                                    FPURDEPTID = dtData.Rows[0]["FPURDEPTID"].ToStringEx();
                                }
                                if (dtData.Rows[0]["FPURCHASERID"].ToStringEx() != "0")
                                {
                                    FPURCHASERID = dtData.Rows[0]["FPURCHASERID"].ToStringEx();
                                }
                                if (dtData.Rows[0]["FDEMANDORGID"].ToStringEx() != "0")
                                {
                                    FDEMANDORGID = dtData.Rows[0]["FDEMANDORGID"].ToStringEx();
                                }
                            }
                        }
                        // Without a demand organization from the source bill, the head's company
                        // is used.
                        if (FDEMANDORGID.ToStringEx() == "")
                        {
                            FDEMANDORGID = sub.Value.FCOMPANYID;
                        }
                        // FDATE is set first so the head passed to NewDataRow already carries
                        // today's date.
                        sub.Value.FDATE = DateTime.Today;
                        // CreateBilllNO produces the number for T_STK_INSTOCK.FBILLNO. It must
                        // exist before the insert, and it also labels the sync task and the result
                        // message.
                        sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_STK_INSTOCK", "FBILLNO", null, null);
                        // The head uses its GUID as both UID and FINTERID, and its company as both
                        // purchase organization and company. The current user and server time fill
                        // the creator and checker fields, and FMRDEPTID and FSTOCKERID take the
                        // receiving department and receiver read from the source.
                        strSQL = @"INSERT INTO T_STK_INSTOCK(
         UID
        ,FINTERID
        ,FBILLTYPEID
        ,FTYPEID
        ,FBILLNO
        ,FBUSINESSTYPE
        ,FDATE
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSUPPLYID
        ,FSTATUS
        ,C_YMD
        ,C_USER
        ,FCHECKDATE
        ,FCHECKERID
        ,FPURCHASEORGID
        ,FCOMPANYID
        ,FCURRENCYID
        ,FEXCHANGERATE
        ,FSETTLEID
        ,FCHARGEID
        ,FMRDEPTID
        ,FSTOCKERID
        ,FPURCHASEDEPTID
        ,FPURCHASERID
        ,FDEMANDORGID
         )
VALUES(
      '" + SqlLiteral(sub.Key) + @"',
      '" + SqlLiteral(sub.Key) + @"',
      '" + SqlLiteral(sub.Value.FBILLTYPEID) + @"',
      '2' ,
      '" + SqlLiteral(sub.Value.FBILLNO) + @"',
      'CG',
      '" + sub.Value.FDATE.ToString() + @"',
      '" + SqlLiteral(sub.Value.FSRCFORMID) + @"',
      '" + SqlLiteral(sub.Value.FSRCBILLNO) + @"',
      '" + SqlLiteral(sub.Value.FSUPPLYID) + @"',
      40,
      GETDATE(),
      '" + SqlLiteral(LoginInfo.UserID) + @"',
      GETDATE(),
      '" + SqlLiteral(LoginInfo.UserID) + @"',
      '" + SqlLiteral(sub.Value.FCOMPANYID) + @"',
      '" + SqlLiteral(sub.Value.FCOMPANYID) + @"',
      '" + SqlLiteral(FCurrencyId) + @"',
      " + FExchangeRate + @",
      '" + SqlLiteral(FSettleId) + @"',
      '" + SqlLiteral(FChargeId) + @"',
      '" + SqlLiteral(FRECEIVEDEPTID) + @"',
      '" + SqlLiteral(FRECEIVERID) + @"',
      '" + SqlLiteral(FPURDEPTID) + @"',
      '" + SqlLiteral(FPURCHASERID) + @"',
      '" + SqlLiteral(FDEMANDORGID) + @"'
       );
";
                        // The head insert is appended after its entries and write-backs; all of
                        // them run in the same transaction.
                        exeSqlList.Add(strSQL);
                        #endregion
                    }
                    #endregion

                    // Barcode status statements follow all the document inserts in the same list.
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));

                    #region 需要即时同步的数据

                    List<string> needNowSyn = new List<string>();
                    // Heads allowed to sync get a sync-task statement. Those also flagged for
                    // immediate sync are remembered for the push after commit.
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        // needNowSyn holds head keys (FINTERID values), not bill numbers.
                        if (p.Value.FISNOWSYNERP) needNowSyn.Add(p.Key);
                    });
                    #endregion

                    #region 执行SQL

                    try
                    {
                        // Every collected statement runs inside one transaction. Any exception
                        // rolls the transaction back and returns the error text, so none of the
                        // collected statements is kept.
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
                    #endregion

                    #region 当前立即生成的同步到ERP

                    // The ERP push happens after commit, so its failure cannot undo the inbound.
                    // The result is still Success, with a note naming the bill numbers and the ERP
                    // message, which is empty when the result is null.
                    if (needNowSyn.Count > 0)
                    {
                        // SubmitToERP receives the database alias, the transaction type and the
                        // keys of the heads to push.
                        ToERPResult result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        if (result == null || !result.ExecuteResult)
                        {
                            jsonRet.Status = RetStatus.Success;
                            jsonRet.Data.Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】外购入库成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }
                    #endregion
                    // On success, every created bill number is listed under the "data" key, joined
                    // by ";".
                    jsonRet.Status = RetStatus.Success;
                    jsonRet.Data.Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】外购入库成功.");
                    return jsonRet;
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the transaction block, including during validation and SQL
                // building, ends as Failure with its message.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "外购入库异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Converts a value to text with ToStringEx and doubles each single quote, so the text can
        /// sit between the quotes of a SQL string literal; for example ab'c becomes ab''c.
        /// </summary>
        private static string SqlLiteral(object value)
        {
            return value.ToStringEx().Replace("'", "''");
        }
    }
}
