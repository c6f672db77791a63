/*
 * Checks a request that looks up a source bill, for the handheld warehouse screens. When the
 * FUSEWMS_QMFLOW parameter is on, receiving and delivery notices must already have inspection
 * records before any data is returned. It then loads the source bill rows through
 * CheckBill.GetSoureBillData and checks production inbound bills for started orders. The result is
 * a RetMessage: "data1" holds the full rows, and "data2" holds a distinct header list whose
 * columns depend on the target type. One APPServerContext is opened per call and disposed in the
 * finally block on every exit path.
 */
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public partial class SelBillRepository : RepositoryBase<Domain.Interface.BaseEntity>, ISelBillRepository
    {
        /// <summary>
        /// Reads the keys sourceTranType, sourceBillNO (note the capital "NO"), tranType and orgID.
        /// Bad input never throws: every validation or business failure returns jsonRet with Status
        /// still Failure and a message. orgID is not checked here and is passed unchanged to the
        /// query builder.
        /// </summary>
        public async Task<RetMessage> QuerySourceBillInfo(JObject data)
        {
            string retData = string.Empty;
            // The result starts as a failure with an empty Data dictionary, so every early return
            // below only needs to set Message; Status becomes Success only at the very end.
            RetMessage jsonRet = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            // The context is bound to the logged-in user's database alias and user ID. The finally
            // block disposes it, including when a query throws or the method returns early.
            APPServerContext context = new APPServerContext(this.LoginInfo.DBAias, this.LoginInfo.UserID);
            try
            {
                #region 传参判空

                // Both type codes are upper-cased here, so the later switch and equality tests
                // match regardless of how the client cased them.
                string sourceTranType = data["sourceTranType"].ToStringEx().ToUpper();
                string sourceBillNo = data["sourceBillNO"].ToStringEx();
                string tranType = data["tranType"].ToStringEx().ToUpper();
                string orgID = data["orgID"].ToStringEx();

                //getMultipleSource 入库单获取T_SOURCEBILLTYPE多类型接口字段时，源单类型传参：SP_INSTOCK
                //getSalMultipleSource 出库单获取T_SOURCEBILLTYPE多类型接口字段时，源单类型传参：SP_OUTSTOCK
                if (sourceTranType.ToUpper() != "SP_INSTOCK" && sourceTranType.ToUpper() != "SP_OUTSTOCK")
                {
                    // A blank source type is rejected. The two multi-type codes SP_INSTOCK and
                    // SP_OUTSTOCK are not blank, so they pass straight through.
                    if (sourceTranType.IsNullOrWhiteSpace())
                    {
                        jsonRet.Message = "传参类型错误，源单类型信息为空";
                        return jsonRet;
                    }
                }
                if (sourceBillNo.IsNullOrWhiteSpace())
                {
                    jsonRet.Message = "传参类型错误，源单编号信息为空";
                    return jsonRet;
                }
                if (tranType.IsNullOrWhiteSpace())
                {
                    jsonRet.Message = "传参类型错误，目标单据信息为空";
                    return jsonRet;
                }
                #endregion

                #region 构造源单列表信息
                //开启质检管理流程
                Hashtable PBCursor = context.PBValue("FUSEWMS_QMFLOW,L,;");
                // The inspection gate runs only when this system parameter reads as true;
                // otherwise the method goes straight to loading the source bill.
                if (PBCursor["FUSEWMS_QMFLOW"].ToBoolean())
                {
                    // Single quotes in the bill number are doubled so it can sit inside the quoted
                    // string literals of the concatenated SQL below.
                    string sqlBillNo = sourceBillNo.Replace("'", "''");
                    //仅对收料通知单，送料通知单下推的入库单（生产入库SP_INSTOCK，委外入库SP_OUTSTOCK）
                    // 和发货通知单下推的出库单（销售出库SP_OUTSTOCK）需要进行抽检判断
                    switch (sourceTranType.ToUpper())
                    {
                        case "PUR_RECEIVEBILL":
                            // Because the WHERE clause filters on a T02 column, rows without a
                            // matching header are dropped, so only entries of this bill number
                            // come back.
                            DataTable T_PUR_RECEIVEENTRY = context.Database.SqlQuery(@"SELECT T01.* FROM T_PUR_RECEIVEENTRY T01
                                                                            LEFT JOIN T_PUR_RECEIVE T02 ON T02.FINTERID=T01.FINTERID
                                                                            WHERE T02.FBILLNO='" + sqlBillNo + "'");
                            for (int i = 0; i < T_PUR_RECEIVEENTRY.Rows.Count; i++)
                            {
                                DataRow bd = T_PUR_RECEIVEENTRY.Rows[i];
                                if (bd["FCHECKINCOMING"].ToBoolean())
                                {
                                    DataTable T_BD_QM_CL = context.Database.SqlQuery(@"SELECT * FROM T_BD_QM_CL
                                                                            WHERE FSRCBILLNO='" + sqlBillNo + "' " +
                                                                            "AND FSRCENTRYID='" + bd["FENTRYID"].ToStringEx().Replace("'", "''") + @"'
                                                                            AND FLAUTYPE='1'");
                                    if (T_BD_QM_CL.Rows.Count == 0)
                                    {
                                        jsonRet.Message = "该收料通知单存在未生成检验单,无法入库";
                                        return jsonRet;
                                    }
                                }
                            }
                            break;
                        // Delivery notice: the same rule as above, keyed on the FCHECKSENDING flag
                        // and inspection records with FLAUTYPE '4'.
                        case "SAL_DELIVERYNOTICE":
                            DataTable T_SAL_DELIVERYNOTICEENTRY = context.Database.SqlQuery(@"SELECT T01.* FROM T_SAL_DELIVERYNOTICEENTRY T01
                                                                            LEFT JOIN T_SAL_DELIVERYNOTICE T02 ON T02.FINTERID=T01.FINTERID
                                                                            WHERE T02.FBILLNO='" + sqlBillNo + "'");
                            for (int i = 0; i < T_SAL_DELIVERYNOTICEENTRY.Rows.Count; i++)
                            {
                                DataRow bd = T_SAL_DELIVERYNOTICEENTRY.Rows[i];
                                if (bd["FCHECKSENDING"].ToBoolean())
                                {
                                    DataTable T_BD_QM_CL = context.Database.SqlQuery(@"SELECT * FROM T_BD_QM_CL
                                                                            WHERE FSRCBILLNO='" + sqlBillNo + "' " +
                                                                            "AND FSRCENTRYID='" + bd["FENTRYID"].ToStringEx().Replace("'", "''") + @"'
                                                                            AND FLAUTYPE='4'");
                                    if (T_BD_QM_CL.Rows.Count == 0)
                                    {
                                        jsonRet.Message = "该发货通知单存在未生成检验单,无法发货";
                                        return jsonRet;
                                    }
                                }
                            }
                            break;
                        // All other source types skip the inspection check entirely.
                        default:
                            break;
                    }
                }

                //获取源单信息
                List <SOURCEBILLINFO> sourceList = await context.Database.SqlQueryAsync<SOURCEBILLINFO>(CheckBill.GetSoureBillData(orgID, tranType, sourceTranType, sourceBillNo, 0));

                // A null or empty result from the source bill query ends the call with "not found"
                // before any data is added.
                if (sourceList == null || sourceList.Count <= 0)
                {
                    jsonRet.Message = "源单信息未找到";
                    return jsonRet;
                }

                //如果是生产入库，检查源单中是否有已开工的订单
                if (tranType.ToUpper()== "PRD_INSTOCK")
                {
                    // For production inbound, at least one row must have FBSTATUS of 4 or more.
                    // This filtered list only gates the call; data1 still receives every row,
                    // including ones below 4.
                    var hisSourceBill = sourceList.Where(o => o.FBSTATUS >= 4).ToList();
                    if (hisSourceBill == null || hisSourceBill.Count <= 0)
                    {
                        jsonRet.Message = "生产入库异常：源单【" + sourceBillNo + "】中没有已经开工的订单!";
                        return jsonRet;
                    }
                }


                // data1 always carries the complete rows whatever the target type; exactly one
                // data2 entry is added by the switch below.
                jsonRet.Data.Add("data1", sourceList);
                #endregion

                // Distinct on an anonymous type compares every projected property. For example,
                // five detail rows of one order with identical header fields collapse into one
                // data2 entry.
                switch (tranType.ToUpper())
                {
                    case "SUB_PICKMTRL":   //委外领料
                    case "PRD_PICKMTRL":   //生产领料
                    case "PRD_FEEDMTRL":   //生产投料
                        // Picking and feeding bills get the shared header fields plus the BOM and
                        // product fields that the list hides and the detail screen uses for
                        // initial values.
                        var billList = sourceList.Select(p =>new {
                            //界面上相同字段
                            FSRCBILLNO = p.FSRCBILLNO, 
                            FMOBILLNO = p.FMOBILLNO, 
                            FMOENTRYID = p.FMOENTRYID, 
                            FCUSTID = p.FCUSTID, 
                            FCUSTNAME = p.FCUSTNAME, 
                            FDEPTID = p.FDEPTID, 
                            FDEPTNAME = p.FDEPTNAME, 
                            FSUPPLYID = p.FSUPPLYID, 
                            FSUPPLYNAME = p.FSUPPLYNAME,
                            //列表上隐藏的字段（用于明细带初始化）
                            FPPBOMBILLNO = p.FPPBOMBILLNO, 
                            FPRODUCTNUMBER = p.FPRODUCTNUMBER, 
                            FPRODUCTNAME = p.FPRODUCTNAME, 
                            FPRODUCTSPEC = p.FPRODUCTSPEC
                        }).Distinct().ToList();
                        jsonRet.Data.Add("data2", billList);
                        break;
                    // Return-material bills use exactly the same fourteen-field projection as
                    // picking.
                    case "SUB_RETURNMTRL":   //委外退料
                    case "PRD_RETURNMTRL":   //生产退料
                        var billList1 = sourceList.Select(p => new
                        {
                            //界面上相同字段
                            FSRCBILLNO = p.FSRCBILLNO,
                            FMOBILLNO = p.FMOBILLNO,
                            FMOENTRYID = p.FMOENTRYID,
                            FCUSTID = p.FCUSTID,
                            FCUSTNAME = p.FCUSTNAME,
                            FDEPTID = p.FDEPTID,
                            FDEPTNAME = p.FDEPTNAME,
                            FSUPPLYID = p.FSUPPLYID,
                            FSUPPLYNAME = p.FSUPPLYNAME,
                            //列表上隐藏的字段（用于明细带初始化）
                            FPPBOMBILLNO = p.FPPBOMBILLNO,
                            FPRODUCTNUMBER = p.FPRODUCTNUMBER,
                            FPRODUCTNAME = p.FPRODUCTNAME,
                            FPRODUCTSPEC = p.FPRODUCTSPEC
                        }).Distinct().ToList();
                        jsonRet.Data.Add("data2", billList1);
                        break;
                    // Subcontract supplement and return bills get only the nine shared header
                    // fields, without the BOM and product fields.
                    case "STK_OEMPICK":   //委外补料
                    case "STK_OEMRETURNSTOCK":   //委外退货
                        var billList2 = sourceList.Select(p => new
                        {
                            //界面上相同字段
                            FSRCBILLNO = p.FSRCBILLNO,
                            FMOBILLNO = p.FMOBILLNO,
                            FMOENTRYID = p.FMOENTRYID,
                            FCUSTID = p.FCUSTID,
                            FCUSTNAME = p.FCUSTNAME,
                            FDEPTID = p.FDEPTID,
                            FDEPTNAME = p.FDEPTNAME,
                            FSUPPLYID = p.FSUPPLYID,
                            FSUPPLYNAME = p.FSUPPLYNAME
                        }).Distinct().ToList();
                        jsonRet.Data.Add("data2", billList2);
                        break;
                    // Transfers from a production order or subcontract request get the full
                    // projection. The break inside the if matters: without it, the Add below would
                    // run too, and Dictionary.Add would throw on the duplicate "data2" key.
                    case "STK_TRANSFERMANAGE":
                        if (sourceTranType.ToUpper()== "PRD_MO" || sourceTranType.ToUpper() == "SUB_SUBREQORDER")
                        {
                            var billList3 = sourceList.Select(p => new
                            {
                                //界面上相同字段
                                FSRCBILLNO = p.FSRCBILLNO,
                                FMOBILLNO = p.FMOBILLNO,
                                FMOENTRYID = p.FMOENTRYID,
                                FCUSTID = p.FCUSTID,
                                FCUSTNAME = p.FCUSTNAME,
                                FDEPTID = p.FDEPTID,
                                FDEPTNAME = p.FDEPTNAME,
                                FSUPPLYID = p.FSUPPLYID,
                                FSUPPLYNAME = p.FSUPPLYNAME,
                                //列表上隐藏的字段（用于明细带初始化）
                                FPPBOMBILLNO = p.FPPBOMBILLNO,
                                FPRODUCTNUMBER = p.FPRODUCTNUMBER,
                                FPRODUCTNAME = p.FPRODUCTNAME,
                                FPRODUCTSPEC = p.FPRODUCTSPEC
                            }).Distinct().ToList();
                            jsonRet.Data.Add("data2", billList3);
                            break;
                        }
                        // Transfers from any other source type get only bill number, order number
                        // and order entry ID.
                        jsonRet.Data.Add("data2", sourceList.Select(p => new
                        {
                            //界面上相同字段
                            FSRCBILLNO = p.FSRCBILLNO,
                            FMOBILLNO = p.FMOBILLNO,
                            FMOENTRYID = p.FMOENTRYID
                        }).Distinct().ToList());
                        break;
                    // Every other target type gets the same three-field projection as the plain
                    // transfer case.
                    default:
                        var templist = sourceList.Select(p => new
                        {
                            //界面上相同字段
                            FSRCBILLNO = p.FSRCBILLNO,
                            FMOBILLNO = p.FMOBILLNO,
                            FMOENTRYID = p.FMOENTRYID
                        }).Distinct().ToList();
                        jsonRet.Data.Add("data2", templist);
                        break;
                }
                // Success is set only here, after data1 and data2 have both been added.
                jsonRet.Status = RetStatus.Success;
                return jsonRet;
            }
            finally
            {
                // Disposes the context on every path out of the try block.
                if (context != null) context.Dispose();
            }

        }

    }
}
