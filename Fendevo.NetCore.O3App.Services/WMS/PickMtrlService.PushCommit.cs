/*
 * Turns one batch of scanned barcodes into production pick-material (PRD_PICKMTRL) documents and
 * commits them. PushCommit first validates each barcode as sent, then expands box codes into their
 * inner barcodes and reads each barcode's BOM version. It then groups the barcodes into document
 * heads: one per department group without a source, and one per source bill line, where scanned
 * base quantities are spread over the source rows' remaining quantities. The entry, head, PPBOM,
 * inventory and barcode-status statements built here are collected in one list and run in a single
 * transaction. Heads flagged for immediate ERP sync are submitted only after that commit succeeds.
 */
using Microsoft.EntityFrameworkCore;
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
    /// 生产领料单
    /// </summary>
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        /// <summary>
        /// 右键单击整单保存  
        /// </summary>
        /// <param name="request">提交参数</param>
        /// <returns>RetMessage</returns>
        public async Task<RetMessage> PushCommit(InputBarCode<BD_BARCODERS2> request)
        {
            // The context serves only the direct FBOMID and operator lookups; every write goes
            // through _pickMtrlRepository.ExecuteTransactionAsync. The using declaration disposes
            // the context on every return path, including the early failure returns and the catch
            // block.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // billTypeID starts as the request's value and is passed by ref to GetBillType for
            // each group. Each head therefore stores whatever value the most recent GetBillType
            // call left in it, not a value computed separately for that head.
            var billTypeID = request.billTypeID;
            // Result convention throughout: Status 0 with the reason in Message means failure;
            // Status 1 with text under Data["data"] means success. Message also holds
            // GetBillType's return, so it has to be empty again by the time a success is returned.
            var retmsg = new RetMessage { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                // An empty or null list fails at once with Status 0. This return builds a fresh
                // RetMessage that has no Data dictionary, unlike retmsg.
                if (request.barcodeList == null || request.barcodeList.Count <= 0) return new RetMessage { Status = 0, Message = "提交信息为空" };
                var sqlStr = string.Empty;

                var billType = "PRD_PICKMTRL";//当前业务
                // noOutFormId receives the request items unchanged. haveOutFormId is the flattened
                // list, with each box replaced by its inner barcodes, and every later step reads
                // it: grouping, FBOMID lookup, allocation and inserts.
                var noOutFormId = new List<BarCodeMsg<BD_BARCODERS2>>();//已出库单据
                var haveOutFormId = new List<BarCodeMsg<BD_BARCODERS2>>();//未出库单据
                // These are the flow configuration rows for this organization and PRD_PICKMTRL.
                // Groups are matched to a row by FSRCFORMID, and that row supplies the ERP sync
                // flags and the lot, auxiliary-property, shelf-life and quantity control flags.
                // With no rows the commit stops before any barcode is checked.
                var selBillList = await _selBillRepository.QuerySelBill(request.orgID, billType);
                if (selBillList == null || selBillList.Count <= 0) return new RetMessage { Status = 0, Message = "生产领料对应的出入库流程信息未找到" };

                // This first pass only validates and changes nothing, so one bad barcode returns
                // before any grouping starts. It checks the barcodes as submitted; the inner
                // barcodes of a box are not looked up here.
                foreach (var item in request.barcodeList)
                {
                    // GetBarcodeCheckInfoAsync must return exactly one record. Zero records and
                    // more than one record each fail with their own message naming the barcode.
                    var retList = await _pickMtrlRepository.GetBarcodeCheckInfoAsync(item.FBARCODE);
                    if (retList.Count == 0)
                    {
                        retmsg.Message = $"条码【{item.FBARCODE}】信息未找到!";
                        return retmsg;
                    }
                    if (retList.Count > 1)
                    {
                        retmsg.Message = $"条码【{item.FBARCODE}】信息存在多条记录!";
                        return retmsg;
                    }
                    var barCodeInfo = retList.FirstOrDefault();
                    // A record whose FDELETED converts to true is disabled, and the whole request
                    // is rejected.
                    if (barCodeInfo.FDELETED.ToBoolean())
                    {
                        retmsg.Message = $"条码【{item.FBARCODE}】已禁用!";
                        return retmsg;
                    }

                    // Only records with FBARTYPE below 3 get the in-box and stock-status checks. A
                    // record with FBARTYPE of 3 or more passes this pass once it is found, unique
                    // and not disabled.
                    if (barCodeInfo.FBARTYPE.ToInt() < 3)
                    {
                        // A record flagged FINBOX is rejected when it is submitted on its own.
                        if (barCodeInfo.FINBOX.ToBoolean())
                        {
                            retmsg.Message = $"条码【{item.FBARCODE}】不符规则，原因:已入箱!";
                            return retmsg;
                        }

                        // CheckBarCodeStatus receives the business type and the record's current
                        // FSTOCKSTATUS. Any non-empty return is treated as failure text and sent
                        // straight back to the caller.
                        var msgInfo = CheckBill.CheckBarCodeStatus(billType, barCodeInfo.FSTOCKSTATUS.ToInt(), item.FBARCODE, "");
                        if (!string.IsNullOrEmpty(msgInfo))
                        {
                            retmsg.Message = msgInfo;
                            return retmsg;
                        }
                    }
                }

                // The second pass flattens the list. FSRCINFO is made non-null here because later
                // steps write FSRCINFO.FMOID and the other FSRCINFO fields without a null check.
                foreach (var noBox in request.barcodeList)
                {
                    noOutFormId.Add(noBox);
                    if (noBox.FSRCINFO == null)
                    {
                        noBox.FSRCINFO = new BD_BARCODERS2();
                    }

                    // A box (FISBOX 1) must carry its inner barcodes in FBOXINFO; a missing or
                    // empty list fails the whole request. Only the inner items reach
                    // haveOutFormId, never the box record itself.
                    if (noBox.FISBOX == 1)
                    {
                        if (noBox.FBOXINFO == null || noBox.FBOXINFO.Count == 0)
                        {
                            retmsg.Status = 0;
                            retmsg.Message = $"箱码【{noBox.FBARCODE}】内条码信息不存在！";
                            return retmsg;
                        }

                        // Each inner barcode inherits the box's FID, supplier, department,
                        // customer, stock, location and source fields, replacing its own values,
                        // so all items of one box fall into the same group. FISBOX is set to 1 so
                        // that updateBarcodeList later also records each item's FBOXBARCODE.
                        noBox.FBOXINFO.ForEach((x) =>
                        {
                            if (x.FSRCINFO == null)
                            {
                                x.FSRCINFO = new BD_BARCODERS2();
                            }
                            x.FISBOX = 1;
                            x.FID = noBox.FID;
                            x.FSUPPLYID = noBox.FSUPPLYID;
                            x.FDEPTID = noBox.FDEPTID;
                            x.FCUSTID = noBox.FCUSTID;
                            x.FSTOCKID = noBox.FSTOCKID;
                            x.FSTOCKLOCID = noBox.FSTOCKLOCID;
                            x.FSRCFORMID = noBox.FSRCFORMID;
                            x.FSRCBILLNO = noBox.FSRCBILLNO;
                            x.FSRCENTRYID = noBox.FSRCENTRYID;
                            x.FSRCID = noBox.FSRCID;
                            x.FSRCDETAILID = noBox.FSRCDETAILID;
                        });

                        haveOutFormId.AddRange(noBox.FBOXINFO);
                    }
                    else
                    {
                        // A loose barcode is kept as it is in the flattened list.
                        haveOutFormId.Add(noBox);
                    }
                }

                // Both dictionaries use the same generated key, which is also the FINTERID written
                // to the head and its entries. The save loop finds each head's entry list by this
                // key.
                var saveHeads = new Dictionary<string, HEAD>();//保存表头
                var saveEntrys = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();//保存表身

                //行转列(子表源单为空)
                foreach (var noSourceGroup in haveOutFormId.Where(b => string.IsNullOrWhiteSpace(b.FSRCFORMID)).GroupBy(b => new { b.FSRCFORMID, b.FSRCBILLNO, b.FDEPTID }).ToList())
                {
                    // Source-less groups take the flow row whose FSRCFORMID matches the group's
                    // blank key. That row's FCANSYNERP and FCHECKERPSTOCK fill the head's sync
                    // flags.
                    var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == noSourceGroup.Key.FSRCFORMID.ToStringEx());

                    //bill_type
                    retmsg.Message = _pickMtrlRepository.GetBillType(noSourceGroup.Key.FSRCFORMID, string.Empty, selBillList, ref billTypeID);
                    if (!string.IsNullOrEmpty(retmsg.Message))
                    {
                        return retmsg;
                    }

                    // Each group gets a new GUID string, used as the dictionary key and as
                    // FINTERID.
                    var headId = Guid.NewGuid().ToStringEx();//单号  input
                    saveHeads.Add(headId, new HEAD
                    {
                        FBILLTYPEID = billTypeID,//单据类型  output
                        FINTERID = headId,//单号  input
                        FTYPEID = 2,//创建方式
                        FDEPTID = noSourceGroup.Key.FDEPTID,// input 部门
                        FTRANTYPE = billType,//当前现有流程单据类型
                        FSRCFORMID = noSourceGroup.Key.FSRCFORMID,//源单  input
                        FSRCBILLNO = noSourceGroup.Key.FSRCBILLNO,//源单单号  input

                        FISSYNTOERP = selBill.FCANSYNERP,//是否同步ERP
                        FCOMPANYID = request.orgID,
                        FISNOWSYNERP = selBill.FCHECKERPSTOCK,//是否实时同步到ERP
                    });

                    var noSourceEntrys = new List<BarCodeMsg<BD_BARCODERS2>>();
                    // This selects the same items the GroupBy placed in this group, comparing the
                    // three key fields with string equality. It takes the objects themselves from
                    // haveOutFormId, not copies of them.
                    noSourceEntrys.AddRange(haveOutFormId.Where(o => o.FSRCFORMID == noSourceGroup.Key.FSRCFORMID && o.FSRCBILLNO == noSourceGroup.Key.FSRCBILLNO && o.FDEPTID == noSourceGroup.Key.FDEPTID).ToList());
                    //清空源单信息
                    noSourceEntrys.ForEach(o =>
                    {
                        // Source and MO/PPBOM links are blanked on the shared objects in
                        // haveOutFormId. groupData is built afterwards, so it copies the empty
                        // values too, and the source-with-bill loop's blank-form filter keeps
                        // excluding these items.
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

                    //保存表身
                    saveEntrys.Add(headId, noSourceEntrys);
                }

                foreach (var newb in haveOutFormId)
                {
                    // The barcode is placed inside the SQL literal with single quotes doubled, the
                    // same treatment EscapeSqlText applies.
                    var barcode = newb.FBARCODE?.Replace("'", "''");
                    // One query runs per flattened barcode, inner barcodes of boxes included.
                    // FBOMID from the first row is stored on the barcode and later becomes both an
                    // entry grouping key and the FBOMID column.
                    var dt = context.Database.SqlQuery($@"SELECT
                                                                    S.FBOMID  --BOM版本                                                                  
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='{barcode}'");

                    // 查询条码版本
                    if (dt == null || dt.Rows.Count <= 0)
                    {
                        // A barcode with no T_BD_BARCODERS row fails the commit here, before any
                        // statement has been built.
                        retmsg.Message = $"条码【{newb.FBARCODE}】信息未找到!";
                        return retmsg;
                    }
                    newb.FBOMID = dt.Rows[0]["FBOMID"].ToStringEx();

                }

                //根据是否存在源单单号分组 转单入库关联单据
                var groupData = haveOutFormId.Select(o => new BarCodeMsg<BD_BARCODERS2>
                {
                    FUSEFULDATE = o.FUSEFULDATE,//保存位置
                    FSTOCKSTATUSID = o.FSTOCKSTATUSID,//保存位置
                    FDEPTID = o.FDEPTID,//保存位置
                    FISBOX = o.FISBOX,//保存位置
                    FBOXBARCODE = o.FBOXBARCODE,//保存位置
                    FBARCODE = o.FBARCODE,
                    FBARTYPE = o.FBARTYPE,//保存位置
                    FMATERIALID = o.FMATERIALID,//保存位置
                    FITEMNUMBER = o.FITEMNUMBER,
                    FKFDATE = o.FKFDATE,//保存位置
                    FKFPERIOD = o.FKFPERIOD,//保存位置
                    FSTOCKID = o.FSTOCKID,//保存位置
                    FSTOCKLOCID = o.FSTOCKLOCID,//保存位置
                    FUNITID = o.FUNITID,//保存位置
                    FBASEUNITID = o.FBASEUNITID,//保存位置
                    FLOT = o.FLOT,
                    FAUXPROPID = o.FAUXPROPID,
                    FQTY = o.FQTY,
                    FBASEQTY = o.FBASEQTY,//保存位置
                    FSECUNITID = o.FSECUNITID,//保存位置
                    FSECUNITQTY = o.FSECUNITQTY,//保存位置
                    FSRCFORMID = o.FSRCFORMID,//insert
                    FSRCBILLNO = o.FSRCBILLNO,
                    FSRCENTRYID = o.FSRCENTRYID,
                    FSRCINFO = o.FSRCINFO,
                    FKEEPERID = o.FKEEPERID,//保存位置
                    FKEEPERTYPEID = o.FKEEPERTYPEID,//保存位置
                    FOWNERID = o.FOWNERID,//保存位置
                    FOWNERTYPEID = o.FOWNERTYPEID,//保存位置
                    FBOMID = o.FBOMID//保存位置
                }).ToList();

                //行转列(子表源单不为空)
                foreach (var haveSourceGroup in haveOutFormId.Where(b => !string.IsNullOrWhiteSpace(b.FSRCFORMID)).GroupBy(b => new { b.FSRCFORMID, b.FSRCBILLNO, b.FSRCENTRYID, b.FDEPTID }).ToList())
                {
                    // Source groups are keyed by form, bill number, source entry and department.
                    // Unlike the source-less case, a missing flow row for the form is reported
                    // here with its own message.
                    var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID);
                    if (selBill == null)
                    {
                        retmsg.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】出入库流程单据信息未找到!";
                        return retmsg;
                    }
                    // CheckBill builds the source query text from organization, business type,
                    // form, bill number and entry. A blank string means no query is set up for
                    // this form, and the commit stops.
                    var strSql = CheckBill.GetSoureBillData(request.orgID, billType, selBill.FSRCFORMID, haveSourceGroup.Key.FSRCBILLNO, haveSourceGroup.Key.FSRCENTRYID);
                    if (strSql.IsNullOrWhiteSpace())
                    {
                        retmsg.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】查询信息未设置!";
                        return retmsg;
                    }
                    var orgId = "";
                    // The configured query returns the source rows. Their FBASEREMINANQTY values
                    // are decremented in place by the allocation below, so later item groups in
                    // this source group see what earlier ones used.
                    var sourceBillList = await _pickMtrlRepository.GetSourceBillDataAsync(strSql);
                    if (sourceBillList == null || sourceBillList.Count <= 0)
                    {
                        retmsg.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】信息未找到!";
                        return retmsg;
                    }
                    //全部数量为0的
                    if (sourceBillList.All(b => b.FBASEREMINANQTY <= 0))
                    {
                        // This fails only when every source row is at or below zero remaining. A
                        // mix of drained rows and open rows passes.
                        retmsg.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】未领数量小于等于零!";
                        return retmsg;
                    }
                    //判断制单日期是否大于领料日期
                    if (!request.FDate.IsNullOrEmpty())
                    {
                        // Each release date is cut to its date part by formatting it as yyyy-MM-dd
                        // and parsing it back. A release later on the same day as the pick date
                        // therefore passes, and only a release on a later calendar day fails. The
                        // check is skipped when the request has no FDate.
                        foreach (var source in sourceBillList)
                        {
                            if (!source.FCONVEYDATE.IsNullOrEmpty())
                            {
                                var convey = source.FCONVEYDATE.ToDateTime();
                                var dt = convey.ToString("yyyy-MM-dd");
                                if (DateTime.Compare(dt.ToDateTime(), request.FDate.ToDateTime()) > 0)
                                {
                                    retmsg.Message = $"生产领料异常:生产任务单【{source.FMOBILLNO}】行号【{source.FMOENTRYID}】下达日期【{dt}】晚于领料日期【{request.FDate}】";
                                    return retmsg;
                                }
                            }
                        }
                    }
                    //保存用户选择的组织,如果为空则取条码入库单判断出来的组织
                    orgId = request.orgID.IsNullOrWhiteSpace() ? sourceBillList[0].FCOMPANYID : request.orgID;

                    //bill_type
                    retmsg.Message = _pickMtrlRepository.GetBillType(haveSourceGroup.Key.FSRCFORMID, sourceBillList.First().FBILLTYPEID, selBillList, ref billTypeID);
                    // This time GetBillType receives the first source row's FBILLTYPEID. The
                    // result is written into the shared billTypeID by ref, and a non-empty message
                    // ends the commit.
                    if (!string.IsNullOrEmpty(retmsg.Message))
                    {
                        return retmsg;
                    }

                    // The flow row's flags decide which attributes must match between scanned
                    // barcodes and source rows, and whether the remaining source quantity caps
                    // what may be scanned.
                    var FISCHECKLOT = selBill.FISCHECKLOT;//启用批次控制
                    var FISCHECKAUX = selBill.FISCHECKAUX;//启用辅助属性控制
                    var FISCHECKKFDATE = selBill.FISCHECKKFDATE;//启用保质期控制
                    var FISCONTROLQTY = selBill.FISCONTROLQTY;//启用数量控制
                    var FISWHOLEOUT = selBill.FISWHOLEOUT;//是否整单出库

                    //根据可用属性看是否需要匹配物料+批次+库存状态+保质期
                    var entryGroupList = haveOutFormId.Where(o => o.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID && o.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO && o.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID && o.FDEPTID == haveSourceGroup.Key.FDEPTID)
                        .GroupBy(b => new { b.FMATERIALID, b.FITEMNUMBER, b.FLOT, b.FAUXPROPID, b.FKFDATE }).ToList();

                    // TargetGroup objects hold the distinct material, item, lot,
                    // auxiliary-property and shelf-life combinations of this group's barcodes.
                    // They are separate objects so disabled attributes can be blanked without
                    // touching the barcodes.
                    var targetGroups = new List<TargetGroup>();
                    foreach (var group in entryGroupList)
                    {
                        targetGroups.Add(new TargetGroup()
                        {
                            FMATERIALID = group.Key.FMATERIALID
                            ,
                            FITEMNUMBER = group.Key.FITEMNUMBER
                            ,
                            FLOT = group.Key.FLOT
                            ,
                            FAUXPROPID = group.Key.FAUXPROPID
                            ,
                            FKFDATE = group.Key.FKFDATE
                        });
                    }

                    // Example: item X scanned in lots A and B with lot control off. Both targets
                    // get an empty FLOT, the regroup yields one X group, and the source rows are
                    // not filtered by lot.
                    if (FISCHECKLOT == false)//启用批次控制
                    {
                        targetGroups.ForEach(t => { t.FLOT = ""; });
                    }
                    if (FISCHECKAUX == false)//启用辅助属性控制
                    {
                        targetGroups.ForEach(t => { t.FAUXPROPID = ""; });
                    }
                    if (FISCHECKKFDATE == false)//启用保质期控制
                    {
                        targetGroups.ForEach(t => { t.FKFDATE = ""; });
                    }

                    // The regroup keys on item number without FMATERIALID, because source rows are
                    // matched by FMATERIALNUMBER.
                    var entryGList = targetGroups.GroupBy(t => new { t.FITEMNUMBER, t.FLOT, t.FAUXPROPID, t.FKFDATE }).ToList();//重新分组
                    var newBarCodeMsgs = new List<BarCodeMsg<BD_BARCODERS2>>();
                    //匹配扫码信息
                    foreach (var entryGroup in entryGList)
                    {
                        // The candidate source rows for this item are those with FBASEUNITQTY
                        // above zero, taken in FSRCENTRYID order. This order is the order in which
                        // remaining quantity is consumed.
                        var oldSource = sourceBillList.Where(b =>
                        b.FMATERIALNUMBER == entryGroup.Key.FITEMNUMBER
                        && b.FBASEUNITQTY > 0
                        )
                        .OrderBy(s => s.FSRCENTRYID).ToList();//源单

                        // These are the scanned rows from groupData in this source group for this
                        // item, with FBASEQTY above zero. The allocation edits the list that
                        // CreateDeepCopy returns, while groupData itself is what the inventory SQL
                        // builder receives later.
                        var newBarcodeMsg = groupData.Where(b => b.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID
                            && b.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO
                            && b.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID
                            && b.FDEPTID == haveSourceGroup.Key.FDEPTID
                            && b.FITEMNUMBER == entryGroup.Key.FITEMNUMBER
                            && b.FBASEQTY > 0
                            ).ToList().CreateDeepCopy();

                        //批次匹配
                        if (FISCHECKLOT == true)
                        {
                            // With lot control on, both the source rows and the scanned rows are
                            // filtered on the group's lot. If no source row matches, the commit
                            // ends with a lot-specific message.
                            oldSource = oldSource.Where(o => o.FLOT == entryGroup.Key.FLOT).ToList();
                            if (oldSource == null || oldSource.Count <= 0)
                            {
                                retmsg.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{entryGroup.Key.FITEMNUMBER}】，批次【{entryGroup.Key.FLOT}】信息未找到!";
                                return retmsg;
                            }
                            newBarcodeMsg = newBarcodeMsg.Where(o => o.FLOT == entryGroup.Key.FLOT).ToList();
                        }
                        //辅助属性匹配
                        if (FISCHECKAUX == true)
                        {
                            // Same pattern for auxiliary properties: the flag filters both sides,
                            // and a missing source row ends the commit.
                            oldSource = oldSource.Where(o => o.FAUXPROPID == entryGroup.Key.FAUXPROPID).ToList();
                            if (oldSource == null || oldSource.Count <= 0)
                            {
                                retmsg.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{entryGroup.Key.FITEMNUMBER}】，辅助属性【{entryGroup.Key.FAUXPROPID}】信息未找到!";
                                return retmsg;
                            }
                            newBarcodeMsg = newBarcodeMsg.Where(o => o.FAUXPROPID == entryGroup.Key.FAUXPROPID).ToList();
                        }
                        //保质期匹配
                        if (FISCHECKKFDATE == true)
                        {
                            // Same pattern for the shelf-life date, compared as stored values on
                            // both sides.
                            oldSource = oldSource.Where(o => o.FKFDATE == entryGroup.Key.FKFDATE).ToList();
                            if (oldSource == null || oldSource.Count <= 0)
                            {
                                retmsg.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{entryGroup.Key.FITEMNUMBER}】，保质日期【{entryGroup.Key.FKFDATE}】信息未找到!";
                                return retmsg;
                            }
                            newBarcodeMsg = newBarcodeMsg.Where(o => o.FKFDATE == entryGroup.Key.FKFDATE).ToList();
                        }

                        //数量是否超了
                        if (FISCONTROLQTY == true)
                        {
                            // Example: barcodes totalling 30 base units against source rows with
                            // 25 remaining fail here. With quantity control off there is no cap,
                            // and the allocation puts any excess on the last candidate row.
                            if (newBarcodeMsg.Sum(m => m.FBASEQTY) > oldSource.Sum(s => s.FBASEREMINANQTY))
                            {
                                retmsg.Message = $"生产领料异常:源单【{haveSourceGroup.Key.FSRCBILLNO}】中物料【{entryGroup.Key.FITEMNUMBER}】，扫描数量【{newBarcodeMsg.Sum(m => m.FBASEQTY)}】大于可领数量【{oldSource.Sum(s => s.FBASEREMINANQTY)}】!";
                                return retmsg;
                            }
                        }
                        var tempNewBarcodeMsg = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // Example: source rows with 10 and 15 remaining and a barcode of 12. Row 1
                        // (10 < 12, not last) drops to 0, and the barcode itself gets 10 linked to
                        // row 1, leaving 2. Row 2 (15 >= 2) drops to 13, and a copy with 2 linked
                        // to row 2 goes to tempNewBarcodeMsg.
                        foreach (var insert in newBarcodeMsg)
                        {
                            //余额
                            var quantity = insert.FBASEQTY;
                            //FBASEQTY控制全部	控制
                            //否	否	是	否	否
                            //是	是	是	否	是
                            var isFirst = true;

                            // The walk stops once the barcode's quantity is fully placed or the
                            // candidate rows run out. If no candidate row exists, the barcode
                            // keeps its scanned quantity and source fields.
                            for (int i = 0; i < oldSource.Count && quantity > 0; i++)
                            {
                                var worth = oldSource[i].FBASEREMINANQTY;
                                // With quantity control on, rows already drained by earlier
                                // barcodes are skipped.
                                if (worth <= 0 && FISCONTROLQTY)
                                {
                                    continue;
                                }
                                // In this branch the row can absorb everything still unplaced for
                                // this barcode.
                                if (worth >= quantity)
                                {
                                    oldSource[i].FBASEREMINANQTY -= quantity;//余额减去扣减数量
                                    // The first placement reuses the scanned barcode object
                                    // itself. Later placements are copies added to
                                    // tempNewBarcodeMsg, so one barcode can become several entry
                                    // rows, each linked to a different source row.
                                    if (isFirst)
                                    {
                                        isFirst = false;
                                        insert.FBASEQTY = quantity;//本数量
                                        // FQTY is recomputed from the placed base quantity through
                                        // GetQty2, using the material, base unit and entry unit.
                                        insert.FQTY = _pickMtrlRepository.GetQty2(insert.FMATERIALID, insert.FBASEUNITID, insert.FUNITID, quantity);//本数量

                                        insert.FSRCID = oldSource[i].FSRCID;
                                        insert.FSRCENTRYID = oldSource[i].FSRCENTRYID;
                                        insert.FSRCDETAILID = oldSource[i].FSRCDETAILID;
                                        insert.FSRCBILLNO = oldSource[i].FSRCBILLNO;
                                        insert.FSRCINFO.FMOID = oldSource[i].FMOID;
                                        insert.FSRCINFO.FMOENTRYID = oldSource[i].FMOENTRYID;
                                        insert.FSRCINFO.FMOBILLNO = oldSource[i].FMOBILLNO;
                                        insert.FSRCINFO.FMODETAILID = oldSource[i].FMODETIALID;
                                        insert.FSRCINFO.FPPBOMID = oldSource[i].FPPBOMID;
                                        insert.FSRCINFO.FPPBOMBILLNO = oldSource[i].FPPBOMBILLNO;
                                        insert.FSRCINFO.FPPBOMENTRYID = oldSource[i].FPPBOMENTRYID;
                                        insert.FSRCINFO.FPPBOMDETAILID = oldSource[i].FPPBOMDETAILID;
                                        // The source row's department replaces the scanned
                                        // department, and it later goes into FWORKSHOPID.
                                        insert.FDEPTID = oldSource[i].FDEPTID;

                                    }
                                    else
                                    {
                                        var copyInset = insert.CreateDeepCopy();
                                        copyInset.FBASEQTY = quantity;//本数量
                                        copyInset.FQTY = _pickMtrlRepository.GetQty2(insert.FMATERIALID, insert.FBASEUNITID, insert.FUNITID, quantity);//本数量

                                        copyInset.FSRCID = oldSource[i].FSRCID;
                                        copyInset.FSRCENTRYID = oldSource[i].FSRCENTRYID;
                                        copyInset.FSRCDETAILID = oldSource[i].FSRCDETAILID;
                                        copyInset.FSRCBILLNO = oldSource[i].FSRCBILLNO;
                                        copyInset.FSRCINFO.FMOID = oldSource[i].FMOID;
                                        copyInset.FSRCINFO.FMOENTRYID = oldSource[i].FMOENTRYID;
                                        copyInset.FSRCINFO.FMOBILLNO = oldSource[i].FMOBILLNO;
                                        copyInset.FSRCINFO.FMODETAILID = oldSource[i].FMODETIALID;
                                        copyInset.FSRCINFO.FPPBOMID = oldSource[i].FPPBOMID;
                                        copyInset.FSRCINFO.FPPBOMBILLNO = oldSource[i].FPPBOMBILLNO;
                                        copyInset.FSRCINFO.FPPBOMENTRYID = oldSource[i].FPPBOMENTRYID;
                                        copyInset.FSRCINFO.FPPBOMDETAILID = oldSource[i].FPPBOMDETAILID;
                                        copyInset.FDEPTID = oldSource[i].FDEPTID;
                                        tempNewBarcodeMsg.Add(copyInset);
                                    }
                                    quantity = 0;
                                }
                                else
                                {
                                    // In this branch the row cannot cover the rest, so it is
                                    // drained to zero.
                                    oldSource[i].FBASEREMINANQTY = 0;//余额减去扣减数量
                                    // The last candidate row takes everything still unplaced, even
                                    // when that is more than its remaining quantity, so no scanned
                                    // quantity is dropped.
                                    if (i == oldSource.Count - 1)//最后一个
                                    {
                                        if (isFirst)
                                        {
                                            isFirst = false;
                                            insert.FBASEQTY = quantity;//本数量
                                            insert.FQTY = _pickMtrlRepository.GetQty2(insert.FMATERIALID, insert.FBASEUNITID, insert.FUNITID, quantity);//本数量

                                            insert.FSRCID = oldSource[i].FSRCID;
                                            insert.FSRCENTRYID = oldSource[i].FSRCENTRYID;
                                            insert.FSRCDETAILID = oldSource[i].FSRCDETAILID;
                                            insert.FSRCBILLNO = oldSource[i].FSRCBILLNO;
                                            insert.FSRCINFO.FMOID = oldSource[i].FMOID;
                                            insert.FSRCINFO.FMOENTRYID = oldSource[i].FMOENTRYID;
                                            insert.FSRCINFO.FMOBILLNO = oldSource[i].FMOBILLNO;
                                            insert.FSRCINFO.FMODETAILID = oldSource[i].FMODETIALID;
                                            insert.FSRCINFO.FPPBOMID = oldSource[i].FPPBOMID;
                                            insert.FSRCINFO.FPPBOMBILLNO = oldSource[i].FPPBOMBILLNO;
                                            insert.FSRCINFO.FPPBOMENTRYID = oldSource[i].FPPBOMENTRYID;
                                            insert.FSRCINFO.FPPBOMDETAILID = oldSource[i].FPPBOMDETAILID;
                                            insert.FDEPTID = oldSource[i].FDEPTID;
                                        }
                                        else
                                        {
                                            var copyInset = insert.CreateDeepCopy();
                                            copyInset.FBASEQTY = quantity;//本数量
                                            copyInset.FQTY = _pickMtrlRepository.GetQty2(insert.FMATERIALID, insert.FBASEUNITID, insert.FUNITID, quantity);//本数量

                                            copyInset.FSRCID = oldSource[i].FSRCID;
                                            copyInset.FSRCENTRYID = oldSource[i].FSRCENTRYID;
                                            copyInset.FSRCDETAILID = oldSource[i].FSRCDETAILID;
                                            copyInset.FSRCBILLNO = oldSource[i].FSRCBILLNO;
                                            copyInset.FSRCINFO.FMOID = oldSource[i].FMOID;
                                            copyInset.FSRCINFO.FMOENTRYID = oldSource[i].FMOENTRYID;
                                            copyInset.FSRCINFO.FMOBILLNO = oldSource[i].FMOBILLNO;
                                            copyInset.FSRCINFO.FMODETAILID = oldSource[i].FMODETIALID;
                                            copyInset.FSRCINFO.FPPBOMID = oldSource[i].FPPBOMID;
                                            copyInset.FSRCINFO.FPPBOMBILLNO = oldSource[i].FPPBOMBILLNO;
                                            copyInset.FSRCINFO.FPPBOMENTRYID = oldSource[i].FPPBOMENTRYID;
                                            copyInset.FSRCINFO.FPPBOMDETAILID = oldSource[i].FPPBOMDETAILID;
                                            copyInset.FDEPTID = oldSource[i].FDEPTID;
                                            tempNewBarcodeMsg.Add(copyInset);
                                        }
                                        quantity = 0;//余额归零
                                    }
                                    else//不是最后一个且余额大于领取数量
                                    {
                                        // If the row is not the last one, it takes only its
                                        // remaining quantity, and the rest carries on to the next
                                        // row.
                                        if (isFirst)
                                        {
                                            isFirst = false;
                                            insert.FBASEQTY = worth;//本数量
                                            insert.FQTY = _pickMtrlRepository.GetQty2(insert.FMATERIALID, insert.FBASEUNITID, insert.FUNITID, worth);//本数量

                                            insert.FSRCID = oldSource[i].FSRCID;
                                            insert.FSRCENTRYID = oldSource[i].FSRCENTRYID;
                                            insert.FSRCDETAILID = oldSource[i].FSRCDETAILID;
                                            insert.FSRCBILLNO = oldSource[i].FSRCBILLNO;
                                            insert.FSRCINFO.FMOID = oldSource[i].FMOID;
                                            insert.FSRCINFO.FMOENTRYID = oldSource[i].FMOENTRYID;
                                            insert.FSRCINFO.FMOBILLNO = oldSource[i].FMOBILLNO;
                                            insert.FSRCINFO.FMODETAILID = oldSource[i].FMODETIALID;
                                            insert.FSRCINFO.FPPBOMID = oldSource[i].FPPBOMID;
                                            insert.FSRCINFO.FPPBOMBILLNO = oldSource[i].FPPBOMBILLNO;
                                            insert.FSRCINFO.FPPBOMENTRYID = oldSource[i].FPPBOMENTRYID;
                                            insert.FSRCINFO.FPPBOMDETAILID = oldSource[i].FPPBOMDETAILID;
                                            insert.FDEPTID = oldSource[i].FDEPTID;

                                        }
                                        else
                                        {
                                            var copyInset = insert.CreateDeepCopy();
                                            copyInset.FBASEQTY = worth;//本数量
                                            copyInset.FQTY = _pickMtrlRepository.GetQty2(insert.FMATERIALID, insert.FBASEUNITID, insert.FUNITID, worth);//本数量

                                            copyInset.FSRCID = oldSource[i].FSRCID;
                                            copyInset.FSRCENTRYID = oldSource[i].FSRCENTRYID;
                                            copyInset.FSRCDETAILID = oldSource[i].FSRCDETAILID;
                                            copyInset.FSRCBILLNO = oldSource[i].FSRCBILLNO;
                                            copyInset.FSRCINFO.FMOID = oldSource[i].FMOID;
                                            copyInset.FSRCINFO.FMOENTRYID = oldSource[i].FMOENTRYID;
                                            copyInset.FSRCINFO.FMOBILLNO = oldSource[i].FMOBILLNO;
                                            copyInset.FSRCINFO.FMODETAILID = oldSource[i].FMODETIALID;
                                            copyInset.FSRCINFO.FPPBOMID = oldSource[i].FPPBOMID;
                                            copyInset.FSRCINFO.FPPBOMBILLNO = oldSource[i].FPPBOMBILLNO;
                                            copyInset.FSRCINFO.FPPBOMENTRYID = oldSource[i].FPPBOMENTRYID;
                                            copyInset.FSRCINFO.FPPBOMDETAILID = oldSource[i].FPPBOMDETAILID;
                                            copyInset.FDEPTID = oldSource[i].FDEPTID;
                                            tempNewBarcodeMsg.Add(copyInset);
                                        }
                                        quantity -= worth;
                                    }
                                }
                            }
                        }

                        // Split-off copies go first, then the scanned objects; together they form
                        // this head's entry list.
                        newBarCodeMsgs.AddRange(tempNewBarcodeMsg);
                        newBarCodeMsgs.AddRange(newBarcodeMsg);
                    }

                    //保存表头 单头用当前单头  单身需要重新取值 向当前单头对应的单身合并
                    var headId = Guid.NewGuid().ToStringEx();//单号  input
                    // Unlike the source-less head, the department comes from the first source row,
                    // and FCOMPANYID may come from the source when the request has no
                    // organization.
                    saveHeads.Add(headId, new HEAD
                    {
                        FBILLTYPEID = billTypeID,//单据类型  output
                        FINTERID = headId,//单号  input
                        FTYPEID = 2,//创建方式
                        FDEPTID = sourceBillList[0].FDEPTID,// input 部门
                        FTRANTYPE = billType,//当前现有流程单据类型
                        FSRCFORMID = haveSourceGroup.Key.FSRCFORMID,//源单  input
                        FSRCBILLNO = haveSourceGroup.Key.FSRCBILLNO,//源单单号  input

                        FISSYNTOERP = selBill.FCANSYNERP,//是否同步ERP
                        FCOMPANYID = orgId,
                        FISNOWSYNERP = selBill.FCHECKERPSTOCK,//是否实时同步到ERP生成其他入库 1-单据审核时立即生成,0-定时扫描生成
                    });

                    //保存表身
                    saveEntrys.Add(headId, newBarCodeMsgs);
                }

                // Everything added to this list is executed together in one transaction near the
                // end, in the order added.
                var exeSqlStrList = new List<string>();

                //母单不管存没存在子单 都不更新条码表之前状态
                var updateInventoryQtySqlStr = _pickMtrlRepository.GetUpdateInventoryQtySqlStr(request.orgID, groupData, false, ref exeSqlStrList);
                // GetUpdateInventoryQtySqlStr receives groupData, one row per flattened barcode
                // with its scanned, unsplit quantity, and the statement list by ref before any
                // entry or head insert is added. A non-empty return is error text and stops the
                // commit.
                if (!updateInventoryQtySqlStr.IsNullOrWhiteSpace())
                {
                    retmsg.Message = updateInventoryQtySqlStr;
                    return retmsg;
                }

                var entryID = 1;
                sqlStr = string.Empty;
                var updateBarcodeList = new Dictionary<string, TBarStatus>();//保存表条码
                foreach (var head in saveHeads)
                {
                    // Each head key was added together with an entry list, so this lookup finds
                    // exactly one.
                    var data = saveEntrys.First(b => b.Key == head.Key);
                    //更新库存
                    if (data.Value != null)
                    {
                        // entryID restarts for each head, so FENTRYID runs from 1 within every
                        // document.
                        entryID = 1;//行Id重置1

                        //行转列
                        var newDataList = data.Value.GroupBy(o => new
                        {
                            o.FUSEFULDATE,//保存位置
                            o.FSTOCKSTATUSID,//保存位置
                            o.FKEEPERTYPEID,//保存位置
                            o.FKEEPERID,//保存位置
                            o.FOWNERTYPEID,//保存位置
                            o.FOWNERID,//保存位置
                            o.FDEPTID,//保存位置
                            o.FMATERIALID,//保存位置
                            o.FUNITID,//保存位置
                            o.FSECUNITID,//保存位置
                            o.FBASEUNITID,//保存位置
                            o.FLOT,
                            o.FAUXPROPID,
                            o.FKFDATE,
                            o.FSTOCKID,//保存位置
                            o.FSTOCKLOCID,//保存位置  
                            o.FSUPPLYID,//保存位置

                            o.FSRCFORMID,//insert
                            o.FSRCID,//保存位置  
                            o.FSRCBILLNO,//保存位置  
                            o.FSRCENTRYID,//保存位置  
                            o.FSRCDETAILID,//保存位置  
                            o.FSRCINFO.FPPBOMID,//保存位置  
                            o.FSRCINFO.FPPBOMBILLNO,//保存位置  
                            o.FSRCINFO.FPPBOMENTRYID,//保存位置  
                            o.FSRCINFO.FPPBOMDETAILID,//保存位置  
                            o.FSRCINFO.FMOID,//保存位置  
                            o.FSRCINFO.FMOBILLNO,//保存位置  
                            o.FSRCINFO.FMOENTRYID,//保存位置  
                            o.FSRCINFO.FMODETAILID,//保存位置  
                            o.FBOMID
                        })
                        .Select(grp => new
                        {
                            FUSEFULDATE = grp.Key.FUSEFULDATE,//保存位置
                            FSTOCKSTATUSID = grp.Key.FSTOCKSTATUSID,//保存位置
                            FKEEPERTYPEID = grp.Key.FKEEPERTYPEID,//保存位置
                            FKEEPERID = grp.Key.FKEEPERID,//保存位置
                            FOWNERTYPEID = grp.Key.FOWNERTYPEID,//保存位置
                            FOWNERID = grp.Key.FOWNERID,//保存位置
                            FDEPTID = grp.Key.FDEPTID,//保存位置
                            FMATERIALID = grp.Key.FMATERIALID,//保存位置
                            FUNITID = grp.Key.FUNITID,//保存位置
                            FSECUNITID = grp.Key.FSECUNITID,//保存位置
                            FBASEUNITID = grp.Key.FBASEUNITID,//保存位置
                            FLOT = grp.Key.FLOT,
                            FAUXPROPID = grp.Key.FAUXPROPID,
                            FKFDATE = grp.Key.FKFDATE,
                            FSTOCKID = grp.Key.FSTOCKID,//保存位置
                            FSTOCKLOCID = grp.Key.FSTOCKLOCID,//保存位置
                            FSUPPLYID = grp.Key.FSUPPLYID,//保存位置

                            FSRCFORMID = grp.Key.FSRCFORMID,//insert
                            FSRCID = grp.Key.FSRCID,//insert
                            FSRCBILLNO = grp.Key.FSRCBILLNO,//insert
                            FSRCENTRYID = grp.Key.FSRCENTRYID,//insert
                            FSRCDETAILID = grp.Key.FSRCDETAILID,//insert

                            FPPBOMID = grp.Key.FPPBOMID,//保存位置
                            FPPBOMBILLNO = grp.Key.FPPBOMBILLNO,//保存位置
                            FPPBOMENTRYID = grp.Key.FPPBOMENTRYID,//保存位置
                            FPPBOMDETAILID = grp.Key.FPPBOMDETAILID,//保存位置
                            FMOBILLNO = grp.Key.FMOBILLNO,
                            FMOID = grp.Key.FMOID,
                            FMOENTRYID = grp.Key.FMOENTRYID,
                            FMODETAILID = grp.Key.FMODETAILID,
                            FBOMID = grp.Key.FBOMID,
                            FTOTALFQTY = grp.Sum(m => m.FQTY),
                            FTOTALFBASEQTY = grp.Sum(m => m.FBASEQTY),
                            FTOTALFSECUNITQTY = grp.Sum(m => m.FSECUNITQTY),
                        }).ToList();

                        entryID = 1;//重置行号
                        // Each aggregated row becomes one entry. Barcodes that share every
                        // storage, owner, source, MO/PPBOM and BOM key are summed; for example,
                        // three barcodes of 4, 4 and 2 on the same keys give one entry with
                        // FTOTALFBASEQTY 10.
                        foreach (var inData in newDataList)
                        {
                            // materialDetailId is used both as the inserted entry's FDETAILID and
                            // as the FBODYID stamped back on its barcodes below.
                            var materialDetailId = Guid.NewGuid().ToString();
                            var strMultiHead = (@"INSERT INTO T_PRD_PICKMTRLENTRY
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
                                       FSTOCKSTATUSID");

                            // The FKFDATE and FUSEFULDATE columns are added only when FKFDATE
                            // parses as a date. The matching test after the values appends their
                            // values, so both tests must stay identical to keep columns and values
                            // aligned.
                            if (CheckDateTime.IsDate(inData.FKFDATE.ToStringEx()))
                            {
                                strMultiHead += (@",FKFDATE,FUSEFULDATE");
                            }
                            // Placeholders 7, 11, 15, 25 to 27 and 30 are written unquoted as
                            // numbers; the others are quoted text passed through EscapeSqlText.
                            // FWORKSHOPID comes from FDEPTID, the sequence columns from the entry
                            // IDs, and both actual and applied quantity from FTOTALFQTY.
                            strMultiHead += String.Format(@")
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
                                       '{36}'"
                                     , Guid.NewGuid().ToStringEx()
                                     , head.Key
                                     , entryID++
                                     , materialDetailId
                                     , EscapeSqlText(inData.FSRCFORMID)
                                     , EscapeSqlText(inData.FSRCID)
                                     , EscapeSqlText(inData.FSRCBILLNO)
                                     , inData.FSRCENTRYID
                                     , EscapeSqlText(inData.FSRCDETAILID)
                                     , EscapeSqlText(inData.FMOID)
                                     , EscapeSqlText(inData.FMOBILLNO)
                                     , inData.FMOENTRYID
                                     , EscapeSqlText(inData.FMODETAILID)
                                     , EscapeSqlText(inData.FPPBOMID)
                                     , EscapeSqlText(inData.FPPBOMBILLNO)
                                     , inData.FPPBOMENTRYID
                                     , EscapeSqlText(inData.FPPBOMDETAILID)
                                     , EscapeSqlText(inData.FMATERIALID)
                                     , EscapeSqlText(inData.FLOT)
                                     , EscapeSqlText(inData.FAUXPROPID)
                                     , EscapeSqlText(inData.FDEPTID)
                                     , EscapeSqlText(inData.FSTOCKID)
                                     , EscapeSqlText(inData.FSTOCKLOCID)
                                     , EscapeSqlText(inData.FUNITID)
                                     , EscapeSqlText(inData.FBASEUNITID)
                                     , inData.FTOTALFQTY//实发
                                     , inData.FTOTALFQTY//应发
                                     , inData.FTOTALFBASEQTY
                                     , EscapeSqlText(inData.FSUPPLYID)
                                     , EscapeSqlText(inData.FSECUNITID)
                                     , inData.FTOTALFSECUNITQTY
                                     , EscapeSqlText(inData.FKEEPERID)
                                     , EscapeSqlText(inData.FKEEPERTYPEID)
                                     , EscapeSqlText(inData.FOWNERID)
                                     , EscapeSqlText(inData.FOWNERTYPEID)
                                     , EscapeSqlText(inData.FBOMID)
                                     , EscapeSqlText(inData.FSTOCKSTATUSID)
                            );
                            if (CheckDateTime.IsDate(inData.FKFDATE.ToStringEx()))
                            {
                                strMultiHead += "," + "'" + EscapeSqlText(inData.FKFDATE) + "'" + "," + "'" + EscapeSqlText(inData.FUSEFULDATE) + "'";
                            }
                            strMultiHead += ")";
                            sqlStr = sqlStr + strMultiHead;
                            // Only exeSqlStrList is executed; sqlStr just accumulates the same
                            // text.
                            exeSqlStrList.Add(strMultiHead);

                            //生产工单物料需求表
                            data.Value.Where(o =>
                            o.FDEPTID == inData.FDEPTID
                            && o.FMATERIALID == inData.FMATERIALID
                            && o.FUNITID == inData.FUNITID
                            && o.FBASEUNITID == inData.FBASEUNITID
                            && o.FLOT == inData.FLOT
                            && o.FAUXPROPID == inData.FAUXPROPID
                            && o.FKFDATE == inData.FKFDATE
                            && o.FUSEFULDATE == inData.FUSEFULDATE
                            && o.FSTOCKSTATUSID == inData.FSTOCKSTATUSID
                            && o.FSTOCKID == inData.FSTOCKID
                            && o.FSTOCKLOCID == inData.FSTOCKLOCID
                            && o.FBOMID == inData.FBOMID
                            && o.FSRCINFO.FPPBOMDETAILID == inData.FPPBOMDETAILID
                            ).ToList().ForEach(o => { o.FBODYID = materialDetailId; });

                        }

                        //更新生产工单物料需求表
                        var updateMtrlSourceList = data.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty())
                        .GroupBy(o => new { o.FSRCFORMID, o.FSRCINFO.FPPBOMDETAILID })
                        .ToList();

                        // PPBOM rows are grouped by source form and PPBOM detail, and only PRD_MO
                        // and SFC_DISPATCHEDINFO sources update T_PRD_PPBOMENTRY. Blanked
                        // source-less entries are excluded by the empty-form filter. Example: FQTY
                        // 3 and 5 on one detail raise FPICKEDQTY by 8 and lower FNOPICKEDQTY by 8.
                        foreach (var updateMtrlSource in updateMtrlSourceList)
                        {
                            // These sums read FQTY before the following step replaces it with the
                            // secondary quantity, so this update must stay ahead of that
                            // overwrite.
                            var sum = updateMtrlSource.Sum(o => o.FQTY);
                            var sumBase = updateMtrlSource.Sum(o => o.FBASEQTY);
                            if (updateMtrlSource.Key.FSRCFORMID == "PRD_MO" || updateMtrlSource.Key.FSRCFORMID == "SFC_DISPATCHEDINFO")
                            {
                                exeSqlStrList.Add(string.Format(@"UPDATE T_PRD_PPBOMENTRY
                                                SET FPICKEDQTY=FPICKEDQTY+{0},
                                                    FPICKEDBASEQTY=FPICKEDBASEQTY+{1},
                                                    FNOPICKEDQTY=FNOPICKEDQTY-{2},
                                                    FNOPICKEDBASEQTY=FNOPICKEDBASEQTY-{3}
                                                WHERE FDETAILID='{4}';", sum, sumBase
                            , sum, sumBase, EscapeSqlText(updateMtrlSource.Key.FPPBOMDETAILID)));
                            }
                        }

                        // The first status seen for a barcode wins. For inner barcodes of a box,
                        // the FBOXBARCODE they carry is also added once, with FISBOX true.
                        data.Value.ForEach(o =>
                        {
                            if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                updateBarcodeList.Add(o.FBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = o.FISBOX == 1, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                            if (o.FISBOX == 1 && !updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus { FSTOCKID = o.FSTOCKID, FSTOCKLOCID = o.FSTOCKLOCID, FISBOX = true, FSTOCKSTATUSID = o.FSTOCKSTATUSID });
                        });
                    }

                    entryID = 1;

                    data.Value.ForEach(o =>
                    {
                        // This runs after this head's entry inserts and PPBOM sums are built. Both
                        // read FQTY, so moving this step earlier would change the quantities
                        // written.
                        o.FQTY = o.FSECUNITQTY;//数量=辅助数量
                        o.FSECUNITQTY = 0;//辅助数量力【0，
                        o.FSECUNITID = "";//辅助单位为空
                    });

                    //保存
                    head.Value.FDATE = request.FDate.IsNullOrEmpty() ? DateTime.Now : Convert.ToDateTime(request.FDate);

                    // FDATE is set just before this call, so the row built from the head carries
                    // the date when the bill number is generated.
                    var billno = await _pickMtrlRepository.CreateBillNo(CheckBill.NewDataRow(head.Value), 1);//产生单号
                    head.Value.FBILLNO = billno;

                    //操作人员
                    var userId = LoginInfo.UserID?.Replace("'", "''");
                    // This finds the employee FINTERID linked to the login user through
                    // SYS_LOGINUSER where PATYPE is 1. The value becomes FPICKERID on the head.
                    var fuser = context.Database.SqlQueryString($@"SELECT T02.FINTERID
                                                                        FROM SYS_LOGINUSER T01
																						LEFT JOIN T_HR_EMPINFO T02 ON T01.PATYPE=1 AND T01.PA_ID=T02.FNUMBER
                                                                        WHERE T01.USER_ID='{userId}'");

                    //保存表头
                    var strMulti = (@"INSERT INTO T_PRD_PICKMTRL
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
                           )", Guid.NewGuid().ToStringEx()
                        , head.Key
                        , EscapeSqlText(head.Value.FBILLTYPEID)
                        , EscapeSqlText(head.Value.FBILLNO)
                        , head.Value.FDATE
                        , EscapeSqlText(head.Value.FSRCFORMID)
                        , EscapeSqlText(head.Value.FSRCBILLNO)
                        , EscapeSqlText(head.Value.FDEPTID)
                        , EscapeSqlText(head.Value.FCOMPANYID)
                        , EscapeSqlText(head.Value.FCOMPANYID)
                        , 40//已审核
                        , EscapeSqlText(LoginInfo.UserID)
                        , EscapeSqlText(LoginInfo.UserID)
                        , EscapeSqlText(fuser)
                        , EscapeSqlText((LoginInfo.OperatorIdDic.ContainsKey("WHY")) ? LoginInfo.OperatorIdDic["WHY"] : "")
                        );

                    // The head insert follows its entry inserts in the list. FTYPEID is written as
                    // the literal 2, and FPRDORGID and FCOMPANYID both come from FCOMPANYID.
                    // FCHECKERID is the login user, and FSTOCKERID is the operator under key WHY,
                    // or empty.
                    sqlStr = sqlStr + strMulti;
                    exeSqlStrList.Add(strMulti);
                }

                //修改条码状态为已出库
                exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(billType, updateBarcodeList));

                //判断是否需要实时写入到erp
                var needNowSyn = new List<string>();
                // These are heads needing immediate ERP sync: FISSYNTOERP true and FISNOWSYNERP
                // converting to true. The collected values are head GUIDs (FINTERID), not bill
                // numbers.
                saveHeads.Where(o => o.Value.FISSYNTOERP == true && Convert.ToBoolean(o.Value.FISNOWSYNERP)).ForEach(o => needNowSyn.Add(o.Key));

                //编辑主表
                if (await _pickMtrlRepository.ExecuteTransactionAsync(exeSqlStrList) == 0)
                {
                    // All statements run in one transaction, and a result of zero is treated as
                    // failure.
                    retmsg.Status = 0;
                    retmsg.Message = string.Format(@"事务执行成功但是没有行被影响！");
                    return retmsg;
                }

                //实时同步

                if (needNowSyn.Count > 0)
                {
                    // The sync runs only after the commit. A failed sync still returns Status 1
                    // because the documents are saved, and the failure text goes into
                    // Data["data"].
                    var rtnInv = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                    if (rtnInv == null || !rtnInv.ExecuteResult)
                    {
                        retmsg.Status = 1;
                        ((Dictionary<string, object>)retmsg.Data).Add("data", $"WMS单号【{string.Join(";", saveHeads.Select(o => o.Value.FBILLNO).ToList())}】生产领料成功,同步ERP失败：" + rtnInv?.Message);
                        return retmsg;
                    }
                }

                retmsg.Status = 1;
                ((Dictionary<string, object>)retmsg.Data).Add("data", $"单号【{string.Join(",", saveHeads.Select(o => o.Value.FBILLNO).ToList())}】生产领料成功！");
                return retmsg;

            }
            catch (Exception ex)
            {
                // Any exception thrown anywhere in the method lands here and returns Status 0 with
                // the exception's message.
                retmsg.Status = 0;
                retmsg.Message = $"生产领料异常,{ex.Message}";
                return retmsg;
            }
        }

        /// <summary>
        /// Single quotes are doubled so the value can sit inside a quoted SQL literal; for example,
        /// A'B becomes A''B. A null value gives null, which String.Format writes as empty text, so
        /// the SQL receives ''.
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            return value?.ToString()?.Replace("'", "''");
        }
    }
}
