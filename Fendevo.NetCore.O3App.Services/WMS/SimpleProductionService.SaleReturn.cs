/*
 * Handles a sales-return barcode submission. It updates the selected bills and their remaining
 * quantities, matches each scanned barcode against those bills and groups the matched barcodes by
 * bill. It then syncs the WMS task data, posts each bill head to the ERP and saves barcode
 * inventory records for heads whose post succeeded. For each successful head it writes upload
 * records and outbound barcode rows inside a transaction and marks matching inventory alerts as
 * sent. One APPServerContext is passed through the repository calls that take a context, and the
 * returned Message is the Msg text built up along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Services.SINVP;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Repositories.UnitOfWork.WMS.Repositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using System.Transactions;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// The attribute maps this class to ISimpleProductionService with a transient lifetime.
    /// </summary>
    [MapTo(typeof(ISimpleProductionService), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient)]
    public class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        /// <summary>
        /// Returns Succeed false when a bill group has no matching bill (code -100, unless a later
        /// step changes the code), when an ERP post fails (code -900) or when an upload record
        /// fails. A failed upload leaves the code as set earlier.
        /// </summary>
        public async Task<RetMessage> CreateSaleReturn(Domain.UnitOfWork.WMS.Model.InputBarCode<Domain.UnitOfWork.WMS.Model.BD_BARCODERS2> request)
        {
            // Accumulates the user-facing text from every stage. It is copied into the result only
            // at the very end.
            string Msg = "";
            RetMessage message = new RetMessage() { Succeed = true };
            // Holds only the barcodes whose repository update succeeded. Failed barcodes are
            // dropped without adding anything to Msg.
            List<Domain.UnitOfWork.WMS.Model.BarCodeMsg<Domain.UnitOfWork.WMS.Model.BD_BARCODERS2>> BarCodeMsgs = new List<Domain.UnitOfWork.WMS.Model.BarCodeMsg<Domain.UnitOfWork.WMS.Model.BD_BARCODERS2>>();
            List<Domain.UnitOfWork.WMS.Model.BarCodeMsg<Domain.UnitOfWork.WMS.Model.BD_BARCODERS2>> outbarcodes = new List<Domain.UnitOfWork.WMS.Model.BarCodeMsg<Domain.UnitOfWork.WMS.Model.BD_BARCODERS2>>();

            // The repository calls below that take a context, plus the SugarDb calls, all share
            // this one context. It is disposed when the method leaves the block.
            using (APPServerContext dbContext = new APPServerContext())
            {
                ///更新单据信息
                List<Domain.UnitOfWork.WMS.Model.BOS_SELBILL> selbills = await this.Repository.UpdateSelBill(dbContext, request.BillIdentity, request.IsSell, request.Stocks, request.SOURCE_BOS, request.APPTYPE);
                ///更新单据剩余数量，根据单据分组生成任务数据
                Dictionary<string, Domain.UnitOfWork.WMS.Model.HEAD> billHead = await this.Repository.UpdateBOSBILLHANDLED(dbContext, selbills);
                //匹配条码
                foreach (var item in request.barCodes)
                {
                    // The bill rows and head dictionary from the two calls above are passed in so
                    // the barcode can be matched to a bill.
                    RetMessage tmpMessage = await this.Repository.UpdateBD_BARCODERS2(dbContext, selbills, item.GROUPSON, billHead, item);
                    if (tmpMessage.Succeed)
                    {
                        // This action type later becomes the prefix of the operate type passed
                        // with each upload record.
                        item.AttData.ACTION_TYPE = "出库扫描";
                        BarCodeMsgs.Add(item);
                    }
                }
                // SelMsg is a list, so it is compared by reference in the anonymous key. For
                // example, two barcodes with the same BillId but different SelMsg lists form two
                // separate groups.
                var groups = BarCodeMsgs.GroupBy(f => new { f.BillInstance, f.BillId, f.IsCheck, f.BillNoFlow, f.SelMsg });
                var groups2 = new Dictionary<string, List<Domain.UnitOfWork.WMS.Model.BarCodeMsg<Domain.UnitOfWork.WMS.Model.BD_BARCODERS2>>>();
                foreach (var tmp in groups)
                {
                    // The list is rebuilt for each group and filled with every matched barcode of
                    // that BillId, not just this group's members. Groups that share a BillId
                    // therefore yield the same contents, and the later one replaces the earlier
                    // entry in groups2.
                    outbarcodes = new List<Domain.UnitOfWork.WMS.Model.BarCodeMsg<Domain.UnitOfWork.WMS.Model.BD_BARCODERS2>>();
                    bool t = false;
                    foreach (var tmpSel in selbills)
                    {
                        if (tmpSel.FBILLID == tmp.Key.BillId)
                        {
                            t = true;
                            foreach (var itemBar in BarCodeMsgs)
                            {
                                if (itemBar.BillId == tmp.Key.BillId)
                                {
                                    outbarcodes.Add(itemBar);
                                }
                            }
                            // groups2 is keyed by the bill row's FID as a string. The head loop
                            // below looks it up by the head's fbillId.
                            if (!groups2.ContainsKey(tmpSel.FID.ToString()))
                            {
                                groups2.Add(tmpSel.FID.ToString(), outbarcodes);
                            }
                            else
                            {
                                groups2[tmpSel.FID.ToString()] = outbarcodes;
                            }
                        }
                    }
                    // This uses plain assignment, so Msg keeps only the most recent unmatched flow
                    // number and drops any earlier text.
                    if (!t)
                    {
                        message.Succeed = false;
                        message.Code = -100;
                        Msg = tmp.Key.BillNoFlow + "未找到匹配单据;";
                    }
                }
                // This replaces the message object; an earlier match failure is carried over onto
                // SynWmsTeramask's result. The Msg text from the matching loop is kept because it
                // is a separate string.
                bool matchSucceed = message.Succeed;
                var matchCode = message.Code;
                // SynWmsTeramask does not receive dbContext.
                message = await this.Repository.SynWmsTeramask(request.BillIdentity, request.IsSell);
                if (!matchSucceed)
                {
                    message.Succeed = false;
                    message.Code = matchCode;
                }
                foreach (var item in billHead)
                {
                    // The ERP post runs once per bill head, and its result decides whether that
                    // head's barcodes are saved and submitted.
                    Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model.ToERPResult result = await Repositories.UnitOfWork.WMS.Repositories.SimpleProductionRepository.BACK_ERP_SAVE(item.Value.orderNo, request.BillIdentity, dbContext,request.DeviceInfo);
                    if (!result.Succeed)
                    {
                        Msg += result.Message;
                        message.Succeed = false;
                        message.Code = -900;
                        // Skipping here also skips the assignment of Result, so a failed head
                        // keeps no result and the submit loop below passes over it.
                        continue;
                    }
                    // Taken once per head, so every barcode saved under this head gets the same
                    // submit-time string.
                    DateTime submittime = DateTime.Now;
                    // The indexer throws KeyNotFoundException if no barcode group was stored under
                    // this head's fbillId.
                    foreach (var itemBarcode in groups2[item.Value.fbillId.ToString()])
                    {
                        if (itemBarcode.SelMsg == null)
                        {
                            itemBarcode.SelMsg = new List<string>() ;
                        }
                        // The head's messages are appended to each barcode's own list, which is
                        // created first when it is null.
                        itemBarcode.SelMsg.AddRange(item.Value.SelMsgs);
                        // Barcodes are saved only for a head whose post succeeded.
                        if (result.Succeed)
                        {
                            string v2 = Repositories.UnitOfWork.WMS.Repositories.SimpleProductionRepository.SaveInvSaveByBarcode(itemBarcode.FBarcode, DateTime.Now, request.APPTYPE, result.WFCHECKRESULT, result.WFMESSAGE, result.realNumber, itemBarcode.Number, item.Key, itemBarcode.AttData.FSNID, item.Value.fbillId.ToString(), itemBarcode.BillId, groups2[item.Value.fbillId.ToString()], itemBarcode.IsCheck, itemBarcode.BarcodeId, itemBarcode.BillInstance, itemBarcode.FCUSTID, submittime.ToString("yyyy-MM-dd HH:mm:ss"), dbContext, itemBarcode);
                        }
                    }
                    // This runs for each head, so with several successful heads the code is set
                    // again and the success text is appended once per head.
                    if (message.Succeed)
                    {
                        message.Code = 200;
                        Msg += "条码接收成功";
                    }
                    item.Value.Result = result;
                }
                var headrows = billHead.Values.ToList();
                for (int i = 0; i < headrows.Count; i++)
                {
                    // Heads whose ERP post failed have a null Result and are skipped here.
                    if (headrows[i].Result?.Succeed != true)
                    {
                        continue;
                    }
                    int rownumber = 0;
                    // Each successful head gets its own scope. Disposing the scope without
                    // Complete rolls back any work enlisted in it, for example if an insert
                    // throws.
                    using (TransactionScope scope = new TransactionScope())
                    {
                        // Every group is scanned for every head, and the BillId check below limits
                        // the work to this head's barcodes.
                        foreach (var item in groups2)
                        {
                            foreach (var itemBarcode in item.Value)
                            {
                                // Barcodes flagged IsCheck get neither an upload record nor an
                                // outbound row.
                                if (itemBarcode.IsCheck)
                                {
                                    continue;
                                }
                                string operatetype = string.Format("{0}_submit", itemBarcode.AttData.ACTION_TYPE);
                                Tuple<string, string> tuple = new Tuple<string, string>(itemBarcode.FBarcode, string.Format("{0}条码已经提交", itemBarcode.FBarcode));//出库校验
                                if (headrows[i].fbillId == itemBarcode.BillId)
                                {
                                    Repositories.UnitOfWork.WMS.Repositories.SimpleProductionRepository.clsUploadToERPInto(headrows[i].orderNo, itemBarcode.BillId, itemBarcode.FCUSTID, itemBarcode.FBarcode.Trim(), "", "", "", operatetype, itemBarcode.AppType, headrows[i].submitCode, headrows[i].submitCode + itemBarcode.FBarcode, "", tuple, itemBarcode.SOURCE_BOS, itemBarcode.AttData.FSNID, dbContext, "", out bool succeed, out string Message);
                                    // A failed upload adds its message and skips the outbound
                                    // insert for this barcode only, and the loop continues.
                                    if (!succeed)
                                    {
                                        Msg += Message;
                                        message.Succeed = false;
                                        continue;
                                    }
                                    rownumber++;
                                    // FDEPT is taken from the first barcode of the group list,
                                    // which is non-empty because it is being iterated.
                                    IParameter parameter = new BD_BARCODERS_OUT()
                                    {
                                        FBARCODE = itemBarcode.FBarcode,
                                        FOPUSER = headrows[i].submitCode,
                                        FSHIFTTIME = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                        FOPDATE = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                        FDEPT = item.Value[0].FDEPT,
                                        FSXH = "",
                                    };
                                    ExecutedatasetBase executedataset = new ExecutedatasetBase()
                                    {
                                        OperateType = OperateType.Add,
                                        tableName = "BD_BARCODERS_OUT",
                                        tableParameter = new List<IParameter>() {parameter}
                                    };
                                    // The single-row parameter list is passed to SqlSugar's
                                    // Saveable with the table name BD_BARCODERS_OUT.
                                    NetState.Dbinit(dbContext, "NetCore").SugarDb.Saveable(executedataset.tableParameter, executedataset.tableName).ExecuteCommand();
                                }
                            }
                        }
                        DateTime now = DateTime.Now;
                        ALERT_INVENTORY alertquery = new ALERT_INVENTORY() { REMARK = "WMS拣货",EMAILSUCCEED = 0,ALERTTYPE = "客供物料销售出库数量不足" };
                        // The alert rows are filtered by the alertquery object, whose EMAILSUCCEED
                        // is 0.
                        List<ALERT_INVENTORY> logs = NetState.Dbinit(dbContext, "NetCore").SugarDb.Queryable<ALERT_INVENTORY>().Where(alertquery).ToList();
                        // Each matched alert is marked as emailed and successful with one
                        // timestamp. Because this sits inside the per-head loop, it runs again for
                        // each successful head.
                        foreach (ALERT_INVENTORY log in logs)
                        {
                            log.EMAILSUCCEED = 1;
                            log.STATUS = "SUCCESS";
                            log.SENDEMAILTIME = now;
                            NetState.Dbinit(dbContext, "NetCore").SugarDb.Saveable(log).ExecuteCommand();
                        }
                        // Complete is reached only if nothing above threw.
                        scope.Complete();
                    }
                }
            }
            // This replaces whatever Message SynWmsTeramask returned with the accumulated Msg
            // text.
            message.Message = Msg;
            return message;
        }
    }
}
