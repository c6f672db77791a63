/*
 * Records a return of material to simple production from a list of scanned barcodes and reports
 * the outcome as a RetMessage. Each barcode is checked first, and box scans are replaced by their
 * child barcodes. The barcodes are then grouped into bills: one per department for barcodes
 * without a source bill, and one per source bill and department otherwise, where sourced
 * quantities are spread over the source bill's open lines. Inventory, header, entry,
 * barcode-status and sync-task SQL all go into one list that a single transaction call runs at the
 * end, so any failed check returns before anything is written. After the commit, bills marked for
 * immediate sync are sent to the ERP.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.NetCore.O3App.Repositories.WMS;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        /// <summary>
        /// 简单生产退料
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleReturnMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // This request value is overwritten through the out parameter of every GetBillType
            // call, so each head gets the bill type that GetBillType resolves for its own group.
            var billTypeID = request.billTypeID;

            // The one result object shared by every exit path. It starts as Failure with an empty
            // Message, and only the success paths change Status. Data is created here because both
            // success paths add a "data" entry and would fail on a null dictionary.
            RetMessage message = new RetMessage();
            message.Status = RetStatus.Failure;
            message.Message = string.Empty;
            message.Data = new Dictionary<string, object>();

            // Any exception from database calls, conversions or lookups below is caught and
            // returned as a Failure message carrying the exception text, so callers always get a
            // RetMessage instead of a thrown error.
            try
            {
                // This second context is used only to run the source-bill queries. Barcode
                // lookups, inventory calculation, bill numbering and the final transaction all use
                // the context opened below.
                using var _sourceContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

                // A null or empty list is rejected before any context query runs, so an empty
                // submission never reaches the flow lookup.
                if (request.barcodeList == null || request.barcodeList.Count <= 0)
                    return new RetMessage { Status = RetStatus.Failure, Message = "提交信息为空" };

                // Transaction code passed to the flow lookup, the barcode stock-status check, the
                // barcode status update and the sync-task builder. All four must agree for the
                // bill to be handled as a simple-production return.
                string billType = "SP_RETURNMTRL";

                // items keeps the entries as scanned. items_itemList is the flattened working list
                // in which each box scan is replaced by its child barcodes. Grouping, allocation
                // and entry rows are all built from items_itemList.
                var items = new List<BarCodeMsg<BD_BARCODERS2>>();
                var items_itemList = new List<BarCodeMsg<BD_BARCODERS2>>();
                // Main context for this submission. It is disposed asynchronously when the block
                // ends, on every return path included.
                await using (var _dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    #region 设置单据操作日志变量

                    // sqlStr is reused for each statement built below. updateBarcodeList maps each
                    // barcode text to its new stock placement, and keying by barcode means each
                    // barcode gets one status update however many bill rows it produced.
                    string sqlStr;
                    Dictionary<string, TBarStatus> updateBarcodeList;

                    #endregion

                    #region 获取出入库流程信息

                    // Organisation used to build the source-bill query and stamped on sourced
                    // heads. When it is empty, the organisation of the first source line is used
                    // instead.
                    string _fForOrg = request.orgID;
                    string _fBillType = "SP_RETURNMTRL";

                    // Flow rows for this organisation and bill type. Each row configures one
                    // allowed source form (a blank source form means unsourced returns) with flags
                    // for lot, auxiliary-property and shelf-life checks, quantity control and ERP
                    // sync. With no rows, no group could be mapped, so the request stops here.
                    List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, billType);
                    if (selBillList == null || selBillList.Count <= 0)
                    {
                        message.Status = RetStatus.Failure;
                        message.Message = "简单生产退料对应的出入库流程信息未找到";
                        return message;
                    }

                    #endregion

                    #region 1. 根据传递过来的扫描条码信息检查是否满足出入库

                    // First pass, checks only. It returns on the first barcode that fails, so the
                    // message names just that barcode and nothing has been changed yet.
                    foreach (var entry in request.barcodeList)
                    {
                        //根据扫描单据类型决定生成单据数量
                        #region

                        //2. 检查从条码基础信息表查询 

                        //验证条码是否符合出入库要求
                        var barcodeInfo = await _simpleProductionRepository.GetBarcodeCheckInfoAsync(_dbContext, entry.FBARCODE);
                        // The lookup must yield exactly one record. Zero and duplicate records are
                        // both refused, because the checks below read a single row.
                        if (barcodeInfo.Count == 0)
                        {
                            message.Message = "条码【" + entry.FBARCODE + "】信息未找到!";
                            return message;
                        }
                        if (barcodeInfo.Count > 1)
                        {
                            message.Message = "条码【" + entry.FBARCODE + "】信息存在多条记录!";
                            return message;
                        }

                        var info = barcodeInfo.FirstOrDefault();

                        // A set FDELETED flag on the barcode record means the barcode is disabled
                        // and can't be moved.
                        if (info.FDELETED.ToBoolean())
                        {
                            message.Message = "条码【" + entry.FBARCODE + "】已禁用!";
                            return message;
                        }
                        //1为一维码标签，2为二维码标签
                        if (info.FBARTYPE.ToInt() < (int)BarcodeType.Box)
                        {
                            //箱码不需要验证
                            if (info.FINBOX.ToBoolean())
                            {
                                // A unit barcode that is already packed in a box can't be returned
                                // on its own.
                                message.Message = "条码【" + entry.FBARCODE + "】不符规则，原因:" + "已入箱!";
                                return message;
                            }
                            //判断条码的库存状态,是否有盘点锁定不能出入库
                            string errMsg = CheckBill.CheckBarCodeStatus(billType, info.FSTOCKSTATUS.ToInt(), entry.FBARCODE, "");
                            if (!string.IsNullOrEmpty(errMsg))
                            {
                                message.Message = errMsg;
                                return message;
                            }
                        }

                        #endregion
                    }

                    #endregion

                    #region 2.1 根据扫描的条码信息进行分类

                    // Second pass, classification. It mutates the request objects themselves: a
                    // null FSRCINFO is replaced with an empty BD_BARCODERS2, and box children are
                    // overwritten below.
                    foreach (var barCodeMsg in request.barcodeList)
                    {
                        items.Add(barCodeMsg);
                        if (barCodeMsg.FSRCINFO == null)
                            barCodeMsg.FSRCINFO = new BD_BARCODERS2();
                        // FISBOX == 1 marks a box scan whose child barcodes come in FBOXINFO. A
                        // box with no children is refused, because otherwise it would add no rows
                        // at all.
                        if (barCodeMsg.FISBOX == 1)
                        {
                            if (barCodeMsg.FBOXINFO == null || barCodeMsg.FBOXINFO.Count == 0)
                            {
                                //该箱下没有条码信息!
                                message.Status = RetStatus.Failure;
                                message.Message = "箱码【" + barCodeMsg.FBARCODE + "】内条码信息不存在！";
                                return message;
                            }

                            // Every child takes the box's product, department, supplier, customer,
                            // stock, location and stock status. Children therefore group, insert
                            // and get their status updated with the box's placement rather than
                            // their own values. FISBOX = 1 makes the later status loop also record
                            // the enclosing box barcode.
                            barCodeMsg.FBOXINFO.ForEach((x) =>
                            {
                                if (x.FSRCINFO == null)
                                { x.FSRCINFO = new BD_BARCODERS2(); }
                                x.FISBOX = 1;
                                x.FID = barCodeMsg.FID;
                                x.FPRODUCTID = barCodeMsg.FPRODUCTID;
                                x.FPRODUCTNO = barCodeMsg.FPRODUCTNO;
                                x.FSUPPLYID = barCodeMsg.FSUPPLYID;
                                x.FDEPTID = barCodeMsg.FDEPTID;
                                x.FCUSTID = barCodeMsg.FCUSTID;

                                x.FSTOCKID = barCodeMsg.FSTOCKID;
                                x.FSTOCKLOCID = barCodeMsg.FSTOCKLOCID;
                                x.FSTOCKSTATUSID = barCodeMsg.FSTOCKSTATUSID;
                            });

                            // The children stand in for the box in the flat list; the box scan
                            // itself never becomes a bill row.
                            items_itemList.AddRange(barCodeMsg.FBOXINFO);
                        }
                        else
                        {
                            items_itemList.Add(barCodeMsg);
                        }
                    }

                    #endregion

                    //解析DTO信息
                    Dictionary<string, HEAD> headDictionary = new Dictionary<string, HEAD>();

                    #region 2.2免源单
                    // Companion to headDictionary under the same GUID key: each head's barcode
                    // rows. Both dictionaries are walked together when the SQL is built.
                    var entryDictionary = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    // Barcodes with a blank source form form one bill per department. The blank
                    // FSRCFORMID is part of the key, so a null value and an empty or whitespace
                    // value fall into separate groups under anonymous-type equality.
                    var noSourceGroup_items = items_itemList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(b => new { b.FSRCFORMID, b.FDEPTID });
                    foreach (var noSourceGroup in noSourceGroup_items.ToList())
                    {
                        // The flow row with a blank source form provides this head's ERP sync
                        // flags.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID.IsNullOrWhiteSpace());

                        // GetBillType returns error text, or an empty string on success, and sets
                        // billTypeID through its out parameter. Empty source form and bill type
                        // are passed because these barcodes have no source.
                        message.Message = _simpleProductionRepository.GetBillType(string.Empty, string.Empty, selBillList, out billTypeID);

                        if (!string.IsNullOrEmpty(message.Message))
                        {
                            return message;
                        }

                        // One GUID serves as the dictionary key and as FINTERID, so the header row
                        // and its entry rows share the same interior id in the generated SQL.
                        var headId = Guid.NewGuid().ToString();
                        headDictionary.Add(headId, new HEAD
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = headId,
                            FTYPEID = 2,
                            FDEPTID = noSourceGroup.Key.FDEPTID,
                            FTRANTYPE = billType,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK,
                            FCOMPANYID = request.orgID
                        });

                        // The group's barcode objects go in as the same references held in
                        // items_itemList, so FBODYID and FENTRYID set later are written onto them.
                        entryDictionary.Add(headId, noSourceGroup.ToList());
                    }

                    #endregion

                    #region 2.3有源单

                    // itemList is a projection holding a subset of fields of each flattened
                    // barcode. The per-material selection below deep-copies from it, so allocation
                    // never changes it. It also feeds the inventory calculation with the scanned,
                    // unsplit quantities.
                    var itemList = items_itemList.Select(o => new BarCodeMsg<BD_BARCODERS2>
                    {
                        FUSEFULDATE = o.FUSEFULDATE,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                        FKEEPERTYPEID = o.FKEEPERTYPEID,
                        FKEEPERID = o.FKEEPERID,
                        FOWNERTYPEID = o.FOWNERTYPEID,
                        FOWNERID = o.FOWNERID,
                        FID = o.FID,
                        FPRODUCTID = o.FPRODUCTID,
                        FPRODUCTNO = o.FPRODUCTNO,
                        FDEPTID = o.FDEPTID,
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
                    }).ToList();
                    // Barcodes with a source form make one bill per combination of source form,
                    // source bill number and department.
                    var itemOthersource_GroupCollection = items_itemList.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FDEPTID });
                    foreach (var sub in itemOthersource_GroupCollection.ToList())
                    {
                        // The source form must appear in the flow rows. The matching row drives
                        // every check flag and the sync settings for this bill.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID);
                        if (selBill == null)
                        {
                            message.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return message;
                        }

                        // GetSoureBillData returns the SQL text that reads the source bill's
                        // lines. A blank result means no query is set up for this flow, and the
                        // group is refused.
                        var sourceSql = CheckBill.GetSoureBillData(_fForOrg, _fBillType, selBill.FSRCFORMID, sub.Key.FSRCBILLNO, 0);

                        if (sourceSql.IsNullOrWhiteSpace())
                        {
                            message.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                            return message;
                        }

                        string orgID = string.Empty;
                        // Source lines carry material, lot, auxiliary property, shelf-life data
                        // and the remaining base quantity FBASEREMINANQTY. These objects are
                        // decremented during allocation, so later barcodes of the same material in
                        // this group see the reduced remainder.
                        var queryData = _sourceContext.Database.SqlQuery<SOURCEBILLINFO>(sourceSql);

                        // Refused when the source bill returns no lines, or when every line
                        // already has a remaining base quantity of zero or less.
                        if (queryData == null || queryData.Count <= 0)
                        {
                            message.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                            return message;
                        }
                        else if (queryData.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            message.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中可退料数量小于等于零!";
                            return message;
                        }
                        else
                        {
                            // A sourced head's organisation is the request organisation when one
                            // was given, otherwise the FCOMPANYID of the first source line.
                            if (_fForOrg.IsNullOrEmpty())
                                orgID = queryData[0].FCOMPANYID;
                            else
                                orgID = _fForOrg;
                        }

                        // Here the bill type is resolved from the source form and the first source
                        // line's bill type, again through the out parameter, and an error text
                        // aborts.
                        message.Message = _simpleProductionRepository.GetBillType(sub.Key.FSRCFORMID, queryData.First().FBILLTYPEID, selBillList, out billTypeID);

                        if (!string.IsNullOrEmpty(message.Message))
                        {
                            return message;
                        }

                        // Within this bill, barcodes are grouped by material, item number, lot,
                        // auxiliary property and shelf-life date. Each group is checked and
                        // allocated against source lines on its own.
                        var _targetGroups = items_itemList.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FDEPTID == sub.Key.FDEPTID).GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });

                        var _lstTargetGroup = new List<TargetGroup>();

                        foreach (var bill in _targetGroups)
                        {
                            _lstTargetGroup.Add(new TargetGroup()
                            {
                                FMATERIALID = bill.Key.FMATERIALID,
                                FITEMNUMBER = bill.Key.FITEMNUMBER,
                                FLOT = bill.Key.FLOT,
                                FAUXPROPID = bill.Key.FAUXPROPID,
                                FKFDATE = bill.Key.FKFDATE,
                            });
                        }

                        // When the flow doesn't check lot, auxiliary property or shelf-life date,
                        // that field is blanked so the regrouping below merges groups that differ
                        // only in it. Example: lots L1 and L2 of one material without a lot check
                        // become one group with an empty lot.
                        if (!selBill.FISCHECKLOT)
                        {
                            _lstTargetGroup.ForEach(o => o.FLOT = string.Empty);
                        }

                        if (!selBill.FISCHECKAUX)
                        {
                            _lstTargetGroup.ForEach(o => o.FAUXPROPID = string.Empty);
                        }

                        if (!selBill.FISCHECKKFDATE)
                        {
                            _lstTargetGroup.ForEach(o => o.FKFDATE = string.Empty);
                        }

                        // Regrouping after the blanking leaves one group per distinct key that the
                        // flow still checks.
                        var targetGroup = _lstTargetGroup.GroupBy(o => new
                        {
                            o.FMATERIALID,
                            o.FITEMNUMBER,
                            o.FLOT,
                            o.FAUXPROPID,
                            o.FKFDATE,
                        });

                        var tmp_itemList = new List<BarCodeMsg<BD_BARCODERS2>>();

                        foreach (var bill in targetGroup)
                        {
                            // Candidate source lines for this material, ordered by FSRCENTRYID.
                            // Allocation fills them in this order, so lower entry ids are used up
                            // first.
                            var sourceLines = queryData
                                .Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();

                            // Barcodes of this material in the current bill, deep-copied so that
                            // quantity splits and source ids written during allocation stay off
                            // itemList. Lot, auxiliary property and date narrow this list only in
                            // the checks the flow enables.
                            var materialBarcodes = itemList.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO) && o.FDEPTID == sub.Key.FDEPTID && o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy();

                            if (selBill.FISCHECKLOT)
                            {
                                // With the lot check on, source lines must carry exactly the
                                // group's lot, and the barcodes are narrowed to the same lot.
                                sourceLines = sourceLines
                                    .Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (sourceLines == null || sourceLines.Count <= 0)
                                {
                                    message.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return message;
                                }
                                else
                                {
                                    materialBarcodes = materialBarcodes.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                }
                            }

                            if (selBill.FISCHECKAUX)
                            {
                                // Source lines with an empty auxiliary property accept any value;
                                // lines that have one must equal the group's. Barcodes, however,
                                // are narrowed by exact equality.
                                sourceLines = sourceLines
                                    .Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                                if (sourceLines == null || sourceLines.Count <= 0)
                                {
                                    message.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return message;
                                }
                                else
                                {
                                    materialBarcodes = materialBarcodes.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                                }
                            }

                            if (selBill.FISCHECKKFDATE)
                            {
                                // Source lines with a zero shelf-life period accept any date.
                                // Lines with a positive period need a date that CompareTime rates
                                // equal to the group's. Barcodes are narrowed by exact string
                                // equality of FKFDATE.
                                sourceLines = sourceLines
                                    .Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && o.FKFDATE.CompareTime(bill.Key.FKFDATE) == 0)).ToList();
                                if (sourceLines == null || sourceLines.Count <= 0)
                                {
                                    message.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return message;
                                }
                                else
                                {
                                    materialBarcodes = materialBarcodes.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                                }
                            }

                            // With quantity control, the summed scanned base quantity may not
                            // exceed the summed remainder of the matching lines. Example: scans of
                            // 30 and 50 (total 80) against lines with 60 remaining are refused
                            // with both totals in the message.
                            if (selBill.FISCONTROLQTY)
                            {
                                if (materialBarcodes.Sum(o => o.FBASEQTY) > sourceLines.Sum(o => o.FBASEREMINANQTY))
                                {
                                    message.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描基本单位数量【" + materialBarcodes.Sum(o => o.FBASEQTY) + "】>可入库基本单位数量【" + sourceLines.Sum(o => o.FBASEREMINANQTY) + "】!";
                                    return message;
                                }
                            }

                            //找出对应该物料的条码并加减
                            var splitBarcodes = new List<BarCodeMsg<BD_BARCODERS2>>();
                            // Each barcode's base quantity is spent over the source lines in
                            // order. The first portion stays on the barcode object itself; every
                            // further portion is a deep copy added to splitBarcodes. Example: a
                            // 100 scan against lines with 40 and 80 remaining: the barcode keeps
                            // 40 linked to line one (which drops to 0), and a copy takes 60 linked
                            // to line two (which drops to 20).
                            foreach (var enty in materialBarcodes)
                            {
                                decimal _fBaseQty = enty.FBASEQTY;
                                bool _bFirst = true;
                                // The loop ends once the barcode's quantity is used up or the
                                // lines run out; the branches below set _fBaseQty to 0 and break
                                // as soon as a line fully covers the rest.
                                for (int iNum = 0; iNum < sourceLines.Count && _fBaseQty > 0; iNum++)
                                {
                                    decimal openQty = sourceLines[iNum].FBASEREMINANQTY;
                                    //扫描数量大于0且考虑库存的时候，剩余数大于0
                                    if (openQty <= 0 && selBill.FISCONTROLQTY) continue;
                                    //剩余数量充足
                                    if (openQty >= _fBaseQty)
                                    {
                                        // The line is reduced by the amount taken, which lowers
                                        // what later barcodes can draw from it.
                                        sourceLines[iNum].FBASEREMINANQTY = openQty - _fBaseQty;
                                        if (_bFirst)
                                        {
                                            _bFirst = false;
                                            enty.FBASEQTY = _fBaseQty;
                                            // GetQty2 converts the allocated base quantity into
                                            // the barcode's own unit, so FQTY and FBASEQTY stay
                                            // consistent for the portion.
                                            enty.FQTY = _simpleProductionRepository.GetQty2(
                                                enty.FMATERIALID
                                                , enty.FBASEUNITID
                                                , enty.FUNITID
                                                , _fBaseQty);
                                            enty.FSRCID = sourceLines[iNum].FSRCID;
                                            enty.FSRCENTRYID = sourceLines[iNum].FSRCENTRYID;
                                            enty.FSRCDETAILID = sourceLines[iNum].FSRCDETAILID;
                                            enty.FSRCBILLNO = sourceLines[iNum].FSRCBILLNO;
                                        }
                                        else
                                        {
                                            // A second or later portion of the same scan becomes a
                                            // deep copy carrying the same barcode text, but with
                                            // its own quantity and source-line ids.
                                            BarCodeMsg<BD_BARCODERS2> tmpEnty = enty.CreateDeepCopy();
                                            tmpEnty.FBASEQTY = _fBaseQty;
                                            tmpEnty.FQTY = _simpleProductionRepository.GetQty2(
                                                tmpEnty.FMATERIALID
                                                , tmpEnty.FBASEUNITID
                                                , tmpEnty.FUNITID
                                                , _fBaseQty);
                                            tmpEnty.FSRCID = sourceLines[iNum].FSRCID;
                                            tmpEnty.FSRCENTRYID = sourceLines[iNum].FSRCENTRYID;
                                            tmpEnty.FSRCDETAILID = sourceLines[iNum].FSRCDETAILID;
                                            tmpEnty.FSRCBILLNO = sourceLines[iNum].FSRCBILLNO;
                                            splitBarcodes.Add(tmpEnty);
                                        }
                                        _fBaseQty = 0;
                                        break;
                                    }
                                    //剩余数量不足
                                    sourceLines[iNum].FBASEREMINANQTY = 0;
                                    // On the last candidate line, the whole remaining quantity is
                                    // assigned to it even when that is more than the line had.
                                    // Example: a 100 scan against one line with 40 left sets the
                                    // line to 0 and links all 100 to it. With quantity control,
                                    // the earlier total check keeps the scan from exceeding the
                                    // lines.
                                    if (iNum == sourceLines.Count - 1)
                                    {
                                        if (_bFirst)
                                        {
                                            _bFirst = false;
                                            enty.FBASEQTY = _fBaseQty;
                                            enty.FQTY = _simpleProductionRepository.GetQty2(
                                                enty.FMATERIALID
                                                , enty.FBASEUNITID
                                                , enty.FUNITID
                                                , _fBaseQty);
                                            enty.FSRCID = sourceLines[iNum].FSRCID;
                                            enty.FSRCENTRYID = sourceLines[iNum].FSRCENTRYID;
                                            enty.FSRCDETAILID = sourceLines[iNum].FSRCDETAILID;
                                            enty.FSRCBILLNO = sourceLines[iNum].FSRCBILLNO;
                                        }
                                        else
                                        {
                                            BarCodeMsg<BD_BARCODERS2> tmpEnty = enty.CreateDeepCopy();
                                            tmpEnty.FBASEQTY = _fBaseQty;
                                            tmpEnty.FQTY = _simpleProductionRepository.GetQty2(
                                                tmpEnty.FMATERIALID
                                                , tmpEnty.FBASEUNITID
                                                , tmpEnty.FUNITID
                                                , _fBaseQty);
                                            tmpEnty.FSRCID = sourceLines[iNum].FSRCID;
                                            tmpEnty.FSRCENTRYID = sourceLines[iNum].FSRCENTRYID;
                                            tmpEnty.FSRCDETAILID = sourceLines[iNum].FSRCDETAILID;
                                            tmpEnty.FSRCBILLNO = sourceLines[iNum].FSRCBILLNO;
                                            splitBarcodes.Add(tmpEnty);
                                        }
                                        _fBaseQty = 0;
                                        break;
                                    }
                                    // On a line that is not the last and has too little left, the
                                    // portion equals the line's whole remainder; the line is set
                                    // to 0 and the rest carries on to the next line.
                                    if (_bFirst)
                                    {
                                        _bFirst = false;
                                        enty.FBASEQTY = openQty;
                                        enty.FQTY = _simpleProductionRepository.GetQty2(
                                            enty.FMATERIALID
                                            , enty.FBASEUNITID
                                            , enty.FUNITID
                                            , openQty);
                                        enty.FSRCID = sourceLines[iNum].FSRCID;
                                        enty.FSRCENTRYID = sourceLines[iNum].FSRCENTRYID;
                                        enty.FSRCDETAILID = sourceLines[iNum].FSRCDETAILID;
                                        enty.FSRCBILLNO = sourceLines[iNum].FSRCBILLNO;
                                    }
                                    else
                                    {
                                        BarCodeMsg<BD_BARCODERS2> tmpEnty = enty.CreateDeepCopy();
                                        tmpEnty.FBASEQTY = openQty;
                                        tmpEnty.FQTY = _simpleProductionRepository.GetQty2(
                                            tmpEnty.FMATERIALID
                                            , tmpEnty.FBASEUNITID
                                            , tmpEnty.FUNITID
                                            , openQty);
                                        tmpEnty.FSRCID = sourceLines[iNum].FSRCID;
                                        tmpEnty.FSRCENTRYID = sourceLines[iNum].FSRCENTRYID;
                                        tmpEnty.FSRCDETAILID = sourceLines[iNum].FSRCDETAILID;
                                        tmpEnty.FSRCBILLNO = sourceLines[iNum].FSRCBILLNO;
                                        splitBarcodes.Add(tmpEnty);
                                    }
                                    // Whatever this line couldn't cover is carried to the next
                                    // iteration.
                                    _fBaseQty -= openQty;
                                }
                            }

                            // The bill's rows are the extra split portions plus the original, now
                            // allocated, barcode copies. These are copies rather than
                            // items_itemList objects, so the later FBODYID and FENTRYID
                            // assignments land on them.
                            tmp_itemList.AddRange(splitBarcodes);
                            tmp_itemList.AddRange(materialBarcodes);
                        }

                        // Head for this source bill and department, carrying the source form and
                        // source bill number and the organisation resolved above.
                        var headId = Guid.NewGuid().ToString();
                        headDictionary.Add(headId, new HEAD
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = headId,
                            FDEPTID = sub.Key.FDEPTID,
                            FTRANTYPE = _fBillType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK,
                            FCOMPANYID = orgID
                        });

                        entryDictionary.Add(headId, tmp_itemList);
                    }
                    #endregion

                    #region 执行单据

                    #region 3. 计算组内物料库存

                    // Every statement goes into this one list, starting with the inventory
                    // statements from CalculateInventory. It is given the scanned quantities
                    // before allocation, and any non-empty text it returns stops the request
                    // before bill SQL is built.
                    List<string> exeSqlStrList = new List<string>();
                    var inventoryMessage = APPWmsCommonFunc.CalculateInventory(_dbContext, request.orgID, itemList, true, ref exeSqlStrList);
                    if (!inventoryMessage.IsNullOrWhiteSpace())
                    {
                        //处理单据失败
                        message.Message = inventoryMessage;
                        return message;
                    }

                    #endregion

                    #region 4.每组生成不同的单据
                    // entryID numbers the entry rows within each head and is reset for every head,
                    // so FENTRYID starts at 1 in each bill.
                    int entryID = 1;
                    sqlStr = string.Empty;
                    updateBarcodeList = new Dictionary<string, TBarStatus>();
                    foreach (KeyValuePair<string, HEAD> head2 in headDictionary)
                    {
                        // Each head is paired with its barcode rows through the shared GUID key.
                        // Every head has a list, because both dictionaries are filled together.
                        var headEntries = entryDictionary.First(o => o.Key.Equals(head2.Key));
                        if (headEntries.Value != null)
                        {
                            // The bill's barcode rows collapse into one entry row per distinct
                            // combination of these fields, and the quantities are summed. Portions
                            // linked to different source lines stay separate, because source entry
                            // and detail ids are part of the key.
                            var itemList2 = headEntries.Value.GroupBy(o => new
                            {
                                o.FUSEFULDATE,
                                o.FSTOCKSTATUSID,
                                o.FKEEPERTYPEID,
                                o.FKEEPERID,
                                o.FOWNERTYPEID,
                                o.FOWNERID,
                                o.FDEPTID,
                                o.FID,
                                o.FPRODUCTID,
                                o.FPRODUCTNO,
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
                                o.FSUPPLYID,
                            });
                            entryID = 1;
                            foreach (var data in itemList2)
                            {
                                var _fqty = data.Sum(o => o.FQTY);
                                var _fbaseqty = data.Sum(o => o.FBASEQTY);
                                var _fsecqty = data.Sum(o => o.FSECUNITQTY);
                                // Detail id of this entry row. It goes into FDETAILID and, below,
                                // into FBODYID of the barcode rows that match the row's key.
                                var materialDetailId = Guid.NewGuid().ToString();
                                // Entry insert. The FKFDATE and FUSEFULDATE columns are added only
                                // when the value parses as a date, and the same test decides
                                // whether the value is added, which keeps the column and value
                                // lists the same length. FACTUALQTY and FAPPQTY both get the
                                // summed FQTY, and text values pass through EscapeSqlText.
                                sqlStr = @"INSERT INTO T_SP_RETURNMTRLENTRY(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FSRCID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSRCDETAILID
        ,FSRCENTRYID
        ,FPRODUCTID
        ,FPRODUCTNO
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
        ,FACTUALQTY
        ,FAPPQTY
        ,FBASEUNITQTY
        ,FSECUNITQTY
        ,FSUPPLYID
        ,FWORKSHOPID
        ,FSTOCKSTATUSID
" + (data.Key.FKFDATE.ToStringEx().IsDate() ? @"   ,FKFDATE
" : "") + (data.Key.FUSEFULDATE.ToStringEx().IsDate() ? @"   ,FUSEFULDATE
" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + head2.Key + @"',
      " + entryID++ + @",
      '" + materialDetailId + @"',
      '" + EscapeSqlText(data.Key.FSRCID) + @"',
      '" + EscapeSqlText(data.Key.FSRCFORMID) + @"',
      '" + EscapeSqlText(data.Key.FSRCBILLNO) + @"',
      '" + EscapeSqlText(data.Key.FSRCDETAILID) + @"',
      '" + EscapeSqlText(Convert.ToString(data.Key.FSRCENTRYID)) + @"',
      '" + EscapeSqlText(data.Key.FPRODUCTID) + @"',
      '" + EscapeSqlText(data.Key.FPRODUCTNO) + @"',
      '" + EscapeSqlText(data.Key.FKEEPERTYPEID) + @"',
      '" + EscapeSqlText(data.Key.FKEEPERID) + @"',
      '" + EscapeSqlText(data.Key.FOWNERTYPEID) + @"',
      '" + EscapeSqlText(data.Key.FOWNERID) + @"',
      '" + EscapeSqlText(data.Key.FMATERIALID) + @"',
      '" + EscapeSqlText(data.Key.FLOT) + @"',
      '" + EscapeSqlText(data.Key.FAUXPROPID) + @"',
      '" + EscapeSqlText(data.Key.FSTOCKID) + @"',
      '" + EscapeSqlText(data.Key.FSTOCKLOCID) + @"',
      '" + EscapeSqlText(data.Key.FUNITID) + @"',
      '" + EscapeSqlText(data.Key.FBASEUNITID) + @"',
      '" + EscapeSqlText(data.Key.FSECUNITID) + @"',
      " + _fqty + @",
      " + _fqty + @",
      " + _fbaseqty + @",
      " + _fsecqty + @",
      '" + EscapeSqlText(data.Key.FSUPPLYID) + @"',
      '" + EscapeSqlText(data.Key.FDEPTID) + @"',
      '" + EscapeSqlText(data.Key.FSTOCKSTATUSID) + @"'
" + (data.Key.FKFDATE.ToStringEx().IsDate() ? ", '" + EscapeSqlText(data.Key.FKFDATE) + @"'
" : "") + (data.Key.FUSEFULDATE.ToStringEx().IsDate() ? ", '" + EscapeSqlText(data.Key.FUSEFULDATE) + @"'
" : "") + @"       );
";
                                // Entry statements are appended ahead of this head's header
                                // statement; the whole list runs later in one transaction.
                                exeSqlStrList.Add(sqlStr);

                                //获取本单物料组绑定
                                //由于箱码仅会存在一个物料的情况，因此可能出现存在一箱物料列表的情况，这种情况下需要区分开
                                if (entryDictionary.Any(x => x.Value.Any(p =>
                                    p.FKEEPERTYPEID == data.Key.FKEEPERTYPEID
                                    && p.FKEEPERID == data.Key.FKEEPERID
                                    && p.FOWNERTYPEID == data.Key.FOWNERTYPEID
                                    && p.FOWNERID == data.Key.FOWNERID
                                    && p.FID == data.Key.FID
                                    && p.FPRODUCTID == data.Key.FPRODUCTID
                                    && p.FPRODUCTNO == data.Key.FPRODUCTNO
                                    && p.FDEPTID == data.Key.FDEPTID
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
                                    && p.FSRCFORMID == data.Key.FSRCFORMID
                                    && p.FSRCBILLNO == data.Key.FSRCBILLNO
                                    && p.FSRCID == data.Key.FSRCID
                                    && p.FSRCDETAILID == data.Key.FSRCDETAILID
                                    )))
                                {
                                    entryDictionary.First(x => x.Value.Any(p =>
                                        p.FKEEPERTYPEID == data.Key.FKEEPERTYPEID
                                        && p.FKEEPERID == data.Key.FKEEPERID
                                        && p.FOWNERTYPEID == data.Key.FOWNERTYPEID
                                        && p.FOWNERID == data.Key.FOWNERID
                                        && p.FID == data.Key.FID
                                        && p.FPRODUCTID == data.Key.FPRODUCTID
                                        && p.FPRODUCTNO == data.Key.FPRODUCTNO
                                        && p.FDEPTID == data.Key.FDEPTID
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
                                        && p.FSRCFORMID == data.Key.FSRCFORMID
                                        && p.FSRCBILLNO == data.Key.FSRCBILLNO
                                        && p.FSRCID == data.Key.FSRCID
                                        && p.FSRCDETAILID == data.Key.FSRCDETAILID
                                        )).Value.Where(p =>
                                              p.FKEEPERTYPEID == data.Key.FKEEPERTYPEID
                                              && p.FKEEPERID == data.Key.FKEEPERID
                                              && p.FOWNERTYPEID == data.Key.FOWNERTYPEID
                                              && p.FOWNERID == data.Key.FOWNERID
                                              && p.FID == data.Key.FID
                                              && p.FPRODUCTID == data.Key.FPRODUCTID
                                              && p.FPRODUCTNO == data.Key.FPRODUCTNO
                                              && p.FDEPTID == data.Key.FDEPTID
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
                                              && p.FSRCFORMID == data.Key.FSRCFORMID
                                              && p.FSRCBILLNO == data.Key.FSRCBILLNO
                                              && p.FSRCID == data.Key.FSRCID
                                              && p.FSRCDETAILID == data.Key.FSRCDETAILID
                                       ).ForEach(o => o.FBODYID = materialDetailId);
                                }
                            }

                            // entryID is reused to number this head's barcode rows 1..n as
                            // strings, independently of the entry-row numbers above.
                            entryID = 1;
                            headEntries.Value.ForEach(o =>
                            {
                                o.FENTRYID = (entryID++).ToString();
                                // Only the first row for a barcode text creates a status entry, so
                                // split portions of one scan add just one update. For box
                                // children, the enclosing FBOXBARCODE is recorded too, marked as a
                                // box.
                                if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                    updateBarcodeList.Add(o.FBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                                if (o.FISBOX == 1 && !updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                    updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = true, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                            });
                        }

                        // The bill date is the request date when one was sent, otherwise the
                        // current time. Convert.ToDateTime throws on text it can't parse, and the
                        // catch turns that into a Failure message.
                        head2.Value.FDATE = request.FDate.IsNullOrEmpty() ? DateTime.Now : Convert.ToDateTime(request.FDate);
                        // The bill number is generated through the main context from a DataRow
                        // built from the completed head, so FDATE has to be set before this call.
                        head2.Value.FBILLNO = _simpleProductionRepository.CreateBillNo(_dbContext, CheckBill.NewDataRow(head2.Value), 2);

                        //新增表头
                        sqlStr = @"INSERT INTO T_SP_RETURNMTRL
                           (
                               UID,
                               FINTERID,
                               FBILLTYPEID,
                               FSRCFORMID,
                               FSRCBILLNO,
                               FBILLNO,
                               FDATE,
                               FTYPEID,
                               FWORKSHOPID,
                               FCOMPANYID,
                               FSTATUS,
                               C_YMD,
                               C_USER,
                               FCHECKDATE,
                               FCHECKERID,
                               FRETURNERID,
                               FPRDORGID,
                               FOWNERTYPEID,
                               FOWNERID,
                               FSTOCKERID
                           )
                           VALUES
                           (
                               '" + Guid.NewGuid().ToString() + @"',
                               '" + head2.Key + @"',
                               '" + EscapeSqlText(head2.Value.FBILLTYPEID) + @"',
                               '" + EscapeSqlText(head2.Value.FSRCFORMID) + @"',
                               '" + EscapeSqlText(head2.Value.FSRCBILLNO) + @"',
                               '" + EscapeSqlText(head2.Value.FBILLNO) + @"',
                               '" + head2.Value.FDATE + @"',
                               2,
                               '" + EscapeSqlText(head2.Value.FDEPTID) + @"',
                               '" + EscapeSqlText(head2.Value.FCOMPANYID) + @"',
                               " + 40 + @",
                               '" + DateTime.Now.ToShortDateString() + @"',
                               '" + LoginInfo.UserID + @"',
                               '" + DateTime.Now.ToShortDateString() + @"',
                               '" + LoginInfo.UserID + @"',
                               '" + LoginInfo.UserID + @"',
                               '" + EscapeSqlText(head2.Value.FCOMPANYID) + @"',
                               'ORG_Organizations',
                               '" + EscapeSqlText(head2.Value.FCOMPANYID) + @"',
                               '" + (LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "") + @"'
                           )";

                        // The header statement follows its entry statements in the list.
                        exeSqlStrList.Add(sqlStr);
                    }

                    #endregion
                    //单据统一处理
                    exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(billType, updateBarcodeList));

                    #region 7.查看是否有需要ERP及时同步的

                    // needNowSyn collects the GUIDs of heads that must be pushed to the ERP right
                    // after the commit.
                    List<string> needNowSyn = new List<string>();
                    // For every head whose flow allows ERP sync, a sync-task statement joins the
                    // same transaction, so the task exists only if the bill itself was written.
                    headDictionary.Where(o => o.Value.FISSYNTOERP).ForEach(o =>
                    {
                        exeSqlStrList.Add(CheckBill.GetSynTask(billType, o.Value.FBILLNO, o.Key, o.Value.FISNOWSYNERP));
                        if (o.Value.FISNOWSYNERP) needNowSyn.Add(o.Key);
                    });

                    #endregion

                    #region 6.事务执行
                    // Inventory statements, entries, headers, barcode status updates and sync
                    // tasks all run here in one transaction call. The returned count is what tells
                    // success apart.
                    var exeCount = await _simpleProductionRepository.ExecuteTransactionAsync(_dbContext, exeSqlStrList);

                    // A count of zero is reported as a failure, even though the transaction call
                    // itself returned.
                    if (exeCount == 0)
                    {
                        message.Status = RetStatus.Failure;
                        message.Message = "简单生产退料异常：事务执行成功但是没有行被影响！";
                        return message;
                    }
                    else
                    {
                        //判断是否存在需要ERP即时同步
                        if (needNowSyn.Count > 0)
                        {
                            // Immediate sync happens only after the commit and uses the request's
                            // TranType together with the GUIDs of the flagged heads.
                            ToERPResult syncResult = APPWmsCommonFunc.SubmitToERP(
                                    LoginInfo.DBAias, request.TranType, needNowSyn);

                            // A null or failed sync result still returns Success, because the WMS
                            // bills are already committed. The Data text lists every bill number
                            // followed by the sync error message.
                            if (syncResult == null || !syncResult.ExecuteResult)
                            {
                                message.Status = RetStatus.Success;
                                message.Data.Add("data", "WMS单号【" + string.Join(";", headDictionary.Select(o => o.Value.FBILLNO).ToList()) + "】简单生产退料成功,同步ERP失败：" + syncResult?.Message);
                                return message;
                            }
                        }

                        message.Status = RetStatus.Success;

                        // Plain success, when no immediate sync was needed or the sync succeeded.
                        message.Data.Add("data", "简单生产退料成功！");
                        return message;
                    }

                    #endregion

                    #endregion
                }
            }
            catch (Exception e)
            {
                // Failure is set again here, because an exception may come after a branch has
                // already changed Status.
                message.Status = RetStatus.Failure;

                message.Message = "简单生产退料异常：" + e.Message;

                return message;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside the surrounding quoted literal, for
        /// example a'b becomes a''b. A null input returns null, and string concatenation turns that
        /// into an empty literal ''.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}
