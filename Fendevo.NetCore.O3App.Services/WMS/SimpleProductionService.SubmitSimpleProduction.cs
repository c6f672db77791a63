/*
 * Records a simple production inbound submission: it checks each submitted barcode against its
 * stored record, expands box barcodes into the barcodes they contain, sums the expanded lines by
 * stock key, and creates one new document per department. Every write is collected as SQL text in
 * exeSqlList: inventory changes first, then each document's summed entry rows, per-barcode rows
 * and header, and barcode status updates last. The list runs in one ExecuteTransactionAsync call,
 * so a failure found before that call writes nothing. Documents flagged for ERP sync are then
 * submitted, and a failed sync still reports success.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Repositories.WMS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// SimpleProductionService
    /// </summary>
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        /// <summary>
        /// 简单生产入库
        /// </summary>
        /// <param name="request">参数模型</param>
        /// <returns>执行结果信息</returns>
        public async Task<RetMessage> SubmitSimpleProduction(StockRequestParam request)
        {
            // billTypeID starts as the request's value and is passed by ref to GetBillType once
            // per department, so each header gets whatever value that call leaves.
            string billTypeID = request.billTypeID;
            // retMessage starts as Error, so failure paths only set Message. Success paths switch
            // Status and add a "data" entry, which is why Data is created here. The early returns
            // at the top build their own reply without Data.
            RetMessage retMessage = new RetMessage() { Status = (int)APIResultStatus.Error, Message = string.Empty, Data = new Dictionary<string, object>() };

            try
            {
                var _FHEAD = request.barcodeList;
                // A null or empty list returns before any database context is opened.
                if ((_FHEAD == null) || (_FHEAD.Count <= 0))
                {
                    return new RetMessage() { Status = (int)APIResultStatus.Error, Message = "提交信息为空" };
                }

                // This fixed tran type is used for the flow lookup, the barcode status check, and
                // the barcode status update statements.
                string billType = "SP_INSTOCK";

                List<BarCodeMsg<BD_BARCODERS2>> barCodeList = new List<BarCodeMsg<BD_BARCODERS2>>();
                List<BarCodeMsg<BD_BARCODERS2>> barCodeListTransit = new List<BarCodeMsg<BD_BARCODERS2>>();

                // Every read, the bill number call and the final transaction share this context.
                // The using block disposes it on every return path.
                using (APPServerContext _APPServerContext = new APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID))
                {
                    // The flow entries for this organisation and tran type. Only the first entry's
                    // sync flags are copied into every new header later.
                    var _billInfo = await base._selBillRepository.QuerySelBill(request.orgID, billType);
                    if ((_billInfo == null) || !(_billInfo.Count > 0))
                    {
                        return new RetMessage() { Status = (int)APIResultStatus.Error, Message = "简单生产入库对应的出入库流程信息未找到" };
                    }

                    // The validation pass runs over the barcodes as submitted, so a box is checked
                    // by its own code and not by its contents. The first failure returns, before
                    // any statement is built.
                    foreach (var item in request.barcodeList)
                    {
                        // The lookup must return exactly one record. Zero records and more than
                        // one record each reject the submission.
                        var sourceBarcodelist = await _simpleProductionRepository.GetBarcodeCheckInfoAsync(_APPServerContext, item.FBARCODE);

                        if (sourceBarcodelist.Count == 0)
                        {
                            retMessage.Message = $"条码【{item.FBARCODE}】信息未找到!"; ;
                            return retMessage;
                        }
                        else if (sourceBarcodelist.Count > 1)
                        {
                            retMessage.Message = $"条码【{item.FBARCODE}】信息存在多条记录!"; ;
                            return retMessage;
                        }
                        else
                        {
                            var sourceBarcode = sourceBarcodelist.FirstOrDefault();

                            // A disabled record is rejected whatever its type.
                            if (sourceBarcode.FDELETED.ToBoolean())
                            {
                                retMessage.Message = $"条码【{item.FBARCODE}】已禁用!"; ;
                                return retMessage;
                            }

                            // Only records with FBARTYPE below 3 get the quantity, in-box and
                            // stock status checks. Other types pass once they are not disabled.
                            if (sourceBarcode.FBARTYPE.ToInt() < 3)
                            {
                                // The submitted quantity must equal the stored one exactly. For
                                // example, stored 10 and submitted 9 rejects the barcode.
                                if (sourceBarcode.FQTY != item.FQTY)
                                {
                                    retMessage.Message = $"条码【{item.FBARCODE}】数量已改变!";
                                    return retMessage;
                                }

                                if (sourceBarcode.FINBOX.ToBoolean())
                                {
                                    retMessage.Message = $"条码【{item.FBARCODE}】不符规则，原因:已入箱!"; ;
                                    return retMessage;
                                }

                                // CheckBarCodeStatus returns a message to reject the barcode, or
                                // an empty string to let it pass.
                                var checkStr = CheckBill.CheckBarCodeStatus(billType, sourceBarcode.FSTOCKSTATUS.ToInt(), item.FBARCODE, "");

                                if (!string.IsNullOrEmpty(checkStr))
                                {
                                    retMessage.Message = checkStr;
                                    return retMessage;
                                }

                                checkStr = null;
                            }
                        }
                    }

                    string error = string.Empty;
                    Dictionary<string, HEAD> newBillList = new Dictionary<string, HEAD>();
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> newBarCodeList = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();

                    // This pass fills barCodeList with the lines as submitted and
                    // barCodeListTransit with the lines expanded. A box flagged with FISBOX 1 is
                    // replaced in barCodeListTransit by its FBOXINFO entries, so a box holding 3
                    // barcodes adds 3 lines there and none for the box itself.
                    foreach (var item in request.barcodeList)
                    {
                        barCodeList.Add(item);  //原始的单据列表

                        // FSRCINFO must be non-null here, because a box hands this object to its
                        // contents.
                        item.FSRCINFO ??= new BD_BARCODERS2();
                        if (item.FISBOX == 1)
                        {
                            // A box with a null or empty FBOXINFO rejects the whole submission.
                            if (item.FBOXINFO == null || item.FBOXINFO.Count == 0)
                            {
                                retMessage.Status = (int)APIResultStatus.Error;
                                retMessage.Message = $"箱码【{item.FBARCODE}】内条码信息不存在！";
                                return retMessage;
                            }

                            // Each contained barcode gets the box's own FSRCINFO object, not a
                            // copy of it.
                            item.FBOXINFO.ForEach(o => o.FSRCINFO = item.FSRCINFO);
                            barCodeListTransit.AddRange(item.FBOXINFO);
                        }
                        else
                        {
                            barCodeListTransit.Add(item);
                        }
                    }

                    //合并数据
                    var barCodeListEntry2 = barCodeListTransit.GroupBy(o => new
                    {
                        FUSEFULDATE = o.FUSEFULDATE,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                        FKEEPERTYPEID = o.FKEEPERTYPEID,
                        FKEEPERID = o.FKEEPERID,
                        FOWNERTYPEID = o.FOWNERTYPEID,
                        FOWNERID = o.FOWNERID,
                        FID = o.FID,
                        FDEPTID = o.FDEPTID,
                        FMATERIALID = o.FMATERIALID,
                        FITEMNUMBER = o.FITEMNUMBER,
                        FKFDATE = o.FKFDATE,
                        FSTOCKID = o.FSTOCKID,
                        FSTOCKLOCID = o.FSTOCKLOCID,
                        FUNITID = o.FUNITID,
                        FBASEUNITID = o.FBASEUNITID,
                        FSECUNITID = o.FSECUNITID,
                        FLOT = o.FLOT,
                        FAUXPROPID = o.FAUXPROPID
                    }).Select(o =>
                        new BarCodeMsg<BD_BARCODERS2>
                        {
                            FUSEFULDATE = o.Key.FUSEFULDATE,
                            FSTOCKSTATUSID = o.Key.FSTOCKSTATUSID,
                            FKEEPERTYPEID = o.Key.FKEEPERTYPEID,
                            FKEEPERID = o.Key.FKEEPERID,
                            FOWNERTYPEID = o.Key.FOWNERTYPEID,
                            FOWNERID = o.Key.FOWNERID,
                            FID = o.Key.FID,
                            FDEPTID = o.Key.FDEPTID,
                            FSRCINFO = new BD_BARCODERS2(),
                            FMATERIALID = o.Key.FMATERIALID,
                            FITEMNUMBER = o.Key.FITEMNUMBER,
                            FKFDATE = o.Key.FKFDATE,
                            FSTOCKID = o.Key.FSTOCKID,
                            FSTOCKLOCID = o.Key.FSTOCKLOCID,
                            FUNITID = o.Key.FUNITID,
                            FBASEUNITID = o.Key.FBASEUNITID,
                            FSECUNITID = o.Key.FSECUNITID,
                            FLOT = o.Key.FLOT,
                            FAUXPROPID = o.Key.FAUXPROPID,
                            FQTY = o.Sum(z => z.FQTY),
                            FBASEQTY = o.Sum(z => z.FBASEQTY),
                            FSECUNITQTY = o.Sum(z => z.FSECUNITQTY)
                        }).ToList();

                    // barCodeListEntry2 holds one line per distinct combination of the grouping
                    // fields, with FQTY, FBASEQTY and FSECUNITQTY summed. For example, two
                    // contained barcodes with the same material, lot, location and department and
                    // FQTY 4 and 6 become one line with FQTY 10. Departments are taken from the
                    // submitted lines, and each department becomes one document.
                    var barCodeListDpt = request.barcodeList.GroupBy(o => new { o.FDEPTID }).ToList();
                    foreach (var sub in barCodeListDpt)
                    {
                        // A non-empty result from GetBillType is an error message. It stops the
                        // submission before any statement is built.
                        retMessage.Message = this._simpleProductionRepository.GetBillType(string.Empty, string.Empty, _billInfo, ref billTypeID);
                        if (!string.IsNullOrEmpty(retMessage.Message))
                        {
                            return retMessage;
                        }

                        // The GUID is the document's FINTERID, the header UID, and the key shared
                        // by newBillList, newBarCodeList and dicEntry2.
                        string newBillID = System.Guid.NewGuid().ToString();
                        // FISSYNTOERP comes from the first flow entry's FCANSYNERP and later
                        // decides whether the document is sent to ERP.
                        newBillList.Add(newBillID, new HEAD() { FBILLTYPEID = billTypeID, FINTERID = newBillID, FDEPTID = sub.Key.FDEPTID, FTRANTYPE = billType, FISSYNTOERP = _billInfo.FirstOrDefault().FCANSYNERP, FISNOWSYNERP = _billInfo.FirstOrDefault().FCHECKERPSTOCK, FCOMPANYID = request.orgID });
                        // newBarCodeList gets the summed lines for the entry table. dicEntry2 gets
                        // the expanded per-barcode lines for the second entry table. Both are
                        // filtered by the department's FDEPTID.
                        newBarCodeList.Add(newBillID, barCodeListEntry2.Where(o => o.FDEPTID == sub.Key.FDEPTID).ToList());
                        dicEntry2.Add(newBillID, barCodeListTransit.Where(o => o.FDEPTID == sub.Key.FDEPTID).ToList());
                    }

                    #region 执行

                    // entryID numbers the rows within one document and one table, and is reset to
                    // 1 before each table.
                    int entryID = 1;
                    // Statements are only collected here. Nothing touches the database until
                    // ExecuteTransactionAsync.
                    List<string> exeSqlList = new List<string>();
                    // Keyed by barcode, so each barcode gets one status update even if it appears
                    // more than once.
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();

                    // Inventory is calculated once for the summed lines of all departments
                    // together, and its statements are appended through ref ahead of every insert.
                    // A non-empty error stops the submission before the transaction.
                    error = APPWmsCommonFunc.CalculateInventory<BD_BARCODERS2>(_APPServerContext, request.orgID, barCodeListEntry2, true, ref exeSqlList);

                    if (!error.IsNullOrWhiteSpace())
                    {
                        retMessage.Message = error;
                        return retMessage;
                    }

                    string strSQL = "";

                    // For each document the order is: summed entry rows, per-barcode rows, then
                    // the bill date and number, then the header. The header needs the number that
                    // is created after the rows.
                    foreach (var sub in newBillList)
                    {
                        #region 插入数据
                        entryID = 1;
                        // Looks up this document's summed lines by its GUID key.
                        if (newBarCodeList.Any(o => o.Key == sub.Key))
                        {
                            var val = newBarCodeList.First(o => o.Key == sub.Key);
                            if (val.Value != null)
                            {
                                // The lambda captures entryID and strSQL, so the counter advances
                                // across items. The first line is row 1 and the second is row 2.
                                val.Value.ForEach(o =>
                                {
                                    var _FENTRY = new T_SP_INSTOCK_ENTRY() { };

                                    _FENTRY.UID = APPWmsCommonFunc.UID();
                                    _FENTRY.FENTRYID = entryID;
                                    _FENTRY.FINTERID = sub.Key;
                                    // The source bill type is stored with the prefix "SRC_".
                                    _FENTRY.FSRCBILLTYPEID = $"SRC_{o.FBILLTYPEID}";
                                    // The source bill number and entry come from the grouped
                                    // line's FSRCINFO, which grouping set to a new empty object.
                                    _FENTRY.FSRCINTERID = o.FSRCINFO.FBILLNO;
                                    _FENTRY.FSRCENTRYID = o.FSRCINFO.FENTRYID.ToString();
                                    _FENTRY.FMATERIALID = o.FMATERIALID;
                                    _FENTRY.FSRCMATERIALTYPE = $"{o.FBARTYPE}";
                                    _FENTRY.FITEMNUMBER = o.FITEMNUMBER;
                                    _FENTRY.FUNITID = o.FUNITID;
                                    _FENTRY.FSTOCKTYPE = "STOCK";
                                    _FENTRY.FSTOCKID = o.FSTOCKID;
                                    _FENTRY.FSTOCKLOCTYPE = "SL";
                                    _FENTRY.FSTOCKLOCID = o.FSTOCKLOCID;
                                    _FENTRY.FSTOCKSTATUSTYPE = "SK_STATUS";
                                    _FENTRY.FSTOCKSTATUSID = o.FSTOCKSTATUSID.ToString();
                                    _FENTRY.FAUXPROPID = o.FAUXPROPID;
                                    _FENTRY.FKEEPERTYPE = "ORG_Organizations";
                                    _FENTRY.FKEEPERID = o.FKEEPERID;
                                    _FENTRY.FOWNERTYPE = "ORG_Organizations";
                                    _FENTRY.FOWNERID = o.FOWNERID;
                                    _FENTRY.FLOT = o.FLOT;
                                    _FENTRY.FISBORD = false;
                                    _FENTRY.FPRDBILLNO = null;
                                    _FENTRY.FPRDBILLTYPE = null;
                                    _FENTRY.FPRDENTRYID = 0;
                                    _FENTRY.FPRCTBILLTYPE = null;
                                    _FENTRY.FPRCTBILLNO = null;
                                    _FENTRY.FPRCTBILLENTRYID = 0;
                                    _FENTRY.FPRDPROCESSNO = 0;
                                    // The make date and the sale bill date both take the line's
                                    // FKFDATE.
                                    _FENTRY.FMAKEDATE = _FENTRY.FSALEBILLDATE = o.FKFDATE;
                                    _FENTRY.FUSEFULDATE = o.FUSEFULDATE;

                                    _FENTRY.FQTY = o.FQTY;
                                    _FENTRY.FBASEQTY = o.FBASEQTY;
                                    _FENTRY.FSECUNITQTY = o.FSECUNITQTY;

                                    _FENTRY.FBASEUNITID = o.FBASEUNITID;
                                    _FENTRY.FSECUNITID = o.FSECUNITID;
                                    // The work line is filled from the department id.
                                    _FENTRY.FWORKLINEID = o.FDEPTID;
                                    _FENTRY.FBARCODE = o.FBARCODE;
                                    _FENTRY.FNOTE = "";

                                    // String values pass through EscapeSql and sit inside quotes.
                                    // The fixed type codes are written as they are, and the
                                    // quantities are written unquoted as numbers.
                                    strSQL = $@"INSERT INTO T_SP_INSTOCK_ENTRY(
         UID
        ,FENTRYID
        ,FINTERID
        ,FSRCBILLTYPEID
        ,FSRCINTERID
        ,FSRCENTRYID
        ,FMATERIALID
        ,FSRCMATERIALTYPE
        ,FITEMNUMBER
        ,FQTY
        ,FBASEQTY
        ,FSECUNITQTY
        ,FUNITID
        ,FSTOCKTYPE
        ,FSTOCKID
        ,FSTOCKLOCTYPE
        ,FSTOCKLOCID
        ,FSTOCKSTATUSTYPE
        ,FSTOCKSTATUSID
        ,FAUXPROPID
        ,FKEEPERTYPE
        ,FKEEPERID
        ,FOWNERTYPE
        ,FOWNERID
        ,FLOT
        ,FMAKEDATE
        ,FSALEBILLDATE
        ,FUSEFULDATE
        ,FBASEUNITID
        ,FSECUNITID
        ,FWORKLINEID
        ,FBARCODE
        ,FNOTE
         )
VALUES(
      '{EscapeSql(_FENTRY.UID)}',
      {_FENTRY.FENTRYID},
      '{EscapeSql(_FENTRY.FINTERID)}',
      '{EscapeSql(_FENTRY.FSRCBILLTYPEID)}',
      '{EscapeSql(_FENTRY.FSRCINTERID)}',
      '{EscapeSql(_FENTRY.FSRCENTRYID)}',
      '{EscapeSql(_FENTRY.FMATERIALID)}',
      '{EscapeSql(_FENTRY.FSRCMATERIALTYPE)}',
      '{EscapeSql(_FENTRY.FITEMNUMBER)}',
      {_FENTRY.FQTY},
      {_FENTRY.FBASEQTY},
      {_FENTRY.FSECUNITQTY},
      '{EscapeSql(_FENTRY.FUNITID)}',
      '{_FENTRY.FSTOCKTYPE}',
      '{EscapeSql(_FENTRY.FSTOCKID)}',
      '{_FENTRY.FSTOCKLOCTYPE}',
      '{EscapeSql(_FENTRY.FSTOCKLOCID)}',
      '{_FENTRY.FSTOCKSTATUSTYPE}',
      '{EscapeSql(_FENTRY.FSTOCKSTATUSID)}',
      '{EscapeSql(_FENTRY.FAUXPROPID)}',
      '{_FENTRY.FKEEPERTYPE}',
      '{EscapeSql(_FENTRY.FKEEPERID)}',
      '{_FENTRY.FOWNERTYPE}',
      '{EscapeSql(_FENTRY.FOWNERID)}',
      '{EscapeSql(_FENTRY.FLOT)}',
      '{EscapeSql(o.FMAKEDATE)}',
      '{EscapeSql(_FENTRY.FSALEBILLDATE)}',
      '{EscapeSql(_FENTRY.FUSEFULDATE)}',
      '{EscapeSql(_FENTRY.FBASEUNITID)}',
      '{EscapeSql(_FENTRY.FSECUNITID)}',
      '{EscapeSql(_FENTRY.FWORKLINEID)}',
      '{EscapeSql(_FENTRY.FBARCODE)}',
      '{EscapeSql(_FENTRY.FNOTE)}'
       );
";
                                    // The statement is queued, and the row counter moves on for
                                    // the next line.
                                    exeSqlList.Add(strSQL);
                                    entryID += 1;
                                });
                            }
                        }
                        #endregion

                        #region 插入数据2

                        // The second entry table gets one row per expanded barcode. A box
                        // therefore appears as its contents, numbered from 1 again.
                        entryID = 1;
                        if (dicEntry2.Any(o => o.Key == sub.Key))
                        {
                            var val = dicEntry2.First(o => o.Key == sub.Key);
                            if (val.Value != null)
                            {
                                val.Value.ForEach(o =>
                                {
                                    var _FENTRY2 = new T_SP_INSTOCK_ENTRY2() { };

                                    _FENTRY2.UID = APPWmsCommonFunc.UID();
                                    _FENTRY2.FENTRYID = entryID;
                                    _FENTRY2.FINTERID = sub.Key;

                                    _FENTRY2.FBARCODE = o.FBARCODE;
                                    _FENTRY2.FOPERID = o.FDEPTID;
                                    _FENTRY2.FBARTYPE = o.FBARTYPE;
                                    _FENTRY2.FQTY = o.FQTY;
                                    _FENTRY2.FISFREEZE = o.FISFREEZE;
                                    _FENTRY2.FREALQTY = 0;
                                    _FENTRY2.FCARRYTRANSFER = -1;
                                    _FENTRY2.FISINITOWE = -1;
                                    _FENTRY2.FISSYNTOERP = -1;
                                    // C_YMD is local time. It is written into the statement as
                                    // text using the default date format.
                                    _FENTRY2.C_YMD = DateTime.Now;

                                    strSQL = $@"INSERT INTO [T_SP_INSTOCK_ENTRY2](
         UID
        ,FENTRYID
        ,FINTERID
        ,FBARCODE
        ,FOPERID
        ,FBARTYPE
        ,FQTY
        ,FISFREEZE
        ,FREALQTY
        ,FCARRYTRANSFER
        ,FISINITOWE
        ,FISSYNTOERP
        ,C_YMD )
    VALUES
           ('{EscapeSql(_FENTRY2.UID)}'
           ,{_FENTRY2.FENTRYID}
           ,'{EscapeSql(_FENTRY2.FINTERID)}'
           ,'{EscapeSql(_FENTRY2.FBARCODE)}'
           ,'{EscapeSql(_FENTRY2.FOPERID)}'
           ,'{EscapeSql(_FENTRY2.FBARTYPE)}'
           ,{_FENTRY2.FQTY}
           ,'{EscapeSql(_FENTRY2.FISFREEZE)}'
           ,{_FENTRY2.FREALQTY}
           ,{_FENTRY2.FCARRYTRANSFER}
           ,{_FENTRY2.FISINITOWE}
           ,{_FENTRY2.FISSYNTOERP}
           ,'{_FENTRY2.C_YMD}') 

";
                                    exeSqlList.Add(strSQL);
                                    entryID += 1;
                                });
                            }
                        }

                        #endregion

                        // A blank FDate uses the current time. Any other value is parsed by
                        // Convert.ToDateTime, and a value that fails to parse throws to the catch
                        // block before the transaction runs.
                        sub.Value.FDATE = request.FDate.IsNullOrEmpty() ? DateTime.Now : Convert.ToDateTime(request.FDate);
                        // The bill number is created from the header row built so far. It must
                        // exist before the header statement below reads FBILLNO.
                        sub.Value.FBILLNO = this._simpleProductionRepository.CreateBillNo(_APPServerContext, CheckBill.NewDataRow(sub.Value), 3);

                        #region 生成表头语句
                        // The document GUID fills both UID and FINTERID. FCOMPANYID fills four
                        // organisation columns. The stocker is the "WHY" entry of OperatorIdDic,
                        // or empty when that key is absent.
                        strSQL = $@"INSERT INTO T_SP_INSTOCK(
         UID
        ,FINTERID
        ,FBILLTYPEID
        ,FBILLNO
        ,FDATE
        ,FTYPEID
        ,FWORKSHOPID
        ,FSTATUS
        ,C_YMD
        ,C_USER
        ,FCHECKDATE
        ,FCHECKERID
        ,FCOMPANYID
        ,FPRDORGID
        ,FSTOCKORGID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FNOTE
        ,FSTOCKERID
         )
VALUES(
      '{sub.Key}',
      '{sub.Key}',
      '{EscapeSql(sub.Value.FBILLTYPEID)}',
      '{EscapeSql(sub.Value.FBILLNO)}',
      '{sub.Value.FDATE.ToString()}',
      2,
      '{EscapeSql(sub.Value.FDEPTID)}',
      40,
      GETDATE(),
      '{LoginInfo.UserID}',
      GETDATE(),
      '{LoginInfo.UserID}',
      '{EscapeSql(sub.Value.FCOMPANYID)}',
      '{EscapeSql(sub.Value.FCOMPANYID)}',
      '{EscapeSql(sub.Value.FCOMPANYID)}',
      'ORG_Organizations',
      '{EscapeSql(sub.Value.FCOMPANYID)}',
      '{EscapeSql(request.Note)}',
      '{(LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "")}'
       );
";
                        // Each header is queued after its own entry rows.
                        exeSqlList.Add(strSQL);
                        #endregion

                    }

                    //更新关联条码(含箱码，箱码内条码)
                    barCodeList.Concat(barCodeListTransit).Where(o => !updateBarcodeList.ContainsKey(o.FBARCODE)).ForEach(o => updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                    {
                        FSTOCKID = o.FSTOCKID,
                        FSTOCKLOCID = o.FSTOCKLOCID,
                        FISBOX = o.FISBOX == 1,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID
                    }));
                    // The status updates cover the submitted lines followed by the expanded lines,
                    // so a box and its contents each get one update and the first occurrence of a
                    // barcode wins. These statements are queued last.
                    exeSqlList.AddRange(CheckBill.UpdateBarStatus(billType, updateBarcodeList));

                    List<string> needNowSyn = new List<string>();
                    // Only documents whose FISSYNTOERP is true are sent to ERP after the
                    // transaction.
                    newBillList.Where(o => o.Value.FISSYNTOERP).ForEach(o => needNowSyn.Add(o.Key));

                    // The whole statement list runs in one call, and a count of 0 is treated as
                    // failure.
                    var _count = await this._simpleProductionRepository.ExecuteTransactionAsync(_APPServerContext, exeSqlList);

                    if (_count == 0)
                    {
                        retMessage.Status = (int)APIResultStatus.Error;
                        retMessage.Message = "简单生产退料异常：事务执行成功但是没有行被影响！";
                        return retMessage;
                    }
                    else
                    {
                        if (needNowSyn.Count > 0)
                        {
                            // The ERP submission runs only after the transaction has returned a
                            // non-zero count. A null or failed result still returns Success, with
                            // the new bill numbers joined by ";" and the ERP message placed in
                            // Data.
                            var _APIResultService = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                            if (_APIResultService == null || !_APIResultService.ExecuteResult)
                            {
                                retMessage.Status = (int)APIResultStatus.Success;
                                retMessage.Data.Add("data", $@"WMS单号【{string.Join(";", newBillList.Select(o => o.Value.FBILLNO).ToList())}】简单生产入库成功,同步ERP失败：" + _APIResultService?.Message);
                                return retMessage;
                            }
                        }

                        // On success Message stays empty and the reply is carried in Data under
                        // "data".
                        retMessage.Status = (int)APIResultStatus.Success;
                        retMessage.Data.Add("data", "简单生产入库成功.");
                        return retMessage;
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a bad date or a failure inside the transaction call,
                // becomes an Error reply that carries the exception's message.
                retMessage.Status = (int)APIResultStatus.Error;
                retMessage.Message = $"简单生产入库异常：" + ex.Message;
                return retMessage;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal. A null stays
        /// null, and string interpolation writes null as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Converts the value with ToString and escapes the result the same way. A null value gives
        /// null.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return EscapeSql(value?.ToString());
        }
    }
}
