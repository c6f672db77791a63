/*
 * Turns a submitted list of scanned barcodes into outstock bills. It first checks each scan
 * against T_BD_BARCODERS, then splits the barcodes into groups with and without a source form, and
 * for sourced groups spreads each barcode's base quantity over the source bill's remaining lines.
 * Every group becomes one head keyed by a new GUID in dicHead, with its lines stored in dicEntry2
 * under the same key; these two dictionaries and the growing exeSqlList are the state that the
 * steps share. Validation returns before anything is written; the collected statements then run in
 * one transaction, and bills flagged for immediate sync go to ERP only after commit.
 */
using Microsoft.EntityFrameworkCore;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// The attribute names ISimpleProductionRepository and a transient lifetime. The class keeps no
    /// fields of its own: SimpleOutStockSubmit and GetQty2 each open their own APPServerContext
    /// from LoginInfo, while the other methods use the context the caller passes in.
    /// </summary>
    [MapTo(typeof(ISimpleProductionRepository), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient)]
    public class SimpleProductionRepository : RepositoryBase<BaseEntity>, ISimpleProductionRepository
    {
        /// <summary>
        /// Returns the T_BD_BARCODERS rows whose FBARCODE equals the given text, mapped to
        /// BarcodeCheckInfo with every column selected. An unknown barcode yields no items, and a
        /// duplicated barcode yields more than one, so callers decide how to treat each case.
        /// </summary>
        public async Task<List<BarcodeCheckInfo>> GetBarcodeCheckInfoAsync(APPServerContext dbContext, string barcode)
        {
            try
            {
                // Single quotes in the barcode are doubled so the value stays inside the SQL
                // literal. For a null barcode the ?. gives null, which the concatenation turns
                // into nothing, so the query becomes FBARCODE =''.
                string sqlStr = @"SELECT * FROM T_BD_BARCODERS
                                WHERE FBARCODE ='" + barcode?.Replace("'", "''") + "'";
                return await dbContext.Database.SqlQueryAsync<BarcodeCheckInfo>(sqlStr);
            }
            catch (Exception e)
            {
                // Any failure is rethrown as an O3AppException built from the exception's message
                // text.
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// Runs the statements in list order inside one transaction on the caller's context and
        /// returns the summed counts that SqlNonQueryAsync reports. An empty list commits an empty
        /// transaction and returns 0.
        /// </summary>
        public async Task<int> ExecuteTransactionAsync(APPServerContext dbContext, List<string> sqlStrList)
        {
            try
            {
                int count = 0;
                await dbContext.Database.BeginTransactionAsync().ConfigureAwait(false);
                foreach (var sql in sqlStrList)
                {
                    // Counts add up across statements: a statement reporting 3 rows followed by
                    // one reporting 2 returns 5.
                    count += await dbContext.Database.SqlNonQueryAsync(sql);

                }
                await dbContext.Database.CommitTransactionAsync().ConfigureAwait(false);
                return count;
            }
            catch (Exception e)
            {
                // Any failure, including a null sqlStrList reaching the foreach, rolls back every
                // statement already run and surfaces as O3AppException, so a caller gets either
                // the full count or an exception.
                await dbContext.Database.RollbackTransactionAsync().ConfigureAwait(false);
                throw new O3AppException(e.Message);
            }

        }

        /// <summary>
        /// 根据单据类型创建单据编号
        /// </summary>
        /// <param name="dbContext"></param>
        /// <param name="strJson"></param>
        /// <param name="billType"></param>
        /// <returns></returns>
        public string CreateBillNo(APPServerContext dbContext, string strJson, Int32 billType)
        {
            // Only billType 1 to 4 reach CreateBilllNO, each with its own form key and T_SP_ table
            // and the FBILLNO column, plus strJson as passed in. Any other value returns an empty
            // string rather than throwing, so callers must check for it.
            switch (billType)
            {
                case 1: return CreateBilllNO(dbContext, strJson, "SP_PICKMTRL", "T_SP_PICKMTRL", "FBILLNO", null, null);
                case 2: return CreateBilllNO(dbContext, strJson, "SP_RETURNMTRL", "T_SP_RETURNMTRL", "FBILLNO", null, null);
                case 3: return CreateBilllNO(dbContext, strJson, "SP_INSTOCK", "T_SP_INSTOCK", "FBILLNO", null, null);
                case 4: return CreateBilllNO(dbContext, strJson, "SP_OUTSTOCK", "T_SP_OUTSTOCK", "FBILLNO", null, null);
                default: return "";

            }

        }

        /// <summary>
        /// 简单生产领料出库提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleOutStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {
            // Starts as the request's bill type, but each group below overwrites it through
            // GetBillType's out parameter before storing it in that group's head.
            string billTypeID = request.billTypeID;
            // The reply stays Failure until the very end, so each early return below only sets
            // Message. Data is created here so that the success paths can add their text to it.
            RetMessage jsonRet = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                // The context comes from LoginInfo and is disposed on every return path; all reads
                // and the final transaction go through it.
                using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string strSQL = string.Empty;
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS2>>();//所有的箱码和条码
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();//所有的条码
                    //得到所有的条码集合
                    request.barcodeList.ForEach(o =>
                    {
                        // Flattens the request. barcodeEntry1 keeps each top-level scan, box or
                        // not, for the status checks, while barcodeEntry2 holds the loose barcodes
                        // plus the contents of each box in place of the box itself. A missing
                        // FSRCINFO is replaced with an empty one so that later copies never carry
                        // a null.
                        if (o.FSRCINFO == null)
                        {
                            o.FSRCINFO = new BD_BARCODERS2();
                        }
                        //如果是箱码
                        if (o.FISBOX == 1)
                        {
                            // A box with no items adds nothing to barcodeEntry2, and one whose
                            // FBOXINFO is null is skipped by the check below as well.
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                o.FBOXINFO.ForEach(x =>
                                {
                                    if (x.FSRCINFO == null)
                                    {
                                        x.FSRCINFO = new BD_BARCODERS2();
                                    }
                                    // Box contents take the box's FID, supplier, department,
                                    // customer, stock, location, source form and source bill
                                    // number, so they group and post together with the box.
                                    x.FISBOX = 1;
                                    x.FID = o.FID;
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                    x.FSRCFORMID = o.FSRCFORMID;
                                    x.FSRCBILLNO = o.FSRCBILLNO;
                                });
                            }
                            // Items are added by reference, so the fields copied from the box
                            // above are seen wherever barcodeEntry2 is read.
                            if (o.FBOXINFO != null) barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            barcodeEntry2.Add(o);
                        }
                        barcodeEntry1.Add(o);
                    });
                    // Checks run on top-level scans only, so items inside a box are not looked up
                    // one by one. The first failing scan ends the submit with nothing written.
                    foreach (var sub in barcodeEntry1)
                    {
                        #region 检查条码状态
                        // Reads the scan's row by FBARCODE, with quotes doubled as in
                        // GetBarcodeCheckInfoAsync; a null FBARCODE queries FBARCODE=''.
                        DataTable dtCusor = context.Database.SqlQuery(@"SELECT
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
                        // No row means the barcode is unknown, and more than one row means
                        // FBARCODE is not unique; both cases stop the submit.
                        if (!(dtCusor != null && dtCusor.Rows.Count > 0))
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                            return jsonRet;
                        }
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                            return jsonRet;
                        }
                        var selectDr = dtCusor.Rows[0];
                        // A deleted barcode fails whatever its type, boxes included.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE);
                            return jsonRet;
                        }
                        //如果是条码
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            // Only plain barcodes (FBARTYPE below BarcodeType.Box) get the
                            // quantity, in-box and stock-status checks; a box passes once it
                            // exists and is not deleted. The stored FQTY must equal the submitted
                            // FQTY exactly, so 10 stored against 9.5 scanned fails.
                            if (selectDr["FQTY"].ToDecimal() != sub.FQTY)
                            {
                                jsonRet.Message = string.Format("条码【{0}】数量已经改变!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // A barcode already packed into a box cannot be scanned on its own.
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // CheckBarCodeStatus returns an empty string when the stock status
                            // fits request.TranType, and otherwise the message to show.
                            string errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE);
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                        #endregion
                    }
                    //非来源条码汇总生成单据
                    Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>();
                    //非来源条码分组明细

                    var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID }).ToList();//非来源单据GROUP
                    // Holds the lines for each head under the same GUID key as dicHead, so the
                    // write phase can pair every head with its lines.
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    // notSoureGroups takes the top-level scans with a blank FSRCFORMID, grouped by
                    // form, bill number and FID. Each group becomes one head whose FDEPTID is the
                    // group's FID.
                    foreach (var sub in notSoureGroups)
                    {
                        // selBill is matched against the group's blank form id after ToStringEx,
                        // and it supplies the two ERP sync flags for the head.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        // GetBillType returns error text, or an empty string on success, and sets
                        // billTypeID for this head. An empty bill type is passed because there is
                        // no source line to read one from.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }
                        // The GUID serves as the head's dictionary key and FINTERID, and later as
                        // both UID and FINTERID of its T_SP_OUTSTOCK row.
                        string newID = Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FDEPTID = sub.Key.FID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = request.orgID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK,
                        });
                        List<BarCodeMsg<BD_BARCODERS2>> notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                        // Lines come from barcodeEntry2, so a box contributes its items, which
                        // carry the box's FID, form and bill number from the copy above.
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID.ToStringEx() == sub.Key.FSRCFORMID.ToStringEx() && o.FSRCBILLNO.ToStringEx() == sub.Key.FSRCBILLNO.ToStringEx() && o.FID == sub.Key.FID).ToList());
                        notSourceEntry2.ForEach(o =>
                        {
                            // Source fields are cleared on the shared objects. Because
                            // myInBillList below is projected afterwards, it sees these lines
                            // without source data too.
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;
                        });
                        dicEntry2.Add(newID, notSourceEntry2);
                    }

                    // myInBillList is a field-by-field copy of every barcodeEntry2 item. FSRCID,
                    // FSRCENTRYID and FSRCDETAILID are not copied, and FSRCINFO stays the same
                    // object. It feeds the allocation below and the inventory calculation.
                    var myInBillList = barcodeEntry2.Select(o => new BarCodeMsg<BD_BARCODERS2>
                    {
                        FUSEFULDATE = o.FUSEFULDATE,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                        FKEEPERTYPEID = o.FKEEPERTYPEID,
                        FKEEPERID = o.FKEEPERID,
                        FOWNERTYPEID = o.FOWNERTYPEID,
                        FOWNERID = o.FOWNERID,
                        FID = o.FID,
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

                    // Sourced groups come from barcodeEntry2 and are keyed by FDEPTID as well, so
                    // one source bill scanned with two departments yields two heads.
                    var havaSoureGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID, o.FDEPTID }).ToList();//已知来源单据GROUP
                    foreach (var sub in havaSoureGroups)
                    {
                        #region 校验物料包含批号、辅助属性、保质期、数量
                        // The selBill entry for the source form holds the switches used below:
                        // FISCHECKLOT, FISCHECKAUX, FISCHECKKFDATE, FISCONTROLQTY and the two sync
                        // flags.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID);
                        if (selBill == null)
                        {
                            jsonRet.Message = "简单生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!"; ;
                            return jsonRet;
                        }
                        // GetSoureBillData returns the SQL that reads the source bill's lines with
                        // their remaining base quantity. A blank result means no query is set for
                        // this form.
                        string tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType, selBill.FSRCFORMID, sub.Key.FSRCBILLNO);
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "简单生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!"; ;
                            return jsonRet;
                        }
                        string FCOMPANYID = string.Empty;
                        var hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        if (!(hisSourceBill != null && hisSourceBill.Count > 0))
                        {
                            jsonRet.Message = "简单生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }
                        // The group fails only when every line has nothing left; single lines at
                        // zero or below are skipped later, during allocation.
                        if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            jsonRet.Message = "简单生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中可退库数量小于等于零!";
                            return jsonRet;
                        }

                        // The request's orgID wins. Only when it is empty does the company come
                        // from the first source line.
                        if (request.orgID.IsNullOrEmpty())
                        {
                            FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                        }
                        else
                        {
                            FCOMPANYID = request.orgID;
                        }
                        // The first source line supplies the bill type passed to GetBillType.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }
                        //全部批号、辅助属性、保质期、物料

                        var myBarcodeGroups = barcodeEntry2.Where(
                            o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FID == sub.Key.FID
                        ).GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });

                        // Barcodes of this source bill and FID are grouped by material, item
                        // number, lot, auxiliary property and expiry date, with one TargetGroup
                        // for each distinct combination.
                        List<TargetGroup> myTargetGroups = new List<TargetGroup>();
                        foreach (var bill in myBarcodeGroups)
                        {
                            myTargetGroups.Add(new TargetGroup
                            {
                                FMATERIALID = bill.Key.FMATERIALID,
                                FITEMNUMBER = bill.Key.FITEMNUMBER,
                                FLOT = bill.Key.FLOT,
                                FAUXPROPID = bill.Key.FAUXPROPID,
                                FKFDATE = bill.Key.FKFDATE,
                            });
                        }
                        //校验批号
                        if (!selBill.FISCHECKLOT)
                        {
                            // Dimensions that the source form does not check are blanked here, so
                            // that they stop splitting groups.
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

                        // Regrouping after blanking merges combinations that now match. With lot
                        // checking off, lots A and B of material M become one group (M with an
                        // empty lot), so M's barcodes are allocated once; without the merge,
                        // barList, which is filtered only by checked dimensions, would take the
                        // same barcodes twice.
                        var myBillGroups = myTargetGroups.GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID, o.FKFDATE });
                        //克隆来源单据数据行
                        List<BarCodeMsg<BD_BARCODERS2>> itemList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        foreach (var bill in myBillGroups)
                        {
                            // Candidate source lines for the material, in FSRCENTRYID order, so
                            // that earlier lines are used up first.
                            List<SOURCEBILLINFO> hisList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();//按照来源单据顺序匹配
                            // Barcodes are picked from myInBillList by source form, bill number,
                            // FID, workshop and material. They are narrowed by lot, attribute and
                            // expiry only when that check is enabled.
                            List<BarCodeMsg<BD_BARCODERS2>> barList = myInBillList.Where(o => o.FSRCFORMID.Equals(sub.Key.FSRCFORMID) && o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO) && o.FID == sub.Key.FID && o.FDEPTID == sub.Key.FDEPTID && o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy();
                            // barList is a deep copy, so the quantity and source changes below
                            // stay out of myInBillList. When lots are checked, the source lines
                            // must carry the group's exact lot; if none do, the submit fails.
                            if (selBill.FISCHECKLOT)
                            {
                                hisList = hisList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (!(hisList != null && hisList.Count > 0))
                                {
                                    jsonRet.Message = "简单生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }
                            if (selBill.FISCHECKAUX)
                            {
                                // A source line with no auxiliary property accepts any scanned
                                // value, while the barcodes themselves must equal the group's
                                // value exactly.
                                hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();//辅助属性为空时，匹配
                                if (!(hisList != null && hisList.Count > 0))
                                {
                                    jsonRet.Message = "简单生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }
                            if (selBill.FISCHECKKFDATE)
                            {
                                // A source line with FKFPERIOD 0 accepts any expiry date. A line
                                // with a positive period needs a date that CompareTime rates equal
                                // to the group's date.
                                hisList = hisList.Where(o => (o.FKFPERIOD == 0) || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && o.FKFDATE.CompareTime(bill.Key.FKFDATE) == 0)).ToList();
                                if (!(hisList != null && hisList.Count > 0))
                                {
                                    jsonRet.Message = "简单生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }
                            if (selBill.FISCONTROLQTY)
                            {
                                // With quantity control, the scanned base total must not exceed
                                // what the filtered lines still allow. For example, 12 scanned
                                // against 7 + 3 remaining fails, while 10 passes.
                                if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    jsonRet.Message = "简单生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描数量【" + barList.Sum(o => o.FBASEQTY).ToString() + "】>可退库数量【" + hisList.Sum(o => o.FBASEREMINANQTY).ToString() + "】!";
                                    return jsonRet;
                                }
                            }
                            // newList gathers the extra lines that are created when one barcode
                            // spans several source lines; the barcode itself keeps the first
                            // share.
                            List<BarCodeMsg<BD_BARCODERS2>> newList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            //分摊数量以及来源单据
                            foreach (var myItem in barList)
                            {
                                // tempQty is the amount still to be placed for this barcode.
                                // hisList holds the same SOURCEBILLINFO objects as hisSourceBill,
                                // so remaining quantities lowered here carry over to later
                                // barcodes.
                                var tempQty = myItem.FBASEQTY;//取出扫描的数量
                                bool isScan = true;//是否从库存数据行获取来源信息
                                // For example, a base quantity of 10 meets lines with 4, 3 and 5
                                // left. The first line gives the barcode itself 4 (tempQty 6), the
                                // second adds a copy with 3 (tempQty 3), and the third adds a copy
                                // with 3 and keeps 2. The one barcode becomes three lines of 4, 3
                                // and 3.
                                for (int i = 0; i < hisList.Count && tempQty > 0; i++)
                                {
                                    var remainQty = hisList[i].FBASEREMINANQTY;
                                    // Rows with nothing left are skipped; without quantity
                                    // control the last row still takes what is left over.
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < hisList.Count - 1))//当是控制数量时，来源单据剩余数量小于等于0时，不扣减                            
                                    {
                                        continue;
                                    }
                                    else if (remainQty >= tempQty)
                                    {
                                        // The current line covers everything still to place, so it
                                        // is lowered and the loop ends for this barcode.
                                        hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                        // isScan stays true until the barcode itself has taken a
                                        // share; every later share becomes a copy.
                                        if (isScan)
                                        {
                                            isScan = false;
                                            // FQTY is recomputed from the base share through
                                            // GetMaterQty2, which gets FBASEUNITID where GetQty2
                                            // passes unitFrom and FUNITID where it passes unitTo.
                                            myItem.FBASEQTY = tempQty;
                                            myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
                                            myItem.FSRCID = hisList[i].FSRCID;
                                            myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                        }
                                        else
                                        {
                                            var tNewItem = myItem.CreateDeepCopy();
                                            tNewItem.FBASEQTY = tempQty;
                                            // Copies get a zero secondary quantity, so FSECUNITQTY
                                            // is counted once, on the barcode itself.
                                            tNewItem.FSECUNITQTY = 0;
                                            tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty, 6);
                                            tNewItem.FSRCID = hisList[i].FSRCID;
                                            tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            newList.Add(tNewItem);
                                        }
                                        tempQty = 0;
                                        break;
                                    }
                                    else
                                    {
                                        // The current line holds less than is still to place, so
                                        // it is used up.
                                        hisList[i].FBASEREMINANQTY = 0;
                                        // On the last line everything still left goes to that
                                        // line, even beyond its remaining quantity. With quantity
                                        // control the total was already checked above; without it,
                                        // this is where an excess lands.
                                        if (i == hisList.Count - 1)
                                        {
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = tempQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty, 6);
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
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty, 6);
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                newList.Add(tNewItem);
                                            }
                                            tempQty = 0;
                                            break;
                                        }
                                        else
                                        {
                                            // Otherwise the barcode or a copy takes exactly the
                                            // line's remaining quantity, and the rest moves on to
                                            // the next line.
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = remainQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, remainQty, 6);
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            }
                                            else
                                            {
                                                var tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = remainQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, remainQty, 6);
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                newList.Add(tNewItem);
                                            }
                                            // This branch runs only when remainQty is positive and
                                            // below tempQty, so tempQty stays positive here.
                                            tempQty = tempQty - remainQty;
                                        }
                                    }
                                }
                            }
                            // Copies go first, then the barcodes themselves with their first
                            // shares. A barcode that no line could take keeps its scanned quantity
                            // and the default source line ids from myInBillList.
                            itemList.AddRange(newList);
                            itemList.AddRange(barList);
                        }
                        #endregion
                        #region 生成单据入库表头和明细表
                        string newID = Guid.NewGuid().ToString();
                        // Sourced heads take FDEPTID from the group, while heads without a source
                        // take the group's FID.
                        dicHead.Add(newID, new HEAD
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newID,
                            FDEPTID = sub.Key.FDEPTID,//生产车间
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = FCOMPANYID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK,
                        });
                        dicEntry2.Add(newID, itemList);
                        #endregion
                    }
                    string retMess = string.Empty;
                    int entryID = 1;//明细行号
                    // exeSqlList collects every statement in run order; nothing is executed until
                    // the transaction at the end.
                    List<String> exeSqlList = new List<string>();
                    // Keyed by barcode, so a barcode split into several lines is updated once,
                    // using the values of its first line.
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();
                    #region 计算库存
                    // CalculateInventory runs on the scanned copies in myInBillList, whose
                    // quantities the allocation left unchanged. A non-empty message stops the
                    // submit, and because exeSqlList is passed by ref, any statements it adds run
                    // in the same transaction.
                    retMess = APPWmsCommonFunc.CalculateInventory<BD_BARCODERS2>(context, request.orgID, myInBillList, false, ref exeSqlList);
                    if (!string.IsNullOrWhiteSpace(retMess))
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }
                    #endregion

                    #region 生成出库单和出库明细表
                    foreach (var sub in dicHead)
                    {
                        // Both loops add each GUID to dicHead and dicEntry2 together, so First
                        // always finds the matching lines.
                        var dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));
                        if (dicvalue.Value != null)
                        {
                            // Lines that share every field below, source line included, are summed
                            // into one T_SP_OUTSTOCKENTRY row.
                            var material = dicvalue.Value.GroupBy(o => new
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
                            });
                            // Summary rows are numbered from 1 for each head.
                            entryID = 1;
                            foreach (var data in material)
                            {
                                //总数量
                                decimal pickQty = data.Sum(o => o.FQTY);
                                // The sums cover unit, base and secondary quantities; copies made
                                // during allocation add 0 to the secondary sum.
                                decimal pickBaseQty = data.Sum(o => o.FBASEQTY);
                                decimal pickSecQty = data.Sum(o => o.FSECUNITQTY);
                                // materialDetailId is the summary row's FDETAILID. It is copied as
                                // FBODYID onto the row's barcodes below, which links each
                                // T_SP_OUTSTOCKENTRY1 row to its summary row.
                                string materialDetailId = Guid.NewGuid().ToString();
                                // FKFDATE and FUSEFULDATE are added to both the column list and
                                // the values only when the value parses as a date; otherwise they
                                // are left out of the insert. Must and real quantities both get
                                // the summed scan quantity. Text values go through SqlLiteral,
                                // while numbers are written as they are.
                                strSQL = @"INSERT INTO T_SP_OUTSTOCKENTRY(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FSRCID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSRCENTRYID
        ,FSRCDETAILID
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FWORKSHOPID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FMUSTQTY
        ,FBASEMUSTQTY
        ,FREALQTY
        ,FBASEREALQTY
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FSECUNITID
        ,FSECUNITQTY
        ,FSTOCKSTATUSID
" + (data.Key.FKFDATE.ToStringEx().IsDate() ? @"   ,FKFDATE
" : "") + (data.Key.FUSEFULDATE.ToStringEx().IsDate() ? @"   ,FUSEFULDATE
" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + sub.Key + @"',
      " + entryID++ + @",
      '" + materialDetailId + @"',
      '" + SqlLiteral(data.Key.FSRCID) + @"',
      '" + SqlLiteral(data.Key.FSRCFORMID) + @"',
      '" + SqlLiteral(data.Key.FSRCBILLNO) + @"',
      " + data.Key.FSRCENTRYID + @",
      '" + SqlLiteral(data.Key.FSRCDETAILID) + @"',
      '" + SqlLiteral(data.Key.FMATERIALID) + @"',
      '" + SqlLiteral(data.Key.FLOT) + @"',
      '" + SqlLiteral(data.Key.FAUXPROPID) + @"',
      '" + SqlLiteral(data.Key.FID) + @"',
      '" + SqlLiteral(data.Key.FSTOCKID) + @"',
      '" + SqlLiteral(data.Key.FSTOCKLOCID) + @"',
      '" + SqlLiteral(data.Key.FUNITID) + @"',
      '" + SqlLiteral(data.Key.FBASEUNITID) + @"',
      " + pickQty + @",
      " + pickBaseQty + @",
      " + pickQty + @",
      " + pickBaseQty + @",
      '" + SqlLiteral(data.Key.FKEEPERTYPEID) + @"',
      '" + SqlLiteral(data.Key.FKEEPERID) + @"',
      '" + SqlLiteral(data.Key.FOWNERTYPEID) + @"',
      '" + SqlLiteral(data.Key.FOWNERID) + @"',
      '" + SqlLiteral(data.Key.FSECUNITID) + @"',
      " + pickSecQty + @",
      '" + SqlLiteral(data.Key.FSTOCKSTATUSID) + @"'
" + (data.Key.FKFDATE.ToStringEx().IsDate() ? ", '" + SqlLiteral(data.Key.FKFDATE) + @"'
" : "") + (data.Key.FUSEFULDATE.ToStringEx().IsDate() ? ", '" + SqlLiteral(data.Key.FUSEFULDATE) + @"'
" : "") + @"       );
";
                                exeSqlList.Add(strSQL);
                                // Barcode lines that match the summary row on these fields receive
                                // its materialDetailId as FBODYID.
                                dicvalue.Value.Where(o => o.FKEEPERTYPEID == data.Key.FKEEPERTYPEID
                               && o.FKEEPERID == data.Key.FKEEPERID
                               && o.FOWNERTYPEID == data.Key.FOWNERTYPEID
                               && o.FOWNERID == data.Key.FOWNERID
                               && o.FID == data.Key.FID
                               && o.FMATERIALID == data.Key.FMATERIALID
                               && o.FUNITID == data.Key.FUNITID
                               && o.FBASEUNITID == data.Key.FBASEUNITID
                               && o.FLOT == data.Key.FLOT
                               && o.FAUXPROPID == data.Key.FAUXPROPID
                               && o.FKFDATE == data.Key.FKFDATE
                               && o.FUSEFULDATE == data.Key.FUSEFULDATE
                               && o.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID
                               && o.FSTOCKID == data.Key.FSTOCKID
                               && o.FSTOCKLOCID == data.Key.FSTOCKLOCID
                               && o.FSRCDETAILID == data.Key.FSRCDETAILID
                               ).ForEach(o =>
                               {
                                   o.FBODYID = materialDetailId;
                               });
                            }
                        }
                        #region 出库信息表
                        // Barcode rows are numbered from 1 again within the head, one row per
                        // line, including the copies made during allocation.
                        entryID = 1;
                        dicvalue.Value.ForEach(o =>
                        {
                            // Each barcode row gets its own FDETAILID and FTYPEID 2, plus the
                            // FBODYID set above. FSECUNITQTY is written as a quoted value.
                            strSQL = @"INSERT INTO T_SP_OUTSTOCKENTRY1(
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
" + (o.FKFDATE.ToStringEx().IsDate() ? @"   ,FKFDATE
" : "") + (o.FUSEFULDATE.ToStringEx().IsDate() ? @"   ,FUSEFULDATE
" : "") + @"         )
VALUES(
      '" + Guid.NewGuid().ToString() + @"',
      '" + SqlLiteral(o.FBODYID) + @"',
      '" + sub.Key + @"',
      " + entryID++ + @",
      '" + Guid.NewGuid().ToString() + @"',
      2,
      '" + SqlLiteral(o.FSRCID) + @"',
      '" + SqlLiteral(o.FSRCFORMID) + @"',
      '" + SqlLiteral(o.FSRCBILLNO) + @"',
      " + o.FSRCENTRYID + @",
      '" + SqlLiteral(o.FSRCDETAILID) + @"',
      '" + SqlLiteral(o.FMATERIALID) + @"',
      '" + SqlLiteral(o.FLOT) + @"',
      '" + SqlLiteral(o.FAUXPROPID) + @"',
      '" + SqlLiteral(o.FSTOCKID) + @"',
      '" + SqlLiteral(o.FSTOCKLOCID) + @"',
      '" + SqlLiteral(o.FUNITID) + @"',
      '" + SqlLiteral(o.FBASEUNITID) + @"',
      " + o.FQTY + @",
      " + o.FBASEQTY + @",
      " + o.FISBOX + @",
      '" + SqlLiteral(o.FBARCODE) + @"',
      " + o.FBARTYPE + @",
      '" + SqlLiteral(o.FKEEPERTYPEID) + @"',
      '" + SqlLiteral(o.FKEEPERID) + @"',
      '" + SqlLiteral(o.FOWNERTYPEID) + @"',
      '" + SqlLiteral(o.FOWNERID) + @"',
      '" + SqlLiteral(o.FSECUNITID) + @"',
      '" + SqlLiteral(o.FSECUNITQTY) + @"',
      '" + SqlLiteral(o.FBOXBARCODE) + @"',
      '" + SqlLiteral(o.FSTOCKSTATUSID) + @"'
" + (o.FKFDATE.ToStringEx().IsDate() ? ", '" + SqlLiteral(o.FKFDATE) + @"'
" : "") + (o.FUSEFULDATE.ToStringEx().IsDate() ? ", '" + SqlLiteral(o.FUSEFULDATE) + @"'
" : "") + @"       );
";
                            exeSqlList.Add(strSQL);
                            // A barcode and its copies share FBARCODE, so only its first line sets
                            // the status values.
                            if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                            {
                                updateBarcodeList.Add(o.FBARCODE, new TBarStatus()
                                {
                                    FSTOCKID = o.FSTOCKID,
                                    FSTOCKLOCID = o.FSTOCKLOCID,
                                    FISBOX = o.FISBOX == 1 ? true : false,
                                    FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                });
                            }
                            // For an item from a box, the box barcode is recorded once as well,
                            // with the item's stock, location and status.
                            if (o.FISBOX == 1)
                            {
                                if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                {
                                    updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus()
                                    {
                                        FSTOCKID = o.FSTOCKID,
                                        FSTOCKLOCID = o.FSTOCKLOCID,
                                        FISBOX = o.FISBOX == 1 ? true : false,
                                        FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                    });
                                }
                            }

                        });
                        #endregion

                        // The bill date is today at midnight. The insert below writes it through
                        // DateTime's default string form.
                        sub.Value.FDATE = DateTime.Today;
                        // The bill number is built from the head, turned into a data row by
                        // CheckBill.NewDataRow, with request.TranType as the form key and
                        // T_PRD_INSTOCK's FBILLNO column.
                        sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_PRD_INSTOCK", "FBILLNO", null, null);
                        //出库单表头
                        strSQL = @"INSERT INTO T_SP_OUTSTOCK(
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
        ,FSTOCKORGID
        ,FPRDORGID
         )
