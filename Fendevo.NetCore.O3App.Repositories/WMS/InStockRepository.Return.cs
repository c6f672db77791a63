/*
 * Posts a production return for scanned barcodes. It validates each barcode against T_BD_BARCODERS
 * and splits the lines into return bills keyed by source form, source bill and FID. It then
 * allocates scanned base quantities over the source bill's remaining entries and builds every
 * insert and update as SQL text, which is run in one transaction. Stock is reduced through
 * APPWmsCommonFunc.CalculateInventory. Header, material and barcode rows go into T_PRD_RESTOCK,
 * T_PRD_RESTOCKENTRY and T_PRD_RESTOCKENTRY1, source quantities are lowered and barcode statuses
 * are updated. Bills marked for immediate sync go to SubmitToERP after commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using Microsoft.EntityFrameworkCore;
using Fendevo.Data;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.Interface;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public partial class InStockRepository : RepositoryBase<BaseEntity>, IInStockRepository
    {
        /// <summary>
        /// 翻转 生产退库
        /// </summary>

        public async Task<RetMessage> RetStockSubmit(InputBarCode<BD_BARCODERS2> request, List<BOS_SELBILL> selBillList)
        {
            // Starts from the request's bill type; GetBillType overwrites it for each bill before
            // the bill's header is built.
            string billTypeId = request.billTypeID;
            // Status stays Failure unless a success path sets it, so every early return carries
            // only a Message.
            RetMessage jsonRet = new RetMessage();
            jsonRet.Status = RetStatus.Failure;
            jsonRet.Message = string.Empty;
            jsonRet.Data = new Dictionary<string, object>();

            try
            {
                using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    string strSQL = string.Empty;
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                    // Builds two lists. barcodeEntry1 holds the scanned barcodes as given, boxes
                    // included, and is used for validation. barcodeEntry2 holds the lines that
                    // become bill entries. A box is replaced by its contents, and each content
                    // line inherits the box's FID, supplier, department, customer, stock and
                    // location and is flagged as in a box.
                    request.barcodeList.ForEach(o =>
                    {
                        // FSRCINFO is made non-null because later steps read and write its MO
                        // fields on every line.
                        o.FSRCINFO ??= new BD_BARCODERS2();
                        if (o.FISBOX == 1)
                        {
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                o.FBOXINFO.ForEach(x =>
                                {
                                    x.FSRCINFO ??= new BD_BARCODERS2();
                                    x.FISBOX = 1;
                                    x.FID = o.FID;
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                });
                            }
                            // A box with null contents adds nothing to barcodeEntry2 but is still
                            // validated below.
                            if (o.FBOXINFO != null) barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            barcodeEntry2.Add(o);
                        }
                        barcodeEntry1.Add(o);
                    });
                    // Validation looks up only the scanned barcodes; box contents are not checked
                    // one by one.
                    foreach (BarCodeMsg<BD_BARCODERS2> sub in barcodeEntry1)
                    {
                        var dtCusor = context.Database.SqlQuery($@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBASEQTY--基本单位数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='{sub.FBARCODE?.Replace("'", "''")}'");
                        dtCusor.CaseSensitive = false;
                        // Zero rows means an unknown barcode, and more than one row is refused
                        // too, so each barcode must map to exactly one record.
                        if (dtCusor == null || !(dtCusor.Rows.Count > 0))
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                            return jsonRet;
                        }
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                            return jsonRet;
                        }
                        DataRow selectDr = dtCusor.Rows[0];
                        // A deleted barcode is refused whatever its type.
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE);
                            return jsonRet;
                        }
                        //条码，基本数量	条码未入箱		条码已入库，待入库锁定
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            // Only barcode types ranked below Box get the quantity, in-box and
                            // status checks; box codes pass once the deleted check is done. The
                            // stored base quantity must equal the scanned one exactly, so a
                            // barcode changed since scanning is refused.
                            if (selectDr["FBASEQTY"].ToDecimal() != sub.FBASEQTY)
                            {
                                jsonRet.Message = string.Format("条码【{0}】数量已经改变!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // A unit that is already packed in a box is refused on its own.
                            if (selectDr["FINBOX"].ToBoolean())
                            {
                                jsonRet.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", sub.FBARCODE);
                                return jsonRet;
                            }
                            // Status rules per transaction type come from CheckBill, and any
                            // non-empty message aborts the whole submit.
                            string errorMsg = CheckBill.CheckBarCodeStatus(request.TranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE);
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }
                    // dicHead and dicEntry2 use the same new GUID as the key for each bill. That
                    // GUID becomes the bill's FINTERID and UID and links it to its entries.
                    Dictionary<string, Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model.HEAD> dicHead = new Dictionary<string, HEAD>();
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    //无源单标准，直接生成生产退库
                    var notSoureGroups = request.barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID }).ToList();
                    // These groups come from request.barcodeList where FSRCFORMID is blank, so the
                    // groups in practice differ only by source bill number and FID.
                    foreach (var sub in notSoureGroups)
                    {
                        // The configuration entry is chosen by matching the blank key as a string,
                        // and its sync flags go into the header.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID.ToStringEx());
                        // GetBillType sets billTypeId for this bill; a non-empty message aborts.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, string.Empty, selBillList, out billTypeId);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }
                        string newID = System.Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD
                        {
                            FBILLTYPEID = billTypeId,
                            FINTERID = newID,
                            FDEPTID = sub.Key.FID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = request.orgID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        });
                        // Entry lines are taken from barcodeEntry2 with the same key, so box
                        // contents are included. Their source and MO references are then cleared,
                        // so this bill carries no source link.
                        List<BarCodeMsg<BD_BARCODERS2>> notSourceEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();
                        notSourceEntry2.AddRange(barcodeEntry2.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FID == sub.Key.FID).ToList());
                        notSourceEntry2.ForEach(o =>
                        {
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
                        dicEntry2.Add(newID, notSourceEntry2);
                    }
                    // myInBillList is a flat copy of every entry line, used for the stock
                    // calculation and as the base for allocation. Its lines share FSRCINFO objects
                    // with barcodeEntry2. Allocation works on deep copies of these lines, so
                    // myInBillList keeps the scanned quantities.
                    var myInBillList = barcodeEntry2.Select(o =>
                    {
                        BarCodeMsg<BD_BARCODERS2> item = new BarCodeMsg<BD_BARCODERS2>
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
                            FSRCBILLNO = o.FSRCBILLNO
                        };
                        item.FSRCINFO = o.FSRCINFO;
                        return item;
                    }).ToList();
                    // Sourced groups are built from barcodeEntry2, so boxes are already expanded,
                    // and they are keyed by source form, source bill and FID.
                    var havaSoureGroups = barcodeEntry2.Where(o => !o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FID }).ToList();
                    foreach (var sub in havaSoureGroups)
                    {
                        // A configuration entry for the source form must exist; otherwise the
                        // whole submit is refused.
                        var selBill = selBillList.FirstOrDefault(o => o.FSRCFORMID == sub.Key.FSRCFORMID);
                        if (selBill == null)
                        {
                            jsonRet.Message = "生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】出入库流程单据信息未找到!";
                            return jsonRet;
                        }
                        // GetSoureBillData returns SQL text that loads the source bill's rows with
                        // their remaining returnable base quantity. A blank result means no query
                        // is configured for this form.
                        string tempSQL = CheckBill.GetSoureBillData(request.orgID, request.TranType, selBill.FSRCFORMID, sub.Key.FSRCBILLNO, 0);
                        if (tempSQL.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = "生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】查询信息未设置!";
                            return jsonRet;
                        }
                        string FCOMPANYID = string.Empty;
                        List<SOURCEBILLINFO> hisSourceBill = context.Database.SqlQuery<SOURCEBILLINFO>(tempSQL);
                        if (hisSourceBill == null || !(hisSourceBill.Count > 0))
                        {
                            jsonRet.Message = "生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中信息未找到!";
                            return jsonRet;
                        }
                        // The bill is refused only when every row has nothing left. One positive
                        // row is enough to continue, and quantities are checked per material
                        // below.
                        if (hisSourceBill.All(o => o.FBASEREMINANQTY <= 0))
                        {
                            jsonRet.Message = "生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中可入库数量小于等于零!";
                            return jsonRet;
                        }
                        // The company comes from the request, or from the first source row when
                        // the request has none.
                        if (request.orgID.IsNullOrEmpty())
                        {
                            FCOMPANYID = hisSourceBill[0].FCOMPANYID;
                        }
                        else
                        {
                            FCOMPANYID = request.orgID;
                        }
                        // The bill type is derived from the first source row's type.
                        jsonRet.Message = GetBillType(sub.Key.FSRCFORMID, hisSourceBill.First().FBILLTYPEID, selBillList, out billTypeId);
                        if (!string.IsNullOrEmpty(jsonRet.Message))
                        {
                            return jsonRet;
                        }
                        // Barcodes are grouped by material, item number, lot, aux property and
                        // production date.
                        var myBarcodeGroups = barcodeEntry2.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FID == sub.Key.FID)
                            .GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID,o.FKFDATE});
                        List<TargetGroup> myTargetGroups = new List<TargetGroup>();
                        foreach (var bill in myBarcodeGroups)
                        {
                            myTargetGroups.Add(new TargetGroup
                            {
                                FMATERIALID = bill.Key.FMATERIALID,
                                FITEMNUMBER = bill.Key.FITEMNUMBER,
                                FLOT = bill.Key.FLOT,
                                FAUXPROPID = bill.Key.FAUXPROPID,
                                FKFDATE = bill.Key.FKFDATE
                            });
                        }
                        // Dimensions the source form does not check are blanked, so regrouping
                        // below merges groups that differed only there. Example: lots A and B of
                        // one material collapse into one group when lots are not checked.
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
                        // Each resulting group is allocated on its own against the matching source
                        // rows.
                        var myBillGroups = myTargetGroups.GroupBy(o => new { o.FMATERIALID, o.FITEMNUMBER, o.FLOT, o.FAUXPROPID,o.FKFDATE});
                        List<BarCodeMsg<BD_BARCODERS2>> itemList = new List<BarCodeMsg<BD_BARCODERS2>>();
                        foreach (var bill in myBillGroups)
                        {
                            //源单
                            List<SOURCEBILLINFO> hisList = hisSourceBill.Where(o => o.FMATERIALID.Equals(bill.Key.FMATERIALID)).OrderBy(o => o.FSRCENTRYID).ToList();
                            //中间表辅助属性和扫描的辅助属性
                            List<BarCodeMsg<BD_BARCODERS2>> barList = myInBillList.Where(o => o.FSRCFORMID.Equals(sub.Key.FSRCFORMID) && o.FSRCBILLNO.Equals(sub.Key.FSRCBILLNO) && o.FID == sub.Key.FID && o.FMATERIALID.Equals(bill.Key.FMATERIALID)).ToList().CreateDeepCopy();
                            // Source rows are the material's rows ordered by FSRCENTRYID, so
                            // allocation fills earlier entries first. barList is a deep copy of
                            // this bill's scanned lines for the material, so allocation does not
                            // change myInBillList. Each enabled check narrows both lists to the
                            // group's value and fails when no source row remains.
                            if (selBill.FISCHECKLOT)
                            {
                                hisList = hisList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                                if (hisList == null || !(hisList.Count > 0))
                                {
                                    jsonRet.Message = "生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，批次【" + bill.Key.FLOT + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FLOT.Equals(bill.Key.FLOT)).ToList();
                            }
                            if (selBill.FISCHECKAUX)
                            {
                                // A source row with an empty aux property matches any scanned aux
                                // property.
                                hisList = hisList.Where(o => o.FAUXPROPID.IsNullOrEmpty() || (!o.FAUXPROPID.IsNullOrEmpty() && o.FAUXPROPID.Equals(bill.Key.FAUXPROPID))).ToList();
                                if (hisList == null || !(hisList.Count > 0))
                                {
                                    jsonRet.Message = "生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，辅助属性【" + bill.Key.FAUXPROPID + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FAUXPROPID.Equals(bill.Key.FAUXPROPID)).ToList();
                            }
                            if (selBill.FISCHECKKFDATE)
                            {
                                // A source row with FKFPERIOD 0 matches any date. Otherwise its
                                // date must compare equal to the group's date through CompareTime.
                                hisList = hisList.Where(o => o.FKFPERIOD == 0 || (o.FKFPERIOD > 0 && !o.FKFDATE.IsNullOrEmpty() && CheckDateTime.CompareTime(o.FKFDATE, bill.Key.FKFDATE) == 0)).ToList();
                                if (hisList == null || !(hisList.Count > 0))
                                {
                                    jsonRet.Message = "生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，保质日期【" + bill.Key.FKFDATE + "】信息未找到!";
                                    return jsonRet;
                                }
                                barList = barList.Where(o => o.FKFDATE.Equals(bill.Key.FKFDATE)).ToList();
                            }
                            // Under quantity control the group's scanned base total must not
                            // exceed the rows' remaining total. Example: scanning 12 against rows
                            // with 5 and 4 left fails, reporting 12 against 9.
                            if (selBill.FISCONTROLQTY)
                            {
                                if (barList.Sum(o => o.FBASEQTY) > hisList.Sum(o => o.FBASEREMINANQTY))
                                {
                                    jsonRet.Message = "生产退库异常：源单【" + sub.Key.FSRCBILLNO + "】中物料【" + bill.Key.FITEMNUMBER + "】，扫描数量【" + barList.Sum(o => o.FBASEQTY).ToString() +"】>可退库数量【"+ hisList.Sum(o => o.FBASEREMINANQTY).ToString()+"】!";
                                    return jsonRet;
                                }
                            }
                            // newList collects the extra lines created when one barcode spans
                            // several source entries.
                            List<BarCodeMsg<BD_BARCODERS2>> newList = new List<BarCodeMsg<BD_BARCODERS2>>();
                            // Each barcode's base quantity, tempQty, is drawn from the source rows
                            // in order, lowering their FBASEREMINANQTY. The first row that takes a
                            // share rewrites the barcode line itself. Every later row gets a deep
                            // copy with its share and a secondary quantity of zero. FQTY is
                            // recomputed from the base share with GetMaterQty2 each time.
                            foreach (BarCodeMsg<BD_BARCODERS2> myItem in barList)
                            {
                                decimal tempQty = myItem.FBASEQTY;
                                bool isScan = true;
                                for (int i = 0; i < hisList.Count && tempQty > 0; i++)
                                {
                                    decimal remainQty = hisList[i].FBASEREMINANQTY;
                                    // Rows with nothing left are skipped. Without quantity
                                    // control, however, the last row is never skipped and takes
                                    // the rest.
                                    if (remainQty <= 0 && (selBill.FISCONTROLQTY || i < hisList.Count - 1)) { continue; }
                                    else if (remainQty >= tempQty)
                                    {
                                        // This row covers everything left, so it keeps remainQty -
                                        // tempQty and the barcode is finished. Example: a row with
                                        // 10 left and a barcode of 6 leaves 4 on the row.
                                        hisList[i].FBASEREMINANQTY = remainQty - tempQty;
                                        if (isScan)
                                        {
                                            isScan = false;
                                            myItem.FBASEQTY = tempQty;
                                            myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty);
                                            myItem.FSRCID = hisList[i].FSRCID;
                                            myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            myItem.FSRCINFO.FMOID = hisList[i].FMOID;
                                            myItem.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                            myItem.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                            myItem.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                        }
                                        else
                                        {
                                            // The barcode line already belongs to an earlier row,
                                            // so a copy carries this share.
                                            BarCodeMsg<BD_BARCODERS2> tNewItem = myItem.CreateDeepCopy();
                                            tNewItem.FBASEQTY = tempQty;
                                            tNewItem.FSECUNITQTY = 0;
                                            tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty);
                                            tNewItem.FSRCID = hisList[i].FSRCID;
                                            tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                            tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                            tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                            tNewItem.FSRCINFO.FMOID = hisList[i].FMOID;
                                            tNewItem.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                            tNewItem.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                            tNewItem.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                            newList.Add(tNewItem);
                                        }
                                        // Zero ends the row loop for this barcode.
                                        tempQty = 0;
                                    }
                                    else
                                    {
                                        // The row cannot cover the rest, so it is used up.
                                        hisList[i].FBASEREMINANQTY = 0;
                                        // On the last row the whole remainder is booked to it,
                                        // even beyond what the row had left.
                                        if (i == hisList.Count - 1)
                                        {
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = tempQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, tempQty);
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                myItem.FSRCINFO.FMOID = hisList[i].FMOID;
                                                myItem.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                                myItem.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                                myItem.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                            }
                                            else
                                            {
                                                BarCodeMsg<BD_BARCODERS2> tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = tempQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, tempQty);
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FMOID = hisList[i].FMOID;
                                                tNewItem.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                                tNewItem.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                                tNewItem.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                                newList.Add(tNewItem);
                                            }
                                            tempQty = 0;
                                        }
                                        else
                                        {
                                            // The barcode takes this row's full remainder, and the
                                            // loop continues with the difference. Example: a
                                            // barcode of 8 against rows with 5 and 10 left becomes
                                            // 5 on the first entry, a copy of 3 goes to the
                                            // second, and that row keeps 7.
                                            if (isScan)
                                            {
                                                isScan = false;
                                                myItem.FBASEQTY = remainQty;
                                                myItem.FQTY = GetMaterQty2(context, myItem.FMATERIALID, myItem.FBASEUNITID, myItem.FUNITID, remainQty);
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCID = hisList[i].FSRCID;
                                                myItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                myItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                myItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                myItem.FSRCINFO.FMOID = hisList[i].FMOID;
                                                myItem.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                                myItem.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                                myItem.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                            }
                                            else
                                            {
                                                BarCodeMsg<BD_BARCODERS2> tNewItem = myItem.CreateDeepCopy();
                                                tNewItem.FBASEQTY = remainQty;
                                                tNewItem.FSECUNITQTY = 0;
                                                tNewItem.FQTY = GetMaterQty2(context, tNewItem.FMATERIALID, tNewItem.FBASEUNITID, tNewItem.FUNITID, remainQty);
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCID = hisList[i].FSRCID;
                                                tNewItem.FSRCENTRYID = hisList[i].FSRCENTRYID;
                                                tNewItem.FSRCDETAILID = hisList[i].FSRCDETAILID;
                                                tNewItem.FSRCBILLNO = hisList[i].FSRCBILLNO;
                                                tNewItem.FSRCINFO.FMOID = hisList[i].FMOID;
                                                tNewItem.FSRCINFO.FMOENTRYID = hisList[i].FMOENTRYID;
                                                tNewItem.FSRCINFO.FMOBILLNO = hisList[i].FMOBILLNO;
                                                tNewItem.FSRCINFO.FMODETAILID = hisList[i].FMODETIALID;
                                                newList.Add(tNewItem);
                                            }
                                            tempQty = tempQty - remainQty;
                                        }
                                    }
                                }
                            }
                            // Split-off copies and the rewritten barcode lines form the bill's
                            // entries. When the material has no source row and no check is
                            // enabled, hisList is empty and the lines keep their scanned values
                            // with no source references.
                            itemList.AddRange(newList);
                            itemList.AddRange(barList);
                        }

                        // Each sourced group gets its own GUID and header.
                        string newID = System.Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD
                        {
                            FBILLTYPEID = billTypeId,
                            FINTERID = newID,
                            FDEPTID = sub.Key.FID,
                            FTRANTYPE = request.TranType,
                            FSRCFORMID = sub.Key.FSRCFORMID,
                            FSRCBILLNO = sub.Key.FSRCBILLNO,
                            FCOMPANYID = FCOMPANYID,
                            FISSYNTOERP = selBill.FCANSYNERP,
                            FISNOWSYNERP = selBill.FCHECKERPSTOCK
                        });
                        dicEntry2.Add(newID, itemList);
                    }
                    int entryID = 1;
                    List<string> exeSqlList = new List<string>();
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();
                    // Stock is reduced once for all entry lines, using the scanned quantities in
                    // myInBillList. A message here aborts before anything is written.
                    string retMess = APPWmsCommonFunc.CalculateInventory(context, request.orgID, myInBillList, false, ref exeSqlList);
                    if (!retMess.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = retMess;
                        return jsonRet;
                    }
                    #region 入库明细
                    //明细服务表：源单必须相同
                    foreach (var sub in dicHead)
                    {
                        // Entries are fetched by the header's key, and every header was added
                        // together with its entry list.
                        var dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));
                        // Lines are merged into one T_PRD_RESTOCKENTRY row for each combination of
                        // stock dimensions, workshop, unit, source entry and MO entry. Split-off
                        // copies carry a secondary quantity of zero, so only original lines
                        // contribute it.
                        if (dicvalue.Value != null)
                        {
                            //按照物料
                            var material = dicvalue.Value.GroupBy(o => new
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
                                FBASEUNITID = o.FBASEUNITID,
                                FSECUNITID = o.FSECUNITID,
                                FLOT = o.FLOT,
                                FAUXPROPID = o.FAUXPROPID,
                                FKFDATE = o.FKFDATE,
                                FSTOCKID = o.FSTOCKID,
                                FSTOCKLOCID = o.FSTOCKLOCID,
                                FSRCFORMID = o.FSRCFORMID,
                                FSRCID = o.FSRCID,
                                FSRCBILLNO = o.FSRCBILLNO,
                                FSRCENTRYID = o.FSRCENTRYID,
                                FSRCDETAILID = o.FSRCDETAILID,
                                FMOID = o.FSRCINFO.FMOID,
                                FMOBILLNO = o.FSRCINFO.FMOBILLNO,
                                FMOENTRYID = o.FSRCINFO.FMOENTRYID,
                                FMODETAILID = o.FSRCINFO.FMODETAILID
                            });
                            // Entry numbers restart at 1 for each bill.
                            entryID = 1;
                            //插入列表
                            foreach (var data in material)
                            {
                                // FMUSTQTY and FREALQTY both receive the summed FQTY.
                                decimal pickQty = data.Sum(o => o.FQTY);
                                decimal pickBaseQty = data.Sum(o => o.FBASEQTY);
                                decimal pickSecQty = data.Sum(o => o.FSECUNITQTY);
                                // This id links the material row to its barcode rows through
                                // FBODYID.
                                var materialDetailId = System.Guid.NewGuid().ToString();
                                // The optional date columns appear in both the column list and the
                                // values only when the value parses as a date, which keeps the two
                                // lists the same length. Values follow column order, so FMOENTRYID
                                // receives the MO detail id and FMOENTRYSEQ the MO entry number.
                                strSQL = $@"INSERT INTO T_PRD_RESTOCKENTRY(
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
{(CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? @"   ,FKFDATE
" : "")}{(CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? @"   ,FUSEFULDATE
" : "")}         )
VALUES(
      '{System.Guid.NewGuid().ToString()}',
      '{sub.Key}',
      {(entryID++).ToString()},
      '{materialDetailId}',
      '{QuoteSqlText(data.Key.FSRCID)}',
      '{QuoteSqlText(data.Key.FSRCFORMID)}',
      '{QuoteSqlText(data.Key.FSRCBILLNO)}',
      {data.Key.FSRCENTRYID.ToString()},
      '{QuoteSqlText(data.Key.FSRCDETAILID)}',
      '{QuoteSqlText(data.Key.FMOID)}',
      '{QuoteSqlText(data.Key.FMOBILLNO)}',
      '{QuoteSqlText(data.Key.FMODETAILID)}',
      {data.Key.FMOENTRYID.ToString()},
      '{QuoteSqlText(data.Key.FMATERIALID)}',
      '{QuoteSqlText(data.Key.FLOT)}',
      '{QuoteSqlText(data.Key.FAUXPROPID)}',
      '{QuoteSqlText(data.Key.FID)}',
      '{QuoteSqlText(data.Key.FSTOCKID)}',
      '{QuoteSqlText(data.Key.FSTOCKLOCID)}',
      '{QuoteSqlText(data.Key.FUNITID)}',
      '{QuoteSqlText(data.Key.FBASEUNITID)}',
      {pickQty.ToString()},
      {pickQty.ToString()},
      {pickBaseQty.ToString()},
      '{QuoteSqlText(data.Key.FKEEPERTYPEID)}',
      '{QuoteSqlText(data.Key.FKEEPERID)}',
      '{QuoteSqlText(data.Key.FOWNERTYPEID)}',
      '{QuoteSqlText(data.Key.FOWNERID)}',
      '{QuoteSqlText(data.Key.FSECUNITID)}',
      {pickSecQty.ToString()},
      '{QuoteSqlText(data.Key.FSTOCKSTATUSID)}'
{(CheckDateTime.IsDate(data.Key.FKFDATE.ToStringEx()) ? ", '" + QuoteSqlText(data.Key.FKFDATE) + "'\r\n" : "")}{(CheckDateTime.IsDate(data.Key.FUSEFULDATE.ToStringEx()) ? ", '" + QuoteSqlText(data.Key.FUSEFULDATE) + "'\r\n" : "")}       );
";
                                exeSqlList.Add(strSQL);
                                // Lines are tagged with the material row id. The match uses only
                                // part of the grouping key, leaving out secondary unit, source
                                // form, source id, source entry and MO fields, so one line can
                                // match several groups and keeps the id of the last one.
                                dicvalue.Value.Where(o =>
                                o.FKEEPERTYPEID == data.Key.FKEEPERTYPEID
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
                                && o.FSRCDETAILID == data.Key.FSRCDETAILID).ForEach(o =>
                                {
                                    o.FBODYID = materialDetailId;
                                });
                            }


                            #region 更新进仓库单源单已入库数量
                            //按照源单
                            var billGroup = dicvalue.Value.Where(o => o.FSRCFORMID != "null" && !o.FSRCFORMID.IsNullOrEmpty()).GroupBy(o => new { o.FSRCFORMID, o.FSRCDETAILID, o.FSRCINFO.FMODETAILID });
                            // Source quantities are lowered per source form, source detail and MO
                            // detail, and form ids that are blank or the literal "null" are
                            // skipped.
                            foreach (var srcItem in billGroup)
                            {
                                decimal pickQty = srcItem.Sum(o => o.FQTY);
                                decimal pickBaseQty = srcItem.Sum(o => o.FBASEQTY);
                                // The PPBOM is found by MO detail id. Its entries' consumed
                                // quantities are lowered by the returned quantity times FNUMERATOR
                                // divided by FDENOMINATOR. Example: returning 10 with a ratio of
                                // 2/1 lowers consumption by 20.
                                string fppBomId = context.Database.SqlQueryString($@"SELECT FINTERID FROM T_PRD_PPBOM WHERE FMOENTRYID='{QuoteSqlText(srcItem.Key.FMODETAILID)}'");
                                // Only these three forms produce updates; any other form adds
                                // nothing.
                                switch (srcItem.Key.FSRCFORMID.ToUpper())
                                {
                                    case "PRD_MO":
                                        exeSqlList.Add($"UPDATE T_PRD_MOENTRY SET FSTOCKQTY=FSTOCKQTY-{pickQty},FSTOCKBASEQTY=FSTOCKBASEQTY-{pickBaseQty} WHERE FDETAILID='{QuoteSqlText(srcItem.Key.FMODETAILID)}';");
                                        exeSqlList.Add($"UPDATE T_PRD_PPBOMENTRY SET FCONSUMEDQTY = FCONSUMEDQTY - (({pickQty}/ FDENOMINATOR)*FNUMERATOR),FCONSUMEDBASEUNITQTY = FCONSUMEDBASEUNITQTY - (({pickBaseQty}/ FDENOMINATOR)*FNUMERATOR) WHERE FINTERID = '{QuoteSqlText(fppBomId)}';");
                                        break;
                                    case "PRD_MORPT":
                                        exeSqlList.Add($"UPDATE T_PRD_MORPTENTRY SET FSTOCKINSELQTY=FSTOCKINSELQTY-{pickQty},FBASESTOCKINSELQTY=FBASESTOCKINSELQTY-{pickBaseQty} WHERE FDETAILID='{QuoteSqlText(srcItem.Key.FSRCDETAILID)}';");
                                        exeSqlList.Add($"UPDATE T_PRD_PPBOMENTRY SET FCONSUMEDQTY = FCONSUMEDQTY - (({pickQty}/ FDENOMINATOR)*FNUMERATOR),FCONSUMEDBASEUNITQTY = FCONSUMEDBASEUNITQTY - (({pickBaseQty}/ FDENOMINATOR)*FNUMERATOR) WHERE FINTERID = '{QuoteSqlText(fppBomId)}';");
                                        break;
                                    case "SFC_OPTRPT":
                                        exeSqlList.Add($"UPDATE T_SFC_OPTRPTENTRY SET FSTOCKINQUAAUXQTY=FSTOCKINQUAAUXQTY-{pickQty},FBASESTOCKINQUAQTY=FBASESTOCKINQUAQTY-{pickBaseQty} WHERE FDETAILID='{QuoteSqlText(srcItem.Key.FSRCDETAILID)}';");
                                        exeSqlList.Add($"UPDATE T_PRD_PPBOMENTRY SET FCONSUMEDQTY = FCONSUMEDQTY - (({pickQty}/ FDENOMINATOR)*FNUMERATOR),FCONSUMEDBASEUNITQTY = FCONSUMEDBASEUNITQTY - (({pickBaseQty}/ FDENOMINATOR)*FNUMERATOR) WHERE FINTERID = '{QuoteSqlText(fppBomId)}';");
                                        break;
                                    default:
                                        break;
                                }
                            }
                            #endregion
                        }
                        #region 箱码服务表
                        // One T_PRD_RESTOCKENTRY1 row is written per entry line, numbered from 1
                        // within each bill.
                        entryID = 1;
                        dicvalue.Value.ForEach(o =>
                        {
                            strSQL = $@"INSERT INTO T_PRD_RESTOCKENTRY1(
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
{(CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? @"   ,FKFDATE
" : "")}{(CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? @"   ,FUSEFULDATE
" : "")}         )
VALUES(
      '{System.Guid.NewGuid().ToString()}',
      '{QuoteSqlText(o.FBODYID)}',
      '{sub.Key}',
      {(entryID++).ToString()},
      '{System.Guid.NewGuid().ToString()}',
      2,
      '{QuoteSqlText(o.FSRCID)}',
      '{QuoteSqlText(o.FSRCFORMID)}',
      '{QuoteSqlText(o.FSRCBILLNO)}',
      {o.FSRCENTRYID.ToString()},
      '{QuoteSqlText(o.FSRCDETAILID)}',
      '{QuoteSqlText(o.FSRCINFO.FMOID)}',
      '{QuoteSqlText(o.FSRCINFO.FMOBILLNO)}',
      '{QuoteSqlText(o.FSRCINFO.FMODETAILID)}',
      {o.FSRCINFO.FMOENTRYID.ToString()},
      '{QuoteSqlText(o.FMATERIALID)}',
      '{QuoteSqlText(o.FLOT)}',
      '{QuoteSqlText(o.FAUXPROPID)}',
      '{QuoteSqlText(o.FSTOCKID)}',
      '{QuoteSqlText(o.FSTOCKLOCID)}',
      '{QuoteSqlText(o.FUNITID)}',
      '{QuoteSqlText(o.FBASEUNITID)}',
      {o.FQTY.ToString()},
      {o.FBASEQTY.ToString()},
      {o.FISBOX.ToString()},
      '{QuoteSqlText(o.FBARCODE)}',
      {o.FBARTYPE.ToString()},
      '{QuoteSqlText(o.FKEEPERTYPEID)}',
      '{QuoteSqlText(o.FKEEPERID)}',
      '{QuoteSqlText(o.FOWNERTYPEID)}',
      '{QuoteSqlText(o.FOWNERID)}',
      '{QuoteSqlText(o.FSECUNITID)}',
      '{o.FSECUNITQTY.ToString()}',
      '{QuoteSqlText(o.FBOXBARCODE)}',
      '{QuoteSqlText(o.FSTOCKSTATUSID)}'
{(CheckDateTime.IsDate(o.FKFDATE.ToStringEx()) ? ", '" + QuoteSqlText(o.FKFDATE) + "'\r\n" : "")}{(CheckDateTime.IsDate(o.FUSEFULDATE.ToStringEx()) ? ", '" + QuoteSqlText(o.FUSEFULDATE) + "'\r\n" : "")}       );
";
                            exeSqlList.Add(strSQL);

                            // Each barcode is recorded once with its stock, location and status.
                            // For box contents the box code is recorded too, so the box is updated
                            // along with its units. The first occurrence wins.
                            if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                            {
                                updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                                {
                                    FSTOCKID = o.FSTOCKID,
                                    FSTOCKLOCID = o.FSTOCKLOCID,
                                    FISBOX = o.FISBOX == 1,
                                    FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                });
                            }
                            if (o.FISBOX == 1)
                            {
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
                        });
                        // The bill number is generated from the header after its date is set to
                        // today.
                        sub.Value.FDATE = DateTime.Today;
                        sub.Value.FBILLNO = CreateBilllNO(context, CheckBill.NewDataRow(sub.Value), request.TranType, "T_PRD_INSTOCK", "FBILLNO", null, null);
                        #endregion
                        #region 单据表
                        // The header uses the same GUID for UID and FINTERID and is written with
                        // status 40 and the current user as creator and checker. FSTOCKERID comes
                        // from the WHY entry of OperatorIdDic, or is empty when that entry is
                        // missing.
                        strSQL = $@"INSERT INTO T_PRD_RESTOCK(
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
      '{sub.Key}',
      '{sub.Key}',
      '{QuoteSqlText(sub.Value.FBILLTYPEID)}',
      '{QuoteSqlText(sub.Value.FBILLNO)}',
      '{sub.Value.FDATE.ToString()}',
      2,
      '{QuoteSqlText(sub.Value.FSRCFORMID)}',
      '{QuoteSqlText(sub.Value.FSRCBILLNO)}',
      '{QuoteSqlText(sub.Value.FDEPTID)}',
      40,
      GETDATE(),
      '{QuoteSqlText(LoginInfo.UserID)}',
      GETDATE(),
      '{QuoteSqlText(LoginInfo.UserID)}',
      '{QuoteSqlText(sub.Value.FCOMPANYID)}',
      '{QuoteSqlText(sub.Value.FCOMPANYID)}',
      '{QuoteSqlText(LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "")}'
       );
";
                        exeSqlList.Add(strSQL);
                        #endregion
                    }
                    #endregion
                    // Barcode status updates are placed after all bill statements in the list.
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(request.TranType, updateBarcodeList));
                    List<string> needNowSyn = new List<string>();
                    // Only bills whose configuration allows sync get a queue task. Those also
                    // marked for immediate sync are collected by header id.
                    dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(p =>
                    {
                        exeSqlList.Add(CheckBill.GetSynTask(request.TranType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP)
                        {
                            needNowSyn.Add(p.Key);
                        }
                    });
                    try
                    {
                        // All statements run in list order inside one transaction, so any failure
                        // rolls back everything, stock updates included.
                        await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                        foreach (string sql in exeSqlList)
                        {
                            context.Database.SqlQuery(sql);
                        }
                        await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }
                    // Sync runs only after commit. A sync failure still reports success, with the
                    // sync error appended, because the bills are already saved.
                    if (needNowSyn.Count > 0)
                    {
                        ToERPResult result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        if (result == null || !result.ExecuteResult)
                        {
                            jsonRet.Status = RetStatus.Success;
                            jsonRet.Data.Add("data", "WMS单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】生产退库成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }
                    jsonRet.Status = RetStatus.Success;
                    jsonRet.Data.Add("data", "单号【" + string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList()) + "】生产退库成功.");
                    return jsonRet;
                }
            }
            catch (Exception ex)
            {
                // This catch covers failures during validation, allocation and SQL building, all
                // of which happen before the transaction.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "生产退库异常," + ex.Message;
                return jsonRet;
            }
        }

        /// <summary>
        /// Doubles single quotes for embedding in SQL string literals. Null yields null, which
        /// interpolates as empty text.
        /// </summary>
        private static string QuoteSqlText(object value)
        {
            return value?.ToString()?.Replace("'", "''");
        }

    }
}
