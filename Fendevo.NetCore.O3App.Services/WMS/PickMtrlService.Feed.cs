/*
 * Turns a list of scanned barcodes into feed-material bills of type PRD_FEEDMTRL. FeedMtrlSubmit
 * validates every barcode and expands box codes into their contents. It groups the barcodes into
 * heads: one per no-source group, and one per source bill, entry and department. For sourced
 * groups it spreads barcode quantities over the remaining quantities of the source lines,
 * splitting barcodes where needed. It queues SQL for stock deduction, new T_PRD_PPBOMENTRY rows,
 * T_PRD_FEEDMTRLENTRY rows, PPBOM quantity updates, T_PRD_FEEDMTRL heads and barcode status, and
 * runs them in one transaction. Bills flagged for ERP are then sent with SubmitToERP;
 * EscapeSqlText doubles quotes in values placed into SQL text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
     
        /// <summary>
        /// Returns Status Success only after the transaction has changed at least one row. Every
        /// validation failure returns early with Status Failure and a message, and the SQL built
        /// here runs only in the single ExecuteTransactionAsync call near the end. The items of
        /// request.barcodeList are changed in place: box contents receive the box's fields, and
        /// no-source barcodes lose their source fields.
        /// </summary>
        public async Task<RetMessage> FeedMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Set to the fixed value PRD_FEEDMTRL below. That one value drives the flow lookup,
            // the barcode status check, the source-bill query, each head's FTRANTYPE and the final
            // barcode status update.
            string billType = String.Empty;
            // Starts from the request, but every GetBillType call overwrites it through its out
            // argument. Each head therefore stores the bill type resolved for its own group.
            string billTypeID = request.billTypeID;

            // Shared result object. It starts as Failure with an empty Data dictionary; validation
            // failures set only Message and return it, and the success paths switch Status and add
            // a "data" entry.
            RetMessage retMsg = new RetMessage();
            retMsg.Status = RetStatus.Failure;
            retMsg.Message = string.Empty;
            retMsg.Data = new Dictionary<string, object>();

            try
            {
                // The context serves only the direct SqlQueryString reads of T_PRD_PPBOMENTRY
                // further down, while the statements built here go into sqlStrList. The using
                // block disposes it on every return, the early ones included.
                using (APPServerContext appdbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // A null or empty list fails at once. This return builds a fresh RetMessage
                    // with only Status and Message, unlike the later returns, which reuse retMsg.
                    if (request.barcodeList == null || request.barcodeList.Count <= 0)
                    {
                        return new RetMessage { Status = RetStatus.Failure, Message = "提交信息为空" };
                    }

                    string exeResult;

                    billType = "PRD_FEEDMTRL";
                    string companyId;

                    // Flat list of single barcodes, with box codes replaced by their contents.
                    // Every later grouping, the inventory list and the allocation work from it.
                    List<BarCodeMsg<BD_BARCODERS2>> expandBarcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();

                    //获取出入库流程单据对应关系
                    List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, billType);
                    // selBillList holds the in/out flow rows for this organisation and bill type.
                    // Each group later finds its row by FSRCFORMID, so an empty result stops the
                    // submit before any barcode is looked up.
                    if (selBillList == null || selBillList.Count <= 0)
                    {
                        return new RetMessage { Status = RetStatus.Failure, Message = "生产补料对应的出入库流程信息未找到" };
                    }
                    //验证条码
                    foreach (BarCodeMsg<BD_BARCODERS2> bar in request.barcodeList)
                    {
                        // Each scanned barcode must resolve to exactly one check record. Zero
                        // records fail, more than one fail, and a record whose FDELETED is true
                        // fails as disabled.
                        var result = await _pickMtrlRepository.GetBarcodeCheckInfoAsync(bar.FBARCODE);
                        if (result.Count == 0)
                        {
                            retMsg.Message = "条码【" + bar.FBARCODE + "】信息未找到!";
                            return retMsg;
                        }
                        if (result.Count > 1)
                        {
                            retMsg.Message = "条码【" + bar.FBARCODE + "】信息存在多条记录!";
                            return retMsg;
                        }
                        BarcodeCheckInfo check = result.FirstOrDefault();
                        if (check.FDELETED.ToBoolean())
                        {
                            retMsg.Message = "条码【" + bar.FBARCODE + "】已禁用!";
                            return retMsg;
                        }

                        // Only barcode types below BarcodeType.Box are tested for already being in
                        // a box and for a stock status that CheckBill.CheckBarCodeStatus accepts
                        // for this bill type. Any non-empty string it returns becomes the failure
                        // message.
                        if (check.FBARTYPE.ToInt() < (int)BarcodeType.Box)//箱码不处理
                        {
                            if (check.FINBOX.ToBoolean())
                            {
                                retMsg.Message = "条码【" + bar.FBARCODE + "】不符规则，原因:已入箱!";
                                return retMsg;
                            }

                            exeResult = CheckBill.CheckBarCodeStatus(billType, check.FSTOCKSTATUS.ToInt(), bar.FBARCODE);
                            if (!string.IsNullOrEmpty(exeResult))
                            {
                                retMsg.Message = exeResult;
                                return retMsg;
                            }
                        }
                    }

                    // Second pass, reached only after every barcode has passed validation. Box
                    // codes are replaced by their contents, and other barcodes are kept as they
                    // are.
                    foreach (BarCodeMsg<BD_BARCODERS2> bar in request.barcodeList)
                    {
                        // FSRCINFO is created when missing, so later steps can set and read its MO
                        // and PPBOM fields without a null check.
                        if (bar.FSRCINFO == null)
                        {
                            bar.FSRCINFO = new BD_BARCODERS2();
                        }

                        // The submitted FISBOX flag, not the looked-up FBARTYPE, decides whether
                        // an item is expanded as a box.
                        if (bar.FISBOX == 1)//箱码
                        {
                            // A box with no content list fails the whole submit. The box barcode
                            // itself is never added, only the barcodes inside it.
                            if (bar.FBOXINFO == null || bar.FBOXINFO.Count == 0)
                            {
                                retMsg.Status = RetStatus.Failure;
                                retMsg.Message = "箱码【" + bar.FBARCODE + "】内条码信息不存在！";
                                return retMsg;
                            }

                            // The contained barcodes take FID, supplier, department, customer,
                            // warehouse, location and all source keys from the box. Later grouping
                            // therefore treats them like barcodes scanned under the same source.
                            // They are not looked up by the validation loop above. FISBOX is set
                            // to 1, so their FBOXBARCODE is also registered for the status update
                            // at the end.
                            bar.FBOXINFO.ForEach(x =>
                            {
                                if (x.FSRCINFO == null)
                                {
                                    x.FSRCINFO = new BD_BARCODERS2();
                                }

                                x.FISBOX = 1;
                                x.FID = bar.FID;
                                x.FSUPPLYID = bar.FSUPPLYID;
                                x.FDEPTID = bar.FDEPTID;
                                x.FCUSTID = bar.FCUSTID;
                                x.FSTOCKID = bar.FSTOCKID;
                                x.FSTOCKLOCID = bar.FSTOCKLOCID;
                                x.FSRCFORMID = bar.FSRCFORMID;
                                x.FSRCBILLNO = bar.FSRCBILLNO;
                                x.FSRCENTRYID = bar.FSRCENTRYID;
                                x.FSRCID = bar.FSRCID;
                                x.FSRCDETAILID = bar.FSRCDETAILID;
                            });
                            expandBarcodeList.AddRange(bar.FBOXINFO);
                            continue;
                        }

                        expandBarcodeList.Add(bar);
                    }

                    // headIdList and barDic use the same GUID string keys. Each head's barcodes
                    // are stored in barDic under that head's key, and the write loop pairs them by
                    // that key.
                    Dictionary<string, HEAD> headIdList = new Dictionary<string, HEAD>();
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> barDic = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();

                    // Barcodes with a blank FSRCFORMID are grouped by source form, source bill
                    // number and FID. Each group becomes one head without source lines, and its
                    // FID is used as the head's department.
                    var groupList = (from b in expandBarcodeList
                                     where String.IsNullOrWhiteSpace(b.FSRCFORMID)
                                     group b by new { FSRCFORMID = b.FSRCFORMID, FSRCBILLNO = b.FSRCBILLNO, FID = b.FID } into g
                                     select new { Key = g.Key });
                    foreach (var noSourceGroup in groupList.ToList())
                    {
                        // Flow row for the group's blank form id. Its FCANSYNERP and
                        // FCHECKERPSTOCK values are copied into the head's ERP flags.
                        var t = selBillList.FirstOrDefault(o => o.FSRCFORMID == noSourceGroup.Key.FSRCFORMID.ToStringEx());
                        // Any non-empty return is the failure message, and billTypeID is set
                        // through out. The second argument is empty here, while the sourced path
                        // passes the first source row's FBILLTYPEID.
                        retMsg.Message = _pickMtrlRepository.GetBillType(noSourceGroup.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(retMsg.Message))
                        {
                            return retMsg;
                        }

                        // A fresh GUID serves as the dictionary key and as the head's FINTERID.
                        // The same value later becomes FINTERID of the head's entries.
                        string headIndex = TypeExtend.ToStringEx(Guid.NewGuid());
                        headIdList.Add(headIndex, new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = headIndex,
                            FTYPEID = 2,
                            FDEPTID = noSourceGroup.Key.FID,
                            FTRANTYPE = billType,
                            FSRCFORMID = noSourceGroup.Key.FSRCFORMID,
                            FSRCBILLNO = noSourceGroup.Key.FSRCBILLNO,
                            FISSYNTOERP = t.FCANSYNERP,
                            FISNOWSYNERP = t.FCHECKERPSTOCK,
                            FCOMPANYID = request.orgID
                        });

                        List<BarCodeMsg<BD_BARCODERS2>> bars = new List<BarCodeMsg<BD_BARCODERS2>>();

                        // The filter repeats the grouping key, so bars holds exactly this group's
                        // barcodes. They are the same objects as those in expandBarcodeList.
                        bars.AddRange(expandBarcodeList.Where(o => o.FSRCFORMID == noSourceGroup.Key.FSRCFORMID
                            && o.FSRCBILLNO == noSourceGroup.Key.FSRCBILLNO && o.FID == noSourceGroup.Key.FID).ToList());

                        // Clears every source, MO and PPBOM reference on these barcodes. With
                        // FPPBOMID empty, the entry loop adds no PPBOM line for them, and with
                        // FSRCFORMID empty they issue no PPBOM update. Because the objects are
                        // shared, inventoryBarcodeList built next already carries the cleared
                        // values.
                        bars.ForEach(o =>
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
                        // Stored under the head's key so the write loop finds these barcodes for
                        // this head.
                        barDic.Add(headIndex, bars);
                    }

                    // Builds new BarCodeMsg objects with the stock fields, the scanned quantities
                    // and the source keys. FSRCINFO is the same object as in expandBarcodeList,
                    // and FSRCID, FSRCDETAILID and FSUPPLYID are not copied.
                    // GetUpdateInventoryQtySqlStr deducts stock from this list. It is also the
                    // pool the allocation draws from, through CreateDeepCopy, rather than working
                    // on the list itself.
                    List<BarCodeMsg<BD_BARCODERS2>> inventoryBarcodeList = expandBarcodeList
                        .Select(o => new BarCodeMsg<BD_BARCODERS2>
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
                            FDEPTID = o.FDEPTID,
                            FSRCINFO = o.FSRCINFO,
                            FKEEPERID = o.FKEEPERID,
                            FKEEPERTYPEID = o.FKEEPERTYPEID,
                            FOWNERID = o.FOWNERID,
                            FOWNERTYPEID = o.FOWNERTYPEID
                        }).ToList();


                    // Barcodes with a source form are grouped by form, bill number, entry id and
                    // department. Each group is checked against its source bill and becomes one
                    // head.
                    var haveGroup = (from b in expandBarcodeList
                                     where !string.IsNullOrWhiteSpace(b.FSRCFORMID)
                                     group b by new { FSRCFORMID = b.FSRCFORMID, FSRCBILLNO = b.FSRCBILLNO, FSRCENTRYID = b.FSRCENTRYID, FDEPTID = b.FDEPTID } into g
                                     select new { Key = g.Key }).ToList();
                    foreach (var haveSourceGroup in haveGroup)
                    {
                        // The flow row for this source form must exist. It supplies the ERP flags
                        // and the four check switches read below.
                        BOS_SELBILL t = selBillList.FirstOrDefault(o => o.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID);
                        if (t == null)
                        {
                            retMsg.Message = "生产补料异常:源单【" + haveSourceGroup.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return retMsg;
                        }

                        // CheckBill.GetSoureBillData returns the SQL text that reads the source
                        // lines for this bill and entry. An empty text means no query is
                        // configured for this form, and the submit stops.
                        string sql = CheckBill.GetSoureBillData(request.orgID, billType,
                            t.FSRCFORMID, haveSourceGroup.Key.FSRCBILLNO, haveSourceGroup.Key.FSRCENTRYID);
                        if (StringExtensions.IsNullOrWhiteSpace(sql))
                        {
                            retMsg.Message = "生产补料异常:源单【" + haveSourceGroup.Key.FSRCBILLNO + "】查询信息未设置!";
                            return retMsg;
                        }

                        List<SOURCEBILLINFO> boms = await _pickMtrlRepository.GetSourceBillDataAsync(sql);
                        // boms are the source lines with their remaining base quantity in
                        // FBASEREMINANQTY. The list is filtered per material later, and its first
                        // row supplies defaults for barcodes left without source fields.
                        if (boms == null || boms.Count <= 0)
                        {
                            retMsg.Message = "生产补料异常:源单【" + haveSourceGroup.Key.FSRCBILLNO + "】信息未找到!";
                            return retMsg;
                        }

                        //判断可转数量
                        if (boms.All(b => b.FBASEREMINANQTY <= decimal.Zero))
                        {
                            // Reached only when no source row has anything left. A single row with
                            // a positive remainder lets the group go on, and the per-material
                            // limit is checked later.
                            retMsg.Message = "生产补料异常:源单【" + haveSourceGroup.Key.FSRCBILLNO + "】未领数量小于等于零!";
                            return retMsg;
                        }

                        // The company comes from the request when given, otherwise from the first
                        // source row. companyId is set per group and written into this group's
                        // head.
                        if (StringExtensions.IsNullOrWhiteSpace(request.orgID))
                        {
                            companyId = boms[0].FCOMPANYID;
                        }
                        else
                        {
                            companyId = request.orgID;
                        }


                        // Resolves this group's bill type from the first source row's FBILLTYPEID.
                        // billTypeID then stays unchanged until the head is built below.
                        retMsg.Message = _pickMtrlRepository.GetBillType(haveSourceGroup.Key.FSRCFORMID, boms.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(retMsg.Message))
                        {
                            return retMsg;
                        }

                        // Switches from the flow row. The first three decide whether lot,
                        // auxiliary property and date must match between barcodes and source
                        // lines. isControlQty decides whether the scanned quantity is compared
                        // with the remainder.
                        var isCheckLot = t.FISCHECKLOT;
                        var isCheckAux = t.FISCHECKAUX;
                        var isCheckKFDate = t.FISCHECKKFDATE;
                        var isControlQty = t.FISCONTROLQTY;



                        // Yields one key per barcode of this group rather than distinct keys. The
                        // group clause further down merges the duplicates.
                        var targetGroupQuery = from b in expandBarcodeList
                                               where b.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID
                                               && b.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO
                                               && b.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID
                                               && b.FDEPTID == haveSourceGroup.Key.FDEPTID
                                               select new { Key = new { FMATERIALID = b.FMATERIALID, FITEMNUMBER = b.FITEMNUMBER, FLOT = b.FLOT, FAUXPROPID = b.FAUXPROPID, FKFDATE = b.FKFDATE } };

                        List<TargetGroup> targetGroups = new List<TargetGroup>();
                        foreach (var barcode in targetGroupQuery)
                        {
                            targetGroups.Add(new TargetGroup()
                            {
                                FMATERIALID = barcode.Key.FMATERIALID,
                                FITEMNUMBER = barcode.Key.FITEMNUMBER,
                                FLOT = barcode.Key.FLOT,
                                FAUXPROPID = barcode.Key.FAUXPROPID,
                                FKFDATE = barcode.Key.FKFDATE
                            });
                        }

                        // Blanking an unchecked attribute makes barcodes that differ only in it
                        // fall into one group. For example, with isCheckLot false, barcodes of lot
                        // A and lot B for the same material both get an empty FLOT and are
                        // allocated together.
                        if (!isCheckLot)
                        {
                            targetGroups.ForEach(tg => { tg.FLOT = String.Empty; });
                        }
                        if (!isCheckAux)
                        {
                            targetGroups.ForEach(tg => { tg.FAUXPROPID = String.Empty; });
                        }
                        if (!isCheckKFDate)
                        {
                            targetGroups.ForEach(tg => { tg.FKFDATE = String.Empty; });
                        }

                        // Each resulting group is one material with one combination of the checked
                        // attributes. The allocation below runs once per group.
                        var group = from o in targetGroups
                                    group o by new
                                    {
                                        FMATERIALID = o.FMATERIALID,
                                        FITEMNUMBER = o.FITEMNUMBER,
                                        FLOT = o.FLOT,
                                        FAUXPROPID = o.FAUXPROPID,
                                        FKFDATE = o.FKFDATE
                                    } into p
                                    select p;

                        // Collects this source group's barcodes after allocation: for each
                        // material group, the split copies first, then the rewritten originals.
                        var targetList = new List<BarCodeMsg<BD_BARCODERS2>>();

                        foreach (var entryGroup in group)
                        {
                            // Source lines for this group's entry and material. Every kept row has
                            // the same FSRCENTRYID and OrderBy is stable, so the rows stay in
                            // query order, which is the order in which remainders are consumed.
                            List<SOURCEBILLINFO> sourceList = boms.Where(s => s.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID && s.FMATERIALID == entryGroup.Key.FMATERIALID).OrderBy(s => s.FSRCENTRYID).ToList();
                            // Candidate barcodes matched only on the source keys and material.
                            // Lot, auxiliary property and date are applied just below when their
                            // switch is on.
                            List<BarCodeMsg<BD_BARCODERS2>> barlist = Fendevo.NetCore.O3App.Shared.ObjectExtensions.CreateDeepCopy(inventoryBarcodeList.Where(u => u.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID
                            && u.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO
                            && u.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID && u.FDEPTID == haveSourceGroup.Key.FDEPTID
                            && u.FMATERIALID == entryGroup.Key.FMATERIALID).ToList());
                            // With lot checking on, both lists keep only the group's lot. An empty
                            // source list is an error only for REP_PPBOM. Other forms go on with
                            // no source lines, so their barcodes keep the scanned quantity and
                            // take source fields from boms[0] below.
                            if (isCheckLot)
                            {
                                sourceList = sourceList.Where(s => s.FLOT == entryGroup.Key.FLOT).ToList();
                                if (sourceList == null || sourceList.Count <= 0)
                                {
                                    if (haveSourceGroup.Key.FSRCFORMID.Equals("REP_PPBOM"))
                                    {
                                        retMsg.Message = "生产补料异常:源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + entryGroup.Key.FITEMNUMBER + "】，批次【" + entryGroup.Key.FLOT + "】信息未找到!";
                                        return retMsg;
                                    }
                                }
                                // The barcodes are narrowed to the lot even when the source list
                                // came out empty, so only matching barcodes reach the allocation.
                                barlist = barlist.Where(b => b.FLOT == entryGroup.Key.FLOT).ToList();
                            }

                            // Same filtering for the auxiliary property, with the same
                            // REP_PPBOM-only error when no source line is left.
                            if (isCheckAux)
                            {
                                sourceList = sourceList.Where(s => s.FAUXPROPID == entryGroup.Key.FAUXPROPID).ToList();
                                if (sourceList == null || sourceList.Count <= 0)
                                {
                                    if (haveSourceGroup.Key.FSRCFORMID.Equals("REP_PPBOM"))
                                    {
                                        retMsg.Message = "生产补料异常:源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + entryGroup.Key.FITEMNUMBER + "】，辅助属性【" + entryGroup.Key.FLOT + "】信息未找到!";
                                        return retMsg;
                                    }
                                }
                                barlist = barlist.Where(b => b.FAUXPROPID == entryGroup.Key.FAUXPROPID).ToList();
                            }

                            // Same filtering for FKFDATE, again failing only for REP_PPBOM
                            // sources.
                            if (isCheckKFDate)
                            {
                                sourceList = sourceList.Where(s => s.FKFDATE == entryGroup.Key.FKFDATE).ToList();
                                if (sourceList == null || sourceList.Count <= 0)
                                {
                                    if (haveSourceGroup.Key.FSRCFORMID.Equals("REP_PPBOM"))
                                    {
                                        retMsg.Message = "生产补料异常:源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + entryGroup.Key.FITEMNUMBER + "】，保质日期【" + entryGroup.Key.FLOT + "】信息未找到!";
                                        return retMsg;
                                    }
                                }
                                barlist = barlist.Where(b => b.FKFDATE == entryGroup.Key.FKFDATE).ToList();
                            }

                            // Compares the total scanned base quantity with the total remainder of
                            // the filtered source lines, and fails only for REP_PPBOM. For
                            // example, barcodes of 7 and 5 against remainders of 4 and 6 give 12 >
                            // 10 and stop a REP_PPBOM submit. For other forms the amount over the
                            // remainders is still allocated, to the last line.
                            if (isControlQty)
                            {
                                //判断转入总数与可转数量比较
                                if (barlist.Sum(m => m.FBASEQTY) > sourceList.Sum(s => s.FBASEREMINANQTY))
                                {
                                    if (haveSourceGroup.Key.FSRCFORMID.Equals("REP_PPBOM"))
                                    {
                                        retMsg.Message = $"生产补料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{entryGroup.Key.FITEMNUMBER}】，扫描数量【{barlist.Sum(m => m.FBASEQTY)}】大于可领数量【{sourceList.Sum(s => s.FBASEREMINANQTY)}】!";
                                        return retMsg;
                                    }
                                }
                            }


                            //整单领取：汇总条码数量到分录，并更改条码
                            //不允许整单领取(规则强制整单领取)：条码数量拆分成源单数量，并更改条码数量
                            List<BarCodeMsg<BD_BARCODERS2>> barnList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            //更改可转数量，条码转换根据数量比较转换
                            foreach (BarCodeMsg<BD_BARCODERS2> bart in barlist)
                            {
                                // cur is the part of this barcode not yet assigned to a source
                                // line.
                                decimal cur = bart.FBASEQTY;
                                // The first source line a barcode reaches rewrites the barcode
                                // itself. Every further line gets a CreateDeepCopy of it in
                                // barnList, so one scanned barcode can become several entries.
                                bool isModify = true;
                                // Walks the source lines in order until the barcode is used up.
                                // Remainders change on the SOURCEBILLINFO objects, the same
                                // objects held in boms, so later barcodes and later groups see
                                // what was consumed. Example: a barcode of 10 against remainders
                                // 4, 3 and 5 becomes the original with 4, a copy with 3 and a copy
                                // with 3, leaving remainders 0, 0 and 2.
                                for (int i = 0; i < sourceList.Count && cur > 0; i++)
                                {
                                    decimal remainCount = sourceList[i].FBASEREMINANQTY;
                                    // This line can take the rest of the barcode. Its remainder
                                    // drops by cur, the barcode or its copy carries exactly cur,
                                    // and cur becomes 0, which ends the loop.
                                    if (remainCount >= cur)
                                    {
                                        sourceList[i].FBASEREMINANQTY = remainCount - cur;
                                        if (isModify)
                                        {
                                            isModify = false;
                                            bart.FBASEQTY = cur;
                                            // FQTY is derived from the assigned base quantity
                                            // through GetQty2 with the material, base unit and
                                            // unit, not scaled from the scanned FQTY.
                                            bart.FQTY = _pickMtrlRepository.GetQty2(bart.FMATERIALID, bart.FBASEUNITID, bart.FUNITID, cur);
                                            // Links the barcode to this source line and its MO and
                                            // PPBOM references, with FMODETAILID filled from the
                                            // row's FMODETIALID. The entry loop later groups
                                            // entries and updates T_PRD_PPBOMENTRY by these
                                            // values.
                                            bart.FSRCID = sourceList[i].FSRCID;
                                            bart.FSRCENTRYID = sourceList[i].FSRCENTRYID;
                                            bart.FSRCDETAILID = sourceList[i].FSRCDETAILID;
                                            bart.FSRCBILLNO = sourceList[i].FSRCBILLNO;
                                            bart.FSRCINFO.FMOID = sourceList[i].FMOID;
                                            bart.FSRCINFO.FMOENTRYID = sourceList[i].FMOENTRYID;
                                            bart.FSRCINFO.FMOBILLNO = sourceList[i].FMOBILLNO;
                                            bart.FSRCINFO.FMODETAILID = sourceList[i].FMODETIALID;
                                            bart.FSRCINFO.FPPBOMID = sourceList[i].FPPBOMID;
                                            bart.FSRCINFO.FPPBOMBILLNO = sourceList[i].FPPBOMBILLNO;
                                            bart.FSRCINFO.FPPBOMENTRYID = sourceList[i].FPPBOMENTRYID;
                                            bart.FSRCINFO.FPPBOMDETAILID = sourceList[i].FPPBOMDETAILID;
                                        }
                                        else
                                        {
                                            // Later source lines get a copy, so the original keeps
                                            // its first assignment. The copies go to barnList and
                                            // end up in targetList beside the originals.
                                            BarCodeMsg<BD_BARCODERS2> barx = Fendevo.NetCore.O3App.Shared.ObjectExtensions.CreateDeepCopy(bart);
                                            barx.FBASEQTY = cur;
                                            barx.FQTY = _pickMtrlRepository.GetQty2(bart.FMATERIALID, bart.FBASEUNITID, bart.FUNITID, cur);
                                            barx.FSRCID = sourceList[i].FSRCID;
                                            barx.FSRCENTRYID = sourceList[i].FSRCENTRYID;
                                            barx.FSRCDETAILID = sourceList[i].FSRCDETAILID;
                                            barx.FSRCBILLNO = sourceList[i].FSRCBILLNO;
                                            barx.FSRCINFO.FMOID = sourceList[i].FMOID;
                                            barx.FSRCINFO.FMOENTRYID = sourceList[i].FMOENTRYID;
                                            barx.FSRCINFO.FMOBILLNO = sourceList[i].FMOBILLNO;
                                            barx.FSRCINFO.FMODETAILID = sourceList[i].FMODETIALID;
                                            barx.FSRCINFO.FPPBOMID = sourceList[i].FPPBOMID;
                                            barx.FSRCINFO.FPPBOMBILLNO = sourceList[i].FPPBOMBILLNO;
                                            barx.FSRCINFO.FPPBOMENTRYID = sourceList[i].FPPBOMENTRYID;
                                            barx.FSRCINFO.FPPBOMDETAILID = sourceList[i].FPPBOMDETAILID;
                                            barnList.Add(barx);
                                        }
                                        cur = 0;
                                    }
                                    else
                                    {
                                        // This line cannot cover the rest, so its remainder is
                                        // used up and set to 0.
                                        sourceList[i].FBASEREMINANQTY = 0;
                                        // On the last source line the whole rest is assigned, even
                                        // beyond that line's remainder. Example: a barcode of 10
                                        // against remainders 4 and 3 becomes 4 on the first line
                                        // and a copy of 6 on the second, and both remainders end
                                        // at 0.
                                        if (i == sourceList.Count - 1)
                                        {
                                            if (isModify)
                                            {
                                                isModify = false;
                                                bart.FBASEQTY = cur;
                                                bart.FQTY = _pickMtrlRepository.GetQty2(bart.FMATERIALID, bart.FBASEUNITID, bart.FUNITID, cur);
                                                bart.FSRCID = sourceList[i].FSRCID;
                                                bart.FSRCENTRYID = sourceList[i].FSRCENTRYID;
                                                bart.FSRCDETAILID = sourceList[i].FSRCDETAILID;
                                                bart.FSRCBILLNO = sourceList[i].FSRCBILLNO;
                                                bart.FSRCINFO.FMOID = sourceList[i].FMOID;
                                                bart.FSRCINFO.FMOENTRYID = sourceList[i].FMOENTRYID;
                                                bart.FSRCINFO.FMOBILLNO = sourceList[i].FMOBILLNO;
                                                bart.FSRCINFO.FMODETAILID = sourceList[i].FMODETIALID;
                                                bart.FSRCINFO.FPPBOMID = sourceList[i].FPPBOMID;
                                                bart.FSRCINFO.FPPBOMBILLNO = sourceList[i].FPPBOMBILLNO;
                                                bart.FSRCINFO.FPPBOMENTRYID = sourceList[i].FPPBOMENTRYID;
                                                bart.FSRCINFO.FPPBOMDETAILID = sourceList[i].FPPBOMDETAILID;
                                            }
                                            else
                                            {
                                                BarCodeMsg<BD_BARCODERS2> barx = Fendevo.NetCore.O3App.Shared.ObjectExtensions.CreateDeepCopy(bart);
                                                barx.FBASEQTY = cur;
                                                barx.FQTY = _pickMtrlRepository.GetQty2(bart.FMATERIALID, bart.FBASEUNITID, bart.FUNITID, cur);
                                                barx.FSRCID = sourceList[i].FSRCID;
                                                barx.FSRCENTRYID = sourceList[i].FSRCENTRYID;
                                                barx.FSRCDETAILID = sourceList[i].FSRCDETAILID;
                                                barx.FSRCBILLNO = sourceList[i].FSRCBILLNO;
                                                barx.FSRCINFO.FMOID = sourceList[i].FMOID;
                                                barx.FSRCINFO.FMOENTRYID = sourceList[i].FMOENTRYID;
                                                barx.FSRCINFO.FMOBILLNO = sourceList[i].FMOBILLNO;
                                                barx.FSRCINFO.FMODETAILID = sourceList[i].FMODETIALID;
                                                barx.FSRCINFO.FPPBOMID = sourceList[i].FPPBOMID;
                                                barx.FSRCINFO.FPPBOMBILLNO = sourceList[i].FPPBOMBILLNO;
                                                barx.FSRCINFO.FPPBOMENTRYID = sourceList[i].FPPBOMENTRYID;
                                                barx.FSRCINFO.FPPBOMDETAILID = sourceList[i].FPPBOMDETAILID;
                                                barnList.Add(barx);
                                            }
                                            cur = 0;
                                        }
                                        else
                                        {
                                            // Not the last line: the barcode or its copy takes
                                            // exactly this line's remainder, and the rest moves on
                                            // to the next line.
                                            if (isModify)
                                            {
                                                isModify = false;
                                                bart.FBASEQTY = remainCount;
                                                bart.FQTY = _pickMtrlRepository.GetQty2(bart.FMATERIALID, bart.FBASEUNITID, bart.FUNITID, remainCount);
                                                bart.FSRCID = sourceList[i].FSRCID;
                                                bart.FSRCENTRYID = sourceList[i].FSRCENTRYID;
                                                bart.FSRCDETAILID = sourceList[i].FSRCDETAILID;
                                                bart.FSRCBILLNO = sourceList[i].FSRCBILLNO;
                                                bart.FSRCINFO.FMOID = sourceList[i].FMOID;
                                                bart.FSRCINFO.FMOENTRYID = sourceList[i].FMOENTRYID;
                                                bart.FSRCINFO.FMOBILLNO = sourceList[i].FMOBILLNO;
                                                bart.FSRCINFO.FMODETAILID = sourceList[i].FMODETIALID;
                                                bart.FSRCINFO.FPPBOMID = sourceList[i].FPPBOMID;
                                                bart.FSRCINFO.FPPBOMBILLNO = sourceList[i].FPPBOMBILLNO;
                                                bart.FSRCINFO.FPPBOMENTRYID = sourceList[i].FPPBOMENTRYID;
                                                bart.FSRCINFO.FPPBOMDETAILID = sourceList[i].FPPBOMDETAILID;
                                            }
                                            else
                                            {

                                                BarCodeMsg<BD_BARCODERS2> barx = Fendevo.NetCore.O3App.Shared.ObjectExtensions.CreateDeepCopy(bart);
                                                barx.FBASEQTY = remainCount;
                                                barx.FQTY = _pickMtrlRepository.GetQty2(bart.FMATERIALID, bart.FBASEUNITID, bart.FUNITID, remainCount);
                                                barx.FSRCID = sourceList[i].FSRCID;
                                                barx.FSRCENTRYID = sourceList[i].FSRCENTRYID;
                                                barx.FSRCDETAILID = sourceList[i].FSRCDETAILID;
                                                barx.FSRCBILLNO = sourceList[i].FSRCBILLNO;
                                                barx.FSRCINFO.FMOID = sourceList[i].FMOID;
                                                barx.FSRCINFO.FMOENTRYID = sourceList[i].FMOENTRYID;
                                                barx.FSRCINFO.FMOBILLNO = sourceList[i].FMOBILLNO;
                                                barx.FSRCINFO.FMODETAILID = sourceList[i].FMODETIALID;
                                                barx.FSRCINFO.FPPBOMID = sourceList[i].FPPBOMID;
                                                barx.FSRCINFO.FPPBOMBILLNO = sourceList[i].FPPBOMBILLNO;
                                                barx.FSRCINFO.FPPBOMENTRYID = sourceList[i].FPPBOMENTRYID;
                                                barx.FSRCINFO.FPPBOMDETAILID = sourceList[i].FPPBOMDETAILID;
                                                barnList.Add(barx);
                                            }
                                            // cur keeps the part still unassigned for the next
                                            // source line.
                                            cur = cur - remainCount;
                                        }
                                    }
                                }
                            }
                            // Fills the source, MO and PPBOM id and bill-number fields that are
                            // still empty from the first row of boms. FPPBOMENTRYID and
                            // FPPBOMDETAILID are left as they are. A barcode with neither then
                            // reaches the entry loop as a new PPBOM line under boms[0].FPPBOMID.
                            barnList.ForEach(o =>
                            {
                                if (String.IsNullOrEmpty(o.FSRCID.ToStringEx()))
                                {
                                    o.FSRCID = boms[0].FSRCID.ToStringEx();
                                }
                                if (String.IsNullOrEmpty(o.FSRCBILLNO.ToStringEx()))
                                {
                                    o.FSRCBILLNO = boms[0].FSRCBILLNO.ToStringEx();
                                }
                                if (String.IsNullOrEmpty(o.FSRCDETAILID.ToStringEx()))
                                {
                                    o.FSRCDETAILID = boms[0].FSRCDETAILID.ToStringEx();
                                }
                                if (o.FSRCENTRYID.ToInt() <= 0)
                                {
                                    o.FSRCENTRYID = boms[0].FSRCENTRYID.ToInt();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FMOID.ToStringEx()))
                                {
                                    o.FSRCINFO.FMOID = boms[0].FMOID.ToStringEx();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FMOBILLNO.ToStringEx()))
                                {
                                    o.FSRCINFO.FMOBILLNO = boms[0].FMOBILLNO.ToStringEx();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FMODETAILID.ToStringEx()))
                                {
                                    o.FSRCINFO.FMODETAILID = boms[0].FMODETIALID.ToStringEx();
                                }

                                if (o.FSRCINFO.FMOENTRYID.ToInt() <= 0)
                                {
                                    o.FSRCINFO.FMOENTRYID = boms[0].FMOENTRYID.ToInt();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FPPBOMID.ToStringEx()))
                                {
                                    o.FSRCINFO.FPPBOMID = boms[0].FPPBOMID.ToStringEx();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FPPBOMBILLNO.ToStringEx()))
                                {
                                    o.FSRCINFO.FPPBOMBILLNO = boms[0].FPPBOMBILLNO.ToStringEx();
                                }
                            });

                            // Same defaults for the original barcodes. This is what fills barcodes
                            // that no source line touched because the filtered source list was
                            // empty.
                            barlist.ForEach(o =>
                            {
                                if (String.IsNullOrEmpty(o.FSRCID.ToStringEx()))
                                {
                                    o.FSRCID = boms[0].FSRCID.ToStringEx();
                                }
                                if (String.IsNullOrEmpty(o.FSRCBILLNO.ToStringEx()))
                                {
                                    o.FSRCBILLNO = boms[0].FSRCBILLNO.ToStringEx();
                                }
                                if (String.IsNullOrEmpty(o.FSRCDETAILID.ToStringEx()))
                                {
                                    o.FSRCDETAILID = boms[0].FSRCDETAILID.ToStringEx();
                                }
                                if (o.FSRCENTRYID.ToInt() <= 0)
                                {
                                    o.FSRCENTRYID = boms[0].FSRCENTRYID.ToInt();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FMOID.ToStringEx()))
                                {
                                    o.FSRCINFO.FMOID = boms[0].FMOID.ToStringEx();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FMOBILLNO.ToStringEx()))
                                {
                                    o.FSRCINFO.FMOBILLNO = boms[0].FMOBILLNO.ToStringEx();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FMODETAILID.ToStringEx()))
                                {
                                    o.FSRCINFO.FMODETAILID = boms[0].FMODETIALID.ToStringEx();
                                }

                                if (o.FSRCINFO.FMOENTRYID.ToInt() <= 0)
                                {
                                    o.FSRCINFO.FMOENTRYID = boms[0].FMOENTRYID.ToInt();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FPPBOMID.ToStringEx()))
                                {
                                    o.FSRCINFO.FPPBOMID = boms[0].FPPBOMID.ToStringEx();
                                }

                                if (String.IsNullOrEmpty(o.FSRCINFO.FPPBOMBILLNO.ToStringEx()))
                                {
                                    o.FSRCINFO.FPPBOMBILLNO = boms[0].FPPBOMBILLNO.ToStringEx();
                                }
                            });

                            // The split copies and the rewritten originals together form the
                            // barcodes of this group's head.
                            targetList.AddRange(barnList);
                            targetList.AddRange(barlist);
                        }

                        // One head per sourced group, written with the bill type and company
                        // resolved for this group.
                        string headId = TypeExtend.ToStringEx(Guid.NewGuid());
                        headIdList.Add(headId, new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = headId,
                            FTYPEID = 2,
                            FDEPTID = haveSourceGroup.Key.FDEPTID,
                            FTRANTYPE = billType,
                            FSRCFORMID = haveSourceGroup.Key.FSRCFORMID,
                            FSRCBILLNO = haveSourceGroup.Key.FSRCBILLNO,
                            FISSYNTOERP = t.FCANSYNERP,
                            FISNOWSYNERP = t.FCHECKERPSTOCK,
                            FCOMPANYID = companyId
                        });

                        // Registers the group's barcodes under the same key as its head.
                        barDic.Add(headId, targetList);
                    }

                    // Every statement is collected here and run in one transaction near the end.
                    // The order is stock deduction first; then, per head, any new PPBOM lines
                    // interleaved with the feed entries, the PPBOM quantity updates and the feed
                    // head row; and finally the barcode status updates.
                    List<string> sqlStrList = new List<string>();
                    sqlStrList.Clear();

                    //扣减存量

                    exeResult = _pickMtrlRepository.GetUpdateInventoryQtySqlStr(request.orgID, inventoryBarcodeList, false, ref sqlStrList);
                    // GetUpdateInventoryQtySqlStr appends the stock deduction statements for
                    // inventoryBarcodeList to sqlStrList through ref. It returns text, and any
                    // non-empty text stops the submit.
                    if (!exeResult.IsNullOrWhiteSpace())
                    {
                        retMsg.Message = exeResult;
                        return retMsg;
                    }

                    // entryID numbers the feed entries within one head and is reset to 1 for each
                    // head.
                    int entryID = 1;
                    string sqlStr = String.Empty;
                    // Barcodes to update at the end, keyed by barcode text. A barcode listed under
                    // several entries or heads is updated once, with the values from its first
                    // registration.
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();
                    updateBarcodeList.Clear();

                    // Each head is finished before the next begins: its entries, its PPBOM
                    // updates, then its bill number and head row.
                    foreach (KeyValuePair<string, HEAD> head in headIdList)
                    {
                        //补料子表
                        var barrs = barDic.First(b => b.Key == head.Key);
                        // Pairs the head with its barcodes by key. First would throw on a missing
                        // key, but every head was added together with a barDic entry under the
                        // same GUID.
                        if (barrs.Value != null)
                        {
                            // Barcodes that agree on every stock, owner, source, MO and PPBOM
                            // field form one feed entry with their quantities summed. Example: two
                            // barcodes of 3 and 2 for the same material, lot, location and source
                            // line give one entry of 5.
                            var entryGroups = barrs.Value.GroupBy(o => new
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
                                FSECUNITID = o.FSECUNITID,
                                FBASEUNITID = o.FBASEUNITID,
                                FLOT = o.FLOT,
                                FAUXPROPID = o.FAUXPROPID,
                                FKFDATE = o.FKFDATE,
                                FSTOCKID = o.FSTOCKID,
                                FSTOCKLOCID = o.FSTOCKLOCID,
                                FSUPPLYID = o.FSUPPLYID,

                                FSRCFORMID = o.FSRCFORMID,
                                FSRCID = o.FSRCID,
                                FSRCBILLNO = o.FSRCBILLNO,
                                FSRCENTRYID = o.FSRCENTRYID,
                                FSRCDETAILID = o.FSRCDETAILID,

                                FPPBOMID = o.FSRCINFO.FPPBOMID,
                                FPPBOMBILLNO = o.FSRCINFO.FPPBOMBILLNO,
                                FPPBOMENTRYID = o.FSRCINFO.FPPBOMENTRYID,
                                FPPBOMDETAILID = o.FSRCINFO.FPPBOMDETAILID,
                                FMOID = o.FSRCINFO.FMOID,
                                FMOBILLNO = o.FSRCINFO.FMOBILLNO,
                                FMOENTRYID = o.FSRCINFO.FMOENTRYID,
                                FMODETAILID = o.FSRCINFO.FMODETAILID
                            });

                            entryID = 1;

                            // fMaxEntryID, replacegroup and FPPBOMDETAILID hold the values of the
                            // PPBOM line last added in this head. Entries and barcodes without
                            // their own PPBOM entry or detail id take these values.
                            int fMaxEntryID = 0;
                            int replacegroup = 0;
                            // Starts empty, so a group whose FPPBOMID is empty, such as a
                            // no-source group, never adds a PPBOM line.
                            string lastppbomId = string.Empty;
                            string FPPBOMDETAILID = string.Empty;
                            foreach (var data in entryGroups)
                            {
                                // Detail id of this feed entry. The matching barcodes get it as
                                // FBODYID below.
                                string materialDetailId = Guid.NewGuid().ToString();

                                var FQTY = data.Sum(o => o.FQTY);
                                var FBASEQTY = data.Sum(o => o.FBASEQTY);
                                var FSECUNITQTY = data.Sum(o => o.FSECUNITQTY);


                                // A group with neither a PPBOM detail id nor an entry id has no
                                // existing PPBOM line. A new T_PRD_PPBOMENTRY row is added only
                                // when FPPBOMID differs from the one last handled here. Following
                                // groups with the same FPPBOMID reuse the row added first.
                                if (data.Key.FPPBOMDETAILID.IsNullOrEmpty() && data.Key.FPPBOMENTRYID.ToInt() <= 0)
                                {
                                    //新增工单BOM
                                    if (lastppbomId != data.Key.FPPBOMID)
                                    {
                                        lastppbomId = data.Key.FPPBOMID;
                                        // Reads the largest FENTRYID and FREPLACEGROUP of this
                                        // PPBOM directly from the database. The reads run now,
                                        // outside the transaction, so they see only stored rows
                                        // and none of the statements still queued in sqlStrList.
                                        fMaxEntryID = appdbContext.Database.SqlQueryString($"SELECT MAX(FENTRYID) AS FENTRYID\r\n                                                                            FROM T_PRD_PPBOMENTRY \r\n                                                                            WHERE FINTERID='{EscapeSqlText(data.Key.FPPBOMID)}'").ToInt();
                                        replacegroup = appdbContext.Database.SqlQueryString($"SELECT MAX(FREPLACEGROUP) AS FREPLACEGROUP\r\n                                                                            FROM T_PRD_PPBOMENTRY \r\n                                                                            WHERE FINTERID='{EscapeSqlText(data.Key.FPPBOMID)}'").ToInt();
                                        // New detail id shared by the inserted PPBOM row, the feed
                                        // entry and the barcodes' FPPBOMDETAILID.
                                        FPPBOMDETAILID = Guid.NewGuid().ToStringEx();
                                        // The increments inside the interpolation write max+1 into
                                        // the row and also keep it in the variables. Example: with
                                        // a largest FENTRYID of 7 and FREPLACEGROUP of 3, the new
                                        // row gets 8 and 4, and the feed entry below uses 8 as its
                                        // PPBOM entry id. Quantities start at 0 and FISNEWADD is
                                        // 1.
                                        string sqlStr1 = $@"INSERT INTO T_PRD_PPBOMENTRY
                                            (
                                            UID,
                                            FINTERID,
                                            FDETAILID,
                                            FREPLACEGROUP,
                                            FENTRYID,
                                            FMATERIALID,
                                            FMATERIALTYPE,
                                            FBASEUNITID,
                                            FBASEQTY,
                                            FCOMMONUNITID,
                                            FUSERATE,
                                            FSTOCKID,
                                            FSTOCKLOCID,
                                            FSTOCKSTATUSID,
                                            FNUMERATOR,
                                            FDENOMINATOR,
                                            FOPERID,
                                            FMUSTQTY,
                                            FPICKEDQTY,
                                            FPICKEDBASEQTY,
                                            FNOPICKEDQTY,
                                            FNOPICKEDBASEQTY,
                                            FSENDITEMDATE,
                                            FAUXPROPID,
                                            FLOT,
                                            FISNEWADD
                                            )
                                            VALUES
                                            (
                                            '{Guid.NewGuid().ToStringEx()}',
                                            '{EscapeSqlText(data.Key.FPPBOMID)}',
                                            '{FPPBOMDETAILID}',
                                            {replacegroup += 1},
                                            {fMaxEntryID += 1},
                                            '{EscapeSqlText(data.Key.FMATERIALID)}',
                                            1,
                                            '{EscapeSqlText(data.Key.FBASEUNITID)}',
                                            0,
                                            '{EscapeSqlText(data.Key.FUNITID)}',
                                            100,
                                            '{EscapeSqlText(data.Key.FSTOCKID)}',
                                            '{EscapeSqlText(data.Key.FSTOCKLOCID)}',
                                            '{EscapeSqlText(data.Key.FSTOCKSTATUSID)}',
                                            0,
                                            1,
                                            '0',
                                            0,
                                            0,
                                            0,
                                            0,
                                            0,
                                            '{DateTime.Now}',
                                            '{EscapeSqlText(data.Key.FAUXPROPID)}',
                                            '{EscapeSqlText(data.Key.FLOT)}',
                                            1
                                            )
                                            ";

                                        sqlStrList.Add(sqlStr1);
                                    }
                                }

                                //插入补料子表
                                int iIsNewAdd;

                                // FISNEWADD of the entry. It is 1 when there is no PPBOM detail
                                // id; otherwise it is read from the existing T_PRD_PPBOMENTRY row
                                // by detail id, again directly from the database.
                                if (StringExtensions.IsNullOrEmpty(data.Key.FPPBOMDETAILID))
                                {
                                    iIsNewAdd = 1;
                                }
                                else
                                {
                                    if (appdbContext.Database.SqlQueryString($"SELECT FISNEWADD FROM T_PRD_PPBOMENTRY WHERE FDETAILID='{EscapeSqlText(data.Key.FPPBOMDETAILID)}'").ToBoolean())
                                    {
                                        iIsNewAdd = 1;
                                    }
                                    else
                                    {
                                        iIsNewAdd = 0;
                                    }
                                }

                                // The column list is fixed text. The placeholders below fill the
                                // values by position.
                                sqlStr = "INSERT INTO T_PRD_FEEDMTRLENTRY\r\n                                   (\r\n                                       UID,\r\n                                       FINTERID,\r\n                                       FENTRYID,\r\n                                       FDETAILID,\r\n                                       FSRCFORMID,\r\n                                       FSRCID,\r\n                                       FSRCBILLNO,\r\n                                       FSRCENTRYID,\r\n                                       FSRCDETAILID,\r\n                                       FMOID,\r\n                                       FMOBILLNO,\r\n                                       FMOENTRYSEQ,\r\n                                       FMOENTRYID,\r\n                                       FPPBOMID,\r\n                                       FPPBOMBILLNO,\r\n                                       FPPBOMENTRYSEQ,\r\n                                       FPPBOMENTRYID,\r\n                                       FISNEWADD,\r\n                                       FMATERIALID,\r\n                                       FLOT,\r\n                                       FAUXPROPID,\r\n                                       FWORKSHOPID,\r\n                                       FSTOCKID,\r\n                                       FSTOCKLOCID,\r\n                                       FUNITID,\r\n                                       FBASEUNITID,\r\n                                       FACTUALQTY,\r\n                                       FAPPQTY,\r\n                                       FBASEUNITQTY,\r\n                                       FSUPPLYID,\r\n                                       FSECUNITID,\r\n                                       FSECUNITQTY,\r\n                                       FKEEPERID,\r\n                                       FKEEPERTYPEID,\r\n                                       FOWNERID,\r\n                                       FOWNERTYPEID,\r\n                                       FSTOCKSTATUSID";

                                // FKFDATE and FUSEFULDATE are added only when FKFDATE parses as a
                                // date. The matching values are appended under the same test
                                // below, so columns and values stay aligned.
                                if (CheckDateTime.IsDate(TypeExtend.ToStringEx(data.Key.FKFDATE)))
                                {
                                    sqlStr = sqlStr + ",FKFDATE,FUSEFULDATE";
                                }

                                // Placeholders without quotes ({7}, {11}, {15}, {17}, {26} to
                                // {28}, {31}) take numeric values, and the arguments pass through
                                // EscapeSqlArgs. Values map by position: FMOENTRYSEQ takes
                                // FMOENTRYID, FMOENTRYID takes FMODETAILID, the PPBOM pair works
                                // the same way, and FWORKSHOPID takes FID. PPBOM ids fall back to
                                // fMaxEntryID and FPPBOMDETAILID. FQTY fills both FACTUALQTY and
                                // FAPPQTY.
                                sqlStr = sqlStr + string.Format(@")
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
                                        {17},
                                       '{18}',
                                       '{19}',
                                       '{20}',
                                       '{21}',
                                       '{22}',
                                       '{23}',
                                       '{24}',
                                       '{25}',
                                        {26},
                                        {27},
                                        {28},
                                       '{29}',
                                       '{30}',
                                        {31},
                                       '{32}',
                                       '{33}',
                                       '{34}',
                                       '{35}',
                                       '{36}'", EscapeSqlArgs(
                                    Guid.NewGuid().ToStringEx(),
                                    head.Key,
                                    entryID++,
                                    materialDetailId,
                                    data.Key.FSRCFORMID,
                                    data.Key.FSRCID,
                                    data.Key.FSRCBILLNO,
                                    data.Key.FSRCENTRYID,
                                    data.Key.FSRCDETAILID,
                                    data.Key.FMOID,
                                    data.Key.FMOBILLNO,
                                    data.Key.FMOENTRYID,
                                    data.Key.FMODETAILID,
                                    data.Key.FPPBOMID,
                                    data.Key.FPPBOMBILLNO,
                                    data.Key.FPPBOMENTRYID.ToInt() <= 0 ? fMaxEntryID : data.Key.FPPBOMENTRYID,
                                    data.Key.FPPBOMDETAILID.IsNullOrEmpty() ? FPPBOMDETAILID : data.Key.FPPBOMDETAILID,
                                    iIsNewAdd,
                                    data.Key.FMATERIALID,
                                    data.Key.FLOT,
                                    data.Key.FAUXPROPID,
                                    data.Key.FID,
                                    data.Key.FSTOCKID,
                                    data.Key.FSTOCKLOCID,
                                    data.Key.FUNITID,
                                    data.Key.FBASEUNITID,
                                    FQTY,
                                    FQTY,
                                    FBASEQTY,
                                    data.Key.FSUPPLYID,
                                    data.Key.FSECUNITID,
                                    FSECUNITQTY,
                                    data.Key.FKEEPERID,
                                    data.Key.FKEEPERTYPEID,
                                    data.Key.FOWNERID,
                                    data.Key.FOWNERTYPEID,
                                    data.Key.FSTOCKSTATUSID
                                    ));

                                // Appends the two date values in column order. FUSEFULDATE is
                                // written under the same test, which checks only FKFDATE.
                                if (CheckDateTime.IsDate(TypeExtend.ToStringEx(data.Key.FKFDATE)))
                                {
                                    sqlStr = sqlStr + ",'" + EscapeSqlText(data.Key.FKFDATE) + "','" + EscapeSqlText(data.Key.FUSEFULDATE) + "'";
                                }


                                // Closes the VALUES list. The statement is only queued here, not
                                // run.
                                sqlStr = sqlStr + ")";
                                sqlStrList.Add(sqlStr);


                                //更新条码表
                                barrs.Value
                                .Where(o=> o.FID == data.Key.FID && o.FMATERIALID == data.Key.FMATERIALID
                                        && o.FUNITID == data.Key.FUNITID && o.FBASEUNITID == data.Key.FBASEUNITID
                                        && o.FLOT == data.Key.FLOT && o.FAUXPROPID == data.Key.FAUXPROPID
                                        && o.FKFDATE == data.Key.FKFDATE && o.FUSEFULDATE == data.Key.FUSEFULDATE
                                        && o.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID && o.FSTOCKID == data.Key.FSTOCKID
                                        && o.FSTOCKLOCID == data.Key.FSTOCKLOCID && o.FSRCINFO.FPPBOMDETAILID == data.Key.FPPBOMDETAILID)
                                .ForEach(o =>
                                {
                                    // Applies to barcodes matching this entry on the stock fields
                                    // and PPBOM detail id, which are a subset of the grouping key.
                                    // Each gets the entry's detail id as FBODYID. Barcodes without
                                    // a PPBOM detail or entry id receive the values of the line
                                    // added above, so the quantity update below targets that line.
                                    o.FBODYID = materialDetailId;
                                    if (StringExtensions.IsNullOrEmpty(o.FSRCINFO.FPPBOMDETAILID.ToStringEx()))
                                    {
                                        o.FSRCINFO.FPPBOMDETAILID = FPPBOMDETAILID;
                                    }
                                    if (o.FSRCINFO.FPPBOMENTRYID.ToInt() <= 0)
                                    {
                                        o.FSRCINFO.FPPBOMENTRYID = fMaxEntryID;
                                    }
                                });
                            }

                            // Only barcodes with a source form take part, so no-source heads,
                            // whose FSRCFORMID was cleared, add no PPBOM updates. Grouping by
                            // form, source detail and PPBOM detail means each target row gets one
                            // update per head with the summed quantity.
                            var sourceGroups = barrs.Value.Where(o => !String.IsNullOrEmpty(o.FSRCFORMID)
                                && o.FSRCFORMID != "null" && !String.IsNullOrEmpty(o.FSRCFORMID)).GroupBy(o => new
                                {
                                    FSRCFORMID = o.FSRCFORMID,
                                    FSRCDETAILID = o.FSRCDETAILID,
                                    FPPBOMDETAILID = o.FSRCINFO.FPPBOMDETAILID
                                });

                            foreach (var data in sourceGroups)
                            {
                                var FQTY = data.Sum(o => o.FQTY);
                                var FBASEQTY = data.Sum(o => o.FBASEQTY);

                                switch (data.Key.FSRCFORMID)
                                {
                                    case "PRD_MO":
                                        // SQL evaluates every right-hand side against the row
                                        // before the update. Must and picked therefore both rise
                                        // by the fed quantity, and the not-picked value stays old
                                        // must minus old picked. Example: must 10, picked 8 and
                                        // fed 3 give must 13, picked 11 and not picked 2.
                                        sqlStrList.Add($@"UPDATE T_PRD_PPBOMENTRY
                                                SET FPICKEDQTY=FPICKEDQTY+{FQTY},
                                                    FPICKEDBASEQTY=FPICKEDBASEQTY+{FBASEQTY},
                                                    FMUSTQTY=FMUSTQTY+{FQTY}, 
                                                    FBASEQTY=FBASEQTY+{FBASEQTY},
                                                    FNOPICKEDQTY=((FMUSTQTY+{FQTY})-(FPICKEDQTY+{FQTY})),
                                                    FNOPICKEDBASEQTY=((FBASEQTY+{FBASEQTY})-(FPICKEDBASEQTY+{FBASEQTY}))
                                                WHERE FDETAILID='{data.Key.FPPBOMDETAILID}';");
                                        break;
                                    case "REP_PPBOM":
                                        // REP_PPBOM sources get the same PPBOM line update. They
                                        // also get a picked-quantity increase on the
                                        // T_REP_PPBOMENTRY line named by the barcode's source
                                        // detail id.
                                        string sqlStr4 = $@"UPDATE T_PRD_PPBOMENTRY
                                                SET FPICKEDQTY=FPICKEDQTY+{FQTY},
                                                    FPICKEDBASEQTY=FPICKEDBASEQTY+{FBASEQTY},
                                                    FMUSTQTY=FMUSTQTY+{FQTY}, 
                                                    FBASEQTY=FBASEQTY+{FBASEQTY},
                                                    FNOPICKEDQTY=((FMUSTQTY+{FQTY})-(FPICKEDQTY+{FQTY})),
                                                    FNOPICKEDBASEQTY=((FBASEQTY+{FBASEQTY})-(FPICKEDBASEQTY+{FBASEQTY}))
                                                WHERE FDETAILID='{data.Key.FPPBOMDETAILID}';
                                           UPDATE T_REP_PPBOMENTRY
                                                SET FPICKEDQTY=FPICKEDQTY+{FQTY}, 
                                                    FPICKEDBASEQTY=FPICKEDBASEQTY+{FBASEQTY}
                                                WHERE FDETAILID='{data.Key.FSRCDETAILID}';";
                                        sqlStrList.Add(sqlStr4);
                                        break;
                                    // Other source forms change no source quantities.
                                    default:
                                        break;
                                }
                            }

                            // Registers each barcode, and for box contents also the box barcode,
                            // for the final status update with its warehouse, location and stock
                            // status. ContainsKey keeps only the first registration of each
                            // barcode.
                            barrs.Value.ForEach(o =>
                            {
                                o.FENTRYID = entryID.ToString();
                                if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                    updateBarcodeList.Add(o.FBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                                if (o.FISBOX == 1 && !updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                    updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = true, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                            });


                            // The bill date is request.FDate parsed by Convert.ToDateTime when
                            // given, otherwise the current time. It is set before CreateBillNo,
                            // which receives the head through CheckBill.NewDataRow.
                            head.Value.FDATE = StringExtensions.IsNullOrEmpty(request.FDate)
                               ? DateTime.Now : Convert.ToDateTime(request.FDate);
                            head.Value.FBILLNO = await _pickMtrlRepository.CreateBillNo(CheckBill.NewDataRow(head.Value), 1);

                            // loginuser is taken from OperatorIdDic only when the key used here
                            // exists, otherwise it is empty. It goes into FSTOCKERID.
                            string loginuser = LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "";
                            // Head row for this key, which is also FINTERID of its entries. The
                            // fixed values 2 and 40 are written as they stand, and
                            // LoginInfo.UserID fills the creator, checker and picker columns.
                            sqlStr = $@"INSERT INTO T_PRD_FEEDMTRL
                           (
                               UID,
                               FINTERID,
                               FBILLTYPEID,
                               FBILLNO,
                               FDATE,
                               FTYPEID,
                               FSRCFORMID,
                               FSRCBILLNO,
                               FWORKSHOPID,
                               FPRDORGID,
                               FCOMPANYID,
                               FSTATUS,
                               C_YMD,
                               C_USER,
                               FCHECKDATE,
                               FCHECKERID,
                               FSTOCKERID,
                               FPICKERID
                           )
                           VALUES
                           (
                               '{Guid.NewGuid().ToStringEx()}',
                               '{head.Key}',
                               '{head.Value.FBILLTYPEID}',
                               '{head.Value.FBILLNO}',
                               '{head.Value.FDATE}',
                               2,
                               '{head.Value.FSRCFORMID}',
                               '{head.Value.FSRCBILLNO}',
                               '{head.Value.FDEPTID}',
                               '{head.Value.FCOMPANYID}',
                               '{head.Value.FCOMPANYID}',
                               {40},
                               GETDATE(),
                               '{LoginInfo.UserID}',
                               GETDATE(),
                               '{LoginInfo.UserID}',
                               '{loginuser}' ,
                               '{LoginInfo.UserID}'
                           )";

                            sqlStrList.Add(sqlStr);
                        }
                    }

                    // Status updates for all registered barcodes are queued last, after every
                    // head.
                    sqlStrList.AddRange(CheckBill.UpdateBarStatus(billType, updateBarcodeList));

                    List<string> syncBillNoList = new List<string>();

                    // Collects the bill numbers of heads whose flow row allows ERP sync. These
                    // numbers exist only because CreateBillNo ran in the loop above.
                    headIdList.Where(o => o.Value.FISSYNTOERP).ToList().ForEach(o => { syncBillNoList.Add(o.Value.FBILLNO); });

                    // Runs every queued statement in one transaction. A result of 0 rows counts as
                    // failure even though the transaction ran.
                    var rows = await _pickMtrlRepository.ExecuteTransactionAsync(sqlStrList);
                    if (rows == 0)
                    {
                        retMsg.Status = RetStatus.Failure;
                        retMsg.Message = "事务执行成功但是没有行被影响！";
                        return retMsg;
                    }
                    // ERP submission happens after the commit, so a failed sync cannot undo the
                    // bills. The method then reports Success and puts the bill numbers and the
                    // sync message into Data, not Message.
                    if (syncBillNoList.Count > 0)
                    {
                        ToERPResult syncResult = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, syncBillNoList);

                        if (syncResult == null || !syncResult.ExecuteResult)
                        {
                            retMsg.Status = RetStatus.Success;
                            retMsg.Data.Add("data", "WMS单号【" + string.Join(";", headIdList.Select(o => o.Value.FBILLNO).ToList()) + "】生产补料成功,同步ERP失败：" + syncResult?.Message);
                            return retMsg;
                        }
                    }
                }
                // Reached when the transaction changed rows and either nothing needed syncing or
                // the sync succeeded.
                retMsg.Status = RetStatus.Success;
                retMsg.Data.Add("data", "生产补料成功！");
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, the SQL building or the transaction returns
                // Failure, with the exception message after a fixed prefix.
                retMsg.Status = RetStatus.Failure;
                retMsg.Message = "生产补料异常," + ex.Message;
            }

            return retMsg;
        }

        /// <summary>
        /// Doubles each single quote so that a value can be placed inside a quoted SQL literal.
        /// Convert.ToString turns a null value into an empty string.
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
