/*
 * Handles material-call bills for warehouse issuing. It lists bills with their entry lines, vets a
 * single stock barcode, issues scanned barcodes against bill entries, and moves bills between
 * FRESPONSE values. Every database access goes through the injected call-material repository as
 * SQL text built in code, with string values passed through EscapeSql, which doubles single
 * quotes. CallMaterialSubmit carries the main flow: for each bill it loads the header and the
 * submitted lines, checks quantities and repeated codes, queues row inserts and entry updates,
 * commits them in one transaction, flags the header as issued once its lines are used up, and then
 * posts the collected barcode messages to the pick-material service. Bill progress lives only in
 * the FRESPONSE, FISISSUE and quantity columns of the call tables; the class itself keeps nothing
 * between calls beyond the two services set in its constructor.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;


namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// The attribute binds the class to ICallMaterialService with ServiceLifetime.Transient; under
    /// Microsoft.Extensions.DependencyInjection a transient registration yields a new instance for
    /// each resolution.
    /// </summary>
    [MapTo(typeof(ICallMaterialService), ServiceLifetime.Transient)]
    public class CallMaterialService : ServiceBase<BaseEntity, ICallMaterialRepository>, ICallMaterialService
    {
        /// <summary>
        /// The single data gateway for this class: queries, the per-bill transaction and the
        /// standalone updates all run through it.
        /// </summary>
        private ICallMaterialRepository _callMaterialRepository;
        /// <summary>
        /// Called only at the end of each bill in CallMaterialSubmit, after that bill's rows are
        /// committed, to post the picking request built from the scanned barcodes.
        /// </summary>
        private IPickMtrlService _pickMtrlService;

        /// <summary>
        /// Both dependencies come from the container; the constructor does nothing beyond storing
        /// them.
        /// </summary>
        public CallMaterialService(ICallMaterialRepository callMaterialRepository, IPickMtrlService pickMtrlService)
        {
            // Init receives the repository first so the base class is set up before the same
            // instance is also kept in the field below; both paths refer to one repository object.
            Init(callMaterialRepository);
            this._callMaterialRepository = callMaterialRepository;
            this. _pickMtrlService = pickMtrlService;
        }

        /// <summary>
        /// 获取叫料单信息
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<RetMessage> GetCallBillInfo(GetCallMaterialBillInfoPara para)
        {
            // Starts as a failure with an empty data dictionary; this method has no early exit, so
            // a completed call ends by switching it to success even when no bills match.
            var result = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = String.Empty,
                Data = new Dictionary<string, object>(),
            };

            // Header query. FRESPONSE is chosen from the request: type 2 selects 5 whatever IsSend
            // says; otherwise IsSend selects 3 and its absence 2. FISISSUE is 0 only for type 0
            // and 1 for any other type. Example: type 1 with IsSend true gives FRESPONSE=3 AND
            // FISISSUE=1; type 0 without IsSend gives FRESPONSE=2 AND FISISSUE=0. The CASE names
            // bill types '1' and '2'; any other type id yields a NULL name.
            string sql = $@"SELECT
                             T1.FBILLTYPEID
                           , CASE T1.FBILLTYPEID
                                 WHEN '1' THEN
                                     'BOM内叫料'
                                 WHEN '2' THEN
                                     'BOM外叫料'
                             END AS FBILLTYPENAME
                           , T1.FINTERID
                           , T1.FBILLNO
                           , T1.FWORKSHOPID
                           , T1.FMOID
                           , T1.FMOBILLNO
                           , T1.FMOENTRYID
                           , T1.FMOENTRYSEQ
                           , T1.FWORKRESOURCEID
                           , T1.FCOMPANYID
                           , T1.FPROCESSID
                           , T1.FCODE
                           , T1.FRESPONSE
                           , T1.FPLANTASKID
                           , T1.FCARRIER
                           , T1.FRESPONSETIME
                           , T1.FSERVICETIME
                           , T1.FCLOSETIME
                           , T1.FISISSUE
                           , T2.FNAME AS FWORKSHOPNAME
                           , T3.FNAME AS FWORKRESOURCENAME
                         FROM dbo.T_PRD_CALL T1
                         LEFT JOIN dbo.T_BD_DEPARTMENT T2
                             ON T2.FINTERID = T1.FWORKSHOPID
                         LEFT JOIN dbo.T_ENG_RESOURCE T3
                             ON T3.FINTERID = T1.FWORKRESOURCEID
                         WHERE T1.FRESPONSE={(para.type == 2 ? 5 : (para.IsSend ? 3 : 2))} 
                               AND T1.FCOMPANYID='{EscapeSql(para.CompanyId)}' AND T1.FISISSUE={(para.type == 0 ? para.type : 1)}";

            // Optional filters are added only when the value is non-empty; each starts with a
            // newline and AND, so they depend on the base WHERE clause above.
            sql += (para.BillNo.IsNullOrEmpty()) ? "" : $"\n AND T1.FBILLNO='{EscapeSql(para.BillNo)}'";

            // Matches the work-order bill number stored on the call header itself, so no join is
            // involved.
            sql += (para.MoBillNo.IsNullOrEmpty()) ? "" : $"\n AND T1.FMOBILLNO='{EscapeSql(para.MoBillNo)}'";

            // The workshop filter compares against T3.FNUMBER, the resource joined through
            // FWORKRESOURCEID, not the department joined as T2. Because the condition sits in
            // WHERE, headers whose resource has no match in T_ENG_RESOURCE drop out whenever this
            // filter is used.
            sql += (para.WorkShop.IsNullOrEmpty()) ? "" : $"\n AND T3.FNUMBER='{EscapeSql(para.WorkShop)}'";

            // In send mode only bills whose carrier is the current operator are returned. The
            // carrier is the same OperatorIdDic["WHY"] value that StartSend writes into FCARRIER,
            // so a bill started by one operator is not listed for another.
            sql += para.IsSend ? $"\n AND T1.FCARRIER='{ LoginInfo.OperatorIdDic["WHY"]}'" : ""; 

            // Header rows are awaited as a list; each header then gets its entry lines attached in
            // the loop below.
            var callBills = await _callMaterialRepository.SqlQueryAsync<CallMaterialBillHeadInfo>(sql);

            // One extra entry query per header, so a result of N bills costs N+1 round trips;
            // entries are fetched by bill id alone and are not filtered by state or quantity.
            foreach (var item in callBills)
            {
                // Entry lines of one bill, with material, unit, base unit and auxiliary property
                // names resolved through LEFT JOINs, so a missing master record leaves its name
                // NULL instead of dropping the line.
                sql = $@"SELECT
                             T1.FINTERID
                           , T1.FDETAILID
                           , T1.FENTRYID
                           , T1.FMATERIALID
                           , T1.FAUXPROPID
                           , T1.FLOT
                           , T1.FQTY
                           , T1.FUNITID
                           , T1.FBASEUNITQTY
                           , T1.FBASEUNITID
                           , T1.FHANGQTY
                           , T1.FHANGBASEQTY
                           , T1.FUSEDATE
                           , T1.FISURGENT
                           , T1.FPPBOMID
                           , T1.FPPBOMBILLNO
                           , T1.FPPBOMENTRYID
                           , T1.FPPBOMENTRYSEQ
                           , T1.FPICKEDQTY
                           , T1.FPICKEDBASEQTY
                           , T2.FNUMBER AS FMATERIALNUMBER
                           , T2.FNAME AS FMATERIALNAME
                           , T2.FSPECIFICATION
                           , T3.FNUMBER AS FUNITNUMBER
                           , T3.FNAME AS FUNITNAME
                           , T4.FNUMBER AS FBASEUNITNUMBER
                           , T4.FNAME AS FBASEUNITNAME
                           , T5.FNAME AS FAUXPROPNAME
                         FROM dbo.T_PRD_CALLENTRY T1
                         LEFT JOIN dbo.T_BD_MATERIAL T2
                             ON T2.FINTERID = T1.FMATERIALID
                         LEFT JOIN dbo.T_BD_UNIT T3
                             ON T3.FINTERID = T1.FUNITID
                         LEFT JOIN dbo.T_BD_UNIT T4
                             ON T4.FINTERID = T1.FBASEUNITID
                         LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T5
                             ON T5.FINTERID = T1.FAUXPROPID
                         WHERE T1.FINTERID='{EscapeSql(item.FINTERID)}'";

                // Uses the non-async SqlQuery variant, unlike the awaited header query above.
                var callBillEntries = _callMaterialRepository.SqlQuery<CallMaterialBillEntryInfo> (sql);

                // Appends to the header's existing Entries list, so the model must already hold
                // that list; lines keep the order the database returned them in.
                item.Entries.AddRange(callBillEntries);

            }

            result.Status = RetStatus.Success;
            result.Message = "获取叫料单信息成功！";
            // Callers read the header list, each header carrying its entries, from the "data" key.
            result.Data.Add("data", callBills);
            return result;
        }

        /// <summary>
        /// 叫料单提交
        /// </summary>
        /// <param name="callBills"></param>
        /// <returns></returns>
        public async Task<RetMessage> CallMaterialSubmit(List<CallMaterialSubmitHead> callBills)
        {
            // The failure status stays in place for every early return below; only a run that gets
            // through all bills switches it to success.
            var result = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = String.Empty,
                Data = new Dictionary<string, object>(),
            };

            // Bills are handled one at a time to completion: validation, transaction, issued flag
            // and pick request for one bill all finish before the next starts. An error return on
            // a later bill therefore leaves earlier bills committed and already posted, and
            // replaces their accumulated success text in Message with the error.
            foreach (var callBill in callBills)
            {
                // One picking request per bill, holding a message for each plain barcode and for
                // each box; it is posted only after this bill's transaction has committed.
                InputBarCode<BD_BARCODERS2> request = new InputBarCode<BD_BARCODERS2>();
                request.barcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();

                // Reloads the bill header by its internal id instead of relying on header fields
                // sent by the client. It uses the same SELECT list as GetCallBillInfo but none of
                // its state filters, so a bill in any response state can be submitted.
                string sql = $@"SELECT
                             T1.FBILLTYPEID
                           , CASE T1.FBILLTYPEID
                                 WHEN '1' THEN
                                     'BOM内叫料'
                                 WHEN '2' THEN
                                     'BOM外叫料'
                             END AS FBILLTYPENAME
                           , T1.FINTERID
                           , T1.FBILLNO
                           , T1.FWORKSHOPID
                           , T1.FMOID
                           , T1.FMOBILLNO
                           , T1.FMOENTRYID
                           , T1.FMOENTRYSEQ
                           , T1.FWORKRESOURCEID
                           , T1.FCOMPANYID
                           , T1.FPROCESSID
                           , T1.FCODE
                           , T1.FRESPONSE
                           , T1.FPLANTASKID
                           , T1.FCARRIER
                           , T1.FRESPONSETIME
                           , T1.FSERVICETIME
                           , T1.FCLOSETIME
                           , T1.FISISSUE
                           , T2.FNAME AS FWORKSHOPNAME
                           , T3.FNAME AS FWORKRESOURCENAME
                         FROM dbo.T_PRD_CALL T1
                         LEFT JOIN dbo.T_BD_DEPARTMENT T2
                             ON T2.FINTERID = T1.FWORKSHOPID
                         LEFT JOIN dbo.T_ENG_RESOURCE T3
                             ON T3.FINTERID = T1.FWORKRESOURCEID
                         WHERE T1.FINTERID='{EscapeSql(callBill.CallBillId)}'";

                // Takes the first matching header, or null when the id matches nothing.
                var callBillInfo = (await _callMaterialRepository.SqlQueryAsync<CallMaterialBillHeadInfo>(sql)).FirstOrDefault();

                if(callBillInfo == null)
                {
                    // The message names the client-sent CallBillNo, while the lookup used
                    // CallBillId, so an unknown id is reported under whatever number the client
                    // passed.
                    result.Message = "未找到单号为" + callBill.CallBillNo + "的叫料单！";
                    return result;
                }

                // The picking request is booked under the company recorded on the bill header.
                request.orgID = callBillInfo.FCOMPANYID;

                // The posting date is today's date with no time part, turned into text by the
                // project's ToStringEx helper.
                request.FDate = DateTime.Today.ToStringEx();

                // Loads only the entry lines named in this submission, matched by FDETAILID, not
                // every line of the bill; lines the client left out are untouched here and are
                // judged later only by their stored hanging quantity.
                sql = $@"SELECT
                             T1.FINTERID
                           , T1.FDETAILID
                           , T1.FENTRYID
                           , T1.FMATERIALID
                           , T1.FAUXPROPID
                           , T1.FLOT
                           , T1.FQTY
                           , T1.FUNITID
                           , T1.FBASEUNITQTY
                           , T1.FBASEUNITID
                           , T1.FHANGQTY
                           , T1.FHANGBASEQTY
                           , T1.FUSEDATE
                           , T1.FISURGENT
                           , T1.FPPBOMID
                           , T1.FPPBOMBILLNO
                           , T1.FPPBOMENTRYID
                           , T1.FPPBOMENTRYSEQ
                           , T1.FPICKEDQTY
                           , T1.FPICKEDBASEQTY
                           , T2.FNUMBER AS FMATERIALNUMBER
                           , T2.FNAME AS FMATERIALNAME
                           , T2.FSPECIFICATION
                           , T3.FNUMBER AS FUNITNUMBER
                           , T3.FNAME AS FUNITNAME
                           , T4.FNUMBER AS FBASEUNITNUMBER
                           , T4.FNAME AS FBASEUNITNAME
                           , T5.FNAME AS FAUXPROPNAME
                         FROM dbo.T_PRD_CALLENTRY T1
                         LEFT JOIN dbo.T_BD_MATERIAL T2
                             ON T2.FINTERID = T1.FMATERIALID
                         LEFT JOIN dbo.T_BD_UNIT T3
                             ON T3.FINTERID = T1.FUNITID
                         LEFT JOIN dbo.T_BD_UNIT T4
                             ON T4.FINTERID = T1.FBASEUNITID
                         LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T5
                             ON T5.FINTERID = T1.FAUXPROPID
                         WHERE T1.FDETAILID IN ({ string.Join(",",callBill.Entries.Select(o=>$"'{EscapeSql(o.CallBillDetailId)}'"))})";


                // Server-side state of the submitted lines; each client entry is matched against
                // this list below.
                var callBillEntryInfos = _callMaterialRepository.SqlQuery<CallMaterialBillEntryInfo>(sql);

                // The reloaded lines replace the header's Entries; after this the header is used
                // for its ids, bill type, workshop, company and work-order fields.
                callBillInfo.Entries = callBillEntryInfos;

                // Snapshot of the item codes and box codes already issued on this bill, read once
                // before any entry is processed; rows queued later in this call are not in it and
                // are caught by the submitted set instead.
                var scannedBarcodeTable = _callMaterialRepository.SqlQuery($"SELECT FBARCODE,FBOXBARCODE FROM T_PRD_CALLENTRY1 WHERE FINTERID='{EscapeSql(callBill.CallBillId)}'").AsEnumerable().ToList();
                // Codes taken by this submission so far, across all entries of the bill.
                var submittedBarcodes = new HashSet<string>();

                 

                // Keyed by entry detail id. It holds true for each submitted line whose issued
                // base quantity exactly equals its hanging base quantity, and it is read after the
                // commit to decide whether the header can be marked issued.
                Dictionary<string,bool> record=new Dictionary<string,bool>();

                // The statements of every entry of this bill, committed in one transaction after
                // all entries pass their checks, so a refused entry leaves the bill unwritten.
                List<string> records = new List<string>(); 

                // Client entries are processed in the order sent. Each check inside can return
                // early, and because no statement of this bill runs until the transaction after
                // the loop, such a return writes nothing for the current bill.
                foreach (var callBillEntry in callBill.Entries)
                {
                    // Pairs the client entry with its reloaded line; a detail id the reload did
                    // not return ends the whole submission here.
                    var entryInfo = callBillEntryInfos.FirstOrDefault(o => o.FDETAILID == callBillEntry.CallBillDetailId);

                    if (entryInfo == null)
                    {
                        result.Message = string.Format("未找到叫料单{0}第{1}行的信息", callBill.CallBillNo, callBillEntry.CallBillEntrySeq);
                        return result;
                    }

                    // Next FENTRYID for barcode rows of this entry: the count of rows it already
                    // has, raised by one for each row queued below. Example: an entry with 3
                    // existing barcode rows gives three new codes FENTRYID 3, 4 and 5.
                    int barcodeEntrySeq =
                        _callMaterialRepository.SqlQuery(
                            $"SELECT COUNT(*) FROM T_PRD_CALLENTRY1 WHERE FBODYID='{EscapeSql(callBillEntry.CallBillDetailId)}'")
                            .Rows[0][0].ToInt();

                    //判断数量
                    decimal currentQty = callBillEntry.Barcodes.Sum(o => o.FQTY);

                    // The checks use base-unit quantities summed from the client's barcodes; the
                    // unit-quantity sum above feeds only the entry update.
                    decimal currentBaseQty = callBillEntry.Barcodes.Sum(o => o.FBASEQTY);
                    // Issuing may use up the hanging base quantity exactly but may not exceed it.
                    // Example: 50 hanging with barcodes of 20 and 35 sums to 55, so the entry is
                    // refused; 20 and 30 sum to 50 and pass.
                    if (currentBaseQty > entryInfo.FHANGBASEQTY)
                    {
                        result.Message = $"发料超额：叫料单{callBill.CallBillNo}第{callBillEntry.CallBillEntrySeq}行，物料：[{entryInfo.FMATERIALNAME}]批次：[{entryInfo.FLOT}]辅助属性：[{entryInfo.FAUXPROPNAME}]本次发料基本单位数量{currentBaseQty}大于目前挂起基本单位数量{entryInfo.FHANGBASEQTY}";
                        return result;
                    }

                    // Entries tied to a production BOM line get a second ceiling, the BOM line's
                    // not-yet-picked base quantity.
                    if (!entryInfo.FPPBOMENTRYID.IsNullOrEmpty())
                    {
                        // Reads the first column of the first row, so the BOM line must exist; the
                        // value is the current database state, not the cached entry line.
                        decimal noPickedQty =
                            _callMaterialRepository.SqlQuery(
                                $"SELECT FNOPICKEDBASEQTY FROM T_PRD_PPBOMENTRY WHERE FDETAILID='{EscapeSql(entryInfo.FPPBOMENTRYID)}'")
                                .Rows[0][0].ToDecimal();
                        // Both ceilings apply, so the lower one decides. Example: 60 hanging but
                        // only 40 not picked on the BOM line; issuing 45 passes the first check
                        // and is refused here.
                        if (currentBaseQty > noPickedQty)
                        {
                            result.Message = $"发料超额：叫料单{callBill.CallBillNo}第{callBillEntry.CallBillEntrySeq}行，物料：[{entryInfo.FMATERIALNAME}]批次：[{entryInfo.FLOT}]辅助属性：[{entryInfo.FAUXPROPNAME}]本次发料基本单位数量{currentBaseQty}大于对应用料清单{entryInfo.FPPBOMBILLNO}第{entryInfo.FPPBOMENTRYSEQ}行目前未领基本单位数量{noPickedQty}";
                            return result;
                        }
                    }

                    // Recorded before the barcodes are checked; if a barcode check then returns
                    // early, the dictionary is discarded with nothing committed.
                    if (currentBaseQty == entryInfo.FHANGBASEQTY)
                    {
                        // Dictionary.Add throws ArgumentException if the same detail id appears
                        // twice in one bill and both copies match the hanging quantity; an entry
                        // that falls short is not recorded at all.
                        record.Add(callBillEntry.CallBillDetailId, true);
                    }

                    // A code is refused if it already appears on this bill as an item code or as a
                    // box code, or if it was taken earlier in this submission. The set add runs
                    // only after the database check finds nothing, because || stops at the first
                    // true operand.
                    foreach (var barcode in callBillEntry.Barcodes)
                    {
                        //验证条码或箱码是否被扫描过
                        if (scannedBarcodeTable.Any(o =>
                            o["FBARCODE"].ToStringEx() == barcode.FBARCODE ||
                            o["FBOXBARCODE"].ToStringEx() == barcode.FBARCODE) || !submittedBarcodes.Add(barcode.FBARCODE))
                        {
                            // Returning here abandons the current bill with nothing written, while
                            // bills earlier in the list stay committed.
                            result.Message = "条码[" + barcode.FBARCODE + "]已被扫描发料，请重新提交！";
                            return result;
                        }

                        // Plain item code: one barcode row is queued with an empty FBOXBARCODE,
                        // and both the row and the message carry the client-sent values rather
                        // than values reread from the barcode table.
                        if (!barcode.FISBOX)
                        {
                            sql = @"INSERT INTO dbo.T_PRD_CALLENTRY1
                                (
                                    FAUXPROPID
                                  , FBARCODE
                                  , FLOT
                                  , FLOTID
                                  , FMATERIALID
                                  , FSTOCKID
                                  , FSTOCKLOCID
                                  , FUNITID
                                  , FSUPPLYID
                                  , FBASEUNITID
                                  , FQTY
                                  , FBASEUNITQTY
                                  , FISBOX
                                  , FBARTYPE
                                  , FBOXBARCODE
                                  , FKEEPERID
                                  , FKEEPERTYPEID
                                  , FOWNERID
                                  , FOWNERTYPEID
                                  , FSECUNITID
                                  , FSECUNITQTY
                                  , FSTOCKSTATUSID
                                  , FINTERID
                                  , FENTRYID
                                  , FBODYID
                                  , FDETAILID
                                  , FSTATUS
                                  , FDELETED
                                  , FCOMPANYID
                                  , C_YMD
                                  , C_USER
                                  , M_YMD
                                  , M_USER
                                  , UID";

                            // The two optional date columns join the column list only when the
                            // client sent them; the matching values are appended after
                            // string.Format in the same order, which keeps columns and values
                            // aligned.
                            if (!barcode.FKFDATE.IsNullOrEmpty())
                            {
                                sql += ",FKFDATE";
                            }

                            if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                            {
                                sql += ",FUSEFULDATE";
                            }

                            // Placeholders {0} to {26} are filled by the string.Format below.
                            // FLOTID, FSUPPLYID and FBOXBARCODE are written as empty strings,
                            // FSTATUS as 40 and FDELETED as 0, and the creation and change times
                            // come from the server's GETDATE().
                            sql += @") VALUES
                            (
                                '{0}'              -- FAUXPROPID - varchar(50)
                              , '{1}'                -- FBARCODE - varchar(50)
                              , '{2}'                    -- FLOT - varchar(50)
                              , ''                                  -- FLOTID - varchar(50)
                              , '{3}'             -- FMATERIALID - varchar(50)
                              , '{4}'                -- FSTOCKID - varchar(50)
                              , '{5}'             -- FSTOCKLOCID - varchar(50)
                              , '{6}'                 -- FUNITID - varchar(50)
                              , ''                                  -- FSUPPLYID - varchar(50)
                              , '{7}'             -- FBASEUNITID - varchar(50)
                              ,  {8}                     -- FQTY - decimal(24, 6)
                              ,  {9}                 -- FBASEUNITQTY - decimal(24, 6)
                              ,  {10}                   -- FISBOX - bit
                              ,  {11}                 -- FBARTYPE - int
                              , ''                 -- FBOXBARCODE - varchar(50)
                              , '{12}'               -- FKEEPERID - varchar(50)
                              , '{13}'           -- FKEEPERTYPEID - varchar(50)
                              , '{14}'                -- FOWNERID - varchar(50)
                              , '{15}'            -- FOWNERTYPEID - varchar(50)
                              , '{16}'              -- FSECUNITID - varchar(50)
                              ,  {17}              -- FSECUNITQTY - decimal(24, 6)
                              , '{18}'          -- FSTOCKSTATUSID - varchar(50)
                              , '{19}'             -- FINTERID - varchar(50)
                              ,  {20}                -- FENTRYID - int
                              , '{21}'  -- FBODYID - varchar(50)
                              , '{22}'     -- FDETAILID - varchar(50)
                              , 40                                  -- FSTATUS - int
                              , 0                                   -- FDELETED - bit
                              , '{23}'         -- FCOMPANYID - varchar(50)
                              , GETDATE()                           -- C_YMD - datetime
                              , '{24}'                -- C_USER - varchar(20)
                              , GETDATE()                           -- M_YMD - datetime
                              , '{25}'                -- M_USER - varchar(20)
                              , '{26}'     ";

                            // Argument positions must match the placeholders one for one. FENTRYID
                            // takes barcodeEntrySeq before the increment, FDETAILID and UID each
                            // get their own new GUID, and both user columns hold the logged-in
                            // user id. Quantities go in as bare numbers without quotes.
                            sql = string.Format(sql, EscapeSql(barcode.FAUXPROPID), EscapeSql(barcode.FBARCODE), EscapeSql(barcode.FLOT),
                                EscapeSql(barcode.FMATERIALID), EscapeSql(barcode.FSTOCKID), EscapeSql(barcode.FSTOCKLOCID), EscapeSql(barcode.FUNITID),
                                EscapeSql(barcode.FBASEUNITID), barcode.FQTY, barcode.FBASEQTY, barcode.FISBOX.ToInt(),
                                barcode.FBARTYPE, EscapeSql(barcode.FKEEPERID), EscapeSql(barcode.FKEEPERTYPEID), EscapeSql(barcode.FOWNERID),
                                EscapeSql(barcode.FOWNERTYPEID), EscapeSql(barcode.FSECUNITID), barcode.FSECUNITQTY,
                                EscapeSql(barcode.FSTOCKSTATUSID), EscapeSql(callBill.CallBillId), barcodeEntrySeq++,
                                EscapeSql(callBillEntry.CallBillDetailId), Guid.NewGuid().ToStringEx(), EscapeSql(callBillInfo.FCOMPANYID),
                                LoginInfo.UserID, LoginInfo.UserID, Guid.NewGuid().ToStringEx());

                            if (!barcode.FKFDATE.IsNullOrEmpty())
                            {
                                // Appended after formatting because only some barcodes carry the
                                // date; the string is converted to a DateTime and written back as
                                // that value's default text, which SQL Server then parses.
                                sql += $", '{barcode.FKFDATE.ToDateTime()}'";
                            }

                            if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                            {
                                sql += $", '{barcode.FUSEFULDATE.ToDateTime()}'";
                            }

                            // Closes the VALUES list whether or not date values were appended.
                            sql += ")";

                            //变更记录
                            records.Add(sql);

                            // Message for the pick service describing this plain code; it goes
                            // straight into the request's barcode list.
                            var barCodeMsg = new BarCodeMsg<BD_BARCODERS2>();

                            // Bill type "1", named BOM内叫料 in the queries, carries its work order
                            // and BOM line as the source document; every other type falls to the
                            // empty branch.
                            if (callBillInfo.FBILLTYPEID == "1")
                            {
                                //来源生产任务单
                                barCodeMsg.FSRCINFO = new BD_BARCODERS2();
                                barCodeMsg.FSRCINFO.FMOID = callBillInfo.FMOID;
                                barCodeMsg.FSRCINFO.FMOBILLNO = callBillInfo.FMOBILLNO;
                                // FMOENTRYID receives the work-order entry sequence and
                                // FMODETAILID the entry id; the BOM pair below is filled the same
                                // way, sequence to ENTRYID and id to DETAILID.
                                barCodeMsg.FSRCINFO.FMOENTRYID = callBillInfo.FMOENTRYSEQ;
                                barCodeMsg.FSRCINFO.FMODETAILID = callBillInfo.FMOENTRYID;
                                barCodeMsg.FSRCINFO.FPPBOMID = entryInfo.FPPBOMID;
                                barCodeMsg.FSRCINFO.FPPBOMBILLNO = entryInfo.FPPBOMBILLNO;
                                barCodeMsg.FSRCINFO.FPPBOMDETAILID = entryInfo.FPPBOMENTRYID;
                                barCodeMsg.FSRCINFO.FPPBOMENTRYID = entryInfo.FPPBOMENTRYSEQ;
                                // Form key and display name that identify the production task
                                // order as the source.
                                barCodeMsg.FSRCFORMID = "PRD_MO";
                                barCodeMsg.FSRCNAME = "生产任务单";
                                barCodeMsg.FSRCID = callBillInfo.FMOID;
                                barCodeMsg.FSRCBILLNO = callBillInfo.FMOBILLNO;
                                barCodeMsg.FSRCENTRYID = callBillInfo.FMOENTRYSEQ;
                                barCodeMsg.FSRCDETAILID = callBillInfo.FMOENTRYID;
                            }
                            else
                            {
                                //没有来源单据
                                barCodeMsg.FSRCINFO = new BD_BARCODERS2();
                                barCodeMsg.FSRCINFO.FMOID = string.Empty;
                                barCodeMsg.FSRCINFO.FMOBILLNO = string.Empty;
                                barCodeMsg.FSRCINFO.FMOENTRYID = 0;
                                barCodeMsg.FSRCINFO.FMODETAILID = string.Empty;
                                barCodeMsg.FSRCINFO.FPPBOMID = string.Empty;
                                barCodeMsg.FSRCINFO.FPPBOMBILLNO = string.Empty;
                                barCodeMsg.FSRCINFO.FPPBOMDETAILID = string.Empty;
                                barCodeMsg.FSRCINFO.FPPBOMENTRYID = 0;
                                barCodeMsg.FSRCFORMID = string.Empty;
                                barCodeMsg.FSRCNAME = string.Empty;
                                barCodeMsg.FSRCID = string.Empty;
                                barCodeMsg.FSRCBILLNO = string.Empty;
                                barCodeMsg.FSRCENTRYID = 0;
                                barCodeMsg.FSRCDETAILID = string.Empty;
                            }

                            // The department is the bill's workshop; the remaining item fields are
                            // copied from the client's barcode.
                            barCodeMsg.FDEPTID = callBillInfo.FWORKSHOPID;
                            barCodeMsg.FBARCODE = barcode.FBARCODE;
                            barCodeMsg.FMATERIALID = barcode.FMATERIALID;
                            barCodeMsg.FITEMNUMBER = barcode.FMATERIALNUMBER;
                            barCodeMsg.FITEMNAME = barcode.FMATERIALNAME;
                            barCodeMsg.FSPECIFICATION = barcode.FSPECIFICATION;
                            barCodeMsg.FLOT = barcode.FLOT;
                            barCodeMsg.FSTOCKSTATUS = barcode.FSTOCKSTATUS;
                            barCodeMsg.FSTOCKSTATUSID = barcode.FSTOCKSTATUSID;
                            barCodeMsg.FKID = barcode.FKID;
                            barCodeMsg.FINBOX = barcode.FINBOX.ToInt();
                            barCodeMsg.FAUXPROPID = barcode.FAUXPROPID;
                            barCodeMsg.FAUXPROPNAME = barcode.FAUXPROPNAME;
                            barCodeMsg.FISKFPERIOD = barcode.FISKFPERIOD;
                            barCodeMsg.FKFPERIOD = barcode.FKFPERIOD;
                            barCodeMsg.FKFUNIT = barcode.FKFUNIT;
                            // Dates are copied only when present; otherwise the message keeps its
                            // own defaults.
                            if (!barcode.FKFDATE.IsNullOrEmpty())
                            {
                                barCodeMsg.FKFDATE = barcode.FKFDATE;
                            }
                            if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                            {
                                barCodeMsg.FUSEFULDATE = barcode.FUSEFULDATE;
                            }

                            barCodeMsg.FBASEQTY = barcode.FBASEQTY;
                            barCodeMsg.FBASEUNITID = barcode.FBASEUNITID;
                            barCodeMsg.FQTY = barcode.FQTY;
                            barCodeMsg.FUNITID = barcode.FUNITID;
                            barCodeMsg.FUNITNAME = barcode.FUNITNAME;
                            barCodeMsg.FSTOCKID = barcode.FSTOCKID;
                            barCodeMsg.FSTOCKNAME = barcode.FSTOCKNAME;
                            barCodeMsg.FSTOCKLOCID = barcode.FSTOCKLOCID;
                            barCodeMsg.FSTOCKLOCNAME = barcode.FSTOCKLOCNAME;
                            // The company comes from the bill header, not from the barcode.
                            barCodeMsg.FCOMPANYID = callBillInfo.FCOMPANYID;
                            barCodeMsg.FISSECUNIT = barcode.FISSECUNIT;
                            barCodeMsg.FSECUNITQTY = barcode.FSECUNITQTY;
                            barCodeMsg.FSECUNITID = barcode.FSECUNITID;
                            barCodeMsg.FOWNERTYPEID = barcode.FOWNERTYPEID;
                            barCodeMsg.FOWNERID = barcode.FOWNERID;
                            barCodeMsg.FKEEPERTYPEID = barcode.FKEEPERTYPEID;
                            barCodeMsg.FKEEPERID = barcode.FKEEPERID;
                            
                            // Added to this bill's request, which is not posted until every entry
                            // of the bill has been processed and committed.
                            request.barcodeList.Add(barCodeMsg);
                            
                        }
                        else
                        {
                            // Box code: the box's FBOXINFO XML is read from T_BD_BARCODERS4,
                            // shredded with OPENXML at /BARCODE/DATA into child codes, and each
                            // child is joined to T_BD_BARCODERS for its details, so child
                            // quantities are the stock-table FQTY and FBASEQTY.
                            // sp_xml_removedocument releases the handle opened by
                            // sp_xml_preparedocument. The LEFT JOIN keeps a child listed in the
                            // XML even when T_BD_BARCODERS has no row for it, leaving its columns
                            // NULL.
                            var barcodes = await _callMaterialRepository.SqlQueryAsync<CallMaterialBarcodeInfo>($@"DECLARE @idoc INT;
                                           DECLARE @doc XML;
                                           SELECT
                                               @doc = FBOXINFO
                                           FROM T_BD_BARCODERS4
                                           WHERE FBARCODE = '{EscapeSql(barcode.FBARCODE)}';
                                           EXEC sp_xml_preparedocument @idoc OUTPUT, @doc;
                                           SELECT
                                               T1.FBARCODE
                                             , T1.FBARTYPE
                                             , T1.FBARCODESTATUS
                                             , T1.FISBOX
                                             , T1.FISMIX
                                             , T1.FBOXCODETYPE
                                             , T1.FINBOX
                                             , T1.FSTOCKSTATUS
                                             , T1.FSTOCKSTATUSID
                                             , T8.FNAME AS FSTOCKSTATUSNAME
                                             , T1.FMATERIALID
                                             , T2.FNUMBER AS FMATERIALNUMBER
                                             , T2.FNAME AS FMATERIALNAME
                                             , T2.FSPECIFICATION
                                             , T1.FLOT
                                             , T1.FAUXPROPID
                                             , T7.FNAME AS FAUXPROPNAME
                                             , T1.FBASEQTY
                                             , T1.FBASEUNITID
                                             , T4.FNUMBER AS FBASEUNITNUMBER
                                             , T4.FNAME AS FBASEUNITNAME
                                             , T1.FQTY
                                             , T1.FUNITID
                                             , T3.FNUMBER AS FUNITNUMBER
                                             , T3.FNAME AS FUNITNAME
                                             , T1.FSTOCKID
                                             , T5.FNUMBER AS FSTOCKNUMBER
                                             , T5.FNAME AS FSTOCKNAME
                                             , T1.FSTOCKLOCID
                                             , T6.FNAME AS FSTOCKLOCNAME
                                             , T1.FKFDATE
                                             , T1.FUSEFULDATE
                                             , T1.FKEEPERID
                                             , T1.FKEEPERTYPEID
                                             , T1.FOWNERID
                                             , T1.FOWNERTYPEID
                                             , T1.FDELETED
                                             , T1.FKID
                                             , T2.FISSECUNIT
                                             , T2.FKFPERIOD
                                             , T2.FKFUNIT
                                           FROM
                                           (
                                               SELECT
                                                   *
                                               FROM
                                                   OPENXML(@idoc, '/BARCODE/DATA', 0)
                                                   WITH
                                                   (
                                                       FBARCODE VARCHAR(50) '@FBARCODE'
                                                     , FQTY DECIMAL(24, 8) '@FQTY'
                                                   )
                                           ) A
                                           LEFT JOIN T_BD_BARCODERS T1 (NOLOCK)
                                               ON T1.FBARCODE = A.FBARCODE
                                           LEFT JOIN dbo.T_BD_MATERIAL T2
                                               ON T2.FINTERID = T1.FMATERIALID
                                           LEFT JOIN dbo.T_BD_UNIT T3
                                               ON T3.FINTERID = T1.FUNITID
                                           LEFT JOIN dbo.T_BD_UNIT T4
                                               ON T4.FINTERID = T1.FBASEUNITID
                                           LEFT JOIN dbo.T_BD_STOCK T5
                                               ON T5.FINTERID = T1.FSTOCKID
                                           LEFT JOIN dbo.T_BAS_FLEXVALUESDETAIL T6
                                               ON T6.FINTERID = T1.FSTOCKLOCID
                                           LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T7
                                               ON T7.FINTERID = T1.FAUXPROPID
                                           LEFT JOIN dbo.T_BD_STOCKSTATUS T8
                                               ON T8.FNUMBER = T1.FSTOCKSTATUSID
                                           LEFT JOIN dbo.T_BD_UNIT T9
                                               ON T9.FINTERID = T1.FSECUNITID;
                                           EXEC sp_xml_removedocument @idoc; --释放指针");

                            // Box-level message, filled from the client's box barcode; the
                            // children found above are nested under it in FBOXINFO rather than
                            // listed separately in the request.
                            var barCodeMsg = new BarCodeMsg<BD_BARCODERS2>();

                            // Same source rules as for plain codes: bill type "1" takes the work
                            // order and BOM line, every other type leaves the source blank.
                            if (callBillInfo.FBILLTYPEID == "1")
                            {
                                //来源生产任务单
                                barCodeMsg.FSRCINFO = new BD_BARCODERS2();
                                barCodeMsg.FSRCINFO.FMOID = callBillInfo.FMOID;
                                barCodeMsg.FSRCINFO.FMOBILLNO = callBillInfo.FMOBILLNO;
                                barCodeMsg.FSRCINFO.FMOENTRYID = callBillInfo.FMOENTRYSEQ;
                                barCodeMsg.FSRCINFO.FMODETAILID = callBillInfo.FMOENTRYID;
                                barCodeMsg.FSRCINFO.FPPBOMID = entryInfo.FPPBOMID;
                                barCodeMsg.FSRCINFO.FPPBOMBILLNO = entryInfo.FPPBOMBILLNO;
                                barCodeMsg.FSRCINFO.FPPBOMDETAILID = entryInfo.FPPBOMENTRYID;
                                barCodeMsg.FSRCINFO.FPPBOMENTRYID = entryInfo.FPPBOMENTRYSEQ;
                                barCodeMsg.FSRCFORMID = "PRD_MO";
                                barCodeMsg.FSRCNAME = "生产任务单";
                                barCodeMsg.FSRCID = callBillInfo.FMOID;
                                barCodeMsg.FSRCBILLNO = callBillInfo.FMOBILLNO;
                                barCodeMsg.FSRCENTRYID = callBillInfo.FMOENTRYSEQ;
                                barCodeMsg.FSRCDETAILID = callBillInfo.FMOENTRYID;
                            }
                            else
                            {
                                //没有来源单据
                                barCodeMsg.FSRCINFO = new BD_BARCODERS2();
                                barCodeMsg.FSRCINFO.FMOID = string.Empty;
                                barCodeMsg.FSRCINFO.FMOBILLNO = string.Empty;
                                barCodeMsg.FSRCINFO.FMOENTRYID = 0;
                                barCodeMsg.FSRCINFO.FMODETAILID = string.Empty;
                                barCodeMsg.FSRCINFO.FPPBOMID = string.Empty;
                                barCodeMsg.FSRCINFO.FPPBOMBILLNO = string.Empty;
                                barCodeMsg.FSRCINFO.FPPBOMDETAILID = string.Empty;
                                barCodeMsg.FSRCINFO.FPPBOMENTRYID = 0;
                                barCodeMsg.FSRCFORMID = string.Empty;
                                barCodeMsg.FSRCNAME = string.Empty;
                                barCodeMsg.FSRCID = string.Empty;
                                barCodeMsg.FSRCBILLNO = string.Empty;
                                barCodeMsg.FSRCENTRYID = 0;
                                barCodeMsg.FSRCDETAILID = string.Empty;
                            }

                            // Box-level item fields come from the client barcode and the
                            // department from the bill header, mirroring the plain-code message.
                            barCodeMsg.FDEPTID = callBillInfo.FWORKSHOPID;
                            barCodeMsg.FBARCODE = barcode.FBARCODE;
                            barCodeMsg.FMATERIALID = barcode.FMATERIALID;
                            barCodeMsg.FITEMNUMBER = barcode.FMATERIALNUMBER;
                            barCodeMsg.FITEMNAME = barcode.FMATERIALNAME;
                            barCodeMsg.FSPECIFICATION = barcode.FSPECIFICATION;
                            barCodeMsg.FLOT = barcode.FLOT;
                            barCodeMsg.FSTOCKSTATUS = barcode.FSTOCKSTATUS;
                            barCodeMsg.FKID = barcode.FKID;
                            barCodeMsg.FINBOX = barcode.FINBOX.ToInt();
                            barCodeMsg.FAUXPROPID = barcode.FAUXPROPID;
                            barCodeMsg.FAUXPROPNAME = barcode.FAUXPROPNAME;
                            barCodeMsg.FISKFPERIOD = barcode.FISKFPERIOD;
                            barCodeMsg.FKFPERIOD = barcode.FKFPERIOD;
                            barCodeMsg.FKFUNIT = barcode.FKFUNIT;
                            if (!barcode.FKFDATE.IsNullOrEmpty())
                            {
                                barCodeMsg.FKFDATE = barcode.FKFDATE;
                            }
                            if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                            {
                                barCodeMsg.FUSEFULDATE = barcode.FUSEFULDATE;
                            }

                            barCodeMsg.FBASEQTY = barcode.FBASEQTY;
                            barCodeMsg.FBASEUNITID = barcode.FBASEUNITID;
                            barCodeMsg.FQTY = barcode.FQTY;
                            barCodeMsg.FUNITID = barcode.FUNITID;
                            barCodeMsg.FUNITNAME = barcode.FUNITNAME;
                            barCodeMsg.FSTOCKID = barcode.FSTOCKID;
                            barCodeMsg.FSTOCKNAME = barcode.FSTOCKNAME;
                            barCodeMsg.FSTOCKLOCID = barcode.FSTOCKLOCID;
                            barCodeMsg.FSTOCKLOCNAME = barcode.FSTOCKLOCNAME;
                            barCodeMsg.FCOMPANYID = callBillInfo.FCOMPANYID;
                            barCodeMsg.FISSECUNIT = barcode.FISSECUNIT;
                            barCodeMsg.FSECUNITQTY = barcode.FSECUNITQTY;
                            barCodeMsg.FSECUNITID = barcode.FSECUNITID;
                            barCodeMsg.FOWNERTYPEID = barcode.FOWNERTYPEID;
                            barCodeMsg.FOWNERID = barcode.FOWNERID;
                            barCodeMsg.FKEEPERTYPEID = barcode.FKEEPERTYPEID;
                            barCodeMsg.FKEEPERID = barcode.FKEEPERID;

                            

                            // The box itself gets no barcode row. One row per child is queued with
                            // the box code in FBOXBARCODE, which is why the repeat check also
                            // compares codes against that column. The quantity checks above used
                            // the client's box quantity, while these rows store each child's own
                            // quantities.
                            foreach (var subBarcode in barcodes)
                            {
                                sql = @"INSERT INTO dbo.T_PRD_CALLENTRY1
                                (
                                    FAUXPROPID
                                  , FBARCODE
                                  , FLOT
                                  , FLOTID
                                  , FMATERIALID
                                  , FSTOCKID
                                  , FSTOCKLOCID
                                  , FUNITID
                                  , FSUPPLYID
                                  , FBASEUNITID
                                  , FQTY
                                  , FBASEUNITQTY
                                  , FISBOX
                                  , FBARTYPE
                                  , FBOXBARCODE
                                  , FKEEPERID
                                  , FKEEPERTYPEID
                                  , FOWNERID
                                  , FOWNERTYPEID
                                  , FSECUNITID
                                  , FSECUNITQTY
                                  , FSTOCKSTATUSID
                                  , FINTERID
                                  , FENTRYID
                                  , FBODYID
                                  , FDETAILID
                                  , FSTATUS
                                  , FDELETED
                                  , FCOMPANYID
                                  , C_YMD
                                  , C_USER
                                  , M_YMD
                                  , M_USER
                                  , UID";

                                // As for plain codes, date columns appear only when the child row
                                // has them, and their values follow in the same order after
                                // formatting.
                                if (!subBarcode.FKFDATE.IsNullOrEmpty())
                                {
                                    sql += ",FKFDATE";
                                }

                                if (!subBarcode.FUSEFULDATE.IsNullOrEmpty())
                                {
                                    sql += ",FUSEFULDATE";
                                }

                                // One more placeholder than the plain-code template, because
                                // FBOXBARCODE is filled here: {12} is the box code, later fields
                                // shift up by one, and the list ends at {27}.
                                sql += @") VALUES
                                (
                                    '{0}'                 -- FAUXPROPID - varchar(50)
                                  , '{1}'                   -- FBARCODE - varchar(50)
                                  , '{2}'                       -- FLOT - varchar(50)
                                  , ''                                     -- FLOTID - varchar(50)
                                  , '{3}'                -- FMATERIALID - varchar(50)
                                  , '{4}'                   -- FSTOCKID - varchar(50)
                                  , '{5}'                -- FSTOCKLOCID - varchar(50)
                                  , '{6}'                    -- FUNITID - varchar(50)
                                  , ''                                     -- FSUPPLYID - varchar(50)
                                  , '{7}'                -- FBASEUNITID - varchar(50)
                                  ,  {8}                        -- FQTY - decimal(24, 6)
                                  ,  {9}                    -- FBASEUNITQTY - decimal(24, 6)
                                  ,  {10}                      -- FISBOX - bit
                                  ,  {11}                    -- FBARTYPE - int
                                  , '{12}'                   -- FBOXBARCODE - varchar(50)
                                  , '{13}'                  -- FKEEPERID - varchar(50)
                                  , '{14}'              -- FKEEPERTYPEID - varchar(50)
                                  , '{15}'                   -- FOWNERID - varchar(50)
                                  , '{16}'               -- FOWNERTYPEID - varchar(50)
                                  , '{17}'                 -- FSECUNITID - varchar(50)
                                  ,  {18}                 -- FSECUNITQTY - decimal(24, 6)
                                  , '{19}'             -- FSTOCKSTATUSID - varchar(50)
                                  , '{20}'             -- FINTERID - varchar(50)
                                  ,  {21}                -- FENTRYID - int
                                  , '{22}'  -- FBODYID - varchar(50)
                                  , '{23}'     -- FDETAILID - varchar(50)
                                  , 40                                  -- FSTATUS - int
                                  , 0                                   -- FDELETED - bit
                                  , '{24}'         -- FCOMPANYID - varchar(50)
                                  , GETDATE()                           -- C_YMD - datetime
                                  , '{25}'                -- C_USER - varchar(20)
                                  , GETDATE()                           -- M_YMD - datetime
                                  , '{26}'                -- M_USER - varchar(20)
                                  , '{27}'";

                                // Each child consumes one barcodeEntrySeq. Example: an entry with
                                // 2 existing rows and a box of 3 children gives FENTRYID 2, 3 and
                                // 4; a plain code after it in the same entry would get 5.
                                sql = string.Format(sql, EscapeSql(subBarcode.FAUXPROPID), EscapeSql(subBarcode.FBARCODE), EscapeSql(subBarcode.FLOT),
                                    EscapeSql(subBarcode.FMATERIALID), EscapeSql(subBarcode.FSTOCKID), EscapeSql(subBarcode.FSTOCKLOCID),
                                    EscapeSql(subBarcode.FUNITID), EscapeSql(subBarcode.FBASEUNITID), subBarcode.FQTY, subBarcode.FBASEQTY,
                                    subBarcode.FISBOX.ToInt(), subBarcode.FBARTYPE, EscapeSql(barcode.FBARCODE),
                                    EscapeSql(subBarcode.FKEEPERID), EscapeSql(subBarcode.FKEEPERTYPEID), EscapeSql(subBarcode.FOWNERID),
                                    EscapeSql(subBarcode.FOWNERTYPEID), EscapeSql(subBarcode.FSECUNITID), subBarcode.FSECUNITQTY,
                                    EscapeSql(subBarcode.FSTOCKSTATUSID), EscapeSql(callBill.CallBillId),
                                    barcodeEntrySeq++, EscapeSql(callBillEntry.CallBillDetailId), Guid.NewGuid().ToStringEx(), EscapeSql(callBillInfo.FCOMPANYID),
                                    LoginInfo.UserID, LoginInfo.UserID, Guid.NewGuid().ToStringEx());

                                if (!subBarcode.FKFDATE.IsNullOrEmpty())
                                {
                                    // Child dates come from the barcode table and are reformatted
                                    // through ToDateTime before being quoted into the statement.
                                    sql += $", '{subBarcode.FKFDATE.ToDateTime()}'";
                                }

                                if (!subBarcode.FUSEFULDATE.IsNullOrEmpty())
                                {
                                    sql += $", '{subBarcode.FUSEFULDATE.ToDateTime()}'";
                                }

                                sql += ")";

                                //变更记录
                                records.Add(sql);

                                // Child message built like the box message, but from the child's
                                // database values.
                                var subBarCodeMsg = new BarCodeMsg<BD_BARCODERS2>();

                                if (callBillInfo.FBILLTYPEID == "1")
                                {
                                    //来源生产任务单
                                    subBarCodeMsg.FSRCINFO = new BD_BARCODERS2();
                                    subBarCodeMsg.FSRCINFO.FMOID = callBillInfo.FMOID;
                                    subBarCodeMsg.FSRCINFO.FMOBILLNO = callBillInfo.FMOBILLNO;
                                    subBarCodeMsg.FSRCINFO.FMOENTRYID = callBillInfo.FMOENTRYSEQ;
                                    subBarCodeMsg.FSRCINFO.FMODETAILID = callBillInfo.FMOENTRYID;
                                    subBarCodeMsg.FSRCINFO.FPPBOMID = entryInfo.FPPBOMID;
                                    subBarCodeMsg.FSRCINFO.FPPBOMBILLNO = entryInfo.FPPBOMBILLNO;
                                    subBarCodeMsg.FSRCINFO.FPPBOMDETAILID = entryInfo.FPPBOMENTRYID;
                                    subBarCodeMsg.FSRCINFO.FPPBOMENTRYID = entryInfo.FPPBOMENTRYSEQ;
                                    subBarCodeMsg.FSRCFORMID = "PRD_MO";
                                    subBarCodeMsg.FSRCNAME = "生产任务单";
                                    subBarCodeMsg.FSRCID = callBillInfo.FMOID;
                                    subBarCodeMsg.FSRCBILLNO = callBillInfo.FMOBILLNO;
                                    subBarCodeMsg.FSRCENTRYID = callBillInfo.FMOENTRYSEQ;
                                    subBarCodeMsg.FSRCDETAILID = callBillInfo.FMOENTRYID;
                                }
                                else
                                {
                                    //没有来源单据
                                    subBarCodeMsg.FSRCINFO = new BD_BARCODERS2();
                                    subBarCodeMsg.FSRCINFO.FMOID = string.Empty;
                                    subBarCodeMsg.FSRCINFO.FMOBILLNO = string.Empty;
                                    subBarCodeMsg.FSRCINFO.FMOENTRYID = 0;
                                    subBarCodeMsg.FSRCINFO.FMODETAILID = string.Empty;
                                    subBarCodeMsg.FSRCINFO.FPPBOMID = string.Empty;
                                    subBarCodeMsg.FSRCINFO.FPPBOMBILLNO = string.Empty;
                                    subBarCodeMsg.FSRCINFO.FPPBOMDETAILID = string.Empty;
                                    subBarCodeMsg.FSRCINFO.FPPBOMENTRYID = 0;
                                    subBarCodeMsg.FSRCFORMID = string.Empty;
                                    subBarCodeMsg.FSRCNAME = string.Empty;
                                    subBarCodeMsg.FSRCID = string.Empty;
                                    subBarCodeMsg.FSRCBILLNO = string.Empty;
                                    subBarCodeMsg.FSRCENTRYID = 0;
                                    subBarCodeMsg.FSRCDETAILID = string.Empty;
                                }

                                // Department and company still come from the bill header; every
                                // item field below comes from the child row read from the
                                // database.
                                subBarCodeMsg.FDEPTID = callBillInfo.FWORKSHOPID;
                                subBarCodeMsg.FBARCODE = subBarcode.FBARCODE;
                                subBarCodeMsg.FMATERIALID = subBarcode.FMATERIALID;
                                subBarCodeMsg.FITEMNUMBER = subBarcode.FMATERIALNUMBER;
                                subBarCodeMsg.FITEMNAME = subBarcode.FMATERIALNAME;
                                subBarCodeMsg.FSPECIFICATION = subBarcode.FSPECIFICATION;
                                subBarCodeMsg.FLOT = subBarcode.FLOT;
                                subBarCodeMsg.FSTOCKSTATUS = subBarcode.FSTOCKSTATUS;
                                subBarCodeMsg.FKID = subBarcode.FKID;
                                subBarCodeMsg.FINBOX = subBarcode.FINBOX.ToInt();
                                subBarCodeMsg.FAUXPROPID = subBarcode.FAUXPROPID;
                                subBarCodeMsg.FAUXPROPNAME = subBarcode.FAUXPROPNAME;
                                subBarCodeMsg.FISKFPERIOD = subBarcode.FISKFPERIOD;
                                subBarCodeMsg.FKFPERIOD = subBarcode.FKFPERIOD;
                                subBarCodeMsg.FKFUNIT = subBarcode.FKFUNIT;
                                if (!subBarcode.FKFDATE.IsNullOrEmpty())
                                {
                                    subBarCodeMsg.FKFDATE = subBarcode.FKFDATE;
                                }
                                if (!subBarcode.FUSEFULDATE.IsNullOrEmpty())
                                {
                                    subBarCodeMsg.FUSEFULDATE = subBarcode.FUSEFULDATE;
                                }

                                subBarCodeMsg.FBASEQTY = subBarcode.FBASEQTY;
                                subBarCodeMsg.FBASEUNITID = subBarcode.FBASEUNITID;
                                subBarCodeMsg.FQTY = subBarcode.FQTY;
                                subBarCodeMsg.FUNITID = subBarcode.FUNITID;
                                subBarCodeMsg.FUNITNAME = subBarcode.FUNITNAME;
                                subBarCodeMsg.FSTOCKID = subBarcode.FSTOCKID;
                                subBarCodeMsg.FSTOCKNAME = subBarcode.FSTOCKNAME;
                                subBarCodeMsg.FSTOCKLOCID = subBarcode.FSTOCKLOCID;
                                subBarCodeMsg.FSTOCKLOCNAME = subBarcode.FSTOCKLOCNAME;
                                subBarCodeMsg.FCOMPANYID = callBillInfo.FCOMPANYID;
                                subBarCodeMsg.FISSECUNIT = subBarcode.FISSECUNIT;
                                subBarCodeMsg.FSECUNITQTY = subBarcode.FSECUNITQTY;
                                subBarCodeMsg.FSECUNITID = subBarcode.FSECUNITID;
                                subBarCodeMsg.FOWNERTYPEID = subBarcode.FOWNERTYPEID;
                                subBarCodeMsg.FOWNERID = subBarcode.FOWNERID;
                                subBarCodeMsg.FKEEPERTYPEID = subBarcode.FKEEPERTYPEID;
                                subBarCodeMsg.FKEEPERID = subBarcode.FKEEPERID;
                             
                                // Children attach to the box message's FBOXINFO list, not to the
                                // request directly.
                                barCodeMsg.FBOXINFO.Add(subBarCodeMsg);
                                // Recorded so that a later barcode in this submission equal to a
                                // child code is refused; the result of Add is not checked here, so
                                // this line only feeds later checks.
                                submittedBarcodes.Add(subBarcode.FBARCODE);

                            }

                            // The box message is added once, after all its children are attached.
                            request.barcodeList.Add(barCodeMsg);
                        }
                    }



                    //更新叫料单子表数据

                    sql = $@"UPDATE T_PRD_CALLENTRY 
                             SET FHANGQTY=FHANGQTY-{currentQty}
                                ,FHANGBASEQTY=FHANGBASEQTY-{currentBaseQty}
                                ,FPICKEDQTY=FPICKEDQTY+{currentQty}
                                ,FPICKEDBASEQTY=FPICKEDBASEQTY+{currentBaseQty}
                             WHERE FDETAILID='{EscapeSql(callBillEntry.CallBillDetailId)}'";

                    // This update goes in the bill's transaction with the barcode rows, using
                    // the quantities summed from the client. Example: with 100 hanging and 20
                    // picked, issuing 30 leaves 70 hanging and 50 picked.
                    records.Add(sql);


                }

                //执行叫料
                if (records.Count > 0 && await _callMaterialRepository.ExecuteTransactionAsync(records) <= 0)
                {
                    // A transaction result of zero or less is thrown as an exception instead
                    // of being returned as a message. Bills committed before this point remain.
                    throw new O3AppException("事务执行成功但是没有行被影响！");
                }

                //判断是否需要更新表头发料完成

                sql = $"SELECT * FROM T_PRD_CALLENTRY WHERE FINTERID='{EscapeSql(callBill.CallBillId)}'";
                // Reread after the commit, so FHANGQTY reflects this submission's updates; every
                // line of the bill is read, including lines not submitted now.
                var entries = _callMaterialRepository.SqlQuery<CallMaterialBillEntryInfo>(sql);
                // Counts lines of the bill that count as finished.
                int i = 0;
                foreach (var item in entries)
                {
                    // For a detail id that is not recorded, the lookup gives
                    // default(KeyValuePair<string,bool>), a null key with a false value; record is
                    // only ever given true values.
                    var check = record.FirstOrDefault(o => o.Key.Equals(item.FDETAILID));
                    if (!check.IsNullOrEmpty())
                    {
                        // A recorded line is finished because its issued base quantity exactly
                        // matched its hanging base quantity.
                        if (check.Value)
                        {
                            i++;
                        }
                    }
                    else if (item.FHANGQTY == 0)
                    {
                        // An unrecorded line counts as finished when its hanging unit quantity,
                        // not its base quantity, is zero after the commit. Example: line A
                        // recorded, B hanging 0 and C hanging 5 give i = 2 of 3, so the header
                        // stays open.
                        i++;
                    }
                }

                // A bill whose entry query returns no lines gives 0 == 0 and is marked issued as
                // well.
                if (i == entries.Count)
                {
                    // Runs as its own statement after the transaction; if it fails, the barcode
                    // rows and quantity updates are already committed.
                    sql = $"UPDATE T_PRD_CALL SET FISISSUE = 1 WHERE FINTERID='{EscapeSql(callBill.CallBillId)}'";
                    await _callMaterialRepository.ExecuteSqlAsync(sql);
                }



                //触发发料业务逻辑



                var pickResult= await _pickMtrlService.PickMtrlSubmit(request);

                // Each bill adds its own segment to Message, so a multi-bill submission returns
                // all outcomes joined together. A failed pick does not undo the committed rows or
                // the issued flag. On success the pick result's "data" entry is read, so it must
                // be present.
                result.Message += "发料单号" + callBill.CallBillNo +
                                  (pickResult.Status == RetStatus.Failure
                                      ? "失败:" + pickResult.Message
                                      : "成功:" + pickResult.Data["data"].ToStringEx());

            }

            // Success is reported once all bills are processed, even when some pick requests
            // failed; each bill's outcome shows only in the text.
            result.Status = RetStatus.Success;
            // The "data" entry holds the fixed success text followed by every bill's segment.
            result.Data.Add("data", "发料成功！" + result.Message);
            return result;
        }

        /// <summary>
        /// 条码查询
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public async Task<RetMessage> CallMaterialQueryBarcode(string barcode)
        {
            // Stays a failure unless JudgeBarcode finds no problem with the lookup result.
            var result = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = String.Empty,
                Data = new Dictionary<string, object>(),
            };

            // Exact lookup of one code in T_BD_BARCODERS, with names for material, units, stock,
            // location, auxiliary property and stock status resolved through LEFT JOINs; the stock
            // status joins on its number rather than its id.
            string sql = $@"SELECT
                       T1.FBARCODE
                     , T1.FBARTYPE
                     , T1.FBARCODESTATUS
                     , T1.FISBOX
                     , T1.FISMIX
                     , T1.FBOXCODETYPE
                     , T1.FINBOX
                     , T1.FSTOCKSTATUS
                     , T1.FSTOCKSTATUSID
                     , T8.FNAME AS FSTOCKSTATUSNAME
                     , T1.FMATERIALID
                     , T2.FNUMBER AS FMATERIALNUMBER
                     , T2.FNAME AS FMATERIALNAME
                     , T2.FSPECIFICATION
                     , T1.FLOT
                     , T1.FAUXPROPID
                     , T7.FNAME AS FAUXPROPNAME
                     , T1.FBASEQTY
                     , T1.FBASEUNITID
                     , T4.FNUMBER AS FBASEUNITNUMBER
                     , T4.FNAME AS FBASEUNITNAME
                     , T1.FQTY
                     , T1.FUNITID
                     , T3.FNUMBER AS FUNITNUMBER
                     , T3.FNAME AS FUNITNAME
                     , T1.FSTOCKID
                     , T5.FNUMBER AS FSTOCKNUMBER
                     , T5.FNAME AS FSTOCKNAME
                     , T1.FSTOCKLOCID
                     , T6.FNAME AS FSTOCKLOCNAME
                     , T1.FKFDATE
                     , T1.FUSEFULDATE
                     , T1.FKEEPERID
                     , T1.FKEEPERTYPEID
                     , T1.FOWNERID
                     , T1.FOWNERTYPEID
                     , T1.FDELETED
                     , T1.FKID
                     , T2.FISSECUNIT
                     , T2.FKFPERIOD
                     , T2.FKFUNIT
                   FROM dbo.T_BD_BARCODERS T1
                   LEFT JOIN dbo.T_BD_MATERIAL T2
                       ON T2.FINTERID = T1.FMATERIALID
                   LEFT JOIN dbo.T_BD_UNIT T3
                       ON T3.FINTERID = T1.FUNITID
                   LEFT JOIN dbo.T_BD_UNIT T4
                       ON T4.FINTERID = T1.FBASEUNITID
                   LEFT JOIN dbo.T_BD_STOCK T5
                       ON T5.FINTERID = T1.FSTOCKID
                   LEFT JOIN dbo.T_BAS_FLEXVALUESDETAIL T6
                       ON T6.FINTERID = T1.FSTOCKLOCID
                   LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T7
                       ON T7.FINTERID = T1.FAUXPROPID
                   LEFT JOIN dbo.T_BD_STOCKSTATUS T8
                       ON T8.FNUMBER = T1.FSTOCKSTATUSID
                   LEFT JOIN dbo.T_BD_UNIT T9
                       ON T9.FINTERID = T1.FSECUNITID
                   WHERE T1.FBARCODE='{EscapeSql(barcode)}'";

            // The list may hold zero, one or several rows; JudgeBarcode decides which of these
            // cases are acceptable.
            var barcodeInfos = await _callMaterialRepository.SqlQueryAsync<CallMaterialBarcodeInfo>(sql);

            // An empty string means the barcode passed every check; otherwise the text is the
            // first reason found.
            string judgeMessage = JudgeBarcode(barcodeInfos);

            if (!judgeMessage.IsNullOrEmpty())
            {
                result.Message = judgeMessage;
                return result;
            }

            result.Status = RetStatus.Success;
            result.Message = "获取条码信息成功";
            // JudgeBarcode has ensured exactly one row, so index 0 is that barcode.
            result.Data.Add("data", barcodeInfos[0]);
            return result;
        }

        /// <summary>
        /// 开始配送
        /// </summary>
        /// <param name="billNo"></param>
        /// <returns></returns>
        public async Task<RetMessage> StartSend(string billNo)
        {
            // Failure until the operator check passes and the update has run.
            var result = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = String.Empty,
                Data = new Dictionary<string, object>(),
            };

            // A null or empty operator dictionary stops here with a message and no update; a
            // non-empty dictionary is then read by the key "WHY" below.
            if (LoginInfo.OperatorIdDic.IsNullOrEmpty() || LoginInfo.OperatorIdDic.Count() == 0)
            {
                result.Status = RetStatus.Failure;
                result.Message = "未找到承运人（业务员）信息！";
            }
            else
            {
                // Moves the bill to FRESPONSE 3, the state GetCallBillInfo lists in send mode, and
                // records the operator as carrier. The update matches by bill number and does not
                // look at the current response state.
                string sql = $@"UPDATE T_PRD_CALL 
                         SET FRESPONSE=3
                            ,FCARRIER='{LoginInfo.OperatorIdDic["WHY"]}'
                         WHERE FBILLNO='{EscapeSql(billNo)}'";

                // The affected row count is not examined, so an unknown bill number still reports
                // success.
                await _callMaterialRepository.ExecuteSqlAsync(sql);

                result.Status = RetStatus.Success;
                result.Message = "开始配送成功！";
                result.Data.Add("data", "开始配送成功！");
            }

            return result;
        }

        /// <summary>
        /// 送达
        /// </summary>
        /// <param name="billNo"></param>
        /// <returns></returns>
        public async Task<RetMessage> SendTo(List<string> billNo)
        {
            // Failure until every listed bill passes the state check and the update has run.
            var result = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = String.Empty,
                Data = new Dictionary<string, object>(),
            };

            // An empty list is refused before any query runs.
            if (billNo.Count < 1)
            {
                result.Message = "不存在一键送达的叫料单号！";
                return result;
            }

            // Reads the state of every listed bill in one query, with each number quoted and
            // escaped inside the IN list.
            string sql = $@"SELECT 
                          FBILLNO
                         ,FCLOSETIME 
                         ,FRESPONSE 
                         FROM T_PRD_CALL 
                         WHERE FBILLNO IN ({string.Join(",",billNo.Select(o=>$"'{EscapeSql(o)}'"))})";

            // Finds the first row whose FRESPONSE is anything other than 5, and one such bill
            // blocks the whole batch. Numbers with no row are not seen by this check, so they pass
            // and are simply not updated. Example: one bill at 5 and another at 3 are refused
            // because of the second; one bill at 5 plus an unknown number are accepted.
            var check = _callMaterialRepository.SqlQuery(sql).AsEnumerable().FirstOrDefault(o => !(o["FRESPONSE"].ToInt() == 5));

            if (check!=null)
            {
                // The message names only the first bill that failed the check.
                result.Message = $"叫料单：{check["FBILLNO"].ToStringEx()}送达失败,该单据未关闭！";
                return result;
            }

            // Every listed bill moves to FRESPONSE 4 in one statement, stamped with the
            // application server's local time written as text, not with the database clock.
            sql = $@"UPDATE T_PRD_CALL 
                     SET FRESPONSE=4
                        ,FSERVICETIME='{DateTime.Now}'
                     WHERE FBILLNO IN ({string.Join(",", billNo.Select(o => $"'{EscapeSql(o)}'"))})";

            // The affected row count is not examined.
            await _callMaterialRepository.ExecuteSqlAsync(sql);

            result.Status = RetStatus.Success;
            result.Message = "送达成功！";
            result.Data.Add("data", "送达成功！");

            return result;


        }


        /// <summary>
        /// 判断条码是否合格
        /// </summary>
        /// <param name="barcodeInfos"></param>
        /// <returns></returns>
        private string JudgeBarcode(List<CallMaterialBarcodeInfo> barcodeInfos)
        {
            // The empty string is the pass value the caller tests for.
            string result = "";

            // Checks run in a fixed order and the first failure wins, so a code that is both boxed
            // and deleted reports the boxed message.
            if (barcodeInfos == null || barcodeInfos.Count == 0)
            {
                result = "获取条码信息失败：未查询到任何条码！";
                return result;
            }

            // More than one row for a code is refused instead of picking one of them.
            if (barcodeInfos.Count > 1)
            {
                result = "查询到了多行条码记录！";
                return result;
            }

            var barcodeInfo = barcodeInfos[0];

            // Mixed boxes are rejected before the in-box test is reached.
            if (barcodeInfo.FISMIX)
            {
                result = "当前不支持混装箱码！";
                return result;
            }

            // A code that sits inside a box cannot be issued on its own here.
            if (barcodeInfo.FINBOX)
            {
                result = "该条码被装箱，请先拆箱！";
                return result;
            }

            // The stock status must equal StockStatus.IN compared as an integer.
            if (barcodeInfo.FSTOCKSTATUS != (int)StockStatus.IN)
            {
                result = "该条码非在库状态！";
                return result;
            }

            // The deleted flag is checked last, after the status checks.
            if (barcodeInfo.FDELETED)
            {
                result = "该条码已禁用！";
                return result;
            }

            return result;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value stays inside a quoted SQL literal; for
            // example AB'C becomes AB''C. Null stays null, which string interpolation writes as
            // nothing, so the statement then holds ''. Nothing else is altered, so the result fits
            // only between single quotes.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(object value)
        {
            // Arguments whose static type is not string arrive here and are turned into text with
            // ToStringEx before the quote doubling; string arguments bind to the more specific
            // overload above.
            return EscapeSql(value.ToStringEx());
        }

    }
}
