/*
 * Turns a list of scanned barcodes into production feed-material documents and writes them in one
 * database transaction. SelPickMtrlAction first validates each barcode, then expands box barcodes
 * into their contents. It then groups the barcodes by source bill: groups without a source get a
 * bare header, while groups with a source are matched against the source bill's remaining
 * quantities and split across its rows. A second pass turns each header's barcodes into SQL for
 * feed entries, new or updated T_PRD_PPBOMENTRY rows, barcode statuses and the header itself, all
 * queued in exeSqlStrList and run together. EscapeSqlValue and EscapeSqlValues double single
 * quotes in every value spliced into that SQL, and ERP submission runs only after the transaction
 * reports affected rows.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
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
    /// 生产补料单
    /// </summary>
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        /// <summary>
        /// 条码扫描生成生产补料单方法
        /// </summary>
        /// <returns></returns>
        public async Task<RetMessage> SelPickMtrlAction(PickMtrlFeedMaterialParamRequest request)
        {
            // Kept in a local because GetBillType takes it by ref and may overwrite it for each
            // group. Each header stores the value current when that header is built, so one
            // group's result carries into the next group unless GetBillType replaces it.
            var billTypeID = request.billTypeID;

            //声明返回结果对象
            var result = new RetMessage()
            {
                Status = 0
                ,
                Message = string.Empty
                ,
                Data = new Dictionary<string, object>()
            };
            // Every exception thrown below, from repository calls, database lookups or SQL
            // building, is caught at the end and turned into Status 0 with the exception text, so
            // callers always receive a RetMessage rather than an exception.
            try
            {
                //申明弹性工厂
                using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    //声明拆箱记录列表字典集合
                    var barCodeList = request.barcodeList;
                    //判断非空
                    if (barCodeList == null || barCodeList.Count <= 0)
                    {
                        // A null or empty list stops here before any lookup. This return builds a
                        // fresh RetMessage, so Data is left unset, unlike the result object that
                        // later failures return.
                        return new RetMessage() { Status = 0, Message = "提交信息为空" };
                    }
                    //声明操作类型变量并附值为PRD_FEEDMTRL
                    var billType = "PRD_FEEDMTRL";
                    //声明新条码集合
                    List<BarCodeMsg<BD_BARCODERS2>> newList = new List<BarCodeMsg<BD_BARCODERS2>>();
                    //声明拆箱后的条码集合
                    List<BarCodeMsg<BD_BARCODERS2>> boxByBarcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();

                    #region 校验码、行数

                    //获取当前出入库流程对应的单据类型列表
                    var selBillList = await _selBillRepository.QuerySelBill(request.orgID, billType);
                    // The process configuration rows are what every source form is matched against
                    // for its lot, auxiliary, shelf-date and quantity settings and its ERP flags.
                    // With none found no group could be processed, so the request is rejected.
                    if (selBillList == null || selBillList.Count <= 0)
                    {
                        return new RetMessage() { Status = 0, Message = "生产补料对应的出入库流程信息未找到" };
                    }
                    // First pass only validates. Any barcode that fails a rule ends the whole
                    // request before anything is grouped or written, so a partly valid list never
                    // produces a partial document.
                    foreach (var barCodeMsg in barCodeList)
                    {
                        var barCodeMsgCheckInfo = await _pickMtrlRepository.GetBarcodeCheckInfoAsync(barCodeMsg.FBARCODE);
                        // Zero rows and more than one row are both rejected, so the single-row
                        // branch can rely on FirstOrDefault returning the one record.
                        if (barCodeMsgCheckInfo.Count == 0)
                        {
                            result.Message = "条码【" + barCodeMsg.FBARCODE + "】信息未找到!";
                            return result;
                        }
                        else if (barCodeMsgCheckInfo.Count > 1)
                        {
                            result.Message = "条码【" + barCodeMsg.FBARCODE + "】信息存在多条记录!";
                            return result;
                        }
                        else
                        {
                            BarcodeCheckInfo info = barCodeMsgCheckInfo.FirstOrDefault();
                            // A disabled barcode is rejected whatever its type.
                            if (info.FDELETED.ToBoolean())
                            {
                                result.Message = "条码【" + barCodeMsg.FBARCODE + "】已禁用!";
                                return result;
                            }
                            // Barcodes whose type is 3 or higher skip the in-box and stock-status
                            // checks entirely; for them it is enough to exist exactly once and not
                            // be disabled.
                            if (info.FBARTYPE.ToInt() < 3/*非散码*/)
                            {
                                // Barcodes already packed into a box are rejected here. Box
                                // barcodes themselves are expanded into their contents in the next
                                // loop.
                                if (info.FINBOX.ToBoolean() == true)
                                {
                                    result.Message = "条码【" + barCodeMsg.FBARCODE + "】不符规则，原因:已入箱!";
                                    return result;
                                }
                                // CheckBarCodeStatus is given the operation type and the barcode's
                                // stock status and returns a text. Any non-empty text aborts the
                                // request with that text as the message.
                                var checkResult = CheckBill.CheckBarCodeStatus(billType, info.FSTOCKSTATUS.ToInt(), barCodeMsg.FBARCODE);
                                if (checkResult.IsNullOrEmpty() == false)
                                {
                                    result.Message = checkResult;
                                    return result;
                                }
                            }
                        }
                    }
                    // Second pass flattens the scan into boxByBarcodeList, which every later
                    // grouping works from: a box barcode is replaced by the barcodes inside it and
                    // a plain barcode passes through. Example: a box B holding c1 and c2 plus a
                    // plain barcode p gives [c1, c2, p]; B itself is not in the list.
                    foreach (var b in barCodeList)
                    {
                        newList.Add(b);
                        // FSRCINFO has to exist because the no-source branch and the allocation
                        // loop write its fields directly. A barcode sent without it would
                        // otherwise throw a NullReferenceException there.
                        if (b.FSRCINFO == null)
                            b.FSRCINFO = new BD_BARCODERS2();
                        //如果为箱码
                        if (b.FISBOX == 1)
                        {
                            //如果箱码信息未找到
                            if (b.FBOXINFO == null || b.FBOXINFO.Count == 0)
                            {
                                // A box barcode with no contents cannot be expanded, so the
                                // request stops. Boxes already expanded earlier in the loop are
                                // discarded with it.
                                result.Status = 0;
                                result.Message = "箱码【" + b.FBARCODE + "】内条码信息不存在！";
                                return result;
                            }
                            // Each child's FBOXINFO is replaced by a one-element list holding its
                            // parent box, so a flattened child still points back to the box it
                            // came from.
                            b.FBOXINFO.ForEach(delegate (BarCodeMsg<BD_BARCODERS2> o)
                            {
                                o.FBOXINFO = new List<BarCodeMsg<BD_BARCODERS2>>();
                                o.FBOXINFO.Add(b);
                            });
                            // Only the children are added. The box entry's own quantity therefore
                            // never reaches the feed documents.
                            boxByBarcodeList.AddRange(b.FBOXINFO);
                        }
                        //如果非箱码
                        else
                        {
                            boxByBarcodeList.Add(b);
                        }
                    }
                    #endregion

                    //声明表头集合
                    var headList = new Dictionary<string, HEAD>();
                    //声明维护源单信息集合
                    var updateSourceData = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    //循环无源单的分组
                    foreach (var noSourceGroup in boxByBarcodeList.Where(b => b.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(b => new
                    {
                        b.FSRCFORMID
                    ,
                        b.FSRCBILLNO
                    ,
                        b.FID
                    }).ToList())
                    {
                        //检测单据类型
                        var selBill = selBillList.FirstOrDefault(b => b.FSRCFORMID.Equals(noSourceGroup.Key.FSRCFORMID));
                        // For barcodes without a source form, GetBillType is called with an empty
                        // source bill type. It returns an error text, or empty when the type
                        // resolves, and it can set billTypeID through ref for the header built
                        // just below.
                        result.Message = _pickMtrlRepository.GetBillType(noSourceGroup.Key.FSRCFORMID, String.Empty, selBillList, ref billTypeID);
                        if (string.IsNullOrEmpty(result.Message) == false)
                        {
                            // The first group whose bill type cannot be resolved stops everything.
                            // Headers already prepared for earlier groups are dropped with the
                            // rest.
                            return result;
                        }
                        //声明表头键值
                        var guid = Guid.NewGuid().ToStringEx();
                        //添加表头信息
                        headList.Add(guid, new HEAD
                        {
                            FBILLTYPEID = billTypeID
                        ,
                            FINTERID = guid
                        ,
                            FTYPEID = 2
                        ,
                            FDEPTID = noSourceGroup.Key.FID
                        ,
                            FTRANTYPE = billType
                        ,
                            FSRCFORMID = noSourceGroup.Key.FSRCFORMID
                        ,
                            FSRCBILLNO = noSourceGroup.Key.FSRCBILLNO
                        ,
                            FISSYNTOERP = selBill.FCANSYNERP
                        ,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        ,
                            FCOMPANYID = request.orgID
                        });
                        // Each no-source group of FSRCFORMID, FSRCBILLNO and FID gets its own
                        // header under a new GUID, which is also its FINTERID, and FID becomes its
                        // FDEPTID. The group's barcodes are stored under the same GUID in
                        // updateSourceData. headList and updateSourceData always gain keys
                        // together, and the header loop relies on that when it looks the list up
                        // with First.
                        var noSourceBarcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        noSourceBarcodeList.AddRange(noSourceGroup.ToList());
                        //清空来源信息
                        noSourceBarcodeList.ForEach(o =>
                        {
                            // Clearing the source and production-order/BOM links also empties
                            // FPPBOMID. Because the header loop starts lastREPPBOMID as empty,
                            // these barcodes never trigger a new T_PRD_PPBOMENTRY insert. Their
                            // feed entries get BOM entry number 0, an empty BOM detail id and
                            // FISNEWADD 1. Their empty FSRCFORMID also keeps them out of the BOM
                            // quantity write-back.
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
                        //添加对应的条码信息
                        updateSourceData.Add(guid, noSourceBarcodeList);
                    }

                    //声明库存处理的条码集合
                    var inventoryBarcodeList = boxByBarcodeList.Select(o =>
                    {
                        // inventoryBarcodeList is built before the allocation below runs, and for
                        // no-source barcodes it already holds the cleared source fields. It is
                        // both the pool the allocation draws its working copies from and the list
                        // handed to the inventory check.
                        var b = new BarCodeMsg<BD_BARCODERS2>
                        {
                            FUSEFULDATE = o.FUSEFULDATE
                            ,
                            FSTOCKSTATUSID = o.FSTOCKSTATUSID
                            ,
                            FID = o.FID
                        };
                        // Only the listed fields are carried over. Others, among them FSRCID,
                        // FSRCENTRYID, FSRCDETAILID, FDEPTID and FSUPPLYID, keep whatever the new
                        // object starts with. That is why the fill-in loops further down test for
                        // empty source ids and entry numbers of 0 or less.
                        b.FISBOX = o.FISBOX;
                        b.FBOXBARCODE = o.FBOXBARCODE;
                        b.FBARCODE = o.FBARCODE;
                        b.FBARTYPE = o.FBARTYPE;
                        b.FMATERIALID = o.FMATERIALID;
                        b.FITEMNUMBER = o.FITEMNUMBER;
                        b.FKFDATE = o.FKFDATE;
                        b.FKFPERIOD = o.FKFPERIOD;
                        b.FSTOCKID = o.FSTOCKID;
                        b.FSTOCKLOCID = o.FSTOCKLOCID;
                        b.FUNITID = o.FUNITID;
                        b.FBASEUNITID = o.FBASEUNITID;
                        b.FLOT = o.FLOT;
                        b.FAUXPROPID = o.FAUXPROPID;
                        b.FQTY = o.FQTY;
                        b.FBASEQTY = o.FBASEQTY;
                        b.FSECUNITID = o.FSECUNITID;
                        b.FSECUNITQTY = o.FSECUNITQTY;
                        b.FSRCFORMID = o.FSRCFORMID;
                        b.FSRCBILLNO = o.FSRCBILLNO;
                        b.FSRCINFO = o.FSRCINFO;
                        b.FKEEPERID = o.FKEEPERID;
                        b.FKEEPERTYPEID = o.FKEEPERTYPEID;
                        b.FOWNERID = o.FOWNERID;
                        b.FOWNERTYPEID = o.FOWNERTYPEID;
                        return b;
                    }).ToList();

                    //循环[按FSRCFORMID、FSRCBILLNO、FSRCENTRYID、FDEPTID分组]过滤空源单的分组
                    foreach (var haveSourceGroup in boxByBarcodeList.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FSRCENTRYID, o.FDEPTID }).ToList())
                    {
                        //获取当前源单对应的流程类型单据
                        var selBill = selBillList.FirstOrDefault(b => b.FSRCFORMID.Equals(haveSourceGroup.Key.FSRCFORMID));
                        // Have-source groups are keyed by form, bill number, source entry and
                        // FDEPTID, and each becomes its own header. A source form with no process
                        // configuration aborts the whole request.
                        if (selBill == null)
                        {
                            result.Message = "生产补料异常:" + "源单【" + haveSourceGroup.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return result;
                        }
                        //声明查询源单信息的sqlStr
                        string sqlStr = CheckBill.GetSoureBillData(request.orgID, billType, selBill.FSRCFORMID, haveSourceGroup.Key.FSRCBILLNO, haveSourceGroup.Key.FSRCENTRYID);
                        // GetSoureBillData returns the query text for this source form, bill and
                        // entry. An empty text means no query is configured, and the request
                        // stops.
                        if (sqlStr.IsNullOrWhiteSpace())
                        {
                            result.Message = "生产补料异常:" + "源单【" + haveSourceGroup.Key.FSRCBILLNO + "】查询信息未设置!";
                            return result;
                        }
                        // Organisation stamped on this group's header: the request's orgID when
                        // one is given, otherwise the FCOMPANYID of the first source row.
                        string FOrgID = "";

                        //获取源单数据
                        var sourceData = await _pickMtrlRepository.GetSourceBillDataAsync(sqlStr);
                        // Null or empty source data aborts. From here on sourceData[0] is the
                        // fallback for any source field still empty after allocation.
                        if (sourceData == null || sourceData.Count <= 0)
                        {
                            result.Message = "生产补料异常:" + "源单【" + haveSourceGroup.Key.FSRCBILLNO + "】信息未找到!";
                            return result;
                        }

                        // The group is rejected only if every source row has nothing left. A
                        // single row with a positive FBASEREMINANQTY lets it through.
                        if (sourceData.All(b => b.FBASEREMINANQTY <= 0.00M))
                        {
                            result.Message = "生产补料异常:" + "源单【" + haveSourceGroup.Key.FSRCBILLNO + "】未领数量小于等于零!";
                            return result;
                        }

                        if (request.orgID.IsNullOrWhiteSpace())
                        {
                            FOrgID = sourceData[0].FCOMPANYID;
                        }
                        else
                        {
                            FOrgID = request.orgID;
                        }

                        // This GetBillType call passes the first source row's FBILLTYPEID, so the
                        // bill type can differ from that of no-source headers and of other source
                        // groups. billTypeID is updated by ref and read when this group's header
                        // is built at the end of the loop.
                        result.Message = _pickMtrlRepository.GetBillType(haveSourceGroup.Key.FSRCFORMID, sourceData.First().FBILLTYPEID, selBillList, ref billTypeID);
                        if (string.IsNullOrEmpty(result.Message) == false)
                        {
                            // Stops on an unresolved bill type. Statements for earlier groups
                            // exist only in memory at this point, so nothing has been written yet.
                            return result;
                        }
                        //获取组织控制列表
                        var isCheckLot = selBill.FISCHECKLOT;//组织配置是批次号否比较
                        var isCheckAux = selBill.FISCHECKAUX;//组织配置是辅助属性是否比较
                        var isCheckKfDate = selBill.FISCHECKKFDATE;//组织配置是保质日期是否比较
                        // The quantity control below only rejects REP_PPBOM sources. For other
                        // forms the scanned quantity may exceed what remains, and the excess lands
                        // on the last source row.
                        var isControlQty = selBill.FISCONTROLQTY;//组织配置可控数量
                        var isWholeOut = selBill.FISWHOLEOUT;//组织配置整单出库
                        //循环[按FMATERIALID、FITEMNUMBER、FLOT、FAUXPROPID、FKFDATE分组]
                        var targetIventoryGroup = boxByBarcodeList.Where(b => b.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID).GroupBy(m => new
                        {
                            m.FMATERIALID
                        ,
                            m.FITEMNUMBER
                        ,
                            m.FLOT
                        ,
                            m.FAUXPROPID
                        ,
                            m.FKFDATE
                        });
                        // Barcodes are picked from boxByBarcodeList by FSRCENTRYID alone and
                        // grouped by material, item number, lot, auxiliary property and shelf
                        // date. The distinct keys are copied into TargetGroup objects so the
                        // dimensions the configuration does not compare can be blanked before the
                        // keys are regrouped.
                        var targetList = new List<TargetGroup>();
                        foreach (var item in targetIventoryGroup)
                        {
                            targetList.Add(new TargetGroup
                            {
                                FMATERIALID = item.Key.FMATERIALID
                                ,
                                FITEMNUMBER = item.Key.FITEMNUMBER
                                ,
                                FLOT = item.Key.FLOT
                                ,
                                FAUXPROPID = item.Key.FAUXPROPID
                                ,
                                FKFDATE = item.Key.FKFDATE
                            });
                        }
                        // Blanking an unchecked dimension merges keys that differed only in it.
                        // Example: material M with lots L1 and L2 gives two keys; with isCheckLot
                        // false both become (M, '') and the GroupBy below yields one group, so
                        // both lots draw from the same source rows.
                        if (isCheckLot == false)
                        {
                            targetList.ForEach(t => { t.FLOT = String.Empty; });
                        }
                        if (isCheckAux == false)
                        {
                            targetList.ForEach(t => { t.FAUXPROPID = String.Empty; });
                        }
                        if (isCheckKfDate == false)
                        {
                            targetList.ForEach(t => { t.FKFDATE = String.Empty; });
                        }
                        // target holds one group per distinct key left after blanking. Only each
                        // group's Key is used below; its elements are not.
                        var target = targetList.GroupBy(t => new
                        {
                            t.FMATERIALID
                              ,
                            t.FITEMNUMBER
                              ,
                            t.FLOT
                              ,
                            t.FAUXPROPID
                              ,
                            t.FKFDATE
                        });
                        //声明处理过的条码信息
                        var dealBarCodeMsgList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // For each key, matching source rows and barcodes are selected, validated
                        // and then allocated against each other. The results go into
                        // dealBarCodeMsgList, which becomes this header's barcode list.
                        foreach (var entryGroup in target)
                        {
                            //根据分组条件筛选源单信息
                            var dealSourceDataList = sourceData.Where(s => s.FMATERIALID.Equals(entryGroup.Key.FMATERIALID)).OrderBy(s => s.FSRCENTRYID).ToList();
                            //取出该分组下的条码信息
                            var dealBarCodeMsgListByGroup = inventoryBarcodeList.Where(m => CheckBill.CheckBarCodeUpQuery(m, haveSourceGroup.Key.FSRCENTRYID, entryGroup.Key.FMATERIALID, entryGroup.Key.FLOT
                                                                                                            , entryGroup.Key.FAUXPROPID, entryGroup.Key.FKFDATE, isCheckLot, isCheckAux, false
                                                                                                            , isCheckKfDate)).ToList().CreateDeepCopy();
                            // With lot comparison on, both the source rows and the barcodes are
                            // narrowed to the key's lot. An empty result only aborts for REP_PPBOM
                            // sources. For other forms an empty dealSourceDataList is allowed; the
                            // allocation loop then does nothing, and the barcodes keep their
                            // scanned quantity.
                            if (isCheckLot == true)
                            {
                                dealSourceDataList = dealSourceDataList.Where(s => s.FLOT.Equals(entryGroup.Key.FLOT)).ToList();
                                //批次已检查且筛选后源单数据为空需要抛出异常
                                if ((dealSourceDataList == null || dealSourceDataList.Count <= 0) && haveSourceGroup.Key.FSRCFORMID.Equals("REP_PPBOM"))
                                {
                                    result.Message = "生产补料异常:" + "源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + entryGroup.Key.FITEMNUMBER + "】，批次【" + entryGroup.Key.FLOT + "】信息未找到!";
                                    return result;
                                }
                                //取出该批次下的条码信息
                                dealBarCodeMsgListByGroup = dealBarCodeMsgListByGroup.Where(m => m.FLOT.Equals(entryGroup.Key.FLOT)).ToList();
                            }
                            // Same narrowing and the same REP_PPBOM-only abort, applied to the
                            // auxiliary property.
                            if (isCheckAux == true)
                            {
                                dealSourceDataList = dealSourceDataList.Where(s => s.FAUXPROPID.Equals(entryGroup.Key.FAUXPROPID)).ToList();
                                //辅助属性已检查且筛选后源单数据为空需要抛出异常
                                if ((dealSourceDataList == null || dealSourceDataList.Count <= 0) && haveSourceGroup.Key.FSRCFORMID.Equals("REP_PPBOM"))
                                {
                                    result.Message = "生产补料异常:" + "源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + entryGroup.Key.FITEMNUMBER + "】，辅助属性【" + entryGroup.Key.FAUXPROPID + "】信息未找到!";
                                    return result;
                                }
                                //取出该辅助属性下的条码信息
                                dealBarCodeMsgListByGroup = dealBarCodeMsgListByGroup.Where(m => m.FAUXPROPID.Equals(entryGroup.Key.FAUXPROPID)).ToList();
                            }
                            // Same narrowing for shelf date. The key is compared with string
                            // Equals, so the date text must match exactly.
                            if (isCheckKfDate == true)
                            {
                                dealSourceDataList = dealSourceDataList.Where(s => s.FKFDATE.Equals(entryGroup.Key.FKFDATE)).ToList();
                                //保质日期已检查且筛选后源单数据为空需要抛出异常
                                if ((dealSourceDataList == null || dealSourceDataList.Count <= 0) && haveSourceGroup.Key.FSRCFORMID.Equals("REP_PPBOM"))
                                {
                                    result.Message = "生产补料异常:" + "源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + entryGroup.Key.FITEMNUMBER + "】，保质日期【" + entryGroup.Key.FKFDATE + "】信息未找到!";
                                    return result;
                                }
                                //取出该保质日期下的条码信息
                                dealBarCodeMsgListByGroup = dealBarCodeMsgListByGroup.Where(m => m.FKFDATE.Equals(entryGroup.Key.FKFDATE)).ToList();
                            }
                            // Compares the barcodes' summed base quantity with the filtered rows'
                            // summed remaining base quantity. Example: barcodes of 6 and 5 (total
                            // 11) against rows with 4 and 5 left (total 9) are rejected for
                            // REP_PPBOM; other forms pass.
                            if (isControlQty == true)
                            {
                                //生产补料条码数量大于源单可领数量
                                if (dealBarCodeMsgListByGroup.Sum(m => m.FBASEQTY) > dealSourceDataList.Sum(s => s.FBASEREMINANQTY) && haveSourceGroup.Key.FSRCFORMID.Equals("REP_PPBOM"))
                                {
                                    result.Message = "生产补料异常:" + "源单【" + haveSourceGroup.Key.FSRCBILLNO + "】中物料【" + entryGroup.Key.FITEMNUMBER + "】，扫描数量【" + dealBarCodeMsgListByGroup.Sum(m => m.FBASEQTY) + "】大于可领数量【" + dealSourceDataList.Sum(s => s.FBASEREMINANQTY) + "】!";
                                    return result;
                                }
                            }
                            //声明条码列表集合
                            List<BarCodeMsg<BD_BARCODERS2>> barCodeMsgList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            //按批次遍历条码
                            foreach (var barCodeMsg in dealBarCodeMsgListByGroup)
                            {
                                //遍历一次初始化筛选数量
                                decimal fBarCodeQty = barCodeMsg.FBASEQTY;
                                //是否为第一次重赋值条码集合标志 == true 取 false copy
                                bool isFirstCopy = true;
                                //按条码部分领料的对应源单信息
                                for (var index = 0; index < dealSourceDataList.Count && fBarCodeQty > 0.00M; index++)
                                {
                                    // Each barcode walks the source rows in FSRCENTRYID order
                                    // until its quantity is used up. Each row's FBASEREMINANQTY in
                                    // dealSourceDataList is reduced, so later barcodes see only
                                    // what is left. The first row touched is written onto the
                                    // barcode itself, and every further row onto a CreateDeepCopy
                                    // added to barCodeMsgList. Example: a barcode of 10 over rows
                                    // with 4, 3 and 5 left gives the barcode 4 (row 1), a copy 3
                                    // (row 2) and a copy 3 (row 3), leaving 2 on row 3.
                                    decimal fReminIndexNumber = dealSourceDataList[index].FBASEREMINANQTY;
                                    //源单可领数量足够
                                    if (fReminIndexNumber >= fBarCodeQty)
                                    {
                                        //减去源单可制单量
                                        dealSourceDataList[index].FBASEREMINANQTY = fReminIndexNumber - fBarCodeQty;
                                        //第一次直接赋值条码
                                        if (isFirstCopy == true)
                                        {
                                            //改变控制变量
                                            isFirstCopy = false;
                                            //操作主字段
                                            barCodeMsg.FBASEQTY = fBarCodeQty;
                                            //操作主数量
                                            barCodeMsg.FQTY = _pickMtrlRepository.GetQty2(barCodeMsg.FMATERIALID, barCodeMsg.FBASEUNITID, barCodeMsg.FUNITID, fBarCodeQty);

                                            //操作来源信息
                                            barCodeMsg.FSRCID = dealSourceDataList[index].FSRCID;
                                            // The chosen row's source ids replace the barcode's
                                            // own, so the feed entry and the later BOM update
                                            // point at the row actually drawn from. FQTY above is
                                            // recomputed by GetQty2 from the base quantity just
                                            // assigned, so it follows the split.
                                            barCodeMsg.FSRCENTRYID = dealSourceDataList[index].FSRCENTRYID;
                                            barCodeMsg.FSRCDETAILID = dealSourceDataList[index].FSRCDETAILID;
                                            barCodeMsg.FSRCBILLNO = dealSourceDataList[index].FSRCBILLNO;

                                            // The row's production-order link is copied too. Its
                                            // FMODETIALID field supplies the barcode's
                                            // FMODETAILID.
                                            barCodeMsg.FSRCINFO.FMOID = dealSourceDataList[index].FMOID;
                                            barCodeMsg.FSRCINFO.FMOENTRYID = dealSourceDataList[index].FMOENTRYID;
                                            barCodeMsg.FSRCINFO.FMOBILLNO = dealSourceDataList[index].FMOBILLNO;
                                            barCodeMsg.FSRCINFO.FMODETAILID = dealSourceDataList[index].FMODETIALID;

                                            // FPPBOMENTRYID and FPPBOMDETAILID are set only by
                                            // allocation; the fill-in loops further down never
                                            // touch them. A barcode never matched to a row
                                            // therefore reaches the header loop without them.
                                            barCodeMsg.FSRCINFO.FPPBOMID = dealSourceDataList[index].FPPBOMID;
                                            barCodeMsg.FSRCINFO.FPPBOMBILLNO = dealSourceDataList[index].FPPBOMBILLNO;
                                            barCodeMsg.FSRCINFO.FPPBOMENTRYID = dealSourceDataList[index].FPPBOMENTRYID;
                                            barCodeMsg.FSRCINFO.FPPBOMDETAILID = dealSourceDataList[index].FPPBOMDETAILID;
                                        }
                                        //不为第一次重新初始化来源并添加条码信息到列表
                                        else
                                        {
                                            // The copy carries the barcode's other fields,
                                            // FBARCODE included, but gets its own quantity and
                                            // source row. GetQty2 uses the original barcode's
                                            // material and units, which the copy has as well.
                                            var copyBarcode = barCodeMsg.CreateDeepCopy();
                                            //操作主字段
                                            copyBarcode.FBASEQTY = fBarCodeQty;
                                            //操作主数量
                                            copyBarcode.FQTY = _pickMtrlRepository.GetQty2(barCodeMsg.FMATERIALID, barCodeMsg.FBASEUNITID, barCodeMsg.FUNITID, fBarCodeQty);

                                            //操作来源信息
                                            copyBarcode.FSRCID = dealSourceDataList[index].FSRCID;
                                            copyBarcode.FSRCENTRYID = dealSourceDataList[index].FSRCENTRYID;
                                            copyBarcode.FSRCDETAILID = dealSourceDataList[index].FSRCDETAILID;
                                            copyBarcode.FSRCBILLNO = dealSourceDataList[index].FSRCBILLNO;

                                            copyBarcode.FSRCINFO.FMOID = dealSourceDataList[index].FMOID;
                                            copyBarcode.FSRCINFO.FMOENTRYID = dealSourceDataList[index].FMOENTRYID;
                                            copyBarcode.FSRCINFO.FMOBILLNO = dealSourceDataList[index].FMOBILLNO;
                                            copyBarcode.FSRCINFO.FMODETAILID = dealSourceDataList[index].FMODETIALID;

                                            copyBarcode.FSRCINFO.FPPBOMID = dealSourceDataList[index].FPPBOMID;
                                            copyBarcode.FSRCINFO.FPPBOMBILLNO = dealSourceDataList[index].FPPBOMBILLNO;
                                            copyBarcode.FSRCINFO.FPPBOMENTRYID = dealSourceDataList[index].FPPBOMENTRYID;
                                            copyBarcode.FSRCINFO.FPPBOMDETAILID = dealSourceDataList[index].FPPBOMDETAILID;
                                            // Copies are kept apart in barCodeMsgList, while the
                                            // original barcode stays in dealBarCodeMsgListByGroup.
                                            // Both lists are appended to the header's barcodes
                                            // after the fill-in loops.
                                            barCodeMsgList.Add(copyBarcode);
                                        }
                                        //清空条码数量
                                        fBarCodeQty = 0.00M;
                                    }
                                    else
                                    {
                                        //完全领用
                                        dealSourceDataList[index].FBASEREMINANQTY = 0.00M;
                                        //如果是最后一个源单则不截取
                                        if (index == dealSourceDataList.Count - 1)
                                        {
                                            //第一次直接赋值条码
                                            if (isFirstCopy == true)
                                            {
                                                //改变控制变量
                                                isFirstCopy = false;
                                                // On the last row the whole unassigned remainder
                                                // goes to that row, even beyond what the row had
                                                // left, so no scanned quantity is dropped. Example:
                                                // a barcode of 10 over rows with 4 and 3 gives 4 to
                                                // row 1 and 6 to row 2, and row 2's remainder is set
                                                // to 0 rather than -3.
                                                barCodeMsg.FBASEQTY = fBarCodeQty;
                                                barCodeMsg.FQTY = _pickMtrlRepository.GetQty2(barCodeMsg.FMATERIALID, barCodeMsg.FBASEUNITID, barCodeMsg.FUNITID, fBarCodeQty);
                                                //操作来源信息
                                                barCodeMsg.FSRCID = dealSourceDataList[index].FSRCID;
                                                barCodeMsg.FSRCENTRYID = dealSourceDataList[index].FSRCENTRYID;
                                                barCodeMsg.FSRCDETAILID = dealSourceDataList[index].FSRCDETAILID;
                                                barCodeMsg.FSRCBILLNO = dealSourceDataList[index].FSRCBILLNO;

                                                barCodeMsg.FSRCINFO.FMOID = dealSourceDataList[index].FMOID;
                                                barCodeMsg.FSRCINFO.FMOENTRYID = dealSourceDataList[index].FMOENTRYID;
                                                barCodeMsg.FSRCINFO.FMOBILLNO = dealSourceDataList[index].FMOBILLNO;
                                                barCodeMsg.FSRCINFO.FMODETAILID = dealSourceDataList[index].FMODETIALID;

                                                barCodeMsg.FSRCINFO.FPPBOMID = dealSourceDataList[index].FPPBOMID;
                                                barCodeMsg.FSRCINFO.FPPBOMBILLNO = dealSourceDataList[index].FPPBOMBILLNO;
                                                barCodeMsg.FSRCINFO.FPPBOMENTRYID = dealSourceDataList[index].FPPBOMENTRYID;
                                                barCodeMsg.FSRCINFO.FPPBOMDETAILID = dealSourceDataList[index].FPPBOMDETAILID;
                                            }
                                            //不为第一次重新初始化来源并添加条码信息到列表
                                            else
                                            {
                                                // Same copy pattern as above, carrying the barcode's
                                                // remaining quantity instead of the row's balance.
                                                var copyBarcode = barCodeMsg.CreateDeepCopy();
                                                copyBarcode.FBASEQTY = fBarCodeQty;
                                                copyBarcode.FQTY = _pickMtrlRepository.GetQty2(barCodeMsg.FMATERIALID, barCodeMsg.FBASEUNITID, barCodeMsg.FUNITID, fBarCodeQty);
                                                //操作来源信息
                                                copyBarcode.FSRCID = dealSourceDataList[index].FSRCID;
                                                copyBarcode.FSRCENTRYID = dealSourceDataList[index].FSRCENTRYID;
                                                copyBarcode.FSRCDETAILID = dealSourceDataList[index].FSRCDETAILID;
                                                copyBarcode.FSRCBILLNO = dealSourceDataList[index].FSRCBILLNO;

                                                copyBarcode.FSRCINFO.FMOID = dealSourceDataList[index].FMOID;
                                                copyBarcode.FSRCINFO.FMOENTRYID = dealSourceDataList[index].FMOENTRYID;
                                                copyBarcode.FSRCINFO.FMOBILLNO = dealSourceDataList[index].FMOBILLNO;
                                                copyBarcode.FSRCINFO.FMODETAILID = dealSourceDataList[index].FMODETIALID;

                                                copyBarcode.FSRCINFO.FPPBOMID = dealSourceDataList[index].FPPBOMID;
                                                copyBarcode.FSRCINFO.FPPBOMBILLNO = dealSourceDataList[index].FPPBOMBILLNO;
                                                copyBarcode.FSRCINFO.FPPBOMENTRYID = dealSourceDataList[index].FPPBOMENTRYID;
                                                copyBarcode.FSRCINFO.FPPBOMDETAILID = dealSourceDataList[index].FPPBOMDETAILID;
                                                barCodeMsgList.Add(copyBarcode);
                                            }
                                            //清空条码数量
                                            fBarCodeQty = 0.00M;
                                        }
                                        else
                                        {
                                            //第一次直接赋值条码
                                            if (isFirstCopy == true)
                                            {
                                                //改变控制变量
                                                isFirstCopy = false;
                                                //操作主字段
                                                barCodeMsg.FBASEQTY = fReminIndexNumber;
                                                // Not the last row: only the row's balance is taken,
                                                // and the loop continues with fBarCodeQty reduced by
                                                // that balance.
                                                barCodeMsg.FQTY = _pickMtrlRepository.GetQty2(barCodeMsg.FMATERIALID, barCodeMsg.FBASEUNITID, barCodeMsg.FUNITID, fReminIndexNumber);

                                                //操作来源信息
                                                barCodeMsg.FSRCID = dealSourceDataList[index].FSRCID;
                                                barCodeMsg.FSRCENTRYID = dealSourceDataList[index].FSRCENTRYID;
                                                barCodeMsg.FSRCDETAILID = dealSourceDataList[index].FSRCDETAILID;
                                                barCodeMsg.FSRCBILLNO = dealSourceDataList[index].FSRCBILLNO;

                                                barCodeMsg.FSRCINFO.FMOID = dealSourceDataList[index].FMOID;
                                                barCodeMsg.FSRCINFO.FMOENTRYID = dealSourceDataList[index].FMOENTRYID;
                                                barCodeMsg.FSRCINFO.FMOBILLNO = dealSourceDataList[index].FMOBILLNO;
                                                barCodeMsg.FSRCINFO.FMODETAILID = dealSourceDataList[index].FMODETIALID;

                                                barCodeMsg.FSRCINFO.FPPBOMID = dealSourceDataList[index].FPPBOMID;
                                                barCodeMsg.FSRCINFO.FPPBOMBILLNO = dealSourceDataList[index].FPPBOMBILLNO;
                                                barCodeMsg.FSRCINFO.FPPBOMENTRYID = dealSourceDataList[index].FPPBOMENTRYID;
                                                barCodeMsg.FSRCINFO.FPPBOMDETAILID = dealSourceDataList[index].FPPBOMDETAILID;
                                            }
                                            //不为第一次Copy
                                            else
                                            {
                                                // Same as the first-touch branch, but on a copy,
                                                // because the barcode itself already holds an
                                                // earlier row.
                                                var copyBarcode = barCodeMsg.CreateDeepCopy();
                                                //操作主字段
                                                copyBarcode.FBASEQTY = fReminIndexNumber;
                                                copyBarcode.FQTY = _pickMtrlRepository.GetQty2(barCodeMsg.FMATERIALID, barCodeMsg.FBASEUNITID, barCodeMsg.FUNITID, fReminIndexNumber);
                                                //操作来源信息
                                                copyBarcode.FSRCID = dealSourceDataList[index].FSRCID;
                                                copyBarcode.FSRCENTRYID = dealSourceDataList[index].FSRCENTRYID;
                                                copyBarcode.FSRCDETAILID = dealSourceDataList[index].FSRCDETAILID;
                                                copyBarcode.FSRCBILLNO = dealSourceDataList[index].FSRCBILLNO;

                                                copyBarcode.FSRCINFO.FMOID = dealSourceDataList[index].FMOID;
                                                copyBarcode.FSRCINFO.FMOENTRYID = dealSourceDataList[index].FMOENTRYID;
                                                copyBarcode.FSRCINFO.FMOBILLNO = dealSourceDataList[index].FMOBILLNO;
                                                copyBarcode.FSRCINFO.FMODETAILID = dealSourceDataList[index].FMODETIALID;

                                                copyBarcode.FSRCINFO.FPPBOMID = dealSourceDataList[index].FPPBOMID;
                                                copyBarcode.FSRCINFO.FPPBOMBILLNO = dealSourceDataList[index].FPPBOMBILLNO;
                                                copyBarcode.FSRCINFO.FPPBOMENTRYID = dealSourceDataList[index].FPPBOMENTRYID;
                                                copyBarcode.FSRCINFO.FPPBOMDETAILID = dealSourceDataList[index].FPPBOMDETAILID;
                                                barCodeMsgList.Add(copyBarcode);
                                            }
                                            //减去数量
                                            fBarCodeQty = fBarCodeQty - fReminIndexNumber;
                                        }
                                    }
                                }
                            }
                            //赋值拆分出的条码的来源信息
                            foreach (var barCodeMsg in barCodeMsgList)
                            {
                                // Any source field still empty, or an entry number of 0 or less,
                                // is filled from sourceData[0], the first row the query returned,
                                // not from the filtered rows. For copies this only matters when
                                // the chosen row itself had empty ids.
                                if (barCodeMsg.FSRCID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCID = sourceData[0].FSRCID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCBILLNO.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCBILLNO = sourceData[0].FSRCBILLNO.ToStringEx();
                                }
                                if (barCodeMsg.FSRCDETAILID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCDETAILID = sourceData[0].FSRCDETAILID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCENTRYID.ToInt() <= 0)
                                {
                                    barCodeMsg.FSRCENTRYID = sourceData[0].FSRCENTRYID.ToInt();
                                }

                                // Production-order links get the same fill-in. The source row's
                                // FMODETIALID supplies FMODETAILID.
                                if (barCodeMsg.FSRCINFO.FMOID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FMOID = sourceData[0].FMOID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCINFO.FMOBILLNO.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FMOBILLNO = sourceData[0].FMOBILLNO.ToStringEx();
                                }
                                if (barCodeMsg.FSRCINFO.FMODETAILID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FMODETAILID = sourceData[0].FMODETIALID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCINFO.FMOENTRYID.ToInt() <= 0)
                                {
                                    barCodeMsg.FSRCINFO.FMOENTRYID = sourceData[0].FMOENTRYID.ToInt();
                                }

                                // Only FPPBOMID and FPPBOMBILLNO are filled here. The BOM entry
                                // number and detail id stay as they are, so the header loop can
                                // see them as missing and insert a new BOM row under this
                                // FPPBOMID.
                                if (barCodeMsg.FSRCINFO.FPPBOMID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FPPBOMID = sourceData[0].FPPBOMID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCINFO.FPPBOMBILLNO.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FPPBOMBILLNO = sourceData[0].FPPBOMBILLNO.ToStringEx();
                                }
                            }
                            //赋值源单没有的条码信息
                            foreach (var barCodeMsg in dealBarCodeMsgListByGroup)
                            {
                                // Same fill-in for the original barcodes. This includes those
                                // whose filtered source list was empty and that never went through
                                // allocation.
                                if (barCodeMsg.FSRCID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCID = sourceData[0].FSRCID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCBILLNO.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCBILLNO = sourceData[0].FSRCBILLNO.ToStringEx();
                                }
                                if (barCodeMsg.FSRCDETAILID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCDETAILID = sourceData[0].FSRCDETAILID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCENTRYID.ToInt() <= 0)
                                {
                                    barCodeMsg.FSRCENTRYID = sourceData[0].FSRCENTRYID.ToInt();
                                }

                                if (barCodeMsg.FSRCINFO.FMOID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FMOID = sourceData[0].FMOID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCINFO.FMOBILLNO.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FMOBILLNO = sourceData[0].FMOBILLNO.ToStringEx();
                                }
                                if (barCodeMsg.FSRCINFO.FMODETAILID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FMODETAILID = sourceData[0].FMODETIALID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCINFO.FMOENTRYID.ToInt() <= 0)
                                {
                                    barCodeMsg.FSRCINFO.FMOENTRYID = sourceData[0].FMOENTRYID.ToInt();
                                }

                                // As above, the BOM entry number and detail id are left alone.
                                if (barCodeMsg.FSRCINFO.FPPBOMID.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FPPBOMID = sourceData[0].FPPBOMID.ToStringEx();
                                }
                                if (barCodeMsg.FSRCINFO.FPPBOMBILLNO.ToStringEx().IsNullOrEmpty())
                                {
                                    barCodeMsg.FSRCINFO.FPPBOMBILLNO = sourceData[0].FPPBOMBILLNO.ToStringEx();
                                }
                            }
                            // Split copies go before originals. Through GroupBy's first-seen
                            // ordering in the header loop, this decides the order of the feed
                            // entries.
                            dealBarCodeMsgList.AddRange(barCodeMsgList);
                            dealBarCodeMsgList.AddRange(dealBarCodeMsgListByGroup);
                        }
                        //声明表头键值
                        var guid = Guid.NewGuid().ToStringEx();
                        //添加表头信息
                        headList.Add(guid, new HEAD
                        {
                            FBILLTYPEID = billTypeID
                        ,
                            FINTERID = guid
                        ,
                            FTYPEID = 2
                        ,
                            FDEPTID = haveSourceGroup.Key.FDEPTID
                        ,
                            FTRANTYPE = billType
                        ,
                            FSRCFORMID = haveSourceGroup.Key.FSRCFORMID
                        ,
                            FSRCBILLNO = haveSourceGroup.Key.FSRCBILLNO
                        ,
                            FISSYNTOERP = selBill.FCANSYNERP
                        ,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        ,
                            FCOMPANYID = FOrgID
                        });
                        //添加对应的条码信息[guid]
                        updateSourceData.Add(guid, dealBarCodeMsgList);
                    }

                    #region 检测是否出入库
                    //声明执行Sql集合
                    var exeSqlStrList = new List<string>();
                    //检测是否出入库
                    var queryInventoryStr = _pickMtrlRepository.GetUpdateInventoryQtySqlStr(request.orgID, inventoryBarcodeList, false, ref exeSqlStrList);
                    //检测是否存在
                    if (queryInventoryStr.IsNullOrWhiteSpace() == false)
                    {
                        // GetUpdateInventoryQtySqlStr gets exeSqlStrList by ref, so any statements
                        // it adds run in the same transaction and ahead of the document inserts. A
                        // non-empty return is an error text and aborts before any document SQL is
                        // built.
                        result.Message = queryInventoryStr;
                        return result;
                    }
                    #endregion

                    #region 初始化条件
                    //声明分录行号
                    var entryID = 1;
                    //声明执行Sql的字符串
                    var sqlString = string.Empty;
                    //声明条码状态集合
                    var updateBarcodeList = new Dictionary<string, TBarStatus>();
                    #endregion

                    // Second phase: each header's barcodes become feed entries, optional new
                    // T_PRD_PPBOMENTRY rows, BOM quantity updates, barcode statuses and the header
                    // insert. Apart from the lookups through context and CreateBillNo, nothing is
                    // executed here; statements are only queued.
                    foreach (var head in headList)
                    {
                        //获取表头对应的条码信息
                        var barcodes = updateSourceData.First(o => o.Key == head.Key);
                        // First by key always finds an entry, because every header was added
                        // together with its barcode list. The null check only matters if a stored
                        // list is itself null.
                        if (barcodes.Value != null)
                        {
                            //按条码信息分组
                            var dataGroup = barcodes.Value.GroupBy(o => new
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
                            // Entry numbering and BOM insertion state restart for each header.
                            // fMaxEntryID and ppbomDetailId persist across the groups of one
                            // header, so a group without BOM links that does not trigger its own
                            // insert reuses the values of the last row inserted.
                            entryID = 1;
                            var fMaxEntryID = 0;
                            var fmaxReplaceGroup = 0;
                            var lastREPPBOMID = string.Empty;
                            var ppbomDetailId = string.Empty;
                            // Each group of identical key fields becomes one feed entry with
                            // summed FQTY, FBASEQTY and FSECUNITQTY. Barcodes sharing lot,
                            // location, source row and BOM link therefore collapse into one line.
                            foreach (var data in dataGroup)
                            {
                                //分录明细ID
                                var materialDetailId = Guid.NewGuid().ToString();
                                //汇总数量
                                var FQTY = data.Sum(o => o.FQTY);
                                //汇总基本数量
                                var FBASEQTY = data.Sum(o => o.FBASEQTY);
                                //汇总辅助数量
                                var FSECUNITQTY = data.Sum(o => o.FSECUNITQTY);
                                //如果用料清单分录ID为空且分录行号为空且与上一个用料清单不同则新增用料清单分录
                                if (data.Key.FPPBOMDETAILID.ToStringEx().IsNullOrEmpty() && data.Key.FPPBOMENTRYID.ToInt() <= 0 && lastREPPBOMID != data.Key.FPPBOMID)
                                {
                                    // A new BOM entry is inserted only when the group has neither
                                    // a BOM detail id nor an entry number and its FPPBOMID differs
                                    // from the last one inserted in this header. Consecutive
                                    // groups with the same FPPBOMID share one inserted row, and
                                    // groups with an empty FPPBOMID never insert.
                                    lastREPPBOMID = data.Key.FPPBOMID;
                                    //获取用料清单最大行号与最大替代组
                                    fMaxEntryID = context.Database.SqlQueryString("SELECT MAX(FENTRYID) AS FENTRYID\r\n                                                                            FROM T_PRD_PPBOMENTRY \r\n                                                                            WHERE FINTERID='" + EscapeSqlValue(data.Key.FPPBOMID) + "'").ToInt();
                                    fmaxReplaceGroup = context.Database.SqlQueryString("SELECT MAX(FREPLACEGROUP) AS FREPLACEGROUP\r\n                                                                            FROM T_PRD_PPBOMENTRY \r\n                                                                            WHERE FINTERID='" + EscapeSqlValue(data.Key.FPPBOMID) + "'").ToInt();
                                    ppbomDetailId = Guid.NewGuid().ToStringEx();
                                    // The new row is flagged FISNEWADD 1 and starts with zero
                                    // base, must and picked quantities; the write-back UPDATE
                                    // further down adds the fed quantity to them. All values pass
                                    // through EscapeSqlValues before string.Format splices them
                                    // in.
                                    sqlString = string.Format("INSERT INTO T_PRD_PPBOMENTRY\r\n                                            (\r\n                                            UID,\r\n                                            FINTERID,\r\n                                            FDETAILID,\r\n                                            FREPLACEGROUP,\r\n                                            FENTRYID,\r\n                                            FMATERIALID,\r\n                                            FMATERIALTYPE,\r\n                                            FBASEUNITID,\r\n                                            FBASEQTY,\r\n                                            FCOMMONUNITID,\r\n                                            FUSERATE,\r\n                                            FSTOCKID,\r\n                                            FSTOCKLOCID,\r\n                                            FSTOCKSTATUSID,\r\n                                            FNUMERATOR,\r\n                                            FDENOMINATOR,\r\n                                            FOPERID,\r\n                                            FMUSTQTY,\r\n                                            FPICKEDQTY,\r\n                                            FPICKEDBASEQTY,\r\n                                            FNOPICKEDQTY,\r\n                                            FNOPICKEDBASEQTY,\r\n                                            FSENDITEMDATE,\r\n                                            FAUXPROPID,\r\n                                            FLOT,\r\n                                            FISNEWADD\r\n                                            )\r\n                                            VALUES\r\n                                            (\r\n                                            '{0}',\r\n                                            '{1}',\r\n                                            '{2}',\r\n                                            {3},\r\n                                            {4},\r\n                                            '{5}',\r\n                                            1,\r\n                                            '{6}',\r\n                                            0,\r\n                                            '{7}',\r\n                                            100,\r\n                                            '{8}',\r\n                                            '{9}',\r\n                                            '{10}',\r\n                                            0,\r\n                                            1,\r\n                                            '0',\r\n                                            0,\r\n                                            0,\r\n                                            0,\r\n                                            0,\r\n                                            0,\r\n                                            '{11}',\r\n                                            '{12}',\r\n                                            '{13}',\r\n                                            1\r\n                                            )\r\n                                            ",
                                        EscapeSqlValues(
                                            Guid.NewGuid().ToString(),
                                            data.Key.FPPBOMID,
                                            ppbomDetailId,
                                            ++fmaxReplaceGroup,
                                            ++fMaxEntryID,
                                            data.Key.FMATERIALID,
                                            data.Key.FBASEUNITID,
                                            data.Key.FUNITID,
                                            data.Key.FSTOCKID,
                                            data.Key.FSTOCKLOCID,
                                            data.Key.FSTOCKSTATUSID,
                                            DateTime.Now,
                                            data.Key.FAUXPROPID,
                                            data.Key.FLOT));
                                    //加入集合进行执行
                                    exeSqlStrList.Add(sqlString);
                                }
                                //判断是否为新增的用料清单分录
                                var isNewAdd = 0;
                                // An empty detail id means the entry points at a BOM row created
                                // in this request, or at none, so it is marked new. Otherwise the
                                // existing row's FISNEWADD is read and carried over.
                                if (data.Key.FPPBOMDETAILID.IsNullOrEmpty())
                                {
                                    isNewAdd = 1;
                                }
                                else
                                {
                                    //查询是否新增
                                    if (context.Database.SqlQueryString("SELECT FISNEWADD FROM T_PRD_PPBOMENTRY WHERE FDETAILID='" + EscapeSqlValue(data.Key.FPPBOMDETAILID) + "'").ToBoolean())
                                    {
                                        isNewAdd = 1;
                                    }
                                    else
                                    {
                                        isNewAdd = 0;
                                    }
                                }
                                // head.Key goes into FINTERID, and entryID numbers the entries 1,
                                // 2, 3 and so on within the header. Production-order and BOM entry
                                // numbers go into the ENTRYSEQ columns and their detail ids into
                                // the ENTRYID columns. FID fills FWORKSHOPID, and FQTY fills both
                                // FACTUALQTY and FAPPQTY.
                                sqlString =
                                    "INSERT INTO T_PRD_FEEDMTRLENTRY\r\n                                   (\r\n                                       UID,\r\n                                       FINTERID,\r\n                                       FENTRYID,\r\n                                       FDETAILID,\r\n                                       FSRCFORMID,\r\n                                       FSRCID,\r\n                                       FSRCBILLNO,\r\n                                       FSRCENTRYID,\r\n                                       FSRCDETAILID,\r\n                                       FMOID,\r\n                                       FMOBILLNO,\r\n                                       FMOENTRYSEQ,\r\n                                       FMOENTRYID,\r\n                                       FPPBOMID,\r\n                                       FPPBOMBILLNO,\r\n                                       FPPBOMENTRYSEQ,\r\n                                       FPPBOMENTRYID,\r\n                                       FISNEWADD,\r\n                                       FMATERIALID,\r\n                                       FLOT,\r\n                                       FAUXPROPID,\r\n                                       FWORKSHOPID,\r\n                                       FSTOCKID,\r\n                                       FSTOCKLOCID,\r\n                                       FUNITID,\r\n                                       FBASEUNITID,\r\n                                       FACTUALQTY,\r\n                                       FAPPQTY,\r\n                                       FBASEUNITQTY,\r\n                                       FSUPPLYID,\r\n                                       FSECUNITID,\r\n                                       FSECUNITQTY,\r\n                                       FKEEPERID,\r\n                                       FKEEPERTYPEID,\r\n                                       FOWNERID,\r\n                                       FOWNERTYPEID,\r\n                                       FSTOCKSTATUSID";
                                // The column list and the value list add the two date columns only
                                // when FKFDATE parses as a date. The two checks must stay
                                // identical, or the column and value counts would differ.
                                if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                                {
                                    sqlString += ",FKFDATE,FUSEFULDATE";
                                }
                                // When the group has no BOM entry number, fMaxEntryID is used;
                                // when it has no detail id, ppbomDetailId is used. Both come from
                                // the most recent insert in this header, or are 0 and empty if
                                // there was none.
                                sqlString += string.Format(")\r\n                                   VALUES\r\n                                   (\r\n                                       '{0}',\r\n                                       '{1}',\r\n                                       '{2}',\r\n                                       '{3}',\r\n                                       '{4}',\r\n                                       '{5}',\r\n                                       '{6}',\r\n                                        {7},\r\n                                       '{8}',\r\n                                       '{9}',\r\n                                       '{10}',\r\n                                        {11},\r\n                                       '{12}',\r\n                                       '{13}',\r\n                                       '{14}',\r\n                                        {15},\r\n                                       '{16}',\r\n                                        {17},\r\n                                       '{18}',\r\n                                       '{19}',\r\n                                       '{20}',\r\n                                       '{21}',\r\n                                       '{22}',\r\n                                       '{23}',\r\n                                       '{24}',\r\n                                       '{25}',\r\n                                        {26},\r\n                                        {27},\r\n                                        {28},\r\n                                       '{29}',\r\n                                       '{30}',\r\n                                        {31},\r\n                                       '{32}',\r\n                                       '{33}',\r\n                                       '{34}',\r\n                                       '{35}',\r\n                                       '{36}'",
                                    EscapeSqlValues(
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
                                        data.Key.FPPBOMDETAILID.ToStringEx().IsNullOrEmpty() ? ppbomDetailId : data.Key.FPPBOMDETAILID,
                                        isNewAdd,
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
                                        data.Key.FSTOCKSTATUSID));
                                if (CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()))
                                {
                                    // FUSEFULDATE is written whenever FKFDATE is a date, without a
                                    // check of its own.
                                    sqlString += ",'" + EscapeSqlValue(data.Key.FKFDATE) + "','" + EscapeSqlValue(data.Key.FUSEFULDATE) + "'";
                                }
                                // Closes the VALUES list opened in the format string, after the
                                // optional date values.
                                sqlString += ")";
                                //加入集合进行执行
                                exeSqlStrList.Add(sqlString);
                                //将新增的用料清单分录信息写回条码
                                barcodes.Value.Where(o => data.Contains(o)).ForEach(o =>
                                {
                                    // Barcodes of this group that had no BOM link now get the
                                    // inserted row's ids. The next loop groups by FPPBOMDETAILID,
                                    // so its update then reaches the new row instead of an empty
                                    // id.
                                    if (o.FSRCINFO.FPPBOMDETAILID.ToStringEx().IsNullOrEmpty())
                                    {
                                        o.FSRCINFO.FPPBOMDETAILID = ppbomDetailId;
                                    }
                                    if (o.FSRCINFO.FPPBOMENTRYID.ToInt() <= 0)
                                    {
                                        o.FSRCINFO.FPPBOMENTRYID = fMaxEntryID;
                                    }
                                });
                            }
                            //按FSRCFORMID、FSRCDETAILID、FPPBOMDETAILID分组回写用料清单
                            foreach (var haveSourceGroup in barcodes.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty()).GroupBy(o => new
                            {
                                o.FSRCFORMID
                            ,
                                o.FSRCDETAILID
                            ,
                                o.FSRCINFO.FPPBOMDETAILID
                            }))
                            {
                                // BOM write-back: barcodes with a real source form, neither empty
                                // nor the text "null", are summed per source form, source detail
                                // and BOM detail.
                                var factQty = haveSourceGroup.Sum(m => m.FQTY);
                                var baseFactQty = haveSourceGroup.Sum(m => m.FBASEQTY);
                                switch (haveSourceGroup.Key.FSRCFORMID)
                                {
                                    case "PRD_MO":
                                        // For PRD_MO sources only the production BOM row changes:
                                        // picked and must quantities both rise by the fed amount,
                                        // and the not-picked columns are set from the increased
                                        // values. Example: must 10, picked 6 and fed 3 give picked
                                        // 9, must 13 and not-picked (10+3)-(6+3)=4.
                                        exeSqlStrList.Add(string.Format("UPDATE T_PRD_PPBOMENTRY\r\n                                                SET FPICKEDQTY=FPICKEDQTY+{0},\r\n                                                    FPICKEDBASEQTY=FPICKEDBASEQTY+{1},\r\n                                                    FMUSTQTY=FMUSTQTY+{2}, \r\n                                                    FBASEQTY=FBASEQTY+{3},\r\n                                                    FNOPICKEDQTY=((FMUSTQTY+{4})-(FPICKEDQTY+{5})),\r\n                                                    FNOPICKEDBASEQTY=((FBASEQTY+{6})-(FPICKEDBASEQTY+{7}))\r\n                                                WHERE FDETAILID='{8}';",
                                            EscapeSqlValues(factQty, baseFactQty, factQty, baseFactQty, factQty, factQty, baseFactQty, baseFactQty, haveSourceGroup.Key.FPPBOMDETAILID)));
                                        break;
                                    case "REP_PPBOM":
                                        // REP_PPBOM sources update the same production BOM row and
                                        // also raise the picked quantities on T_REP_PPBOMENTRY,
                                        // matched by the source detail id. Any other source form
                                        // gets no BOM update.
                                        exeSqlStrList.Add(string.Format("UPDATE T_PRD_PPBOMENTRY\r\n                                                SET FPICKEDQTY=FPICKEDQTY+{0},\r\n                                                    FPICKEDBASEQTY=FPICKEDBASEQTY+{1},\r\n                                                    FMUSTQTY=FMUSTQTY+{2}, \r\n                                                    FBASEQTY=FBASEQTY+{3},\r\n                                                    FNOPICKEDQTY=((FMUSTQTY+{4})-(FPICKEDQTY+{5})),\r\n                                                    FNOPICKEDBASEQTY=((FBASEQTY+{6})-(FPICKEDBASEQTY+{7}))\r\n                                                WHERE FDETAILID='{8}';\r\n                                           UPDATE T_REP_PPBOMENTRY\r\n                                                SET FPICKEDQTY=FPICKEDQTY+{9}, \r\n                                                    FPICKEDBASEQTY=FPICKEDBASEQTY+{10}\r\n                                                WHERE FDETAILID='{11}';",
                                            EscapeSqlValues(factQty, baseFactQty, factQty, baseFactQty, factQty, factQty, baseFactQty, baseFactQty, haveSourceGroup.Key.FPPBOMDETAILID, factQty, baseFactQty, haveSourceGroup.Key.FSRCDETAILID)));
                                        break;
                                }
                            }
                        }
                        //记录条码状态
                        var entryID2 = 1;
                        // Barcode statuses are keyed by FBARCODE, so split copies and originals of
                        // one barcode, or one barcode appearing in several headers, collapse to
                        // the last entry written. FENTRYID here counts barcodes in this header's
                        // list, not the feed entry numbers assigned above.
                        barcodes.Value.ForEach(o =>
                        {
                            updateBarcodeList[o.FBARCODE] = new TBarStatus
                            {
                                FINTERID = head.Key,
                                FENTRYID = entryID2++
                            };
                        });
                        // FDATE comes from request.FDate when given and is the current time
                        // otherwise. Convert.ToDateTime throws on text it cannot parse, and the
                        // catch turns that into an error result. The date is set first because
                        // CreateBillNo receives a DataRow built from the header.
                        head.Value.FDATE = request.FDate.IsNullOrEmpty() ? DateTime.Now : Convert.ToDateTime(request.FDate);
                        // The bill number is generated per header and must exist before the header
                        // insert below uses it.
                        head.Value.FBILLNO = await _pickMtrlRepository.CreateBillNo(CheckBill.NewDataRow(head.Value), 1);
                        // The stocker id is read from OperatorIdDic under the key "WHY", or left
                        // empty without it. The header insert writes FCOMPANYID into both
                        // FPRDORGID and FCOMPANYID and FDEPTID into FWORKSHOPID. It records the
                        // current user as creator, checker and picker and uses GETDATE() for the
                        // creation and check times.
                        var stockerId = LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "";
                        //表头信息
                        sqlString = string.Format("INSERT INTO T_PRD_FEEDMTRL\r\n                           (\r\n                               UID,\r\n                               FINTERID,\r\n                               FBILLTYPEID,\r\n                               FBILLNO,\r\n                               FDATE,\r\n                               FTYPEID,\r\n                               FSRCFORMID,\r\n                               FSRCBILLNO,\r\n                               FWORKSHOPID,\r\n                               FPRDORGID,\r\n                               FCOMPANYID,\r\n                               FSTATUS,\r\n                               C_YMD,\r\n                               C_USER,\r\n                               FCHECKDATE,\r\n                               FCHECKERID,\r\n                               FSTOCKERID,\r\n                               FPICKERID\r\n                           )\r\n                           VALUES\r\n                           (\r\n                               '{0}',\r\n                               '{1}',\r\n                               '{2}',\r\n                               '{3}',\r\n                               '{4}',\r\n                               2,\r\n                               '{5}',\r\n                               '{6}',\r\n                               '{7}',\r\n                               '{8}',\r\n                               '{9}',\r\n                               {10},\r\n                               GETDATE(),\r\n                               '{11}',\r\n                               GETDATE(),\r\n                               '{12}',\r\n                               '{13}' ,\r\n                               '{14}'\r\n                           )",
                            EscapeSqlValues(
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
                                stockerId,
                                LoginInfo.UserID));
                        //加入集合进行执行
                        exeSqlStrList.Add(sqlString);
                    }
                    //保存条码状态
                    exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(billType, updateBarcodeList));
                    //声明需要立即同步的单号集合
                    var needNowSynBillNo = new List<string>();
                    // Headers flagged FISSYNTOERP, taken from the configuration's FCANSYNERP, are
                    // collected by key, which is the FINTERID GUID, for submission after the
                    // transaction.
                    headList.Where(o => o.Value.FISSYNTOERP).ForEach(o => needNowSynBillNo.Add(o.Key));
                    //执行Sql
                    var executeNum = await _pickMtrlRepository.ExecuteTransactionAsync(exeSqlStrList);
                    // Every queued statement goes into one ExecuteTransactionAsync call. A result
                    // of 0 is reported with Status 0 even though no exception occurred.
                    if (executeNum == 0)
                    {
                        result.Status = 0;
                        result.Message = "事务执行成功但是没有行被影响！";
                        return result;
                    }
                    if (needNowSynBillNo.Count > 0)
                    {
                        // ERP submission runs only after the transaction returned a non-zero
                        // count, so the WMS documents stay saved even when it fails.
                        var retMsg = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSynBillNo);
                        if (retMsg == null || retMsg.ExecuteResult == false)
                        {
                            // An ERP failure still reports Status 1, because the documents exist.
                            // Data carries a text listing every header's FBILLNO plus the ERP
                            // message, which is empty when retMsg is null.
                            result.Status = 1;
                            ((Dictionary<string, object>)result.Data).Add("data", "WMS单号【" + string.Join(";", headList.Select(o => o.Value.FBILLNO).ToList()) + "】生产补料成功,同步ERP失败：" + retMsg?.Message);
                            return result;
                        }
                    }
                    // Full success, with or without ERP submission, puts a fixed success text
                    // under the "data" key of Data.
                    result.Status = 1;
                    ((Dictionary<string, object>)result.Data).Add("data", "生产补料成功！");
                    return result;
                }
            }
            catch (Exception ex)
            {
                // If the exception comes before ExecuteTransactionAsync, the queued statements
                // were never run and nothing was written.
                result.Status = 0;
                result.Message = "生产补料异常," + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// 转义Sql字符串值中的单引号
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal. Null
            // comes back as null, which string.Format and concatenation then write as empty text.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// 转义Sql格式化参数中的字符串值
        /// </summary>
        private static object[] EscapeSqlValues(params object[] values)
        {
            // Only string arguments are escaped; numbers, dates and booleans pass through
            // unchanged and are written by string.Format with their ToString. Example: ("a'b", 5)
            // becomes ("a''b", 5).
            return values.Select(v => v is string s ? (object)EscapeSqlValue(s) : v).ToArray();
        }
    }
}
