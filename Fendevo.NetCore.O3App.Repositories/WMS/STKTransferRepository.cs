/*
 * Turns a list of scanned barcodes into one or more stock transfer-in bills and saves them with
 * their inventory and barcode-status changes in a single transaction. Box barcodes are first
 * flattened into their child barcodes, and every barcode is checked against T_BD_BARCODERS. Rows
 * are then grouped into headers in dicHead and entry lists in dicEntry2, which share a new GUID
 * key per bill. Rows with a source bill have their base quantity allocated across that bill's open
 * lines. All INSERT, inventory and status SQL collects in exeSqlList and runs only at the end,
 * after which bills flagged for immediate sync are submitted to ERP.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Shared.Utils;

using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Shared;
using  Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// The attribute pairs this class with ISTKTransferRepository under a Transient service
    /// lifetime; the class holds no instance fields, so every call to STKTransferSubmit works only
    /// from its arguments, LoginInfo and its own context.
    /// </summary>
    [MapTo(typeof(ISTKTransferRepository), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient)]
    public class STKTransferRepository : RepositoryBase<BaseEntity>, ISTKTransferRepository
    {
        #region 构造方法
        public STKTransferRepository() : base() { }
        #endregion

        /// <summary>
        /// Doubles every single quote so a value can sit inside a quoted SQL literal without
        /// closing it, for example A'B becomes A''B; null stays null, and a null interpolated into
        /// the statements below produces empty text between the quotes.
        /// </summary>
        private static string SqlValue(string value) => value?.Replace("'", "''");

        #region 调拨入库
        /// <summary>
        /// Validates the scanned barcodes, builds transfer-in headers and entries, checks and moves
        /// inventory out of the source stock and into the target stock, and commits everything at
        /// once. Any validation failure returns a Failure RetMessage whose Message holds the
        /// reason, before anything is written. Thrown exceptions land in the outer catch. On
        /// success, Data["data"] holds a text listing the new bill numbers. selBillList must hold
        /// one flow-settings row per source form id, because grouping looks it up by FSRCFORMID.
        /// </summary>
        public async Task<RetMessage> STKTransferSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {
            // billTypeID is overwritten through the out argument of every GetBillType call.
            // NoSourceBillTypeID keeps the request's own bill type, which is what headers without
            // a source bill use.
            string billTypeID = request.billTypeID;
            string NoSourceBillTypeID = request.billTypeID;
            // The result starts as Failure with an empty Data dictionary. Only the two success
            // paths at the end set Success and add the "data" entry, so every early return reports
            // failure.
            var jsonRet = new RetMessage() { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                // One context serves every lookup, inventory call and the final transaction, and
                // it is disposed when the method leaves, including on the early returns.
                using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // The virtual transfer type is passed as IsVirtual to both the outbound and
                    // the inbound inventory update.
                    bool isVirtual = request.TranType == "STK_TRANSFERVIRTUAL";

                    #region 组合需要求的数据
                    var strSQL = string.Empty;
                    // barcodeEntry1 keeps the barcodes exactly as scanned, with a box still as one
                    // box, and is used only for validation. barcodeEntry2 holds the rows that
                    // become bill lines and move stock, where a box is replaced by its children.
                    var barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    var barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    request.barcodeList.ForEach(o =>
                    {
                        // FSRCINFO is filled with an empty object because later steps read and
                        // write its order fields without checking for null.
                        if (o.FSRCINFO == null)
                        {
                            o.FSRCINFO = new BD_BARCODERS2();
                        }
                        // For a box, each child inherits the box's stock, location, status, org,
                        // owner, FID and partner fields, so the contents always move from and to
                        // the same places as the box they were scanned in. Each child is flagged
                        // FISBOX = 1 so that later steps also register the box barcode.
                        if (o.FISBOX == 1)
                        {
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                o.FBOXINFO.ForEach(x =>
                                {
                                    if (x.FSRCINFO == null)
                                    {
                                        x.FSRCINFO = new BD_BARCODERS2();
                                    }
                                    x.FISBOX = 1;
                                    x.FSRCSTOCKID = o.FSRCSTOCKID;
                                    x.FSRCSTOCKLOCID = o.FSRCSTOCKLOCID;
                                    x.FSRCSTOCKSTATUSID = o.FSRCSTOCKSTATUSID;
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                    x.FSTOCKSTATUSID = o.FSTOCKSTATUSID;
                                    x.FID = o.FID;
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    x.InOrgID = o.InOrgID;
                                    x.OutOrgID = o.OutOrgID;
                                    x.InOwnerID = o.InOwnerID;
                                    x.OutOwnerID = o.OutOwnerID;
                                    x.InOwnerTypeID = o.InOwnerTypeID;
                                    x.OutOwnerTypeID = o.OutOwnerTypeID;
                                });
                            }
                            // The children, not the box itself, are added as line rows. A box's
                            // own quantity therefore never reaches inventory; only the sum of its
                            // children does.
                            barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            barcodeEntry2.Add(o);
                        }
                        barcodeEntry1.Add(o);
                    });
                    // Every line row needs its BOM version from the barcode master. A line barcode
                    // missing from T_BD_BARCODERS stops the whole submission with "barcode not
                    // found".
                    foreach (var sub in barcodeEntry2)
                    {
                        System.Data.DataTable dtCusor = context.Database.SqlQuery($@"SELECT
                                                                    S.FBOMID  --BOM版本                                                                  
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='{SqlValue(sub.FBARCODE)}'");
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = $@"条码【{sub.FBARCODE}】信息未找到!";
                            return jsonRet;
                        }
                        // The first row's FBOMID is copied onto the row. FBOMID is part of the
                        // entry grouping key and is written to both the entry and the detail
                        // tables.
                        sub.FBOMID = dtCusor.Rows[0]["FBOMID"].ToStringEx();
                    }
                    // Only top-level scans are validated here. Children taken from a box's
                    // FBOXINFO appear only in barcodeEntry2, so the in-box, quantity and status
                    // checks below never reject them.
                    foreach (var sub in barcodeEntry1)
                    {
                        DataTable dtCusor = context.Database.SqlQuery($@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='{SqlValue(sub.FBARCODE)}'");
                        // Makes string comparisons inside this DataTable ignore case.
                        dtCusor.CaseSensitive = false;
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = $@"条码【{sub.FBARCODE}】信息未找到!";
                            return jsonRet;
                        }

                        // A barcode that matches more than one master row is rejected rather than
                        // resolved by picking one.
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = $@"条码【{sub.FBARCODE}】信息存在多条记录!";
                            return jsonRet;
                        }

                        DataRow selectDr = dtCusor.Rows[0];

                        // FDELETED set to true means the barcode is disabled, and the submission
                        // stops.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = $@"条码【{sub.FBARCODE}】已禁用!";
                            return jsonRet;
                        }

                        // Only barcode types numbered below BarcodeType.Box get the quantity,
                        // in-box and stock-status checks. Box codes and higher types pass with
                        // only the existence, uniqueness and disabled checks.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            // The scanned quantity must equal the master quantity exactly. For
                            // example, a master FQTY of 10 against a scanned 9.5 stops with
                            // "quantity has changed", which guards against a barcode being split
                            // or edited after it was scanned.
                            if (selectDr["FQTY"].ToDecimal() != sub.FQTY)
                            {
                                jsonRet.Message = $@"条码【{sub.FBARCODE}】数量已经改变!";
                                return jsonRet;
                            }
                            // A loose item already packed into a box must not be transferred on
                            // its own, so FINBOX true rejects it.
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = $@"条码【{sub.FBARCODE}】不符规则，原因:已入箱!";
                                return jsonRet;
                            }

                            // CheckBill.CheckBarCodeStatus gets the transaction type and the
                            // master FSTOCKSTATUS and returns error text when the status is not
                            // allowed; empty text lets the barcode pass.
                            string errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE);
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }

                    #endregion

                    #region 分组并生存数据(无源单)

                    //表头数据集合(用于拆分Key值为FBILLTYPE+FDEPTID+FSRCFORMID+FSRCBILLNO+FBARCODEID）
                    var dicHead = new Dictionary<string, HEAD>();
                    //表身数据集合
                    var dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    //先找出没有源单全部为空的数据(这些条码不需要匹配源单)
                    var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace())
                                                      .GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID }).ToList();

                    // Each group of scanned barcodes with no source form becomes one header with
                    // its own GUID. The groups come from the top-level list, keyed by the empty
                    // form id, bill number and FID, while the lines are taken from barcodeEntry2
                    // using the same key.
                    foreach (var sub in notSoureGroups)
                    {
                        #region 先找入库流程单据信息
                        // The flow settings for an empty source form id supply the two ERP sync
                        // flags copied onto this header.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        // GetBillType only acts as a gate here: a non-empty message aborts. Its
                        // billTypeID output is not used for this header, which takes
                        // NoSourceBillTypeID instead.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }
                        #endregion

                        #region 生成表头数
                        // The GUID links dicHead and dicEntry2. It later becomes the header's UID
                        // and FINTERID and the FINTERID of every entry and detail row.
                        string newID = Guid.NewGuid().ToString();

                        // FTRANSFERTYPE is "1" when the outbound org differs from the inbound org
                        // and "0" when they are the same, so a cross-org transfer is marked on
                        // headers without a source bill.
                        dicHead.Add(newID, new HEAD()
                        {
                            FBILLTYPEID = NoSourceBillTypeID,
                            FINTERID = newID,
                            FDEPTID = sub.Key.FID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = string.Empty,
                            FCOMPANYID = request.orgID,
                            FSTOCKORGID = request.InOrgID,
                            FTRANSFERTYPE = request.orgID != request.InOrgID ? "1" : "0",
                            FISSYNTOERP = selBill.FCANSYNERP,//是否提交同步
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK//是否立即送审并审核
                        });
                        #endregion  

                        #region 生成表身数据
                        var notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // The lines are matched by source form, bill number and FID, with
                        // ToStringEx applied to both sides of the form and bill comparisons.
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx() &&
                                                                 o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx() &&
                                                                 o.FID == sub.Key.FID).ToList());
                        // These lines have no source, so every source link is cleared and FSRCINFO
                        // is replaced. The objects are the same references held in barcodeEntry2,
                        // so the later inventory grouping also sees them with the links cleared.
                        notSourceEntry2.ForEach(o =>
                        {
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;
                            o.FSRCINFO = new BD_BARCODERS2();
                        });
                        dicEntry2.Add(newID, notSourceEntry2);
                        #endregion
                    }
                    #endregion  

                    #region 先分组匹配源单单号(有源单)
                    // A new BarCodeMsg is built for each line, and allocation edits these copies
                    // rather than the originals. barcodeEntry2 therefore keeps the scanned
                    // FBASEQTY for the inventory updates. FSRCINFO is the same object in both, so
                    // order fields written during allocation show on the originals too.
                    // FINMATERIALID is not copied, which is why the cross-org step also writes it
                    // into dicEntry2.
                    var myInBillList = barcodeEntry2.Select(o => new BarCodeMsg<BD_BARCODERS2>
                    {
                        FUSEFULDATE = o.FUSEFULDATE,
                        FSRCSTOCKSTATUSID = o.FSRCSTOCKSTATUSID,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                        FKEEPERTYPEID = o.FKEEPERTYPEID,
                        FKEEPERID = o.FKEEPERID,
                        FOWNERTYPEID = o.FOWNERTYPEID,
                        FOWNERID = o.FOWNERID,
                        InOrgID = o.InOrgID,
                        OutOrgID = o.OutOrgID,
                        InOwnerID = o.InOwnerID,
                        OutOwnerID = o.OutOwnerID,
                        InOwnerTypeID = o.InOwnerTypeID,
                        OutOwnerTypeID = o.OutOwnerTypeID,
                        FID = o.FID,

                        FISBOX = o.FISBOX,
                        FBOXBARCODE = o.FBOXBARCODE,
                        FBARCODE = o.FBARCODE,

                        FBARTYPE = o.FBARTYPE,
                        FMATERIALID = o.FMATERIALID,
                        FITEMNUMBER = o.FITEMNUMBER,
                        FKFDATE = o.FKFDATE,
                        FKFPERIOD = o.FKFPERIOD,
                        FSRCSTOCKID = o.FSRCSTOCKID,
                        FSRCSTOCKLOCID = o.FSRCSTOCKLOCID,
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
                        FBOMID = o.FBOMID

                    }).ToList();
                    // Lines with a source form are grouped by form, bill number and FID. Each
                    // group becomes one header whose entries are matched against the open lines of
                    // that source bill.
                    var havaSoureGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).ToList().GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID }).ToList();
                    var IsWholeOutData = barcodeEntry2.GroupBy(o => new { o.FSRCBILLNO, o.FMATERIALID }).Select(o => new { o.Key.FSRCBILLNO, o.Key.FMATERIALID, totalQty = o.Sum(p => p.FQTY) }).ToList();
                    foreach (var sub in havaSoureGroups)
                    {
                        #region 先找出库流程单据信息
                        // A source form with no flow settings in selBillList stops the submission,
                        // because its lot, aux, date and quantity rules would be unknown.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx());
                        if (selBill == null)
                        {
                            jsonRet.Message = "调拨管理异常：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return jsonRet;
                        }
                        #endregion

                        #region 获取单据类型信息
                        // CheckBill.GetSoureBillData returns the query text for this source form
                        // and bill. Empty text means no query is configured for the form.
                        var tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType, selBill.FSRCFORMID, sub.Key.FSRCBILLNO, 0);
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "调拨管理异常：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                            return jsonRet;
                        }
                        string FCOMPANYID = string.Empty;
                        // Each returned row is one open source line with its remaining base
                        // quantity in FBASEREMINANQTY. The bill is refused when it has no rows, or
                        // when every row has nothing left.
                        var hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL).ToList();
                        if (hisSourceBill == null || hisSourceBill.Count <= 0)
                        {
                            jsonRet.Message = "调拨管理异常：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }
                        if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            jsonRet.Message = $@"调拨管理异常：源单【{sub.Key.FSRCBILLNO}】中可入库数量小于等于零!";
                            return jsonRet;
                        }
                        // When the request carries no org, the company is taken from the first
                        // source line. Otherwise the request's org wins.
                        if (request.orgID.IsNullOrEmpty())
                        {
                            FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                        }
                        else
                        {
                            FCOMPANYID = request.orgID;
                        }
                        // The bill type for this header comes from the first source line's
                        // FBILLTYPEID through GetBillType. A non-empty message aborts; otherwise
                        // billTypeID feeds the header created below.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }
                        #endregion

                        #region 将条码按物料+批次+辅助+属性+保质期分组
                        // Only lines of this group are split by material, item number, lot, aux
                        // property and production date, so each key can be matched on its own.
                        var myBarcodeGroups = barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx() &&
                                                                       (o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx() && o.FID.ToStringEx() == sub.Key.FID.ToStringEx()))
                                                                .GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });
                        #endregion

                        #region 重新组合数据
                        // The groups are copied into TargetGroup rows, dimensions the flow does
                        // not check are blanked, and the rows are regrouped. For example, material
                        // M scanned in lots L1 and L2 with FISCHECKLOT off gives two rows with an
                        // empty lot, which merge into one key. M is then matched once against all
                        // its source lines.
                        var myTargetGroups = new List<TargetGroup>();
                        foreach (var bill in myBarcodeGroups)
                        {
                            myTargetGroups.Add(new TargetGroup()
                            {
                                FMATERIALID = bill.Key.FMATERIALID,
                                FITEMNUMBER = bill.Key.FITEMNUMBER,
                                FLOT = bill.Key.FLOT,
                                FAUXPROPID = bill.Key.FAUXPROPID,
                                FKFDATE = bill.Key.FKFDATE,
                            });
                        }
                        if (!selBill.FISCHECKLOT)
                        {
                            myTargetGroups.ForEach(o => o.FLOT = string.Empty);
                        }

                        if (!selBill.FISCHECKAUX)
                        {
                            myTargetGroups.ForEach(o => o.FAUXPROPID = string.Empty);
                        }

                        if (!selBill.FISCHECKKFDATE)
                        {
                            myTargetGroups.ForEach(o => o.FKFDATE = string.Empty);
                        }
                        var myBillGroups = myTargetGroups.GroupBy(o => new
                        {
                            o.FMATERIALID,
                            o.FITEMNUMBER,
                            o.FLOT,
                            o.FAUXPROPID,
                            o.FKFDATE,
                        });
                        // itemList collects every line, split copies included, that will belong to
                        // this group's header.
                        var itemList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        #endregion

                        #region 循环重新组合的数据并和对源单数据进行比较
                        foreach (var bill in myBillGroups)
                        {
                            // Source lines for the material are sorted by FSRCENTRYID so earlier
                            // lines are used up first. These are the same objects in
                            // hisSourceBill, so remaining quantities reduced for one key stay
                            // reduced for later keys of the same bill.
                            var hisList = hisSourceBill.Where(o => o.FMATERIALID.ToStringEx().Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();
                            // The barcodes to allocate are the copies from myInBillList for this
                            // form, FID, bill and material. Each filter below narrows them
                            // alongside the source lines.
                            var barList = myInBillList.Where(o => o.FSRCFORMID.Equals(sub.Key.FSRCFORMID) &&
                                                                  o.FID.ToStringEx() == sub.Key.FID.ToStringEx() &&
                                                                  o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO) &&
                                                                  o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList();
                            #region

                            // With lot checking on, only source lines with the same lot remain. If
                            // none remain, the submission stops with the bill, item and lot in the
                            // message.
                            if (selBill.FISCHECKLOT)
                            {
                                hisList = hisList.Where(o => o.FLOT.ToStringEx().Equals(bill.Key.FLOT.ToStringEx())).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "调拨管理异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }

                            if (selBill.FISCHECKAUX)
                            {
                                // A source line with no aux property accepts any scanned aux
                                // value. A line with one must match the key exactly.
                                hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || !o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "调拨管理异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }

                            if (selBill.FISCHECKKFDATE)
                            {
                                // A source line with FKFPERIOD 0 accepts any production date. A
                                // line with a shelf life needs a date that CompareTime rates as
                                // equal to the key's date.
                                hisList = hisList.Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && o.FKFDATE.CompareTime(bill.Key.FKFDATE) == 0)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "调拨管理异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }

                            // With quantity control on, the scanned base total may not exceed the
                            // remaining total. For example, scanning 12 against lines with 5 and 4
                            // left (9 in total) stops with both figures in the message.
                            if (selBill.FISCONTROLQTY)
                            {
                                if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    jsonRet.Message = "调拨管理异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描数量【" + barList.Sum(o => o.FBASEQTY).ToString() + "】>可调拨数量【" + hisList.Sum(o => o.FBASEREMINANQTY).ToString() + "】!";
                                    return jsonRet;
                                }
                            }
                            #endregion

                            #region 拆分数据
                            // Each barcode's base quantity is taken greedily from the source lines
                            // in order. The first portion rewrites the barcode copy itself, and
                            // each further portion becomes a deep copy in newList. For example,
                            // with lines A=5 and B=4, barcode X of 7 gets 5 on A and a copy gets 2
                            // on B (B left 2). Barcode Y of 3 then skips A, finds B short but
                            // last, and takes all 3 on B.
                            var newList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            foreach (var myItem in barList)
                            {
                                decimal tempQty = myItem.FBASEQTY;
                                bool isScan = true;
                                for (int i = 0; i < hisList.Count && tempQty > 0; i++)
                                {
                                    var remainQty = hisList[i].FBASEREMINANQTY;
                                    // A drained line is skipped when quantity control is on, or
                                    // when it is not the last line. With control off, the last
                                    // line takes any excess even at zero remaining.
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < hisList.Count - 1))
                                    {
                                        continue;
                                    }

                                    // The line covers the rest of the barcode: its remaining
                                    // quantity drops by that amount, and setting tempQty to 0
                                    // afterwards ends the inner loop.
                                    if (remainQty >= tempQty)
                                    {
                                        hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                        // isScan marks the first portion, which reuses the barcode
                                        // row so its barcode identity stays on one line. Later
                                        // portions need copies.
                                        if (isScan)
                                        {
                                            isScan = false;
                                            // The row's base quantity becomes the portion, it
                                            // takes this line's source and order links, and FQTY
                                            // is recomputed from the base portion with
                                            // GetMaterQty2, passing 6 as the last argument.
                                            myItem.FBASEQTY = tempQty;
                                            myItem.FSRCID = hisList[i].FSRCID;
                                            myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            myItem.FSRCINFO.FORDERINTERID = hisList[i].FORDERINTERID;
                                            myItem.FSRCINFO.FORDERENTRYID = hisList[i].FORDERENTRYID;
                                            myItem.FSRCINFO.FORDERBILLNO = hisList[i].FORDERBILLNO;
                                            myItem.FSRCINFO.FORDERDETAILID = hisList[i].FORDERDETAILID;
                                            //基本单位数量换算为销售单位数量
                                            myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
                                        }
                                        else
                                        {
                                            // A deep copy is used so the split portion has its own
                                            // FSRCINFO and its link fields do not overwrite the
                                            // first portion's.
                                            var tNewItem = myItem.CreateDeepCopy();
                                            tNewItem.FBASEQTY = tempQty;
                                            tNewItem.FSRCID = hisList[i].FSRCID;
                                            tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            tNewItem.FSRCINFO.FORDERINTERID = hisList[i].FORDERINTERID;
                                            tNewItem.FSRCINFO.FORDERENTRYID = hisList[i].FORDERENTRYID;
                                            tNewItem.FSRCINFO.FORDERBILLNO = hisList[i].FORDERBILLNO;
                                            tNewItem.FSRCINFO.FORDERDETAILID = hisList[i].FORDERDETAILID;
                                            //基本单位数量换算为销售单位数量
                                            tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty, 6);
                                            newList.Add(tNewItem);
                                        }
                                        tempQty = 0;
                                    }
                                    else
                                    {
                                        // The line cannot cover the rest, so it is drained to zero
                                        // before deciding where the remainder goes.
                                        hisList[i].FBASEREMINANQTY = 0;
                                        // On the last line nothing is left to spill into, so the
                                        // whole remainder is assigned here even though it is more
                                        // than the line had.
                                        if (i == hisList.Count - 1)//最后一行时，如果超出剩余数量没办法,需要生成新的数量
                                        {
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = tempQty;
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                myItem.FSRCINFO.FORDERINTERID = hisList[i].FORDERINTERID;
                                                myItem.FSRCINFO.FORDERENTRYID = hisList[i].FORDERENTRYID;
                                                myItem.FSRCINFO.FORDERBILLNO = hisList[i].FORDERBILLNO;
                                                myItem.FSRCINFO.FORDERDETAILID = hisList[i].FORDERDETAILID;
                                                //基本单位数量换算为销售单位数量
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
                                            }
                                            else
                                            {
                                                var tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = tempQty;
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FORDERINTERID = hisList[i].FORDERINTERID;
                                                tNewItem.FSRCINFO.FORDERENTRYID = hisList[i].FORDERENTRYID;
                                                tNewItem.FSRCINFO.FORDERBILLNO = hisList[i].FORDERBILLNO;
                                                tNewItem.FSRCINFO.FORDERDETAILID = hisList[i].FORDERDETAILID;
                                                //基本单位数量换算为销售单位数量
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty, 6);
                                                newList.Add(tNewItem);
                                            }
                                            tempQty = 0;
                                        }
                                        else
                                        {
                                            // On an earlier line the portion is only what the line
                                            // had left, and the remainder carries on. For example,
                                            // tempQty 7 against remainQty 5 books 5 here and
                                            // continues with 2.
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = remainQty;
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                myItem.FSRCINFO.FORDERINTERID = hisList[i].FORDERINTERID;
                                                myItem.FSRCINFO.FORDERENTRYID = hisList[i].FORDERENTRYID;
                                                myItem.FSRCINFO.FORDERBILLNO = hisList[i].FORDERBILLNO;
                                                myItem.FSRCINFO.FORDERDETAILID = hisList[i].FORDERDETAILID;
                                                //基本单位数量换算为销售单位数量
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, remainQty, 6);
                                            }
                                            else
                                            {
                                                var tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = remainQty;
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FORDERINTERID = hisList[i].FORDERINTERID;
                                                tNewItem.FSRCINFO.FORDERENTRYID = hisList[i].FORDERENTRYID;
                                                tNewItem.FSRCINFO.FORDERBILLNO = hisList[i].FORDERBILLNO;
                                                tNewItem.FSRCINFO.FORDERDETAILID = hisList[i].FORDERDETAILID;
                                                //基本单位数量换算为销售单位数量
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, remainQty, 6);
                                                newList.Add(tNewItem);

                                            }
                                            tempQty = tempQty - remainQty;
                                        }
                                    }
                                }
                            }
                            // Split copies come first, then the original rows, so every scanned
                            // barcode appears once, plus one extra row per additional source line
                            // it spilled onto.
                            itemList.AddRange(newList);
                            itemList.AddRange(barList);
                            #endregion
                        }
                        #endregion

                        #region  生成表头数据,
                        // The header for a source group carries the bill type from GetBillType,
                        // the source bill number and the company resolved above.
                        string newID = Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FDEPTID = sub.Key.FID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = FCOMPANYID,
                            FSTOCKORGID = request.InOrgID,
                            FISSYNTOERP = selBill.FCANSYNERP,//是否提交同步
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK//是否立即送审并审核
                        });
                        #endregion
                        dicEntry2.Add(newID, itemList);
                    }
                    #endregion

                    #region 根据组织和物料判断是否需要进行组织间转换
                    // Across orgs, each material's number is looked up in the inbound org. Its
                    // FINTERID becomes FINMATERIALID both on barcodeEntry2, for the inbound
                    // inventory update, and on every dicEntry2 row, because allocation copies and
                    // source-less rows must carry it into status updates. A missing material
                    // throws and ends in the outer catch.
                    if (request.orgID != request.InOrgID)
                    {
                        // The grouping key also holds the request's two org ids, which are the
                        // same for every row, so in practice there is one group per material id
                        // and item number.
                        var materialBill = barcodeEntry2.GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, request.orgID, request.InOrgID });
                        foreach (var material in materialBill)
                        {
                            var temp = context.Database.SqlQuery($"SELECT FINTERID FROM T_BD_MATERIAL WHERE FNUMBER='{SqlValue(material.Key.FITEMNUMBER)}' AND FCOMPANYID = '{SqlValue(material.Key.InOrgID)}'");
                            if (temp.Rows.Count > 0)//如果调入组织存在该物料
                            {
                                barcodeEntry2.Where(o => o.FITEMNUMBER == material.Key.FITEMNUMBER && o.FMATERIALID == material.Key.FMATERIALID &&
                                                   request.orgID == material.Key.orgID && request.InOrgID == material.Key.InOrgID).ForEach(o =>
                                                   {
                                                       o.FINMATERIALID = temp.Rows[0]["FINTERID"].ToStringEx();
                                                   });
                                dicEntry2.Values.SelectMany(v => v).Where(o => o.FITEMNUMBER == material.Key.FITEMNUMBER && o.FMATERIALID == material.Key.FMATERIALID)
                                         .ForEach(o => { o.FINMATERIALID = temp.Rows[0]["FINTERID"].ToStringEx(); });
                            }
                            else
                            {
                                throw new Exception("调入组织不存在物料【" + material.Key.FITEMNUMBER + "】");
                            }
                        }
                    }
                    #endregion

                    #region 检查仓库是否符合配置

                    var stockSQL = string.Empty;
                    var stockBill = barcodeEntry2.GroupBy(o => new { o.FSRCSTOCKID, o.FSTOCKID });
                    // Each distinct pair of source and target stock must exist in T_BD_STOCK.
                    // Either one missing throws, which the outer catch returns as a failure before
                    // any SQL is queued.
                    foreach (var sub in stockBill)
                    {
                        var tempDT = context.Database.SqlQuery($"SELECT FNAME, FSTOCKSTATUSTYPE FROM T_BD_STOCK  WHERE FINTERID='{SqlValue(sub.Key.FSTOCKID)}'; ");
                        var tempDT2 = context.Database.SqlQuery($"SELECT FNAME, FSTOCKSTATUSTYPE FROM T_BD_STOCK  WHERE FINTERID='{SqlValue(sub.Key.FSRCSTOCKID)}'; ");

                        if (tempDT == null || tempDT.Rows.Count <= 0)
                        {
                            throw new Exception("调入仓库信息未找到");
                        }

                        if (tempDT2 == null || tempDT2.Rows.Count <= 0)
                        {
                            throw new Exception("调出仓库信息未找到");
                        }
                    }

                    #endregion

                    //定义sql和请求列表
                    var exeSqlList = new List<string>();
                    // updateBarcodeList is keyed by barcode text, and the first row seen for a
                    // barcode sets its new status, so repeated split rows do not add a second
                    // update.
                    var updateBarcodeList = new Dictionary<string, TBarStatus>();

                    #region 更新出库物料库存
                    // The FIsUseInventory setting decides whether the SQL returned by each
                    // inventory update is queued for the transaction. It is queued only when the
                    // setting is false.
                    Hashtable PBCursor = context.PBValue("FIsUseInventory,L,;");
                    bool FIsUseInventory = PBCursor["FIsUseInventory"].ToBoolean();

                    string retMess = string.Empty;
                    string retSQL = string.Empty;
                    // Outbound movements are summed from barcodeEntry2, so they use the scanned
                    // quantities rather than allocated portions. Rows are grouped by the source
                    // stock, location and status and by the item dimensions, and the group's owner
                    // is the outbound owner.
                    var outventoryBill = barcodeEntry2.GroupBy(o => new
                    {
                        o.FUSEFULDATE,
                        o.FSRCSTOCKSTATUSID,
                        o.FKEEPERTYPEID,
                        o.FKEEPERID,
                        o.FOWNERTYPEID,
                        o.OutOwnerID,
                        o.FMATERIALID,
                        o.FITEMNUMBER,
                        o.FBASEUNITID,
                        o.FSECUNITID,
                        o.FSRCSTOCKID,
                        o.FSRCSTOCKLOCID,
                        o.FKFDATE,
                        o.FKFPERIOD,
                        o.FLOT,
                        o.FAUXPROPID
                    }).ToList().Select(o => new BarCodeMsg<BD_BARCODERS2>
                    {
                        FUSEFULDATE = o.Key.FUSEFULDATE,
                        FSRCSTOCKSTATUSID = o.Key.FSRCSTOCKSTATUSID,
                        FKEEPERTYPEID = o.Key.FKEEPERTYPEID,
                        FKEEPERID = o.Key.FKEEPERID,
                        FOWNERTYPEID = o.Key.FOWNERTYPEID,
                        FOWNERID = o.Key.OutOwnerID,
                        FMATERIALID = o.Key.FMATERIALID,
                        FITEMNUMBER = o.Key.FITEMNUMBER,
                        FBASEUNITID = o.Key.FBASEUNITID,
                        FSECUNITID = o.Key.FSECUNITID,
                        FSRCSTOCKID = o.Key.FSRCSTOCKID,
                        FSRCSTOCKLOCID = o.Key.FSRCSTOCKLOCID,
                        FKFDATE = o.Key.FKFDATE,
                        FKFPERIOD = o.Key.FKFPERIOD,
                        FLOT = o.Key.FLOT,
                        FAUXPROPID = o.Key.FAUXPROPID,
                        FBASEQTY = o.Sum(p => p.FBASEQTY),
                        FSECUNITQTY = o.Sum(p => p.FSECUNITQTY)
                    }).ToList();
                    // Each outbound group is sent to CheckBill.UpdateInventoryQty for the outbound
                    // org. Returned error text stops the submission before the transaction, so
                    // none of the queued statements run.
                    foreach (var sub in outventoryBill)
                    {
                        STKInventoryValue inventoryValue = new STKInventoryValue();
                        inventoryValue.orgID = request.orgID;

                        inventoryValue.KeeperType = sub.FKEEPERTYPEID;
                        inventoryValue.KeeperID = sub.FKEEPERID;
                        inventoryValue.OwnType = sub.FOWNERTYPEID;
                        inventoryValue.OwerID = sub.FOWNERID;
                        inventoryValue.MaterialID = sub.FMATERIALID;
                        inventoryValue.StockID = sub.FSRCSTOCKID;
                        inventoryValue.StockPlaceID = sub.FSRCSTOCKLOCID;
                        inventoryValue.StockStatusID = sub.FSRCSTOCKSTATUSID;
                        inventoryValue.Lot = sub.FLOT;
                        inventoryValue.AuxPropID = sub.FAUXPROPID;
                        inventoryValue.KFDate = sub.FKFDATE;
                        inventoryValue.UsefulDate = sub.FUSEFULDATE;
                        inventoryValue.SupplyID = string.Empty;
                        inventoryValue.BaseUnitID = sub.FBASEUNITID;
                        inventoryValue.SecUnitID = sub.FSECUNITID;
                        // The group's base quantity is applied with -= so the outbound side is a
                        // deduction, while the inbound loop assigns a plain quantity.
                        inventoryValue.BaseQty -= sub.FBASEQTY;
                        inventoryValue.SecUnitQty = sub.FSECUNITQTY;

                        STKInventoryControl inventoryControl = new STKInventoryControl();
                        // Stock quantity control is switched on for the outbound check, and the
                        // inventory setting read above is passed along.
                        inventoryControl.ControlStockQty = true;
                        inventoryControl.IsVirtual = isVirtual;
                        inventoryControl.FIsUseInventory = FIsUseInventory;
                        retMess = CheckBill.UpdateInventoryQty(context, inventoryValue, inventoryControl, out retSQL);
                        if (!retMess.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = retMess;
                            return jsonRet;
                        }
                        else
                        {
                            if (!FIsUseInventory)
                            {
                                exeSqlList.Add(retSQL);
                            }
                        }
                    }

                    #endregion

                    #region 更新入库物料库存
                    //入库是调拨的关系组织，则要根据调拨的关系组织和物料起始组织和物料进行转换
                    var inventoryBill = barcodeEntry2.GroupBy(o => new
                    {
                        o.FUSEFULDATE,
                        o.FSTOCKSTATUSID,
                        o.FKEEPERTYPEID,
                        o.FKEEPERID,
                        o.InOwnerTypeID,
                        o.InOwnerID,
                        o.FMATERIALID,
                        o.FINMATERIALID,
                        o.FITEMNUMBER,
                        o.FBASEUNITID,
                        o.FSECUNITID,
                        o.FSTOCKID,
                        o.FSTOCKLOCID,
                        o.FKFDATE,
                        o.FKFPERIOD,
                        o.FLOT,
                        o.FAUXPROPID,
                    }).ToList().Select(o => new BarCodeMsg<BD_BARCODERS2>
                    {
                        FUSEFULDATE = o.Key.FUSEFULDATE,
                        FSTOCKSTATUSID = o.Key.FSTOCKSTATUSID,
                        FKEEPERTYPEID = o.Key.FKEEPERTYPEID,
                        FKEEPERID = o.Key.FKEEPERID,
                        FOWNERTYPEID = o.Key.InOwnerTypeID,
                        FOWNERID = o.Key.InOwnerID,
                        FMATERIALID = o.Key.FMATERIALID,
                        FINMATERIALID = o.Key.FINMATERIALID,
                        FITEMNUMBER = o.Key.FITEMNUMBER,
                        FBASEUNITID = o.Key.FBASEUNITID,
                        FSECUNITID = o.Key.FSECUNITID,
                        FSTOCKID = o.Key.FSTOCKID,
                        FSTOCKLOCID = o.Key.FSTOCKLOCID,
                        FKFDATE = o.Key.FKFDATE,
                        FKFPERIOD = o.Key.FKFPERIOD,
                        FLOT = o.Key.FLOT,
                        FAUXPROPID = o.Key.FAUXPROPID,
                        FBASEQTY = o.Sum(p => p.FBASEQTY),
                        FSECUNITQTY = o.Sum(p => p.FSECUNITQTY)
                    }).ToList();
                    // Inbound movements group the same rows by target stock, location and status,
                    // under the inbound owner. They include FINMATERIALID, so the cross-org
                    // material set above is used when the orgs differ.
                    foreach (var sub in inventoryBill)
                    {
                        STKInventoryValue inventoryValue = new STKInventoryValue();
                        // The inbound update is booked against the inbound org rather than the
                        // request's own org.
                        inventoryValue.orgID = request.InOrgID;

                        inventoryValue.KeeperType = sub.FKEEPERTYPEID;
                        inventoryValue.KeeperID = sub.FKEEPERID;
                        inventoryValue.OwnType = sub.FOWNERTYPEID;
                        inventoryValue.OwerID = sub.FOWNERID;
                        // Across orgs the target material is the inbound org's material. Within
                        // one org, the source material id is used.
                        inventoryValue.MaterialID = request.orgID != request.InOrgID ? sub.FINMATERIALID : sub.FMATERIALID;//入库组织物料信息
                        inventoryValue.StockID = sub.FSTOCKID;
                        inventoryValue.StockPlaceID = sub.FSTOCKLOCID;
                        inventoryValue.StockStatusID = sub.FSTOCKSTATUSID;
                        inventoryValue.Lot = sub.FLOT;
                        inventoryValue.AuxPropID = sub.FAUXPROPID;
                        inventoryValue.KFDate = sub.FKFDATE;
                        inventoryValue.UsefulDate = sub.FUSEFULDATE;
                        inventoryValue.SupplyID = string.Empty;
                        inventoryValue.BaseUnitID = sub.FBASEUNITID;
                        inventoryValue.SecUnitID = sub.FSECUNITID;
                        inventoryValue.BaseQty = sub.FBASEQTY;
                        inventoryValue.SecUnitQty = sub.FSECUNITQTY;
                        STKInventoryControl inventoryControl = new STKInventoryControl();
                        inventoryControl.ControlStockQty = true;
                        inventoryControl.IsVirtual = isVirtual;
                        retMess = CheckBill.UpdateInventoryQty(context, inventoryValue, inventoryControl, out retSQL);
                        if (!retMess.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = retMess;
                            return jsonRet;
                        }
                        else
                        {
                            if (!FIsUseInventory)
                            {
                                exeSqlList.Add(retSQL);
                            }
                        }
                    }
                    #endregion

                    //根据表头数据更新入库并返回生存单号
                    foreach (var sub in dicHead)
                    {
                        // These owner values are taken from the first entry group of each header
                        // and later written onto that header row. They stay empty when the header
                        // has no entry groups.
                        string FOWNERTYPEOUTID = "";
                        string FOWNEROUTID = "";
                        string FOWNERTYPEID = "";
                        string FOWNERID = "";
                        string FCurrencyId = string.Empty;
                        // Every header key was added to dicEntry2 together with its header, so
                        // this lookup finds the matching line list.
                        var dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));
                        if (dicvalue.Value != null)
                        {
                            #region 表身组合
                            // Lines are merged into one entry row per distinct combination of
                            // stock, owner, item dimensions, source link, order link, price fields
                            // and BOM. Split portions that point to different source lines
                            // therefore stay as separate entries.
                            var material = dicvalue.Value.GroupBy(o => new
                            {
                                o.FUSEFULDATE,
                                o.FSTOCKSTATUSID,
                                o.FSRCSTOCKSTATUSID,
                                o.FKEEPERTYPEID,
                                o.FKEEPERID,
                                o.FOWNERTYPEID,
                                o.FOWNERID,
                                o.InOwnerID,
                                o.InOwnerTypeID,
                                o.OutOwnerID,
                                o.FID,
                                o.FMATERIALID,
                                o.FUNITID,
                                o.FBASEUNITID,
                                o.FSECUNITID,
                                o.FLOT,
                                o.FAUXPROPID,
                                o.FKFDATE,
                                o.FSRCSTOCKID,
                                o.FSRCSTOCKLOCID,
                                o.FSTOCKID,
                                o.FSTOCKLOCID,

                                o.FSRCFORMID,
                                o.FSRCID,
                                o.FSRCBILLNO,
                                o.FSRCENTRYID,
                                o.FSRCDETAILID,

                                o.FSRCINFO.FROWTYPE,
                                o.FSRCINFO.FORDERINTERID,
                                o.FSRCINFO.FORDERENTRYID,
                                o.FSRCINFO.FORDERBILLNO,
                                o.FSRCINFO.FORDERDETAILID,
                                o.FSRCINFO.FTAXPRICE,
                                o.FSRCINFO.FTAXRATE,
                                o.FSRCINFO.FDISCOUNTRATE,
                                o.FSRCINFO.FCURRENCYID,
                                o.FSRCINFO.FEXCHANGERATE, o.FBOMID

                            });
                            #endregion

                            #region 存在源单的分组，取得数量和源单数
                            var billGroup = dicvalue.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty()).ToList().GroupBy(o => new { o.FSRCFORMID, o.FSRCDETAILID, o.FSRCINFO.FODDETAILID });
                            foreach (var group in billGroup)
                            {
                                var pickQty = group.Sum(o => o.FQTY);
                                var pickBaseQty = group.Sum(o => o.FBASEQTY);
                                switch (group.Key.FSRCFORMID.ToUpper())
                                {
                                    case "SAL_DELIVERYNOTICE":
                                    case "PRD_MO":
                                    case "SUB_SUBREQORDER":
                                        #region 销售发货通知单、任务单、材料清单
                                        break;
                                    #endregion
                                    default:
                                        break;
                                }
                            }
                            #endregion

                            #region 生成单据表身
                            // Entry numbers restart at 1 for each header and are increased as each
                            // INSERT is built.
                            int entryID = 1;
                            FCurrencyId = material.FirstOrDefault().Key.FCURRENCYID;
                            decimal FExchangeRate = material.FirstOrDefault().Key.FEXCHANGERATE;
                            foreach (var data in material)
                            {
                                var pickQty = data.Sum(o => o.FQTY);
                                var pickBaseQty = data.Sum(o => o.FBASEQTY);
                                var pickSecQty = data.Sum(o => o.FSECUNITQTY);
                                // Owner fields are taken only from the first entry group, so the
                                // header shows that group's outbound owner type and id and its
                                // inbound owner type and id.
                                if (entryID == 1) //获取其中一个数据
                                {
                                    FOWNERTYPEOUTID = data.Key.FOWNERTYPEID;
                                    FOWNEROUTID = data.Key.OutOwnerID;
                                    FOWNERTYPEID = data.Key.InOwnerTypeID;
                                    FOWNERID = data.Key.InOwnerID;
                                }
                                // This GUID is the entry row's FDETAILID. It is also stamped onto
                                // that entry's detail rows as FBODYID, linking each barcode line
                                // to its summary entry.
                                var materialDetailId = Guid.NewGuid().ToString();
                                // FKFDATE and FUSEFULDATE are added to both the column list and
                                // the values list only when the value parses as a date, in the
                                // same order. The keeper columns get the literal ORG_Organizations
                                // and the inbound org as inbound keeper type and id, and the row's
                                // keeper type and id as outbound.
                                strSQL = $@"INSERT INTO T_STK_STKTRANSFERINENTRY(
                                         UID
                                        ,FINTERID
                                        ,FENTRYID
                                        ,FDETAILID
                                        ,FSRCID
                                        ,FSRCFORMID
                                        ,FSRCBILLNO
                                        ,FSRCDETAILID
                                        ,FSRCENTRYID
                                        ,FORDERINTERID
                                        ,FORDERBILLNO
                                        ,FORDERDETAILID
                                        ,FORDERENTRYID
                                        ,FROWTYPE
                                        ,FKEEPERTYPEID
                                        ,FKEEPERTYPEOUTID
                                        ,FKEEPERID
                                        ,FKEEPEROUTID
                                        ,FOWNERTYPEID
                                        ,FOWNERID
                                        ,FOWNERTYPEOUTID
                                        ,FOWNEROUTID
                                        ,FMATERIALID
                                        ,FLOT
                                        ,FAUXPROPID
                                        ,FSRCSTOCKID
                                        ,FSRCSTOCKLOCID
                                        ,FSTOCKID
                                        ,FSTOCKLOCID
                                        ,FUNITID
                                        ,FBASEUNITID
                                        ,FSECUNITID
                                        ,FQTY
                                        ,FBASEUNITQTY
                                        ,FSECUNITQTY
                                        ,FSTOCKSTATUSID
                                        ,FSRCSTOCKSTATUSID
                                        ,FBOMID
{(data.Key.FKFDATE.ToStringEx().IsDate() ? "   ,FKFDATE\r\n" : "")}
{(data.Key.FUSEFULDATE.ToStringEx().IsDate() ? "   ,FUSEFULDATE\r\n" : "")}
                                         )
                                VALUES(
                                      '{Guid.NewGuid().ToString()}',
                                      '{sub.Key}',
                                      {entryID++},
                                      '{materialDetailId}',
                                      '{SqlValue(data.Key.FSRCID)}',
                                      '{SqlValue(data.Key.FSRCFORMID)}',
                                      '{SqlValue(data.Key.FSRCBILLNO)}',
                                      '{SqlValue(data.Key.FSRCDETAILID)}',
                                      '{data.Key.FSRCENTRYID}',

                                      '{SqlValue(data.Key.FORDERINTERID.ToStringEx())}',
                                      '{SqlValue(data.Key.FORDERBILLNO.ToStringEx())}',
                                      '{SqlValue(data.Key.FORDERDETAILID.ToStringEx())}',
                                      {data.Key.FORDERENTRYID},
                                      '{SqlValue(data.Key.FROWTYPE.ToStringEx())}',
                                      'ORG_Organizations',
                                      '{SqlValue(data.Key.FKEEPERTYPEID.ToStringEx())}',
                                      '{SqlValue(request.InOrgID)}',
                                      '{SqlValue(data.Key.FKEEPERID.ToStringEx())}',
                                      '{SqlValue(data.Key.FOWNERTYPEID.ToStringEx())}',
                                      '{SqlValue(data.Key.InOwnerID.ToStringEx())}',
                                      '{SqlValue(data.Key.FOWNERTYPEID.ToStringEx())}',
                                      '{SqlValue(data.Key.OutOwnerID.ToStringEx())}',

                                      '{SqlValue(data.Key.FMATERIALID)}',
                                      '{SqlValue(data.Key.FLOT)}',
                                      '{SqlValue(data.Key.FAUXPROPID)}',
                                      '{SqlValue(data.Key.FSRCSTOCKID)}',
                                      '{SqlValue(data.Key.FSRCSTOCKLOCID.ToStringEx())}',
                                      '{SqlValue(data.Key.FSTOCKID)}',
                                      '{SqlValue(data.Key.FSTOCKLOCID.ToStringEx())}',

                                      '{SqlValue(data.Key.FUNITID.ToStringEx())}',
                                      '{SqlValue(data.Key.FBASEUNITID.ToStringEx())}',
                                      '{SqlValue(data.Key.FSECUNITID.ToStringEx())}',

                                      {pickQty},
                                      {pickBaseQty},
                                      {pickSecQty},

                                      '{SqlValue(data.Key.FSTOCKSTATUSID.ToStringEx())}',
                                      '{SqlValue(data.Key.FSRCSTOCKSTATUSID.ToStringEx())}',
                                      '{SqlValue(data.Key.FBOMID)}'
{(data.Key.FKFDATE.ToStringEx().IsDate() ? ", '" + data.Key.FKFDATE + "'\r\n" : "")}
{(data.Key.FUSEFULDATE.ToStringEx().IsDate() ? ", '" + data.Key.FUSEFULDATE + "'\r\n" : "")}
                                       );
";
                                // Statements are only queued here. Nothing is written until the
                                // transaction near the end.
                                exeSqlList.Add(strSQL);
                                // Every line belonging to this entry group gets the new FBODYID.
                                // The extra field tests further narrow data.Contains, and they
                                // edit the same objects the detail loop reads next.
                                dicvalue.Value.Where(o => data.Contains(o) && o.FKEEPERTYPEID == data.Key.FKEEPERTYPEID && o.FKEEPERID == data.Key.FKEEPERID &&
                                                    o.FOWNERTYPEID == data.Key.FOWNERTYPEID && o.FOWNERID == data.Key.FOWNERID &&
                                                    o.InOwnerID == data.Key.InOwnerID && o.OutOwnerID == data.Key.OutOwnerID &&
                                                    o.FID == data.Key.FID && o.FMATERIALID == data.Key.FMATERIALID &&
                                                    o.FUNITID == data.Key.FUNITID && o.FBASEUNITID == data.Key.FBASEUNITID &&
                                                    o.FLOT == data.Key.FLOT && o.FAUXPROPID == data.Key.FAUXPROPID &&
                                                    o.FKFDATE == data.Key.FKFDATE && o.FSRCSTOCKID == data.Key.FSRCSTOCKID &&
                                                    o.FSRCSTOCKLOCID == data.Key.FSRCSTOCKLOCID && o.FSTOCKID == data.Key.FSTOCKID && o.FSTOCKLOCID == data.Key.FSTOCKLOCID &&
                                                    o.FBOMID == data.Key.FBOMID && o.FSRCDETAILID == data.Key.FSRCDETAILID)
                                             .ForEach(o =>
                                             {
                                                 o.FBODYID = materialDetailId;
                                             });
                            }
                            #endregion

                            #region 箱码细单
                            // Detail rows are numbered from 1 per header, one per line row, each
                            // with FTYPEID 2 and the FBODYID of its entry.
                            entryID = 1;
                            dicvalue.Value.ForEach(o =>
                            {
                                // The owner columns are filled with ORG_Organizations as inbound
                                // owner type, the row's FOWNERTYPEID as outbound owner type,
                                // InOwnerID as inbound owner and OutOwnerID as outbound owner. The
                                // optional date columns follow the same IsDate rule as the entry
                                // table.
                                strSQL = $@"INSERT INTO T_STK_STKTRANSFERINENTRY1(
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
                                        ,FORDERINTERID
                                        ,FORDERBILLNO
                                        ,FORDERDETAILID
                                        ,FORDERENTRYID
                                        ,FROWTYPE
                                        ,FKEEPERTYPEID
                                        ,FKEEPERTYPEOUTID
                                        ,FKEEPERID
                                        ,FKEEPEROUTID
                                        ,FOWNERTYPEID
                                        ,FOWNERTYPEOUTID
                                        ,FOWNERID
                                        ,FOWNEROUTID
                                        ,FMATERIALID
                                        ,FLOT
                                        ,FAUXPROPID
                                        ,FSRCSTOCKID
                                        ,FSRCSTOCKLOCID
                                        ,FSTOCKID
                                        ,FSTOCKLOCID
                                        ,FUNITID
                                        ,FBASEUNITID
                                        ,FSECUNITID
                                        ,FQTY
                                        ,FBASEUNITQTY
                                        ,FSECUNITQTY
                                        ,FISBOX
                                        ,FBOXBARCODE
                                        ,FBARCODE
                                        ,FBARTYPE
                                        ,FSTOCKSTATUSID
                                        ,FSRCSTOCKSTATUSID
                                        ,FBOMID
{(o.FKFDATE.ToStringEx().IsDate() ? "   ,FKFDATE\r\n" : "")}
{(o.FUSEFULDATE.ToStringEx().IsDate() ? "   ,FUSEFULDATE\r\n" : "")}
                                        )
                                VALUES(
                                      '{Guid.NewGuid().ToString()}',
                                      '{sub.Key}',
                                      {entryID++},
                                      '{Guid.NewGuid().ToString()}',
                                      '{o.FBODYID}',
                                      2,
                                      '{SqlValue(o.FSRCID)}',
                                      '{SqlValue(o.FSRCFORMID)}',
                                      '{SqlValue(o.FSRCBILLNO)}',
                                      {o.FSRCENTRYID},
                                      '{SqlValue(o.FSRCDETAILID)}',

                                      '{SqlValue(o.FSRCINFO.FORDERINTERID.ToStringEx())}',
                                      '{SqlValue(o.FSRCINFO.FORDERBILLNO.ToStringEx())}',
                                      '{SqlValue(o.FSRCINFO.FORDERDETAILID.ToStringEx())}',
                                      {o.FSRCINFO.FORDERENTRYID},
                                      '{SqlValue(o.FSRCINFO.FROWTYPE.ToStringEx())}',
                                      'ORG_Organizations',
                                      '{SqlValue(o.FKEEPERTYPEID.ToStringEx())}',
                                      '{SqlValue(request.InOrgID)}',
                                      '{SqlValue(o.FKEEPERID.ToStringEx())}',
                                      'ORG_Organizations',
                                      '{SqlValue(o.FOWNERTYPEID.ToStringEx())}',
                                      '{SqlValue(o.InOwnerID.ToStringEx())}',
                                      '{SqlValue(o.OutOwnerID.ToStringEx())}',

                                      '{SqlValue(o.FMATERIALID)}',
                                      '{SqlValue(o.FLOT)}',
                                      '{SqlValue(o.FAUXPROPID)}',
                                      '{SqlValue(o.FSRCSTOCKID)}',
                                      '{SqlValue(o.FSRCSTOCKLOCID.ToStringEx())}',
                                      '{SqlValue(o.FSTOCKID)}',
                                      '{SqlValue(o.FSTOCKLOCID.ToStringEx())}',

                                      '{SqlValue(o.FUNITID.ToStringEx())}',
                                      '{SqlValue(o.FBASEUNITID.ToStringEx())}',
                                      '{SqlValue(o.FSECUNITID.ToStringEx())}',

                                      {o.FQTY},
                                      {o.FBASEQTY},
                                      {o.FSECUNITQTY},
                                      {o.FISBOX},
                                      '{SqlValue(o.FBOXBARCODE)}',
                                      '{SqlValue(o.FBARCODE)}',
                                      {o.FBARTYPE},
                                      '{SqlValue(o.FSTOCKSTATUSID.ToStringEx())}',
                                      '{SqlValue(o.FSRCSTOCKSTATUSID.ToStringEx())}',
                                      '{SqlValue(o.FBOMID)}'
{(o.FKFDATE.ToStringEx().IsDate() ? ", '" + o.FKFDATE + "'\r\n" : "")}
{(o.FUSEFULDATE.ToStringEx().IsDate() ? ", '" + o.FUSEFULDATE + "'\r\n" : "")}
                                       );
";
                                exeSqlList.Add(strSQL);
                                #region 单据需要更新的条码状态信息
                                // The barcode's new status places it at the target stock, location
                                // and status, under the inbound org as company and keeper, with
                                // the inbound owner. Across orgs it also carries the inbound org's
                                // material.
                                if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                {
                                    updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                                    {
                                        FSTOCKID = o.FSTOCKID,
                                        FSTOCKLOCID = o.FSTOCKLOCID,
                                        FISBOX = o.FISBOX == 1 ? true : false,
                                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                                        FMATERIALID = request.orgID != request.InOrgID ? o.FINMATERIALID : o.FMATERIALID,
                                        FCOMPANYID = request.InOrgID,
                                        FOWNERTYPEID = "ORG_Organizations",
                                        FOWNERID = o.InOwnerID,
                                        FKEEPERTYPEID = "ORG_Organizations",
                                        FKEEPERID = request.InOrgID,
                                    });
                                }
                                // For a row that came from a box, the box barcode gets the same
                                // new status once, keyed by FBOXBARCODE. A box with three children
                                // therefore yields four status entries.
                                if (o.FISBOX == 1)
                                {
                                    if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                    {
                                        updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus
                                        {
                                            FSTOCKID = o.FSTOCKID,
                                            FSTOCKLOCID = o.FSTOCKLOCID,
                                            FISBOX = o.FISBOX == 1 ? true : false,
                                            FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                                            FMATERIALID = request.orgID != request.InOrgID ? o.FINMATERIALID : o.FMATERIALID,
                                            FCOMPANYID = request.InOrgID,
                                            FOWNERTYPEID = "ORG_Organizations",
                                            FOWNERID = o.InOwnerID,
                                            FKEEPERTYPEID = "ORG_Organizations",
                                            FKEEPERID = request.InOrgID,
                                        });
                                    }
                                }
                                #endregion
                            });
                            #endregion

                        }
                        #region 保存单据信息
                        // FTRANSFERBIZTYPE is "0" when the header's company equals its stock org
                        // and "1" otherwise, derived from the header rather than the request.
                        string fTransFerbiztype = sub.Value.FCOMPANYID == sub.Value.FSTOCKORGID ? "0" : "1";
                        sub.Value.FDATE = DateTime.Today;
                        // The bill number is generated through CreateBilllNO from a data row built
                        // from the header and is stored on the header, so the success message and
                        // the ERP sync task can show it.
                        sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_STK_STKTRANSFERIN", "FBILLNO", null, null);
                        // UID and FINTERID both take the header's GUID. The header is written with
                        // FTYPEID 2, a fixed status of 40, and check date and checker set at
                        // creation. FSTOCKERID comes from the operator dictionary entry "WHY", or
                        // is empty when that key is missing.
                        strSQL = $@"INSERT INTO T_STK_STKTRANSFERIN(
                                         UID
                                        ,FINTERID
                                        ,FBILLTYPEID
                                        ,FBIZTYPE
                                        ,FTRANSFERBIZTYPE
                                        ,FBILLNO
                                        ,FDATE
                                        ,FTYPEID
                                        ,FSRCFORMID
                                        ,FSRCBILLNO
                                        ,FDEPTID
                                        ,FSTATUS
                                        ,C_YMD
                                        ,C_USER
                                        ,FCHECKDATE
                                        ,FCHECKERID
                                        ,FCOMPANYID
                                        ,FSTOCKORGID
                                        ,FTRANSFERTYPE
                                        ,FSTOCKERID
                                        ,FOWNERTYPEOUTID
                                        ,FOWNEROUTID
                                        ,FOWNERTYPEID
                                        ,FOWNERID
                                        ,FNOTE
                                         )
                                VALUES(
                                      '{sub.Key}',
                                      '{sub.Key}',
                                      '{SqlValue(sub.Value.FBILLTYPEID)}',
                                      'NORMAL',
                                      '{fTransFerbiztype}',
                                      '{sub.Value.FBILLNO}',
                                      '{sub.Value.FDATE.ToString()}',
                                      2,
                                      '{SqlValue(sub.Value.FSRCFORMID)}',
                                      '{SqlValue(sub.Value.FSRCBILLNO)}',
                                      '{SqlValue(sub.Value.FDEPTID.ToStringEx())}',
                                      40,
                                      GETDATE(),
                                      '{LoginInfo.UserID}',
                                      GETDATE(),
                                      '{LoginInfo.UserID}',
                                      '{SqlValue(sub.Value.FCOMPANYID)}',
                                      '{SqlValue(sub.Value.FSTOCKORGID)}',
                                      '{SqlValue(sub.Value.FTRANSFERTYPE)}',
                                      '{(LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "")}',
                                      '{SqlValue(FOWNERTYPEOUTID.ToStringEx())}',
                                      '{SqlValue(FOWNEROUTID.ToStringEx())}',
                                      '{SqlValue(FOWNERTYPEID.ToStringEx())}',
                                      '{SqlValue(FOWNERID.ToStringEx())}',
                                      '{SqlValue(request.Note)}'
                                       );
";
                        // The header INSERT is queued after its entries and details. Order inside
                        // the list matters only in that all of it runs in one transaction.
                        exeSqlList.Add(strSQL);
                        #endregion
                    }

                    #region 条码表头更新
                    // Barcode master status updates from CheckBill.UpdateBarStatus are queued
                    // after all bill rows.
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                    #endregion

                    #region 单据送ERP方式(需要立即在此处同步)
                    // Headers whose flow allows ERP sync get a queued sync task. Those also
                    // flagged for immediate submit are collected by FINTERID, to be sent after
                    // commit.
                    var needNowSyn = new List<string>();
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP)
                        {
                            needNowSyn.Add(p.Key);
                        }
                    });
                    #endregion

                    #region 执行事务请求操作
                    // All collected statements run inside one transaction, so inventory, bills,
                    // barcode status and sync tasks are saved together or not at all. Any failure
                    // rolls back and returns the database message.
                    try
                    {
                        await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                        context.Database.SqlQuery(exeSqlList);
                        await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        await context.Database.RollbackTransactionAsync().ConfigureAwait(false); //回滚事务
                        jsonRet.Message = "执行事务操作异常," + e.Message;
                        return jsonRet;
                    }
                    #endregion

                    #region 执行送ERP操作(需要立即在此处同步)
                    if (needNowSyn.Count > 0)
                    {
                        // Waits two seconds after commit before submitting the immediate-sync
                        // bills to ERP through APPWmsCommonFunc.SubmitToERP.
                        await Task.Delay(2000);
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        // A failed or missing ERP result still returns Success, because the bills
                        // are already saved. The text lists the bill numbers and adds the ERP
                        // message, if any.
                        if (result == null || !result.ExecuteResult)
                        {
                            jsonRet.Status = RetStatus.Success;
                            ((Dictionary<string, object>)jsonRet.Data).Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】调拨成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }

                    #endregion

                    // Normal completion reports Success with the bill numbers of every header,
                    // joined by semicolons.
                    jsonRet.Status = RetStatus.Success;
                    ((Dictionary<string, object>)jsonRet.Data).Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】调拨成功.");
                    return jsonRet;
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown outside the transaction block, such as a missing inbound
                // material or stock, become a Failure whose message is the exception text with a
                // prefix.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "调拨异常," + e.Message;
                return jsonRet;
            }
        }
        #endregion

    }

}
