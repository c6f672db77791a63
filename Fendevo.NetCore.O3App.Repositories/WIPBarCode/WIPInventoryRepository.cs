/*
 * Reads and updates a work-in-process stock-count scheme and its barcode entries. Each public
 * method opens its own context for the logged-in user's database alias. Each one first loads the
 * scheme header through GetSchemeHead, which throws for an unknown plan number or a scheme in
 * status 40, so no method ever works on such a scheme. GetWIPScheme returns the header together
 * with its stored entries. GetWIPBarcode looks up one live WIP barcode and joins the quantity
 * already recorded for it in the scheme. UpdateWIPBarcode moves scanned barcodes to a new stock
 * and location and rewrites their scheme entries inside one transaction.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WIPBarCode.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.WIPBarCode
{
    /// <summary>
    /// 在制品盘点/调仓：盘点方案 T_SFC_WIPINVENTORY，方案明细 T_SFC_WIPINVENTORYENTRY，在制条码 T_SFC_BARCODEWIP
    /// </summary>
    [MapTo(typeof(IWIPInventoryRepository), ServiceLifetime.Transient)]
    public class WIPInventoryRepository : RepositoryBase<BaseEntity>, IWIPInventoryRepository
    {
        /// <summary>
        /// Header query shared by all three methods through GetSchemeHead. The company filter
        /// passes when the given org id is empty, when it equals the scheme's company, or when the
        /// scheme has no company, so an empty orgID matches schemes of every company. Stock number
        /// and name come from a left join and are null when FSTOCKID matches no stock.
        /// </summary>
        private const string SchemeSQL = @"SELECT T1.FINTERID,T1.FPLANNO,T1.FPLANNAME,T1.FSTATUS,T1.FSTOCKID,T1.FISCHECK
                               ,T2.FNUMBER AS FSTOCKNUMBER,T2.FNAME AS FSTOCKNAME
                               FROM T_SFC_WIPINVENTORY T1
                               LEFT JOIN T_BD_STOCK T2 ON T2.FINTERID=T1.FSTOCKID
                               WHERE T1.FPLANNO=@FPLANNO AND (@FCOMPANYID='' OR T1.FCOMPANYID=@FCOMPANYID OR ISNULL(T1.FCOMPANYID,'')='')";

        public WIPInventoryRepository()
        {
        }

        /// <summary>
        /// 获取WIP盘点方案及其明细
        /// </summary>
        public async Task<GetWIPSchemeTo> GetWIPScheme(GetWIPSchemeFrom SData)
        {
            // The context is created per call and disposed at the end of the using block, so
            // nothing is shared between calls.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // GetSchemeHead throws O3AppException for a missing or status-40 scheme, so
                // entries are only read for a scheme that passed both checks.
                GetWIPSchemeTo scheme = await GetSchemeHead(context, SData.sourceBillNO, SData.orgID);
                // Entries are selected by the header's FINTERID and ordered by FENTRYID, the
                // sequence that UpdateWIPBarcode assigns. Every lookup is a left join, so an entry
                // whose material, unit, stock, process or resource is missing still appears, with
                // null names.
                scheme.WIPINVENTORYENTRY = await context.Database.SqlQueryAsync<T_SFC_WIPINVENTORYENTRY>(@"SELECT
                                 T1.FBARCODE,T1.FMATERIALID,T2.FNUMBER AS FMATERIALNUMBER,T2.FNAME AS FMATERIALNAME,T2.FSPECIFICATION
                                ,T1.FACCOUNTQTY,T1.FUNITID,T3.FNAME AS FUNITNAME,T1.FAUXPROPID,T4.FNAME AS FAUXPROPNAME,T1.FLOT
                                ,T1.FSTOCKID,T5.FNAME AS FSTOCKNAME,T1.FSTOCKLOCID,T6.FNAME AS FSTOCKLOCNAME
                                ,T1.FICMOBILLNO,T1.FFLOWCARDBILLNO
                                ,T7.FNUMBER AS FPROCESSNUMBER,T7.FNAME AS FPROCESSNAME
                                ,T8.FNUMBER AS FNEXTPROCESSNUMBER,T8.FNAME AS FNEXTPROCESSNAME
                                ,T9.FNUMBER AS FRESOURCENUMBER,T9.FNAME AS FRESOURCENAME
                                FROM T_SFC_WIPINVENTORYENTRY T1
                                LEFT JOIN T_BD_MATERIAL T2 ON T2.FINTERID=T1.FMATERIALID
                                LEFT JOIN T_BD_UNIT T3 ON T3.FINTERID=T1.FUNITID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV T4 ON T4.FINTERID=T1.FAUXPROPID
                                LEFT JOIN T_BD_STOCK T5 ON T5.FINTERID=T1.FSTOCKID
                                LEFT JOIN T_BAS_FLEXVALUESDETAIL T6 ON T6.FINTERID=T1.FSTOCKLOCID
                                LEFT JOIN T_SFC_PROCESS T7 ON T7.FINTERID=T1.FPROCESSID
                                LEFT JOIN T_SFC_PROCESS T8 ON T8.FINTERID=T1.FNEXTPROCESSID
                                LEFT JOIN T_ENG_RESOURCE T9 ON T9.FINTERID=T1.FRESOURCEID
                                WHERE T1.FINTERID=@FINTERID
                                ORDER BY T1.FENTRYID", context.CreateParameter("@FINTERID", scheme.FINTERID));
                return scheme;
            }
        }

        /// <summary>
        /// 获取WIP条码：方案中的账存数与条码的在制信息
        /// </summary>
        public async Task<RetMessage> GetWIPBarcode(JObject data)
        {
            // Uses its own context; the scheme and the barcode are read in the same connection.
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // The scheme is loaded only to enforce the GetSchemeHead checks and to supply its
                // FINTERID for the join on T10.
                GetWIPSchemeTo scheme = await GetSchemeHead(context, data["sourceBillNO"].ToStringEx(), data["orgID"].ToStringEx());
                string barcode = data["barCodeNum"].ToStringEx();
                // FQTY is the live quantity on the WIP barcode. FADJUSTQTY is the quantity already
                // recorded for this barcode in this scheme, or 0 when the scheme has no entry for
                // it. Example: a barcode with FQTY 12 that was counted earlier as 10 returns
                // FADJUSTQTY 10; an uncounted barcode returns 0.
                List<WIPCodeInfo> codes = await context.Database.SqlQueryAsync<WIPCodeInfo>(@"SELECT
                                 T1.FWIPCODE AS FBARCODE,T1.FMATERIALID,T2.FNUMBER AS FMATERIALNUMBER,T2.FNAME AS FMATERIALNAME,T2.FSPECIFICATION
                                ,T1.FQTY,ISNULL(T10.FACCOUNTQTY,0) AS FADJUSTQTY,T1.FUNITID,T3.FNAME AS FUNITNAME,T1.FAUXPROPID,T4.FNAME AS FAUXPROPNAME
                                ,T1.FBATCHNO AS FLOT,T1.FSTOCKID,T5.FNUMBER AS FSTOCKNUMBER,T5.FNAME AS FSTOCKNAME,T5.FISOPENLOCATION
                                ,T1.FSTOCKLOCID,T6.FNUMBER AS FSTOCKLOCNUMBER,T6.FNAME AS FSTOCKLOCNAME
                                ,T1.FMOBILLNO AS FICMOBILLNO,T11.FBILLNO AS FFLOWCARDBILLNO
                                ,T7.FNUMBER AS FPROCESSNUMBER,T7.FNAME AS FPROCESSNAME
                                ,T8.FNUMBER AS FNEXTPROCESSNUMBER,T8.FNAME AS FNEXTPROCESSNAME,T1.FNEXTCODE
                                ,T9.FNUMBER AS FRESOURCENUMBER,T9.FNAME AS FRESOURCENAME
                                FROM T_SFC_BARCODEWIP T1
                                LEFT JOIN T_BD_MATERIAL T2 ON T2.FINTERID=T1.FMATERIALID
                                LEFT JOIN T_BD_UNIT T3 ON T3.FINTERID=T1.FUNITID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV T4 ON T4.FINTERID=T1.FAUXPROPID
                                LEFT JOIN T_BD_STOCK T5 ON T5.FINTERID=T1.FSTOCKID
                                LEFT JOIN T_BAS_FLEXVALUESDETAIL T6 ON T6.FINTERID=T1.FSTOCKLOCID
                                LEFT JOIN T_SFC_PROCESS T7 ON T7.FINTERID=T1.FPROCESSID
                                LEFT JOIN T_SFC_PROCESS T8 ON T8.FINTERID=T1.FNEXTPROCESSID
                                LEFT JOIN T_ENG_RESOURCE T9 ON T9.FINTERID=T1.FRESOURCEID
                                LEFT JOIN T_SFC_WIPINVENTORYENTRY T10 ON T10.FINTERID=@FINTERID AND T10.FBARCODE=T1.FWIPCODE
                                LEFT JOIN T_SFC_FLOWCARD T11 ON T11.FINTERID=T1.FFLOWCARDID
                                WHERE T1.FWIPCODE=@FWIPCODE",
                                context.CreateParameter("@FINTERID", scheme.FINTERID), context.CreateParameter("@FWIPCODE", barcode));
                // Only a missing barcode fails. If several rows share the code, only the first one
                // is returned below.
                if (codes.Count == 0)
                {
                    return new RetMessage { Status = RetStatus.Failure, Message = "条码【" + barcode + "】信息未找到" };
                }
                // Callers read the barcode row from Data under the key "data".
                return new RetMessage { Status = RetStatus.Success, Message = string.Empty, Data = new Dictionary<string, object> { { "data", codes[0] } } };
            }
        }

        /// <summary>
        /// 头尾调拨：条码调到扫描的仓库仓位，并记入盘点方案明细
        /// </summary>
        public async Task<object> UpdateWIPBarcode(GetWIPSchemeFrom sData)
        {
            using (var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // The header is read and checked before the transaction starts.
                GetWIPSchemeTo scheme = await GetSchemeHead(context, sData.sourceBillNO, sData.orgID);
                // The transaction covers the MAX query and every per-barcode update, delete and
                // insert. It is committed only after the whole list has been processed.
                context.Database.BeginTransaction();
                // New entry numbers continue from the scheme's current maximum; a maximum of 7
                // gives 8, 9 and so on to the scanned barcodes in list order. For a scheme with no
                // entries the MAX is NULL, and numbering starts from whatever ToInt returns for
                // it.
                int entryID = context.Database.SqlQueryString("SELECT MAX(FENTRYID) FROM T_SFC_WIPINVENTORYENTRY WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", scheme.FINTERID)).ToInt();
                foreach (WIPCodeInfo code in sData.barcodeList)
                {
                    // The live barcode is moved to the scanned stock and location first, so the
                    // insert below copies the new stock and location into the entry.
                    int count = await context.Database.SqlNonQueryAsync("UPDATE T_SFC_BARCODEWIP SET FSTOCKID=@FSTOCKID,FSTOCKLOCID=@FSTOCKLOCID WHERE FWIPCODE=@FWIPCODE",
                        context.CreateParameter("@FSTOCKID", code.FSTOCKID.ToStringEx()), context.CreateParameter("@FSTOCKLOCID", code.FSTOCKLOCID.ToStringEx()), context.CreateParameter("@FWIPCODE", code.FBARCODE.ToStringEx()));
                    // Zero affected rows means the barcode does not exist. The exception leaves
                    // the method before the commit is reached.
                    if (count == 0)
                    {
                        throw new O3AppException("条码【" + code.FBARCODE + "】信息未找到");
                    }
                    // Removing any earlier entry for this barcode keeps one entry per barcode per
                    // scheme. Rescanning therefore replaces the old counted quantity instead of
                    // adding a second row, and the replacement gets a new, higher FENTRYID.
                    await context.Database.SqlNonQueryAsync("DELETE FROM T_SFC_WIPINVENTORYENTRY WHERE FINTERID=@FINTERID AND FBARCODE=@FBARCODE",
                        context.CreateParameter("@FINTERID", scheme.FINTERID), context.CreateParameter("@FBARCODE", code.FBARCODE.ToStringEx()));
                    // The entry copies material, unit, aux property, batch, the just-updated stock
                    // and location, and the MO bill number from the live barcode. It takes the
                    // counted quantity and the flow-card bill number from the scanned item.
                    // ++entryID pre-increments, so the first new entry gets max+1.
                    await context.Database.SqlNonQueryAsync(@"INSERT INTO T_SFC_WIPINVENTORYENTRY(FINTERID,FDETAILID,FENTRYID,FBARCODE,FMATERIALID,FACCOUNTQTY,FUNITID,FAUXPROPID,FLOT,FSTOCKID,FSTOCKLOCID,FICMOBILLNO,FFLOWCARDBILLNO)
                        SELECT @FINTERID,@FDETAILID,@FENTRYID,T1.FWIPCODE,T1.FMATERIALID,@FQTY,T1.FUNITID,T1.FAUXPROPID,T1.FBATCHNO,T1.FSTOCKID,T1.FSTOCKLOCID,T1.FMOBILLNO,@FFLOWCARDBILLNO
                        FROM T_SFC_BARCODEWIP T1 WHERE T1.FWIPCODE=@FBARCODE",
                        context.CreateParameter("@FINTERID", scheme.FINTERID), context.CreateParameter("@FDETAILID", Guid.NewGuid().ToString()),
                        context.CreateParameter("@FENTRYID", ++entryID), context.CreateParameter("@FQTY", code.FQTY),
                        context.CreateParameter("@FFLOWCARDBILLNO", code.FFLOWCARDBILLNO.ToStringEx()), context.CreateParameter("@FBARCODE", code.FBARCODE.ToStringEx()));
                }
                // Reached only when every barcode was found. An empty barcodeList commits with no
                // changes and still returns the success text.
                context.Database.CommitTransaction();
                return "提交成功";
            }
        }

        /// <summary>
        /// 盘点方案表头；不存在或已审核时报错
        /// </summary>
        private async Task<GetWIPSchemeTo> GetSchemeHead(APPServerContext context, string planNO, string orgID)
        {
            // Plan number and org id are both passed through ToStringEx, and the empty-org case of
            // SchemeSQL applies when orgID converts to an empty string.
            List<GetWIPSchemeTo> schemes = await context.Database.SqlQueryAsync<GetWIPSchemeTo>(SchemeSQL,
                context.CreateParameter("@FPLANNO", planNO.ToStringEx()), context.CreateParameter("@FCOMPANYID", orgID.ToStringEx()));
            // Both rejections carry the code 400 together with the message, and they surface to
            // the caller of every public method.
            if (schemes.Count == 0)
            {
                throw new O3AppException("盘点方案【" + planNO + "】信息未找到", 400);
            }
            // Only the first matching row is checked and returned when several schemes share a
            // plan number visible to this company.
            if (schemes[0].FSTATUS == 40)
            {
                throw new O3AppException("盘点方案【" + planNO + "】已审核", 400);
            }
            return schemes[0];
        }
    }
}
