/*
 * Checks one scanned barcode against a warehouse in/out flow and, when every rule passes, returns
 * the code's full record for the scanning client. QueryBarCode loads the flow configuration,
 * normalises the code and reads its archive row. It then applies item, owner, organisation,
 * status, lot and shelf-life rules in a fixed order, and the first failure ends the call. After
 * that it resolves source-document keys, expands box codes into their child codes, matches
 * everything against the source lines, and aligns units and box totals. SqlEscape quotes every
 * value spliced into the SQL text.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Shared.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// 出入库单据流程配置
    /// </summary>
    public partial class SelBillRepository : RepositoryBase<BaseEntity>, ISelBillRepository
    {
        /// <summary>
        /// 获取条码数据
        /// </summary>
        /// <returns></returns>
        public async Task<RetMessage> QueryBarCode(JObject data)
        {
            // The result starts as a failure with an empty Data dictionary. Every early return
            // below only fills Message. Only the last step switches Status to Success and adds the
            // "data" entry, so a caller must check Status before reading Data.
            RetMessage jsonRet = new RetMessage()
            {
                Status = RetStatus.Failure,
                Message = string.Empty,
                Data = new Dictionary<string, object>()
            };

            // One context serves every query in this call. The using declaration disposes it when
            // the method leaves, whether through a normal return, one of the many early returns,
            // or a thrown O3AppException.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

            // Trimmed so surrounding whitespace cannot break the exact FBARCODE matches. This
            // value is replaced by the result of GetAnalysisBarCode before any lookup, and that
            // parsed form is what every query and message uses.
            string barcode = data["barCodeNum"].ToStringEx().Trim();//条码号
            // Expiry date handed back as FUSEFULDATE. The non-box shelf-life block sets it to a
            // date or to null. The box loop resets it and recomputes it for each child code.
            DateTime? usefulDate = new DateTime();//保质期计算
            // When true, serial and material codes are rejected as already scanned. A box code is
            // rejected only when its own FISBOX flag is also true.
            bool isExit = data["isExit"].ToBoolean();//扫描方式【true=批量扫描(isExit为true时支持搜索条码是否已扫描)；false=正常扫描(isExit为false时不支持搜索条码是否已扫描)】
            bool isHaveSource = data["isHaveSource"].ToBoolean();//是否有源单
            // Used two ways. In an open-source flow it becomes the returned FSRCENTRYID. When
            // greater than zero it also narrows the source-line query and the vehicle-number
            // queries. The suite sales types force it to 0 before the source lines are read.
            int sourceEntryID = data["sourceEntryID"].ToInt();//源单明细内码
            // Filled from the flow row once that row is found. It decides whether the source
            // number is read from the barcode's own source table (false) or taken from the request
            // (true).
            bool isOpenSource = false;//是否开放源单
            // In a closed source flow this request value is overwritten by the source number
            // stored for the barcode. Later source-line lookups therefore use the barcode's
            // document, not what the client sent.
            string sourceBillNO = data["sourceBillNO"].ToStringEx();//源单编号
            string sourceTranType = data["sourceTranType"].ToStringEx();//源单类型
            // Upper-cased once here, so the plain Equals calls and the switch below compare
            // upper-case text. sourceTranType is not upper-cased, which is why several checks call
            // ToUpper or ToUpperEx on it.
            string tranType = data["tranType"].ToStringEx().ToUpper();//事务类型
            string orgID = data["orgID"].ToStringEx();//组织内码
            string OwnerID = data["OwnerID"].ToStringEx();//货主
            string OwnerTypeID = data["OwnerTypeID"].ToStringEx();//货主类型

            //检查当前单据流程是否配置
            List<BOS_SELBILL> selBillList = await QuerySelBill(context, orgID, tranType);
            // An empty or null list means the organisation has no in/out flow for this transaction
            // type at all. That case is reported separately from a flow that exists but lacks the
            // requested source type.
            if (selBillList == null || selBillList.Count <= 0)
            {
                jsonRet.Message = $"出入库流程信息未找到";
                return jsonRet;
            }
            // Picks the flow row for the requested source type by exact, case-sensitive
            // comparison. An empty sourceTranType only matches a row whose FSRCFORMID is also the
            // empty string. This row supplies the open-source, default-stock, lot,
            // auxiliary-property and shelf-date switches used throughout the rest of the method.
            BOS_SELBILL selBill = selBillList.FirstOrDefault(a => a.FSRCFORMID == sourceTranType);
            if (selBill == null)
            {
                jsonRet.Message = $"源单类型【{(sourceTranType.IsNullOrEmpty() ? "无源单" : sourceTranType)}】在出入库流程信息未找到";
                return jsonRet;
            }
            // Comes from the matched flow row, never from the request, so the client cannot switch
            // a flow between open and closed source handling.
            isOpenSource = selBill.FISOPENSOURCE;
            // An open-source flow takes the source number from the request instead of the barcode,
            // so the number must be present. A closed flow may omit it because it is read from the
            // barcode's source table later. A request without a source skips this rule.
            if (isHaveSource && isOpenSource && string.IsNullOrEmpty(sourceBillNO))
            {
                jsonRet.Message = "开放源单时，源单编号必录";
                return jsonRet;
            }

            #region 检查条码,如果是"&"开头的标准条码则做解析处理(保证批量扫描和非批量扫描都能支持标准条码规则),如果是OA条码也做解析处理
            // Must run before every lookup. The stock-take duplicate check, the archive query, the
            // box expansion and all messages use the value returned here, not the raw scanned
            // text.
            barcode = GetAnalysisBarCode(context, barcode, tranType);
            #endregion

            #region 盘点方案时，统一先检查该条码是否已扫描
            // For stock-takes the duplicate check runs before the archive is read, so a code
            // already recorded against this scheme is rejected even when its archive row would
            // fail other rules. Any row in T_STK_STOCKSCHEMEENTRY3 for the scheme number and code
            // counts as already counted.
            if (tranType.Equals("STK_STOCKDIFF"))
            {
                DataTable checkDt = context.Database.SqlQuery(@"SELECT S.UID
                                                                 FROM T_STK_STOCKSCHEMEENTRY3 S
                                                                 JOIN T_STK_STOCKSCHEME B ON S.FINTERID=B.FINTERID
                                                                 WHERE B.FBILLNO='" + SqlEscape(sourceBillNO) + @"' AND S.FBARCODE='" + SqlEscape(barcode) + @"'");
                if (checkDt != null && checkDt.Rows.Count > 0)
                {
                    jsonRet.Message = "该条码已被盘点";
                    return jsonRet;
                }
            }
            #endregion

            #region 获取条码档案
            // Reads the archive row for the code, joined to material, units, supplier, stock,
            // location, organisation, auxiliary property, stock status and owner name. All joins
            // are LEFT joins, so missing master data yields null columns instead of dropping the
            // row, and the checks below report which piece is empty.
            var sql = @"SELECT
                         S.FCOMPANYID
                        ,S.FSECUNITQTY --辅助单位数量
                        ,S.FSECUNITID --辅助单位
                        ,S.FOWNERTYPEID
                        ,S.FOWNERID
                        ,S13.FNAME AS FOWNERNAME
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
                        ,S.FKID --打印来源(1=采购订单;2=生产订单;3=委外订单;4=库存;5=物料,A=生产订单)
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
                        ,S5.FNUMBER AS FBASEUNITNUMBER--基本单位代码
                        ,S5.FNAME AS FBASEUNITNAME--基本单位名称
                        ,S6.FINTERID AS FSUPPLYID  --供应商
                        ,S6.FNUMBER AS FSUPPLYNUMBER--供应商代码
                        ,S6.FNAME AS FSUPPLYNAME --供应商名称
                        ,S.FSTOCKID--仓库
                        ,S.FSTOCKLOCID--仓位
                        ,S7.FNUMBER AS FSCSTOCKNUMBER --仓库代码
                        ,S7.FISOPENLOCATION --启用仓位管理
                        ,S8.FNUMBER AS FSCSPNUMBER --仓位代码
                        ,S10.FNAME AS FORGNAME
                        ,S11.FNAME AS FAUXPROPNAME
                        ,S.FSTOCKSTATUSID,S3.FENBOMID  -- 是否启用BOM版本
                        ,S12.FNAME AS FSTOCKSTATUSNAME 
                        ,S.FBOMID        --BOM版本                        
                        ,isnull(Y.FMODELNO,'') as FMODELNO    --车号
                        ,S12.FTYPE,S12.FAVAILABLE,S12.FNOTSALE,S12.FNOTGET --库存状态：可使用、不可销售、不可以领用
                        FROM T_BD_BARCODERS S
                        LEFT JOIN T_BD_MATERIAL S3(NOLOCK) ON S.FMATERIALID =S3.FINTERID 
                        LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                        LEFT JOIN T_BD_BARCODERS2 Y ON S.FBARCODE = Y.FBARCODE 
                        LEFT JOIN T_BD_UNIT S5 ON S.FBASEUNITID = S5.FINTERID 
                        LEFT JOIN T_BD_SUPPLIER S6 ON S.FSUPPLYID=S6.FINTERID
                        LEFT JOIN T_BD_STOCK S7 ON S.FSTOCKID = S7.FINTERID 
                        LEFT JOIN T_BAS_FLEXVALUESDETAIL S8 ON S.FSTOCKLOCID = S8.FINTERID
                        LEFT JOIN SYS_ORGSTRUCTURE S10 on S.FCOMPANYID = S10.FINTERID 
                        LEFT JOIN T_BD_FLEXSITEMDETAILV S11 on S.FAUXPROPID = S11.FINTERID
                        LEFT JOIN T_BD_STOCKSTATUS S12 ON S.FSTOCKSTATUSID = S12.FNUMBER 
                        LEFT JOIN SYS_ORGSTRUCTURE S13 on S.FOWNERID = S13.FINTERID 
                        WHERE S.FBARCODE = '" + SqlEscape(barcode) + "'";
            DataTable myTable = context.Database.SqlQuery(sql);
            myTable.CaseSensitive = false;

            // Exactly one archive row is required. None means an unknown code, and more than one
            // means the code is ambiguous. Every later rule reads only Rows[0].
            if (myTable == null || myTable.Rows.Count <= 0)
            {
                jsonRet.Message = $"条码【{barcode}】信息未找到";
                return jsonRet;
            }
            if (myTable.Rows.Count > 1)
            {
                jsonRet.Message = $"条码【{barcode}】信息存在多条";
                return jsonRet;
            }
            // From here each rule returns on its first failure, so the order decides which message
            // the user sees when several problems exist. For example, a disabled code with zero
            // quantity is reported as disabled.
            if (myTable.Rows[0]["FDELETED"].ToBoolean())
            {
                jsonRet.Message = $"条码【{barcode}】已禁用";
                return jsonRet;
            }
            // Both the unit quantity and the base quantity must be positive. FBASEQTY is also the
            // input to the later unit conversion against the source line.
            if (myTable.Rows[0]["FQTY"].ToDecimal() <= 0)
            {
                jsonRet.Message = $"条码【{barcode}】数量不能小于等于零";
                return jsonRet;
            }
            if (myTable.Rows[0]["FBASEQTY"].ToDecimal() <= 0)
            {
                jsonRet.Message = $"条码【{barcode}】基本单位数量不能小于等于零";
                return jsonRet;
            }
            // Suite materials are rejected for every transaction type. The box loop applies the
            // same rule to each child.
            if (myTable.Rows[0]["FSUITE"].ToBoolean())
            {
                jsonRet.Message = $"条码【{barcode}】对应的产品类型为套件";
                return jsonRet;
            }
            if (myTable.Rows[0]["FITEMSTATUS"].ToInt() != (int)ItemStatus.Ok)
            {
                jsonRet.Message = $"条码【{barcode}】对应的产品未审核";
                return jsonRet;
            }
            if (myTable.Rows[0]["FITEMDELETED"].ToBoolean())
            {
                jsonRet.Message = $"条码【{barcode}】对应的产品已禁用";
                return jsonRet;
            }
            // A secondary quantity is only demanded when the material enables a secondary unit.
            // Otherwise FSECUNITQTY may be zero or empty.
            if (myTable.Rows[0]["FISSECUNIT"].ToBoolean() && myTable.Rows[0]["FSECUNITQTY"].ToDecimal() <= 0)
            {
                jsonRet.Message = $"条码【{barcode}】已启用辅助单位，辅助单位数量不能小于等于零！";
                return jsonRet;
            }
            // Owner type, owner, keeper type and keeper must all be filled. The box loop repeats
            // these four checks for each child.
            if (myTable.Rows[0]["FOWNERTYPEID"].ToStringEx().IsNullOrEmpty())
            {
                jsonRet.Message = $"条码【{barcode}】对应的货主类型为空";
                return jsonRet;
            }
            //检查源单为空时货主类型是否一致
            if (sourceTranType == "" && (tranType.ToUpperEx() == "STK_MISDELIVERY" || tranType.ToUpperEx() == "STK_TRANSFERMANAGE") && myTable.Rows[0]["FOWNERTYPEID"].ToStringEx().ToUpperEx() != OwnerTypeID.ToUpperEx())
            {
                // Reached only for miscellaneous issues and transfers that have no source type.
                // Here the owner type is compared case-insensitively with the header value, while
                // the owner id check below uses an exact comparison.
                jsonRet.Message = $"条码【{barcode}】对应的货主类型【" + myTable.Rows[0]["FOWNERTYPEID"].ToStringEx() + "】与表头选择的货主类型【" + OwnerTypeID + "】不一致";
                return jsonRet;
            }
            if (myTable.Rows[0]["FOWNERID"].ToStringEx().IsNullOrEmpty())
            {
                jsonRet.Message = $"条码【{barcode}】对应的货主为空";
                return jsonRet;
            }
            //检查源单为空时货主是否一致
            if (sourceTranType == "" && (tranType.ToUpperEx() == "STK_MISDELIVERY" || tranType.ToUpperEx() == "STK_TRANSFERMANAGE") && myTable.Rows[0]["FOWNERID"].ToStringEx() != OwnerID)
            {
                // Same condition as the owner type rule. The barcode's FOWNERID must equal the
                // header OwnerID character for character.
                jsonRet.Message = $"条码【{barcode}】对应的货主与与表头选择的货主不一致";
                return jsonRet;
            }
            if (myTable.Rows[0]["FKEEPERTYPEID"].ToStringEx().IsNullOrEmpty())
            {
                jsonRet.Message = $"条码【{barcode}】对应的保管者类型为空";
                return jsonRet;
            }
            if (myTable.Rows[0]["FKEEPERID"].ToStringEx().IsNullOrEmpty())
            {
                jsonRet.Message = $"条码【{barcode}】对应的保管者为空";
                return jsonRet;
            }
            // For SP_INSTOCK, only materials whose FERPCLSID equals ERPCLS.SelfCreated may be
            // scanned. The same rule is applied to each child in the box loop.
            if (tranType.Equals("SP_INSTOCK")) //生产订单入库，增加校验产品属性必须为自制
            {
                if (myTable.Rows[0]["FERPCLSID"].ToInt() != (int)ERPCLS.SelfCreated)
                {
                    jsonRet.Message = $"条码【{barcode}】对应的产品类型非自制";
                    return jsonRet;
                }
            }
            // With no organisation in the request, the code must also have none. With one,
            // FCOMPANYID must equal it exactly: orgID "100" against FCOMPANYID "100" passes, while
            // "100" against "200" fails and names the code's organisation.
            var barcodeOrg = myTable.Rows[0]["FCOMPANYID"].ToStringEx();
            //检查组织
            if (orgID.IsNullOrEmpty())
            {
                if (!barcodeOrg.IsNullOrEmpty())
                {
                    jsonRet.Message = $"组织异常，条码【{barcode}】创建组织为【" + myTable.Rows[0]["FORGNAME"].ToStringEx() + "】！";
                    return jsonRet;
                }
            }
            else
            {
                if (orgID.Equals(barcodeOrg))
                {
                    // Material picking also requires the code's owner id to equal the organisation
                    // id. Stock created in this organisation but owned by another is therefore
                    // refused.
                    if (tranType.ToUpperEx().Equals("PRD_PICKMTRL")) //检查货主是否和当前组织一样
                    {
                        if (!myTable.Rows[0]["FOWNERID"].ToStringEx().Equals(orgID))
                        {
                            jsonRet.Message = $"货主异常，条码【{barcode}】货主为【" + myTable.Rows[0]["FOWNERNAME"].ToStringEx() + "】与当前组织不一致！";
                            return jsonRet;
                        }
                    }
                }
                else
                {
                    jsonRet.Message = $"组织异常，条码【{barcode}】创建组织为【" + myTable.Rows[0]["FORGNAME"].ToStringEx() + "】！";
                    return jsonRet;
                }
            }
            //检查条码状态
            int barcodeStatus;
            // A null column prints as an empty string, so int.TryParse fails and an unset stock
            // status is reported instead of being read as 0.
            if (!int.TryParse(myTable.Rows[0]["FSTOCKSTATUS"].ToString(), out barcodeStatus))
            {
                jsonRet.Message = $"条码【{barcode}】库存状态未定义";
                return jsonRet;
            }

            //检查是否箱码
            bool barcodeIsBox;
            // bool.TryParse accepts only the text True or False in any case, which is how a bit
            // column prints. A null column prints empty and is reported as undefined.
            if (!bool.TryParse(myTable.Rows[0]["FISBOX"].ToString(), out barcodeIsBox))
            {
                jsonRet.Message = $"条码【{barcode}】是否箱码未定义";
                return jsonRet;
            }

            //检查是否装箱
            bool barcodeInBox;
            // FINBOX is parsed by the same rule. barcodeInBox later blocks serial and material
            // codes that already sit inside a box.
            if (!bool.TryParse(myTable.Rows[0]["FINBOX"].ToString(), out barcodeInBox))
            {
                jsonRet.Message = $"条码【{barcode}】装箱状态未定义";
                return jsonRet;
            }
            int barcodeType;
            // A type that parses but is not SerialNO, Material or Box is treated as Material, so
            // it goes through the full status checks. Only an unparsable or null type is rejected,
            // in the else branch.
            if (int.TryParse(myTable.Rows[0]["FBARTYPE"].ToString(), out barcodeType))
            {
                //未知类别按普通条码处理
                if (barcodeType != (int)BarcodeType.SerialNO && barcodeType != (int)BarcodeType.Material && barcodeType != (int)BarcodeType.Box)
                {
                    barcodeType = (int)BarcodeType.Material;
                }
                //检查条码
                switch (barcodeType)
                {
                    case (int)BarcodeType.SerialNO:
                    case (int)BarcodeType.Material:
                        {
                            // For serial and material codes the already-scanned and in-box rules
                            // come before the status check. A boxed code is therefore reported as
                            // being in a box rather than by its stock status.
                            if (isExit)
                            {
                                jsonRet.Message = $"条码【{barcode}】已扫描!";
                                return jsonRet;
                            }
                            if (barcodeInBox)
                            {
                                jsonRet.Message = $"条码【{barcode}】已入箱!";
                                return jsonRet;
                            }
                            // CheckBarCodeStatus returns an empty string when the stock status
                            // fits the transaction and source type. Here a non-empty text is
                            // thrown as O3AppException instead of being placed in the result; the
                            // box loop returns the same message instead.
                            string retMsg = CheckBill.CheckBarCodeStatus(tranType, barcodeStatus, barcode, sourceTranType);
                            if (!string.IsNullOrEmpty(retMsg))
                                throw new O3AppException(retMsg);
                            // Only codes that are already in stock are checked against their
                            // warehouse stock status. CkeckFStockStatusId decides from the status
                            // type and the available, not-for-sale and not-for-picking flags
                            // whether this transaction may use the stock, and supplies the text
                            // through msg.
                            if (barcodeStatus == (int)StockStatus.IN)
                            {
                                if (myTable.Rows[0]["FSTOCKSTATUSID"].ToString().IsNullOrWhiteSpace())
                                {
                                    jsonRet.Message = $"条码【{barcode}】仓库库存状态未定义";
                                    return jsonRet;
                                }
                                string msg;
                                if (!APPWmsCommonFunc.CkeckFStockStatusId(tranType, myTable.Rows[0]["FTYPE"].ToString(),
                                    myTable.Rows[0]["FAVAILABLE"].ToBoolean(), myTable.Rows[0]["FNOTSALE"].ToBoolean(),
                                    myTable.Rows[0]["FNOTGET"].ToBoolean(), out msg))
                                {
                                    jsonRet.Message = $"条码【{barcode}】" + msg;
                                    return jsonRet;
                                }
                            }
                        }
                        break;
                    // Box codes skip the status rules at this level, and each child is checked
                    // later. A box is only rejected as scanned when isExit is set and FISBOX is
                    // true.
                    case (int)BarcodeType.Box:
                        {
                            if (isExit && barcodeIsBox)
                            {
                                jsonRet.Message = $"条码【{barcode}】已扫描!";
                                return jsonRet;
                            }
                        }
                        break;
                }
            }
            else
            {
                jsonRet.Message = $"条码【{barcode}】类别未定义";
                return jsonRet;
            }
            //检查批次
            bool isBatchmanager;
            // The batch flag must parse before it is used. A lot-managed material then needs a
            // lot; FLOT is read with ToString, so a null column fails the same way as a blank lot.
            if (!bool.TryParse(myTable.Rows[0]["FISBATCHMANAGE"].ToString(), out isBatchmanager))
            {
                jsonRet.Message = $"条码【{barcode}】是否启用批次管理未定义";
                return jsonRet;
            }
            if (isBatchmanager && string.IsNullOrEmpty(myTable.Rows[0]["FLOT"].ToString()))
            {
                jsonRet.Message = $"条码【{barcode}】已启用批次管理，批次号为空";
                return jsonRet;
            }
            //检查保质期

            bool isKFPeriod;
            // The shelf-life flag must parse even for box codes, although the date rules that
            // follow only run for non-box codes. Box children are checked in their own loop.
            if (!bool.TryParse(myTable.Rows[0]["FISKFPERIOD"].ToString(), out isKFPeriod))
            {
                jsonRet.Message = $"条码【{barcode}】是否启用保质期未定义";
                return jsonRet;
            }
            if (barcodeIsBox == false)
            {
                if (isKFPeriod)
                {
                    // With shelf life enabled, the production date must be a valid date and the
                    // period must be non-zero. The expiry is then read from FUSEFULDATE when that
                    // column holds a date, or computed otherwise.
                    if (!CheckDateTime.IsDate(myTable.Rows[0]["FKFDATE"].ToStringEx()))
                    {
                        jsonRet.Message = $"条码中物料【" + myTable.Rows[0]["FITEMNUMBER"].ToString() + "】物料启用保质期管理,但保质期日期信息为空!";
                        return jsonRet;
                    }

                    if (myTable.Rows[0]["FKFPERIOD"].ToInt() == 0)
                    {
                        jsonRet.Message = $"条码【{barcode}】物料保质期限未设定!";
                        return jsonRet;
                    }

                    if (!CheckDateTime.IsDate(myTable.Rows[0]["FUSEFULDATE"].ToStringEx()))
                    {
                        // Used only when no expiry is stored, so a stored FUSEFULDATE always wins.
                        // GetExpiryDate receives the production date, the period unit FKFUNIT and
                        // the period length.
                        usefulDate = GetExpiryDate(context, myTable.Rows[0]["FKFDATE"].ToStringEx().ToDateTime().GetValueOrDefault(), myTable.Rows[0]["FKFUNIT"].ToInt(), myTable.Rows[0]["FKFPERIOD"].ToInt());
                    }
                    else
                    {
                        usefulDate = myTable.Rows[0]["FUSEFULDATE"].ToStringEx().ToDateTime();
                    }
                }
                else
                {
                    // Materials without shelf-life management get no expiry date on a single code.
                    usefulDate = null;
                }
            }

            #region 盘点方案时，检查物料是否在范围内
            // Stock-take range rule: the scheme must cover the code's stock number and material
            // number, compared as code text. A scheme from stock A01 to A09 accepts A05. An empty
            // material bound is treated as open, so with no FMATERIALIDTO any material at or above
            // the lower bound passes.
            if (tranType.Equals("STK_STOCKDIFF"))
            {
                DataTable checkDt = context.Database.SqlQuery(@"SELECT S.UID
                                                                 FROM T_STK_STOCKSCHEME S
                                                                 LEFT JOIN T_BD_STOCK S1 ON S.FSTOCKID=S1.FINTERID
                                                                 LEFT JOIN T_BD_STOCK S2 ON S.FSTOCKIDTO=S2.FINTERID
                                                                 LEFT JOIN T_BD_MATERIAL M1 ON S.FMATERIALID=M1.FINTERID
                                                                 LEFT JOIN T_BD_MATERIAL M2 ON S.FMATERIALIDTO=M2.FINTERID
                                                                 WHERE S.FBILLNO='" + SqlEscape(sourceBillNO) + @"' AND '" + SqlEscape(myTable.Rows[0]["FSCSTOCKNUMBER"].ToStringEx()) + @"' BETWEEN S1.FNUMBER AND S2.FNUMBER 
                                                                       AND (ISNULL(S.FMATERIALID,'')='' OR M1.FNUMBER<='" + SqlEscape(myTable.Rows[0]["FITEMNUMBER"].ToStringEx()) + @"') 
                                                                       AND (ISNULL(S.FMATERIALIDTO,'')='' OR M2.FNUMBER>='" + SqlEscape(myTable.Rows[0]["FITEMNUMBER"].ToStringEx()) + @"') ");
                if (checkDt == null || checkDt.Rows.Count <= 0)
                {
                    jsonRet.Message = "该条码不在此盘点方案规定的仓库或者物料范围内";
                    return jsonRet;
                }
            }
            #endregion

            #endregion

            #region 处理源单信息
            // Source fields returned to the client. They stay empty or zero when the request has
            // no source or the flow is a stock-take.
            int sourceSec = 0;
            string sourceID = string.Empty;
            string sourceDetailID = string.Empty;
            string sourceNO = string.Empty;
            // Typed source record attached to the result as FSRCINFO. Its class follows the code's
            // FKID print source.
            object srcInfo = null;

            // Stock-takes skip source resolution entirely. Their sourceBillNO is only the scheme
            // number used by the checks above.
            if (isHaveSource && !tranType.Equals("STK_STOCKDIFF"))
            {
                #region 检查源单编号
                if (!isOpenSource)
                {
                    //根据条码获取源单信息
                    switch (myTable.Rows[0]["FKID"].ToString())
                    {
                        // FKID chooses the table that holds the source keys: 1 reads
                        // T_BD_BARCODERS1, 2 and A read T_BD_BARCODERS2, 3 reads T_BD_BARCODERS3,
                        // and 6 reads T_BD_BARCODERS5. Any other value, or a table without a row
                        // for the code, leaves sourceNO empty and ends with the empty-source
                        // error.
                        case "1":
                            {
                                DataTable sourceDT = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS1 WHERE FBARCODE='" + SqlEscape(barcode) + "'");
                                if (sourceDT != null && sourceDT.Rows.Count > 0)
                                {
                                    // A receiving-bill source takes the purchase keys (FPUR
                                    // columns), and every other source type takes the order keys
                                    // (FPO columns). Both key sets are copied into srcInfo either
                                    // way.
                                    if (sourceTranType.ToUpper() == "PUR_RECEIVEBILL")
                                    {
                                        sourceSec = sourceDT.Rows[0]["FPURENTRYID"].ToInt();
                                        sourceNO = sourceDT.Rows[0]["FPURBILLNO"].ToStringEx();
                                        sourceID = sourceDT.Rows[0]["FPURID"].ToStringEx();
                                        sourceDetailID = sourceDT.Rows[0]["FPURDETAILID"].ToStringEx();
                                    }
                                    else//已检验采购订单收料/定检质检申请生产
                                    {
                                        sourceSec = sourceDT.Rows[0]["FPOENTREYID"].ToInt();
                                        sourceNO = sourceDT.Rows[0]["FPOBILLNO"].ToStringEx();
                                        sourceID = sourceDT.Rows[0]["FPOID"].ToStringEx();
                                        sourceDetailID = sourceDT.Rows[0]["FPODETAILID"].ToStringEx();
                                    }
                                    //SN处理标识
                                    srcInfo =
                                        new BD_BARCODERS1()
                                        {
                                            FPOID = sourceDT.Rows[0]["FPOID"].ToStringEx(),
                                            FPOENTREYID = sourceDT.Rows[0]["FPOENTREYID"].ToInt(),
                                            FPOBILLNO = sourceDT.Rows[0]["FPOBILLNO"].ToStringEx(),
                                            FPODETAILID = sourceDT.Rows[0]["FPODETAILID"].ToStringEx(),
                                            FPURID = sourceDT.Rows[0]["FPURID"].ToStringEx(),
                                            FPURBILLNO = sourceDT.Rows[0]["FPURBILLNO"].ToStringEx(),
                                            FPURENTRYID = sourceDT.Rows[0]["FPURENTRYID"].ToInt(),
                                            FPURDETAILID = sourceDT.Rows[0]["FPURDETAILID"].ToStringEx(),
                                            FSUPPLIERID = sourceDT.Rows[0]["FSUPPLIERID"].ToStringEx(),
                                            FINSPECTID = sourceDT.Rows[0]["FINSPECTID"].ToStringEx(),
                                            FINSPECTDATE = sourceDT.Rows[0]["FINSPECTDATE"].ToDateTime(),
                                        };
                                }
                            }
                            break;
                        case "2"://委外订单/热流道订单/转产通知单
                        case "A"://生产订单
                            {
                                DataTable sourceDT = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS2 WHERE FBARCODE='" + SqlEscape(barcode) + "'");
                                if (sourceDT != null && sourceDT.Rows.Count > 0)
                                {
                                    switch (sourceTranType.ToUpper())
                                    {
                                        // Inside table 2 the source type picks the key set. Any
                                        // source type other than PRD_MO, PRD_MORPT or SFC_OPTRPT
                                        // leaves everything empty and leads to the empty-source
                                        // error.
                                        case "PRD_MO":
                                            //委外订单/热流道订单
                                            sourceSec = sourceDT.Rows[0]["FMOENTRYID"].ToInt();
                                            sourceNO = sourceDT.Rows[0]["FMOBILLNO"].ToStringEx();
                                            sourceID = sourceDT.Rows[0]["FMOID"].ToStringEx();
                                            sourceDetailID = sourceDT.Rows[0]["FMODETAILID"].ToStringEx();
                                            //SN处理标识
                                            srcInfo =
                                                new BD_BARCODERS2()
                                                {
                                                    FMOID = sourceDT.Rows[0]["FMOID"].ToStringEx(),
                                                    FMOBILLNO = sourceDT.Rows[0]["FMOBILLNO"].ToStringEx(),
                                                    FMOENTRYID = sourceDT.Rows[0]["FMOENTRYID"].ToInt(),
                                                    FMODETAILID = sourceDT.Rows[0]["FMODETAILID"].ToStringEx(),
                                                    FCUSTID = sourceDT.Rows[0]["FCUSTID"].ToStringEx(),
                                                    FODID = sourceDT.Rows[0]["FODID"].ToStringEx(),
                                                    FODDETAILID = sourceDT.Rows[0]["FODDETAILID"].ToStringEx(),
                                                    FODENTRYID = sourceDT.Rows[0]["FODENTRYID"].ToInt(),
                                                };
                                            break;
                                        // PRD_MORPT and SFC_OPTRPT read the same report columns
                                        // and build identical records. They differ only in the
                                        // source type that led here.
                                        case "PRD_MORPT":
                                            //委外入库/委外退库
                                            sourceSec = sourceDT.Rows[0]["FREPORTENTRYID"].ToInt();
                                            sourceNO = sourceDT.Rows[0]["FREPORTBILLNO"].ToStringEx();
                                            sourceID = sourceDT.Rows[0]["FREPORTID"].ToStringEx();
                                            sourceDetailID = sourceDT.Rows[0]["FREPORTDETAILID"].ToStringEx();
                                            //SN处理标识
                                            srcInfo =
                                                new BD_BARCODERS2()
                                                {
                                                    FREPORTENTRYID = sourceDT.Rows[0]["FREPORTENTRYID"].ToInt(),
                                                    FREPORTBILLNO = sourceDT.Rows[0]["FREPORTBILLNO"].ToStringEx(),
                                                    FREPORTID = sourceDT.Rows[0]["FREPORTID"].ToStringEx(),
                                                    FREPORTDETAILID = sourceDT.Rows[0]["FREPORTDETAILID"].ToStringEx(),
                                                    FMOID = sourceDT.Rows[0]["FMOID"].ToStringEx(),
                                                    FMOBILLNO = sourceDT.Rows[0]["FMOBILLNO"].ToStringEx(),
                                                    FMOENTRYID = sourceDT.Rows[0]["FMOENTRYID"].ToInt(),
                                                    FMODETAILID = sourceDT.Rows[0]["FMODETAILID"].ToStringEx(),
                                                    FCUSTID = sourceDT.Rows[0]["FCUSTID"].ToStringEx(),
                                                    FODID = sourceDT.Rows[0]["FODID"].ToStringEx(),
                                                    FODDETAILID = sourceDT.Rows[0]["FODDETAILID"].ToStringEx(),
                                                    FODENTRYID = sourceDT.Rows[0]["FODENTRYID"].ToInt(),
                                                };
                                            break;
                                        // The returned entry id, number, id and detail id all come
                                        // from the report columns. The production order and FOD
                                        // keys are still copied into srcInfo.
                                        case "SFC_OPTRPT":
                                            //生产作业汇报单
                                            sourceSec = sourceDT.Rows[0]["FREPORTENTRYID"].ToInt();
                                            sourceNO = sourceDT.Rows[0]["FREPORTBILLNO"].ToStringEx();
                                            sourceID = sourceDT.Rows[0]["FREPORTID"].ToStringEx();
                                            sourceDetailID = sourceDT.Rows[0]["FREPORTDETAILID"].ToStringEx();
                                            //SN处理标识
                                            srcInfo =
                                                new BD_BARCODERS2()
                                                {
                                                    FREPORTENTRYID = sourceDT.Rows[0]["FREPORTENTRYID"].ToInt(),
                                                    FREPORTBILLNO = sourceDT.Rows[0]["FREPORTBILLNO"].ToStringEx(),
                                                    FREPORTID = sourceDT.Rows[0]["FREPORTID"].ToStringEx(),
                                                    FREPORTDETAILID = sourceDT.Rows[0]["FREPORTDETAILID"].ToStringEx(),
                                                    FMOID = sourceDT.Rows[0]["FMOID"].ToStringEx(),
                                                    FMOBILLNO = sourceDT.Rows[0]["FMOBILLNO"].ToStringEx(),
                                                    FMOENTRYID = sourceDT.Rows[0]["FMOENTRYID"].ToInt(),
                                                    FMODETAILID = sourceDT.Rows[0]["FMODETAILID"].ToStringEx(),
                                                    FCUSTID = sourceDT.Rows[0]["FCUSTID"].ToStringEx(),
                                                    FODID = sourceDT.Rows[0]["FODID"].ToStringEx(),
                                                    FODDETAILID = sourceDT.Rows[0]["FODDETAILID"].ToStringEx(),
                                                    FODENTRYID = sourceDT.Rows[0]["FODENTRYID"].ToInt(),
                                                };
                                            break;
                                    }
                                }
                            }
                            break;
                        case "3":
                            {
                                // Table 3 always supplies the request keys (FREQ columns),
                                // whatever the source type.
                                DataTable sourceDT = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS3 WHERE FBARCODE='" + SqlEscape(barcode) + "'");
                                if (sourceDT != null && sourceDT.Rows.Count > 0)
                                {
                                    //开放源单库存,委外订退料申请,委外订料申请,销售退货单
                                    sourceSec = sourceDT.Rows[0]["FREQENTRYID"].ToInt();
                                    sourceNO = sourceDT.Rows[0]["FREQBILLNO"].ToStringEx();
                                    sourceID = sourceDT.Rows[0]["FREQID"].ToStringEx();
                                    sourceDetailID = sourceDT.Rows[0]["FREQDETAILID"].ToStringEx();
                                    //SN处理标识
                                    srcInfo =
                                        new BD_BARCODERS3()
                                        {
                                            FREQID = sourceDT.Rows[0]["FREQID"].ToStringEx(),
                                            FREQBILLNO = sourceDT.Rows[0]["FREQBILLNO"].ToStringEx(),
                                            FREQENTRYID = sourceDT.Rows[0]["FREQENTRYID"].ToInt(),
                                            FREQDETAILID = sourceDT.Rows[0]["FREQDETAILID"].ToStringEx(),
                                        };
                                }
                            }
                            break;
                        case "6"://委外订单发料通知单
                            {
                                // Table 5 supplies the receive-notice keys. Its record also
                                // carries the owner and the FOD order keys.
                                DataTable sourceDT = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS5 WHERE FBARCODE='" + SqlEscape(barcode) + "'");
                                if (sourceDT != null && sourceDT.Rows.Count > 0)
                                {
                                    sourceSec = sourceDT.Rows[0]["FOEMRECEIVEENTRYID"].ToInt();
                                    sourceNO = sourceDT.Rows[0]["FOEMRECEIVEBILLNO"].ToStringEx();
                                    sourceID = sourceDT.Rows[0]["FOEMRECEIVEID"].ToStringEx();
                                    sourceDetailID = sourceDT.Rows[0]["FOEMRECEIVEDETAILID"].ToStringEx();
                                    //SN处理标识
                                    srcInfo =
                                        new BD_BARCODERS5()
                                        {
                                            FOEMRECEIVEID = sourceDT.Rows[0]["FOEMRECEIVEID"].ToStringEx(),
                                            FOEMRECEIVEBILLNO = sourceDT.Rows[0]["FOEMRECEIVEBILLNO"].ToStringEx(),
                                            FOEMRECEIVEENTRYID = sourceDT.Rows[0]["FOEMRECEIVEENTRYID"].ToInt(),
                                            FOEMRECEIVEDETAILID = sourceDT.Rows[0]["FOEMRECEIVEDETAILID"].ToStringEx(),
                                            FOWNERID = sourceDT.Rows[0]["FOWNERID"].ToStringEx(),
                                            FODID = sourceDT.Rows[0]["FODID"].ToStringEx(),
                                            FODDETAILID = sourceDT.Rows[0]["FODDETAILID"].ToStringEx(),
                                            FODENTRYID = sourceDT.Rows[0]["FODENTRYID"].ToInt(),
                                            FODBILLNO = sourceDT.Rows[0]["FODBILLNO"].ToStringEx(),
                                        };
                                }
                            }
                            break;
                    }
                    // An empty number here means no source row was found for this code and source
                    // type. From here on sourceBillNO holds the barcode's own source number, and
                    // the later source-line query and the single-code number check use it.
                    if (sourceNO.IsNullOrEmpty())
                    {
                        jsonRet.Message = $"条码【{barcode}】中源单编号信息为空";
                        return jsonRet;
                    }
                    sourceBillNO = sourceNO;
                }
                else
                {
                    //开放源单
                    switch (myTable.Rows[0]["FKID"].ToString())
                    {
                        // Open source: no source tables are read. srcInfo becomes an empty record
                        // of the class matching FKID (3, 4 and 5 all map to BD_BARCODERS3) and
                        // stays null for any other FKID.
                        case "1":
                            srcInfo = new BD_BARCODERS1();
                            break;
                        case "2":
                        case "A":
                            srcInfo = new BD_BARCODERS2();
                            break;
                        case "3":
                        case "4":
                        case "5":
                            srcInfo = new BD_BARCODERS3();
                            break;
                        case "6":
                            srcInfo = new BD_BARCODERS5();
                            break;
                    }
                    // The number and entry come from the request, while sourceID and
                    // sourceDetailID stay empty in an open-source flow.
                    sourceNO = sourceBillNO;
                    sourceSec = sourceEntryID;
                }
                #endregion
            }
            #endregion

            #region 数据拼接
            // FLOCATION is only built when the flow row enables a default stock and the code has a
            // stock number. Otherwise it and the two number strings stay empty.
            string strLocation = string.Empty;
            string strFSCStockNumber = string.Empty;
            string strFSCSPNumber = string.Empty;
            //仓位拼接
            if (selBill.FISDEFAULTSTOCK && !string.IsNullOrEmpty(myTable.Rows[0]["FSCSTOCKNUMBER"].ToString()))
            {
                // Reads two system parameters as character values: the separator between stock and
                // location, and the character that replaces dots inside the location code.
                Hashtable sysParams = context.PBValue("STOCKCHAR,C;FLEXCHAR,C;");
                string stcokChar = sysParams["STOCKCHAR"].ToStringEx();
                // The ?? defaults replace only a null result, not an empty string. An empty
                // parameter therefore joins the parts with no separator.
                var valueChar = stcokChar ?? "-";
                string flexChar = sysParams["FLEXCHAR"].ToStringEx();
                flexChar = flexChar ?? ".";
                // Example: stock WH1, location A.01, separator - and location character / give
                // WH1-A/01. When the stock does not enable locations, or the location code is
                // empty, the result is just WH1.
                strLocation = (myTable.Rows[0]["FISOPENLOCATION"].ToBoolean() && !string.IsNullOrEmpty(myTable.Rows[0]["FSCSPNUMBER"].ToString()))
                                   ? myTable.Rows[0]["FSCSTOCKNUMBER"].ToString() + valueChar + myTable.Rows[0]["FSCSPNUMBER"].ToString().Replace(".", flexChar)
                                  : myTable.Rows[0]["FSCSTOCKNUMBER"].ToString();
                strFSCStockNumber = myTable.Rows[0]["FSCSTOCKNUMBER"].ToString();
                strFSCSPNumber = myTable.Rows[0]["FSCSPNUMBER"].ToString();
            }

            //基础
            BarCodeMsg<object> barCodeInfo = new BarCodeMsg<object>()
            {
                FSRCFORMID = selBill.FSRCFORMID,
                FSRCNAME = selBill.FSRCNAME,
                FSRCID = sourceID,
                FSRCBILLNO = sourceNO,
                FSRCENTRYID = sourceSec,
                FSRCDETAILID =sourceDetailID,
                FCOMPANYID = myTable.Rows[0]["FCOMPANYID"].ToString(),
                FBARTYPE = barcodeType,
                FISBOX = barcodeIsBox.ToInt(),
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
                FKFDATE = myTable.Rows[0]["FKFDATE"].ToDateTime().ToStringEx("YMD"),
                FUSEFULDATE = usefulDate.ToStringEx("YMD"),
                FQTY = myTable.Rows[0]["FQTY"].ToDecimal(),
                FUNITNAME = myTable.Rows[0]["FUNITNAME"].ToString(),
                FUNITID = myTable.Rows[0]["FUNITID"].ToString(),
                FBASEQTY = myTable.Rows[0]["FBASEQTY"].ToDecimal(),
                FBASEUNITID = myTable.Rows[0]["FBASEUNITID"].ToString(),
                FBASEUNITNUMBER = myTable.Rows[0]["FBASEUNITNUMBER"].ToString(),
                FBASEUNITNAME = myTable.Rows[0]["FBASEUNITNAME"].ToString(),
                FSTOCKID = myTable.Rows[0]["FSTOCKID"].ToString(),
                FSTOCKLOCID = myTable.Rows[0]["FSTOCKLOCID"].ToString(),
                FENBOMID = myTable.Rows[0]["FENBOMID"].ToBoolean(),
                FLOCATION = strLocation,
                FSRCINFO = srcInfo,

                FISSECUNIT = myTable.Rows[0]["FISSECUNIT"].ToBoolean(),
                FSECUNITQTY = myTable.Rows[0]["FSECUNITQTY"].ToDecimal(),
                FSECUNITID = myTable.Rows[0]["FSECUNITID"].ToString(),

                FOWNERTYPEID = myTable.Rows[0]["FOWNERTYPEID"].ToString(),
                FOWNERID = myTable.Rows[0]["FOWNERID"].ToString(),
                FKEEPERTYPEID = myTable.Rows[0]["FKEEPERTYPEID"].ToString(),
                FKEEPERID = myTable.Rows[0]["FKEEPERID"].ToString(),

                FBOMID = myTable.Rows[0]["FBOMID"].ToString(),
                FMODELNO = myTable.Rows[0]["FMODELNO"].ToString(),

                FSTOCKSTATUSID = (barcodeStatus == (int)StockStatus.IN || barcodeType == (int)BarcodeType.Box) ? myTable.Rows[0]["FSTOCKSTATUSID"].ToString() : "",
                FSTOCKSTATUSNAME = (barcodeStatus == (int)StockStatus.IN || barcodeType == (int)BarcodeType.Box) ? myTable.Rows[0]["FSTOCKSTATUSNAME"].ToString() : "",
            };

            // Prefixes child messages in the box branch with the box code, so a failing child is
            // reported as being inside that box.
            string strMess = "";

            // Holds every source number that must appear in the source lines. A closed box flow
            // adds each child's number, an open box flow adds the request number, and a single
            // code adds sourceBillNO. It stays empty for a box without a source; the matching
            // section only runs when a source exists.
            List<string> billNOList = new List<string>();
            // A box code is expanded. Its children are listed as XML in T_BD_BARCODERS4.FBOXINFO,
            // and each child is validated and added to barCodeInfo.FBOXINFO.
            if (barcodeIsBox)
            {
                //【1】箱码
                strMess = "箱码【" + barcode + "】中";
                // sp_xml_preparedocument parses the box XML into a handle. OPENXML turns the
                // FBARCODE and FQTY attributes of each /BARCODE/DATA element into a row, and
                // sp_xml_removedocument frees the handle. Each child is left-joined to the
                // archive, so the quantity checked below is the archive FQTY, not the XML FQTY.
                DataTable dtCusor2 = context.Database.SqlQuery(@"
                                            DECLARE @idoc int;
	                                        DECLARE @doc xml;
	                                        SELECT @doc=FBOXINFO FROM T_BD_BARCODERS4 WHERE FBARCODE='" + SqlEscape(barcode) + @"'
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
	                                        ,S.FBASEUNITID--基本单位
                                            ,S5.FNUMBER AS FBASEUNITNUMBER--基本单位代码
	                                        ,S5.FNAME AS FBASEUNITNAME--基本单位名称
	                                        ,S6.FINTERID AS FSUPPLYID  --供应商
	                                        ,S6.FNUMBER AS FSUPPLYNUMBER--供应商代码
	                                        ,S6.FNAME AS FSUPPLYNAME --供应商名称
	                                        ,S.FSTOCKID--仓库
	                                        ,S.FSTOCKLOCID--仓位
	                                        ,S7.FNUMBER AS FSCSTOCKNUMBER--仓库代码
	                                        ,S7.FISOPENLOCATION --启用仓位管理
	                                        ,S8.FNUMBER AS FSCSPNUMBER --仓位代码
                                            ,S9.FNAME AS FAUXPROPNAME
                                            ,S.FSTOCKSTATUSID,S3.FENBOMID -- 是否启用BOM版本
                                            ,S12.FNAME AS FSTOCKSTATUSNAME
                                            ,S.FBOMID        --BOM版本                        
                                            ,isnull(Y.FMODELNO,'') as FMODELNO    --车号
                                            ,S12.FTYPE,S12.FAVAILABLE,S12.FNOTSALE,S12.FNOTGET --库存状态：可使用、不可销售、不可以领用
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
                                            LEFT JOIN T_BD_BARCODERS2 Y ON S.FBARCODE = Y.FBARCODE 
	                                        LEFT JOIN T_BD_UNIT S5 on S.FBASEUNITID = S5.FINTERID 
	                                        LEFT JOIN T_BD_SUPPLIER S6 on S.FSUPPLYID=S6.FINTERID
	                                        LEFT JOIN T_BD_STOCK S7 on S.FSTOCKID = S7.FINTERID 
	                                        LEFT JOIN T_BAS_FLEXVALUESDETAIL S8 on S.FSTOCKLOCID = S8.FINTERID
	                                        LEFT JOIN T_BD_FLEXSITEMDETAILV S9 on S.FAUXPROPID = S9.FINTERID 
                                            LEFT JOIN T_BD_STOCKSTATUS S12 ON S.FSTOCKSTATUSID = S12.FNUMBER 
	                                        EXEC sp_xml_removedocument @idoc --释放指针
                                            ");
                dtCusor2.CaseSensitive = false;
                // A box that yields no child rows fails the whole scan.
                if (dtCusor2 == null || dtCusor2.Rows.Count <= 0)
                {
                    jsonRet.Message = strMess + "信息未找到!";
                    return jsonRet;
                }

                // Children get a reduced set of the single-code rules: quantities, shelf life,
                // owner and keeper, suite and self-made, then stock status. The first failing
                // child ends the call and names its code.
                foreach (DataRow selectDr2 in dtCusor2.Rows)
                {
                    // Reset for each child so one child's expiry cannot carry over to the next. A
                    // child without shelf-life management uses its stored FUSEFULDATE when its
                    // record is built.
                    usefulDate = new DateTime();
                    string codeNO = selectDr2["FBARCODE"].ToString();
                    // Read with ToInt rather than TryParse, so a child's stock status is never
                    // reported as undefined. It goes straight into CheckBarCodeStatus.
                    var codeStockStatus = selectDr2["FSTOCKSTATUS"].ToInt();

                    if (selectDr2["FQTY"].ToDecimal() <= 0)
                    {
                        jsonRet.Message = strMess + $"条码【{codeNO}】数量不能小于等于零";
                        return jsonRet;
                    }

                    if (selectDr2["FBASEQTY"].ToDecimal() <= 0)
                    {
                        jsonRet.Message = strMess + $"条码【{codeNO}】基本单位数量不能小于等于零";
                        return jsonRet;
                    }

                    // The same shelf-life rules as a single code: a valid production date, a
                    // non-zero period, and then the stored expiry or a computed one.
                    if (selectDr2["FISKFPERIOD"].ToBoolean())
                    {
                        if (!CheckDateTime.IsDate(selectDr2["FKFDATE"].ToStringEx()))
                        {
                            jsonRet.Message = strMess + $"条码【{codeNO}】物料启用保质期管理,但保质期日期信息为空!";
                            return jsonRet;
                        }

                        if (selectDr2["FKFPERIOD"].ToInt() == 0)
                        {
                            jsonRet.Message = strMess + $"条码【{codeNO}】物料保质期限未设定!";
                            return jsonRet;
                        }

                        if (!CheckDateTime.IsDate(selectDr2["FUSEFULDATE"].ToStringEx()))
                        {
                            usefulDate = GetExpiryDate(context, selectDr2["FKFDATE"].ToStringEx().ToDateTime().GetValueOrDefault(), selectDr2["FKFUNIT"].ToInt(), selectDr2["FKFPERIOD"].ToInt());
                        }
                        else
                        {
                            usefulDate = selectDr2["FUSEFULDATE"].ToStringEx().ToDateTime();
                        }
                    }

                    // Owner and keeper fields must be filled for every child. The header owner
                    // comparisons that apply to single codes are not repeated here.
                    if (selectDr2["FOWNERTYPEID"].ToStringEx().IsNullOrEmpty())
                    {
                        jsonRet.Message = strMess + $"条码【{codeNO}】对应的货主类型为空";
                        return jsonRet;
                    }

                    if (selectDr2["FOWNERID"].ToStringEx().IsNullOrEmpty())
                    {
                        jsonRet.Message = strMess + $"条码【{codeNO}】对应的货主为空";
                        return jsonRet;
                    }

                    if (selectDr2["FKEEPERTYPEID"].ToStringEx().IsNullOrEmpty())
                    {
                        jsonRet.Message = strMess + $"条码【{codeNO}】对应的保管者类型为空";
                        return jsonRet;
                    }

                    if (selectDr2["FKEEPERID"].ToStringEx().IsNullOrEmpty())
                    {
                        jsonRet.Message = strMess + $"条码【{codeNO}】对应的保管者为空";
                        return jsonRet;
                    }

                    if (selectDr2["FSUITE"].ToBoolean())
                    {
                        jsonRet.Message = strMess + $"条码【{codeNO}】对应的产品类型为套件";
                        return jsonRet;
                    }

                    // The self-made rule for SP_INSTOCK also covers every child, so one bought-in
                    // item fails the whole box.
                    if (tranType.Equals("SP_INSTOCK")) //生产订单入库，增加校验产品属性必须为自制
                    {
                        if (selectDr2["FERPCLSID"].ToInt() != (int)ERPCLS.SelfCreated)
                        {
                            jsonRet.Message = strMess + $"条码【{codeNO}】对应的产品类型非自制";
                            return jsonRet;
                        }
                    }

                    //未知类别按普通条码处理
                    if (int.TryParse(selectDr2["FBARTYPE"].ToString(), out barcodeType))
                    {
                        // Unlike the single code, an unparsable child type falls back to Material
                        // instead of failing. This overwrites barcodeType, but
                        // barCodeInfo.FBARTYPE already holds the box's own type, which the final
                        // quantity step reads.
                        if (barcodeType != (int)BarcodeType.SerialNO && barcodeType != (int)BarcodeType.Material && barcodeType != (int)BarcodeType.Box)
                        {
                            barcodeType = (int)BarcodeType.Material;
                        }
                    }
                    else
                    {
                        barcodeType = (int)BarcodeType.Material;
                    }
                    // Only serial and material children go through the status rules. A child whose
                    // type is Box falls through this switch with no status check.
                    switch (barcodeType)
                    {
                        case (int)BarcodeType.SerialNO:
                        case (int)BarcodeType.Material:
                            {
                                // Here a status failure is returned with the box prefix instead of
                                // being thrown.
                                string retMsg = CheckBill.CheckBarCodeStatus(tranType, codeStockStatus, codeNO, sourceTranType);
                                if (!string.IsNullOrEmpty(retMsg))
                                {
                                    jsonRet.Message = strMess + retMsg;
                                    return jsonRet;
                                }
                                if (codeStockStatus == (int)StockStatus.IN)
                                {
                                    if (selectDr2["FSTOCKSTATUSID"].ToString().IsNullOrWhiteSpace())
                                    {
                                        jsonRet.Message = strMess + $"条码【{codeNO}】仓库库存状态未定义";
                                        return jsonRet;
                                    }
                                    string msg;
                                    if (!APPWmsCommonFunc.CkeckFStockStatusId(tranType, selectDr2["FTYPE"].ToString(),
                                        selectDr2["FAVAILABLE"].ToBoolean(), selectDr2["FNOTSALE"].ToBoolean(),
                                        selectDr2["FNOTGET"].ToBoolean(), out msg))
                                    {
                                        jsonRet.Message = strMess + $"条码【{codeNO}】" + msg;
                                        return jsonRet;
                                    }
                                }
                            }
                            break;
                    }
                    // Each child record points back to the box through FBOXBARCODE and is marked
                    // as not a box. Its source fields are filled later by the source-number loop.
                    var codeInfo = barCodeInfo.FBOXINFO;
                    //基础
                    codeInfo.Add(new BarCodeMsg<object>()
                    {
                        FSRCFORMID = selBill.FSRCFORMID,
                        FSRCNAME = selBill.FSRCNAME,

                        FISBOX = 0,
                        FBOXBARCODE = barcode,
                        FBARCODE = selectDr2["FBARCODE"].ToString(),
                        FMATERIALID = selectDr2["FMATERIALID"].ToString(),
                        FITEMNUMBER = selectDr2["FITEMNUMBER"].ToString(),
                        FITEMNAME = selectDr2["FITEMNAME"].ToString(),
                        FSPECIFICATION = selectDr2["FSPECIFICATION"].ToString(),
                        FLOT = selectDr2["FLOT"].ToString(),
                        FAUXPROPID = selectDr2["FAUXPROPID"].ToString(),
                        FAUXPROPNAME = selectDr2["FAUXPROPNAME"].ToString(),
                        FKFPERIOD = selectDr2["FKFPERIOD"].ToInt(),
                        FKFDATE = selectDr2["FKFDATE"].ToDateTime().ToStringEx("YMD"),
                        FUSEFULDATE = selectDr2["FISKFPERIOD"].ToBoolean() ? usefulDate.ToStringEx("YMD") : selectDr2["FUSEFULDATE"].ToDateTime().ToStringEx("YMD"),
                        FQTY = selectDr2["FQTY"].ToDecimal(),
                        FUNITNAME = selectDr2["FUNITNAME"].ToString(),
                        FUNITID = selectDr2["FUNITID"].ToString(),
                        FBASEQTY = selectDr2["FBASEQTY"].ToDecimal(),
                        FBASEUNITID = selectDr2["FBASEUNITID"].ToString(),
                        FBASEUNITNUMBER = selectDr2["FBASEUNITNUMBER"].ToString(),
                        FBASEUNITNAME = selectDr2["FBASEUNITNAME"].ToString(),
                        FSTOCKID = selectDr2["FSTOCKID"].ToString(),
                        FSTOCKLOCID = selectDr2["FSTOCKLOCID"].ToString(),

                        FISSECUNIT = selectDr2["FISSECUNIT"].ToBoolean(),
                        FSECUNITID = selectDr2["FSECUNITID"].ToString(),
                        FSECUNITQTY = selectDr2["FSECUNITQTY"].ToDecimal(),

                        FOWNERTYPEID = selectDr2["FOWNERTYPEID"].ToString(),
                        FOWNERID = selectDr2["FOWNERID"].ToString(),
                        FKEEPERTYPEID = selectDr2["FKEEPERTYPEID"].ToString(),
                        FKEEPERID = selectDr2["FKEEPERID"].ToString(),

                        FBOMID = selectDr2["FBOMID"].ToString(),
                        FENBOMID = selectDr2["FENBOMID"].ToBoolean(),
                        FMODELNO = selectDr2["FMODELNO"].ToString(),

                        FSTOCKSTATUSID = (codeStockStatus == (int)StockStatus.IN || barcodeType == (int)BarcodeType.Box) ? selectDr2["FSTOCKSTATUSID"].ToString() : "",
                        FSTOCKSTATUSNAME = (codeStockStatus == (int)StockStatus.IN || barcodeType == (int)BarcodeType.Box) ? selectDr2["FSTOCKSTATUSNAME"].ToString() : "",
                    });
                }

                // Source numbers for children are resolved per child, so children printed from
                // different documents each get their own number.
                if (isHaveSource && !tranType.Equals("STK_STOCKDIFF"))
                {
                    // Groups child rows by code and FKID, so a code listed twice in the XML is
                    // looked up once. The query is deferred and runs when the foreach enumerates
                    // it. Field<string> expects both columns to be text.
                    var query = from p in dtCusor2.AsEnumerable()
                                group p by new
                                {
                                    FNO = p.Field<string>("FBARCODE"),
                                    FCType = p.Field<string>("FKID")
                                } into m
                                select new
                                {
                                    FNO = m.Key.FNO,
                                    FCType = m.Key.FCType
                                };
                    // Closed box flow: each child's source table is read with the same FKID rules
                    // as a single code.
                    if (!isOpenSource)
                    {
                        foreach (var item in query)
                        {
                            // Cleared for each child, so a child without a source row keeps an
                            // empty number instead of inheriting the previous child's.
                            sourceSec = 0;
                            sourceID = string.Empty;
                            sourceDetailID = string.Empty;
                            sourceNO = string.Empty;
                            srcInfo = null;
                            switch (item.FCType)
                            {
                                case "1":
                                    {
                                        DataTable sourceDT = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS1 WHERE FBARCODE='" + SqlEscape(item.FNO) + "'");
                                        if (sourceDT != null && sourceDT.Rows.Count > 0)
                                        {
                                            if (sourceTranType.ToUpper() == "PUR_RECEIVEBILL")
                                            {
                                                sourceSec = sourceDT.Rows[0]["FPURENTRYID"].ToInt();
                                                sourceNO = sourceDT.Rows[0]["FPURBILLNO"].ToStringEx();
                                                sourceID = sourceDT.Rows[0]["FPURID"].ToStringEx();
                                                sourceDetailID = sourceDT.Rows[0]["FPURDETAILID"].ToStringEx();
                                            }
                                            else//已检验采购订单收料/定检质检申请生产
                                            {
                                                sourceSec = sourceDT.Rows[0]["FPOENTREYID"].ToInt();
                                                sourceNO = sourceDT.Rows[0]["FPOBILLNO"].ToStringEx();
                                                sourceID = sourceDT.Rows[0]["FPOID"].ToStringEx();
                                                sourceDetailID = sourceDT.Rows[0]["FPODETAILID"].ToStringEx();
                                            }
                                            //SN处理标识
                                            srcInfo =
                                                new BD_BARCODERS1()
                                                {
                                                    FPOID = sourceDT.Rows[0]["FPOID"].ToStringEx(),
                                                    FPOENTREYID = sourceDT.Rows[0]["FPOENTREYID"].ToInt(),
                                                    FPOBILLNO = sourceDT.Rows[0]["FPOBILLNO"].ToStringEx(),
                                                    FPODETAILID = sourceDT.Rows[0]["FPODETAILID"].ToStringEx(),
                                                    FPURID = sourceDT.Rows[0]["FPURID"].ToStringEx(),
                                                    FPURBILLNO = sourceDT.Rows[0]["FPURBILLNO"].ToStringEx(),
                                                    FPURENTRYID = sourceDT.Rows[0]["FPURENTRYID"].ToInt(),
                                                    FPURDETAILID = sourceDT.Rows[0]["FPURDETAILID"].ToStringEx(),
                                                    FSUPPLIERID = sourceDT.Rows[0]["FSUPPLIERID"].ToStringEx(),
                                                    FINSPECTID = sourceDT.Rows[0]["FINSPECTID"].ToStringEx(),
                                                    FINSPECTDATE = sourceDT.Rows[0]["FINSPECTDATE"].ToDateTime(),
                                                };
                                        }
                                    }
                                    break;
                                case "2":
                                case "A":
                                    {
                                        DataTable sourceDT = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS2 WHERE FBARCODE='" + SqlEscape(item.FNO) + "'");
                                        if (sourceDT != null && sourceDT.Rows.Count > 0)
                                        {
                                            switch (sourceTranType.ToUpper())
                                            {
                                                case "PRD_MO":
                                                    //委外订单/热流道订单
                                                    sourceSec = sourceDT.Rows[0]["FMOENTRYID"].ToInt();
                                                    sourceNO = sourceDT.Rows[0]["FMOBILLNO"].ToStringEx();
                                                    sourceID = sourceDT.Rows[0]["FMOID"].ToStringEx();
                                                    sourceDetailID = sourceDT.Rows[0]["FMODETAILID"].ToStringEx();
                                                    //SN处理标识
                                                    srcInfo =
                                                        new BD_BARCODERS2()
                                                        {
                                                            FMOID = sourceDT.Rows[0]["FMOID"].ToStringEx(),
                                                            FMOBILLNO = sourceDT.Rows[0]["FMOBILLNO"].ToStringEx(),
                                                            FMOENTRYID = sourceDT.Rows[0]["FMOENTRYID"].ToInt(),
                                                            FMODETAILID = sourceDT.Rows[0]["FMODETAILID"].ToStringEx(),
                                                            FCUSTID = sourceDT.Rows[0]["FCUSTID"].ToStringEx(),
                                                            FODID = sourceDT.Rows[0]["FODID"].ToStringEx(),
                                                            FODDETAILID = sourceDT.Rows[0]["FODDETAILID"].ToStringEx(),
                                                            FODENTRYID = sourceDT.Rows[0]["FODENTRYID"].ToInt(),
                                                        };
                                                    break;
                                                case "PRD_MORPT":
                                                    //委外入库/委外退库
                                                    sourceSec = sourceDT.Rows[0]["FREPORTENTRYID"].ToInt();
                                                    sourceNO = sourceDT.Rows[0]["FREPORTBILLNO"].ToStringEx();
                                                    sourceID = sourceDT.Rows[0]["FREPORTID"].ToStringEx();
                                                    sourceDetailID = sourceDT.Rows[0]["FREPORTDETAILID"].ToStringEx();
                                                    //SN处理标识
                                                    srcInfo =
                                                        new BD_BARCODERS2()
                                                        {
                                                            FREPORTENTRYID = sourceDT.Rows[0]["FREPORTENTRYID"].ToInt(),
                                                            FREPORTBILLNO = sourceDT.Rows[0]["FREPORTBILLNO"].ToStringEx(),
                                                            FREPORTID = sourceDT.Rows[0]["FREPORTID"].ToStringEx(),
                                                            FREPORTDETAILID = sourceDT.Rows[0]["FREPORTDETAILID"].ToStringEx(),
                                                            FMOID = sourceDT.Rows[0]["FMOID"].ToStringEx(),
                                                            FMOBILLNO = sourceDT.Rows[0]["FMOBILLNO"].ToStringEx(),
                                                            FMOENTRYID = sourceDT.Rows[0]["FMOENTRYID"].ToInt(),
                                                            FMODETAILID = sourceDT.Rows[0]["FMODETAILID"].ToStringEx(),
                                                            FCUSTID = sourceDT.Rows[0]["FCUSTID"].ToStringEx(),
                                                            FODID = sourceDT.Rows[0]["FODID"].ToStringEx(),
                                                            FODDETAILID = sourceDT.Rows[0]["FODDETAILID"].ToStringEx(),
                                                            FODENTRYID = sourceDT.Rows[0]["FODENTRYID"].ToInt(),
                                                        };
                                                    break;
                                                case "SFC_OPTRPT":
                                                    //生产作业汇报单
                                                    sourceSec = sourceDT.Rows[0]["FREPORTENTRYID"].ToInt();
                                                    sourceNO = sourceDT.Rows[0]["FREPORTBILLNO"].ToStringEx();
                                                    sourceID = sourceDT.Rows[0]["FREPORTID"].ToStringEx();
                                                    sourceDetailID = sourceDT.Rows[0]["FREPORTDETAILID"].ToStringEx();
                                                    //SN处理标识
                                                    srcInfo =
                                                        new BD_BARCODERS2()
                                                        {
                                                            FREPORTENTRYID = sourceDT.Rows[0]["FREPORTENTRYID"].ToInt(),
                                                            FREPORTBILLNO = sourceDT.Rows[0]["FREPORTBILLNO"].ToStringEx(),
                                                            FREPORTID = sourceDT.Rows[0]["FREPORTID"].ToStringEx(),
                                                            FREPORTDETAILID = sourceDT.Rows[0]["FREPORTDETAILID"].ToStringEx(),
                                                            FMOID = sourceDT.Rows[0]["FMOID"].ToStringEx(),
                                                            FMOBILLNO = sourceDT.Rows[0]["FMOBILLNO"].ToStringEx(),
                                                            FMOENTRYID = sourceDT.Rows[0]["FMOENTRYID"].ToInt(),
                                                            FMODETAILID = sourceDT.Rows[0]["FMODETAILID"].ToStringEx(),
                                                            FCUSTID = sourceDT.Rows[0]["FCUSTID"].ToStringEx(),
                                                            FODID = sourceDT.Rows[0]["FODID"].ToStringEx(),
                                                            FODDETAILID = sourceDT.Rows[0]["FODDETAILID"].ToStringEx(),
                                                            FODENTRYID = sourceDT.Rows[0]["FODENTRYID"].ToInt(),
                                                        };
                                                    break;
                                            }
                                        }
                                    }
                                    break;
                                case "3":
                                    {
                                        DataTable sourceDT = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS3 WHERE FBARCODE='" + SqlEscape(item.FNO) + "'");
                                        if (sourceDT != null && sourceDT.Rows.Count > 0)
                                        {
                                            //开放源单库存,委外订退料申请,委外订料申请,销售退货单
                                            sourceSec = sourceDT.Rows[0]["FREQENTRYID"].ToInt();
                                            sourceNO = sourceDT.Rows[0]["FREQBILLNO"].ToStringEx();
                                            sourceID = sourceDT.Rows[0]["FREQID"].ToStringEx();
                                            sourceDetailID = sourceDT.Rows[0]["FREQDETAILID"].ToStringEx();
                                            //SN处理标识
                                            srcInfo =
                                                new BD_BARCODERS3()
                                                {
                                                    FREQID = sourceDT.Rows[0]["FREQID"].ToStringEx(),
                                                    FREQBILLNO = sourceDT.Rows[0]["FREQBILLNO"].ToStringEx(),
                                                    FREQENTRYID = sourceDT.Rows[0]["FREQENTRYID"].ToInt(),
                                                    FREQDETAILID = sourceDT.Rows[0]["FREQDETAILID"].ToStringEx(),
                                                };
                                        }
                                    }
                                    break;
                                case "6"://委外订单发料通知单
                                    {
                                        DataTable sourceDT = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS5 WHERE FBARCODE='" + SqlEscape(item.FNO) + "'");
                                        if (sourceDT != null && sourceDT.Rows.Count > 0)
                                        {
                                            sourceSec = sourceDT.Rows[0]["FOEMRECEIVEENTRYID"].ToInt();
                                            sourceNO = sourceDT.Rows[0]["FOEMRECEIVEBILLNO"].ToStringEx();
                                            sourceID = sourceDT.Rows[0]["FOEMRECEIVEID"].ToStringEx();
                                            sourceDetailID = sourceDT.Rows[0]["FOEMRECEIVEDETAILID"].ToStringEx();
                                            //SN处理标识
                                            srcInfo =
                                                new BD_BARCODERS5()
                                                {
                                                    FOEMRECEIVEID = sourceDT.Rows[0]["FOEMRECEIVEID"].ToStringEx(),
                                                    FOEMRECEIVEBILLNO = sourceDT.Rows[0]["FOEMRECEIVEBILLNO"].ToStringEx(),
                                                    FOEMRECEIVEENTRYID = sourceDT.Rows[0]["FOEMRECEIVEENTRYID"].ToInt(),
                                                    FOEMRECEIVEDETAILID = sourceDT.Rows[0]["FOEMRECEIVEDETAILID"].ToStringEx(),
                                                    FOWNERID = sourceDT.Rows[0]["FOWNERID"].ToStringEx(),
                                                    FODID = sourceDT.Rows[0]["FODID"].ToStringEx(),
                                                    FODDETAILID = sourceDT.Rows[0]["FODDETAILID"].ToStringEx(),
                                                    FODENTRYID = sourceDT.Rows[0]["FODENTRYID"].ToInt(),
                                                    FODBILLNO = sourceDT.Rows[0]["FODBILLNO"].ToStringEx(),
                                                };
                                        }
                                    }
                                    break;
                            }
                            // Stamps the number and the request's source type onto every child
                            // with this code. The box's own FSRCBILLNO is also set, so after the
                            // loop it holds the number of the last child resolved.
                            barCodeInfo.FBOXINFO.ForEach(a =>
                            {
                                if (a.FBARCODE.Equals(item.FNO))
                                {
                                    a.FSRCBILLNO = sourceNO;
                                    a.FSRCFORMID = sourceTranType;
                                    barCodeInfo.FSRCBILLNO = sourceNO;
                                }
                            });
                        }
                        // Any child left without a source number fails the whole box. An FKID of 4
                        // or 5 has no case in this switch, so such a child always lands here.
                        if (barCodeInfo.FBOXINFO.Exists(o => string.IsNullOrEmpty(o.FSRCBILLNO)))
                        {
                            jsonRet.Message = strMess + "中存在源单编号信息为空的条码!";
                            return jsonRet;
                        }
                        // Adds one entry per child, not per distinct number, so the same number
                        // may be checked more than once.
                        barCodeInfo.FBOXINFO.ForEach(a =>
                        {
                            billNOList.Add(a.FSRCBILLNO);
                        });
                    }
                    else
                    {
                        // Open box flow: only the request's number is checked against the source
                        // lines.
                        foreach (var item in query)
                        {
                            srcInfo = null;
                            switch (item.FCType)
                            {
                                case "1":
                                    srcInfo = new BD_BARCODERS1();
                                    break;
                                case "2":
                                case "A":
                                    srcInfo = new BD_BARCODERS2();
                                    break;
                                case "3":
                                case "4":
                                case "5":
                                    srcInfo = new BD_BARCODERS3();
                                    break;
                                case "6":
                                    srcInfo = new BD_BARCODERS5();
                                    break;
                            }
                            // A child's FSRCFORMID becomes the class name of the empty record for
                            // its FKID; for example FKID 6 gives BD_BARCODERS5. It is left
                            // unchanged when the FKID matched no case and srcInfo stayed null.
                            barCodeInfo.FBOXINFO.ForEach(a =>
                            {
                                if (a.FBARCODE.Equals(item.FNO) && srcInfo != null)
                                {
                                    a.FSRCFORMID = srcInfo.GetType().Name;
                                }
                            });
                        }
                        //开放源单
                        billNOList.Add(sourceBillNO);
                    }
                }
            }
            else
            {
                //【2】条码
                strMess = "条码【" + barcode + "】";
                //开放源单
                billNOList.Add(sourceBillNO);
            }
            #endregion

            #region 【检查源单行数据是否存在和匹配------接口 20191112】
            // Source-line matching runs for every flow with a source except stock-takes and
            // feeding from a production order (PRD_FEEDMTRL with PRD_MO). It checks numbers,
            // materials, BOM, vehicle numbers, lot, auxiliary property and shelf date, then copies
            // partner data and converts units.
            if (isHaveSource && !tranType.Equals("STK_STOCKDIFF") && (tranType.Equals("PRD_FEEDMTRL") && sourceTranType.Equals("PRD_MO")) == false)
            {
                #region 获取源单明细信息
                // The suite sales types always query with entry id 0 instead of the requested
                // line.
                if (tranType.Equals("SAL_OUTSTOCK_SUIT") || tranType.Equals("SAL_RETURNSTOCK_SUIT"))
                {
                    sourceEntryID = 0;
                }
                // GetSoureBillData builds the source-line SQL from organisation, types, number and
                // entry id. Every later match runs in memory over this list, and sourceList[0]
                // supplies the partner fields, the vehicle lookups and the production-order
                // comparison.
                var sourceList = await context.Database.SqlQueryAsync<SOURCEBILLINFO>(CheckBill.GetSoureBillData(orgID, tranType, sourceTranType, sourceBillNO, sourceEntryID));

                if (sourceList == null || sourceList.Count <= 0)
                {
                    jsonRet.Message = "源单信息未找到";
                    return jsonRet;
                }

                // Each collected number must equal a line's source number, production order number
                // or order number. A child from another document fails here even when its material
                // exists.
                foreach (var sub in billNOList)
                {
                    //匹配源单信息
                    if (!sourceList.Exists(o => (o.FSRCBILLNO.ToStringEx().Equals(sub) || o.FMOBILLNO.ToStringEx().Equals(sub) || o.FORDERBILLNO.ToStringEx().Equals(sub))))
                    {
                        jsonRet.Message = $"源单编号【" + sub + "】信息未找到";
                        return jsonRet;
                    }
                }
                DataTable SNTABLE = null;
                // For sales issues from a delivery notice, loads the notice's vehicle-number rows
                // for the first source line's document. When an entry was requested the rows are
                // narrowed to that entry. SNTABLE stays null in every other case and the vehicle
                // rules are skipped.
                if (tranType.ToUpperEx() == "SAL_OUTSTOCK" && sourceTranType.ToUpperEx() == "SAL_DELIVERYNOTICE")//检查车号
                {
                    var SourceBill = sourceList.FirstOrDefault();
                    if (SourceBill != null)
                    {
                        var tempSQL = $@" select b.FMATERIALID,a.FMODELNO,b.FENTRYID,T3.FNUMBER as FITEMNUMBER         " + @"
 from T_SAL_DELIVERYNOTICEENTRY1 (nolock)a                                    " + @"
 left join T_SAL_DELIVERYNOTICEENTRY(nolock) b on a.FBODYID = b.FDETAILID     " + @"
 left join T_BD_MATERIAL (nolock) T3 on b.FMATERIALID=T3.FINTERID             " + @"
";
                        tempSQL += $@" where a.FINTERID='{SqlEscape(SourceBill.FSRCID)}'                               ";
                        // sourceEntryID is an int, so it is inserted without escaping. Zero or a
                        // negative value means all entries of the document.
                        if (sourceEntryID > 0)
                        {
                            tempSQL += $@" and b.FENTRYID='{sourceEntryID}' ";
                        }
                        SNTABLE = context.Database.SqlQuery(tempSQL);
                    }
                }

                // The same lookup for material picking from a production order, reading the
                // order's vehicle-number rows.
                if (tranType.ToUpperEx() == "PRD_PICKMTRL" && sourceTranType.ToUpperEx() == "PRD_MO")
                {
                    var SourceBill = sourceList.FirstOrDefault();
                    if (SourceBill != null)
                    {
                        var tempSQL = $@" select b.FMATERIALID,a.FMODELNO,b.FENTRYID,T3.FNUMBER as FITEMNUMBER       " + @"
 from T_PRD_MOENTRY1 (nolock)a                                              " + @"
 left join T_PRD_MOENTRY(nolock) b on a.FBODYID = b.FDETAILID               " + @"
 left join T_BD_MATERIAL (nolock) T3 on b.FMATERIALID=T3.FINTERID           " + @"
";
                        tempSQL += $@" where a.FINTERID='{SqlEscape(SourceBill.FSRCID)}'                               ";
                        if (sourceEntryID > 0)
                        {
                            tempSQL += $@" and b.FENTRYID='{sourceEntryID}' ";
                        }
                        SNTABLE = context.Database.SqlQuery(tempSQL);
                    }
                }
                //匹配条码信息和源单信息
                if (barcodeIsBox == true)
                {
                    // Each child must match a source line on number plus material number, with
                    // material compared case-insensitively. The lot, auxiliary and shelf-date
                    // rules only run when the flow row enables them.
                    foreach (var sub in barCodeInfo.FBOXINFO)
                    {
                        if (!sourceList.Exists(o => (o.FSRCBILLNO.ToStringEx().Equals(sub.FSRCBILLNO) || o.FMOBILLNO.ToStringEx().Equals(sub.FSRCBILLNO) || o.FORDERBILLNO.ToStringEx().Equals(sub.FSRCBILLNO))
                            && o.FITEMNUMBER.ToStringEx().Equals(sub.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)))
                        {
                            jsonRet.Message = $"条码对应的物料【" + sub.FITEMNUMBER + "】,在源单【" + sub.FSRCBILLNO + "】中不存在！";
                            return jsonRet;
                        }
                        if (tranType.ToUpperEx() == "SAL_OUTSTOCK")
                        {
                            // For sales issues of BOM-enabled materials, some source line with the
                            // same material must carry the same FBOMID. The source number is not
                            // part of this test.
                            if (sub.FENBOMID)
                            {
                                if (!sourceList.Any(p => p.FITEMNUMBER.Equals(sub.FITEMNUMBER, StringComparison.OrdinalIgnoreCase) && p.FBOMID == sub.FBOMID))
                                {
                                    jsonRet.Message = $"条码物料【" + sub.FITEMNUMBER + "】的BOM版本【" + sub.FBOMID + "】和源单【" + sub.FSRCBILLNO + "】不一样！";
                                    return jsonRet;
                                }
                            }
                        }
                        if (tranType.ToUpperEx() == "SAL_OUTSTOCK" && sourceTranType.ToUpperEx() == "SAL_DELIVERYNOTICE")
                        {
                            // The delivery-notice vehicle rule only applies to materials that
                            // appear in SNTABLE. For those, the child's FMODELNO must equal one of
                            // that material's vehicle numbers, ignoring case. Materials missing
                            // from SNTABLE pass.
                            if (SNTABLE != null && SNTABLE.Rows.Count > 0)
                            {
                                if (SNTABLE.AsEnumerable().Any(p => p.Field<string>("FITEMNUMBER").ToStringEx().Equals(sub.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (!SNTABLE.AsEnumerable().Any(p => (p.Field<string>("FITEMNUMBER").ToStringEx().Equals(sub.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)
                                            && p.Field<string>("FMODELNO").ToStringEx().ToUpperEx() == sub.FMODELNO.ToUpperEx())))
                                    {
                                        jsonRet.Message = $"车号【" + sub.FMODELNO + "】在源单【" + sub.FSRCBILLNO + "】中不存在！";
                                        return jsonRet;
                                    }
                                }
                            }
                        }
                        if (tranType.ToUpperEx() == "PRD_PICKMTRL" && sourceTranType.ToUpperEx() == "PRD_MO")
                        {
                            // For picking, a child that carries a vehicle number must match any
                            // vehicle number on the order, whatever the material. Children without
                            // one pass.
                            if (SNTABLE != null && SNTABLE.Rows.Count > 0)
                            {
                                if (!string.IsNullOrEmpty(sub.FMODELNO))
                                {
                                    if (!SNTABLE.AsEnumerable().Any(p => p.Field<string>("FMODELNO").ToStringEx().ToUpperEx() == sub.FMODELNO.ToUpperEx()))
                                    {
                                        jsonRet.Message = $"车号【" + sub.FMODELNO + "】在源单【" + sub.FSRCBILLNO + "】中不存在！";
                                        return jsonRet;
                                    }
                                }
                            }
                        }
                        //是否检查批次
                        if (selBill.FISCHECKLOT)
                        {
                            // A source line with an empty lot acts as a wildcard, otherwise the
                            // lots must be equal exactly. Unlike the number check, FORDERBILLNO is
                            // not accepted here.
                            if (!sourceList.Exists(o => (o.FSRCBILLNO.ToStringEx().Equals(sub.FSRCBILLNO) || o.FMOBILLNO.ToStringEx().Equals(sub.FSRCBILLNO))
                                && o.FITEMNUMBER.ToStringEx().Equals(sub.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)
                                && (o.FLOT.ToStringEx().Equals(sub.FLOT) || o.FLOT.ToStringEx().IsNullOrEmpty() || o.FLOT.ToStringEx() == "")))
                            {
                                jsonRet.Message = $"条码对应的物料【" + sub.FITEMNUMBER + "】,与源单【" + sub.FSRCBILLNO + "】中批次不匹配！";
                                return jsonRet;
                            }
                        }
                        //是否检查辅助属性
                        if (selBill.FISCHECKAUX)
                        {
                            // Auxiliary properties must be equal exactly, with no empty wildcard.
                            if (!sourceList.Exists(o => (o.FSRCBILLNO.ToStringEx().Equals(sub.FSRCBILLNO) || o.FMOBILLNO.ToStringEx().Equals(sub.FSRCBILLNO))
                                && o.FITEMNUMBER.ToStringEx().Equals(sub.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)
                                && o.FAUXPROPID.Equals(sub.FAUXPROPID)))
                            {
                                jsonRet.Message = $"条码对应的物料【" + sub.FITEMNUMBER + "】,在源单【" + sub.FSRCBILLNO + "】中辅助属性不匹配！";
                                return jsonRet;
                            }
                        }
                        //是否检查保质期
                        if (selBill.FISCHECKKFDATE)
                        {
                            // Only source lines with a positive shelf period can match, and their
                            // production date must compare equal through
                            // CheckDateTime.CompareTime. A source line without shelf-life data
                            // therefore fails this rule.
                            if (!sourceList.Exists(o => (o.FSRCBILLNO.ToStringEx().Equals(sub.FSRCBILLNO) || o.FMOBILLNO.ToStringEx().Equals(sub.FSRCBILLNO))
                                && (o.FITEMNUMBER.ToStringEx().Equals(sub.FITEMNUMBER, StringComparison.OrdinalIgnoreCase) && o.FKFPERIOD > 0)
                                && (CheckDateTime.CompareTime(o.FKFDATE, sub.FKFDATE) == 0)))
                            {
                                jsonRet.Message = $"条码对应的物料【" + sub.FITEMNUMBER + "】,在源单【" + sub.FSRCBILLNO + "】中保质日期不匹配！";
                                return jsonRet;
                            }
                        }
                    }
                }
                else
                {
                    // The single-code path applies the box rules to barCodeInfo. A missing
                    // material is thrown as O3AppException, while every other mismatch is returned
                    // as a failure. This test does not accept FORDERBILLNO.
                    if (!sourceList.Exists(o => (o.FSRCBILLNO.ToStringEx().Equals(barCodeInfo.FSRCBILLNO) || o.FMOBILLNO.ToStringEx().Equals(barCodeInfo.FSRCBILLNO))
                        && o.FITEMNUMBER.ToStringEx().Equals(barCodeInfo.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new O3AppException("条码对应的物料【" + barCodeInfo.FITEMNUMBER + "】,在源单【" + barCodeInfo.FSRCBILLNO + "】中不存在！");
                    }
                    if (tranType.ToUpperEx() == "SAL_OUTSTOCK")
                    {
                        if (barCodeInfo.FENBOMID)
                        {
                            // For BOM-enabled materials, any source line with the same material
                            // and FBOMID is enough; the source number is not compared.
                            if (!sourceList.Any(p => p.FITEMNUMBER.Equals(barCodeInfo.FITEMNUMBER, StringComparison.OrdinalIgnoreCase) && p.FBOMID == barCodeInfo.FBOMID))
                            {
                                jsonRet.Message = $"物料【" + barCodeInfo.FITEMNUMBER + "】BOM版本【" + barCodeInfo.FBOMID + "】在源单【" + barCodeInfo.FSRCBILLNO + "】中不存在！";
                                return jsonRet;
                            }
                        }
                    }
                    if (tranType.ToUpperEx() == "SAL_OUTSTOCK" && sourceTranType.ToUpperEx() == "SAL_DELIVERYNOTICE")
                    {
                        // Vehicle rule for a single code: it only applies when SNTABLE lists the
                        // code's material, and then needs a case-insensitive match on FMODELNO.
                        if (SNTABLE != null && SNTABLE.Rows.Count > 0)
                        {
                            if (SNTABLE.AsEnumerable().Any(p => p.Field<string>("FITEMNUMBER").ToStringEx().Equals(barCodeInfo.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)))
                            {
                                if (!SNTABLE.AsEnumerable().Any(p => (p.Field<string>("FITEMNUMBER").ToStringEx().Equals(barCodeInfo.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)
                                        && p.Field<string>("FMODELNO").ToStringEx().ToUpperEx() == barCodeInfo.FMODELNO.ToUpperEx())))
                                {
                                    jsonRet.Message = $"车号【" + barCodeInfo.FMODELNO + "】在源单【" + barCodeInfo.FSRCBILLNO + "】中不存在！";
                                    return jsonRet;
                                }
                            }
                        }
                    }
                    if (tranType.ToUpperEx() == "PRD_PICKMTRL" && sourceTranType.ToUpperEx() == "PRD_MO")
                    {
                        if (SNTABLE != null && SNTABLE.Rows.Count > 0)
                        {
                            // A single picked code without a vehicle number passes. One with a
                            // vehicle number must match some row of the order.
                            if (!string.IsNullOrEmpty(barCodeInfo.FMODELNO))
                            {
                                if (!SNTABLE.AsEnumerable().Any(p => p.Field<string>("FMODELNO").ToStringEx().ToUpperEx() == barCodeInfo.FMODELNO.ToUpperEx()))
                                {
                                    jsonRet.Message = $"车号【" + barCodeInfo.FMODELNO + "】在源单【" + barCodeInfo.FSRCBILLNO + "】中不存在！";
                                    return jsonRet;
                                }
                            }
                        }
                    }
                    //是否检查批次
                    if (selBill.FISCHECKLOT)
                    {
                        if (!sourceList.Exists(o => (o.FSRCBILLNO.ToStringEx().Equals(barCodeInfo.FSRCBILLNO) || o.FMOBILLNO.ToStringEx().Equals(barCodeInfo.FSRCBILLNO))
                            && o.FITEMNUMBER.ToStringEx().Equals(barCodeInfo.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)
                            && (o.FLOT.ToStringEx().Equals(barCodeInfo.FLOT) || o.FLOT.ToStringEx().IsNullOrEmpty() || o.FLOT.ToStringEx() == "")))
                        {
                            jsonRet.Message = $"条码对应的物料【" + barCodeInfo.FITEMNUMBER + "】,与源单【" + barCodeInfo.FSRCBILLNO + "】中批次不匹配！";
                            return jsonRet;
                        }
                    }
                    //是否检查辅助属性
                    if (selBill.FISCHECKAUX)
                    {
                        if (!sourceList.Exists(o => (o.FSRCBILLNO.ToStringEx().Equals(barCodeInfo.FSRCBILLNO) || o.FMOBILLNO.ToStringEx().Equals(barCodeInfo.FSRCBILLNO))
                            && o.FITEMNUMBER.ToStringEx().Equals(barCodeInfo.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)
                            && o.FAUXPROPID.Equals(barCodeInfo.FAUXPROPID)))
                        {
                            jsonRet.Message = $"条码对应的物料【" + barCodeInfo.FITEMNUMBER + "】,在源单【" + barCodeInfo.FSRCBILLNO + "】中辅助属性不匹配！";
                            return jsonRet;
                        }
                    }
                    //是否检查保质期
                    if (selBill.FISCHECKKFDATE)
                    {
                        // Same shelf-date rule as for box children. The matching lines are
                        // collected into a list, and an empty list fails.
                        var tempList = sourceList.Where(o => (o.FSRCBILLNO.ToStringEx().Equals(barCodeInfo.FSRCBILLNO) || o.FMOBILLNO.ToStringEx().Equals(barCodeInfo.FSRCBILLNO))
                            && (o.FITEMNUMBER.ToStringEx().Equals(barCodeInfo.FITEMNUMBER, StringComparison.OrdinalIgnoreCase) && o.FKFPERIOD > 0)
                            && (CheckDateTime.CompareTime(o.FKFDATE, barCodeInfo.FKFDATE) == 0)).ToList();
                        if (tempList == null || tempList.Count <= 0)
                        {
                            jsonRet.Message = $"条码对应的物料【" + barCodeInfo.FITEMNUMBER + "】,在源单【" + barCodeInfo.FSRCBILLNO + "】中保质日期不匹配！";
                            return jsonRet;
                        }
                    }
                }

                #region 匹配供应商/部门/客户
                // Partner fields are copied from the first source line, chosen by transaction
                // type. Purchase and subcontract types take the supplier, production and OEM pick
                // or return types take the department, and sales and OEM in/out types take the
                // customer. Any other type leaves all three empty.
                string fID = string.Empty;
                string fNO = string.Empty;
                string fName = string.Empty;
                switch (tranType)
                {
                    case "STK_INSTOCK":
                    case "PUR_MRB":
                    case "SUB_PICKMTRL":
                    case "SUB_RETURNMTRL":
                    case "SUB_INSTKPICKMTL":
                    case "SUB_OUTSTKPICKMTL":
                        fID = sourceList[0].FSUPPLYID;
                        fNO = sourceList[0].FSUPPLYNUMBER;
                        fName = sourceList[0].FSUPPLYNAME;
                        break;
                    case "PRD_INSTOCK":
                    case "PRD_RESTOCK":
                    case "PRD_PICKMTRL":
                        fID = sourceList[0].FDEPTID;
                        fNO = sourceList[0].FDEPTNUMBER;
                        fName = sourceList[0].FDEPTNAME;
                        break;
                    case "PRD_RETURNMTRL":
                        fID = sourceList[0].FDEPTID;
                        fNO = sourceList[0].FDEPTNUMBER;
                        fName = sourceList[0].FDEPTNAME;
                        break;
                    case "STK_OEMPICK":
                    case "STK_OEMRETURNSTOCK":
                        fID = sourceList[0].FDEPTID;
                        fNO = sourceList[0].FDEPTNUMBER;
                        fName = sourceList[0].FDEPTNAME;
                        break;
                    case "SAL_OUTSTOCK":
                    case "SAL_RETURNSTOCK":
                    case "SAL_OUTSTOCK_SUIT":
                    case "SAL_RETURNSTOCK_SUIT":
                    case "STK_OEMINSTOCK":
                    case "STK_OEMOUTSTOCK":
                        fID = sourceList[0].FCUSTID;
                        fNO = sourceList[0].FCUSTNUMBER;
                        fName = sourceList[0].FCUSTNAME;
                        break;
                }
                // The box header always receives the partner fields. Children receive them in the
                // loop below.
                barCodeInfo.FID = fID;
                barCodeInfo.FNO = fNO;
                barCodeInfo.FNAME = fName;
                #endregion

                #region 处理单位
                string funitId = string.Empty;
                string funitName = string.Empty;
                decimal barQty = 0;
                // Unit alignment: the first source line with the same material decides the unit.
                // When it differs, the code's base quantity is converted into that unit by
                // GetMaterQty2, and both unit and quantity are replaced. If the conversion is 12
                // pieces per box, FBASEQTY 24 gives FQTY 2, while FBASEQTY stays 24.
                var sourceEntry = sourceList.Where(p => p.FITEMNUMBER.Equals(barCodeInfo.FITEMNUMBER, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (sourceEntry != null && sourceEntry.FUNITID != barCodeInfo.FUNITID)
                {
                    funitId = sourceEntry.FUNITID;
                    funitName = sourceEntry.FUNITNAME;
                    barQty = this.GetMaterQty2(context, barCodeInfo.FMATERIALID, barCodeInfo.FBASEUNITID, funitId, barCodeInfo.FBASEQTY);
                    barCodeInfo.FUNITID = funitId;
                    barCodeInfo.FUNITNAME = funitName;
                    barCodeInfo.FQTY = barQty;
                }
                if (barcodeIsBox)
                {
                    // Each child gets the same partner fields and its own unit alignment against
                    // its material's first source line. funitId, funitName and barQty are reused
                    // as scratch variables inside the lambda.
                    barCodeInfo.FBOXINFO.ForEach(a =>
                    {
                        a.FID = fID;
                        a.FNO = fNO;
                        a.FNAME = fName;
                        var boxEntry = sourceList.FirstOrDefault(p => p.FITEMNUMBER.Equals(a.FITEMNUMBER, StringComparison.OrdinalIgnoreCase));
                        if (boxEntry != null && boxEntry.FUNITID != a.FUNITID)
                        {
                            funitId = boxEntry.FUNITID;
                            funitName = boxEntry.FUNITNAME;
                            barQty = this.GetMaterQty2(context, a.FMATERIALID, a.FBASEUNITID, funitId, a.FBASEQTY);
                            a.FUNITID = funitId;
                            a.FUNITNAME = funitName;
                            a.FQTY = barQty;
                        }
                    });
                }
                #endregion

                #region 车号检查：是否存在最新的生产订单下
                // For production receipts, every distinct vehicle number on the code or its
                // children must belong to the newest production order carrying it. That order's
                // number must equal the first source line's number.
                if (tranType.ToUpperEx() == "PRD_INSTOCK" && isHaveSource)
                {
                    List<string> arrModelNO = new List<string>();
                    if (barcodeIsBox)
                    {
                        if (barCodeInfo.FBOXINFO != null && barCodeInfo.FBOXINFO.Count > 0)
                        {
                            // Blank vehicle numbers are dropped, and grouping leaves each number
                            // once.
                            List<string> mArr = barCodeInfo.FBOXINFO.Where(p => !p.FMODELNO.IsNullOrEmpty()).GroupBy(p => p.FMODELNO).Select(p => p.Key).ToList();
                            if (mArr.Count > 0)
                            {
                                arrModelNO.AddRange(mArr);
                            }
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(barCodeInfo.FMODELNO))
                        {
                            arrModelNO.Add(barCodeInfo.FMODELNO);
                        }
                    }
                    if (arrModelNO.Count > 0)
                    {
                        foreach (string item in arrModelNO)
                        {
                            // The newest order is the one with the highest FINTERID converted to
                            // int. If orders 10 and 12 both list the number, order 12 is chosen.
                            string tempSQL = @" select top 1 c.FINTERID,c.FBILLNO
                                                            from T_PRD_MOENTRY1(nolock)a
                                                            left join T_PRD_MOENTRY(nolock) b on a.FBODYID = b.FDETAILID
                                                            left join T_PRD_MO(nolock) c on a.FINTERID = c.FINTERID
                                                            where a.FMODELNO = '" + SqlEscape(item) + @"'
                                                            order by Convert(int, c.FINTERID) desc ";
                            DataTable tempTable = context.Database.SqlQuery(tempSQL);
                            // A vehicle number with no order row passes. Only a different, newer
                            // order fails the scan.
                            if (tempTable.Rows.Count > 0 && tempTable.Rows[0]["FBILLNO"].ToStringEx() != sourceList[0].FSRCBILLNO)
                            {
                                jsonRet.Message = $"条码中车号【" + item + "】对应的最新任务单为【" + tempTable.Rows[0]["FBILLNO"].ToStringEx() + "】,和条码上的生产任务单【" + sourceList[0].FSRCBILLNO + "】不匹配！";
                                return jsonRet;
                            }
                        }
                    }
                }
                #endregion
                #endregion
            }
            #endregion

            #region 箱码时取汇总数量
            // Keyed on the box's own type in FBARTYPE. When system option FUSEINVENTORYQTY is on,
            // the box quantities are replaced by current inventory for the same material,
            // organisation, keeper, owner, auxiliary property, stock status and lot.
            if (barCodeInfo.FBARTYPE == (int)BarcodeType.Box)
            {
                Hashtable PBCursor = context.PBValue("FUSEINVENTORYQTY,L,;"); //检查库存与去箱内条码数量取大选项
                if (PBCursor["FUSEINVENTORYQTY"].ToBoolean())
                {
                    //先按箱码统计库存
                    var selectWhere = string.Empty;
                    decimal FQTY = 0;
                    decimal FBASEUNITQTY = 0;
                    decimal FSECUNITQTY = 0;
                    // For shelf-life materials the inventory rows must also match the formatted
                    // production and expiry dates stored on barCodeInfo.
                    if (barCodeInfo.FISKFPERIOD.ToBoolean())
                    {
                        selectWhere = @"AND FKFDATE = '" + SqlEscape(barCodeInfo.FKFDATE) + @"'
                                     AND FUSEFULDATE = '" + SqlEscape(barCodeInfo.FUSEFULDATE) + @"'";
                    }
                    var T_STK_INVENTORY = context.Database.SqlQuery(@"SELECT FQTY,FSTOCKUNITID,FBASEUNITQTY,FBASEUNITID,FSECUNITQTY,FSECUNITID FROM T_STK_INVENTORY
                                                                                                WHERE FMATERIALID='" + SqlEscape(barCodeInfo.FMATERIALID) + @"' 
                                                                                                    AND FSTOCKORGID = '" + SqlEscape(barCodeInfo.FCOMPANYID) + @"'
                                                                                                    AND FKEEPERTYPEID = '" + SqlEscape(barCodeInfo.FKEEPERTYPEID) + @"'
                                                                                                    AND FKEEPERID = '" + SqlEscape(barCodeInfo.FKEEPERID) + @"'
                                                                                                    AND FOWNERTYPEID = '" + SqlEscape(barCodeInfo.FOWNERTYPEID) + @"'
                                                                                                    AND FOWNERID = '" + SqlEscape(barCodeInfo.FOWNERID) + @"'
                                                                                                    AND FAUXPROPID = '" + SqlEscape(barCodeInfo.FAUXPROPID) + @"'
                                                                                                    AND FSTOCKSTATUSID = '" + SqlEscape(barCodeInfo.FSTOCKSTATUSID) + @"'
                                                                                                    AND FLOT = '" + SqlEscape(barCodeInfo.FLOT) + @"'
                                                                                                    " + selectWhere + "");
                    // Each inventory row is converted into the box's unit, base unit and secondary
                    // unit by GetMaterQty2 and summed. A measure is skipped for a row when its
                    // amount is not positive or a unit is missing on either side. Rows of 5 and 7
                    // in the box's own unit give FQTY 12.
                    for (int i = 0; i < T_STK_INVENTORY.Rows.Count; i++)
                    {
                        DataRow item = T_STK_INVENTORY.Rows[i];
                        if (!barCodeInfo.FUNITID.IsNullOrEmpty() && !item["FSTOCKUNITID"].ToStringEx().IsNullOrEmpty() && item["FQTY"].ToDecimal() > 0)
                        {
                            FQTY = FQTY + this.GetMaterQty2(context, barCodeInfo.FMATERIALID, item["FSTOCKUNITID"].ToStringEx(), barCodeInfo.FUNITID, item["FQTY"].ToDecimal());
                        }
                        if (!barCodeInfo.FBASEUNITID.IsNullOrEmpty() && !item["FBASEUNITID"].ToStringEx().IsNullOrEmpty() && item["FBASEUNITQTY"].ToDecimal() > 0)
                        {
                            FBASEUNITQTY = FBASEUNITQTY + this.GetMaterQty2(context, barCodeInfo.FMATERIALID, item["FBASEUNITID"].ToStringEx(), barCodeInfo.FBASEUNITID, item["FBASEUNITQTY"].ToDecimal());
                        }
                        if (!barCodeInfo.FSECUNITID.IsNullOrEmpty() && !item["FSECUNITID"].ToStringEx().IsNullOrEmpty() && item["FSECUNITQTY"].ToDecimal() > 0)
                        {
                            FSECUNITQTY = FSECUNITQTY + this.GetMaterQty2(context, barCodeInfo.FMATERIALID, item["FSECUNITID"].ToStringEx(), barCodeInfo.FSECUNITID, item["FSECUNITQTY"].ToDecimal());
                        }
                    }
                    // The override is all or nothing, keyed on FQTY. When the converted stock
                    // quantity is positive, the base and secondary totals are written as well,
                    // even if they summed to zero. Otherwise the box keeps its archive quantities.
                    if (FQTY > 0)
                    {
                        barCodeInfo.FQTY = FQTY;
                        barCodeInfo.FBASEQTY = FBASEUNITQTY;
                        barCodeInfo.FSECUNITQTY = FSECUNITQTY;
                    }
                }
            }
            #endregion

            // Reached only when every rule passed. The result carries the single code or the box,
            // with its children in FBOXINFO, under the key "data".
            jsonRet.Status = RetStatus.Success;  //正常扫描完条码
            ((Dictionary<string, object>)jsonRet.Data).Add("data", barCodeInfo);
            return jsonRet;
        }

        /// <summary>
        /// SQL 字符串值转义
        /// </summary>
        private static string SqlEscape(object value)
        {
            // Doubles each single quote so the value can sit inside a single-quoted SQL literal:
            // A'B becomes A''B. Convert.ToString turns a null object into an empty string, so null
            // yields an empty literal.
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
