/*
 * Serves label-printing data to clients: material print templates, barcode detail rows used to
 * fill labels, and Bluetooth label printer configurations. Each action opens its own
 * APPServerContext for the caller's database alias and user, builds a SQL string with every caller
 * value passed through EscapeSql, and reads the rows back as a DataTable through SqlQuery. The
 * bill-level Bluetooth action first loads and checks barcode master rows, then loads a printer
 * configuration by brand. For the DT brand it expands every template element into per-barcode
 * element configs, and SetFieldValue fills their content from the barcode rows. Failures come back
 * inside the response body, with the HTTP status left at 200 in the first two actions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using StatusCodes = Microsoft.AspNetCore.Http.StatusCodes;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// Two response shapes are used: the first two actions return an anonymous { ErrCode, Data }
    /// object through Ok, and the Bluetooth actions return BaseResponse, whose Success and
    /// StatusCode fields carry the outcome.
    /// </summary>
    [EnableCors("any")]
    public class PrintServicesController : BaseApiController<PrintServicesController>
    {
        public PrintServicesController(IMapper mapper, ILogger<PrintServicesController> logger) : base(mapper, logger)
        {
        }

        /// <summary>
        /// Returns the template entry rows whose number equals FMOULD under the template header
        /// numbered MATERIAL_MODEL. The header's number and name come back as FPRGKEY and FPRGNAME.
        /// Callers must check ErrCode, because errors also come back as HTTP 200.
        /// </summary>
        [HttpPost]
        public IActionResult GetPrintTemplateInfo([FromBody] PrintModel data)
        {
            try
            {
                // A new context is opened per request with the session's DBAias and UserID, and
                // the using block disposes it once the result object has been built.
                using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {

                    // The WHERE test on t2 drops every row whose LEFT JOIN found no header, so
                    // only entries under a MATERIAL_MODEL header are returned. FMOULD is placed
                    // inside single quotes after EscapeSql doubles any quote in it, so A'1 becomes
                    // 'A''1'.
                    string sql = @" SELECT
                                        t2.FNUMBER as FPRGKEY,
                                        t2.FNAME as FPRGNAME,
                                        t1.FNUMBER as FPRINTKEY,
                                        t1.FCAPTION,
                                        t1.FDETAILID,
                                        t1.FTEMPLATE
                                        FROM SYS_BILLTEMPLATEENTRY5 t1
                                        LEFT JOIN SYS_BILLTEMPLATE t2 ON t1.FINTERID = t2.FINTERID
                                        WHERE t2.FNUMBER='MATERIAL_MODEL' AND t1.FNUMBER='" + EscapeSql(data.FMOULD) + "'";

                    // A template number with no match gives an empty table, and the caller still
                    // receives ErrCode 0 with that empty Data.
                    var dts = dbContext.Database.SqlQuery(sql);
                    return Ok(new { ErrCode = 0, Data = dts });
                }

            }
            catch (Exception ex)
            {
                // Every exception, database errors included, becomes ErrCode 400 with the
                // exception text in Data, while Ok keeps the HTTP status at 200.
                return Ok(new { ErrCode = 400, Data = ex.Message });

            }




        }

        /// <summary>
        /// Returns all T_BD_BARCODERS columns for the requested barcodes, plus material, unit,
        /// supplier and manufacturing-order fields from the joined tables. It uses the same ErrCode
        /// envelope as GetPrintTemplateInfo.
        /// </summary>
        [HttpPost]
        public IActionResult GetPrintBarcodeInfo([FromBody] PrintModel data)
        {
            try
            {
                using (APPServerContext dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {

                    // Every join is a LEFT JOIN, so a barcode missing from T_BD_BARCODERS1 or
                    // T_BD_BARCODERS2 still appears, with the purchase, supplier or order columns
                    // null. A side table holding several rows for one barcode repeats that barcode
                    // in the result. The list ["A1","B'2"] becomes IN ('A1','B''2').
                    string sql = @"  select  T01.*,
                                     T03.FNUMBER as FMANUMBER , T03.FNAME as FMANAME , T03.FSPECIFICATION as FSPECIFICATION , T03.FPICTURE as FPICTURE , T03.FDESCEN as FDESCEN ,
                                     T05.FNAME as FUNITNAME  ,
                                     T04.FPURBILLNO as FPURBILLNO , T04.FPOBILLNO as FPOBILLNO ,
                                     T07.FNUMBER as FSUPNUMBER , T07.FNAME as FSUPNAME ,
                                     T06.FMOBILLNO as FMOBILLNO , T06.FMODELNO as FMODELNO , T06.FSN as FSN 
                                     from T_BD_BARCODERS T01
                                     LEFT JOIN T_BD_MATERIAL T03 on T01.FMATERIALID = T03.FINTERID 
                                     LEFT JOIN T_BD_UNIT T05 on T01.FUNITID = T05.FINTERID 
                                     LEFT JOIN T_BD_BARCODERS1 T04 on T01.FBARCODE = T04.FBARCODE 
                                     LEFT JOIN T_BD_SUPPLIER T07 on T04.FSUPPLIERID = T07.FINTERID 
                                     LEFT JOIN T_BD_BARCODERS2 T06 on T01.FBARCODE = T06.FBARCODE 
                                     WHERE T01.FBARCODE IN ('" + String.Join("','", data.FBarcode.Select(o => EscapeSql(o))) + "')";

                    // The rows come back in whatever order the database returns them, not in the
                    // order of FBarcode, and unknown barcodes are simply absent.
                    var dts = dbContext.Database.SqlQuery(sql);
                    return Ok(new { ErrCode = 0, Data = dts });
                }

            }
            catch (Exception ex)
            {
                // Errors are reported exactly as in GetPrintTemplateInfo: ErrCode 400 and the
                // message, with HTTP 200.
                return Ok(new { ErrCode = 400, Data = ex.Message });

            }
        }

        /// <summary>
        /// 获取蓝牙打印配置
        /// </summary>
        /// <param name="printerBrand">蓝牙打印机品牌</param>
        /// <param name="orgId">组织内码</param>
        [HttpGet]
        public async Task<BaseResponse<DataTable>> QueryBluetooth([FromQuery]string orgId,[FromQuery]string printerBrand="")
        {
            // The lambda builds and returns the DataTable, and TryProcess, given LoginInfo, wraps
            // that result or any exception it throws into the BaseResponse<DataTable>.
            return await TryProcess<LoginRequest, DataTable>(async input =>
            {
                await using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // FTYPE is always compared with printerBrand, even when the caller omits it.
                    // An omitted brand therefore filters on the parameter's default value instead
                    // of dropping the condition.
                    string sql = @"SELECT
                           FINTERID
                         , FNUMBER
                         , FNAME
                         , FCOMPANYID
                       FROM dbo.T_BAS_BTPRINTER
                       WHERE FTYPE='"+EscapeSql(printerBrand)+"' ";
                    // The company condition is appended only for a non-empty orgId; without it,
                    // printers of every company with the given brand are returned.
                    if (!orgId.IsNullOrEmpty()) {
                        sql+= " AND FCOMPANYID='"+EscapeSql(orgId)+"'";
                    }

                    var printers = dbContext.Database.SqlQuery(sql);
                    // An empty result counts as a failure: the O3AppException leaves the lambda,
                    // so TryProcess receives an exception instead of an empty table.
                    if (printers.Rows.Count <= 0)
                    {
                        throw new O3AppException("未取得蓝牙打印机配置");
                    }
                    return printers;
                }
            }, LoginInfo);
        }

        /// <summary>
        /// Works in two stages. First it loads the master rows for every barcode in BarcodeList and
        /// stops at the first barcode that is missing, duplicated, in another company or disabled.
        /// Then it loads the configuration named by ConfigNumber and builds the print payload
        /// according to PrinterBrand. Every outcome, thrown exceptions included, is returned as a
        /// BaseResponse with Success and StatusCode set.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> QueryBluetoothByBill([FromBody]QueryPrintConfigModel model)
        {

            try
            {
                await using (var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // FEXPIREDATE is computed only when FISKFPERIOD is 1. FKFUNIT 0, 1 or 2 adds
                    // FKFPERIOD days, months or years to FKFDATE, so unit 0 with period 30 gives
                    // FKFDATE plus 30 days. Any other flag or unit gives NULL. Each barcode is
                    // escaped and quoted, so ["A1","B2"] becomes IN ('A1','B2').
                    string sql = @"SELECT
                           T01.FCOMPANYID
                         , T01.FBARCODE
                         , T02.FNUMBER AS FMATERIALNUMBER
                         , T02.FNAME   AS FMATERIALNAME
                         , T02.FSPECIFICATION
                         , T02.FISBATCHMANAGE
                         , T01.FLOT
                         , T08.FNAME   AS FAUXPROPNAME
                         , T01.FQTY
                         , T03.FNAME   AS FUNITNAME
                         , T01.FBASEQTY
                         , T04.FNAME   AS FBASEUNITNAME
                         , T01.FSECUNITQTY
                         , T05.FNAME   AS FSECUNITNAME
                         , T06.FNAME   AS FSTOCKNAME
                         , T06.FISOPENLOCATION
                         , T07.FNAME   AS FSTOCKLOCNAME
                         , T01.FKFDATE
                         , T02.FISKFPERIOD
                         , T01.FDELETED
                         , CASE T02.FISKFPERIOD
                               WHEN 1 THEN
                                   CASE T02.FKFUNIT
                                       WHEN 0 THEN
                                           DATEADD(DAY, T02.FKFPERIOD, T01.FKFDATE)
                                       WHEN 1 THEN
                                           DATEADD(MONTH, T02.FKFPERIOD, T01.FKFDATE)
                                       WHEN 2 THEN
                                           DATEADD(YEAR, T02.FKFPERIOD, T01.FKFDATE)
                                   END
                               ELSE
                                   NULL
                           END         AS FEXPIREDATE
                         , T09.FNAME   AS FCOMPANYNAME
                       FROM dbo.T_BD_BARCODERS              T01
                       LEFT JOIN dbo.T_BD_MATERIAL          T02
                           ON T02.FINTERID = T01.FMATERIALID
                       LEFT JOIN dbo.T_BD_UNIT              T03
                           ON T03.FINTERID = T01.FUNITID
                       LEFT JOIN dbo.T_BD_UNIT              T04
                           ON T04.FINTERID = T01.FBASEUNITID
                       LEFT JOIN dbo.T_BD_UNIT              T05
                           ON T05.FINTERID = T01.FSECUNITID
                       LEFT JOIN dbo.T_BD_STOCK             T06
                           ON T06.FINTERID = T01.FSTOCKID
                       LEFT JOIN dbo.T_BAS_FLEXVALUESDETAIL T07
                           ON T07.FINTERID = T01.FSTOCKLOCID
                       LEFT JOIN dbo.T_BD_FLEXSITEMDETAILV  T08
                           ON T08.FINTERID = T01.FAUXPROPID
                       LEFT JOIN dbo.SYS_ORGSTRUCTURE  T09
                           ON T09.FINTERID = T01.FCOMPANYID
                       WHERE T01.FBARCODE IN (" + String.Join(",", model.BarcodeList.Select(o => { return "'" + EscapeSql(o) + "'"; }).ToList()) + ")";



                    var barcodes = dbContext.Database.SqlQuery(sql);
                    // When none of the requested barcodes has a master row, the call ends here
                    // with 400 before any per-barcode check runs.
                    if (barcodes.Rows.Count <= 0)
                    {
                        return new BaseResponse<object> { Data = null, Message = "获取蓝牙打印配置失败：未查询任条码信息！", StatusCode = StatusCodes.Status400BadRequest, Success = false };
                    }
                    else
                    {
                        // Barcodes are checked in list order, and the first failure returns at
                        // once. No row gives 400, more than one master row gives 500, a company
                        // other than OrgId gives 500 (checked only when OrgId is given), and
                        // FDELETED set gives 500. A barcode listed twice is checked twice with the
                        // same result.
                        foreach (var barcode in model.BarcodeList)
                        {
                            int barcodeCount = barcodes.AsEnumerable().Count(o => o["FBARCODE"].ToStringEx() == barcode);
                            if (barcodeCount <= 0)
                                return new BaseResponse<object> { Data = null, Message = "获取蓝牙打印配置失败：条码[" + barcode + "]信息未找到！", StatusCode = StatusCodes.Status400BadRequest, Success = false };
                            else if (barcodeCount > 1)
                                return new BaseResponse<object> { Data = null, Message = "获取蓝牙打印配置失败：条码[" + barcode + "]在条码主档中有多条记录！", StatusCode = StatusCodes.Status500InternalServerError, Success = false };
                            // The count check above guarantees exactly one matching row here, so
                            // FirstOrDefault returns that row.
                            var barcodeInfo = barcodes.AsEnumerable().FirstOrDefault(o => o["FBARCODE"].ToStringEx() == barcode);
                            if (!model.OrgId.IsNullOrEmpty() && barcodeInfo["FCOMPANYID"].ToStringEx() != model.OrgId)
                            {
                                return new BaseResponse<object> { Data =null, Message= "获取蓝牙打印配置失败：条码[" + barcode + "]的组织[" + barcodeInfo["FCOMPANYNAME"].ToStringEx() + "]与当前组织不同！", StatusCode = StatusCodes.Status500InternalServerError, Success = false };
                            }
                            // The disabled check runs after the company check, so a deleted
                            // barcode from another company is reported as a company mismatch
                            // rather than as disabled.
                            if (barcodeInfo["FDELETED"].ToBoolean())
                            {
                                return new BaseResponse<object> { Data = null, Message = "获取蓝牙打印配置失败：条码[" + barcode + "]已被禁用！", StatusCode = StatusCodes.Status500InternalServerError, Success = false };
                            }
                        }
                        // "DT" gets a per-barcode element layout, while "TSC" and any other value,
                        // null included, fall to the shared default branch. The two branches
                        // return differently shaped Data.
                        switch (model.PrinterBrand)
                        {
                            case "DT":
                                // Only headers with FSTATUS 40 and FDELETED 0 match. The left join
                                // repeats the header columns on every element row, and the company
                                // condition is added only when OrgId is given.
                                string configSql = @"SELECT
                                       T1.FNAME   AS FCONFIGNAME
                                     , T1.FNUMBER AS FCONFIGNUMBER
                                     , T1.FPRINTCOUNT
                                     , T1.FWIDTH  AS FLABELWIDTH
                                     , T1.FHEIGHT AS FLABELHEIGHT
                                     , T1.FORIENTATION AS FLAYOUTORIENTATION
                                     , T2.FELEMENTTYPE
                                     , T2.FX
                                     , T2.FY
                                     , T2.FHEIGHT AS FELEMENTHEIGHT
                                     , T2.FWIDTH  AS FELEMENTWIDTH
                                     , T2.FORIENTATION AS FELEMENTORIENTATION
                                     , T2.FBINDINGFIELD
                                     , T2.FFONTSTYLE
                                     , T2.FFONTHEIGHT
                                     , T2.FLINEWIDTH
                                     , T2.FTEXTHEIGHT
                                     , T2.FAUTORETURN
                                     , T2.FISDEFAULTVALUE
                                     , T2.FFIELDVALUE
                                     , T2.FNOTE
                                     , T2.FISINTERCEPTTEXT
                                     , T2.FINTERCEPTLENTH
                                   FROM dbo.T_BAS_BTPRINTER               T1
                                   LEFT JOIN dbo.T_BAS_BTPRINTER_ENTRY_DT T2
                                       ON T2.FINTERID = T1.FINTERID
                                   WHERE T1.FSTATUS=40 AND T1.FDELETED=0 AND T1.FNUMBER='" + EscapeSql(model.ConfigNumber) + "' ";
                                if (!model.OrgId.IsNullOrEmpty())
                                {
                                    configSql += " AND T1.FCOMPANYID='" + EscapeSql(model.OrgId) + "'";
                                }

                                var printInfo = dbContext.Database.SqlQuery(configSql);
                                // An unknown, unapproved or deleted configuration number gives no
                                // rows and a 400 response.
                                if (printInfo.Rows.Count <= 0)
                                {
                                    return new BaseResponse<object> { Data = null, Message = "获取蓝牙打印配置失败：未找到指定的蓝牙打印机配置！", StatusCode = StatusCodes.Status400BadRequest, Success = false };
                                }
                                else
                                {
                                    //将配置信息按照单据编码、名称分组
                                    var group = printInfo.AsEnumerable().GroupBy(o => new { ConfigName = o["FCONFIGNAME"].ToStringEx(), ConfigNumber = o["FCONFIGNUMBER"].ToStringEx(), PrintCount = o["FPRINTCOUNT"].ToInt(), LabelWidth = o["FLABELWIDTH"].ToDecimal(), LabelHeight = o["FLABELHEIGHT"].ToDecimal(), Orientation = o["FLAYOUTORIENTATION"].ToDecimal() });
                                    // Grouping on the header columns separates the header from its
                                    // element rows. Only the first group is used, so if several
                                    // headers matched, the element rows of the others are ignored.
                                    var groupInfo = group.FirstOrDefault();
                                    if (groupInfo == null)
                                    {
                                        return new BaseResponse<object> { Data = null, Message = "获取蓝牙打印配置失败：未找到指定的蓝牙打印机配置！", StatusCode = StatusCodes.Status400BadRequest, Success = false };
                                    }
                                    // The master config is built from the group key only, and
                                    // ConfigDetails then receives a fresh list that gets one
                                    // detail per requested barcode.
                                    IBluetoothPrintConfig masterCfg = new BluetoothPrintConfig_DT
                                    {
                                        ConfigName = groupInfo.Key.ConfigName,
                                        ConfigNumber = groupInfo.Key.ConfigNumber,
                                        LabelWidth = groupInfo.Key.LabelWidth,
                                        LabelHeight = groupInfo.Key.LabelHeight,
                                        PrintCount = groupInfo.Key.PrintCount,
                                        Orientation = groupInfo.Key.Orientation
                                    };
                                    masterCfg.ConfigDetails = new List<IBluetoothPrintDetailConfig>();
                                    // Requested barcodes with no master row are collected here and
                                    // returned as NoConfigBarcodes next to the config.
                                    List<string> noConfigBarcode = new List<string>();
                                    // Details follow the request order, and a barcode listed twice
                                    // produces two identical details. Each detail repeats every
                                    // element of the template, with content resolved from that
                                    // barcode's own row.
                                    foreach (var barcode in model.BarcodeList)
                                    {
                                        var barcodeInfo = barcodes.AsEnumerable().FirstOrDefault(o => o["FBARCODE"].ToStringEx() == barcode);
                                        if(barcodeInfo != null)
                                        {
                                            BluetoothPrintDetailConfig_DT detlCfg = new BluetoothPrintDetailConfig_DT() { Barcode = barcode };
                                            // Element rows are read in the order the query
                                            // returned them, and that order becomes the order of
                                            // ElementConfigs. An FELEMENTTYPE outside 2 to 6 is
                                            // skipped without error.
                                            foreach (var elementDt in groupInfo)
                                            {
                                                switch (elementDt["FELEMENTTYPE"].ToInt())
                                                {
                                                    case 2://方框
                                                        // Boxes carry only position, size and line width;
                                                        // SetFieldValue is not called because they print no
                                                        // content.
                                                        var boxCfg = new BoxConfig()
                                                        {
                                                            ElementType = 2,
                                                            X = elementDt["FX"].ToDecimal(),
                                                            Y = elementDt["FY"].ToDecimal(),
                                                            Width = elementDt["FELEMENTWIDTH"].ToDecimal(),
                                                            Height = elementDt["FELEMENTHEIGHT"].ToDecimal(),
                                                            LineWidth = elementDt["FLINEWIDTH"].ToDecimal(),
                                                            Note = elementDt["FNOTE"].ToStringEx()
                                                        };
                                                        detlCfg.ElementConfigs.Add(boxCfg);
                                                        break;
                                                    case 3://文字
                                                        // Text elements also take font style and height,
                                                        // orientation, automatic wrapping, and truncation
                                                        // settings, with FINTERCEPTLENTH feeding
                                                        // InterceptLength. Their printed content is filled
                                                        // by SetFieldValue.
                                                        var textCfg = new TextConfig()
                                                        {
                                                            ElementType = 3,
                                                            X = elementDt["FX"].ToDecimal(),
                                                            Y = elementDt["FY"].ToDecimal(),
                                                            Width = elementDt["FELEMENTWIDTH"].ToDecimal(),
                                                            Height = elementDt["FELEMENTHEIGHT"].ToDecimal(),
                                                            FontStyle = elementDt["FFONTSTYLE"].ToStringEx(),
                                                            FontHeight = elementDt["FFONTHEIGHT"].ToDecimal(),
                                                            Orientation = elementDt["FELEMENTORIENTATION"].ToDecimal(),
                                                            BindingField = elementDt["FBINDINGFIELD"].ToStringEx(),
                                                            AutoReturn = elementDt["FAUTORETURN"].ToBoolean(),
                                                            IsInterceptText = elementDt["FISINTERCEPTTEXT"].ToBoolean(),
                                                            InterceptLength = elementDt["FINTERCEPTLENTH"].ToInt(),
                                                            Note = elementDt["FNOTE"].ToStringEx()
                                                        };
                                                        SetFieldValue(textCfg, elementDt, barcodeInfo);
                                                        detlCfg.ElementConfigs.Add(textCfg);
                                                        break;
                                                    case 4://条形码
                                                        // Barcode elements take TextHeight from FTEXTHEIGHT
                                                        // alongside the usual position, size and
                                                        // orientation, and their encoded content comes from
                                                        // SetFieldValue.
                                                        var barcodeCfg = new BarcodeConfig()
                                                        {
                                                            ElementType = 4,
                                                            X = elementDt["FX"].ToDecimal(),
                                                            Y = elementDt["FY"].ToDecimal(),
                                                            Width = elementDt["FELEMENTWIDTH"].ToDecimal(),
                                                            Height = elementDt["FELEMENTHEIGHT"].ToDecimal(),
                                                            TextHeight = elementDt["FTEXTHEIGHT"].ToDecimal(),
                                                            Orientation = elementDt["FELEMENTORIENTATION"].ToDecimal(),
                                                            BindingField = elementDt["FBINDINGFIELD"].ToStringEx(),
                                                            Note = elementDt["FNOTE"].ToStringEx()
                                                        };
                                                        SetFieldValue(barcodeCfg, elementDt, barcodeInfo);
                                                        detlCfg.ElementConfigs.Add(barcodeCfg);
                                                        break;
                                                    case 5://二维码
                                                        // QR code elements read only Width for their size;
                                                        // FELEMENTHEIGHT is not read for this type.
                                                        var qrcodeCfg = new QRCodeConfig()
                                                        {
                                                            ElementType = 5,
                                                            X = elementDt["FX"].ToDecimal(),
                                                            Y = elementDt["FY"].ToDecimal(),
                                                            Width = elementDt["FELEMENTWIDTH"].ToDecimal(),
                                                            Orientation = elementDt["FELEMENTORIENTATION"].ToDecimal(),
                                                            BindingField = elementDt["FBINDINGFIELD"].ToStringEx(),
                                                            Note = elementDt["FNOTE"].ToStringEx()
                                                        };
                                                        SetFieldValue(qrcodeCfg, elementDt, barcodeInfo);
                                                        detlCfg.ElementConfigs.Add(qrcodeCfg);
                                                        break;
                                                    case 6://横线
                                                        // Lines reuse the width and height columns as their
                                                        // end point: FX and FY give the start, and
                                                        // FELEMENTWIDTH and FELEMENTHEIGHT give X2 and Y2.
                                                        // FX 10, FY 50, width 200 and height 50 describe a
                                                        // horizontal line from (10,50) to (200,50).
                                                        var lineCfg = new LineConfig()
                                                        {
                                                            ElementType = 6,
                                                            X1 = elementDt["FX"].ToDecimal(),
                                                            Y1 = elementDt["FY"].ToDecimal(),
                                                            X2 = elementDt["FELEMENTWIDTH"].ToDecimal(),
                                                            Y2 = elementDt["FELEMENTHEIGHT"].ToDecimal(),
                                                            LineWidth = elementDt["FLINEWIDTH"].ToDecimal(),
                                                            Note = elementDt["FNOTE"].ToStringEx()
                                                        };
                                                        detlCfg.ElementConfigs.Add(lineCfg);
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                            masterCfg.ConfigDetails.Add(detlCfg);
                                        }
                                        else
                                        {
                                            noConfigBarcode.Add(barcode);
                                        }
                                    }
                                    // Data holds one master config with one detail per barcode,
                                    // together with the barcodes that could not be resolved.
                                    return new BaseResponse<object> { Data = new { PrintConfig = masterCfg, NoConfigBarcodes = noConfigBarcode }, Message = "获取蓝牙打印配置成功", StatusCode = StatusCodes.Status200OK, Success = true };
                                }
                            // Unlike the DT query, this query always adds the company condition
                            // from OrgId, escaped like every other value, whether or not OrgId is
                            // empty.
                            case "TSC":
                            default:
                                IBluetoothPrintConfig printerModel = null;
                                string sql1 = @"SELECT
                                       T1.FNAME   AS FCONFIGNAME
                                     , T1.FNUMBER AS FCONFIGNUMBER
                                     , T1.FPRINTCOUNT
                                     , T1.FWIDTH  AS FLABELWIDTH
                                     , T1.FHEIGHT AS FLABELHEIGHT
                                     , T2.FBINDNAME
                                     , T2.FXDATA
                                     , T2.FYDATA
                                     , T2.FHEIGHT AS FBARCODEHEIGHT
                                     , T2.FWIDTH  AS FBARCODEWIDTH
                                     , T2.FROTATION
                                     , T2.FNARROW
                                     , T2.FWIDE
                                     , T2.FTYPE
                                     , T2.FXMULTIPLICATION
                                     , T2.FYMULTIPLICATION
                                     , T2.FMODE
                                   FROM dbo.T_BAS_BTPRINTER            T1
                                   LEFT JOIN dbo.T_BAS_BTPRINTER_ENTRY T2
                                       ON T2.FINTERID = T1.FINTERID
                                   WHERE T1.FSTATUS=40 AND T1.FDELETED=0 AND T1.FNUMBER='" + EscapeSql(model.ConfigNumber) + "' AND T1.FCOMPANYID='" + EscapeSql(model.OrgId) + "'";
                                var printer = dbContext.Database.SqlQuery(sql1);
                                if (printer.Rows.Count <= 0)
                                {
                                    // This exception is caught by the outer catch and becomes a
                                    // 500 response whose message carries the failure prefix.
                                    throw new O3AppException("未找到对应的蓝牙打印机配置");
                                }
                                else
                                {
                                    // The grouping has no orientation field, and only the first
                                    // group is used. Its element rows become the details of a
                                    // single config.
                                    var group = printer.AsEnumerable().GroupBy(o => new { ConfigName = o["FCONFIGNAME"].ToStringEx(), ConfigNumber = o["FCONFIGNUMBER"].ToStringEx(), PrintCount = o["FPRINTCOUNT"].ToInt(), LabelWidth = o["FLABELWIDTH"].ToDecimal(), LabelHeight = o["FLABELHEIGHT"].ToDecimal() });
                                    var groupInfo = group.FirstOrDefault();
                                    printerModel = new BluetoothPrintConfig
                                    {
                                        ConfigName = groupInfo.Key.ConfigName,
                                        ConfigNumber = groupInfo.Key.ConfigNumber,
                                        LabelWidth = groupInfo.Key.LabelWidth,
                                        LabelHeight = groupInfo.Key.LabelHeight,
                                        PrintCount = groupInfo.Key.PrintCount
                                    };
                                    foreach (var elementDt in groupInfo)
                                    {
                                        // Each element row becomes one detail holding position,
                                        // axis multipliers, barcode size and rotation, with FMODE
                                        // read as the EncodeMode flag. FNARROW feeds
                                        // NarrowBarcodeLineHeight and FWIDE feeds
                                        // NarrowBarcodeLineWidth. No detail here is tied to a
                                        // barcode, so the barcodes are only checked, not merged
                                        // in.
                                        printerModel.ConfigDetails.Add(new BluetoothPrintDetailConfig
                                        {
                                            ElementType = elementDt["FTYPE"].ToInt(),
                                            BindingFieldName = elementDt["FBINDNAME"].ToStringEx(),
                                            EncodeMode = elementDt["FMODE"].ToBoolean(),
                                            XAxisLeftBeginPosition = elementDt["FXDATA"].ToDecimal(),
                                            YAxisTopBeginPosition = elementDt["FYDATA"].ToDecimal(),
                                            XAxisMultiplication = elementDt["FXMULTIPLICATION"].ToDecimal(),
                                            YAxisMultiplication = elementDt["FYMULTIPLICATION"].ToDecimal(),
                                            BarcodeHeight = elementDt["FBARCODEHEIGHT"].ToDecimal(),
                                            BarcodeWidth = elementDt["FBARCODEWIDTH"].ToDecimal(),
                                            NarrowBarcodeLineHeight = elementDt["FNARROW"].ToDecimal(),
                                            NarrowBarcodeLineWidth = elementDt["FWIDE"].ToDecimal(),
                                            BarcodeRotationAngle = elementDt["FROTATION"].ToDecimal()
                                        });
                                    }
                                    // Here Data is a one-item list of configs, while the DT branch
                                    // returns an object with PrintConfig and NoConfigBarcodes, so
                                    // clients must read Data according to the brand they asked
                                    // for.
                                    List<IBluetoothPrintConfig> configPrinter = new List<IBluetoothPrintConfig>();
                                    configPrinter.Add(printerModel);
                                    return new BaseResponse<object> { Data = configPrinter, Message = "获取蓝牙打印配置成功", StatusCode = StatusCodes.Status200OK, Success = true };
                                }

                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // Every exception from the queries or the mapping ends here as 500, with the fixed
                // failure prefix followed by the exception text.
                return new BaseResponse<object> { Data = null, Message = "获取蓝牙打印配置失败：" + ex.Message, StatusCode = StatusCodes.Status500InternalServerError, Success = false };
            }

        }

        /// <summary>
        /// With FISDEFAULTVALUE set, the element prints the fixed FFIELDVALUE text. Otherwise
        /// FBINDINGFIELD names a column of the barcode row, so FMATERIALNAME prints that barcode's
        /// material name. An empty binding leaves FieldValue untouched, and a name that is not a
        /// column of the barcode query makes the DataRow indexer throw, which the outer catch turns
        /// into a 500 response.
        /// </summary>
        private void SetFieldValue(BluetoothPrintElementConfigBase_DT elementConfig, DataRow configRow, DataRow barcodeInfo)
        {
            if (configRow["FISDEFAULTVALUE"].ToBoolean())
            {
                elementConfig.IsDefaultValue = true;
                elementConfig.FieldValue = configRow["FFIELDVALUE"].ToStringEx();
            }
            else
            {
                elementConfig.IsDefaultValue = false;
                if (!configRow["FBINDINGFIELD"].ToStringEx().IsNullOrEmpty())
                {
                    elementConfig.FieldValue = barcodeInfo[configRow["FBINDINGFIELD"].ToStringEx()].ToStringEx();
                }
            }
        }

        /// <summary>
        /// Doubles every single quote so the value stays inside the quoted literal it is
        /// concatenated into, turning O'Brien into O''Brien. Non-string values are converted
        /// through ToString first. A null value returns null, which string concatenation inserts as
        /// nothing.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return value?.ToString().Replace("'", "''");
        }
    }
}
