/*
 * Submits a simple production material return. It checks each scanned barcode and replaces box
 * codes with the barcodes inside them. It then groups the resulting barcodes into return bills,
 * one per department when there is no source document and one per source document, bill number and
 * department otherwise. For source-backed groups, each barcode's base quantity is split across the
 * source lines by their remaining returnable quantity. Inventory, entry, header and barcode-status
 * SQL is collected in order in SubmitContext and passed to one ExecuteTransactionAsync call, after
 * which bills flagged for ERP are sent with SubmitToERP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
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
    [MapTo(typeof(ISimpleProductionService), ServiceLifetime.Transient)]
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        /// <summary>
        /// Mutable state shared across the validation, grouping, SQL-building and sync phases of
        /// one SubmitAsync call. exeSqlStrList keeps every statement in the order it must run:
        /// inventory statements first, then each bill's entries followed by its header, then the
        /// barcode status updates.
        /// </summary>
        private sealed class SubmitContext
        {
            public string billType;
            /// <summary>
            /// Entry number within one bill: reset to 1 for each header and post-incremented inside
            /// the SQL text, so a bill's first entry row gets 1, the next 2, and so on, box-content
            /// rows included.
            /// </summary>
            public int entryID;
            public string sqlStr;
            public List<string> exeSqlStrList;
            /// <summary>
            /// Keyed by barcode text, so each barcode gets a single status row; the first bill that
            /// lists a barcode decides its stock, location and status values.
            /// </summary>
            public Dictionary<string, TBarStatus> updateBarcodeList;
            /// <summary>
            /// FINTERID values of the headers whose flow configuration allows ERP sync; filled just
            /// before the transaction runs.
            /// </summary>
            public List<string> needNowSyn;
        }

        /// <summary>
        /// Turns any value into text for a single-quoted SQL literal: a null result becomes empty
        /// text and each single quote is doubled, so ab'c is written as ab''c. Every text value
        /// placed between quotes in the INSERT statements goes through here.
        /// </summary>
        private static string QuoteText(object value)
        {
            return (Convert.ToString(value) ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// 简单生产提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<RetMessage> SubmitAsync(AddWMSBillRequest request)
        {
            // Reused for the text returned by the CheckBill and inventory helpers, where empty
            // text means the check passed.
            var msg = "";
            // Starts as the request's billTypeID and is overwritten by GetBillType through ref for
            // every group, so each header takes the value set for its own group just before the
            // header is created.
            var billType = request.billTypeID;

            // Status 0 marks failure and is the default, so error paths only set Message and
            // return; Status 1 is set only on the success paths. Data is created here because
            // those paths add the "data" entry; the early returns further down build RetMessage
            // objects without Data.
            var ret = new RetMessage
            {
                Status = 0,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };

            // Any exception, including a FDate that Convert.ToDateTime cannot parse or a failing
            // statement, ends in the catch with Status 0.
            try
            {
                var frm = new SubmitContext();

                //新建APPServerContext
                using APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

                #region 基础信息检查


                // An empty or missing barcode list fails before any database query runs.
                if (request.barcodeList == null || request.barcodeList.Count <= 0)
                {
                    return new RetMessage { Status = 0, Message = "提交信息为空" };
                }

                // Transaction type used for the flow lookup, the barcode status check and the
                // barcode status update; tarBillType below holds the same value for the
                // source-bill query and the header's FTRANTYPE.
                frm.billType = "SP_RETURNMTRL";
                List<BarCodeMsg<BD_BARCODERS2>> list = new List<BarCodeMsg<BD_BARCODERS2>>();//全部条码
                // Leaf barcodes only: a box is replaced by the barcodes in its FBOXINFO. Grouping,
                // splitting and inventory all work from this list, never from box codes.
                List<BarCodeMsg<BD_BARCODERS2>> noBoxList = new List<BarCodeMsg<BD_BARCODERS2>>();//包含箱内的所有需要扣减的条码
                // Second context, used for barcode checks, inventory calculation, bill numbers and
                // the final transaction; dbContext above is only used for the source-bill query.
                await using APPServerContext dbContextQuery = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
                #endregion

                string orgID = request.orgID;
                string tarBillType = "SP_RETURNMTRL";
                // Flow configuration rows for this organisation and transaction type. Rows with a
                // blank FBILLTYPEID serve barcodes without a source document; other rows are
                // matched to a source form by FBILLTYPEID.
                var selBillList = await _selBillRepository.QuerySelBill(request.orgID, frm.billType);
                if (!(selBillList != null && selBillList.Count > 0))
                {
                    return new RetMessage { Status = 0, Message = "简单生产退料对应的出入库流程信息未找到" };
                }
                //条码信息检查
                foreach (var item in request.barcodeList)
                {
                    // This validation pass runs over every barcode before anything is grouped, so
                    // a single bad barcode rejects the whole submission. Exactly one stored record
                    // is required for each barcode.
                    var barcodeMsgList = await _simpleProductionRepository.GetBarcodeCheckInfoAsync(dbContextQuery, item.FBARCODE);
                    if (barcodeMsgList.Count == 0)
                    {
                        ret.Message = "条码【" + item.FBARCODE + "】信息未找到!";
                        return ret;
                    }
                    if (barcodeMsgList.Count > 1)
                    {
                        ret.Message = "条码【" + item.FBARCODE + "】信息存在多条记录!";
                        return ret;
                    }
                    var barcodeMsg = barcodeMsgList.FirstOrDefault();
                    if (barcodeMsg.FDELETED.ToBoolean())
                    {
                        ret.Message = "条码【" + item.FBARCODE + "】已禁用!";
                        return ret;
                    }
                    // Only barcode types below 3 get the in-box and stock-status checks; types 3
                    // and above pass after the disabled check.
                    if (barcodeMsg.FBARTYPE.ToInt() < 3)
                    {
                        if (barcodeMsg.FINBOX.ToBoolean())
                        {
                            ret.Message = "条码【" + item.FBARCODE + "】不符规则，原因:已入箱!";
                            return ret;
                        }
                        // Returns non-empty text when the barcode's stock status does not allow
                        // this transaction type.
                        msg = CheckBill.CheckBarCodeStatus(frm.billType, barcodeMsg.FSTOCKSTATUS.ToInt(), item.FBARCODE);
                        if (!string.IsNullOrEmpty(msg))
                        {
                            ret.Message = msg;
                            return ret;
                        }
                    }
                }
                // Second pass over the request's own items, so quantities, locations and source
                // fields come from the submitted data rather than the records just queried.
                // barCodeMsg is the same object as item, so the edits below change the request
                // objects.
                foreach (var item in request.barcodeList)
                {
                    BarCodeMsg<BD_BARCODERS2> barCodeMsg = item;
                    list.Add(barCodeMsg);
                    // Guarantees a non-null FSRCINFO, which the field copy below carries into
                    // noBoxCopyList.
                    barCodeMsg.FSRCINFO ??= new BD_BARCODERS2();
                    // A box with FISBOX 1 contributes only its inner barcodes to noBoxList, and an
                    // empty box aborts the submission; a non-box barcode goes in as it is.
                    if (barCodeMsg.FISBOX == 1)
                    {
                        if (barCodeMsg.FBOXINFO == null || barCodeMsg.FBOXINFO.Count == 0)
                        {
                            ret.Status = 0;
                            ret.Message = "箱码【" + barCodeMsg.FBARCODE + "】内条码信息不存在！";
                            return ret;
                        }
                        //先更新明细中箱号信息
                        barCodeMsg.FBOXINFO.ForEach(check =>
                        {
                            check.FSRCINFO ??= new BD_BARCODERS2();
                        });
                        noBoxList.AddRange(barCodeMsg.FBOXINFO);
                    }
                    else
                    {
                        noBoxList.Add(barCodeMsg);
                    }
                }


                //按源单单据对库存数据进行分组
                Dictionary<string, HEAD> head = new Dictionary<string, HEAD>();
                Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> bill_list = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                // Barcodes without a source form are grouped by department. The key still contains
                // FSRCFORMID, so null, empty and whitespace values fall into separate groups: one
                // department with null on some barcodes and empty text on others gives two bills.
                var noSourceGroups = noBoxList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(b => new
                {
                    FSRCFORMID = b.FSRCFORMID,
                    FDEPTID = b.FDEPTID
                }).ToList();
                foreach (var noSourceGroup in noSourceGroups)
                {
                    // Every no-source group uses the same configuration row, the first one with a
                    // blank FBILLTYPEID.
                    var _selBill = selBillList.FirstOrDefault(o => o.FBILLTYPEID.IsNullOrWhiteSpace());
                    if (_selBill == null)
                    {
                        ret.Message = "简单生产退料：无源单出入库流程单据信息未找到!";
                        return ret;
                    }
                    // With empty form and source bill type, GetBillType sets billType through ref;
                    // any text it returns is an error message that stops the submission.
                    ret.Message = _simpleProductionRepository.GetBillType(string.Empty, string.Empty, selBillList, ref billType);
                    if (!string.IsNullOrEmpty(ret.Message))
                    {
                        return ret;
                    }
                    // The GUID is both the dictionary key and FINTERID, linking the header to its
                    // barcode list in bill_list and to its entry rows.
                    string tempBillId = System.Guid.NewGuid().ToStringEx();
                    // FTYPEID is set to 2 for no-source headers; the source-backed header further
                    // down leaves it at its default.
                    head.Add(tempBillId, new HEAD
                    {
                        FBILLTYPEID = billType,
                        FINTERID = tempBillId,
                        FTYPEID = 2,
                        FDEPTID = noSourceGroup.Key.FDEPTID,
                        FTRANTYPE = frm.billType,
                        FISSYNTOERP = _selBill.FCANSYNERP,
                        FISNOWSYNERP = _selBill.FCHECKERPSTOCK,
                        FCOMPANYID = request.orgID

                    });
                    // No-source bills keep the original noBoxList objects, unsplit and with their
                    // submitted quantities.
                    bill_list.Add(tempBillId, noSourceGroup.ToList());
                }
                // Field-by-field copy of each leaf barcode for inventory calculation and source
                // splitting, so that the quantity edits made while splitting never reach
                // noBoxList. Fields not listed, such as FSUPPLYID, FSRCID and FBOXINFO, keep their
                // defaults in the copies, and FSRCINFO is shared by reference.
                var noBoxCopyList = noBoxList.Select(o => new BarCodeMsg<BD_BARCODERS2>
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
                // Each distinct source form, source bill number and department becomes one return
                // bill.
                var groups = noBoxList.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(b => new
                {
                    FSRCFORMID = b.FSRCFORMID,
                    FSRCBILLNO = b.FSRCBILLNO,
                    FDEPTID = b.FDEPTID
                }).ToList();
                foreach (var sub in groups)
                {
                    //获取当前提交数据的对应单据明细表是否检查控制
                    var _selBill = selBillList.FirstOrDefault(o => o.FBILLTYPEID == sub.Key.FSRCFORMID);
                    if (_selBill == null)
                    {
                        ret.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                        return ret;
                    }
                    //查询源单表头、明细behind表用于控制检查
                    string clause = CheckBill.GetSoureBillData(orgID, tarBillType, _selBill.FSRCFORMID, sub.Key.FSRCBILLNO);
                    if (clause.IsNullOrWhiteSpace())
                    {
                        ret.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                        return ret;
                    }
                    string companyID = string.Empty;
                    // Each row is a source line with its remaining returnable base quantity in
                    // FBASEREMINANQTY; the split loop below lowers these values in memory only.
                    var FSourceBillInfo = dbContext.Database.SqlQuery<SOURCEBILLINFO>(clause);
                    if (!(FSourceBillInfo != null && FSourceBillInfo.Count > 0))
                    {
                        ret.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                        return ret;
                    }

                    // Fails only when every line has nothing left; if some lines still have
                    // quantity, the check passes and used-up lines are handled in the split loop.
                    if (FSourceBillInfo.All(o => o.FBASEREMINANQTY <= 0))
                    {
                        ret.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中可退料数量小于等于零!";
                        return ret;
                    }

                    //单据必须存在
                    if (orgID.IsNullOrEmpty())
                    {
                        // Without an organisation in the request, the company is taken from the
                        // first source line.
                        companyID = FSourceBillInfo[0].FCOMPANYID;
                    } else
                    {
                        companyID = orgID;
                    }

                    //单据类型
                    ret.Message = _simpleProductionRepository.GetBillType(sub.Key.FSRCFORMID, FSourceBillInfo.First().FBILLTYPEID, selBillList, ref billType);
                    if (!string.IsNullOrEmpty(ret.Message))
                    {
                        return ret;
                    }
                    // Deferred query over this source bill's leaf barcodes, filtered by form and
                    // bill number only, with one group for each material, item number, lot,
                    // auxiliary property and date.
                    var ic_lots = from o in noBoxList
                                  where o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO
                                  group o by new
                                  {
                                      FMATERIALID = o.FMATERIALID,
                                      FITEMNUMBER = o.FITEMNUMBER,
                                      FLOT = o.FLOT,
                                      FAUXPROPID = o.FAUXPROPID,
                                      FKFDATE = o.FKFDATE
                                  };
                    var targerGroups = new List<TargetGroup>();
                    foreach (var ic_lot in ic_lots)
                    {
                        targerGroups.Add(new TargetGroup  {
                            FMATERIALID = ic_lot.Key.FMATERIALID,
                            FITEMNUMBER = ic_lot.Key.FITEMNUMBER,
                            FLOT = ic_lot.Key.FLOT,
                            FAUXPROPID = ic_lot.Key.FAUXPROPID,
                            FKFDATE = ic_lot.Key.FKFDATE
                        });
                    }

                    // Fields the configuration does not check are blanked so that the regrouping
                    // below merges them: lots A and B of one material become a single group when
                    // lots are not checked.
                    if (!_selBill.FISCHECKLOT)
                    {
                        targerGroups.ForEach(o => o.FLOT = string.Empty);
                    }
                    if (!_selBill.FISCHECKAUX)
                    {
                        targerGroups.ForEach(o => o.FAUXPROPID = string.Empty);
                    }
                    if (!_selBill.FISCHECKKFDATE)
                    {
                        targerGroups.ForEach(o => o.FKFDATE = string.Empty);
                    }
    
                    var bills = targerGroups.GroupBy(o => new
                    {
                        o.FMATERIALID,
                        o.FITEMNUMBER,
                        o.FLOT,
                        o.FAUXPROPID,
                        o.FKFDATE
                    });
                    // Collects the split barcodes of every material group of this source bill; it
                    // becomes the bill's entry list.
                    List<BarCodeMsg<BD_BARCODERS2>> listTemp = new List<BarCodeMsg<BD_BARCODERS2>>();
                    foreach (var bill in bills)
                    {
                        // Source lines for this material, ordered by FSRCENTRYID, because the
                        // split fills lines in that order.
                        List<SOURCEBILLINFO> sourceBillInfo = FSourceBillInfo.FindAll(o => StringExtensions.EqualsWithTrim(o.FSRCFORMID, sub.Key.FSRCFORMID) && StringExtensions.EqualsWithTrim(o.FSRCBILLNO, sub.Key.FSRCBILLNO) && StringExtensions.EqualsWithTrim(o.FMATERIALID.ToStringEx(), bill.Key.FMATERIALID.ToStringEx())).OrderBy(o => o.FSRCENTRYID).ToList();

                        // Barcodes of this source bill, department and material, deep-copied so
                        // the split leaves noBoxCopyList unchanged with its original quantities
                        // for the inventory calculation that runs after this loop.
                        List<BarCodeMsg<BD_BARCODERS2>> temp = noBoxCopyList.Where(o => StringExtensions.EqualsWithTrim(o.FSRCFORMID, sub.Key.FSRCFORMID) && StringExtensions.EqualsWithTrim(o.FSRCBILLNO, sub.Key.FSRCBILLNO) && StringExtensions.EqualsWithTrim(o.FDEPTID, sub.Key.FDEPTID) && StringExtensions.EqualsWithTrim(o.FMATERIALID.ToStringEx(), bill.Key.FMATERIALID.ToStringEx())).ToList().CreateDeepCopy();
                        // With lot checking, both the source lines and the barcodes are narrowed
                        // to this lot, and a lot missing from the source bill aborts. The
                        // auxiliary property and date checks below follow the same pattern.
                        if (_selBill.FISCHECKLOT)
                        {
                            sourceBillInfo = sourceBillInfo.Where(o => StringExtensions.EqualsWithTrim(o.FLOT,bill.Key.FLOT)).ToList();
                            if (sourceBillInfo == null || sourceBillInfo.Count <= 0)
                            {
                                ret.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                return ret;
                            }
                            temp = temp.Where(o => StringExtensions.EqualsWithTrim(o.FLOT, bill.Key.FLOT)).ToList();
                        }
                        if (_selBill.FISCHECKAUX)
                        {
                            sourceBillInfo = sourceBillInfo.Where(o => StringExtensions.EqualsWithTrim(o.FAUXPROPID, bill.Key.FAUXPROPID)).ToList();
                            if (sourceBillInfo == null || sourceBillInfo.Count <= 0)
                            {
                                ret.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                return ret;
                            }
                            temp = temp.Where(o => StringExtensions.EqualsWithTrim(o.FAUXPROPID, bill.Key.FAUXPROPID)).ToList();
                        }
                        if (_selBill.FISCHECKKFDATE)
                        {
                            sourceBillInfo = sourceBillInfo.Where(o => StringExtensions.EqualsWithTrim(o.FKFDATE, bill.Key.FKFDATE)).ToList();
                            if (sourceBillInfo == null || sourceBillInfo.Count <= 0)
                            {
                                ret.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                return ret;
                            }
                            temp = temp.Where(o => StringExtensions.EqualsWithTrim(o.FKFDATE, bill.Key.FKFDATE)).ToList();
                        }
                        // With quantity control, the scanned base quantity may not exceed what the
                        // matched lines still allow: 12 scanned against 10 remaining fails.
                        if (_selBill.FISCONTROLQTY)
                        {
                            if (temp.Sum(o => o.FBASEQTY) > sourceBillInfo.Sum(o => o.FBASEREMINANQTY))
                            {
                                ret.Message = "简单生产退料：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描基本单位数量【" + temp.Sum(o => o.FBASEQTY).ToString() + "】>可入库基本单位数量【" + sourceBillInfo.Sum(o => o.FBASEREMINANQTY).ToString() + "】!";
                                return ret;
                            }
                        }
                        //按照源单余数拆分条码,拆分逻辑只处理码盘外的最底层条码
                        List<BarCodeMsg<BD_BARCODERS2>> temps = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // Spreads each barcode's base quantity over the source lines in order. The
                        // first portion stays on the barcode object and each further portion
                        // becomes a deep copy. Remaining quantities are lowered in place, so the
                        // next barcode sees only what is left. Example with quantity control on:
                        // lines with 5 and 8 left and a barcode of 7 give the barcode 5 on line
                        // one and a copy with 2 on line two, leaving 6 on line two. A barcode with
                        // no matching line keeps its quantity and unset source ids.
                        foreach (var f in temp)
                        {
                            decimal residue = f.FBASEQTY;//条码数量
                            bool isFirst = true;
                            for (int i = 0; i < sourceBillInfo.Count && residue > 0; i++)
                            {
                                decimal targetResidue = sourceBillInfo[i].FBASEREMINANQTY;

                                // With quantity control on, lines that are already used up are
                                // skipped.
                                if (targetResidue <= 0 && _selBill.FISCONTROLQTY)
                                {
                                    continue;
                                }

                                // This line can take the whole rest of the barcode; it keeps the
                                // difference as its new remaining quantity.
                                if (targetResidue >= residue)
                                {
                                    sourceBillInfo[i].FBASEREMINANQTY = targetResidue - residue;
                                    if (isFirst)
                                    {
                                        isFirst = false;
                                        f.FBASEQTY = residue;
                                        // Converts the base quantity into the barcode's business
                                        // unit for FQTY.
                                        f.FQTY = _simpleProductionRepository.GetQty2(f.FMATERIALID,f.FBASEUNITID, f.FUNITID, residue);
                                        f.FSRCID = sourceBillInfo[i].FSRCID;
                                        f.FSRCENTRYID = sourceBillInfo[i].FSRCENTRYID;
                                        f.FSRCDETAILID = sourceBillInfo[i].FSRCDETAILID;
                                        f.FSRCBILLNO = sourceBillInfo[i].FSRCBILLNO;
                                    }
                                    else
                                    {
                                        // The copy keeps the same FBARCODE, so one barcode can end
                                        // up in several entry rows, each tied to a different
                                        // source line.
                                        BarCodeMsg<BD_BARCODERS2> tempInfo = f.CreateDeepCopy();//复制出新记录
                                        tempInfo.FBASEQTY = residue;
                                        tempInfo.FQTY = _simpleProductionRepository.GetQty2(tempInfo.FMATERIALID, tempInfo.FBASEUNITID, tempInfo.FUNITID, residue);
                                        tempInfo.FSRCID = sourceBillInfo[i].FSRCID;
                                        tempInfo.FSRCENTRYID = sourceBillInfo[i].FSRCENTRYID;
                                        tempInfo.FSRCDETAILID = sourceBillInfo[i].FSRCDETAILID;
                                        tempInfo.FSRCBILLNO = sourceBillInfo[i].FSRCBILLNO;
                                        temps.Add(tempInfo);
                                    }
                                    residue = 0;
                                }
                                else
                                {
                                    // The line cannot take the whole rest, so it is emptied.
                                    sourceBillInfo[i].FBASEREMINANQTY = 0;
                                    // The last line takes whatever is left, even beyond its
                                    // remaining quantity; this matters when quantity control is
                                    // off. With lines of 4 and 3 left and a barcode of 10, the
                                    // barcode gets 4 and a copy gets 6 on the last line.
                                    if (i == sourceBillInfo.Count - 1)
                                    {//最后一条记录不再复制条码，余下条码都以该源单进行下推
                                        if (isFirst)
                                        {
                                            isFirst = false;
                                            f.FBASEQTY = residue;
                                            f.FQTY = _simpleProductionRepository.GetQty2(f.FMATERIALID, f.FBASEUNITID, f.FUNITID, residue);
                                            f.FSRCID = sourceBillInfo[i].FSRCID;
                                            f.FSRCENTRYID = sourceBillInfo[i].FSRCENTRYID;
                                            f.FSRCDETAILID = sourceBillInfo[i].FSRCDETAILID;
                                            f.FSRCBILLNO = sourceBillInfo[i].FSRCBILLNO;
                                        }
                                        else
                                        {
                                            BarCodeMsg<BD_BARCODERS2> tempInfo = f.CreateDeepCopy();//复制出新记录
                                            tempInfo.FBASEQTY = residue;
                                            tempInfo.FQTY = _simpleProductionRepository.GetQty2(tempInfo.FMATERIALID, tempInfo.FBASEUNITID, tempInfo.FUNITID, residue);
                                            tempInfo.FSRCID = sourceBillInfo[i].FSRCID;
                                            tempInfo.FSRCENTRYID = sourceBillInfo[i].FSRCENTRYID;
                                            tempInfo.FSRCDETAILID = sourceBillInfo[i].FSRCDETAILID;
                                            tempInfo.FSRCBILLNO = sourceBillInfo[i].FSRCBILLNO;
                                            temps.Add(tempInfo);
                                        }
                                        residue = 0;//记录全部消化

                                    }
                                    else
                                    {
                                        if (isFirst)
                                        {
                                            isFirst = false;
                                            f.FBASEQTY = targetResidue;
                                            f.FQTY = _simpleProductionRepository.GetQty2(f.FMATERIALID, f.FBASEUNITID, f.FUNITID, targetResidue);
                                            f.FSRCID = sourceBillInfo[i].FSRCID;
                                            f.FSRCENTRYID = sourceBillInfo[i].FSRCENTRYID;
                                            f.FSRCDETAILID = sourceBillInfo[i].FSRCDETAILID;
                                            f.FSRCBILLNO = sourceBillInfo[i].FSRCBILLNO;
                                        }
                                        else
                                        {
                                            BarCodeMsg<BD_BARCODERS2> tempInfo = f.CreateDeepCopy();//复制出新记录
                                            tempInfo.FBASEQTY = targetResidue;
                                            tempInfo.FQTY = _simpleProductionRepository.GetQty2(tempInfo.FMATERIALID, tempInfo.FBASEUNITID, tempInfo.FUNITID, targetResidue);
                                            tempInfo.FSRCID = sourceBillInfo[i].FSRCID;
                                            tempInfo.FSRCENTRYID = sourceBillInfo[i].FSRCENTRYID;
                                            tempInfo.FSRCDETAILID = sourceBillInfo[i].FSRCDETAILID;
                                            tempInfo.FSRCBILLNO = sourceBillInfo[i].FSRCBILLNO;
                                            temps.Add(tempInfo);
                                        }
                                        // Only the part this line absorbed is deducted before
                                        // moving on to the next line.
                                        residue -= targetResidue;
                                    }
                                }
                            }
                        }
                        // Copies are added before the originals, and both belong to the current
                        // source bill.
                        listTemp.AddRange(temps);
                        listTemp.AddRange(temp);

                    }
                    // One header per source group, carrying the company chosen above and the bill
                    // type last set by GetBillType.
                    string tempID = System.Guid.NewGuid().ToString();
                    head.Add(tempID, new HEAD
                    {
                        FBILLTYPEID = billType,
                        FINTERID = tempID,
                        FDEPTID = sub.Key.FDEPTID,
                        FTRANTYPE = tarBillType,
                        FSRCFORMID = sub.Key.FSRCFORMID,
                        FSRCBILLNO = sub.Key.FSRCBILLNO,
                        FISSYNTOERP = _selBill.FCANSYNERP,
                        FISNOWSYNERP = _selBill.FCHECKERPSTOCK,
                        FCOMPANYID = companyID

                    });
                    bill_list.Add(tempID, listTemp);
                }

                //按单据库存移动信息进行库存计算
                frm.exeSqlStrList = new List<string>();
                // Builds the inventory statements from the unsplit copies and adds them through
                // ref, so they come first in the transaction.
                msg = APPWmsCommonFunc.CalculateInventory<BD_BARCODERS2>(dbContextQuery, request.orgID, noBoxCopyList, true, ref frm.exeSqlStrList);
                if (!msg.IsNullOrWhiteSpace())
                {
                    ret.Message = msg;
                    return ret;
                }


                #region 单据更新
                frm.entryID = 1;
                frm.sqlStr = string.Empty;
                frm.updateBarcodeList = new Dictionary<string, TBarStatus>();
                // For each bill, the entry rows are added first and then the header row, all into
                // the same statement list.
                foreach (var bill in head)
                {
                    // First always finds the key because every header was added to bill_list under
                    // the same GUID.
                    var list1 = bill_list.First(o => o.Key == bill.Key).Value;

                    if (list1 != null)
                    {
                        // Barcodes with identical stock, owner, lot, location and source-line
                        // values are merged into one entry row with summed quantities. FBARCODE is
                        // not part of the key, so different barcodes can share a row.
                        var flag = list1.GroupBy(o => new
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
                            o.FSUPPLYID
                        });
                        // Entry numbers restart at 1 for each bill.
                        frm.entryID = 1;

                        foreach (var items in flag)
                        {
                            var data = items;
                            decimal qty = data.Sum(o => o.FQTY);
                            decimal FBASEQTY = data.Sum(o => o.FBASEQTY);
                            decimal FSECUNITQTY = data.Sum(o => o.FSECUNITQTY);
                            var materialDetailId = System.Guid.NewGuid().ToString();
                            // The FKFDATE and FUSEFULDATE columns and their values are added
                            // together and only when the value parses as a date, so the column
                            // list and the value list always stay the same length.
                            frm.sqlStr = @"INSERT INTO T_SP_RETURNMTRLENTRY(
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
" + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "") + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "") + @"         )
VALUES(
      '" + System.Guid.NewGuid().ToString() + @"',
      '" + bill.Key + @"',
      " + frm.entryID++ + @",
      '" + materialDetailId + @"',
      '" + QuoteText(data.Key.FSRCID) + @"',
      '" + QuoteText(data.Key.FSRCFORMID) + @"',
      '" + QuoteText(data.Key.FSRCBILLNO) + @"',
      '" + QuoteText(data.Key.FSRCDETAILID) + @"',
      '" + QuoteText(data.Key.FSRCENTRYID) + @"',
      '" + QuoteText(data.Key.FPRODUCTID) + @"',
      '" + QuoteText(data.Key.FPRODUCTNO) + @"',
      '" + QuoteText(data.Key.FKEEPERTYPEID) + @"',
      '" + QuoteText(data.Key.FKEEPERID) + @"',
      '" + QuoteText(data.Key.FOWNERTYPEID) + @"',
      '" + QuoteText(data.Key.FOWNERID) + @"',
      '" + QuoteText(data.Key.FMATERIALID) + @"',
      '" + QuoteText(data.Key.FLOT) + @"',
      '" + QuoteText(data.Key.FAUXPROPID) + @"',
      '" + QuoteText(data.Key.FSTOCKID) + @"',
      '" + QuoteText(data.Key.FSTOCKLOCID) + @"',
      '" + QuoteText(data.Key.FUNITID) + @"',
      '" + QuoteText(data.Key.FBASEUNITID) + @"',
      '" + QuoteText(data.Key.FSECUNITID) + @"',
      " + qty + @",
      " + qty + @",
      " + FBASEQTY + @",
      " + FSECUNITQTY + @",
      '" + QuoteText(data.Key.FSUPPLYID) + @"',
      '" + QuoteText(data.Key.FDEPTID) + @"',
      '" + QuoteText(data.Key.FSTOCKSTATUSID) + @"'
" + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? ", '" + QuoteText(data.Key.FKFDATE) + "'\r\n" : "") + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? ", '" + QuoteText(data.Key.FUSEFULDATE) + "'\r\n" : "") + @"       );
";
                            frm.exeSqlStrList.Add(frm.sqlStr);


                            //点击了箱码，将箱内扫描的条码也拆分插入明细表
                            if (bill_list.Any(o => o.Value.Any(a => StringExtensions.EqualsWithTrim(a.FBARCODE, data.First().FBOXBARCODE))))
                            {
                                bill_list.First(o => o.Value.Any(a => StringExtensions.EqualsWithTrim(a.FBARCODE, data.First().FBOXBARCODE))).Value.Where(a => StringExtensions.EqualsWithTrim(a.FBOXBARCODE, data.First().FBARCODE)).ForEach(a =>
                                {
                                    frm.sqlStr = @"INSERT INTO T_SP_RETURNMTRLENTRY(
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
" + (CheckDateTime.IsDate(a.FKFDATE.ToStringEx()) ? "        ,FKFDATE\r\n" : "") + (CheckDateTime.IsDate(a.FUSEFULDATE.ToStringEx()) ? "        ,FUSEFULDATE\r\n" : "") + @"         )
VALUES(
        '" + System.Guid.NewGuid().ToString() + @"',
        '" + bill.Key + @"',
        " + frm.entryID++ + @",
        '" + materialDetailId + @"',
        '" + QuoteText(a.FSRCID) + @"',
        '" + QuoteText(a.FSRCFORMID) + @"',
        '" + QuoteText(a.FSRCBILLNO) + @"',
        '" + QuoteText(a.FSRCDETAILID) + @"',
        '" + QuoteText(a.FSRCENTRYID) + @"',
        '" + QuoteText(a.FPRODUCTID) + @"',
        '" + QuoteText(a.FPRODUCTNO) + @"',
        '" + QuoteText(a.FKEEPERTYPEID) + @"',
        '" + QuoteText(a.FKEEPERID) + @"',
        '" + QuoteText(a.FOWNERTYPEID) + @"',
        '" + QuoteText(a.FOWNERID) + @"',
        '" + QuoteText(a.FMATERIALID) + @"',
        '" + QuoteText(a.FLOT) + @"',
        '" + QuoteText(a.FAUXPROPID) + @"',
        '" + QuoteText(a.FSTOCKID) + @"',
        '" + QuoteText(a.FSTOCKLOCID) + @"',
        '" + QuoteText(a.FUNITID) + @"',
        '" + QuoteText(a.FBASEUNITID) + @"',
        '" + QuoteText(a.FSECUNITID) + @"',
        " + a.FQTY + @",
        " + a.FQTY + @",
        " + a.FBASEQTY + @",
        " + a.FSECUNITQTY + @",
        '" + QuoteText(a.FSUPPLYID) + @"',
        '" + QuoteText(a.FDEPTID) + @"',
        '" + QuoteText(a.FSTOCKSTATUSID) + @"'
" + (CheckDateTime.IsDate(a.FKFDATE.ToStringEx()) ? ", '" + QuoteText(a.FKFDATE) + "'\r\n" : "") + (CheckDateTime.IsDate(a.FUSEFULDATE.ToStringEx()) ? ", '" + QuoteText(a.FUSEFULDATE) + "'\r\n" : "") + @"       );
";
                                    frm.exeSqlStrList.Add(frm.sqlStr);
                                });
                            }
                        }
                        // Every barcode in the bill gets a status row, and for a barcode with
                        // FISBOX 1 its FBOXBARCODE also gets one as a box, with the inner
                        // barcode's stock and location.
                        list1.ForEach(o =>
                        {
                            if (!frm.updateBarcodeList.ContainsKey(o.FBARCODE))
                                frm.updateBarcodeList.Add(o.FBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                            if (o.FISBOX == 1 && !frm.updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                frm.updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = true, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                        });
                    }

                    // Without a FDate, the current time is used; a FDate that cannot be parsed
                    // throws and ends in the catch.
                    bill.Value.FDATE = request.FDate.IsNullOrEmpty() ? System.DateTime.Now : Convert.ToDateTime(request.FDate);
                    // The bill number is generated from the completed header fields.
                    bill.Value.FBILLNO = _simpleProductionRepository.CreateBillNo(dbContextQuery, CheckBill.NewDataRow(bill.Value), 2);
                    // The header is written with status 40 and FTYPEID 2. The creation and check
                    // dates are today's short date text, and C_USER, FCHECKERID and FRETURNERID
                    // all take the logged-in user. FSTOCKERID is the operator stored under "WHY",
                    // or empty when there is none.
                    frm.sqlStr = string.Format(@"INSERT INTO T_SP_RETURNMTRL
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
                               '{0}',
                               '{1}',
                               '{2}',
                               '{3}',
                               '{4}',
                               '{5}',
                               '{6}',
                               2,
                               '{7}',
                               '{8}',
                               {9},
                               '{10}',
                               '{11}',
                               '{12}',
                               '{13}',
                               '{14}',
                               '{15}',
                               'ORG_Organizations',
                               '{16}',
                               '{17}'
                           )",
                                    Guid.NewGuid().ToStringEx(),
                                    bill.Key,
                                    QuoteText(bill.Value.FBILLTYPEID),
                                    QuoteText(bill.Value.FSRCFORMID),
                                    QuoteText(bill.Value.FSRCBILLNO),
                                    QuoteText(bill.Value.FBILLNO),
                                    bill.Value.FDATE,
                                    QuoteText(bill.Value.FDEPTID),
                                    QuoteText(bill.Value.FCOMPANYID),
                                    40,//FSTATUS
                                    DateTime.Now.ToShortDateString(),
                                    QuoteText(LoginInfo.UserID),//C_USER
                                    DateTime.Now.ToShortDateString(),//审核日期暂时默认为当天
                                    QuoteText(LoginInfo.UserID),//审核人暂时默认为该用户 FCHECKERID
                                    QuoteText(LoginInfo.UserID),//FRETURNERID
                                    QuoteText(bill.Value.FCOMPANYID),//生产组织FPRDORGID
                                    QuoteText(bill.Value.FCOMPANYID),//FOWNERID
                                    QuoteText(LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "") //仓管员FSTOCKERID
                               );
                    frm.exeSqlStrList.Add(frm.sqlStr);
                }

                
                #endregion

                // Barcode status statements run last, after all entry and header inserts.
                frm.exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(frm.billType, frm.updateBarcodeList));

                //准备组合EKP同步语句
                frm.needNowSyn = new List<string>();
                // FISSYNTOERP came from the configuration's FCANSYNERP; only those bills are sent
                // to the ERP.
                head.Where(o => o.Value.FISSYNTOERP).ForEach(o =>
                {
                    frm.needNowSyn.Add(o.Value.FINTERID);
                });

                // All statements go in one call; a result of zero is treated as a failure even
                // though no exception was raised.
                var count = await _simpleProductionRepository.ExecuteTransactionAsync(dbContextQuery, frm.exeSqlStrList);
                if (count == 0)
                {
                    ret.Status = 0;
                    ret.Message = "简单生产退料异常：事务执行成功但是没有行被影响！";
                }
                else
                {
                    if (frm.needNowSyn.Count > 0)
                    {
                        // The ERP sync runs after the statements have been executed, so a sync
                        // failure still returns Status 1 with the WMS bill numbers and the ERP
                        // message in Data; a null result leaves that message empty.
                        var tranRes = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, frm.needNowSyn);
                        if (tranRes == null || !tranRes.ExecuteResult)
                        {
                            ret.Status = 1;
                            ret.Data.Add("data", "WMS单号【" + string.Join(";", head.Select(o => o.Value.FBILLNO).ToList()) + "】简单生产退料成功,同步ERP失败：" + tranRes?.Message);
                            return ret;
                        }
                    }
                    ret.Status = 1;
                    ret.Data.Add("data", "简单生产退料成功！");
                }
            }
            catch (Exception e)
            {
                // The exception text is returned in Message with Status 0.
                ret.Status = 0;
                ret.Message = "简单生产退料异常：" + e.Message;
            }

            return ret;

        }


    }
}
