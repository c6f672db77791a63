/*
 * Saves a production stock-in from scanned barcodes. Box barcodes are expanded into their
 * contents, every barcode is checked against T_BD_BARCODERS, and the items are grouped into bills,
 * each group with a source bill being checked against the source rows that CheckBill's query
 * returns. Scanned base quantities are spread over source rows that still have remaining quantity,
 * and a barcode is split into several items when one row cannot take it all. Each bill becomes
 * INSERTs for the entry, barcode-detail and header tables plus UPDATEs of its source rows, all run
 * in one transaction. Bills flagged for immediate sync are pushed to the ERP after commit.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore.Internal;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    #region InStockRepository
    public partial class InStockRepository : RepositoryBase<BaseEntity>, IInStockRepository
    {
        #region 生产入库保存
        /// <summary>
        /// Returns a RetMessage whose Status stays Failure with a Chinese Message when any check
        /// rejects the input. It becomes Success, with the joined bill numbers under Data["data"],
        /// once the transaction commits. selBillList supplies the flags for each source form id:
        /// lot, auxiliary property and shelf-life matching, quantity control, and ERP sync. Barcode
        /// objects in request.barcodeList are changed in place: box children take fields from their
        /// box, and source-less items have their source links cleared.
        /// </summary>
        public async Task<RetMessage> InStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {
            // Only a starting value: both grouping passes overwrite billTypeID through
            // GetBillType's out parameter before any header uses it.
            string billTypeID = request.billTypeID;
            // Data is created up front so the success branches can add to it without a null check;
            // every early return keeps Status as Failure and only sets Message.
            RetMessage jsonRet = new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                // One context serves the whole method, so the reads, bill-number generation and
                // the final transaction all use the connection opened for the login's database
                // alias and user.
                using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // strSQL is reused for each INSERT text; it is only read when added to
                    // exeSqlList.
                    string strSQL = string.Empty;
                    // barcodeEntry1 holds what was scanned, where a box counts once, and is used
                    // for the barcode checks. barcodeEntry2 holds the stock-bearing items (box
                    // contents, or the loose barcode itself) and feeds grouping, allocation and
                    // the inserts.
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();

                    #region 1.数据预处理
                    //1.数据预处理
                    //1.1响应客户端
                    //箱码，是根据实际条码完善单据体信息,1和2均装箱转换（可能无需ERP生成实体）
                    request.barcodeList.ForEach(o =>
                    {
                        // Later steps write FSRCINFO.FMOID and the other source fields directly,
                        // so every item needs a non-null FSRCINFO.
                        if (o.FSRCINFO == null) o.FSRCINFO = new BD_BARCODERS2();
                        // For a box, its FBOXINFO children go to barcodeEntry2 and the box itself
                        // only to barcodeEntry1. A box with null or empty FBOXINFO adds nothing to
                        // barcodeEntry2 and so produces no stock lines.
                        if (o.FISBOX == 1)
                        {
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                o.FBOXINFO.ForEach(x =>
                                {
                                    if (x.FSRCINFO == null) x.FSRCINFO = new BD_BARCODERS2();
                                    // Children take the box's FID, FSUPPLYID, FDEPTID, FCUSTID,
                                    // FSTOCKID, FSTOCKLOCID and FSTOCKSTATUSID, so they group and
                                    // insert with the box's values. FISBOX = 1 on a child later
                                    // causes its FBOXBARCODE status to be updated too.
                                    x.FISBOX = 1;
                                    x.FID = o.FID;
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                    x.FSTOCKSTATUSID = o.FSTOCKSTATUSID;
                                });
                            }
                            if (o.FBOXINFO != null) barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            // A loose barcode is both the scanned item and the stock item, so it
                            // lands in both lists.
                            barcodeEntry2.Add(o);
                        }
                        barcodeEntry1.Add(o);
                    });
                    //2.条码检验
                    
                    foreach (BarCodeMsg<BD_BARCODERS2> sub in barcodeEntry2)
                    {
                        // Each box child or loose barcode needs a T_BD_BARCODERS row. Its FBOMID
                        // is copied onto the item and becomes part of the entry grouping key and
                        // the inserted FBOMID. Single quotes in the barcode are doubled before it
                        // is placed in the literal.
                        DataTable dtCusor = context.Database.SqlQuery("SELECT\r\n                                                                    S.FBOMID  --BOM版本                                                                  \r\n                                                                    FROM T_BD_BARCODERS S\r\n                                                                    WHERE FBARCODE='" + sub.FBARCODE?.Replace("'", "''") + "'");
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = "条码【" + sub.FBARCODE + "】信息未找到!";
                            return jsonRet;
                        }
                        sub.FBOMID = dtCusor.Rows[0]["FBOMID"].ToStringEx();
                    }

                    // These checks run on the scanned level. The first missing, duplicated or
                    // disabled barcode rejects the whole submission before anything is written.
                    foreach (BarCodeMsg<BD_BARCODERS2> sub in barcodeEntry1)
                    {
                        DataTable dtCusor = context.Database.SqlQuery("SELECT\r\n                                                                     S.FDELETED\r\n                                                                    ,S.FBARTYPE\r\n                                                                    ,S.FINBOX--被装箱\r\n                                                                    ,S.FISBOX--箱码\r\n                                                                    ,S.FQTY--数量\r\n                                                                    ,S.FBASEQTY--数量\r\n                                                                    ,S.FBARCODESTATUS\r\n                                                                    ,S.FSTOCKSTATUS\r\n                                                                    FROM T_BD_BARCODERS S\r\n                                                                    WHERE FBARCODE='" + sub.FBARCODE?.Replace("'", "''") + "'");
                        dtCusor.CaseSensitive = false;
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                            return jsonRet;
                        }
                        // More than one row for the same FBARCODE is rejected, since the checks
                        // below read only Rows[0].
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                            return jsonRet;
                        }
                        DataRow selectDr = dtCusor.Rows[0];
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE); ;
                            return jsonRet;
                        }
                        // Only barcodes whose FBARTYPE is below BarcodeType.Box get the quantity,
                        // in-box and status checks. Box-type rows pass once they exist and
                        // FDELETED is false.
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            // Compares the stored base quantity with the scanned one, so a barcode
                            // whose quantity changed after scanning is rejected.
                            if (selectDr["FBASEQTY"].ToDecimal() != sub.FBASEQTY)
                            {
                                jsonRet.Message = string.Format("条码【{0}】数量已经改变!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // A single barcode that is already packed in a box may not be stocked
                            // in by itself.
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", sub.FBARCODE);
                                return jsonRet;
                            }
                        
                            // A non-empty string from CheckBarCodeStatus is the rejection message
                            // for this transaction type and the row's current FSTOCKSTATUS.
                            string errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE, "");
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }

                    // Both dictionaries share one new GUID key per bill: dicHead holds the header
                    // and dicEntry2 its items. They are always added as a pair, so the insert
                    // phase can use First on dicEntry2 without a missing-key case.
                    Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>();
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    // Bills without a source: top-level scans with a blank FSRCFORMID are grouped
                    // by (FSRCFORMID, FSRCBILLNO, FDEPTID). Each group becomes one bill with an
                    // empty FSRCBILLNO.
                    List<IGrouping<(string FSRCFORMID, string FSRCBILLNO, string FDEPTID), BarCodeMsg<BD_BARCODERS2>>> notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => (o.FSRCFORMID, o.FSRCBILLNO, o.FDEPTID)).ToList();
                    foreach (IGrouping<(string FSRCFORMID, string FSRCBILLNO, string FDEPTID), BarCodeMsg<BD_BARCODERS2>> sub in notSoureGroups)
                    {
                        // selBill is looked up by form id, and its FCANSYNERP and FCHECKERPSTOCK
                        // set the header's sync flags.
                        BOS_SELBILL selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message)) return jsonRet;
                        // The GUID is both the dictionary key and the FINTERID written to the
                        // header, entry and barcode-detail rows, which ties them together.
                        string newID = Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD()
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FDEPTID = sub.Key.FDEPTID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = string.Empty,
                            FCOMPANYID = request.orgID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        });
                        List<BarCodeMsg<BD_BARCODERS2>> notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // The bill's items are the barcodeEntry2 items with the same three key
                        // values. Box children therefore qualify by their own FSRCFORMID and
                        // FSRCBILLNO plus the FDEPTID copied from the box.
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => (o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FDEPTID == sub.Key.FDEPTID)).ToList());
                        notSourceEntry2.ForEach(o =>
                        {
                            // Blanking the source links makes these items insert with empty source
                            // columns. It also keeps them out of the source-update groups, which
                            // skip an empty FSRCFORMID, and out of havaSoureGroups below, which
                            // needs a non-blank one. These are the request's own objects, so every
                            // later step sees the change.
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;
                            o.FSRCINFO.FMOID = string.Empty;
                            o.FSRCINFO.FMOBILLNO = string.Empty;
                            o.FSRCINFO.FMOENTRYID = 0;
                            o.FSRCINFO.FMODETAILID = string.Empty;
                        });
                        // Paired with the header added above under the same key.
                        dicEntry2.Add(newID, notSourceEntry2);
                    }


                    // A flat copy of every barcodeEntry2 item, taken after the clearing above.
                    // CalculateInventory checks this list, and allocation draws its barcodes from
                    // it rather than from barcodeEntry2.
                    List<BarCodeMsg<BD_BARCODERS2>> myInBillList = barcodeEntry2.Select(o => new BarCodeMsg<BD_BARCODERS2>()
                    {
                        FUSEFULDATE = o.FUSEFULDATE,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                        FKEEPERTYPEID = o.FKEEPERTYPEID,
                        FKEEPERID = o.FKEEPERID,
                        FOWNERTYPEID = o.FOWNERTYPEID,
                        FOWNERID = o.FOWNERID,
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
                        FSECUNITID = o.FSECUNITID,
                        FLOT = o.FLOT,
                        FAUXPROPID = o.FAUXPROPID,
                        FQTY = o.FQTY,
                        FBASEQTY = o.FBASEQTY,
                        FSECUNITQTY = o.FSECUNITQTY,
                        FSRCFORMID = o.FSRCFORMID,
                        FSRCBILLNO = o.FSRCBILLNO,
                        FSRCINFO = o.FSRCINFO,
                        FBOMID = o.FBOMID,
                        FSRCENTRYID = o.FSRCENTRYID
                    }).ToList();

                    // Bills with a source: items are grouped by (FSRCFORMID, FSRCBILLNO, FID), so
                    // one source bill scanned under two FIDs gives two stock-in bills.
                    List<IGrouping<(string FSRCFORMID, string FSRCBILLNO, string FID), BarCodeMsg<BD_BARCODERS2>>> havaSoureGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => (o.FSRCFORMID, o.FSRCBILLNO, o.FID)).ToList();
                    foreach (IGrouping<(string FSRCFORMID, string FSRCBILLNO, string FID), BarCodeMsg<BD_BARCODERS2>> sub in havaSoureGroups)
                    {
                        //4.从ERP确定当前的信息的真实性
                        BOS_SELBILL selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID);
                        // A form id with no entry in selBillList rejects the submission.
                        if (selBill == null)
                        {
                            jsonRet.Message = "生产入库异常：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return jsonRet;
                        }
                        // CheckBill builds the source query from the org, transaction type, form
                        // id and bill number. An empty result means no query is set up for that
                        // combination.
                        string tempSQL = CheckBill.GetSoureBillData(request.orgID,request.TranType,selBill.FSRCFORMID,sub.Key.FSRCBILLNO,0);
                        if(tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "生产入库异常：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                            return jsonRet;
                        }
                        string FCOMPANYID = string.Empty;
                        // Each SOURCEBILLINFO row is a source line carrying its remaining base
                        // quantity FBASEREMINANQTY, which allocation below lowers in memory.
                        List<SOURCEBILLINFO> hisSourceBillTemp = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        if (hisSourceBillTemp == null || hisSourceBillTemp.Count <= 0)
                        {
                            jsonRet.Message = "生产入库异常：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }
                        // Rows need an FBSTATUS of at least 4, except for PRD_MORPT, where every
                        // returned row is kept. An empty result is therefore possible only for
                        // other forms, and the next check rejects it.
                        List<SOURCEBILLINFO> hisSourceBill = hisSourceBillTemp.Where(o => o.FBSTATUS >= 4 || sub.Key.FSRCFORMID == "PRD_MORPT").ToList();
                        if ((sub.Key.FSRCFORMID != "PRD_MORPT") && (hisSourceBill == null || hisSourceBill.Count <= 0))
                        {
                            jsonRet.Message = "生产入库异常：源单【" + sub.Key.FSRCBILLNO + "】中没有已经开工的订单!";
                            return jsonRet;
                        }
                        // The list is never empty here, so this rejects only when every row has
                        // nothing left to receive. For example, remainders 0 and -2 fail, while 0
                        // and 5 pass.
                        if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            jsonRet.Message = "生产入库异常：源单【" + sub.Key.FSRCBILLNO + "】中可入库数量小于等于零!";
                            return jsonRet;
                        }
                        // An empty request orgID falls back to the company of the first source
                        // row.
                        if (request.orgID.IsNullOrEmpty())
                            FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                        else
                            FCOMPANYID = request.orgID;

                        // For sourced bills, the bill type also depends on the first source row's
                        // FBILLTYPEID.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message)) return jsonRet;

                        #region 最终确定单据扫描明细
                        //1.一个条码对应的数据可能在单据中有多个，扫描一次，就是多条记录
                        //2.同一个单据会有多个条码进行分摊或扫描完，数量可能不对，需要单据的终值为准,条码自动修正为单据的值，所以同一单据存在多个ITEM数量会不一样
                        //3.检验一种：条码数据不匹配单据上的数据
                        //4.检验二：分摊的数量大于剩余可入的数量
                        //5.用 LSIT进行暂存数据
                        IEnumerable<IGrouping<
                            (string FMATERIALID, string FITEMNUMBER,string FLOT,string FAUXPROPID,string FKFDATE),
                            BarCodeMsg<BD_BARCODERS2>>> myBarcodeGroups = barcodeEntry2.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID &&
                        o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FID == sub.Key.FID).GroupBy(o => (o.FMATERIALID, o.FITEMNUMBER,o.FLOT,o.FAUXPROPID,o.FKFDATE));
                        // One TargetGroup is made for each distinct material, lot, aux and
                        // shelf-life key among this group's items. The keys are normalised below
                        // before regrouping.
                        List<TargetGroup> myTargetGroups = new List<TargetGroup>();
                        foreach (IGrouping<
                            (string FMATERIALID, string FITEMNUMBER, string FLOT, string FAUXPROPID, string FKFDATE),
                            BarCodeMsg<BD_BARCODERS2>> bill in myBarcodeGroups)
                        {
                            myTargetGroups.Add(new TargetGroup()
                            {
                                FMATERIALID = bill.Key.FMATERIALID,
                                FITEMNUMBER = bill.Key.FITEMNUMBER,
                                FLOT = bill.Key.FLOT,
                                FAUXPROPID = bill.Key.FAUXPROPID,
                                FKFDATE = bill.Key.FKFDATE
                            });
                           
                        }
                        //文本不启用批次和辅助属性
                        if (!selBill.FISCHECKLOT) myTargetGroups.ForEach(o => o.FLOT = string.Empty);
                        // When selBill does not check lot, aux or FKFDATE, that field is blanked
                        // so the regrouping below merges keys that differ only in it. For example,
                        // lots A and B of one material give two TargetGroups but one bill group
                        // when FISCHECKLOT is false, and the whole material is matched as one set.
                        if (!selBill.FISCHECKAUX) myTargetGroups.ForEach(o => o.FAUXPROPID = string.Empty);
                        if (!selBill.FISCHECKKFDATE) myTargetGroups.ForEach(o => o.FKFDATE = string.Empty);

                        // Each bill group is matched against the source rows and allocated
                        // separately. itemList collects the final items of this source bill across
                        // all bill groups.
                        IEnumerable<IGrouping<(string FMATERIALID, string FITEMNUMBER, string FLOT, string FAUXPROPID, string FKFDATE), TargetGroup>> myBillGroups = myTargetGroups.GroupBy(o => (o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE));
                        List<BarCodeMsg<BD_BARCODERS2>> itemList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        foreach (IGrouping<(string FMATERIALID, string FITEMNUMBER, string FLOT, string FAUXPROPID, string FKFDATE), TargetGroup> bill in myBillGroups)
                        {
                            // Source rows for the material, ordered by FSRCENTRYID. They are the
                            // same SOURCEBILLINFO objects as in hisSourceBill, so a remainder
                            // lowered for one barcode stays lowered for the next.
                            List<SOURCEBILLINFO> hisList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();
                            // Barcodes of this source bill, FID and material, ordered by
                            // FSRCENTRYID. The list returned by CreateDeepCopy is what allocation
                            // edits and what ends up in itemList.
                            List<BarCodeMsg<BD_BARCODERS2>> barList = myInBillList.Where(o => (o.FSRCFORMID.Equals(sub.Key.FSRCFORMID)) && (o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO)) && (o.FID == sub.Key.FID) && (o.FMATERIALID.Equals(bill.Key.FMATERIALID))).ToList().OrderBy(o => o.FSRCENTRYID).ToList().CreateDeepCopy();
                            
                            // With lot checking on, both sides are narrowed to the key's lot, and
                            // a lot with no source row is rejected.
                            if (selBill.FISCHECKLOT)
                            {
                                hisList = hisList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "生产入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }
                            if (selBill.FISCHECKAUX)
                            {
                                // A source row with an empty FAUXPROPID matches any auxiliary
                                // property, while barcodes must equal the key's value exactly.
                                hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "生产入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }
                            if (selBill.FISCHECKKFDATE)
                            {
                                // A source row with FKFPERIOD 0 matches any date. Otherwise its
                                // FKFDATE must compare equal to the key's date through
                                // CompareTime.
                                hisList = hisList.Where(o => (o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && (o.FKFDATE.CompareTime(bill.Key.FKFDATE)==0)))).ToList();
                                if (hisList == null || hisList.Count <= 0)
                                {
                                    jsonRet.Message = "生产入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }

                            //判断是否需要控制数量
                            if (selBill.FISCONTROLQTY)
                            {
                                // The check compares totals for the whole material group, not each
                                // FSRCENTRYID. For example, scanning 120 against remainders 50 and
                                // 60 is rejected, while 110 passes.
                                if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    jsonRet.Message = "生产入库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描数量【" + barList.Sum(o => o.FBASEQTY).ToString() + "】>可入库数量【" + hisList.Sum(o => o.FBASEREMINANQTY).ToString() + "】!";
                                    return jsonRet;
                                }
                            }
                            //执行分配
                            List<BarCodeMsg<BD_BARCODERS2>> newList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            // Each barcode's base quantity is spread over the source rows that
                            // share its FSRCENTRYID, in order. The first slice rewrites the
                            // barcode item itself. Each further slice is a copy in newList with
                            // FSECUNITQTY set to zero and the same FBARCODE, so one barcode can
                            // yield several detail rows.
                            foreach (BarCodeMsg<BD_BARCODERS2> myItem in barList)
                            {
                                decimal tempQty = (decimal)myItem.FBASEQTY; //条码数量
                                bool isScan = true;
                                // Only rows sharing the barcode's FSRCENTRYID are candidates. A
                                // barcode that matches no row skips the loop and keeps its values
                                // unchanged.
                                List<SOURCEBILLINFO> filterList = hisList.Where(o=>o.FSRCENTRYID==myItem.FSRCENTRYID).ToList();
                                for (int i = 0; i < filterList.Count && tempQty > 0; i++)
                                {
                                    decimal remainQty = filterList[i].FBASEREMINANQTY;
                                    // Rows with nothing left are skipped, except that without
                                    // quantity control the last row is still used. For example,
                                    // with remainders 0 and 0 and FISCONTROLQTY false, the whole
                                    // barcode goes to the second row.
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < filterList.Count - 1))
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        // The row covers what is left: its remainder drops by
                                        // tempQty and tempQty becomes zero, which ends the loop.
                                        // For example, a remainder of 80 and a barcode of 50 leave
                                        // the row with 30.
                                        if (remainQty >= tempQty)
                                        {
                                            filterList[i].FBASEREMINANQTY = remainQty - tempQty;
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = tempQty;
                                                // FQTY is recomputed by GetMaterQty2 from the
                                                // allotted base quantity and the item's material,
                                                // base unit and unit, so both quantities match the
                                                // slice.
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
                                                myItem.FSRCID = filterList[i].FSRCID;
                                                myItem.FSRCENTRYID = filterList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = filterList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = filterList[i].FSRCBILLNO;
                                                myItem.FSRCINFO.FMOID = filterList[i].FMOID;
                                                myItem.FSRCINFO.FBOMID = filterList[i].FBOMID;
                                                myItem.FSRCINFO.FMOENTRYID = filterList[i].FMOENTRYID;
                                                myItem.FSRCINFO.FMOBILLNO = filterList[i].FMOBILLNO;
                                                myItem.FSRCINFO.FMODETAILID = filterList[i].FMODETIALID;
                                            }
                                            else
                                            {
                                                // A later slice copies the barcode and points the
                                                // copy at this row's source and work-order fields.
                                                BarCodeMsg<BD_BARCODERS2> tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = tempQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty, 6);
                                                tNewItem.FSRCID = filterList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = filterList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = filterList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = filterList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FMOID = filterList[i].FMOID;
                                                tNewItem.FSRCINFO.FBOMID = filterList[i].FBOMID;
                                                tNewItem.FSRCINFO.FMOENTRYID = filterList[i].FMOENTRYID;
                                                tNewItem.FSRCINFO.FMOBILLNO = filterList[i].FMOBILLNO;
                                                tNewItem.FSRCINFO.FMODETAILID = filterList[i].FMODETIALID;
                                                newList.Add(tNewItem);
                                            }
                                            tempQty = 0;
                                        }
                                        else
                                        {
                                            // The row is smaller than what is left, so it is
                                            // emptied.
                                            filterList[i].FBASEREMINANQTY =0;
                                            // On the last candidate row, the whole rest is booked
                                            // to it even when this exceeds the row's remainder.
                                            // For example, a barcode of 100 with rows of 60 and
                                            // 30: the item takes 60 on row one and a copy takes 40
                                            // on row two, giving 100 in total with row two over by
                                            // 10.
                                            if (i == filterList.Count - 1)
                                            {
                                                if (isScan)
                                                {
                                                    isScan = false;
                                                    myItem.FBASEQTY = tempQty;
                                                    myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
                                                    myItem.FSRCID = filterList[i].FSRCID;
                                                    myItem.FSRCENTRYID = filterList[i].FSRCENTRYID;
                                                    myItem.FSRCDETAILID = filterList[i].FSRCDETAILID;
                                                    myItem.FSRCBILLNO = filterList[i].FSRCBILLNO;
                                                    myItem.FSRCINFO.FMOID = filterList[i].FMOID;
                                                    myItem.FSRCINFO.FBOMID = filterList[i].FBOMID;
                                                    myItem.FSRCINFO.FMOENTRYID = filterList[i].FMOENTRYID;
                                                    myItem.FSRCINFO.FMOBILLNO = filterList[i].FMOBILLNO;
                                                    myItem.FSRCINFO.FMODETAILID = filterList[i].FMODETIALID;
                                                }
                                                else
                                                {
                                                    BarCodeMsg<BD_BARCODERS2> tNewItem = myItem.CreateDeepCopy();
                                                    tNewItem.FBASEQTY = tempQty;
                                                    tNewItem.FSECUNITQTY = 0;
                                                    tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID,tempQty, 6);
                                                    tNewItem.FSRCID = filterList[i].FSRCID;
                                                    tNewItem.FSRCID = filterList[i].FSRCID;
                                                    tNewItem.FSRCENTRYID = filterList[i].FSRCENTRYID;
                                                    tNewItem.FSRCDETAILID = filterList[i].FSRCDETAILID;
                                                    tNewItem.FSRCBILLNO = filterList[i].FSRCBILLNO;
                                                    tNewItem.FSRCINFO.FMOID = filterList[i].FMOID;
                                                    tNewItem.FSRCINFO.FBOMID = filterList[i].FBOMID;
                                                    tNewItem.FSRCINFO.FMOENTRYID = filterList[i].FMOENTRYID;
                                                    tNewItem.FSRCINFO.FMOBILLNO = filterList[i].FMOBILLNO;
                                                    tNewItem.FSRCINFO.FMODETAILID = filterList[i].FMODETIALID;
                                                    newList.Add(tNewItem);
                                                }
                                                tempQty = 0;
                                            }
                                            else
                                            {
                                                // Not the last row: this slice takes exactly the
                                                // row's remainder, and the loop goes on with the
                                                // rest.
                                                if (isScan)
                                                {
                                                    isScan = false;
                                                    myItem.FBASEQTY = remainQty;
                                                    myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, remainQty, 6);
                                                    myItem.FSRCID = filterList[i].FSRCID;
                                                    myItem.FSRCID = filterList[i].FSRCID;
                                                    myItem.FSRCENTRYID = filterList[i].FSRCENTRYID;
                                                    myItem.FSRCDETAILID = filterList[i].FSRCDETAILID;
                                                    myItem.FSRCBILLNO = filterList[i].FSRCBILLNO;
                                                    myItem.FSRCINFO.FMOID = filterList[i].FMOID;
                                                    myItem.FSRCINFO.FBOMID = filterList[i].FBOMID;
                                                    myItem.FSRCINFO.FMOENTRYID = filterList[i].FMOENTRYID;
                                                    myItem.FSRCINFO.FMOBILLNO = filterList[i].FMOBILLNO;
                                                    myItem.FSRCINFO.FMODETAILID = filterList[i].FMODETIALID;
                                                }
                                                else
                                                {
                                                    BarCodeMsg<BD_BARCODERS2> tNewItem = myItem.CreateDeepCopy();
                                                    tNewItem.FBASEQTY = remainQty;
                                                    tNewItem.FSECUNITQTY = 0;
                                                    tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, remainQty, 6);
                                                    tNewItem.FSRCID = filterList[i].FSRCID;
                                                    tNewItem.FSRCID = filterList[i].FSRCID;
                                                    tNewItem.FSRCENTRYID = filterList[i].FSRCENTRYID;
                                                    tNewItem.FSRCDETAILID = filterList[i].FSRCDETAILID;
                                                    tNewItem.FSRCBILLNO = filterList[i].FSRCBILLNO;
                                                    tNewItem.FSRCINFO.FMOID = filterList[i].FMOID;
                                                    tNewItem.FSRCINFO.FBOMID = filterList[i].FBOMID;
                                                    tNewItem.FSRCINFO.FMOENTRYID = filterList[i].FMOENTRYID;
                                                    tNewItem.FSRCINFO.FMOBILLNO = filterList[i].FMOBILLNO;
                                                    tNewItem.FSRCINFO.FMODETAILID = filterList[i].FMODETIALID;
                                                    newList.Add(tNewItem);
                                                }
                                                // tempQty now holds what later rows must take.
                                                tempQty = tempQty - remainQty;
                                            }
                                        }
                                    }
                                }
                            }
                            // Both the split copies and the rewritten barcode items go into the
                            // bill.
                            itemList.AddRange(newList);
                            itemList.AddRange(barList);
                        }
                        // One header is made per sourced group. Its FDEPTID is taken from the
                        // group's FID, and FCOMPANYID from the value chosen above.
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
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK                        
                        });
                        // Pairs the allocated items with the header under the same key.
                        dicEntry2.Add(newID, itemList);
                        #endregion 
                        
                    }
                    #endregion

                    #region 2.计算箱子的数量，预留货位及库存
                    //2.1按工单分组
                    //2.2计算工单生产入库单及到货单
                    int entryID = 1;
                    // Every write is collected here as SQL text and executed only in the
                    // transaction at the end, in list order. Statements CalculateInventory appends
                    // come first. Then, for each bill, come the entry rows, source updates,
                    // barcode rows and header, followed by barcode status updates and sync tasks.
                    List<string> exeSqlList = new List<string>();
                    List<string> needNowSyn = new List<string>();

                    // Keyed by barcode, so each barcode and each box barcode gets one status
                    // update, taken from the first item that carries it.
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();

                    #region 库存计算 只做校验 H2010162030
                    // Runs on myInBillList, the items before allocation. A non-empty return is the
                    // rejection message. Statements it adds through ref join the same list and so
                    // the same transaction.
                    string retMess= APPWmsCommonFunc.CalculateInventory(context,request.orgID,myInBillList,true ,ref exeSqlList);

                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }
                    #endregion

                    #region 拼接插入SQL并提交生成生产入库单
                    // Builds the statements for each bill. dicHead's enumeration order decides the
                    // order in which the bills are written.
                    foreach (KeyValuePair<string, HEAD> sub in dicHead)
                    {
                       // Found by key, since every header key was added to dicEntry2 at the same
                       // time.
                       KeyValuePair<string, List<BarCodeMsg<BD_BARCODERS2>>> dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));

                        if (dicvalue.Value != null)
                        {
                            //先处理分录

                            IEnumerable<IGrouping<
                                        (string FKEEPERTYPEID, string FKEEPERID, string FOWNERTYPEID, string FOWNERID, string FID, string FMATERIALID, string FUNITID, string FBASEUNITID, string FSECUNITID, string FLOT, string FAUXPROPID, string FKFDATE,string FUSEFULDATE,string FSTOCKSTATUSID, string FSTOCKID, string FSTOCKLOCID,
                                        string FSRCFORMID,string FSRCID, string FSRCBILLNO, int FSRCENTRYID, string FSRCDETAILID,string FMOID,string FMOBILLNO,int FMOENTRYID,string FMODETAILID,string FBOMID),
                                        BarCodeMsg<BD_BARCODERS2>>> material = dicvalue.Value.GroupBy(o => (o.FKEEPERTYPEID, o.FKEEPERID, o.FOWNERTYPEID, o.FOWNERID, o.FID, o.FMATERIALID, o.FUNITID, o.FBASEUNITID, o.FSECUNITID, o.FLOT, o.FAUXPROPID, o.FKFDATE, o.FUSEFULDATE,o.FSTOCKSTATUSID,o.FSTOCKID,o.FSTOCKLOCID,
                                        o.FSRCFORMID, o.FSRCID, o.FSRCBILLNO, o.FSRCENTRYID, o.FSRCDETAILID,o.FSRCINFO.FMOID,o.FSRCINFO.FMOBILLNO,o.FSRCINFO.FMOENTRYID,o.FSRCINFO.FMODETAILID,o.FBOMID));

                            // FENTRYID restarts at 1 for each bill.
                            entryID = 1;

                            // One T_PRD_INSTOCKENTRY row is written for each distinct combination
                            // of keeper, owner, FID, material, units, lot, aux, dates, stock
                            // status, stock, location, source and work-order links, and FBOMID.
                            // Items differing in any of these fields get separate rows.
                            foreach (IGrouping<
                                        (string FKEEPERTYPEID, string FKEEPERID, string FOWNERTYPEID, string FOWNERID, string FID, string FMATERIALID, string FUNITID, string FBASEUNITID, string FSECUNITID, string FLOT, string FAUXPROPID, string FKFDATE, string FUSEFULDATE, string FSTOCKSTATUSID, string FSTOCKID, string FSTOCKLOCID,
                                        string FSRCFORMID, string FSRCID, string FSRCBILLNO, int FSRCENTRYID, string FSRCDETAILID, string FMOID, string FMOBILLNO, int FMOENTRYID, string FMODETAILID, string FBOMID), 
                                        BarCodeMsg<BD_BARCODERS2>> data in material)
                            {
                                #region 拼接SQL语句
                                // The entry's quantities are the sums over its items. pickQty
                                // fills both FMUSTQTY and FREALQTY.
                                decimal pickQty =data.Sum(o => o.FQTY);
                                decimal pickBaseQty = data.Sum(o => o.FBASEQTY);
                                decimal pickSecQty = data.Sum(o => o.FSECUNITQTY);
                                // This id becomes the entry's FDETAILID and is stamped as FBODYID
                                // on the matching items. The barcode-detail insert later writes it
                                // out, linking each barcode row to its entry.
                                string materialDetailId = Guid.NewGuid().ToString();
                                // The FKFDATE and FUSEFULDATE columns are added only when the
                                // value passes IsDate, and the VALUES part uses the same tests, so
                                // columns and values stay aligned. A value that fails IsDate
                                // leaves the column out of the insert.
                                strSQL = @"INSERT INTO T_PRD_INSTOCKENTRY(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FSRCID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSRCENTRYID
        ,FSRCDETAILID
        ,FMOID
        ,FMOBILLNO
        ,FMOENTRYID
        ,FMOENTRYSEQ
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FWORKSHOPID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FMUSTQTY
        ,FREALQTY
        ,FBASEUNITQTY
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FSECUNITID
        ,FSECUNITQTY
        ,FSTOCKSTATUSID
        ,FBOMID
" + (data.Key.FKFDATE.ToStringEx().IsDate()?@"   ,FKFDATE
":"")+ (data.Key.FUSEFULDATE.ToStringEx().IsDate()? @"   ,FUSEFULDATE
" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + sub.Key + @"',
      " + (entryID++).ToString() + @",
      '" + materialDetailId + @"',
      '" + EscapeSqlText(data.Key.FSRCID) + @"',
      '" + EscapeSqlText(data.Key.FSRCFORMID) + @"',
      '" + EscapeSqlText(data.Key.FSRCBILLNO) + @"',
      " + data.Key.FSRCENTRYID.ToString() + @",
      '" + EscapeSqlText(data.Key.FSRCDETAILID) + @"',
      '" + EscapeSqlText(data.Key.FMOID) + @"',
      '" + EscapeSqlText(data.Key.FMOBILLNO) + @"',
      '" + EscapeSqlText(data.Key.FMODETAILID) + @"',
      " + data.Key.FMOENTRYID.ToString() + @",
      '" + EscapeSqlText(data.Key.FMATERIALID) + @"',
      '" + EscapeSqlText(data.Key.FLOT) + @"',
      '" + EscapeSqlText(data.Key.FAUXPROPID) + @"',
      '" + EscapeSqlText(data.Key.FID) + @"',
      '" + EscapeSqlText(data.Key.FSTOCKID) + @"',
      '" + EscapeSqlText(data.Key.FSTOCKLOCID) + @"',
      '" + EscapeSqlText(data.Key.FUNITID) + @"',
      '" + EscapeSqlText(data.Key.FBASEUNITID) + @"',
      " + pickQty.ToString() + @",
      " + pickQty.ToString() + @",
      " + pickBaseQty.ToString() + @",
      '" + EscapeSqlText(data.Key.FKEEPERTYPEID) + @"',
      '" + EscapeSqlText(data.Key.FKEEPERID) + @"',
      '" + EscapeSqlText(data.Key.FOWNERTYPEID) + @"',
      '" + EscapeSqlText(data.Key.FOWNERID) + @"',
      '" + EscapeSqlText(data.Key.FSECUNITID) + @"',
      " + pickSecQty.ToString() + @",
      '"+EscapeSqlText(data.Key.FSTOCKSTATUSID)+ @"',
     '"+EscapeSqlText(data.Key.FBOMID)+@"'
"+ (data.Key.FKFDATE.ToStringEx().IsDate()? ", '" + EscapeSqlText(data.Key.FKFDATE) + "'" + @"
"  : "") + (data.Key.FUSEFULDATE.ToStringEx().IsDate() ? ", '" + EscapeSqlText(data.Key.FUSEFULDATE) + "'" + @"
" : "") +@"       );
";
                                exeSqlList.Add(strSQL);

                                //从条码暂存层中更新对应的BODYID 为了保证精确度
                                dicvalue.Value.Where(o =>o.FKEEPERTYPEID == data.Key.FKEEPERTYPEID &&
                                                        o.FKEEPERID == data.Key.FKEEPERID &&
                                                        o.FOWNERTYPEID == data.Key.FOWNERTYPEID &&
                                                        o.FOWNERID == data.Key.FOWNERID &&
                                                        o.FID == data.Key.FID &&
                                                        o.FMATERIALID == data.Key.FMATERIALID &&
                                                        o.FUNITID == data.Key.FUNITID &&
                                                        o.FBASEUNITID == data.Key.FBASEUNITID &&
                                                        o.FLOT == data.Key.FLOT &&
                                                        o.FAUXPROPID == data.Key.FAUXPROPID &&
                                                        o.FKFDATE == data.Key.FKFDATE &&
                                                        o.FUSEFULDATE == data.Key.FUSEFULDATE &&
                                                        o.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID &&
                                                        o.FSTOCKID == data.Key.FSTOCKID &&
                                                        o.FSTOCKLOCID == data.Key.FSTOCKLOCID &&
                                                        o.FBOMID == data.Key.FBOMID &&
                                                        o.FSRCDETAILID== data.Key.FSRCDETAILID).ForEach(o =>
                                                        {
                                                            // Items that match the listed fields get this
                                                            // entry's id. A later group with the same values for
                                                            // these fields overwrites it.
                                                            o.FBODYID = materialDetailId; //根据内部使用
                                                        });
                                #endregion

                            }

                            #region 更新源单执行情况
                            // Items with a real source form are grouped per source line,
                            // work-order line and FPPBOMID so their quantities can be added back
                            // to the source. FSRCFORMID given as the text "null" is skipped, as
                            // well as an empty one.
                            var billGroup = dicvalue.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty()).GroupBy(o => (o.FSRCFORMID, o.FSRCDETAILID, o.FSRCINFO.FMODETAILID, o.FSRCINFO.FPPBOMID));
                            foreach (IGrouping<
                                        (string FSRCFORMID, string FSRCDETAILID, string FMODETAILID, string FPPBOMID), BarCodeMsg<BD_BARCODERS2>> srcItem in billGroup)
                            {
                                decimal pickQty = srcItem.Sum(o => o.FQTY);
                                decimal pickBaseQty = srcItem.Sum(o => o.FBASEQTY);
                                // The PPBOM header is looked up by the work-order detail id, and
                                // its FINTERID selects which T_PRD_PPBOMENTRY rows get updated.
                                string fppBomId = context.Database.SqlQueryString("SELECT FINTERID FROM T_PRD_PPBOM WHERE FMOENTRYID='" + srcItem.Key.FMODETAILID?.Replace("'", "''") + "'");

                                // Every listed form raises the T_PRD_MOENTRY stock quantities, and
                                // PRD_MORPT and SFC_OPTRPT also raise their own entry's stock-in
                                // quantities. Any other form id adds no update.
                                switch (srcItem.Key.FSRCFORMID.ToUpper())
                                {
                                    case "PRD_MO":
                                        exeSqlList.Add(string.Format("UPDATE T_PRD_MOENTRY SET FSTOCKQTY=FSTOCKQTY+{0},FSTOCKBASEQTY=FSTOCKBASEQTY+{1} WHERE FDETAILID='{2}';", pickQty, pickBaseQty, EscapeSqlText(srcItem.Key.FMODETAILID)));
                                        // Component consumption rises by the stocked quantity
                                        // scaled by each row's FNUMERATOR/FDENOMINATOR. For
                                        // example, stocking 10 with a ratio of 2/1 adds 20.
                                        exeSqlList.Add(string.Format("UPDATE T_PRD_PPBOMENTRY SET FCONSUMEDQTY = FCONSUMEDQTY + (({0}/ FDENOMINATOR)*FNUMERATOR),FCONSUMEDBASEUNITQTY = FCONSUMEDBASEUNITQTY + (({1}/ FDENOMINATOR)*FNUMERATOR) WHERE FINTERID = '{2}';", pickQty, pickBaseQty, EscapeSqlText(fppBomId)));
                                        break;
                                    case "PRD_MORPT":
                                        exeSqlList.Add(string.Format("UPDATE T_PRD_MOENTRY SET FSTOCKQTY=FSTOCKQTY+{0},FSTOCKBASEQTY=FSTOCKBASEQTY+{1} WHERE FDETAILID='{2}';", pickQty, pickBaseQty, EscapeSqlText(srcItem.Key.FMODETAILID)));
                                        exeSqlList.Add(string.Format("UPDATE T_PRD_MORPTENTRY SET FSTOCKINSELQTY = FSTOCKINSELQTY + {0},FBASESTOCKINSELQTY=FBASESTOCKINSELQTY +{1} WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, EscapeSqlText(srcItem.Key.FSRCDETAILID)));
                                        exeSqlList.Add(string.Format("UPDATE T_PRD_PPBOMENTRY SET FCONSUMEDQTY = FCONSUMEDQTY + (({0}/ FDENOMINATOR)*FNUMERATOR),FCONSUMEDBASEUNITQTY = FCONSUMEDBASEUNITQTY + (({1}/ FDENOMINATOR)*FNUMERATOR) WHERE FINTERID = '{2}';", pickQty, pickBaseQty, EscapeSqlText(fppBomId)));
                                        break;
                                    case "SFC_OPTRPT":
                                        exeSqlList.Add(string.Format("UPDATE T_PRD_MOENTRY SET FSTOCKQTY=FSTOCKQTY+{0},FSTOCKBASEQTY=FSTOCKBASEQTY+{1} WHERE FDETAILID='{2}';", pickQty, pickBaseQty, EscapeSqlText(srcItem.Key.FMODETAILID)));
                                        exeSqlList.Add(string.Format("UPDATE T_SFC_OPTRPTENTRY SET FSTOCKINQUAAUXQTY = FSTOCKINQUAAUXQTY + {0},FBASESTOCKINQUAQTY=FBASESTOCKINQUAQTY +{1} WHERE FDETAILID = '{2}'", pickQty, pickBaseQty, EscapeSqlText(srcItem.Key.FSRCDETAILID)));
                                        exeSqlList.Add(string.Format("UPDATE T_PRD_PPBOMENTRY SET FCONSUMEDQTY = FCONSUMEDQTY + (({0}/ FDENOMINATOR)*FNUMERATOR),FCONSUMEDBASEUNITQTY = FCONSUMEDBASEUNITQTY + (({1}/ FDENOMINATOR)*FNUMERATOR) WHERE FINTERID = '{2}';", pickQty, pickBaseQty, EscapeSqlText(fppBomId)));
                                        break;
                                }
                            }
                            #endregion

                            // 再加工单据条码插入
                            entryID = 1;
                            // Writes one T_PRD_INSTOCKENTRY1 row per item, using the FBODYID set
                            // by the entry pass above. This must run after that pass, or an item
                            // would carry whatever FBODYID it had before.
                            dicvalue.Value.ForEach(o =>
                            {
                                #region 拼接SQL语句
                                strSQL = @"INSERT INTO T_PRD_INSTOCKENTRY1(
         UID
        ,FBODYID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FTYPEID
        ,FSRCID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSRCENTRYID
        ,FSRCDETAILID
        ,FMOID
        ,FMOBILLNO
        ,FMOENTRYID
        ,FMOENTRYSEQ
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FSTOCKID 
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FQTY
        ,FBASEUNITQTY
        ,FISBOX
        ,FBARCODE
        ,FBARTYPE
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FSECUNITID
        ,FSECUNITQTY
        ,FBOXBARCODE
        ,FSTOCKSTATUSID
        ,FBOMID
" + (o.FKFDATE.ToStringEx().IsDate() ? @"   ,FKFDATE
":"") + (o.FUSEFULDATE.ToStringEx().IsDate() ? @"   ,FUSEFULDATE
" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() +@"',
      '"+EscapeSqlText(o.FBODYID)+@"',
      '"+ sub.Key + @"',
      "+ (entryID++).ToString()+ @",
      '" +Guid.NewGuid().ToString() + @"',
      2,
      '"+EscapeSqlText(o.FSRCID)+@"',
      '"+EscapeSqlText(o.FSRCFORMID)+@"',
      '"+EscapeSqlText(o.FSRCBILLNO)+@"',
      "+o.FSRCENTRYID.ToString()+@",
      '"+EscapeSqlText(o.FSRCDETAILID)+@"',
      '"+EscapeSqlText(o.FSRCINFO.FMOID)+@"',
      '" + EscapeSqlText(o.FSRCINFO.FMOBILLNO) + @"',
      '" + EscapeSqlText(o.FSRCINFO.FMODETAILID) + @"',
      " + o.FSRCINFO.FMOENTRYID.ToString() + @",
      '" + EscapeSqlText(o.FMATERIALID) + @"',
      '" + EscapeSqlText(o.FLOT) + @"',
      '" + EscapeSqlText(o.FAUXPROPID) + @"',
      '" + EscapeSqlText(o.FSTOCKID) + @"',
      '" + EscapeSqlText(o.FSTOCKLOCID) + @"',
      '" + EscapeSqlText(o.FUNITID) + @"',
      '" + EscapeSqlText(o.FBASEUNITID) + @"',
      "+o.FQTY.ToString()+@",
      " + o.FBASEQTY.ToString() + @",
      " + o.FISBOX.ToString() + @",
      '" + EscapeSqlText(o.FBARCODE) + @"',
      " + o.FBARTYPE.ToString() + @",
      '" + EscapeSqlText(o.FKEEPERTYPEID) + @"',
      '" + EscapeSqlText(o.FKEEPERID) + @"',
      '" + EscapeSqlText(o.FOWNERTYPEID) + @"',
      '" + EscapeSqlText(o.FOWNERID) + @"',
      '" + EscapeSqlText(o.FSECUNITID) + @"',
      '" + o.FSECUNITQTY.ToString() + @"',
      '" + EscapeSqlText(o.FBOXBARCODE) + @"',
      '"+EscapeSqlText(o.FSTOCKSTATUSID)+@"',
     '"+EscapeSqlText(o.FBOMID)+@"'
"+ (o.FKFDATE.ToStringEx().IsDate() ? ", '"+EscapeSqlText(o.FKFDATE)+"'" + @"
" : "") + (o.FUSEFULDATE.ToStringEx().IsDate() ? ", '" + EscapeSqlText(o.FUSEFULDATE) + "'" + @"
" : "") + @"       );
";
                                exeSqlList.Add(strSQL);

                                // The first item with a barcode decides that barcode's stock,
                                // location and status. Split copies share FBARCODE, and the
                                // ContainsKey test keeps Add from throwing on them.
                                if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                {
                                    updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                                    {
                                        FSTOCKID = o.FSTOCKID,
                                        FSTOCKLOCID = o.FSTOCKLOCID,
                                        FISBOX = o.FISBOX==1,
                                        FSTOCKSTATUSID=o.FSTOCKSTATUSID
                                    });
                                }
                                // For packed items the box barcode is updated as well, once per
                                // box.
                                if (o.FISBOX == 1)
                                {
                                    //更新箱子
                                    if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                    {
                                        updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus
                                        {
                                            FSTOCKID = o.FSTOCKID,
                                            FSTOCKLOCID = o.FSTOCKLOCID,
                                            FISBOX = o.FISBOX == 1,
                                            FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                        });
                                    }
                                }
                                #endregion
                            });

                            //单据头
                            sub.Value.FDATE = DateTime.Today;
                            // FDATE is set first, so the row built by NewDataRow carries today's
                            // date when CreateBilllNO generates FBILLNO. The same FBILLNO is used
                            // later in the sync task and the success message.
                            sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_PRD_INSTOCK", "FBILLNO", null, null);
                            // In the header row, UID and FINTERID both take the bill key,
                            // FWORKSHOPID takes FDEPTID, and FCOMPANYID fills both company
                            // columns. The current user is written as creator and checker with the
                            // server time. FSTOCKERID comes from OperatorIdDic["WHY"], or is empty
                            // when that key is absent.
                            strSQL = @"INSERT INTO T_PRD_INSTOCK(
         UID
        ,FINTERID
        ,FBILLTYPEID
        ,FBILLNO
        ,FDATE
        ,FTYPEID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FWORKSHOPID
        ,FSTATUS
        ,C_YMD
        ,C_USER
        ,FCHECKDATE
        ,FCHECKERID
        ,FCOMPANYID
        ,FPRDORGID
        ,FSTOCKERID
         )
VALUES(
      '" + sub.Key + @"',
      '" + sub.Key + @"',
      '" + EscapeSqlText(sub.Value.FBILLTYPEID) + @"',
      '" + EscapeSqlText(sub.Value.FBILLNO) + @"',
      '" + sub.Value.FDATE.ToString() + @"',
      2,
      '" + EscapeSqlText(sub.Value.FSRCFORMID) + @"',
      '" + EscapeSqlText(sub.Value.FSRCBILLNO) + @"',
      '" + EscapeSqlText(sub.Value.FDEPTID) + @"',
      40,
      GETDATE(),
      '" + EscapeSqlText(LoginInfo.UserID.ToStringEx()) + @"',
      GETDATE(),
      '" + EscapeSqlText(LoginInfo.UserID.ToStringEx()) + @"',
      '" + EscapeSqlText(sub.Value.FCOMPANYID) + @"',
      '" + EscapeSqlText(sub.Value.FCOMPANYID) + @"',
      '"+EscapeSqlText((LoginInfo.OperatorIdDic.ContainsKey("WHY")? LoginInfo.OperatorIdDic["WHY"]: "").ToStringEx()) +@"'
       );
";
                            // The header is added after its entries and barcode rows in the list.
                            exeSqlList.Add(strSQL);
                        }
                    }

                    //条码更新
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));

                    //立即同步ERP
                    needNowSyn = new List<string>();
                    // Bills flagged FISSYNTOERP get a sync-task statement inside the transaction.
                    // Those also flagged FISNOWSYNERP are remembered by key for the push after
                    // commit.
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP) needNowSyn.Add(p.Key);
                    });

                    #region 提交事务
                    try
                    {
                        // All statements run inside one transaction on the context's connection,
                        // so either the bills, source updates, barcode statuses and sync tasks are
                        // all stored or none are.
                        await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                        foreach (var sql in exeSqlList)
                        {
                            // Each statement is run through SqlQuery. An exception from any of
                            // them stops the loop and goes to the rollback.
                            context.Database.SqlQuery(sql);
                        }
                        await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception exp)
                    {
                        // After rollback, the message carries the exception text and Status stays
                        // Failure.
                        await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                        jsonRet.Message = "执行事务操作异常," + exp.Message;
                        return jsonRet;
                    }
                    #endregion
                    #endregion
                    #endregion

                    #region 同步ERP
                    // Runs only after commit, so the bills already exist whatever the ERP returns.
                    if (needNowSyn.Count > 0)
                    {                       
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        // A null result or a false ExecuteResult still returns Success, since the
                        // stock-in is committed. The message reports the failed ERP sync along
                        // with result?.Message.
                        if (result == null || !result.ExecuteResult)
                        {
                            jsonRet.Status = RetStatus.Success;
                            jsonRet.Data.Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】生产入库成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }
                    #endregion
                    // On normal success the message lists the bill numbers joined with ";".
                    jsonRet.Status = RetStatus.Success;
                    jsonRet.Data.Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】生产入库成功.");
                    return jsonRet;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including ones thrown during validation or while building
                // statements, ends here with Failure and the exception text.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "生产入库异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value fits inside a quoted SQL literal. A null stays
        /// null, and concatenating null into the text gives an empty literal ''.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value?.Replace("'", "''");
        }
        #endregion
    }
    #endregion
}
