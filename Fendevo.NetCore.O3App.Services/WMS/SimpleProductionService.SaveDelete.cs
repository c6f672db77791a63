/*
 * Turns a scanned list of barcode messages into return-material bills, deletes such bills, and
 * issues bill numbers from a counter on T_USER. Save groups the rows into heads keyed by fresh
 * GUIDs. For each head it opens its own transaction on a new connection, applies the
 * stock-preparation changes directly, checks quantities, and appends INSERT and UPDATE text to a
 * shared exeSqlList. Each head's transaction commits before any of that text runs, because the
 * whole list, plus one sync task per head, is executed only at the end through
 * ExecuteSqlTransaction. Delete finds the bill numbers to remove and runs four DELETE statements
 * together, and GetBillNo reads and raises the T_USER counter while holding a static lock.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model.Query;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model.Request;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using ODK.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(ISimpleProductionService), ServiceLifetime.Transient)]
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        /// <summary>
        /// Works in three stages: validation and grouping, then a per-head pass that writes some
        /// rows at once and queues the rest as SQL text, then a single call that runs the queue.
        /// Any early return after the per-head pass has begun leaves earlier heads committed but
        /// drops every queued statement. The bill rows themselves are therefore written only when
        /// the method reaches step 6.
        /// </summary>
        public override async Task<ResponseResult<List<BaseEntity>>> Save(BaseEntity bill)
        {
            // Shared result for every early return and for the final outcome; its Result is set
            // only by the warning returns.
            var excuteResult = new ResponseResult<List<BaseEntity>>();

            //组装SQL
            #region step 1
            if (bill == null)
            {
                // A null bill returns a warning before any database work.
                return new ResponseResult<List<BaseEntity>>(FineUI.MessageBoxIcon.Warning, ErrorCode.W20000, ErrorCode.S20000);
            }

            // The entity must really be this list type, otherwise the cast throws before any try
            // block. Every later step reads from this list, including billData[0] and
            // billData.FirstOrDefault() for head-level values.
            var billData = (System.Collections.Generic.List<BarCodeMsg<BD_BARCODERS2>>)bill;


            //如果K3账套编号出现变更 判断商品和账套的关系
            if (TableSynDBNo.TableSynDBNoDic[BillNameList.billNameList[(int)Fendevo.NetCore.O3App.Repositories.WMS.BillName.生产投料申请单]] != ApiSession.Current.SystemDirectory.AccID)
            {
                // Runs only when the account recorded for this bill table differs from the
                // session's account. Each distinct FMATERIALID is converted to int, so a
                // non-numeric material id throws FormatException here.
                var response = await productRepository.CheckMaterial(billData.Select(item => Convert.ToInt32(item.FMATERIALID)).Distinct().ToList());
                // Any code other than the completed status stops the save and passes the check's
                // code and message through unchanged.
                if (response.code != (int)Status.已完成)
                {
                    return new ResponseResult<List<BaseEntity>>(FineUI.MessageBoxIcon.Error, response.code, response.message);
                }
            }
            #endregion



            #region step 2

            //系统自动生成编码
            var materialOlder = await GenerateEncode(billData);
            // One generated number is shared by every row and stamped on each as FBODYID; the
            // FBOXSEQ updates near the end match entry rows on this FBODYID.
            string materialDetailId = materialOlder.FENTRYNUMBER;

            billData.ForEach(o =>
            {
                o.FBODYID = materialDetailId;
            });


            //单头相关的生成业务 收货仓库、接收部门、生产部门、接收人
            var dicEntry = new Dictionary<string, HEAD>();
            // Shares its keys with dicEntry: for each GUID, dicEntry holds the head fields and
            // dicEntry2 holds the rows that belong to that head.
            var dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();

            // Each distinct combination of these fields becomes one head. Two barcodes of the same
            // material, lot, stock and source line fall into one head, while the same material in
            // two lots yields two heads and two bills.
            foreach (var data in billData
                .GroupBy(d => new
                {
                    FKEEPERTYPEID = d.FKEEPERTYPEID,
                    FKEEPERID = d.FKEEPERID,
                    FOWNERTYPEID = d.FOWNERTYPEID,
                    FOWNERID = d.FOWNERID,
                    FID = d.FID,
                    FPRODUCTID = d.FPRODUCTID,
                    FPRODUCTNO = d.FPRODUCTNO,
                    FDEPTID = d.FDEPTID,
                    FMATERIALID = d.FMATERIALID,
                    FUNITID = d.FUNITID,
                    FBASEUNITID = d.FBASEUNITID,
                    FLOT=d.FLOT,
                    FAUXPROPID = d.FAUXPROPID,
                    FKFDATE = d.FKFDATE,
                    FUSEFULDATE = d.FUSEFULDATE,
                    FSTOCKSTATUSID = d.FSTOCKSTATUSID,
                    FSTOCKID = d.FSTOCKID,
                    FSTOCKLOCID = d.FSTOCKLOCID,
                    FSRCFORMID = d.FSRCFORMID,
                    FSRCBILLNO = d.FSRCBILLNO,
                    FSRCID= d.FSRCID,
                    FSRCDETAILID = d.FSRCDETAILID
            }))
            {
                // The GUID is the dictionary key. It is later written as the bill's FID and
                // FSTOCKDEPTID, and as FINTERID on each entry row.
                var key = Guid.NewGuid().ToString();

                // Only seven of the grouping fields are copied onto the head; material, lot,
                // location and date values stay on the rows kept in dicEntry2.
                dicEntry.Add(key, new HEAD
                {
                    FKEEPERTYPEID = data.Key.FKEEPERTYPEID,
                    FKEEPERID = data.Key.FKEEPERID,
                    FOWNERTYPEID = data.Key.FOWNERTYPEID,
                    FOWNERID = data.Key.FOWNERID,
                    FDEPTID = data.Key.FDEPTID,
                    FSRCFORMID = data.Key.FSRCFORMID,
                    FSRCBILLNO = data.Key.FSRCBILLNO
                });

                // Re-selects from billData every row whose fields equal the group key, giving the
                // group's rows in their original order. These are the same objects as in billData,
                // so changes made to them later also show through billData.
                dicEntry2.Add(key, billData.Where(p => p.FKEEPERTYPEID == data.Key.FKEEPERTYPEID
                    && p.FKEEPERID == data.Key.FKEEPERID
                    && p.FOWNERTYPEID == data.Key.FOWNERTYPEID
                    && p.FOWNERID == data.Key.FOWNERID
                    && p.FID == data.Key.FID
                    && p.FPRODUCTID == data.Key.FPRODUCTID
                    && p.FPRODUCTNO == data.Key.FPRODUCTNO
                    && p.FDEPTID == data.Key.FDEPTID
                    && p.FMATERIALID == data.Key.FMATERIALID
                    && p.FUNITID == data.Key.FUNITID
                    && p.FBASEUNITID == data.Key.FBASEUNITID
                    && p.FLOT == data.Key.FLOT
                    && p.FAUXPROPID == data.Key.FAUXPROPID
                    && p.FKFDATE == data.Key.FKFDATE
                    && p.FUSEFULDATE == data.Key.FUSEFULDATE
                    && p.FSTOCKSTATUSID == data.Key.FSTOCKSTATUSID
                    && p.FSTOCKID == data.Key.FSTOCKID
                    && p.FSTOCKLOCID == data.Key.FSTOCKLOCID
                    && p.FSRCFORMID == data.Key.FSRCFORMID
                    && p.FSRCBILLNO == data.Key.FSRCBILLNO
                    && p.FSRCID == data.Key.FSRCID
                    && p.FSRCDETAILID == data.Key.FSRCDETAILID).ToList());
            }



            // strSQL is reused as a scratch buffer for each statement or script before it is
            // appended to exeSqlList.
            string strSQL = string.Empty;
            // Not reset per head, so FENTRYID keeps counting across bills. With three rows in the
            // first head and two in the second, the first gets 1 to 3 and the second gets 4 and 5.
            int entryID = 1;
            List<string> exeSqlList = new List<string>();
            // Keyed by barcode; the first row seen for a barcode sets its status, and later rows
            // with the same barcode leave it unchanged.
            var updateBarcodeList = new Dictionary<string, TBarStatus>();

            // Each head gets a new connection and its own transaction; the immediate writes below
            // belong to it, while the queued SQL does not.
            foreach (var head in dicEntry)
            {
                //head.value.FBILLNO 单据编码为空的话自己生成 否则保存为原先的
                var dbconn = Core.DataBaseFactory.GetDataBase();

                dbconn.BeginTransaction();

                CheckBill entity;

                try
                {
                    // entity is null when no CheckBill row carries this head's FBILLNO.
                    entity = await dbconn.Queryable<CheckBill>().FirstAsync(it => it.FBILLNO == head.Value.FBILLNO);

                    // Rejects only a non-blank FBILLNO that already exists; a blank number is
                    // never treated as a duplicate.
                    if (entity != null && !string.IsNullOrWhiteSpace(head.Value.FBILLNO))
                    {
                        // Heads processed earlier have already committed their direct writes, but
                        // returning here means none of the queued statements in exeSqlList ever
                        // run.
                        dbconn.RollbackTransaction();
                        excuteResult.Message = string.Format("{0}\r\n", "线程资源冲突，单号重复,请重启程序后重新扫描!");
                        excuteResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.W20008;
                        excuteResult.Result = StatusString.SF;
                        excuteResult.MessageIcon = FineUI.MessageBoxIcon.Warning;
                        return excuteResult;
                    }

                    #region 生产任务
                    // Collects the preparation entries kept for this head, taken from the
                    // unmatched existing entries and from the scaled BOM lines.
                    List<CheckBillEntry> entry3List = new List<CheckBillEntry>();

                    #region 获取领用平衡单的备料明细
                    //根据生产任务单关联子单据提取所有的备料明细
                    var entry3 = head.Value.FPPBOMENTRYLongList;
                    var entry11 = head.Value.FPPBOMENTRYCHILDLongLongList;
                    //必须根据分录ID和IDENTITYID去判断是不是一致的物料，父项物料可能会有多个分录ID
                    entry11.ForEach(ss =>
                    {
                        // Runs immediately on the head's transaction. For each already-picked
                        // child entry it writes FED107, FED108, FED213 and FED214, and copies
                        // FED105 into FED205, on the row matched by FBILLNO, FSRCBILLNO,
                        // FSRCENTRYID and FIDENTITYID.
                        dbconn.Updateable<CheckBillEntry>(ss).UpdateColumns(it => new { it.FED107, it.FED108, FED205 = it.FED105, it.FED214, it.FED213 }).WhereColumns(it => new { it.FBILLNO, it.FSRCBILLNO, it.FSRCENTRYID, it.FIDENTITYID }).ExecuteCommand();
                    });

                    // Keeps entries whose FBILLNO appears in no child entry and whose FQTY is
                    // positive. With entry3 bills A, B and C, children only on A, B at quantity 5
                    // and C at 0, entry8 holds only B.
                    var entry8 = entry3.Where(d => !entry11.Select(s => s.FBILLNO).Contains(d.FBILLNO)).Where(t => t.FQTY > 0).ToList();
                    var entry8ids = entry8.Select(s => s.FID).ToList();
                    //清除领料不匹配的备料明细
                    var delRet = await dbconn.Deleteable<CheckBillEntry>().Where(it => entry8ids.Contains(it.FID)).ExecuteCommandAsync();
                    entry3List.AddRange(entry8);
                    #endregion

                    #region 请求K3获取生产任务的备料明细并且根据生产任务的第二箱码信息推算模拟明细
                    var ListFPPBOMENTRY = head.Value.FPPBOMENTRYLongList3;

                    // 是否需要备料
                    bool falg = true;

                    // An empty BOM list aborts this head, and the rollback also undoes the FED
                    // updates and the deletion already made for it.
                    if (ListFPPBOMENTRY.Count > 0)
                    {
                        // Target total for the scaled lines: with existing entry quantities 10 and
                        // 5 and a first scanned row whose FBASEQTY is 3, fqty is 18.
                        decimal fqty = entry3.Sum(x => x.FQTY) + Convert.ToDecimal(billData.FirstOrDefault().FBASEQTY);

                        // 备料明细物料列表 物料分组 且 需求数量大于0
                        entry3List.AddRange(ListFPPBOMENTRY.GroupBy(x => new { x.FMATERIALID }).Select(g =>
                        {
                            // Only the first entry of each material is kept and reused; later
                            // entries of the same material are dropped.
                            var s = g.First();
                            s.FIDENTITYID = 1;
                            // Scales each line by its source quantity relative to the first
                            // preparation entry: s.FSOURCEQTY 4 over a first FSOURCEQTY of 2,
                            // times fqty 18, gives 36. A zero first FSOURCEQTY throws
                            // DivideByZeroException, which the outer catch turns into a rollback.
                            s.FQTY = Convert.ToDecimal(s.FSOURCEQTY) / Convert.ToDecimal(head.Value.FPPBOMENTRYLongList.FirstOrDefault().FSOURCEQTY) * fqty;
                            s.FSUMREQMTQTY = Convert.ToDecimal(s.FSOURCEQTY) / Convert.ToDecimal(head.Value.FPPBOMENTRYLongList.FirstOrDefault().FSOURCEQTY) * fqty;
                            // 判断是否是已经领用的物料
                            var i = entry11.Where(x => x.FDEPTID == billData.FirstOrDefault().FDEPTID && x.FMATERIALID == s.FMATERIALID && x.FSRCBILLNO == s.FSRCBILLNO && x.FIDENTITYID == 0);
                            // i is never null here; the Count test alone decides.
                            if (i != null && i.Count() > 0 && falg)
                            {
                                falg = false;
                            }
                            return s;
                        }).Where(t => t.FQTY > 0).ToList());
                    }
                    else
                    {
                        dbconn.RollbackTransaction();
                        excuteResult.Message = string.Format("{0}\r\n", "请去金蝶维护生产任务的BOM!");
                        excuteResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.W20008;
                        excuteResult.Result = StatusString.SF;
                        excuteResult.MessageIcon = FineUI.MessageBoxIcon.Warning;
                        return excuteResult;
                    }
                    #endregion

                    // True only when no already-picked child matched any BOM material. In that
                    // case the BOM lines are rebuilt per unit and stored before the entries are
                    // re-read.
                    if (falg)
                    {
                        //不需要备料，只需要追加明细即可
                        entry3 = ListFPPBOMENTRY.GroupBy(x => new { x.FMATERIALID }).Select(g =>
                        {
                            var s = g.First();
                            s.FIDENTITYID = 1;
                            s.FQTY = Convert.ToDecimal(s.FSOURCEQTY) / Convert.ToDecimal(head.Value.FPPBOMENTRYLongList.FirstOrDefault().FSOURCEQTY);
                            s.FSUMREQMTQTY = Convert.ToDecimal(s.FSOURCEQTY) / Convert.ToDecimal(head.Value.FPPBOMENTRYLongList.FirstOrDefault().FSOURCEQTY);
                            return s;
                        }).Where(t => t.FQTY > 0).ToList();

                        // 备料明细插入备料表
                        dbconn.SaveChao(entry3);
                        // CheckBillEntry备料明细分录
                        entry3List.AddRange(dbconn.Queryable<CheckBillEntry>().Where(x => x.FID == head.Value.FPPBOMENTRYLongList.FirstOrDefault().FID).ToList());

                    }
                    else
                    {
                        var ListHelpFID = entry3List.Select(s => s.FID).ToList();

                        // Keeps BOM lines whose FID matches an entry already collected, then adds
                        // back the entry8 lines removed at 416.
                        var ListProductMaterial = ListFPPBOMENTRY.Where(x => ListHelpFID.Contains(x.FID)).ToList();

                        ListProductMaterial.AddRange(entry8);

                        // 备料明细插入备料表
                        dbconn.SaveChao(ListProductMaterial);
                    }
                    #endregion

                    // Queued, not executed: the bill header row. head.Key fills both FID and
                    // FSTOCKDEPTID, and FBARCODE comes from the first row of the whole request
                    // rather than of this head. FERPSTATE is written as -2 and FSALASSTBILLNO as
                    // the literal -1, with status Z and its text.
                    strSQL = string.Format(@"INSERT INTO T_SP_RETURNMTRL(
                                         FID
                                        ,FBILLNO
                                        ,FDATE
                                        ,FBILLTYPE
                                        ,FSTOCKORGID
                                        ,FSTOCKERID
                                        ,FSTOCKDEPTID
                                        ,FKEEPERTYPEID
                                        ,FKEEPERID
                                        ,FOWNERTYPEID
                                        ,FOWNERID
                                        ,FSRCFORMID
                                        ,FSRCBILLNO
                                        ,FSRCID
                                        ,FBARCODE
                                        ,FWORKNO
                                        ,FSUPPLYID
                                        ,FDEPTID
                                        ,FSUBJECTID
                                        ,FSTOCKNME
                                        ,FOWNERNME
                                        ,FORGID
                                        ,FDOCUMENTSTATUS
                                        ,FDOCUMENTSTATUSTXT
                                        ,FHEADERID
                                        ,FERPSTATE
                                        ,FERPDESP
                                        ,FSALASSTBILLNO
                                        ,FCREATEDATE
                                        ,FUPDATEDATE
                                        )
                                VALUES(
                                      '{0}'
                                    ,'{1}'
                                    ,GETDATE()
                                    ,'CH_BD_M053'
                                    ,1
                                    ,1
                                    ,'{2}'
                                    ,'{3}'
                                    ,'{4}'
                                    ,'{5}'
                                    ,'{6}'
                                    ,'{7}'
                                    ,'{8}'
                                    ,{9}
                                    ,'{10}'
                                    ,'{11}'
                                    ,'{12}'
                                    ,'{13}'
                                    ,'{14}'
                                    ,'{15}'
                                    ,'{16}'
                                    ,'{17}'
                                    ,'{18}'
                                    ,'{19}'
                                    ,'{20}'
                                    ,{21}
                                    ,N'{22}'
                                    ,-1
                                    ,GETDATE()
                                    ,GETDATE()
                                    );
                                "
                                , head.Key
                                , head.Value.FBILLNO
                                , head.Key
                                , head.Value.FKEEPERTYPEID
                                , head.Value.FKEEPERID
                                , head.Value.FOWNERTYPEID
                                , head.Value.FOWNERID
                                , head.Value.FSRCFORMID
                                , head.Value.FSRCBILLNO
                                , "0"
                                , billData[0].FBARCODE
                                , ""
                                , head.Value.FSUPPLYID
                                , head.Value.FDEPTID
                                , head.Value.FSUBJECTID
                                , head.Value.FSTOCKNME
                                , head.Value.FOWNERNME
                                , 1
                                , "Z"
                                , "暂存"
                                , 1
                                , -2
                                , head.Value.FERPDESP
                                , head.Value.FSALASSTBILLNO
                                );

                    // Runs only in step 6, together with the rest of exeSqlList.
                    exeSqlList.Add(strSQL);

                    #region 单身备料明细信息收集
                    // One entry INSERT per row of this head, each with a new UID and FDETAILID and
                    // the next FENTRYID.
                    foreach (var o in dicEntry2.Where(d => d.Key.Equals(head.Key)).SelectMany(d => d.Value))
                    {
                        // The date columns are optional in pairs: {0} and {35} add FKFDATE's
                        // column and value only when it parses as a date, and {1} and {36} do the
                        // same for FUSEFULDATE, so the column and value lists stay aligned.
                        // FSRCENTRYID, the three quantities, FISBOX and FBARTYPE go in unquoted,
                        // and FBASEUNITQTY takes the row's FBASEQTY.
                        strSQL = string.Format(@"INSERT INTO T_SP_RETURNMTRLENTRY1(
         UID
        ,FINTERID
        ,FENTRYID
        ,FDETAILID
        ,FBODYID
        ,FTYPEID
        ,FSRCID
        ,FSRCFORMID
        ,FSRCBILLNO
        ,FSRCENTRYID
        ,FSRCDETAILID
        ,FPRODUCTID
        ,FPRODUCTNO
        ,FKEEPERTYPEID
        ,FKEEPERID
        ,FOWNERTYPEID
        ,FOWNERID
        ,FMATERIALID
        ,FLOT
        ,FAUXPROPID
        ,FSTOCKID
        ,FSTOCKLOCID
        ,FUNITID
        ,FBASEUNITID
        ,FSECUNITID
        ,FSUPPLYID
        ,FQTY
        ,FBASEUNITQTY
        ,FSECUNITQTY
        ,FISBOX
        ,FBOXBARCODE
        ,FBARCODE
        ,FBARTYPE
        ,FSTOCKSTATUSID
{0}{1}         )
VALUES(
      '{2}',
      '{3}',
      {4},
      '{5}',
      '{6}',
      2,
      '{7}',
      '{8}',
      '{9}',
      {10},
      '{11}',
      '{12}',
      '{13}',
      '{14}',
      '{15}',
      '{16}',
      '{17}',
      '{18}',
      '{19}',
      '{20}',
      '{21}',
      '{22}',
      '{23}',
      '{24}',
      '{25}',
      '{26}',
      {27},
      {28},
      {29},
      {30},
      '{31}',
      '{32}',
      {33},
      '{34}'
{35}{36}       );
"
                        , CheckDateTime.IsDate(TypeExtend.ToStringEx(o.FKFDATE)) ? "   ,FKFDATE" + Environment.NewLine : ""
                        , CheckDateTime.IsDate(TypeExtend.ToStringEx(o.FUSEFULDATE)) ? "   ,FUSEFULDATE" + Environment.NewLine : ""
                        , Guid.NewGuid().ToString()
                        , head.Key
                        , entryID++
                        , Guid.NewGuid().ToString()
                        , o.FBODYID
                        , o.FSRCID
                        , o.FSRCFORMID
                        , o.FSRCBILLNO
                        , o.FSRCENTRYID
                        , o.FSRCDETAILID
                        , o.FPRODUCTID
                        , o.FPRODUCTNO
                        , o.FKEEPERTYPEID
                        , o.FKEEPERID
                        , o.FOWNERTYPEID
                        , o.FOWNERID
                        , o.FMATERIALID?.Replace("'", "''")
                        , o.FLOT?.Replace("'", "''")
                        , o.FAUXPROPID
                        , o.FSTOCKID?.Replace("'", "''")
                        , o.FSTOCKLOCID?.Replace("'", "''")
                        , o.FUNITID
                        , o.FBASEUNITID
                        , o.FSECUNITID
                        , o.FSUPPLYID
                        , o.FQTY
                        , o.FBASEQTY
                        , o.FSECUNITQTY
                        , o.FISBOX
                        , o.FBOXBARCODE
                        , o.FBARCODE
                        , o.FBARTYPE
                        , o.FSTOCKSTATUSID
                        , CheckDateTime.IsDate(TypeExtend.ToStringEx(o.FKFDATE)) ? ", '" + o.FKFDATE + "'" + Environment.NewLine : ""
                        , CheckDateTime.IsDate(TypeExtend.ToStringEx(o.FUSEFULDATE)) ? ", '" + o.FUSEFULDATE + "'" + Environment.NewLine : ""
                        );

                        exeSqlList.Add(strSQL);

                        if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                        {
                            updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                            {
                                FSTOCKID = o.FSTOCKID,
                                FSTOCKLOCID = o.FSTOCKLOCID,
                                FISBOX = o.FISBOX == 1 ? true : false,
                                FSTOCKSTATUSID = o.FSTOCKSTATUSID
                            });
                        }

                        // Box rows also register their FBOXBARCODE, again keeping the first status
                        // seen.
                        if (o.FISBOX == 1)
                        {
                            //箱码更新为已扫描

                            if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                            {
                                updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus
                                {
                                    FSTOCKID = o.FSTOCKID,
                                    FSTOCKLOCID = o.FSTOCKLOCID,
                                    FISBOX = o.FISBOX == 1 ? true : false,
                                    FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                });
                            }

                        }

                    }

                    foreach (var o in dicEntry2.Where(d => d.Key.Equals(head.Key)))
                    {
                        // Every row of the head takes the first row's FID, supplier, department,
                        // customer, stock, location and stock status, and is flagged FISBOX 1. The
                        // entry INSERTs above were already formatted, so they keep the original
                        // values, while the checks and serialization below, and later reads
                        // through billData, see the aligned ones.
                        BarCodeMsg<BD_BARCODERS2> barCodeMsg = o.Value.First();

                        o.Value.ForEach(x =>
                        {
                            if (x.FSRCINFO == null)
                                x.FSRCINFO = new BD_BARCODERS2();

                            x.FISBOX = 1;
                            x.FID = barCodeMsg.FID;
                            x.FSUPPLYID = barCodeMsg.FSUPPLYID;
                            x.FDEPTID = barCodeMsg.FDEPTID;
                            x.FCUSTID = barCodeMsg.FCUSTID;
                            x.FSTOCKID = barCodeMsg.FSTOCKID;
                            x.FSTOCKLOCID = barCodeMsg.FSTOCKLOCID;
                            x.FSTOCKSTATUSID = barCodeMsg.FSTOCKSTATUSID;
                        });
                    }
                    #endregion


                    //更新收货单号


                    strSQL = string.Format(@"UPDATE T_USER SET FMTRLRETBILLNO=FMTRLRETBILLNO+1");

                    // Queued once per head, so saving two heads raises FMTRLRETBILLNO by two when
                    // step 6 runs.
                    exeSqlList.Add(strSQL);

                    #region 多人业务 将每张领料单生成的箱码号先插入另外一张表计算序号后 回填到表T_SP_RETURNMTRLENTRY1 字段 FBOXSEQ

                    #region 复核单同一批次的物料同一个部门的箱码的库存信息汇总和检验（多人操作同一批物料上架会出现问题）
                    //1.根据箱码的基础信息 和 转入仓库 部门 库位匹配（上架目标库位是手动选择的）
                    var grds = dicEntry2.Where(o => o.Key.Equals(head.Key)).SelectMany(o => o.Value).GroupBy(o => new { o.FDEPTID }).ToList();
                    // Current stock barcodes at the first request row's stock and location, with
                    // nonzero FSUPPLYID and excluding barcode XM. The lot filter applies only when
                    // that row's FLOT is non-blank.
                    var current = dbconn.Queryable<BD_BARCODERS2>().Where(it => it.FSUPPLYID != 0 && (it.FSTOCKID == billData.FirstOrDefault().FSTOCKID) && (it.FSTOCKLOCID == billData.FirstOrDefault().FSTOCKLOCID) && it.FBARCODE != "XM")
                        .WhereIF(!String.IsNullOrWhiteSpace(billData.FirstOrDefault().FLOT), it => it.FLOT == billData.FirstOrDefault().FLOT).ToList();
                    // One pass per department among this head's rows.
                    foreach (var sub in grds)
                    {
                        var x = current.Where(o => o.FDEPTID == sub.Key.FDEPTID).Distinct().ToList();
                        var y = sub.Where(o => o.FDEPTID == sub.Key.FDEPTID).ToList();
                        var sumbefore = x.Sum(o => o.FQTY);
                        var sumafter = y.Sum(o => o.FQTY);
                        // Rejects when stock plus scanned quantity would go negative: 5 on hand
                        // and a scanned -8 gives -3, which aborts the head.
                        if (sumbefore + sumafter < 0)
                        {
                            dbconn.RollbackTransaction();
                            excuteResult.Message = string.Format("{0}\r\n", "线程资源冲突，无法提交领料单,请重启程序后重新扫描!");
                            excuteResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.W20008;
                            excuteResult.Result = StatusString.SF;
                            excuteResult.MessageIcon = FineUI.MessageBoxIcon.Warning;
                            return excuteResult;
                        }

                        // Compares all request rows at the group's first stock, location and
                        // material with the group's own total. If rows of that material at that
                        // place are split across heads, for example by lot, the totals differ and
                        // the head is rejected.
                        if (billData.Where(t => t.FSTOCKID == y.FirstOrDefault().FSTOCKID && t.FSTOCKLOCID == y.FirstOrDefault().FSTOCKLOCID && t.FMATERIALID == y.FirstOrDefault().FMATERIALID).Sum(o => o.FQTY) != y.Sum(o => o.FQTY))
                        {
                            dbconn.RollbackTransaction();
                            excuteResult.Message = string.Format("{0}\r\n", "领料单生成多个箱码的数量总和不符,请重启程序后重新扫描!");
                            excuteResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.W20008;
                            excuteResult.Result = StatusString.SF;
                            excuteResult.MessageIcon = FineUI.MessageBoxIcon.Warning;
                            return excuteResult;
                        }
                    }
                    #endregion

                    //第二步 将单据明细的箱码信息和领单号、任务单号、序列化单号、随机数关联，更新到序列化表（该表是个临时表 用完一次性删除）
                    strSQL = string.Empty;

                    // Second pass: builds one script that seeds the serialized inventory for each
                    // unseen stock combination and then inserts or refreshes each scanned barcode.
                    foreach (var sub in grds)
                    {
                        var y = sub.Where(o => o.FDEPTID == sub.Key.FDEPTID).ToList();
                        foreach (var btx in y)
                        {

                            //原有箱码是否存在于临时表中 不存在读取库存计算后存入 避免后续读取刚存入的箱码信息
                            var res_temp = dbconn.Queryable<BD_SERIALIZED_BARCODERS>().Where(it => it.FSTOCKID == btx.FSTOCKID && it.FSTOCKLOCID == btx.FSTOCKLOCID && it.FLOT == btx.FLOT && it.FSUPPLYID == btx.FSUPPLYID && it.FDEPTID == btx.FDEPTID && it.FCUSTID == btx.FCUSTID && it.FSTOCKSTATUSID == btx.FSTOCKSTATUSID).Any();
                            // The ERP stock report is read and copied in only when no serialized
                            // row exists for this stock, location, lot, supplier, department,
                            // customer and status combination.
                            if (!res_temp)
                            {
                                //先插入符合原有业务的数据
                                List<ODK.BillDataType.FBaseModel.SReportViewReport> soureDatas;

                                string useOrgId = "100";
                                // Starting with 1=1 lets each filter below be appended as " and
                                // ...".
                                string where = " 1=1 ";

                                var materialOld = new MaterialOld();
                                // Confirms the material number joins to a product row; a miss
                                // aborts the head with a rollback.
                                var materialOlderResult = await dbconn.Queryable<MaterialOld, ProductOld>((a, b) => new object[] {
                              JoinType.Inner,a.FOLDNUMBER==b.FNUMBER})
                                    .Select((a, b) => new MaterialOld { FMATERIALID = a.FMATERIALID, FMATERIALNAME = a.FMATERIALNAME, FMATERIALMODEL = a.FMATERIALMODEL, FNUMBER = a.FNUMBER })
                                    .Where((a, b) => a.FNUMBER == btx.FMATERIALID)
                                    .ToOffsetListAsync();

                                if (materialOlderResult.Count > 0)
                                    materialOld = materialOlderResult.FirstOrDefault();
                                else
                                {
                                    dbconn.RollbackTransaction();
                                    excuteResult.Message = string.Format("{0}\r\n", "请维护物料编码信息!");
                                    excuteResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.W20008;
                                    excuteResult.Result = StatusString.SF;
                                    excuteResult.MessageIcon = FineUI.MessageBoxIcon.Warning;
                                    return excuteResult;
                                }

                                // Builds the report filter: blank fields are skipped except the
                                // lot, which becomes FLOT is null, and quotes are doubled. With
                                // stock S1, a blank lot and material M'1, the text is " 1=1  and
                                // FSTOCKID='S1' and FLOT is null and FNUMBER='M''1'". FMATERIALID
                                // filters FNUMBER, and FSTOCKSTATUSID filters FSTOCKSTATUSNUMBER.
                                try
                                {
                                    where = where + (!string.IsNullOrWhiteSpace(btx.FSTOCKID) ? " and FSTOCKID=" + ("'" + btx.FSTOCKID.Replace("'", "''") + "'") : "");
                                    where = where + (!string.IsNullOrWhiteSpace(btx.FSTOCKLOCID) ? " and FSTOCKLOCID=" + ("'" + btx.FSTOCKLOCID.Replace("'", "''") + "'") : "");
                                    where = where + (!string.IsNullOrWhiteSpace(btx.FLOT) ? " and FLOT=" + ("'" + btx.FLOT.Replace("'", "''") + "'") : "");
                                    where = where + (string.IsNullOrWhiteSpace(btx.FLOT) ? " and FLOT is null" : "");
                                    where = where + (!string.IsNullOrWhiteSpace(btx.FSUPPLYID) ? " and FSUPPLYID=" + ("'" + btx.FSUPPLYID.Replace("'", "''") + "'") : "");
                                    where = where + (!string.IsNullOrWhiteSpace(btx.FCUSTID) ? " and FCUSTID=" + ("'" + btx.FCUSTID.Replace("'", "''") + "'") : "");
                                    where = where + (!string.IsNullOrWhiteSpace(btx.FDEPTID) ? " and FDEPTID=" + ("'" + btx.FDEPTID.Replace("'", "''") + "'") : "");
                                    where = where + (!string.IsNullOrWhiteSpace(btx.FMATERIALID) ? " and FNUMBER=" + ("'" + btx.FMATERIALID.Replace("'", "''") + "'") : "");
                                    where = where + (!string.IsNullOrWhiteSpace(btx.FSTOCKSTATUSID) ? " and FSTOCKSTATUSNUMBER=" + ("'" + btx.FSTOCKSTATUSID.Replace("'", "''") + "'") : "");
                                    // Reads the stock report for the current organisation's
                                    // account with the fixed use-org id set above.
                                    soureDatas = await ODK.BLL.FBase.BillExtend.BillExtendHandle.GetSReportViewReportData(ApiSharedHelper.GetAcctID(ApiSharedHelper.currentOrgID), where, useOrgId);
                                    // One T_MD_SERIALIZED_BARCODERS INSERT per report row.
                                    // FBILLNOBEFORE takes the group's department, FENTRYNO is 0,
                                    // FENTRYSEQ takes the row's FENTRYID, and all rows share the
                                    // product fields of the first report row.
                                    soureDatas.ForEach(ss =>
                                    {
                                        strSQL = strSQL + Environment.NewLine + string.Format(@"INSERT INTO T_MD_SERIALIZED_BARCODERS(
                                     FID
                                    ,FBILLNOBEFORE
                                    ,FENTRYNO
                                    ,FMATERIALID
                                    ,FMATERIALNAME
                                    ,FMATERIALMODEL
                                    ,FSTOCKID
                                    ,FSTOCKNAME
                                    ,FSTOCKLOCID
                                    ,FSTOCKLOCNAME
                                    ,FLOT
                                    ,FSUPPLYNAME
                                    ,FSUPPLYID
                                    ,FCUSTNAME
                                    ,FCUSTID
                                    ,FDEPTID
                                    ,FDEPTNAME
                                    ,FGROUPID
                                    ,FGROUPNAME
                                    ,FQTY
                                    ,FKFDATE
                                    ,FUSEFULDATE
                                    ,FOWNERID
                                    ,FOWNERNAME
                                    ,FSTOCKSTATUSID
                                    ,FSTOCKSTATUSNAME
                                    ,FISNEW
                                    ,FPRODUCTID
                                    ,FPRODUCTNO
                                    ,FPRODUCTNAME
                                    ,FHEADERID
                                    ,FENTRYSEQ
                                    ,FERPQTY
                                    )
                                VALUES(
                                      NEWID()
                                    ,'{0}'
                                    ,{1}
                                    ,'{2}'
                                    ,'{3}'
                                    ,'{4}'
                                    ,'{5}'
                                    ,'{6}'
                                    ,'{7}'
                                    ,'{8}'
                                    ,'{9}'
                                    ,'{10}'
                                    ,{11}
                                    ,'{12}'
                                    ,'{13}'
                                    ,'{14}'
                                    ,'{15}'
                                    ,'{16}'
                                    ,'{17}'
                                    ,{18}
                                    ,'{19}'
                                    ,'{20}'
                                    ,{21}
                                    ,'{22}'
                                    ,'{23}'
                                    ,'{24}'
                                    ,'{25}'
                                    ,'{26}'
                                    ,'{27}'
                                    ,'{28}'
                                    ,'{29}'
                                    ,{30}
                                    ,{31}
                                       );"
                                                , sub.Key.FDEPTID
                                                , 0
                                                , ss.FMATERIALID
                                                , ss.FMATERIALNAME
                                                , ss.FMATERIALMODEL
                                                , ss.FSTOCKID
                                                , ss.FSTOCKNAME
                                                , ss.FSTOCKLOCID
                                                , ss.FSTOCKLOCNAME
                                                , ss.FLOT
                                                , ss.FSUPPLYNAME
                                                , ss.FSUPPLYID
                                                , ss.FCUSTNAME
                                                , ss.FCUSTID
                                                , ss.FDEPTID
                                                , ss.FDEPTNAME
                                                , ss.FGROUPID
                                                , ss.FGROUPNAME
                                                , ss.FQTY
                                                , ss.FKFDATE
                                                , ss.FUSEFULDATE
                                                , ss.FOWNERID
                                                , ss.FOWNERNAME
                                                , ss.FSTOCKSTATUSID
                                                , ss.FSTOCKSTATUSNAME
                                                , ss.FISNEW

                                                , soureDatas.Select(s => s.FPRODUCTID).FirstOrDefault()
                                                , soureDatas.Select(s => s.FPRODUCTNO).FirstOrDefault()
                                                , soureDatas.Select(s => s.FPRODUCTNAME).FirstOrDefault()

                                                , ss.FHEADERID
                                                , ss.FENTRYID
                                                , ss.FERPQTY
                                        );

                                    });

                                }
                                catch (Exception ex)
                                {
                                    // Errors from the report read or the formatting end Save with
                                    // W20001 and the exception text; nothing in exeSqlList runs.
                                    excuteResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.W20001;
                                    excuteResult.Message = ex.Message;
                                    return excuteResult;
                                }

                            }


                            //新扫描的箱码插入临时表 已经存在的箱码更新其数量等信息
                            var effectiveBarcodeList = dbconn.Queryable<Fendevo.NetCore.O3App.Repositories.WMS.BD_SERIALIZED_BARCODERS>().Where(t => t.FBARCODE == btx.FBARCODE).Any();
                            // New barcodes are inserted with FHEADERID SCAN and zero numbers;
                            // known ones have FBILLNOBEFORE and FENTRYNO reset to 0 on their SCAN
                            // row.
                            if (effectiveBarcodeList == false)
                            {
                                strSQL = strSQL + Environment.NewLine + string.Format(@"INSERT INTO BD_SERIALIZED_BARCODERS(
                                     FBILLNOBEFORE
                                    ,FENTRYNO
                                    ,FBARCODE
                                    ,FHEADERID
                                    ,FENTRYSEQ
                                    )
                                VALUES(
                                      {0}
                                    ,{1}
                                    ,'{2}'
                                    ,'{3}'
                                    ,{4}
                                       );"
                                                , 0
                                                , 0
                                                , btx.FBARCODE
                                                , "SCAN"
                                                , 0);
                            }
                            else
                            {
                                strSQL = strSQL + Environment.NewLine + string.Format(@"UPDATE BD_SERIALIZED_BARCODERS SET FBILLNOBEFORE={0},FENTRYNO={1}
                                WHERE FBARCODE='{2}' AND  FHEADERID='{3}' AND   FENTRYSEQ={4}
                            ", 0, 0, btx.FBARCODE, "SCAN", 0
                                                );
                            }


                        }
                    }

                    // The whole script is one list entry, so it is passed to step 6 as a single
                    // batch of statements.
                    exeSqlList.Add(strSQL);

                    //第三步 创建变量 将单据明细的箱码通过单据头 ID和 和业务流水好进行关联 然后关联到序列化表中的箱码数据 获取获取序列化后箱码的顺序号 然后回填到单据头


                    strSQL = string.Empty;

                    // Third pass: gives each scanned row a box sequence from its position in the
                    // serialized barcode order and queues FBOXSEQ updates on the entry rows.
                    foreach (var sub in grds)
                    {
                        int starto_sub = 0, endo_sub = 0;
                        // y holds the current stock rows of this department, and z holds this
                        // head's scanned rows for it.
                        var y = current.Where(o => o.FDEPTID == sub.Key.FDEPTID).Distinct().ToList();
                        var z = sub.Where(o => o.FDEPTID == sub.Key.FDEPTID).ToList();

                        //需要创建计数器  复杂查询排序不能保证一定唯一
                        var ta = dbconn.Queryable<Fendevo.NetCore.O3App.Repositories.WMS.BD_SERIALIZED_BARCODERS>()
                            .Where(it => it.FSTOCKID == z.FirstOrDefault().FSTOCKID && it.FSTOCKLOCID == z.FirstOrDefault().FSTOCKLOCID && it.FLOT == z.FirstOrDefault().FLOT
                            && it.FSUPPLYID == z.FirstOrDefault().FSUPPLYID && it.FDEPTID == z.FirstOrDefault().FDEPTID
                            && it.FCUSTID == z.FirstOrDefault().FCUSTID && it.FSTOCKSTATUSID == z.FirstOrDefault().FSTOCKSTATUSID)
                            .OrderBy(it => new { it.datatime, it.FBARCODE })

                            .Select(it => new BaseModel
                            {
                                FID = it.FBARCODE,
                                IntValue = SqlFunc.RowCount()
                            }).MergeTable().ToList();


                        // The start position is the index of the first stock barcode in the
                        // ordered list, else 0, since endo_sub is still 0. With no stock row for
                        // the department and a non-empty list, y.FirstOrDefault() is null and this
                        // throws, which the outer catch turns into a rollback.
                        starto_sub = ta.Any(it => it.FID == y.FirstOrDefault().FBARCODE) ? ta.FindIndex(it => it.FID == y.FirstOrDefault().FBARCODE) : endo_sub;

                        // The end position is the start plus the stock quantity of the first
                        // scanned row's material.
                        endo_sub = Convert.ToInt32(y.Where(t => t.FMATERIALID == z.FirstOrDefault().FMATERIALID).Sum(s => s.FQTY)) + starto_sub;


                        // If the first scanned barcode is already serialized, its index becomes
                        // the start instead.
                        starto_sub = ta.Any(it => it.FID == z.FirstOrDefault().FBARCODE) ? ta.FindIndex(it => it.FID == z.FirstOrDefault().FBARCODE) : starto_sub;
                        foreach (var btx in z)
                        {
                            // The script queued at 999 runs only in step 6, so this query sees the
                            // same rows as the one before the loop.
                            ta = dbconn.Queryable<Fendevo.NetCore.O3App.Repositories.WMS.BD_SERIALIZED_BARCODERS>()
                            .Where(it => it.FSTOCKID == z.FirstOrDefault().FSTOCKID && it.FSTOCKLOCID == z.FirstOrDefault().FSTOCKLOCID && it.FLOT == z.FirstOrDefault().FLOT
                            && it.FSUPPLYID == z.FirstOrDefault().FSUPPLYID && it.FDEPTID == z.FirstOrDefault().FDEPTID
                            && it.FCUSTID == z.FirstOrDefault().FCUSTID && it.FSTOCKSTATUSID == z.FirstOrDefault().FSTOCKSTATUSID)
                            .OrderBy(it => new { it.datatime, it.FBARCODE })

                            .Select(it => new BaseModel
                            {
                                FID = it.FBARCODE,
                                IntValue = SqlFunc.RowCount()
                            }).MergeTable()
                            .ToList();

                            // XM rows get FBOXSEQ 0. Entry rows are matched by source bill,
                            // FINTERID equal to the row's FHEADERID, FENTRYID equal to FENTRYSEQ,
                            // a null FSRCDETAILID compared as the text NULL, and FBODYID.
                            // Convert.ToUInt16 throws OverflowException for a negative FENTRYSEQ
                            // or one above 65535.
                            if (btx.FBARCODE == "XM")
                            {
                                strSQL = strSQL + Environment.NewLine + string.Format(@"UPDATE T_SP_RETURNMTRLENTRY1 SET FBOXSEQ={0}
                                WHERE   FSRCBILLNO='{1}' AND  FINTERID='{2}' AND  FENTRYID={3} AND ISNULL(FSRCDETAILID,'NULL')='{4}' AND FBODYID='{5}'", 0, btx.FSRCBILLNO, btx.FHEADERID, Convert.ToUInt16(btx.FENTRYSEQ), btx.FSRCDETAILID.ToStringEx(), btx.FBODYID);
                            }
                            else
                            {
                                // One-based position when the barcode is serialized, otherwise the
                                // previous value carries on. With the order B1, B2, B3, a row for
                                // B2 gets 2, and a following row for an unknown B9 also gets 2.
                                var tb = ta.Any(it => it.FID == btx.FBARCODE) ? ta.FindIndex(it => it.FID == btx.FBARCODE) + 1 : starto_sub;

                                starto_sub = tb;
                                strSQL = strSQL + Environment.NewLine + string.Format(@"UPDATE T_SP_RETURNMTRLENTRY1 SET FBOXSEQ={0}
                                WHERE   FSRCBILLNO='{1}' AND  FINTERID='{2}' AND  FENTRYID={3} AND ISNULL(FSRCDETAILID,'NULL')='{4}' AND FBODYID='{5}'", tb, btx.FSRCBILLNO, btx.FHEADERID, Convert.ToUInt16(btx.FENTRYSEQ), btx.FSRCDETAILID.ToStringEx(), btx.FBODYID);
                            }
                        }
                    }

                    // Queued after this head's entry INSERTs, which the FBOXSEQ updates target.
                    exeSqlList.Add(strSQL);

                    #endregion
                    // Commits only the direct writes from 410 and 416 and the SaveChao calls;
                    // everything queued for this head is still pending.
                    dbconn.CommitTransaction();
                }
                catch (Exception ex)
                {
                    // Rolls back this head's direct writes; heads already committed stay, and no
                    // queued SQL runs.
                    dbconn.RollbackTransaction();
                    excuteResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.W20001;
                    excuteResult.Message = ex.Message;
                    return excuteResult;
                }
            }
            #endregion
            #region step 5
            //新生成的领用单需要提醒现场人员去做K3的审核  

            var needNowSyn = new System.Collections.Generic.List<string>();

            // Adds one sync-task statement per head after all heads have passed; heads flagged
            // FISNOWSYNERP are also listed in needNowSyn.
            foreach (var p in dicEntry)
            {
                exeSqlList.Add(CheckBill.GetSynTask(BillNameList.billNameList[(int)Fendevo.NetCore.O3App.Repositories.WMS.BillName.生产投料申请单], p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                if (p.Value.FISNOWSYNERP)
                {
                    needNowSyn.Add(p.Key);
                }

            }


            var dicSql = new Dictionary<string, List<string>>();
            // Called with an empty dictionary. A positive result aborts with that number as the
            // code, after the heads' direct writes have committed and before any queued SQL runs.
            var businessToo = this.repository.AddBusinessToo(dicSql);
            if (businessToo > 0)
            {
                excuteResult.Code = businessToo;
                excuteResult.Message = ErrorCode.S20000;
                return excuteResult;
            }
            #endregion
            #region step 6

            // Runs every queued statement in one call. Per head they were added as the header
            // INSERT, entry INSERTs, counter UPDATE, serialization script and FBOXSEQ script,
            // followed by the sync tasks.
            var excuteResult2 = this.repository.ExecuteSqlTransaction(exeSqlList, RepositoryExecuteType.Save);

            // A zero result is reported as a W20001 warning; any other count is success.
            if (excuteResult2 == 0)
            {
                excuteResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.W20001;
                excuteResult.MessageIcon = FineUI.MessageBoxIcon.Warning;
                excuteResult.Message = ErrorCode.W20001;
            }
            else
            {
                excuteResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.S00000;
                excuteResult.MessageIcon = FineUI.MessageBoxIcon.Information;
                excuteResult.Message = ErrorCode.S20000;
            }

            #endregion
            return excuteResult;
        }

        //单据池的K3服务器 不要求清除
        public override async Task<ResponseResult<string>> Delete(BizPar bizPar)
        {
            var response = new ResponseResult<string>();

            // Stays true when wherestr is null or blank. Only a non-blank wherestr without
            // FREMAINRETURNMTRLQTY makes the call non-principal, which skips the entry lookup.
            bool isPrincipal = true;

            // 是否主单
            if (!string.IsNullOrWhiteSpace(bizPar.wherestr))
            {
                if (!bizPar.wherestr.Contains("FREMAINRETURNMTRLQTY"))
                {
                    isPrincipal = false;
                }
            }

            var curentDb = Core.DataBaseFactory.GetDataBase();

            string headId = bizPar.ids;
            string entryId = null;

            // The lookup runs only when wherestr contains 1=1; otherwise headId stays the raw ids
            // and entryId stays null in the DELETEs.
            if (bizPar.wherestr != null && bizPar.wherestr.Contains("1=1"))
            {
                var tableNoEntry = new BaseModel();
                BaseModel tableWithEntry = null;

                // ids is matched with string Contains, so any FID that is a substring of ids
                // qualifies, for example FID A1 for ids "A1,A2". Only the first match is used.
                tableNoEntry = await curentDb.Queryable<Fendevo.NetCore.O3App.Repositories.WMS.CheckBill>()
                       .Where(it => bizPar.ids.Contains(it.FID))
                        .Select(it => new BaseModel
                        {
                            FDataNO = it.FBILLNO,
                            FStatus = it.FDOCUMENTSTATUS,
                            FOperationtor = it.FERPSTATE.ToString()
                        }).FirstAsync();

                if (isPrincipal)
                {
                    tableWithEntry = await curentDb.Queryable<Fendevo.NetCore.O3App.Repositories.WMS.CheckBillEntry>()
                    .Where(it => bizPar.ids.Contains(it.FID))
                     .Select(it => new BaseModel
                     {
                         FDataNO = it.FBILLNO,
                         FStatus = it.FDOCUMENTSTATUS
                     }).FirstAsync();
                }

                // The entry result wins when present; both missing means the bill is already gone.
                var currTableData = tableWithEntry == null ? tableNoEntry : tableWithEntry;

                if (currTableData == null)
                {
                    //单据不存在数据已删除
                    response.Code = (int)Shared.ErrorCode.W20005;
                    response.Message = ErrorCode.W20005;
                    return response;
                }


                if (tableWithEntry != null)
                {
                    // Only a staged bill may be deleted: the status must equal the staging enum
                    // value written as one character. Convert.ToChar throws FormatException if
                    // that value has more than one digit.
                    if (tableWithEntry.FStatus == Convert.ToChar(((int)Status.暂存).ToString()).ToString())
                    {
                        //暂存的时候同时需要 处理分拣|扫描表

                        headId = tableNoEntry.FDataNO;
                        // The DELETEs then use the header's bill number for T_SP_RETURNMTRL and
                        // SynchroTask, and the entry's number for T_SP_RETURNMTRLENTRY1 and
                        // BD_BARCODERS2.
                        entryId = tableWithEntry.FDataNO;

                    }
                    else
                    {
                        //业务已经下游生效 不允许删除
                        response.Code = (int)Shared.ErrorCode.W20007;
                        response.Message = ErrorCode.W20007;
                        return response;
                    }
                }
                else
                {
                    // With no entry row both are null, and string.Format renders null as empty, so
                    // every DELETE compares FBILLNO with an empty string.
                    headId = null;
                    entryId = null;
                }
            }

            // The four DELETEs run together in one ExecuteSqlTransaction call; quotes in the
            // numbers are doubled.
            var exeSqlList = new List<string>()
                {
                    string.Format(@"DELETE FROM T_SP_RETURNMTRL WHERE FBILLNO='{0}'  ", headId?.Replace("'", "''")),
                    string.Format(@"DELETE FROM T_SP_RETURNMTRLENTRY1 WHERE FBILLNO='{0}' ", entryId?.Replace("'", "''")),
                    string.Format(@"DELETE FROM SynchroTask WHERE FBILLNO='{0}' ", headId?.Replace("'", "''")),
                    string.Format(@"DELETE FROM BD_BARCODERS2 WHERE FBILLNO='{0}' ", entryId?.Replace("'", "''")),

                };

            // Any nonzero result counts as success.
            var result = repository.ExecuteSqlTransaction(exeSqlList, RepositoryExecuteType.Delete);
            if (result != 0)
            {
                return new ResponseResult<string>(FineUI.MessageBoxIcon.Success, ErrorCode.S00000, "删除成功!");
            }
            else
            {
                return new ResponseResult<string>(FineUI.MessageBoxIcon.Error, ErrorCode.W20001, ErrorCode.W20001);
            }
        }

        // one lock for every instance: the counter is read and raised under it
        private static readonly object _billNoLock = new object();

        /// <summary>
        /// Issues the next number as repname, the account code, yyyyMMdd, then the counter plus one
        /// padded to at least three digits. With repname R, account code 33 and a stored counter of
        /// 7, the result is R, 33, the date and 008.
        /// </summary>
        public async Task<ResponseResult<string>> GetBillNo(BizPar bizPar)
        {
            var responseResult = new ResponseResult<string>(FineUI.MessageBoxIcon.Success, ErrorCode.S00000, ErrorCode.Success);

            // The body contains no await, so it runs on one thread and the Monitor.Exit in finally
            // is called on the thread that entered. An await added inside would break that.
            System.Threading.Monitor.Enter(_billNoLock);
            try
            {
                // Reads the T_USER row that holds the set id and the counter.
                var userEntity = repository.SgDbConnection.SingleOrDefault<KUser>($"Select * from T_USER");//获取用户对象

                var kcenter = "22";//如果没有配置 那么则为默认的配置

                // Fsetid selects by position: 1 gives 22, 2 gives 33, and so on up to 4; any other
                // value throws IndexOutOfRangeException.
                string[] cenp = new string[] { "22", "33", "44", "55" };

                if (userEntity != null)
                {
                    //这里表示为登陆账号中所选择的账套

                    kcenter = cenp[userEntity.Fsetid - 1];
                }

                // A blank counter is set to 0 both in the table and in the local copy before
                // incrementing.
                if (string.IsNullOrEmpty(userEntity.FMTRLRETBILLNO) || string.IsNullOrWhiteSpace(userEntity.FMTRLRETBILLNO))
                {

                    var execute = repository.ExecuteSqlTransaction(new List<string>() { $"UPDATE T_USER SET FMTRLRETBILLNO=0" }, RepositoryExecuteType.Save);
                    userEntity.FMTRLRETBILLNO = "0";
                }

                // Raises the stored counter. The local copy keeps the old value, so adding one to
                // it below gives the value now stored.
                var execute2 = repository.ExecuteSqlTransaction(new List<string>() { $"UPDATE T_USER SET FMTRLRETBILLNO=FMTRLRETBILLNO+1" }, RepositoryExecuteType.Save);

                //新的编码格式

                string prefixNumber = System.DateTime.Now.ToString("yyyyMMdd");
                //自增长流水号=当前值+占位符
                var no = string.Format(bizPar.repname + kcenter + prefixNumber + "{0:000}", Convert.ToInt32(userEntity.FMTRLRETBILLNO) + 1);

                responseResult.Code = (int)Fendevo.NetCore.O3App.Shared.ErrorCode.S00000;
                responseResult.MessageIcon = FineUI.MessageBoxIcon.Information;
                responseResult.Result = no;
                return responseResult;
            }
            finally
            {
                // Releases the lock on every exit, including after an exception from the reads or
                // updates.
                System.Threading.Monitor.Exit(_billNoLock);
            }

        }

    }
}
