/*
 * Builds and maintains warehouse picking data through one repository and raw SQL text. For a
 * delivery notice, GetPickInventoryDetail calls GetPickInventoryGroups to find in-stock barcodes
 * for each source detail row, allocates them, and stores the allocation as a pick bill;
 * ScanOrRemoveBarcode then marks entries scanned or removes them while keeping the entry numbering
 * and removal records that the next GetPickInventoryDetail call reads. The handheld methods list
 * an operator's tasks, claim a task, return container, stock-row and barcode details, record
 * barcode scans within row limits (closing the task when its total is reached) and log shortfall
 * reports. QueryBarcode and ScanBarcode share GetBarcodeInfo and JudgeBarcode for validation. The
 * bill methods rethrow failures as O3AppException, while the task methods return Status 0 with the
 * error message.
 */
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 物料按单据拣货头表
    /// </summary>
    [MapTo(typeof(IPickInventoryService), ServiceLifetime.Transient)]
    public class PickInventoryService : ServiceBase<BaseEntity, IPickInventoryRepository>, IPickInventoryService
    {
        /// <summary>
        /// Every query, unit conversion, bill-number request and write in this class goes through
        /// this repository; no other instance state is kept, so each call works only from its
        /// parameters, LoginInfo and the database.
        /// </summary>
        private readonly IPickInventoryRepository _pickInventoryRepository;
        public PickInventoryService(IPickInventoryRepository pickInventoryRepository)
        {
            // The repository is handed to the base class and also kept in a field for the raw SQL
            // calls below.
            Init(pickInventoryRepository);
            _pickInventoryRepository = pickInventoryRepository;
        }

        /// <summary>
        /// 获取条码拼接信息 2021-01-12
        /// </summary>
        /// <param name="para">拣货参数（源单类型、源单编号、组织）</param>
        /// <returns></returns>
        public async Task<RetMessage> GetPickInventoryDetail(PickInventoryParameter para)
        {
            // The three request values are copied once. Only SourceFormId and SourceBillNo are
            // checked; OrgId is written unchanged as FCOMPANYID on new header and entry rows, so
            // an empty OrgId still reaches the database.
            var sourceFormId = para.SourceFormId;
            var sourceBillNo = para.SourceBillNo;
            var orgId = para.OrgId;
            // This flag decides three things further down: whether the removed-barcode exclusion
            // is added to the candidate query, whether a header is inserted or the existing one
            // extended, and which list of allocated barcodes is inserted.
            bool isFirstTime = false;

            // Status 0 means failure and 1 means success. Every early return below leaves Status
            // at 0 with a message.
            RetMessage result = new RetMessage() { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };

            try
            {
                // With either source value missing, nothing is queried and the message names the
                // missing value.
                if (sourceFormId.IsNullOrEmpty())
                {
                    result.Status = 0;
                    result.Message = $"拣货错误：源单类型未传递！";
                    return result;
                }

                if (sourceBillNo.IsNullOrEmpty())
                {
                    result.Status = 0;
                    result.Message = $"拣货错误：源单编号未传递！";
                    return result;
                }

                //判断拣货单是否已存在
                string pickInventoryBillSqlStr = $"SELECT * FROM T_STK_PICKINVENTORY WHERE FSRCFORMID='{EscapeSql(sourceFormId)}' AND FSRCBILLNO='{EscapeSql(sourceBillNo)}'";
                // The source form type and bill number pair is expected to match at most one
                // header. When several match, only the first row's FINTERID and FBILLNO are used
                // by the code below.
                var pickInventoryBillDataTable = _pickInventoryRepository.SqlQuery(pickInventoryBillSqlStr);
                // The pick bill is keyed by source form type and source bill number. No row means
                // this call creates it.
                if (pickInventoryBillDataTable.Rows.Count == 0)
                {
                    //属于第一次创建条码拼接单
                    isFirstTime = true;
                }

                //已冻结条码
                List<string> frozenBarcodeList = new List<string>();
                //已捡条码
                List<string> scannedBarcodeList = new List<string>();
                // Stays null on the first run. It is only read in branches guarded by
                // !isFirstTime, where its row count also sets the next FENTRYID and its rows
                // supply the source ids for scanned barcodes.
                DataTable pickInventoryEntryDataTable = null;
                if (!isFirstTime)
                {
                    // The existing header's FINTERID links its entries. The same key filters the
                    // removal records below and becomes billInterId when new entries are appended.
                    string pickInventoryEntrySqlStr = $"SELECT * FROM T_STK_PICKINVENTORYENTRY WHERE FINTERID='{EscapeSql(pickInventoryBillDataTable.Rows[0]["FINTERID"].ToStringEx())}'";
                    pickInventoryEntryDataTable = _pickInventoryRepository.SqlQuery(pickInventoryEntrySqlStr);
                    if (pickInventoryEntryDataTable.Rows.Count > 0)
                    {
                        // frozenBarcodeList holds every barcode already on the bill.
                        // scannedBarcodeList is the subset with FISSCANNED set. Both stay empty on
                        // the first run.
                        frozenBarcodeList.AddRange(pickInventoryEntryDataTable.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).ToList());
                        scannedBarcodeList.AddRange(pickInventoryEntryDataTable.AsEnumerable().Where(o => o["FISSCANNED"].ToBoolean() == true).Select(o => o["FBARCODE"].ToStringEx()).ToList());
                    }
                }

                //获取仓库货位字段
                string stockLocDefinitionSqlStr = "SELECT FINTERID, FNUMBER, FFLEXNUMBER FROM dbo.T_BAS_FLEXVALUES ORDER BY FNUMBER";
                // Each definition row adds one join and one ORDER BY term below. Ordering by
                // FNUMBER fixes which definition gets alias F0, F1 and so on, so the sort order of
                // locations is the same on every call.
                DataTable stockLocDefinitionDataTable = _pickInventoryRepository.SqlQuery(stockLocDefinitionSqlStr);

                // This select list is shared by every per-row query built in
                // GetPickInventoryGroups. The columns read later from PickInventoryBarcodeInfo,
                // such as FBASEQTY, FSTOCKNAME and FSTOCKLOCNAME, are the ones named here.
                string filterBarcodeSelectSqlStr = @"SELECT
                        T1.FBARCODE
                      , T1.FMATERIALID
                      , T1.FLOT
                      , T1.FAUXPROPID
                      , T1.FUNITID
                      , T1.FQTY
                      , T1.FBASEUNITID
                      , T1.FBASEQTY
                      , T1.FSTOCKID
                      , T1.FSTOCKLOCID
                      , T2.FNUMBER AS FMATERIALNUMBER
                      , T2.FNAME AS FMATERIALNAME
                      , T2.FSPECIFICATION
                      , ISNULL(T3.FNAME,'') AS FAUXPROPNAME
                      , ISNULL(T4.FNAME,'') AS FSTOCKLOCNAME
                      , T5.FNAME AS FSTOCKNAME";
                // All joins are LEFT JOINs, so a barcode without a matching material, aux
                // property, location or warehouse row is still returned. The ISNULL columns then
                // come back as empty strings and the other joined names as null.
                string filterBarcodeJoinSqlStr = @"FROM dbo.T_BD_BARCODERS T1
                      LEFT JOIN dbo.T_BD_MATERIAL T2
                          ON T2.FINTERID = T1.FMATERIALID
                      LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T3
                          ON T3.FINTERID = T1.FAUXPROPID
                      LEFT JOIN dbo.T_BAS_FLEXVALUESDETAIL T4
                          ON T4.FINTERID = T1.FSTOCKLOCID
                      LEFT JOIN dbo.T_BD_STOCK T5
                          ON T5.FINTERID = T1.FSTOCKID";
                // Three builders are kept apart because the per-row filter must sit between the
                // WHERE clause and the ORDER BY. GetPickInventoryGroups joins them in that order
                // for every source row.
                StringBuilder filterBuilderBarcodeSelectSqlStrBuilder = new StringBuilder(filterBarcodeSelectSqlStr);
                StringBuilder filterBarcodeJoinSqlStrBuilder = new StringBuilder(filterBarcodeJoinSqlStr);
                // The ORDER BY starts with the warehouse, and each location flex definition
                // appends its F{i}.FNUMBER followed by a comma. The trailing comma is trimmed when
                // the query is assembled. With no definitions the clause is just "ORDER BY
                // T1.FSTOCKID".
                StringBuilder filterBarcodeOrderBySqlStrBuilder = new StringBuilder("ORDER BY T1.FSTOCKID,");
                // The definitions are turned into a list once, so the index i can name both the
                // join alias and the matching ORDER BY term.
                List<DataRow> stockLocDefinitionList = stockLocDefinitionDataTable.AsEnumerable().ToList();
                // Example: with two definitions whose FFLEXNUMBER values are X and Y, joins F0 on
                // T4.[X] and F1 on T4.[Y] are added, and the order becomes
                // T1.FSTOCKID,F0.FNUMBER,F1.FNUMBER once the trailing comma is trimmed.
                for (int i = 0; i < stockLocDefinitionList.Count; i++)
                {
                    string sql = "";
                    DataRow def = stockLocDefinitionList[i];
                    string joinColumnField = def["FFLEXNUMBER"].ToStringEx();
                    // One join is added per flex definition, with a distinct alias per index. The
                    // T4 column name comes from row data, so it goes through QuoteIdentifier
                    // rather than being pasted in raw.
                    sql = string.Format($@"LEFT JOIN dbo.T_BAS_FLEXVALUESENTRY F{i}
                               ON F{i}.FDETAILID = T4.{QuoteIdentifier(joinColumnField)}");
                    filterBarcodeJoinSqlStrBuilder.AppendLine();
                    // Each join goes on its own line after the fixed joins, so the aliases F0..Fn
                    // follow T5 in the FROM clause.
                    filterBarcodeJoinSqlStrBuilder.AppendLine(sql);
                    filterBarcodeOrderBySqlStrBuilder.Append($"F{i}.FNUMBER,");
                }
                // The fixed SELECT, all the joins and then the WHERE clause are assembled in that
                // order. The per-row AND clause and the ORDER BY are appended later, once for each
                // source row.
                filterBuilderBarcodeSelectSqlStrBuilder.AppendLine();
                filterBuilderBarcodeSelectSqlStrBuilder.AppendLine(filterBarcodeJoinSqlStrBuilder.ToStringEx());
                filterBuilderBarcodeSelectSqlStrBuilder.AppendLine();
                // Only barcodes with stock status 1 that are not deleted are candidates. Each row
                // filter from GetPickInventoryGroups is appended after this WHERE with " AND ".
                filterBuilderBarcodeSelectSqlStrBuilder.AppendLine("WHERE T1.FSTOCKSTATUS=1 AND T1.FDELETED=0");
                if (!isFirstTime)
                {
                    filterBuilderBarcodeSelectSqlStrBuilder.AppendLine();
                    // Barcodes removed from this bill are kept out of the candidates. A first-time
                    // bill has no removal records, so the clause is only added when the bill
                    // exists.
                    filterBuilderBarcodeSelectSqlStrBuilder.AppendLine($" AND T1.FBARCODE NOT IN (SELECT FBARCODE FROM T_STK_PICKINVENTORYENTRY1 WHERE FINTERID='{EscapeSql(pickInventoryBillDataTable.Rows[0]["FINTERID"].ToStringEx())}') ");
                }

                // These are declared outside the switch so every case branch can assign them. Only
                // the delivery notice branch uses them.
                string sourceBillSqlStr = "";
                string appInspectSqlStr = "";
                bool hasInspectBill = false;
                // Only delivery notices are handled, compared case-insensitively. Any other source
                // type returns status 0 without touching the database.
                switch (sourceFormId.ToUpper())
                {
                    //销售出库
                    case "SAL_DELIVERYNOTICE":
                        // Only T2 columns are selected, so each row is one delivery notice entry
                        // of a header with FSTATUS 40 and FDELETED 0. Through the LEFT JOIN, a
                        // matching header with no entries still returns one row whose T2 columns
                        // are null.
                        sourceBillSqlStr = $@"SELECT
                               T2.*
                               FROM dbo.T_SAL_DELIVERYNOTICE T1
                               LEFT JOIN dbo.T_SAL_DELIVERYNOTICEENTRY T2 ON T2.FINTERID=T1.FINTERID
                               WHERE T1.FBILLNO='{EscapeSql(sourceBillNo)}' AND T1.FSTATUS=40 AND T1.FDELETED=0";
                        var sourceBillInfoTable = _pickInventoryRepository.SqlQuery(sourceBillSqlStr);
                        // The inspection lookup uses the literal form id 'SAL_DeliveryNotice'
                        // whatever casing the caller sent. Its barcodes only affect the final
                        // ordering of FrozenBarcodeList.
                        appInspectSqlStr = $@"SELECT
                               T2.FBARCODE
                               FROM dbo.T_QM_STKAPPINSPECT T1
                               LEFT JOIN dbo.T_QM_STKAPPINSPECTENTRY1 T2
                                   ON T2.FINTERID = T1.FINTERID
                               WHERE T1.FSRCFORMID = 'SAL_DeliveryNotice'
                                     AND T1.FSRCBILLNO = '{EscapeSql(sourceBillNo)}'";
                        DataTable appInspectTable = _pickInventoryRepository.SqlQuery(appInspectSqlStr);
                        if (appInspectTable.Rows.Count > 0)
                        {
                            //该出库单存在送检单
                            hasInspectBill = true;
                        }
                        // This check comes after the inspection query, but nothing is written
                        // before it, so returning here leaves no partial bill.
                        if (sourceBillInfoTable.Rows.Count == 0)
                        {
                            result.Status = 0;
                            result.Message = $"拣货错误，未查询到源单信息，请检查是否未审核或已禁用！";
                            return result;
                        }
                        //继续进行下面的逻辑
                        string sourceId = sourceBillInfoTable.Rows[0]["FINTERID"].ToStringEx();
                        // allBarcodeInfoList receives every barcode matched for any detail row. It
                        // is the lookup used to rebuild details for entries already stored on the
                        // bill.
                        List<PickInventoryGroup> pickInventoryGroupList = GetPickInventoryGroups(filterBuilderBarcodeSelectSqlStrBuilder, filterBarcodeOrderBySqlStrBuilder, sourceBillInfoTable, scannedBarcodeList, out List<PickInventoryBarcodeInfo> allBarcodeInfoList);
                        // Collects the response. FrozenBarcodeList holds reserved and newly
                        // allocated barcodes, ScannedBarcodeList holds those already scanned, and
                        // InterId and BillNo are filled after the writes.
                        PickInventoryResult pickInventoryResult = new PickInventoryResult();
                        //需要冻结的条码列表
                        List<PickInventoryResultBarcodeInfo> needFreezeBarcodeList = new List<PickInventoryResultBarcodeInfo>();
                        //处理单据分组后的条码列表
                        Queue<PickInventoryBarcodeInfo> barcodeQueue = new Queue<PickInventoryBarcodeInfo>();
                        // Groups are processed in source row order. When a barcode matches several
                        // detail rows, the earlier row takes it first and the filter below hides
                        // it from later rows.
                        foreach (var group in pickInventoryGroupList)
                        {
                            // group.FBASEQTY is the detail row's base quantity minus the base
                            // quantity of barcodes already scanned for it, as computed in
                            // GetPickInventoryGroups. So remainQty is what still has to be covered
                            // by unscanned entries and by new barcodes.
                            decimal remainQty = group.FBASEQTY;//待处理剩余数量
                            //这里可以先处理原始拣货单中已存在的记录
                            string pickedBarcodeSqlStr = $@"SELECT
                           *
                           FROM dbo.T_STK_PICKINVENTORYENTRY T1
                           WHERE T1.FSRCDETAILID='{EscapeSql(group.FBILLDETAILID.ToStringEx())}' AND FISSCANNED=0";
                            // Entries already on the bill for this detail row but not yet scanned
                            // are reserved first. They consume remainQty before any new barcode is
                            // considered, so repeated calls keep the earlier allocation instead of
                            // picking different barcodes.
                            DataTable pickedBarcodeDataTable = _pickInventoryRepository.SqlQuery(pickedBarcodeSqlStr);
                            // FISSCANNED=0 limits this to reserved entries. Scanned ones are
                            // already deducted from group.FBASEQTY and are listed separately for
                            // the response.
                            if (pickedBarcodeDataTable.Rows.Count > 0)
                            {
                                foreach (DataRow row in pickedBarcodeDataTable.AsEnumerable())
                                {
                                    // Stored entries are matched back to barcode details through
                                    // allBarcodeInfoList. That list still holds barcodes already
                                    // on bills because it was filled before GetPickInventoryGroups
                                    // filtered its candidates.
                                    PickInventoryBarcodeInfo info = allBarcodeInfoList.Find(o => o.FBARCODE == row["FBARCODE"].ToStringEx());
                                    if (info == null)
                                    {
                                        // An entry whose barcode no longer matches any row query,
                                        // for example one no longer in stock status 1, consumes
                                        // nothing and is not listed. Its barcode is in
                                        // frozenBarcodeList, so it is also not inserted again.
                                        continue;
                                    }
                                    //是否需要拆分
                                    bool isNeedSplit = false;
                                    decimal needQty;
                                    // This split rule is the same one used for new barcodes below.
                                    // A barcode larger than the remainder takes only the remainder
                                    // and is marked for splitting. Otherwise it is taken whole.
                                    // Example: with remainQty 6, a barcode of 4 leaves 2, and a
                                    // barcode of 5 then takes 2 and is split.
                                    if (info.FBASEQTY > remainQty)
                                    {
                                        // When remainQty is already 0, for instance because scans
                                        // covered the row, every further reserved entry still
                                        // lands here. It is listed with NeedQty 0, IsNeedSplit set
                                        // and RemainQty equal to its whole quantity.
                                        needQty = remainQty;
                                        remainQty = 0;
                                        isNeedSplit = true;
                                    }
                                    else
                                    {
                                        needQty = info.FBASEQTY;
                                        remainQty -= needQty;
                                    }
                                    // SourceEntryId and SourceDetailId tie the barcode to the
                                    // group's detail row. The entry inserts below write them as
                                    // FSRCENTRYID and FSRCDETAILID.
                                    PickInventoryResultBarcodeInfo resultBarcodeInfo = new PickInventoryResultBarcodeInfo
                                    {
                                        Barcode = info.FBARCODE,
                                        MaterialNumber = info.FMATERIALNUMBER,
                                        MaterialName = info.FMATERIALNAME,
                                        Specification = info.FSPECIFICATION,
                                        Lot = info.FLOT,
                                        AuxPropName = info.FAUXPROPNAME,
                                        BarcodeQty = info.FBASEQTY,
                                        NeedQty = needQty,
                                        RemainQty = 0,
                                        IsNeedSplit = isNeedSplit,
                                        StockName = info.FSTOCKNAME,
                                        StockLocName = info.FSTOCKLOCNAME,
                                        SourceEntryId = group.FBILLENTRYID,
                                        SourceDetailId = group.FBILLDETAILID
                                    };
                                    if (resultBarcodeInfo.IsNeedSplit)
                                    {
                                        // RemainQty is only set for split barcodes and stays 0
                                        // otherwise. It is the part of the barcode left after the
                                        // pick. Example: a barcode of 5 with NeedQty 2 gives
                                        // RemainQty 3.
                                        resultBarcodeInfo.RemainQty = resultBarcodeInfo.BarcodeQty - resultBarcodeInfo.NeedQty;
                                    }
                                    // Reserved entries share FrozenBarcodeList with new
                                    // allocations. They are told apart later only by whether their
                                    // barcode is in frozenBarcodeList.
                                    pickInventoryResult.FrozenBarcodeList.Add(resultBarcodeInfo);
                                }
                            }
                            // The queue is shared across groups, so it is emptied before each
                            // group is refilled.
                            barcodeQueue.Clear();
                            // FrozenBarcodeList accumulates across all groups. Filtering it out
                            // here stops a barcode already reserved for an earlier detail row, or
                            // already scanned, from being allocated a second time.
                            group.BarcodeInfos = group.BarcodeInfos.FindAll(o => !pickInventoryResult.FrozenBarcodeList.Select(p => p.Barcode).Contains(o.FBARCODE)
                            && !scannedBarcodeList.Contains(o.FBARCODE));
                            if (group.BarcodeInfos.Count > 0)
                            {
                                // Candidates are queued in the query's ORDER BY sequence
                                // (warehouse, then the location flex numbers), so barcodes are
                                // consumed in that order.
                                for (int i = 0; i < group.BarcodeInfos.Count; i++)
                                {
                                    // The queue holds only this group's filtered candidates. A
                                    // barcode left over when remainQty reaches 0 is dropped by the
                                    // Clear before the next group.
                                    barcodeQueue.Enqueue(group.BarcodeInfos[i]);
                                }
                                // The loop stops when the row is covered or the candidates run
                                // out. If the candidates run out first, remainQty stays above 0
                                // and the row is left short without any message. Example: need 10
                                // with barcodes 4, 4, 5 gives 4 + 4 + 2, and the last barcode is
                                // split with 3 left over.
                                while (remainQty > 0 && barcodeQueue.Count > 0)
                                {
                                    //已出队的条码信息
                                    PickInventoryBarcodeInfo currentBarcodeInfo = barcodeQueue.Dequeue();
                                    //是否需要拆分
                                    bool isNeedSplit = false;
                                    // needQty is always assigned in one of the two branches below,
                                    // so no initial value is needed.
                                    decimal needQty;
                                    if (currentBarcodeInfo.FBASEQTY > remainQty)
                                    {
                                        needQty = remainQty;
                                        remainQty = 0;
                                        isNeedSplit = true;
                                    }
                                    else
                                    {
                                        needQty = currentBarcodeInfo.FBASEQTY;
                                        remainQty -= needQty;
                                    }
                                    //开始处理
                                    PickInventoryResultBarcodeInfo resultBarcodeInfo = new PickInventoryResultBarcodeInfo
                                    {
                                        Barcode = currentBarcodeInfo.FBARCODE,
                                        MaterialNumber = currentBarcodeInfo.FMATERIALNUMBER,
                                        MaterialName = currentBarcodeInfo.FMATERIALNAME,
                                        Specification = currentBarcodeInfo.FSPECIFICATION,
                                        Lot = currentBarcodeInfo.FLOT,
                                        AuxPropName = currentBarcodeInfo.FAUXPROPNAME,
                                        BarcodeQty = currentBarcodeInfo.FBASEQTY,
                                        NeedQty = needQty,
                                        RemainQty = 0,
                                        IsNeedSplit = isNeedSplit,
                                        StockName = currentBarcodeInfo.FSTOCKNAME,
                                        StockLocName = currentBarcodeInfo.FSTOCKLOCNAME,
                                        SourceEntryId = group.FBILLENTRYID,
                                        SourceDetailId = group.FBILLDETAILID
                                    };
                                    if (resultBarcodeInfo.IsNeedSplit)
                                    {
                                        resultBarcodeInfo.RemainQty = resultBarcodeInfo.BarcodeQty - resultBarcodeInfo.NeedQty;
                                    }
                                    // Each allocation is added at once, so the FrozenBarcodeList
                                    // filter above excludes it for every later group in this loop.
                                    pickInventoryResult.FrozenBarcodeList.Add(resultBarcodeInfo);
                                }
                            }
                        }

                        // On a re-run only barcodes not yet on the bill are inserted. Reserved
                        // ones are already stored. On the first run frozenBarcodeList is empty, so
                        // this list equals FrozenBarcodeList.
                        needFreezeBarcodeList.AddRange(pickInventoryResult.FrozenBarcodeList.FindAll(o => !frozenBarcodeList.Contains(o.Barcode)).ToList());
                        // All writes for this call are collected here and sent in one
                        // ExecuteSqlAsync call after both branches. Every earlier early return
                        // happens before anything is written.
                        List<string> sqlList = new List<string>();
                        // Both are filled in either branch: a new key and number on the first run,
                        // or the stored header's values on a re-run. They are returned to the
                        // caller as InterId and BillNo.
                        string billInterId = "";
                        string billNo = "";
                        // First run: the header gets a new GUID key and a generated bill number.
                        // Every allocated barcode is inserted with FENTRYID starting at 1, in
                        // allocation order.
                        if (isFirstTime)
                        {
                            string insertSql = "";
                            // The new GUID string becomes the header key and is repeated as
                            // FINTERID on every entry row inserted below.
                            billInterId = Guid.NewGuid().ToStringEx();
                            // The bill number request carries today's date and the source form, id
                            // and number as compact JSON.
                            billNo = await _pickInventoryRepository.CreateBillNo(new JObject() { { "FDATE", DateTime.Today }, { "FSRCFORMID", sourceFormId }, { "FSRCID", sourceId }, { "FSRCBILLNO", sourceBillNo } }.ToString(Newtonsoft.Json.Formatting.None));
                            // The header starts with FSTATUS 0. FDATE and C_YMD take the database
                            // server's time, C_USER the login user and UID a new GUID, while
                            // FSRCID is the source header key read above.
                            insertSql = $@"INSERT INTO dbo.T_STK_PICKINVENTORY
                           (
                               FSRCFORMID
                             , FSRCID
                             , FSRCBILLNO
                             , FINTERID
                             , FBILLNO
                             , FDATE
                             , FSTATUS
                             , FCOMPANYID
                             , C_YMD
                             , C_USER
                             , UID
                           )
                           VALUES
                           (
                               '{EscapeSql(sourceFormId)}'                 -- FSRCFORMID - varchar(50)
                             , '{EscapeSql(sourceId)}'                     -- FSRCID - varchar(50)
                             , '{EscapeSql(sourceBillNo)}'                 -- FSRCBILLNO - varchar(50)
                             , '{EscapeSql(billInterId)}'                  -- FINTERID - varchar(50)
                             , '{EscapeSql(billNo)}'                       -- FBILLNO - varchar(50)
                             , GETDATE()                    
                             , 0                                -- FSTATUS - int
                             , '{EscapeSql(orgId)}'                        -- FCOMPANYID - varchar(50)
                             , GETDATE()                        -- C_YMD - datetime
                             , '{LoginInfo.UserID}'             -- C_USER - varchar(20)
                             , '{Guid.NewGuid().ToStringEx()}'  -- UID - varchar(50)
                           );";
                            // The header insert is the first statement in the batch, followed by
                            // one insert per allocated barcode.
                            sqlList.Add(insertSql);

                            int entryId = 1;
                            foreach (var info in pickInventoryResult.FrozenBarcodeList)
                            {
                                // FDETAILID and UID get their own new GUIDs per entry, and
                                // FISSCANNED starts at 0. The entry stays reserved until
                                // ScanOrRemoveBarcode marks it scanned.
                                insertSql = $@"INSERT INTO dbo.T_STK_PICKINVENTORYENTRY
                               (
                                   FBARCODE
                                 , FSRCENTRYID
                                 , FISSCANNED
                                 , FINTERID
                                 , FENTRYID
                                 , FDETAILID
                                 , FDELETED
                                 , FCOMPANYID
                                 , UID
                                 , FSRCDETAILID
                               )
                               VALUES
                               (
                                   '{EscapeSql(info.Barcode.ToStringEx())}'                 -- FBARCODE - varchar(50)
                                 , {info.SourceEntryId}             -- FSRCENTRYID - int
                                 , 0                                -- FISSCANNED - bit
                                 , '{EscapeSql(billInterId)}'                  -- FINTERID - varchar(50)
                                 , {entryId++}                      -- FENTRYID - int
                                 , '{Guid.NewGuid().ToStringEx()}'  -- FDETAILID - varchar(50)
                                 , 0                                -- FDELETED - bit
                                 , '{EscapeSql(orgId)}'                        -- FCOMPANYID - varchar(50)
                                 , '{Guid.NewGuid().ToStringEx()}'  -- UID - varchar(50)
                                 , '{EscapeSql(info.SourceDetailId.ToStringEx())}'          -- FSRCDETAILID - varchar(50)
                               )";
                                sqlList.Add(insertSql);
                            }
                        }
                        else
                        {
                            // On a re-run no header is inserted. Only new entry rows are added to
                            // the existing bill, and the existing rows keep their numbers.
                            string insertSql = "";
                            //金蝶拣货单主键
                            billInterId = pickInventoryBillDataTable.Rows[0]["FINTERID"].ToStringEx();
                            //金蝶拣货单号
                            billNo = pickInventoryBillDataTable.Rows[0]["FBILLNO"].ToStringEx();
                            // New entries continue numbering after the existing rows. This relies
                            // on FENTRYID being contiguous from 1, which the remove path of
                            // ScanOrRemoveBarcode keeps by renumbering. Example: 5 existing rows,
                            // so new entries start at 6.
                            int entryId = pickInventoryEntryDataTable.Rows.Count + 1;
                            // Numbering follows allocation order among the new barcodes only.
                            // Reserved entries already in the table keep their stored FENTRYID.
                            foreach (var info in needFreezeBarcodeList)
                            {
                                insertSql = $@"INSERT INTO dbo.T_STK_PICKINVENTORYENTRY
                               (
                                   FBARCODE
                                 , FSRCENTRYID
                                 , FISSCANNED
                                 , FINTERID
                                 , FENTRYID
                                 , FDETAILID
                                 , FDELETED
                                 , FCOMPANYID
                                 , UID
                                 , FSRCDETAILID
                               )
                               VALUES
                               (
                                   '{EscapeSql(info.Barcode.ToStringEx())}'                 -- FBARCODE - varchar(50)
                                 , {info.SourceEntryId}             -- FSRCENTRYID - int
                                 , 0                                -- FISSCANNED - bit
                                 , '{EscapeSql(billInterId)}'                  -- FINTERID - varchar(50)
                                 , {entryId++}                      -- FENTRYID - int
                                 , '{Guid.NewGuid().ToStringEx()}'  -- FDETAILID - varchar(50)
                                 , 0                                -- FDELETED - bit
                                 , '{EscapeSql(orgId)}'                        -- FCOMPANYID - varchar(50)
                                 , '{Guid.NewGuid().ToStringEx()}'  -- UID - varchar(50)
                                 , '{EscapeSql(info.SourceDetailId.ToStringEx())}'          -- FSRCDETAILID - varchar(50)
                               )";
                                sqlList.Add(insertSql);
                            }

                            //构建条码拼接单的已扫描条码
                            foreach (string barcode in scannedBarcodeList)
                            {
                                // The loop expects every scanned barcode to appear both among the
                                // matched barcode rows and among the bill's entries. If either
                                // lookup returns null, the property reads below throw and the
                                // catch rethrows the error as O3AppException.
                                PickInventoryBarcodeInfo barcodeInfo = allBarcodeInfoList.Find(o => o.FBARCODE == barcode);
                                DataRow billInfo = pickInventoryEntryDataTable.AsEnumerable().ToList().Find(o => o["FBARCODE"].ToStringEx() == barcode);
                                // Scanned barcodes are reported whole. NeedQty equals the barcode
                                // quantity, IsNeedSplit is false and RemainQty keeps its default,
                                // while the source ids come from the stored entry instead of a
                                // group.
                                PickInventoryResultBarcodeInfo resultBarcodeInfo = new PickInventoryResultBarcodeInfo
                                {
                                    Barcode = barcodeInfo.FBARCODE,
                                    MaterialNumber = barcodeInfo.FMATERIALNUMBER,
                                    MaterialName = barcodeInfo.FMATERIALNAME,
                                    Specification = barcodeInfo.FSPECIFICATION,
                                    Lot = barcodeInfo.FLOT,
                                    AuxPropName = barcodeInfo.FAUXPROPNAME,
                                    BarcodeQty = barcodeInfo.FBASEQTY,
                                    NeedQty = barcodeInfo.FBASEQTY,
                                    IsNeedSplit = false,
                                    StockName = barcodeInfo.FSTOCKNAME,
                                    StockLocName = barcodeInfo.FSTOCKLOCNAME,
                                    SourceEntryId = billInfo["FSRCENTRYID"].ToInt(),
                                    SourceDetailId = billInfo["FSRCDETAILID"].ToStringEx()
                                };
                                pickInventoryResult.ScannedBarcodeList.Add(resultBarcodeInfo);
                            }
                        }

                        //创建单据或修改单据
                        await _pickInventoryRepository.ExecuteSqlAsync(sqlList);
                        //将新建的InterID、BillNo返回，方便后续保存拆分与拣货数据
                        pickInventoryResult.InterId = billInterId;
                        // The bill key and number are set after the writes have been sent, in both
                        // branches.
                        pickInventoryResult.BillNo = billNo;
                        //将有送检结果的条码都排在前面，方便查看
                        List<string> appInspectBillBarcodeList = appInspectTable.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).ToList();
                        // Ordering on a bool puts barcodes that have an inspection entry first.
                        // LINQ ordering is stable, so allocation order is kept within each part.
                        pickInventoryResult.FrozenBarcodeList = pickInventoryResult.FrozenBarcodeList.OrderByDescending(o => appInspectBillBarcodeList.Contains(o.Barcode)).ToList();

                        result.Status = 1;
                        result.Message = "拣货信息获取成功！";
                        // The whole PickInventoryResult goes under the single Data key "data".
                        result.Data.Add("data", pickInventoryResult);
                        return result;
                    default:
                        result.Status = 0;
                        result.Message = "暂未有该单据的处理方案！";
                        return result;
                }
            }
            catch (Exception e)
            {

                // Any exception reaches the caller as an O3AppException carrying only the original
                // message.
                throw new O3AppException(e.Message);
            }
        }

        /// <summary>
        /// With IsRemove set, deletes the barcode's entry, renumbers the rest and logs the removal.
        /// Otherwise marks the barcode scanned on the bill.
        /// </summary>
        public async Task<RetMessage> ScanOrRemoveBarcode(PickInventoryBarcodeParameter para)
        {
            // Starts as a failure. Each path sets Status 1 only after its writes have been sent.
            RetMessage result = new RetMessage() { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };

            // As in GetPickInventoryDetail, an exception is rethrown as O3AppException instead of
            // being returned as Status 0.
            try
            {
                string sql = "";
                List<string> sqlList = new List<string>();
                #region 删除条码拼接
                if (para.IsRemove)
                {
                    //直接获取信息即可
                    sql = $"SELECT * FROM dbo.T_STK_PICKINVENTORYENTRY WHERE FINTERID='{EscapeSql(para.InterId)}' AND FBARCODE='{EscapeSql(para.Barcode)}'";
                    // The lookup needs both the bill key and the barcode. A barcode already
                    // removed gives no row, so a repeated removal returns Status 0 without writing
                    // anything.
                    DataTable pickInventoryEntryDataTable = _pickInventoryRepository.SqlQuery(sql);
                    if (pickInventoryEntryDataTable.Rows.Count == 0)
                    {
                        result.Status = 0;
                        result.Message = $"删除拣货信息失败，未找到当前拣货信息，可能已被他人删除！";
                        return result;
                    }
                    // Only the first matching row is removed if the same barcode appears more than
                    // once on the bill.
                    DataRow targetRow = pickInventoryEntryDataTable.Rows[0];
                    // The chosen row's FENTRYID is the position used by both the delete and the
                    // renumbering below. Its FSRCENTRYID and FCOMPANYID are copied into the
                    // removal record.
                    int targetEntryId = targetRow["FENTRYID"].ToInt();
                    sql = $@"DELETE FROM dbo.T_STK_PICKINVENTORYENTRY
                             WHERE FENTRYID = {targetEntryId} AND FINTERID='{EscapeSql(para.InterId)}'";
                    // The delete matches by FENTRYID and bill key, not by barcode, so exactly the
                    // chosen row's position is removed.
                    sqlList.Add(sql);
                    // After a delete, the following entries are shifted down by one so FENTRYID
                    // stays 1..n. Example: with entries 1 to 5, removing 3 turns 4 into 3 and 5
                    // into 4. GetPickInventoryDetail numbers new rows as count + 1 and depends on
                    // this.
                    sql = $@"UPDATE dbo.T_STK_PICKINVENTORYENTRY
                         SET FENTRYID = FENTRYID - 1
                         WHERE FENTRYID > {targetEntryId} AND FINTERID='{EscapeSql(para.InterId)}'";
                    sqlList.Add(sql);
                    // Removal records are numbered per bill. ISNULL turns "no rows" into 0, so the
                    // first removal gets FENTRYID 1.
                    int ENTRY1_FENTRYID = _pickInventoryRepository.SqlQuery($"SELECT ISNULL(MAX(FENTRYID),0) FROM T_STK_PICKINVENTORYENTRY1 WHERE FINTERID='{EscapeSql(para.InterId)}'").Rows[0][0].ToInt() + 1;

                    // A removed barcode is recorded in T_STK_PICKINVENTORYENTRY1.
                    // GetPickInventoryDetail excludes that table's barcodes for this bill, so a
                    // removed barcode is not allocated to the same bill again.
                    sqlList.Add($@"INSERT INTO dbo.T_STK_PICKINVENTORYENTRY1
                               (
                                   FBARCODE
                                 , FSRCENTRYID
                                 , FINTERID
                                 , FENTRYID
                                 , FDETAILID
                                 , FDELETED
                                 , FCOMPANYID
                                 , UID
                                 , FSRCDETAILID
                               )
                               VALUES
                               (
                                   '{EscapeSql(para.Barcode)}'                 
                                 , {targetRow["FSRCENTRYID"].ToInt()}                                     
                                 , '{EscapeSql(para.InterId)}'                 
                                 , {ENTRY1_FENTRYID}                     
                                 , '{Guid.NewGuid().ToStringEx()}' 
                                 , 0                               
                                 , '{EscapeSql(targetRow["FCOMPANYID"].ToStringEx())}'                       
                                 , '{Guid.NewGuid().ToStringEx()}' 
                                 , '{EscapeSql(targetRow["FSRCENTRYID"].ToStringEx())}'         
                               )");

                    // The delete, the renumbering and the removal record go out in one
                    // ExecuteSqlAsync call. The MAX(FENTRYID) query for the removal number ran on
                    // its own before them.
                    await _pickInventoryRepository.ExecuteSqlAsync(sqlList);

                    // On success the confirmation text goes under Data "data", and Message stays
                    // empty.
                    result.Status = 1;
                    result.Data.Add("data", "删除拣货信息成功！");
                    return result;
                }
                #endregion

                #region 标志条码为已扫描
                // The update matches by barcode and bill only. A barcode that is not on the bill
                // changes no row, and the call still returns status 1.
                sql = $@"UPDATE dbo.T_STK_PICKINVENTORYENTRY
                             SET FISSCANNED = 1
                             WHERE FBARCODE = '{EscapeSql(para.Barcode)}' AND FINTERID='{EscapeSql(para.InterId)}'";
                // The scan path sends this single update through the same list-based
                // ExecuteSqlAsync call used for removals.
                sqlList.Add(sql);

                await _pickInventoryRepository.ExecuteSqlAsync(sqlList);
                // As on the remove path, the confirmation is placed in Data while Message stays
                // empty.
                result.Status = 1;
                result.Data.Add("data", "扫码成功！");
                return result;
                #endregion
            }
            catch (Exception e)
            {

                throw new O3AppException(e.Message);
            }
        }

        #region 扫码拣货
        /// <summary>
        /// 按源单明细行分组获取可拣条码
        /// </summary>
        /// <param name="selectBuilder">条码查询语句</param>
        /// <param name="orderByBuilder">排序语句</param>
        /// <param name="sourceBillInfoTable">源单明细</param>
        /// <param name="scannedBarcodeList">已扫描条码</param>
        /// <param name="allBarcodeInfoList">查询到的全部条码</param>
        /// <returns></returns>
        private List<PickInventoryGroup> GetPickInventoryGroups(StringBuilder selectBuilder, StringBuilder orderByBuilder, DataTable sourceBillInfoTable, List<string> scannedBarcodeList, out List<PickInventoryBarcodeInfo> allBarcodeInfoList)
        {
            // The out list is created fresh for each call and receives every barcode each row
            // query returns, before any filtering. It can hold the same barcode more than once
            // when the filters of several rows overlap.
            allBarcodeInfoList = new List<PickInventoryBarcodeInfo>();
            List<PickInventoryGroup> pickInventoryGroupList = new List<PickInventoryGroup>();
            //条码列表过滤SQL语句
            StringBuilder filterBarcodeListSqlStrBuilder = new StringBuilder();
            //读取局部变量时，将涉及到的物料、货位、仓库数量拼接到这句sql中
            StringBuilder filterStringBuilder = new StringBuilder();
            // One candidate query and one group are built per source detail row, in the source
            // table's row order. Allocation later runs in that same order.
            foreach (var row in sourceBillInfoTable.AsEnumerable())
            {
                // The full query is: shared SELECT/JOIN/WHERE, then " AND ( row filter )", then
                // ORDER BY.
                filterBarcodeListSqlStrBuilder.AppendLine(selectBuilder.ToStringEx());
                filterBarcodeListSqlStrBuilder.AppendLine(" AND ");
                filterStringBuilder.Append(" ( ");
                // The material is the one filter that is always present, so every row query is
                // limited at least to the row's material in addition to the shared stock and
                // deleted conditions.
                filterStringBuilder.Append("FMATERIALID='" + EscapeSql(row["FMATERIALID"].ToStringEx()) + "'");
                // Empty lot, aux property, warehouse or location on the source row leaves that
                // column unfiltered, so any value matches.
                if (!row["FLOT"].ToStringEx().IsNullOrEmpty())
                {
                    filterStringBuilder.Append(" AND FLOT='" + EscapeSql(row["FLOT"].ToStringEx()) + "'");
                }
                if (!row["FAUXPROPID"].ToStringEx().IsNullOrEmpty())
                {
                    filterStringBuilder.Append(" AND FAUXPROPID='" + EscapeSql(row["FAUXPROPID"].ToStringEx()) + "'");
                }
                if (!row["FSTOCKID"].ToStringEx().IsNullOrEmpty())
                {
                    filterStringBuilder.Append(" AND FSTOCKID='" + EscapeSql(row["FSTOCKID"].ToStringEx()) + "'");
                }
                if (!row["FSTOCKLOCID"].ToStringEx().IsNullOrEmpty())
                {
                    filterStringBuilder.Append(" AND FSTOCKLOCID='" + EscapeSql(row["FSTOCKLOCID"].ToStringEx()) + "'");
                }
                filterStringBuilder.Append(" )");
                // The blank lines only separate the parts. The resulting order is the shared
                // SELECT, JOIN and WHERE, then " AND ", then the bracketed row filter, then the
                // ORDER BY.
                filterBarcodeListSqlStrBuilder.AppendLine();
                filterBarcodeListSqlStrBuilder.AppendLine(filterStringBuilder.ToStringEx());
                filterBarcodeListSqlStrBuilder.AppendLine();
                // The ORDER BY text is built with a trailing comma, which is trimmed here. The
                // builder itself is reused unchanged for every row.
                filterBarcodeListSqlStrBuilder.AppendLine(orderByBuilder.ToStringEx().TrimEnd(','));
                string filterBarcodeListSqlStr = filterBarcodeListSqlStrBuilder.ToString();
                // Allocation later consumes candidates in the order GetBarcodeInfos returns them
                // for this ordered query.
                List<PickInventoryBarcodeInfo> barcodeInfoList = _pickInventoryRepository.GetBarcodeInfos(filterBarcodeListSqlStr);
                // Barcodes are added here before the scanned and already-on-a-bill filters, which
                // keeps reserved and scanned barcodes findable by GetPickInventoryDetail.
                allBarcodeInfoList.AddRange(barcodeInfoList);
                // A zero base quantity is taken to mean the row was never converted. The base
                // quantity is then derived from FQTY through the material's unit conversion.
                decimal qty = row["FBASEUNITQTY"].ToDecimal();
                // The conversion uses the source row's own unit and base unit for its material, so
                // the result is in the same base unit as the barcodes' FBASEQTY.
                if (qty == 0)
                {
                    //说明是新增的，并没有基本数量
                    string FMATERIALID = row["FMATERIALID"].ToStringEx();
                    string FUNITID = row["FUNITID"].ToStringEx();
                    string FBASEUNITID = row["FBASEUNITID"].ToStringEx();
                    decimal FQTY = row["FQTY"].ToDecimal();
                    qty = _pickInventoryRepository.QtyUnitConvert(FMATERIALID, FUNITID, FBASEUNITID, FQTY);
                }
                //这里是关键
                if (qty - barcodeInfoList.Where(s => scannedBarcodeList.Contains(s.FBARCODE.Trim())).Sum(s => s.FBASEQTY) <= 0)
                {
                    //筛选掉已经扫描的条码
                    barcodeInfoList.Clear();
                    allBarcodeInfoList.AddRange(barcodeInfoList.FindAll(o => scannedBarcodeList.Contains(o.FBARCODE)));
                    // A fully covered row gets quantity 0 and an empty candidate list, so
                    // allocation does nothing for it except handle its reserved entries.
                    qty = 0;
                }
                else
                {
                    // The scanned quantity of this row's matching barcodes is taken off the row
                    // quantity. Example: need 10 with scanned barcodes of 4 and 3 leaves 3 to
                    // allocate, while scanned barcodes of 6 and 5 would give -1 and take the
                    // branch above.
                    qty = qty - barcodeInfoList.Where(s => scannedBarcodeList.Contains(s.FBARCODE.Trim())).Sum(s => s.FBASEQTY);
                }
                // Scanned barcodes are never offered as new candidates.
                barcodeInfoList = barcodeInfoList.FindAll(o => !scannedBarcodeList.Contains(o.FBARCODE));
                // This query has no bill filter. Barcodes stored on any pick bill are removed from
                // this row's candidates, so a barcode already on some bill is not offered again.
                // Barcodes reserved on the current bill are handled through allBarcodeInfoList
                // instead.
                string sql = $"SELECT FBARCODE FROM T_STK_PICKINVENTORYENTRY";
                DataTable dt = _pickInventoryRepository.SqlQuery(sql);
                // Distinct keeps the in-memory lookup to one entry per barcode, even when a
                // barcode appears on several bills.
                List<string> barcodeList = dt.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).Distinct().ToList();
                barcodeInfoList = barcodeInfoList.FindAll(o => !barcodeList.Contains(o.FBARCODE));
                // FBILLENTRYID and FBILLDETAILID come from the source row's FENTRYID and
                // FDETAILID. FBASEQTY is the remaining quantity after scans, not the source row's
                // quantity.
                PickInventoryGroup group = new PickInventoryGroup
                {
                    FBILLENTRYID = row["FENTRYID"].ToInt(),
                    FBILLDETAILID = row["FDETAILID"].ToStringEx(),
                    FMATERIALID = row["FMATERIALID"].ToStringEx(),
                    FLOT = row["FLOT"].ToStringEx(),
                    FAUXPROPID = row["FAUXPROPID"].ToStringEx(),
                    FBASEQTY = qty,
                    FBASEUNITID = row["FBASEUNITID"].ToStringEx(),
                    FSTOCKID = row["FSTOCKID"].ToStringEx(),
                    FSTOCKLOCID = row["FSTOCKLOCID"].ToStringEx(),
                    BarcodeInfos = barcodeInfoList
                };
                // One group is added for every source row, even a row with no candidates, so the
                // caller still looks for its reserved entries.
                pickInventoryGroupList.Add(group);
                // Both builders are cleared per row, so each query carries only its own row's
                // filter.
                filterStringBuilder.Clear();
                filterBarcodeListSqlStrBuilder.Clear();
            }
            return pickInventoryGroupList;
        }

        
        #endregion

        #region PDA拣货
        /// <summary>
        /// 获取拣货任务列表 type:10 分公司
        /// </summary>
        /// <returns></returns>
        public async Task<RetMessage> GetPickTaskList(string companyId, int type)
        {
            // Starts as a failure. Any exception below is caught and returned as Status 0 with the
            // error text appended to the message.
            RetMessage result = new RetMessage() { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            // Collects one PickTaskListInfo per header. If an exception occurs, the partly built
            // list is dropped.
            List<PickTaskListInfo> infoList = new List<PickTaskListInfo>();
            try
            {
                // Only tasks in status 1 (picking) or 6 (issued) assigned to the current
                // operator's WHY id are listed. An account without that id is compared against an
                // empty picker.
                string listSql = $@"SELECT 
                       * 
                       FROM dbo.T_STK_PICKTAST 
                       WHERE (FTASKSTATUS=1 OR FTASKSTATUS=6)
                         AND FCOMPANYID='{EscapeSql(companyId)}'
                         AND FBILLTYPE={type}
                         AND FPICKER='{EscapeSql((LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "").ToStringEx())}'";
                // Header rows are mapped into PickTaskHead objects, and each head then drives its
                // own entry query.
                List<PickTaskHead> listHead = await _pickInventoryRepository.SqlQueryAsync<PickTaskHead>(listSql);
                foreach (var head in listHead)
                {
                    PickTaskListInfo info = new PickTaskListInfo();
                    info.TaskHead = head;
                    //获取拣货子单
                    string entrySql = $@"SELECT
                               A.*
                             , CASE
                                   WHEN A.FPICKEDQTY = A.FQTY THEN
                                       1
                                   ELSE
                                       0
                               END AS FISCOMPLETED
                           FROM
                           (
                               SELECT
                                   T1.FSRCID
                                 , T1.FSRCBILLNO
                                 , T1.FSRCDETAILID
                                 , T1.FSRCENTRYID
                                 , T1.FSRCFORMID
                                 , T1.FMATERIALID
                                 , T1.FAUXPROPID
                                 , T5.FNAME AS FAUXPROPNAME
                                 , T1.FUNITID
                                 , T1.FQTY
                                 , T1.FBASEUNITID
                                 , T1.FBASEUNITQTY
                                 , T1.FISPOINTOVER
                                 , T1.FDELIVERYTIME
                                 , T2.FNUMBER AS FMATERIALNUMBER
                                 , T2.FNAME AS FMATERIALNAME
                                 , T2.FSPECIFICATION
                                 , T2.FINCREASEQTY
                                 , T2.FPICTURE
                                 , T3.FNUMBER AS FUNITNUMBER
                                 , T3.FNAME AS FUNITNAME
                                 , T4.FNUMBER AS FBASEUNITNUMBER
                                 , T4.FNAME AS FBASEUNITNAME
                                 , T1.FINTERID
                                 , T1.FENTRYID
                                 , T1.FDETAILID
                                 , ISNULL((
                                              SELECT
                                                  SUM(S2.FQTY)
                                              FROM dbo.T_STK_PICKTASTENTRY1 S1
                                              LEFT JOIN dbo.T_STK_PICKTASTENTRY2 S2
                                                  ON S2.FBODYID = S1.FDETAILID
                                              WHERE S1.FBODYID = T1.FDETAILID
                                          )
                                           , 0
                                         ) AS FPICKEDQTY
                               FROM dbo.T_STK_PICKTASTENTRY T1
                               LEFT JOIN dbo.T_BD_MATERIAL T2
                                   ON T2.FINTERID = T1.FMATERIALID
                               LEFT JOIN dbo.T_BD_UNIT T3
                                   ON T3.FINTERID = T1.FUNITID
                               LEFT JOIN dbo.T_BD_UNIT T4
                                   ON T4.FINTERID = T1.FBASEUNITID
                               LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T5
                                   ON T5.FINTERID = T1.FAUXPROPID
                               WHERE T1.FINTERID='{EscapeSql(head.FINTERID.ToStringEx())}'
                           ) A";
                    // FPICKEDQTY sums the ENTRY2 quantities under every ENTRY1 stock row of the
                    // line, and FISCOMPLETED is 1 only when that sum equals FQTY exactly. Example:
                    // FQTY 10 with picks of 4 and 6 gives 10 and 1, while picks of 4 alone give 4
                    // and 0.
                    DataTable entryTable = _pickInventoryRepository.SqlQuery(entrySql);
                    // The same table is both mapped to objects and kept as DataRows, because the
                    // picture column is read from the raw row below.
                    List<PickTaskEntry> entry = entryTable.ToList<PickTaskEntry>();
                    foreach(var taskEntry in entry)
                    {
                        // Entries and rows come from the same table, so a row with the entry's
                        // FDETAILID is found. If detail ids repeat, the first matching row's
                        // picture is used.
                        DataRow row = entryTable.AsEnumerable().First(o => o["FDETAILID"].ToStringEx() == taskEntry.FDETAILID);
                        // A missing picture becomes an empty string. Otherwise the raw bytes are
                        // sent as Base64.
                        if (row["FPICTURE"] == DBNull.Value)
                        {
                            taskEntry.FPICTUREBASE64 = "";
                        }
                        else
                        {
                            // The cast expects the picture column to hold binary data. Any other
                            // value throws, and the whole list call returns Status 0.
                            byte[] picBytes = (byte[])row["FPICTURE"];
                            taskEntry.FPICTUREBASE64 = Convert.ToBase64String(picBytes);
                        }
                    }
                    info.TaskEntries.AddRange(entry);
                    infoList.Add(info);
                }

                // Success with no tasks still returns Status 1 with an empty list under "data".
                result.Status = 1;
                result.Data.Add("data", infoList);
                return result;
                
            }
            catch(Exception e)
            {
                result.Status = 0;
                result.Message = "获取拣货任务列表失败：" + e.Message;
                return result;
            }
        }

        /// <summary>
        /// 认领拣货任务 companyId-公司id taskBillNo-拣货任务单号
        /// </summary>
        /// <returns></returns>
        public async Task<RetMessage> TakePickTask(string companyId, string taskBillNo)
        {
            // Starts as a failure. Only the final update path sets Status 1.
            RetMessage result = new RetMessage() { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                //查找目标拣货任务是否存在及是否已是拣货中状态
                string taskSql = $@"SELECT 
                       * 
                       FROM dbo.T_STK_PICKTAST 
                       WHERE FCOMPANYID='{EscapeSql(companyId)}'
                         AND FBILLNO='{EscapeSql(taskBillNo)}'";
                // The task is found by company and bill number, and only the first matching row's
                // status is checked.
                DataTable taskTable = _pickInventoryRepository.SqlQuery(taskSql);
                if(taskTable == null || taskTable.Rows.Count == 0)
                {
                    result.Status = 0;
                    result.Message = "认领拣货任务失败：未查询到当前单号的拣货任务单！";
                    return result;
                }
                // When several rows match, only the first one's status decides whether the claim
                // may go ahead.
                DataRow taskRow = taskTable.Rows[0];
                // Only a task in status 0 can be claimed. Every other status is refused with its
                // name. An unlisted status shows an empty name.
                if(taskRow["FTASKSTATUS"].ToInt() != 0)
                {
                    string status = "";
                    switch (taskRow["FTASKSTATUS"].ToInt())
                    {
                        case 6:
                            status = "已下发";
                            break;
                        case 1:
                            status = "拣货中";
                            break;
                        case 2:
                            status = "拣货结束";
                            break;
                        case 3:
                            status = "分播中";
                            break;
                        case 4:
                            status = "分播结束";
                            break;
                        case 5:
                            status = "待分播";
                            break;
                    }
                    // The refusal message shows the status name in brackets, for example "[拣货中]"
                    // for status 1.
                    result.Status = 0;
                    result.Message = "该拣货任务状态为[" + status +"]，无法认领！";
                    return result;
                }
                //更新到自己身上先，必须要有仓管员角色
                //获取仓管角色，如果没有则不允许认领任务
                string operatorId = (LoginInfo.OperatorIdDic.ContainsKey("WHY")) ? LoginInfo.OperatorIdDic["WHY"] : "";
                // Claiming needs the WHY operator id. Without it the task is left unchanged.
                if (operatorId.IsNullOrEmpty())
                {
                    result.Status = 0;
                    result.Message = "认领拣货任务失败：当前账户未绑定仓管员角色！";
                    return result;
                }
                else
                {
                    // Claiming sets the picker and status 6. Status 6 is one of the two states
                    // that GetPickTaskList shows to that picker.
                    string updateSql = $@"UPDATE dbo.T_STK_PICKTAST
                           SET FPICKER='{EscapeSql(operatorId)}',FTASKSTATUS=6,FSTARTTIME='{DateTime.Now}'
                           WHERE FBILLNO='{EscapeSql(taskBillNo)}'";
                    // The update matches on FBILLNO alone. FSTARTTIME is written as DateTime.Now
                    // text in the application's current culture format.
                    await _pickInventoryRepository.ExecuteSqlAsync(updateSql);
                    result.Status = 1;
                    result.Message = "认领拣货任务成功！";
                    result.Data.Add("data", "认领拣货任务成功！");
                    return result;
                }
            }
            catch (Exception e)
            {
                result.Status = 0;
                result.Message = "认领拣货任务失败：" + e.Message;
                return result;
            }
        }

        /// <summary>
        /// 获取容器信息
        /// </summary>
        /// <param name="companyId"></param>
        /// <param name="containerNo"></param>
        /// <returns></returns>
        public async Task<RetMessage> GetContainerInfo(string companyId, string containerNo)
        {
            // Starts as a failure. Exceptions are caught and returned as Status 0 with their
            // message.
            RetMessage result = new RetMessage() { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                string containerSql = $@"SELECT 
                       * 
                       FROM dbo.T_BD_CONTAINER 
                       WHERE FNUMBER='{EscapeSql(containerNo)}'
                         AND FCOMPANYID='{EscapeSql(companyId)}'";
                // The container is matched by number and company together.
                List<PickTaskContainer> containerList = await _pickInventoryRepository.SqlQueryAsync<PickTaskContainer>(containerSql);
                // An unknown container number for the company returns status 0. Only the first
                // match is used if several exist.
                if (containerList == null || containerList.Count == 0)
                {
                    result.Status = 0;
                    result.Message = "获取容器信息失败：未查询到当前容器！";
                    return result;
                }
                PickTaskContainer container = containerList[0];
                // The response pairs the container row with the material ids of its entries.
                PickTaskContainerWithMaterialInfo containerFullInfo = new PickTaskContainerWithMaterialInfo();
                containerFullInfo.TaskContainer = container;
                //查询出该容器对应的物料物料
                string containerMaterialSql = $@"SELECT 
                           * 
                           FROM dbo.T_BD_CONTAINERENTRY 
                           WHERE FINTERID='{EscapeSql(container.FINTERID.ToStringEx())}'";
                // A container with no entries leaves Materials empty, and the call still succeeds.
                DataTable entryTable = _pickInventoryRepository.SqlQuery(containerMaterialSql);
                // Only the material ids of the container's entries are returned.
                containerFullInfo.Materials.AddRange(entryTable.AsEnumerable().Select(o => o["FMATERIALID"].ToStringEx()));

                result.Status = 1;
                result.Message = "获取容器信息成功！";
                result.Data.Add("data", containerFullInfo);
                return result;
            }
            catch(Exception e)
            {
                result.Status = 0;
                result.Message = "获取容器信息失败：" + e.Message;
                return result;
            }
        }

        /// <summary>
        /// 获取任务对应的库存信息
        /// </summary>
        /// <param name="taskSubRowDetailId"></param>
        /// <returns></returns>
        public async Task<RetMessage> GetInventoryInfo(string taskSubRowDetailId)
        {
            // Starts as a failure. Exceptions are caught and returned as Status 0 with their
            // message.
            RetMessage result = new RetMessage() { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                // A row counts as complete only when the picked ENTRY2 quantity exactly equals
                // FQTY. No picks gives 0 through ISNULL.
                string inventorySql = $@"SELECT
                           A.*
                         , CASE
                               WHEN A.FPICKEDQTY = A.FQTY THEN
                                   1
                               ELSE
                                   0
                           END AS FISCOMPLETED
                       FROM
                       (
                           SELECT
                               T1.FINTERID
                             , T1.FENTRYID
                             , T1.FDETAILID
                             , T1.FBODYID
                             , T1.FMATERIALID                --物料内码
                             , T2.FNUMBER AS FMATERIALNUMBER --物料代码
                             , T2.FNAME AS FMATERIALNAME     --物料名称
                             , T2.FSPECIFICATION             --规格型号
                             , T1.FLOT                       --批次
                             , T1.FAUXPROPID                 --辅助属性
                             , T9.FNAME AS FAUXPROPNAME
                             , T1.FKFDATE                    --保质日期
                             , T1.FUSEFULDATE                --有效期至
                             , T1.FQTY                       --数量
                             , T1.FUNITID                    --单位内码
                             , T3.FNAME AS FUNITNAME         --单位名称
                             , T3.FNUMBER AS FUNITNUMBER     --单位代码
                             , T1.FBASEUNITQTY               --基本数量
                             , T1.FBASEUNITID                --基本单位
                             , T4.FNAME AS FBASEUNITNAME     --基本单位名称
                             , T4.FNUMBER AS FBASEUNITNUMBER --基本单位代码
                             , T1.FSTOCKID                   --仓库
                             , T6.FNUMBER AS FSTOCKNUMBER    --仓库代码
                             , T6.FNAME AS FSTOCKNAME        --仓库名称
                             , T1.FSTOCKLOCID                --仓位
                             , T7.FNAME AS FSTOCKLOCNAME     --仓位代码
                             , T1.FSTOCKSTATUSID
                             , T10.FNAME AS FSTOCKSTATUSNAME
                             , T1.FOWNERTYPEID
                             , T1.FOWNERID
                             , T1.FKEEPERTYPEID
                             , T1.FKEEPERID
                             , ISNULL((
                                          SELECT
                                              SUM(FQTY)
                                          FROM dbo.T_STK_PICKTASTENTRY2 S1
                                          WHERE S1.FBODYID = T1.FDETAILID
                                      )
                                       , 0
                                     ) AS FPICKEDQTY
                           FROM dbo.T_STK_PICKTASTENTRY1 T1
                           LEFT JOIN dbo.T_BD_MATERIAL T2 (NOLOCK)
                               ON T1.FMATERIALID = T2.FINTERID
                           LEFT JOIN dbo.T_BD_UNIT T3
                               ON T1.FUNITID = T3.FINTERID
                           LEFT JOIN dbo.T_BD_UNIT T4
                               ON T1.FBASEUNITID = T4.FINTERID
                           LEFT JOIN dbo.T_BD_STOCK T6
                               ON T1.FSTOCKID = T6.FINTERID
                           LEFT JOIN dbo.T_BAS_FLEXVALUESDETAIL T7
                               ON T1.FSTOCKLOCID = T7.FINTERID
                           LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T9
                               ON T1.FAUXPROPID = T9.FINTERID
                           LEFT JOIN dbo.T_BD_STOCKSTATUS T10
                               ON T1.FSTOCKSTATUSID = T10.FNUMBER
                           WHERE T1.FBODYID='{EscapeSql(taskSubRowDetailId)}'
                       ) A";
                // taskSubRowDetailId is a task line's FDETAILID. ENTRY1 stock rows hang under it
                // through FBODYID, and the stock status name is joined on T10.FNUMBER rather than
                // on its FINTERID.
                List<PickTaskInventoryInfo> inventoryInfoList = await _pickInventoryRepository.SqlQueryAsync<PickTaskInventoryInfo>(inventorySql);
                // A line with no ENTRY1 rows is reported as having no usable stock.
                if (inventoryInfoList == null || inventoryInfoList.Count == 0)
                {
                    result.Status = 0;
                    result.Message = "获取库存信息失败：未查询到任何可用库存！";
                    return result;
                }

                // The whole list of stock rows for the line goes under "data", each with its own
                // FPICKEDQTY and FISCOMPLETED.
                result.Status = 1;
                result.Message = "获取库存信息成功！";
                result.Data.Add("data", inventoryInfoList);
                return result;
            }
            catch (Exception e)
            {
                result.Status = 0;
                result.Message = "获取库存信息失败：" + e.Message;
                return result;
            }
        }

        /// <summary>
        /// 获取条码信息
        /// </summary>
        /// <param name="companyId"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public async Task<RetMessage> QueryBarcode(string companyId, string barcode)
        {
            // Starts as a failure. This method only reads and never writes.
            RetMessage result = new RetMessage() { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                //获取目前已拣的条码
                DataTable scanedBarcodeTable = _pickInventoryRepository.SqlQuery($@"SELECT * FROM T_STK_PICKTASTENTRY2");
                // The whole ENTRY2 table is loaded and searched in memory with an exact string
                // match. A barcode picked on any task, for any company, is refused.
                List<string> scanedBarcodes = scanedBarcodeTable.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).ToList();
                if (scanedBarcodes.Contains(barcode))
                {
                    result.Status = 0;
                    result.Message = "该条码已被拣！";
                    return result;
                }

                //获取条码的完整信息，并击要求左行判定
                List<PickTaskBarcodeInfo> barcodeInfoList = await GetBarcodeInfo(companyId, barcode);
                // JudgeBarcode returns an empty string when the barcode passes. Any other value is
                // the refusal text and is passed straight to the caller.
                string msg = JudgeBarcode(barcodeInfoList);
                if (!msg.IsNullOrEmpty())
                {
                    result.Status = 0;
                    result.Message = msg;
                    return result;
                }
                else
                {
                    result.Status = 1;
                    result.Message = "获取条码信息成功！";
                    // JudgeBarcode returned no message, so exactly one row was found here.
                    result.Data.Add("data", barcodeInfoList[0]);
                    return result;
                }
            }
            catch (Exception e)
            {
                result.Status = 0;
                result.Message = "获取条码信息失败：" + e.Message;
                return result;
            }
        }

        /// <summary>
        /// 条码扫描拣货
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<RetMessage> ScanBarcode(PickTaskScanBarcodePara para)
        {
            // Starts as a failure. Exceptions are caught and returned as Status 0, including ones
            // raised after the pick row has been inserted.
            RetMessage result = new RetMessage() { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                //获取任务单信息
                DataTable currentInventoryRowInfo = _pickInventoryRepository.SqlQuery($@"SELECT * FROM T_STK_PICKTASTENTRY1 WHERE FDETAILID='{EscapeSql(para.InventoryRowDetailId)}'");
                // The stock row is checked before anything else. Its FQTY is the limit for this
                // scan and its FINTERID is the task the pick is written to.
                if (currentInventoryRowInfo.Rows.Count == 0)
                {
                    result.Status = 0;
                    result.Message = $"未查询到当前行库存信息！";
                    return result;
                }

                //获取目前已拣的条码
                DataTable allScannedBarcodeTable = _pickInventoryRepository.SqlQuery($@"SELECT * FROM T_STK_PICKTASTENTRY2");
                // All ENTRY2 rows are loaded once. They serve both the duplicate check and the
                // per-row scanned total further down.
                List<string> allScannedBarcodes = allScannedBarcodeTable.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).ToList();
                // This is the same any-task duplicate check as in QueryBarcode, and it runs before
                // validation, so an already picked barcode is refused even if it would pass
                // JudgeBarcode.
                if (allScannedBarcodes.Contains(para.Barcode))
                {
                    result.Status = 0;
                    result.Message = "该条码已被拣！";
                    return result;
                }
                //获取条码的完整信息，并击要求左行判定
                List<PickTaskBarcodeInfo> barcodeInfoList = await GetBarcodeInfo(para.CompanyId, para.Barcode);
                // The validation rules are shared with QueryBarcode, so a barcode that
                // QueryBarcode accepts also passes here unless its state changes in between.
                string msg = JudgeBarcode(barcodeInfoList);
                if (!msg.IsNullOrEmpty())
                {
                    result.Status = 0;
                    result.Message = msg;
                    return result;
                }

                //计算当前已捡条码信息及总数量，如果比需求数量多，则无法捡货
                List<DataRow> currentRowScannedBarcodeInfo = allScannedBarcodeTable.AsEnumerable().Where(o => o["FBODYID"].ToStringEx() == para.InventoryRowDetailId).ToList(); 
                // para.Qty is compared against the row in the row's own FQTY units. Only the
                // stored FBASEUNITQTY is converted.
                decimal currentRowScannedQty = currentRowScannedBarcodeInfo.Sum(o => o["FQTY"].ToDecimal());
                // The limit is the ENTRY1 row's FQTY, and the scanned total covers only ENTRY2
                // rows whose FBODYID is this row's detail id.
                decimal currentRowNeedQty = currentInventoryRowInfo.Rows[0]["FQTY"].ToDecimal();
                // A row that is exactly full is refused with a separate message before the
                // overflow check.
                if (currentRowScannedQty == currentRowNeedQty)
                {
                    result.Status = 0;
                    result.Message = $"当前库存行已捡完！";
                    return result;
                }
                // Example: need 10 and scanned 6. A scan of 5 gives 11 and is refused. A scan of 4
                // fills the row.
                if (currentRowScannedQty + para.Qty > currentRowNeedQty)
                {
                    result.Status = 0;
                    result.Message = $"当前库存行已扫数量{currentRowScannedQty}+当前扫描数量{para.Qty}大于总数量{currentRowNeedQty}！";
                    return result;
                }
                // ENTRY2 rows are numbered per stock row, as the count of earlier scans for this
                // row plus 1.
                int entryId = currentRowScannedBarcodeInfo.Count + 1;
                // The single validated barcode row supplies every barcode column of the insert.
                // Only the quantity, task keys and container come from para.
                PickTaskBarcodeInfo barcodeInfo = barcodeInfoList[0];
                // para.Qty is converted from the barcode's unit to the barcode's base unit, not
                // from the stock row's unit.
                decimal baseQty = _pickInventoryRepository.QtyUnitConvert(barcodeInfo.FMATERIALID, barcodeInfo.FUNITID, barcodeInfo.FBASEUNITID, para.Qty);
                // Columns and values are listed in the same order. FCONTAINERID ends the fixed
                // part, so the optional date pair can be appended after it on both sides.
                string insertSql =
            $@"INSERT INTO dbo.T_STK_PICKTASTENTRY2
                       (
                           FAUXPROPID
                         , FBARCODE
                         , FLOT
                         , FMATERIALID
                         , FQTY
                         , FSTOCKID
                         , FSTOCKLOCID
                         , FUNITID
                         , FISBOX
                         , FBASEUNITID
                         , FBASEUNITQTY
                         , FBARTYPE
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
                         , C_YMD
                         , C_USER
                         , UID
                         , FCONTAINERID ";
                // The two date columns are added only when FKFDATE parses as a date. The value
                // list below uses the same test, so column and value counts always match.
                if (CheckDateTime.IsDate(barcodeInfo.FKFDATE.ToStringEx()))
                {
                    insertSql += ",FKFDATE,FUSEFULDATE";
                }
                // Numeric values such as para.Qty, baseQty and FSECUNITQTY are written unquoted in
                // their default string form, and FISBOX is written as 0 or 1.
                insertSql += 
            $@")
                       VALUES
                       (
                           '{EscapeSql(barcodeInfo.FAUXPROPID.ToStringEx())}'                          -- FAUXPROPID - varchar(50)
                         , '{EscapeSql(barcodeInfo.FBARCODE.ToStringEx())}'                            -- FBARCODE - varchar(50)
                         , '{EscapeSql(barcodeInfo.FLOT.ToStringEx())}'                                -- FLOT - varchar(50)
                         , '{EscapeSql(barcodeInfo.FMATERIALID.ToStringEx())}'                         -- FMATERIALID - varchar(50)
                         ,  {para.Qty}                                         -- FQTY - decimal(24, 6)
                         , '{EscapeSql(barcodeInfo.FSTOCKID.ToStringEx())}'                            -- FSTOCKID - varchar(50)
                         , '{EscapeSql(barcodeInfo.FSTOCKLOCID.ToStringEx())}'                         -- FSTOCKLOCID - varchar(50)
                         , '{EscapeSql(barcodeInfo.FUNITID.ToStringEx())}'                             -- FUNITID - varchar(50)
                         ,  {barcodeInfo.FISBOX.ToInt()}                       -- FISBOX - bit
                         , '{EscapeSql(barcodeInfo.FBASEUNITID.ToStringEx())}'                         -- FBASEUNITID - varchar(50)
                         ,  {baseQty}                                          -- FBASEUNITQTY - decimal(24, 6)
                         ,  {barcodeInfo.FBARTYPE}                             -- FBARTYPE - int
                         , '{EscapeSql(barcodeInfo.FKEEPERID.ToStringEx())}'                           -- FKEEPERID - varchar(50)
                         , '{EscapeSql(barcodeInfo.FKEEPERTYPEID.ToStringEx())}'                       -- FKEEPERTYPEID - varchar(50)
                         , '{EscapeSql(barcodeInfo.FOWNERID.ToStringEx())}'                            -- FOWNERID - varchar(50)
                         , '{EscapeSql(barcodeInfo.FOWNERTYPEID.ToStringEx())}'                        -- FOWNERTYPEID - varchar(50)
                         , '{EscapeSql(barcodeInfo.FSECUNITID.ToStringEx())}'                          -- FSECUNITID - varchar(50)
                         ,  {barcodeInfo.FSECUNITQTY}                          -- FSECUNITQTY - decimal(24, 6)
                         , '{EscapeSql(barcodeInfo.FSTOCKSTATUSID.ToStringEx())}'                      -- FSTOCKSTATUSID - varchar(50)
                         , '{EscapeSql(currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx())}' -- FINTERID - varchar(50)
                         ,  {entryId}                                          -- FENTRYID - int
                         , '{EscapeSql(para.InventoryRowDetailId)}'                       -- FBODYID - varchar(50)
                         , '{Guid.NewGuid().ToStringEx()}'                     -- FDETAILID - varchar(50)
                         ,  GETDATE()                                          -- C_YMD - datetime
                         , '{LoginInfo.UserID}'                                -- C_USER - varchar(20)
                         , '{Guid.NewGuid()}'                                  -- UID - varchar(50)
                         , '{EscapeSql(para.ContainerId)}'                                       -- FCONTAINERID - varchar(50)
                         ";
                if (CheckDateTime.IsDate(barcodeInfo.FKFDATE.ToStringEx()))
                {
                    // FUSEFULDATE is included whenever FKFDATE parses as a date. It has no date
                    // check of its own.
                    insertSql += $",'{EscapeSql(barcodeInfo.FKFDATE.ToStringEx())}','{EscapeSql(barcodeInfo.FUSEFULDATE.ToStringEx())}'";
                }
                insertSql +=")";
                // The pick row is inserted on its own before the totals are read, so the totals
                // below already include this scan.
                await _pickInventoryRepository.ExecuteSqlAsync(insertSql);

                //总共要拣的数量
                decimal totalPickQty = _pickInventoryRepository.SqlQuery($@"SELECT FPICKAMOUNT FROM T_STK_PICKTAST WHERE FINTERID='{EscapeSql(currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx())}'").Rows[0]["FPICKAMOUNT"].ToDecimal();
                //当前已捡数量
                DataTable totalPickedTable = _pickInventoryRepository.SqlQuery($@"SELECT SUM(FQTY) FROM T_STK_PICKTASTENTRY2 WHERE FINTERID='{EscapeSql(currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx())}'");
                // Both sides are task-wide totals: FPICKAMOUNT from the header and the FQTY sum of
                // every ENTRY2 row with this task's FINTERID. Example: FPICKAMOUNT 30 with 24
                // already picked and a scan of 6 gives 30 and closes the task, while a scan of 5
                // leaves it open.
                decimal totalScannedQty = totalPickedTable.Rows[0][0].ToDecimal();
                // The task is closed only when the picked total for the whole task exactly equals
                // FPICKAMOUNT. A partial scan leaves the status unchanged.
                if (totalPickQty == totalScannedQty)
                {
                    // FISPOINTON is read in a separate query, and only after the total has
                    // matched.
                    bool FISPOINTON = _pickInventoryRepository.SqlQuery($@"SELECT FISPOINTON FROM T_STK_PICKTAST WHERE FINTERID='{EscapeSql(currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx())}'").Rows[0]["FISPOINTON"].ToBoolean();
                    // With FISPOINTON set, the finished task goes to status 5 (waiting for
                    // distribution). Otherwise it goes to status 2 (picking finished).
                    if (FISPOINTON)
                    {
                        //点对整个任务结束
                        string updateSql = $@"UPDATE T_STK_PICKTAST SET FTASKSTATUS=5,FENDTIME='{DateTime.Now}' WHERE FINTERID='{EscapeSql(currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx())}'";
                        await _pickInventoryRepository.ExecuteSqlAsync(updateSql);
                    }
                    else
                    {
                        //直接结束整个任务
                        string updateSql = $@"UPDATE T_STK_PICKTAST SET FTASKSTATUS=2,FENDTIME='{DateTime.Now}' WHERE FINTERID='{EscapeSql(currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx())}'";
                        await _pickInventoryRepository.ExecuteSqlAsync(updateSql);
                    }
                }

                // The scan is reported as a success whether or not it closed the task.
                result.Status = 1;
                result.Message = "扫码成功！";
                result.Data.Add("data", "扫码成功！");
                return result;
            }
            catch (Exception e)
            {
                result.Status = 0;
                result.Message = "扫码失败：" + e.Message;
                return result;
            }
        }

        /// <summary>
        /// 异常上报
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<RetMessage> ErrorReport(PickTaskErrorReportPara para)
        {
            // Starts as a failure. Exceptions are caught and returned as Status 0 with their
            // message.
            RetMessage result = new RetMessage() { Status = 0, Message = string.Empty, Data = new Dictionary<string, object>() };
            try
            {
                // Text values are escaped once here and quoted in the SQL. FOOSQTY is inserted
                // unquoted as a number.
                object FTASKID = EscapeSql(para.TaskId.ToStringEx());
                object FTASKDETAILID = EscapeSql(para.TaskDetailId.ToStringEx());
                // The quantity keeps its numeric type, so it is interpolated below without quotes.
                object FOOSQTY = para.OOSQty;
                object FREASON = EscapeSql(para.Reason.ToStringEx());
                object FINTERID = Guid.NewGuid().ToStringEx();
                // An empty string is sent to CreateBillNo here, whereas GetPickInventoryDetail
                // sends a JSON description of the source bill.
                string FBILLNO = await _pickInventoryRepository.CreateBillNo("");

                // Each report adds a new T_STK_PICKERROR row with a new GUID key, FSTATUS 40 and
                // the server date. No task row is changed.
                string insertSql = $@"INSERT INTO dbo.T_STK_PICKERROR
                       (
                           FDATE
                         , FTASKID
                         , FTASKDETAILID
                         , FOOSQTY
                         , FREASON
                         , FINTERID
                         , FBILLNO
                         , FSTATUS
                         , FCOMPANYID
                         , C_YMD
                         , C_USER
                         , UID
                       )
                       VALUES
                       (
                           GETDATE()                                            -- FDATE - datetime
                         , '{FTASKID}'                                      -- FTASKID - varchar(50)
                         , '{FTASKDETAILID}'                                -- FTASKDETAILID - varchar(50)
                         ,  {FOOSQTY}                                       -- FOOSQTY - decimal(24, 6)
                         , '{FREASON}'                                      -- FREASON - varchar(255)
                         , '{FINTERID}'                      -- FINTERID - varchar(50)
                         , '{FBILLNO}'  -- FBILLNO - varchar(50)
                         , 40                                                   -- FSTATUS - int
                         , '{EscapeSql(para.CompanyId)}'                                   -- FCOMPANYID - varchar(50)
                         , GETDATE()                                            -- C_YMD - datetime
                         , '{LoginInfo.UserID}'                                 -- C_USER - varchar(20)
                         , '{Guid.NewGuid()}'                      -- UID - varchar(50)
                       )";

                await _pickInventoryRepository.ExecuteSqlAsync(insertSql);
                result.Status = 1;
                result.Message = "异常上报成功！";
                result.Data.Add("data", "异常上报成功！");
                return result;
            }
            catch(Exception e)
            {
                result.Status = 0;
                result.Message = "异常上报失败：" + e.Message;
                return result;
            }
        }

        /// <summary>
        /// Looks up by barcode and company together. Several rows can come back, and JudgeBarcode
        /// refuses that case.
        /// </summary>
        private async Task<List<PickTaskBarcodeInfo>> GetBarcodeInfo(string companyId, string barcode)
        {
            // FBASEQTY is returned under the name FBASEUNITQTY. FISBOX, FINBOX, FSTOCKSTATUS and
            // FDELETED are selected for JudgeBarcode, and the FKFDATE, FUSEFULDATE and owner and
            // keeper columns are selected for the ScanBarcode insert.
            string barcodeInfoSql = $@"SELECT
                           T1.FINTERID
                         , T1.FBARCODE
                         , T1.FBARCODESTATUS
                         , T1.FSTOCKSTATUS
                         , T1.FBARTYPE
                         , T1.FISBOX
                         , T1.FISMIX
                         , T1.FINBOX
                         , T1.FDELETED
                         , T1.FMATERIALID                --物料内码
                         , T2.FNUMBER AS FMATERIALNUMBER --物料代码
                         , T2.FNAME AS FMATERIALNAME     --物料名称
                         , T2.FSPECIFICATION             --规格型号
                         , T1.FLOT                       --批次
                         , T1.FAUXPROPID                 --辅助属性
                         , T9.FNAME AS FAUXPROPNAME
                         , T1.FKFDATE                    --保质日期
                         , T1.FUSEFULDATE                --有效期至
                         , T1.FQTY                       --数量
                         , T1.FUNITID                    --单位内码
                         , T3.FNAME AS FUNITNAME         --单位名称
                         , T3.FNUMBER AS FUNITNUMBER     --单位代码
                         , T1.FBASEQTY AS FBASEUNITQTY   --基本数量
                         , T1.FBASEUNITID                --基本单位
                         , T4.FNAME AS FBASEUNITNAME     --基本单位名称
                         , T1.FSECUNITQTY                --辅助单位数量
                         , T1.FSECUNITID                 --辅助单位
                         , T5.FNAME AS FSECUNITNAME      --辅助单位名称
                         , T5.FNUMBER AS FSECUNITNUMBER  --辅助单位代码
                         , T1.FSTOCKID                   --仓库
                         , T6.FNUMBER AS FSTOCKNUMBER    --仓库代码
                         , T6.FNAME AS FSTOCKNAME        --仓库名称
                         , T1.FSTOCKLOCID                --仓位
                         , T7.FNAME AS FSTOCKLOCNAME     --仓位代码
                         , T1.FSTOCKSTATUSID
                         , T10.FNAME AS FSTOCKSTATUSNAME
                         , T1.FOWNERTYPEID
                         , T1.FOWNERID
                         , T1.FKEEPERTYPEID
                         , T1.FKEEPERID
                       FROM dbo.T_BD_BARCODERS T1
                       LEFT JOIN dbo.T_BD_MATERIAL T2 (NOLOCK)
                           ON T1.FMATERIALID = T2.FINTERID
                       LEFT JOIN dbo.T_BD_UNIT T3
                           ON T1.FUNITID = T3.FINTERID
                       LEFT JOIN dbo.T_BD_UNIT T4
                           ON T1.FBASEUNITID = T4.FINTERID
                       LEFT JOIN dbo.T_BD_UNIT T5
                           ON T1.FSECUNITID = T5.FINTERID
                       LEFT JOIN dbo.T_BD_STOCK T6
                           ON T1.FSTOCKID = T6.FINTERID
                       LEFT JOIN dbo.T_BAS_FLEXVALUESDETAIL T7
                           ON T1.FSTOCKLOCID = T7.FINTERID
                       LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T9
                           ON T1.FAUXPROPID = T9.FINTERID
                       LEFT JOIN dbo.T_BD_STOCKSTATUS T10
                           ON T1.FSTOCKSTATUSID = T10.FNUMBER
                       WHERE T1.FBARCODE='{EscapeSql(barcode)}'
                         AND T1.FCOMPANYID='{EscapeSql(companyId)}'";
            // The rows are mapped into PickTaskBarcodeInfo objects. No match gives an empty list,
            // and JudgeBarcode reports that case.
            return await _pickInventoryRepository.SqlQueryAsync<PickTaskBarcodeInfo>(barcodeInfoSql);
        }

        /// <summary>
        /// 扫码前判断条码是否合法
        /// </summary>
        /// <returns></returns>
        private string JudgeBarcode(List<PickTaskBarcodeInfo> barcodeInfos)
        {
            // An empty result means the barcode passed. Callers test only for an empty string.
            string msg = "";
            if(barcodeInfos == null || barcodeInfos.Count == 0)
            {
                msg = $"获取条码信息失败：未查询到任何条码！";
                return msg;
            }

            // Checks run in a fixed order and the first failure wins: none found, several found,
            // box code, packed in a box, stock status not 1, deleted. Example: a boxed barcode
            // that is also deleted reports only the box message.
            if (barcodeInfos.Count > 1)
            {
                msg = $"查询到了多行条码记录！";
                return msg;
            }

            PickTaskBarcodeInfo barcodeInfo = barcodeInfos[0];
            if(barcodeInfo.FISBOX == true)
            {
                msg = $"当前不支持箱码！";
                return msg;
            }

            if (barcodeInfo.FINBOX == true)
            {
                msg = $"该条码被装箱，请先拆箱！";
                return msg;
            }

            // Stock status must be exactly 1, the same value the pick bill candidate query
            // requires.
            if (barcodeInfo.FSTOCKSTATUS != 1)
            {
                msg = $"该条码非在库状态！";
                return msg;
            }

            if (barcodeInfo.FDELETED == true)
            {
                msg = $"该条码已禁用！";
                return msg;
            }

            return msg;
        }
        #endregion

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles single quotes so a value stays inside its SQL string literal. Example: A'B
            // becomes A''B. Null stays null.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// 以方括号包裹SQL列名
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            // Wraps a column name in brackets and doubles any closing bracket. Example: a]b
            // becomes [a]]b]. Null gives [].
            return "[" + name?.Replace("]", "]]") + "]";
        }
    }
}
