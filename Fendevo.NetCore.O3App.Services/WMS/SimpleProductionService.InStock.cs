/*
 * Submits a simple production in-stock. Each scanned barcode is checked against its stored record,
 * box codes are expanded into their contents, the contents are totalled into stock rows, and one
 * bill is opened per department. The inventory SQL from APPWmsCommonFunc.CalculateInventory, the
 * T_SP_INSTOCK header inserts, and the entry and barcode-status statements built by
 * SaveSimpleProductionInstock all go into one list. That list runs through a single
 * ExecuteTransactionAsync call, so nothing is written unless every earlier step succeeded. Any
 * validation failure returns early with Status Failure and a message. Bills flagged for ERP sync
 * are pushed after the commit, and a failed push still reports success with a note in Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using Fendevo.NetCore.O3App.Repositories.WMS;
using BD_BARCODERS2 = Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model.BD_BARCODERS2;


namespace Fendevo.NetCore.O3App.Services.WMS
{
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        public async Task<RetMessage> SimpleInStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // The request's billTypeID only seeds this variable; GetBillType overwrites it for
            // every bill built below.
            var billTypeID = request.billTypeID;
            // Starts as a failure with an empty Data dictionary, so each early return below only
            // sets Message and the success paths can add to Data without a null check.
            RetMessage retInfo = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                #region 初始化类

                // A null or empty list is rejected before any database context is opened.
                if (request.barcodeList == null || request.barcodeList.Count <= 0)
                    return new RetMessage { Status = RetStatus.Failure, Message = "提交信息为空" };

                // One transaction type drives the bill-flow lookup, the stock-status rule check,
                // the header FTRANTYPE and the barcode status update.
                var billType = "SP_INSTOCK";
                var barcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();
                var scanBoxList = new List<BarCodeMsg<BD_BARCODERS2>>();
                // Disposed in the finally block, so every return inside the inner try, including
                // validation failures, releases it.
                var APPContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);



                #endregion
                try
                {
                    // Without bill-flow rows for this organisation and transaction type there is
                    // no bill type or ERP setting, so the submit stops; later only the first row's
                    // FCANSYNERP and FCHECKERPSTOCK are read.
                    var selBillList = await _selBillRepository.QuerySelBill(request.orgID, billType);
                    if (selBillList == null || selBillList.Count <= 0)
                        return new RetMessage { Status = RetStatus.Failure, Message = "简单生产入库对应的出入库流程信息未找到" };


                    // This first pass only validates and collects nothing, so a single bad barcode
                    // rejects the whole submission before anything is built.
                    foreach (var item in request.barcodeList)
                    {

                        // Exactly one stored record must exist for the code; zero or several both
                        // stop the submit.
                        var simpInfo = await _simpleProductionRepository.GetBarcodeCheckInfoAsync(APPContext, item.FBARCODE);
                        if (simpInfo.Count == 0)
                        {
                            retInfo.Message = $"条码【{item.FBARCODE}】信息未找到!";
                            return retInfo;
                        }
                        else if (simpInfo.Count > 1)
                        {
                            retInfo.Message = $"条码【{item.FBARCODE}】信息存在多条记录!";
                            return retInfo;
                        }
                        var barcode = simpInfo.FirstOrDefault();
                        if (barcode.FDELETED.ToBoolean())
                        {
                            retInfo.Message = $"条码【{item.FBARCODE}】已禁用!";
                            return retInfo;
                        }
                        // The quantity, in-box and stock-status checks apply only to codes whose
                        // stored type ranks below BarcodeType.Box; box codes are checked just for
                        // existence, uniqueness and the deleted flag.
                        if (barcode.FBARTYPE.ToInt() < (int)BarcodeType.Box)
                        {
                            // The submitted quantity must equal the stored one; for example,
                            // stored 10 and submitted 8 rejects the code.
                            if (barcode.FQTY != item.FQTY)
                            {
                                retInfo.Message = $"条码【{item.FBARCODE}】数量已改变!";
                                return retInfo;
                            }

                            if (barcode.FINBOX.ToBoolean())
                            {
                                retInfo.Message = $"条码【{item.FBARCODE}】不符规则，原因:已入箱!";
                                return retInfo;
                            }

                            // An empty result means the stored stock status allows this
                            // transaction type; any other text is the rejection message returned
                            // to the caller.
                            var message = CheckBill.CheckBarCodeStatus(billType, barcode.FSTOCKSTATUS.ToInt(), item.FBARCODE, "");
                            if (!string.IsNullOrEmpty(message))
                            {
                                retInfo.Message = message;
                                return retInfo;
                            }
                        }
                    }
                    // This second pass flattens the request. barcodeList keeps the top-level
                    // codes, while scanBoxList holds what is actually stocked: a loose code
                    // itself, or the contents of a box.
                    foreach (var barCodeMsg in request.barcodeList)
                    {
                        barcodeList.Add(barCodeMsg);
                        if (barCodeMsg.FSRCINFO == null)
                        {
                            barCodeMsg.FSRCINFO = new BD_BARCODERS2();
                        }

                        // A box must carry its contents; an empty or null FBOXINFO stops the
                        // submit.
                        if (barCodeMsg.FISBOX == 1)
                        {
                            if (barCodeMsg.FBOXINFO == null || barCodeMsg.FBOXINFO.Count == 0)
                            {
                                retInfo.Status = RetStatus.Failure;
                                retInfo.Message = $"箱码【{barCodeMsg.FBARCODE}】内条码信息不存在！";
                                return retInfo;
                            }
                            // Each content code takes its box's FID, supplier, department,
                            // customer, stock, location and stock status, so it is booked where
                            // the box is and falls into the box's department bill.
                            barCodeMsg.FBOXINFO.ForEach(x =>
                            {
                                if (x.FSRCINFO == null)
                                {
                                    x.FSRCINFO = new BD_BARCODERS2();
                                }

                                x.FISBOX = 1;
                                x.FID = barCodeMsg.FID;
                                x.FSUPPLYID = barCodeMsg.FSUPPLYID;
                                x.FDEPTID = barCodeMsg.FDEPTID;
                                x.FCUSTID = barCodeMsg.FCUSTID;
                                x.FSTOCKID = barCodeMsg.FSTOCKID;
                                x.FSTOCKLOCID = barCodeMsg.FSTOCKLOCID;
                                x.FSTOCKSTATUSID = barCodeMsg.FSTOCKSTATUSID;
                            });
                            scanBoxList.AddRange(barCodeMsg.FBOXINFO);
                        }
                        else
                        {
                            scanBoxList.Add(barCodeMsg);
                        }
                    }
                    Dictionary<string, HEAD> allBills = new Dictionary<string, HEAD>();
                    var dicEntry1 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    var dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
            
                    // Totals scanBoxList over every stock-defining field, summing FQTY, FBASEQTY
                    // and FSECUNITQTY. For example, two codes of the same material, lot and
                    // location with 5 and 3 give one row of 8, while a different lot gives its own
                    // row.
                    var newStockList = scanBoxList.GroupBy(o => new
                    {
                        o.FUSEFULDATE,
                        o.FSTOCKSTATUSID,
                        o.FKEEPERTYPEID,
                        o.FKEEPERID,
                        o.FOWNERTYPEID,
                        o.FOWNERID,
                        o.FID,
                        o.FDEPTID,
                        o.FMATERIALID,
                        o.FITEMNUMBER,
                        o.FKFDATE,
                        o.FSTOCKID,
                        o.FSTOCKLOCID,
                        o.FUNITID,
                        o.FBASEUNITID,
                        o.FSECUNITID,
                        o.FLOT,
                        o.FAUXPROPID
                    }).Select(p => new BarCodeMsg<BD_BARCODERS2>
                    {
                        FUSEFULDATE = p.Key.FUSEFULDATE,
                        FSTOCKSTATUSID = p.Key.FSTOCKSTATUSID,
                        FKEEPERTYPEID = p.Key.FKEEPERTYPEID,
                        FKEEPERID = p.Key.FKEEPERID,
                        FOWNERTYPEID = p.Key.FOWNERTYPEID,
                        FOWNERID = p.Key.FOWNERID,
                        FID = p.Key.FID,
                        FDEPTID = p.Key.FDEPTID,
                        FSRCINFO = new BD_BARCODERS2(),
                        FMATERIALID = p.Key.FMATERIALID,
                        FITEMNUMBER = p.Key.FITEMNUMBER,
                        FKFDATE = p.Key.FKFDATE,
                        FSTOCKID = p.Key.FSTOCKID,
                        FSTOCKLOCID = p.Key.FSTOCKLOCID,
                        FUNITID = p.Key.FUNITID,
                        FBASEUNITID = p.Key.FBASEUNITID,
                        FSECUNITID = p.Key.FSECUNITID,
                        FLOT = p.Key.FLOT,
                        FAUXPROPID = p.Key.FAUXPROPID,
                        FQTY = p.Sum(z => z.FQTY),
                        FBASEQTY = p.Sum(z => z.FBASEQTY),
                        FSECUNITQTY = p.Sum(z => z.FSECUNITQTY)
                    }).ToList();
                    // One bill per department of the top-level codes; box contents carry their
                    // box's FDEPTID, so they follow the box into its bill.
                    var groupBills = request.barcodeList.GroupBy(o => new { o.FDEPTID }).ToList();
                    foreach (var sub in groupBills)
                    {
                        // Resolves the bill type from the bill-flow rows into billTypeID; a
                        // non-empty return is an error message and ends the submit.
                        retInfo.Message = _simpleProductionRepository.GetBillType(string.Empty, string.Empty, selBillList, out billTypeID);
                        if (!string.IsNullOrEmpty(retInfo.Message))
                        {
                            return retInfo;
                        }

                        // A fresh GUID keys all three dictionaries and becomes both UID and
                        // FINTERID of the header, tying header, totals and detail rows together.
                        var newWMSNoStr = Guid.NewGuid().ToString();
                        allBills.Add(newWMSNoStr, new HEAD
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = newWMSNoStr,
                            FDEPTID = sub.Key.FDEPTID,
                            FTRANTYPE = billType,
                            FISSYNTOERP = selBillList.FirstOrDefault().FCANSYNERP,
                            FISNOWSYNERP = selBillList.FirstOrDefault().FCHECKERPSTOCK,
                            FCOMPANYID = request.orgID
                        });
                        // dicEntry1 gets this department's totals and dicEntry2 its individual
                        // stocked codes; SaveSimpleProductionInstock turns these into entry rows
                        // and detail rows.
                        dicEntry1.Add(newWMSNoStr, newStockList.Where(o => o.FDEPTID == sub.Key.FDEPTID).ToList());
                        dicEntry2.Add(newWMSNoStr, scanBoxList.Where(o => o.FDEPTID == sub.Key.FDEPTID).ToList());
                    }
                    int entryID = 1;
                    var exeSqlList = new List<string>();
                    var updateBarcodeList = new Dictionary<string, TBarStatus>();
                    // Appends the inventory statements for the totals to exeSqlList through ref,
                    // so they run first in the transaction; the flag is true here, while the pick
                    // path passes false. A non-blank return is an error and stops the submit
                    // before any header is built.
                    var createStockMessage = APPWmsCommonFunc.CalculateInventory(APPContext, request.orgID, newStockList, true, ref exeSqlList);
                    if (createStockMessage.IsNullOrWhiteSpace() == false)
                    {
                        retInfo.Message = createStockMessage;
                        return retInfo;
                    }
                    string strSQL = "";

                    foreach (var sub in allBills)
                    {
                        entryID = 1;
                        if (dicEntry1.Any(o => o.Key == sub.Key))
                        {
                            var value = dicEntry1.First(o => o.Key == sub.Key);
                            if (value.Value != null)
                            {
                                value.Value.ForEach(x =>
                                {
                                });
                            }
                        }

                        entryID = 1;
                        if (dicEntry2.Any(o => o.Key == sub.Key))
                        {
                            var value = dicEntry2.First(o => o.Key == sub.Key);
                            if (value.Value != null)
                            {
                                value.Value.ForEach(x =>
                                {

                                });
                            }
                        }

                        // The request FDate is used when given, otherwise the current time. It is
                        // set before CreateBillNo because the bill number is generated from the
                        // header row.
                        sub.Value.FDATE = request.FDate.IsNullOrEmpty() ? DateTime.Now : Convert.ToDateTime(request.FDate);
                        sub.Value.FBILLNO = _simpleProductionRepository.CreateBillNo(APPContext, CheckBill.NewDataRow(sub.Value), 3);
                        // Single quotes are doubled in these text values so a value like a'b stays
                        // inside its SQL literal; a null value concatenates as an empty string.
                        var billTypeId = Convert.ToString(sub.Value.FBILLTYPEID)?.Replace("'", "''");
                        var deptId = sub.Value.FDEPTID?.Replace("'", "''");
                        var companyId = sub.Value.FCOMPANYID?.Replace("'", "''");
                        var note = request.Note?.Replace("'", "''");
                        // The header insert uses the GUID key for both UID and FINTERID and
                        // GETDATE() for the creation and check dates; FSTOCKERID is an empty
                        // string when OperatorIdDic has no WHY entry.
                        strSQL = "INSERT INTO T_SP_INSTOCK(\r\n         UID\r\n        ,FINTERID\r\n        ,FBILLTYPEID\r\n        ,FBILLNO\r\n        ,FDATE\r\n        ,FTYPEID\r\n        ,FWORKSHOPID\r\n        ,FSTATUS\r\n        ,C_YMD\r\n        ,C_USER\r\n        ,FCHECKDATE\r\n        ,FCHECKERID\r\n        ,FCOMPANYID\r\n        ,FPRDORGID\r\n        ,FSTOCKORGID\r\n        ,FOWNERTYPEID\r\n        ,FOWNERID\r\n        ,FNOTE\r\n        ,FSTOCKERID\r\n         )\r\nVALUES(\r\n      '" + sub.Key + "',\r\n      '" + sub.Key + "',\r\n      '" +
                                 billTypeId + "',\r\n      '" + sub.Value.FBILLNO + "',\r\n      '" +
                                 sub.Value.FDATE + "',\r\n      2,\r\n      '" + deptId + "',\r\n      40,\r\n      GETDATE(),\r\n      '" +
                                 LoginInfo.UserID + "',\r\n      GETDATE(),\r\n      '" + LoginInfo.UserID + "',\r\n      '" + companyId + "',\r\n      '" +
                                 companyId + "',\r\n      '" + companyId + "',\r\n      'ORG_Organizations',\r\n      '" + companyId + "',\r\n      '" + note + "',\r\n      '" +
                                 (LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "") + "'\r\n       );\r\n";
                        exeSqlList.Add(strSQL);

                    }

                    // Returns null on failure with the reason in entryMessage; otherwise its
                    // entry, detail and status statements are queued after the header inserts.
                    var entrySqlList = SaveSimpleProductionInstock(allBills, dicEntry1, dicEntry2, out string entryMessage);
                    if (entrySqlList == null)
                    {
                        retInfo.Message = entryMessage;
                        return retInfo;
                    }
                    exeSqlList.AddRange(entrySqlList);
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(billType, updateBarcodeList));
                    // Collects the bill numbers of bills whose flow allows ERP sync; they are sent
                    // only after the transaction succeeds.
                    var needNowSyn = new List<string>();

                    ////更新数据库
                    allBills.Where(o => o.Value.FISSYNTOERP).ForEach(sub =>
                    {
                        needNowSyn.Add(sub.Value.FBILLNO);
                    });
                    // Runs every queued statement in one transaction; a result of 0 is treated as
                    // a failed save even though no exception was thrown.
                    var transactionState = await _simpleProductionRepository.ExecuteTransactionAsync(APPContext, exeSqlList);
                    if (transactionState == 0)
                    {
                        retInfo.Status = RetStatus.Failure;
                        retInfo.Message = "简单生产退料异常：事务执行成功但是没有行被影响！";
                        return retInfo;
                    }
                    else
                    {
                        // The WMS bills are already committed at this point, so an ERP push that
                        // fails or returns null still reports Success, with the bill numbers and
                        // the ERP message in Data["data"].
                        if (needNowSyn.Count > 0)
                        {
                            var erpRet = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                            if (erpRet == null || erpRet.ExecuteResult == false)
                            {
                                retInfo.Status = RetStatus.Success;
                                retInfo.Data.Add("data", $"WMS单号【{string.Join(";", allBills.Select(o => o.Value.FBILLNO).ToList())}】简单生产入库成功,同步ERP失败：{erpRet?.Message}");
                                return retInfo;
                            }
                        }

                        retInfo.Status = RetStatus.Success;
                        retInfo.Data.Add("data", "简单生产入库成功.");
                        return retInfo;
                    }
                }
                finally
                {
                    if (APPContext != null)
                        await APPContext.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the database or the ERP call, becomes a
                // Failure carrying its message; the finally block has already disposed the
                // context.
                retInfo.Status = RetStatus.Failure;
                retInfo.Message = $"简单生产入库异常：{ex.Message}";
                return retInfo;
            }
        }
    }
}
