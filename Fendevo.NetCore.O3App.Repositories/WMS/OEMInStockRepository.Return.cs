/*
 * Posts scanned barcodes against their source bills as new stock bills, checking them first and
 * then writing every change in one transaction. The work runs in a fixed order. Barcodes are split
 * into top-level entries, which are checked against T_BD_BARCODERS, and item-level entries, where
 * box contents stand in for their box. Item entries are grouped into bill heads; for items that
 * have a source bill, each scanned base quantity is spread over the source rows' remaining
 * quantities. SQL for inventory, entry rows, barcode detail rows, heads, barcode status and sync
 * tasks is collected in exeSqlList, which the transaction runs. Bills marked for immediate sync
 * are submitted to ERP only after the commit.
 */
using Microsoft.EntityFrameworkCore;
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
using System.Threading.Tasks;

using Utils = Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public partial class OEMInStockRepository : RepositoryBase<BaseEntity>, IOEMInStockRepository
    {

        /// <summary>
        /// 受托材料退货入库
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> RetStockSubmit(InputBarCode<BD_BARCODERS5> request, List<BOS_SELBILL> selBillList)
        {
            // Starting bill type from the request; GetBillType overwrites it through its out
            // parameter for every group, so each head takes the value set for its own group.
            string billTypeID = request.billTypeID;
            // The result starts as Failure with an empty Data dictionary. Every early return below
            // sets only Message, so callers see Failure unless the code reaches one of the two
            // success paths at the end.
            RetMessage jsonRet = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            // Reused as a scratch buffer for each generated statement before the statement is
            // added to exeSqlList.
            var strSQL = string.Empty;
            // Doubles single quotes so values can sit inside the '...' literals of the generated
            // SQL, e.g. O'Neil becomes O''Neil. A null value yields null, which interpolates as an
            // empty string.
            string SqlText(object value) => value?.ToString().Replace("'", "''");
            try
            {
                // Top-level barcodes as scanned: one entry per box or loose item. Only these are
                // checked against the barcode table.
                List<BarCodeMsg<BD_BARCODERS5>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS5>>();
                // Item-level barcodes: loose items, plus the contents of every box in place of the
                // box itself. Grouping, allocation, inventory and detail rows all work from this
                // list.
                List<BarCodeMsg<BD_BARCODERS5>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS5>>();
                // A box with three items adds the box once to barcodeEntry1 and its three items to
                // barcodeEntry2. A loose item is added to both lists.
                request.barcodeList.ForEach(o =>
                {
                    // FSRCINFO is given a default here because later steps write its fields and
                    // group on them without null checks.
                    o.FSRCINFO = o.FSRCINFO ?? new BD_BARCODERS5();
                    // A value of 1 marks a box barcode, whose contents are carried in FBOXINFO.
                    if (o.FISBOX == 1)
                    {
                        // Each contained item takes the box's FID, supplier, department, customer,
                        // stock and location and is marked FISBOX = 1. The box's values replace
                        // whatever the item carried, so all items in a box post to the same place.
                        if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                        {
                            o.FBOXINFO.ForEach(x =>
                            {
                                x.FSRCINFO = x.FSRCINFO ?? new BD_BARCODERS5();
                                x.FISBOX = 1;
                                x.FID = o.FID;
                                x.FSUPPLYID = o.FSUPPLYID;
                                x.FDEPTID = o.FDEPTID;
                                x.FCUSTID = o.FCUSTID;
                                x.FSTOCKID = o.FSTOCKID;
                                x.FSTOCKLOCID = o.FSTOCKLOCID;
                            });
                        }
                        // A box with a null FBOXINFO adds nothing to barcodeEntry2. It is still
                        // checked below, but no quantity is posted for it.
                        if (o.FBOXINFO != null) barcodeEntry2.AddRange(o.FBOXINFO);
                    }
                    else
                    {
                        // A loose barcode is its own item-level entry.
                        barcodeEntry2.Add(o);
                    }
                    // Every scanned barcode, box or not, is checked against the barcode table.
                    barcodeEntry1.Add(o);
                });

                // One context serves every query and the final transaction, and it is disposed
                // when the method returns.
                using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    //检查条码表
                    foreach (var sub in barcodeEntry1)
                    {
                        // Loads the stored state of one scanned barcode by exact code. Quotes in
                        // the code are doubled, as SqlText does.
                        var dtCusor = context.Database.SqlQuery($@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='{sub.FBARCODE?.Replace("'", "''")}'");
                        // String comparisons inside the returned table ignore letter case.
                        dtCusor.CaseSensitive = false;
                        // A barcode with no stored row is rejected, and the whole submission stops
                        // at the first failing barcode.
                        if (dtCusor == null || !(dtCusor.Rows.Count > 0))
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", (sub.FBARCODE)); return jsonRet;
                        }
                        // The code must map to exactly one row; duplicates are rejected rather
                        // than one row being picked.
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", (sub.FBARCODE)); return jsonRet;
                        }
                        // From here on, the single matching row supplies the stored values.
                        DataRow selectDr = dtCusor.Rows[0];
                        // A deleted or disabled barcode is rejected whatever its type.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", (sub.FBARCODE)); return jsonRet;
                        }
                        // Only barcode types below the BarcodeType.Box value get the checks on
                        // quantity, box membership and flow state. Box-level barcodes pass after
                        // the deleted check alone.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            // The scanned quantity must equal the stored one; e.g. stored 10 and
                            // scanned 8 is rejected as changed.
                            if (selectDr["FQTY"].ToDecimal() != sub.FQTY)
                            {
                                jsonRet.Message = string.Format("条码【{0}】数量已经改变!", (sub.FBARCODE)); return jsonRet;
                            }
                            // An item already packed into a box cannot be posted as a loose item.
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", (sub.FBARCODE)); return jsonRet;
                            }
                            //检查流程是否可流转
                            var errorMsg = CheckBill.CheckBarCodeStatus((request.TranType.ToUpperEx()), selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE, "");
                            // CheckBarCodeStatus returns an empty string when the barcode's stock
                            // status allows this transaction type; any other text becomes the
                            // failure message.
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg; return jsonRet;

                            }
                        }
                    }

                    // Bill heads keyed by a new GUID, which is also written as the head's
                    // FINTERID.
                    Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>();
                    // Item entries for each head, under the same GUID key as dicHead. The write
                    // loop below relies on both dictionaries being filled together for every head.
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS5>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS5>>>();

                    // 处理无源单
                    var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FCUSTID }).ToList();
                    // One head is built per group of barcodes that have no source form, split by
                    // bill number and customer.
                    foreach (var sub in notSoureGroups)
                    {
                        // Looks up the flow settings whose source form matches the group's empty
                        // source form. The head below reads the sync flags from this entry.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        // GetBillType returns an error text or an empty string, and gives the bill
                        // type through billTypeID.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        // A non-empty message from GetBillType ends the submission before anything
                        // is written.
                        if (!string.IsNullOrEmpty(jsonRet.Message)) { return jsonRet; }
                        //头
                        var newID = Guid.NewGuid().ToString();
                        // Head for a bill without a source document. The sync flags come from the
                        // matching flow settings, and the organisation comes from the request as
                        // it stands.
                        dicHead.Add(newID, new HEAD
                        {
                            FBILLTYPEID = billTypeID,//单据类型
                            FINTERID = newID,//单据头内码
                            FCUSTID = sub.Key.FCUSTID,//客户
                            FTRANTYPE = request.TranType,//事物类型
                            FSRCFORMID = sub.Key.FSRCFORMID,//来源单据类型
                            FSRCBILLNO = sub.Key.FSRCBILLNO,//来源单号
                            FCOMPANYID = request.orgID,//入库组织
                            FISSYNTOERP = selBill.FCANSYNERP,//是否可以同步到ERP
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK,//是否马上同步到ERP
                        });

                        //节点
                        List<BarCodeMsg<BD_BARCODERS5>> notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS5>>();
                        //遍历条码数据
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx() && o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx() && o.FCUSTID == sub.Key.FCUSTID).ToList());
                        // Blanks every source link on the matched items, including the FSRCINFO
                        // receive fields. This runs before myInBillList is built, so myInBillList
                        // sees the blanked values, and the with-source grouping below skips these
                        // items because their FSRCFORMID is now empty.
                        notSourceEntry2.ForEach(o =>
                        {
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;
                            //受托出库，源单信息
                            o.FSRCINFO.FOEMRECEIVEID = string.Empty;
                            o.FSRCINFO.FOEMRECEIVEENTRYID = 0;
                            o.FSRCINFO.FOEMRECEIVEBILLNO = string.Empty;
                            o.FSRCINFO.FOEMRECEIVEDETAILID = string.Empty;
                        });
                        // The head and its items share newID, which the write loop uses to pair
                        // them.
                        dicEntry2.Add(newID, notSourceEntry2);
                    }

                    // Flat projection of the item-level entries, taken after the no-source
                    // blanking. It is passed to CalculateInventory and is the pool from which
                    // allocation picks items per source bill. It carries no FSRCID, FSRCENTRYID or
                    // FSRCDETAILID; allocation fills those in.
                    List<BarCodeMsg<BD_BARCODERS5>> myInBillList = barcodeEntry2
                        .Select(o => new BarCodeMsg<BD_BARCODERS5>
                        {
                            FUSEFULDATE = o.FUSEFULDATE,
                            FSTOCKSTATUSID = o.FSTOCKSTATUSID,//状态
                            FID = o.FID,
                            FCUSTID = o.FCUSTID,
                            FISBOX = o.FISBOX,//是否整箱
                            FBOXBARCODE = o.FBOXBARCODE,//箱码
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
                            FSRCINFO = o.FSRCINFO, //此业务无实际用途
                            FKEEPERID=o.FKEEPERID,
                            FKEEPERTYPEID=o.FKEEPERTYPEID,
                            FOWNERID=o.FOWNERID,
                            FOWNERTYPEID=o.FOWNERTYPEID,
                        }).ToList();

                    //处理有源单
                    var havaSoureGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID, o.FCUSTID }).ToList(); foreach (var haveSourceGroup in havaSoureGroups)
                    {
                        //因为一张源单的物料可以在多张WMS提货订单上，所以源单信息要进行数量核减
                        #region
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID);
                        // The flow settings for the source form must exist; they decide which
                        // dimensions are matched, whether quantity is capped, and how ERP sync
                        // behaves.
                        if (selBill == null)
                        {
                            jsonRet.Message = "受托出库异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return jsonRet;
                        }
                        // GetSoureBillData returns SQL text for reading the source bill's rows for
                        // this organisation and transaction type. An empty result means no query
                        // is set up for the form.
                        var tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType.ToUpperEx(), selBill.FSRCFORMID, haveSourceGroup.Key.FSRCBILLNO, 0);
                        // No query text means the source bill cannot be read, so the submission
                        // stops.
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "受托出库异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】查询信息未设置!";
                            return jsonRet;
                        }
                        string FCOMPANYID = string.Empty;
                        // Rows of the source bill with their remaining base quantities. Allocation
                        // below decrements these objects in memory only, so that several groups
                        // and items drawing on the same rows see each other's use.
                        var hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        // A source bill with no rows is rejected.
                        if (hisSourceBill == null || !(hisSourceBill.Count > 0))
                        {
                            jsonRet.Message = "受托出库异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }

                        // Rejects the bill only when every row has nothing left; e.g. remaining
                        // quantities 0 and 5 pass, 0 and 0 fail.
                        if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            jsonRet.Message = "受托出库异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中可出库数量小于等于零!";
                            return jsonRet;
                        }

                        // The organisation comes from the request when one is given, otherwise
                        // from the first source row.
                        if (request.orgID.IsNullOrEmpty())
                        {
                            FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                        }
                        else
                        {
                            FCOMPANYID = request.orgID;
                        }
                        // The bill type is resolved from the source form and the first source
                        // row's bill type.
                        jsonRet.Message = GetBillType(haveSourceGroup.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message)) { return jsonRet; }


                        // Items of this source bill and customer, grouped by material, item
                        // number, lot, auxiliary property and expiry date. This filter does not
                        // test FID; inputMtrlList below adds the FID match.
                        var barcodeGroups = barcodeEntry2.Where(o => o.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID && o.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO && o.FCUSTID == haveSourceGroup.Key.FCUSTID)
                                                    .GroupBy(o =>new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT,o.FAUXPROPID,o.FKFDATE});
                        //创建单据体中间表
                        List<TargetGroup> tempEntryGroups = new List<TargetGroup>();
                        // Copies each distinct key into a TargetGroup so that the unchecked
                        // dimensions can be blanked before regrouping.
                        foreach (var bill in barcodeGroups)
                        {
                            tempEntryGroups.Add(new TargetGroup
                            {
                                FMATERIALID = bill.Key.FMATERIALID,
                                FITEMNUMBER = bill.Key.FITEMNUMBER,
                                FLOT = bill.Key.FLOT,
                                FAUXPROPID= bill.Key.FAUXPROPID,
                                FKFDATE= bill.Key.FKFDATE,
                            });
                        }
                        // When lot matching is off, lot is cleared so it no longer splits groups.
                        // For example, material M scanned in lots L1 and L2 collapses to one group
                        // below and is allocated once.
                        if (!selBill.FISCHECKLOT)
                        {
                            tempEntryGroups.ForEach(o => o.FLOT = string.Empty);
                        }
                        // The same collapse is applied to the auxiliary property when it is not
                        // checked.
                        if (!selBill.FISCHECKAUX)
                        {
                            tempEntryGroups.ForEach(o => o.FAUXPROPID = string.Empty);
                        }
                        // The same collapse is applied to the expiry date when it is not checked.
                        if (!selBill.FISCHECKKFDATE)
                        {
                            tempEntryGroups.ForEach(o => o.FKFDATE = string.Empty);
                        }
                        // Regrouping removes the duplicates the blanking created, so each
                        // remaining key is allocated once.
                        var myBillGroups = tempEntryGroups.GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });
                        // Collects the allocated items for this head: split copies first, then the
                        // original items, for each key in turn.
                        List<BarCodeMsg<BD_BARCODERS5>> materialList = new List<BarCodeMsg<BD_BARCODERS5>>();
                        //遍历毕亚来选择物料数据
                        foreach (var bill in myBillGroups)
                        {
                            // Source rows for the material, ordered by FSRCENTRYID so that
                            // allocation fills the lowest-numbered rows first.
                            var srcBillList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();
                            // The scanned items from myInBillList that belong to this source bill,
                            // FID, customer and material, passed through CreateDeepCopy.
                            // Allocation rewrites the quantities and source links of these items.
                            var inputMtrlList = myInBillList.Where(o => o.FSRCFORMID.Equals(haveSourceGroup.Key.FSRCFORMID) && o.FSRCBILLNO.Equals(haveSourceGroup.Key.FSRCBILLNO) && o.FID == haveSourceGroup.Key.FID && o.FCUSTID == haveSourceGroup.Key.FCUSTID && o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy();
                            // With lot checking on, source rows and scanned items are both
                            // narrowed to the exact lot, and a lot missing from the source bill is
                            // rejected.
                            if (selBill.FISCHECKLOT)
                            {
                                srcBillList = srcBillList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (srcBillList == null || !(srcBillList.Count > 0))
                                {
                                    jsonRet.Message = "受托出库异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }
                                inputMtrlList = inputMtrlList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }
                            // A source row with no auxiliary property matches any scanned value; a
                            // row that has one must match exactly. Scanned items must match
                            // exactly.
                            if (selBill.FISCHECKAUX)
                            {
                                srcBillList = srcBillList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                                if (srcBillList == null || !(srcBillList.Count > 0))
                                {
                                    jsonRet.Message = "受托出库异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }
                                inputMtrlList = inputMtrlList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }
                               
                            // A source row with FKFPERIOD 0 matches any expiry date. A row with a
                            // shelf life must have a date that CompareTime reports as equal to the
                            // group's date.
                            if (selBill.FISCHECKKFDATE)
                            {
                                srcBillList = srcBillList.Where(o => (o.FKFPERIOD==0||(o.FKFPERIOD > 0&&!o.FKFDATE.IsNullOrEmpty()&& ((o.FKFDATE).CompareTime(bill.Key.FKFDATE) == 0)))).ToList();
                                if (srcBillList == null || !(srcBillList.Count > 0))
                                {
                                    jsonRet.Message = "受托出库异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }
                                inputMtrlList = inputMtrlList.Where(o =>o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }

                            // With quantity control on, the scanned total may not exceed the
                            // summed remainder; e.g. scanned 12 against rows of 6 and 4 (total 10)
                            // is rejected with both totals shown.
                            if (selBill.FISCONTROLQTY)
                            {
                                if (inputMtrlList.Sum(o => o.FBASEQTY) > srcBillList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    jsonRet.Message = "受托出库异常：源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描数量【" + inputMtrlList.Sum(o => o.FBASEQTY).ToString() + "】>可退库数量【" + srcBillList.Sum(o => o.FBASEREMINANQTY).ToString() + "】!";
                                    return jsonRet;
                                }
                            }
                            #region 计算源单信息
                            // Holds the extra lines created when one scanned item spreads over
                            // several source rows.
                            List<BarCodeMsg<BD_BARCODERS5>> newList = new List<BarCodeMsg<BD_BARCODERS5>>();
                            // Each scanned item's base quantity is spread over the source rows in
                            // order. Rows are decremented as they are used, so later items see
                            // only what earlier items left.
                            foreach (var inputMtrl in inputMtrlList)
                            {
                                // Base quantity of this item still to be placed.
                                decimal tempQty = inputMtrl.FBASEQTY;
                                // True until the first portion is placed. The first portion
                                // rewrites the item itself; every later portion becomes a copy.
                                bool isScan = true;
                                // The loop ends when every source row has been tried or nothing is
                                // left to place.
                                for (int i = 0; i < srcBillList.Count && tempQty > 0; i++)
                                {
                                    //检查此行是否可以分配
                                    var remainQty = srcBillList[i].FBASEREMINANQTY;
                                    // Rows with nothing left are skipped. When quantity is not
                                    // controlled, the last row is never skipped, so it takes any
                                    // overflow.
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < srcBillList.Count - 1))
                                    {
                                        continue;
                                    }
                                    // The row can take everything that is left: e.g. remaining 5
                                    // and tempQty 3 leaves the row at 2 and ends the item.
                                    if (remainQty >= tempQty)
                                    {
                                        //修改可出库数量为原有的数量-扫描的数量
                                        srcBillList[i].FBASEREMINANQTY = remainQty - tempQty;
                                        // First portion of this item: the item keeps its barcode
                                        // and takes this row's source links and quantity.
                                        if (isScan)
                                        {
                                            //需要写的数量
                                            isScan = false;
                                            inputMtrl.FBASEQTY = tempQty;
                                            // GetMaterQty2 derives the unit quantity FQTY from the
                                            // base quantity, using the material, base unit and
                                            // unit.
                                            inputMtrl.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty, 6);
                                            //受托出库，源单信息
                                            inputMtrl.FSRCID = srcBillList[i].FSRCID;//源单ID
                                            inputMtrl.FSRCENTRYID = srcBillList[i].FSRCENTRYID;//源单行号
                                            inputMtrl.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                            inputMtrl.FSRCBILLNO = srcBillList[i].FSRCBILLNO;
                                            inputMtrl.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                            inputMtrl.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                            inputMtrl.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                            inputMtrl.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;
                                        }
                                        else
                                        {
                                            //克隆 
                                            var tNewItem = inputMtrl.CreateDeepCopy();
                                            // A copied portion gets only its share of base
                                            // quantity. Its secondary-unit quantity is zeroed so
                                            // the item's secondary quantity is not counted twice.
                                            tNewItem.FBASEQTY = tempQty;
                                            // Only the first portion, the original item, keeps the
                                            // scanned secondary quantity.
                                            tNewItem.FSECUNITQTY = 0;
                                            tNewItem.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty, 6);
                                            tNewItem.FSRCID = srcBillList[i].FSRCID;//源单ID
                                            tNewItem.FSRCENTRYID = srcBillList[i].FSRCENTRYID;//源单行号
                                            tNewItem.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = srcBillList[i].FSRCBILLNO;
                                            tNewItem.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                            tNewItem.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                            tNewItem.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                            tNewItem.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;
                                            newList.Add(tNewItem);
                                        }
                                        // All of the item is placed, so the scan of source rows
                                        // stops.
                                        tempQty = 0;
                                        break;
                                    }
                                    else if (remainQty < tempQty)
                                    {
                                        // The row cannot take everything, so it is used up
                                        // completely.
                                        srcBillList[i].FBASEREMINANQTY = 0;
                                        //判断是不是当前行是不是最后一行
                                        if (i == srcBillList.Count - 1)
                                        {
                                            // On the last row the whole remainder is booked to it,
                                            // even beyond what the row had left. This case is
                                            // reached only when quantity is not controlled or
                                            // earlier rows ran short; e.g. rows [2] and item 5
                                            // give one line of 5 on that row.
                                            if (isScan)
                                            {
                                                //需要写的数量
                                                isScan = false;
                                                inputMtrl.FBASEQTY = tempQty;
                                                inputMtrl.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty, 6);
                                                //受托出库，源单信息
                                                inputMtrl.FSRCID = srcBillList[i].FSRCID;//源单ID
                                                inputMtrl.FSRCENTRYID = srcBillList[i].FSRCENTRYID;//源单行号
                                                inputMtrl.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                                inputMtrl.FSRCBILLNO = srcBillList[i].FSRCBILLNO;
                                                inputMtrl.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                                inputMtrl.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                                inputMtrl.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                                inputMtrl.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;
                                            }
                                            else
                                            {
                                                //克隆 
                                                var tNewItem = inputMtrl.CreateDeepCopy();
                                                tNewItem.FBASEQTY = tempQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, tempQty, 6);
                                                tNewItem.FSRCID = srcBillList[i].FSRCID;//源单ID
                                                tNewItem.FSRCENTRYID = srcBillList[i].FSRCENTRYID;//源单行号
                                                tNewItem.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = srcBillList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                                tNewItem.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                                tNewItem.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;
                                                newList.Add(tNewItem);
                                            }
                                            //最后一行数量为零
                                            tempQty = 0;
                                            // Nothing is left to place once the last row has
                                            // absorbed the remainder.
                                            break;
                                        }
                                        else
                                        {
                                            // Not the last row, so the row's remainder is taken
                                            // and the rest moves on to the next row.
                                            if (isScan)
                                            {
                                                //需要写的数量
                                                isScan = false;

                                                // Worked case: item 10, rows 6, 3, 5. Here the item
                                                // becomes 6 on the first row. A copy of 3 follows on
                                                // the second row and a copy of 1 on the third, which
                                                // is left with 4.
                                                inputMtrl.FBASEQTY = remainQty;
                                                inputMtrl.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, remainQty, 6);
                                                //受托出库，源单信息
                                                inputMtrl.FSRCID = srcBillList[i].FSRCID;//源单ID
                                                inputMtrl.FSRCENTRYID = srcBillList[i].FSRCENTRYID;//源单行号
                                                inputMtrl.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                                inputMtrl.FSRCBILLNO = srcBillList[i].FSRCBILLNO;
                                                inputMtrl.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                                inputMtrl.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                                inputMtrl.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                                inputMtrl.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;
                                            }
                                            else
                                            {
                                                //克隆 
                                                var tNewItem = inputMtrl.CreateDeepCopy();
                                                tNewItem.FBASEQTY = remainQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, inputMtrl.FMATERIALID, inputMtrl.FBASEUNITID, inputMtrl.FUNITID, remainQty, 6);
                                                tNewItem.FSRCID = srcBillList[i].FSRCID;//源单ID
                                                tNewItem.FSRCENTRYID = srcBillList[i].FSRCENTRYID;//源单行号
                                                tNewItem.FSRCDETAILID = srcBillList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = srcBillList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FOEMRECEIVEID = srcBillList[i].FSRCID;
                                                tNewItem.FSRCINFO.FOEMRECEIVEENTRYID = srcBillList[i].FSRCENTRYID;
                                                tNewItem.FSRCINFO.FOEMRECEIVEBILLNO = srcBillList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FOEMRECEIVEDETAILID = srcBillList[i].FSRCDETAILID;
                                                newList.Add(tNewItem);
                                            }
                                            // The rest carries on to the next row.
                                            tempQty -= remainQty;
                                        }
                                    }
                                }
                            }
                            #endregion
                            // Split copies and the rewritten originals together form the lines of
                            // this head.
                            materialList.AddRange(newList);
                            materialList.AddRange(inputMtrlList);
                        }

                        //头
                        var newID = Guid.NewGuid().ToString();
                        // Head for this source bill group. Its organisation is the one resolved
                        // above, and its sync flags come from the flow settings.
                        dicHead.Add(newID, new HEAD
                        {
                            FBILLTYPEID = billTypeID,//单据类型
                            FINTERID = newID,//单据头内码
                            FCUSTID = haveSourceGroup.Key.FCUSTID,//客户
                            FTRANTYPE = request.TranType,//事物类型
                            FSRCFORMID = haveSourceGroup.Key.FSRCFORMID,//来源单据类型
                            FSRCBILLNO = haveSourceGroup.Key.FSRCBILLNO,//来源单号
                            FCOMPANYID = FCOMPANYID,//入库组织
                            FISSYNTOERP = selBill.FCANSYNERP,//是否可以同步到ERP
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK,//是否马上同步到ERP
                        });
                        // The allocated lines are stored under the same key as the head.
                        dicEntry2.Add(newID, materialList);
                        #endregion
                    }

                    //写明细表
                    int entryID = 1;
                    // Every statement is collected here first and then run in one transaction, so
                    // nothing is written if any step fails before commit.
                    List<string> exeSqlList = new List<string>();
                    // Barcode codes to update after posting, each stored once with its stock,
                    // location, box flag and status.
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();

                    //写库存
                    var retMess = APPWmsCommonFunc.CalculateInventory(context, request.orgID, myInBillList, false, ref exeSqlList);
                    // CalculateInventory receives the item-level projection and exeSqlList by ref.
                    // A non-empty return message stops the submission before any SQL runs.
                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess; return jsonRet;
                    }

                    // For each head, entry rows, barcode detail rows and the header insert are
                    // generated in turn.
                    foreach (var head in dicHead)
                    {
                        // Entry numbering restarts at 1 for each head.
                        entryID = 1;
                        // A matching key is always present, because every head was added to
                        // dicEntry2 under the same key.
                        var dicvalue = dicEntry2.First(p => p.Key.Equals(head.Key));
                        // A head with no lines gets no entry rows, but its detail loop and header
                        // insert still run.
                        if (dicvalue.Value.Count != 0)
                        {
                            //创建物料体相关SQL

                            var material = dicvalue.Value.GroupBy(o => new { o.FUSEFULDATE, o.FSTOCKSTATUSID, o.FKEEPERTYPEID, o.FKEEPERID, o.FOWNERTYPEID, o.FOWNERID, o.FID, o.FMATERIALID, o.FCUSTID, o.FUNITID, o.FSECUNITID, o.FBASEUNITID, o.FLOT, o.FAUXPROPID, o.FKFDATE, o.FSTOCKID, o.FSTOCKLOCID, o.FSUPPLYID, o.FSRCFORMID, o.FSRCID, o.FSRCBILLNO, o.FSRCENTRYID, o.FSRCDETAILID, o.FSRCINFO.FOEMRECEIVEID, o.FSRCINFO.FOEMRECEIVEBILLNO, o.FSRCINFO.FOEMRECEIVEENTRYID, o.FSRCINFO.FOEMRECEIVEDETAILID });
                            // Each group of identical lines, down to source detail and keeper and
                            // owner, becomes one entry row with summed quantities; e.g. three
                            // barcodes of 4 on the same source detail give one row of 12.
                            foreach (var data in material)
                            {
                                // The new entry's detail id, later stamped on its barcode lines as
                                // FBODYID.
                                var materialDetailId = Guid.NewGuid().ToString();
                                // Unit quantity summed over the barcodes in the group.
                                var pickQty = data.Sum(o => o.FQTY);
                                // Base quantity summed over the barcodes in the group.
                                var pickBaseQty = data.Sum(o => o.FBASEQTY);
                                // Secondary-unit quantity summed over the barcodes in the group.
                                // Split copies add zero here.
                                var secUnitQty = data.Sum(o => o.FSECUNITQTY);
                                // FMUSTQTY and FREALQTY both receive the summed unit quantity.
                                // FKFDATE and FUSEFULDATE are added to both the column list and
                                // the values only when they parse as dates, so the column count
                                // and the value count always agree.
                                strSQL = $@"INSERT INTO T_STK_OEMOUTSTOCKENTRY(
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
                                        {(Utils.CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? "   ,FKFDATE" : "")}
                                        {(Utils.CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE" : "")}
                                         )
                                VALUES(
                                      '{ Guid.NewGuid().ToString()}',
                                      '{head.Key}',
                                      {entryID++},
                                      '{materialDetailId}',
                                      '{SqlText(data.Key.FSRCFORMID)}',
                                      '{SqlText(data.Key.FSRCID)}',
                                      '{SqlText(data.Key.FSRCBILLNO)}',
                                      {data.Key.FSRCENTRYID},
                                      '{SqlText(data.Key.FSRCDETAILID)}',
                                      '{SqlText(data.Key.FMATERIALID)}',
                                      '{SqlText(data.Key.FLOT)}',
                                      '{SqlText(data.Key.FAUXPROPID)}',
                                      '{SqlText(data.Key.FSTOCKID)}',
                                      '{SqlText(data.Key.FSTOCKLOCID)}',
                                      '{SqlText(data.Key.FUNITID)}',
                                      '{SqlText(data.Key.FBASEUNITID)}',
                                       {pickQty},
                                       {pickQty},
                                       {pickBaseQty},
                                      '{SqlText(data.Key.FSECUNITID)}',
                                       {secUnitQty} ,
                                      '{SqlText(data.Key.FKEEPERTYPEID)}',
                                      '{SqlText(data.Key.FKEEPERID)}',
                                      '{SqlText(data.Key.FOWNERTYPEID)}',
                                      '{SqlText(data.Key.FOWNERID)}',
                                      '{SqlText(data.Key.FSTOCKSTATUSID)}'
                                      {(Utils.CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? ", '" + SqlText(data.Key.FKFDATE) + "'" : "")}
                                      {(Utils.CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? ", '" + SqlText(data.Key.FUSEFULDATE) + "'" : "")}
                                       );
                                     ";
                                // Queued after the inventory statements from CalculateInventory.
                                exeSqlList.Add(strSQL);
                                // Stamps the new detail id as FBODYID on the lines in this group,
                                // so that the barcode detail rows below can point to their entry
                                // row.
                                dicvalue.Value.Where(o => o.FID == data.Key.FID && o.FCUSTID == data.Key.FCUSTID && o.FMATERIALID == data.Key.FMATERIALID && o.FUNITID == data.Key.FUNITID && o.FBASEUNITID == data.Key.FBASEUNITID && o.FLOT == data.Key.FLOT && o.FAUXPROPID == data.Key.FAUXPROPID && o.FKFDATE == data.Key.FKFDATE && o.FUSEFULDATE == data.Key.FUSEFULDATE && o.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID
                                && o.FSTOCKID == data.Key.FSTOCKID && o.FSTOCKLOCID == data.Key.FSTOCKLOCID
                                && o.FSRCDETAILID == data.Key.FSRCDETAILID).ForEach(o => o.FBODYID = materialDetailId);
                            }
                        }

                        // Barcode detail rows are numbered from 1 again, separately from the entry
                        // rows.
                        entryID = 1;
                        //修改条码表
                        dicvalue.Value.ForEach(o =>
                        {
                            strSQL = $@"INSERT INTO T_STK_OEMOUTSTOCKENTRY1(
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
                                        {(Utils.CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? "   ,FKFDATE" : "")}
                                        {(Utils.CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE" : "")}
                                        ,FBOXBARCODE
                                         )
                                VALUES(
                                      '{Guid.NewGuid().ToString()}',
                                      '{o.FBODYID}',
                                      '{head.Key}',
                                      {entryID++},
                                      '{Guid.NewGuid().ToString()}',
                                       2,
                                      '{SqlText(o.FSRCFORMID)}',
                                      '{SqlText(o.FSRCID)}',
                                      '{SqlText(o.FSRCBILLNO)}',
                                      {o.FSRCENTRYID},
                                      '{SqlText(o.FSRCDETAILID)}',
                                      '{SqlText(o.FMATERIALID)}',
                                      '{SqlText(o.FLOT)}',
                                      '{SqlText(o.FAUXPROPID)}',
                                      '{SqlText(o.FSTOCKID)}',
                                      '{SqlText(o.FSTOCKLOCID)}',
                                      '{SqlText(o.FUNITID)}',
                                      '{SqlText(o.FBASEUNITID)}',
                                       {o.FQTY},
                                       {o.FBASEQTY},
                                       {o.FISBOX},
                                      '{SqlText(o.FBARCODE)}',
                                      '{SqlText(o.FSECUNITID)}',
                                       {o.FSECUNITQTY},
                                      '{SqlText(o.FKEEPERTYPEID)}',
                                      '{SqlText(o.FKEEPERID)}',
                                      '{SqlText(o.FOWNERTYPEID)}',
                                      '{SqlText(o.FOWNERID)}',
                                      '{SqlText(o.FBARTYPE)}',
                                      '{SqlText(o.FSTOCKSTATUSID)}'
                                      {(Utils.CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? ", '" + SqlText(o.FKFDATE) + "'" : "")}
                                      {(Utils.CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? ", '" + SqlText(o.FUSEFULDATE) + "'" : "")}
                                             ,'{SqlText(o.FBOXBARCODE)}'
                                       );
                                     ";
                            // One detail row per line. A barcode split over several source rows
                            // yields several detail rows with the same FBARCODE.
                            exeSqlList.Add(strSQL);
                            // Dictionary.Add throws on a duplicate key. The ContainsKey test keeps
                            // only the first line of each barcode, which matters because split
                            // copies share a barcode.
                            if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                            {
                                updateBarcodeList.Add(o.FBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1 ? true : false, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                            }
                            // For an item from a box, the box code is also queued, taking the
                            // stock, location and status of the first item seen from that box.
                            if (o.FISBOX == 1)
                            {
                                //处理箱码
                                if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                {
                                    // The box entry is stored with FISBOX set to true, since only
                                    // box items reach this branch.
                                    updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1 ? true : false, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                                }
                            }

                        });
                        //单据头

                        head.Value.FDATE = DateTime.Today;
                        // Each head is dated today and numbered through CreateBilllNO from a row
                        // built from the head. FBILLNO must be set here because the header insert
                        // and the sync tasks both use it.
                        head.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(head.Value), request.TranType, "T_STK_OEMINSTOCK", "FBILLNO", null, null);
                        // Header row with FTYPEID 2 and FSTATUS 40. Creation and check time both
                        // come from the database clock, and the current user is recorded as both
                        // creator and checker.
                        strSQL = $@"INSERT INTO T_STK_OEMOUTSTOCK(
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
                                   '{Guid.NewGuid().ToString().ToStringEx()}',
                                   '{head.Key}',
                                   '{SqlText(head.Value.FBILLTYPEID)}',
                                   '{head.Value.FBILLNO}',
                                   '{head.Value.FDATE.ToString()}',
                                    2,
                                   '{SqlText(head.Value.FSRCFORMID)}',
                                   '{SqlText(head.Value.FSRCBILLNO)}',
                                   '{SqlText(head.Value.FCUSTID)}',
                                    40,
                                   GETDATE(),
                                   '{LoginInfo.UserID}',
                                   GETDATE(),
                                   '{LoginInfo.UserID}',
                                   '{SqlText(head.Value.FCOMPANYID)}'
                                       );
                               ";
                        // The header statement follows its own entry and detail statements in the
                        // list.
                        exeSqlList.Add(strSQL);
                    }

                    // Barcode status updates are queued once, after all heads, for every barcode
                    // and box collected above.
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType.ToUpperEx(), updateBarcodeList));

                    // Keys (FINTERID) of the heads to send to ERP right after the commit.
                    List<string> needNowSyn = new List<string>();
                    //写入同步表
                    dicHead.Where(o => o.Value.FISSYNTOERP == true).ForEach(p =>
                    {
                        // A sync task is queued for each head whose flow allows ERP sync. It is
                        // written in the same transaction as the bill, so it exists only if the
                        // bill does.
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType.ToUpperEx(), p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        // Only heads flagged for immediate sync are submitted once the commit
                        // succeeds.
                        if (p.Value.FISNOWSYNERP)
                        {
                            needNowSyn.Add(p.Key);
                        }
                    });
                    // Inventory, entries, details, heads, barcode status and sync tasks are
                    // committed together or not at all.
                    try
                    {
                        // The transaction is opened on the same context that the statements run
                        // on.
                        await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                        // All queued statements are run in list order within the open transaction.
                        context.Database.SqlQuery(exeSqlList);
                        await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Any failure rolls back the whole batch; the returned message carries the
                        // exception text and Status stays Failure.
                        await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }

                    //提交到ERP
                    if (needNowSyn.Count > 0)
                    {
                        // Runs only after a successful commit, so a failed ERP submit leaves the
                        // WMS bills in place.
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        // A null result counts as a failed submission.
                        if (result == null || !result.ExecuteResult)
                        {
                            // Success is still reported because the bills are committed; the
                            // message lists the bill numbers together with the ERP sync failure
                            // text.
                            jsonRet.Status = RetStatus.Success;
                            jsonRet.Data.Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】受托加工材料出库成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }
                    // Normal success: every bill number is listed, joined by semicolons.
                    jsonRet.Status = RetStatus.Success;
                    jsonRet.Data.Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】受托加工材料出库成功.");
                    return jsonRet;
                }
            }
            catch (Exception ex)
            {
                // Catches any exception from validation, grouping, allocation or SQL building.
                // Nothing has been written at that point, unless the exception comes from the ERP
                // submit after the commit.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = $"受托加工材料出库异常," + ex.Message;
                return jsonRet;
            }


        }
    }
}
