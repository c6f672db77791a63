/*
 * Turns a list of scanned barcodes into production material-return bills and commits them in one
 * database transaction. PickMtrlInoutAsync first checks each barcode through the repository. It
 * then replaces box barcodes with their contents and splits the result into bills. Barcodes
 * without a source document get one bill per group. Barcodes with a source get one bill per source
 * bill entry, with their quantities spread over the source lines' remaining returnable quantity.
 * SQL for entries, source rollbacks, barcode rows, headers, inventory and barcode status is
 * collected into one list and run by ExecuteTransactionAsync, after which bills flagged for it are
 * submitted to the ERP.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 生产发料
    /// </summary>
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {

        /// <summary>
        /// Status 0 with a Message marks a rejected request, and Status 1 with a "data" entry in
        /// Data marks committed bills. The return, inventory and barcode statements are only
        /// collected until ExecuteTransactionAsync runs them together, so every early return sends
        /// none of them. Errors thrown anywhere inside the try block also come back as a RetMessage
        /// rather than as exceptions.
        /// </summary>
        public async Task<RetMessage> PickMtrlInoutAsync(Request request)
        {
            // Starts from the caller's bill type. Every GetBillType call below may replace it
            // through ref, and each header takes whatever value the most recent call left, so the
            // value carries over from one group to the next.
            var lastBillTypeId = request.billTypeID;

            // Shared result object: most rejections set only Message and return it with Status
            // still 0. Data is a dictionary so that the success paths can add their "data" entry
            // to it.
            var result = new RetMessage()
            {
                Status = 0
                ,
                Message = string.Empty
                ,
                Data = new Dictionary<string, object>()
            };

            try
            {
                // Every header, flow lookup, barcode status check and status update in this method
                // uses this one transaction type.
                var billBaseInfo = new
                {
                    billType = "PRD_RETURNMTRL"//生产退料单
                };

                // An empty or missing barcode list returns a newly built RetMessage without the
                // Data dictionary, unlike the later failure returns, which reuse result.
                if (request.barcodeList == null || request.barcodeList.Count <= 0)
                {
                    return new RetMessage()
                    {
                        Status = 0,
                        Message = "提交信息为空"
                    };
                }

                var barCodeSubFrom = new List<BarCodeMsg<BD_BARCODERS2>>();
                // barCodesed becomes the flat working list: loose barcodes as sent, plus the
                // contents of every box barcode in place of the box itself.
                var barCodesed = new List<BarCodeMsg<BD_BARCODERS2>>();

                #region 获取出入库流程单据信息

                //出入库类型
                var selBillDatas = await _selBillRepository.QuerySelBill(request.orgID, billBaseInfo.billType);

                // Flow settings for the org and this transaction type. Each source form ID later
                // looks up its own row here for the ERP sync flags and the lot, auxiliary
                // property, date and quantity check flags, so an empty result rejects the whole
                // request.
                if (selBillDatas == null || selBillDatas.Count <= 0)
                {
                    return new RetMessage
                    {
                        Status = 0
                        ,
                        Message = "生产退料对应的出入库流程信息未找到"
                    };
                }

                #endregion 获取出入库流程单据信息

                #region 校验扫描条码信息是否符合规则

                foreach (var barcode in request.barcodeList)
                {
                    // Every barcode must resolve to exactly one record. Zero records or several
                    // records reject the whole request, naming that barcode, before any box is
                    // expanded.
                    var codeChecks = await _pickMtrlRepository.GetBarcodeCheckInfoAsync(barcode.FBARCODE);
                    //条码未找到
                    if (codeChecks.Count == 0)
                    {
                        result.Message = $"条码【{barcode.FBARCODE}】信息未找到!";
                        return result;
                    }

                    //条码存在多个同样信息
                    if (codeChecks.Count > 1)
                    {
                        result.Message = $"条码【{barcode.FBARCODE}】信息存在多条记录!";
                        return result;
                    }

                    // Disabled barcodes (FDELETED) are rejected whatever their type. The FINBOX
                    // and stock-status checks below apply only when FBARTYPE converts to a number
                    // below 3.
                    var codeCheckMsg = codeChecks.FirstOrDefault();
                    //如果已经禁止使用
                    if (codeCheckMsg.FDELETED.ToBoolean())
                    {
                        result.Message = $"条码【{barcode.FBARCODE}】已禁用!";
                        return result;
                    }

                    //非包装条码,就进行流程检查;
                    if (codeCheckMsg.FBARTYPE.ToInt() < 3)
                    {
                        // A barcode of these types that is already in a box (FINBOX) is rejected
                        // on its own.
                        if (codeCheckMsg.FINBOX.ToBoolean())
                        {
                            result.Message = $"条码【{barcode.FBARCODE}】不符规则，原因:已入箱!";
                            return result;
                        }

                        // CheckBarCodeStatus returns an empty string when the barcode's stock
                        // status allows this transaction type. Any other text is the error
                        // message, and it is passed straight back to the caller.
                        var bst = CheckBill.CheckBarCodeStatus(billBaseInfo.billType, codeCheckMsg.FSTOCKSTATUS.ToInt(), barcode.FBARCODE, string.Empty);

                        if (!string.IsNullOrEmpty(bst))
                        {
                            result.Message = bst;
                            return result;
                        }
                    }
                }

                #endregion 校验扫描条码信息是否符合规则

                #region 合并条码,整合出所有的需要生成单据的条码(箱内的条码提出出来)

                // Second pass over the same list, reached only after every barcode passed the
                // checks above.
                foreach (var toCheckBarCode in request.barcodeList)
                {
                    barCodeSubFrom.Add(toCheckBarCode);

                    // A missing FSRCINFO is replaced with an empty one so that later code can
                    // write the MO and PPBOM fields without null checks. The same is done for each
                    // barcode inside a box.
                    if (toCheckBarCode.FSRCINFO == null)
                    {
                        toCheckBarCode.FSRCINFO = new BD_BARCODERS2();
                    }

                    // A box (FISBOX equal to 1) must carry its contents in FBOXINFO, and an empty
                    // box rejects the request. The box itself never enters barCodesed, only its
                    // contents do, so quantities and sources come from the inner barcodes.
                    if (toCheckBarCode.FISBOX == 1)
                    {
                        if (toCheckBarCode.FBOXINFO == null || toCheckBarCode.FBOXINFO.Count == 0)
                        {
                            result.Status = 0;
                            result.Message = $"箱码【{toCheckBarCode.FBARCODE}】内条码信息不存在！";
                            return result;
                        }

                        toCheckBarCode.FBOXINFO.ForEach(b =>
                        {
                            if (b.FSRCINFO == null)
                            {
                                b.FSRCINFO = new Domain.UnitOfWork.WMS.Model.BD_BARCODERS2();
                            }
                        });

                        barCodesed.AddRange(toCheckBarCode.FBOXINFO);
                    }
                    else
                    {
                        barCodesed.Add(toCheckBarCode);
                    }
                }

                #endregion 合并条码,整合出所有的需要生成单据的条码(箱内的条码提出出来)

                #region 按来源的基础进行分类生成单据

                //HEAD;没有对应来源单的单据头;因为来源单一种就会生一个凭证;
                var headDict = new Dictionary<string, HEAD>();

                //BODY;没有对应来源单的单据体
                var entryDict = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();

                //没有来源单的单据体
                var barCodedHaveFrom = barCodesed.Where(b => b.FSRCFORMID.IsNullOrWhiteSpace())
                    .GroupBy(b => new { b.FSRCFORMID, b.FSRCBILLNO, b.FID }).ToList();

                // Groups come from barcodes whose FSRCFORMID is null or whitespace, keyed by
                // FSRCFORMID, FSRCBILLNO and FID. Each distinct bill number and FID pair therefore
                // gets its own header. A null FSRCFORMID and an empty one fall into separate
                // groups because the key compares them as different values.
                foreach (var sourceCodeGroup in barCodedHaveFrom)
                {
                    // The flow row is looked up by the group's form ID passed through ToStringEx.
                    // Its FCANSYNERP and FCHECKERPSTOCK values feed the header built below.
                    var noSourceFrom = selBillDatas.FirstOrDefault(s => s.FSRCFORMID == sourceCodeGroup.Key.FSRCFORMID.ToStringEx());
                    // GetBillType returns an error text, empty on success, and writes the bill
                    // type to use into lastBillTypeId. No source bill type is passed here because
                    // these barcodes have no source bill.
                    result.Message = _pickMtrlRepository.GetBillType(sourceCodeGroup.Key.FSRCFORMID, string.Empty, selBillDatas, ref lastBillTypeId);
                    if (!string.IsNullOrEmpty(result.Message))
                    {
                        return result;
                    }
                    // A new GUID string serves as both the dictionary key and the header's
                    // FINTERID. entryDict uses the same key, which is how the SQL loop later pairs
                    // each header with its barcodes.
                    var sessionId = Fendevo.Data.TypeExtend.ToStringEx(Guid.NewGuid());
                    headDict.Add(sessionId, new HEAD()
                    {
                        FBILLTYPEID = lastBillTypeId,
                        FINTERID = sessionId,
                        FTYPEID = 2,
                        FDEPTID = sourceCodeGroup.Key.FID,
                        FTRANTYPE = billBaseInfo.billType,
                        FSRCFORMID = sourceCodeGroup.Key.FSRCFORMID,
                        FSRCBILLNO = sourceCodeGroup.Key.FSRCBILLNO,
                        FISSYNTOERP = noSourceFrom.FCANSYNERP,
                        FCOMPANYID = request.orgID,
                        FISNOWSYNERP = noSourceFrom.FCHECKERPSTOCK
                    });

                    // barHave holds the barcode objects of this group themselves, matched exactly
                    // on the three key fields, not copies of them. The clearing below therefore
                    // also changes them inside barCodesed.
                    var barHave = new List<BarCodeMsg<BD_BARCODERS2>>();
                    barHave.AddRange(barCodesed.Where(b => b.FSRCFORMID == sourceCodeGroup.Key.FSRCFORMID
                                                          && b.FSRCBILLNO == sourceCodeGroup.Key.FSRCBILLNO
                                                          && b.FID == sourceCodeGroup.Key.FID).ToList());

                    // All source, MO and PPBOM links are blanked, so the entry rows and barcode
                    // rows for these barcodes carry no source. The rollback step skips them
                    // because their FSRCFORMID is empty. barCodedNoSource is built afterwards and
                    // shares their FSRCINFO objects, so it sees the cleared values too.
                    barHave.ForEach(s =>
                    {
                        s.FSRCFORMID = string.Empty;
                        s.FSRCID = string.Empty;
                        s.FSRCENTRYID = 0;
                        s.FSRCDETAILID = string.Empty;
                        s.FSRCBILLNO = string.Empty;

                        s.FSRCINFO.FMOID = string.Empty;
                        s.FSRCINFO.FMOENTRYID = 0;
                        s.FSRCINFO.FMOBILLNO = string.Empty;
                        s.FSRCINFO.FMODETAILID = string.Empty;

                        s.FSRCINFO.FPPBOMID = string.Empty;
                        s.FSRCINFO.FPPBOMBILLNO = string.Empty;
                        s.FSRCINFO.FPPBOMENTRYID = 0;
                        s.FSRCINFO.FPPBOMDETAILID = string.Empty;
                    });
                    entryDict.Add(sessionId, barHave);
                }

                #endregion 按来源的基础进行分类生成单据

                // Projection of every barcode in barCodesed, with or without a source, into new
                // BarCodeMsg objects holding only the listed fields. FSRCINFO is copied as a
                // reference. FSRCENTRYID, FSRCID, FSRCDETAILID and FSUPPLYID are not carried over.
                // This list feeds the inventory update and is the pool from which the source
                // allocation takes deep copies.
                var barCodedNoSource = barCodesed.Select(o =>
                {
                    var b = new BarCodeMsg<BD_BARCODERS2>
                    {
                        FUSEFULDATE = o.FUSEFULDATE,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                        FISBOX = o.FISBOX,
                        FBOXBARCODE = o.FBOXBARCODE,
                        FBARCODE = o.FBARCODE,
                        FID = o.FID,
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
                    };

                    return b;
                }).ToList();

                #region 有来源单的单据体的分离

                //有来源单的单据体
                var barCodedHave = barCodesed.Where(o => !string.IsNullOrWhiteSpace(o.FSRCFORMID))
                    .GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FSRCENTRYID, o.FID }).ToList();

                // One bill per group of source form, source bill number, source entry ID and FID.
                // For each group the steps are: find its flow row, load the source bill's lines,
                // pick the bill type, and spread the group's barcode quantities over those lines.
                // Only then are a header and its entries added.
                foreach (var haveSourceGroup in barCodedHave)
                {
                    // This is the flow row for the group's source form. A missing row rejects the
                    // request.
                    var noSourceFrom =
                        selBillDatas.FirstOrDefault(s => (s.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID));
                    if (noSourceFrom == null)
                    {
                        result.Message = $"生产退料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】出入库流程单据信息未找到!";
                        return result;
                    }

                    // GetSoureBillData supplies the value GetSourceBillDataAsync needs to load the
                    // lines of this source bill and entry. An empty value means nothing is
                    // configured for this source form, and the request is rejected.
                    var tableName = CheckBill.GetSoureBillData(request.orgID, billBaseInfo.billType, noSourceFrom.FSRCFORMID, haveSourceGroup.Key.FSRCBILLNO, haveSourceGroup.Key.FSRCENTRYID);
                    if (tableName.IsNullOrWhiteSpace())
                    {
                        result.Message = $"生产退料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】查询信息未设置!";
                        return result;
                    }

                    var companyId = string.Empty;
                    // bukongSourceBills are the source lines, each with its remaining returnable
                    // base quantity in FBASEREMINANQTY. The allocation below lowers that field on
                    // these objects, and a fresh list is loaded for every source group.
                    var bukongSourceBills = await _pickMtrlRepository.GetSourceBillDataAsync(tableName);

                    if (bukongSourceBills == null || !(bukongSourceBills.Count > 0))
                    {
                        result.Message = $"生产退料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】信息未找到!";
                        return result;
                    }

                    // vvbilbilbilb is true when no line has a positive FBASEREMINANQTY. For
                    // example, remaining quantities of 0 and -2 reject the group, while 0 and 3
                    // let it through.
                    var vvbilbilbilb = bukongSourceBills.All(b => b.FBASEREMINANQTY <= decimal.Zero);

                    if (vvbilbilbilb)
                    {
                        result.Message = $"生产退料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】可退数量小于等于零!";
                        return result;
                    }

                    // The header's company is the request's orgID when one is given, otherwise the
                    // first source line's FCOMPANYID.
                    if (request.orgID.IsNullOrWhiteSpace())
                    {
                        companyId = bukongSourceBills[0].FCOMPANYID;
                    }
                    else
                    {
                        companyId = request.orgID;
                    }

                    // This time the first source line's FBILLTYPEID is passed, so GetBillType can
                    // choose the bill type from the source bill's type. The result again lands in
                    // lastBillTypeId.
                    result.Message = _pickMtrlRepository.GetBillType(haveSourceGroup.Key.FSRCFORMID,
                        bukongSourceBills.First().FBILLTYPEID, selBillDatas, ref lastBillTypeId);
                    if (!string.IsNullOrEmpty(result.Message))
                    {
                        return result;
                    }

                    // These flags from the flow row decide which barcode dimensions must match the
                    // source lines (lot, auxiliary property, FKFDATE). FISCONTROLQTY decides
                    // whether the scanned quantity is checked against the remaining quantity and
                    // whether exhausted lines are skipped.
                    var FISCHECKLOT = noSourceFrom.FISCHECKLOT;
                    var FISCHECKAUX = noSourceFrom.FISCHECKAUX;
                    var FISCHECKKFDATE = noSourceFrom.FISCHECKKFDATE;
                    var FISCONTROLQTY = noSourceFrom.FISCONTROLQTY;
                    var FISWHOLEOUT = noSourceFrom.FISWHOLEOUT;

                    // Barcodes of this source group, split by material, item number, lot,
                    // auxiliary property and FKFDATE. Only the keys are kept, as TargetGroup
                    // objects in list.
                    var entryGroupMgs = barCodesed.Where(b => b.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID
                                                             && b.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO
                                                             && b.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID
                                                             && b.FID == haveSourceGroup.Key.FID).GroupBy(b =>
                        new { b.FMATERIALID, b.FITEMNUMBER, b.FLOT, b.FAUXPROPID, b.FKFDATE });

                    List<TargetGroup> list = new List<TargetGroup>();

                    foreach (var item in entryGroupMgs)
                    {
                        list.Add(new TargetGroup() { FMATERIALID = item.Key.FMATERIALID, FITEMNUMBER = item.Key.FITEMNUMBER, FLOT = item.Key.FLOT, FAUXPROPID = item.Key.FAUXPROPID, FKFDATE = item.Key.FKFDATE });
                    }

                    // Blanking a dimension whose check is off makes the regrouping below merge
                    // keys that differ only in that dimension. For example, with FISCHECKLOT
                    // false, material M in lots L1 and L2 gives two TargetGroup entries. Both
                    // become M with an empty lot, so list2 holds a single group for M.
                    if (!FISCHECKLOT)
                    {
                        list.ForEach(t => t.FLOT = string.Empty);
                    }
                    if (!FISCHECKAUX)
                    {
                        list.ForEach(t => t.FAUXPROPID = string.Empty);
                    }
                    if (!FISCHECKKFDATE)
                    {
                        list.ForEach(t => t.FKFDATE = string.Empty);
                    }

                    var list2 = list.GroupBy(t => new
                    { t.FMATERIALID, t.FITEMNUMBER, t.FLOT, t.FAUXPROPID, t.FKFDATE });

                    List<BarCodeMsg<BD_BARCODERS2>> endBarcodes = new List<BarCodeMsg<BD_BARCODERS2>>();

                    foreach (var entryGroup in list2)
                    {
                        // Candidate source lines for the material, ordered by FSRCENTRYID. That
                        // order decides which lines are used up first.
                        var useSources = bukongSourceBills.Where(s => s.FMATERIALID == entryGroup.Key.FMATERIALID).ToList().OrderBy(s => s.FSRCENTRYID).ToList();

                        // Deep copies of this material's barcodes from barCodedNoSource, kept only
                        // if their barcode value belongs to the current source group. The
                        // projected copies carry no FSRCENTRYID, so this membership is what ties
                        // them to the source entry. The copies are split and rewritten below,
                        // while barCodesed and barCodedNoSource keep their own quantities.
                        var BycopyBars = barCodedNoSource.Where(b => b.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID
                                                                    && b.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO
                                                                    && b.FID == haveSourceGroup.Key.FID
                                                                    && b.FMATERIALID == entryGroup.Key.FMATERIALID
                                                                    && haveSourceGroup.Any(h => h.FBARCODE == b.FBARCODE))
                            .ToList().CreateDeepCopy();

                        // Each checked dimension narrows both the source lines and the barcode
                        // copies to the group's value. When no source line is left for that value,
                        // the request is rejected, naming the material and the value. Unchecked
                        // dimensions leave both lists as they are.
                        if (FISCHECKLOT)
                        {
                            useSources = useSources.Where(t => t.FLOT == entryGroup.Key.FLOT).ToList();
                            if (useSources == null || !(useSources.Count > 0))
                            {
                                result.Message = $"生产退料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{entryGroup.Key.FITEMNUMBER}】，批次【{entryGroup.Key.FLOT}】信息未找到!";
                                return result;
                            }

                            BycopyBars = BycopyBars.Where(t => t.FLOT == entryGroup.Key.FLOT).ToList();
                        }
                        if (FISCHECKAUX)
                        {
                            useSources = useSources.Where(t => t.FAUXPROPID == entryGroup.Key.FAUXPROPID).ToList();
                            if (useSources == null || !(useSources.Count > 0))
                            {
                                result.Message = $"生产退料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{entryGroup.Key.FITEMNUMBER}】，辅助属性【{entryGroup.Key.FAUXPROPID}】信息未找到!";
                                return result;
                            }

                            BycopyBars = BycopyBars.Where(t => t.FAUXPROPID == entryGroup.Key.FAUXPROPID).ToList();
                        }
                        if (FISCHECKKFDATE)
                        {
                            useSources = useSources.Where(t => t.FKFDATE == entryGroup.Key.FKFDATE).ToList();
                            if (useSources == null || !(useSources.Count > 0))
                            {
                                result.Message = $"生产退料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{entryGroup.Key.FITEMNUMBER}】，保质日期【{entryGroup.Key.FKFDATE}】信息未找到!";
                                return result;
                            }

                            BycopyBars = BycopyBars.Where(t => t.FKFDATE == entryGroup.Key.FKFDATE).ToList();
                        }

                        // With quantity control on, the scanned base quantity must not exceed the
                        // sum of the remaining base quantities on the matching lines. For example,
                        // barcodes of 6 and 5 against lines with 4 and 3 remaining give 11 > 7,
                        // which rejects the request. The sums use the remaining values as they
                        // stand now, which earlier groups in this loop may already have lowered.
                        if (FISCONTROLQTY)
                        {
                            var sumQty = BycopyBars.Sum(m => m.FBASEQTY);
                            var sourceNo = useSources.Sum(s => s.FBASEREMINANQTY);
                            if (sumQty > sourceNo)
                            {
                                result.Message =
                                    $"生产退料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{entryGroup.Key.FITEMNUMBER}】，扫描数量【{BycopyBars.Sum(m => m.FBASEQTY)}】大于可退数量【{useSources.Sum(s => s.FBASEREMINANQTY)}】!";
                                return result;
                            }
                        }

                        //按来源单据的数量进行分配相应的条码
                        List<BarCodeMsg<BD_BARCODERS2>> newBars = new List<BarCodeMsg<BD_BARCODERS2>>();

                        // Each barcode copy is poured over the source lines in order until its
                        // base quantity rdecimal is used up. The first portion is written into the
                        // copy itself, and every further portion becomes a deep copy in newBars,
                        // tied to the line it drew from. Example: a barcode of 10 against lines
                        // with 4, 3 and 5 remaining gives the copy 4 from the first line, a new
                        // copy of 3 from the second, and a new copy of 3 from the third, which
                        // keeps 2.
                        foreach (var barItem in BycopyBars)
                        {
                            decimal rdecimal = barItem.FBASEQTY;
                            bool isFirstOne = true;
                            // The loop stops once rdecimal reaches zero or the lines run out. The
                            // remaining quantities written back to useSources carry over to the
                            // next barcode copy, so later barcodes see only what earlier ones
                            // left.
                            for (int i = 0; i < useSources.Count && rdecimal > decimal.Zero; i++)
                            {
                                var sourceNum = useSources[i].FBASEREMINANQTY;
                                // With quantity control on, exhausted lines are skipped. With it
                                // off, a line at zero or below is not skipped and falls through to
                                // the branches below.
                                if (sourceNum <= decimal.Zero && FISCONTROLQTY)
                                {
                                    continue;
                                }
                                else if (sourceNum >= rdecimal)
                                {
                                    // The line can cover all of rdecimal. It keeps the difference,
                                    // the whole rest is assigned to this line, and rdecimal is set
                                    // to 0, which ends the loop.
                                    useSources[i].FBASEREMINANQTY = sourceNum - rdecimal;

                                    if (isFirstOne)
                                    {
                                        isFirstOne = false;
                                        barItem.FBASEQTY = rdecimal;
                                        // FQTY is recomputed from the allocated base quantity by
                                        // GetQty2, using the barcode's material, base unit and
                                        // unit, so each portion's FQTY matches its FBASEQTY.
                                        barItem.FQTY = _pickMtrlRepository.GetQty2(barItem.FMATERIALID, barItem.FBASEUNITID, barItem.FUNITID, rdecimal);

                                        //材料形态赋值
                                        barItem.FSRCID = useSources[i].FSRCID;
                                        barItem.FSRCENTRYID = useSources[i].FSRCENTRYID;
                                        barItem.FSRCDETAILID = useSources[i].FSRCDETAILID;
                                        barItem.FSRCBILLNO = useSources[i].FSRCBILLNO;

                                        //委外形态赋值
                                        barItem.FSRCINFO.FMOID = useSources[i].FMOID;
                                        barItem.FSRCINFO.FMOENTRYID = useSources[i].FMOENTRYID;
                                        barItem.FSRCINFO.FMOBILLNO = useSources[i].FMOBILLNO;
                                        barItem.FSRCINFO.FMODETAILID = useSources[i].FMODETIALID;

                                        barItem.FSRCINFO.FPPBOMID = useSources[i].FPPBOMID;
                                        barItem.FSRCINFO.FPPBOMBILLNO = useSources[i].FPPBOMBILLNO;
                                        barItem.FSRCINFO.FPPBOMENTRYID = useSources[i].FPPBOMENTRYID;
                                        barItem.FSRCINFO.FPPBOMDETAILID = useSources[i].FPPBOMDETAILID;
                                    }
                                    else
                                    {
                                        // The deep copy is taken from barItem after the first
                                        // portion already rewrote it. Its base quantity, FQTY and
                                        // source links are then overwritten, while other fields
                                        // such as FSECUNITQTY keep the barcode's values.
                                        var newBar = barItem.CreateDeepCopy();

                                        newBar.FBASEQTY = rdecimal;
                                        newBar.FQTY = _pickMtrlRepository.GetQty2(barItem.FMATERIALID, barItem.FBASEUNITID, barItem.FUNITID, rdecimal);

                                        //材料形态赋值
                                        newBar.FSRCID = useSources[i].FSRCID;
                                        newBar.FSRCENTRYID = useSources[i].FSRCENTRYID;
                                        newBar.FSRCDETAILID = useSources[i].FSRCDETAILID;
                                        newBar.FSRCBILLNO = useSources[i].FSRCBILLNO;

                                        //委外形态赋值
                                        newBar.FSRCINFO.FMOID = useSources[i].FMOID;
                                        newBar.FSRCINFO.FMOENTRYID = useSources[i].FMOENTRYID;
                                        newBar.FSRCINFO.FMOBILLNO = useSources[i].FMOBILLNO;
                                        newBar.FSRCINFO.FMODETAILID = useSources[i].FMODETIALID;

                                        newBar.FSRCINFO.FPPBOMID = useSources[i].FPPBOMID;
                                        newBar.FSRCINFO.FPPBOMBILLNO = useSources[i].FPPBOMBILLNO;
                                        newBar.FSRCINFO.FPPBOMENTRYID = useSources[i].FPPBOMENTRYID;
                                        newBar.FSRCINFO.FPPBOMDETAILID = useSources[i].FPPBOMDETAILID;

                                        //产生了新的条码;追加对应的信息
                                        newBars.Add(newBar);
                                    }
                                    rdecimal = 0;
                                }
                                else
                                {
                                    // The line cannot cover rdecimal, so it is zeroed as used up.
                                    useSources[i].FBASEREMINANQTY = decimal.Zero;//标记为0; 表示可退数量已经用完，不能被重复使用了
                                    // On the last candidate line, the whole remainder is assigned
                                    // to it even when that exceeds what the line had left. For
                                    // example, a line with 4 remaining that is the only candidate
                                    // for a barcode of 10 gives the copy 10 from that line. With
                                    // quantity control on, the sum check above already limits the
                                    // total to what the lines hold.
                                    if (i == useSources.Count - 1)
                                    {

                                        if (isFirstOne)
                                        {
                                            isFirstOne = false;
                                            barItem.FBASEQTY = rdecimal;
                                            barItem.FQTY = _pickMtrlRepository.GetQty2(barItem.FMATERIALID, barItem.FBASEUNITID, barItem.FUNITID, rdecimal);

                                            //材料形态赋值
                                            barItem.FSRCID = useSources[i].FSRCID;
                                            barItem.FSRCENTRYID = useSources[i].FSRCENTRYID;
                                            barItem.FSRCDETAILID = useSources[i].FSRCDETAILID;
                                            barItem.FSRCBILLNO = useSources[i].FSRCBILLNO;

                                            //委外形态赋值
                                            barItem.FSRCINFO.FMOID = useSources[i].FMOID;
                                            barItem.FSRCINFO.FMOENTRYID = useSources[i].FMOENTRYID;
                                            barItem.FSRCINFO.FMOBILLNO = useSources[i].FMOBILLNO;
                                            barItem.FSRCINFO.FMODETAILID = useSources[i].FMODETIALID;

                                            barItem.FSRCINFO.FPPBOMID = useSources[i].FPPBOMID;
                                            barItem.FSRCINFO.FPPBOMBILLNO = useSources[i].FPPBOMBILLNO;
                                            barItem.FSRCINFO.FPPBOMENTRYID = useSources[i].FPPBOMENTRYID;
                                            barItem.FSRCINFO.FPPBOMDETAILID = useSources[i].FPPBOMDETAILID;
                                        }
                                        else
                                        {
                                            var newBar = barItem.CreateDeepCopy();

                                            newBar.FBASEQTY = rdecimal;
                                            newBar.FQTY = _pickMtrlRepository.GetQty2(barItem.FMATERIALID, barItem.FBASEUNITID, barItem.FUNITID, rdecimal);

                                            //材料形态赋值
                                            newBar.FSRCID = useSources[i].FSRCID;
                                            newBar.FSRCENTRYID = useSources[i].FSRCENTRYID;
                                            newBar.FSRCDETAILID = useSources[i].FSRCDETAILID;
                                            newBar.FSRCBILLNO = useSources[i].FSRCBILLNO;

                                            //委外形态赋值
                                            newBar.FSRCINFO.FMOID = useSources[i].FMOID;
                                            newBar.FSRCINFO.FMOENTRYID = useSources[i].FMOENTRYID;
                                            newBar.FSRCINFO.FMOBILLNO = useSources[i].FMOBILLNO;
                                            newBar.FSRCINFO.FMODETAILID = useSources[i].FMODETIALID;

                                            newBar.FSRCINFO.FPPBOMID = useSources[i].FPPBOMID;
                                            newBar.FSRCINFO.FPPBOMBILLNO = useSources[i].FPPBOMBILLNO;
                                            newBar.FSRCINFO.FPPBOMENTRYID = useSources[i].FPPBOMENTRYID;
                                            newBar.FSRCINFO.FPPBOMDETAILID = useSources[i].FPPBOMDETAILID;

                                            //产生了新的条码;追加对应的信息
                                            newBars.Add(newBar);
                                        }

                                        rdecimal = 0;
                                    }
                                    else
                                    {
                                        // Not the last line: this portion takes exactly what the
                                        // line had left, sourceNum, and the loop continues with
                                        // rdecimal reduced by that amount.
                                        if (isFirstOne)
                                        {
                                            isFirstOne = false;
                                            barItem.FBASEQTY = sourceNum;
                                            barItem.FQTY = _pickMtrlRepository.GetQty2(barItem.FMATERIALID, barItem.FBASEUNITID, barItem.FUNITID, sourceNum);

                                            //材料形态赋值
                                            barItem.FSRCID = useSources[i].FSRCID;
                                            barItem.FSRCENTRYID = useSources[i].FSRCENTRYID;
                                            barItem.FSRCDETAILID = useSources[i].FSRCDETAILID;
                                            barItem.FSRCBILLNO = useSources[i].FSRCBILLNO;

                                            //委外形态赋值
                                            barItem.FSRCINFO.FMOID = useSources[i].FMOID;
                                            barItem.FSRCINFO.FMOENTRYID = useSources[i].FMOENTRYID;
                                            barItem.FSRCINFO.FMOBILLNO = useSources[i].FMOBILLNO;
                                            barItem.FSRCINFO.FMODETAILID = useSources[i].FMODETIALID;

                                            barItem.FSRCINFO.FPPBOMID = useSources[i].FPPBOMID;
                                            barItem.FSRCINFO.FPPBOMBILLNO = useSources[i].FPPBOMBILLNO;
                                            barItem.FSRCINFO.FPPBOMENTRYID = useSources[i].FPPBOMENTRYID;
                                            barItem.FSRCINFO.FPPBOMDETAILID = useSources[i].FPPBOMDETAILID;
                                        }
                                        else
                                        {
                                            var newBar = barItem.CreateDeepCopy();

                                            newBar.FBASEQTY = sourceNum;
                                            newBar.FQTY = _pickMtrlRepository.GetQty2(barItem.FMATERIALID, barItem.FBASEUNITID, barItem.FUNITID, sourceNum);

                                            //材料形态赋值
                                            newBar.FSRCID = useSources[i].FSRCID;
                                            newBar.FSRCENTRYID = useSources[i].FSRCENTRYID;
                                            newBar.FSRCDETAILID = useSources[i].FSRCDETAILID;
                                            newBar.FSRCBILLNO = useSources[i].FSRCBILLNO;

                                            //委外形态赋值
                                            newBar.FSRCINFO.FMOID = useSources[i].FMOID;
                                            newBar.FSRCINFO.FMOENTRYID = useSources[i].FMOENTRYID;
                                            newBar.FSRCINFO.FMOBILLNO = useSources[i].FMOBILLNO;
                                            newBar.FSRCINFO.FMODETAILID = useSources[i].FMODETIALID;

                                            newBar.FSRCINFO.FPPBOMID = useSources[i].FPPBOMID;
                                            newBar.FSRCINFO.FPPBOMBILLNO = useSources[i].FPPBOMBILLNO;
                                            newBar.FSRCINFO.FPPBOMENTRYID = useSources[i].FPPBOMENTRYID;
                                            newBar.FSRCINFO.FPPBOMDETAILID = useSources[i].FPPBOMDETAILID;

                                            //产生了新的条码;追加对应的信息
                                            newBars.Add(newBar);
                                        }
                                        rdecimal = rdecimal - sourceNum;
                                    }
                                }
                            }
                        }
                        // Split-off copies are listed before the rewritten originals. Together
                        // they make up this source group's entries.
                        endBarcodes.AddRange(newBars);
                        endBarcodes.AddRange(BycopyBars);
                    }

                    // Header for the source group, keyed the same way as the headers without a
                    // source. It takes companyId from above and the ERP flags from the group's
                    // flow row.
                    var sessionId = Fendevo.Data.TypeExtend.ToStringEx(Guid.NewGuid());
                    headDict.Add(sessionId, new HEAD()
                    {
                        FBILLTYPEID = lastBillTypeId,
                        FINTERID = sessionId,
                        FTYPEID = 2,
                        FDEPTID = haveSourceGroup.Key.FID,
                        FTRANTYPE = billBaseInfo.billType,
                        FSRCFORMID = haveSourceGroup.Key.FSRCFORMID,
                        FSRCBILLNO = haveSourceGroup.Key.FSRCBILLNO,
                        FISSYNTOERP = noSourceFrom.FCANSYNERP,
                        FCOMPANYID = companyId,
                        FISNOWSYNERP = noSourceFrom.FCHECKERPSTOCK
                    });
                    entryDict.Add(sessionId, endBarcodes);
                }

                #endregion 有来源单的单据体的分离

                #region 产生单据语句

                // From here on only SQL text is built. Statements are collected in exeSqlStrList
                // in the order they must run and are executed together at the end.
                var exeSqlStrList = new List<string>();
                // entryId is not reset per header, so entry numbers run on across all bills of one
                // request: the first bill might use 1 and 2, and the next one 3. Each barcode row
                // reuses the number of the entry row its barcode was summed into.
                var entryId = 1;
                var sqlStr = string.Empty;
                // One status update per barcode value, filled while the barcode rows are written
                // and turned into SQL after the last header.
                var updateBarcodeList = new Dictionary<string, TBarStatus>();

                // Given all projected barcodes and true, this returns an error text, empty on
                // success. It appends its inventory statements to exeSqlStrList through ref, so
                // they come ahead of every entry and header insert.
                var upQtySqlStr = _pickMtrlRepository.GetUpdateInventoryQtySqlStr(request.orgID, barCodedNoSource, true,
                    ref exeSqlStrList);

                if (!upQtySqlStr.IsNullOrWhiteSpace())
                {
                    result.Message = upQtySqlStr;
                    return result;
                }

                // For each header, statements are added in this order: summed entry rows, source
                // quantity rollbacks, one row per barcode, then the header row itself.
                foreach (var head in headDict)
                {
                    // The header's barcodes, found by the shared GUID key. Every header was added
                    // together with its entry list, so the lookup always finds one.
                    var barCodeGroup = entryDict.First(o => o.Key == head.Key);
                    var barEntryIds = new Dictionary<BarCodeMsg<BD_BARCODERS2>, int>();

                    if (barCodeGroup.Value != null)
                    {
                        // Barcodes that agree on every field in this key are summed into one entry
                        // row. Example: three barcodes of the same material, lot, stock location
                        // and source detail with FQTY 5, 5 and 2 become one row with FACTUALQTY
                        // 12. All three barcode rows then get that row's FENTRYID.
                        var groupMsgByFrom = barCodeGroup.Value.GroupBy(o => new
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
                            o.FSRCINFO.FMODETAILID,
                        });

                        foreach (var material in groupMsgByFrom)
                        {
                            var factQty = material.Sum(o => o.FQTY);
                            var factBaseQty = material.Sum(o => o.FBASEQTY);
                            var factSecQty = material.Sum(o => o.FSECUNITQTY);
                            // Fresh FDETAILID for the entry row. Barcode rows link to it through
                            // FINTERID and FENTRYID instead.
                            var materialDetailId = Guid.NewGuid().ToString();
                            // barEntryIds is keyed by the barcode objects themselves. It records
                            // the current entry number before entryId is advanced in the Format
                            // call below.
                            foreach (var bar in material)
                            {
                                barEntryIds[bar] = entryId;
                            }
                            sqlStr = @"INSERT INTO T_PRD_RETURNMTRLENTRY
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
                                       FWORKSHOPID,
                                       FSTOCKID,
                                       FSTOCKLOCID,
                                       FUNITID,
                                       FBASEUNITID,
                                       FACTUALQTY,
                                       FBASEUNITQTY,
                                       FSUPPLYID,
                                       FSECUNITID,
                                       FSECUNITQTY,
                                       FKEEPERID,
                                       FKEEPERTYPEID,
                                       FOWNERID,
                                       FOWNERTYPEID,
                                       FSTOCKSTATUSID";
                            // The FKFDATE and FUSEFULDATE columns are listed only when FKFDATE
                            // reads as a date. Their values are appended after the Format call,
                            // under the same condition, so the column list and the value list stay
                            // the same length in both cases.
                            if (CheckDateTime.IsDate(TypeExtend.ToStringEx(material.Key.FKFDATE)))
                            {
                                sqlStr = sqlStr + ",FKFDATE,FUSEFULDATE";
                            }
                            sqlStr = sqlStr + @")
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
                                       '{24}',
                                        {25},
                                        {26},
                                       '{27}',
                                       '{28}',
                                        {29},
                                       '{30}',
                                       '{31}',
                                       '{32}',
                                       '{33}',
                                       '{34}'";
                            // Placeholders without quotes ({7}, {11}, {15}, {25}, {26}, {29}) take
                            // numbers, and the rest are quoted strings passed through EscapeSql.
                            // FMOENTRYSEQ receives FMOENTRYID, FMOENTRYID receives FMODETAILID,
                            // the PPBOM columns follow the same pattern, and FWORKSHOPID receives
                            // FID. entryId++ supplies the current number and then advances it.
                            sqlStr = string.Format(sqlStr,
                                TypeExtend.ToStringEx(Guid.NewGuid()),
                                head.Key,
                                entryId++,
                                materialDetailId,
                                EscapeSql(material.Key.FSRCFORMID),
                                EscapeSql(material.Key.FSRCID),
                                EscapeSql(material.Key.FSRCBILLNO),
                                material.Key.FSRCENTRYID,
                                EscapeSql(material.Key.FSRCDETAILID),
                                EscapeSql(material.Key.FMOID),
                                EscapeSql(material.Key.FMOBILLNO),
                                material.Key.FMOENTRYID,
                                EscapeSql(material.Key.FMODETAILID),
                                EscapeSql(material.Key.FPPBOMID),
                                EscapeSql(material.Key.FPPBOMBILLNO),
                                material.Key.FPPBOMENTRYID,
                                EscapeSql(material.Key.FPPBOMDETAILID),
                                EscapeSql(material.Key.FMATERIALID),
                                EscapeSql(material.Key.FLOT),
                                EscapeSql(material.Key.FAUXPROPID),
                                EscapeSql(material.Key.FID),
                                EscapeSql(material.Key.FSTOCKID),
                                EscapeSql(material.Key.FSTOCKLOCID),
                                EscapeSql(material.Key.FUNITID),
                                EscapeSql(material.Key.FBASEUNITID),
                                factQty,
                                factBaseQty,
                                EscapeSql(material.Key.FSUPPLYID),
                                EscapeSql(material.Key.FSECUNITID),
                                factSecQty,
                                EscapeSql(material.Key.FKEEPERID),
                                EscapeSql(material.Key.FKEEPERTYPEID),
                                EscapeSql(material.Key.FOWNERID),
                                EscapeSql(material.Key.FOWNERTYPEID),
                                EscapeSql(material.Key.FSTOCKSTATUSID));

                            if (CheckDateTime.IsDate(TypeExtend.ToStringEx(material.Key.FKFDATE)))
                            {
                                sqlStr = sqlStr + ",'" + EscapeSql(material.Key.FKFDATE) + "','" + EscapeSql(material.Key.FUSEFULDATE) + "'";
                            }

                            // Closes the VALUES list after the optional date values.
                            sqlStr = sqlStr + ")";
                            exeSqlStrList.Add(sqlStr);
                        }
                    }

                    #region 根据不同的单据来源类型，扣减相应的来源量
                    //这可以是计划里面的考虑量或者采购委外单的发料数量
                    var sourceGroups = barCodeGroup.Value
                        .Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty())
                        .GroupBy(o => new { o.FSRCFORMID, o.FSRCDETAILID, o.FSRCINFO.FPPBOMDETAILID });

                    // For each combination of source form, source detail and PPBOM detail in this
                    // bill, the summed returned quantities are given back to the source. Barcodes
                    // with an empty FSRCFORMID or the text "null" are left out, which includes
                    // every barcode cleared earlier as having no source.
                    foreach (var sourceGroup in sourceGroups)
                    {
                        var factQty = sourceGroup.Sum(o => o.FQTY);
                        var factBaseQty = sourceGroup.Sum(o => o.FBASEQTY);
                        // The form ID is compared in upper case. Any form ID other than the three
                        // below produces no rollback statement.
                        switch (sourceGroup.Key.FSRCFORMID.ToUpper())
                        {
                            // For production orders and their picking, the PPBOM line identified
                            // by FPPBOMDETAILID gets its picked quantities lowered and its
                            // not-picked quantities raised by the returned amounts.
                            case "PRD_PICKMTRL"://生产订单领料单
                            case "PRD_MO"://生产订单
                                exeSqlStrList.Add(
                                    string.Format(@"UPDATE T_PRD_PPBOMENTRY
                                            SET FPICKEDQTY=FPICKEDQTY-{0},
                                                FPICKEDBASEQTY=FPICKEDBASEQTY-{1},
                                                FNOPICKEDQTY=FNOPICKEDQTY+{2},
                                                FNOPICKEDBASEQTY=FNOPICKEDBASEQTY+{3}
                                            WHERE FDETAILID='{4}';",
                                        factQty,
                                        factBaseQty,
                                        factQty,
                                        factBaseQty,
                                        EscapeSql(sourceGroup.Key.FPPBOMDETAILID)));
                                break;

                            // For outsourcing orders, the same PPBOM rollback is written. In
                            // addition, the outsourcing order line identified by FSRCDETAILID gets
                            // FPICKEDQTY and FPICKEDBASEQTY raised by the returned amounts.
                            case "PUR_PROPPBOM"://采购委外订单
                                exeSqlStrList.Add(
                                    string.Format(@"UPDATE T_PRD_PPBOMENTRY
                                            SET FPICKEDQTY=FPICKEDQTY-{0},
                                                FPICKEDBASEQTY=FPICKEDBASEQTY-{1},
                                                FNOPICKEDQTY=FNOPICKEDQTY+{2},
                                                FNOPICKEDBASEQTY=FNOPICKEDBASEQTY+{3}
                                            WHERE FDETAILID='{4}';",
                                        factQty,
                                        factBaseQty,
                                        factQty,
                                        factBaseQty,
                                        EscapeSql(sourceGroup.Key.FPPBOMDETAILID)));
                                exeSqlStrList.Add(
                                    string.Format(@"UPDATE T_PUR_PROPPBOMENTRY
                                            SET FPICKEDQTY=FPICKEDQTY+{0},
                                                FPICKEDBASEQTY=FPICKEDBASEQTY+{1}
                                            WHERE FDETAILID='{2}';", factQty,
                                        factBaseQty,
                                        EscapeSql(sourceGroup.Key.FSRCDETAILID)));

                                break;
                        }
                    }

                    #endregion 根据不同的单据来源类型，扣减相应的来源量

                    // One T_BAS_BARCODERSENTRY row per barcode in the bill, linked to its header
                    // by FINTERID and to its entry row by the number from barEntryIds. FBOXNO and
                    // FSENDSTOCKLOCID are written as empty strings, FBOXID, FINPUTMODE and FID as
                    // 0, and the barcode's FID goes into FWORKSHOPID.
                    barCodeGroup.Value.ForEach(codeAdd =>
                    {
                        sqlStr =
                            string.Format(@"INSERT INTO T_BAS_BARCODERSENTRY
                                          (FINTERID
                                          ,FENTRYID
                                          ,FBARCODE
                                          ,FLOT
                                          ,FAUXPROPID
                                          ,FKFDATE
                                          ,FUSEFULDATE
                                          ,FWORKSHOPID
                                          ,FMATERIALID
                                          ,FSTOCKSTATUSID
                                          ,FKEEPERTYPEID
                                          ,FKEEPERID
                                          ,FOWNERTYPEID
                                          ,FOWNERID
                                          ,FSUPPLYID
                                          ,FSTOCKID
                                          ,FSTOCKLOCID
                                          ,FBOXNO
                                          ,FQTY
                                          ,FBASEQTY
                                          ,FISBOX
                                          ,FBOXID
                                          ,FBOXBARCODE
                                          ,FINPUTMODE
                                          ,FUNITID
                                          ,FSECUNITID
                                          ,FSECUNITQTY
                                          ,FBASEUNITID
                                          ,FSRCFORMID
                                          ,FSRCID
                                          ,FSRCBILLNO
                                          ,FSRCENTRYID
                                          ,FSRCDETAILID
                                          ,FPPBOMID
                                          ,FPPBOMENTRYID
                                          ,FPPBOMBILLNO
                                          ,FPPBOMDETAILID
                                          ,FMOID
                                          ,FMOBILLNO
                                          ,FMOENTRYID
                                          ,FMODETAILID
                                          ,FSENDSTOCKLOCID
                                          ,FID
                                          )
                                    VALUES ('{0}',{1},'{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}'
                                    ,'{10}','{11}','{12}','{13}','{14}','{15}','{16}',''
                                    ,{17},{18},{19},0,'{20}',0
                                    ,'{21}'
                                    ,'{22}'
                                    ,{23}
                                    ,'{24}'
                                    ,'{25}'
                                    ,'{26}'
                                    ,'{27}'
                                    ,{28}
                                    ,'{29}'
                                    ,'{30}'
                                    ,{31}
                                    ,'{32}'
                                    ,'{33}'
                                    ,'{34}'
                                    ,'{35}'
                                    ,{36}
                                    ,'{37}'
                                    ,''
                                    ,0
                                    )",
                                    head.Key,
                                    barEntryIds[codeAdd],
                                    EscapeSql(codeAdd.FBARCODE),
                                    EscapeSql(codeAdd.FLOT),
                                    EscapeSql(codeAdd.FAUXPROPID),
                                    EscapeSql(codeAdd.FKFDATE),
                                    EscapeSql(codeAdd.FUSEFULDATE),
                                    EscapeSql(codeAdd.FID),
                                    EscapeSql(codeAdd.FMATERIALID),
                                    EscapeSql(codeAdd.FSTOCKSTATUSID),
                                    EscapeSql(codeAdd.FKEEPERTYPEID),
                                    EscapeSql(codeAdd.FKEEPERID),
                                    EscapeSql(codeAdd.FOWNERTYPEID),
                                    EscapeSql(codeAdd.FOWNERID),
                                    EscapeSql(codeAdd.FSUPPLYID),
                                    EscapeSql(codeAdd.FSTOCKID),
                                    EscapeSql(codeAdd.FSTOCKLOCID),
                                    codeAdd.FQTY,
                                    codeAdd.FBASEQTY,
                                    codeAdd.FISBOX,
                                    EscapeSql(codeAdd.FBOXBARCODE),
                                    EscapeSql(codeAdd.FUNITID),
                                    EscapeSql(codeAdd.FSECUNITID),
                                    codeAdd.FSECUNITQTY,
                                    EscapeSql(codeAdd.FBASEUNITID),
                                    EscapeSql(codeAdd.FSRCFORMID),
                                    EscapeSql(codeAdd.FSRCID),
                                    EscapeSql(codeAdd.FSRCBILLNO),
                                    codeAdd.FSRCENTRYID,
                                    EscapeSql(codeAdd.FSRCDETAILID),
                                    EscapeSql(codeAdd.FSRCINFO.FPPBOMID),
                                    codeAdd.FSRCINFO.FPPBOMENTRYID,
                                    EscapeSql(codeAdd.FSRCINFO.FPPBOMBILLNO),
                                    EscapeSql(codeAdd.FSRCINFO.FPPBOMDETAILID),
                                    EscapeSql(codeAdd.FSRCINFO.FMOID),
                                    EscapeSql(codeAdd.FSRCINFO.FMOBILLNO),
                                    codeAdd.FSRCINFO.FMOENTRYID,
                                    EscapeSql(codeAdd.FSRCINFO.FMODETAILID));

                        exeSqlStrList.Add(sqlStr);

                        // Only the first occurrence of a barcode value sets its status. A barcode
                        // that appears again, for example after being split across several source
                        // lines, keeps the stock, location and status from its first row.
                        if (!updateBarcodeList.ContainsKey(codeAdd.FBARCODE))
                            updateBarcodeList.Add(codeAdd.FBARCODE, new TBarStatus { FSTOCKID = codeAdd.FSTOCKID, FSTOCKLOCID = codeAdd.FSTOCKLOCID, FISBOX = codeAdd.FISBOX == 1, FSTOCKSTATUSID = codeAdd.FSTOCKSTATUSID });
                        // For barcodes marked as boxes, FBOXBARCODE is registered too, flagged as
                        // a box, so the box barcode's status is updated along with its contents.
                        if (codeAdd.FISBOX == 1 && !updateBarcodeList.ContainsKey(codeAdd.FBOXBARCODE))
                            updateBarcodeList.Add(codeAdd.FBOXBARCODE, new TBarStatus { FSTOCKID = codeAdd.FSTOCKID, FSTOCKLOCID = codeAdd.FSTOCKLOCID, FISBOX = true, FSTOCKSTATUSID = codeAdd.FSTOCKSTATUSID });
                    }
                    );

                    // The bill date is the request's FDate when given, otherwise the current time.
                    // It is set before the header is handed to CreateBillNo.
                    head.Value.FDATE =
                        request.FDate.IsNullOrEmpty()
                            ? DateTime.Now
                            : Convert.ToDateTime(request.FDate);

                    // newHead is the same object as head.Value. The bill number written to it is
                    // therefore what the INSERT below and the ERP list later read.
                    var newHead = head.Value;

                    var newBillNoResult = await _pickMtrlRepository.CreateBillNo(CheckBill.NewDataRow(head.Value), 2);

                    newHead.FBILLNO = newBillNoResult;

                    /* FCHECKDATE FCHECKERID FRETURNERID */
                    sqlStr = string.Format(@"INSERT INTO T_PRD_RETURNMTRL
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
                               FRETURNERID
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
                               '{13}'
                           )",
                        TypeExtend.ToStringEx(Guid.NewGuid()),
                        head.Key,
                        EscapeSql(head.Value.FBILLTYPEID),
                        EscapeSql(head.Value.FBILLNO),
                        head.Value.FDATE,
                        EscapeSql(head.Value.FSRCFORMID),
                        EscapeSql(head.Value.FSRCBILLNO),
                        EscapeSql(head.Value.FDEPTID),
                        EscapeSql(head.Value.FCOMPANYID),
                        EscapeSql(head.Value.FCOMPANYID),
                        40,
                        EscapeSql(LoginInfo.UserID),
                        EscapeSql(LoginInfo.UserID),
                        EscapeSql(LoginInfo.UserID));

                    // The header insert comes after its entries, rollbacks and barcode rows. It
                    // fixes FTYPEID at 2 and FSTATUS at 40, writes FCOMPANYID into both FPRDORGID
                    // and FCOMPANYID, and writes FDEPTID into FWORKSHOPID. C_YMD and FCHECKDATE
                    // take the database clock, and the login user is recorded as creator, checker
                    // and returner.
                    exeSqlStrList.Add(sqlStr);
                }

                // Barcode status updates for all bills come last in the list, built from the first
                // recorded state of each barcode and box barcode.
                exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(billBaseInfo.billType,
                    updateBarcodeList));

                #endregion 产生单据语句

                #region 需要单据立刻同步的单据

                var needNowSyn = new List<string>();

                #region 单据立即同步ERP

                // Bills whose header took FISSYNTOERP from the flow row's FCANSYNERP are queued by
                // bill number, to be submitted to the ERP after the commit.
                headDict.Where(o => o.Value.FISSYNTOERP).ForEach(o => needNowSyn.Add(o.Value.FBILLNO));

                #endregion 单据立即同步ERP

                #endregion 需要单据立刻同步的单据

                #region 入库单据处理

                // All collected statements run in one transaction call. A return value of 0 is
                // reported as a failure, with the message saying no rows were affected.
                var executeResult = await _pickMtrlRepository.ExecuteTransactionAsync(exeSqlStrList);

                if (executeResult == 0)
                {
                    result.Status = 0;
                    result.Message = "事务执行成功但是没有行被影响！";
                    return result;
                }

                // ERP submission happens only after the commit, and no rollback follows a failed
                // submission.
                if (needNowSyn.Count > 0)
                {
                    var submitErpRet = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType,
                        needNowSyn);
                    // A failed or missing submission result still returns Status 1, with the error
                    // in Data["data"]. That message lists the bill numbers of every header in this
                    // request, not only the ones queued for the ERP.
                    if (submitErpRet == null || submitErpRet.ExecuteResult == false)
                    {
                        result.Status = 1;
                        ((Dictionary<string, object>)result.Data).Add("data", $"WMS单号【{string.Join(";", headDict.Select(o => o.Value.FBILLNO).ToList())}】生产退料成功,同步ERP失败：{submitErpRet?.Message}");
                        return result;
                    }
                }

                // On success Message stays empty and the confirmation is placed in Data["data"].
                result.Status = 1;
                ((Dictionary<string, object>)result.Data).Add("data", "生产退料成功！");
                return result;

                #endregion 入库单据处理
            }
            catch (Exception ex)
            {
                // Any exception, including one from a repository call or the transaction, becomes
                // Status 0 with the exception message appended.
                result.Status = 0;
                result.Message = "生产退料异常," + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Prepares a value for a quoted SQL string literal. Convert.ToString turns null into an
        /// empty string, and each single quote is doubled, so it's becomes it''s. Numbers passed
        /// straight to string.Format skip this step.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
