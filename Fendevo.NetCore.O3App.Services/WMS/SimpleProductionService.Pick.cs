/*
 * Submits a simple production material pick. Each scanned barcode is checked against its stored
 * record and box codes are expanded into their contents. Material codes picked for less than their
 * adjusted quantity are split automatically, and the remaining codes are totalled and grouped into
 * bills by department. Inventory, entry, header, split and barcode-status statements are collected
 * in that order and run through one ExecuteTransactionAsync call inside an await using block,
 * which disposes the context on every exit. Bills flagged for ERP sync are pushed after the
 * commit, and on success the response also lists the submitted and newly split barcodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;


namespace Fendevo.NetCore.O3App.Services.WMS
{
    public partial class SimpleProductionService : ServiceBase<Domain.Interface.BaseEntity, ISimpleProductionRepository>, ISimpleProductionService
    {
        /// <summary>
        /// Unlike the in-stock submit, a failed save does not return early; it falls through to the
        /// single return at the end.
        /// </summary>
        public async Task<RetMessage> SimplePickMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            //记录新条码
            List<string> newBarList = new List<string>();

            // Only a starting value; GetBillType overwrites it for each bill built below.
            string billTypeID = request.billTypeID;

            // Starts as Failure with an empty Data dictionary, so validation exits only need to
            // set Message.
            RetMessage res = new RetMessage() {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            }; ;

            try
            {

                if (request.barcodeList == null || request.barcodeList.Count <= 0)
                {
                    return new RetMessage()
                    {
                        Status = RetStatus.Failure,
                        Message = "提交信息为空",
                    };
                }

                var tranType = "SP_PICKMTRL";
                // For loose codes this list holds the same objects as waitSaveBarcodes, so a
                // rename after auto-splitting also changes the key used for that code's status
                // update.
                var allBarcodeRelationList = new List<BarCodeMsg<BD_BARCODERS2>>();//整个条码集合(含箱码，箱码内条码)，用于修改关联条码需要更新的条码信息
                var waitSaveBarcodes = new List<BarCodeMsg<BD_BARCODERS2>>();//记录需要保存的条码

                // Disposed when the block exits, including on the early returns and on any
                // exception caught below.
                await using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    //从BOS检查单据流程中获取 -- 是否需要上传ERP
                    List<BOS_SELBILL> selBList = await _selBillRepository.QuerySelBill(request.orgID, tranType);
                    // Without a bill-flow row there is no bill type or sync setting; later only
                    // the first row's FCANSYNERP and FCHECKERPSTOCK are read.
                    if (selBList == null || selBList.Count <= 0)
                    {
                        return new RetMessage()
                        {
                            Status = RetStatus.Failure,
                            Message = "简单生产领料对应的出入库流程信息未找到",
                        };
                    }

                    #region 检查条码状态
                    // All codes are validated before any is processed, so one failure rejects the
                    // whole submission.
                    foreach (var barcode in request.barcodeList)
                    {
                        //判断条码在系统中是否存在
                        var barcodeSysInfo = await _simpleProductionRepository.GetBarcodeCheckInfoAsync(context, barcode.FBARCODE);
                        // Exactly one stored record is required for each code.
                        if (barcodeSysInfo.Count == 0)
                        {
                            res.Message = string.Format("条码【{0}】信息未找到!", barcode.FBARCODE);
                            return res;
                        }
                        if (barcodeSysInfo.Count > 1)
                        {
                            res.Message = string.Format("条码【{0}】信息存在多条记录!", barcode.FBARCODE);
                            return res;
                        }

                        var barSys = barcodeSysInfo.FirstOrDefault();
                        //已禁用策略校验
                        if (barSys.FDELETED.ToBoolean())
                        {
                            res.Message = string.Format("条码【{0}】已禁用!", barcode.FBARCODE);
                            return res;
                        }
                        //判断在系统中是否已入柜
                        if (barSys.FBARTYPE.ToInt() < (int)BarcodeType.Box)
                        {
                            // Only codes whose stored type ranks below BarcodeType.Box get the
                            // in-box and stock-status checks; unlike the in-stock path, submitted
                            // quantity is not compared with the stored one.
                            if (barSys.FINBOX.ToBoolean())
                            {
                                res.Message = string.Format("条码【{0}】不符规则，原因:已入箱!", barcode.FBARCODE);
                                return res;
                            }
                            //wms出入库单据: 必备条件: 检查 库存状态 是否满足规则
                            var statusMessage = CheckBill.CheckBarCodeStatus(tranType, barSys.FSTOCKSTATUS.ToInt(), barcode.FBARCODE);
                            if (!string.IsNullOrEmpty(statusMessage))
                            {
                                res.Message = statusMessage;
                                return res;
                            }
                        }
                    }
                    #endregion


                    // Loose codes go straight to waitSaveBarcodes, while a box contributes its
                    // contents instead; the box code itself is kept only in allBarcodeRelationList
                    // for the status update.
                    foreach (var barcode in request.barcodeList)
                    {
                        //满足以下条件的条码全部保存
                        //1.默认规则条码;2.虚拟条码;3.箱码内条码
                        allBarcodeRelationList.Add(barcode);

                        if (barcode.FSRCINFO == null)
                            barcode.FSRCINFO = new BD_BARCODERS2();
                        //箱码
                        if (barcode.FISBOX == 1)
                        {
                            // A box without contents stops the submit.
                            if (barcode.FBOXINFO == null || barcode.FBOXINFO.Count == 0)
                            {
                                res.Status = RetStatus.Failure;
                                res.Message = string.Format("箱码【{0}】内条码信息不存在！", barcode.FBARCODE);
                                return res;
                            }
                            //处理箱码中条码的信息
                            barcode.FBOXINFO.ForEach(boxBarcode =>
                            {
                                // Unlike the in-stock path, content codes keep their own stock,
                                // location and department instead of taking the box's.
                                allBarcodeRelationList.Add(boxBarcode);

                                if (boxBarcode.FSRCINFO == null)
                                    boxBarcode.FSRCINFO = new BD_BARCODERS2();
                            });
                            //箱码内的条码 输出 返回
                            waitSaveBarcodes.AddRange(barcode.FBOXINFO);
                        }
                        else
                        {
                            //普通条码 输出 返回
                            waitSaveBarcodes.Add(barcode);
                        }

                        //需要上游新增的条码 用来返回给调用端
                        newBarList.Add(barcode.FBARCODE);
                    }


                    //检查并处理 所有涉及上游扫码的可拆分条码
                    /*****************************************需要自动拆分的条码**********************************************/
                    List<string> splitSqlList = new List<string>();
                    // Material codes picked below their adjusted quantity are split, and ToList
                    // takes the matches before the loop renames any of them. For example,
                    // FADJUSTQTY 10 and FQTY 4 give RemainQty 6, with the original code listed at
                    // 10 and a blank new code at 4.
                    foreach (var barcode in waitSaveBarcodes.Where(o=>o.FBARTYPE == (int)BarcodeType.Material && o.FQTY < o.FADJUSTQTY).ToList())
                    {
                        //自动拆分
                        var splitInputDto = new SplitInputDto();
                        splitInputDto.IsAutoSplit = true; //自动拆分标识
                        splitInputDto.IsPickInventory = false;//控制产生子条码时，库存状态由分配所得，而不是由可拆分库存状态
                        splitInputDto.Barcode = barcode.FBARCODE;
                        splitInputDto.RemainQty = barcode.FADJUSTQTY - barcode.FQTY;
                        splitInputDto.SplitInfo = new List<SplitInputBarcodeInfo>()
                                    {
                                        new SplitInputBarcodeInfo()
                                        {
                                            Barcode = barcode.FBARCODE,
                                            Qty = barcode.FADJUSTQTY
                                        },
                                        new SplitInputBarcodeInfo()
                                        {
                                            Barcode = "",
                                            Qty = barcode.FQTY
                                        }
                                    };
                        //调用条码拆分函数
                        RetMessage autoSplitResult = await _barcodeService.SplitBarcode(splitInputDto);
                        // A failed split rejects the whole submit before anything is written.
                        if (autoSplitResult.Status != RetStatus.Success)
                        {
                            res.Status = RetStatus.Failure;
                            res.Message = string.Format("自动拆分条码【{0}】失败！", barcode.FBARCODE);
                            return res;
                        }

                        //输出
                        splitSqlList.AddRange(autoSplitResult.Data["sql"] as List<string>);
                        // The split's SQL is held in splitSqlList until after the headers, and the
                        // codes it returns are added to the list sent back to the caller.
                        newBarList.AddRange(autoSplitResult.Data["barcode"] as List<string>);
                        var newBarCode = barcode.FBARCODE;
                        // When the split reports exactly one new code, every waiting row with the
                        // old code is renamed to it, so the pick is booked on the new code; with
                        // any other count the original code is kept.
                        if ((autoSplitResult.Data["barcode"] as List<string>).Count == 1)
                        {
                            newBarCode = (autoSplitResult.Data["barcode"] as List<string>)[0];
                        }
                        waitSaveBarcodes.Where(o => o.FBARCODE == barcode.FBARCODE).ForEach((q) => q.FBARCODE = newBarCode);
                    }



                    #region 组装保存数据
                    //wms单据表头集合
                    Dictionary<string, HEAD> head_dic = new Dictionary<string, HEAD>();
                    //wms单据明细集合
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> entryDictionary = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    //wms单据条码明细集合
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> entry2Dictionary = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    //写表前组装数据: 财务组织、货主、保管者、仓库
                    var groupedBarcodes = waitSaveBarcodes
                        .GroupBy(b => new
                        {
                            FUSEFULDATE = b.FUSEFULDATE, //效期
                            FSTOCKSTATUSID = b.FSTOCKSTATUSID, //库存状态
                            FKEEPERTYPEID = b.FKEEPERTYPEID, //保管者类型
                            FKEEPERID = b.FKEEPERID, //保管者
                            FOWNERTYPEID = b.FOWNERTYPEID, //货主类型
                            FOWNERID = b.FOWNERID, //货主
                            FID = b.FID,//公司
                            FPRODUCTID = b.FPRODUCTID,//产线
                            FPRODUCTNO = b.FPRODUCTNO,//产线编码
                            FSRCFORMID = b.FSRCFORMID,
                            FSRCBILLNO = b.FSRCBILLNO,
                            FSRCID = b.FSRCID,
                            FDEPTID = b.FDEPTID,
                            FMATERIALID = b.FMATERIALID,

                            FITEMNUMBER = b.FITEMNUMBER,
                            FKFDATE = b.FKFDATE, //生产日期
                            FSTOCKID = b.FSTOCKID, //仓库
                            FSTOCKLOCID = b.FSTOCKLOCID, //库位
                            FUNITID = b.FUNITID, //单位
                            FBASEUNITID = b.FBASEUNITID, //基本单位
                            FSECUNITID = b.FSECUNITID, //辅助单位
                            FLOT = b.FLOT, //批号
                            FAUXPROPID = b.FAUXPROPID //辅助属性
                        })
                        .Select(g => new BarCodeMsg<BD_BARCODERS2>()
                        {
                            FUSEFULDATE = g.Key.FUSEFULDATE, //效期
                            FSTOCKSTATUSID = g.Key.FSTOCKSTATUSID, //库存状态
                            FKEEPERTYPEID = g.Key.FKEEPERTYPEID, //保管者类型
                            FKEEPERID = g.Key.FKEEPERID, //保管者
                            FOWNERTYPEID = g.Key.FOWNERTYPEID, //货主类型
                            FOWNERID = g.Key.FOWNERID, //货主
                            FID = g.Key.FID,//公司
                            FPRODUCTID = g.Key.FPRODUCTID,//产线
                            FPRODUCTNO = g.Key.FPRODUCTNO,//产线编码
                            FSRCFORMID = g.Key.FSRCFORMID,
                            FSRCBILLNO = g.Key.FSRCBILLNO,
                            FSRCID = g.Key.FSRCID,
                            FDEPTID = g.Key.FDEPTID,
                            FSRCINFO = new BD_BARCODERS2(),
                            FMATERIALID = g.Key.FMATERIALID,

                            FITEMNUMBER = g.Key.FITEMNUMBER,
                            FKFDATE = g.Key.FKFDATE, //生产日期
                            FSTOCKID = g.Key.FSTOCKID, //仓库
                            FSTOCKLOCID = g.Key.FSTOCKLOCID, //库位
                            FUNITID = g.Key.FUNITID, //单位
                            FBASEUNITID = g.Key.FBASEUNITID, //基本单位
                            FSECUNITID = g.Key.FSECUNITID, //辅助单位
                            FLOT = g.Key.FLOT, //批号
                            FAUXPROPID = g.Key.FAUXPROPID, //辅助属性

                            FQTY = g.Sum(q => q.FQTY),
                            FBASEQTY = g.Sum(q => q.FBASEQTY),
                            FSECUNITQTY = g.Sum(q => q.FSECUNITQTY)
                        }).ToList();

                    //新单 - 上游无单据信息 - 以组织 + 来源单据类型 + 申请部门 来生成1张单据
                    var noSourceGroupByFORM = waitSaveBarcodes
                        .Where(o => StringExtensions.IsNullOrWhiteSpace(o.FSRCFORMID))
                        .GroupBy(b => new { b.FSRCFORMID, b.FDEPTID }).ToList();
                    // Only barcodes with a blank FSRCFORMID become bills here, one per department;
                    // null, empty and whitespace values of FSRCFORMID are different keys, so each
                    // forms its own bill.
                    foreach (var item in noSourceGroupByFORM)
                    {
                        // A non-empty return is an error message; otherwise billTypeID holds the
                        // bill type for this group's FSRCFORMID.
                        res.Message = _simpleProductionRepository.GetBillType(item.Key.FSRCFORMID, string.Empty, selBList, out billTypeID);
                        if (!string.IsNullOrEmpty(res.Message))
                        {
                            return res;
                        }

                        // The GUID key links header, totals and barcode rows and becomes the
                        // header's FINTERID.
                        string key = System.Guid.NewGuid().ToStringEx();

                        head_dic.Add(key, new HEAD()//写头表
                        {
                            FBILLTYPEID = billTypeID,
                            FINTERID = key,
                            FTYPEID = 2,
                            FDEPTID = item.Key.FDEPTID,
                            FTRANTYPE = tranType,
                            FISSYNTOERP = selBList.FirstOrDefault().FCANSYNERP, //是否可以同步ERP
                            FISNOWSYNERP = selBList.FirstOrDefault().FCHECKERPSTOCK, //是否实时同步
                            FCOMPANYID = request.orgID
                        });

                        // groupedBarcodes totals waitSaveBarcodes over every stock field plus the
                        // product and source fields, summing the three quantities, and this bill
                        // takes the totals and individual codes matching its group key. For
                        // example, two codes of one material, lot and location with 3 and 2 give
                        // one total row of 5 and two barcode rows.
                        entryDictionary.Add(key, groupedBarcodes.Where(o => o.FSRCFORMID == item.Key.FSRCFORMID && o.FDEPTID == item.Key.FDEPTID).ToList());//写明细表
                        entry2Dictionary.Add(key, waitSaveBarcodes.Where(o => o.FSRCFORMID == item.Key.FSRCFORMID && o.FDEPTID == item.Key.FDEPTID).ToList());//写条码明细表
                    }
                    #endregion


                    #region 组装提交事务语句
                    //声明sql语句集合
                    List<string> exeSqlStrList = new List<string>();

                    //库存数据 变更 关联流程中的未出/未入
                    string inventoryMessage = APPWmsCommonFunc.CalculateInventory<BD_BARCODERS2>(context, request.orgID,  groupedBarcodes, false, ref exeSqlStrList);
                    // CalculateInventory has already appended its statements to exeSqlStrList
                    // through ref, so the inventory changes run first; the flag is false here,
                    // while the in-stock path passes true. A non-blank return stops the submit.
                    if (!inventoryMessage.IsNullOrWhiteSpace())
                    {
                        res.Message = inventoryMessage;
                        return res;
                    }
                    //组装sql语句 入库明细表头赋值
                    int entryID = 1;
                    string sqlStr = string.Empty;
                    var updateBarcodeList = new Dictionary<string, TBarStatus>();
                    // entryID restarts at 1 for each bill. AddPickMtrlEntrySql receives it by ref,
                    // so whatever value the helper leaves is used for the next total row, and
                    // anything it adds to exeSqlStrList precedes this bill's header insert.
                    foreach (var head in head_dic)
                    {
                        //通过条码绑定来源单据扣减
                        entryID = 1;
                        if (entryDictionary.Any(o => o.Key.Equals(head.Key)))
                        {
                            var entry = entryDictionary.First(o => o.Key.Equals(head.Key));
                            if (entry.Value != null)
                                entry.Value.ForEach(bar =>
                                {
                                    // The totals are new objects built from groupedBarcodes, so
                                    // these FPARENTID and FENTRYID values do not reach the
                                    // individual codes.
                                    bar.FPARENTID = head.Key;
                                    bar.FENTRYID = entryID.ToString();
                                    AddPickMtrlEntrySql(bar, head, ref entryID, exeSqlStrList);
                                });
                        }

                        //有通过非条码绑定来源单据则不扣减
                        entryID = 1;
                        // Individual codes are numbered only if at least one of them already
                        // carries a non-blank FENTRYID; otherwise their FPARENTID and FENTRYID
                        // stay as submitted.
                        if (entry2Dictionary.Any(o => o.Key.Equals(head.Key) && o.Value.Any(d => !d.FENTRYID.IsNullOrWhiteSpace())))
                        {
                            var entry2 = entry2Dictionary.First(o => o.Key.Equals(head.Key) && o.Value.Any(d => !d.FENTRYID.IsNullOrWhiteSpace()));
                            if (entry2.Value != null)
                                entry2.Value.ForEach(bar =>
                                {
                                    bar.FPARENTID = head.Key;
                                    bar.FENTRYID = entryID.ToString();
                                    entryID = entryID + 1;
                                });
                        }

                        // Set before CreateBillNo, which builds the bill number from the header
                        // row; uses the request FDate if given, otherwise now.
                        head.Value.FDATE = request.FDate.IsNullOrEmpty() ? DateTime.Now : Convert.ToDateTime(request.FDate);

                        head.Value.FBILLNO = _simpleProductionRepository.CreateBillNo(context,CheckBill.NewDataRow(head.Value), 1);

                        // Header texts pass through EscapeSqlText. The creation and check dates
                        // come from DateTime.Now on this server rather than the database clock,
                        // and FSTOCKERID is empty when OperatorIdDic has no WHY entry.
                        sqlStr = $@"INSERT INTO T_SP_PICKMTRL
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
                               '{Guid.NewGuid().ToStringEx()}',
                               '{head.Key}',
                               '{EscapeSqlText(head.Value.FBILLTYPEID)}',
                               '{EscapeSqlText(head.Value.FBILLNO)}',
                               '{head.Value.FDATE}',
                               '{head.Value.FTYPEID}',
                               '{EscapeSqlText(head.Value.FDEPTID)}',
                               '{EscapeSqlText(head.Value.FCOMPANYID)}',
                                {40},
                               '{DateTime.Now.ToDateTime()}',
                               '{this.LoginInfo.UserID}',
                               '{DateTime.Now.ToDateTime()}',
                               '{this.LoginInfo.UserID}',
                               '{LoginInfo.UserID}',
                               '{EscapeSqlText(head.Value.FCOMPANYID)}',
                               'ORG_Organizations',
                               '{EscapeSqlText(head.Value.FCOMPANYID)}',
                               '{(LoginInfo.OperatorIdDic.ContainsKey("WHY") ? LoginInfo.OperatorIdDic["WHY"] : "")}'
                           )";
                        exeSqlStrList.Add(sqlStr);
                    }
                    //更新关联条码
                    allBarcodeRelationList.Where(o => !updateBarcodeList.ContainsKey(o.FBARCODE)).ForEach(o => updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                    {
                        FSTOCKID = o.FSTOCKID,
                        FSTOCKLOCID = o.FSTOCKLOCID,
                        FISBOX = o.FISBOX == 1,
                        FSTOCKSTATUSID = o.FSTOCKSTATUSID
                    }));
                    // Split statements run after all header statements and before the barcode
                    // status updates.
                    if (splitSqlList.Count > 0)
                    {
                        exeSqlStrList.AddRange(splitSqlList);
                    }
                    // updateBarcodeList is filled from allBarcodeRelationList with one entry per
                    // barcode, first occurrence winning, so box codes, their contents and renamed
                    // split codes all receive the pick status.
                    exeSqlStrList.AddRange(CheckBill.UpdateBarStatus(tranType, updateBarcodeList));
                    #endregion

                    //从流程中提取必须保存立即同步ERP的 单据ID
                    List<string> needNowSyn = new List<string>();
                    // Here the header keys (the FINTERID GUIDs) are collected for ERP sync,
                    // whereas the in-stock path collects bill numbers.
                    head_dic.Where(o => o.Value.FISSYNTOERP).ForEach((q) => needNowSyn.Add(q.Key));

                    // Runs all statements in one transaction; 0 affected rows is treated as a
                    // failed save and, with no early return, reaches the final return with Status
                    // Failure.
                    var rows = await _simpleProductionRepository.ExecuteTransactionAsync(context, exeSqlStrList);
                    if (rows == 0)
                    {
                        res.Status = RetStatus.Failure;
                        res.Message = "简单生产领料异常：保存单据时出现异常！";
                    }
                    else
                    {
                        // The bills are committed by now, so a failed or null ERP result still
                        // reports Success, with the bill numbers and the ERP message in Data.
                        if (needNowSyn.Count > 0)
                        {
                            ToERPResult erpRet = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, request.TranType, needNowSyn);
                            if (erpRet == null || erpRet.ExecuteResult == false)
                            {
                                res.Status = RetStatus.Success; //保存成功
                                res.Data.Add("data", "WMS单号【" + string.Join(";", head_dic.Select(o => o.Value.FBILLNO).ToList()) + "】简单生产领料成功,同步ERP失败：" + erpRet?.Message);
                                return res;
                            }
                        }
                        res.Status = RetStatus.Success;
                        res.Data.Add("data", "简单生产领料成功！");
                        // Returns the submitted top-level codes plus any codes created by
                        // auto-splitting.
                        res.Data.Add("request.barcodeList", newBarList);
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions become Failure with their message; the await using block has already
                // disposed the context.
                res.Status = RetStatus.Failure;
                res.Message = "简单生产领料异常：" + ex.Message;
            }
            //返回
            return res;
        }
    }
}
