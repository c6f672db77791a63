/*
 * Records scanned barcodes as lines of a production feed requisition, writing rows into
 * T_PRD_FEEDMTRLENTRY1 and updating each barcode's status. The three save methods share one
 * pipeline: stamp every scanned row with its head's detail id, build one INSERT string per row
 * with string.Format, then add a sync-task statement per head and the barcode-status statements.
 * The whole list runs in one GTransaction call inside a TransactionScope. Only after a successful
 * commit do they trigger ERP synchronisation through BCPService and push a barcode-card message.
 * SaveAsync and NoInfoScanToSaveAsync first validate source bills and number new supply entries;
 * NoReferScanToSaveAsync skips both steps.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data.Sqlserver;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories.Message;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Services;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.BaseService;
using Fendevo.NetCore.O3App.Shared.HttpContext;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;


namespace Fendevo.NetCore.O3App.Services.WMS
{

    /// <summary>
    /// 领料类业务服务层
    /// </summary>
    [MapTo(typeof(IPickMtrlService), ServiceLifetime.Transient)]
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal by doubling each apostrophe, so a'b
        /// becomes a''b; a null object turns into an empty string through Convert.ToString, so the
        /// literal is written as '' rather than failing.
        /// </summary>
        private static string SqlText(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        #region 生产领料扫描条码写卡
        /// <summary>
        /// Saves scans that refer to a source bill: it checks scan conditions, then the source
        /// bills, and only then builds and commits SQL. Any failed check returns before a single
        /// statement is built, so the database is untouched.
        /// </summary>
        public override async Task<DataResult> SaveAsync(List<Repositories.WMS.SaveData<BarCodeMsg<BD_BARCODERS2>>> entity)
        {
            try
            {

                // Filled by the out parameter of CheckScanCondition; it must start as null because
                // the test below treats both null and empty as "no blocked barcodes".
                ConcurrentList<string> noScanBarcodeList = null;
                // The "8" argument is the same one ScanCondition passes, so the workbench
                // pre-check and this save apply the same rules.
                string resStr = await BaseRepository[WMSConst.WMS_DB].CheckScanCondition(entity, "8", out noScanBarcodeList);
                // Blocked barcodes take priority: when any exist, the error carries that list. A
                // message alone falls through to the plain error on the next branch.
                if (noScanBarcodeList != null && noScanBarcodeList.Count > 0)
                {
                    return BaseRepository[WMSConst.WMS_DB].ErrResultObj(resStr, noScanBarcodeList);
                }
                else if (!StringExtensions.IsNullOrEmpty(resStr))
                {
                    // This branch is reached only when no barcode is blocked but a message came
                    // back, so the message alone is treated as failure.
                    return BaseRepository[WMSConst.WMS_DB].ErrResult(resStr, entity);
                }

                // Holds the flattened, de-duplicated scan rows of all heads, built only to feed
                // CheckSourceBill.
                List<BarCodeMsg<BD_BARCODERS2>> entityList = new List<BarCodeMsg<BD_BARCODERS2>>();
                List<string> materialDetailIdList = new List<string>();

                // The first loop copies each head's FMATERIALDETAILID onto its rows. The later
                // INSERTs read FBODYID from the row, so this stamping must run before any SQL is
                // built.
                foreach (var dbItem in entity)
                {
                    string materialDetailId = dbItem.FMATERIALDETAILID;
                    //扫描的条码数据
                    foreach (var item in dbItem.listMain)
                    {
                        item.FBODYID = materialDetailId;
                        // One entry is added per scanned row, not per head, so three rows under
                        // one head give three equal ids. The returned list therefore lines up with
                        // the rows that were saved.
                        materialDetailIdList.Add(materialDetailId);
                    }

                    foreach (var item in dbItem.listMain)
                    {
                        // A row is skipped only when an earlier kept row has FTYPEID "2" with the
                        // same FID and FBARCODE. Example: two rows of FTYPEID "1" with equal FID
                        // and barcode are both kept. A second row matching a kept FTYPEID "2" row
                        // is dropped.
                        if (!entityList.Exists(x => x.FTYPEID == "2" && x.FID == item.FID && x.FBARCODE == item.FBARCODE))
                        {
                            entityList.Add(item);
                        }
                    }
                }

                // CheckSourceBill returns a pair of lists (Item1, Item2). Either one being
                // non-empty stops the save below.
                var obj = CheckSourceBill(entityList);

                var noScanList = obj.Item1;
                var noScanOldList = obj.Item2;

                if (noScanList.Count > 0 || noScanOldList.Count > 0)
                {
                    // The "NEW" result carries both lists in one anonymous object so the caller
                    // can show each group separately.
                    return BaseRepository[WMSConst.WMS_DB].ErrResultObj("NEW", new { noScanList = noScanList, noScanOldList = noScanOldList });
                }

                // All statements go into one ordered list: the INSERTs first, then one sync task
                // per head, then the barcode-status updates. They are executed together by
                // GTransaction.
                var exeSqlStrList = new List<string>();
                // Keyed by barcode text. The first row that names a barcode decides its stock,
                // location, box flag and status, and later rows with the same barcode leave it
                // unchanged.
                var updateBarcodeList = new Dictionary<string, TBarStatus>();
                foreach (var head in entity)
                {
                    string sqlStr = "";
                    // FENTRYID restarts at 1 for every head and grows by one per inserted row,
                    // independent of the max entry id read below.
                    int entryID2 = 1;
                    // Rows whose FSUPPLYNEWENTRYID is 0 have no supply entry yet and get one
                    // assigned below; rows with a non-zero value keep theirs.
                    var newEntryList = head.listMain.Where(x => x.FSUPPLYNEWENTRYID == 0).ToList();

                    int fMaxEntryID = 0;
                    if (newEntryList != null && newEntryList.Count > 0)
                    {
                        // Queried only when at least one new row exists, using the filter FINTERID
                        // equal to the head's FID, so heads without new rows cost no database
                        // round trip.
                        fMaxEntryID = BaseRepository[WMSConst.WMS_DB].GetMaxEntryId("T_PRD_FEEDMTRLENTRY1", " ", " FINTERID=" + head.FID);

                        // Each distinct (FSUPPLYID, FSTOCKID, FSTOCKLOCID) triple opens one entry.
                        // Example: max 5 and new rows grouped as {S1,W1,L1} twice plus {S2,W1,L1}
                        // once gives ids 6, 6 and 7.
                        foreach (var item in newEntryList.GroupBy(x => new
                                                                 {
                                                                     x.FSUPPLYID,
                                                                     x.FSTOCKID,
                                                                     x.FSTOCKLOCID
                                                                 }))
                        {
                            fMaxEntryID++;
                            //1开新分录
                            foreach (var ee in item)
                            {
                                ee.FSUPPLYNEWENTRYID = fMaxEntryID;
                            }
                        }
                    }

                    // Every row of the head is inserted, both the newly numbered ones and those
                    // that already had FSUPPLYNEWENTRYID, each producing its own statement.
                    foreach (var v in head.listMain)
                    {
                        // The column list has 40 fixed columns, which must line up one to one with
                        // placeholders {0} to {39} in the VALUES part. Adding a column means
                        // editing both lists and the argument list of string.Format.
                        sqlStr = @"INSERT INTO T_PRD_FEEDMTRLENTRY1
                               (
                                   UID,
                                   FBODYID,
                                   FINTERID,
                                   FENTRYID,
                                   FDETAILID,
                                   FTYPEID,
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
                                   FSTOCKID,
                                   FSTOCKLOCID,
                                   FUNITID,
                                   FBASEUNITID,
                                   FQTY,
                                   FBASEUNITQTY,
                                   FISBOX,
                                   FBARCODE,
                                   FSUPPLYID,
                                   FSECUNITID,
                                   FSECUNITQTY,
                                   FKEEPERID,
                                   FKEEPERTYPEID,
                                   FOWNERID,
                                   FOWNERTYPEID,
                                   FBARTYPE,
                                   FBOXBARCODE,
                                   FSTOCKSTATUSID";
                        // The two date columns are added only when FKFDATE parses as a date. The
                        // values part below repeats this exact check, so the column and value
                        // counts always agree.
                        if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                        {
                            sqlStr += @",FKFDATE,FUSEFULDATE";
                        }





                        // Placeholders without quotes ({5}, {9}, {13}, {17}, {26}, {27}, {28},
                        // {32}) take numbers. Every other placeholder is wrapped in quotes and
                        // must receive text passed through SqlText.
                        sqlStr += @")
                                   VALUES
                                   (
                                   '{0}',
                                   '{1}',
                                   '{2}',
                                   '{3}',
                                   '{4}',
                                   {5},
                                   '{6}',
                                   '{7}',
                                   '{8}',
                                    {9},
                                   '{10}',
                                   '{11}',
                                   '{12}',
                                    {13},
                                   '{14}',
                                   '{15}',
                                   '{16}',
                                    {17},
                                   '{18}',
                                   '{19}',
                                   '{20}',
                                   '{21}',
                                   '{22}',
                                   '{23}',
                                   '{24}',
                                   '{25}',
                                    {26},
                                    {27},
                                    {28},
                                   '{29}',
                                   '{30}',
                                   '{31}',
                                    {32},
                                   '{33}',
                                   '{34}',
                                   '{35}',
                                   '{36}',
                                   '{37}',
                                   '{38}',
                                   '{39}'";


                        // FENTRYID is entryID2++ and FTYPEID is the literal 2. FMOENTRYSEQ
                        // receives FSRCINFO.FMOENTRYID and FMOENTRYID receives
                        // FSRCINFO.FMODETAILID; the PPBOM columns pair up the same way. UID and
                        // FDETAILID each get a fresh Guid.
                        sqlStr = string.Format(sqlStr, Guid.NewGuid().ToStringEx(), SqlText(v.FBODYID), SqlText(head.Key), entryID2++, Guid.NewGuid().ToStringEx(),
                                                2, SqlText(v.FSRCFORMID), SqlText(v.FSRCID), SqlText(v.FSRCBILLNO), v.FSRCENTRYID,
                                                SqlText(v.FSRCDETAILID), SqlText(v.FSRCINFO.FMOID), SqlText(v.FSRCINFO.FMOBILLNO), v.FSRCINFO.FMOENTRYID, SqlText(v.FSRCINFO.FMODETAILID),
                                                SqlText(v.FSRCINFO.FPPBOMID), SqlText(v.FSRCINFO.FPPBOMBILLNO), v.FSRCINFO.FPPBOMENTRYID, SqlText(v.FSRCINFO.FPPBOMDETAILID), SqlText(v.FMATERIALID),
                                                SqlText(v.FLOT), SqlText(v.FAUXPROPID), SqlText(v.FSTOCKID), SqlText(v.FSTOCKLOCID), SqlText(v.FUNITID),
                                                SqlText(v.FBASEUNITID), v.FQTY, v.FBASEQTY, v.FISBOX, SqlText(v.FBARCODE),
                                                SqlText(v.FSUPPLYID), SqlText(v.FSECUNITID), v.FSECUNITQTY, SqlText(v.FKEEPERID), SqlText(v.FKEEPERTYPEID),
                                                SqlText(v.FOWNERID), SqlText(v.FOWNERTYPEID), SqlText(v.FBARTYPE), SqlText(v.FBOXBARCODE), SqlText(v.FSTOCKSTATUSID));

                        // The date values are appended after string.Format because they have no
                        // numbered placeholder. They must come before the closing parenthesis
                        // added next.
                        if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                        {
                            sqlStr += ",'" + SqlText(v.FKFDATE) + "','" + SqlText(v.FUSEFULDATE) + "'";
                        }

                        sqlStr += ")";

                        exeSqlStrList.Add(sqlStr);

                        // The status update is recorded per barcode, not per row. Repeats keep the
                        // first row's stock and location values.
                        if (!updateBarcodeList.ContainsKey(v.FBARCODE))
                        {
                            updateBarcodeList.Add(v.FBARCODE, new TBarStatus()
                            {
                                FSTOCKID = v.FSTOCKID,
                                FSTOCKLOCID = v.FSTOCKLOCID,
                                FISBOX = v.FISBOX == 1 ? true : false,
                                FSTOCKSTATUSID = v.FSTOCKSTATUSID
                            });
                        }

                        //箱号
                        if (v.FISBOX == 1)
                        {
                            // For a boxed row, the box barcode also gets a status entry. Example:
                            // rows A and C both inside box B1 produce keys A, C and B1, with B1
                            // taking row A's values.
                            if (!updateBarcodeList.ContainsKey(v.FBOXBARCODE))
                            {
                                updateBarcodeList.Add(v.FBOXBARCODE, new TBarStatus()
                                {
                                    FSTOCKID = v.FSTOCKID,
                                    FSTOCKLOCID = v.FSTOCKLOCID,
                                    FISBOX = v.FISBOX == 1 ? true : false,
                                    FSTOCKSTATUSID = v.FSTOCKSTATUSID
                                });
                            }
                        }
                    }

                }

                // Collects the keys of heads flagged FISNOWSYNERP. After the commit these are
                // waited on before an inline ERP sync.
                List<string> needNowSyn = new List<string>();
                foreach (var p in entity)
                {
                    // The sync-task statement for each requisition is part of the same batch, so
                    // it is written or rolled back together with the inserted rows.
                    exeSqlStrList.Add(CheckBill.GetSynTask("WMS_MTRLFEEDREQUISITION", p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));

                    if (p.Value.FISNOWSYNERP)
                    {
                        needNowSyn.Add(p.Key);
                    }
                }

                //更新条码状态
                exeSqlStrList.AddRange(BaseRepository[WMSConst.WMS_DB].GetTBarStatusSql(updateBarcodeList));

                // Async flow is enabled because the method awaits inside the scope; without it the
                // ambient transaction would not follow the continuation after an await.
                using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    NewResult oLogEvents = new NewResult();

                    // Runs the whole statement list in one call. Success decides between
                    // committing and returning the generic error.
                    oLogEvents = BaseRepository[WMSConst.WMS_DB].GTransaction(exeSqlStrList);

                    if (oLogEvents.Success)
                    {
                        // Complete only marks the scope for commit, which happens when the using
                        // block is disposed. On the failure path the scope is disposed without
                        // Complete, so enlisted work rolls back.
                        tran.Complete();
                        // Reads one FBILLNO of any requisition still flagged ISEXISTSERP=0. A
                        // non-empty msgStr only tells that some bill is still waiting for ERP, not
                        // which one.
                        string noInsertSqlStr = @"SELECT FBILLNO FROM WMS_MTRLFEEDREQUISITION WHERE ISEXISTSERP=0 " + WMSConst.WMS_DB_NOLOCK;
                        var msgStr = BaseRepository[WMSConst.WMS_DB].GetValue(noInsertSqlStr).ToStringEx();
                        // Without heads flagged for immediate sync, a background sync is started
                        // only when some bill is still pending, so the response returns without
                        // waiting.
                        if (needNowSyn.Count == 0)
                        {
                            if (!StringExtensions.IsNullOrEmpty(msgStr))
                            {
                                // The task is neither awaited nor stored, so the result and any
                                // exception of MtrlFeedRequisition never reach this method or its
                                // caller.
                                Task.Run(() => new BCPService().MtrlFeedRequisition());
                            }
                        }
                        else
                        {
                            // Waits for the pending tasks of the flagged heads. Only a successful
                            // wait leads to an inline sync that the response waits for.
                            NewResult checkResult = await BaseRepository[WMSConst.WMS_DB].WaitForAsyncTasks(needNowSyn);
                            if (checkResult.Success)
                            {
                                // Here the sync is awaited, so an exception it throws is caught
                                // below and returned as ExceptionResult, even though the data is
                                // already committed.
                                await new BCPService().MtrlFeedRequisition();
                            }
                            else
                            {
                                if (!StringExtensions.IsNullOrEmpty(msgStr))
                                {
                                    // If the wait fails, this falls back to the same background
                                    // sync used when no head is flagged, again only when a bill is
                                    // still pending.
                                    Task.Run(() => new BCPService().MtrlFeedRequisition());
                                }
                            }
                        }

                        //推送消息(条码写卡)
                        var msg = new MsgPush()
                        {
                            Interid = materialDetailIdList[0],
                            PrefixText = "FMaterialReqBar",
                            BillNo = materialDetailIdList[0],
                            User = CurrentUserInfo.UserName,
                            Time = DateTime.Now,
                            MsgType = MessageTypeString.BarCodeCard
                        };

                        // The message above uses the first scanned row's detail id as both Interid
                        // and BillNo, so at least one scanned row is assumed; awaiting Push delays
                        // the success reply until it finishes.
                        await new MsgPushService(msg).Build().Push(); ;

                        // Returns the per-row detail id list built while stamping, so duplicates
                        // appear once per scanned row.
                        return BaseRepository[WMSConst.WMS_DB].ReturnResult("SCANSUCCESSFUL", true, materialDetailIdList);
                    }
                    // Reached only when GTransaction reports failure; the scope is disposed
                    // without Complete, so nothing is committed.
                    return BaseRepository[WMSConst.WMS_DB].ErrorResult();
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from validation, SQL building, the transaction, the
                // awaited sync or the push, is turned into a result instead of being thrown to the
                // caller.
                return BaseRepository[WMSConst.WMS_DB].ExceptionResult(ex);
            }
        }


        #region 查重规则
        ///查重规则
        /// <summary>
        /// 工作台扫描条码写卡验证
        /// </summary>
        public async Task<DataResult> ScanCondition(List<Repositories.WMS.SaveData<BOS_BARCODERS2_All>> entity)
        {
            // Runs the same scan check as SaveAsync but writes nothing, letting the workbench
            // validate barcodes before saving.
            try
            {
                ConcurrentList<string> noScanBarcodeList = null;
                var resStr = await BaseRepository[WMSConst.WMS_DB].CheckScanCondition(entity, "8", out noScanBarcodeList);
                // ErrResultObj is returned whether or not the check found anything, so the caller
                // must look at the message and list to tell success from failure.
                return BaseRepository[WMSConst.WMS_DB].ErrResultObj(resStr, noScanBarcodeList);
            }
            catch (Exception e)
            {
                return BaseRepository[WMSConst.WMS_DB].ExceptionResult(e);
            }
        }
        #endregion 查重规则
        /// <summary>
        /// 条码写卡
        /// </summary>
        public async Task<DataResult> NoReferScanToSaveAsync(List<Repositories.WMS.SaveData<BarCodeMsg<BD_BARCODERS2>>> entity)
        {
            // Saves scans without calling CheckScanCondition or CheckSourceBill and without
            // numbering new supply entries, but writes the same INSERT, sync-task and
            // barcode-status statements as SaveAsync.
            try
            {
                // The statements, barcode statuses and returned detail ids are gathered in one
                // pass over each head's rows.
                var exeSqlStrList = new List<string>();
                var updateBarcodeList = new Dictionary<string, TBarStatus>();
                List<string> materialDetailIdList = new List<string>();
                foreach (var head in entity)
                {
                    string sqlStr = "";
                    // As in SaveAsync, FENTRYID counts from 1 within each head.
                    int entryId = 1;
                    string materialDetailId = head.FMATERIALDETAILID;

                    foreach (var v in head.listMain)
                    {
                        // Stamping and SQL building happen in the same loop here, which works
                        // because each row is stamped before its own INSERT reads FBODYID.
                        v.FBODYID = materialDetailId;
                        materialDetailIdList.Add(materialDetailId);
                        // The column list and placeholders must stay identical to SaveAsync's
                        // statement: 40 fixed columns, with the two date columns added only for a
                        // valid FKFDATE.
                        sqlStr = @"INSERT INTO T_PRD_FEEDMTRLENTRY1
                               (
                                   UID,
                                   FBODYID,
                                   FINTERID,
                                   FENTRYID,
                                   FDETAILID,
                                   FTYPEID,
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
                                   FSTOCKID,
                                   FSTOCKLOCID,
                                   FUNITID,
                                   FBASEUNITID,
                                   FQTY,
                                   FBASEUNITQTY,
                                   FISBOX,
                                   FBARCODE,
                                   FSUPPLYID,
                                   FSECUNITID,
                                   FSECUNITQTY,
                                   FKEEPERID,
                                   FKEEPERTYPEID,
                                   FOWNERID,
                                   FOWNERTYPEID,
                                   FBARTYPE,
                                   FBOXBARCODE,
                                   FSTOCKSTATUSID";

                        // This check and the value-appending check below use the same condition,
                        // keeping the column and value counts equal.
                        if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                        {
                            sqlStr += @",FKFDATE,FUSEFULDATE";
                        }

                        sqlStr += @")
                                   VALUES
                                   (
                                   '{0}',
                                   '{1}',
                                   '{2}',
                                   '{3}',
                                   '{4}',
                                   {5},
                                   '{6}',
                                   '{7}',
                                   '{8}',
                                    {9},
                                   '{10}',
                                   '{11}',
                                   '{12}',
                                    {13},
                                   '{14}',
                                   '{15}',
                                   '{16}',
                                    {17},
                                   '{18}',
                                   '{19}',
                                   '{20}',
                                   '{21}',
                                   '{22}',
                                   '{23}',
                                   '{24}',
                                   '{25}',
                                    {26},
                                    {27},
                                    {28},
                                   '{29}',
                                   '{30}',
                                   '{31}',
                                    {32},
                                   '{33}',
                                   '{34}',
                                   '{35}',
                                   '{36}',
                                   '{37}',
                                   '{38}',
                                   '{39}'";

                        // The argument order matches SaveAsync's exactly, including FMOENTRYSEQ
                        // taking FMOENTRYID and FMOENTRYID taking FMODETAILID.
                        sqlStr = string.Format(sqlStr, Guid.NewGuid().ToStringEx(), SqlText(v.FBODYID), SqlText(head.Key), entryId++, Guid.NewGuid().ToStringEx(),
                                                2, SqlText(v.FSRCFORMID), SqlText(v.FSRCID), SqlText(v.FSRCBILLNO), v.FSRCENTRYID,
                                                SqlText(v.FSRCDETAILID), SqlText(v.FSRCINFO.FMOID), SqlText(v.FSRCINFO.FMOBILLNO), v.FSRCINFO.FMOENTRYID, SqlText(v.FSRCINFO.FMODETAILID),
                                                SqlText(v.FSRCINFO.FPPBOMID), SqlText(v.FSRCINFO.FPPBOMBILLNO), v.FSRCINFO.FPPBOMENTRYID, SqlText(v.FSRCINFO.FPPBOMDETAILID), SqlText(v.FMATERIALID),
                                                SqlText(v.FLOT), SqlText(v.FAUXPROPID), SqlText(v.FSTOCKID), SqlText(v.FSTOCKLOCID), SqlText(v.FUNITID),
                                                SqlText(v.FBASEUNITID), v.FQTY, v.FBASEQTY, v.FISBOX, SqlText(v.FBARCODE),
                                                SqlText(v.FSUPPLYID), SqlText(v.FSECUNITID), v.FSECUNITQTY, SqlText(v.FKEEPERID), SqlText(v.FKEEPERTYPEID),
                                                SqlText(v.FOWNERID), SqlText(v.FOWNERTYPEID), SqlText(v.FBARTYPE), SqlText(v.FBOXBARCODE), SqlText(v.FSTOCKSTATUSID));

                        if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                        {
                            sqlStr += ",'" + SqlText(v.FKFDATE) + "','" + SqlText(v.FUSEFULDATE) + "'";
                        }

                        sqlStr += ")";

                        exeSqlStrList.Add(sqlStr);

                        // Only the first row per barcode and per box barcode sets its status
                        // entry, as in SaveAsync.
                        if (!updateBarcodeList.ContainsKey(v.FBARCODE))
                        {
                            updateBarcodeList.Add(v.FBARCODE, new TBarStatus()
                            {
                                FSTOCKID = v.FSTOCKID,
                                FSTOCKLOCID = v.FSTOCKLOCID,
                                FISBOX = v.FISBOX == 1 ? true : false,
                                FSTOCKSTATUSID = v.FSTOCKSTATUSID
                            });
                        }

                        //箱号
                        if (v.FISBOX == 1)
                        {
                            if (!updateBarcodeList.ContainsKey(v.FBOXBARCODE))
                            {
                                updateBarcodeList.Add(v.FBOXBARCODE, new TBarStatus()
                                {
                                    FSTOCKID = v.FSTOCKID,
                                    FSTOCKLOCID = v.FSTOCKLOCID,
                                    FISBOX = v.FISBOX == 1 ? true : false,
                                    FSTOCKSTATUSID = v.FSTOCKSTATUSID
                                });
                            }
                        }
                    }
                }

                // Heads flagged FISNOWSYNERP are collected for the post-commit wait, and every
                // head adds its sync-task statement to the batch.
                List<string> needNowSyn = new List<string>();
                foreach (var p in entity)
                {
                    exeSqlStrList.Add(CheckBill.GetSynTask("WMS_MTRLFEEDREQUISITION", p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));

                    if (p.Value.FISNOWSYNERP)
                    {
                        needNowSyn.Add(p.Key);
                    }
                }

                //更新条码状态
                exeSqlStrList.AddRange(BaseRepository[WMSConst.WMS_DB].GetTBarStatusSql(updateBarcodeList));

                // Async flow is enabled so the ambient transaction follows the awaits inside the
                // block.
                using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    NewResult oLogEvents = new NewResult();

                    oLogEvents = BaseRepository[WMSConst.WMS_DB].GTransaction(exeSqlStrList);

                    if (oLogEvents.Success)
                    {
                        // Everything after Complete still runs inside the using block, so the
                        // commit takes effect only when the block ends.
                        tran.Complete();
                        string noInsertSqlStr = @"SELECT FBILLNO FROM WMS_MTRLFEEDREQUISITION WHERE ISEXISTSERP=0 " + WMSConst.WMS_DB_NOLOCK;
                        var msgStr = BaseRepository[WMSConst.WMS_DB].GetValue(noInsertSqlStr).ToStringEx();
                        if (needNowSyn.Count == 0)
                        {
                            if (!StringExtensions.IsNullOrEmpty(msgStr))
                            {
                                Task.Run(() => new BCPService().MtrlFeedRequisition());
                            }
                        }
                        else
                        {
                            // The same sync choice as SaveAsync: an inline sync after a successful
                            // wait, otherwise a background sync if a bill is still pending.
                            NewResult checkResult = await BaseRepository[WMSConst.WMS_DB].WaitForAsyncTasks(needNowSyn);
                            if (checkResult.Success)
                            {
                                await new BCPService().MtrlFeedRequisition();
                            }
                            else
                            {
                                if (!StringExtensions.IsNullOrEmpty(msgStr))
                                {
                                    Task.Run(() => new BCPService().MtrlFeedRequisition());
                                }
                            }
                        }

                        //推送消息(条码写卡)
                        var msg = new MsgPush()
                        {
                            Interid = materialDetailIdList[0],
                            PrefixText = "FMaterialReqBar",
                            BillNo = materialDetailIdList[0],
                            User = CurrentUserInfo.UserName,
                            Time = DateTime.Now,
                            MsgType = MessageTypeString.BarCodeCard
                        };

                        // Assumes at least one scanned row, since the message reads the first
                        // entry of materialDetailIdList.
                        await new MsgPushService(msg).Build().Push(); ;

                        // The returned list holds one detail id per saved row.
                        return BaseRepository[WMSConst.WMS_DB].ReturnResult("SCANSUCCESSFUL", true, materialDetailIdList);
                    }
                    return BaseRepository[WMSConst.WMS_DB].ErrorResult();
                }
            }
            catch (Exception ex)
            {
                return BaseRepository[WMSConst.WMS_DB].ExceptionResult(ex);
            }
        }

        #region 没入库明细的条码写卡
        /// <summary>
        /// 保存数据
        /// </summary>
        /// <param name="entity">对象实体</param>
        public async Task<DataResult> NoInfoScanToSaveAsync(List<Repositories.WMS.SaveData<BarCodeMsg<BD_BARCODERS2>>> entity)
        {
            // Saves scans that have no stored PPBOM detail. It fills missing PPBOM fields from the
            // head, then follows the SaveAsync path from CheckSourceBill on, but does not call
            // CheckScanCondition.
            try
            {
                List<BarCodeMsg<BD_BARCODERS2>> entityList = new List<BarCodeMsg<BD_BARCODERS2>>();
                List<string> materialDetailIdList = new List<string>();
                // Declared outside the loops and reused. It is still 0 during the stamping loop
                // and is reset to 0 for every head before the entry numbering.
                int fMaxEntryID = 0;

                foreach (var dbItem in entity)
                {
                    string materialDetailId = dbItem.FMATERIALDETAILID;
                    //扫描的条码数据
                    foreach (var item in dbItem.listMain)
                    {
                        item.FBODYID = materialDetailId;
                        materialDetailIdList.Add(materialDetailId);

                        // A row with an empty PPBOM detail id takes the head's FPPBOMDETAILID,
                        // which then reaches the INSERT's FPPBOMENTRYID column through placeholder
                        // {18}.
                        if (Fendevo.NetCore.O3App.Shared.StringExtensions.IsNullOrEmpty(item.FSRCINFO.FPPBOMDETAILID.ToStringEx()))
                        {
                            item.FSRCINFO.FPPBOMDETAILID = dbItem.FPPBOMDETAILID;
                        }

                        // At this point fMaxEntryID still holds its initial 0, so an entry id that
                        // is missing or not positive is normalised to 0 and the numeric
                        // placeholder {17} gets a number.
                        if (item.FSRCINFO.FPPBOMENTRYID.ToInt() <= 0)
                        {
                            item.FSRCINFO.FPPBOMENTRYID = fMaxEntryID;
                        }
                    }

                    // De-duplication works as in SaveAsync: a row is dropped only when a kept
                    // FTYPEID "2" row shares its FID and FBARCODE.
                    foreach (var item in dbItem.listMain)
                    {
                        if (!entityList.Exists(x => x.FTYPEID == "2" && x.FID == item.FID && x.FBARCODE == item.FBARCODE))
                        {
                            entityList.Add(item);
                        }
                    }
                }

                // Runs after the PPBOM fields are filled, so CheckSourceBill sees the filled
                // values.
                var obj = CheckSourceBill(entityList);

                var noScanList = obj.Item1;
                var noScanOldList = obj.Item2;

                if (noScanList.Count > 0 || noScanOldList.Count > 0)
                {
                    return BaseRepository[WMSConst.WMS_DB].ErrResultObj("NEW", new { noScanList = noScanList, noScanOldList = noScanOldList });
                }

                var exeSqlStrList = new List<string>();
                var updateBarcodeList = new Dictionary<string, TBarStatus>();
                foreach (var head in entity)
                {
                    string sqlStr = "";
                    int entryID2 = 1;
                    // Only rows still at FSUPPLYNEWENTRYID 0 are renumbered; rows that already
                    // have an id keep it.
                    var newEntryList = head.listMain.Where(x => x.FSUPPLYNEWENTRYID == 0).ToList();

                    // The reset keeps one head's numbering from carrying over to the next head.
                    fMaxEntryID = 0;
                    if (newEntryList != null && newEntryList.Count > 0)
                    {
                        // Read per head with the filter FINTERID equal to that head's FID, and
                        // only when the head has new rows.
                        fMaxEntryID = BaseRepository[WMSConst.WMS_DB].GetMaxEntryId("T_PRD_FEEDMTRLENTRY1", " ", " FINTERID=" + head.FID);

                        foreach (var item in newEntryList.GroupBy(x => new
                                                                 {
                                                                     x.FSUPPLYID,
                                                                     x.FSTOCKID,
                                                                     x.FSTOCKLOCID
                                                                 }))
                        {
                            // Each (FSUPPLYID, FSTOCKID, FSTOCKLOCID) group takes the next id
                            // after the head's current maximum; for example, max 0 with one group
                            // gives id 1.
                            fMaxEntryID++;
                            //1开新分录
                            foreach (var ee in item)
                            {
                                ee.FSUPPLYNEWENTRYID = fMaxEntryID;
                            }
                        }
                    }

                    foreach (var v in head.listMain)
                    {
                        // The statement matches SaveAsync's column list. Changes must be made in
                        // all three save methods to keep them in step.
                        sqlStr = @"INSERT INTO T_PRD_FEEDMTRLENTRY1
                               (
                                   UID,
                                   FBODYID,
                                   FINTERID,
                                   FENTRYID,
                                   FDETAILID,
                                   FTYPEID,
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
                                   FSTOCKID,
                                   FSTOCKLOCID,
                                   FUNITID,
                                   FBASEUNITID,
                                   FQTY,
                                   FBASEUNITQTY,
                                   FISBOX,
                                   FBARCODE,
                                   FSUPPLYID,
                                   FSECUNITID,
                                   FSECUNITQTY,
                                   FKEEPERID,
                                   FKEEPERTYPEID,
                                   FOWNERID,
                                   FOWNERTYPEID,
                                   FBARTYPE,
                                   FBOXBARCODE,
                                   FSTOCKSTATUSID";
                        // Date columns are added under the same valid-date check as the values
                        // below.
                        if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                        {
                            sqlStr += @",FKFDATE,FUSEFULDATE";
                        }

                        sqlStr += @")
                                   VALUES
                                   (
                                   '{0}',
                                   '{1}',
                                   '{2}',
                                   '{3}',
                                   '{4}',
                                   {5},
                                   '{6}',
                                   '{7}',
                                   '{8}',
                                    {9},
                                   '{10}',
                                   '{11}',
                                   '{12}',
                                    {13},
                                   '{14}',
                                   '{15}',
                                   '{16}',
                                    {17},
                                   '{18}',
                                   '{19}',
                                   '{20}',
                                   '{21}',
                                   '{22}',
                                   '{23}',
                                   '{24}',
                                   '{25}',
                                    {26},
                                    {27},
                                    {28},
                                   '{29}',
                                   '{30}',
                                   '{31}',
                                    {32},
                                   '{33}',
                                   '{34}',
                                   '{35}',
                                   '{36}',
                                   '{37}',
                                   '{38}',
                                   '{39}'";


                        // FPPBOMDETAILID here may be the value copied from the head during
                        // stamping.
                        sqlStr = string.Format(sqlStr, Guid.NewGuid().ToStringEx(), SqlText(v.FBODYID), SqlText(head.Key), entryID2++, Guid.NewGuid().ToStringEx(),
                                                2, SqlText(v.FSRCFORMID), SqlText(v.FSRCID), SqlText(v.FSRCBILLNO), v.FSRCENTRYID,
                                                SqlText(v.FSRCDETAILID), SqlText(v.FSRCINFO.FMOID), SqlText(v.FSRCINFO.FMOBILLNO), v.FSRCINFO.FMOENTRYID, SqlText(v.FSRCINFO.FMODETAILID),
                                                SqlText(v.FSRCINFO.FPPBOMID), SqlText(v.FSRCINFO.FPPBOMBILLNO), v.FSRCINFO.FPPBOMENTRYID, SqlText(v.FSRCINFO.FPPBOMDETAILID), SqlText(v.FMATERIALID),
                                                SqlText(v.FLOT), SqlText(v.FAUXPROPID), SqlText(v.FSTOCKID), SqlText(v.FSTOCKLOCID), SqlText(v.FUNITID),
                                                SqlText(v.FBASEUNITID), v.FQTY, v.FBASEQTY, v.FISBOX, SqlText(v.FBARCODE),
                                                SqlText(v.FSUPPLYID), SqlText(v.FSECUNITID), v.FSECUNITQTY, SqlText(v.FKEEPERID), SqlText(v.FKEEPERTYPEID),
                                                SqlText(v.FOWNERID), SqlText(v.FOWNERTYPEID), SqlText(v.FBARTYPE), SqlText(v.FBOXBARCODE), SqlText(v.FSTOCKSTATUSID));

                        // The date values come after formatting and before the closing
                        // parenthesis, matching the optional columns.
                        if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                        {
                            sqlStr += ",'" + SqlText(v.FKFDATE) + "','" + SqlText(v.FUSEFULDATE) + "'";
                        }

                        sqlStr += ")";

                        exeSqlStrList.Add(sqlStr);

                        // Status entries are recorded only for barcodes not seen before in this
                        // batch.
                        if (!updateBarcodeList.ContainsKey(v.FBARCODE))
                        {
                            updateBarcodeList.Add(v.FBARCODE, new TBarStatus()
                            {
                                FSTOCKID = v.FSTOCKID,
                                FSTOCKLOCID = v.FSTOCKLOCID,
                                FISBOX = v.FISBOX == 1 ? true : false,
                                FSTOCKSTATUSID = v.FSTOCKSTATUSID
                            });
                        }

                        //箱号
                        if (v.FISBOX == 1)
                        {
                            // Box barcodes are recorded only when FISBOX is 1, using the first
                            // boxed row's values.
                            if (!updateBarcodeList.ContainsKey(v.FBOXBARCODE))
                            {
                                updateBarcodeList.Add(v.FBOXBARCODE, new TBarStatus()
                                {
                                    FSTOCKID = v.FSTOCKID,
                                    FSTOCKLOCID = v.FSTOCKLOCID,
                                    FISBOX = v.FISBOX == 1 ? true : false,
                                    FSTOCKSTATUSID = v.FSTOCKSTATUSID
                                });
                            }
                        }
                    }

                }

                List<string> needNowSyn = new List<string>();
                foreach (var p in entity)
                {
                    // The sync-task statement is part of the transaction, so a failed batch writes
                    // no sync task.
                    exeSqlStrList.Add(CheckBill.GetSynTask("WMS_MTRLFEEDREQUISITION", p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));

                    if (p.Value.FISNOWSYNERP)
                    {
                        needNowSyn.Add(p.Key);
                    }
                }

                //更新条码状态
                exeSqlStrList.AddRange(BaseRepository[WMSConst.WMS_DB].GetTBarStatusSql(updateBarcodeList));

                // The scope spans the batch, the post-commit sync decision and the push. Async
                // flow keeps the transaction across the awaits.
                using (var tran = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    NewResult oLogEvents = new NewResult();

                    oLogEvents = BaseRepository[WMSConst.WMS_DB].GTransaction(exeSqlStrList);

                    if (oLogEvents.Success)
                    {
                        // Marks the scope for commit; the rows and statuses are committed only
                        // when the using block ends.
                        tran.Complete();
                        string noInsertSqlStr = @"SELECT FBILLNO FROM WMS_MTRLFEEDREQUISITION WHERE ISEXISTSERP=0 " + WMSConst.WMS_DB_NOLOCK;
                        var msgStr = BaseRepository[WMSConst.WMS_DB].GetValue(noInsertSqlStr).ToStringEx();
                        if (needNowSyn.Count == 0)
                        {
                            if (!StringExtensions.IsNullOrEmpty(msgStr))
                            {
                                Task.Run(() => new BCPService().MtrlFeedRequisition());
                            }
                        }
                        else
                        {
                            // Waits on the flagged heads before deciding between an awaited sync
                            // and a background one.
                            NewResult checkResult = await BaseRepository[WMSConst.WMS_DB].WaitForAsyncTasks(needNowSyn);
                            if (checkResult.Success)
                            {
                                await new BCPService().MtrlFeedRequisition();
                            }
                            else
                            {
                                if (!StringExtensions.IsNullOrEmpty(msgStr))
                                {
                                    Task.Run(() => new BCPService().MtrlFeedRequisition());
                                }
                            }
                        }

                        //推送消息(条码写卡)
                        var msg = new MsgPush()
                        {
                            Interid = materialDetailIdList[0],
                            PrefixText = "FMaterialReqBar",
                            BillNo = materialDetailIdList[0],
                            User = CurrentUserInfo.UserName,
                            Time = DateTime.Now,
                            MsgType = MessageTypeString.BarCodeCard
                        };

                        // Assumes at least one scanned row, since the message uses the first entry
                        // of materialDetailIdList.
                        await new MsgPushService(msg).Build().Push(); ;

                        return BaseRepository[WMSConst.WMS_DB].ReturnResult("SCANSUCCESSFUL", true, materialDetailIdList);
                    }
                    return BaseRepository[WMSConst.WMS_DB].ErrorResult();
                }
            }
            catch (Exception ex)
            {
                // Failures anywhere in the method, including after the commit, come back as an
                // ExceptionResult rather than an exception.
                return BaseRepository[WMSConst.WMS_DB].ExceptionResult(ex);
            }
        }
        #endregion 没入库明细的条码写卡

        #endregion
    }
}
