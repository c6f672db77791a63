/*
 * Serves label-printing data to clients. Two POST actions return a material print template and
 * barcode master rows as raw DataTables, and two actions return Bluetooth printer configurations.
 * Each action opens its own APPServerContext from LoginInfo's DBAias and UserID, builds a SQL
 * string from request values passed through EscapeSql, and runs it with SqlQuery.
 * QueryBluetoothByBill is the main path: it loads barcode details and checks every requested
 * barcode. For brand "DT" it then builds one layout per barcode, with element values filled by
 * SetFieldValue from that barcode's row; any other brand gets a flat element list read from a
 * separate entry table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    /// <summary>
    /// Applies the CORS policy registered under the name "any" to every action in this controller.
    /// </summary>
    [EnableCors("any")]
    public class PrintServicesController : BaseApiController<PrintServicesController>
    {
        /// <summary>
        /// Only forwards the mapper and logger to BaseApiController; the controller keeps no state
        /// of its own between requests.
        /// </summary>
        public PrintServicesController(IMapper mapper, ILogger<PrintServicesController> logger)
            : base(mapper, logger)
        {

        }

        /// <summary>
        /// 打印面料模板信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult GetPrintTemplateInfo([FromBody] PrintModel data)
        {
            // Any exception, from opening the context or from the query, is caught below and still
            // answered with HTTP 200; callers must read StatusCode in the body to tell success (0)
            // from failure.
            try
            {
                // A new context is created per call and disposed when the using block ends, so no
                // connection outlives the request.
                using (var _context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // Selects the entries of the template whose header number is MATERIAL_MODEL
                    // and whose entry number equals FMOULD. Because the WHERE tests t2.FNUMBER,
                    // rows without a matching header are dropped, so the LEFT JOIN behaves like an
                    // inner join. A null FMOULD is concatenated as an empty string, giving
                    // t1.FNUMBER=''.
                    string strSql = @" SELECT
                                        t2.FNUMBER as FPRGKEY,
                                        t2.FNAME as FPRGNAME,
                                        t1.FNUMBER as FPRINTKEY,
                                        t1.FCAPTION,
                                        t1.FDETAILID,
                                        t1.FTEMPLATE
                                        FROM SYS_BILLTEMPLATEENTRY5 t1
                                        LEFT JOIN SYS_BILLTEMPLATE t2 ON t1.FINTERID = t2.FINTERID
                                        WHERE t2.FNUMBER='MATERIAL_MODEL' AND t1.FNUMBER='" + EscapeSql(data.FMOULD) + "'";
                    
                    // The whole DataTable is returned to the client unchanged, so its column
                    // aliases (FPRGKEY, FPRINTKEY and the rest) form the response shape; renaming
                    // one changes what clients receive.
                    DataTable returnvalue = _context.Database.SqlQuery(strSql);
                    // An empty table is still a success with StatusCode 0; a missing template
                    // shows up only as zero rows.
                    return Ok(new { StatusCode = 0, Data = returnvalue });
                }
            }
            catch (Exception e)
            {
                // The exception message is passed back to the caller in Msg, with
                // ResponseCode.BadRequest in the body but HTTP 200 on the wire.
                return Ok(new { StatusCode = ResponseCode.BadRequest, Msg = e.Message });
            }
        }

        /// <summary>
        /// 打印条码模板信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult GetPrintBarcodeInfo([FromBody] PrintModel data)
        {
            // Same error convention as GetPrintTemplateInfo: failures are reported in the body
            // under HTTP 200.
            try
            {
                // The context is scoped to this call and disposed after the query runs.
                using (var _context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
                {
                    // Each barcode is escaped and the values are joined into a quoted IN list; for
                    // example, ["A1","B2"] becomes IN ('A1','B2'), and an empty list becomes IN
                    // (''). A null FBarcode makes Select throw, and that lands in the catch. The
                    // joins to T04 and T06 are on FBARCODE, so one barcode can produce several
                    // rows if those tables hold several matches.
                    string strSql = @"  select  T01.*,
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
                                     WHERE T01.FBARCODE IN ('" + string.Join("','", data.FBarcode.Select(o => EscapeSql(o))) + "')";

                    // Rows are returned exactly as the query yields them; no check is made that
                    // every requested barcode was found.
                    DataTable returnvalue = _context.Database.SqlQuery(strSql);
                    // The client gets T01's columns plus the joined material, unit, supplier and
                    // order fields in a single flat table.
                    return Ok(new { StatusCode = 0, Data = returnvalue });
                }
            }
            catch (Exception e)
            {
                return Ok(new { StatusCode = ResponseCode.BadRequest, Msg = e.Message });
            }
        }
        
        /// <summary>
        /// Lists printer headers of one brand, optionally narrowed to one company; the result goes
        /// back as a DataTable inside a BaseResponse.
        /// </summary>
        [HttpGet]
        public async Task<BaseResponse<DataTable>> QueryBluetooth([FromQuery] string orgId, [FromQuery] string printerBrand = "")
        {
            // The delegate's result or exception is handed to TryProcess together with LoginInfo
            // and the action name; this method does no error handling of its own.
            return await TryProcess(async input =>
            {
                // await using disposes the context asynchronously when the delegate finishes,
                // whether it returns or throws.
                await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

                // The printerBrand default of "" still adds a filter, so a call without a brand
                // matches only rows whose FTYPE is an empty string, not every brand.
                var sql = $@"SELECT
                           FINTERID
                         , FNUMBER
                         , FNAME
                         , FCOMPANYID
                       FROM dbo.T_BAS_BTPRINTER
                       WHERE FTYPE='{EscapeSql(printerBrand)}' ";

                // The company filter is added only when orgId has a value; otherwise printers of
                // every company with that FTYPE are returned.
                if (!orgId.IsNullOrEmpty())
                {
                    // The clause is appended after the brand condition, so the final WHERE reads
                    // FTYPE='x' AND FCOMPANYID='y'.
                    sql += $" AND FCOMPANYID='{EscapeSql(orgId)}'";
                }

                var configDataTable = dbContext.Database.SqlQuery(sql);
                // An empty result is treated as an error, not as an empty list: the O3AppException
                // leaves the delegate instead of returning a zero-row table.
                if (configDataTable.Rows.Count <= 0)
                {
                    throw new O3AppException("未取得蓝牙打印机配置");
                }

                // On success the caller receives FINTERID, FNUMBER, FNAME and FCOMPANYID for each
                // matching printer.
                return configDataTable;
            }, LoginInfo, "", "QueryBluetooth");
        }
        
        /// <summary>
        /// Returns a print layout for a list of barcodes, with object as the Data type because the
        /// "DT" branch and the other branch return different shapes.
        /// </summary>
        [HttpPost]
        public async Task<BaseResponse<object>> QueryBluetoothByBill([FromBody] QueryPrintConfigModel model)
        {
            // Every failure path, whether an early validation return or an exception, comes back
            // as a BaseResponse with Success=false; only exceptions get the message prefix added
            // in the catch.
            try
            {
                // One context serves the barcode query and the configuration query that follows.
                await using var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);

                // FEXPIREDATE is computed in SQL only when T02.FISKFPERIOD is 1. T02.FKFUNIT then
                // selects the unit: 0 adds FKFPERIOD days, 1 adds months and 2 adds years to
                // T01.FKFDATE. With FKFUNIT=1 and FKFPERIOD=6, the date is six months after
                // FKFDATE. Any other FKFUNIT, or FISKFPERIOD not 1, yields NULL. Each barcode is
                // wrapped in escaped quotes and joined with commas to form the IN list.
                var queryBarcodeInfoSql = $@"SELECT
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
                       WHERE T01.FBARCODE IN ({string.Join(",", model.BarcodeList.Select(o=> "'"+EscapeSql(o)+"'").ToList())})";
                
                // This table is the source for both the checks below and the per-barcode values
                // later bound into label elements, so any column a template binds to must be
                // selected here.
                var barcodeInfoTable = dbContext.Database.SqlQuery(queryBarcodeInfoSql);
                // If none of the requested barcodes exist, the request stops here with BadRequest
                // before any single barcode is examined.
                if (barcodeInfoTable.Rows.Count <= 0) return new BaseResponse<object>() { Success = false, StatusCode = ResponseCode.BadRequest, Data = null, Message = "获取蓝牙打印配置失败：未查询任条码信息！" };

                // Every requested barcode must pass all checks. The first one that fails ends the
                // request, so a single bad barcode blocks printing for the whole list.
                foreach (var barcode in model.BarcodeList)
                {
                    // Matching is exact string equality on FBARCODE. For the list ["A","B"], if
                    // the table holds two rows for A, barcodeCount is 2 for A and the next line
                    // returns InternalServerError.
                    Int32 barcodeCount =barcodeInfoTable.AsEnumerable().Count(o => o["FBARCODE"].ToStringEx() == barcode);
                    // A missing barcode is reported with BadRequest, while the duplicate and
                    // organisation cases below use InternalServerError.
                    if (barcodeCount <= 0) return new BaseResponse<object>() { Success = false, StatusCode = ResponseCode.BadRequest, Data = null, Message = $"获取蓝牙打印配置失败：条码[{barcode}]信息未找到！" };
                    if (barcodeCount > 1) return new BaseResponse<object>() { Success = false, StatusCode = ResponseCode.InternalServerError, Data = null, Message = $"获取蓝牙打印配置失败：条码[{barcode}]在条码主档中有多条记录！" };
                    
                    // After the count check this row is known to exist and to be unique, so
                    // FirstOrDefault cannot return null here.
                    var barcodeInfo = barcodeInfoTable.AsEnumerable().FirstOrDefault(o => o["FBARCODE"].ToStringEx() == barcode);
                    // The organisation check runs only when OrgId is given; then each barcode's
                    // FCOMPANYID must equal it exactly as a string, and the error names the
                    // barcode's company by FCOMPANYNAME.
                    if (!model.OrgId.IsNullOrEmpty() && barcodeInfo["FCOMPANYID"].ToStringEx() != model.OrgId) { 
                        return new BaseResponse<object>() { Success = false, StatusCode = ResponseCode.InternalServerError, 
                            Data = null, Message = $"获取蓝牙打印配置失败：条码[{barcode}]的组织[{barcodeInfo["FCOMPANYNAME"].ToStringEx()}]与当前组织不同！" };
                    }
                    // A barcode whose FDELETED converts to true is rejected as disabled, even
                    // though it passed every earlier check.
                    if (barcodeInfo["FDELETED"].ToBoolean()) return new BaseResponse<object>() { Success = false, StatusCode = ResponseCode.InternalServerError, Data = null, Message = $"获取蓝牙打印配置失败：条码[{barcode}]已被禁用！" };
                }
                
                // Only "DT" has a case; any other value, including null, falls out of the switch
                // and reaches the generic configuration query below.
                switch (model.PrinterBrand)
                {
                    // The DT case returns from inside the switch, so the code after the switch
                    // runs only for other brands.
                    case "DT":
                        // Only headers with FSTATUS=40 and FDELETED=0 are eligible. The LEFT JOIN
                        // returns one row per layout element, each repeating the header columns.
                        var queryConfigSql = $@"SELECT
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
                                   WHERE T1.FSTATUS=40 AND T1.FDELETED=0 AND T1.FNUMBER='{EscapeSql(model.ConfigNumber)}' ";

                        // As in QueryBluetooth, the company filter applies only when OrgId is
                        // present; without it, headers with the same FNUMBER in any company can
                        // match.
                        if (!model.OrgId.IsNullOrEmpty())
                        {
                            queryConfigSql += $" AND T1.FCOMPANYID='{EscapeSql(model.OrgId)}'";
                        }

                        // Zero rows means no active header with this number (and company, if
                        // given) was found, which is reported as BadRequest.
                        var configDataTable = dbContext.Database.SqlQuery(queryConfigSql);
                        if (configDataTable.Rows.Count <= 0) return new BaseResponse<object>() { Success = false, StatusCode = ResponseCode.BadRequest, Data = null, Message = "获取蓝牙打印配置失败：未找到指定的蓝牙打印机配置！" };
                        // Grouping on the repeated header columns folds the element rows back
                        // under their header. For example, three element rows of one header give
                        // one group holding three rows.
                        var configGroups = configDataTable.AsEnumerable().GroupBy(o => new
                        {
                            ConfigName = o["FCONFIGNAME"].ToStringEx(),
                            ConfigNumber = o["FCONFIGNUMBER"].ToStringEx(),
                            PrintCount = o["FPRINTCOUNT"].ToInt(),
                            LabelWidth = o["FLABELWIDTH"].ToDecimal(),
                            LabelHeight = o["FLABELHEIGHT"].ToDecimal(),
                            Orientation = o["FLAYOUTORIENTATION"].ToDecimal()
                        });
                        // Only the first group is used. If the number matched headers in several
                        // companies, the others are ignored.
                        var configGroup = configGroups.FirstOrDefault();
                        if (configGroup == null) return new BaseResponse<object>() { Success = false, StatusCode = ResponseCode.BadRequest, Data = null, Message = "获取蓝牙打印配置失败：未找到指定的蓝牙打印机配置！" };
                        // The header values are copied into the DT config; the per-barcode element
                        // lists are attached below.
                        IBluetoothPrintConfig config = new BluetoothPrintConfig_DT()
                        {
                            ConfigName = configGroup.Key.ConfigName,
                            ConfigNumber = configGroup.Key.ConfigNumber,
                            LabelWidth = configGroup.Key.LabelWidth,
                            LabelHeight = configGroup.Key.LabelHeight,
                            PrintCount = configGroup.Key.PrintCount,
                            Orientation = configGroup.Key.Orientation
                        };
                        // A fresh list is assigned here, so ConfigDetails starts empty before the
                        // per-barcode details are added.
                        config.ConfigDetails = new List<IBluetoothPrintDetailConfig>();
                        // Barcodes with no row in barcodeInfoTable are collected here and returned
                        // to the client next to the config instead of causing an error.
                        var noInfoBarcodeList = new List<string>();
                        // Details are produced in the order of BarcodeList, giving one detail per
                        // found barcode, each holding the full element set of the template.
                        foreach (var barcode in model.BarcodeList)
                        {
                            var barcodeInfo = barcodeInfoTable.AsEnumerable().FirstOrDefault(o => o["FBARCODE"].ToStringEx() == barcode);
                            if (barcodeInfo != null)
                            {
                                // Each detail is tied to its barcode, so a client can match every
                                // group of elements to the label it prints.
                                var detailConfig = new BluetoothPrintDetailConfig_DT { Barcode = barcode };
                                // Every element row of the chosen header is turned into one
                                // element, so all labels share the same layout and differ only in
                                // their bound values.
                                foreach (var configRow in configGroup)
                                {
                                    // FELEMENTTYPE chooses the element class: 2 box, 3 text, 4
                                    // barcode, 5 QR code, 6 line. Rows with any other value are
                                    // skipped without error.
                                    switch (configRow["FELEMENTTYPE"].ToInt())
                                    {
                                        case 2:
                                            // A box takes position, size and line width only; it
                                            // has no bound value, so SetFieldValue is not called
                                            // for it.
                                            var boxConfig = new BoxConfig()
                                            {
                                                ElementType = 2,
                                                X = configRow["FX"].ToDecimal(),
                                                Y = configRow["FY"].ToDecimal(),
                                                Width = configRow["FELEMENTWIDTH"].ToDecimal(),
                                                Height = configRow["FELEMENTHEIGHT"].ToDecimal(),
                                                LineWidth = configRow["FLINEWIDTH"].ToDecimal(),
                                                Note = configRow["FNOTE"].ToStringEx()
                                            };
                                            detailConfig.ElementConfigs.Add(boxConfig);
                                            break;
                                        case 3:
                                            // A text element also carries font, wrapping
                                            // (AutoReturn) and truncation settings
                                            // (IsInterceptText with InterceptLength taken from
                                            // FINTERCEPTLENTH).
                                            var textConfig = new TextConfig()
                                            {
                                                ElementType = 3,
                                                X = configRow["FX"].ToDecimal(),
                                                Y = configRow["FY"].ToDecimal(),
                                                Width = configRow["FELEMENTWIDTH"].ToDecimal(),
                                                Height = configRow["FELEMENTHEIGHT"].ToDecimal(),
                                                FontStyle = configRow["FFONTSTYLE"].ToStringEx(),
                                                FontHeight = configRow["FFONTHEIGHT"].ToDecimal(),
                                                Orientation = configRow["FELEMENTORIENTATION"].ToDecimal(),
                                                BindingField = configRow["FBINDINGFIELD"].ToStringEx(),
                                                AutoReturn = configRow["FAUTORETURN"].ToBoolean(),
                                                IsInterceptText = configRow["FISINTERCEPTTEXT"].ToBoolean(),
                                                InterceptLength = configRow["FINTERCEPTLENTH"].ToInt(),
                                                Note = configRow["FNOTE"].ToStringEx()
                                            };
                                            // Fills FieldValue either from the template's fixed
                                            // value or from the barcode row's column named by
                                            // FBINDINGFIELD; see SetFieldValue.
                                            SetFieldValue(textConfig, configRow, barcodeInfo);
                                            detailConfig.ElementConfigs.Add(textConfig);
                                            break;
                                        case 4:
                                            // A barcode element keeps TextHeight from FTEXTHEIGHT,
                                            // which only this element type reads.
                                            var barcodeConfig = new BarcodeConfig()
                                            {
                                                ElementType = 4,
                                                X = configRow["FX"].ToDecimal(),
                                                Y = configRow["FY"].ToDecimal(),
                                                Width = configRow["FELEMENTWIDTH"].ToDecimal(),
                                                Height = configRow["FELEMENTHEIGHT"].ToDecimal(),
                                                TextHeight = configRow["FTEXTHEIGHT"].ToDecimal(),
                                                Orientation = configRow["FELEMENTORIENTATION"].ToDecimal(),
                                                BindingField = configRow["FBINDINGFIELD"].ToStringEx(),
                                                Note = configRow["FNOTE"].ToStringEx()
                                            };
                                            // The printed content comes from SetFieldValue, in the
                                            // same way as for text elements.
                                            SetFieldValue(barcodeConfig, configRow, barcodeInfo);
                                            detailConfig.ElementConfigs.Add(barcodeConfig);
                                            break;
                                        case 5:
                                            // A QR code element takes only Width as its size;
                                            // FELEMENTHEIGHT is not read for this type.
                                            var qrCodeConfig = new QRCodeConfig()
                                            {
                                                ElementType = 5,
                                                X = configRow["FX"].ToDecimal(),
                                                Y = configRow["FY"].ToDecimal(),
                                                Width = configRow["FELEMENTWIDTH"].ToDecimal(),
                                                Orientation = configRow["FELEMENTORIENTATION"].ToDecimal(),
                                                BindingField = configRow["FBINDINGFIELD"].ToStringEx(),
                                                Note = configRow["FNOTE"].ToStringEx()
                                            };
                                            // Binds the QR content from the barcode row or from
                                            // the template's fixed value.
                                            SetFieldValue(qrCodeConfig, configRow, barcodeInfo);
                                            detailConfig.ElementConfigs.Add(qrCodeConfig);
                                            break;
                                        case 6:
                                            // A line reuses the size columns as its end point. A
                                            // row with FX=10, FY=20, FELEMENTWIDTH=100 and
                                            // FELEMENTHEIGHT=20 gives a horizontal line from
                                            // (10,20) to (100,20).
                                            var lineConfig = new LineConfig()
                                            {
                                                ElementType = 6,
                                                X1 = configRow["FX"].ToDecimal(),
                                                Y1 = configRow["FY"].ToDecimal(),
                                                X2 = configRow["FELEMENTWIDTH"].ToDecimal(),
                                                Y2 = configRow["FELEMENTHEIGHT"].ToDecimal(),
                                                LineWidth = configRow["FLINEWIDTH"].ToDecimal(),
                                                Note = configRow["FNOTE"].ToStringEx()
                                            };
                                            // Lines, like boxes, are static drawing with no bound
                                            // value.
                                            detailConfig.ElementConfigs.Add(lineConfig);
                                            break;
                                    }
                                }
                                // The detail is added even if no element row matched a known type,
                                // in which case its element list is empty.
                                config.ConfigDetails.Add(detailConfig);
                            }
                            else
                            {
                                // This barcode gets no layout, and its value goes back in
                                // NoInfoBarcodeList.
                                noInfoBarcodeList.Add(barcode);
                            }
                        }
                        // On success, Data is an anonymous object with Config and
                        // NoInfoBarcodeList, a different shape from the list that the non-DT path
                        // returns.
                        return new BaseResponse<object>() { Success = true, StatusCode = ResponseCode.Success, Data = new {Config= config,NoInfoBarcodeList = noInfoBarcodeList}, Message = "获取蓝牙打印配置成功"};
                }
                    // For brands other than "DT", the query uses the older entry table with its
                    // own columns (bind name, multiplications, narrow and wide bar sizes, mode).
                    // Unlike the DT query, it always filters on FCOMPANYID, so an empty OrgId
                    // matches only headers whose company equals ''.
                    var sql = $@"SELECT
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
                                   WHERE T1.FSTATUS=40 AND T1.FDELETED=0 AND T1.FNUMBER='{EscapeSql(model.ConfigNumber)}' AND T1.FCOMPANYID='{EscapeSql(model.OrgId)}'";

                    // This query has no DT-style grouping check; the outcome depends only on
                    // whether rows come back.
                    var configTable = dbContext.Database.SqlQuery(sql);
                    if (configTable.Rows.Count <= 0)
                    {
                        // Here a missing configuration is thrown and reaches the catch as
                        // InternalServerError with the prefixed message, whereas the DT path
                        // returns BadRequest directly.
                        throw new O3AppException("未找到对应的蓝牙打印机配置");
                    }
                    // Groups the element rows under their repeated header columns; this key has no
                    // Orientation because the older table's query does not select one.
                    var headerGroups = configTable.AsEnumerable().GroupBy(o => new
                    {
                        ConfigName = o["FCONFIGNAME"].ToStringEx(),
                        ConfigNumber = o["FCONFIGNUMBER"].ToStringEx(),
                        PrintCount = o["FPRINTCOUNT"].ToInt(),
                        LabelWidth = o["FLABELWIDTH"].ToDecimal(),
                        LabelHeight = o["FLABELHEIGHT"].ToDecimal(),
                    });
                    // Only the first header group is turned into a configuration, as in the DT
                    // path.
                    var header = headerGroups.FirstOrDefault();
                    // The header copy has no per-barcode split: one element list serves every
                    // barcode.
                    IBluetoothPrintConfig configA = new BluetoothPrintConfig()
                    {
                        ConfigName = header.Key.ConfigName,
                        ConfigNumber = header.Key.ConfigNumber,
                        LabelWidth = header.Key.LabelWidth,
                        LabelHeight = header.Key.LabelHeight,
                        PrintCount = header.Key.PrintCount
                    };
                    // The result is wrapped in a one-item list so that Data is a list of
                    // configurations.
                    var configList = new List<IBluetoothPrintConfig>();
                    // Each row of the group becomes one element. Barcode values are not read here,
                    // so binding is left to the client through BindingFieldName.
                    foreach (var row in header)
                    {
                        // Adds to the ConfigDetails list the object already holds; unlike the DT
                        // path, no new list is assigned first.
                        var details = configA.ConfigDetails;
                        // FMODE is read as a boolean EncodeMode. FNARROW goes to
                        // NarrowBarcodeLineHeight and FWIDE to NarrowBarcodeLineWidth.
                        details.Add(new BluetoothPrintDetailConfig()
                        {
                            ElementType = row["FTYPE"].ToInt(),
                            BindingFieldName = row["FBINDNAME"].ToStringEx(),
                            EncodeMode = row["FMODE"].ToBoolean(),
                            XAxisLeftBeginPosition = row["FXDATA"].ToDecimal(),
                            YAxisTopBeginPosition = row["FYDATA"].ToDecimal(),
                            XAxisMultiplication = row["FXMULTIPLICATION"].ToDecimal(),
                            YAxisMultiplication = row["FYMULTIPLICATION"].ToDecimal(),
                            BarcodeHeight = row["FBARCODEHEIGHT"].ToDecimal(),
                            BarcodeWidth = row["FBARCODEWIDTH"].ToDecimal(),
                            NarrowBarcodeLineHeight = row["FNARROW"].ToDecimal(),
                            NarrowBarcodeLineWidth = row["FWIDE"].ToDecimal(),
                            BarcodeRotationAngle = row["FROTATION"].ToDecimal()
                        });
                    }
                    // The single configuration goes into the list returned as Data.
                    configList.Add(configA);
                    // Success here returns only the configuration list; there is no
                    // NoInfoBarcodeList, since every barcode was already checked above.
                    return new BaseResponse<object>() { Success = true, StatusCode = ResponseCode.Success, Data = configList, Message = "获取蓝牙打印配置成功" };
            }
            catch (Exception e)
            {
                // Exceptions from the SQL, from column lookups in SetFieldValue or from the
                // O3AppException above all end here, prefixed with the same failure text as the
                // early returns.
                return new BaseResponse<object>() { Success = false, StatusCode = ResponseCode.InternalServerError, Data = null, Message = "获取蓝牙打印配置失败："+e.Message };
            }
        }
        
        /// <summary>
        /// Sets IsDefaultValue and FieldValue on a DT element from one template row and one barcode
        /// row. The element is changed in place, so the caller must already hold the element it
        /// adds to the detail list.
        /// </summary>
        private void SetFieldValue(BluetoothPrintElementConfigBase_DT elementConfig, DataRow configRow, DataRow barcodeInfo)
        {
            // A template-level default takes priority: when FISDEFAULTVALUE is true, the fixed
            // FFIELDVALUE is printed for every barcode and the barcode row is not read.
            if (configRow["FISDEFAULTVALUE"].ToBoolean())
            {
                elementConfig.IsDefaultValue = true;
                elementConfig.FieldValue = configRow["FFIELDVALUE"].ToStringEx();
            }
            else
            {
                elementConfig.IsDefaultValue = false;
                // With no default and an empty FBINDINGFIELD, FieldValue is not assigned, so the
                // element keeps whatever value its constructor left.
                if (!configRow["FBINDINGFIELD"].ToStringEx().IsNullOrEmpty())
                {
                    // FBINDINGFIELD must name a column of the barcode query, such as FMATERIALNAME
                    // or FEXPIREDATE. A name not in the table makes the DataRow indexer throw
                    // ArgumentException, which ends the whole request in the caller's catch.
                    elementConfig.FieldValue = barcodeInfo[configRow["FBINDINGFIELD"].ToStringEx()].ToStringEx();
                }
            }
        }

        /// <summary>
        /// Doubles each single quote so that a value can sit inside a quoted SQL literal: a'b
        /// becomes a''b. A null input returns null, which string concatenation and interpolation
        /// then treat as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}
