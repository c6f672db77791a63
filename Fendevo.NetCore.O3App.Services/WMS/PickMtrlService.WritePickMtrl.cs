/*
 * Writes scanned picking barcodes back to the database for the partial PickMtrlService.
 * WritePickMtrl keeps the scans whose source info has a positive FMOID, copies the source
 * out-quantities onto them and passes them to the repository's PickMtrl, then sets FISBOX to 1 on
 * every scan. AddPickMtrl builds SQL text instead of running each step as it goes. It collects a
 * statement per source-order group, sync tasks and entry rows for the bill heads returned by
 * CheckCloseTask, and barcode status updates, then runs the whole list in one ExecSqlTran call.
 * GetSelBills supplies the fixed source-form table that AddPickMtrl looks up by FSRCFORMID, and
 * EscapeSql prepares the text values of the entry rows.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Services.BD;
using Fendevo.NetCore.O3App.Services.ProcessLog;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Exceptions;
using Fendevo.NetCore.O3App.Shared.Extensions;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 生产领料单 UOW:IPickMtrlService Transient:始终获取新实例
    /// </summary> 
    [MapTo(typeof(IPickMtrlService), ServiceLifetime.Transient)]
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        /// <summary>
        /// Both public write methods store their userName and clientName arguments here on entry.
        /// The values stay on the instance until the next call replaces them.
        /// </summary>
        private string _userName;
        private string _clientName;

        /// <summary>
        /// 领料单回写
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="barCodeList"></param>
        /// <param name="dbCon"></param>
        /// <returns></returns>
        public ResultMsg WritePickMtrl(bool autoSO, UserInfo userInfo, DbConnection dbCon, Domain.UnitOfWork.WMS.IRepositories.IPickMtrlRepository Repository, List<BarCodeMsg<BD_BARCODERS2>> barCodeList, string clientName, string userName)
        {
            _userName = userName;
            _clientName = clientName;
            // The method goes on only when this check succeeds and reports IsDirectWrite as true.
            // In every other case the check's own result is returned and no scan is changed.
            var ret = IsRequestEasSyn(userInfo, TransTypeEnum.StockPickApply, out var IsDirectWrite);
            if (ret.IsSucess == false || !IsDirectWrite)
            {
                return ret;
            }
            List<BarCodeMsg<BD_BARCODERS2>> filterBarCodeList = new List<BarCodeMsg<BD_BARCODERS2>>();
            BillHelper helper = new BillHelper();
            foreach (var item in barCodeList)
            {
                // A scan without source info gets an empty BD_BARCODERS2, which GetFSrcBillID is
                // asked to fill from dbCon. Its returned ResultMsg is not consulted; the FMOID
                // test below alone decides whether the scan is kept.
                if (item.FSRCINFO == null)
                {
                    item.FSRCINFO = new BD_BARCODERS2();
                    ResultMsg result = helper.GetFSrcBillID(item, dbCon);
                }

                // Only scans whose source info has a positive FMOID are sent on, and their
                // quantities are first replaced from that info. With Foutqty 12 and Fbaseoutqty
                // 24, the scan gets FQTY 12, FSECUNITQTY 12 and FBASEQTY 24. These are the
                // caller's own objects, so the caller sees the change.
                if (item.FSRCINFO.FMOID > 0)
                {
                   item.FQTY = item.FSRCINFO.Foutqty;
                    item.FBASEQTY = item.FSRCINFO.Fbaseoutqty;
                    item.FSECUNITQTY = item.FSRCINFO.Foutqty;
                    filterBarCodeList.Add(item);
                }
            }
            // With no kept scans the repository is not called, and the successful check result is
            // returned.
            if (filterBarCodeList.Count == 0)
            {
                return ret;
            }
            // Only the filtered scans reach PickMtrl. A failure is returned before the loop below
            // changes any scan.
            ret = Repository.PickMtrl(autoSO, userInfo, dbCon, filterBarCodeList, clientName, userName, out List<string> deleteFID);
            if (ret.IsSucess == false)
            {
                return ret;
            }
            foreach (var item in barCodeList)
            {
                // After a successful write, every scan in the caller's list, kept or not, gets
                // FISBOX = 1.
                item.FISBOX = 1;
                item.FID = item.FID;
                item.FSUPPLYID = item.FSUPPLYID;
                item.FDEPTID = item.FDEPTID;
                item.FCUSTID = item.FCUSTID;
                item.FSTOCKID = item.FSTOCKID;
                item.FSTOCKLOCID = item.FSTOCKLOCID;
                item.FSRCFORMID = item.FSRCFORMID;
                item.FSRCBILLNO = item.FSRCBILLNO;
                item.FSRCENTRYID = item.FSRCENTRYID;
                item.FSRCID = item.FSRCID;
                item.FSRCDETAILID = item.FSRCDETAILID;
            }
            return ret;
        }

        /// <summary>
        /// 添加生产领料中已下推的数据
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="barCodeList"></param>
        /// <param name="dbCon"></param>
        /// <returns></returns>
        public ResultMsg AddPickMtrl(UserInfo userInfo, DbConnection dbCon, Domain.UnitOfWork.WMS.IRepositories.IPickMtrlRepository Repository, List<BarCodeMsg<BD_BARCODERS2>> barCodeList, string clientName, string userName, SaveSet saveSet)
        {
            _userName = userName;
            _clientName = clientName;
            // sqlStr is reused by both branches and handed by ref to HaveSourceBill, which leaves
            // the statement for its group in it. exeSqlStrList collects every statement so they
            // all run together at the end.
            var sqlStr = "";
            var ret = new ResultMsg();
            var exeSqlStrList = new List<string>();
            // A scan counts as having no source when FSRCFORMID is null, empty or the literal text
            // null. The haveSourceList test below is its exact complement, so each scan falls into
            // exactly one list.
            var noSourceList = barCodeList.FindAll(o => o.FSRCFORMID.IsNullOrEmpty() || o.FSRCFORMID == "null");
            if (noSourceList.Count != 0)
            {
                // One insert statement is built per distinct form ID, bill number and department.
                var noSourceGroups = noSourceList.GroupBy(r => new { r.FSRCFORMID, r.FSRCBILLNO, r.FDEPTID }).ToList();
                foreach (var noSourceGroup in noSourceGroups)
                {
                    // GetSelBills is matched on FSRCFORMID with case-sensitive equality. A group
                    // whose form is not in that table adds no statement.
                    var selSrcBill = GetSelBills().Find(o => o.FSRCFORMID == noSourceGroup.Key.FSRCFORMID);
                    if (selSrcBill != null)
                    {
                        // GetData supplies the source-form metadata whose table names, field lists
                        // and field-form names make up the statement.
                        var srcBill = GetData(selSrcBill.FSRCFORMID);
                        var strFiled = srcBill.FPICKMTRLENTRY_TMP.PrimaryKey;
                        var strFSrcBillID = srcBill.FSRCBILLTYPEID.PrimaryKey;
                        var strFSrcBillNo = srcBill.FSRCBILLNO.PrimaryKey;
                        // Successive Replace calls fill the placeholders. {0} becomes the temp
                        // table's physical name and {1} the column list, where fields without
                        // FSrcFormField become DEFAULT and the others [table.field]. {2} and {3}
                        // become the group's form ID and bill number as constants, and the temp
                        // table's PrimaryKey text follows them in the SELECT. The WHERE clause is
                        // left open after AND ( for the conditions added below.
                        sqlStr = ("INSERT INTO {0} {1}SELECT DISTINCT '{2}' AS FSRCFORMID,'{3}' AS FSRCBILLNO," + strFiled + " FROM {0} WHERE 1=1 AND (")
                                       .Replace("{0}", srcBill.FPICKMTRLENTRY_TMP.PhysicsName)
                                       .Replace("{1}", srcBill.FPICKMTRLENTRY_TMP.Fields.Join(o => (o.FSrcFormField is null) ? $"DEFAULT" : $"[{o.FTableName}.{o.FFieldName}]"))
                                       .Replace("{2}", noSourceGroup.Key.FSRCFORMID)
                                       .Replace("{3}", noSourceGroup.Key.FSRCBILLNO);
                        // One parenthesised clause is added per scan in the group, joined with OR,
                        // so two scans give (...) OR (...). The department test is included only
                        // when that scan's FDEPTID is not blank. Form ID and bill number are
                        // compared as N'' Unicode literals.
                        sqlStr += string.Join(" OR ", noSourceList.FindAll(o => o.FSRCFORMID == noSourceGroup.Key.FSRCFORMID && o.FSRCBILLNO == noSourceGroup.Key.FSRCBILLNO && o.FDEPTID == noSourceGroup.Key.FDEPTID)
                                   .Select(o => "(" + (string.IsNullOrWhiteSpace(o.FDEPTID) ? "" : "[" + srcBill.FDEPTID.Main.FIELDFORMNAME + "]='" + o.FDEPTID + "' AND ") +
                                   " [" + srcBill.FSRCBILLTYPEID.Main.FIELDFORMNAME + "]=N'" + o.FSRCFORMID + "'" +
                                   " AND [" + srcBill.FSRCBILLNO.Main.FIELDFORMNAME + "]=N'" + o.FSRCBILLNO + "'" + ")"));
                        // Closes the bracket opened after AND in the template.
                        sqlStr += ")";
                        exeSqlStrList.Add(sqlStr);
                    }
                }
            }
            var haveSourceList = barCodeList.FindAll(o => !o.FSRCFORMID.IsNullOrEmpty() && o.FSRCFORMID != "null");
            if (haveSourceList.Count != 0)//需要下推
            {
                // Scans with a source are grouped by form, bill number, source entry ID and
                // department, so each source line gets its own statement from HaveSourceBill.
                var haveSourceGroups = haveSourceList.GroupBy(r => new { r.FSRCFORMID, r.FSRCBILLNO, r.FSRCENTRYID, r.FDEPTID }).ToList();
                foreach (var haveSourceGroup in haveSourceGroups)
                {
                    var selSrcBill = GetSelBills().Find(s => s.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID);
                    if (selSrcBill != null)
                    {
                        var srcBill = GetData(selSrcBill.FSRCFORMID);
                        var haveSourceBills = haveSourceList.FindAll(b => b.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID && b.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO && b.FSRCENTRYID == haveSourceGroup.Key.FSRCENTRYID && b.FDEPTID == haveSourceGroup.Key.FDEPTID);
                        // Within a group, scans are summarised per item number, lot, auxiliary
                        // property and FKFDATE, and each summary becomes one SOURCEBILLINFO.
                        var entryGroups = haveSourceBills
                            .GroupBy(r => new { r.FITEMNUMBER, r.FLOT, r.FAUXPROPID, r.FKFDATE }).ToList();
                        var sourceBillInfos = new List<SOURCEBILLINFO>();
                        foreach (var entryGroup in entryGroups)
                        {
                            var sourceBillInfo = new SOURCEBILLINFO();
                            sourceBillInfo.FITEMNUMBER = entryGroup.Key.FITEMNUMBER;
                            sourceBillInfo.FLOT = entryGroup.Key.FLOT;
                            sourceBillInfo.FAUXPROPID = entryGroup.Key.FAUXPROPID;
                            sourceBillInfo.FKFDATE = entryGroup.Key.FKFDATE;

                            // The matching scans are looked up again with the item number compared
                            // case-insensitively. A null FITEMNUMBER on any scan in the group
                            // therefore throws here.
                            var entryGroup2 = haveSourceBills.FindAll(e => e.FSRCFORMID == haveSourceGroup.Key.FSRCFORMID && e.FSRCBILLNO == haveSourceGroup.Key.FSRCBILLNO && e.FITEMNUMBER.Equals(entryGroup.Key.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)
                                 && e.FLOT == entryGroup.Key.FLOT && e.FAUXPROPID == entryGroup.Key.FAUXPROPID && e.FKFDATE == entryGroup.Key.FKFDATE);
                            if (entryGroup2.Count != 0)
                            {
                                // FQTY sums the scans' FQTY and FQTY2 sums their FBASEQTY, so
                                // scans of 2 and 3 give FQTY 5.
                                sourceBillInfo.FQTY = entryGroup2.Sum(e => e.FQTY);
                                sourceBillInfo.FQTY2 = entryGroup2.Sum(e => e.FBASEQTY);
                            }
                            sourceBillInfos.Add(sourceBillInfo);
                        }
                        // HaveSourceBill writes its statement into sqlStr by ref. A failure
                        // returns at once, and since nothing runs before the final ExecSqlTran,
                        // none of the statements collected so far has reached the database.
                        ret = HaveSourceBill(sourceBillInfos, srcBill, haveSourceGroup.Key.FSRCFORMID, haveSourceGroup.Key.FSRCENTRYID, haveSourceGroup.Key.FSRCBILLNO, ref sqlStr, haveSourceBills, userInfo.FStockOrgID);
                        if (ret.IsSucess == false)
                        {
                            return ret;
                        }
                        exeSqlStrList.Add(sqlStr);
                    }
                }
            }

            // Nothing past this point runs when no statement was built. ret is then the fresh
            // ResultMsg created at the top.
            if (exeSqlStrList.Count != 0)
            {
                // CheckCloseTask must succeed before anything executes. Its ExKeyValues and ExObj
                // carry the bill heads used below.
                ret = Repository.CheckCloseTask(userInfo, dbCon, "2");
                if (ret.IsSucess == false)
                {
                    return ret;
                }
                var billType = ((int)BillTypeEnum.BillType.PickMtrlApply).ToString();
                var backBillNos = ret.ExKeyValues;
                var needNowSyn = new List<string>();

                // ExObj is read as a dictionary of HEAD keyed by the value that scans carry in
                // FID. Any other type yields null.
                var backbillInfos = ret.ExObj as Dictionary<string, HEAD>;
                // When there are heads and ExKeyValues is not empty, heads without FISSYNTOERP are
                // dropped. Otherwise every returned head is kept and no sync task is queued.
                if (backbillInfos != null && backbillInfos.Count > 0 && backBillNos.Count > 0)
                {
                    //补全金蝶表头单据是否需要同步到金蝶
                    backbillInfos = backbillInfos.Where(p => p.Value.FISSYNTOERP == true).ToDictionary(o => o.Key, o => o.Value);
                    backBillNos = backbillInfos.Select(o => o.Value.FBILLNO).ToList();
                    //平台系统单据同步至金蝶单据同步
                    backbillInfos.ToList().ForEach(p =>
                    {
                        // Each kept head queues one sync-task statement ahead of the entry rows.
                        // Heads flagged FISNOWSYNERP are also listed in needNowSyn, which the
                        // caller receives through ExObj on success.
                        exeSqlStrList.Add(CheckBill.GetSynTask(billType, p.Value.FBILLNO, p.Key, p.Value.FISNOWSYNERP));
                        if (p.Value.FISNOWSYNERP)
                        {
                            needNowSyn.Add(p.Key);
                        }
                    });
                }

                // updateBarcodeList maps each barcode to the stock, location, box flag, stock
                // status and barcode type to write back.
                var updateBarcodeList = new Dictionary<string, TBarStatus>();
                // Scans are bucketed by FID so that each head's rows can be found by its key.
                var detailEntries = barCodeList.GroupBy(o => o.FID).ToDictionary(o => o.Key, o => o.ToList());
                // This loop needs backbillInfos to be non-null. If CheckCloseTask's ExObj is not
                // that dictionary type, foreach throws here, outside the try below.
                foreach (var head in backbillInfos)
                {
                    // A head with no scans under its key gets the default pair, whose Value is
                    // null, and is skipped.
                    var FDetailEntry = detailEntries.FirstOrDefault(p => p.Key.Equals(head.Key)).Value;
                    if (FDetailEntry == null)
                    {
                        continue;
                    }
                    // Row numbers restart at 1 for each head and rise by one per scan, so three
                    // scans get FENTRYID 1, 2 and 3.
                    var entryID2 = 1;
                    FDetailEntry.ForEach(v =>
                    {
                        sqlStr = @"INSERT INTO T_PRD_PICKMTRLENTRY1
                               (UID,FBODYID,FINTERID,FENTRYID,FDETAILID,FTYPEID,FSRCFORMID,FSRCID,FSRCBILLNO,FSRCENTRYID,FSRCDETAILID,
                                FMOID,FMOBILLNO,FMOENTRYSEQ,FMOENTRYID,FPPBOMID,FPPBOMBILLNO,FPPBOMENTRYSEQ,FPPBOMENTRYID,
                                FMATERIALID,FLOT,FAUXPROPID,FSTOCKID,FSTOCKLOCID,FUNITID,FBASEUNITID,FQTY,FBASEUNITQTY,FISBOX,
                                FBARCODE,FSUPPLYID,FSECUNITID,FSECUNITQTY,FKEEPERID,FKEEPERTYPEID,FOWNERID,FOWNERTYPEID,
                                FBARTYPE,FBOXBARCODE,FBOMID,FSTOCKSTATUSID";
                        // FKFDATE and FUSEFULDATE are added only when FKFDATE reads as a date. The
                        // same test below adds their values, so both checks must stay identical or
                        // the column and value counts differ.
                        if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                        {
                            sqlStr += ",FKFDATE,FUSEFULDATE";
                        }
                        // Values are matched to columns by position, 41 in all. Text values pass
                        // through EscapeSql and are quoted, while the numeric placeholders, such
                        // as the one for FQTY, are unquoted. FDETAILID gets a fresh GUID and
                        // FTYPEID the constant 2.
                        sqlStr += string.Format(@")
                               VALUES
                               ('{0}','{1}','{2}','{3}','{4}',{5},'{6}','{7}','{8}',{9},'{10}',
                                '{11}','{12}',{13},'{14}','{15}','{16}',{17},'{18}',
                                '{19}','{20}','{21}','{22}','{23}','{24}','{25}',{26},{27},{28},
                                '{29}','{30}','{31}',{32},'{33}','{34}','{35}','{36}',
                                '{37}','{38}','{39}','{40}'",
                            Guid.NewGuid().ToStringEx(), // UID
                            EscapeSql(v.FBODYID),
                            head.Key, // 头菜单PID
                            entryID2++, // 明细行号
                            Guid.NewGuid().ToStringEx(),
                            2, // 单据类型
                            EscapeSql(v.FSRCFORMID), // 来源单据FORMID
                            EscapeSql(v.FSRCID), // 来源单据ID
                            EscapeSql(v.FSRCBILLNO), // 来源单据
                            v.FSRCENTRYID,
                            EscapeSql(v.FSRCDETAILID), // 来源单据明细ID
                            EscapeSql(v.FSRCINFO.FMOID), // 生产订单ID
                            EscapeSql(v.FSRCINFO.FMOBILLNO), // 生产单号(生产订单号)
                            v.FSRCINFO.FMOENTRYID, // 生产订单行号
                            EscapeSql(v.FSRCINFO.FMODETAILID), // 生产订单行物料ID
                            EscapeSql(v.FSRCINFO.FPPBOMID), // 生产用料表ID
                            EscapeSql(v.FSRCINFO.FPPBOMBILLNO), // 生产用料单号(投料单)
                            v.FSRCINFO.FPPBOMENTRYID, // 生产用料表行号
                            EscapeSql(v.FSRCINFO.FPPBOMDETAILID), // 生产用料表行物料ID
                            EscapeSql(v.FMATERIALID), // 物料ID
                            EscapeSql(v.FLOT), // 批号
                            EscapeSql(v.FAUXPROPID), // 辅助属性ID
                            EscapeSql(v.FSTOCKID), // 仓库ID
                            EscapeSql(v.FSTOCKLOCID), // 仓位ID
                            EscapeSql(v.FUNITID), // 单位ID
                            EscapeSql(v.FBASEUNITID), // 辅单位ID
                            v.FQTY, // 数量
                            v.FBASEQTY, // 辅单位数量
                            v.FISBOX, // 是否整箱
                            EscapeSql(v.FBARCODE), // 面/辅单位条码
                            EscapeSql(v.FSUPPLYID), // 供应商ID
                            EscapeSql(v.FSECUNITID), // 第二单位ID
                            v.FSECUNITQTY, // 第二单位数量
                            EscapeSql(v.FKEEPERID), // 实物管理人ID
                            EscapeSql(v.FKEEPERTYPEID), // 实物管理人类型ID
                            EscapeSql(v.FOWNERID), // 货主ID
                            EscapeSql(v.FOWNERTYPEID), // 货主类型ID
                            EscapeSql(v.FBARTYPE), // 条码状态
                            EscapeSql(v.FBOXBARCODE),
                            EscapeSql(v.FBOMID),
                            EscapeSql(v.FSTOCKSTATUSID)); // 库存状态
                        if (CheckDateTime.IsDate(v.FKFDATE.ToStringEx()))
                        {
                            // The two date values follow the 41 others, quoted and escaped.
                            sqlStr += ",'" + EscapeSql(v.FKFDATE) + "','" + EscapeSql(v.FUSEFULDATE) + "'";
                        }
                        sqlStr += ")";
                        exeSqlStrList.Add(sqlStr);
                        //需要进行条码表条码状态的更新
                        if (!updateBarcodeList.ContainsKey(v.FBARCODE))
                        {
                            // A barcode is recorded only the first time it is seen, so a later
                            // scan of it does not change the stored values. Dictionary keys cannot
                            // be null, so a scan with a null FBARCODE throws at the ContainsKey
                            // check.
                            updateBarcodeList.Add(v.FBARCODE, new TBarStatus
                            {
                                FSTOCKID = v.FSTOCKID,
                                FSTOCKLOCID = v.FSTOCKLOCID,
                                FISBOX = v.FISBOX == 1,
                                FSTOCKSTATUSID = v.FSTOCKSTATUSID,
                                FBARTYPE = v.FBARTYPE
                            });
                        }
                        // For a scan with FISBOX 1, the box barcode is recorded as well, with the
                        // same values and again only if not yet present.
                        if (v.FISBOX == 1)
                        {
                            if (!updateBarcodeList.ContainsKey(v.FBOXBARCODE))
                            {
                                updateBarcodeList.Add(v.FBOXBARCODE, new TBarStatus
                                {
                                    FSTOCKID = v.FSTOCKID,
                                    FSTOCKLOCID = v.FSTOCKLOCID,
                                    FISBOX = v.FISBOX == 1,
                                    FSTOCKSTATUSID = v.FSTOCKSTATUSID,
                                    FBARTYPE = v.FBARTYPE
                                });
                            }
                        }
                    });
                }
                //需要进行条码表条码状态的更新
                exeSqlStrList.Add(SQLHELP.SingleUpdateSql<BD_BARCODERS2>(o => o.FBARCODE, o => o.UID).Where(o => o.FSRCFORMID == "PRD_MO" && o.FBARTYPE == 2 && o.FISBOX == 0 && o.WHOLE == 0, o => updateBarcodeList.Select(t => new BD_BARCODERS2
                {
                    MVERB = 2,
                    FBARCODE = t.Key,
                    FSTOCKID = t.Value.FSTOCKID,
                    FSTOCKLOCID = t.Value.FSTOCKLOCID,
                    FBARTYPE = t.Value.FISBOX ? 0 : 4,//0：未入库；1：组装条码入库-未收货；2：来源生产 - 未入库；3：已入库 - 未收货；4：来源生产 - 已入库；5：来源采购 - 已入库；6：来源销售 - 已出库//
                    FSTOCKSTATUSID = t.Value.FSTOCKSTATUSID
                })).ToCmdSql());
                // This statement and the one before it cover PRD_MO barcodes, one keyed on
                // FBARCODE and one on FBOXBARCODE. The conditions passed to Where require FBARTYPE
                // 2 and FISBOX and WHOLE 0. The new FBARTYPE is 0 for a recorded box scan and 4
                // otherwise.
                exeSqlStrList.Add(SQLHELP.SingleUpdateSql<BD_BARCODERS2>(o => o.FBOXBARCODE, o => o.FBOXBARCODE).Where(o => o.FSRCFORMID == "PRD_MO" && o.FBARTYPE == 2 && o.FISBOX == 0 && o.WHOLE == 0, o => updateBarcodeList.Select(t => new BD_BARCODERS2
                {
                    MVERB = 2,
                    FBOXBARCODE = t.Key,
                    FSTOCKID = t.Value.FSTOCKID,
                    FSTOCKLOCID = t.Value.FSTOCKLOCID,
                    FBARTYPE = t.Value.FISBOX ? 0 : 4,//0：未入库；1：组装条码入库-未收货；2：来源生产 - 未入库；3：已入库 - 未收货；4：来源生产 - 已入库；5：来源采购 - 已入库；6：来源销售 - 已出库//
                    FSTOCKSTATUSID = t.Value.FSTOCKSTATUSID
                })).ToCmdSql());
                // The two statements for other source forms use the same conditions and keys but
                // write back the FBARTYPE recorded from the scan unchanged.
                exeSqlStrList.Add(SQLHELP.SingleUpdateSql<BD_BARCODERS2>(o => o.FBARCODE, o => o.UID).Where(o => o.FSRCFORMID != "PRD_MO" && o.FBARTYPE == 2 && o.FISBOX == 0 && o.WHOLE == 0, o => updateBarcodeList.Select(t => new BD_BARCODERS2
                {
                    MVERB = 2,
                    FBARCODE = t.Key,
                    FSTOCKID = t.Value.FSTOCKID,
                    FSTOCKLOCID = t.Value.FSTOCKLOCID,
                    FBARTYPE = t.Value.FBARTYPE,
                    FSTOCKSTATUSID = t.Value.FSTOCKSTATUSID
                })).ToCmdSql());
                exeSqlStrList.Add(SQLHELP.SingleUpdateSql<BD_BARCODERS2>(o => o.FBOXBARCODE, o => o.FBOXBARCODE).Where(o => o.FSRCFORMID != "PRD_MO" && o.FBARTYPE == 2 && o.FISBOX == 0 && o.WHOLE == 0, o => updateBarcodeList.Select(t => new BD_BARCODERS2
                {
                    MVERB = 2,
                    FBOXBARCODE = t.Key,
                    FSTOCKID = t.Value.FSTOCKID,
                    FSTOCKLOCID = t.Value.FSTOCKLOCID,
                    FBARTYPE = t.Value.FBARTYPE,
                    FSTOCKSTATUSID = t.Value.FSTOCKSTATUSID
                })).ToCmdSql());
                try
                {
                    // Every collected statement, in the order added, goes through
                    // DbLogService.WriteDbLog and then to a single ExecSqlTran call on dbCon.
                    dbCon.ExecSqlTran(DbLogService.WriteDbLog($"WMS_工作台(自动)_{userInfo.FUserName}", exeSqlStrList, dbCon), "OPEN_HaveSourceOrder");
                    // On success, ExObj is replaced with the list of head keys to sync now and
                    // ExObj1 with the executed statements. Callers therefore find a List<string>
                    // there rather than the head dictionary.
                    ret.ExObj = needNowSyn;
                    ret.ExObj1 = exeSqlStrList;
                }
                catch (Exception ex)
                {
                    // On an exception, ret keeps what CheckCloseTask put in ExObj and reports the
                    // exception's message.
                    ret.ErrMsg = ex.Message;
                    ret.IsSucess = false;
                }
            }
            return ret;
        }


        /// <summary>
        /// Turns a value into SQL string-literal content. Convert.ToString gives an empty string
        /// for null, and each single quote is doubled, so it's becomes it''s.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// 获取选单字段填写
        /// </summary>
        /// <returns></returns>
        public static List<BOS_SELBILL> GetSelBills()
        {
            // A new list is built on every call, and AddPickMtrl calls this once per group. It
            // holds seven source forms that share the same entry tables, the same four
            // source-to-target field pairs and the same info and written field lists. Lookups
            // match FSRCFORMID exactly.
            return new List<BOS_SELBILL>() {
            new BOS_SELBILL{FSRCFORMID="PUR_PurchaseOrder",FSRCFORMNAME="采购订单",FSRCENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTGTENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTOP="采购订单", FTGTFIELDS=@"[
  {'FSOURCEFILED':'FID','FTARGETFILED':'FSRCID'},
  {'FSOURCEFILED':'FDOCUMENTSTATUS','FTARGETFILED':'FSRCFORMSTATUS'},
  {'FSOURCEFILED':'FMATERIALID','FTARGETFILED':'FMATERIALID'},
  {'FSOURCEFILED':'FLOT','FTARGETFILED':'FLOT'}
  ] ", FINFOFIELDID="FITEMNUMBER,FLOT,FAUXPROPID,FKFPERIOD", FWRITTENFILEDID="FLINENO,FEXPIATDATE", FSYSTEMPARAM="", FLSTPARAM="[]" },
            new BOS_SELBILL{FSRCFORMID="SAL_SaleOrder",FSRCFORMNAME="销售订单",FSRCENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTGTENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTOP="销售订单", FTGTFIELDS=@"[
  {'FSOURCEFILED':'FID','FTARGETFILED':'FSRCID'},
  {'FSOURCEFILED':'FDOCUMENTSTATUS','FTARGETFILED':'FSRCFORMSTATUS'},
  {'FSOURCEFILED':'FMATERIALID','FTARGETFILED':'FMATERIALID'},
  {'FSOURCEFILED':'FLOT','FTARGETFILED':'FLOT'}
  ]", FINFOFIELDID="FITEMNUMBER,FLOT,FAUXPROPID,FKFPERIOD", FWRITTENFILEDID="FLINENO,FEXPIATDATE", FSYSTEMPARAM="", FLSTPARAM="[]" },
            new BOS_SELBILL{FSRCFORMID="PRD_MO",FSRCFORMNAME="生产订单",FSRCENTRYTABLE="T_PRD_PICKMTRLENTRY_T", FTGTENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTOP="生产订单", FTGTFIELDS=@"[
  {'FSOURCEFILED':'FID','FTARGETFILED':'FSRCID'},
  {'FSOURCEFILED':'FDOCUMENTSTATUS','FTARGETFILED':'FSRCFORMSTATUS'},
  {'FSOURCEFILED':'FMATERIALID','FTARGETFILED':'FMATERIALID'},
  {'FSOURCEFILED':'FLOT','FTARGETFILED':'FLOT'}
  ]", FINFOFIELDID="FITEMNUMBER,FLOT,FAUXPROPID,FKFPERIOD", FWRITTENFILEDID="FLINENO,FEXPIATDATE", FSYSTEMPARAM="", FLSTPARAM="[]" },
            new BOS_SELBILL{FSRCFORMID="PRD_INSTOCK",FSRCFORMNAME="生产入库",FSRCENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTGTENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTOP="生产入库", FTGTFIELDS=@"[
  {'FSOURCEFILED':'FID','FTARGETFILED':'FSRCID'},
  {'FSOURCEFILED':'FDOCUMENTSTATUS','FTARGETFILED':'FSRCFORMSTATUS'},
  {'FSOURCEFILED':'FMATERIALID','FTARGETFILED':'FMATERIALID'},
  {'FSOURCEFILED':'FLOT','FTARGETFILED':'FLOT'}
  ]", FINFOFIELDID="FITEMNUMBER,FLOT,FAUXPROPID,FKFPERIOD", FWRITTENFILEDID="FLINENO,FEXPIATDATE", FSYSTEMPARAM="", FLSTPARAM="[]" },
            new BOS_SELBILL{FSRCFORMID="STK_MisDelivery",FSRCFORMNAME="其他出库",FSRCENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTGTENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTOP="其他出库", FTGTFIELDS=@"[
  {'FSOURCEFILED':'FID','FTARGETFILED':'FSRCID'},
  {'FSOURCEFILED':'FDOCUMENTSTATUS','FTARGETFILED':'FSRCFORMSTATUS'},
  {'FSOURCEFILED':'FMATERIALID','FTARGETFILED':'FMATERIALID'},
  {'FSOURCEFILED':'FLOT','FTARGETFILED':'FLOT'}
  ]", FINFOFIELDID="FITEMNUMBER,FLOT,FAUXPROPID,FKFPERIOD", FWRITTENFILEDID="FLINENO,FEXPIATDATE", FSYSTEMPARAM="", FLSTPARAM="[]" },
            new BOS_SELBILL{FSRCFORMID="STK_MisDelivery_NEW",FSRCFORMNAME="新-其他出库",FSRCENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTGTENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTOP="其他出库", FTGTFIELDS=@"[
  {'FSOURCEFILED':'FID','FTARGETFILED':'FSRCID'},
  {'FSOURCEFILED':'FDOCUMENTSTATUS','FTARGETFILED':'FSRCFORMSTATUS'},
  {'FSOURCEFILED':'FMATERIALID','FTARGETFILED':'FMATERIALID'},
  {'FSOURCEFILED':'FLOT','FTARGETFILED':'FLOT'}
  ]", FINFOFIELDID="FITEMNUMBER,FLOT,FAUXPROPID,FKFPERIOD", FWRITTENFILEDID="FLINENO,FEXPIATDATE", FSYSTEMPARAM="", FLSTPARAM="[]" },
            new BOS_SELBILL{FSRCFORMID="PRD_PPBOM",FSRCFORMNAME="生产用料清单",FSRCENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTGTENTRYTABLE="T_PRD_PICKMTRLENTRY_T",FTOP="生产用料清单", FTGTFIELDS=@"[
  {'FSOURCEFILED':'FID','FTARGETFILED':'FSRCID'},
  {'FSOURCEFILED':'FDOCUMENTSTATUS','FTARGETFILED':'FSRCFORMSTATUS'},
  {'FSOURCEFILED':'FMATERIALID','FTARGETFILED':'FMATERIALID'},
  {'FSOURCEFILED':'FLOT','FTARGETFILED':'FLOT'}
  ]", FINFOFIELDID="FITEMNUMBER,FLOT,FAUXPROPID,FKFPERIOD", FWRITTENFILEDID="FLINENO,FEXPIATDATE", FSYSTEMPARAM="", FLSTPARAM="[]" }
            };
        }
    }
}
