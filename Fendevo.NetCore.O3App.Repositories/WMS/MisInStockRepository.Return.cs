/*
 * Posts a batch of scanned barcodes as one or more miscellaneous-outbound bills (T_STK_MISDELIVERY
 * with its entry and barcode-detail tables) in a single database transaction. MisRetStockSubmit
 * flattens boxes into their contents and checks every scanned code against T_BD_BARCODERS. It
 * auto-splits material codes whose quantity is below the adjusted quantity. It then groups lines
 * into bill headers: one per FID, department and customer for lines with no source bill, and one
 * per source bill for the rest, where scanned base quantities are spread across the source bill's
 * remaining quantities. Every statement is only collected in exeSqlList and runs at the end, so an
 * early return writes nothing; after commit, headers flagged for immediate sync are pushed to the
 * ERP.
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
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// 生产入库
    /// </summary>
    public partial class MisInStockRepository : RepositoryBase<BaseEntity>, IMisInStockRepository
    {
        #region 生产入库
        /// <summary>
        /// 生产入库
        /// </summary>
        /// <param name="request"></param> 
        /// <returns></returns>
        public async Task<RetMessage> MisRetStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {
            // Holds every top-level scanned barcode plus the barcodes created by auto-splitting;
            // it is returned to the caller under "request.barcodeList", but only on the
            // full-success path.
            List<string> splitNewBarcodeList = new();
            // billTypeID is shared by all groups. If the request leaves it empty, GetBillType
            // fills it once for the sourceless groups, and each source bill later overwrites it,
            // so each header copies whatever value it holds when that header is built.
            var billTypeID = request.billTypeID;
            // Status starts as Failure, so every early return below reports a failure with only
            // Message set; Data is always a Dictionary<string, object>, which the success path
            // casts and fills.
            RetMessage jsonRet = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                // The context lives for the whole method: barcode reads, source-bill queries, unit
                // conversion, bill-number generation and the final transaction all go through it.
                using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // strSQL is a scratch buffer reused for every statement built below; each
                    // statement is appended to exeSqlList right after it is built.
                    string strSQL = string.Empty;
                    // barcodeEntry1 keeps exactly what was scanned, with boxes as boxes, and is
                    // used only for the barcode-table check; barcodeEntry2 is the flattened list
                    // of material lines (box contents or plain codes) that the bills are built
                    // from.
                    var barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    var barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    #region 构建明细列表

                    // Example: scanning box B that holds M1 and M2, plus a plain code P, gives
                    // barcodeEntry1 = [B, P] and barcodeEntry2 = [M1, M2, P].
                    request.barcodeList.ForEach(o =>
                    {
                        // 避免空对象
                        o.FSRCINFO ??= new();

                        // A box whose FBOXINFO is null is still added to barcodeEntry1 and
                        // checked, but it adds no lines to barcodeEntry2, so nothing is posted for
                        // it.
                        if (o.FISBOX == 1)
                        {
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                // 箱内母件
                                o.FBOXINFO.ForEach(x =>
                                {
                                    // 避免空对象
                                    x.FSRCINFO ??= new();

                                    // Contents take FID, supplier, department, customer, stock and
                                    // location from their box. They therefore fall into the same
                                    // header group as the box and are booked to the box's
                                    // location; their own source-bill fields are left as they are.
                                    x.FISBOX = 1;
                                    x.FID = o.FID;
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                });
                            }

                            // 箱码
                            if (o.FBOXINFO != null) barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            // 普通条码
                            barcodeEntry2.Add(o);
                        }

                        // Every top-level code, box or not, goes through the barcode-table check
                        // and is reported back to the caller.
                        barcodeEntry1.Add(o);
                        splitNewBarcodeList.Add(o.FBARCODE);
                    });
                    #endregion 构建明细列表

                    #region 强制装箱单Check
                    // Each scanned code must match exactly one row in the barcode table; the first
                    // code that fails ends the method before any SQL has been collected.
                    foreach (var sub in barcodeEntry1)
                    {
                        // The barcode value has its quotes doubled before concatenation because
                        // the query text is built by hand.
                        var dtCusor = context.Database.SqlQuery(
                           @"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='" + sub.FBARCODE?.Replace("'", "''") + "'");
                        dtCusor.CaseSensitive = false;
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                            return jsonRet;
                        }

                        // More than one row for a code is rejected because the row values read
                        // below would then be ambiguous.
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                            return jsonRet;
                        }

                        DataRow selectDr = dtCusor.Rows[0];

                        // A deleted (disabled) code is rejected whatever its type.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE);
                            return jsonRet;
                        }

                        // Only codes whose type ranks below BarcodeType.Box get the box-membership
                        // and stock-status checks; box codes pass with just the existence,
                        // duplicate and deleted checks.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            // A single code already packed into a box can't be scanned on its own;
                            // it has to be scanned through its box.
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // The stock-status rule depends on the transaction type and on the
                            // line's source form; any non-empty message from it is returned as the
                            // failure.
                            var errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE, sub.FSRCFORMID.ToStringEx());
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }
                    #endregion 强制装箱单Check

                    #region 条码自动拆分
                    // Split statements are only collected here and added to exeSqlList after the
                    // bill statements, so they run in the same final transaction; if a later check
                    // returns early, none of them run.
                    var splitBarcodeSqlList = new List<string>();
                    // 判断是否需要自动拆分：数量不足的条码
                    var needSplitBarcodeList = barcodeEntry2
                        .Where(o => o.FBARTYPE == (int)BarcodeType.Material && o.FQTY < o.FADJUSTQTY)
                        .ToList();

                    // Only material-type lines whose FQTY is below FADJUSTQTY are split. The
                    // request lists the original code with FADJUSTQTY and a new, unnamed code with
                    // FQTY, and RemainQty is the gap between them; e.g. FQTY 3 with FADJUSTQTY 10
                    // gives RemainQty 7 and split entries of 10 and 3.
                    foreach (var barCodeMsg in needSplitBarcodeList)
                    {
                        var splitInputDto = new SplitInputDto
                        {
                            IsAutoSplit = true,
                            IsPickInventory = false,
                            Barcode = barCodeMsg.FBARCODE,
                            RemainQty = barCodeMsg.FADJUSTQTY - barCodeMsg.FQTY,
                            SplitInfo = new()
                            {
                                new SplitInputBarcodeInfo { Barcode = barCodeMsg.FBARCODE, Qty = barCodeMsg.FADJUSTQTY },
                                new SplitInputBarcodeInfo { Barcode = "", Qty = barCodeMsg.FQTY }
                            }
                        };
                        // 拆分条码
                        var splitBarcodeRet = await _barcodeService.SplitBarcode(splitInputDto);
                        // A failed split stops the whole submission before anything is written.
                        if (splitBarcodeRet.Status != RetStatus.Success)
                        {
                            // 拆分失败，报错
                            jsonRet.Status = RetStatus.Failure;
                            jsonRet.Message = "自动拆分条码【" + barCodeMsg.FBARCODE + "】失败！";
                            return jsonRet;
                        }

                        // The service's Data must be a dictionary that holds "sql" and "barcode"
                        // string lists; a wrong type or a missing key throws, and the outer catch
                        // turns that into a failure.
                        var splitData = (Dictionary<string, object>)splitBarcodeRet.Data;
                        splitBarcodeSqlList.AddRange(splitData["sql"] as List<string>);
                        // The codes created by the split are reported back to the caller alongside
                        // the scanned ones.
                        splitNewBarcodeList.AddRange(splitData["barcode"] as List<string>);
                        var newBarCode = barCodeMsg.FBARCODE;
                        // Lines are renamed only when exactly one new code comes back; otherwise
                        // they keep the original code. The rename happens before myInBillList is
                        // copied, so the inventory, entry and status statements all use the new
                        // code.
                        if ((splitData["barcode"] as List<string>).Count == 1)
                        {
                            newBarCode = (splitData["barcode"] as List<string>)[0];
                        }
                        // Every flattened line that carries the old code is renamed, including a
                        // code scanned more than once.
                        barcodeEntry2.Where(o => o.FBARCODE == barCodeMsg.FBARCODE).ForEach(p =>
                        { 
                            p.FBARCODE = newBarCode;
                        });
                    }
                    #endregion 条码自动拆分

                    #region 生产入库逻辑
                    // 收集数据
                    var dicHead = new Dictionary<string, HEAD>();
                    // dicHead and dicEntry2 share keys: each new header GUID maps to the lines
                    // that become its entries, and the SQL stage walks dicHead and looks up
                    // dicEntry2 by the same key.
                    var dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    // 非生产入库
                    var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FID, o.FDEPTID, o.FCUSTID, o.FSRCFORMID }).ToList();
                    // Sourceless groups are taken from the top-level scanned codes and grouped by
                    // FID, department and customer, since FSRCFORMID is blank for all of them. Box
                    // contents join their box's group because they inherited these three fields.
                    foreach (var sub in notSoureGroups)
                    {
                        // The flow entry found for the key's blank form id supplies the FCANSYNERP
                        // and FCHECKERPSTOCK flags that decide whether this header is queued for
                        // ERP sync.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());

                        // 类型不传
                        if (billTypeID.IsNullOrEmpty())
                        {
                            // This runs only while billTypeID is still empty, so the first
                            // sourceless group fixes the type for every later sourceless group; a
                            // non-empty message is a failure.
                            jsonRet.Message = GetBillType(string.Empty, string.Empty, selBillList, out billTypeID);
                            if (!string.IsNullOrEmpty(jsonRet.Message))
                                return jsonRet;
                        }

                        // A fresh GUID serves as the header's FINTERID, and later as its UID and
                        // as the FINTERID of all its entry and barcode rows.
                        var newID = Guid.NewGuid().ToString();
                        // Sourceless headers get an empty FSRCFORMID. Later this selects the
                        // GENERAL stock direction and leaves source-bill quantities untouched.
                        dicHead.Add(newID, new HEAD
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FDEPTID = sub.Key.FDEPTID,
                            FCUSTID = sub.Key.FCUSTID,
                            FTRANTYPE = request.TranType,
                            FYFXM = sub.Key.FID,
                            FCOMPANYID = request.orgID,
                            FSRCFORMID = string.Empty,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        });

                        var notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // Lines are matched on the same three keys among the flattened lines that
                        // have no source form; lines that do have a source form go to the
                        // source-bill groups instead.
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace() && o.FDEPTID == sub.Key.FDEPTID && o.FCUSTID == sub.Key.FCUSTID && o.FID == sub.Key.FID).ToList());
                        // 清空源单信息
                        notSourceEntry2.ForEach(o =>
                        {
                            // Source fields are cleared on the shared barcodeEntry2 objects. The
                            // copies in myInBillList, made next, and the inventory calculation
                            // therefore also see these lines as sourceless.
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;
                        });
                        // These lines become the entries exactly as scanned; no allocation against
                        // a source bill happens for them.
                        dicEntry2.Add(newID, notSourceEntry2);
                    }

                    // myInBillList is a field-by-field copy of the flattened lines, taken after
                    // splitting and clearing; it feeds the inventory calculation and, through deep
                    // copies, the allocation below, so allocation never changes it. FSRCID,
                    // FSRCENTRYID and FSRCDETAILID are not copied and are filled by the
                    // allocation.
                    var myInBillList = barcodeEntry2
                        .Select(o => new BarCodeMsg<BD_BARCODERS2>
                        {
                            FUSEFULDATE = o.FUSEFULDATE,
                            FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                            FKEEPERTYPEID = o.FKEEPERTYPEID,
                            FKEEPERID = o.FKEEPERID,
                            FOWNERTYPEID = o.FOWNERTYPEID,
                            FOWNERID = o.FOWNERID,
                            FID = o.FID,
                            FDEPTID = o.FDEPTID,
                            FCUSTID = o.FCUSTID,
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
                        }).ToList();

                    // 有源单
                    var havaSoureGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace())
                        .GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID, o.FDEPTID, o.FCUSTID }).ToList();
                    // Source groups come from the flattened lines, keyed by source form, source
                    // bill number, FID, department and customer; each group becomes one header
                    // tied to that source bill.
                    foreach (var sub in havaSoureGroups)
                    {
                        // The flow entry for the source form supplies the check switches (lot, aux
                        // property, shelf-life date and quantity control) and the ERP sync flags
                        // for this group.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID);
                        // A source form missing from the flow list is a failure.
                        if (selBill == null)
                        {
                            jsonRet.Message = "其他出库异常：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return jsonRet;
                        }

                        // 获取源单数据
                        var tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType, selBill.FSRCFORMID, sub.Key.FSRCBILLNO, 0);
                        // The query text comes from CheckBill for the organisation, transaction
                        // type, form and bill number; an empty text means no query is set up for
                        // that form.
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "其他出库异常：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                            return jsonRet;
                        }

                        var FCOMPANYID = string.Empty;
                        // hisSourceBill holds the source bill's lines. The allocation below lowers
                        // FBASEREMINANQTY on these same objects, so consumption carries over from
                        // one item group to the next within this source group.
                        var hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        if (hisSourceBill == null || hisSourceBill.Count <= 0)
                        {
                            jsonRet.Message = "其他出库异常：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }
                        // At least one line must still have a positive remaining base quantity; a
                        // bill whose other lines are used up still passes.
                        if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            jsonRet.Message = "其他出库异常：源单【" + sub.Key.FSRCBILLNO + "】中可出库数量小于等于零!";
                            return jsonRet;
                        }

                        // The request's organisation takes priority; only when it is empty is the
                        // company taken from the first source line.
                        if (request.orgID.IsNullOrEmpty())
                        {
                            FCOMPANYID = hisSourceBill[0].FCOMPANYID; //从源单获取
                        }
                        else
                        {
                            FCOMPANYID = request.orgID;
                        }

                        // The bill type is derived from the source form and the first source
                        // line's bill type, and it overwrites the shared billTypeID.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                            return jsonRet;

                        // The group's lines are reduced to distinct combinations of item number,
                        // lot, aux property and shelf-life date; FMATERIALID is the smallest id
                        // seen for each combination.
                        var myBarcodeGroups = barcodeEntry2
                            .Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO
                                && o.FID == sub.Key.FID && o.FDEPTID == sub.Key.FDEPTID && o.FCUSTID == sub.Key.FCUSTID)
                            .GroupBy(o => new { o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE })
                            .Select(p => new
                            {
                                FMATERIALID = p.Min(r => r.FMATERIALID),
                                FITEMNUMBER = p.Key.FITEMNUMBER,
                                FLOT = p.Key.FLOT,
                                FAUXPROPID = p.Key.FAUXPROPID,
                                FKFDATE = p.Key.FKFDATE
                            })
                            .ToList();

                        var myTargetGroups = new List<TargetGroup>();
                        // TargetGroup copies are needed because anonymous-type properties are
                        // read-only, and the attributes are blanked next.
                        foreach (var bill in myBarcodeGroups)
                        {
                            myTargetGroups.Add(new TargetGroup
                            {
                                FMATERIALID = bill.FMATERIALID,
                                FITEMNUMBER = bill.FITEMNUMBER,
                                FLOT = bill.FLOT,
                                FAUXPROPID = bill.FAUXPROPID,
                                FKFDATE = bill.FKFDATE
                            });
                        }

                        //这里要根据业务类型判断是否 要检查批次
                        if (!selBill.FISCHECKLOT)
                            myTargetGroups.ForEach(o => o.FLOT = string.Empty);

                        //这里要根据业务类型判断是否 要检查辅助属性,如果要检查，这空白辅助属性物料不能参与验证
                        if (!selBill.FISCHECKAUX)
                        {
                            myTargetGroups.ForEach(o => o.FAUXPROPID = string.Empty);
                        }

                        //这里要根据业务类型判断是否 要检查保质期
                        if (!selBill.FISCHECKKFDATE)
                        {
                            // Each attribute blanked here is also skipped when source and scanned
                            // lines are filtered below, because those filters run only when the
                            // matching switch is on.
                            myTargetGroups.ForEach(o => o.FKFDATE = string.Empty);
                        }

                        // Blanking the attributes that are not checked before regrouping merges
                        // combinations that differ only in those attributes; e.g. item A scanned
                        // in lots L1 and L2 with FISCHECKLOT false becomes one group with an empty
                        // lot, so both lots are matched against the source lines together.
                        var myBillGroups = myTargetGroups.GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });

                        var itemList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // For each merged group, source lines of the same item (case-insensitive,
                        // ordered by FSRCENTRYID) are matched against deep copies of the scanned
                        // lines of this source group and item. Both sides are narrowed by the
                        // active switches and then allocated, and the results collect in itemList,
                        // which becomes this header's entry lines.
                        foreach (var bill in myBillGroups)
                        {
                            //这里要根据业务类型判断，是出入库对应、还是出入库不对应的（单候出库或多入库)
                            //判断库存中的库存与实际出库库存
                            //该单物料，有多个批次，找出库存中同批次的
                            var hisList = hisSourceBill
                                .Where(o => o.FITEMNUMBER.Equals(bill.Key.FITEMNUMBER, StringComparison.OrdinalIgnoreCase))
                                .OrderBy(o => o.FSRCENTRYID)
                                .ToList();

                            //这里专门应对物料不同批号的情况
                            //找出入库条码单中与按源单物料相同且批次相同的，以和源单进行检查
                            var barList = myInBillList
                                .Where(o => o.FSRCFORMID.Equals(sub.Key.FSRCFORMID) && o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO)
                                    && o.FID == sub.Key.FID && o.FDEPTID == sub.Key.FDEPTID && o.FCUSTID == sub.Key.FCUSTID
                                    && o.FITEMNUMBER.Equals(bill.Key.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)).ToList().CreateDeepCopy();
                            // With lot checking on, both source lines and scanned lines are
                            // narrowed to the group's lot; if no source line has that lot, the
                            // submission fails.
                            if (selBill.FISCHECKLOT)
                            {
                                //这里要根据业务类型判断批次不对应的，该单物料有多个批次，找出库存中同批次的
                                hisList = hisList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "其他出库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【"
                                        + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }

                            // A source line with a blank aux property matches any scanned aux
                            // property, while scanned lines must match the group's aux property
                            // exactly.
                            if (selBill.FISCHECKAUX)
                            {
                                //这里要根据业务类型判断是否检查辅助属性,如果要检查，这空白辅助属性物料不能参与验证
                                hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                                // The message names the item and the aux property that found no
                                // source line.
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "其他出库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【"
                                        + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }

                            // Source lines for items without shelf life (FKFPERIOD 0) always
                            // match; others must carry a date that CompareTime treats as equal to
                            // the group's date, whereas scanned lines are compared with Equals.
                            if (selBill.FISCHECKKFDATE)
                            {
                                //这里要根据业务类型判断是否检查保质期
                                hisList = hisList.Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && CheckDateTime.CompareTime(o.FKFDATE, bill.Key.FKFDATE) == 0)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "其他出库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【"
                                        + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }

                            //判断数量是否超入，单位取基本单位相加和同一属量相加进行判断
                            if (selBill.FISCONTROLQTY)
                            {
                                //如果扫描条码的相加基在数量差额库存相加基，则提示出错
                                if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    // With quantity control on, the scanned base total must not
                                    // exceed the remaining base total of the matched source lines;
                                    // e.g. a scan of 10 against remaining 6 and 3 fails here,
                                    // since 10 > 9.
                                    jsonRet.Message = "其他出库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER
                                    + "】，扫描基本单位数量【" + barList.Sum(o => o.FBASEQTY).ToString()
                                    + "】>可入库基本单位数量【" + hisList.Sum(o => o.FBASEREMINANQTY).ToString() + "】!";
                                    return jsonRet;
                                }
                            }

                            //逐条拆分
                            var newList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            // Each scanned line is spread over the matched source lines in order.
                            // The first share updates the line itself (isScan), and every further
                            // share becomes a deep copy in newList with its own quantity and
                            // source ids.
                            foreach (var myItem in barList)
                            {
                                // tempQty is the part still to be placed; the loop stops once it
                                // reaches zero or the source lines run out.
                                var tempQty = myItem.FBASEQTY;
                                var isScan = true;
                                //只要有差额数量的才充许增加
                                for (var i = 0; i < hisList.Count && tempQty > decimal.Zero; i++)
                                {
                                    // remainQty is read before the branch, and the source line's
                                    // remaining quantity is lowered in place, so later scanned
                                    // lines in this group see only what is left.
                                    var remainQty = hisList[i].FBASEREMINANQTY;
                                    //差额为0的直接不允许出现，出现则直接退出不往下处理,如果是可以超量出库的，则只在最后一行出现
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < hisList.Count - 1))
                                    {
                                        // Source lines with nothing left are skipped, except the
                                        // last one when quantity control is off; that one then
                                        // takes any excess through the branch further down.
                                        continue;
                                    }
                                    else if (remainQty >= tempQty)
                                    {
                                        // The whole rest fits: the source line keeps remainQty -
                                        // tempQty and the loop ends; e.g. remaining 6 with tempQty
                                        // 4 leaves 2.
                                        hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                        //这里要区分第一次是条码记录
                                        if (isScan)
                                        {
                                            isScan = false;
                                            // FQTY is recalculated from the allocated base
                                            // quantity through GetMaterQty2, so the unit quantity
                                            // matches this share.
                                            myItem.FBASEQTY = tempQty;
                                            myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty);
                                            // 增加单据块
                                            myItem.FSRCID = hisList[i].FSRCID;
                                            myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                        }
                                        else
                                        {
                                            //这里要区分第一次是条码记录
                                            var tNewItem = myItem.CreateDeepCopy();
                                            tNewItem.FBASEQTY = tempQty;
                                            // Copies zero the secondary-unit quantity, so only the
                                            // original line keeps its scanned FSECUNITQTY.
                                            tNewItem.FSECUNITQTY = 0;
                                            tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty);
                                            // 增加单据块
                                            tNewItem.FSRCID = hisList[i].FSRCID;
                                            tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            // Copies are collected apart from the originals and
                                            // added to itemList after this item group is done.
                                            newList.Add(tNewItem);
                                        }

                                        //退出循环
                                        tempQty = 0;
                                    }
                                    else
                                    {
                                        //这里是要出大于库存差异的数量
                                        //要拆分
                                        hisList[i].FBASEREMINANQTY = 0;                                        //剩余数变为0
                                                                                                               //这里是最后一个了
                                        if (i == hisList.Count - 1)
                                        {
                                            // The last source line takes the whole rest even
                                            // beyond what it had left, which is how an over-issue
                                            // is booked when quantity control is off.
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = tempQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty);
                                                // 增加单据块
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            }
                                            else
                                            {
                                                var tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = tempQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty);
                                                // 增加单据块
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                newList.Add(tNewItem);
                                            }

                                            //退出循环
                                            tempQty = 0;
                                        }
                                        else
                                        {
                                            //这里要区分第一次是条码记录
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = remainQty - 0;  //剩余数量
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, (remainQty - 0));
                                                // 增加单据块
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            }
                                            else
                                            {
                                                var tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = remainQty - 0;  //剩余数量
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, (remainQty - 0));
                                                // 增加单据块
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                newList.Add(tNewItem);
                                            }
                                            //退出循环
                                            tempQty -= remainQty;
                                        }
                                    }
                                }
                            }
                            // newList and barList both hold deep copies of myInBillList lines, so
                            // allocated quantities and source ids never reach the lines used for
                            // the inventory calculation.
                            itemList.AddRange(newList); //要出大于入数量的
                            // A scanned line that meets no usable source line still goes in,
                            // keeping its copied quantities and no source ids.
                            itemList.AddRange(barList);
                        }

                        // Headers here use the same GUID scheme as sourceless ones, and also
                        // record the source form, source bill number and the resolved company.
                        var newID = Guid.NewGuid().ToString();
                        var myHEAD = new HEAD
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FDEPTID = sub.Key.FDEPTID,
                            FCUSTID = sub.Key.FCUSTID,
                            FTRANTYPE = request.TranType,
                            FYFXM = sub.Key.FID,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = FCOMPANYID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        };

                        // 补充发料人
                        if (selBill.FSRCFORMID.ToUpperEx() == "STK_OUTSTOCKAPPLY")
                        {
                            // For outbound-apply source bills, the header's FYFXM and picker come
                            // from the first source line instead of the scanned lines.
                            myHEAD.FYFXM = hisSourceBill[0].FPAZEYFXM;
                            myHEAD.FPICKERID = hisSourceBill[0].FPICKERID;
                        }

                        dicHead.Add(newID, myHEAD);
                        dicEntry2.Add(newID, itemList);
                    }
                    #endregion 生产入库逻辑

                    #region 生成SQL
                    // entryID is reset for each header below, so entry numbers restart at 1 in
                    // each bill.
                    var entryID = 1;
                    // exeSqlList holds every statement in run order: inventory first; then, for
                    // each header, its entry rows, source quantity updates, barcode rows and
                    // header row; then split statements, barcode status updates and sync tasks.
                    var exeSqlList = new List<string>();
                    //非其他出入库库存处理,盘点单、调拨单、移库单处理
                    var updateBarcodeList = new Dictionary<string, TBarStatus>();
                    //其他出入库库存处理
                    var updateBarcodeListReturn = new Dictionary<string, TBarStatus>();


                    //非其他出入库库存处理
                    var newEntry2 = myInBillList.Where(o => o.FSRCFORMID.ToUpper() != "STK_MISDELIVERY");
                    // Inventory is calculated from myInBillList, i.e. the scanned quantities
                    // before allocation. Lines whose source form is not STK_MISDELIVERY go through
                    // with the flag false; this includes sourceless lines, whose form id was
                    // blanked.
                    if (newEntry2.Any())
                    {
                        // A non-empty message from the inventory calculation is a failure, and any
                        // statements it already appended never run.
                        var retMess =  APPWmsCommonFunc.CalculateInventory(context, request.orgID, newEntry2.ToList(), false, ref exeSqlList);
                        if (!retMess.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = retMess;
                            return jsonRet;
                        }
                    }


                    //其他出入库库存处理
                    var newEntry3 = myInBillList.Where(o => o.FSRCFORMID.ToUpper() == "STK_MISDELIVERY");
                    // Lines against an STK_MISDELIVERY source are calculated with the flag true,
                    // and their statements are appended to the same list.
                    if (newEntry3.Any())
                    {
                        var retMess = APPWmsCommonFunc.CalculateInventory(context, request.orgID, newEntry3.ToList(), true, ref exeSqlList);
                        if (!retMess.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = retMess;
                            return jsonRet;
                        }
                    }

                    #region 其他出入库条码单
                    // Each header is written with its own lines; dicEntry2 always holds the
                    // header's key because both dictionaries are filled at the same points.
                    foreach (var sub in dicHead)
                    {
                        var dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));

                        if (dicvalue.Value != null)
                        {
                            // Lines are merged into one entry row per distinct combination of all
                            // these fields, with quantities summed; e.g. two scanned lines with
                            // the same material, lot, location and source detail become one row
                            // whose FQTY is their sum.
                            var material = dicvalue.Value.GroupBy(o => new
                            {
                                o.FUSEFULDATE,
                                o.FSTOCKSTATUSID,
                                o.FKEEPERTYPEID,
                                o.FKEEPERID,
                                o.FOWNERTYPEID,
                                o.FOWNERID,
                                o.FDEPTID,
                                o.FID,
                                o.FCUSTID,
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

                            // Restarting at 1 makes FENTRYID a sequence within each bill.
                            entryID = 1;
                            foreach (var data in material)
                            {
                                //计算数量
                                var pickQty = data.Sum(o => o.FQTY);
                                var pickBaseQty = data.Sum(o => o.FBASEQTY);
                                var pickSecQty = data.Sum(o => o.FSECUNITQTY);

                                // materialDetailId is the entry row's FDETAILID. It is also
                                // stamped as FBODYID on the matching lines, so the barcode rows
                                // written below point to their entry row.
                                var materialDetailId = Guid.NewGuid().ToString();
                                // The optional FKFDATE and FUSEFULDATE columns are added only when
                                // the value reads as a date, and the same test decides whether the
                                // value is appended, so columns and values stay aligned.
                                strSQL = @"INSERT INTO T_STK_MISDELIVERYENTRY(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FSRCID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSRCDETAILID
        ,FSRCENTRYID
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
        ,F_PAEZ_YFXM
        ,FSECUNITQTY
        ,FSTOCKSTATUSID
" + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "")
                                    + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "") + @"         )
VALUES(
      '" + Guid.NewGuid() + "',\r\n      '" + sub.Key + "',\r\n      " + entryID++ + ",\r\n      '" + materialDetailId + "',\r\n      '" + EscapeSqlText(data.Key.FSRCID) + "',\r\n      '" + EscapeSqlText(data.Key.FSRCFORMID) + "',\r\n      '" + EscapeSqlText(data.Key.FSRCBILLNO) + @"',
      '" + EscapeSqlText(data.Key.FSRCDETAILID) + "',\r\n      '" + EscapeSqlText(data.Key.FSRCENTRYID) + "',\r\n      '" + EscapeSqlText(data.Key.FKEEPERTYPEID) + "',\r\n      '" + EscapeSqlText(data.Key.FKEEPERID) + @"',
      '" + EscapeSqlText(data.Key.FOWNERTYPEID) + "',\r\n      '" + EscapeSqlText(data.Key.FOWNERID) + "',\r\n      '" + EscapeSqlText(data.Key.FMATERIALID) + "',\r\n      '" + EscapeSqlText(data.Key.FLOT) + @"',
      '" + EscapeSqlText(data.Key.FAUXPROPID) + "',\r\n      '" + EscapeSqlText(data.Key.FSTOCKID) + "',\r\n      '" + EscapeSqlText(data.Key.FSTOCKLOCID) + "',\r\n      '" + EscapeSqlText(data.Key.FUNITID) + @"',
      '" + EscapeSqlText(data.Key.FBASEUNITID) + "',\r\n      '" + EscapeSqlText(data.Key.FSECUNITID) + "',\r\n      " + pickQty + ",\r\n      " + pickBaseQty + ",\r\n      '" + EscapeSqlText(sub.Value.FYFXM) + @"',
      " + pickSecQty + ",\r\n      '" + EscapeSqlText(data.Key.FSTOCKSTATUSID) + "'\r\n"
                                    + (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? ", '" + EscapeSqlText(data.Key.FKFDATE) + "'\r\n" : "")
                                    + (CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? ", '" + EscapeSqlText(data.Key.FUSEFULDATE) + "'\r\n" : "")
                                    + "       );\r\n";
                                exeSqlList.Add(strSQL);
                                // The match covers these fields but not FSECUNITID or the source
                                // form, id, bill number and entry id, so when several groups match
                                // one line, the line keeps the id of the last group.
                                dicEntry2.First(o => o.Key.Equals(sub.Key)).Value.Where(p => p.FID == data.Key.FID
                                        && p.FKEEPERTYPEID == data.Key.FKEEPERTYPEID && p.FKEEPERID == data.Key.FKEEPERID
                                        && p.FOWNERTYPEID == data.Key.FOWNERTYPEID && p.FOWNERID == data.Key.FOWNERID
                                        && p.FDEPTID == data.Key.FDEPTID && p.FCUSTID == data.Key.FCUSTID
                                        && p.FMATERIALID == data.Key.FMATERIALID && p.FUNITID == data.Key.FUNITID
                                        && p.FBASEUNITID == data.Key.FBASEUNITID && p.FLOT == data.Key.FLOT
                                        && p.FAUXPROPID == data.Key.FAUXPROPID && p.FKFDATE == data.Key.FKFDATE
                                        && p.FUSEFULDATE == data.Key.FUSEFULDATE && p.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID
                                        && p.FSTOCKID == data.Key.FSTOCKID && p.FSTOCKLOCID == data.Key.FSTOCKLOCID
                                        && p.FSRCDETAILID == data.Key.FSRCDETAILID).ForEach(o =>
                                        {
                                            o.FBODYID = materialDetailId;
                                        });
                            }

                            //计算已来料数量 ，修改基单数量
                            var billGroup = dicvalue.Value
                                .Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty())
                                .GroupBy(o => new { o.FSRCFORMID, o.FSRCDETAILID });

                            // Lines with a real source form are summed per source detail, leaving
                            // out empty form ids and the literal "null". Only STK_MISDELIVERY
                            // sources get their joined quantities raised; every other form is left
                            // as it is.
                            foreach (var group in billGroup)
                            {
                                var pickQty = group.Sum(o => o.FQTY);
                                var pickBaseQty = group.Sum(o => o.FBASEQTY);

                                switch (group.Key.FSRCFORMID.ToUpper())
                                {
                                    case "STK_MISDELIVERY":
                                        // FJOINQTY and FBASEJOINQTY grow by the summed unit and
                                        // base quantities; e.g. lines of 4 and 6 against one
                                        // detail add 10.
                                        strSQL = string.Format(@"UPDATE T_STK_MISDELIVERYENTRY
                                               SET  FJOINQTY=FJOINQTY + {0}
                                                   ,FBASEJOINQTY=FBASEJOINQTY + {1}
                                               WHERE FDETAILID = '{2}'",
                                            pickQty, pickBaseQty, EscapeSqlText(group.Key.FSRCDETAILID));
                                        exeSqlList.Add(strSQL);
                                        break;
                                    default:
                                        break;
                                }
                            }

                            //更改条码状态
                            var entryID2 = 1;
                            // One T_STK_MISDELIVERYENTRY1 row is written per line, with FTYPEID 2,
                            // its own GUID detail id, and FBODYID linking it to its entry row;
                            // entryID2 numbers these rows within each bill.
                            dicvalue.Value.ForEach(o =>
                            {
                                strSQL = @"INSERT INTO T_STK_MISDELIVERYENTRY1(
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
        ,F_PAEZ_YFXM
        ,FISBOX
        ,FBOXBARCODE
        ,FBARCODE
        ,FBARTYPE
        ,FSTOCKSTATUSID
" + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? "   ,FKFDATE\r\n" : "")
                                    + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? "   ,FUSEFULDATE\r\n" : "") + @"         )
VALUES(
      '" + Guid.NewGuid() + "',\r\n      '" + sub.Key + "',\r\n      " + entryID2++ + ",\r\n      '" + Guid.NewGuid() + "',\r\n      '" + EscapeSqlText(o.FBODYID) + "',\r\n      2,\r\n      '" + EscapeSqlText(o.FSRCID) + @"',
      '" + EscapeSqlText(o.FSRCFORMID) + "',\r\n      '" + EscapeSqlText(o.FSRCBILLNO) + "',\r\n      " + o.FSRCENTRYID + ",\r\n      '" + EscapeSqlText(o.FSRCDETAILID) + "',\r\n      '" + EscapeSqlText(o.FKEEPERTYPEID) + @"',
      '" + EscapeSqlText(o.FKEEPERID) + "',\r\n      '" + EscapeSqlText(o.FOWNERTYPEID) + "',\r\n      '" + EscapeSqlText(o.FOWNERID) + "',\r\n      '" + EscapeSqlText(o.FMATERIALID) + "',\r\n      '" + EscapeSqlText(o.FLOT) + @"',
      '" + EscapeSqlText(o.FAUXPROPID) + "',\r\n      '" + EscapeSqlText(o.FSTOCKID) + "',\r\n      '" + EscapeSqlText(o.FSTOCKLOCID) + "',\r\n      '" + EscapeSqlText(o.FUNITID) + "',\r\n      '" + EscapeSqlText(o.FBASEUNITID) + @"',
      '" + EscapeSqlText(o.FSECUNITID) + "',\r\n      " + o.FQTY + ",\r\n      " + o.FBASEQTY + ",\r\n      " + o.FSECUNITQTY + ",\r\n      '" + EscapeSqlText(sub.Value.FYFXM) + @"',
      " + o.FISBOX + ",\r\n      '" + EscapeSqlText(o.FBOXBARCODE) + "',\r\n      '" + EscapeSqlText(o.FBARCODE) + "',\r\n      " + o.FBARTYPE + ",\r\n      '" + EscapeSqlText(o.FSTOCKSTATUSID) + "'\r\n"
                                    + (CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? ", '" + EscapeSqlText(o.FKFDATE) + "'\r\n" : "")
                                    + (CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? ", '" + EscapeSqlText(o.FUSEFULDATE) + "'\r\n" : "")
                                    + "       );\r\n";

                                // Status updates are keyed by barcode, so a code seen on several
                                // lines (e.g. one spread over several source lines) is queued
                                // once, using the stock, location and status of its first line.
                                exeSqlList.Add(strSQL);

                                // 更改条码状态
                                if (o.FSRCFORMID.ToUpper() == "STK_MISDELIVERY")
                                {
                                    // 条码单
                                    if (!updateBarcodeListReturn.ContainsKey(o.FBARCODE))
                                        updateBarcodeListReturn.Add(o.FBARCODE, new TBarStatus
                                        {
                                            FSTOCKID = o.FSTOCKID,
                                            FSTOCKLOCID = o.FSTOCKLOCID,
                                            FISBOX = o.FISBOX == 1,
                                            FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                        });

                                    // 箱码
                                    if (o.FISBOX == 1)
                                    {
                                        // Each box content line also enqueues its box code, and
                                        // ContainsKey stops the box from being added more than
                                        // once.
                                        if (!updateBarcodeListReturn.ContainsKey(o.FBOXBARCODE))
                                            updateBarcodeListReturn.Add(o.FBOXBARCODE, new TBarStatus
                                            {
                                                FSTOCKID = o.FSTOCKID,
                                                FSTOCKLOCID = o.FSTOCKLOCID,
                                                FISBOX = o.FISBOX == 1,
                                                FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                            });
                                    }
                                }
                                else
                                {
                                    // 条码单
                                    if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                        updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                                        {
                                            FSTOCKID = o.FSTOCKID,
                                            FSTOCKLOCID = o.FSTOCKLOCID,
                                            FISBOX = o.FISBOX == 1,
                                            FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                        });

                                    // 箱码
                                    if (o.FISBOX == 1)
                                    {
                                        // Lines not against STK_MISDELIVERY go to the list whose
                                        // update uses the request's transaction type.
                                        if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                            updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus
                                            {
                                                FSTOCKID = o.FSTOCKID,
                                                FSTOCKLOCID = o.FSTOCKLOCID,
                                                FISBOX = o.FISBOX == 1,
                                                FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                            });
                                    }
                                }
                            });
                        }

                        #region 生成目标单单头
                        // The header date is today; the bill number is generated from the header
                        // values for this transaction type against T_STK_MISDELIVERY.FBILLNO.
                        sub.Value.FDATE = DateTime.Today;
                        sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_STK_MISDELIVERY", "FBILLNO", null, null);
                        // The direction is RETURN only when the header's source is
                        // STK_MISDELIVERY; sourceless headers have an empty source form and get
                        // GENERAL.
                        var stockDirect = "GENERAL";
                        if (sub.Value.FSRCFORMID.ToUpper() == "STK_MISDELIVERY")
                            stockDirect = "RETURN";
                        // The header row reuses the header key as both UID and FINTERID, is
                        // inserted with status 40, and records the current user and time as both
                        // creator and checker. FSTOCKERID comes from the operator map's "WHY"
                        // entry or stays empty, and the note has its quotes doubled inline.
                        strSQL = @"INSERT INTO T_STK_MISDELIVERY(
         UID
        ,FINTERID
        ,FBILLTYPEID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSTOCKDIRECT
        ,FBILLNO
        ,FDATE
        ,FTYPEID
        ,FDEPTID
        ,FCUSTOMERID
        ,F_PAEZ_YFXM
        ,FPICKERID
        ,FSTATUS
        ,C_YMD
        ,C_USER
        ,FCHECKDATE
        ,FCHECKERID
        ,FCOMPANYID
        ,FSTOCKERID
        ,FNOTE
         )
VALUES(
      '" + sub.Key + "',\r\n      '" + sub.Key + "',\r\n      '" + EscapeSqlText(sub.Value.FBILLTYPEID)
                + "',\r\n      '" + EscapeSqlText(sub.Value.FSRCFORMID) + "',\r\n      '" + EscapeSqlText(sub.Value.FSRCBILLNO) + "',\r\n      '" + stockDirect + "',\r\n      '"
                + EscapeSqlText(sub.Value.FBILLNO) + "',\r\n      '" + sub.Value.FDATE
                + "',\r\n      '2',\r\n      '" + EscapeSqlText(sub.Value.FDEPTID) + "',\r\n      '" + EscapeSqlText(sub.Value.FCUSTID) + "',\r\n      '" + EscapeSqlText(sub.Value.FYFXM)
                + "',\r\n      '" + EscapeSqlText(sub.Value.FPICKERID) + "',\r\n      40,\r\n      GETDATE(),\r\n      '" + LoginInfo.UserID + "',\r\n      GETDATE(),\r\n      '" + LoginInfo.UserID
                + "',\r\n      '" + EscapeSqlText(sub.Value.FCOMPANYID) + "',\r\n      '" + (LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "")
                + "',\r\n      '" + request.Note?.Replace("'", "''") + @"'
       );
";
                        // The header statement is appended after its entry rows; all of them run
                        // inside the one transaction.
                        exeSqlList.Add(strSQL);
                        #endregion 生成目标单单头
                    }
                    #endregion 其他出入库条码单

                    //加入自动拆分条码
                    if (splitBarcodeSqlList.Count > 0)
                    {
                        // Split statements come after all bill rows in the run order.
                        exeSqlList.AddRange(splitBarcodeSqlList);
                    }

                    //生成条码表更改
                    if (updateBarcodeList.Count > 0)
                    {
                        // Status updates for ordinary lines use the request's transaction type,
                        // while lines against STK_MISDELIVERY use "STK_MISCELLANEOUS".
                        exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                    }
                    if (updateBarcodeListReturn.Count > 0)
                    {
                        exeSqlList.AddRange(CheckBill.UpdateBarStatus("STK_MISCELLANEOUS", updateBarcodeListReturn));
                    }

                    // 推送金蝶任务新增
                    var needNowSyn = new List<string>();
                    // Every header flagged FISSYNTOERP gets a sync-task statement; those also
                    // flagged FISNOWSYNERP are pushed right after the commit.
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        // The task is built from the generated bill number and header key, so it
                        // has to come after the header loop has set FBILLNO.
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP)
                            needNowSyn.Add(p.Key);
                    });

                    #endregion 生成SQL

                    #region 执行事务
                    try
                    {

                        // All collected statements run in one transaction, so a failure in any of
                        // them rolls back the bills, inventory, splits and status changes
                        // together.
                        await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                        context.Database.SqlQuery(exeSqlList);
                        // The commit is reached only if every statement ran without throwing.
                        await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // The rollback path returns Failure with the database error text.
                        await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }

                    // Data was created as a dictionary at the start, so this cast holds.
                    var retData = (Dictionary<string, object>)jsonRet.Data;

                    // 立即推金蝶
                    if (needNowSyn.Count > 0)
                    {
                        // The push runs after the commit, so a failed sync can't undo the bills.
                        // It is reported as Success with a message naming the bills and the sync
                        // error, and on this path the barcode list is not added to Data.
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        if (result == null || result.ExecuteResult == false)
                        {
                            jsonRet.Status = RetStatus.Success;
                            retData.Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】其他出库成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }

                    // Full success returns the bill numbers joined by semicolons.
                    jsonRet.Status = RetStatus.Success;
                    retData.Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】其他出库成功.");
                    // "request.barcodeList" carries the top-level scanned codes and the codes
                    // created by splitting.
                    retData.Add("request.barcodeList", splitNewBarcodeList);
                    return jsonRet;
                    #endregion 执行事务
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the transaction block, including ones from checks,
                // splitting or SQL building, ends as Failure with its message; statements not yet
                // run are dropped.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "其他出库异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal; null gives null,
        /// which string concatenation turns into an empty literal ''.
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            return value?.ToString()?.Replace("'", "''");
        }
        #endregion 生产入库
    }
}
