/*
 * Turns scanned barcodes into production material issue bills and builds every SQL statement
 * needed to post them, then runs them in one batch. PickMtrlSubmit first validates each scanned
 * code, expands boxes into their inner codes and reads each code's BOM version. It then groups
 * codes with no source into bills of their own, and spreads codes that have a source across that
 * source's open lines. After that it builds entry rows, picked-quantity updates, header rows,
 * stock deductions and barcode status changes into one list. headList and entryList share GUID
 * keys, and that is how each bill is paired with its lines. EscapeSqlArgs doubles single quotes in
 * text arguments before they are formatted into the statements.
 */
namespace Fendevo.NetCore.O3App.Services.WMS
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Fendevo.NetCore.O3App.Shared;
    using Fendevo.NetCore.O3App.Shared.Utils;
    using Fendevo.Data;
    using Fendevo.NetCore.O3App.Domain.Interface;
    using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
    using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
    using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
    using System.Data;
    using Fendevo.NetCore.O3App.Repositories.WMS;
    using Fendevo.NetCore.O3App.Repositories;

    public partial class PickMtrlService: ServiceBase<BaseEntity,IPickMtrlRepository>, IPickMtrlService
    {
        /// <summary>
        /// Posts one production material issue submission. Nothing is written until every check has
        /// passed; all inserts and updates then run as one batch in ExecuteTransactionAsync. Status
        /// 0 means rejected, with the reason in Message. Status 1 means the bills were written,
        /// with the result text in Data["data"].
        /// </summary>
        public async Task<RetMessage> PickMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // The context lives only for this call and is used here for the raw BOM and picker
            // lookups.
            using (var db = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // This starting value is overwritten by the out argument of every GetBillType
                // call, and each head is built only after such a call, so the request's value
                // never reaches a head.
                var billTypeID = request.billTypeID;

                // Status stays 0 on every early return below, so a caller can rely on Status alone
                // to tell rejection from success.
                var ret = new RetMessage() { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };

                // The try also wraps the validation returns. Any exception thrown later, from a
                // date conversion, a missing process entry or the batch itself, ends in the catch
                // as Status 0 with the exception text.
                try
                {
                    // A null list and an empty list are treated the same way.
                    if (request.barcodeList == null || request.barcodeList.Count == 0)
                    {
                        // This early return builds a fresh RetMessage whose Data is not set.
                        return new RetMessage() { Status = RetStatus.Failure, Message = "提交信息为空" };
                    }

                    // This one key is used for the process lookup, the stock status check, the
                    // source query, each head's FTRANTYPE and the final barcode status statements.
                    var billType = "PRD_PICKMTRL";
                    List<BarCodeMsg<BD_BARCODERS2>> expandBarcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();//箱码展开后的全部条码
                    //获取出入库流程信息
                    var selBillList = await _selBillRepository.QuerySelBill(request.orgID, billType);
                    // An organisation with no issue process configured is rejected before any
                    // barcode is looked up.
                    if (selBillList == null || (selBillList?.Count ?? 0) == 0)
                    {
                        return new RetMessage() { Status = RetStatus.Failure, Message = "生产领料对应的出入库流程信息未找到" };
                    }


                    #region  检查条码信息
                    // Every scanned code is validated before any box is expanded or any SQL is
                    // built, so one bad code rejects the whole submission with nothing written.
                    foreach (var barCodeMsg in request.barcodeList)
                    {
                        // The codes are looked up one at a time and in request order, so the first
                        // failing code decides the message.
                        List<BarcodeCheckInfo> barcodeCheckInfoList = await _pickMtrlRepository.GetBarcodeCheckInfoAsync(barCodeMsg.FBARCODE);
                        // A code must resolve to exactly one record; zero and duplicate matches
                        // are both rejected.
                        if(barcodeCheckInfoList.Count == 0)
                        {
                            // Every early return here reuses ret, so Data stays an empty
                            // dictionary and Status stays 0.
                            ret.Message = $"条码【{barCodeMsg.FBARCODE}】信息未找到!";
                            return ret;
                        }
                        else if(barcodeCheckInfoList.Count > 1)
                        {
                            ret.Message = $"条码【{barCodeMsg.FBARCODE}】信息存在多条记录!";
                            return ret;
                        }

                        // Safe to take the first element here because the count is exactly one.
                        var barcodeCheckInfo = barcodeCheckInfoList.FirstOrDefault();

                        // A disabled code is rejected whatever its type, before the type-based
                        // checks run.
                        if (barcodeCheckInfo.FDELETED.ToBoolean())
                        {
                            ret.Message = $"条码【{barCodeMsg.FBARCODE}】已禁用!";
                            return ret;
                        }

                        // Only codes whose type is below 3 get the in-box and stock-status checks;
                        // other types skip both.
                        if(barcodeCheckInfo.FBARTYPE.ToInt() < (int)BarcodeType.Box)
                        {
                            // A loose code that is already packed in a box can't be issued on its
                            // own.
                            if (barcodeCheckInfo.FINBOX.ToBoolean())
                            {
                                ret.Message = $"条码【{barCodeMsg.FBARCODE}】不符规则，原因:已入箱!";
                                return ret;
                            }

                            // The check is given the issue bill key and the code's numeric stock
                            // status. A non-empty result is the rejection text and is returned
                            // unchanged.
                            string statusMessage = CheckBill.CheckBarCodeStatus(billType, barcodeCheckInfo.FSTOCKSTATUS.ToInt(), barCodeMsg.FBARCODE, "");
                            if (!string.IsNullOrEmpty(statusMessage))
                            {
                                ret.Message = statusMessage;
                                return ret;
                            }
                        }
                    }
                    #endregion

                    //展开箱码
                    foreach (var barCodeMsg in request.barcodeList)
                    {
                        // Empty source info is created so the later writes to FSRCINFO fields
                        // never hit null.
                        if (barCodeMsg.FSRCINFO == null)
                        {
                            // The object is created on the request item itself, so the same
                            // instance later receives the source fields or is cleared.
                            barCodeMsg.FSRCINFO = new BD_BARCODERS2();
                        }
                        // A box code is replaced by the codes inside it, and the box code itself
                        // never becomes an entry. An empty box is rejected, not skipped.
                        if (barCodeMsg.FISBOX == 1)
                        {
                            // Only the box's own entry was validated above. Its inner codes were
                            // not checked in that loop, and their first existence check is the BOM
                            // lookup further down.
                            if (barCodeMsg.FBOXINFO == null || barCodeMsg.FBOXINFO.Count == 0)
                            {
                                ret.Status = RetStatus.Failure;
                                ret.Message = $"箱码【{barCodeMsg.FBARCODE}】内条码信息不存在！";
                                return ret;
                            }
                            // These changes are made to the request's own inner objects, and those
                            // same objects go on into expandBarcodeList.
                            barCodeMsg.FBOXINFO.ForEach(t =>
                            {
                                // Each inner code keeps the box it came from, which is carried
                                // into the stock list below.
                                t.FBOXBARCODE = barCodeMsg.FBARCODE;
                                if (t.FSRCINFO == null)
                                {
                                    t.FSRCINFO = new BD_BARCODERS2();
                                }
                            });
                            // The box entry is dropped and its inner codes take its place, so the
                            // box code's own quantity is not counted anywhere.
                            expandBarcodeList.AddRange(barCodeMsg.FBOXINFO);
                        }
                        else
                        {
                            expandBarcodeList.Add(barCodeMsg);
                        }
                    }

                    #region 根据CheckID,GroupBy处理批量生成单据
                    // Both dictionaries use the same GUID as key. A head is never added without
                    // its list, which lets the write loop find each head's lines with First.
                    Dictionary<string, HEAD> headList = new Dictionary<string, HEAD>();//头字典集合
                    // For sourced bills, the list holds the allocated slices. For unsourced bills,
                    // it holds the expanded code objects themselves.
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> entryList = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    // Codes without a source form are grouped by form, bill number and department,
                    // and each group becomes a bill of its own.
                    foreach (var noSourceGroup in (from t in expandBarcodeList where t.FSRCFORMID.IsNullOrWhiteSpace() group t by new { t.FSRCFORMID, t.FSRCBILLNO, t.FDEPTID } into g select g).ToList())
                    {
                        // The group key compares as a string here. No null check follows, so a
                        // missing process entry surfaces as an exception when FCANSYNERP is read,
                        // and the catch reports it.
                        var item = selBillList.FirstOrDefault(t => t.FSRCFORMID == noSourceGroup.Key.FSRCFORMID.ToStringEx());
                        //单据类型
                        ret.Message = _pickMtrlRepository.GetBillType(noSourceGroup.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(ret.Message))
                        {
                            return ret;
                        }
                        //生成头
                        string headInterID = TypeExtend.ToStringEx(Guid.NewGuid());
                        // FTYPEID 2 and FTRANTYPE are fixed for every head this method creates.
                        HEAD noSourceHead = new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = headInterID,
                            FTYPEID = 2,
                            FDEPTID = noSourceGroup.Key.FDEPTID,
                            FTRANTYPE = billType,
                            FSRCFORMID = noSourceGroup.Key.FSRCFORMID,
                            FSRCBILLNO = noSourceGroup.Key.FSRCBILLNO,
                            FISSYNTOERP = item.FCANSYNERP,
                            FCOMPANYID = request.orgID,
                            FISNOWSYNERP = item.FCHECKERPSTOCK
                        };

                        // The head key is a new GUID. The same key is used in entryList, which is
                        // how the write loop pairs each head with its lines.
                        headList.Add(headInterID, noSourceHead);


                        List<BarCodeMsg<BD_BARCODERS2>> groupBarcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // The filter uses the same three fields as the group key, so it selects
                        // exactly the members of this group.
                        groupBarcodeList.AddRange(expandBarcodeList.Where(t => t.FSRCFORMID == noSourceGroup.Key.FSRCFORMID && t.FSRCBILLNO == noSourceGroup.Key.FSRCBILLNO && t.FDEPTID == noSourceGroup.Key.FDEPTID).ToList());

                        //添加分录
                        groupBarcodeList.ForEach(barCode =>
                        {
                            // Clearing FSRCFORMID to empty keeps these lines out of the
                            // picked-quantity update later, because that update skips an empty
                            // form id. It also keeps them out of the sourced grouping, which needs
                            // a non-blank form id.
                            barCode.FSRCFORMID = string.Empty;
                            barCode.FSRCID = string.Empty;
                            barCode.FSRCENTRYID = 0;
                            barCode.FSRCDETAILID = string.Empty;
                            barCode.FSRCBILLNO = string.Empty;

                            // The MO fields are cleared so the entry insert writes empty text and
                            // zero for an unsourced line.
                            barCode.FSRCINFO.FMOID = string.Empty;
                            barCode.FSRCINFO.FMOENTRYID = 0;
                            barCode.FSRCINFO.FMOBILLNO = string.Empty;
                            barCode.FSRCINFO.FMODETAILID = string.Empty;

                            // The PPBOM detail id is also part of the later update grouping, so it
                            // is cleared along with the other PPBOM fields.
                            barCode.FSRCINFO.FPPBOMID = string.Empty;
                            barCode.FSRCINFO.FPPBOMBILLNO = string.Empty;
                            barCode.FSRCINFO.FPPBOMENTRYID = 0;
                            barCode.FSRCINFO.FPPBOMDETAILID = string.Empty;
                        });

                        // These are the same objects held in expandBarcodeList, so the BOM version
                        // set in the next loop reaches them too.
                        entryList.Add(headInterID, groupBarcodeList);
                    }

                    //获取条码BOM版本
                    foreach (var barCode in expandBarcodeList)
                    {
                        // One query runs per expanded code. This must happen before the inventory
                        // snapshot below, because the snapshot copies FBOMID from these objects.
                        var bomTable = db.Database.SqlQuery(@"SELECT
                                                                    S.FBOMID  --BOM版本
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='" + EscapeSqlText(barCode.FBARCODE) + "'");
                        // This is where the inner codes of a box are first checked for existence.
                        // A missing inner code rejects the whole submission.
                        if (bomTable == null || bomTable.Rows.Count == 0)
                        {
                            ret.Message = $"条码【{barCode.FBARCODE}】信息未找到!";
                            return ret;
                        }
                        // Only the first row is read. The value goes through ToStringEx, and the
                        // returned text becomes FBOMID.
                        barCode.FBOMID = TypeExtend.ToStringEx(bomTable.Rows[0]["FBOMID"]);
                    }

                    //库存扣减用条码
                    List<BarCodeMsg<BD_BARCODERS2>> inventoryBarcodeList = expandBarcodeList.Select(o => new BarCodeMsg<BD_BARCODERS2>()
                    {
                        FUSEFULDATE = o.FUSEFULDATE,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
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
                        FOWNERTYPEID = o.FOWNERTYPEID,
                        FBOMID = o.FBOMID
                    }).ToList();

                    // Each source group (form, bill number, source entry, department) produces one
                    // head. Its lines may still point at several source lines after allocation.
                    foreach (var haveSourceGroup in (from t in expandBarcodeList
                                                     where !t.FSRCFORMID.IsNullOrWhiteSpace()
                                                     group t by new { t.FSRCFORMID, t.FSRCBILLNO, t.FSRCENTRYID, t.FDEPTID } into g select g).ToList())
                    {
                        // Here a missing process entry for the source form is reported as a
                        // message, not left to throw.
                        var item = selBillList.FirstOrDefault(t => t.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID);
                        if (item == null)
                        {
                            ret.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】出入库流程单据信息未找到!";
                            return ret;
                        }

                        //获取较验需要信息
                        string sourceSql = CheckBill.GetSoureBillData(request.orgID, billType, item.FSRCFORMID, haveSourceGroup.Key.FSRCBILLNO, haveSourceGroup.Key.FSRCENTRYID);
                        if (sourceSql.IsNullOrWhiteSpace())
                        {
                            ret.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO }】查询信息未设置!";
                            return ret;
                        }
                        // The value is filled only on the branch that goes on, so every head that
                        // is built gets either the request organisation or the source company.
                        string orgID = string.Empty;

                        // Each element describes one source line and carries its remaining base
                        // quantity. Allocation below lowers that quantity in place.
                        var sourceInfoList = await _pickMtrlRepository.GetSourceBillDataAsync(sourceSql);
                        if (sourceInfoList == null || (sourceInfoList?.Count ?? 0) == 0)
                        {
                            ret.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】信息未找到!";
                            return ret;
                        }
                        else
                        {
                            // The group is rejected only when every source line has nothing left
                            // to pick. A group with some lines used up and others open passes.
                            if (sourceInfoList.All(b => b.FBASEREMINANQTY <= 0))
                            {
                                ret.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】未领数量小于等于零!";
                                return ret;
                            }

                            //当日期不为空时，必须源单的要求日期<=领料日期
                            if (!request.FDate.IsNullOrEmpty())
                            {
                                // Any single source line dated after the pick date rejects the
                                // whole group.
                                foreach(var item2 in sourceInfoList)
                                {
                                    if (!item2.FCONVEYDATE.IsNullOrEmpty())
                                    {
                                        // Converting to yyyy-MM-dd and back drops the time of day.
                                        // A source line released later on the pick day therefore
                                        // still passes when the pick date has no time part.
                                        var yyyyMMdd = item2.FCONVEYDATE.ToDateTime().GetValueOrDefault().ToString("yyyy-MM-dd");
                                        if (DateTime.Compare(yyyyMMdd.ToDateTime().GetValueOrDefault(), request.FDate.ToDateTime().GetValueOrDefault()) > 0)
                                        {
                                            ret.Message = $"生产领料异常:生产任务单【{item2.FMOBILLNO}】行号【{item2.FMOENTRYID}】下达日期【{yyyyMMdd}】晚于领料日期【{request.FDate}】";
                                            return ret;
                                        }
                                    }
                                }
                            }


                            // If the request has no organisation, the first source line's company
                            // is used for the head.
                            if (request.orgID.IsNullOrWhiteSpace())
                            {
                                // Only the head's company depends on this. The stock deduction
                                // call below still receives request.orgID as it stands.
                                orgID = sourceInfoList[0].FCOMPANYID;
                            }
                            else
                            {
                                orgID = request.orgID;
                            }
                        }

                        //单据类型
                        ret.Message = _pickMtrlRepository.GetBillType(haveSourceGroup.Key.FSRCFORMID, sourceInfoList.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(ret.Message))
                        {
                            return ret;
                        }
                        // The four flags come from the process entry for this form and control
                        // every matching and quantity decision below.
                        var fISCHECKLOT = item.FISCHECKLOT;
                        var fISCHECKAUX = item.FISCHECKAUX;
                        var fISCHECKKFDATE = item.FISCHECKKFDATE;
                        var fISCONTROLQTY = item.FISCONTROLQTY;
                        //分流模型差异项
                        var targetGroupQuery = from g in expandBarcodeList
                                               where g.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID && g.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO && g.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID && g.FDEPTID == haveSourceGroup.Key.FDEPTID
                                               group g by new { g.FMATERIALID, g.FITEMNUMBER, g.FLOT, g.FAUXPROPID, g.FKFDATE };
                        // There is one target per distinct material, item number, lot, aux
                        // property and expiry date among this group's codes.
                        var targetGroups = new List<TargetGroup>();
                        foreach (var f in targetGroupQuery)
                        {
                            targetGroups.Add(new TargetGroup
                            {
                                FMATERIALID = f.Key.FMATERIALID,
                                FITEMNUMBER = f.Key.FITEMNUMBER,
                                FLOT = f.Key.FLOT,
                                FAUXPROPID = f.Key.FAUXPROPID,
                                FKFDATE = f.Key.FKFDATE
                            });
                        }
                        // Blanking an attribute that is not checked lets the regrouping below
                        // merge targets that differ only in that attribute. For example, item A in
                        // lots L1 and L2 with the lot check off becomes a single target.
                        if (!fISCHECKLOT)
                        {
                            targetGroups.ForEach(t => t.FLOT = string.Empty);
                        }
                        if (!fISCHECKAUX)
                        {
                            targetGroups.ForEach(t => t.FAUXPROPID = string.Empty);
                        }
                        if (!fISCHECKKFDATE)
                        {
                            targetGroups.ForEach(t => t.FKFDATE = string.Empty);
                        }
                        // Regrouping leaves out FMATERIALID, so matching against source lines goes
                        // by item number plus whichever attributes stay checked.
                        var regroupedTargets = from t in targetGroups
                                             group t by new { t.FITEMNUMBER, t.FLOT, t.FAUXPROPID, t.FKFDATE };

                        // This collects slices from every target of the source group, and all of
                        // them become the entries of one head.
                        List<BarCodeMsg<BD_BARCODERS2>> sourceBarcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        foreach (var g1 in regroupedTargets)
                        {
                            // Source lines are taken in entry order so earlier lines are filled
                            // first.
                            List<SOURCEBILLINFO> sourceInfo = sourceInfoList.Where(s => s.FITEMNUMBER == g1.Key.FITEMNUMBER).OrderBy(s => s.FSRCENTRYID).ToList();
                            // Allocation rewrites quantities and source fields on these barcode
                            // objects. m keeps the first slice, and each further slice is a new
                            // object made from m.
                            List<BarCodeMsg<BD_BARCODERS2>> groupBarcodeList = inventoryBarcodeList.Where(b => b.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID && b.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO && b.FDEPTID == haveSourceGroup.Key.FDEPTID && b.FITEMNUMBER == g1.Key.FITEMNUMBER && haveSourceGroup.Any(g => g.FBARCODE == b.FBARCODE)).ToList().CreateDeepCopy();

                            // With a check on, the source lines must carry the same attribute
                            // value, or the group is rejected. The codes are narrowed to that
                            // value as well.
                            if (fISCHECKLOT)
                            {
                                // The lot filter narrows both sides the same way. Without it,
                                // every code for this item number is taken, whatever its lot.
                                sourceInfo = sourceInfo.Where(p => p.FLOT == g1.Key.FLOT).ToList();
                                if (sourceInfo == null || sourceInfo.Count == 0)
                                {
                                    ret.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{g1.Key.FITEMNUMBER}】，批次【{g1.Key.FLOT}】信息未找到!";
                                    return ret;
                                }
                                // Codes are narrowed only after the source check passes. If no
                                // code matches the lot, nothing is allocated for this target.
                                groupBarcodeList = groupBarcodeList.Where(p => p.FLOT == g1.Key.FLOT).ToList();
                            }
                            if (fISCHECKAUX)
                            {
                                // The aux property is handled like the lot: the source lines must
                                // match, and then the codes are narrowed.
                                sourceInfo = sourceInfo.Where(p => p.FAUXPROPID == g1.Key.FAUXPROPID).ToList();
                                if (sourceInfo == null || sourceInfo.Count == 0)
                                {
                                    ret.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{g1.Key.FITEMNUMBER}】，辅助属性【{g1.Key.FAUXPROPID}】信息未找到!";
                                    return ret;
                                }
                                groupBarcodeList = groupBarcodeList.Where(p => p.FAUXPROPID == g1.Key.FAUXPROPID).ToList();
                            }
                            if (fISCHECKKFDATE)
                            {
                                // Dates are matched as strings, so both sides must render in the
                                // same format to be equal.
                                sourceInfo = sourceInfo.Where(p => Convert.ToString(p.FKFDATE) == g1.Key.FKFDATE).ToList();
                                if (sourceInfo == null || sourceInfo.Count == 0)
                                {
                                    ret.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{g1.Key.FITEMNUMBER}】，保质日期【{g1.Key.FKFDATE}】信息未找到!";
                                    return ret;
                                }
                                groupBarcodeList = groupBarcodeList.Where(p => Convert.ToString(p.FKFDATE) == g1.Key.FKFDATE).ToList();
                            }
                            // Only with quantity control on: if the remaining lines total 8 and
                            // the scanned base quantity totals 10, the group is rejected.
                            if (fISCONTROLQTY && sourceInfo.Sum(s => s.FBASEREMINANQTY) < groupBarcodeList.Sum(m => m.FBASEQTY))
                            {
                                ret.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{g1.Key.FITEMNUMBER}】，扫描数量【{groupBarcodeList.Sum(m=>m.FBASEQTY)}】大于可领数量【{sourceInfo.Sum(s=>s.FBASEREMINANQTY)}】!";
                                return ret;
                            }

                            // The extra slices are kept apart so that groupBarcodeList can be
                            // walked without being changed during the loop.
                            List<BarCodeMsg<BD_BARCODERS2>> tempQtyChildList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            // Each code's base quantity is spread across the source lines.
                            // FBASEREMINANQTY on the shared source objects is reduced as it goes,
                            // so the next code starts where this one stopped. For example,
                            // remaining 4, 3 and 5 with a code of 10 gives slices 4, 3 and 3, and
                            // leaves 0, 0 and 2.
                            foreach (var m in groupBarcodeList)
                            {
                                // baseqty holds what is still to be placed for this code. It goes
                                // down with each slice until it reaches zero.
                                decimal baseqty = m.FBASEQTY;
                                bool first = true;
                                int i = 0;
                                // The loop ends when the code is fully placed or when no source
                                // lines remain.
                                while (i < sourceInfo.Count && baseqty > 0)
                                {
                                    decimal totalQty = sourceInfo[i].FBASEREMINANQTY;
                                    // Lines already used up are skipped only when quantity control
                                    // is on.
                                    if (totalQty <= 0 && fISCONTROLQTY)
                                    {
                                        i++;
                                        continue;
                                    }
                                    //如果的源剩余数量大于等于条码数量
                                    if (totalQty >= baseqty)
                                    {
                                        // Lowering the shared remaining quantity is what lets the
                                        // next code in groupBarcodeList start on the same line
                                        // with what is left.
                                        sourceInfo[i].FBASEREMINANQTY = totalQty - baseqty;
                                        // The first slice stays on the scanned code itself, and
                                        // later slices become extra lines in tempQtyChildList.
                                        if (first)
                                        {
                                            first = false;
                                            // Here the slice is the whole outstanding amount, so
                                            // the first slice may equal the scanned quantity when
                                            // a single line covers it.
                                            m.FBASEQTY = baseqty;
                                            // FQTY is recalculated from the base quantity for each
                                            // slice, so the slices' unit quantities come from
                                            // GetQty2, not from the scanned FQTY.
                                            m.FQTY = _pickMtrlRepository.GetQty2(m.FMATERIALID, m.FBASEUNITID, m.FUNITID, baseqty);
                                            // These fields are what the entry grouping and the
                                            // PPBOM update key on later, so a slice is tied to one
                                            // source line and one PPBOM detail.
                                            m.FSRCID = sourceInfo[i].FSRCID;
                                            m.FSRCENTRYID = sourceInfo[i].FSRCENTRYID;
                                            m.FSRCDETAILID = sourceInfo[i].FSRCDETAILID;
                                            m.FSRCBILLNO = sourceInfo[i].FSRCBILLNO;
                                            m.FSRCINFO.FMOID = sourceInfo[i].FMOID;
                                            m.FSRCINFO.FMOENTRYID = sourceInfo[i].FMOENTRYID;
                                            m.FSRCINFO.FMOBILLNO = sourceInfo[i].FMOBILLNO;
                                            m.FSRCINFO.FMODETAILID = sourceInfo[i].FMODETIALID;
                                            m.FSRCINFO.FPPBOMID = sourceInfo[i].FPPBOMID;
                                            m.FSRCINFO.FPPBOMBILLNO = sourceInfo[i].FPPBOMBILLNO;
                                            m.FSRCINFO.FPPBOMENTRYID = sourceInfo[i].FPPBOMENTRYID;
                                            m.FSRCINFO.FPPBOMDETAILID = sourceInfo[i].FPPBOMDETAILID;
                                            // The department is taken from the source line, so it
                                            // can differ from the department the code was grouped
                                            // under.
                                            m.FDEPTID = sourceInfo[i].FDEPTID;
                                        }
                                        else
                                        {
                                            // The copy starts from m, which already holds the
                                            // first slice's values. Every source field is then set
                                            // again for this line.
                                            var temp = m.CreateDeepCopy();
                                            temp.FBASEQTY = baseqty;
                                            temp.FQTY = _pickMtrlRepository.GetQty2(m.FMATERIALID, m.FBASEUNITID, m.FUNITID, baseqty);
                                            temp.FSRCID = sourceInfo[i].FSRCID;
                                            temp.FSRCENTRYID = sourceInfo[i].FSRCENTRYID;
                                            temp.FSRCDETAILID = sourceInfo[i].FSRCDETAILID;
                                            temp.FSRCBILLNO = sourceInfo[i].FSRCBILLNO;
                                            temp.FSRCINFO.FMOID = sourceInfo[i].FMOID;
                                            temp.FSRCINFO.FMOENTRYID = sourceInfo[i].FMOENTRYID;
                                            temp.FSRCINFO.FMOBILLNO = sourceInfo[i].FMOBILLNO;
                                            temp.FSRCINFO.FMODETAILID = sourceInfo[i].FMODETIALID;
                                            temp.FSRCINFO.FPPBOMID = sourceInfo[i].FPPBOMID;
                                            temp.FSRCINFO.FPPBOMBILLNO = sourceInfo[i].FPPBOMBILLNO;
                                            temp.FSRCINFO.FPPBOMENTRYID = sourceInfo[i].FPPBOMENTRYID;
                                            temp.FSRCINFO.FPPBOMDETAILID = sourceInfo[i].FPPBOMDETAILID;
                                            temp.FDEPTID = sourceInfo[i].FDEPTID;
                                            // This slice is added to the same source group head as
                                            // m, but in tempQtyChildList.
                                            tempQtyChildList.Add(temp);
                                        }
                                        // The code is fully placed, which ends the while loop for
                                        // this code.
                                        baseqty = 0;
                                    }
                                    //如果的源剩余数量小于等于条码数量
                                    else
                                    {
                                        // This line is now used up, and the next code continues
                                        // with the following line.
                                        sourceInfo[i].FBASEREMINANQTY = 0;
                                        //对于超派（FISCONTROLQTY=0）,最后一行分录后面可以接着领多余数量
                                        if (i == sourceInfo.Count - 1)
                                        {
                                            // On the last line the whole rest goes here, even
                                            // beyond what remains. With remaining 4 and 3 and a
                                            // code of 10, the slices are 4 and 6.
                                            if (first)
                                            {
                                                first = false;
                                                // baseqty here is the full outstanding amount, which
                                                // can be more than this line had left.
                                                m.FBASEQTY = baseqty;
                                                m.FQTY = _pickMtrlRepository.GetQty2(m.FMATERIALID, m.FBASEUNITID, m.FUNITID, baseqty);
                                                m.FSRCID = sourceInfo[i].FSRCID;
                                                m.FSRCENTRYID = sourceInfo[i].FSRCENTRYID;
                                                m.FSRCDETAILID = sourceInfo[i].FSRCDETAILID;
                                                m.FSRCBILLNO = sourceInfo[i].FSRCBILLNO;
                                                m.FSRCINFO.FMOID = sourceInfo[i].FMOID;
                                                m.FSRCINFO.FMOENTRYID = sourceInfo[i].FMOENTRYID;
                                                m.FSRCINFO.FMOBILLNO = sourceInfo[i].FMOBILLNO;
                                                m.FSRCINFO.FMODETAILID = sourceInfo[i].FMODETIALID;
                                                m.FSRCINFO.FPPBOMID = sourceInfo[i].FPPBOMID;
                                                m.FSRCINFO.FPPBOMBILLNO = sourceInfo[i].FPPBOMBILLNO;
                                                m.FSRCINFO.FPPBOMENTRYID = sourceInfo[i].FPPBOMENTRYID;
                                                m.FSRCINFO.FPPBOMDETAILID = sourceInfo[i].FPPBOMDETAILID;
                                                m.FDEPTID = sourceInfo[i].FDEPTID;
                                            }
                                            else
                                            {
                                                // A copy made on the last line carries the full
                                                // outstanding amount, as the example above shows.
                                                var temp = m.CreateDeepCopy();
                                                temp.FBASEQTY = baseqty;
                                                temp.FQTY = _pickMtrlRepository.GetQty2(m.FMATERIALID, m.FBASEUNITID, m.FUNITID, baseqty);
                                                temp.FSRCID = sourceInfo[i].FSRCID;
                                                temp.FSRCENTRYID = sourceInfo[i].FSRCENTRYID;
                                                temp.FSRCDETAILID = sourceInfo[i].FSRCDETAILID;
                                                temp.FSRCBILLNO = sourceInfo[i].FSRCBILLNO;
                                                temp.FSRCINFO.FMOID = sourceInfo[i].FMOID;
                                                temp.FSRCINFO.FMOENTRYID = sourceInfo[i].FMOENTRYID;
                                                temp.FSRCINFO.FMOBILLNO = sourceInfo[i].FMOBILLNO;
                                                temp.FSRCINFO.FMODETAILID = sourceInfo[i].FMODETIALID;
                                                temp.FSRCINFO.FPPBOMID = sourceInfo[i].FPPBOMID;
                                                temp.FSRCINFO.FPPBOMBILLNO = sourceInfo[i].FPPBOMBILLNO;
                                                temp.FSRCINFO.FPPBOMENTRYID = sourceInfo[i].FPPBOMENTRYID;
                                                temp.FSRCINFO.FPPBOMDETAILID = sourceInfo[i].FPPBOMDETAILID;
                                                temp.FDEPTID = sourceInfo[i].FDEPTID;
                                                tempQtyChildList.Add(temp);
                                            }
                                            // Setting this to zero ends the while loop, since i
                                            // also reaches the line count.
                                            baseqty = 0;
                                        }
                                        else
                                        {
                                            if (first)
                                            {
                                                first = false;
                                                // A middle line takes only what it has left, and the
                                                // rest carries on to the next line.
                                                m.FBASEQTY = totalQty;
                                                m.FQTY = _pickMtrlRepository.GetQty2(m.FMATERIALID, m.FBASEUNITID, m.FUNITID, totalQty);
                                                m.FSRCID = sourceInfo[i].FSRCID;
                                                m.FSRCENTRYID = sourceInfo[i].FSRCENTRYID;
                                                m.FSRCDETAILID = sourceInfo[i].FSRCDETAILID;
                                                m.FSRCBILLNO = sourceInfo[i].FSRCBILLNO;
                                                m.FSRCINFO.FMOID = sourceInfo[i].FMOID;
                                                m.FSRCINFO.FMOENTRYID = sourceInfo[i].FMOENTRYID;
                                                m.FSRCINFO.FMOBILLNO = sourceInfo[i].FMOBILLNO;
                                                m.FSRCINFO.FMODETAILID = sourceInfo[i].FMODETIALID;
                                                m.FSRCINFO.FPPBOMID = sourceInfo[i].FPPBOMID;
                                                m.FSRCINFO.FPPBOMBILLNO = sourceInfo[i].FPPBOMBILLNO;
                                                m.FSRCINFO.FPPBOMENTRYID = sourceInfo[i].FPPBOMENTRYID;
                                                m.FSRCINFO.FPPBOMDETAILID = sourceInfo[i].FPPBOMDETAILID;
                                                m.FDEPTID = sourceInfo[i].FDEPTID;
                                            }
                                            else
                                            {
                                                // This is a middle slice after the first. It takes
                                                // the line's full remainder as its quantity.
                                                var temp = m.CreateDeepCopy();
                                                temp.FBASEQTY = totalQty;
                                                temp.FQTY = _pickMtrlRepository.GetQty2(m.FMATERIALID, m.FBASEUNITID, m.FUNITID, totalQty);
                                                temp.FSRCID = sourceInfo[i].FSRCID;
                                                temp.FSRCENTRYID = sourceInfo[i].FSRCENTRYID;
                                                temp.FSRCDETAILID = sourceInfo[i].FSRCDETAILID;
                                                temp.FSRCBILLNO = sourceInfo[i].FSRCBILLNO;
                                                temp.FSRCINFO.FMOID = sourceInfo[i].FMOID;
                                                temp.FSRCINFO.FMOENTRYID = sourceInfo[i].FMOENTRYID;
                                                temp.FSRCINFO.FMOBILLNO = sourceInfo[i].FMOBILLNO;
                                                temp.FSRCINFO.FMODETAILID = sourceInfo[i].FMODETIALID;
                                                temp.FSRCINFO.FPPBOMID = sourceInfo[i].FPPBOMID;
                                                temp.FSRCINFO.FPPBOMBILLNO = sourceInfo[i].FPPBOMBILLNO;
                                                temp.FSRCINFO.FPPBOMENTRYID = sourceInfo[i].FPPBOMENTRYID;
                                                temp.FSRCINFO.FPPBOMDETAILID = sourceInfo[i].FPPBOMDETAILID;
                                                temp.FDEPTID = sourceInfo[i].FDEPTID;
                                                tempQtyChildList.Add(temp);
                                            }
                                            // The leftover moves to the next line as i advances.
                                            baseqty = baseqty - totalQty;
                                        }
                                    }
                                    // i advances after every branch, so each source line is
                                    // visited at most once per code.
                                    i++;
                                }
                            }
                            // Split-off slices are listed before the codes that kept their first
                            // slice.
                            sourceBarcodeList.AddRange(tempQtyChildList);
                            // The codes that kept their first slice follow the split slices. Both
                            // lists end up as entries of the same head.
                            sourceBarcodeList.AddRange(groupBarcodeList);
                        }
                        // The head's department comes from the first source line, not from the
                        // group key.
                        string sourceHeadInterID = TypeExtend.ToStringEx(Guid.NewGuid());
                        // The same GUID serves as the dictionary key, the FINTERID of the header
                        // insert and the FINTERID written on every entry row.
                        headList.Add(sourceHeadInterID, new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = sourceHeadInterID,
                            FTYPEID = 2,
                            FDEPTID = sourceInfoList[0].FDEPTID,
                            FTRANTYPE = billType,
                            FSRCFORMID = haveSourceGroup.Key.FSRCFORMID,
                            FSRCBILLNO = haveSourceGroup.Key.FSRCBILLNO,
                            FISSYNTOERP = item.FCANSYNERP,
                            FCOMPANYID = orgID,
                            FISNOWSYNERP = item.FCHECKERPSTOCK,
                        });
                        // If the checked attributes filtered out every code, the head is still
                        // added, with only the slices that were allocated.
                        entryList.Add(sourceHeadInterID, sourceBarcodeList);
                    }
                    #endregion
                    // Every statement is collected here and executed together later; nothing runs
                    // before that.
                    List<string> exeSqlStrList = new List<string>();

                    // Stock deduction SQL is built from the pre-allocation snapshot. Any message
                    // returned stops the submission before anything executes.
                    var inventoryMessage = _pickMtrlRepository.GetUpdateInventoryQtySqlStr(request.orgID, inventoryBarcodeList, false, ref exeSqlStrList);
                    if (!inventoryMessage.IsNullOrWhiteSpace())
                    {
                        ret.Message = inventoryMessage;
                        return ret;
                    }
                    // The counter is reset for each head below, so entry numbers are unique only
                    // within a bill.
                    int entryID = 1;
                    string sqlStr = string.Empty;
                    // Keyed by barcode, so a code that appears in several slices or several bills
                    // is listed once. The first slice seen sets its stock, location and status.
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();
                    // Each head writes its lines, its picked-quantity updates and then its own
                    // header row.
                    foreach (var head in headList)
                    {
                        // A matching key always exists, because each head was added together with
                        // its list.
                        var entry = entryList.First(p => p.Key == head.Key);

                        //分录赋值
                        if (entry.Value != null)
                        {
                            // Slices with identical attributes and source links are merged into
                            // one entry row with summed quantities. For example, two codes of 5
                            // and 3 for the same source line, lot and stock become one row of 8.
                            var entryGroups = entry.Value.GroupBy(o => new
                            {
                                o.FUSEFULDATE,
                                o.FSTOCKSTATUSID,
                                o.FKEEPERTYPEID,
                                o.FKEEPERID,
                                o.FOWNERTYPEID,
                                o.FOWNERID,
                                o.FDEPTID,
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
                                o.FSRCINFO.FPPBOMBILLNO,
                                o.FSRCINFO.FPPBOMENTRYID,
                                o.FSRCINFO.FPPBOMDETAILID,
                                o.FSRCINFO.FMOID,
                                o.FSRCINFO.FMOBILLNO,
                                o.FSRCINFO.FMOENTRYID,
                                o.FSRCINFO.FMODETAILID,
                                o.FBOMID
                            });
                            // Entry numbers restart at 1 for every head.
                            entryID = 1;
                            // Each merged group becomes one row with a fresh FDETAILID and a fresh
                            // UID.
                            foreach (var data in entryGroups)
                            {
                                string materialDetailId = Guid.NewGuid().ToString();
                                // The applied and actual quantities come from summed FQTY, which
                                // for sourced slices is the GetQty2 result and not the scanned
                                // FQTY.
                                decimal actualQty = data.Sum(o => o.FQTY);
                                decimal actualBaseQty = data.Sum(o => o.FBASEQTY);
                                decimal actualSlaveQty = data.Sum(o => o.FSECUNITQTY);

                                // In this column order, the model's MO and PPBOM entry ids fill
                                // the ENTRYSEQ columns, and their detail ids fill the ENTRYID
                                // columns. FWORKSHOPID receives the department.
                                sqlStr = @"INSERT INTO T_PRD_PICKMTRLENTRY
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
                                       FAPPQTY,
                                       FBASEUNITQTY,
                                       FSUPPLYID,
                                       FSECUNITID,
                                       FSECUNITQTY,
                                       FKEEPERID,
                                       FKEEPERTYPEID,
                                       FOWNERID,
                                       FOWNERTYPEID,
                                       FBOMID,
                                       FSTOCKSTATUSID";
                                // The two date columns are added only when FKFDATE parses as a
                                // date. The matching check further down must agree with this one,
                                // or the column list and the value list differ in length.
                                if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                                {
                                    // FUSEFULDATE is written only when FKFDATE is a date. A valid
                                    // FUSEFULDATE alone is not written.
                                    sqlStr += ",FKFDATE,FUSEFULDATE";
                                }
                                // Placeholders 7, 11, 15, 25, 26, 27 and 30 are unquoted numbers,
                                // and all the others are quoted text. Actual and applied
                                // quantities both take the summed FQTY.
                                sqlStr += string.Format(@")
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
                                        {27},
                                       '{28}',
                                       '{29}',
                                        {30},
                                       '{31}',
                                       '{32}',
                                       '{33}',
                                       '{34}',
                                       '{35}',
                                       '{36}'", EscapeSqlArgs(
                                    TypeExtend.ToStringEx(Guid.NewGuid()),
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
                                    data.Key.FPPBOMENTRYID,
                                    data.Key.FPPBOMDETAILID,
                                    data.Key.FMATERIALID,
                                    data.Key.FLOT,
                                    data.Key.FAUXPROPID,
                                    data.Key.FDEPTID,
                                    data.Key.FSTOCKID,
                                    data.Key.FSTOCKLOCID,
                                    data.Key.FUNITID,
                                    data.Key.FBASEUNITID,
                                    actualQty,
                                    actualQty,
                                    actualBaseQty,
                                    data.Key.FSUPPLYID,
                                    data.Key.FSECUNITID,
                                    actualSlaveQty,
                                    data.Key.FKEEPERID,
                                    data.Key.FKEEPERTYPEID,
                                    data.Key.FOWNERID,
                                    data.Key.FOWNERTYPEID,
                                    data.Key.FBOMID,
                                    data.Key.FSTOCKSTATUSID));

                                // This is the same test as the one for the column list, so the
                                // extra values are added only when their columns are.
                                if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                                {
                                    sqlStr += $",'{EscapeSqlText(data.Key.FKFDATE)}','{EscapeSqlText(data.Key.FUSEFULDATE)}'";
                                }
                                // This parenthesis closes the VALUES list that string.Format left
                                // open, after the optional date values.
                                sqlStr += ")";

                                exeSqlStrList.Add(sqlStr);
                            }
                            // The loop runs over the unmerged slices, but the dictionary check
                            // means each code is listed only once.
                            entry.Value.ForEach(o =>
                            {
                                if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                    updateBarcodeList.Add(o.FBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                                // For a box-flagged line, the containing box code is also marked,
                                // using the values of the first line that names it.
                                if (o.FISBOX == 1 && !updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                    updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = true, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                            });

                            #region 源单分录数量修改
                            //所有相同FSRCFORMID的单据才要进行修改
                            var commonList = from u in entry.Value
                                             where u.FSRCFORMID != "null" && !u.FSRCFORMID.IsNullOrEmpty()
                                             group u by new { u.FSRCFORMID, u.FSRCINFO.FPPBOMDETAILID };
                            // The loop variable item here is the update group and shadows nothing
                            // from the source loop, because that loop has already ended.
                            foreach (var item in commonList)
                            {
                                // Picked quantity is summed from FQTY, and picked base quantity
                                // from FBASEQTY.
                                decimal pickedQty = item.Sum(m => m.FQTY);
                                decimal pickedBaseQty = item.Sum(m => m.FBASEQTY);

                                // Only these two source forms change T_PRD_PPBOMENTRY. Other forms
                                // get entry rows but no picked-quantity update.
                                switch (item.Key.FSRCFORMID)
                                {
                                    case "PRD_MO":
                                    case "SFC_DISPATCHEDINFO":
                                        // Picked quantities go up and unpicked quantities go down
                                        // by the same amounts. FQTY drives the unit columns and
                                        // FBASEQTY drives the base columns.
                                        exeSqlStrList.Add(string.Format(@"UPDATE T_PRD_PPBOMENTRY
                                                SET FPICKEDQTY=FPICKEDQTY+{0},
                                                    FPICKEDBASEQTY=FPICKEDBASEQTY+{1},
                                                    FNOPICKEDQTY=FNOPICKEDQTY-{2},
                                                    FNOPICKEDBASEQTY=FNOPICKEDBASEQTY-{3}
                                                WHERE FDETAILID='{4}';", EscapeSqlArgs(pickedQty, pickedBaseQty, pickedQty, pickedBaseQty, item.Key.FPPBOMDETAILID)));
                                        break;
                                }
                            }
                            #endregion
                        }

                        // Without a request date, the bill is dated at the current server time.
                        head.Value.FDATE = request.FDate.IsNullOrEmpty() ? DateTime.Now : Convert.ToDateTime(request.FDate);
                        // The bill number is generated here per head, before its header insert is
                        // built.
                        head.Value.FBILLNO = await _pickMtrlRepository.CreateBillNo(CheckBill.NewDataRow(head.Value), 1);

                        // The left join returns no employee id when the login user is not linked
                        // to an employee record.
                        var pickerID = db.Database.SqlQueryString(@"SELECT T02.FINTERID
                                                                        FROM SYS_LOGINUSER T01
                                                                        LEFT JOIN T_HR_EMPINFO T02 ON T01.PATYPE=1 AND T01.PA_ID=T02.FNUMBER
                                                                        WHERE T01.USER_ID='" + EscapeSqlText(LoginInfo.UserID) + "'");

                        #region T_PRD_PICKMTRL
                        // The company id fills both FPRDORGID and FCOMPANYID. The stocker comes
                        // from the "WHY" operator entry, or is empty when that entry is absent.
                        sqlStr = string.Format(@"INSERT INTO T_PRD_PICKMTRL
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
                               FPICKERID,
                               FSTOCKERID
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
                               '{13}',
                               '{14}'
                           )", EscapeSqlArgs(TypeExtend.ToStringEx(Guid.NewGuid()), head.Key, head.Value.FBILLTYPEID, head.Value.FBILLNO, head.Value.FDATE, head.Value.FSRCFORMID, head.Value.FSRCBILLNO, head.Value.FDEPTID, head.Value.FCOMPANYID, head.Value.FCOMPANYID, 40, LoginInfo.UserID, LoginInfo.UserID, pickerID, LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : ""));

                        // The header row follows its own entry rows and PPBOM updates in the
                        // batch.
                        exeSqlStrList.Add(sqlStr);
                        #endregion
                    }

                    // The status statements are added after every bill, so they run last in the
                    // transaction.
                    exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(billType, updateBarcodeList));

                    #region WMS生单即刻同步ERP逻辑
                    // The head GUIDs, not the bill numbers, are collected for the ERP push.
                    List<string> needNowSyn = new List<string>();
                    //先修改WMS单据头表同时要进行(K3在SubmitToERP中进行调整状态)的操作
                    headList.Where(o => o.Value.FISSYNTOERP == true).ToList().ForEach(o => needNowSyn.Add(o.Key));
                    #endregion
                    
                    //执行事务，进行登记
                    var rows = await _pickMtrlRepository.ExecuteTransactionAsync(exeSqlStrList);

                    // Zero affected rows is reported as a failure even though the transaction
                    // completed.
                    if (rows == 0)
                    {
                        // Data stays empty here. Only the message reports this case.
                        ret.Status = RetStatus.Failure;
                        ret.Message = "事务执行成功但是没有行被影响！";
                        return ret;
                    }

                    // A failed ERP push still returns Status 1, because the WMS bills are already
                    // committed. The message lists every bill number created.
                    if (needNowSyn.Count > 0)
                    {
                        // The push receives the request's TranType, not the issue bill key used
                        // elsewhere, together with the keys of the heads that allow syncing.
                        var resSyn = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        if (resSyn == null || !resSyn.ExecuteResult)
                        {
                            ret.Status = RetStatus.Success;
                            // This message joins bill numbers with semicolons, while the plain
                            // success message joins them with commas.
                            ret.Data.Add("data", $"WMS单号【{string.Join(";", headList.Select(o => o.Value.FBILLNO).ToList())}】生产领料成功,同步ERP失败：{resSyn?.Message}");
                            return ret;
                        }
                    }

                    // This is reached when no head needed an immediate push or when the push
                    // succeeded.
                    ret.Status = RetStatus.Success;
                    ret.Data.Add("data", $"单号【{string.Join(",", headList.Select(o => o.Value.FBILLNO).ToList())}】生产领料成功！");
                    return ret;
                }
                catch (Exception ex)
                {
                    // Data stays an empty dictionary, and the message prefixes the exception text
                    // with a fixed label.
                    ret.Status = RetStatus.Failure;
                    ret.Message = "生产领料异常," + ex.Message;
                    return ret;
                }
            }
        }

        /// <summary>
        /// Only string arguments are quoted. Numbers and dates pass through unchanged and are
        /// formatted by string.Format.
        /// </summary>
        private static object[] EscapeSqlArgs(params object[] args)
        {
            // Each single quote is doubled in string arguments, and everything else is returned as
            // the same object in the same position, so the result lines up with the placeholder
            // numbers.
            return args.Select(a => a is string text ? text.Replace("'", "''") : a).ToArray();
        }
    }
}
