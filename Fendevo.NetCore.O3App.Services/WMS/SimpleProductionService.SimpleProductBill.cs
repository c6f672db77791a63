/*
 * Records a simple production material pick from scanned barcodes. Each submitted barcode is
 * checked against the database, boxes are expanded into their inner barcodes, and barcodes picked
 * for less than their adjusted quantity are auto-split through the barcode service. The resulting
 * rows are then grouped under generated document heads by source form and department. Inventory
 * recalculation, binding-row, entry, head, split and barcode-status statements are collected into
 * one list and run in a single transaction through the repository, after which heads flagged for
 * ERP sync are submitted. The two private helpers escape the values and table names that are
 * formatted into that SQL text.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    public partial class SimpleProductionService : ServiceBase<BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        /// <summary>
        /// 执行简单生产领料业务
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SimpleProductBillAsync(InputBarCode<BD_BARCODERS2> request)
        {
            RetMessage ret = new RetMessage();
            // Barcodes reported back in Data under "request.barcodeList" on full success: the
            // submitted top-level barcodes plus any new barcodes returned by auto-splitting, but
            // not the inner barcodes of boxes.
            List<string> lstBarCodes = new List<string>();
            // Starts from the request and is passed by ref to GetBillType for each head group, so
            // each call can overwrite it and the latest resolved value is what the next head
            // starts from.
            string FBILLTYPEID = request.billTypeID;
            // This key drives the business-flow lookup, the stock-status check, HEAD.FTRANTYPE and
            // the final barcode status update statements.
            string billType = "SP_PICKMTRL";
            // Shared result object. Its Status starts as Fail, so any early return that only sets
            // Message reports failure, and its Data dictionary receives the success entries at the
            // end.
            RetMessage m = new RetMessage()
            {
                Status = ResultCode.Fail,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            string s;

            try
            {
                // A null or empty barcode list fails at once, before a database context is opened.
                if (request.barcodeList == null || request.barcodeList.Count <= 0)
                {
                    return new RetMessage { Status = ResultCode.Fail, Message = "提交信息为空" };
                }
                // barcodeList keeps the submitted entries as they are, boxes included, while
                // inventoryList replaces each box with its inner barcodes and is what quantities,
                // grouping and entries are built from.
                List<BarCodeMsg<BD_BARCODERS2>> barcodeList = new List<BarCodeMsg<BD_BARCODERS2>>();
                List<BarCodeMsg<BD_BARCODERS2>> inventoryList = new List<BarCodeMsg<BD_BARCODERS2>>();
                // One context serves every repository call and the final transaction, and it is
                // disposed when the method exits by any path, exceptions included.
                await using Data.APPServerContext _DbContext = new Data.APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID);

                #region 获取单据类型相关参数

                //--获取业务流程
                var lstBillSelbill = await this._selBillRepository.QuerySelBill(request.orgID, billType);

                // Without flow rows the request stops here. This check also guarantees the later
                // FirstOrDefault calls on lstBillSelbill return a row.
                if (lstBillSelbill == null || lstBillSelbill.Count <= 0)
                {
                    m = new RetMessage { Status = 0, Message = "简单生产领料对应的出入库流程信息未找到" };
                    return m;
                }
                #endregion

                #region 条码信息效验
                //条码逻辑条码只在数据库存在存在一一对应关系

                foreach (var barCode in request.barcodeList)
                {
                    //效验条码信息
                    List<BarcodeCheckInfo> pms = await this._simpleProductionRepository.GetBarcodeCheckInfoAsync(_DbContext, barCode.FBARCODE);

                    // Each barcode must match exactly one database record; zero or several matches
                    // reject the whole request on the first offending barcode.
                    if (pms.Count == 0)
                    {
                        m.Message = $"条码【{barCode.FBARCODE}】信息未找到!";
                        return m;
                    }
                    else if (pms.Count > 1)
                    {
                        m.Message = $"条码【{barCode.FBARCODE}】信息存在多条记录!";
                        return m;
                    }

                    BarcodeCheckInfo strBarcode = pms.FirstOrDefault();
                    if (TypeExtend.ToBoolean(strBarcode.FDELETED))
                    {
                        m.Message = $"条码【{barCode.FBARCODE}】已禁用!";
                        return m;
                    }
                    // Only records whose FBARTYPE converts to a value below 3 get the in-box and
                    // stock-status checks. Types 3 and above pass after the disabled check alone.
                    if (TypeExtend.ToInt(strBarcode.FBARTYPE) < 3)
                    {
                        if (TypeExtend.ToBoolean(strBarcode.FINBOX))
                        {
                            m.Message = $"条码【{barCode.FBARCODE}】不符规则，原因:已入箱!";
                            return m;
                        }
                        //库存状态效验
                        s = CheckBill.CheckBarCodeStatus(billType, TypeExtend.ToInt(strBarcode.FSTOCKSTATUS), barCode.FBARCODE);
                        // CheckBarCodeStatus signals rejection by returning a non-empty message,
                        // which becomes the failure text.
                        if (!string.IsNullOrEmpty(s))
                        {
                            m.Message = s;
                            return m;
                        }
                    }

                }
                #endregion

                #region  自动拆分条码操作
                // Runs only after every barcode has passed validation, because the loop above
                // returns on the first failure.
                foreach (var barCodeMsg in request.barcodeList)
                {

                    barcodeList.Add(barCodeMsg);

                    // FSRCINFO must be non-null because the entry numbering pass later writes FID,
                    // FENTRYID and FENTRYSEQ into it for every row.
                    if (barCodeMsg.FSRCINFO == null)
                    {
                        barCodeMsg.FSRCINFO = new BD_BARCODERS2();
                    }

                    // A box (FISBOX 1) must carry its inner barcode list; an empty box rejects the
                    // request.
                    if (barCodeMsg.FISBOX == 1)
                    {
                        if (barCodeMsg.FBOXINFO == null || barCodeMsg.FBOXINFO.Count == 0)
                        {
                            m.Status = 0;
                            m.Message = $"箱码【{barCodeMsg.FBARCODE}】内条码信息不存在！";
                            return m;
                        }

                        // Inner barcodes inherit the box's document, product, department,
                        // customer, supplier, stock, location and stock-status values, so they
                        // group and update the same way as the box. They are also marked FISBOX 1,
                        // which carries into their status update.
                        barCodeMsg.FBOXINFO.ForEach(x =>
                        {
                            var barCode = x;
                            if (barCode.FSRCINFO == null)
                            {
                                barCode.FSRCINFO = new BD_BARCODERS2();
                            }
                            x.FISBOX = 1;
                            x.FID = barCodeMsg.FID;
                            x.FPRODUCTID = barCodeMsg.FPRODUCTID;
                            x.FPRODUCTNO = barCodeMsg.FPRODUCTNO;
                            x.FSUPPLYID = barCodeMsg.FSUPPLYID;
                            x.FDEPTID = barCodeMsg.FDEPTID;
                            x.FCUSTID = barCodeMsg.FCUSTID;
                            x.FSTOCKID = barCodeMsg.FSTOCKID;
                            x.FSTOCKLOCID = barCodeMsg.FSTOCKLOCID;
                            x.FSTOCKSTATUSID = barCodeMsg.FSTOCKSTATUSID;
                        });
                        // The box row itself stays out of inventoryList, so only its contents
                        // count toward quantities and entries, while the box still gets a status
                        // update via barcodeList.
                        inventoryList.AddRange(barCodeMsg.FBOXINFO); //将箱拆开，计算到inventoryList 进行库存计算
                    }
                    else
                    {
                        inventoryList.Add(barCodeMsg); //普通条码直接添加到inventoryList进行库存计算
                    }
                    lstBarCodes.Add(barCodeMsg.FBARCODE);

                }


                List<string> strSqlList = new List<string>();
                // Selects type-2 barcodes picked for less than FADJUSTQTY. ToList fixes the
                // selection before the loop renames any barcodes.
                var lstSpliBarCode = inventoryList.Where(o => o.FBARTYPE == 2 && o.FQTY < o.FADJUSTQTY).ToList();

                foreach (var barCodeMsg in lstSpliBarCode)
                {
                    var splitBarCode = barCodeMsg;
                    SplitInputDto splitInfo = new SplitInputDto();

                    splitInfo.IsAutoSplit = true;
                    splitInfo.IsPickInventory = false;
                    splitInfo.Barcode = splitBarCode.FBARCODE;
                    // With FADJUSTQTY 10 and FQTY 4, RemainQty is 6, and the split lists the
                    // existing barcode at 10 and a blank barcode at 4.
                    splitInfo.RemainQty = splitBarCode.FADJUSTQTY - splitBarCode.FQTY;
                    splitInfo.SplitInfo = new List<SplitInputBarcodeInfo>
                    {
                        new SplitInputBarcodeInfo
                        {
                            Barcode = splitBarCode.FBARCODE,
                            Qty = splitBarCode.FADJUSTQTY
                        },
                        new SplitInputBarcodeInfo
                        {
                            Barcode = "",
                            Qty = splitBarCode.FQTY
                        }
                    };

                    var retMsg = await _barcodeService.SplitBarcode(splitInfo);  //会记录“条码WMS追踪表”
                    // A failed split aborts the whole request before any of the collected
                    // statements are executed in the final transaction.
                    if (retMsg.Status != ResultCode.Success)
                    {
                        m.Status = ResultCode.Fail;
                        m.Message = $"自动拆分条码【{splitBarCode.FBARCODE}】失败！";
                        return m;
                    }
                    else
                    {
                        // The split's statements are held in strSqlList and appended to the
                        // transaction list only after all document statements. Data is expected to
                        // be a dictionary holding List<string> values under "sql" and "barcode".
                        strSqlList.AddRange((((Dictionary<string, object>)retMsg.Data)["sql"] as List<string>)); //将执行语句返回出来
                        lstBarCodes.AddRange((((Dictionary<string, object>)retMsg.Data)["barcode"] as List<string>));
                        //修改已拆分出去的条码信息
                        string newBarCode = splitBarCode.FBARCODE;
                        // The row is renamed only when the split returns exactly one barcode;
                        // otherwise it keeps its original barcode.
                        if ((((Dictionary<string, object>)retMsg.Data)["barcode"] as List<string>).Count == 1)
                        {
                            newBarCode = (((Dictionary<string, object>)retMsg.Data)["barcode"] as List<string>)[0];
                        }

                        // lstSpliBarCode holds the same objects as inventoryList, so this rename
                        // also changes splitBarCode. The grouping and the status update then see
                        // the new barcode.
                        inventoryList.Where(o => o.FBARCODE == splitBarCode.FBARCODE).ForEach(o => o.FBARCODE = newBarCode);

                        continue;
                    }
                }


                #endregion


                #region 按单据名称分组
                // Each head is keyed by a new GUID string that also becomes FINTERID and the FID
                // stamped on its entries and binding rows.
                Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>();
                // dicNoSource maps a head key to its aggregated rows from sourceNo, which are used
                // for entry statements.
                Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicNoSource = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                // entry2Dictionary maps a head key to its individual barcode rows. The following
                // sourceNo query merges inventoryList rows that agree on every listed field into
                // one row with summed FQTY, FBASEQTY and FSECUNITQTY; for example, two rows with
                // the same material, lot and location and FQTY 3 and 5 become one row with FQTY 8.
                // Fields outside the key, such as FBARCODE and FBINDTABLE, are not carried into
                // the merged rows.
                Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> entry2Dictionary = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();

                //区分条码
                var sourceNo = inventoryList
                    .GroupBy(b => new
                    {
                        b.FUSEFULDATE,
                        b.FSTOCKSTATUSID,
                        b.FKEEPERTYPEID,
                        b.FKEEPERID,
                        b.FOWNERTYPEID,
                        b.FOWNERID,
                        b.FID,
                        b.FPRODUCTID,
                        b.FPRODUCTNO,
                        b.FSRCFORMID,
                        b.FSRCBILLNO,
                        b.FSRCID,
                        b.FDEPTID,
                        b.FMATERIALID,
                        b.FITEMNUMBER,
                        b.FKFDATE,
                        b.FSTOCKID,
                        b.FSTOCKLOCID,
                        b.FUNITID,
                        b.FBASEUNITID,
                        b.FSECUNITID,
                        b.FLOT,
                        b.FAUXPROPID
                    })
                    .Select(g => new BarCodeMsg<BD_BARCODERS2>
                    {
                        FUSEFULDATE = g.Key.FUSEFULDATE,
                        FSTOCKSTATUSID = g.Key.FSTOCKSTATUSID,
                        FKEEPERTYPEID = g.Key.FKEEPERTYPEID,
                        FKEEPERID = g.Key.FKEEPERID,
                        FOWNERTYPEID = g.Key.FOWNERTYPEID,
                        FOWNERID = g.Key.FOWNERID,
                        FID = g.Key.FID,
                        FPRODUCTID = g.Key.FPRODUCTID,
                        FPRODUCTNO = g.Key.FPRODUCTNO,
                        FSRCFORMID = g.Key.FSRCFORMID,
                        FSRCBILLNO = g.Key.FSRCBILLNO,
                        FSRCID = g.Key.FSRCID,
                        FDEPTID = g.Key.FDEPTID,
                        FSRCINFO = new BD_BARCODERS2(),
                        FMATERIALID = g.Key.FMATERIALID,
                        FITEMNUMBER = g.Key.FITEMNUMBER,
                        FKFDATE = g.Key.FKFDATE,
                        FSTOCKID = g.Key.FSTOCKID,
                        FSTOCKLOCID = g.Key.FSTOCKLOCID,
                        FUNITID = g.Key.FUNITID,
                        FBASEUNITID = g.Key.FBASEUNITID,
                        FSECUNITID = g.Key.FSECUNITID,
                        FLOT = g.Key.FLOT,
                        FAUXPROPID = g.Key.FAUXPROPID,
                        FQTY = g.Sum(q => q.FQTY),
                        FBASEQTY = g.Sum(q => q.FBASEQTY),
                        FSECUNITQTY = g.Sum(q => q.FSECUNITQTY)
                    }).ToList();

                // Only rows with a blank FSRCFORMID get a head, one per distinct pair of that
                // FSRCFORMID value and FDEPTID. Null, empty and whitespace values form separate
                // groups. Rows with a non-blank FSRCFORMID are still passed to the inventory
                // calculation through sourceNo but are placed under no head.
                var noSource = inventoryList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace())
                    .GroupBy(b => new { b.FSRCFORMID, b.FDEPTID }).ToList();

                foreach (var noSourceGroup in noSource)
                {
                    // GetBillType returns an error message when no bill type can be resolved for
                    // the group, and otherwise sets FBILLTYPEID through ref.
                    m.Message = _simpleProductionRepository.GetBillType(noSourceGroup.Key.FSRCFORMID, string.Empty, lstBillSelbill, ref FBILLTYPEID);

                    if (!string.IsNullOrEmpty(m.Message))
                    {
                        return m;
                    }

                    string key = TypeExtend.ToStringEx(Guid.NewGuid());
                    // The ERP sync flags come from the first flow row, so every head in one
                    // request gets the same values.
                    dicHead.Add(key, new HEAD()
                    {
                        FBILLTYPEID = FBILLTYPEID,
                        FINTERID = key,
                        FTYPEID = 2,
                        FDEPTID = noSourceGroup.Key.FDEPTID,
                        FTRANTYPE = billType,
                        FISSYNTOERP = lstBillSelbill.FirstOrDefault().FCANSYNERP,
                        FISNOWSYNERP = lstBillSelbill.FirstOrDefault().FCHECKERPSTOCK,
                        FCOMPANYID = request.orgID
                    });

                    //非计划订单
                    dicNoSource.Add(key, sourceNo.Where(g => g.FSRCFORMID == noSourceGroup.Key.FSRCFORMID && g.FDEPTID == noSourceGroup.Key.FDEPTID).ToList()); //表体条码数据
                    // Matching uses plain equality on FSRCFORMID, so each head receives only rows
                    // whose blank value is exactly the same as its group key.
                    entry2Dictionary.Add(key, inventoryList.Where(g => g.FSRCFORMID == noSourceGroup.Key.FSRCFORMID && g.FDEPTID == noSourceGroup.Key.FDEPTID).ToList());
                }


                #endregion

                #region 重新计算库存


                List<string> exeSqlStrList = new List<string>();
                // The aggregated sourceNo rows are used, not individual barcodes. Statements are
                // appended to exeSqlStrList through ref, so they come before all document
                // statements, and a non-blank return is an error message.
                string calculateResult = APPWmsCommonFunc.CalculateInventory(_DbContext, request.orgID,
                    sourceNo, false, ref exeSqlStrList);
                if (!calculateResult.IsNullOrWhiteSpace())
                {
                    m.Message = calculateResult;
                    return m;
                }
                #endregion

                #region 保存单据档，单据体


                int entryID = 1;
                string sqlStr = string.Empty;
                Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();
                foreach (var head in dicHead)
                {
                    #region 新建条码绑定表记录
                    // Entry numbering starts at 1 again for each head and for each of the sections
                    // below.
                    entryID = 1;
                    //GET 绑定表
                    if (entry2Dictionary.Any(k => k.Key == head.Key && k.Value.Any(g => g.FBINDTABLE.IsNotEmptyOrNull())))
                    {
                        // When at least one row of this head names a bind table, an insert is
                        // built for every row of the head with a non-null FSRCINFO, each going
                        // into that row's own FBINDTABLE.
                        var bindKvp = entry2Dictionary.First(k => k.Key == head.Key && k.Value.Any(g => g.FBINDTABLE.IsNotEmptyOrNull()));
                        if (bindKvp.Value != null)
                        {
                            bindKvp.Value.ForEach(row =>
                            {
                                if (row.FSRCINFO != null)
                                {
                                    // The binding row takes its FENTRYID from the row as
                                    // submitted, not from the entryID counter, and its UID from
                                    // FSRCINFO before the numbering pass below rewrites FSRCINFO's
                                    // FID and entry fields.
                                    sqlStr = string.Format(@"INSERT INTO {0}
                           (
                               UID,
                               FID,
                               FENTRYID
                           )
                           VALUES
                           (
                                '{1}',
                                '{2}',
                                '{3}'
                           )", QuoteSqlIdentifier(row.FBINDTABLE), EscapeSqlValue(row.FSRCINFO.UID), EscapeSqlValue(head.Key), EscapeSqlValue(row.FENTRYID));
                                    exeSqlStrList.Add(sqlStr);
                                }
                            });
                        }
                    }


                    #endregion

                    #region 单据档
                    entryID = 1;
                    if (dicNoSource.Any(k => k.Key == head.Key))
                    {
                        var materialKvp = dicNoSource.First(k => k.Key == head.Key);
                        if (materialKvp.Value != null)
                        {
                            // AddPickMtrlEntrySql receives entryID by ref and appends each
                            // aggregated row's entry statement to the transaction list.
                            materialKvp.Value.ForEach(row => AddPickMtrlEntrySql(row, head, ref entryID, exeSqlStrList));
                        }
                    }

                    entryID = 1;
                    if (entry2Dictionary.Any(k => k.Key == head.Key))
                    {
                        var entryKvp = entry2Dictionary.First(k => k.Key == head.Key);
                        if (entryKvp.Value != null)
                        {
                            // Stamps each individual barcode's FSRCINFO with the head key and with
                            // entry numbers from its own counter, which also restarts at 1.
                            entryKvp.Value.ForEach(row =>
                            {
                                row.FSRCINFO.FID = head.Key;
                                row.FSRCINFO.FENTRYID = TypeExtend.ToStringEx(entryID);
                                row.FSRCINFO.FENTRYSEQ = BarCodeGenarate.GetSeq(1, ref entryID);
                            });
                        }
                    }

                    //单号
                    head.Value.FDATE = request.FDate.IsNullOrEmpty() ? DateTime.Now : Convert.ToDateTime(request.FDate);
                    // The head's date is set from request.FDate, or from the current time when
                    // that is empty, before the head is converted to a data row for CreateBillNo.
                    head.Value.FBILLNO = _simpleProductionRepository.CreateBillNo(_DbContext, CheckBill.NewDataRow(head.Value));
                    // In the head insert, FWORKSHOPID takes the head's department, FSTATUS is the
                    // unquoted number 40, and the current user fills the creator, checker and
                    // picker columns. The company fills FCOMPANYID, FPRDORGID and FOWNERID, and
                    // FSTOCKERID is the "WHY" operator id, or empty when the login has none. UID
                    // is a fresh GUID, separate from FINTERID.
                    sqlStr = string.Format(@"INSERT INTO T_SP_PICKMTRL
                           (
                               UID,
                               FINTERID,
                               FBILLTYPEID,
                               FBILLNO,
                               FDATE,
                               FTYPEID,
                               FWORKSHOPID,
                               FCOMPANYID,
                               FSTATUS,
                               C_YMD,
                               C_USER,
                               FCHECKDATE,
                               FCHECKERID,
                               FPICKERID,
                               FPRDORGID,
                               FOWNERTYPEID,
                               FOWNERID,
                               FSTOCKERID
                           )
                           VALUES
                           (
                               '{0}',
                               '{1}',
                               '{2}',
                               '{3}',
                               '{4}',
                               '{5}',
                               '{6}',
                               '{7}',
                                {8},
                               '{9}',
                               '{10}',
                               '{11}',
                               '{12}',
                               '{13}',
                               '{14}',
                               'ORG_Organizations',
                               '{15}',
                               '{16}'
                           )",
                                  TypeExtend.ToStringEx(Guid.NewGuid()), //0
                                  EscapeSqlValue(head.Key), //1
                                  EscapeSqlValue(head.Value.FBILLTYPEID),//2
                                  EscapeSqlValue(head.Value.FBILLNO),//3
                                  head.Value.FDATE, //4
                                  EscapeSqlValue(head.Value.FTYPEID), //5
                                  EscapeSqlValue(head.Value.FDEPTID), //6
                                  EscapeSqlValue(head.Value.FCOMPANYID), //7
                                  40,// 8
                                  TypeExtend.ToDateTime(DateTime.Now), //9 
                                  EscapeSqlValue(this.LoginInfo.UserID),//10
                                  TypeExtend.ToDateTime(DateTime.Now),//11
                                  EscapeSqlValue(this.LoginInfo.UserID),//12
                                  EscapeSqlValue(this.LoginInfo.UserID),//13
                                  EscapeSqlValue(head.Value.FCOMPANYID),//14
                                  EscapeSqlValue(head.Value.FCOMPANYID),//15
                                  EscapeSqlValue(this.LoginInfo.OperatorIdDic.ContainsKey("WHY") ? this.LoginInfo.OperatorIdDic["WHY"] : "")//16
                                  );

                    // Within each head, the binding rows and entry statements are listed before
                    // the head insert.
                    exeSqlStrList.Add(sqlStr);

                    #endregion
                }
                //更新关联条码(含箱码，箱码内条码)
                barcodeList.Concat(inventoryList).Where(o => !updateBarcodeList.ContainsKey(o.FBARCODE)).ForEach(o => updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                {
                    FSTOCKID = o.FSTOCKID,
                    FSTOCKLOCID = o.FSTOCKLOCID,
                    FISBOX = o.FISBOX == 1,
                    FSTOCKSTATUSID = o.FSTOCKSTATUSID
                }));

                // The updateBarcodeList entries built just above hold one item per distinct
                // barcode across barcodeList and inventoryList, with the first occurrence winning,
                // so a box and each of its inner barcodes all receive status updates.
                if (strSqlList.Count > 0)
                {
                    exeSqlStrList.AddRange(strSqlList);
                }
                //执行更新条码sql
                exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(billType, updateBarcodeList));

                //执行立即同步数据到ERP中
                List<string> needNowSyn = new List<string>();

                // Heads are queued for immediate ERP submission by FINTERID, which is the same
                // GUID as their dictionary key.
                dicHead.Where(o => o.Value.FISSYNTOERP).ForEach(o => needNowSyn.Add(o.Value.FINTERID));

                // All statements run in one transaction, in this order: inventory recalculation,
                // binding rows, document entries and heads, split statements, barcode status updates. Every
                // earlier return leaves the database untouched because nothing has executed yet. A
                // result of 0 is treated as a failed save and falls through to the Fail return
                // below.
                var s1 = await _simpleProductionRepository.ExecuteTransactionAsync(_DbContext, exeSqlStrList); //保存
                if (s1 == 0)
                {
                    m.Status = ResultCode.Fail;
                    m.Message = "简单生产领料异常：保存单据时出现异常！";
                }
                else
                {
                    if (needNowSyn.Count > 0)
                    {
                        // ERP submission uses request.TranType rather than billType. A null or
                        // unsuccessful result still returns Success, because the WMS documents are
                        // already saved, with a message listing the bill numbers joined by ";" and
                        // the ERP message. The barcode list is not added in that case.
                        var retMsg = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                        if (retMsg == null || !retMsg.ExecuteResult)
                        {
                            m.Status = ResultCode.Success;
                            ((Dictionary<string, object>)m.Data).Add("data", $"WMS单号【{string.Join(";", dicHead.Select(o => o.Value.FBILLNO).ToList())}】简单生产领料成功,同步ERP失败：{retMsg?.Message}");
                            return m;
                        }
                    }
                    // Full success puts two keys into Data: "data" with the message and
                    // "request.barcodeList" with lstBarCodes.
                    m.Status = ResultCode.Success;
                    ((Dictionary<string, object>)m.Data).Add("data", $"简单生产领料成功！");
                    ((Dictionary<string, object>)m.Data).Add("request.barcodeList", lstBarCodes);
                    return m;
                }

                return m;
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception, including one from the transaction or the ERP call, ends in
                // Status 0 with the exception text appended to the message.
                m.Status = 0;
                m.Message = $"简单生产领料异常：{ex.Message}";
                return m;
            }
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string, and MySqlHelper.EscapeString escapes
        /// characters such as quotes and backslashes so the value can sit inside the single-quoted
        /// literals of the formatted SQL.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            return MySqlHelper.EscapeString(Convert.ToString(value));
        }

        /// <summary>
        /// Splits a possibly qualified name on dots and wraps each part in backticks, doubling any
        /// backtick inside it. "db.t`x" becomes `db`.`t``x`, and a null or empty name becomes ``.
        /// </summary>
        private static string QuoteSqlIdentifier(string name)
        {
            return string.Join(".", (name ?? string.Empty).Split('.')
                .Select(part => "`" + part.Replace("`", "``") + "`"));
        }
    }
}
