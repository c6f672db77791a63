/*
 * Turns a scanned list of barcodes into production material-return documents and commits them as
 * one SQL transaction, together with inventory, pick-quantity and barcode-status changes.
 * ReturnMtrlSubmit first checks every barcode against its stored record and expands box barcodes
 * into their contents. It then creates one document head per blank-source group and one per source
 * bill entry. For sourced items it spreads each barcode's base quantity over the source rows'
 * remaining returnable quantity, splitting a barcode into several rows when one source row cannot
 * take all of it. All statements are collected in exeSqlStrList in a fixed order and run together,
 * heads flagged for sync are then pushed to the ERP, and any exception becomes a failure message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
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
        /// Reports its outcome through a RetMessage instead of throwing. Validation problems come
        /// back with Status Failure and the text in Message. Success comes back with Status Success
        /// and its text under the "data" key of Data. The method reads request.orgID, barcodeList,
        /// FDate and TranType. billTypeID only seeds billType, and GetBillType overwrites that
        /// value before any head uses it.
        /// </summary>
        public async Task<RetMessage> ReturnMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {

            string billType = request.billTypeID;
            // Data is created empty up front because the success paths add to it. The early return
            // for an empty list below builds its own message without Data.
            RetMessage msg = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };     //返回消息体定义
            try
            {
                // A null or empty barcode list ends the call before any repository query runs.
                if (request.barcodeList == null || request.barcodeList.Count <= 0)
                {
                    return new RetMessage { Status = RetStatus.Failure, Message = "提交信息为空" };
                }


                // currBillType is passed to the flow lookup, the status check, the source-data SQL
                // builder and the final status update, so all of them work with the same document
                // type.
                string currBillType = "PRD_RETURNMTRL";       //设置单据类型为生产退料
                //当前单据类型信息


                List<BarCodeMsg<BD_BARCODERS2>> targetBarcodeMsgList = new List<BarCodeMsg<BD_BARCODERS2>>();
                // sourceBarcodeMsgList receives the barcodes exactly as submitted, boxes included.
                // targetBarcodeMsgList receives the expanded items that every later step works
                // from.
                List<BarCodeMsg<BD_BARCODERS2>> sourceBarcodeMsgList = new List<BarCodeMsg<BD_BARCODERS2>>();
                //扫描条码信息
                List<BOS_SELBILL> selBillList =await _selBillRepository.QuerySelBill(request.orgID, currBillType);
                // Flow rows for this organization and document type. Each source form id later
                // picks its row from this list, and that row supplies the check flags and the sync
                // fields of the head.
                if (selBillList == null || selBillList.Count <= 0)
                {
                    return new RetMessage { Status = RetStatus.Failure, Message = "生产退料对应的出入库流程信息未找到" };
                }



                // The first pass only validates. Every barcode must resolve to exactly one stored
                // record and must not be deleted. Item-level codes must also pass the in-box and
                // stock-status checks. The first failure returns at once, so a batch with any bad
                // barcode changes nothing.
                foreach (var b in request.barcodeList)
                {

                    //根据条码查找条码详细信息
                    List<BarcodeCheckInfo> barcodeCheckInfoList =await _pickMtrlRepository.GetBarcodeCheckInfoAsync(b.FBARCODE);
                    if (barcodeCheckInfoList.Count == 0)
                    {
                        msg.Message = $"条码【{b.FBARCODE}】信息未找到!";
                        return msg;
                    }
                    if (barcodeCheckInfoList.Count >1)
                    {
                        msg.Message = $"条码【{b.FBARCODE}】信息存在多条记录!";
                        return msg;
                    }

                    // The two count checks above guarantee exactly one row, so FirstOrDefault
                    // cannot return null here.
                    BarcodeCheckInfo barcodeCheckInfo = barcodeCheckInfoList.FirstOrDefault();


                    if (barcodeCheckInfo.FDELETED.ToBoolean())
                    {
                        msg.Message = $"条码【{b.FBARCODE}】已禁用!";
                        return msg;
                    }


                    //不考虑箱码
                    if (barcodeCheckInfo.FBARTYPE.ToInt()<(int)BarcodeType.Box)
                    {
                        // Barcode types whose numeric value is below BarcodeType.Box are
                        // item-level codes and get the two checks below. Box codes skip them. An
                        // item-level code already marked as in a box is refused.
                        if (barcodeCheckInfo.FINBOX.ToBoolean())
                        {
                            msg.Message = $"条码【{b.FBARCODE}】不符规则，原因:已入箱!";
                            return msg;
                        }
                        //判断条码状态
                        string checkMessage = CheckBill.CheckBarCodeStatus(currBillType, barcodeCheckInfo.FSTOCKSTATUS.ToInt(), b.FBARCODE, string.Empty);
                        // CheckBarCodeStatus returns an empty string when the stock status is
                        // acceptable for currBillType. Any text it returns is passed back
                        // unchanged as the failure reason.
                        if (!string.IsNullOrEmpty(checkMessage))
                        {

                            msg.Message = checkMessage;
                            return msg;
                        }
                    }



                }

                // The second pass builds targetBarcodeMsgList. A box barcode (FISBOX 1) is
                // replaced by the items in its FBOXINFO, and a plain barcode is added as it is.
                // For example, a box holding three items yields three target entries and none for
                // the box itself.
                foreach (var b in request.barcodeList)
                {
                    sourceBarcodeMsgList.Add(b);
                    // FSRCINFO is created when absent because later steps write its MO and PPBOM
                    // fields and group on them without null checks.
                    if (b.FSRCINFO == null)
                    {
                        b.FSRCINFO = new BD_BARCODERS2();

                    }

                    #region 箱码处理
                    if (b.FISBOX == 1)
                    {
                        // A box with no content list is rejected, since it would add no target
                        // items.
                        if (b.FBOXINFO == null || b.FBOXINFO.Count == 0)
                        {
                            msg.Status = RetStatus.Failure;
                            msg.Message = $"箱码【{b.FBARCODE}】内条码信息不存在！";
                            return msg;
                        }
                        // Each contained item takes the document, supplier, department, customer
                        // and storage fields of its box entry, overwriting what the client sent
                        // for them. Each item is also marked FISBOX 1, so the barcode-status step
                        // later records its FBOXBARCODE as well.
                        b.FBOXINFO.ForEach(x =>
                        {
                            if (x.FSRCINFO == null)
                            {
                                x.FSRCINFO = new BD_BARCODERS2();
                            }
                            //箱内赋值
                            x.FISBOX = 1;
                            x.FID = b.FID; ;//单据主表ID
                            x.FSUPPLYID = b.FSUPPLYID;  //供应商
                            x.FDEPTID = b.FDEPTID;      //归属组织
                            x.FCUSTID = b.FCUSTID;      //客户
                            x.FSTOCKID = b.FSTOCKID;    //仓库
                            x.FSTOCKLOCID = b.FSTOCKLOCID;  //仓位

                        });
                        targetBarcodeMsgList.AddRange(b.FBOXINFO);
                    }
                    else
                    {
                        targetBarcodeMsgList.Add(b);
                    }
                    #endregion

                }


                // Both dictionaries share one GUID key per document. headDictionary holds the head
                // fields and barCodeMsgDic holds the barcodes that become its entry rows. Every
                // key added to one is added to the other, which the First lookup in the SQL loop
                // relies on.
                Dictionary<string, HEAD> headDictionary = new Dictionary<string, HEAD>();
                Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> barCodeMsgDic = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();

                //根据源单将分组，形成一个钥匙分组 
                var noSourceGroups = (from b in targetBarcodeMsgList
                                     where b.FSRCFORMID.IsNullOrWhiteSpace()
                                     group b by new { b.FSRCFORMID, b.FSRCBILLNO, b.FID }).ToList();

                //处理没有源单的条码
                foreach (var noSourceGroup in noSourceGroups)
                {

                    // Barcodes with a blank source form id are grouped by FSRCBILLNO and FID,
                    // giving one document per pair. The flow row whose FSRCFORMID matches that
                    // blank form id supplies the sync flags of the head.
                    var currSelBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == noSourceGroup.Key.FSRCFORMID.ToStringEx());

                    ////根据源单据类型*当前单据类型匹配当前单据类型下的对应的值生成单号信息
                    msg.Message = _pickMtrlRepository.GetBillType(noSourceGroup.Key.FSRCFORMID, string.Empty, selBillList, out billType);
                    // A non-empty string from GetBillType is an error text and ends the call. On
                    // success GetBillType has written the document type id into billType through
                    // the out argument.
                    if (!string.IsNullOrEmpty(msg.Message))
                    {
                        return msg;
                    }

                    // The new GUID is both the dictionary key and the head's FINTERID, so entry
                    // rows later reference their head through it.
                    string headKey = TypeExtend.ToStringEx(Guid.NewGuid());

                    // FDEPTID takes the group's FID and later fills FWORKSHOPID in the head
                    // insert. FTYPEID 2 is written again as a literal there.
                    headDictionary.Add(headKey, new HEAD
                    {

                        FBILLTYPEID = billType,
                        FINTERID = headKey,
                        FTYPEID = 2,
                        FDEPTID = noSourceGroup.Key.FID,//库存组织
                        FTRANTYPE = currBillType,
                        FSRCFORMID = noSourceGroup.Key.FSRCFORMID,
                        FSRCBILLNO = noSourceGroup.Key.FSRCBILLNO,
                        FISSYNTOERP = currSelBill.FCANSYNERP,
                        FCOMPANYID = request.orgID,
                        FISNOWSYNERP = currSelBill.FCHECKERPSTOCK
                    });


                    List<BarCodeMsg<BD_BARCODERS2>> noSourceList = new List<BarCodeMsg<BD_BARCODERS2>>();
                    // Selects the same barcodes as the group, as a plain list that can be stored
                    // and changed.
                    noSourceList.AddRange(targetBarcodeMsgList.Where(o => (o.FSRCFORMID == noSourceGroup.Key.FSRCFORMID && o.FSRCBILLNO == noSourceGroup.Key.FSRCBILLNO && o.FID == noSourceGroup.Key.FID)).ToList());
                    // Clears every source, MO and PPBOM link on these items in place. This runs
                    // before inventoryBarcodeList is built, so the projection copies the cleared
                    // values. The source-usage step further down also skips these rows, because
                    // their FSRCFORMID is empty.
                    noSourceList.ForEach(o =>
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

                    // These target objects themselves, not new ones, become the entry rows of the
                    // blank-source document.
                    barCodeMsgDic.Add(headKey, noSourceList);

                }

                //每条条码单独处理
                List<BarCodeMsg<BD_BARCODERS2>> inventoryBarcodeList = targetBarcodeMsgList.Select(o => new BarCodeMsg<BD_BARCODERS2>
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
                    FOWNERTYPEID = o.FOWNERTYPEID
                }).ToList();

                // inventoryBarcodeList, built just above, holds one new object per target item,
                // with quantities and links as they stand at that point. Its FSRCINFO is the same
                // object as the target item's, not a new one. It feeds both the inventory SQL and
                // the allocation below. Sourced items are grouped by form id, bill number, source
                // entry id and FID, and each group becomes one document head.
                var sourceGroups = (from b in targetBarcodeMsgList
                                        where !b.FSRCFORMID.IsNullOrWhiteSpace()
                                        group b by new { b.FSRCFORMID, b.FSRCBILLNO, b.FSRCENTRYID, b.FID }).ToList();

                foreach (var barcodeGroup in sourceGroups)
                {

                    // The source form id must have a flow row. That row's flags drive the checks
                    // below and the head's sync fields.
                    BOS_SELBILL sourceBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == barcodeGroup.Key.FSRCFORMID);
                    if (sourceBill == null)
                    {
                        msg.Message = $"生产退料异常:源单【{barcodeGroup.Key.FSRCBILLNO}】出入库流程单据信息未找到!";
                        return msg;
                    }


                    // CheckBill.GetSoureBillData returns the SQL text that reads the source rows
                    // for this bill and entry. An empty result means no query is configured for
                    // this form.
                    string sourceSql = CheckBill.GetSoureBillData(request.orgID, currBillType, sourceBill.FSRCFORMID, barcodeGroup.Key.FSRCBILLNO, barcodeGroup.Key.FSRCENTRYID);
                    if (sourceSql.IsNullOrWhiteSpace())
                    {
                        msg.Message = $"生产退料异常:源单【{barcodeGroup.Key.FSRCBILLNO}】查询信息未设置!";
                        return msg;
                    }

                    string orgId = "";
                    // Each returned row carries FBASEREMINANQTY, the base quantity that can still
                    // be returned. The allocation loop lowers these values on the objects of this
                    // list, so later material groups of the same source group see what earlier
                    // groups used.
                    List<SOURCEBILLINFO> sourceBillInfoList = await _pickMtrlRepository.GetSourceBillDataAsync(sourceSql);
                    if (sourceBillInfoList == null || sourceBillInfoList.Count <= 0)
                    {
                        msg.Message = $"生产退料异常:源单【{barcodeGroup.Key.FSRCBILLNO}】信息未找到!";
                        return msg;
                    }

                    // Stops only when no row has a positive remaining quantity. For example, rows
                    // with 0 and -2 are refused, while a single row with 5 lets the group through.
                    if (sourceBillInfoList.All(b => b.FBASEREMINANQTY <= 0))
                    {
                        msg.Message = $"生产退料异常:源单【{barcodeGroup.Key.FSRCBILLNO}】可退数量小于等于零!";
                        return msg;
                    }

                    // The head's company falls back to the first source row's FCOMPANYID only when
                    // the request gives no organization.
                    if (request.orgID.IsNullOrWhiteSpace())
                    {
                        orgId = sourceBillInfoList[0].FCOMPANYID;
                    }
                    else
                    {
                        orgId = request.orgID;
                    }

                    // The document type is resolved from the source form id together with the
                    // first source row's FBILLTYPEID. A non-empty return is an error text.
                    msg.Message = _pickMtrlRepository.GetBillType(barcodeGroup.Key.FSRCFORMID, sourceBillInfoList.First().FBILLTYPEID, selBillList, out billType);
                    if (!string.IsNullOrEmpty(msg.Message))
                    {
                        return msg;
                    }

                    //取值判定
                    bool isCheckLot = sourceBill.FISCHECKLOT;             //是否校验批次一致性
                    bool isCheckAux = sourceBill.FISCHECKAUX;             //是否校验辅助属性一致性
                    bool isCheckKFDate = sourceBill.FISCHECKKFDATE;       //是否校验开发日期一致性
                    bool isControlQty = sourceBill.FISCONTROLQTY;         //是否控制扫描数量小于等于可退数量


                    //分组条件:物料-批次-辅助属性-开发日期
                    var entryQuery = targetBarcodeMsgList.Where(b => b.FSRCFORMID == barcodeGroup.Key.FSRCFORMID && b.FSRCBILLNO == barcodeGroup.Key.FSRCBILLNO && b.FSRCENTRYID == barcodeGroup.Key.FSRCENTRYID);
                    // Groups this source entry's barcodes by material, item number, lot, auxiliary
                    // property and FKFDATE. Each group is turned into a TargetGroup that holds
                    // only its key.
                    var entryGroupQuery = entryQuery.GroupBy(b => new { b.FMATERIALID, b.FITEMNUMBER, b.FLOT, b.FAUXPROPID, b.FKFDATE });

                    List<TargetGroup> targetGroup = new List<TargetGroup>();
                    foreach (var entryGroup in entryGroupQuery)
                    {
                        targetGroup.Add(new TargetGroup()
                        {
                            FMATERIALID = entryGroup.Key.FMATERIALID,
                            FITEMNUMBER = entryGroup.Key.FITEMNUMBER,
                            FLOT = entryGroup.Key.FLOT,
                            FAUXPROPID = entryGroup.Key.FAUXPROPID,
                            FKFDATE = entryGroup.Key.FKFDATE,
                        });
                    }

                    // Blanking a dimension whose check is off makes the regrouping below merge
                    // groups that differ only in that dimension. For example, lots A and B of one
                    // material give two TargetGroups. With the lot check off, both carry an empty
                    // lot and form one group.
                    if (!isCheckLot)
                    {
                        targetGroup.ForEach(t => { t.FLOT = string.Empty; });
                    }

                    if (!isCheckAux)
                    {
                        targetGroup.ForEach(t => { t.FAUXPROPID = string.Empty; });
                    }

                    if (!isCheckKFDate)
                    {
                        targetGroup.ForEach(t => { t.FKFDATE = string.Empty; });
                    }


                    // Each regrouped key is matched against source rows and barcodes once, so
                    // unchecked dimensions never split the allocation.
                    var targetGroupQuery = targetGroup.GroupBy(t => new { t.FMATERIALID, t.FITEMNUMBER, t.FLOT, t.FAUXPROPID, t.FKFDATE });


                    List<BarCodeMsg<BD_BARCODERS2>> targetData = new List<BarCodeMsg<BD_BARCODERS2>>();

                    foreach (var entryGroupByTarget in targetGroupQuery)
                    {
                        // Source rows of this entry and material. They all share one FSRCENTRYID
                        // and OrderBy is stable, so the rows keep the order the query returned.
                        // The allocation consumes them in that order.
                        List<SOURCEBILLINFO> srcQuery = sourceBillInfoList.Where(s => (s.FSRCENTRYID == barcodeGroup.Key.FSRCENTRYID && s.FMATERIALID == entryGroupByTarget.Key.FMATERIALID)).OrderBy(s =>s.FSRCENTRYID).ToList();
                        // Barcodes for the same entry and material are taken from
                        // inventoryBarcodeList and passed through CreateDeepCopy. The allocation
                        // below changes the items of the resulting list, not the target item
                        // objects.
                        List<BarCodeMsg<BD_BARCODERS2>> barCodeList = inventoryBarcodeList.Where(b => (b.FSRCFORMID == barcodeGroup.Key.FSRCFORMID 
                        && b.FSRCBILLNO == barcodeGroup.Key.FSRCBILLNO 
                        && b.FSRCENTRYID == barcodeGroup.Key.FSRCENTRYID
                        && b.FMATERIALID == entryGroupByTarget.Key.FMATERIALID)).ToList().CreateDeepCopy();


                        // With the lot check on, both the source rows and the barcodes are
                        // narrowed to the group's lot. If no source row has that lot, the return
                        // is refused. The auxiliary-property and FKFDATE checks below work the
                        // same way, each narrowing the result of the previous one.
                        if (isCheckLot)
                        {
                            srcQuery = srcQuery.Where(s => s.FLOT == entryGroupByTarget.Key.FLOT).ToList();
                            if (srcQuery == null || srcQuery.Count <=0)
                            {
                                msg.Message = $"生产退料异常:源单【{barcodeGroup.Key.FSRCBILLNO}】中物料【{entryGroupByTarget.Key.FITEMNUMBER}】，批次【{entryGroupByTarget.Key.FLOT}】信息未找到!";
                                return msg;
                            }

                            barCodeList = barCodeList.Where(b => b.FLOT == entryGroupByTarget.Key.FLOT).ToList();
                        }

                        // Narrows further by auxiliary property, on top of any lot narrowing
                        // already applied.
                        if (isCheckAux)
                        {
                            srcQuery = srcQuery.Where(s => s.FAUXPROPID == entryGroupByTarget.Key.FAUXPROPID).ToList();
                            if (srcQuery == null || srcQuery.Count <= 0)
                            {
                                msg.Message = $"生产退料异常:源单【{barcodeGroup.Key.FSRCBILLNO}】中物料【{entryGroupByTarget.Key.FITEMNUMBER}】，辅助属性【{entryGroupByTarget.Key.FAUXPROPID}】信息未找到!";
                                return msg;
                            }

                            barCodeList = barCodeList.Where(b => b.FAUXPROPID == entryGroupByTarget.Key.FAUXPROPID).ToList();
                        }


                        // The last narrowing step, by FKFDATE. The error text calls this value the
                        // shelf-life date.
                        if (isCheckKFDate)
                        {
                            srcQuery = srcQuery.Where(s => s.FKFDATE == entryGroupByTarget.Key.FKFDATE).ToList();

                            if (srcQuery == null || srcQuery.Count <= 0)
                            {
                                msg.Message = $"生产退料异常:源单【{barcodeGroup.Key.FSRCBILLNO}】中物料【{entryGroupByTarget.Key.FITEMNUMBER}】，保质日期【{entryGroupByTarget.Key.FKFDATE}】信息未找到!";
                                return msg;
                            }
                            barCodeList = barCodeList.Where(b => b.FKFDATE == entryGroupByTarget.Key.FKFDATE).ToList();
                        }

                        // With quantity control on, the scanned base quantity may not exceed what
                        // the narrowed source rows still allow. For example, barcodes of 4 and 8
                        // (total 12) against rows of 6 and 4 (total 10) are refused, while
                        // barcodes of 4 and 6 pass.
                        if (isControlQty)
                        {
                            if (barCodeList.Sum(m => m.FBASEQTY) > srcQuery.Sum(s => s.FBASEREMINANQTY))
                            {
                                msg.Message =
                                    $"生产退料异常:源单【{barcodeGroup.Key.FSRCBILLNO}】中物料【{entryGroupByTarget.Key.FITEMNUMBER}】，扫描数量【{barCodeList.Sum(m =>m.FBASEQTY) }】大于可退数量【{srcQuery.Sum(s =>s.FBASEREMINANQTY) }】!";
                                return msg;
                            }
                        }


                        #region 循环处理拆分

                        // adds collects the extra rows created when one barcode is spread over
                        // several source rows. The barcodes themselves are updated in place.
                        List<BarCodeMsg<BD_BARCODERS2>> adds = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // Greedy allocation: each barcode's base quantity is taken from the source
                        // rows in order, lowering each row's FBASEREMINANQTY. The first row the
                        // barcode touches rewrites the barcode itself, and each further row
                        // produces a copy. Example: a barcode of 10 against rows of 6 and 8
                        // becomes the barcode with 6, linked to row one, plus a copy with 4,
                        // linked to row two. The rows are left at 0 and 4.
                        foreach (var barCode in barCodeList)
                        {
                            decimal baseQty = barCode.FBASEQTY;
                            // first tells whether the barcode object itself has taken a share yet.
                            // After that, every further share becomes a new copy.
                            bool first = true;
                            // baseQty is what is still unassigned for this barcode. The loop stops
                            // after the last source row or once baseQty reaches 0, whichever comes
                            // first.
                            for (int x = 0; x < srcQuery.Count && baseQty > 0; x++)
                            {
                                decimal remain = srcQuery[x].FBASEREMINANQTY;
                                // With quantity control on, exhausted rows are skipped. With it
                                // off, they are still visited by the branches below. If every row
                                // is skipped, the barcode keeps its submitted quantity and links.
                                if (remain <= 0 && isControlQty) continue;
                                // The row can take the whole rest of the barcode, so this share
                                // closes it.
                                if (remain >= baseQty)
                                {
                                    // The row keeps what is left after this share, e.g. 8 - 4 = 4.
                                    srcQuery[x].FBASEREMINANQTY -= baseQty;
                                    if (first)
                                    {
                                        first = false;
                                        barCode.FBASEQTY = baseQty;
                                        // FQTY is recomputed by GetQty2 from the base quantity and
                                        // the barcode's base and business units, so both
                                        // quantities describe the same share.
                                        barCode.FQTY = _pickMtrlRepository.GetQty2(barCode.FMATERIALID, barCode.FBASEUNITID, barCode.FUNITID, baseQty);//换算数量
                                        // Relinks the share to this source row, including the MO
                                        // and PPBOM ids that later key the entry rows and the
                                        // source-usage updates.
                                        barCode.FSRCID = srcQuery[x].FSRCID;
                                        barCode.FSRCENTRYID = srcQuery[x].FSRCENTRYID;
                                        barCode.FSRCDETAILID = srcQuery[x].FSRCDETAILID;
                                        barCode.FSRCBILLNO = srcQuery[x].FSRCBILLNO;
                                        barCode.FSRCINFO.FMOID = srcQuery[x].FMOID;
                                        barCode.FSRCINFO.FMOENTRYID = srcQuery[x].FMOENTRYID;
                                        barCode.FSRCINFO.FMOBILLNO = srcQuery[x].FMOBILLNO;
                                        barCode.FSRCINFO.FMODETAILID = srcQuery[x].FMODETIALID;
                                        barCode.FSRCINFO.FPPBOMID = srcQuery[x].FPPBOMID;
                                        barCode.FSRCINFO.FPPBOMBILLNO = srcQuery[x].FPPBOMBILLNO;
                                        barCode.FSRCINFO.FPPBOMENTRYID = srcQuery[x].FPPBOMENTRYID;
                                        barCode.FSRCINFO.FPPBOMDETAILID = srcQuery[x].FPPBOMDETAILID;
                                    }
                                    else
                                    {
                                        // A later share is a CreateDeepCopy of the barcode. Only
                                        // its quantity and link fields are set here before it
                                        // joins adds.
                                        BarCodeMsg<BD_BARCODERS2> barCode2 = barCode.CreateDeepCopy();
                                        barCode2.FBASEQTY = baseQty;
                                        barCode2.FQTY = _pickMtrlRepository.GetQty2(barCode.FMATERIALID, barCode.FBASEUNITID, barCode.FUNITID, baseQty);//换算数量
                                        barCode2.FSRCID = srcQuery[x].FSRCID;
                                        barCode2.FSRCENTRYID = srcQuery[x].FSRCENTRYID;
                                        barCode2.FSRCDETAILID = srcQuery[x].FSRCDETAILID;
                                        barCode2.FSRCBILLNO = srcQuery[x].FSRCBILLNO;
                                        barCode2.FSRCINFO.FMOID = srcQuery[x].FMOID;
                                        barCode2.FSRCINFO.FMOENTRYID = srcQuery[x].FMOENTRYID;
                                        barCode2.FSRCINFO.FMOBILLNO = srcQuery[x].FMOBILLNO;
                                        barCode2.FSRCINFO.FMODETAILID = srcQuery[x].FMODETIALID;
                                        barCode2.FSRCINFO.FPPBOMID = srcQuery[x].FPPBOMID;
                                        barCode2.FSRCINFO.FPPBOMBILLNO = srcQuery[x].FPPBOMBILLNO;
                                        barCode2.FSRCINFO.FPPBOMENTRYID = srcQuery[x].FPPBOMENTRYID;
                                        barCode2.FSRCINFO.FPPBOMDETAILID = srcQuery[x].FPPBOMDETAILID;
                                        adds.Add(barCode2);
                                    }
                                    // Setting baseQty to 0 stops the inner loop after this row.
                                    baseQty = 0;
                                }
                                else
                                {
                                    // The row cannot take the whole rest, so it is used up and set
                                    // to 0.
                                    srcQuery[x].FBASEREMINANQTY = 0;
                                    // On the last row there is nowhere else to go, so the share
                                    // takes everything still unassigned, even beyond the row's
                                    // remainder. Example: with quantity control off, one row with
                                    // 6 and a barcode of 10 give a single share of 10 on that row.
                                    if (x == srcQuery.Count - 1)
                                    {
                                        if (first)
                                        {
                                            first = false;

                                            barCode.FBASEQTY = baseQty;
                                            barCode.FQTY = _pickMtrlRepository.GetQty2(barCode.FMATERIALID, barCode.FBASEUNITID, barCode.FUNITID, baseQty);//换算数量
                                            barCode.FSRCID = srcQuery[x].FSRCID;
                                            barCode.FSRCENTRYID = srcQuery[x].FSRCENTRYID;
                                            barCode.FSRCDETAILID = srcQuery[x].FSRCDETAILID;
                                            barCode.FSRCBILLNO = srcQuery[x].FSRCBILLNO;
                                            barCode.FSRCINFO.FMOID = srcQuery[x].FMOID;
                                            barCode.FSRCINFO.FMOENTRYID = srcQuery[x].FMOENTRYID;
                                            barCode.FSRCINFO.FMOBILLNO = srcQuery[x].FMOBILLNO;
                                            barCode.FSRCINFO.FMODETAILID = srcQuery[x].FMODETIALID;
                                            barCode.FSRCINFO.FPPBOMID = srcQuery[x].FPPBOMID;
                                            barCode.FSRCINFO.FPPBOMBILLNO = srcQuery[x].FPPBOMBILLNO;
                                            barCode.FSRCINFO.FPPBOMENTRYID = srcQuery[x].FPPBOMENTRYID;
                                            barCode.FSRCINFO.FPPBOMDETAILID = srcQuery[x].FPPBOMDETAILID;
                                        }
                                        else
                                        {
                                            BarCodeMsg<BD_BARCODERS2> barCode2 = barCode.CreateDeepCopy();

                                            barCode2.FBASEQTY = baseQty;
                                            barCode2.FQTY = _pickMtrlRepository.GetQty2(barCode.FMATERIALID, barCode.FBASEUNITID, barCode.FUNITID, baseQty);//换算数量
                                            barCode2.FSRCID = srcQuery[x].FSRCID;
                                            barCode2.FSRCENTRYID = srcQuery[x].FSRCENTRYID;
                                            barCode2.FSRCDETAILID = srcQuery[x].FSRCDETAILID;
                                            barCode2.FSRCBILLNO = srcQuery[x].FSRCBILLNO;
                                            barCode2.FSRCINFO.FMOID = srcQuery[x].FMOID;
                                            barCode2.FSRCINFO.FMOENTRYID = srcQuery[x].FMOENTRYID;
                                            barCode2.FSRCINFO.FMOBILLNO = srcQuery[x].FMOBILLNO;
                                            barCode2.FSRCINFO.FMODETAILID = srcQuery[x].FMODETIALID;
                                            barCode2.FSRCINFO.FPPBOMID = srcQuery[x].FPPBOMID;
                                            barCode2.FSRCINFO.FPPBOMBILLNO = srcQuery[x].FPPBOMBILLNO;
                                            barCode2.FSRCINFO.FPPBOMENTRYID = srcQuery[x].FPPBOMENTRYID;
                                            barCode2.FSRCINFO.FPPBOMDETAILID = srcQuery[x].FPPBOMDETAILID;
                                            adds.Add(barCode2);
                                        }
                                        // Nothing remains for this barcode after the last-row
                                        // share.
                                        baseQty = 0;
                                    }
                                    else
                                    {

                                        // Not the last row: the share is exactly the row's
                                        // remainder, and the rest carries on to the next row.
                                        if (first)
                                        {
                                            first = false;
                                            // remain holds the value read before the row was set
                                            // to 0, so the share still gets the row's former
                                            // remainder.
                                            barCode.FBASEQTY = remain;
                                            barCode.FQTY = _pickMtrlRepository.GetQty2(barCode.FMATERIALID, barCode.FBASEUNITID, barCode.FUNITID, remain);//换算数量   

                                            barCode.FSRCID = srcQuery[x].FSRCID;
                                            barCode.FSRCENTRYID = srcQuery[x].FSRCENTRYID;
                                            barCode.FSRCDETAILID = srcQuery[x].FSRCDETAILID;
                                            barCode.FSRCBILLNO = srcQuery[x].FSRCBILLNO;
                                            barCode.FSRCINFO.FMOID = srcQuery[x].FMOID;
                                            barCode.FSRCINFO.FMOENTRYID = srcQuery[x].FMOENTRYID;
                                            barCode.FSRCINFO.FMOBILLNO = srcQuery[x].FMOBILLNO;
                                            barCode.FSRCINFO.FMODETAILID = srcQuery[x].FMODETIALID;
                                            barCode.FSRCINFO.FPPBOMID = srcQuery[x].FPPBOMID;
                                            barCode.FSRCINFO.FPPBOMBILLNO = srcQuery[x].FPPBOMBILLNO;
                                            barCode.FSRCINFO.FPPBOMENTRYID = srcQuery[x].FPPBOMENTRYID;
                                            barCode.FSRCINFO.FPPBOMDETAILID = srcQuery[x].FPPBOMDETAILID;
                                        }
                                        else
                                        {
                                            BarCodeMsg<BD_BARCODERS2> barCode2 = barCode.CreateDeepCopy();
                                            barCode2.FBASEQTY = remain;
                                            barCode2.FQTY = _pickMtrlRepository.GetQty2(barCode.FMATERIALID, barCode.FBASEUNITID, barCode.FUNITID, remain);//换算数量 


                                            barCode2.FSRCID = srcQuery[x].FSRCID;
                                            barCode2.FSRCENTRYID = srcQuery[x].FSRCENTRYID;
                                            barCode2.FSRCDETAILID = srcQuery[x].FSRCDETAILID;
                                            barCode2.FSRCBILLNO = srcQuery[x].FSRCBILLNO;
                                            barCode2.FSRCINFO.FMOID = srcQuery[x].FMOID;
                                            barCode2.FSRCINFO.FMOENTRYID = srcQuery[x].FMOENTRYID;
                                            barCode2.FSRCINFO.FMOBILLNO = srcQuery[x].FMOBILLNO;
                                            barCode2.FSRCINFO.FMODETAILID = srcQuery[x].FMODETIALID;
                                            barCode2.FSRCINFO.FPPBOMID = srcQuery[x].FPPBOMID;
                                            barCode2.FSRCINFO.FPPBOMBILLNO = srcQuery[x].FPPBOMBILLNO;
                                            barCode2.FSRCINFO.FPPBOMENTRYID = srcQuery[x].FPPBOMENTRYID;
                                            barCode2.FSRCINFO.FPPBOMDETAILID = srcQuery[x].FPPBOMDETAILID;
                                            adds.Add(barCode2);
                                        }

                                        // Lowers what is left for the barcode by the part this row
                                        // took, e.g. 10 - 6 = 4 for the next row.
                                        baseQty -= remain;

                                    }
                                }
                            }
                        }
                        // Copies come before the barcodes themselves in targetData. The entry
                        // grouping sums by key, so this order only affects the order of the entry
                        // rows, not their quantities.
                        targetData.AddRange(adds);
                        targetData.AddRange(barCodeList);
                        #endregion
                    }

                    // One head per source group, with orgId as company and the source flow row's
                    // flags for sync. Its key links the head to targetData, as with the
                    // blank-source heads.
                    string sourceHeadKey = Guid.NewGuid().ToStringEx();
                    headDictionary.Add(sourceHeadKey, new HEAD
                    {
                        FBILLTYPEID = billType,
                        FINTERID = sourceHeadKey,
                        FTYPEID = 2,
                        FDEPTID = barcodeGroup.Key.FID,//组织
                        FTRANTYPE = currBillType,
                        FSRCFORMID = barcodeGroup.Key.FSRCFORMID,
                        FSRCBILLNO = barcodeGroup.Key.FSRCBILLNO,
                        FISSYNTOERP = sourceBill.FCANSYNERP,
                        FCOMPANYID = orgId,
                        FISNOWSYNERP = sourceBill.FCHECKERPSTOCK
                    }
                    );
                    barCodeMsgDic.Add(sourceHeadKey, targetData);


                }

                #region 取出条码分组

                // Every statement of the submission is collected here in run order. Inventory
                // updates come first. Then, for each head, come its entry inserts, source-quantity
                // updates and head insert. The barcode-status updates come last. All of them run
                // in one transaction.
                var exeSqlStrList = new List<string>();

                // GetUpdateInventoryQtySqlStr appends its statements to exeSqlStrList through ref
                // and returns an error text, empty on success. It receives inventoryBarcodeList,
                // which has one item per target barcode rather than one per allocated share.
                string errorMsg = _pickMtrlRepository.GetUpdateInventoryQtySqlStr(request.orgID, inventoryBarcodeList, true, ref exeSqlStrList);
                if (!errorMsg.IsNullOrWhiteSpace())
                {
                    msg.Message = errorMsg;
                    return msg;
                }


                // entryId gives each entry row its FENTRYID. It starts at 1 once and keeps
                // counting across all heads, e.g. 1 to 3 for the first head and 4 to 5 for the
                // second.
                int entryId = 1;
                string sqlStr = string.Empty;

                //需要修改条码状态集合，需要回写状态确定
                Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();


                // For each head, the loop builds its entry rows, adjusts the source quantities,
                // collects barcode states, numbers the head and adds the head insert.
                foreach (var head in headDictionary)
                {
                    // Every head key was added to barCodeMsgDic together with headDictionary, so
                    // First always finds the list. A missing key would throw.
                    var values = barCodeMsgDic.First(s => s.Key == head.Key);

                    if (values.Value != null)
                    {
                        // Rows equal in every listed field collapse into one entry row whose
                        // quantities are summed. For example, two shares of 4 and 6 with the same
                        // material, lot, location and PPBOM detail give one row of 10. A different
                        // lot or stock location makes a second row.
                        var groupByTotalResult = values.Value.GroupBy(o => new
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
                            o.FSRCINFO.FMODETAILID

                        }).ToList();

                        foreach (var data in groupByTotalResult)
                        {


                            // materialDetailId becomes the row's FDETAILID and is written back to
                            // its barcodes' FBODYID.
                            var materialDetailId = Guid.NewGuid().ToString();
                            decimal FQTY = data.Sum(o =>o.FQTY);
                            decimal FBASEQTY = data.Sum(o =>o.FBASEQTY);
                            decimal FSECUNITQTY = data.Sum(o =>o.FSECUNITQTY);
                            #region 构建SQL
                            // Column list of the entry insert. It must stay in step with the
                            // positional placeholders below.
                            sqlStr = "INSERT INTO T_PRD_RETURNMTRLENTRY\r\n" +
                                                "                                   (\r\n" +
                                                "                                       UID,\r\n" +
                                                "                                       FINTERID,\r\n" +
                                                "                                       FENTRYID,\r\n" +
                                                "                                       FDETAILID,\r\n" +
                                                "                                       FSRCFORMID,\r\n" +
                                                "                                       FSRCID,\r\n" +
                                                "                                       FSRCBILLNO,\r\n" +
                                                "                                       FSRCENTRYID,\r\n" +
                                                "                                       FSRCDETAILID,\r\n" +
                                                "                                       FMOID,\r\n" +
                                                "                                       FMOBILLNO,\r\n" +
                                                "                                       FMOENTRYSEQ,\r\n" +
                                                "                                       FMOENTRYID,\r\n" +
                                                "                                       FPPBOMID,\r\n" +
                                                "                                       FPPBOMBILLNO,\r\n" +
                                                "                                       FPPBOMENTRYSEQ,\r\n" +
                                                "                                       FPPBOMENTRYID,\r\n" +
                                                "                                       FMATERIALID,\r\n" +
                                                "                                       FLOT,\r\n" +
                                                "                                       FAUXPROPID,\r\n" +
                                                "                                       FWORKSHOPID,\r\n" +
                                                "                                       FSTOCKID,\r\n" +
                                                "                                       FSTOCKLOCID,\r\n" +
                                                "                                       FUNITID,\r\n" +
                                                "                                       FBASEUNITID,\r\n" +
                                                "                                       FACTUALQTY,\r\n" +
                                                "                                       FBASEUNITQTY,\r\n" +
                                                "                                       FSUPPLYID,\r\n" +
                                                "                                       FSECUNITID,\r\n" +
                                                "                                       FSECUNITQTY,\r\n" +
                                                "                                       FKEEPERID,\r\n" +
                                                "                                       FKEEPERTYPEID,\r\n" +
                                                "                                       FOWNERID,\r\n" +
                                                "                                       FOWNERTYPEID,\r\n" +
                                                "                                       FSTOCKSTATUSID";
                            //带日期类型的,数据库是日期类型格式
                            if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                            {
                                // The two date columns are added only when FKFDATE reads as a
                                // date. FUSEFULDATE is then written along with it, without its own
                                // check. Otherwise neither column is listed.
                                sqlStr += ",FKFDATE,FUSEFULDATE";
                            }
                            // Placeholders map by position. {2} is entryId, taken and then
                            // incremented. {11} and {15}, the MO and PPBOM entry ids, land in
                            // FMOENTRYSEQ and FPPBOMENTRYSEQ. {12} and {16}, the detail ids, land
                            // in FMOENTRYID and FPPBOMENTRYID. FID fills FWORKSHOPID. Numbers are
                            // unquoted, and text goes through EscapeSqlText inside quotes.
                            sqlStr = string.Concat(sqlStr, string.Format(")\r\n" +
                                                 "                                   VALUES\r\n" +
                                                 "                                   (\r\n" +
                                                 "                                       '{0}',\r\n" +
                                                 "                                       '{1}',\r\n" +
                                                 "                                       '{2}',\r\n" +
                                                 "                                       '{3}',\r\n" +
                                                 "                                       '{4}',\r\n" +
                                                 "                                       '{5}',\r\n" +
                                                 "                                       '{6}',\r\n" +
                                                 "                                        {7},\r\n" +
                                                 "                                       '{8}',\r\n" +
                                                 "                                       '{9}',\r\n" +
                                                 "                                       '{10}',\r\n" +
                                                 "                                        {11},\r\n" +
                                                 "                                       '{12}',\r\n" +
                                                 "                                       '{13}',\r\n" +
                                                 "                                       '{14}',\r\n" +
                                                 "                                        {15},\r\n" +
                                                 "                                       '{16}',\r\n" +
                                                 "                                       '{17}',\r\n" +
                                                 "                                       '{18}',\r\n" +
                                                 "                                       '{19}',\r\n" +
                                                 "                                       '{20}',\r\n" +
                                                 "                                       '{21}',\r\n" +
                                                 "                                       '{22}',\r\n" +
                                                 "                                       '{23}',\r\n" +
                                                 "                                       '{24}',\r\n" +
                                                 "                                        {25},\r\n" +
                                                 "                                        {26},\r\n" +
                                                 "                                       '{27}',\r\n" +
                                                 "                                       '{28}',\r\n" +
                                                 "                                        {29},\r\n" +
                                                 "                                       '{30}',\r\n" +
                                                 "                                       '{31}',\r\n" +
                                                 "                                       '{32}',\r\n" +
                                                 "                                       '{33}',\r\n" +
                                                 "                                       '{34}'",
                                     Guid.NewGuid().ToStringEx(),
                                     head.Key,
                                     entryId++,
                                     materialDetailId,
                                     EscapeSqlText(data.Key.FSRCFORMID),
                                     EscapeSqlText(data.Key.FSRCID),
                                     EscapeSqlText(data.Key.FSRCBILLNO),
                                     data.Key.FSRCENTRYID,
                                     EscapeSqlText(data.Key.FSRCDETAILID),
                                     EscapeSqlText(data.Key.FMOID),
                                     EscapeSqlText(data.Key.FMOBILLNO),
                                     data.Key.FMOENTRYID,
                                     EscapeSqlText(data.Key.FMODETAILID),
                                     EscapeSqlText(data.Key.FPPBOMID),
                                     EscapeSqlText(data.Key.FPPBOMBILLNO),
                                     data.Key.FPPBOMENTRYID,
                                     EscapeSqlText(data.Key.FPPBOMDETAILID),
                                     EscapeSqlText(data.Key.FMATERIALID),
                                     EscapeSqlText(data.Key.FLOT),
                                     EscapeSqlText(data.Key.FAUXPROPID),
                                     EscapeSqlText(data.Key.FID),//车间
                                     EscapeSqlText(data.Key.FSTOCKID),
                                     EscapeSqlText(data.Key.FSTOCKLOCID),
                                     EscapeSqlText(data.Key.FUNITID),
                                     EscapeSqlText(data.Key.FBASEUNITID),
                                     FQTY,
                                     FBASEQTY,
                                     EscapeSqlText(data.Key.FSUPPLYID),
                                     EscapeSqlText(data.Key.FSECUNITID),
                                     FSECUNITQTY,
                                     EscapeSqlText(data.Key.FKEEPERID),
                                     EscapeSqlText(data.Key.FKEEPERTYPEID),
                                     EscapeSqlText(data.Key.FOWNERID),
                                     EscapeSqlText(data.Key.FOWNERTYPEID),
                                     EscapeSqlText(data.Key.FSTOCKSTATUSID)
                                 ));
                            // Uses the same test as the column list, so the two optional values
                            // appear exactly when their columns do.
                            if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                            {
                                sqlStr = string.Concat(sqlStr, ",'", EscapeSqlText(data.Key.FKFDATE), "','", EscapeSqlText(data.Key.FUSEFULDATE), "'");
                            }
                            // Closes the VALUES list after the optional dates.
                            sqlStr += ")";

                            exeSqlStrList.Add(sqlStr);//子项
                            #endregion

                            //回填EntryId分组码
                            values.Value.Where(p => p.FID == data.Key.FID
                                  && p.FMATERIALID == data.Key.FMATERIALID
                                  && p.FUNITID == data.Key.FUNITID
                                  && p.FBASEUNITID == data.Key.FBASEUNITID
                                  && p.FLOT == data.Key.FLOT
                                  && p.FAUXPROPID == data.Key.FAUXPROPID
                                  && p.FKFDATE == data.Key.FKFDATE
                                  && p.FUSEFULDATE == data.Key.FUSEFULDATE
                                  && p.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID
                                  && p.FSTOCKID == data.Key.FSTOCKID
                                  && p.FSTOCKLOCID == data.Key.FSTOCKLOCID
                                  && p.FSRCINFO.FPPBOMDETAILID == data.Key.FPPBOMDETAILID)
                                .ForEach(p => p.FBODYID = materialDetailId);



                        }
                    }

                    //维护单身源单使用情况
                    var srcGroup = values.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty()).GroupBy(o => new { o.FSRCFORMID, o.FSRCDETAILID, o.FSRCINFO.FPPBOMDETAILID });
                    // Source usage is grouped by form id, source detail id and PPBOM detail id.
                    // Rows with an empty form id or the literal text "null" are left out, which
                    // excludes every blank-source document. Quantities are summed per group, e.g.
                    // shares of 4 and 6 give 10.
                    foreach (var barCodeGroup in srcGroup)
                    {
                        decimal FQTY = barCodeGroup.Sum(o =>o.FQTY);
                        decimal FBASEQTY = barCodeGroup.Sum(o =>o.FBASEQTY);



                        // Only the listed form ids, compared in upper case, produce updates. Any
                        // other source form changes no source quantities.
                        switch (barCodeGroup.Key.FSRCFORMID.ToUpper())
                        {
                            // A return against a pick list or an MO lowers the picked quantities
                            // on the PPBOM detail and raises the not-picked ones by the same
                            // amounts. For example, picked 50 with 10 returned becomes 40, and
                            // not-picked 5 becomes 15.
                            case "PRD_PICKMTRL":
                            case "PRD_MO":
                                exeSqlStrList.Add(
                                    $"UPDATE T_PRD_PPBOMENTRY\r\n" +
                                    $"                                            SET FPICKEDQTY=FPICKEDQTY-{FQTY},\r\n" +
                                    $"                                                FPICKEDBASEQTY=FPICKEDBASEQTY-{FBASEQTY},\r\n" +
                                    $"                                                FNOPICKEDQTY=FNOPICKEDQTY+{FQTY},\r\n" +
                                    $"                                                FNOPICKEDBASEQTY=FNOPICKEDBASEQTY+{FBASEQTY}\r\n" +
                                    $"                                            WHERE FDETAILID='{barCodeGroup.Key.FPPBOMDETAILID}';"
                                );
                                break;
                            case "PUR_PROPPBOM":  //采购委外申请
                                // The same PPBOM adjustment as above, keyed by the PPBOM detail
                                // id.
                                exeSqlStrList.Add(
                                    $"UPDATE T_PRD_PPBOMENTRY\r\n" +
                                    $"                                            SET FPICKEDQTY=FPICKEDQTY-{FQTY},\r\n" +
                                    $"                                                FPICKEDBASEQTY=FPICKEDBASEQTY-{FBASEQTY},\r\n" +
                                    $"                                                FNOPICKEDQTY=FNOPICKEDQTY+{FQTY},\r\n" +
                                    $"                                                FNOPICKEDBASEQTY=FNOPICKEDBASEQTY+{FBASEQTY}\r\n" +
                                    $"                                            WHERE FDETAILID='{barCodeGroup.Key.FPPBOMDETAILID}';"
                                    );

                                // The source detail row in T_PUR_PROPPBOMENTRY, keyed by
                                // FSRCDETAILID, has its picked quantities raised by the returned
                                // amounts.
                                exeSqlStrList.Add(
                                    $"UPDATE T_PUR_PROPPBOMENTRY\r\n" +
                                    $"                                            SET FPICKEDQTY=FPICKEDQTY+{FQTY},\r\n" +
                                    $"                                                FPICKEDBASEQTY=FPICKEDBASEQTY+{FBASEQTY}\r\n" +
                                    $"                                            WHERE FDETAILID='{barCodeGroup.Key.FSRCDETAILID}';"
                                );

                                break;
                        }
                    }

                    #region 维护表头

                    // Collects one status entry per barcode across all heads, and the first
                    // occurrence wins. Split shares of one barcode, or repeats in later heads, add
                    // nothing. For box contents, the box barcode gets its own entry from the first
                    // item seen.
                    values.Value.ForEach(o =>
                    {
                        if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                            updateBarcodeList.Add(o.FBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                        if (o.FISBOX == 1 && !updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                            updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = true, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                    });

                    #endregion

                    // FDATE is set before the bill number is generated, because the head row
                    // handed to CreateBillNo is built from head.Value. A non-empty FDate that
                    // Convert.ToDateTime cannot parse throws and ends in the catch block below.
                    head.Value.FDATE = request.FDate.IsNullOrEmpty() ? System.DateTime.Now : Convert.ToDateTime(request.FDate);
                    //根据单据类型及单据日期生成单据编号
                    head.Value.FBILLNO = await _pickMtrlRepository.CreateBillNo(CheckBill.NewDataRow(head.Value), 2);
                    //完成表头的sql链接 

                    sqlStr = string.Format("INSERT INTO T_PRD_RETURNMTRL\r\n" +
                        "                           (\r\n" +
                        "                               UID,\r\n" +
                        "                               FINTERID,\r\n" +
                        "                               FBILLTYPEID,\r\n" +
                        "                               FBILLNO,\r\n" +
                        "                               FDATE,\r\n" +
                        "                               FTYPEID,\r\n" +
                        "                               FSRCFORMID,\r\n" +
                        "                               FSRCBILLNO,\r\n" +
                        "                               FWORKSHOPID,\r\n" +
                        "                               FPRDORGID,\r\n" +
                        "                               FCOMPANYID,\r\n" +
                        "                               FSTATUS,\r\n" +
                        "                               C_YMD,\r\n" +
                        "                               C_USER,\r\n" +
                        "                               FCHECKDATE,\r\n" +
                        "                               FCHECKERID,\r\n" +
                        "                               FRETURNERID\r\n" +
                        "                           )\r\n" +
                        "                           VALUES\r\n" +
                        "                           (\r\n" +
                        "                               '{0}',\r\n" +
                        "                               '{1}',\r\n" +
                        "                               '{2}',\r\n" +
                        "                               '{3}',\r\n" +
                        "                               '{4}',\r\n" +
                        "                                2,\r\n" +
                        "                               '{5}',\r\n" +
                        "                               '{6}',\r\n" +
                        "                               '{7}',\r\n" +
                        "                               '{8}',\r\n" +
                        "                               '{9}',\r\n" +
                        "                                {10},\r\n" +
                        "                                GETDATE(),\r\n" +
                        "                               '{11}',\r\n" +
                        "                                GETDATE(),\r\n" +
                        "                               '{12}',\r\n" +
                        "                               '{13}'\r\n" +
                        "                           )",
                        Guid.NewGuid().ToStringEx(),
                        head.Key,
                        head.Value.FBILLTYPEID,
                        head.Value.FBILLNO,
                        head.Value.FDATE,
                        head.Value.FSRCFORMID,
                        head.Value.FSRCBILLNO,
                        head.Value.FDEPTID,
                        head.Value.FCOMPANYID,
                        head.Value.FCOMPANYID,
                        40,
                        LoginInfo.UserID,
                        LoginInfo.UserID,
                        LoginInfo.UserID);

                    // Head insert, added after this head's entry and source statements. FTYPEID is
                    // the literal 2 and FSTATUS is 40. FDEPTID fills FWORKSHOPID, and FCOMPANYID
                    // fills both FPRDORGID and FCOMPANYID. LoginInfo.UserID is written as creator,
                    // checker and returner, and both timestamps come from GETDATE().
                    exeSqlStrList.Add(sqlStr);//主项

                }

                #endregion



                #region 构建SQL 更新条码状态


                // Status updates for all collected barcodes come last in the transaction, after
                // every document insert.
                exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(currBillType, updateBarcodeList));

                #region 需要同步的信息
                // Keys are the head GUIDs (FINTERID) of heads whose flow row set FCANSYNERP.
                // FISNOWSYNERP is not consulted here.
                List<string> needNowSyn = new List<string>();   //立即同步信息
                headDictionary.Where(o => o.Value.FISSYNTOERP == true).ForEach(o => needNowSyn.Add(o.Key));
                #endregion

                #endregion

                #region 执行sqlExe

                //执行事物的所有SQL语句
                if ((await _pickMtrlRepository.ExecuteTransactionAsync(exeSqlStrList)) == 0)
                {
                    // A result of 0 is treated as failure, with a message saying the transaction
                    // ran but changed no rows.
                    msg.Status = RetStatus.Failure;
                    msg.Message = "事务执行成功但是没有行被影响！";
                    return msg;
                }

                //若同步启用，则行立即同步更新，根据build需要同步的信息传入Key去取缓存号
                if (needNowSyn.Count > 0)
                {
                    // Runs only after the transaction, so the documents already exist when the
                    // sync is attempted. The transaction type comes from request.TranType, not
                    // from currBillType.
                    var syncResult = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                    if (syncResult == null || !syncResult.ExecuteResult)
                    {
                        // A failed or missing sync result still returns Success, because the
                        // documents are saved. Data carries the bill numbers of all heads joined
                        // by ';' plus the sync message, e.g. two heads give "A;B".
                        msg.Status = RetStatus.Success;
                        msg.Data.Add("data", $"WMS单号【{string.Join(";", headDictionary.Select(o => o.Value.FBILLNO).ToList())}】生产退料成功,同步ERP失败：{syncResult?.Message}");
                        return msg;
                    }
                }


                // Reached when the transaction affected rows and the sync either succeeded or was
                // not needed.
                msg.Status = RetStatus.Success;
                msg.Data.Add("data", "生产退料成功！");
                return msg;


                #endregion

            }
            catch (Exception ex)
            {
                // Any exception, whether from a query, a date conversion or the transaction call,
                // becomes a Failure message carrying ex.Message after a fixed prefix.
                msg.Status = RetStatus.Failure;
                msg.Message = $"生产退料异常,{ex.Message}";
                return msg;
            }


        }

    }
}
