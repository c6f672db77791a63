/*
 * Supports the review ("复核") of warehouse bills: it lists the bill types that can be reviewed,
 * loads a bill's material lines, validates a scanned barcode against the bill, and commits a
 * reviewed bill. QueryBillInfo and CheckSubmit both read bill lines through
 * SearchBillMaterialInfoByNo, which gets the physical table names from AllTableCode and the
 * bill-template rows. QueryBarCode checks one scan against the barcode master and returns a
 * BarCodeMsg; for a box it also lists the child barcodes. CheckSubmit takes a list of the same
 * BarCodeMsg shape, re-reads barcode state, matches summed scan quantities to bill lines, queues
 * SQL statements and runs them in one transaction, then may push the bill to ERP. Every method
 * opens its own APPServerContext from LoginInfo, and string values enter SQL text only after
 * passing through SqlText.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// 复合单据操作(方法接口)
    /// </summary>
    [MapTo(typeof(IBillHandleRepository), ServiceLifetime.Transient)]
    public class BillHandleRepository : RepositoryBase<BaseEntity>, IBillHandleRepository
    {
        #region  查询操作

        /// <summary>
        /// 查询已完成单据列表
        /// </summary>
        /// <returns></returns>
        public async Task<List<TRAN_INFO>> QuerySelBill()
        {
            // Lists the distinct destination bill types from T_BOS_SELBILL rows with FSTATUS 40,
            // FISUSE 1, FDELETED 0 and a non-blank FDESTTRANTYPE. Because the join to
            // SYS_BILLTEMPLATE is a left join, a type whose template is missing still appears,
            // with a null FTRANTYPENAME. DISTINCT merges several source-to-destination rows that
            // share one destination into a single entry, and the list is sorted by type code.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                string sql = @"SELECT DISTINCT
                        T01.FDESTTRANTYPE AS FTRANTYPE
                        ,T02.FNAME AS FTRANTYPENAME 
                        FROM T_BOS_SELBILL T01
                        LEFT JOIN SYS_BILLTEMPLATE T02 ON T01.FDESTTRANTYPE = T02.FNUMBER 
                        WHERE T01.FSTATUS = 40 AND T01.FISUSE=1 AND T01.FDELETED=0 AND ISNULL(T01.FDESTTRANTYPE, '') !=''
                        ORDER BY T01.FDESTTRANTYPE";
                // Only the two aliased columns FTRANTYPE and FTRANTYPENAME are selected for
                // TRAN_INFO. An empty list comes back when no row qualifies.
                var retData = await context.Database.SqlQueryAsync<TRAN_INFO>(sql);
                return retData;
            }
        }

        /// <summary>
        /// 获取单据信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<RetMessage> QueryBillInfo(JObject data)
        {
            // Loads the material lines of one bill for review. It returns them as a DataTable
            // under the "data" key only when four things hold: the bill's template exists, the
            // bill is found, the FSTATUS of its first line is 40 or 0, and its FTYPEID is 1. Each
            // failed check returns early with Status still Failure and a message. Exceptions
            // raised inside SearchBillMaterialInfoByNo, such as a template with blank table names,
            // are not caught here.
            string retData = string.Empty;
            // The result starts as a failure with an empty dictionary payload. Only the last path
            // sets Status to Success, so every early return reports failure.
            RetMessage jsonRet = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // tranType is upper-cased so that it compares against the upper-cased template
                // numbers. The JSON key read here is "billNO", spelled differently from the
                // "billNo" key that QueryBarCode reads.
                string tranType = data["tranType"].ToStringEx().ToUpper();//单据类型
                string billNo = data["billNO"].ToStringEx();//单据编号
                string orgID = data["orgID"].ToStringEx();//组织内码

                // A blank bill type or bill number stops the method before any SQL runs.
                if (tranType.IsNullOrWhiteSpace())
                {
                    jsonRet.Message = "传参类型错误，单据信息为空";
                    return jsonRet;
                }
                if (billNo.IsNullOrWhiteSpace())
                {
                    jsonRet.Message = "传参类型错误，源单编号信息为空";
                    return jsonRet;
                }

                //第一步:查询单据信息
                var billTableInfo = context.Database.SqlQuery(@"SELECT A.FNUMBER,B.FSTYPE,B.FNAME,B.FTABLEID,C.FNUMBER AS TABLECODE,C.FNAME AS TABLENAME 
                                                                    FROM SYS_BILLTEMPLATE A
                                                                    LEFT JOIN SYS_BILLTEMPLATEENTRY B ON B.FINTERID = A.FINTERID
                                                                    LEFT JOIN SYS_TABLEDESCRIPTION C ON C.FINTERID = B.FTABLEID
                                                                    WHERE UPPER(A.FNUMBER) = '" + SqlText(tranType) + "'");
                // The template query result serves only as an existence check. AllTableCode
                // repeats the same lookup inside SearchBillMaterialInfoByNo, and there a missing
                // template throws instead of returning a message.
                if (billTableInfo == null || billTableInfo.Rows.Count < 1)
                {
                    jsonRet.Message = "当前选择的单据配置信息不存在！";
                    return jsonRet;
                }
                //第二步：获取单据信息
                var dtBillMaterial = SearchBillMaterialInfoByNo(context, tranType, billNo);
                // One row comes back per entry line of the bill. Zero rows means no bill with this
                // number exists, or it is flagged as deleted (the query filters on FDELETED=0).
                if (dtBillMaterial == null || dtBillMaterial.Rows.Count < 1)
                {
                    jsonRet.Message = "未查到单据编号为" + billNo + "的信息！";
                    return jsonRet;
                }
                // Status and entry type are header fields repeated on every line, so reading row 0
                // is enough. Only the text values "40" and "0" are accepted; any other FSTATUS
                // ends the review here.
                if (dtBillMaterial.Rows[0]["FSTATUS"].ToStringEx() != "40" && dtBillMaterial.Rows[0]["FSTATUS"].ToStringEx() != "0")
                {
                    jsonRet.Message = "编号为" + billNo + "的单据非新增或审核状态,无法复核！";
                    return jsonRet;
                }
                // FTYPEID must be 1. The message treats any other entry type as not
                // material-based, so such a bill cannot be reviewed this way.
                if (dtBillMaterial.Rows[0]["FTYPEID"].ToInt() != 1)
                {
                    jsonRet.Message = "编号为" + billNo + "的单据录入类型非物料,无法复核！";
                    return jsonRet;
                }


                ((Dictionary<string, object>)jsonRet.Data).Add("data", dtBillMaterial);
                // On success the payload holds the raw DataTable, so every selected column,
                // including FINTERID and the source-bill fields, goes back to the caller.
                jsonRet.Status = RetStatus.Success;
                return jsonRet;
            }
        }

        /// <summary>
        /// 查询条码信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<RetMessage> QueryBarCode(JObject data)
        {
            // Validates one scanned code for the bill under review and returns a BarCodeMsg that
            // describes it. The code is first normalised through GetAnalysisBarCode and then
            // checked in a fixed order: stock-count duplicates, master record, material, owner and
            // keeper, organisation, stock status, box flags, barcode type, batch, shelf life, and
            // stock-count range. A box code is then expanded into the children listed in its XML,
            // and each child is checked again. Finally, when the FUSEINVENTORYQTY parameter is on,
            // a box's quantities can be replaced by available inventory. Most failures return a
            // message with Status Failure; one stock-status rejection is thrown as O3AppException
            // instead.
            RetMessage jsonRet = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // default(DateTime) stored in a nullable still holds a value, DateTime.MinValue,
                // not null. It stays that way for a non-box code whose material has no shelf-life
                // control, and that value is what gets formatted into FUSEFULDATE.
                DateTime? usefulDate = default(DateTime);

                string barcode = data["barCode"].ToStringEx().Trim();//条码号
                // isExit comes from the caller and says whether this code is already among the
                // scanned ones. It is read only inside the barcode-type switch below.
                bool isExit = data["isExit"].ToBoolean();//已扫编码集合
                string tranType = data["tranType"].ToStringEx().ToUpper();//单据类型
                string billNo = data["billNo"].ToStringEx();//单据编号
                string orgID = data["orgID"].ToStringEx();//组织内码
                // Every later query and message uses the value that GetAnalysisBarCode returns for
                // this bill type, not the raw scanned text.
                barcode = GetAnalysisBarCode(context, barcode, tranType);

                // For a stock-count bill (STK_STOCKDIFF), a code already recorded in
                // T_STK_STOCKSCHEMEENTRY3 under this scheme's FBILLNO is refused before any other
                // check runs.
                if (tranType.Equals("STK_STOCKDIFF"))
                {
                    DataTable checkDt = context.Database.SqlQuery(@"SELECT S.UID
                                                                 FROM T_STK_STOCKSCHEMEENTRY3 S
                                                                 JOIN T_STK_STOCKSCHEME B ON S.FINTERID=B.FINTERID
                                                                 WHERE B.FBILLNO='" + SqlText(billNo) + "' AND S.FBARCODE='" + SqlText(barcode) + "'");
                    if (checkDt != null && checkDt.Rows.Count > 0)
                    {
                        jsonRet.Message = "该条码已被盘点";
                        return jsonRet;
                    }
                }


                //条码表信息
                string sql = @"SELECT
                         S.FCOMPANYID
                        ,S.FSECUNITQTY --辅助单位数量
                        ,S.FSECUNITID --辅助单位
						,S13.FNAME AS FSECUNITNAME --辅助单位名称
                        ,S.FOWNERTYPEID
                        ,S.FOWNERID
                        ,S.FKEEPERTYPEID
                        ,S.FKEEPERID
                        ,S.FBARCODE--条码
                        ,S.FDELETED--是否禁用
                        ,S.FKFDATE--保质日期
                        ,S.FUSEFULDATE--有效期至
                        ,S3.FKFPERIOD--保质天数
                        ,S3.FKFUNIT--保质期单位
                        ,S.FAUXPROPID--辅助属性
                        ,S.FINBOX--被装箱
                        ,S.FISBOX--箱码
                        ,S.FQTY--数量
                        ,S.FBASEQTY--基本数量
                        ,S.FUNITID--单位内码
                        ,S.FBARTYPE--条码类型
                        ,S.FBARCODESTATUS--条码状态(1=初始;2=收料)
                        ,S.FSTOCKSTATUS--库存状态(0.未入库 1.已入库  2.生产领料出库 3.销售出库 4.其他出库 5.委外调拨 8.已折分 9.已合并 10.已废弃)
                        ,S.FKID --打印来源(1=采购订单;2=生产订单;3=委外订单;4=库存;5=物料)
                        ,S.FLOT--批次
                        ,S.FMATERIALID--物料内码
                        ,S3.FNUMBER AS FITEMNUMBER --物料代码
                        ,S3.FNAME AS FITEMNAME--物料名称
                        ,S3.FISSECUNIT --启用辅助单位
                        ,S3.FISBATCHMANAGE--启用批次管理
                        ,S3.FISKFPERIOD--启用保质期管理
                        ,S3.FSPECIFICATION --规格型号
                        ,S3.FERPCLSID --物料属性
                        ,S3.FSUITE --是否套件
                        ,S3.FSTATUS AS FITEMSTATUS --物料状态
                        ,S3.FDELETED AS FITEMDELETED --物料是否禁用
                        ,S4.FNAME AS  FUNITNAME--单位名称
                        ,S.FBASEUNITID--基本单位
                        ,S5.FNAME AS FBASEUNITNAME--基本单位名称
                        ,S6.FINTERID AS FSUPPLYID  --供应商
                        ,S6.FNUMBER AS FSUPPLYNUMBER--供应商代码
                        ,S6.FNAME AS FSUPPLYNAME --供应商名称
                        ,S.FSTOCKID--仓库
                        ,S.FSTOCKLOCID--仓位
                        ,S7.FNUMBER AS FSCSTOCKNUMBER --仓库代码
                        ,S7.FNAME AS FSTOCKNAME --仓库名称
                        ,S7.FISOPENLOCATION --启用仓位管理
                        ,S8.FNUMBER AS FSCSPNUMBER --仓位代码
                        ,S8.FNAME AS FSTOCKLOCNAME --仓位名称
                        ,S10.FNAME AS FORGNAME
                        ,S11.FNAME AS FAUXPROPNAME
                        ,S.FSTOCKSTATUSID
                        ,S12.FNAME AS FSTOCKSTATUSNAME 
                        FROM T_BD_BARCODERS S
                        LEFT JOIN T_BD_MATERIAL S3(NOLOCK) ON S.FMATERIALID =S3.FINTERID 
                        LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                        LEFT JOIN T_BD_UNIT S5 ON S.FBASEUNITID = S5.FINTERID 
                        LEFT JOIN T_BD_SUPPLIER S6 ON S.FSUPPLYID=S6.FINTERID
                        LEFT JOIN T_BD_STOCK S7 ON S.FSTOCKID = S7.FINTERID 
                        LEFT JOIN T_BAS_FLEXVALUESDETAIL S8 ON S.FSTOCKLOCID = S8.FINTERID
                        LEFT JOIN SYS_ORGSTRUCTURE S10 on S.FCOMPANYID = S10.FINTERID 
                        LEFT JOIN T_BD_FLEXSITEMDETAILV S11 on S.FAUXPROPID = S11.FINTERID
                        LEFT JOIN T_BD_STOCKSTATUS S12 ON S.FSTOCKSTATUSID = S12.FNUMBER
						LEFT JOIN T_BD_UNIT S13 ON S.FSECUNITID = S13.FINTERID 
                        WHERE S.FBARCODE = '" + SqlText(barcode) + "'";
                // One query fetches the barcode master row together with material, unit, supplier,
                // stock, location, organisation, auxiliary-property and stock-status names. All
                // joins are left joins, so a missing reference gives null columns rather than
                // dropping the row.
                var myTable = context.Database.SqlQuery(sql);
                // CaseSensitive=false makes string comparisons inside this DataTable ignore case,
                // which matters for Select, filtering and sorting.
                myTable.CaseSensitive = false;
                // Exactly one master row must match. Both "none" and "several" are refused,
                // because every later check reads Rows[0].
                if (myTable == null || myTable.Rows.Count <= 0)
                {
                    jsonRet.Message = string.Format("条码【{0}】信息未找到", barcode);
                    return jsonRet;
                }
                if (myTable.Rows.Count > 1)
                {
                    jsonRet.Message = string.Format("条码【{0}】信息存在多条", barcode);
                    return jsonRet;
                }
                // The checks below run in order and stop at the first failure: disabled code, then
                // non-positive quantity, then non-positive base quantity.
                if (myTable.Rows[0]["FDELETED"].ToBoolean())
                {
                    jsonRet.Message = string.Format("条码【{0}】已禁用", barcode);
                    return jsonRet;
                }
                if (myTable.Rows[0]["FQTY"].ToDecimal() <= 0)
                {
                    jsonRet.Message = string.Format("条码【{0}】数量不能小于等于零", barcode);
                    return jsonRet;
                }
                if (myTable.Rows[0]["FBASEQTY"].ToDecimal() <= 0)
                {
                    jsonRet.Message = string.Format("条码【{0}】基本单位数量不能小于等于零", barcode);
                    return jsonRet;
                }
                // A kit material (FSUITE) is refused outright. The material must also have the
                // status ItemStatus.Ok and must not be disabled.
                if (myTable.Rows[0]["FSUITE"].ToBoolean()) //套件不能入库
                {
                    jsonRet.Message = string.Format("条码【{0}】对应的产品类型为套件", barcode);
                    return jsonRet;
                }
                if (myTable.Rows[0]["FITEMSTATUS"].ToInt() != (int)ItemStatus.Ok)
                {
                    jsonRet.Message = string.Format("条码【{0}】对应的产品未审核", barcode);
                    return jsonRet;
                }
                if (myTable.Rows[0]["FITEMDELETED"].ToBoolean())
                {
                    jsonRet.Message = string.Format("条码【{0}】对应的产品已禁用", barcode);
                    return jsonRet;
                }
                // The auxiliary quantity is required only when the material enables auxiliary
                // units (FISSECUNIT). Otherwise FSECUNITQTY may be zero.
                if (myTable.Rows[0]["FISSECUNIT"].ToBoolean() && myTable.Rows[0]["FSECUNITQTY"].ToDecimal() <= 0)
                {
                    jsonRet.Message = "条码【" + barcode + "】已启用辅助单位，辅助单位数量不能小于等于零！";
                    return jsonRet;
                }
                // Owner type, owner, keeper type and keeper must all be filled. They are copied
                // into the result, they form part of the inventory key in the FUSEINVENTORYQTY
                // lookup below, and they are part of the grouping key that CheckSubmit uses.
                if (myTable.Rows[0]["FOWNERTYPEID"].ToStringEx().IsNullOrEmpty())
                {
                    jsonRet.Message = string.Format("条码【{0}】对应的货主类型为空", barcode);
                    return jsonRet;
                }
                if (myTable.Rows[0]["FOWNERID"].ToStringEx().IsNullOrEmpty())
                {
                    jsonRet.Message = string.Format("条码【{0}】对应的货主为空", barcode);
                    return jsonRet;
                }
                if (myTable.Rows[0]["FKEEPERTYPEID"].ToStringEx().IsNullOrEmpty())
                {
                    jsonRet.Message = string.Format("条码【{0}】对应的保管者类型为空", barcode);
                    return jsonRet;
                }
                if (myTable.Rows[0]["FKEEPERID"].ToStringEx().IsNullOrEmpty())
                {
                    jsonRet.Message = string.Format("条码【{0}】对应的保管者为空", barcode);
                    return jsonRet;
                }
                // SP_INSTOCK accepts only materials whose FERPCLSID equals ERPCLS.SelfCreated.
                // Other bill types skip this rule.
                if (tranType.Equals("SP_INSTOCK"))
                {
                    if (myTable.Rows[0]["FERPCLSID"].ToInt() != (int)ERPCLS.SelfCreated)
                    {
                        jsonRet.Message = string.Format("条码【{0}】对应的产品类型非自制", barcode);
                        return jsonRet;
                    }
                }

                //组织判断
                string barcodeOrg = myTable.Rows[0]["FCOMPANYID"].ToStringEx();
                // Organisation rule: with no orgID in the request, the barcode must carry no
                // FCOMPANYID. With an orgID, the two must be equal as exact strings, case and
                // spacing included. For example, an empty orgID with FCOMPANYID "X" fails, and
                // orgID "X" with "x" fails too.
                if (orgID.IsNullOrEmpty())
                {
                    if (!barcodeOrg.IsNullOrEmpty())
                    {
                        jsonRet.Message = "组织异常，条码【" + barcode + "】创建组织为【" + myTable.Rows[0]["FORGNAME"].ToStringEx() + "】！";
                        return jsonRet;
                    }
                }
                else
                {
                    if (!orgID.Equals(barcodeOrg))
                    {
                        jsonRet.Message = "组织异常，条码【" + barcode + "】创建组织为【" + myTable.Rows[0]["FORGNAME"].ToStringEx() + "】！";
                        return jsonRet;
                    }
                }
                //库存状态
                int barcodeStatus;
                // FSTOCKSTATUS must parse as an integer. A DBNull column turns into empty text and
                // fails, so a code whose stock status was never written is blocked here.
                if (!int.TryParse(myTable.Rows[0]["FSTOCKSTATUS"].ToString(), out barcodeStatus))
                {
                    jsonRet.Message = string.Format("条码【{0}】库存状态未定义", barcode);
                    return jsonRet;
                }
                //箱码
                bool barcodeIsBox;
                // bool.TryParse accepts only "True" or "False" text, in any case. FISBOX and
                // FINBOX must therefore come back as boolean columns; a DBNull, or a number
                // rendered as "1" or "0", fails and is reported as undefined.
                if (!bool.TryParse(myTable.Rows[0]["FISBOX"].ToString(), out barcodeIsBox))
                {
                    jsonRet.Message = string.Format("条码【{0}】是否箱码未定义", barcode);
                    return jsonRet;
                }
                //被装箱
                bool barcodeInBox;
                if (!bool.TryParse(myTable.Rows[0]["FINBOX"].ToString(), out barcodeInBox))
                {
                    jsonRet.Message = string.Format("条码【{0}】装箱状态未定义", barcode);
                    return jsonRet;
                }

                //条码类型
                if (int.TryParse(myTable.Rows[0]["FBARTYPE"].ToString(), out int barcodeType))
                {
                    // Any numeric type other than SerialNO, Material or Box is treated as
                    // Material, so unknown types still get the full item checks. Only text that
                    // does not parse as an integer is refused, in the else branch below.
                    if (barcodeType != (int)BarcodeType.SerialNO && barcodeType != (int)BarcodeType.Material && barcodeType != (int)BarcodeType.Box)
                    {
                        barcodeType = (int)BarcodeType.Material;
                    }
                    switch (barcodeType)
                    {
                        case (int)BarcodeType.SerialNO:
                        case (int)BarcodeType.Material:
                            // For a single item, a repeat scan (isExit) is refused, and so is a
                            // code already packed into a box (FINBOX).
                            if (isExit)
                            {
                                jsonRet.Message = string.Format("条码【{0}】已扫描!", barcode);
                                return jsonRet;
                            }
                            if (barcodeInBox)
                            {
                                jsonRet.Message = string.Format("条码【{0}】已入箱!", barcode);
                                return jsonRet;
                            }
                            //检查条码是否允许操作
                            string retMsg = CheckBill.CheckBarCodeStatus(tranType, barcodeStatus, barcode, "");
                            if (!string.IsNullOrEmpty(retMsg))
                            {
                                throw new O3AppException(retMsg);
                            }
                            //只有已入库的条码才有库存状态ID
                            if (barcodeStatus == (int)StockStatus.IN && myTable.Rows[0]["FSTOCKSTATUSID"].ToString().IsNullOrWhiteSpace())
                            {
                                jsonRet.Message = string.Format("条码【{0}】仓库库存状态未定义", barcode);
                                return jsonRet;
                            }
                            break;
                        case (int)BarcodeType.Box:
                            // A box code is refused as a repeat only when isExit is set and the
                            // row's own FISBOX flag is true. The item-level checks (in-box flag,
                            // stock status) are not applied to the box row itself.
                            if (isExit && barcodeIsBox)
                            {
                                jsonRet.Message = string.Format("条码【{0}】已扫描!", barcode);
                                return jsonRet;
                            }
                            break;
                    }
                }
                else
                {
                    jsonRet.Message = string.Format("条码【{0}】类别未定义", barcode);
                    return jsonRet;
                }

                //批次管理
                if (!bool.TryParse(myTable.Rows[0]["FISBATCHMANAGE"].ToString(), out bool isBatchmanager))
                {
                    // The batch flag must parse as a boolean, like the box flags. When batch
                    // control is on, an empty FLOT is refused.
                    jsonRet.Message = string.Format("条码【{0}】是否启用批次管理未定义", barcode);
                    return jsonRet;
                }
                if (isBatchmanager)
                {
                    if (string.IsNullOrEmpty(myTable.Rows[0]["FLOT"].ToString()))
                    {
                        jsonRet.Message = string.Format("条码【{0}】已启用批次管理，批次号为空", barcode);
                        return jsonRet;
                    }
                }
                //保质期管理
                if (!bool.TryParse(myTable.Rows[0]["FISKFPERIOD"].ToString(), out bool isKFPeriod))
                {
                    // The shelf-life flag is parsed for every code, but the date checks that
                    // follow run only for non-box codes. Children of a box are checked one by one
                    // in the loop further down.
                    jsonRet.Message = string.Format("条码【{0}】是否启用保质期未定义", barcode);
                    return jsonRet;
                }
                if (!barcodeIsBox) //非箱码
                {
                    if (isKFPeriod)
                    {
                        // With shelf-life control, FKFDATE must be a valid date and FKFPERIOD must
                        // be non-zero before an expiry date can be read or derived.
                        if (!CheckDateTime.IsDate(myTable.Rows[0]["FKFDATE"].ToStringEx()))
                        {
                            jsonRet.Message = string.Format("条码【{0}】中物料【{1}】物料启用保质期管理,但保质期日期信息为空!", barcode, myTable.Rows[0]["FITEMNUMBER"].ToString());
                            return jsonRet;
                        }
                        if (myTable.Rows[0]["FKFPERIOD"].ToInt() == 0)
                        {
                            jsonRet.Message = string.Format("条码【{0}】物料保质期限未设定!", barcode);
                            return jsonRet;
                        }

                        // A stored expiry date is used when it is a valid date. Otherwise
                        // GetExpiryDate derives one from the production date, the period unit
                        // FKFUNIT and the period length FKFPERIOD. An unparsable FKFDATE cannot
                        // reach this point, because of the check above.
                        if (!CheckDateTime.IsDate(myTable.Rows[0]["FUSEFULDATE"].ToStringEx()))
                        {
                            //计算有效期
                            usefulDate = GetExpiryDate(context, myTable.Rows[0]["FKFDATE"].ToStringEx().ToDateTime().GetValueOrDefault(), myTable.Rows[0]["FKFUNIT"].ToInt(), myTable.Rows[0]["FKFPERIOD"].ToInt());
                        }
                        else
                        {
                            usefulDate = myTable.Rows[0]["FUSEFULDATE"].ToStringEx().ToDateTime();
                        }
                    }
                }
                //盘点范围判断
                if (tranType.Equals("STK_STOCKDIFF"))
                {
                    // The stock-count scheme limits which codes may be counted. The code's
                    // warehouse number must lie BETWEEN the scheme's from and to warehouse
                    // numbers. Its material number must be at least the from material and at most
                    // the to material, and an unset material bound is skipped. Comparisons are on
                    // text: with warehouses "W01" to "W05", a code in "W03" passes and one in
                    // "W10" fails. If a warehouse bound is unset, BETWEEN compares with NULL and
                    // no row matches.
                    DataTable checkDt = context.Database.SqlQuery(@"SELECT S.UID
                                                                 FROM T_STK_STOCKSCHEME S
                                                                 LEFT JOIN T_BD_STOCK S1 ON S.FSTOCKID=S1.FINTERID
                                                                 LEFT JOIN T_BD_STOCK S2 ON S.FSTOCKIDTO=S2.FINTERID
                                                                 LEFT JOIN T_BD_MATERIAL M1 ON S.FMATERIALID=M1.FINTERID
                                                                 LEFT JOIN T_BD_MATERIAL M2 ON S.FMATERIALIDTO=M2.FINTERID
                                                                 WHERE S.FBILLNO='" + SqlText(billNo) + "' AND '" + SqlText(myTable.Rows[0]["FSCSTOCKNUMBER"].ToStringEx()) + @"' BETWEEN S1.FNUMBER AND S2.FNUMBER 
                                                                       AND (ISNULL(S.FMATERIALID,'')='' OR M1.FNUMBER<='" + SqlText(myTable.Rows[0]["FITEMNUMBER"].ToStringEx()) + @"') 
                                                                       AND (ISNULL(S.FMATERIALIDTO,'')='' OR M2.FNUMBER>='" + SqlText(myTable.Rows[0]["FITEMNUMBER"].ToStringEx()) + @"') ");
                    // No matching scheme row means the code lies outside this scheme's warehouse
                    // or material range.
                    if (checkDt == null || checkDt.Rows.Count <= 0)
                    {
                        jsonRet.Message = "该条码不在此盘点方案规定的仓库或者物料范围内";
                        return jsonRet;
                    }
                }

                // The result carries the header row's values. FISBOX becomes 0 or 1 through
                // TypeExtend.ToInt, dates are formatted with the "YMD" pattern, and the
                // stock-status fields are filled only for codes in StockStatus.IN.
                BarCodeMsg<object> barCodeInfo = new BarCodeMsg<object>
                {
                    FBARTYPE = barcodeType,
                    FCOMPANYID = myTable.Rows[0]["FCOMPANYID"].ToString(),
                    FISBOX = TypeExtend.ToInt(barcodeIsBox),
                    FBARCODE = barcode,
                    FMATERIALID = myTable.Rows[0]["FMATERIALID"].ToString(),
                    FITEMNUMBER = myTable.Rows[0]["FITEMNUMBER"].ToString(),
                    FITEMNAME = myTable.Rows[0]["FITEMNAME"].ToString(),
                    FSPECIFICATION = myTable.Rows[0]["FSPECIFICATION"].ToString(),
                    FLOT = myTable.Rows[0]["FLOT"].ToString(),
                    FAUXPROPID = myTable.Rows[0]["FAUXPROPID"].ToString(),
                    FAUXPROPNAME = myTable.Rows[0]["FAUXPROPNAME"].ToString(),
                    FISKFPERIOD = myTable.Rows[0]["FISKFPERIOD"].ToBoolean(),
                    FKFPERIOD = myTable.Rows[0]["FKFPERIOD"].ToInt(),
                    FKFDATE = TypeExtend.ToStringEx(TypeExtend.ToDateTime(myTable.Rows[0]["FKFDATE"]), "YMD"),
                    FUSEFULDATE = TypeExtend.ToStringEx(usefulDate, "YMD"),
                    FQTY = myTable.Rows[0]["FQTY"].ToDecimal(),
                    FUNITNAME = myTable.Rows[0]["FUNITNAME"].ToString(),
                    FUNITID = myTable.Rows[0]["FUNITID"].ToString(),
                    FBASEQTY = myTable.Rows[0]["FBASEQTY"].ToDecimal(),
                    FBASEUNITID = myTable.Rows[0]["FBASEUNITID"].ToString(),
                    FSTOCKID = myTable.Rows[0]["FSTOCKID"].ToString(),
                    FSTOCKLOCID = myTable.Rows[0]["FSTOCKLOCID"].ToString(),
                    FSTOCKNAME = myTable.Rows[0]["FSTOCKNAME"].ToString(),
                    FSTOCKLOCNAME = myTable.Rows[0]["FSTOCKLOCNAME"].ToString(),
                    FISSECUNIT = myTable.Rows[0]["FISSECUNIT"].ToBoolean(),
                    FSECUNITQTY = myTable.Rows[0]["FSECUNITQTY"].ToDecimal(),
                    FSECUNITID = myTable.Rows[0]["FSECUNITID"].ToString(),
                    FSECUNITNAME = myTable.Rows[0]["FSECUNITNAME"].ToString(),
                    FOWNERTYPEID = myTable.Rows[0]["FOWNERTYPEID"].ToString(),
                    FOWNERID = myTable.Rows[0]["FOWNERID"].ToString(),
                    FKEEPERTYPEID = myTable.Rows[0]["FKEEPERTYPEID"].ToString(),
                    FKEEPERID = myTable.Rows[0]["FKEEPERID"].ToString(),
                    FSTOCKSTATUSID = barcodeStatus == (int)StockStatus.IN ? myTable.Rows[0]["FSTOCKSTATUSID"].ToString() : "",
                    FSTOCKSTATUSNAME = barcodeStatus == (int)StockStatus.IN ? myTable.Rows[0]["FSTOCKSTATUSNAME"].ToString() : ""
                };
                // strMess is the prefix for every child-level message, so box failures read as "in
                // box code X, code Y ...".
                string strMess = string.Empty;
                List<string> billNOList = new List<string>();
                // Only box codes are expanded. A single item returns just the header built above.
                if (barcodeIsBox)
                {
                    strMess = string.Format("箱码【{0}】中", barcode);
                    //此处取出箱码表需要的数据
                    string sqlCusor = @"
                                            DECLARE @idoc int;
	                                        DECLARE @doc xml;
	                                        SELECT @doc=FBOXINFO FROM T_BD_BARCODERS4 WHERE FBARCODE='" + SqlText(barcode) + @"'
	                                        EXEC sp_xml_preparedocument @idoc OUTPUT, @doc
	                                        SELECT
	                                         S.FBARCODE--条码
                                            ,S.FSECUNITID
                                            ,S.FSECUNITQTY
                                            ,S.FOWNERTYPEID
                                            ,S.FOWNERID
                                            ,S.FKEEPERTYPEID
                                            ,S.FKEEPERID
	                                        ,S.FKFDATE--保质日期
                                            ,S.FUSEFULDATE--有效期至
                                            ,S3.FISSECUNIT --启用辅助单位
	                                        ,S3.FKFPERIOD--保质天数
	                                        ,S3.FKFUNIT--保质期单位
	                                        ,S.FAUXPROPID--辅助属性
	                                        ,S.FINBOX--被装箱
	                                        ,S.FQTY--数量
	                                        ,S.FBASEQTY--基本数量
	                                        ,S.FUNITID--单位内码
	                                        ,S.FBARTYPE--条码类型
	                                        ,S.FBARCODESTATUS--条码状态(1=初始;2=收料)
	                                        ,S.FSTOCKSTATUS--库存状态(0.未入库 1.已入库  2.生产领料出库 3.销售出库 4.其他出库 5.委外调拨 8.已折分 9.已合并 10.已废弃)
	                                        ,S.FKID --打印来源(1=采购订单;2=生产订单;3=委外订单;4=库存;5=物料)
	                                        ,S.FLOT--批次
	                                        ,S.FMATERIALID--物料内码
	                                        ,S3.FNUMBER AS FITEMNUMBER --物料代码
	                                        ,S3.FNAME AS FITEMNAME--物料名称
	                                        ,S3.FISBATCHMANAGE--启用批次管理
	                                        ,S3.FISKFPERIOD--启用保质期管理
	                                        ,S3.FSPECIFICATION --规格型号
                                            ,S3.FERPCLSID --物料属性
                                            ,S3.FSUITE --是否套件
	                                        ,S4.FNAME AS  FUNITNAME--单位名称
	                                        ,S.FBASEUNITID--辅助单位
	                                        ,S5.FNAME AS FBASEUNITNAME--辅助单位名称
	                                        ,S6.FINTERID AS FSUPPLYID  --供应商
	                                        ,S6.FNUMBER AS FSUPPLYNUMBER--供应商代码
	                                        ,S6.FNAME AS FSUPPLYNAME --供应商名称
	                                        ,S.FSTOCKID--仓库
	                                        ,S.FSTOCKLOCID--仓位
	                                        ,S7.FNUMBER AS FSCSTOCKNUMBER--仓库代码
	                                        ,S7.FISOPENLOCATION --启用仓位管理
	                                        ,S8.FNUMBER AS FSCSPNUMBER --仓位代码
                                            ,S9.FNAME AS FAUXPROPNAME
                                            ,S.FSTOCKSTATUSID
                                            ,S12.FNAME AS FSTOCKSTATUSNAME 
	                                        FROM (
		                                        SELECT *
		                                        FROM OPENXML(@idoc, '/BARCODE/DATA',0)
		                                        WITH (
		                                        FBARCODE         varchar(50) '@FBARCODE', 
		                                        FQTY             decimal(24,8)  '@FQTY'
		                                         )
		                                        ) A
	                                        LEFT JOIN T_BD_BARCODERS S(nolock) on S.FBARCODE =A.FBARCODE 
	                                        LEFT JOIN T_BD_MATERIAL S3(nolock) on S.FMATERIALID =S3.FINTERID 
	                                        LEFT JOIN T_BD_UNIT S4 on S.FUNITID = S4.FINTERID 
	                                        LEFT JOIN T_BD_UNIT S5 on S.FBASEUNITID = S5.FINTERID 
	                                        LEFT JOIN T_BD_SUPPLIER S6 on S.FSUPPLYID=S6.FINTERID
	                                        LEFT JOIN T_BD_STOCK S7 on S.FSTOCKID = S7.FINTERID 
	                                        LEFT JOIN T_BAS_FLEXVALUESDETAIL S8 on S.FSTOCKLOCID = S8.FINTERID
	                                        LEFT JOIN T_BD_FLEXSITEMDETAILV S9 on S.FAUXPROPID = S9.FINTERID 
                                            LEFT JOIN T_BD_STOCKSTATUS S12 ON S.FSTOCKSTATUSID = S12.FNUMBER 
	                                        EXEC sp_xml_removedocument @idoc --释放指针
                                            ";
                    // The batch loads the box's FBOXINFO XML from T_BD_BARCODERS4 and parses it
                    // with sp_xml_preparedocument. OPENXML then reads the FBARCODE and FQTY
                    // attributes of every /BARCODE/DATA element, and each child code is joined
                    // back to T_BD_BARCODERS for its own master data. Quantities in the result
                    // come from each child's master row, not from the XML attribute.
                    // sp_xml_removedocument frees the parsed document at the end of the same
                    // batch.
                    DataTable dtCusor2 = context.Database.SqlQuery(sqlCusor);
                    dtCusor2.CaseSensitive = false;
                    // A box whose XML lists no children yields no rows and is refused.
                    if (dtCusor2 == null || dtCusor2.Rows.Count <= 0)
                    {
                        jsonRet.Message = strMess + "信息未找到!";
                        return jsonRet;
                    }

                    foreach (DataRow selectDr in dtCusor2.Rows)
                    {
                        // usefulDate is reset for each child so that one child's expiry date never
                        // carries over to the next.
                        usefulDate = default(DateTime);
                        string codeNO = selectDr["FBARCODE"].ToString();
                        int codeStockStatus = selectDr["FSTOCKSTATUS"].ToInt();
                        // Each child goes through the quantity, shelf-life, owner, keeper, kit and
                        // self-made checks that a single code gets, with the box prefix in its
                        // message. A child's shelf-life dates are checked whatever its own FISBOX
                        // value.
                        if (selectDr["FQTY"].ToDecimal() <= 0)
                        {
                            jsonRet.Message = string.Format(strMess + "条码【{0}】数量不能小于等于零", codeNO);
                            return jsonRet;
                        }
                        if (selectDr["FBASEQTY"].ToDecimal() <= 0)
                        {
                            jsonRet.Message = string.Format(strMess + "条码【{0}】基本单位数量不能小于等于零", codeNO);
                            return jsonRet;
                        }
                        if (selectDr["FISKFPERIOD"].ToBoolean()) //物料启用保质期管理则检查商品日期必须是日期型
                        {
                            if (!CheckDateTime.IsDate(selectDr["FKFDATE"].ToStringEx()))
                            {
                                jsonRet.Message = string.Format(strMess + "条码【{0}】物料启用保质期管理,但保质期日期信息为空!", codeNO);
                                return jsonRet;
                            }
                            if (selectDr["FKFPERIOD"].ToInt() == 0)
                            {
                                jsonRet.Message = string.Format(strMess + "条码【{0}】物料保质期未设定!", codeNO);
                                return jsonRet;
                            }

                            // Same expiry rule as for a single code: the stored FUSEFULDATE if it
                            // is a date, otherwise the date computed by GetExpiryDate.
                            if (!CheckDateTime.IsDate(selectDr["FUSEFULDATE"].ToStringEx()))
                            {
                                usefulDate = GetExpiryDate(context, selectDr["FKFDATE"].ToStringEx().ToDateTime().GetValueOrDefault(), selectDr["FKFUNIT"].ToInt(), selectDr["FKFPERIOD"].ToInt());
                            }
                            else
                            {
                                usefulDate = selectDr["FUSEFULDATE"].ToStringEx().ToDateTime();
                            }
                        }
                        //货主信息判断
                        if (selectDr["FOWNERTYPEID"].ToStringEx().IsNullOrEmpty())
                        {
                            jsonRet.Message = string.Format(strMess + "条码【{0}】对应的货主类型为空", codeNO);
                            return jsonRet;
                        }
                        if (selectDr["FOWNERID"].ToStringEx().IsNullOrEmpty())
                        {
                            jsonRet.Message = string.Format(strMess + "条码【{0}】对应的货主为空", codeNO);
                            return jsonRet;
                        }
                        //保管者
                        if (selectDr["FKEEPERTYPEID"].ToStringEx().IsNullOrEmpty())
                        {
                            jsonRet.Message = string.Format(strMess + "条码【{0}】对应的保管者类型为空", codeNO);
                            return jsonRet;
                        }
                        if (selectDr["FKEEPERID"].ToStringEx().IsNullOrEmpty())
                        {
                            jsonRet.Message = string.Format(strMess + "条码【{0}】对应的保管者为空", codeNO);
                            return jsonRet;
                        }
                        // Kit materials are refused inside a box as well. For SP_INSTOCK, every
                        // child must also be a self-made material.
                        if (selectDr["FSUITE"].ToBoolean()) //套件不能入库
                        {
                            jsonRet.Message = string.Format(strMess + "条码【{0}】对应的产品类型为套件", codeNO);
                            return jsonRet;
                        }
                        if (tranType.Equals("SP_INSTOCK"))
                        {
                            if (selectDr["FERPCLSID"].ToInt() != (int)ERPCLS.SelfCreated)
                            {
                                jsonRet.Message = string.Format(strMess + "条码【{0}】对应的产品类型非自制", codeNO);
                                return jsonRet;
                            }
                        }
                        //条码类型
                        if (int.TryParse(selectDr["FBARTYPE"].ToString(), out barcodeType))
                        {
                            // For a child, a type that does not parse is also treated as Material
                            // rather than refused, so this loop is more lenient than the header
                            // check. The loop overwrites barcodeType, but the header's FBARTYPE
                            // was already copied into barCodeInfo.
                            if (barcodeType != (int)BarcodeType.SerialNO
                                && barcodeType != (int)BarcodeType.Material
                                && barcodeType != (int)BarcodeType.Box)
                            {
                                barcodeType = (int)BarcodeType.Material;
                            }
                        }
                        else
                        {
                            barcodeType = (int)BarcodeType.Material;
                        }

                        // Stock-status rules apply only to item and serial children; a box code
                        // nested inside the box skips them. Here a rejected status is returned
                        // with the box prefix instead of being thrown.
                        if (barcodeType == (int)BarcodeType.SerialNO || barcodeType == (int)BarcodeType.Material)//只有物料条码和序列号条码才验证条码在箱子中特殊规则
                        {
                            //检查条码是否允许操作
                            string retMsg = CheckBill.CheckBarCodeStatus(tranType, codeStockStatus, codeNO, "");
                            if (!string.IsNullOrEmpty(retMsg))
                            {
                                jsonRet.Message = strMess + retMsg;
                                return jsonRet;
                            }

                            //只有已入库的条码才有库存状态ID
                            if (codeStockStatus == (int)StockStatus.IN && selectDr["FSTOCKSTATUSID"].ToString().IsNullOrWhiteSpace())
                            {
                                jsonRet.Message = string.Format(strMess + "条码【{0}】仓库库存状态未定义", codeNO);
                                return jsonRet;
                            }
                        }


                        // Each child is appended to the header's FBOXINFO list with FISBOX 0 and
                        // FBOXBARCODE set to the box code. CheckSubmit later uses FBOXBARCODE to
                        // add the box itself to the barcode status updates.
                        List<BarCodeMsg<object>> boxItems = barCodeInfo.FBOXINFO;
                        // FUSEFULDATE takes the derived or stored expiry date when the child has
                        // shelf-life control. Otherwise it is the stored FUSEFULDATE formatted as
                        // YMD.
                        BarCodeMsg<object> boxItem = new BarCodeMsg<object>
                        {
                            FISBOX = 0,
                            FBOXBARCODE = barcode,
                            FBARCODE = selectDr["FBARCODE"].ToString(),//条码
                            FMATERIALID = selectDr["FMATERIALID"].ToString(),//物料内码
                            FITEMNUMBER = selectDr["FITEMNUMBER"].ToString(),//物料代码
                            FITEMNAME = selectDr["FITEMNAME"].ToString(),//物料名称
                            FSPECIFICATION = selectDr["FSPECIFICATION"].ToString(),//规格型号
                            FLOT = selectDr["FLOT"].ToString(),//批次
                            FAUXPROPID = selectDr["FAUXPROPID"].ToString(),//辅助属性
                            FAUXPROPNAME = selectDr["FAUXPROPNAME"].ToString(),//辅助属性名称
                            FKFPERIOD = selectDr["FKFPERIOD"].ToInt(),//保质期限
                            FKFDATE = TypeExtend.ToStringEx(TypeExtend.ToDateTime(selectDr["FKFDATE"]), "YMD"),//保质日期
                            FUSEFULDATE = selectDr["FISKFPERIOD"].ToBoolean() ? TypeExtend.ToStringEx(usefulDate, "YMD") : TypeExtend.ToStringEx(TypeExtend.ToDateTime(selectDr["FUSEFULDATE"]), "YMD"),//保质期至
                            FQTY = selectDr["FQTY"].ToDecimal(),//数量
                            FUNITNAME = selectDr["FUNITNAME"].ToString(),//单位名称
                            FUNITID = selectDr["FUNITID"].ToString(),//单位ID
                            FBASEQTY = selectDr["FBASEQTY"].ToDecimal(),//数量
                            FBASEUNITID = selectDr["FBASEUNITID"].ToString(),//基本单位ID
                            FSTOCKID = selectDr["FSTOCKID"].ToString(),//仓库
                            FSTOCKLOCID = selectDr["FSTOCKLOCID"].ToString(),//仓位
                            FISSECUNIT = selectDr["FISSECUNIT"].ToBoolean(),//启用辅助单位
                            FSECUNITID = selectDr["FSECUNITID"].ToString(),//辅助单位ID
                            FSECUNITQTY = selectDr["FSECUNITQTY"].ToDecimal(),//辅助单位数量
                            FOWNERTYPEID = selectDr["FOWNERTYPEID"].ToString(),//货主类型
                            FOWNERID = selectDr["FOWNERID"].ToString(),//货主
                            FKEEPERTYPEID = selectDr["FKEEPERTYPEID"].ToString(),//保管者类型
                            FKEEPERID = selectDr["FKEEPERID"].ToString(),//保管者
                            FSTOCKSTATUSID = codeStockStatus == (int)StockStatus.IN ? selectDr["FSTOCKSTATUSID"].ToStringEx() : "",//库存状态
                            FSTOCKSTATUSNAME = codeStockStatus == (int)StockStatus.IN ? selectDr["FSTOCKSTATUSNAME"].ToStringEx() : ""//库存状态
                        };

                        boxItems.Add(boxItem);
                    }
                }
                else
                {
                    strMess = string.Format("条码【{0}】", barcode);
                    billNOList.Add(billNo);
                }
                // PBValue is asked for the FUSEINVENTORYQTY parameter. When it reads as true, a
                // box's quantities may be replaced by the available stock found below.
                var PBCursor = context.PBValue("FUSEINVENTORYQTY,L,;");
                if (PBCursor["FUSEINVENTORYQTY"].ToBoolean())
                {
                    //查询可用库存
                    string selectWhere = string.Empty;
                    // The three totals collect the converted stock quantity in the barcode's main,
                    // base and auxiliary units.
                    decimal FQTY = 0, FBASEUNITQTY = 0, FSECUNITQTY = 0;
                    // Only box codes use available inventory. The query matches material, stock
                    // organisation (the code's FCOMPANYID), keeper, owner, auxiliary property,
                    // stock-status id and lot. When shelf-life control is on, it also requires
                    // equal production and expiry dates. For a box that is not in StockStatus.IN,
                    // FSTOCKSTATUSID is empty text, so only inventory rows with an empty status id
                    // can match.
                    if (barCodeInfo.FBARTYPE == (int)BarcodeType.Box)
                    {
                        if (barCodeInfo.FISKFPERIOD.ToBoolean())
                        {
                            selectWhere = @"AND FKFDATE = '" + SqlText(barCodeInfo.FKFDATE) + @"'
                                     AND FUSEFULDATE = '" + SqlText(barCodeInfo.FUSEFULDATE) + @"'";
                        }
                        DataTable T_STK_INVENTORY = context.Database.SqlQuery(@"SELECT FQTY,FSTOCKUNITID,FBASEUNITQTY,FBASEUNITID,FSECUNITQTY,FSECUNITID FROM T_STK_INVENTORY
                                                                                                WHERE FMATERIALID='" + SqlText(barCodeInfo.FMATERIALID) + @"' 
                                                                                                    AND FSTOCKORGID = '" + SqlText(barCodeInfo.FCOMPANYID) + @"'
                                                                                                    AND FKEEPERTYPEID = '" + SqlText(barCodeInfo.FKEEPERTYPEID) + @"'
                                                                                                    AND FKEEPERID = '" + SqlText(barCodeInfo.FKEEPERID) + @"'
                                                                                                    AND FOWNERTYPEID = '" + SqlText(barCodeInfo.FOWNERTYPEID) + @"'
                                                                                                    AND FOWNERID = '" + SqlText(barCodeInfo.FOWNERID) + @"'
                                                                                                    AND FAUXPROPID = '" + SqlText(barCodeInfo.FAUXPROPID) + @"'
                                                                                                    AND FSTOCKSTATUSID = '" + SqlText(barCodeInfo.FSTOCKSTATUSID) + @"'
                                                                                                    AND FLOT = '" + SqlText(barCodeInfo.FLOT) + @"'
                                                                                                    " + selectWhere);
                        // Each inventory row's quantities are converted by GetMaterQty2 from the
                        // row's unit into the barcode's unit, with precision argument 6, and
                        // summed. A row is skipped for a given quantity when either unit id is
                        // empty or that quantity is not positive. For example, rows of 3 and 5 in
                        // the same unit give a total of 8.
                        for (int i = 0; i < T_STK_INVENTORY.Rows.Count; i++)
                        {
                            DataRow item = T_STK_INVENTORY.Rows[i];
                            if (!barCodeInfo.FUNITID.IsNullOrEmpty() && !item["FSTOCKUNITID"].ToStringEx().IsNullOrEmpty() && item["FQTY"].ToDecimal() > 0)
                                FQTY += GetMaterQty2(context, barCodeInfo.FMATERIALID, item["FSTOCKUNITID"].ToStringEx(), barCodeInfo.FUNITID, item["FQTY"].ToDecimal(), 6);
                            if (!barCodeInfo.FBASEUNITID.IsNullOrEmpty() && !item["FBASEUNITID"].ToStringEx().IsNullOrEmpty() && item["FBASEUNITQTY"].ToDecimal() > 0)
                                FBASEUNITQTY += GetMaterQty2(context, barCodeInfo.FMATERIALID, item["FBASEUNITID"].ToStringEx(), barCodeInfo.FBASEUNITID, item["FBASEUNITQTY"].ToDecimal(), 6);
                            if (!barCodeInfo.FSECUNITID.IsNullOrEmpty() && !item["FSECUNITID"].ToStringEx().IsNullOrEmpty() && item["FSECUNITQTY"].ToDecimal() > 0)
                                FSECUNITQTY += GetMaterQty2(context, barCodeInfo.FMATERIALID, item["FSECUNITID"].ToStringEx(), barCodeInfo.FSECUNITID, item["FSECUNITQTY"].ToDecimal(), 6);
                        }
                        // Replacement happens only when the converted main quantity is positive;
                        // the base and auxiliary totals are then copied too, even if they are
                        // zero. With no matching stock, the box keeps its own quantities.
                        if (FQTY > 0)
                        {
                            barCodeInfo.FQTY = FQTY;
                            barCodeInfo.FBASEQTY = FBASEUNITQTY;
                            barCodeInfo.FSECUNITQTY = FSECUNITQTY;
                        }
                    }
                }
                // Success is set only after every check passed. The payload is the BarCodeMsg, and
                // for a box its children sit in FBOXINFO.
                jsonRet.Status = RetStatus.Success;
                ((Dictionary<string, object>)jsonRet.Data).Add("data", barCodeInfo);
                return jsonRet;
            }
        }

        #endregion

        #region(复合入库单)

        /// <summary>
        /// 入库单保存
        /// </summary>
        /// <param name="orgID">组织编号(ID)</param>
        /// <param name="tranType">单据类型</param>
        /// <param name="fbillNo">单据号</param>
        /// <param name="barcodeList">扫描条码</param>
        /// <returns></returns>
        public async Task<RetMessage> CheckSubmit(string orgID, string tranType, string fbillNo, List<BarCodeMsg<BD_BARCODERS2>> barcodeList)
        {
            // Commits the review of one bill from the scanned codes. It reloads the bill lines,
            // flattens boxes into leaf rows for the bottom-level table, and re-reads the current
            // state of every top-level code. It then groups the unsourced leaf rows and checks
            // that every bill line is met by one group whose summed quantities equal the line's.
            // Depending on the bill's FSTATUS, it queues either a plain status change, or
            // source-bill updates, barcode statuses, inventory changes, an optional ERP task and
            // the final status change. All queued SQL runs in one transaction, nothing is written
            // before it, and any immediate ERP push happens only after commit.
            RetMessage jsonRet = new RetMessage
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };
            // Any exception from here down, including those thrown on purpose for a missing bill
            // or a mismatch, ends in the outer catch with Status Failure.
            try
            {
                #region 源单查询
                //源单查询
                DataTable dtBillMaterial = null;
                using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // The bill is reloaded from the database. Its FSTATUS and FTYPEID are not
                    // re-validated here; they only choose the branch taken below.
                    dtBillMaterial = SearchBillMaterialInfoByNo(context, tranType, fbillNo);
                    if (dtBillMaterial.Rows.Count <= 0 || dtBillMaterial == null)
                    {
                        throw new Exception("复核单据【" + fbillNo + "】信息未找到");
                    }
                    #endregion

                    //查询单据数据表
                    Tuple<string, string, string> allTableCode = AllTableCode(context, tranType);
                    // The table names come from the bill template. Item1 receives the status
                    // updates, and Item3 receives one inserted row per scanned leaf code.
                    string billTableCode = allTableCode.Item1;//单据主表
                    string billTableEntryCode = allTableCode.Item2;//单据明细表
                    string billTableEntry2Code = allTableCode.Item3;//单据底阶表
                    var exeSqlList = new List<string>();
                    string strSQL = string.Empty;
                    //第二步：条码分类
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry1 = new List<BarCodeMsg<BD_BARCODERS2>>();//非箱码
                    List<BarCodeMsg<BD_BARCODERS2>> barcodeEntry2 = new List<BarCodeMsg<BD_BARCODERS2>>();//箱码与非箱码的集合
                    // Splits the scans into two lists. barcodeEntry1 holds what was scanned, boxes
                    // and loose codes, and is used for the state re-checks. barcodeEntry2 holds
                    // leaf rows, with each box replaced by its children plus the loose codes, and
                    // is used for inserts and quantity matching.
                    barcodeList.ForEach(o =>
                    {
                        // FSRCINFO is created when missing, because the unsourced grouping below
                        // clears fields on it.
                        if (o.FSRCINFO == null)
                            o.FSRCINFO = new BD_BARCODERS2();
                        if (o.FISBOX == 1)
                        {
                            if (o.FBOXINFO != null && o.FBOXINFO.Count > 0)
                            {
                                o.FBOXINFO.ForEach(x =>
                                {
                                    if (x.FSRCINFO == null)
                                        x.FSRCINFO = new BD_BARCODERS2();
                                    // Children inherit FID, supplier, department, customer, stock
                                    // and location from their box, and FISBOX=1 marks them as
                                    // coming from a box. That flag later makes the box code itself
                                    // part of the status updates.
                                    x.FISBOX = 1;
                                    x.FID = o.FID;
                                    x.FSUPPLYID = o.FSUPPLYID;
                                    x.FDEPTID = o.FDEPTID;
                                    x.FCUSTID = o.FCUSTID;
                                    x.FSTOCKID = o.FSTOCKID;
                                    x.FSTOCKLOCID = o.FSTOCKLOCID;
                                });
                            }
                            barcodeEntry2.AddRange(o.FBOXINFO);
                        }
                        else
                        {
                            barcodeEntry2.Add(o);
                        }
                        barcodeEntry1.Add(o);
                    });

                    List<string> fbarCode = new List<string>();
                    // Each leaf becomes one INSERT into the bottom-level table, all under the
                    // FINTERID of bill row 0, with fresh GUIDs for UID and FDETAILID. Quantities
                    // are written unquoted, and text values pass through SqlText. These inserts
                    // are queued first and are executed whatever the bill status.
                    for (int i = 0; i < barcodeEntry2.Count; i++)
                    {
                        fbarCode.Add(barcodeEntry2[i].FBARCODE.ToStringEx());
                        //insert into T_BD_BARCODERS2
                        exeSqlList.Add(string.Format(@"INSERT INTO {0}
                                                    (
                                                        UID,
                                                        FINTERID,
                                                        FDETAILID,
                                                        FBARCODE,
                                                        FBOXBARCODE,
                                                        FMATERIALID,
                                                        FAUXPROPID,
                                                        FLOT,
                                                        FKFDATE,
                                                        FUSEFULDATE,
                                                        FQTY,
                                                        FUNITID,
                                                        FBASEUNITQTY,
                                                        FBASEUNITID
                                                    )
                                                    VALUES
                                                    (
                                                        '{1}',
                                                        '{2}',
                                                        '{3}',
                                                        '{4}',
                                                        '{5}',
                                                        '{6}',
                                                        '{7}',
                                                        '{8}',
                                                        '{9}',
                                                        '{10}',
                                                        {11},
                                                        '{12}',
                                                        {13},
                                                        '{14}'
                                                    )", billTableEntry2Code, System.Guid.NewGuid().ToStringEx(), dtBillMaterial.Rows[0]["FINTERID"].ToStringEx(), System.Guid.NewGuid().ToStringEx(), SqlText(barcodeEntry2[i].FBARCODE), SqlText(barcodeEntry2[i].FBOXBARCODE), SqlText(barcodeEntry2[i].FMATERIALID), SqlText(barcodeEntry2[i].FAUXPROPID),
                                                    SqlText(barcodeEntry2[i].FLOT), SqlText(barcodeEntry2[i].FKFDATE), SqlText(barcodeEntry2[i].FUSEFULDATE), barcodeEntry2[i].FQTY, SqlText(barcodeEntry2[i].FUNITID), barcodeEntry2[i].FBASEQTY, SqlText(barcodeEntry2[i].FBASEUNITID)));
                    }

                    #region 判断最新条码状态
                    // Only top-level codes are re-read; children inside a box are not. Each code
                    // must still exist exactly once and must not be disabled.
                    foreach (var sub in barcodeEntry1)
                    {
                        DataTable dtCusor = context.Database.SqlQuery(@"SELECT
                                                                     S.FDELETED
                                                                    ,S.FBARTYPE
                                                                    ,S.FINBOX--被装箱
                                                                    ,S.FISBOX--箱码
                                                                    ,S.FQTY--数量
                                                                    ,S.FBASEQTY--数量
                                                                    ,S.FBARCODESTATUS
                                                                    ,S.FSTOCKSTATUS
                                                                    FROM T_BD_BARCODERS S
                                                                    WHERE FBARCODE='" + SqlText(sub.FBARCODE) + "'");
                        dtCusor.CaseSensitive = false;
                        if (dtCusor == null || dtCusor.Rows.Count <= 0)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息未找到!", sub.FBARCODE);
                            return jsonRet;
                        }
                        if (dtCusor.Rows.Count > 1)
                        {
                            jsonRet.Message = string.Format("条码【{0}】信息存在多条记录!", sub.FBARCODE);
                            return jsonRet;
                        }
                        DataRow selectDr = dtCusor.Rows[0];
                        if (selectDr["FDELETED"].ToBoolean())
                        {
                            jsonRet.Message = string.Format("条码【{0}】已禁用!", sub.FBARCODE);
                            return jsonRet;
                        }
                        //检查条码是否允许操作
                        if (selectDr["FBARTYPE"].ToInt() < (int)BarcodeType.Box)
                        {
                            if (selectDr["FBASEQTY"].ToDecimal() != sub.FBASEQTY)
                            {
                                jsonRet.Message = string.Format("条码【{0}】数量已经改变!", sub.FBARCODE);
                                return jsonRet;
                            }
                            string errorMsg = CheckBill.CheckBarCodeStatus(tranType, selectDr["FSTOCKSTATUS"].ToInt(), sub.FBARCODE, "");
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                jsonRet.Message = errorMsg;
                                return jsonRet;
                            }
                        }
                    }
                    #endregion

                    #region 处理源单关系
                    Dictionary<string, HEAD> dicHead = new Dictionary<string, HEAD>();
                    Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>> dicEntry2 = new Dictionary<string, List<BarCodeMsg<BD_BARCODERS2>>>();
                    // Only scans with a blank FSRCFORMID are grouped, by (FSRCFORMID, FSRCBILLNO,
                    // FDEPTID), so the groups differ mainly by department. Scans that carry a
                    // source form id fall into no group: they take no part in the quantity match
                    // and get no barcode status update.
                    var notSoureGroups = barcodeList.Where(o => o.FSRCFORMID.IsNullOrWhiteSpace()).GroupBy(o => new { o.FSRCFORMID, o.FSRCBILLNO, o.FDEPTID }).ToList();
                    foreach (var sub in notSoureGroups)
                    {
                        if (!jsonRet.Message.IsNullOrEmpty())
                        {
                            return jsonRet;
                        }
                        // Each group gets a new GUID as its key. dicHead and dicEntry2 share that
                        // key, which is why the later First lookup always finds an entry.
                        string newID = Guid.NewGuid().ToString();
                        dicHead.Add(newID, new HEAD
                        {
                            FINTERID = newID,
                            FDEPTID = sub.Key.FDEPTID,
                            FTRANTYPE = tranType,
                            FCOMPANYID = orgID
                        });
                        // The group's leaf rows are picked from barcodeEntry2 by the same three
                        // fields. Their source references, including the production-order fields
                        // on FSRCINFO, are then cleared.
                        List<BarCodeMsg<BD_BARCODERS2>> notSourceEntry2 = barcodeEntry2.Where(o => o.FSRCFORMID == sub.Key.FSRCFORMID && o.FSRCBILLNO == sub.Key.FSRCBILLNO && o.FDEPTID == sub.Key.FDEPTID).ToList();
                        notSourceEntry2.ForEach(o =>
                        {
                            o.FSRCFORMID = string.Empty;
                            o.FSRCID = string.Empty;
                            o.FSRCENTRYID = 0;
                            o.FSRCDETAILID = string.Empty;
                            o.FSRCBILLNO = string.Empty;
                            o.FSRCINFO.FMOID = string.Empty;
                            o.FSRCINFO.FMOBILLNO = string.Empty;
                            o.FSRCINFO.FMOENTRYID = 0;
                            o.FSRCINFO.FMODETAILID = string.Empty;
                        });
                        dicEntry2.Add(newID, notSourceEntry2);
                    }

                    // entryID numbers the mismatch messages. updateBarcodeList collects, per
                    // barcode, the stock placement to write back, keyed by code so that each code
                    // is written once.
                    int entryID = 1;
                    Dictionary<string, TBarStatus> updateBarcodeList = new Dictionary<string, TBarStatus>();
                    foreach (var sub in dicHead)
                    {
                        KeyValuePair<string, List<BarCodeMsg<BD_BARCODERS2>>> dicvalue = dicEntry2.First(o => o.Key.Equals(sub.Key));
                        // Leaf rows are grouped by material, auxiliary property, lot, units,
                        // dates, owner, keeper, stock, location, stock status and FID (display
                        // names included). Scans that differ in any of these fields land in
                        // separate groups.
                        if (dicvalue.Value != null)
                        {
                            #region 源单物料和条码合计物料数量核对
                            //物理汇总
                            var material = dicvalue.Value.GroupBy(o => new
                            {
                                FMATERIALID = o.FMATERIALID,
                                FAUXPROPID = o.FAUXPROPID,
                                FSTOCKSTATUSID = o.FSTOCKSTATUSID,
                                FSTOCKSTATUSNAME = o.FSTOCKSTATUSNAME,
                                FKEEPERTYPEID = o.FKEEPERTYPEID,
                                FKEEPERID = o.FKEEPERID,
                                FOWNERTYPEID = o.FOWNERTYPEID,
                                FOWNERID = o.FOWNERID,
                                FID = o.FID,
                                FITEMNAME = o.FITEMNAME,
                                FUNITID = o.FUNITID,
                                FBASEUNITID = o.FBASEUNITID,
                                FSECUNITID = o.FSECUNITID,
                                FLOT = o.FLOT,
                                FAUXPROPNAME = o.FAUXPROPNAME,
                                FKFDATE = o.FKFDATE,
                                FSTOCKID = o.FSTOCKID,
                                FSTOCKNAME = o.FSTOCKNAME,
                                FSTOCKLOCID = o.FSTOCKLOCID,
                                FSTOCKLOCNAME = o.FSTOCKLOCNAME,
                                FUSEFULDATE = o.FUSEFULDATE
                            });
                            // Every bill line needs at least one group with the same material,
                            // auxiliary property, lot, unit and base unit, and the same production
                            // date when the line has shelf-life control. The group's summed FQTY
                            // and FBASEQTY must also equal the line's exactly. Example: a line of
                            // 10 met by scans of 4 and 6 in one group passes. If those two scans
                            // sit in different locations, they form groups of 4 and 6, neither
                            // equals 10, and the line fails.
                            entryID = 1;
                            for (int i = 0; i < dtBillMaterial.Rows.Count; i++)
                            {
                                DataRow item = dtBillMaterial.Rows[i];
                                string fITEMNAME = TypeExtend.ToStringEx(item["FMATERIALNAME"]);
                                string fAUXPROPNAME = TypeExtend.ToStringEx(item["FAUXPROPNAME"]);
                                string fLOT = TypeExtend.ToStringEx(item["FLOT"]);
                                // The production date is parsed only for the message text; the
                                // match itself re-reads the column.
                                DateTime fKFDATE = TypeExtend.ToStringEx(item["FKFDATE"]).ToDateTime().GetValueOrDefault();
                                decimal pickQty = TypeExtend.ToDecimal(item["FQTY"]);
                                bool FISKFPERIOD = TypeExtend.ToBoolean(item["FISKFPERIOD"]);
                                var verification = material.Where(o =>
                                                    (o.Key.FMATERIALID == TypeExtend.ToStringEx(item["FMATERIALID"])
                                                    && o.Key.FAUXPROPID == TypeExtend.ToStringEx(item["FAUXPROPID"])
                                                    && o.Key.FLOT == TypeExtend.ToStringEx(item["FLOT"])
                                                    && (!FISKFPERIOD
                                                    || o.Key.FKFDATE.ToDateTime() == TypeExtend.ToDateTime(item["FKFDATE"])))
                                                    && (o.Sum(a => a.FQTY) == TypeExtend.ToDecimal(item["FQTY"])
                                                    && o.Sum(a => a.FBASEQTY) == TypeExtend.ToDecimal(item["FBASEUNITQTY"])
                                                    && o.Key.FUNITID == TypeExtend.ToStringEx(item["FUNITID"])
                                                    && o.Key.FBASEUNITID == TypeExtend.ToStringEx(item["FBASEUNITID"]))
                                                    ).ToList();
                                // entryID restarts at 1 for each head and grows only on failure,
                                // so the number in the message counts failures rather than
                                // pointing at a bill line. Each failure replaces the previous
                                // message, and the loop continues, so the last mismatch is the one
                                // reported.
                                if (verification == null || !(verification.Count > 0))
                                {
                                    jsonRet.Message = string.Format("行号({0}) 明细为物料名称【{1}】辅助属性【{2}】批号【{3}】{4}数量{5}的物料复核失败！条码汇总后与所需复合单据中的数据不相符！", entryID++, fITEMNAME, fAUXPROPNAME, fLOT, FISKFPERIOD ? "生产日期【" + TypeExtend.ToStringEx(fKFDATE, "YMD") + "】" : "", pickQty);
                                }
                                else
                                {
                                    //将仓库批次等需特殊处理填充下去
                                    verification[0].ForEach(o =>
                                    {
                                        // On a match, the first matching group's scans take the
                                        // line's stock, location and stock status, so the barcode
                                        // updates below follow the bill rather than the scan. The
                                        // insert SQL was already built, so the bottom-level rows
                                        // keep the scanned values.
                                        o.FSTOCKID = TypeExtend.ToStringEx(item["FSTOCKID"]);
                                        o.FSTOCKLOCID = TypeExtend.ToStringEx(item["FSTOCKLOCID"]);
                                        o.FSTOCKSTATUSID = TypeExtend.ToStringEx(item["FSTOCKSTATUSID"]);
                                    });
                                }
                            }
                            #endregion

                            // Builds the barcode write-back list. Each leaf code is added once;
                            // for a box child the box code (FBOXBARCODE) is added too, with the
                            // first child's placement. FISBOX is true only for codes that came
                            // from a box, so a box and its children are all flagged true.
                            dicvalue.Value.ForEach(o =>
                            {
                                if (!updateBarcodeList.ContainsKey(o.FBARCODE))
                                {
                                    updateBarcodeList.Add(o.FBARCODE, new TBarStatus
                                    {
                                        FSTOCKID = o.FSTOCKID,
                                        FSTOCKLOCID = o.FSTOCKLOCID,
                                        FISBOX = (o.FISBOX == 1 ? 1 : 0) == 1 ? true : false,
                                        FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                    });
                                }
                                if (o.FISBOX == 1)
                                {
                                    if (!updateBarcodeList.ContainsKey(o.FBOXBARCODE))
                                    {
                                        updateBarcodeList.Add(o.FBOXBARCODE, new TBarStatus
                                        {
                                            FSTOCKID = o.FSTOCKID,
                                            FSTOCKLOCID = o.FSTOCKLOCID,
                                            FISBOX = (o.FISBOX == 1 ? 1 : 0) == 1 ? true : false,
                                            FSTOCKSTATUSID = o.FSTOCKSTATUSID
                                        });
                                    }
                                }
                            });
                        }
                    }

                    #endregion

                    // A mismatch message becomes an exception here, so it reaches the outer catch
                    // before any statement is executed.
                    if (!jsonRet.Message.IsNullOrEmpty())
                    {
                        throw new Exception(jsonRet.Message);
                    }
                    // needNowSyn holds the bill FINTERIDs to push to ERP right after the commit.
                    List<string> needNowSyn = new List<string>();

                    #region 更新单据状态

                    //更新单据状态
                    if (TypeExtend.ToInt(dtBillMaterial.Rows[0]["FSTATUS"]) == 40)
                    {
                        // With FSTATUS 40, only the header status (set to 50) and the barcode
                        // statuses are written; source bills, inventory and ERP tasks are
                        // untouched. With a status other than 40 or 0, neither branch runs and
                        // only the bottom-level inserts are executed.
                        exeSqlList.Add(@"UPDATE " + billTableCode + " SET FSTATUS=50 WHERE FBILLNO='" + SqlText(fbillNo) + "'");
                        exeSqlList.AddRange(CheckBill.UpdateBarStatus(tranType, updateBarcodeList));
                    }
                    else if (TypeExtend.ToInt(dtBillMaterial.Rows[0]["FSTATUS"]) == 0)
                    {
                        #region 更新源单表身状态
                        // With FSTATUS 0, each line that has a real source form moves its quantity
                        // into or out of the matching source-bill row, found by FSRCDETAILID. A
                        // real source form here means one that is neither empty nor the literal
                        // text "null". The statement depends on both the bill type and the source
                        // form id; pairs not listed change nothing.
                        for (var i = 0; i < dtBillMaterial.Rows.Count; i++)
                        {
                            DataRow dt = dtBillMaterial.Rows[i];
                            if (TypeExtend.ToStringEx(dt["FSRCFORMID"]) != "null" && !string.IsNullOrEmpty(TypeExtend.ToStringEx(dt["FSRCFORMID"])))
                            {
                                // pickQty and pickBaseQty are the line's FQTY and FBASEUNITQTY as
                                // selected by SearchBillMaterialInfoByNo, which means the column
                                // chosen for this bill type, for example FREALQTY for STK_INSTOCK.
                                // Example: a PRD_INSTOCK line of 5, base 50, sourced from PRD_MO
                                // raises that MO line's FSTOCKQTY by 5 and its FSTOCKBASEQTY by
                                // 50.
                                decimal pickQty = TypeExtend.ToDecimal(dt["FQTY"]);
                                decimal pickBaseQty = TypeExtend.ToDecimal(dt["FBASEUNITQTY"]);
                                // tranType is not upper-cased when it enters this method, so each
                                // switch upper-cases it itself.
                                switch (tranType.ToUpper())
                                {
                                    case "PRD_INSTOCK":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "PRD_MO":
                                                exeSqlList.Add($@"UPDATE T_PRD_MOENTRY SET FSTOCKQTY=FSTOCKQTY+{pickQty},FSTOCKBASEQTY=FSTOCKBASEQTY+{pickBaseQty} WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}';");
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Material returns against production give quantity back: on
                                    // the production BOM line, the picked quantities fall and the
                                    // not-picked quantities rise by the same amounts.
                                    case "PRD_RETURNMTRL":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "PRD_PICKMTRL":
                                            case "PRD_MO":
                                                exeSqlList.Add($@"UPDATE T_PRD_PPBOMENTRY
                                            SET FPICKEDQTY=FPICKEDQTY-{pickQty},
                                                FPICKEDBASEQTY=FPICKEDBASEQTY-{pickBaseQty},
                                                FNOPICKEDQTY=FNOPICKEDQTY+{pickQty},
                                                FNOPICKEDBASEQTY=FNOPICKEDBASEQTY+{pickBaseQty}
                                            WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}';");
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Sales returns raise the returned quantities on the sales
                                    // order line. When the source is a return notice, the notice's
                                    // committed quantities rise as well.
                                    case "SAL_RETURNSTOCK":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "SAL_SALEORDER":
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FRETURNQTY=FRETURNQTY + {pickQty}
                                                   ,FRETURNBASEQTY=FRETURNBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "SAL_RETURNNOTICE":
                                                strSQL = $@"UPDATE T_SAL_RETURNNOTICEENTRY
                                               SET  FBCOMMITQTY=FBCOMMITQTY + {pickQty}
                                                   ,FBCOMMITBASEQTY=FBCOMMITBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FRETURNQTY=FRETURNQTY + {pickQty}
                                                   ,FRETURNBASEQTY=FRETURNBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "SAL_OUTSTOCK":
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FRETURNQTY=FRETURNQTY + {pickQty}
                                                   ,FRETURNBASEQTY=FRETURNBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // The kit variant of sales returns queues exactly the same
                                    // statements as SAL_RETURNSTOCK.
                                    case "SAL_RETURNSTOCK_SUIT":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "SAL_SALEORDER":
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FRETURNQTY=FRETURNQTY + {pickQty}
                                                   ,FRETURNBASEQTY=FRETURNBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "SAL_RETURNNOTICE":
                                                strSQL = $@"UPDATE T_SAL_RETURNNOTICEENTRY
                                               SET  FBCOMMITQTY=FBCOMMITQTY + {pickQty}
                                                   ,FBCOMMITBASEQTY=FBCOMMITBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FRETURNQTY=FRETURNQTY + {pickQty}
                                                   ,FRETURNBASEQTY=FRETURNBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "SAL_OUTSTOCK":
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FRETURNQTY=FRETURNQTY + {pickQty}
                                                   ,FRETURNBASEQTY=FRETURNBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Purchase receipts raise the in-stock quantities on the
                                    // purchase order line. When the source is a receive bill, the
                                    // receive line's quantities rise too.
                                    case "STK_INSTOCK":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "PUR_PURCHASEORDER":
                                                strSQL = $@"UPDATE T_PUR_POORDERENTRY
                                               SET  FINSTOCKQTY=FINSTOCKQTY + {pickQty}
                                                   ,FINSTOCKBASEQTY=FINSTOCKBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "PUR_RECEIVEBILL":
                                                strSQL = $@"UPDATE T_PUR_RECEIVEENTRY
                                               SET  FINSTOCKQTY=FINSTOCKQTY + {pickQty}
                                                   ,FINSTOCKBASEQTY=FINSTOCKBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                strSQL = $@"UPDATE T_PUR_POORDERENTRY
                                               SET  FINSTOCKQTY=FINSTOCKQTY + {pickQty}
                                                   ,FINSTOCKBASEQTY=FINSTOCKBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Subcontract inbound picking sourced from a purchase order
                                    // raises that order line's in-stock quantities.
                                    case "SUB_INSTKPICKMTL":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "PUR_PURCHASEORDER":
                                                strSQL = $@"UPDATE T_PUR_POORDERENTRY SET FINSTOCKQTY=FINSTOCKQTY+{pickQty},FINSTOCKBASEQTY=FINSTOCKBASEQTY+{pickBaseQty}
                                                        WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'; ";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Subcontract returns mirror production returns on
                                    // T_SUB_PPBOMENTRY, whose base-quantity columns are named
                                    // FBASEPICKEDQTY and FBASENOPICKEDQTY.
                                    case "SUB_RETURNMTRL":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "SUB_PICKMTRL":
                                            case "SUB_SUBREQORDER":
                                                exeSqlList.Add($@"UPDATE T_SUB_PPBOMENTRY
                                            SET FPICKEDQTY=FPICKEDQTY-{pickQty},
                                                FBASEPICKEDQTY=FBASEPICKEDQTY-{pickBaseQty},
                                                FNOPICKEDQTY=FNOPICKEDQTY+{pickQty},
                                                FBASENOPICKEDQTY=FBASENOPICKEDQTY+{pickBaseQty}
                                            WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}';");
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Production restock lowers the MO line's stocked quantities.
                                    // A PRD_INSTOCK source is recognised but changes nothing.
                                    case "PRD_RESTOCK":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "PRD_INSTOCK":
                                                break;
                                            case "PRD_MO":
                                                exeSqlList.Add($@"UPDATE T_PRD_MOENTRY SET FSTOCKQTY=FSTOCKQTY-{pickQty},FSTOCKBASEQTY=FSTOCKBASEQTY-{pickBaseQty} WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}';");
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Production picking moves quantity from not-picked to picked
                                    // on the BOM line, the reverse of PRD_RETURNMTRL.
                                    case "PRD_PICKMTRL":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "PRD_MO":
                                                exeSqlList.Add($@"UPDATE T_PRD_PPBOMENTRY
                                                SET FPICKEDQTY=FPICKEDQTY+{pickQty},
                                                    FPICKEDBASEQTY=FPICKEDBASEQTY+{pickBaseQty},
                                                    FNOPICKEDQTY=FNOPICKEDQTY-{pickQty},
                                                    FNOPICKEDBASEQTY=FNOPICKEDBASEQTY-{pickBaseQty}
                                                WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}';");
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Sales outbound raises the stock-out quantities on the sales
                                    // order line. When a delivery notice is the source, it also
                                    // raises the notice line's summed outbound quantities.
                                    case "SAL_OUTSTOCK":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "SAL_SALEORDER":
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FSTOCKOUTQTY=FSTOCKOUTQTY + {pickQty}
                                                   ,FSTOCKOUTBASEQTY=FSTOCKOUTBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "SAL_DELIVERYNOTICE":
                                                strSQL = $@"UPDATE T_SAL_DELIVERYNOTICEENTRY
                                               SET  FSUMOUTQTY=FSUMOUTQTY + {pickQty}
                                                   ,FSUMOUTBASEQTY=FSUMOUTBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FSTOCKOUTQTY=FSTOCKOUTQTY + {pickQty}
                                                   ,FSTOCKOUTBASEQTY=FSTOCKOUTBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    case "SAL_OUTSTOCK_SUIT":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "SAL_SALEORDER":
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FSTOCKOUTQTY=FSTOCKOUTQTY + {pickQty}
                                                   ,FSTOCKOUTBASEQTY=FSTOCKOUTBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "SAL_DELIVERYNOTICE":
                                                strSQL = $@"UPDATE T_SAL_DELIVERYNOTICEENTRY
                                               SET  FSUMOUTQTY=FSUMOUTQTY + {pickQty}
                                                   ,FSUMOUTBASEQTY=FSUMOUTBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                strSQL = $@"UPDATE T_SAL_ORDERENTRY
                                               SET  FSTOCKOUTQTY=FSTOCKOUTQTY + {pickQty}
                                                   ,FSTOCKOUTBASEQTY=FSTOCKOUTBASEQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Purchase returns raise FMRBQTY and FMRBBASEQTY on the
                                    // purchase order line. When PUR_MOBPURRETURN is the source,
                                    // the return-application line is raised as well.
                                    case "PUR_MRB":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "PUR_PURCHASEORDER":
                                                strSQL = $@"UPDATE T_PUR_POORDERENTRY
                                                  SET  FMRBQTY=FMRBQTY + {pickQty}
                                                      ,FMRBBASEQTY=FMRBBASEQTY + {pickBaseQty}
                                                  WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "PUR_MOBPURRETURN":
                                                strSQL = $@"UPDATE T_PUR_MRAPPENTRY
                                                   SET FMRBQTY=FMRBQTY + {pickQty}
                                                      ,FMRBBASEQTY=FMRBBASEQTY + {pickBaseQty}
                                                   WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                strSQL = $@"UPDATE T_PUR_POORDERENTRY
                                                   SET  FMRBQTY=FMRBQTY + {pickQty}
                                                       ,FMRBBASEQTY=FMRBBASEQTY + {pickBaseQty}
                                                   WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "STK_INSTOCK":
                                                strSQL = $@"UPDATE T_PUR_POORDERENTRY
                                                   SET  FMRBQTY=FMRBQTY + {pickQty}
                                                       ,FMRBBASEQTY=FMRBBASEQTY + {pickBaseQty}
                                                   WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // A miscellaneous delivery sourced from another miscellaneous
                                    // delivery raises that source line's joined quantities.
                                    case "STK_MISDELIVERY":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "STK_MISDELIVERY":
                                                exeSqlList.Add($@"UPDATE T_STK_MISDELIVERYENTRY
                                               SET  FJOINQTY=FJOINQTY + {pickQty}
                                                   ,FBASEJOINQTY=FBASEJOINQTY + {pickBaseQty}
                                               WHERE FDETAILID = '{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'");
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Subcontract outbound picking sourced from PUR_MOBPURRETURN
                                    // raises both the application's FMRBQTY and the purchase
                                    // order's in-stock quantities. The other two listed sources
                                    // raise only the order's in-stock quantities.
                                    case "SUB_OUTSTKPICKMTL":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "PUR_MOBPURRETURN":
                                                strSQL = $@"UPDATE T_PUR_MRAPPENTRY SET FMRBQTY=FMRBQTY+{pickQty},FMRBBASEQTY=FMRBBASEQTY+{pickBaseQty}
                                                        WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'; ";
                                                exeSqlList.Add(strSQL);
                                                strSQL = $@"UPDATE T_PUR_POORDERENTRY SET FINSTOCKQTY=FINSTOCKQTY+{pickQty},FINSTOCKBASEQTY=FINSTOCKBASEQTY+{pickBaseQty}
                                                        WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'; ";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            case "SUB_INSTKPICKMTL":
                                            case "PUR_PURCHASEORDER":
                                                strSQL = $@"UPDATE T_PUR_POORDERENTRY SET FINSTOCKQTY=FINSTOCKQTY+{pickQty},FINSTOCKBASEQTY=FINSTOCKBASEQTY+{pickBaseQty}
                                                        WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}'; ";
                                                exeSqlList.Add(strSQL);
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    // Subcontract picking moves quantity from not-picked to picked
                                    // on the subcontract BOM line, the reverse of SUB_RETURNMTRL.
                                    case "SUB_PICKMTRL":
                                        switch (TypeExtend.ToStringEx(dt["FSRCFORMID"]).ToUpper())
                                        {
                                            case "SUB_SUBREQORDER":
                                                exeSqlList.Add($@"UPDATE T_SUB_PPBOMENTRY
                                                SET FPICKEDQTY=FPICKEDQTY+{pickQty},
                                                    FBASEPICKEDQTY=FBASEPICKEDQTY+{pickBaseQty},
                                                    FNOPICKEDQTY=FNOPICKEDQTY-{pickQty},
                                                    FBASENOPICKEDQTY=FBASENOPICKEDQTY-{pickBaseQty}
                                                WHERE FDETAILID='{TypeExtend.ToStringEx(dt["FSRCDETAILID"])}';");
                                                break;
                                            default:
                                                break;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        #endregion

                        #region 更新最新的条码状态即单据保存
                        //更新条码
                        exeSqlList.AddRange(CheckBill.UpdateBarStatus(tranType, updateBarcodeList));

                        // Each bill line becomes an inventory movement in myInBillList, using the
                        // line's own stock, location, owner and status. For a transfer,
                        // transInBillList gets a second movement built from the source stock,
                        // source location, FSRCSTOCKSTATUSID and the outbound owner. Quantities
                        // come from the bill lines, not from the scans.
                        List<BarCodeMsg<BD_BARCODERS2>> myInBillList = new List<BarCodeMsg<BD_BARCODERS2>>();//入库
                        List<BarCodeMsg<BD_BARCODERS2>> transInBillList = new List<BarCodeMsg<BD_BARCODERS2>>();//调拨入库
                        for (int i = 0; i < dtBillMaterial.Rows.Count; i++)
                        {
                            if (tranType.ToUpper() == "STK_TRANSFERMANAGE")
                            {
                                //第二个仓库信息
                                transInBillList.Add(new BarCodeMsg<BD_BARCODERS2>
                                {
                                    FUSEFULDATE = dtBillMaterial.Rows[i]["FUSEFULDATE"].ToStringEx(),
                                    FSTOCKSTATUSID = dtBillMaterial.Rows[i]["FSRCSTOCKSTATUSID"].ToStringEx(),
                                    FKEEPERTYPEID = dtBillMaterial.Rows[i]["FKEEPERTYPEID"].ToStringEx(),
                                    FKEEPERID = dtBillMaterial.Rows[i]["FKEEPERID"].ToStringEx(),
                                    FOWNERTYPEID = dtBillMaterial.Rows[i]["FOWNERTYPEOUTID"].ToStringEx(),
                                    FOWNERID = dtBillMaterial.Rows[i]["FOWNEROUTID"].ToStringEx(),
                                    FMATERIALID = dtBillMaterial.Rows[i]["FMATERIALID"].ToStringEx(),
                                    FITEMNUMBER = dtBillMaterial.Rows[i]["FMATERIALNUMBER"].ToStringEx(),
                                    FKFDATE = dtBillMaterial.Rows[i]["FKFDATE"].ToStringEx(),
                                    FSTOCKID = dtBillMaterial.Rows[i]["FSRCSTOCKID"].ToStringEx(),
                                    FSTOCKLOCID = dtBillMaterial.Rows[i]["FSRCSTOCKLOCID"].ToStringEx(),
                                    FUNITID = dtBillMaterial.Rows[i]["FUNITID"].ToStringEx(),
                                    FBASEUNITID = dtBillMaterial.Rows[i]["FBASEUNITID"].ToStringEx(),
                                    FSECUNITID = dtBillMaterial.Rows[i]["FSECUNITID"].ToStringEx(),
                                    FLOT = dtBillMaterial.Rows[i]["FLOT"].ToStringEx(),
                                    FAUXPROPID = dtBillMaterial.Rows[i]["FAUXPROPID"].ToStringEx(),
                                    FQTY = TypeExtend.ToDecimal(dtBillMaterial.Rows[i]["FQTY"]),
                                    FBASEQTY = TypeExtend.ToDecimal(dtBillMaterial.Rows[i]["FBASEUNITQTY"]),
                                    FSECUNITQTY = TypeExtend.ToDecimal(dtBillMaterial.Rows[i]["FSECUNITQTY"]),
                                    FSRCFORMID = dtBillMaterial.Rows[i]["FSRCFORMID"].ToStringEx(),
                                    FSRCBILLNO = dtBillMaterial.Rows[i]["FSRCBILLNO"].ToStringEx()
                                });
                            }
                            //第一个仓库信息
                            myInBillList.Add(new BarCodeMsg<BD_BARCODERS2>
                            {
                                FUSEFULDATE = dtBillMaterial.Rows[i]["FUSEFULDATE"].ToStringEx(),
                                FSTOCKSTATUSID = dtBillMaterial.Rows[i]["FSTOCKSTATUSID"].ToStringEx(),
                                FKEEPERTYPEID = dtBillMaterial.Rows[i]["FKEEPERTYPEID"].ToStringEx(),
                                FKEEPERID = dtBillMaterial.Rows[i]["FKEEPERID"].ToStringEx(),
                                FOWNERTYPEID = dtBillMaterial.Rows[i]["FOWNERTYPEID"].ToStringEx(),
                                FOWNERID = dtBillMaterial.Rows[i]["FOWNERID"].ToStringEx(),
                                FMATERIALID = dtBillMaterial.Rows[i]["FMATERIALID"].ToStringEx(),
                                FITEMNUMBER = dtBillMaterial.Rows[i]["FMATERIALNUMBER"].ToStringEx(),
                                FKFDATE = dtBillMaterial.Rows[i]["FKFDATE"].ToStringEx(),
                                FSTOCKID = dtBillMaterial.Rows[i]["FSTOCKID"].ToStringEx(),
                                FSTOCKLOCID = dtBillMaterial.Rows[i]["FSTOCKLOCID"].ToStringEx(),
                                FUNITID = dtBillMaterial.Rows[i]["FUNITID"].ToStringEx(),
                                FBASEUNITID = dtBillMaterial.Rows[i]["FBASEUNITID"].ToStringEx(),
                                FSECUNITID = dtBillMaterial.Rows[i]["FSECUNITID"].ToStringEx(),
                                FLOT = dtBillMaterial.Rows[i]["FLOT"].ToStringEx(),
                                FAUXPROPID = dtBillMaterial.Rows[i]["FAUXPROPID"].ToStringEx(),
                                FQTY = TypeExtend.ToDecimal(dtBillMaterial.Rows[i]["FQTY"]),
                                FBASEQTY = TypeExtend.ToDecimal(dtBillMaterial.Rows[i]["FBASEUNITQTY"]),
                                FSECUNITQTY = TypeExtend.ToDecimal(dtBillMaterial.Rows[i]["FSECUNITQTY"]),
                                FSRCFORMID = dtBillMaterial.Rows[i]["FSRCFORMID"].ToStringEx(),
                                FSRCBILLNO = dtBillMaterial.Rows[i]["FSRCBILLNO"].ToStringEx()
                            });
                        }

                        //计算库存
                        string retMess = string.Empty;
                        // CalculateInventory appends its own SQL to exeSqlList by ref. true is
                        // passed for inbound bill types and false for outbound ones. A transfer
                        // first takes the quantity out of the source side, then puts it into the
                        // target side. Bill types not listed here queue no inventory change.
                        // retMess keeps the result of the last call only.
                        switch (tranType.ToUpper())
                        {
                            case "PRD_INSTOCK":
                            case "PRD_RETURNMTRL":
                            case "SAL_RETURNSTOCK":
                            case "SAL_RETURNSTOCK_SUIT":
                            case "STK_INSTOCK":
                            case "STK_MISCELLANEOUS":
                            case "STK_OEMINSTOCK":
                            case "STK_OEMRETURNSTOCK":
                            case "SUB_INSTKPICKMTL":
                            case "SUB_RETURNMTRL":
                            case "SP_RETURNMTRL":
                            case "SP_INSTOCK":
                                retMess = APPWmsCommonFunc.CalculateInventory(context, orgID, myInBillList, true, ref exeSqlList);
                                break;
                            case "PRD_RESTOCK":
                            case "PRD_PICKMTRL":
                            case "SAL_OUTSTOCK":
                            case "SAL_OUTSTOCK_SUIT":
                            case "PUR_MRB":
                            case "STK_MISDELIVERY":
                            case "STK_OEMOUTSTOCK":
                            case "STK_OEMPICK":
                            case "SUB_OUTSTKPICKMTL":
                            case "SUB_PICKMTRL":
                            case "SP_PICKMTRL":
                            case "SP_OUTSTOCK":
                                retMess = APPWmsCommonFunc.CalculateInventory(context, orgID, myInBillList, false, ref exeSqlList);
                                break;
                            case "STK_TRANSFERMANAGE":
                                retMess = APPWmsCommonFunc.CalculateInventory(context, orgID, transInBillList, false, ref exeSqlList);
                                retMess = APPWmsCommonFunc.CalculateInventory(context, orgID, myInBillList, true, ref exeSqlList);
                                break;
                        }
                        // An inventory message aborts the method before the transaction starts, so
                        // none of the queued SQL is executed.
                        if (!retMess.IsNullOrWhiteSpace())
                        {
                            jsonRet.Message = retMess;
                            return jsonRet;
                        }

                        // When the source-to-target mapping allows ERP sync (FISSYNTOERP, read
                        // through the T_BOS_SELBILL join), a sync-task statement from
                        // CheckBill.GetSynTask is queued. FISNOWSYNERP additionally schedules an
                        // immediate push after commit.
                        if (TypeExtend.ToBoolean(dtBillMaterial.Rows[0]["FISSYNTOERP"]))
                        {
                            exeSqlList.Add(CheckBill.GetSynTask(tranType, fbillNo, TypeExtend.ToStringEx(dtBillMaterial.Rows[0]["FINTERID"]), TypeExtend.ToBoolean(dtBillMaterial.Rows[0]["FISNOWSYNERP"])));
                            if (TypeExtend.ToBoolean(dtBillMaterial.Rows[0]["FISNOWSYNERP"]))
                            {
                                needNowSyn.Add(TypeExtend.ToStringEx(dtBillMaterial.Rows[0]["FINTERID"]));
                            }
                        }
                        //更改单据状态
                        exeSqlList.Add($@"UPDATE {billTableCode} SET FSTATUS=50,FCHECKERID='{LoginInfo.UserID}',FCHECKDATE='{DateTime.Now}' WHERE FBILLNO='{SqlText(fbillNo)}'");
                        #endregion
                    }
                    #endregion

                    #region 事务执行
                    // Statements run in the order they were queued. For FSTATUS 0 that is the
                    // bottom-level inserts, source-bill updates, barcode statuses, inventory, the
                    // sync task and the header status. A failure in any statement rolls back all
                    // of them and returns the database message.
                    try
                    {
                        await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                        foreach (string sql in exeSqlList)
                        {
                            // SqlQuery runs inserts and updates alike, and its result is ignored.
                            context.Database.SqlQuery(sql);
                        }
                        await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                        jsonRet.Message = "执行事务操作异常," + ex.Message;
                        return jsonRet;
                    }
                    #endregion

                    #region 是否立即同步ERP

                    // The immediate ERP push happens after commit, so its failure cannot undo the
                    // review. Status stays Success and the ERP message goes back in the data
                    // payload; a null result counts as a failure, and its message reads as empty.
                    if (needNowSyn.Count > 0)
                    {
                        ToERPResult result = APPWmsCommonFunc.SubmitToERP(LoginInfo.DBAias, tranType, needNowSyn);
                        if (result == null || !result.ExecuteResult)
                        {
                            jsonRet.Status = RetStatus.Success;
                            ((Dictionary<string, object>)jsonRet.Data).Add("data", "WMS单号【" + fbillNo + "】审核成功,同步ERP失败：" + result?.Message);
                            return jsonRet;
                        }
                    }
                    #endregion

                    // The plain success text is returned when no immediate push was needed or the
                    // push succeeded.
                    jsonRet.Status = RetStatus.Success;
                    ((Dictionary<string, object>)jsonRet.Data).Add("data", ($"单号【{fbillNo}】复核成功."));
                    return jsonRet;
                }
            }
            catch (Exception ex)
            {
                // Status is set back to Failure explicitly. The exceptions thrown above for a
                // missing bill or a mismatch end here, so their text appears after the "复核异常,"
                // prefix.
                jsonRet.Status = RetStatus.Failure;
                jsonRet.Message = "复核异常," + ex.Message;
                return jsonRet;
            }
        }
        #endregion


        #region 基础公共替换
        /// <summary>
        /// 单号获得单据信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tranType">单据类型</param>
        /// <param name="billNo">单据编号</param>
        /// <returns></returns>
        public DataTable SearchBillMaterialInfoByNo(APPServerContext context, string tranType, string billNo)
        {
            // Returns one row per entry line of the bill whose FBILLNO is billNo and that is not
            // flagged as deleted, with material, unit, stock, location and auxiliary-property
            // names joined in. strCondition picks which entry column is returned as FQTY and
            // strBaseUnitQty which one as FBASEUNITQTY. strLeftJoin adds leading columns,
            // strCondition2 adds the T_BOS_SELBILL join, and strBillInfo adds the source-bill
            // columns. Throws O3AppException when AllTableCode yields no main or entry table name.
            DataTable dt = null;
            Tuple<string, string, string> allTableCode = AllTableCode(context, tranType);
            string billTableCode = allTableCode.Item1;//单据主表
            string billTableEntryCode = allTableCode.Item2;//单据明细表
            if (!billTableCode.IsNullOrEmpty() && !billTableEntryCode.IsNullOrEmpty())
            {
                // These defaults apply to types not listed in the switch: FQTY and FBASEUNITQTY,
                // with source columns but no T_BOS_SELBILL join, so FISNOWSYNERP and FISSYNTOERP
                // are not selected for them.
                string strCondition = "FQTY";
                string strBaseUnitQty = "FBASEUNITQTY";
                // strBillInfo sits right before T02.FSTOCKSTATUSID in the select list, so it must
                // either end with a comma or be empty.
                string strBillInfo = @"T02.FSRCFORMID,--源单类型
                                          T02.FSRCBILLNO,--源单编号
                                          T02.FSRCID,--源单内码
                                          T02.FSRCDETAILID,--源单表体内码";
                string strLeftJoin = string.Empty;
                string strCondition2 = string.Empty;

                // Most types join T_BOS_SELBILL on the line's source form and on this type as the
                // destination, to read FCHECKERPSTOCK and FCANSYNERP as FISNOWSYNERP and
                // FISSYNTOERP. strLeftJoin is the first text in the select list and must end with
                // a comma.
                switch (tranType.ToUpper())
                {
                    case "STK_INSTOCK":
                    case "PRD_INSTOCK":
                    case "SP_INSTOCK":
                    case "PRD_RESTOCK":
                    case "SAL_OUTSTOCK":
                    case "SAL_OUTSTOCK_SUIT":
                    case "SAL_RETURNSTOCK":
                    case "SAL_RETURNSTOCK_SUIT":
                    case "STK_OEMINSTOCK":
                    case "STK_OEMOUTSTOCK":
                    case "SUB_INSTKPICKMTL":
                    case "SUB_OUTSTKPICKMTL":
                    case "SUB_PICKMTRL":
                        // Stock in and out bills report FREALQTY as FQTY.
                        strCondition = "FREALQTY";
                        strCondition2 = $@"LEFT JOIN T_BOS_SELBILL L2 on UPPER(T01.FSRCFORMID)=UPPER(L2.FSOURCETRANTYPE) and UPPER(L2.FDESTTRANTYPE)='{SqlText(tranType.ToUpper())}'";
                        strLeftJoin = @"L2.FCHECKERPSTOCK AS FISNOWSYNERP,L2.FCANSYNERP AS FISSYNTOERP,";
                        break;
                    case "PRD_PICKMTRL":
                    case "PRD_RETURNMTRL":
                    case "SP_RETURNMTRL":
                    case "STK_OEMPICK":
                    case "STK_OEMRETURNSTOCK":
                    case "SUB_RETURNMTRL":
                    case "PRD_FEEDMTRL":
                        // Picking and return-to-production bills report FACTUALQTY as FQTY.
                        strCondition = "FACTUALQTY";
                        strCondition2 = $@"LEFT JOIN T_BOS_SELBILL L2 on UPPER(T01.FSRCFORMID)=UPPER(L2.FSOURCETRANTYPE) and UPPER(L2.FDESTTRANTYPE)='{SqlText(tranType.ToUpper())}'";
                        strLeftJoin = @"L2.FCHECKERPSTOCK AS FISNOWSYNERP,L2.FCANSYNERP AS FISSYNTOERP,";
                        break;
                    case "PUR_MRB":
                        // Purchase returns report FRMREALQTY as FQTY.
                        strCondition = "FRMREALQTY";
                        strCondition2 = $@"LEFT JOIN T_BOS_SELBILL L2 on UPPER(T01.FSRCFORMID)=UPPER(L2.FSOURCETRANTYPE) and UPPER(L2.FDESTTRANTYPE)='{SqlText(tranType.ToUpper())}'";
                        strLeftJoin = @"L2.FCHECKERPSTOCK AS FISNOWSYNERP,L2.FCANSYNERP AS FISSYNTOERP,";
                        break;
                    case "STK_TRANSFERMANAGE":  //调拨
                        strCondition = "FQTY";
                        // Transfers also select the source stock, source location, outbound owner
                        // and FSRCSTOCKSTATUSID that CheckSubmit uses for the outbound side. They
                        // join no T_BOS_SELBILL, so they carry no ERP sync flags.
                        strLeftJoin = "T02.FSRCSTOCKID,T02.FSRCSTOCKLOCID,T02.FOWNERTYPEOUTID,T02.FOWNEROUTID,FSRCSTOCKSTATUSID,";
                        break;
                    case "SP_PICKMTRL":
                        strCondition = "FACTUALQTY";
                        // SP_PICKMTRL drops the source columns entirely, so FSRCFORMID and its
                        // related columns are absent from its result.
                        strBillInfo = "";
                        break;
                    case "SP_OUTSTOCK":
                        strCondition = "FREALQTY";
                        strCondition2 = $@"LEFT JOIN T_BOS_SELBILL L2 on UPPER(T01.FSRCFORMID)=UPPER(L2.FSOURCETRANTYPE) and UPPER(L2.FDESTTRANTYPE)='{SqlText(tranType.ToUpper())}'";
                        strLeftJoin = @"L2.FCHECKERPSTOCK AS FISNOWSYNERP,L2.FCANSYNERP AS FISSYNTOERP,";
                        // SP_OUTSTOCK is the only type whose base quantity comes from
                        // FBASEREALQTY.
                        strBaseUnitQty = "FBASEREALQTY";
                        break;
                    case "STK_MISCELLANEOUS":
                        strCondition = "FQTY";
                        // Miscellaneous receipts match the T_BOS_SELBILL row whose FSOURCETRANTYPE
                        // is empty, instead of the line's source form.
                        strCondition2 = $@"LEFT JOIN T_BOS_SELBILL L2 on L2.FSOURCETRANTYPE='' and UPPER(L2.FDESTTRANTYPE)='{SqlText(tranType.ToUpper())}'";
                        strLeftJoin = @"L2.FCHECKERPSTOCK AS FISNOWSYNERP,L2.FCANSYNERP AS FISSYNTOERP,";
                        break;
                    case "STK_MISDELIVERY":
                        strCondition = "FQTY";
                        strCondition2 = $@"LEFT JOIN T_BOS_SELBILL L2 on UPPER(T01.FSRCFORMID)=UPPER(L2.FSOURCETRANTYPE) and UPPER(L2.FDESTTRANTYPE)='{SqlText(tranType.ToUpper())}'";
                        strLeftJoin = @"L2.FCHECKERPSTOCK AS FISNOWSYNERP,L2.FCANSYNERP AS FISSYNTOERP,";
                        break;
                }

                // CONVERT style 23 renders FKFDATE as yyyy-mm-dd text, which CheckSubmit parses
                // back to a date and compares with the scanned production date. The entry table is
                // left-joined, so a bill with no lines still returns one row whose line fields are
                // null.
                string strSQL = $@" 
                            SELECT 
                                {strLeftJoin}
                                T01.FINTERID,
                                T01.FSTATUS,
                                T01.FTYPEID,--录入类型
                                T02.{strCondition} AS FQTY,
                                T02.{strBaseUnitQty} AS FBASEUNITQTY,
								T02.FSECUNITQTY,--辅助单位数量
                                T02.FLOT ,--批次
                                T02.FSTOCKID,--出货仓库内码
                                T02.FSTOCKLOCID,--出货仓位内码
                                T02.FAUXPROPID,--辅助属性
                                CONVERT(VARCHAR, T02.FKFDATE, 23) AS FKFDATE,
                                T02.FUSEFULDATE,--有效期至
                                T02.FMATERIALID,--物料内码
                                T03.FNUMBER AS FMATERIALNUMBER,--物料编号
                                T03.FNAME AS FMATERIALNAME,--物料名称
                                T03.FSPECIFICATION,--物料规格型号
                                T03.FISBATCHMANAGE,--是否启用批号管理
                                T03.FISKFPERIOD,--是否启用保质期
                                T03.FKFPERIOD,--保质期限
                                T03.FBASEUNITID,--基本单位
                                T02.FUNITID,--常用单位内码
								T02.FSECUNITID,--辅助单位
                                T04.FNUMBER AS FUNITNUMBER,--常用单位编号
                                T04.FNAME AS FUNITNAME,--常用单位名称
                                T05.FNUMBER AS FSTOCKNUMBER,--仓库编号
                                T05.FNAME AS FSTOCKNAME,--仓库名称
                                T05.FISOPENLOCATION,--是否启用仓位
                                T06.FNAME AS FSTOCKLOCNAME,--仓位名称
                                T07.FNAME AS FAUXPROPNAME,--辅助属性名称
								T02.FKEEPERTYPEID,--保管者类型
								T02.FKEEPERID,--保管者内码
								T02.FOWNERTYPEID,--货主类型
								T02.FOWNERID,--货主内码
								{strBillInfo}
                                T02.FSTOCKSTATUSID--库存状态
                                FROM {billTableCode} T01
                                LEFT JOIN {billTableEntryCode} T02 ON T01.FINTERID =T02.FINTERID 
                                LEFT JOIN T_BD_MATERIAL T03 ON T02.FMATERIALID=T03.FINTERID 
                                LEFT JOIN T_BD_UNIT T04 ON T04.FINTERID= T02.FUNITID
                                LEFT JOIN T_BD_STOCK T05 ON T05.FINTERID=T02.FSTOCKID
                                LEFT JOIN T_BAS_FLEXVALUESDETAIL T06 ON T02.FSTOCKLOCID = T06.FINTERID
	                            LEFT JOIN T_BD_FLEXSITEMDETAILV T07 ON T02.FAUXPROPID =T07.FINTERID
                                {strCondition2}
                                WHERE T01.FDELETED=0 AND T01.FBILLNO='{SqlText(billNo)}'";
                dt = context.Database.SqlQuery(strSQL);
            }
            else
            {
                // A blank main or entry table name means the template is unusable, so the method
                // throws instead of running a query with empty table names.
                throw new O3AppException("当前选择的单据配置信息中表名存在问题！");
            }
            return dt;
        }

        /// <summary>
        /// 根据单据类型获得单据中所有的表名信息
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tranType">单据类型</param>
        /// <returns>单据表头编码、单据表体编码、单据表体底阶编码</returns>
        public static Tuple<string, string, string> AllTableCode(APPServerContext context, string tranType)
        {
            // Reads the template's table entries for the bill type and picks three table names.
            // The FSTYPE '3' row is the main table. The FSTYPE '4' row whose FNAME contains 物料 is
            // the entry table, and the one containing 底阶 is the bottom-level table. When such an
            // entry row is missing, the name is derived from the main table: main "T_X" gives
            // "T_XENTRY" and "T_XENTRY2". With no FSTYPE '3' row all three names come back empty,
            // and with no template rows at all the method throws O3AppException.
            DataTable tableDT = context.Database.SqlQuery(@"SELECT A.FNUMBER,B.FSTYPE,B.FNAME,B.FTABLEID,C.FNUMBER AS TABLECODE,C.FNAME AS TABLENAME 
                                                                    FROM SYS_BILLTEMPLATE A
                                                                    LEFT JOIN SYS_BILLTEMPLATEENTRY B ON B.FINTERID = A.FINTERID
                                                                    LEFT JOIN SYS_TABLEDESCRIPTION C ON C.FINTERID = B.FTABLEID
                                                                    WHERE UPPER(A.FNUMBER) = '" + SqlText(tranType.ToUpper()) + "'");
            if (tableDT == null || tableDT.Rows.Count < 1)
            {
                throw new O3AppException("当前选择的单据配置信息不存在！");
            }
            string tableCode = string.Empty;
            string tableEntryCode = string.Empty;
            string tableEntry2Code = string.Empty;
            // Select uses DataTable filter syntax, in which LIKE with % matches any run of
            // characters. When several rows match, the first in table order wins.
            if (tableDT.Select("FSTYPE='3'").Length > 0)
            {
                tableCode = tableDT.Select("FSTYPE='3'")[0]["TABLECODE"].ToStringEx();
                if (tableDT.Select("FSTYPE='4' AND FNAME LIKE '%物料%' ").Length > 0)
                {
                    tableEntryCode = tableDT.Select("FSTYPE='4' AND FNAME LIKE '%物料%'")[0]["TABLECODE"].ToStringEx();
                }
                else
                {
                    tableEntryCode = tableCode + "ENTRY";
                }
                if (tableDT.Select("FSTYPE='4' AND FNAME LIKE '%底阶%' ").Length > 0)
                {
                    tableEntry2Code = tableDT.Select("FSTYPE='4' AND FNAME LIKE '%底阶%'")[0]["TABLECODE"].ToStringEx();
                }
                else
                {
                    tableEntry2Code = tableCode + "ENTRY2";
                }
            }
            return new Tuple<string, string, string>(tableCode, tableEntryCode, tableEntry2Code);
        }

        /// <summary>
        /// SQL字符串值转义
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Doubles every single quote so the value can sit inside a quoted SQL literal; for
            // example, "A'B" becomes "A''B". Callers still supply the surrounding quotes. A null
            // value stays null and appears as empty text when concatenated or formatted into the
            // SQL.
            return value?.Replace("'", "''");
        }
        #endregion
    }
}
