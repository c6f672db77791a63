/*
 * Lists material-call bills with their lines, checks scanned barcodes, moves bills through the
 * delivery states, and issues stock against them. All queries and updates are SQL text built by
 * concatenation and string.Format, with string values passed through EscapeSql first.
 * CallMaterialSubmit is the main path. For each bill it checks quantities and barcodes, queues
 * INSERTs into T_PRD_CALLENTRY1 and UPDATEs of T_PRD_CALLENTRY, runs them as one transaction, may
 * flag the bill as issued, and then posts a BarCodeMsg request to IPickMtrlService.PickMtrlSubmit.
 * The FRESPONSE column is the state the other methods share: GetCallBillInfo filters on 2, 3 or 5,
 * StartSend writes 3, and SendTo requires 5 and writes 4.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.Data;
namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// Registered as transient. The only instance state is the two injected services.
    /// </summary>
    [MapTo(typeof(ICallMaterialService), ServiceLifetime.Transient)]
    public class CallMaterialService: ServiceBase<BaseEntity, ICallMaterialRepository>, ICallMaterialService
    {
        /// <summary>
        /// Same repository instance handed to Init; every SQL statement in this class goes through
        /// this field.
        /// </summary>
        private ICallMaterialRepository _callMaterialRepository;
        /// <summary>
        /// Used once, at the end of each bill in CallMaterialSubmit, to post the issue request
        /// built from the submitted barcodes.
        /// </summary>
        private IPickMtrlService _pickMtrlService;
        public CallMaterialService(ICallMaterialRepository callMaterialRepository,IPickMtrlService pickMtrlService)

        {
            // Init receives the same repository that is kept in the field below.
            this.Init(callMaterialRepository);
            this._callMaterialRepository = callMaterialRepository;
            this._pickMtrlService = pickMtrlService;

        }
        /// <summary>
        /// Returns Status 1 with Data["data"] set to the matching heads, each holding all of its
        /// lines. There is no failure branch apart from exceptions, so an empty result still
        /// reports success.
        /// </summary>
        public async Task<RetMessage> GetCallBillInfo(GetCallMaterialBillInfoPara para)
        {
            // Status starts at 0 and is raised to 1 only after both queries have completed.
            RetMessage result = new RetMessage { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };

            // The three arguments fill FRESPONSE, FCOMPANYID and FISISSUE. FRESPONSE is 5 when
            // type is 2; otherwise it is 3 when IsSend is true and 2 when it is false. FISISSUE is
            // 0 only when type is 0, else 1. For example, type 1 with IsSend true gives
            // FRESPONSE=3 AND FISISSUE=1, and type 0 with IsSend false gives FRESPONSE=2 AND
            // FISISSUE=0. FBILLTYPENAME is NULL for any FBILLTYPEID other than '1' or '2'.
            string sql = string.Format(@"SELECT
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
                         WHERE T1.FRESPONSE={0} 
                               AND T1.FCOMPANYID='{1}' AND T1.FISISSUE={2}", (para.type == 2 ? 5 : (para.IsSend ? 3 : 2)), EscapeSql(para.CompanyId), (para.type == 0 ? para.type : 1));

            // Each optional filter is added only when its value is non-empty, so an otherwise
            // empty para keeps just the three fixed conditions.
            sql += para.BillNo.IsNullOrEmpty() ? "" : "\n AND T1.FBILLNO='" + EscapeSql(para.BillNo) + "'";
            sql += para.MoBillNo.IsNullOrEmpty() ? "" : "\n AND T1.FMOBILLNO='" + EscapeSql(para.MoBillNo) + "'";
            // WorkShop is matched against the work resource number (T3.FNUMBER), not the
            // department joined as T2.
            sql += para.WorkShop.IsNullOrEmpty() ? "" : "\n AND T3.FNUMBER='" + EscapeSql(para.WorkShop) + "'";
            // With IsSend set, only bills whose FCARRIER equals the current operator's "WHY" entry
            // are returned; this is the value StartSend writes.
            sql += para.IsSend ? "\n AND T1.FCARRIER='" + EscapeSql(LoginInfo.OperatorIdDic["WHY"].ToStringEx()) + "'" : "";

            // Heads are read asynchronously, but their lines are then read with one synchronous
            // query per head.
            List<CallMaterialBillHeadInfo> billHeads = await _callMaterialRepository.SqlQueryAsync<CallMaterialBillHeadInfo>(sql);
            foreach (var headInfo in billHeads)
            {
                // Lines are selected by the head's FINTERID, so every line of the bill comes back.
                // CallMaterialSubmit, by contrast, reads only the submitted detail ids.
                sql = @"SELECT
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
                         WHERE T1.FINTERID='" + EscapeSql(headInfo.FINTERID) + "'";
                List<CallMaterialBillEntryInfo> entries = this._callMaterialRepository.SqlQuery<CallMaterialBillEntryInfo>(sql);
                // AddRange requires each head's Entries list to already be non-null.
                headInfo.Entries.AddRange(entries);
            }
            result.Status = 1;
            result.Message = "获取叫料单信息成功！";
            // Callers read the head list under the "data" key.
            result.Data.Add("data", billHeads);
            return result;
        }

        /// <summary>
        /// Bills are processed in list order, and each bill's writes commit in their own
        /// transaction before the next bill starts. An early return or exception on a later bill
        /// therefore leaves the earlier bills written and posted. The outcome of each
        /// PickMtrlSubmit call is only appended to Message, and Status becomes 1 once the loop
        /// finishes.
        /// </summary>
        public async Task<RetMessage> CallMaterialSubmit(List<CallMaterialSubmitHead> callBills)
        {
            // Status stays 0 on every early return inside the loop.
            RetMessage result = new RetMessage { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            foreach (var callBill in callBills)
            {
                // Gathers one BarCodeMsg per loose barcode and one per box, with the box contents
                // nested inside. It is posted only after this bill's transaction has run.
                InputBarCode<BD_BARCODERS2> request = new InputBarCode<BD_BARCODERS2>();
                request.barcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();
                // The head is looked up by the submitted CallBillId, not by bill number.
                string sql = @"SELECT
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
                         WHERE T1.FINTERID='" + EscapeSql(callBill.CallBillId) + "'";
                var callBillInfo = (await _callMaterialRepository.SqlQueryAsync<CallMaterialBillHeadInfo>(sql)).FirstOrDefault();
                // A missing head ends the whole call with Status 0. This assignment replaces any
                // messages gathered for earlier bills.
                if (callBillInfo == null)
                {
                    result.Message = "未找到单号为" + callBill.CallBillNo + "的叫料单！";
                    return result;
                }
                // The issue request takes its organisation from the bill's company and today's
                // date as text.
                request.orgID = callBillInfo.FCOMPANYID;
                request.FDate = TypeExtend.ToStringEx(DateTime.Today);
                // Only the submitted lines are read, through an IN list of quoted detail ids.
                // Lines of the bill that were not submitted are neither checked nor updated.
                sql = @"SELECT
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
                         WHERE T1.FDETAILID IN (" + string.Join(",", callBill.Entries.Select(o => "'" + EscapeSql(o.CallBillDetailId) + "'")) + ")";
                List<CallMaterialBillEntryInfo> callBillEntryInfos = this._callMaterialRepository.SqlQuery<CallMaterialBillEntryInfo>(sql);
                // Replaces the head's lines with only the submitted ones.
                callBillInfo.Entries = callBillEntryInfos;
                // Barcodes already stored against this bill, either as a loose code (FBARCODE) or
                // as the box a stored code came in (FBOXBARCODE). The table is read once per bill,
                // so rows queued in this call are not in it; submittedBarcodes covers those.
                var scannedBarcodeTable = this._callMaterialRepository.SqlQuery("SELECT FBARCODE,FBOXBARCODE FROM T_PRD_CALLENTRY1 WHERE FINTERID='" + EscapeSql(callBill.CallBillId) + "'").AsEnumerable().ToList();
                // Marks lines whose submitted base quantity equals their whole hang base quantity.
                // The closing check after the transaction reads it.
                Dictionary<string, bool> record = new Dictionary<string, bool>();
                // The ordered SQL batch run as one transaction: for each line, its barcode INSERTs
                // come first, then its quantity UPDATE.
                List<string> records = new List<string>();
                // Every barcode seen in this submission across all lines of the bill, including
                // the contents of boxes.
                HashSet<string> submittedBarcodes = new HashSet<string>();
                foreach (var callBillEntry in callBill.Entries)
                {
                    // A submitted detail id with no loaded line returns Status 0. Nothing queued
                    // for this bill has run yet, so none of it is written.
                    var entryInfo = callBillEntryInfos.FirstOrDefault(o => o.FDETAILID == callBillEntry.CallBillDetailId);
                    if (entryInfo == null)
                    {
                        result.Message = string.Format("未找到叫料单{0}第{1}行的信息", callBill.CallBillNo, callBillEntry.CallBillEntrySeq);
                        return result;
                    }
                    // The next FENTRYID for this line starts at the count of rows already stored
                    // for it and goes up by one per inserted row. For example, 3 existing rows
                    // give new rows 3, 4, 5. The count is taken before this bill's INSERTs run.
                    int barcodeEntrySeq = this._callMaterialRepository.SqlQuery("SELECT COUNT(*) FROM T_PRD_CALLENTRY1 WHERE FBODYID='" + EscapeSql(callBillEntry.CallBillDetailId) + "'").Rows[0][0].ToInt();
                    // Quantities come from the client's barcode list. A box counts with its own
                    // FQTY and FBASEQTY, not the sum of its contents.
                    decimal currentQty = callBillEntry.Barcodes.Sum(o => o.FQTY);
                    decimal currentBaseQty = callBillEntry.Barcodes.Sum(o => o.FBASEQTY);

                    // Example: with FHANGBASEQTY 10, barcodes of 4 and 7 sum to 11 and are
                    // rejected; 4 and 6 sum to 10, pass, and mark the line complete below.
                    if (currentBaseQty > entryInfo.FHANGBASEQTY)
                    {
                        result.Message = string.Format("发料超额：叫料单{0}第{1}行，物料：[{2}]批次：[{3}]辅助属性：[{4}]本次发料基本单位数量{5}大于目前挂起基本单位数量{6}", callBill.CallBillNo,
                            callBillEntry.CallBillEntrySeq, entryInfo.FMATERIALNAME, entryInfo.FLOT, entryInfo.FAUXPROPNAME, currentBaseQty, entryInfo.FHANGBASEQTY);
                        return result;
                    }

                    // Lines tied to a production BOM entry must also fit within that entry's
                    // current FNOPICKEDBASEQTY. Lines without FPPBOMENTRYID skip this check.
                    if (!entryInfo.FPPBOMENTRYID.IsNullOrEmpty())
                    {
                        // Rows[0] requires the BOM entry row to exist.
                        decimal ppbomNoPickedBaseQty = _callMaterialRepository.SqlQuery("SELECT FNOPICKEDBASEQTY FROM T_PRD_PPBOMENTRY WHERE FDETAILID='" + EscapeSql(entryInfo.FPPBOMENTRYID) + "'").Rows[0][0].ToDecimal();
                        if (currentBaseQty > ppbomNoPickedBaseQty)
                        {

                            result.Message = string.Format("发料超额：叫料单{0}第{1}行，物料：[{2}]批次：[{3}]辅助属性：[{4}]本次发料基本单位数量{5}大于对应用料清单{6}第{7}行目前未领基本单位数量{8}", callBill.CallBillNo,
                      callBillEntry.CallBillEntrySeq, entryInfo.FMATERIALNAME, entryInfo.FLOT, entryInfo.FAUXPROPNAME, currentBaseQty, entryInfo.FPPBOMBILLNO, entryInfo.FPPBOMENTRYSEQ, ppbomNoPickedBaseQty);
                            return result;
                        }
                    }

                    // Only an exact match counts as fully issued here. Dictionary.Add throws if
                    // the same detail id is submitted twice and both sums match.
                    if (currentBaseQty == entryInfo.FHANGBASEQTY)
                    {
                        record.Add(callBillEntry.CallBillDetailId, true);
                    }
                    // Every barcode of the line is checked and queued before the line's UPDATE is
                    // added.
                    foreach (var barcode in callBillEntry.Barcodes)
                    {
                        // Rejects a code that is already stored for this bill as a loose or box
                        // code, or that repeats within this submission. HashSet.Add both tests and
                        // records the code, so its first sighting passes.
                        if (scannedBarcodeTable.Any(o => o["FBARCODE"].ToStringEx() == barcode.FBARCODE || o["FBOXBARCODE"].ToStringEx() == barcode.FBARCODE) || !submittedBarcodes.Add(barcode.FBARCODE))
                        {
                            result.Message = "条码[" + barcode.FBARCODE + "]已被扫描发料，请重新提交！";
                            return result;
                        }
                        // Loose barcode: one INSERT and one BarCodeMsg, both built from the
                        // submitted barcode data.
                        if (!barcode.FISBOX)
                        {
                            // FKFDATE and FUSEFULDATE columns are added only when present. Their
                            // values are appended after string.Format in the same order, so the
                            // optional columns and values must stay aligned.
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
                            if (!barcode.FKFDATE.IsNullOrEmpty())
                            {
                                sql += @",FKFDATE";
                            }
                            if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                            {
                                sql += @",FUSEFULDATE";
                            }
                            // Placeholders {0}–{26} follow the EscapeSqlArgs positions below. The
                            // unquoted ones ({8}–{11}, {17}, {20}) take numbers, and FSTATUS and
                            // FDELETED are fixed literals. The VALUES list is left open for the
                            // optional dates and the closing parenthesis.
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

                            // barcodeEntrySeq++ passes the current sequence and then advances it.
                            // Two fresh GUIDs fill FDETAILID and UID, and the user id fills both
                            // C_USER and M_USER.
                            sql = string.Format(sql, EscapeSqlArgs(

                                                barcode.FAUXPROPID, //0
                                                barcode.FBARCODE, //1
                                                barcode.FLOT, //2
                                                barcode.FMATERIALID, //3
                                                barcode.FSTOCKID, //4
                                                barcode.FSTOCKLOCID, //5
                                                barcode.FUNITID, //6
                                                barcode.FBASEUNITID, //7
                                                barcode.FQTY, //8
                                                barcode.FBASEQTY, //9
                                                barcode.FISBOX.ToInt(), //10
                                                barcode.FBARTYPE, //11
                                                barcode.FKEEPERID, //12
                                                barcode.FKEEPERTYPEID, //13
                                                barcode.FOWNERID, //14
                                                barcode.FOWNERTYPEID, //15
                                                barcode.FSECUNITID, //16
                                                barcode.FSECUNITQTY, //17
                                                barcode.FSTOCKSTATUSID, //18
                                                callBill.CallBillId, //19
                                                barcodeEntrySeq++, //20
                                                callBillEntry.CallBillDetailId, //21
                                                TypeExtend.ToStringEx(Guid.NewGuid()), //22
                                                callBillInfo.FCOMPANYID, //23
                                                LoginInfo.UserID, //24
                                                LoginInfo.UserID,
                                                TypeExtend.ToStringEx(Guid.NewGuid()) //26
                                                ));

                            // Date values are appended after formatting, so they need no
                            // placeholders. Their order matches the optional columns added above.
                            if (!barcode.FKFDATE.IsNullOrEmpty())
                            {
                                sql += string.Format(", '{0}'", barcode.FKFDATE.ToDateTime());
                            }
                            if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                            {
                                sql += string.Format(", '{0}'", barcode.FUSEFULDATE.ToDateTime() );
                            }
                            // Closes the VALUES list opened in the template.
                            sql += ")";
                            // Queued only; the row is written when the bill's transaction runs.
                            records.Add(sql);
                            BarCodeMsg<BD_BARCODERS2> barCodeMsg = new BarCodeMsg<BD_BARCODERS2>();
                            // Bill type "1" copies production-order and BOM source references into
                            // the message: the sequence values go into the ...ENTRYID properties
                            // and the ids into the ...DETAILID properties.
                            if (callBillInfo.FBILLTYPEID == "1")
                            {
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
                                // Any other bill type sends empty strings and zeros for every
                                // source field.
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
                            // Department and company come from the call bill head; the remaining
                            // fields copy the submitted barcode.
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
                            // FINBOX is sent as an integer through ToInt.
                            barCodeMsg.FINBOX = barcode.FINBOX.ToInt();
                            barCodeMsg.FAUXPROPID = barcode.FAUXPROPID;
                            barCodeMsg.FAUXPROPNAME = barcode.FAUXPROPNAME;
                            barCodeMsg.FISKFPERIOD = barcode.FISKFPERIOD;
                            barCodeMsg.FKFPERIOD = barcode.FKFPERIOD;
                            barCodeMsg.FKFUNIT = barcode.FKFUNIT;
                            // Dates are set only when present; otherwise the message keeps its
                            // default value.
                            if (!barcode.FKFDATE.IsNullOrEmpty())
                            {
                                barCodeMsg.FKFDATE = barcode.FKFDATE;//批次_生产日期
                            }
                            if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                            {
                                barCodeMsg.FUSEFULDATE = barcode.FUSEFULDATE;//批次_有效期至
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

                            // The loose barcode's message is added straight to the request.
                            request.barcodeList.Add(barCodeMsg);
                        }
                        else
                        {
                            // Box barcode: its contents are read from the FBOXINFO XML in
                            // T_BD_BARCODERS4 using sp_xml_preparedocument and OPENXML over
                            // /BARCODE/DATA, and each child code is joined to T_BD_BARCODERS for
                            // its stock details. The XML FQTY is parsed but not selected, so
                            // quantities come from T_BD_BARCODERS. sp_xml_removedocument at the
                            // end releases the parsed document handle.
                            var detailBarcodeInfo = await _callMaterialRepository.SqlQueryAsync<CallMaterialBarcodeInfo>(@"DECLARE @idoc INT;
                                           DECLARE @doc XML;
                                           SELECT
                                               @doc = FBOXINFO
                                           FROM T_BD_BARCODERS4
                                           WHERE FBARCODE = '" + EscapeSql(barcode.FBARCODE) + @"';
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
                                           EXEC sp_xml_removedocument @idoc; --释放指针" + "");

                            // The box itself gets one BarCodeMsg, filled the same way as a loose
                            // code, but no INSERT; only its contents are stored.
                            BarCodeMsg<BD_BARCODERS2> barCodeMsg = new BarCodeMsg<BD_BARCODERS2>();
                            // Source references follow the same bill-type rule as the loose
                            // branch.
                            if (callBillInfo.FBILLTYPEID == "1")
                            {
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
                            // Department and company come from the head; the rest is copied from
                            // the submitted box barcode.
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
                                barCodeMsg.FKFDATE = barcode.FKFDATE;//批次_生产日期
                            }
                            if (!barcode.FUSEFULDATE.IsNullOrEmpty())
                            {
                                barCodeMsg.FUSEFULDATE = barcode.FUSEFULDATE;//批次_有效期至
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


                            // Each child code gets its own INSERT, with FBOXBARCODE set to the box
                            // code so a later submit of the box is caught by the FBOXBARCODE test
                            // above, and its own nested BarCodeMsg.
                            foreach (var info in detailBarcodeInfo)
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
                                // Optional date columns depend on the child's own dates, not the
                                // box's.
                                if (!info.FKFDATE.IsNullOrEmpty())
                                {
                                    sql += @",FKFDATE";
                                }
                                if (!info.FUSEFULDATE.IsNullOrEmpty())
                                {
                                    sql += @",FUSEFULDATE";
                                }
                                // Same layout as the loose INSERT but shifted by one: {12} now
                                // carries the box code into FBOXBARCODE, so the later placeholders
                                // run up to {27}.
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

                                // FENTRYID continues from the same counter, so loose codes and box
                                // children on one line get consecutive numbers.
                                sql = string.Format(sql, EscapeSqlArgs(

                                                    info.FAUXPROPID, //0
                                                    info.FBARCODE, //1
                                                    info.FLOT, //2
                                                    info.FMATERIALID, //3
                                                    info.FSTOCKID, //4
                                                    info.FSTOCKLOCID, //5
                                                    info.FUNITID, //6
                                                    info.FBASEUNITID, //7
                                                    info.FQTY, //8
                                                    info.FBASEQTY, //9
                                                    info.FISBOX.ToInt(), //10
                                                    info.FBARTYPE, //11
                                                    barcode.FBARCODE, //12
                                                    info.FKEEPERID, //13
                                                    info.FKEEPERTYPEID, //14
                                                    info.FOWNERID, //15
                                                    info.FOWNERTYPEID, //16
                                                    info.FSECUNITID, //17
                                                    info.FSECUNITQTY, //18
                                                    info.FSTOCKSTATUSID, //19
                                                    callBill.CallBillId, //20
                                                    barcodeEntrySeq++, //21
                                                    callBillEntry.CallBillDetailId, //22
                                                    TypeExtend.ToStringEx(Guid.NewGuid()), //23
                                                    callBillInfo.FCOMPANYID, //24
                                                    LoginInfo.UserID, //25
                                                    LoginInfo.UserID,
                                                    TypeExtend.ToStringEx(Guid.NewGuid()) //27
                                                    ));

                                // Child dates are appended in the same order as the optional
                                // columns.
                                if (!info.FKFDATE.IsNullOrEmpty())
                                {
                                    sql += string.Format(", '{0}'", info.FKFDATE.ToDateTime() );
                                }
                                if (!info.FUSEFULDATE.IsNullOrEmpty())
                                {
                                    sql += string.Format(", '{0}'", info.FUSEFULDATE.ToDateTime());
                                }
                                sql += ")";
                                // Queued with the rest of the bill's batch, ahead of the line's
                                // UPDATE.
                                records.Add(sql);
                                // The nested child message uses the same source-reference rule,
                                // with values taken from the child row.
                                BarCodeMsg<BD_BARCODERS2> detailBarCodeMsg = new BarCodeMsg<BD_BARCODERS2>();
                                if (callBillInfo.FBILLTYPEID == "1")
                                {
                                    detailBarCodeMsg.FSRCINFO = new BD_BARCODERS2();
                                    detailBarCodeMsg.FSRCINFO.FMOID = callBillInfo.FMOID;
                                    detailBarCodeMsg.FSRCINFO.FMOBILLNO = callBillInfo.FMOBILLNO;
                                    detailBarCodeMsg.FSRCINFO.FMOENTRYID = callBillInfo.FMOENTRYSEQ;
                                    detailBarCodeMsg.FSRCINFO.FMODETAILID = callBillInfo.FMOENTRYID;
                                    detailBarCodeMsg.FSRCINFO.FPPBOMID = entryInfo.FPPBOMID;
                                    detailBarCodeMsg.FSRCINFO.FPPBOMBILLNO = entryInfo.FPPBOMBILLNO;
                                    detailBarCodeMsg.FSRCINFO.FPPBOMDETAILID = entryInfo.FPPBOMENTRYID;
                                    detailBarCodeMsg.FSRCINFO.FPPBOMENTRYID = entryInfo.FPPBOMENTRYSEQ;
                                    detailBarCodeMsg.FSRCFORMID = "PRD_MO";
                                    detailBarCodeMsg.FSRCNAME = "生产任务单";
                                    detailBarCodeMsg.FSRCID = callBillInfo.FMOID;
                                    detailBarCodeMsg.FSRCBILLNO = callBillInfo.FMOBILLNO;
                                    detailBarCodeMsg.FSRCENTRYID = callBillInfo.FMOENTRYSEQ;
                                    detailBarCodeMsg.FSRCDETAILID = callBillInfo.FMOENTRYID;

                                }
                                else
                                {
                                    detailBarCodeMsg.FSRCINFO = new BD_BARCODERS2();
                                    detailBarCodeMsg.FSRCINFO.FMOID = string.Empty;
                                    detailBarCodeMsg.FSRCINFO.FMOBILLNO = string.Empty;
                                    detailBarCodeMsg.FSRCINFO.FMOENTRYID = 0;
                                    detailBarCodeMsg.FSRCINFO.FMODETAILID = string.Empty;
                                    detailBarCodeMsg.FSRCINFO.FPPBOMID = string.Empty;
                                    detailBarCodeMsg.FSRCINFO.FPPBOMBILLNO = string.Empty;
                                    detailBarCodeMsg.FSRCINFO.FPPBOMDETAILID = string.Empty;
                                    detailBarCodeMsg.FSRCINFO.FPPBOMENTRYID = 0;
                                    detailBarCodeMsg.FSRCFORMID = string.Empty;
                                    detailBarCodeMsg.FSRCNAME = string.Empty;
                                    detailBarCodeMsg.FSRCID = string.Empty;
                                    detailBarCodeMsg.FSRCBILLNO = string.Empty;
                                    detailBarCodeMsg.FSRCENTRYID = 0;
                                    detailBarCodeMsg.FSRCDETAILID = string.Empty;
                                }
                                // Department and company still come from the call bill head;
                                // everything else comes from the child row.
                                detailBarCodeMsg.FDEPTID = callBillInfo.FWORKSHOPID;

                                detailBarCodeMsg.FBARCODE = info.FBARCODE;
                                detailBarCodeMsg.FMATERIALID = info.FMATERIALID;
                                detailBarCodeMsg.FITEMNUMBER = info.FMATERIALNUMBER;
                                detailBarCodeMsg.FITEMNAME = info.FMATERIALNAME;
                                detailBarCodeMsg.FSPECIFICATION = info.FSPECIFICATION;
                                detailBarCodeMsg.FLOT = info.FLOT;
                                detailBarCodeMsg.FSTOCKSTATUS = info.FSTOCKSTATUS;
                                detailBarCodeMsg.FKID = info.FKID;
                                detailBarCodeMsg.FINBOX = info.FINBOX.ToInt();
                                detailBarCodeMsg.FAUXPROPID = info.FAUXPROPID;
                                detailBarCodeMsg.FAUXPROPNAME = info.FAUXPROPNAME;
                                detailBarCodeMsg.FISKFPERIOD = info.FISKFPERIOD;
                                detailBarCodeMsg.FKFPERIOD = info.FKFPERIOD;
                                detailBarCodeMsg.FKFUNIT = info.FKFUNIT;
                                if (!info.FKFDATE.IsNullOrEmpty())
                                {
                                    detailBarCodeMsg.FKFDATE = info.FKFDATE;//批次_生产日期
                                }
                                if (!info.FUSEFULDATE.IsNullOrEmpty())
                                {
                                    detailBarCodeMsg.FUSEFULDATE = info.FUSEFULDATE;//批次_有效期至
                                }
                                detailBarCodeMsg.FBASEQTY = info.FBASEQTY;
                                detailBarCodeMsg.FBASEUNITID = info.FBASEUNITID;
                                detailBarCodeMsg.FQTY = info.FQTY;
                                detailBarCodeMsg.FUNITID = info.FUNITID;
                                detailBarCodeMsg.FUNITNAME = info.FUNITNAME;
                                detailBarCodeMsg.FSTOCKID = info.FSTOCKID;
                                detailBarCodeMsg.FSTOCKNAME = info.FSTOCKNAME;
                                detailBarCodeMsg.FSTOCKLOCID = info.FSTOCKLOCID;
                                detailBarCodeMsg.FSTOCKLOCNAME = info.FSTOCKLOCNAME;
                                detailBarCodeMsg.FCOMPANYID = callBillInfo.FCOMPANYID;
                                detailBarCodeMsg.FISSECUNIT = info.FISSECUNIT;
                                detailBarCodeMsg.FSECUNITQTY = info.FSECUNITQTY;
                                detailBarCodeMsg.FSECUNITID = info.FSECUNITID;

                                detailBarCodeMsg.FOWNERTYPEID = info.FOWNERTYPEID;
                                detailBarCodeMsg.FOWNERID = info.FOWNERID;
                                detailBarCodeMsg.FKEEPERTYPEID = info.FKEEPERTYPEID;
                                detailBarCodeMsg.FKEEPERID = info.FKEEPERID;
                                // FBOXINFO must already be a list. Each child is nested under its
                                // box message rather than added to the request directly.
                                barCodeMsg.FBOXINFO.Add(detailBarCodeMsg);
                                // Recording the child means a later loose scan of the same code in
                                // this submission is rejected. The return value is not checked
                                // here.
                                submittedBarcodes.Add(detailBarCodeMsg.FBARCODE);

                            }
                            // The box message goes into the request only after all its children
                            // are attached.
                            request.barcodeList.Add(barCodeMsg);

                        }
                    }

                    //当前的单据体生成条码并更新挤压数量
                    //挤压数量必须更新！获取需要统计的数量

                    sql = string.Format(@"UPDATE T_PRD_CALLENTRY 
                             SET FHANGQTY=FHANGQTY-{0}
                                ,FHANGBASEQTY=FHANGBASEQTY-{1}
                                ,FPICKEDQTY=FPICKEDQTY+{2}
                                ,FPICKEDBASEQTY=FPICKEDBASEQTY+{3}
                             WHERE FDETAILID='{4}'", currentQty, currentBaseQty, currentQty, currentBaseQty, EscapeSql(callBillEntry.CallBillDetailId));
                    // Queued after the line's INSERTs. It moves currentQty and currentBaseQty from
                    // hang to picked; for example, hang 10 and picked 0 with 4 issued become hang
                    // 6 and picked 4.
                    records.Add(sql);

                }
                // The batch runs only if something was queued. A result of zero or less throws
                // O3AppException, which ends the call after earlier bills have already committed.
                if (records.Count > 0 && await _callMaterialRepository.ExecuteTransactionAsync(records) <= 0)
                {
                    throw new O3AppException("事务执行成功但是没有行被影响！");
                }
                // Every line of the bill is read again after the commit, so FHANGQTY reflects this
                // submit.
                sql = "SELECT * FROM T_PRD_CALLENTRY WHERE FINTERID='" + EscapeSql(callBill.CallBillId) + "'";
                List<CallMaterialBillEntryInfo> allBillEntry = _callMaterialRepository.SqlQuery<CallMaterialBillEntryInfo>(sql);
                // Counts lines that now count as done. A line marked in record counts; any other
                // line counts only when FHANGQTY is 0. For example, with 3 lines where one matched
                // exactly, one already had 0, and one has 2 left, itemCount is 2 and the bill is
                // not flagged.
                int itemCount = 0;
                foreach (var item in allBillEntry)
                {
                    // Pairs in record always hold true, so a found pair always counts.
                    KeyValuePair<string, bool> submitEntry = record.FirstOrDefault(o => o.Key.Equals(item.FDETAILID));
                    if (!submitEntry.IsNullOrEmpty())
                    {
                        if (submitEntry.Value)
                        {
                            ++itemCount;
                        }
                    }
                    else
                    {
                        if (item.FHANGQTY == 0)
                        {
                            ++itemCount;
                        }
                    }

                }
                //只有当单据行全部发完才设置整单结束
                if (itemCount == allBillEntry.Count)
                {
                    // Runs as a separate statement after the transaction, and only when every line
                    // of the bill counts as done.
                    sql = "UPDATE T_PRD_CALL SET FISISSUE = 1 WHERE FINTERID='" + EscapeSql(callBill.CallBillId) + "'";
                    await _callMaterialRepository.ExecuteSqlAsync(sql);
                }

                // Posting happens after the bill is committed and possibly flagged. A failed post
                // is reported in Message but does not undo those writes.
                RetMessage ret = await _pickMtrlService.PickMtrlSubmit(request);
                // On success, ret.Data must be a Dictionary holding "data". Each bill's outcome is
                // appended to the running Message.
                result.Message += "发料单号" + callBill.CallBillNo + (ret.Status == 0 ? "失败:" + ret.Message : "成功:" + ((Dictionary<string, object>)(ret.Data))["data"].ToStringEx());
            }
            // Set once every bill has been processed, whatever each bill's post returned.
            result.Status = 1;
            // Data["data"] repeats the accumulated per-bill messages after a fixed prefix.
            result.Data.Add("data", "发料成功！" + result.Message);

            return result;

        }
        /// <summary>
        /// Looks up one barcode together with its material, unit, stock, location, auxiliary
        /// property and stock-status names, then lets JudgeBarcode decide whether it can be used.
        /// </summary>
        public async Task<RetMessage> CallMaterialQueryBarcode(string barcode)
        {
            RetMessage result = new RetMessage { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            string sql = @"SELECT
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
                   WHERE T1.FBARCODE='" + EscapeSql(barcode) + "'";
            // Matching is on exact FBARCODE; any number of rows may come back and JudgeBarcode
            // handles the count.
            List<CallMaterialBarcodeInfo> barcodeInfoList = await _callMaterialRepository.SqlQueryAsync<CallMaterialBarcodeInfo>(sql);
            string msg = JudgeBarcode(barcodeInfoList);
            // A non-empty message means a check failed, so the call returns Status 0 with that
            // text.
            if (!msg.IsNullOrEmpty())
            {
                result.Message = msg;
                return result;
            }

            result.Status = 1;
            result.Message = "获取条码信息成功";
            // JudgeBarcode has ensured there is exactly one row, so index 0 is the barcode.
            result.Data.Add("data", barcodeInfoList[0]);
            return result;
        }

        /// <summary>
        /// Claims a call bill for delivery by the current operator.
        /// </summary>
        public async Task<RetMessage> StartSend(string billNo)
        {
            RetMessage result = new RetMessage { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };

            // A null or empty operator dictionary returns Status 0 without touching the bill.
            if (LoginInfo.OperatorIdDic.IsNullOrEmpty() || LoginInfo.OperatorIdDic.Count() == 0)
            {
                result.Status = 0;
                result.Message = "未找到承运人（业务员）信息！";
            }
            else
            {
                // Sets FRESPONSE to 3 and FCARRIER to the operator's "WHY" entry, which is the
                // same value GetCallBillInfo filters on when IsSend is set. The bill is matched by
                // FBILLNO.
                string sql = @"UPDATE T_PRD_CALL 
                         SET FRESPONSE=3
                            ,FCARRIER='" + EscapeSql(LoginInfo.OperatorIdDic["WHY"].ToStringEx()) + @"'
                         WHERE FBILLNO='" + EscapeSql(billNo) + "'";
                // The affected row count is not checked, so success is reported even when no bill
                // has this number.
                await _callMaterialRepository.ExecuteSqlAsync(sql);
                result.Status = 1;
                result.Message = "开始配送成功！";
                result.Data.Add("data", "开始配送成功！");
            }

            return result;
        }

        /// <summary>
        /// Marks a batch of bills as delivered, but only if every one of them is at FRESPONSE 5.
        /// </summary>
        public async Task<RetMessage> SendTo(List<string> billNo)
        {
            RetMessage result = new RetMessage { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };

            // billNo must not be null; an empty list returns Status 0.
            if (billNo.Count < 1)
            {
                result.Message = "不存在一键送达的叫料单号！";
                return result;
            }

            string sql = @"SELECT 
                          FBILLNO
                         ,FCLOSETIME 
                         ,FRESPONSE 
                         FROM T_PRD_CALL 
                         WHERE FBILLNO IN (" + string.Join(",", billNo.Select(o => "'" + EscapeSql(o) + "'")) + ")";

            // One query returns the current FRESPONSE of every listed bill that exists.
            var table = _callMaterialRepository.SqlQuery(sql);
            // The whole batch is rejected, naming the first offending bill, if any found bill has
            // an FRESPONSE other than 5. Listed numbers with no row are not reported, and the
            // update simply does not touch them.
            var noCloseBill = table.AsEnumerable().FirstOrDefault(o => o["FRESPONSE"].ToInt() != 5);
            if (noCloseBill != null)
            {
                result.Message = "叫料单：" + noCloseBill["FBILLNO"].ToStringEx() + "送达失败,该单据未关闭！";
                return result;
            }

            // All listed bills move to FRESPONSE 4 in a single statement, with FSERVICETIME
            // written from the text of DateTime.Now.
            sql = string.Format(@"UPDATE T_PRD_CALL 
                     SET FRESPONSE=4
                        ,FSERVICETIME='{0}'
                     WHERE FBILLNO IN ({1})", DateTime.Now, string.Join(",", billNo.Select(o => "'" + EscapeSql(o) + "'")));
            await _callMaterialRepository.ExecuteSqlAsync(sql);
            result.Status = 1;
            result.Message = "送达成功！";
            result.Data.Add("data", "送达成功！");

            return result;
        }

        /// <summary>
        /// Returns an empty string when the single row passes every check. Otherwise it returns the
        /// message for the first check that fails, in this order: no row, several rows, mixed box,
        /// packed in a box, FSTOCKSTATUS other than 1, deleted.
        /// </summary>
        private string JudgeBarcode(List<CallMaterialBarcodeInfo> barcodeInfos)
        {
            string msg = "";
            // A null list and an empty list both give the no-barcode message.
            if (barcodeInfos == null || barcodeInfos.Count == 0)
            {
                msg = "获取条码信息失败：未查询到任何条码！";
                return msg;
            }
            else if (barcodeInfos.Count > 1)
            {
                msg = "查询到了多行条码记录！";
                return msg;
            }
            else
            {
                // The remaining checks look only at the single row.
                var info = barcodeInfos[0];
                // Comparing with true means only an explicit true fails this check.
                if (info.FISMIX == true)
                {
                    msg = "当前不支持混装箱码！";
                    return msg;
                }
                if (info.FINBOX == true)
                {
                    msg = "该条码被装箱，请先拆箱！";
                    return msg;
                }
                // Any FSTOCKSTATUS other than 1 is rejected.
                if (info.FSTOCKSTATUS != 1)
                {
                    msg = "该条码非在库状态！";
                    return msg;
                }
                if (info.FDELETED == true)
                {
                    msg = "该条码已禁用！";
                    return msg;
                }
            }
            return msg;
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside a quoted SQL literal; for example, A'B
        /// becomes A''B. Null stays null, and both concatenation and string.Format then render it
        /// as empty text.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Applies EscapeSql to string arguments only and returns other values unchanged, so
        /// string.Format renders numbers and the FISBOX integer directly. The output keeps the
        /// order and count of args, so the placeholder numbers stay valid.
        /// </summary>
        private static object[] EscapeSqlArgs(params object[] args)
        {
            return args.Select(o => o is string s ? (object)EscapeSql(s) : o).ToArray();
        }
    }   
}