VALUES(
      '" + sub.Key + @"',
      '" + sub.Key + @"',
      '" + SqlLiteral(sub.Value.FBILLTYPEID) + @"',
      '" + SqlLiteral(sub.Value.FBILLNO) + @"',
      '" + sub.Value.FDATE + @"',
      2,
      '" + SqlLiteral(sub.Value.FSRCFORMID) + @"',
      '" + SqlLiteral(sub.Value.FSRCBILLNO) + @"',
      '" + SqlLiteral(sub.Value.FDEPTID) + @"',
      40,
      GETDATE(),
      '" + SqlLiteral(LoginInfo.UserID) + @"',
      GETDATE(),
      '" + SqlLiteral(LoginInfo.UserID) + @"',
      '" + SqlLiteral(sub.Value.FCOMPANYID) + @"',
      '" + SqlLiteral(sub.Value.FCOMPANYID) + @"',
      '" + SqlLiteral(sub.Value.FCOMPANYID) + @"'
       );
";
                        // Each head's row is queued after its entry rows. UID and FINTERID both
                        // take the GUID key, FTYPEID is 2 and FSTATUS is 40; the current user is
                        // creator and checker at GETDATE(), and FCOMPANYID fills the company,
                        // stock org and production org columns.
                        exeSqlList.Add(strSQL);
                    }
                    #endregion
                    //更新物料条码
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                    //处理同步
                    List<string> needNowSyn = new List<string>();//即时同步单据集合
                    // Barcode status updates from CheckBill.UpdateBarStatus are queued first. Then
                    // every head with FISSYNTOERP gets a sync task, and heads also flagged
                    // FISNOWSYNERP are collected by FINTERID for immediate submission after
                    // commit.
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP)
                        {
                            needNowSyn.Add(p.Key);
                        }
                    });


                    // Up to here no statement has run, so every earlier return leaves the database
                    // as it was.
                    try
                    {
                        await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                        foreach (var sql in exeSqlList)
                        {
                            // Statements run one by one in the order they were queued, so entry
                            // rows come before their head and the barcode updates and sync tasks
                            // come last.
                            context.Database.SqlQuery(sql);
                        }
                        await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Any failing statement rolls back all of them, and the reply stays
                        // Failure with the error text.
                        await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }
                    //如果有需要同步ERP的单据
                    if (needNowSyn.Count > 0)
                    {
                        // ERP submission happens only after commit, so a failure there cannot undo
                        // the WMS bills.
                        var result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        // A null result or a false ExecuteResult still returns Success, with the
                        // bill numbers and the ERP message placed in Data.
                        if (result == null || !result.ExecuteResult)
                        {
                            jsonRet.Status = RetStatus.Success;
                            jsonRet.Data.Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】简单生产退库成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }

                    jsonRet.Status = RetStatus.Success;
                    // All bill numbers are joined with semicolons, in the order the heads were
                    // added: heads without a source first, then sourced ones.
                    jsonRet.Data.Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】简单生产退库成功.");
                    return jsonRet;
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised outside the inner transaction, for example from the barcode
                // query or from bill numbering, end as Failure carrying their message.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "简单生产退库异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal; for example, a'b
        /// becomes a''b. Null stays null, which string concatenation turns into nothing, giving ''.
        /// </summary>
        private static string SqlLiteral(object value)
        {
            return value?.ToString()?.Replace("'", "''");
        }

        /// <summary>
        /// Converts qty through GetMaterQty2 with 6 as its last argument, on a context of its own
        /// that is opened from LoginInfo and disposed on return.
        /// </summary>
        public decimal GetQty2(string materialId, string unitFrom, string unitTo, decimal qty)
        {
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                return GetMaterQty2(context, materialId, unitFrom, unitTo, qty, 6);
            }
        }
    }
}
