/*
 * Serves warehouse picking through two groups of operations that share one repository and build
 * all their SQL as strings, with quoted values escaped through SqlLiteral. The first group
 * proposes barcodes for a delivery notice. GetPickInventoryDetail creates or reuses a pick record,
 * asks GetPickInventoryGroups for candidate in-stock barcodes per source entry, allocates
 * quantities to them and writes reservation rows. ScanOrRemoveBarcode later marks a reserved
 * barcode scanned or moves it to an exclusion table. The second group drives pick tasks: claiming,
 * listing, inspecting containers and stock rows, validating a barcode with GetBarcodeInfo and
 * JudgeBarcode, and recording scans until the task's picked amount equals its planned amount,
 * which advances the task status.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ODK.WPF.Helper;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    #region 拣货任务

    /// <summary>
    /// The attribute names IPickInventoryService and ServiceLifetime.Transient. Apart from the
    /// repository field, instances keep no state between calls, so nothing carries over from one
    /// request to the next.
    /// </summary>
    [MapTo(typeof(IPickInventoryService), ServiceLifetime.Transient)]
    public class PickInventoryService : ServiceBase<BaseEntity, IPickInventoryRepository>, IPickInventoryService
    {
        /// <summary>
        /// Repository used for every query and write in this class; it is the same object handed to
        /// the base class through Init.
        /// </summary>
        private readonly IPickInventoryRepository _pickInventoryRepository;

        public PickInventoryService(IPickInventoryRepository pickInventoryRepository)
        {
            // Init receives the repository before the field is set, so the base class and this
            // class work against one repository instance.
            Init(pickInventoryRepository);
            _pickInventoryRepository = pickInventoryRepository;
        }

        /// <summary>
        /// 获取拣货信息
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<RetMessage> GetPickInventoryDetail(PickInventoryParameter para)
        {
            // Builds the pick proposal for one source bill. It finds or creates the
            // T_STK_PICKINVENTORY header for the source form and bill number. It then reserves
            // barcodes in T_STK_PICKINVENTORYENTRY to cover each source entry's base quantity, and
            // returns those reserved rows plus any already scanned ones. All inserts are queued
            // and sent in one ExecuteSqlAsync call, after the allocation for every entry is done.
            string sourceFormId = para.SourceFormId;
            string sourceBillNo = para.SourceBillNo;
            // The org id is escaped once here because it is interpolated into the header insert
            // and every entry insert below; source form and bill number are escaped at each use
            // instead.
            string orgId = SqlLiteral(para.OrgId);
            // Stays false when a header already exists for this source. This choice decides
            // whether a header is inserted, which entry rows get written and where FENTRYID
            // numbering starts.
            bool isNewInventoryBill = false;

            // Starts as Failure so each early return only needs to set its message; Data is a
            // Dictionary so the success path can add the payload under the key "data".
            RetMessage result = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };

            try
            {
                // Both argument checks run before any database access, so a missing form or bill
                // number costs no query.
                if (sourceFormId.IsNullOrEmpty())
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "拣货错误：源单类型未传递！";
                    return result;
                }
                if (sourceBillNo.IsNullOrEmpty())
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "拣货错误：源单编号未传递！";
                    return result;
                }

                // Looks up an existing pick header for this exact source form and bill number;
                // only its first row is read later, so a second header for the same pair would be
                // ignored.
                string pickInventorySelect = "SELECT * FROM T_STK_PICKINVENTORY WHERE FSRCFORMID='" + SqlLiteral(sourceFormId) + "' AND FSRCBILLNO='" + SqlLiteral(sourceBillNo) + "'";
                DataTable pickInventoryTable = _pickInventoryRepository.SqlQuery(pickInventorySelect);

                // No header means this is the first request for the source bill: a new header and
                // a full set of reservation rows will be inserted.
                if (pickInventoryTable.Rows.Count == 0)
                {
                    isNewInventoryBill = true;
                }

                // frozenBarcodeList holds every barcode already reserved on this header, and
                // scannedBarcodeList the subset flagged FISSCANNED. Both stay empty for a new
                // bill, which is what keeps the later scanned-barcode loop from reading the entry
                // table while it is still null.
                List<string> frozenBarcodeList = new List<string>();
                List<string> scannedBarcodeList = new List<string>();
                DataTable pickInventoryEntryTable = null;
                if (!isNewInventoryBill)
                {
                    // The header's FINTERID links its reservation rows. pickInventoryEntryTable
                    // stays null for a new bill and is only read on paths that require an existing
                    // header or a non-empty scanned list.
                    string pickInventoryEntrySelect = "SELECT * FROM T_STK_PICKINVENTORYENTRY WHERE FINTERID='" + pickInventoryTable.Rows[0]["FINTERID"].ToStringEx() + "'";
                    pickInventoryEntryTable = _pickInventoryRepository.SqlQuery(pickInventoryEntrySelect);
                    if (pickInventoryEntryTable.Rows.Count > 0)
                    {
                        frozenBarcodeList.AddRange(pickInventoryEntryTable.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).ToList());
                        // Scanned rows are barcodes the operator has already confirmed; they are
                        // kept out of allocation and reported in a separate list at the end.
                        scannedBarcodeList.AddRange(pickInventoryEntryTable.AsEnumerable().Where(o => o["FISSCANNED"].ToBoolean()).Select(o => o["FBARCODE"].ToStringEx()).ToList());
                    }
                }

                //获取辅助属性分录字段
                string getFlexStr = "SELECT FINTERID, FNUMBER, FFLEXNUMBER FROM dbo.T_BAS_FLEXVALUES ORDER BY FNUMBER";
                // Each T_BAS_FLEXVALUES row names, in FFLEXNUMBER, a column of
                // T_BAS_FLEXVALUESDETAIL. The loop below turns every such row, in FNUMBER order,
                // into one extra join so candidate barcodes can be sorted by the location's flex
                // value numbers.
                DataTable flexValueTable = _pickInventoryRepository.SqlQuery(getFlexStr);

                // Columns returned for each candidate barcode; the aliases are the names later
                // read from PickInventoryBarcodeInfo (FMATERIALNUMBER, FSTOCKLOCNAME and so on).
                // ISNULL turns a missing aux property or location name into an empty string.
                string selectStr = @"SELECT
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

                // Barcode rows are the driving table. The LEFT JOINs keep a barcode even when its
                // material, aux property, location or stock record is absent, and T4 is the
                // location detail that the flex joins below attach to.
                string fromStr = @"FROM dbo.T_BD_BARCODERS T1
                      LEFT JOIN dbo.T_BD_MATERIAL T2
                          ON T2.FINTERID = T1.FMATERIALID
                      LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV T3
                          ON T3.FINTERID = T1.FAUXPROPID
                      LEFT JOIN dbo.T_BAS_FLEXVALUESDETAIL T4
                          ON T4.FINTERID = T1.FSTOCKLOCID
                      LEFT JOIN dbo.T_BD_STOCK T5
                          ON T5.FINTERID = T1.FSTOCKID";
                StringBuilder selectBuilder = new StringBuilder(selectStr);
                StringBuilder fromBuilder = new StringBuilder(fromStr);
                // Starts with the stock id and a trailing comma; each flex join appends one more
                // key, and GetPickInventoryGroups trims the final comma before the clause is used.
                StringBuilder orderBuilder = new StringBuilder("ORDER BY T1.FSTOCKID,");

                List<DataRow> flexValueList = flexValueTable.AsEnumerable().ToList();
                // Worked example: with two flex rows whose FFLEXNUMBER values are columns X and Y,
                // the loop adds join F0 on T4.X and join F1 on T4.Y, and the order text becomes
                // "ORDER BY T1.FSTOCKID,F0.FNUMBER,F1.FNUMBER,". With no flex rows only "ORDER BY
                // T1.FSTOCKID," remains. The index i keeps every join alias unique.
                for (int i = 0; i < flexValueList.Count; i++)
                {
                    string flexJoinStr = "";
                    string flexId = flexValueList[i]["FFLEXNUMBER"].ToStringEx();
                    flexJoinStr = $@"LEFT JOIN dbo.T_BAS_FLEXVALUESENTRY F{i}
                               ON F{i}.FDETAILID = T4.{flexId}";
                    fromBuilder.AppendLine();
                    fromBuilder.AppendLine(flexJoinStr);

                    orderBuilder.Append($@"F{i}.FNUMBER,");
                }

                // Assembles SELECT, FROM and the base filter. No ORDER BY is added yet, because
                // GetPickInventoryGroups appends a per-entry condition after this text and puts
                // the order clause last.
                selectBuilder.AppendLine();
                selectBuilder.AppendLine(fromBuilder.ToStringEx());
                selectBuilder.AppendLine();
                // Only barcodes with stock status 1 that are not deleted become candidates.
                selectBuilder.AppendLine("WHERE T1.FSTOCKSTATUS=1 AND T1.FDELETED=0");
                // For an existing header, barcodes stored in T_STK_PICKINVENTORYENTRY1 under this
                // header are left out. ScanOrRemoveBarcode puts removed barcodes there, so a
                // barcode removed from this pick is not proposed again for it.
                if (!isNewInventoryBill)
                {
                    selectBuilder.AppendLine();
                    selectBuilder.AppendLine(" AND T1.FBARCODE NOT IN (SELECT FBARCODE FROM T_STK_PICKINVENTORYENTRY1 WHERE FINTERID='" + pickInventoryTable.Rows[0]["FINTERID"].ToStringEx() + "') ");
                }

                string sourceSelectStr = "";
                string appInspectSelectStr = "";
                DataTable sourceBillInfoTable = null;
                DataTable appInspectTable;
                // Only the delivery-notice form is handled, compared case-insensitively through
                // ToUpper. Any other form returns before allocation, which also means
                // appInspectTable is assigned on every path that reaches its use.
                if (sourceFormId.ToUpper() == "SAL_DELIVERYNOTICE")
                {
                    // Reads all entry rows of the notice, and only when the notice header has
                    // FSTATUS 40 and is not deleted; each returned row becomes one allocation
                    // group in GetPickInventoryGroups.
                    sourceSelectStr = @"SELECT
                               T2.*
                               FROM dbo.T_SAL_DELIVERYNOTICE T1
                               LEFT JOIN dbo.T_SAL_DELIVERYNOTICEENTRY T2 ON T2.FINTERID=T1.FINTERID
                               WHERE T1.FBILLNO='" + SqlLiteral(sourceBillNo) + "' AND T1.FSTATUS=40 AND T1.FDELETED=0";
                    sourceBillInfoTable = _pickInventoryRepository.SqlQuery(sourceSelectStr);

                    // Collects barcodes listed on inspection entries raised against this notice;
                    // the list only affects the final sort, where those barcodes are moved to the
                    // front.
                    appInspectSelectStr = @"SELECT
                               T2.FBARCODE
                               FROM dbo.T_QM_STKAPPINSPECT T1
                               LEFT JOIN dbo.T_QM_STKAPPINSPECTENTRY1 T2
                                   ON T2.FINTERID = T1.FINTERID
                               WHERE T1.FSRCFORMID = 'SAL_DeliveryNotice'
                                     AND T1.FSRCBILLNO = '" + SqlLiteral(sourceBillNo) + "'";
                    appInspectTable = _pickInventoryRepository.SqlQuery(appInspectSelectStr);
                }
                else
                {
                    result.Status = RetStatus.Failure;
                    // This return happens before any write, so an unsupported form leaves no
                    // header or reservation rows behind.
                    result.Message = "暂未有该单据的处理方案！";
                    return result;
                }

                // An empty result covers both a notice that does not exist and one excluded by the
                // status or deleted filter, which is why the message asks to check review and
                // disabled state.
                if (sourceBillInfoTable.Rows.Count == 0)
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "拣货错误，未查询到源单信息，请检查是否未审核或已禁用！";
                    return result;
                }
                // Each source row is an entry row joined to its header on FINTERID, so the first
                // row's FINTERID is the notice's own id; it is stored on a new pick header as
                // FSRCID.
                string sourceId = sourceBillInfoTable.Rows[0]["FINTERID"].ToStringEx();

                // Returns one group per source entry with the base quantity still to pick and its
                // candidate barcodes. allBarcodeInfoList receives every barcode the per-entry
                // queries found, scanned and reserved ones included, and serves as the detail
                // lookup for frozen and scanned rows below.
                List<PickInventoryGroup> pickInventoryGroups = GetPickInventoryGroups(selectBuilder, orderBuilder, sourceBillInfoTable, scannedBarcodeList, out List<PickInventoryBarcodeInfo> allBarcodeInfoList);
                PickInventoryResult pickInventoryResult = new PickInventoryResult();
                List<PickInventoryResultBarcodeInfo> newPickInventoryEntryList = new List<PickInventoryResultBarcodeInfo>();
                Queue<PickInventoryBarcodeInfo> barcodeInfoList;
                foreach (PickInventoryGroup group in pickInventoryGroups)
                {
                    // needQty counts down as barcodes are assigned to this entry; existing
                    // unscanned reservations are consumed first, then new candidates.
                    decimal needQty = group.FBASEQTY;

                    #region 优先获取冻结行的条码信息

                    // Unscanned reservation rows pointing at this source entry detail; the query
                    // filters by FSRCDETAILID only, not by the current header's FINTERID.
                    string frozenSelect = @"SELECT
                           *
                           FROM dbo.T_STK_PICKINVENTORYENTRY T1
                           WHERE T1.FSRCDETAILID='" + group.FBILLDETAILID + "' AND FISSCANNED=0";
                    DataTable frozenPickInventoryEntryTable = _pickInventoryRepository.SqlQuery(frozenSelect);
                    if (frozenPickInventoryEntryTable.Rows.Count > 0)
                    {
                        foreach (DataRow row in frozenPickInventoryEntryTable.AsEnumerable())
                        {
                            // A reserved barcode is only reused when this request's candidate
                            // queries returned it; otherwise it is skipped and its reservation row
                            // is left as it is.
                            PickInventoryBarcodeInfo newBarcodeInfo = allBarcodeInfoList.Find(o => o.FBARCODE == row["FBARCODE"].ToStringEx());
                            if (newBarcodeInfo == null)
                            {
                                continue;
                            }
                            // Allocation rule shared with the loop below: a barcode larger than
                            // what is still needed is split. Example: needQty 10 with barcodes of
                            // 6 and 8 gives NeedQty 6 (4 still needed), then NeedQty 4 with
                            // IsNeedSplit true and RemainQty 8 - 4 = 4. Once needQty is 0, a
                            // further frozen barcode gets NeedQty 0, IsNeedSplit true and
                            // RemainQty equal to its full quantity.
                            decimal barcodeNeedQty = 0;
                            bool isNeedSplit = false;
                            //如果需要分割
                            if (newBarcodeInfo.FBASEQTY > needQty)
                            {
                                barcodeNeedQty = needQty;
                                needQty = 0;
                                isNeedSplit = true;
                            }
                            //不需要分割
                            else
                            {
                                barcodeNeedQty = newBarcodeInfo.FBASEQTY;
                                needQty -= barcodeNeedQty;
                            }
                            // Result rows carry display fields plus SourceEntryId and
                            // SourceDetailId, which later become FSRCENTRYID and FSRCDETAILID of
                            // the inserted reservation rows.
                            PickInventoryResultBarcodeInfo newPickInventoryEntry = new PickInventoryResultBarcodeInfo()
                            {
                                Barcode = newBarcodeInfo.FBARCODE,
                                MaterialNumber = newBarcodeInfo.FMATERIALNUMBER,
                                MaterialName = newBarcodeInfo.FMATERIALNAME,
                                Specification = newBarcodeInfo.FSPECIFICATION,
                                Lot = newBarcodeInfo.FLOT,
                                AuxPropName = newBarcodeInfo.FAUXPROPNAME,
                                BarcodeQty = newBarcodeInfo.FBASEQTY,
                                NeedQty = barcodeNeedQty,
                                RemainQty = 0,
                                IsNeedSplit = isNeedSplit,
                                StockName = newBarcodeInfo.FSTOCKNAME,
                                StockLocName = newBarcodeInfo.FSTOCKLOCNAME,
                                SourceEntryId = group.FBILLENTRYID,
                                SourceDetailId = group.FBILLDETAILID
                            };
                            if (newPickInventoryEntry.IsNeedSplit)
                            {
                                // RemainQty is only set for split rows; unsplit rows keep 0,
                                // meaning the whole barcode is taken.
                                newPickInventoryEntry.RemainQty = newPickInventoryEntry.BarcodeQty - newPickInventoryEntry.NeedQty;
                            }
                            // Reused reservations are added whatever the remaining need, so every
                            // matching unscanned reservation appears in the result for this entry.
                            pickInventoryResult.FrozenBarcodeList.Add(newPickInventoryEntry);
                        }
                    }

                    #endregion 优先获取冻结行的条码信息

                    #region 获取未冻结的条码信息

                    // A fresh queue per group, so candidates left over from one source entry never
                    // serve another.
                    barcodeInfoList = new Queue<PickInventoryBarcodeInfo>();
                    // Drops candidates already placed in the result by any group processed so far,
                    // and scanned barcodes, so a barcode matching two source entries is proposed
                    // only once.
                    group.BarcodeInfos = group.BarcodeInfos.FindAll(o => !pickInventoryResult.FrozenBarcodeList.Select(p => p.Barcode).Contains(o.FBARCODE) && !scannedBarcodeList.Contains(o.FBARCODE));
                    if (group.BarcodeInfos.Count > 0)
                    {
                        for (int i = 0; i < group.BarcodeInfos.Count; i++)
                        {
                            barcodeInfoList.Enqueue(group.BarcodeInfos[i]);
                        }
                    }
                    // Dequeues in SQL order (stock, then flex value numbers) until the entry is
                    // covered or the candidates run out. If they run out, the entry stays partly
                    // covered and no error is raised.
                    while (needQty > 0 && barcodeInfoList.Count > 0)
                    {
                        PickInventoryBarcodeInfo newBarcodeInfo = barcodeInfoList.Dequeue();
                        decimal barcodeNeedQty = 0;
                        bool isNeedSplit = false;
                        //如果需要分割
                        if (newBarcodeInfo.FBASEQTY > needQty)
                        {
                            barcodeNeedQty = needQty;
                            needQty = 0;
                            isNeedSplit = true;
                        }
                        //不需要分割
                        else
                        {
                            barcodeNeedQty = newBarcodeInfo.FBASEQTY;
                            needQty -= barcodeNeedQty;
                        }
                        PickInventoryResultBarcodeInfo newPickInventoryEntry = new PickInventoryResultBarcodeInfo()
                        {
                            Barcode = newBarcodeInfo.FBARCODE,
                            MaterialNumber = newBarcodeInfo.FMATERIALNUMBER,
                            MaterialName = newBarcodeInfo.FMATERIALNAME,
                            Specification = newBarcodeInfo.FSPECIFICATION,
                            Lot = newBarcodeInfo.FLOT,
                            AuxPropName = newBarcodeInfo.FAUXPROPNAME,
                            BarcodeQty = newBarcodeInfo.FBASEQTY,
                            NeedQty = barcodeNeedQty,
                            RemainQty = 0,
                            IsNeedSplit = isNeedSplit,
                            StockName = newBarcodeInfo.FSTOCKNAME,
                            StockLocName = newBarcodeInfo.FSTOCKLOCNAME,
                            SourceEntryId = group.FBILLENTRYID,
                            SourceDetailId = group.FBILLDETAILID
                        };
                        if (newPickInventoryEntry.IsNeedSplit)
                        {
                            newPickInventoryEntry.RemainQty = newPickInventoryEntry.BarcodeQty - newPickInventoryEntry.NeedQty;
                        }
                        // New allocations go into the same FrozenBarcodeList as reused
                        // reservations; after the group loop they are told apart again by
                        // comparing with the barcodes already stored for the header.
                        pickInventoryResult.FrozenBarcodeList.Add(newPickInventoryEntry);
                    }

                    #endregion 获取未冻结的条码信息
                }
                // Keeps only result rows whose barcode had no reservation row on this header
                // before the request; for an existing header these are the only rows inserted.
                newPickInventoryEntryList.AddRange(pickInventoryResult.FrozenBarcodeList.FindAll(o => !frozenBarcodeList.Contains(o.Barcode)).ToList());
                List<string> sqlList = new List<string>();
                string billInterId = "";
                string billNo = "";
                if (isNewInventoryBill)
                {
                    string sqlStr = "";
                    // The new header id is a GUID string and is also written as FINTERID on each
                    // of its reservation rows.
                    billInterId = Guid.NewGuid().ToStringEx();
                    // The bill number generator receives a compact JSON object with today's date
                    // and the source form, id and bill number. The returned string is stored as
                    // FBILLNO and returned to the caller.
                    billNo = await _pickInventoryRepository.CreateBillNo(new JObject()
                    {
                        ["FDATE"] = DateTime.Today,
                        ["FSRCFORMID"] = sourceFormId,
                        ["FSRCID"] = sourceId,
                        ["FSRCBILLNO"] = sourceBillNo
                    }.ToString(Formatting.None));
                    // Header insert with status 0, the current login user as creator and a
                    // separate GUID as UID; it is queued first, so it precedes its entry rows in
                    // sqlList.
                    sqlStr = $@"INSERT INTO dbo.T_STK_PICKINVENTORY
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
                               '{SqlLiteral(sourceFormId)}'                 -- FSRCFORMID - varchar(50)
                             , '{sourceId}'                     -- FSRCID - varchar(50)
                             , '{SqlLiteral(sourceBillNo)}'                 -- FSRCBILLNO - varchar(50)
                             , '{billInterId}'                  -- FINTERID - varchar(50)
                             , '{billNo}'                       -- FBILLNO - varchar(50)
                             , GETDATE()                    
                             , 0                                -- FSTATUS - int
                             , '{orgId}'                        -- FCOMPANYID - varchar(50)
                             , GETDATE()                        -- C_YMD - datetime
                             , '{LoginInfo.UserID}'             -- C_USER - varchar(20)
                             , '{Guid.NewGuid().ToStringEx()}'  -- UID - varchar(50)
                           );";
                    sqlList.Add(sqlStr);

                    // A new header numbers its reservation rows from 1 in result order, and every
                    // result row is inserted because nothing was reserved on it before.
                    int entryId = 1;
                    foreach (PickInventoryResultBarcodeInfo info in pickInventoryResult.FrozenBarcodeList)
                    {
                        // FISSCANNED starts at 0; ScanOrRemoveBarcode later sets it to 1 or
                        // deletes the row. FSRCENTRYID is written unquoted as an int, while
                        // FSRCDETAILID is quoted.
                        sqlStr = $@"INSERT INTO dbo.T_STK_PICKINVENTORYENTRY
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
                                   '{SqlLiteral(info.Barcode)}'                 -- FBARCODE - varchar(50)
                                 , {info.SourceEntryId}             -- FSRCENTRYID - int
                                 , 0                                -- FISSCANNED - bit
                                 , '{billInterId}'                  -- FINTERID - varchar(50)
                                 , {entryId++}                      -- FENTRYID - int
                                 , '{Guid.NewGuid().ToStringEx()}'  -- FDETAILID - varchar(50)
                                 , 0                                -- FDELETED - bit
                                 , '{orgId}'                        -- FCOMPANYID - varchar(50)
                                 , '{Guid.NewGuid().ToStringEx()}'  -- UID - varchar(50)
                                 , '{info.SourceDetailId}'          -- FSRCDETAILID - varchar(50)
                               )";

                        sqlList.Add(sqlStr);
                    }
                }
                else
                {
                    string sqlStr = "";
                    // Reuses the existing header's id and number, so repeated calls for the same
                    // source keep adding to one pick record.
                    billInterId = pickInventoryTable.Rows[0]["FINTERID"].ToStringEx();
                    billNo = pickInventoryTable.Rows[0]["FBILLNO"].ToStringEx();
                    // Numbering continues after the stored rows: with 4 rows stored, new rows get
                    // FENTRYID 5, 6 and so on. This relies on FENTRYID running 1..n, which the
                    // renumbering in ScanOrRemoveBarcode keeps after a delete.
                    int entryId = pickInventoryEntryTable.Rows.Count + 1;
                    foreach (PickInventoryResultBarcodeInfo info in newPickInventoryEntryList)
                    {
                        sqlStr = $@"INSERT INTO dbo.T_STK_PICKINVENTORYENTRY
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
                                   '{SqlLiteral(info.Barcode)}'                 -- FBARCODE - varchar(50)
                                 , {info.SourceEntryId}             -- FSRCENTRYID - int
                                 , 0                                -- FISSCANNED - bit
                                 , '{billInterId}'                  -- FINTERID - varchar(50)
                                 , {entryId++}                      -- FENTRYID - int
                                 , '{Guid.NewGuid().ToStringEx()}'  -- FDETAILID - varchar(50)
                                 , 0                                -- FDELETED - bit
                                 , '{orgId}'                        -- FCOMPANYID - varchar(50)
                                 , '{Guid.NewGuid().ToStringEx()}'  -- UID - varchar(50)
                                 , '{info.SourceDetailId}'          -- FSRCDETAILID - varchar(50)
                               )";

                        sqlList.Add(sqlStr);
                    }
                }

                #region 将已插入/更新冻结分录表且有条码扫描过的条码信息 返回到界面以供显示

                // The list is only non-empty for an existing header, so pickInventoryEntryTable is
                // set here. Scanned barcodes are reported whole: NeedQty equals the barcode
                // quantity and IsNeedSplit is false. Their source ids come from the stored
                // reservation row rather than from the current groups.
                foreach (string barcode in scannedBarcodeList)
                {
                    PickInventoryBarcodeInfo newBarcodeInfo = allBarcodeInfoList.Find(o => o.FBARCODE == barcode);
                    DataRow frozenInfo = pickInventoryEntryTable.AsEnumerable().ToList().Find(o => o["FBARCODE"].ToStringEx() == barcode);

                    PickInventoryResultBarcodeInfo newPickInventoryEntry = new PickInventoryResultBarcodeInfo()
                    {
                        Barcode = newBarcodeInfo.FBARCODE,
                        MaterialNumber = newBarcodeInfo.FMATERIALNUMBER,
                        MaterialName = newBarcodeInfo.FMATERIALNAME,
                        Specification = newBarcodeInfo.FSPECIFICATION,
                        Lot = newBarcodeInfo.FLOT,
                        AuxPropName = newBarcodeInfo.FAUXPROPNAME,
                        BarcodeQty = newBarcodeInfo.FBASEQTY,
                        NeedQty = newBarcodeInfo.FBASEQTY,
                        IsNeedSplit = false,
                        StockName = newBarcodeInfo.FSTOCKNAME,
                        StockLocName = newBarcodeInfo.FSTOCKLOCNAME,
                        SourceEntryId = frozenInfo["FSRCENTRYID"].ToInt(),
                        SourceDetailId = frozenInfo["FSRCDETAILID"].ToStringEx()
                    };
                    pickInventoryResult.ScannedBarcodeList.Add(newPickInventoryEntry);
                }

                #endregion 将已插入/更新冻结分录表且有条码扫描过的条码信息 返回到界面以供显示

                // All header and entry inserts are sent together only after allocation; an
                // exception here reaches the catch and no result is returned.
                await _pickInventoryRepository.ExecuteSqlAsync(sqlList);

                pickInventoryResult.InterId = billInterId;
                pickInventoryResult.BillNo = billNo;

                #region 最后返回的冻结行列表 需将唯独返回的行 放在前面显示

                // OrderByDescending on a bool puts barcodes found on the inspection entries first.
                // LINQ ordering is stable, so the other rows keep their group and queue order.
                List<string> appInspectBillBarcodeList = appInspectTable.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).ToList();
                pickInventoryResult.FrozenBarcodeList = pickInventoryResult.FrozenBarcodeList.OrderByDescending(o => appInspectBillBarcodeList.Contains(o.Barcode)).ToList();

                #endregion 最后返回的冻结行列表 需将唯独返回的行 放在前面显示

                result.Status = RetStatus.Success;
                result.Message = "拣货信息获取成功！";
                ((Dictionary<string, object>)result.Data).Add("data", pickInventoryResult);
                // The payload is the PickInventoryResult with header id and number,
                // FrozenBarcodeList holding reused and new reservations, and ScannedBarcodeList.
                return result;
            }
            catch (Exception ex)
            {
                // Unlike the task methods further down, failures here are rethrown as
                // O3AppException carrying only the message instead of being returned as a Failure
                // result.
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// 删除/扫码
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<RetMessage> ScanOrRemoveBarcode(PickInventoryBarcodeParameter para)
        {
            // Applies one operator action to a reservation row of the pick header para.InterId.
            // With IsRemove it deletes the row and records the barcode in
            // T_STK_PICKINVENTORYENTRY1; otherwise it flags the row as scanned. Each branch queues
            // its statements and sends them in one ExecuteSqlAsync call.
            RetMessage result = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };

            try
            {
                string sqlStr = "";
                List<string> sqlList = new List<string>();
                if (para.IsRemove)
                {
                    // Finds the row by header and barcode; if several match, only the first row's
                    // FENTRYID and source fields are used.
                    sqlStr = "SELECT * FROM dbo.T_STK_PICKINVENTORYENTRY WHERE FINTERID='" + SqlLiteral(para.InterId) + "' AND FBARCODE='" + SqlLiteral(para.Barcode) + "'";
                    DataTable dt = _pickInventoryRepository.SqlQuery(sqlStr);
                    if (dt.Rows.Count == 0)
                    {
                        result.Status = RetStatus.Failure;
                        result.Message = "删除拣货信息失败，未找到当前拣货信息，可能已被他人删除！";
                        return result;
                    }
                    DataRow info = dt.Rows[0];
                    int id = info["FENTRYID"].ToInt();

                    // Delete, then shift: with entries 1..5 and entry 3 removed, rows 4 and 5
                    // become 3 and 4. The shift keeps FENTRYID contiguous, which
                    // GetPickInventoryDetail relies on when it numbers new rows from the row count
                    // plus one. In the reverse order, row 4 would first become a second row 3 and
                    // the delete would remove both.
                    sqlStr = $@"DELETE FROM dbo.T_STK_PICKINVENTORYENTRY
                             WHERE FENTRYID = {id} AND FINTERID='{SqlLiteral(para.InterId)}'";
                    sqlList.Add(sqlStr);
                    sqlStr = $@"UPDATE dbo.T_STK_PICKINVENTORYENTRY
                         SET FENTRYID = FENTRYID - 1
                         WHERE FENTRYID > {id} AND FINTERID='{SqlLiteral(para.InterId)}'";
                    sqlList.Add(sqlStr);
                    //插入1层分录
                    int scanEntryId = _pickInventoryRepository.SqlQuery("SELECT ISNULL(MAX(FENTRYID),0) FROM T_STK_PICKINVENTORYENTRY1 WHERE FINTERID='" + SqlLiteral(para.InterId) + "'").Rows[0][0].ToInt() + 1;
                    // The removed barcode goes into T_STK_PICKINVENTORYENTRY1 with source entry,
                    // company and source detail copied from the deleted row.
                    // GetPickInventoryDetail leaves barcodes in this table out of future
                    // candidates for the same header.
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
                                   '{SqlLiteral(para.Barcode)}'                 
                                 , {info["FSRCENTRYID"].ToInt()}                                     
                                 , '{SqlLiteral(para.InterId)}'                 
                                 , {scanEntryId}                     
                                 , '{Guid.NewGuid().ToStringEx()}' 
                                 , 0                               
                                 , '{info["FCOMPANYID"].ToStringEx()}'                       
                                 , '{Guid.NewGuid().ToStringEx()}' 
                                 , '{info["FSRCDETAILID"].ToStringEx()}'         
                               )");

                    await _pickInventoryRepository.ExecuteSqlAsync(sqlList);

                    result.Status = RetStatus.Success;
                    ((Dictionary<string, object>)result.Data).Add("data", "删除拣货信息成功！");
                    return result;
                }

                // Scan path: sets FISSCANNED for this barcode on this header. Nothing is read
                // first, so a barcode with no reservation row still returns success with no row
                // changed.
                sqlStr = @"UPDATE dbo.T_STK_PICKINVENTORYENTRY
                             SET FISSCANNED = 1
                             WHERE FBARCODE = '" + SqlLiteral(para.Barcode) + "' AND FINTERID='" + SqlLiteral(para.InterId) + "'";
                sqlList.Add(sqlStr);
                await _pickInventoryRepository.ExecuteSqlAsync(sqlList);

                result.Status = RetStatus.Success;
                ((Dictionary<string, object>)result.Data).Add("data", "扫码成功！");
                return result;
            }
            catch (Exception ex)
            {
                // Failures are rethrown as O3AppException, the same as in GetPickInventoryDetail.
                throw new O3AppException(ex.Message);
            }
        }

        /// <summary>
        /// 获取拣货新行以及扫描行
        /// </summary>
        /// <param name="selectBuilder"></param>
        /// <param name="orderByBuilder"></param>
        /// <param name="sourceBillInfoTable"></param>
        /// <param name="scannedBarcodeList"></param>
        /// <param name="allBarcodeInfoList"></param>
        /// <returns></returns>
        private List<PickInventoryGroup> GetPickInventoryGroups(StringBuilder selectBuilder, StringBuilder orderByBuilder, DataTable sourceBillInfoTable, List<string> scannedBarcodeList, out List<PickInventoryBarcodeInfo> allBarcodeInfoList)
        {
            // Runs one candidate query per source entry row and turns that row into a
            // PickInventoryGroup holding the base quantity still to pick and the barcodes that may
            // fill it. Each query is the caller's shared SELECT/FROM/WHERE plus an AND clause
            // built from the row's material, lot, aux property, stock and location, followed by
            // the trimmed order clause.
            allBarcodeInfoList = new List<PickInventoryBarcodeInfo>();
            List<PickInventoryGroup> groupList = new List<PickInventoryGroup>();
            StringBuilder sqlBuilder = new StringBuilder();
            StringBuilder whereBulider = new StringBuilder();
            foreach (DataRow row in sourceBillInfoTable.AsEnumerable())
            {
                // The shared text already ends in a WHERE clause, so the per-row filter is
                // attached with AND.
                sqlBuilder.AppendLine(selectBuilder.ToStringEx());
                sqlBuilder.AppendLine(" AND ");
                // Material is always matched; lot, aux property, stock and location are only added
                // when the source row has a value, so an empty field on the notice matches any
                // value on the barcode. Example: a row with material M and stock S but no lot or
                // location gives "( FMATERIALID='M' AND FSTOCKID='S' )".
                whereBulider.Append(" ( ");
                whereBulider.Append("FMATERIALID='" + row["FMATERIALID"].ToStringEx() + "'");
                if (!row["FLOT"].ToStringEx().IsNullOrEmpty())
                {
                    whereBulider.Append(" AND FLOT='" + row["FLOT"].ToStringEx() + "'");
                }
                if (!row["FAUXPROPID"].ToStringEx().IsNullOrEmpty())
                {
                    whereBulider.Append(" AND FAUXPROPID='" + row["FAUXPROPID"].ToStringEx() + "'");
                }
                if (!row["FSTOCKID"].ToStringEx().IsNullOrEmpty())
                {
                    whereBulider.Append(" AND FSTOCKID='" + row["FSTOCKID"].ToStringEx() + "'");
                }
                if (!row["FSTOCKLOCID"].ToStringEx().IsNullOrEmpty())
                {
                    whereBulider.Append(" AND FSTOCKLOCID='" + row["FSTOCKLOCID"].ToStringEx() + "'");
                }
                whereBulider.Append(" )");
                sqlBuilder.AppendLine();
                sqlBuilder.AppendLine(whereBulider.ToStringEx());
                sqlBuilder.AppendLine();
                // TrimEnd removes the comma left by the caller's order builder, so "ORDER BY
                // T1.FSTOCKID,F0.FNUMBER," becomes "ORDER BY T1.FSTOCKID,F0.FNUMBER".
                sqlBuilder.AppendLine(orderByBuilder.ToStringEx().TrimEnd(','));
                string sqlStr = sqlBuilder.ToString();

                // allBarcodeInfoList collects every row each query returns, before scanned or
                // reserved barcodes are filtered out, so the caller can still look up details for
                // those.
                List<PickInventoryBarcodeInfo> barcodeInfoList = _pickInventoryRepository.GetBarcodeInfos(sqlStr);
                allBarcodeInfoList.AddRange(barcodeInfoList);

                // Base-unit quantity to pick for this entry. When it is 0, the entry's own
                // quantity is converted from its unit to the base unit through the repository.
                decimal sourceBillInfoQty = row["FBASEUNITQTY"].ToDecimal();
                if (sourceBillInfoQty == 0)
                {
                    //不存在基本单位数量 则需要通过其他单位数量换算基本单位数量
                    string fMaterialId = row["FMATERIALID"].ToStringEx();
                    string fUnitId = row["FUNITID"].ToStringEx();
                    string fBaseUnitId = row["FBASEUNITID"].ToStringEx();
                    decimal fQty = row["FQTY"].ToDecimal();
                    sourceBillInfoQty = _pickInventoryRepository.QtyUnitConvert(fMaterialId, fUnitId, fBaseUnitId, fQty);
                }

                //预处理需要扫的分录(获取分录已插入的扫码列表 若未全部插入 则先进行预处理)  扣减已录入条码数量
                decimal sqlBarcodeQty = barcodeInfoList.Where(s => scannedBarcodeList.Contains(s.FBARCODE.Trim())).Sum(s=>s.FBASEQTY);
                if ((sourceBillInfoQty - sqlBarcodeQty) <= 0)
                {
                    //->扣减下来的数量 <= 0 清空扫码表 再重新插入扫码
                    barcodeInfoList.Clear();
                    allBarcodeInfoList.AddRange(barcodeInfoList.FindAll(o => scannedBarcodeList.Contains(o.FBARCODE)));
                    sourceBillInfoQty = 0;
                }
                else
                {
                    //->扣减下来的数量 > 0 刷新列表数量
                    sourceBillInfoQty = sourceBillInfoQty - barcodeInfoList.Where(s => scannedBarcodeList.Contains(s.FBARCODE.Trim())).Sum(s => s.FBASEQTY);
                }
                //把已扫的码从列表中删除
                barcodeInfoList = barcodeInfoList.FindAll(o => !scannedBarcodeList.Contains(o.FBARCODE));

                #region 剔除已被冻结分录表锁定的条码 以避免不同源单存在相同条码的情况

                // Reads every barcode in any reservation row, across all pick headers, and removes
                // them from the candidates so a barcode reserved for one source bill is not
                // offered to another. This also drops barcodes reserved on the current header; the
                // caller picks those up again through its own query of unscanned reservation rows
                // by source detail id. The read is repeated for each source row.
                string getFrozenBarcodeSql = @"SELECT FBARCODE FROM T_STK_PICKINVENTORYENTRY";
                DataTable frozenBarcodeTable = _pickInventoryRepository.SqlQuery(getFrozenBarcodeSql);
                List<string> frozenBarcodeList = frozenBarcodeTable.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).Distinct().ToList();
                barcodeInfoList = barcodeInfoList.FindAll(o => !frozenBarcodeList.Contains(o.FBARCODE));

                #endregion 剔除已被冻结分录表锁定的条码 以避免不同源单存在相同条码的情况

                // FBASEQTY holds the quantity left after scanned barcodes are deducted, not the
                // entry's full quantity; the caller uses it as the starting needQty.
                PickInventoryGroup group = new PickInventoryGroup()
                {
                    FBILLENTRYID = row["FENTRYID"].ToInt(),
                    FBILLDETAILID = row["FDETAILID"].ToStringEx(),
                    FMATERIALID = row["FMATERIALID"].ToStringEx(),
                    FLOT = row["FLOT"].ToStringEx(),
                    FAUXPROPID = row["FAUXPROPID"].ToStringEx(),
                    FBASEQTY = sourceBillInfoQty,
                    FBASEUNITID = row["FBASEUNITID"].ToStringEx(),
                    FSTOCKID = row["FSTOCKID"].ToStringEx(),
                    FSTOCKLOCID = row["FSTOCKLOCID"].ToStringEx(),
                    BarcodeInfos = barcodeInfoList
                };
                groupList.Add(group);

                // Both builders are cleared at the end of each iteration so the next entry's query
                // starts from empty text.
                whereBulider.Clear();
                sqlBuilder.Clear();
            }
            return groupList;
        }

        #endregion 拣货任务

        #region MyRegion

        /// <summary>
        /// 获取拣货任务列表
        /// </summary>
        /// <param name="companyId"></param>
        /// <param name="type">类型：1-按单据 2-按任务</param>
        /// <returns></returns>
        public async Task<RetMessage> GetPickTaskList(string companyId, int type)
        {
            // Lists the current picker's open tasks of one bill type for a company, each with its
            // entry rows. The picker is the operator id stored under the key "WHY" in
            // LoginInfo.OperatorIdDic; without it the filter compares FPICKER with an empty
            // string. Only statuses 1 and 6 are returned, the two states that TakePickTask labels
            // as picking and issued.
            RetMessage result = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            var infoList = new List<PickTaskListInfo>();
            try
            {
                // type is an int, so it is written unquoted; per the parameter doc, 1 means by
                // bill and 2 by task.
                string strSql = $@"SELECT 
                       * 
                       FROM dbo.T_STK_PICKTAST 
                       WHERE (FTASKSTATUS=1 OR FTASKSTATUS=6)
                         AND FCOMPANYID='{SqlLiteral(companyId)}'
                         AND FBILLTYPE={type}
                         AND FPICKER='{(LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "")}'";
                //初步获取拣货头信息
                var headList = await _pickInventoryRepository.SqlQueryAsync<PickTaskHead>(strSql);
                // One entry query is run per task head.
                foreach (var head in headList)
                {
                    var list1 = new PickTaskListInfo();
                    list1.TaskHead = head;

                    // FPICKEDQTY sums scan quantities in T_STK_PICKTASTENTRY2 whose parent stock
                    // rows in T_STK_PICKTASTENTRY1 belong to this task entry, and ISNULL makes it
                    // 0 when nothing is scanned. FISCOMPLETED is 1 only when that sum equals FQTY
                    // exactly: 10 of 10 gives 1, 9 of 10 gives 0.
                    string str2 = $@"SELECT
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
                               WHERE T1.FINTERID='{head.FINTERID}'
                           ) A";
                    DataTable dt = _pickInventoryRepository.SqlQuery(str2);
                    // Rows are mapped to PickTaskEntry, then each entity is matched back to its
                    // DataRow by FDETAILID to read the FPICTURE column as raw bytes.
                    var entities = dt.ToList<PickTaskEntry>();
                    foreach (var entity in entities)
                    {
                        var info = dt.AsEnumerable().First(o => o["FDETAILID"].ToStringEx() == entity.FDETAILID);
                        // A null picture becomes an empty string; otherwise the bytes are
                        // Base64-encoded so the image is returned as text.
                        if (info["FPICTURE"] == DBNull.Value)
                        {
                            entity.FPICTUREBASE64 = "";
                        }
                        else
                        {
                            byte[] bytes = (byte[])info["FPICTURE"];
                            entity.FPICTUREBASE64 = Convert.ToBase64String(bytes);
                        }
                    }

                    list1.TaskEntries.AddRange(entities);

                    infoList.Add(list1);
                }

                result.Status = RetStatus.Success;
                ((Dictionary<string, object>)result.Data).Add("data", infoList);
                return result;
            }
            catch (Exception ex)
            {
                // Unlike the pick-inventory methods above, task methods catch exceptions and
                // return a Failure result with the exception message appended.
                result.Status = RetStatus.Failure;
                result.Message = "获取拣货任务列表失败：" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// 认领拣货任务
        /// </summary>
        /// <param name="companyId"></param>
        /// <param name="taskBillNo">拣货任务单编号</param>
        /// <returns></returns>
        public async Task<RetMessage> TakePickTask(string companyId, string taskBillNo)
        {
            // Assigns a task to the current warehouse operator. The task is found by company and
            // bill number. Only status 0 can be claimed, after which the task moves to status 6
            // with the operator as FPICKER and the current time as FSTARTTIME.
            RetMessage result = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                string strSql = $@"SELECT 
                       * 
                       FROM dbo.T_STK_PICKTAST 
                       WHERE FCOMPANYID='{SqlLiteral(companyId)}'
                         AND FBILLNO='{SqlLiteral(taskBillNo)}'";
                DataTable dt = _pickInventoryRepository.SqlQuery(strSql);
                if (dt == null || dt.Rows.Count == 0)
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "认领拣货任务失败：未查询到当前单号的拣货任务单！";
                    return result;
                }
                DataRow headInfo = dt.Rows[0];
                int taskStatus = headInfo["FTASKSTATUS"].ToInt();
                // The switch only turns a blocking status into a label for the message; a status
                // outside 1 to 6 leaves the label empty but still blocks the claim.
                if (taskStatus != 0)
                {
                    string str = "";
                    switch (taskStatus)
                    {
                        case 6:
                            str = "已下发";
                            break;
                        case 1:
                            str = "拣货中";
                            break;
                        case 2:
                            str = "拣货结束";
                            break;
                        case 3:
                            str = "分播中";
                            break;
                        case 4:
                            str = "分播结束";
                            break;
                        case 5:
                            str = "待分播";
                            break;
                    }
                    result.Status = RetStatus.Failure;
                    result.Message = $"该拣货任务状态为[{str}]，无法认领！";
                    return result;
                }
                // Same operator lookup as GetPickTaskList, so a task claimed here shows up in that
                // user's list.
                string userId = LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "";
                if (userId.IsNullOrEmpty())
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "认领拣货任务失败：当前账户未绑定仓管员角色！";
                    return result;
                }

                // FSTARTTIME is written from DateTime.Now formatted with the current culture. The
                // WHERE matches on FBILLNO alone, while the lookup above also filtered by company.
                string updateStr = $@"UPDATE dbo.T_STK_PICKTAST
                           SET FPICKER='{userId}',FTASKSTATUS=6,FSTARTTIME='{DateTime.Now}'
                           WHERE FBILLNO='{SqlLiteral(taskBillNo)}'";
                await _pickInventoryRepository.ExecuteSqlAsync(updateStr);

                result.Status = RetStatus.Success;
                result.Message = "认领拣货任务成功！";
                ((Dictionary<string, object>)result.Data).Add("data", "认领拣货任务成功！");
                return result;
            }
            catch (Exception ex)
            {
                result.Status = RetStatus.Failure;
                result.Message = "认领拣货任务失败：" + ex.Message;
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
            // Looks up a container by number within a company and returns it with the material ids
            // listed on its entry rows. Only the first matching container is used, and a container
            // with no entries returns an empty material list rather than an error.
            RetMessage result = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                string strSql = $@"SELECT 
                       * 
                       FROM dbo.T_BD_CONTAINER 
                       WHERE FNUMBER='{SqlLiteral(containerNo)}'
                         AND FCOMPANYID='{SqlLiteral(companyId)}'";
                var list = await _pickInventoryRepository.SqlQueryAsync<PickTaskContainer>(strSql);
                if (list == null || list.Count == 0)
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "获取容器信息失败：未查询到当前容器！";
                    return result;
                }
                var container = list[0];
                var item = new PickTaskContainerWithMaterialInfo();
                item.TaskContainer = container;

                string strSql2 = $@"SELECT 
                           * 
                           FROM dbo.T_BD_CONTAINERENTRY 
                           WHERE FINTERID='{container.FINTERID}'";

                DataTable dt = _pickInventoryRepository.SqlQuery(strSql2);
                // Materials holds only FMATERIALID values, one per entry row, duplicates included.
                item.Materials.AddRange(dt.AsEnumerable().Select(o => o["FMATERIALID"].ToStringEx()));

                result.Status = RetStatus.Success;
                result.Message = "获取容器信息成功！";
                ((Dictionary<string, object>)result.Data).Add("data", item);
                return result;
            }
            catch (Exception ex)
            {
                result.Status = RetStatus.Failure;
                result.Message = "获取容器信息失败：" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Returns the stock rows in T_STK_PICKTASTENTRY1 that belong to one task entry (matched by
        /// FBODYID), each with display names and the quantity already scanned against it. An empty
        /// result is reported as a failure.
        /// </summary>
        public async Task<RetMessage> GetInventoryInfo(string taskSubRowDetailId)
        {
            RetMessage result = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                // FPICKEDQTY sums T_STK_PICKTASTENTRY2 rows whose FBODYID is this stock row's
                // FDETAILID, the same link ScanBarcode writes. FISCOMPLETED is 1 only when the sum
                // equals FQTY: FQTY 5 with scans of 2 and 3 gives FPICKEDQTY 5 and FISCOMPLETED 1.
                string strSql = $@"SELECT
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
                           WHERE T1.FBODYID='{SqlLiteral(taskSubRowDetailId)}'
                       ) A";
                var list = await _pickInventoryRepository.SqlQueryAsync<PickTaskInventoryInfo>(strSql);
                if (list == null || list.Count == 0)
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "获取库存信息失败：未查询到任何可用库存！";
                    return result;
                }

                result.Status = RetStatus.Success;
                result.Message = "获取库存信息成功！";
                ((Dictionary<string, object>)result.Data).Add("data", list);
                return result;
            }
            catch (Exception ex)
            {
                result.Status = RetStatus.Failure;
                result.Message = "获取库存信息失败：" + ex.Message;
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
            // Checks a barcode before scanning without writing anything. It rejects a barcode
            // already present in any scan row, then loads it by company and applies JudgeBarcode;
            // on success it returns the single matching barcode record.
            RetMessage result = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                // The whole scan table is read and compared in memory, so a barcode scanned on any
                // task counts as already picked; List.Contains compares exactly and is
                // case-sensitive.
                DataTable dt1 = _pickInventoryRepository.SqlQuery("SELECT * FROM T_STK_PICKTASTENTRY2");
                var barcodeList = dt1.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).ToList();
                if (barcodeList.Contains(barcode))
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "该条码已被拣！";
                    return result;
                }

                var barcodeInfos = await GetBarcodeInfo(companyId, barcode);
                // JudgeBarcode returns an empty string when the barcode passes, otherwise the
                // first failing reason.
                string judgeResult = JudgeBarcode(barcodeInfos);
                if (!judgeResult.IsNullOrEmpty())
                {
                    result.Status = RetStatus.Failure;
                    result.Message = judgeResult;
                    return result;
                }

                result.Status = RetStatus.Success;
                result.Message = "获取条码信息成功！";
                ((Dictionary<string, object>)result.Data).Add("data", barcodeInfos[0]);
                return result;
            }
            catch (Exception ex)
            {
                result.Status = RetStatus.Failure;
                result.Message = "获取条码信息失败：" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// 扫码
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public async Task<RetMessage> ScanBarcode(PickTaskScanBarcodePara para)
        {
            // Records one scan of a barcode against a stock row of a pick task and closes the task
            // when its planned amount is reached. Steps run in a fixed order: stock row lookup,
            // duplicate check across all scans, barcode validation, capacity check, insert, then
            // the completion check. The completion check must follow the insert so the new scan is
            // included in the sum.
            RetMessage result = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                //需要注意 界面会根据“库存行”或“库存行+容器”进行混拣纬度的配置 当前在数据表中会进入两个表 一个是混拣的 一个是不混拣的
                var currentInventoryRowInfo = _pickInventoryRepository.SqlQuery("SELECT * FROM T_STK_PICKTASTENTRY1 WHERE FDETAILID='" + SqlLiteral(para.InventoryRowDetailId) + "'");
                if (currentInventoryRowInfo.Rows.Count == 0)
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "未查询到当前行库存信息！";
                    return result;
                }
                // The full scan table is read once and reused for both the duplicate check and the
                // per-row quantity sum.
                var allScannedBarcodeTable = _pickInventoryRepository.SqlQuery("SELECT * FROM T_STK_PICKTASTENTRY2");
                if (allScannedBarcodeTable.AsEnumerable().Select(o => o["FBARCODE"].ToStringEx()).ToList().Contains(para.Barcode))
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "该条码已被拣！";
                    return result;
                }
                var barcodeInfos = await GetBarcodeInfo(para.CompanyId, para.Barcode);
                string judgeResult = JudgeBarcode(barcodeInfos);
                if (!judgeResult.IsNullOrEmpty())
                {
                    result.Status = RetStatus.Failure;
                    result.Message = judgeResult;
                    return result;
                }

                //限制当前库存行的拣货数量不能超过开料单库存行中的总数
                var scannedBarcodeList = allScannedBarcodeTable.AsEnumerable().Where(o => o["FBODYID"].ToStringEx() == para.InventoryRowDetailId).ToList();
                decimal scannedBarcodeQty = scannedBarcodeList.Sum(o => o["FQTY"].ToDecimal());
                decimal totalQty = currentInventoryRowInfo.Rows[0]["FQTY"].ToDecimal();
                if (scannedBarcodeQty == totalQty)
                {
                    result.Status = RetStatus.Failure;
                    result.Message = "当前库存行已捡完！";
                    return result;
                }
                if (scannedBarcodeQty + para.Qty > totalQty)
                {
                    result.Status = RetStatus.Failure;
                    result.Message = $"当前库存行已扫数量{scannedBarcodeQty}+当前扫描数量{para.Qty}大于总数量{totalQty}！";
                    return result;
                }

                // FENTRYID counts scans of this stock row only, starting at 1, and is taken from
                // the rows read before the insert.
                int entryId = scannedBarcodeList.Count + 1;
                PickTaskBarcodeInfo barcodeInfo = barcodeInfos[0];

                //需统一 FUNITID FBASEUNITID FQTY FBASEUNITQTY 字段内容
                decimal fqty = _pickInventoryRepository.QtyUnitConvert(barcodeInfo.FMATERIALID, barcodeInfo.FUNITID, barcodeInfo.FBASEUNITID, para.Qty);

                string insertStr = @"INSERT INTO dbo.T_STK_PICKTASTENTRY2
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
                // The shelf-life date columns are added only when FKFDATE reads as a date. The
                // same test is repeated before the values are appended, and the two tests must
                // agree or the column and value counts differ.
                if (CheckDateTime.IsDate(barcodeInfo.FKFDATE.ToStringEx()))
                {
                    insertStr += ",FKFDATE,FUSEFULDATE";
                }
                // Most values come from the barcode record; the task header id and row id come
                // from the stock row, and the container id from the request.
                insertStr += $@")
                       VALUES
                       (
                           '{barcodeInfo.FAUXPROPID}'                          -- FAUXPROPID - varchar(50)
                         , '{SqlLiteral(barcodeInfo.FBARCODE)}'                            -- FBARCODE - varchar(50)
                         , '{barcodeInfo.FLOT}'                                -- FLOT - varchar(50)
                         , '{barcodeInfo.FMATERIALID}'                         -- FMATERIALID - varchar(50)
                         ,  {para.Qty}                                         -- FQTY - decimal(24, 6)
                         , '{barcodeInfo.FSTOCKID}'                            -- FSTOCKID - varchar(50)
                         , '{barcodeInfo.FSTOCKLOCID}'                         -- FSTOCKLOCID - varchar(50)
                         , '{barcodeInfo.FUNITID}'                             -- FUNITID - varchar(50)
                         ,  {barcodeInfo.FISBOX.ToInt()}                       -- FISBOX - bit
                         , '{barcodeInfo.FBASEUNITID}'                         -- FBASEUNITID - varchar(50)
                         ,  {fqty}                                          -- FBASEUNITQTY - decimal(24, 6)
                         ,  {barcodeInfo.FBARTYPE}                             -- FBARTYPE - int
                         , '{barcodeInfo.FKEEPERID}'                           -- FKEEPERID - varchar(50)
                         , '{barcodeInfo.FKEEPERTYPEID}'                       -- FKEEPERTYPEID - varchar(50)
                         , '{barcodeInfo.FOWNERID}'                            -- FOWNERID - varchar(50)
                         , '{barcodeInfo.FOWNERTYPEID}'                        -- FOWNERTYPEID - varchar(50)
                         , '{barcodeInfo.FSECUNITID}'                          -- FSECUNITID - varchar(50)
                         ,  {barcodeInfo.FSECUNITQTY}                          -- FSECUNITQTY - decimal(24, 6)
                         , '{barcodeInfo.FSTOCKSTATUSID}'                      -- FSTOCKSTATUSID - varchar(50)
                         , '{currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx()}'        -- FINTERID - varchar(50)
                         ,  {entryId}                                          -- FENTRYID - int
                         , '{SqlLiteral(para.InventoryRowDetailId)}'                       -- FBODYID - varchar(50)
                         , '{Guid.NewGuid().ToStringEx()}'                     -- FDETAILID - varchar(50)
                         ,  GETDATE()                                          -- C_YMD - datetime
                         , '{LoginInfo.UserID}'                                -- C_USER - varchar(20)
                         , '{Guid.NewGuid()}'                                  -- UID - varchar(50)
                         , '{SqlLiteral(para.ContainerId)}'                                       -- FCONTAINERID - varchar(50)
                         ";
                if (CheckDateTime.IsDate(barcodeInfo.FKFDATE.ToStringEx()))
                {
                    insertStr += ",'" + barcodeInfo.FKFDATE.ToStringEx() + "','" + barcodeInfo.FUSEFULDATE.ToStringEx() + "'";
                }
                insertStr += ")";
                await _pickInventoryRepository.ExecuteSqlAsync(insertStr);

                //完成任务单头的校验
                decimal pickAmount1 = _pickInventoryRepository.SqlQuery("SELECT FPICKAMOUNT FROM T_STK_PICKTAST WHERE FINTERID='" + currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx() + "'").Rows[0]["FPICKAMOUNT"].ToDecimal();
                decimal pickAmount2 = _pickInventoryRepository.SqlQuery("SELECT SUM(FQTY) FROM T_STK_PICKTASTENTRY2 WHERE FINTERID='" + currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx() + "'").Rows[0][0].ToDecimal();
                if (pickAmount1 == pickAmount2)
                {
                    // FISPOINTON picks the next state: when set, status 5, which TakePickTask
                    // labels as awaiting sorting; otherwise status 2, picking finished. Both
                    // record FENDTIME.
                    if (_pickInventoryRepository.SqlQuery("SELECT FISPOINTON FROM T_STK_PICKTAST WHERE FINTERID='" + currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx() + "'").Rows[0]["FISPOINTON"].ToBoolean())
                    {
                        //待分播
                        string updateStr = $@"UPDATE T_STK_PICKTAST SET FTASKSTATUS=5,FENDTIME='{DateTime.Now}' WHERE FINTERID='{currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx()}'";
                        await _pickInventoryRepository.ExecuteSqlAsync(updateStr);
                    }
                    else
                    {
                        //拣货结束
                        string updateStr = $@"UPDATE T_STK_PICKTAST SET FTASKSTATUS=2,FENDTIME='{DateTime.Now}' WHERE FINTERID='{currentInventoryRowInfo.Rows[0]["FINTERID"].ToStringEx()}'";
                        await _pickInventoryRepository.ExecuteSqlAsync(updateStr);
                    }
                }

                result.Status = RetStatus.Success;
                result.Message = "扫码成功！";
                ((Dictionary<string, object>)result.Data).Add("data", "扫码成功！");
                return result;
            }
            catch (Exception ex)
            {
                result.Status = RetStatus.Failure;
                result.Message = "扫码失败：" + ex.Message;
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
            // Stores an out-of-stock report for a task entry as a new T_STK_PICKERROR bill with
            // status 40, a new GUID as FINTERID and a number from the repository's generator. Task
            // ids, reason and company are escaped through SqlLiteral, while para.OOSQty is written
            // without quotes into the decimal column.
            RetMessage result = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            try
            {
                object taskId = SqlLiteral(para.TaskId);
                object taskDetailId = SqlLiteral(para.TaskDetailId);
                object oOSQty = para.OOSQty;
                object reason = SqlLiteral(para.Reason);
                object newBillInterId = Guid.NewGuid().ToStringEx();
                string newBillNo = await _pickInventoryRepository.CreateBillNo("");

                string sqlStr = $@"INSERT INTO dbo.T_STK_PICKERROR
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
                         , '{taskId}'                                      -- FTASKID - varchar(50)
                         , '{taskDetailId}'                                -- FTASKDETAILID - varchar(50)
                         ,  {oOSQty}                                       -- FOOSQTY - decimal(24, 6)
                         , '{reason}'                                      -- FREASON - varchar(255)
                         , '{newBillInterId}'                      -- FINTERID - varchar(50)
                         , '{newBillNo}'  -- FBILLNO - varchar(50)
                         , 40                                                   -- FSTATUS - int
                         , '{SqlLiteral(para.CompanyId)}'                                   -- FCOMPANYID - varchar(50)
                         , GETDATE()                                            -- C_YMD - datetime
                         , '{LoginInfo.UserID}'                                 -- C_USER - varchar(20)
                         , '{Guid.NewGuid().ToStringEx()}'                      -- UID - varchar(50)
                       )";

                await _pickInventoryRepository.ExecuteSqlAsync(sqlStr);
                result.Status = RetStatus.Success;
                result.Message = "异常上报成功！";
                ((Dictionary<string, object>)result.Data).Add("data", "异常上报成功！");
                return result;
            }
            catch (Exception ex)
            {
                result.Status = RetStatus.Failure;
                result.Message = "异常上报失败：" + ex.Message;
                return result;
            }
        }

        #region private

        /// <summary>
        /// Loads every barcode record with this code in the company, with unit, stock, location,
        /// aux property and stock status names. It returns a list rather than one record so
        /// JudgeBarcode can reject both a missing code and a code matching several rows.
        /// T1.FBASEQTY is returned under the name FBASEUNITQTY.
        /// </summary>
        private async Task<List<PickTaskBarcodeInfo>> GetBarcodeInfo(string companyId, string barcode)
        {
            string strSql = $@"SELECT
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
                       WHERE T1.FBARCODE='{SqlLiteral(barcode)}'
                         AND T1.FCOMPANYID='{SqlLiteral(companyId)}'";
            return await _pickInventoryRepository.SqlQueryAsync<PickTaskBarcodeInfo>(strSql);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal: a'b becomes a''b.
        /// Convert.ToString turns a null object into an empty string, so a missing parameter
        /// becomes an empty literal instead of throwing.
        /// </summary>
        private static string SqlLiteral(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Validates the result of GetBarcodeInfo and returns the first failing reason, or an empty
        /// string when the barcode can be picked. Checks run in order: none found, more than one
        /// found, box code, packed inside a box, not in stock (FSTOCKSTATUS differs from
        /// StockStatus.IN), deleted. Callers treat any non-empty result as failure and read index 0
        /// only after the check passes.
        /// </summary>
        private string JudgeBarcode(List<PickTaskBarcodeInfo> barcodeInfos)
        {
            string judgeResult = "";
            if (barcodeInfos == null || barcodeInfos.Count == 0)
            {
                judgeResult = "获取条码信息失败：未查询到任何条码！";
                return judgeResult;
            }
            if (barcodeInfos.Count > 1)
            {
                judgeResult = "查询到了多行条码记录！";
                return judgeResult;
            }

            PickTaskBarcodeInfo barcodeInfo = barcodeInfos[0];
            if (barcodeInfo.FISBOX)
            {
                judgeResult = "当前不支持箱码！";
                return judgeResult;
            }
            if (barcodeInfo.FINBOX)
            {
                judgeResult = "该条码被装箱，请先拆箱！";
                return judgeResult;
            }
            if (barcodeInfo.FSTOCKSTATUS != (int)StockStatus.IN)
            {
                judgeResult = "该条码非在库状态！";
                return judgeResult;
            }
            if (barcodeInfo.FDELETED)
            {
                judgeResult = "该条码已禁用！";
                return judgeResult;
            }

            return judgeResult;
        }

        #endregion private

        #endregion MyRegion
    }
}
