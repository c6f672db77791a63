/*
 * Handles barcode master data for the warehouse app: lookups with stock-state rules, splitting,
 * merging, field edits, boxing and unboxing, and imports from source orders or stock-take files.
 * Every operation passes its barcodes through Check, which requires exactly one non-deleted record
 * and can reject mixed-box codes. Failures are reported by returning a RetMessage that still has
 * Failure status and a message, not by throwing. Writes start only after every input row has
 * passed validation. Most writes then open an APPServerContext for the caller's alias and user and
 * run their statements in one transaction that is committed at the end. Quantities are converted
 * to base units through BaseQty, and stock-take imports are handed to the stock scheme service,
 * one scheme at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 条码基础档案：查询、拆分、合并、修改、装箱、卸箱
    /// </summary>
    [MapTo(typeof(IBarcodeService), ServiceLifetime.Transient)]
    public class BarcodeService : ServiceBase<BaseEntity, IBarcodeRepository>, IBarcodeService
    {
        /// <summary>
        /// This is the same object as the base class's repository field, kept here under its
        /// concrete interface type.
        /// </summary>
        private readonly IBarcodeRepository _barcodeRepository;
        private readonly ISTKStockSchemeService _stockSchemeService;

        public BarcodeService(IBarcodeRepository repository, ISTKStockSchemeService stockSchemeService) : base(repository)
        {
            Init(repository);
            _barcodeRepository = repository;
            _stockSchemeService = stockSchemeService;
        }

        #region 条码查询
        /// <summary>
        /// Returns the first matching message, or null when the repository finds none.
        /// </summary>
        public async Task<BarCodeMsg> GetBarCodeMsg(string barcode, string orgId, string billType = "")
        {
            return (await _barcodeRepository.GetBarcodeMsg(barcode, orgId, billType)).FirstOrDefault();
        }

        /// <summary>
        /// billType：0 出库（须在库） 1 入库（须不在库） 3 盘点
        /// </summary>
        public async Task<RetMessage> GetBarcodeInfo(string barcode, int billType, string orgId, bool isMix)
        {
            // Check runs first, and the billType rules apply only when it passed, so check.info is
            // non-null when they read FSTOCKSTATUS. Values other than 0 and 1 skip the
            // stock-status rule.
            var result = NewResult();
            var check = await Check(barcode, orgId, isMix);
            if (check.message == "" && billType == 0 && check.info.FSTOCKSTATUS != (int)StockStatus.IN)
                check.message = $"条码[{barcode}]非在库状态！";
            if (check.message == "" && billType == 1 && check.info.FSTOCKSTATUS == (int)StockStatus.IN)
                check.message = $"条码[{barcode}]已在库！";
            return await Answer(result, check.message, barcode, orgId);
        }

        public async Task<RetMessage> GetStockTakingBarcodeInfo(string barcode, string orgId)
        {
            var result = NewResult();
            // Mixed-box codes are allowed (isMix true), and no stock or box state is checked for
            // stock-taking.
            var check = await Check(barcode, orgId, true);
            return await Answer(result, check.message, barcode, orgId);
        }

        public async Task<RetMessage> GetBarcodeInfoIsAdd(string barcode, string orgId, bool isMix)
        {
            var result = NewResult();
            var check = await Check(barcode, orgId, isMix);
            // Only loose barcodes qualify: a barcode already inside a box must be unboxed first.
            if (check.message == "" && check.info.FINBOX)
                check.message = $"条码[{barcode}]已装箱，请先拆箱！";
            return await Answer(result, check.message, barcode, orgId);
        }

        /// <summary>
        /// 工单号查询生产任务单及其物料
        /// </summary>
        public async Task<RetMessage> GetMESWorkOrderInfo(string barcode)
        {
            var result = NewResult();
            await using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // The work order is looked up by bill number through a parameter, with null sent as
            // empty. The query returns one row per order entry with its material, and only orders
            // not flagged deleted match.
            var table = context.Database.SqlQuery(@"SELECT T1.FINTERID, T1.FBILLNO, T1.FDATE, T1.FCOMPANYID, T2.FENTRYID, T2.FWORKSHOPID, T2.FMATERIALID,
                                                           T3.FNUMBER AS FMATERIALNUMBER, T3.FNAME AS FMATERIALNAME, T3.FSPECIFICATION
                                                    FROM T_PRD_MO T1 LEFT JOIN T_PRD_MOENTRY T2 ON T2.FINTERID = T1.FINTERID LEFT JOIN T_BD_MATERIAL T3 ON T3.FINTERID = T2.FMATERIALID
                                                    WHERE T1.FBILLNO = @P0 AND T1.FDELETED = 0", context.CreateParameter("@P0", barcode ?? ""));
            if (table.Rows.Count == 0)
            {
                result.Message = $"工单[{barcode}]不存在！";
                return result;
            }
            result.Status = RetStatus.Success;
            result.Data.Add("data", table);
            return result;
        }
        #endregion

        #region 拆分、合并
        /// <summary>
        /// SplitInfo[0] 为被拆条码，其后为拆出的新条码（Barcode 为空时生成）；被拆条码保留 RemainQty。
        /// IsAutoSplit 时只返回语句（"sql"）和新条码（"barcode"），由调用方在其事务中执行。
        /// </summary>
        public async Task<RetMessage> SplitBarcode(SplitInputDto inputDto)
        {
            var result = NewResult();
            // SplitInfo[0] only has to exist. The barcode that is split is inputDto.Barcode, and
            // the first entry's own Qty is not used.
            var source = inputDto.SplitInfo?.FirstOrDefault();
            var parts = inputDto.SplitInfo?.Skip(1).ToList() ?? new List<SplitInputBarcodeInfo>();
            var check = await Check(inputDto.Barcode, "", true);
            if (check.message == "" && (check.info.FISBOX || check.info.FINBOX))
                check.message = $"条码[{inputDto.Barcode}]为箱码或已装箱，不能拆分！";
            if (check.message == "" && (source == null || parts.Count == 0 || parts.Any(o => o.Qty <= 0)))
                check.message = "拆分数量必须大于0！";
            // The new quantities plus RemainQty must equal the current FQTY exactly. For example,
            // FQTY 10 split into 3 and 4 needs RemainQty 3.
            if (check.message == "" && parts.Sum(o => o.Qty) + inputDto.RemainQty != check.info.FQTY)
                check.message = $"条码[{inputDto.Barcode}]拆分数量与剩余数量之和不等于条码数量{check.info.FQTY}！";
            if (check.message != "")
            {
                result.Message = check.message;
                return result;
            }

            var info = check.info;
            // The source row's update comes first in the list. The inserts below copy its lot,
            // stock, status and owner columns, so only the quantities and flags differ.
            var sqlList = new List<string>
            {
                $"UPDATE T_BD_BARCODERS SET FQTY={inputDto.RemainQty}, FBASEQTY={await BaseQty(info, inputDto.RemainQty)} WHERE FBARCODE='{SqlText(info.FBARCODE)}'"
            };
            var newBarcodes = new List<string>();
            foreach (var part in parts)
            {
                // A blank part barcode gets a code generated by the repository from the serialized
                // source info and STK_BARCODESPLIT. A given code is used as it is.
                var newBarcode = part.Barcode.IsNullOrEmpty() ? await _barcodeRepository.CreateBarcode(JsonConvert.SerializeObject(info), "STK_BARCODESPLIT") : part.Barcode;
                newBarcodes.Add(newBarcode);
                // Each new row records the source in FOBARCODE, has its box, mix and in-box flags
                // cleared, and gets a base quantity converted with the source's units. Text values
                // are inserted through SqlText, which doubles single quotes.
                sqlList.Add($@"INSERT INTO T_BD_BARCODERS (FBARCODE, FOBARCODE, FMATERIALID, FLOT, FAUXPROPID, FUNITID, FQTY, FBASEUNITID, FBASEQTY, FSECUNITID, FSECUNITQTY,
                                   FSTOCKID, FSTOCKLOCID, FSTOCKSTATUS, FSTOCKSTATUSID, FBARCODESTATUS, FBARTYPE, FISBOX, FISMIX, FINBOX, FKFDATE, FUSEFULDATE, FSUPPLYID,
                                   FCOMPANYID, FKEEPERTYPEID, FKEEPERID, FOWNERTYPEID, FOWNERID, FDELETED, C_USER, C_YMD)
                               SELECT '{SqlText(newBarcode)}', FBARCODE, FMATERIALID, FLOT, FAUXPROPID, FUNITID, {part.Qty}, FBASEUNITID, {await BaseQty(info, part.Qty)}, FSECUNITID, {part.FSECUNITQTY},
                                   FSTOCKID, FSTOCKLOCID, FSTOCKSTATUS, FSTOCKSTATUSID, FBARCODESTATUS, FBARTYPE, 0, 0, 0, FKFDATE, FUSEFULDATE, FSUPPLYID,
                                   FCOMPANYID, FKEEPERTYPEID, FKEEPERID, FOWNERTYPEID, FOWNERID, 0, '{SqlText(LoginInfo.UserID)}', GETDATE()
                               FROM T_BD_BARCODERS WHERE FBARCODE='{SqlText(info.FBARCODE)}'");
            }

            result.Status = RetStatus.Success;
            // In auto mode nothing is executed here. The caller gets the statement list and the
            // new codes to run in its own transaction, but the generated codes have already been
            // drawn from the repository.
            if (inputDto.IsAutoSplit)
            {
                result.Data.Add("sql", sqlList);
                result.Data.Add("barcode", newBarcodes);
                return result;
            }

            await _barcodeRepository.ExecuteSqlNoneQueryAsync(sqlList);
            result.Message = "条码拆分成功！";
            result.Data.Add("data", newBarcodes);
            // datainfo reloads the source barcode after the update, so it shows RemainQty.
            result.Data.Add("datainfo", await _barcodeRepository.GetBarcodeMsg(info.FBARCODE, ""));
            return result;
        }

        /// <summary>
        /// MergeInfo[0] 为保留条码，其余条码并入后禁用。
        /// </summary>
        public async Task<RetMessage> MergeBarcode(MergeInputDto inputDto)
        {
            var result = NewResult();
            // At least two entries are needed: the first barcode is kept and the others are folded
            // into it.
            if (inputDto.MergeInfo == null || inputDto.MergeInfo.Count < 2)
            {
                result.Message = "合并至少需要两个条码！";
                return result;
            }
            var infos = new List<BarcodeCheckInfo>();
            foreach (var item in inputDto.MergeInfo)
            {
                var check = await Check(item.Barcode, "", true);
                if (check.message == "" && (check.info.FISBOX || check.info.FINBOX))
                    check.message = $"条码[{item.Barcode}]为箱码或已装箱，不能合并！";
                // Every barcode must have the first one's material. All checks run before any
                // write, so a failure leaves the data unchanged.
                if (check.message == "" && infos.Count > 0 && check.info.FMATERIALID != infos[0].FMATERIALID)
                    check.message = $"条码[{item.Barcode}]与条码[{infos[0].FBARCODE}]物料不同，不能合并！";
                if (check.message != "")
                {
                    result.Message = check.message;
                    return result;
                }
                infos.Add(check.info);
            }

            await using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            await context.Database.BeginTransactionAsync();
            // The kept barcode's quantities are set to the sums of the input Qty and BaseQty, not
            // read from the database. For example, inputs 5, 3 and 2 leave it at 10, while the
            // others drop to 0 and are flagged deleted.
            await context.Database.SqlNonQueryAsync("UPDATE T_BD_BARCODERS SET FQTY=@P0, FBASEQTY=@P1 WHERE FBARCODE=@P2",
                context.CreateParameter("@P0", inputDto.MergeInfo.Sum(o => o.Qty)), context.CreateParameter("@P1", inputDto.MergeInfo.Sum(o => o.BaseQty)),
                context.CreateParameter("@P2", infos[0].FBARCODE));
            foreach (var info in infos.Skip(1))
            {
                await context.Database.SqlNonQueryAsync("UPDATE T_BD_BARCODERS SET FQTY=0, FBASEQTY=0, FDELETED=1 WHERE FBARCODE=@P0", context.CreateParameter("@P0", info.FBARCODE));
            }
            await context.Database.CommitTransactionAsync();

            result.Status = RetStatus.Success;
            result.Message = "条码合并成功！";
            result.Data.Add("data", infos[0].FBARCODE);
            return result;
        }
        #endregion

        #region 条码修改
        public async Task<RetMessage> UpBarcodeInfo(UpBarCodeInfoDto inputDto)
        {
            var result = NewResult();
            // Every barcode is checked before the transaction starts, so one bad code stops the
            // whole batch with nothing written.
            foreach (var item in inputDto.barcodeList)
            {
                var check = await Check(item.FBARCODE, "", true);
                if (check.message != "")
                {
                    result.Message = check.message;
                    return result;
                }
            }

            await using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            await context.Database.BeginTransactionAsync();
            foreach (var item in inputDto.barcodeList)
            {
                // Each value's position in the array is its parameter number, so the order must
                // match @P0 to @P9 in the statement, with FBARCODE last for the WHERE clause. Null
                // values are sent as empty strings.
                var values = new object[] { item.FSTOCKID, item.FSTOCKLOCID, item.FCOMPANYID, item.FKEEPERTYPEID, item.FKEEPERID, item.FOWNERTYPEID, item.FOWNERID, item.FSTOCKSTATUSID, item.FSTOCKSTATUS, item.FBARCODE };
                await context.Database.SqlNonQueryAsync(@"UPDATE T_BD_BARCODERS SET FSTOCKID=@P0, FSTOCKLOCID=@P1, FCOMPANYID=@P2, FKEEPERTYPEID=@P3, FKEEPERID=@P4,
                                                              FOWNERTYPEID=@P5, FOWNERID=@P6, FSTOCKSTATUSID=@P7, FSTOCKSTATUS=@P8 WHERE FBARCODE=@P9",
                    values.Select((v, i) => context.CreateParameter("@P" + i, v ?? "")).ToArray());
            }
            await context.Database.CommitTransactionAsync();

            result.Status = RetStatus.Success;
            result.Message = "条码信息修改成功！";
            result.Data.Add("data", inputDto.barcodeList.Select(o => o.FBARCODE).ToList());
            return result;
        }
        #endregion

        #region 装箱、卸箱
        /// <summary>
        /// 将条码装入箱码（箱码不存在时以首个条码为样板新建），并重写箱码底阶明细 XML。
        /// </summary>
        public async Task<RetMessage> InBox(InBoxInputDto inputDto)
        {
            var result = NewResult();
            // A box code and at least one barcode are required before anything is looked up.
            if (inputDto.BoxCode.IsNullOrEmpty() || inputDto.InBoxInfo == null || inputDto.InBoxInfo.Count == 0)
            {
                result.Message = "箱码和装箱条码不能为空！";
                return result;
            }
            var infos = new List<BarcodeCheckInfo>();
            foreach (var item in inputDto.InBoxInfo)
            {
                var check = await Check(item.Barcode, "", true);
                if (check.message == "" && check.info.FINBOX)
                    check.message = $"条码[{item.Barcode}]已装箱！";
                // A null IsMix counts as not mixed, and then every barcode must have the first
                // one's material.
                if (check.message == "" && inputDto.IsMix != true && infos.Count > 0 && check.info.FMATERIALID != infos[0].FMATERIALID)
                    check.message = $"非混装箱不能装入不同物料的条码[{item.Barcode}]！";
                if (check.message != "")
                {
                    result.Message = check.message;
                    return result;
                }
                infos.Add(check.info);
            }

            // An existing code that is not a box is refused. A missing box is created inside the
            // transaction below.
            var box = (await _barcodeRepository.GetBarcodeCheckInfoAsync(inputDto.BoxCode)).FirstOrDefault();
            if (box != null && !box.FISBOX)
            {
                result.Message = $"条码[{inputDto.BoxCode}]不是箱码！";
                return result;
            }

            await using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            await context.Database.BeginTransactionAsync();
            if (box == null)
            {
                // The new box copies material, units, stock, status and owner columns from the
                // first barcode. It starts at zero quantity with FISBOX 1 and FISMIX taken from
                // IsMix.
                await context.Database.SqlNonQueryAsync(@"INSERT INTO T_BD_BARCODERS (FBARCODE, FMATERIALID, FUNITID, FBASEUNITID, FQTY, FBASEQTY, FSTOCKID, FSTOCKLOCID, FSTOCKSTATUS,
                                                              FSTOCKSTATUSID, FBARCODESTATUS, FBARTYPE, FBOXCODETYPE, FISBOX, FISMIX, FINBOX, FCOMPANYID, FKEEPERTYPEID, FKEEPERID,
                                                              FOWNERTYPEID, FOWNERID, FDELETED, C_USER, C_YMD)
                                                          SELECT @P0, FMATERIALID, FUNITID, FBASEUNITID, 0, 0, FSTOCKID, FSTOCKLOCID, FSTOCKSTATUS,
                                                              FSTOCKSTATUSID, FBARCODESTATUS, FBARTYPE, @P1, 1, @P2, 0, FCOMPANYID, FKEEPERTYPEID, FKEEPERID,
                                                              FOWNERTYPEID, FOWNERID, 0, @P3, GETDATE()
                                                          FROM T_BD_BARCODERS WHERE FBARCODE=@P4",
                    context.CreateParameter("@P0", inputDto.BoxCode), context.CreateParameter("@P1", inputDto.BoxCodeType),
                    context.CreateParameter("@P2", inputDto.IsMix == true ? 1 : 0), context.CreateParameter("@P3", LoginInfo.UserID), context.CreateParameter("@P4", infos[0].FBARCODE));
            }
            // Entry numbers continue after the box's existing entries. With 2 entries already
            // present, three new barcodes get FENTRYID 3, 4 and 5.
            var entryId = context.Database.SqlQuery("SELECT COUNT(*) FROM T_BD_BARCODERSENTRY WHERE FBOXCODE=@P0", context.CreateParameter("@P0", inputDto.BoxCode)).Rows[0][0].ToInt();
            foreach (var item in inputDto.InBoxInfo)
            {
                // FINTERID and FBOXCODE both hold the box code. Each barcode put in the box is
                // flagged FINBOX, so later checks in this class refuse to split, merge or box it
                // again.
                await context.Database.SqlNonQueryAsync("INSERT INTO T_BD_BARCODERSENTRY (FINTERID, FDETAILID, FENTRYID, FBOXCODE, FBARCODE) VALUES (@P0, @P1, @P2, @P3, @P4)",
                    context.CreateParameter("@P0", inputDto.BoxCode), context.CreateParameter("@P1", Guid.NewGuid().ToString()), context.CreateParameter("@P2", ++entryId),
                    context.CreateParameter("@P3", inputDto.BoxCode), context.CreateParameter("@P4", item.Barcode));
                await context.Database.SqlNonQueryAsync("UPDATE T_BD_BARCODERS SET FINBOX=1 WHERE FBARCODE=@P0", context.CreateParameter("@P0", item.Barcode));
            }
            // The box quantities grow by the sums of the input Qty and BaseQty, so a newly created
            // box ends at exactly these sums.
            await context.Database.SqlNonQueryAsync(@"UPDATE T_BD_BARCODERS SET FQTY=FQTY+@P0, FBASEQTY=FBASEQTY+@P1 WHERE FBARCODE=@P2",
                context.CreateParameter("@P0", inputDto.InBoxInfo.Sum(o => o.Qty)), context.CreateParameter("@P1", inputDto.InBoxInfo.Sum(o => o.BaseQty)), context.CreateParameter("@P2", inputDto.BoxCode));

            // 底阶明细：<BARCODE><DATA FBARCODE="" FQTY=""/></BARCODE>
            var rootInfo = context.Database.SqlQuery(@"SELECT T2.FBARCODE, T2.FQTY FROM T_BD_BARCODERSENTRY T1 JOIN T_BD_BARCODERS T2 ON T2.FBARCODE=T1.FBARCODE
                                                       WHERE T1.FBOXCODE=@P0 ORDER BY T1.FENTRYID", context.CreateParameter("@P0", inputDto.BoxCode));
            // The XML lists every barcode now in the box, old and new, in entry order with its
            // current FQTY. SecurityElement.Escape escapes XML special characters in each code.
            var xml = new StringBuilder("<BARCODE>");
            foreach (System.Data.DataRow row in rootInfo.Rows)
            {
                xml.Append($"<DATA FBARCODE=\"{System.Security.SecurityElement.Escape(row["FBARCODE"].ToStringEx())}\" FQTY=\"{row["FQTY"].ToDecimal()}\" />");
            }
            xml.Append("</BARCODE>");
            // Deleting and then inserting keeps a single BARCODERS4 row per box, holding the
            // latest XML.
            await context.Database.SqlNonQueryAsync("DELETE FROM T_BD_BARCODERS4 WHERE FBARCODE=@P0", context.CreateParameter("@P0", inputDto.BoxCode));
            await context.Database.SqlNonQueryAsync("INSERT INTO T_BD_BARCODERS4 (FBARCODE, FBOXINFO) VALUES (@P0, @P1)",
                context.CreateParameter("@P0", inputDto.BoxCode), context.CreateParameter("@P1", xml.ToString()));
            await context.Database.CommitTransactionAsync();

            result.Status = RetStatus.Success;
            result.Message = "装箱成功！";
            result.Data.Add("data", inputDto.BoxCode);
            return result;
        }

        /// <summary>
        /// 卸箱：OutBoxInfo 为留在箱内的条码（为空则整箱拆除），由仓储 SplitBox 完成。
        /// </summary>
        public async Task<RetMessage> OutBox(OutBoxInputDto inputDto)
        {
            var result = NewResult();
            // Unlike InBox, the box is looked up with the caller's organisation. A code that
            // exists but is not a box gets the same not-found message.
            var box = (await _barcodeRepository.GetBarcodeCheckInfo(inputDto.BoxCode, inputDto.OrgId)).FirstOrDefault();
            if (box == null || !box.FISBOX)
            {
                result.Message = $"箱码[{inputDto.BoxCode}]不存在！";
                return result;
            }
            // A null list is replaced with an empty one before it reaches SplitBox.
            inputDto.OutBoxInfo ??= new List<OutBoxInputBarcodeInfo>();
            await _barcodeRepository.SplitBox(inputDto);
            result.Status = RetStatus.Success;
            result.Message = "卸箱成功！";
            result.Data.Add("data", inputDto.BoxCode);
            return result;
        }
        #endregion

        #region 条码导入
        /// <summary>
        /// 可导入条码的源单（打印来源 FKID 1=采购订单 2=生产订单 3=委外订单）：表头、分录、条码源单表及其源单字段，源单供应商及其条码源单字段
        /// </summary>
        private static readonly Dictionary<string, string[]> ImportSources = new Dictionary<string, string[]>
        {
            ["PUR_PURCHASEORDER"] = new[] { "1", "T_PUR_POORDER", "T_PUR_POORDERENTRY", "T_BD_BARCODERS1", "FPOID", "FPOBILLNO", "FPOENTREYID", "FPODETAILID", "T1.FSUPPLYID", ", FSUPPLIERID" },
            ["PRD_MO"] = new[] { "2", "T_PRD_MO", "T_PRD_MOENTRY", "T_BD_BARCODERS2", "FMOID", "FMOBILLNO", "FMOENTRYID", "FMODETAILID", "''", "" },
            ["SUB_SUBREQORDER"] = new[] { "3", "T_SUB_REQORDER", "T_SUB_REQORDERENTRY", "T_BD_BARCODERS3", "FREQID", "FREQBILLNO", "FREQENTRYID", "FREQDETAILID", "''", "" },
        };

        /// <summary>
        /// 按 TranType 源单的分录（FBILLNO、FENTRYID）新建条码（初始、未入库）并记其源单；FNO 为导入文件的行号。
        /// </summary>
        public async Task<RetMessage> ImportBarCode(ImportBarcodeDto inputDto)
        {
            var result = NewResult();
            // TranType picks an entry of ImportSources. An unknown or null type, or an empty list,
            // fails before any query runs.
            if (inputDto.InBoxInfo == null || inputDto.InBoxInfo.Count == 0 || !ImportSources.TryGetValue(inputDto.TranType ?? "", out var src))
            {
                result.Message = $"单据类型[{inputDto.TranType}]不支持条码导入或导入条码为空！";
                return result;
            }
            await using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            var rows = new List<(ImportBarcode item, System.Data.DataRow entry)>();
            foreach (var item in inputDto.InBoxInfo)
            {
                // Each row is checked in this order: the barcode is present and Qty is positive,
                // the barcode appears only once in the file, and it is not already in
                // T_BD_BARCODERS. The first rule that fails is reported with the row's FNO.
                var message = item.Barcode.IsNullOrEmpty() || item.Qty <= 0 ? "条码不能为空且数量必须大于0"
                    : inputDto.InBoxInfo.Count(o => o.Barcode == item.Barcode) > 1 ? $"条码[{item.Barcode}]重复"
                    : (await _barcodeRepository.GetBarcodeCheckInfoAsync(item.Barcode)).Count > 0 ? $"条码[{item.Barcode}]已存在" : "";
                // src[1] and src[2] are the source header and entry tables, and src[8] is the
                // supplier expression, an empty literal for production and subcontract orders.
                // Only these fixed table names are placed into the text; the bill number and entry
                // id are parameters.
                var entry = context.Database.SqlQuery($@"SELECT T1.FINTERID, T2.FDETAILID, T2.FMATERIALID, T2.FLOT, T2.FAUXPROPID, T2.FUNITID, T2.FBASEUNITID, T3.FBARTYPE, {src[8]} AS FSUPPLYID
                                                        FROM {src[1]} T1 JOIN {src[2]} T2 ON T2.FINTERID = T1.FINTERID LEFT JOIN T_BD_MATERIAL T3 ON T3.FINTERID = T2.FMATERIALID WHERE T1.FBILLNO = @P0 AND T2.FENTRYID = @P1",
                    context.CreateParameter("@P0", item.FBILLNO ?? ""), context.CreateParameter("@P1", item.FENTRYID));
                if (message == "" && entry.Rows.Count == 0)
                    message = $"单据[{item.FBILLNO}]分录[{item.FENTRYID}]不存在";
                if (message != "")
                {
                    result.Message = $"第{item.FNO}行：{message}！";
                    return result;
                }
                // Rows are only collected here. The inserts start after every row has passed, so
                // one bad row means nothing is written.
                rows.Add((item, entry.Rows[0]));
            }

            await context.Database.BeginTransactionAsync();
            foreach (var (item, entry) in rows)
            {
                var id = Guid.NewGuid().ToString();
                // A partial BarcodeCheckInfo is built only so that BaseQty can convert Qty with
                // the entry's material and units.
                var info = new BarcodeCheckInfo { FMATERIALID = entry["FMATERIALID"].ToStringEx(), FUNITID = entry["FUNITID"].ToStringEx(), FBASEUNITID = entry["FBASEUNITID"].ToStringEx() };
                // @P10 (orgid) is reused for company, keeper and owner, and both owner types are
                // fixed to ORG_Organizations. FKID is src[0], and the new barcode starts with
                // FBARCODESTATUS 1, FSTOCKSTATUS 0 and all box flags off.
                var values = new object[] { id, item.Barcode, info.FMATERIALID, entry["FLOT"].ToStringEx(), entry["FAUXPROPID"].ToStringEx(), info.FUNITID, item.Qty,
                    info.FBASEUNITID, await BaseQty(info, item.Qty), src[0], inputDto.orgid ?? "", LoginInfo.UserID, entry["FBARTYPE"].ToInt() };
                await context.Database.SqlNonQueryAsync(@"INSERT INTO T_BD_BARCODERS (FINTERID, FBARCODE, FMATERIALID, FLOT, FAUXPROPID, FUNITID, FQTY, FBASEUNITID, FBASEQTY, FKID,
                                                              FCOMPANYID, C_USER, FKEEPERID, FOWNERID, FKEEPERTYPEID, FOWNERTYPEID, FBARCODESTATUS, FSTOCKSTATUS, FISBOX, FISMIX, FINBOX, FDELETED, C_YMD, FBARTYPE)
                                                          VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7, @P8, @P9, @P10, @P11, @P10, @P10, 'ORG_Organizations', 'ORG_Organizations', 1, 0, 0, 0, 0, 0, GETDATE(), @P12)",
                    values.Select((v, i) => context.CreateParameter("@P" + i, v)).ToArray());
                // src[3] is the barcode-source table, and src[4] to src[7] are its header id, bill
                // number, entry id and detail id columns. src[9] adds the supplier column only for
                // purchase orders; @P7 is always created but referenced only in that case.
                await context.Database.SqlNonQueryAsync($"INSERT INTO {src[3]} (UID, FINTERID, FBARCODE, {src[4]}, {src[5]}, {src[6]}, {src[7]}{src[9]}) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6{(src[9] == "" ? "" : ", @P7")})",
                    context.CreateParameter("@P0", Guid.NewGuid().ToString()), context.CreateParameter("@P1", id), context.CreateParameter("@P2", item.Barcode),
                    context.CreateParameter("@P3", entry["FINTERID"].ToStringEx()), context.CreateParameter("@P4", item.FBILLNO), context.CreateParameter("@P5", item.FENTRYID),
                    context.CreateParameter("@P6", entry["FDETAILID"].ToStringEx()), context.CreateParameter("@P7", entry["FSUPPLYID"].ToStringEx()));
            }
            await context.Database.CommitTransactionAsync();

            result.Status = RetStatus.Success;
            result.Message = "条码导入成功！";
            result.Data.Add("data", rows.Select(o => o.item.Barcode).ToList());
            return result;
        }

        /// <summary>
        /// 按盘点方案（FBILLNO）分组交盘点提交：条码现有数量为账面数 FQTY，导入数量为盘点数 FADJUSTQTY，仓库仓位取条码所在；FNO 为导入文件的行号。
        /// </summary>
        public async Task<RetMessage> ImportStockTakingBarCode(ImportBarcodeDto inputDto)
        {
            var result = NewResult();
            var bills = new List<Barcode_Inv>();
            await using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            // A null InBoxInfo is treated as empty and ends in the empty-import message below.
            foreach (var item in inputDto.InBoxInfo ?? new List<ImportBarcode>())
            {
                var check = await Check(item.Barcode, inputDto.orgid, true);
                // An empty scheme number takes priority over the barcode check's message. The row
                // is then refused while any T_STK_STOCKSCHEME row with that number has a status
                // other than 20 or 40, with null counting as 0.
                var message = item.FBILLNO.IsNullOrEmpty() ? "盘点方案编号不能为空！" : check.message;
                if (message == "" && context.Database.SqlQuery("SELECT COUNT(*) FROM T_STK_STOCKSCHEME WHERE FBILLNO=@P0 AND ISNULL(FSTATUS,0) NOT IN (20,40)", context.CreateParameter("@P0", item.FBILLNO)).Rows[0][0].ToInt() > 0)
                    message = $"盘点失败，当前盘点方案【{item.FBILLNO}】未提交!!";
                if (message != "")
                {
                    result.Message = $"第{item.FNO}行：{message}";
                    return result;
                }
                var msg = await GetBarCodeMsg(item.Barcode, inputDto.orgid);
                // Rows are grouped by scheme number in first-seen order. The book quantity is the
                // barcode's current FQTY, the counted quantity is the imported Qty, and stock and
                // location come from GetBarCodeMsg.
                var bill = bills.FirstOrDefault(o => o.sourceBillNO == item.FBILLNO);
                if (bill == null)
                    bills.Add(bill = new Barcode_Inv { sourceBillNO = item.FBILLNO, orgid = inputDto.orgid, submitData = new List<Dictionary<string, object>>() });
                bill.submitData.Add(new Dictionary<string, object>
                {
                    ["FBARCODE"] = item.Barcode, ["FQTY"] = check.info.FQTY, ["FADJUSTQTY"] = item.Qty, ["FSCSTOCKID"] = msg.FSTOCKID, ["FSCSTOCKPLACEID"] = msg.FSTOCKLOCID
                });
            }
            if (bills.Count == 0)
            {
                result.Message = "导入条码不能为空！";
                return result;
            }
            var messages = new List<string>();
            // Schemes are submitted one after another and their messages returned in the same
            // order. Status is set to Success whatever those messages say.
            foreach (var bill in bills)
                messages.Add(await _stockSchemeService.SubmitBill(bill));
            result.Status = RetStatus.Success;
            result.Data.Add("data", messages);
            return result;
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// A result starts as Failure with an empty message and an empty data map. Only the success
        /// paths set Success.
        /// </summary>
        private static RetMessage NewResult()
        {
            return new RetMessage { Status = RetStatus.Failure, Message = string.Empty, Data = new Dictionary<string, object>() };
        }

        /// <summary>
        /// 条码须唯一存在且未禁用；不支持混码时混装箱码不通过。
        /// </summary>
        private async Task<(string message, BarcodeCheckInfo info)> Check(string barcode, string orgId, bool isMix)
        {
            // With no match or several matches, info is null, so callers test message before using
            // info. A deleted barcode returns its info together with a message.
            var infos = await _barcodeRepository.GetBarcodeCheckInfo(barcode, orgId);
            if (infos.Count == 0)
                return ($"条码[{barcode}]不存在！", null);
            if (infos.Count > 1)
                return ($"条码[{barcode}]存在多条记录！", null);
            if (infos[0].FDELETED)
                return ($"条码[{barcode}]已禁用！", infos[0]);
            // When mixed codes are not allowed, FISMIX is read directly from T_BD_BARCODERS by
            // code. This runs only after exactly one record was found.
            if (!isMix)
            {
                await using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
                if (context.Database.SqlQuery("SELECT FISMIX FROM T_BD_BARCODERS WHERE FBARCODE=@P0", context.CreateParameter("@P0", barcode)).Rows[0]["FISMIX"].ToBoolean())
                    return ($"条码[{barcode}]为混装箱码！", infos[0]);
            }
            return ("", infos[0]);
        }

        /// <summary>
        /// A non-empty message returns the result unchanged as a failure. Otherwise data holds the
        /// full barcode message for barcode and orgId.
        /// </summary>
        private async Task<RetMessage> Answer(RetMessage result, string message, string barcode, string orgId)
        {
            if (message != "")
            {
                result.Message = message;
                return result;
            }
            result.Status = RetStatus.Success;
            result.Data.Add("data", await GetBarCodeMsg(barcode, orgId));
            return result;
        }

        /// <summary>
        /// Conversion is skipped when the unit equals the base unit or no base unit is set; then
        /// qty is returned as it is. Otherwise the repository converts qty for the material.
        /// </summary>
        private async Task<decimal> BaseQty(BarcodeCheckInfo info, decimal qty)
        {
            return info.FUNITID == info.FBASEUNITID || info.FBASEUNITID.IsNullOrEmpty() ? qty : await _barcodeRepository.GetBaseUnitQtyAsync(info.FMATERIALID, info.FUNITID, info.FBASEUNITID, qty);
        }

        /// <summary>
        /// Doubles single quotes so the text fits inside a quoted SQL literal. Null stays null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value?.Replace("'", "''");
        }
        #endregion
    }
}
