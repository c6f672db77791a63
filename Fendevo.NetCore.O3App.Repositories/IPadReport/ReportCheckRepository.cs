/*
 * Validates each step of shop-floor production reporting against the database: whether a resource
 * may be used, barcode scans (serial number, turnover code, WIP code, material barcode), flow card
 * and work order state, mould mounting, first and patrol inspections, and reported quantities.
 * Every public method opens its own APPServerContext from LoginInfo's database alias and user ID.
 * Each method runs SQL text with values quoted through EscapeSqlText. A failed rule ends the call
 * with an O3AppException carrying a message and a numeric code, so a method that returns normally
 * means every check passed. The barcode checks share two helpers: CheckStock, which calls
 * GetResourceStock for the resource's workshop stock, and ProcessHandleRepository's
 * previous-process lookups, which decide which inspection records must already exist.
 * JudgeResourceIsUsed is the only method that writes: it claims a free resource for the calling
 * device.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fendevo.NetCore.O3App.Repositories.IPadReport;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Repositories.IPadReport
{
    /// <summary>
    /// Mapped to IReportCheckRepository with ServiceLifetime.Transient. The class declares no
    /// fields, so no state is kept between calls; every method works only through the context it
    /// opens itself.
    /// </summary>
    [MapTo(typeof(IReportCheckRepository), ServiceLifetime.Transient)]
    public class ReportCheckRepository : RepositoryBase<BaseEntity>, IReportCheckRepository
    {
        /// <summary>
        /// 判断设备是否被占用
        /// </summary>
        /// <param name="phoneID"></param>
        /// <param name="resourceNO"></param>
        /// <returns></returns>
        public Dictionary<string, string> JudgeResourceIsUsed(string phoneID, string resourceNO)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // This is a using declaration, so the context is disposed when the method returns or
            // throws. The brace block below is only a nested block, not the using scope. The other
            // methods that use `using var` behave the same way.
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // The LEFT JOINs keep the resource row even when it has no work state, report or
                // work-center entry; those columns then come back empty. A resource listed in
                // several work-center entries yields several rows, and only the first row is read
                // below.
                string sql = $@"
                                    SELECT 
	                                     S.FINTERID
	                                    ,S.FCOMPUTERID
	                                    ,S.FDELETED
	                                    ,S.FSTANDPRO
	                                    ,S.FSTOCKID
	                                    ,S.FSTOCKLOCID
                                        ,S1.FCOMPUTERID AS FSTATECOMPUTERID
	                                    ,S2.FINTERID AS FREINTERID
	                                    ,S3.FINTERID AS FWORKCENTERID
                                    FROM T_ENG_RESOURCE S
                                    LEFT JOIN T_SFC_RESOURCEWORKSTATE S1 ON S1.FINTERID=S.FINTERID --AND S1.FCOMPUTERID=S.FCOMPUTERID
                                    LEFT JOIN T_SFC_REPORT S2 ON S2.FINTERID=S1.FREPORTID
                                    LEFT JOIN T_ENG_WORKCENTERENTRY S3 ON S3.FRESOURCEID=S.FINTERID
                                    WHERE S.FNUMBER='{EscapeSqlText(resourceNO)}'";
                var dt = xAPServer.Database.SqlQuery(sql);
                // An unknown resource number fails with code 404 before any of the deleted or
                // occupied checks run.
                if (dt == null || dt.Rows.Count <= 0)
                {
                    throw new O3AppException($"{resourceNO}资源信息未找到!", 404);
                }

                //设备是否被删除
                if (dt.Rows[0]["FDELETED"].ToBoolean())
                {
                    // A disabled resource is rejected before the occupancy check, so a disabled
                    // resource is never claimed even when it is free.
                    throw new O3AppException(resourceNO + "资源信息已被禁用!", 404);
                }

                // Every later read, including the FDELETED check above, uses the first row, so
                // which work-center entry supplies FWORKCENTERID depends on the order in which the
                // database returns the rows.
                DataRow dr = dt.Rows[0];

                // An empty FCOMPUTERID counts as free. The resource is claimed by writing phoneID
                // into it. `.Result` blocks until the update finishes, and the discard drops the
                // affected-row count. On a later call from the same phoneID the else branch sees a
                // match and lets it through.
                if (dr["FCOMPUTERID"].ToStringEx().IsNullOrEmpty())
                {
                    _ = xAPServer.Database.SqlNonQueryAsync("UPDATE T_ENG_RESOURCE SET FCOMPUTERID='" + EscapeSqlText(phoneID) + "' WHERE FINTERID='" + EscapeSqlText(dr["FINTERID"].ToStringEx()) + "'").Result;


                }
                else
                {
                    //资源信息存在，但是被占用
                    if (!dr["FCOMPUTERID"].ToStringEx().Equals(phoneID))
                    {
                        // The resource is only refused when another device ID already holds it.
                        // The same device reopening the screen gets the same data back.
                        throw new O3AppException(resourceNO + "当前资源已在别处汇报平台打开!", 404);
                    }
                }

                // The values come straight from the first row. reportID and workCenterID are empty
                // strings when the LEFT JOINs found no work state, report or work-center entry.
                // resourceID and workStateID both read column FINTERID.
                dict = new Dictionary<string, string>
                {
                    {"resourceID",dr["FINTERID"].ToStringEx() }
                    ,{"standPro",dr["FSTANDPRO"].ToStringEx() }
                    ,{"stockID",dr["FSTOCKID"].ToStringEx()}
                    ,{"spID",dr["FSTOCKLOCID"].ToStringEx()}
                    ,{"workStateID",dr["FINTERID"].ToStringEx()}
                    ,{"reportID",dr["FREINTERID"].ToStringEx()}
                    ,{"workCenterID",dr["FWORKCENTERID"].ToStringEx()}
                };

                return dict;
            }
        }

        /// <summary>
        /// 判断资源是否在该工序工作中心下的资源
        /// </summary>
        /// <param name="wType"></param>
        /// <param name="wValue"></param>
        /// <param name="fResID"></param>
        /// <param name="resourceNO"></param>
        /// <exception cref="O3AppException"></exception>
        public void CanResourceUse(int wType, string wValue, string fResID, string resourceNO)
        {
            // Checks that the resource being used is one of the resources the flow card step
            // names, either directly or through a work center. The step may also opt out of this
            // check entirely.
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                DataTable dtCR = null;
                string queryColumn = "";
                // wType picks how wValue identifies the flow card step: 1 by its FCODE, 2 by its
                // FDETAILID. The same choice drives both the GetReportData lookup and the WHERE
                // filter used below. Any other value leaves dtCR null and queryColumn empty.
                switch (wType)
                {
                    case 1:
                        dtCR = ProcessHandleRepository.GetReportData(xAPServer, 1, wValue);
                        queryColumn = $"A.FCODE='{EscapeSqlText(wValue)}'";
                        break;
                    case 2:
                        dtCR = ProcessHandleRepository.GetReportData(xAPServer, 2, wValue);
                        queryColumn = $"A.FDETAILID='{EscapeSqlText(wValue)}'";
                        break;
                }

                //加入工序流转卡表体设置允许空工作中心进行开工标示
                if (dtCR != null && dtCR.Rows.Count > 0)
                {
                    // When the step sets FISALLOWCENTEREMPTY, the method returns at once and no
                    // resource matching is done. A missing step row does not return here; the
                    // resource query below still runs.
                    if (dtCR.Rows[0]["FISALLOWCENTEREMPTY"].ToBoolean() == true)
                    {
                        return;
                    }
                }

                // The first half takes resources bound directly to the step (FTYPEID=2). The
                // second half takes resources of work centers bound to the step (FTYPEID=1), going
                // through T_ENG_WORKCENTERENTRY. UNION ALL can repeat an ID, which does not matter
                // because only the presence of fResID is tested.
                string sql =
                $@"   SELECT C.FINTERID FROM dbo.T_SFC_FLOWCARDENTRY A
                               INNER JOIN dbo.T_SFC_FLOWCARDENTRY3 B ON A.FDETAILID=B.FBODYID AND B.FTYPEID=2
                               INNER JOIN dbo.T_ENG_RESOURCE C ON B.FWORKRESOURCEID=C.FINTERID 
                               WHERE {queryColumn}
                               UNION ALL
                               SELECT D.FINTERID FROM dbo.T_SFC_FLOWCARDENTRY A
                               INNER JOIN dbo.T_SFC_FLOWCARDENTRY3 B ON A.FDETAILID=B.FBODYID AND B.FTYPEID=1
                               INNER JOIN dbo.T_ENG_WORKCENTERENTRY C ON B.FWORKRESOURCEID=C.FINTERID
                               INNER JOIN dbo.T_ENG_RESOURCE D ON C.FRESOURCEID=D.FINTERID
                               WHERE {queryColumn}";
                var dt = xAPServer.Database.SqlQuery(sql);
                // A step with no reporting resource of either kind fails with code 400, before the
                // resource is compared.
                if (dt == null || dt.Rows.Count < 1)
                {
                    throw new O3AppException("资源【" + resourceNO + "】：工序流转卡未设置汇报资源！", 400);
                }
                // DataTable.Select filters the candidate list in memory. For example, candidates
                // {R1, R2} with fResID R3 give zero matches and the mismatch error. fResID R2
                // passes.
                if (dt.Select("FINTERID='" + EscapeSqlText(fResID) + "'").Count() < 1)
                {
                    throw new O3AppException("资源【" + resourceNO + "】：工序流转卡设置的汇报资源与当前资源不匹配！", 400);

                }

            }
        }

        /// <summary>
        /// 检查工序流转卡是否已登记模具信息
        /// </summary>
        /// <param name="moudleData"></param>
        /// <param name="reportMsg"></param>
        /// <exception cref="O3AppException"></exception>
        public void CheckMouldInFlowCard(List<Basic> moudleData, ProductionAct reportMsg)
        {
            using (var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // The requested moulds are passed in as one quoted IN list. A mould whose
                // FMOULDSTATUS is anything other than 1 or 3 counts as in use, and the whole
                // request fails if even one such mould is found.
                List<Basic> usingModel = xAPServer.Database.SqlQuery<Basic>($@" SELECT
                                         FINTERID AS FID
                                        ,FNUMBER AS FNO
                                        ,FNAME 
                                        ,FCOMPANYID
                                        FROM T_ENG_MOULDANDJIG 
                                        WHERE (FMOULDSTATUS!=1 AND FMOULDSTATUS!=3) AND FINTERID IN ('{string.Join("','", moudleData.Select(o => EscapeSqlText(o.FID)).ToList())}') ").ToList();

                if (usingModel.Count > 0)
                {
                    // The error names every blocking mould at once, with the FNO values joined by
                    // "','", so the operator sees the full list rather than the first one only.
                    throw new O3AppException($"模具信息【{string.Join("','", usingModel.Select(o => o.FNO).ToList())}】正在使用中，不能上模", 500);
                }

                //模具是否寿命扣减完
                List<Basic> runOutModel = xAPServer.Database.SqlQuery<Basic>($@" SELECT
                                         FINTERID AS FID
                                        ,FNUMBER AS FNO
                                        ,FNAME 
                                        ,FCOMPANYID
                                        FROM T_ENG_MOULDANDJIG 
                                        WHERE FREMAINLIFE<=0 AND FINTERID IN ('{string.Join("','", moudleData.Select(o => EscapeSqlText(o.FID)).ToList())}') ").ToList();

                // This uses the same IN list as the in-use query. Any requested mould with
                // FREMAINLIFE of zero or less blocks mounting. The check runs only after no mould
                // was found in use.
                if (runOutModel.Count > 0)
                {
                    throw new O3AppException($"模具信息【{string.Join("','", runOutModel.Select(o => o.FNO).ToList())}】寿命已扣为0，不能上模", 500);
                }

                // Loads every mould bound to this flow card step. The row count is later stored as
                // the step's mould count, so it counts bound moulds, not requested ones.
                var dt = xAPServer.Database.SqlQuery($@"SELECT FMOULDID FROM T_SFC_FLOWCARDENTRY2 
                                    WHERE FBODYID='{EscapeSqlText(reportMsg.FFlowCardDetailID)}' ");

                if (dt == null || dt.Rows.Count <= 0)
                {
                    throw new O3AppException("当前工序流转卡未绑定模具信息",500);
                }

                // Each requested mould must be among the bound moulds. The first one that is not
                // bound stops the check, and the message uses that mould's FNAME.
                foreach (Basic item in moudleData)
                {
                    if (dt.Select($"FMOULDID='{EscapeSqlText(item.FID)}'").Length == 0)
                    {
                        throw new O3AppException($"当前工序流转卡未绑定模具【{item.FNAME}】信息",500);
                    }
                }

                if (reportMsg.MouldInfos.Count > 0)
                {
                    //过滤上过模的记录
                    foreach (MouldInfo sub in reportMsg.MouldInfos)
                    {
                        // A MouldInfo entry without FENDTIME is still mounted. Asking to mount
                        // that same mould again is refused. Entries that have an end time are
                        // ignored, so a mould can be mounted again after it has been taken down.
                        if (!sub.FENDTIME.HasValue && moudleData.Exists(o => o.FID.Equals(sub.FINTERID))) {
                            throw new O3AppException($"模具信息【{sub.FNAME}】已上模", 500);
                        }
                    }
                }

                //工序流转卡绑定的模具数量
                reportMsg.FMouldCount = dt.Rows.Count;
                                   
            }
        }

        /// <summary>
        /// 检查当前工序的投料单设定的物料是否和投料单一致
        /// </summary>
        /// <param name="paramaters"></param>
        /// <param name="reportMsg"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public Dictionary<string, object> CheckUseMaterialInfo(JObject paramaters, ProductionAct reportMsg)
        {
            using (var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // xVal becomes the FSEQ returned to the caller. It starts at 1, which is the
                // sequence used when no earlier feed line exists for this code and barcode.
                int xVal = 1;
                //条码类型
                int barType = paramaters["barType"].ToInt();
                string FMaterialID = string.Empty, FUnitID = String.Empty, FAuxPropID = string.Empty;
                string sql = string.Empty;

                string barCode = paramaters["barCode"].ToStringEx();
                string lot = paramaters["fBatchNO"].ToStringEx();

                decimal decQty = paramaters["fQty"].ToDecimal();

                // CheckMaterialSn throws on its own for bad, used, expired, unchecked, mixed or
                // discarded barcodes. What reaches this point is its first matching table: either
                // the WIP row or the material barcode row.
                DataTable dtInfo = CheckMaterialSn(xAPServer, barCode);

                if (dtInfo == null || dtInfo.Rows.Count <= 0)
                {
                    throw new O3AppException("该条码信息在条码表中未找到", 404);
                }


                // Lists the distinct materials on production BOM lines for this process and work
                // order entry. GROUP BY folds repeated lines for one material into one row, so the
                // membership test below reads each material once.
                sql = $@" SELECT 
	                                   T.FMATERIALID,
	                                   T2.FTYPEID
                                   FROM T_PRD_PPBOMENTRY T(NOLOCK) 
                                   LEFT JOIN T_PRD_PPBOM T1(NOLOCK) ON T.FINTERID=T1.FINTERID
                                   LEFT JOIN T_BD_MATERIAL T2(NOLOCK) ON T.FMATERIALID= T2.FINTERID 
                                   WHERE T.FOPERID='{EscapeSqlText(reportMsg.FProcessID)}' AND T1.FMOENTRYID='{EscapeSqlText(reportMsg.FMODETAILID)}' 
                                   GROUP BY T.FMATERIALID, T2.FTYPEID";

                DataTable dtpp = xAPServer.Database.SqlQuery(sql);

                // This runs before the barcode type is looked at, so a step with no BOM materials
                // is refused even for barType 3, which never checks the material itself.
                if (dtpp == null || dtpp.Rows.Count <= 0)
                {
                    throw new O3AppException("当前工序在投料单中未设定物料信息", 404);
                }

                // Material and unit always come from the barcode row, not from the BOM, whichever
                // barType branch runs.
                FMaterialID = dtInfo.Rows[0]["FMATERIALID"].ToStringEx();
                FUnitID = dtInfo.Rows[0]["FUNITID"].ToStringEx();

                // Only barType 2 (material label) and 3 (raw material barcode) are accepted. Any
                // other value fails with code 404, but only after the barcode and BOM lookups
                // above have already run and possibly thrown.
                switch (barType)
                {
                    #region 物料标签
                    case 2://物料标签
                        #region
                        // Only a barcode whose FBARTYPE is "3" must carry the same lot as the
                        // scanned fBatchNO. WIP barcodes come back from CheckMaterialSn with
                        // FBARTYPE fixed to 2, so they skip the lot check.
                        if (dtInfo.Rows[0]["FBARTYPE"].ToStringEx().Equals("3"))
                        {
                            if (!dtInfo.Rows[0]["FLOT"].ToStringEx().Equals(lot))
                            {
                                throw new O3AppException("该条码对应的批号和条码表中不同", 500);
                            }
                        }

                        // The barcode's material must be one of the distinct BOM materials for
                        // this process, otherwise the feed is refused with code 404.
                        if (dtpp.Select("FMATERIALID='" + EscapeSqlText(dtInfo.Rows[0]["FMATERIALID"].ToStringEx()) + "'").Length == 0)
                        {
                            throw new O3AppException("该条码对应的物料不在工序投料清单中", 404);
                        }

                        // Finds feed lines already recorded for this flow card code with this
                        // barcode. These decide both duplicate-scan refusal and the next sequence
                        // number.
                        sql = $@"
                                           SELECT 
	                                            FSEQ,
	                                            FQTY,
	                                            FOUTQTY
                                            FROM T_SFC_REPORTENTRY3
                                            WHERE FCODE='{EscapeSqlText(reportMsg.FCode)}' AND FMBARCODE='{EscapeSqlText(barCode)}'";

                        DataTable dt = xAPServer.Database.SqlQuery(sql);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // A barcode may be fed more than once only if its FBARTYPE is "3". Any
                            // other type with an existing feed line is a duplicate scan and fails
                            // with code 500.
                            if (!dtInfo.Rows[0]["FBARTYPE"].ToStringEx().Equals("3"))
                            {
                                throw new O3AppException("该条码信息在工序投料表中已存在，不能重复扫描!", 500);
                            }

                            // The next sequence is the highest existing FSEQ plus one. For
                            // example, lines with FSEQ 1, 2 and 4 give 5. Field<int> needs FSEQ to
                            // come back as an int column.
                            xVal = dt.AsEnumerable().Max(s => Convert.ToInt32(s.Field<int>("FSEQ"))) + 1;
                        }
                        else
                        {
                            xVal = 1;
                        }

                        #endregion
                        break;
                    #endregion
                    #region  原材料条码
                    case 3:
                        // The raw-material path checks neither the lot nor BOM membership; it only
                        // works out the next sequence. An empty barCode keeps xVal at 1.
                        if (!string.IsNullOrEmpty(barCode))
                        {
                            // MAX(FSEQ) over this code and barcode. An empty result keeps xVal at
                            // 1, while a maximum of 3 gives 4.
                            string fseq = xAPServer.Database.SqlQueryString($"SELECT MAX(FSEQ) FROM T_SFC_REPORTENTRY3(NOLOCK) WHERE FCODE='{EscapeSqlText(reportMsg.FCode)}' AND FMBARCODE='{EscapeSqlText(barCode)}'");
                            if (!string.IsNullOrEmpty(fseq))
                                xVal = Convert.ToInt32(fseq) + 1;
                        }
                        break;
                    #endregion
                    default:
                        throw new O3AppException($"当前条码类型不支持!", 404);
                }


                // FAUXPROPID is returned as declared at the top of the method. FSEQ is the
                // sequence worked out in the switch.
                Dictionary<string, object> dict = new Dictionary<string, object>
                {
                    { "FMATERIALID",FMaterialID }
                    , { "FUNITID",FUnitID }
                    , { "FAUXPROPID",FAuxPropID } 
                    , { "FSEQ",xVal }
                };

                return dict;
            }
        }

        /// <summary>
        /// Tries the barcode first as a WIP code and then as a material barcode, and returns the
        /// first table found. Both queries alias their columns (FUNITID, FLOT, FBARTYPE) so
        /// CheckUseMaterialInfo can read either table the same way.
        /// </summary>
        internal DataTable CheckMaterialSn(APPServerContext xAPServer, string sn)
        {
            // The constant 2 AS FBARTYPE marks a WIP hit. FBATCHNO and FPRODUCEUNITID are renamed
            // FLOT and FUNITID to match the material barcode query's column names.
            string sql0 = @"SELECT A.FWIPCODE,
                                       A.FQTY,
                                       A.FMATERIALID,
                                       B.FNUMBER,
                                       B.FNAME,
                                       B.FPRODUCEUNITID AS FUNITID,
                                       A.FQUALITYSTATUS,
	                                   A.FBATCHNO AS FLOT,
                                       A.FBARSTATUS,
                                       2 AS FBARTYPE 
                                FROM T_SFC_BARCODEWIP A
                                    LEFT JOIN T_BD_MATERIAL B
                                        ON A.FMATERIALID = B.FINTERID
                                WHERE FWIPCODE = '" + EscapeSqlText(sn) + "'; ";


            // Every failure inside this try, including the O3AppExceptions thrown below, is caught
            // and rethrown with only its message. The 404 codes given below are therefore not
            // carried to the caller.
            try
            {
                DataTable dt0 = xAPServer.Database.SqlQuery(sql0);
                if (dt0.Rows.Count > 0)
                {


                    // For a WIP code, FQUALITYSTATUS 1 means the item is refused. The material
                    // branch below reads the same column name differently: there, 1 is required
                    // when incoming inspection applies.
                    if (dt0.Rows[0]["FQUALITYSTATUS"].ToInt() == 1)
                    {
                        throw new O3AppException("在制品不合格,不可投入", 404);
                    }

                    // A WIP code with FBARSTATUS 3 is refused. Any other status returns the WIP
                    // row without the material barcode checks below.
                    if (dt0.Rows[0]["FBARSTATUS"].ToInt() == 3)
                    {
                        throw new O3AppException("在制品已消耗,不可投入", 404);
                    }

                    return dt0;
                }
                else
                {
                    // Reached only when no WIP code matched. Only the first barcode row is checked
                    // and returned.
                    string sql = @"SELECT A.FBARTYPE,A.FISBOX,A.FISMIX,A.FBARCODESTATUS,
                                A.FLOT,
                                A.FQUALITYSTATUS,
							    B.FCHECKINCOMING,
                                A.FQTY,
                                A.FKFDATE,
                                B.FISKFPERIOD,
                                B.FKFPERIOD,
	                            A.FAUXPROPID,
	                            A.FMATERIALID,
	                            B.FPRODUCEUNITID AS FUNITID,
                                A.FUSEFULDATE ,
                                B.FNUMBER,
                                B.FNAME,
                                A.FSTOCKSTATUS,
                                A.FSTOCKID,
                                A.FSTOCKLOCID,
								C.FISVIRTUAL
                        FROM T_BD_BARCODERS(NOLOCK)  A
                            LEFT JOIN T_BD_MATERIAL(NOLOCK)  B
                                ON A.FMATERIALID = B.FINTERID
							LEFT JOIN dbo.T_BD_STOCK(NOLOCK) C 
								ON A.FSTOCKID = C.FINTERID
                        WHERE A.FBARCODE = '" + EscapeSqlText(sn) + "';";

                    // A barcode found in neither table fails here. The message is then rewrapped
                    // by the catch below.
                    DataTable dt = xAPServer.Database.SqlQuery(sql);
                    if (dt == null || dt.Rows.Count < 1)
                    {
                        throw new O3AppException("物料条码不存在", 404);
                    }

                    // Shelf life is enforced only when the material sets FISKFPERIOD. For example,
                    // an FUSEFULDATE of yesterday fails, while tomorrow passes. The comparison
                    // uses local DateTime.Now.
                    if (dt.Rows[0]["FISKFPERIOD"].ToBoolean() && dt.Rows[0]["FUSEFULDATE"].ToDateTime() < DateTime.Now)
                    {
                        throw new O3AppException("该物料已过保质期", 404);
                    }

                    // When the material needs incoming inspection, the barcode's FQUALITYSTATUS
                    // must be exactly 1. Any other value, including an empty one, counts as
                    // unchecked or failed.
                    if (dt.Rows[0]["FCHECKINCOMING"].ToBoolean() && !(dt.Rows[0]["FQUALITYSTATUS"].ToInt() == 1))
                    {
                        throw new O3AppException("该物料未经检验或检验不合格", 404);
                    }

                    // Mixed-pack barcodes are refused before the discarded-status check, so a
                    // barcode that is both mixed and discarded reports the mixed-pack message.
                    if (dt.Rows[0]["FISMIX"].ToBoolean())
                    {
                        throw new O3AppException("目前不支持混装条码投料", 404);
                    }
                    //条码状态10为废弃条码
                    if (dt.Rows[0]["FBARCODESTATUS"].ToInt() == 10)
                    {
                        throw new O3AppException("条码已废弃，不可投入", 404);
                    }

                    return dt;
                }
            }
            catch (Exception ex)
            {
                throw new O3AppException(ex.Message);
            }

        }

        /// <summary>
        /// 首巡检检验，只检验FHEADQC=1 的工序，巡检未超过检验周期才可以汇报
        /// </summary>
        /// <param name="reportMsg"></param>
        public void CheckInspectionStatus(ProductionAct reportMsg)
        {
            string sql = string.Empty;
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // The first-inspection rule applies only when the caller's ProductionAct sets
                // FIsHeadQC. The check looks at the newest record by C_YMD for this code and
                // report.
                if (reportMsg.FIsHeadQC)
                {
                    sql = $" SELECT TOP 1 FBILLNO,FTESTRESULT,FSTATUS FROM T_SFC_FIRSTINPECTION WHERE FCODE='{EscapeSqlText(reportMsg.FCode)}' AND FREPORTID='{EscapeSqlText(reportMsg.FReportID)}' ORDER BY C_YMD DESC ";
                    DataTable dt = xAPServer.Database.SqlQuery(sql);
                    if (dt.Rows.Count > 0)
                    {
                        // Both status and result are compared as strings. FSTATUS must be "40" and
                        // FTESTRESULT must be "1"; any other value, including an empty one, blocks
                        // the report.
                        if (dt.Rows[0]["FSTATUS"].ToStringEx() != "40") {
                            throw new O3AppException("工序必须首检，首检单据没有审核!", 500);
                        }

                        if (dt.Rows[0]["FTESTRESULT"].ToStringEx() != "1")
                        {
                            throw new O3AppException("工序必须首检，首检判定不合格!", 500);
                        }
                    }
                    else
                    {
                        throw new O3AppException("工序必须首检，没有首检单!", 500);
                    }
                }

                // The cycle is read in hours. DATEDIFF counts minutes since M_YMD, or C_YMD when
                // M_YMD is null, and divides by 60.0. For example, with a cycle of 2, an
                // inspection touched 90 minutes ago gives 1.5 and passes, while 150 minutes gives
                // 2.5 and does not.
                if (reportMsg.FInspectionCycle > 0)
                {
                    // Patrol inspections (FWORKTYPE=2) and first inspections both count.
                    // ISNULL(FTESTRESULT,-1)<>-1 keeps any record that has a result, pass or fail,
                    // so only age and the presence of a result matter.
                    sql = $"SELECT FBILLNO FROM T_SFC_PROCESSINPECTION WHERE FWORKTYPE=2 AND FCODE='{EscapeSqlText(reportMsg.FCode)}' AND ISNULL(FTESTRESULT,-1)<>-1 AND DATEDIFF(MINUTE, ISNULL(M_YMD,C_YMD), GetDate())/CONVERT(FLOAT,60)<={reportMsg.FInspectionCycle}" +
                          $"  UNION ALL " +
                          $" SELECT FBILLNO FROM T_SFC_FIRSTINPECTION WHERE FCODE='{EscapeSqlText(reportMsg.FCode)}' AND ISNULL(FTESTRESULT,-1)<>-1 AND DATEDIFF(MINUTE, ISNULL(M_YMD,C_YMD), GetDate())/CONVERT(FLOAT,60)<={reportMsg.FInspectionCycle} ";
                    // Any non-empty value from the union counts as an inspection within the cycle.
                    // A zero or negative FInspectionCycle skips this whole check.
                    string fBillno = xAPServer.Database.SqlQueryString(sql);
                    if (fBillno.IsNullOrEmpty()) {
                        throw new O3AppException("有效期内未找到符合要求的巡检任务!", 500);
                    }
                }
            }
        }

        /// <summary>
        /// 检查检验方案
        /// </summary>
        /// <param name="reportMsg"></param>
        /// <returns></returns>
        public DataTable CheckInspectSolution(ProductionAct reportMsg)
        {
            // dtRes stays null when the step does not require first inspection, and that null is
            // what the method returns.
            DataTable dtRes = null;
            string sql = string.Empty;
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // Only the first row for this FCODE is read. A head-QC step must name a scheme in
                // FHEADQCSCHEMEID.
                sql = $" SELECT FISHEADQC,FHEADQCSCHEMEID AS FQCTYPE FROM T_SFC_FLOWCARDENTRY WHERE FCODE='{EscapeSqlText(reportMsg.FCode)}'";
                var dt = xAPServer.Database.SqlQuery(sql);
                if (dt == null || dt.Rows.Count <= 0) {
                    throw new O3AppException("工序流转卡信息未找到!",404);
                }
                if (dt.Rows[0]["FISHEADQC"].ToBoolean()) {
                    string fCType = dt.Rows[0]["FQCTYPE"].ToStringEx();
                    if (fCType.IsNullOrEmpty()) {
                        throw new O3AppException("当前工序必须首检，但检查方案信息为空", 500);
                    }
                    // The LEFT JOIN returns one row with null entry columns when the scheme exists
                    // but has no items. Such a scheme passes the emptiness check below, and only a
                    // scheme ID with no header row fails it.
                    sql = $@"SELECT 
                                         T.FINTERID
                                        ,T.FSAMPLEPLAN
                                        ,T1.FINSPECTITEMID
                                        ,T1.FVALUE
                                        ,T1.FENTRYID
                                        ,T1.FUPPERLIMIT
                                        ,T1.FLWERLIMIT
                                        ,T1.FTESTWAY
                                        ,T1.FANALYSISWAY
                                    FROM T_QM_INSPECTSOLUTION (NOLOCK) T
                                    LEFT JOIN T_QM_INSPECTSOLUTIONENTRY(NOLOCK) T1 ON T1.FINTERID=T.FINTERID
                                        WHERE T.FINTERID='{EscapeSqlText(fCType)}'";

                    dtRes = xAPServer.Database.SqlQuery(sql);
                
                    if (dtRes == null || dtRes.Rows.Count <= 0)
                    {
                        throw new O3AppException("当前工序对应的检验方案信息为空",500);
                    }
                }

            }
            return dtRes;
        }

        /// <summary>
        /// 检查工序流转卡及生产任务单状态
        /// </summary>
        /// <param name="fCode"></param>
        /// <param name="operationType"></param>
        /// <param name="resourceNo"></param>
        /// <returns></returns>
        public DataTable CheckFlowCardInfo(string fCode, int operationType,string resourceNo, bool IsReport = false,ReportClass reportClass = null)
        {
            string sql = string.Empty;
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // FAUXQTY is returned already widened by the overrun ratio. For example, 1000
                // planned with FOVERRATIO 5 gives 1000 × (5 × 0.01 + 1) = 1050. The three report
                // subqueries sum only entries with FDATATYPE E or J for this step. ISNULL turns
                // "no entries" into 0.
                sql = $@" SELECT 
                                             S.FINTERID
                                            ,S.FDETAILID
                                            ,S.FPROCESSID
                                            ,S.FCODE
	                                        ,S.FPRODUCTID
                                            ,S.FHANGUP
                                            ,S.FREPORTMODE
                                            ,S.FISCONTROLPLANQTY
                                            ,S.FISCLOSESTATUS
                                            ,S.FSNMODE
                                            ,S.FPRINTMODE
                                            ,S.FISCONTROLORDER
                                            ,S.FPRINTBAD
                                            ,S.FTOTALFINISHQTY
                                            ,S.FOVERRATIO
                                            ,S.FAUXQTY * (ISNULL(S.FOVERRATIO,0) * 0.01 + 1) AS FAUXQTY
                                            ,S.FBOXNUM
                                            ,S.FSTARTMODE
                                            ,S.FPROCESSSTATUS
                                            ,S.FISHEADQC
                                            ,S.FHEADQCSCHEMEID AS FQCTYPE
                                            ,S.FUNITID AS FSEMIPRODUCTUNITID
                                            ,S.FUNITCONVERT
                                            ,S.FQUAQTY
                                            ,S.FISFEED
                                            ,ISNULL((SELECT SUM(FQUAQTY) FROM T_SFC_REPORTENTRY WHERE (FDATATYPE='E' OR FDATATYPE='J') AND FFLOWCARDDETAILID=S.FDETAILID),0) AS REPORTQUAQTY
                                            ,ISNULL((SELECT SUM(FBADQTY) FROM T_SFC_REPORTENTRY WHERE (FDATATYPE='E' OR FDATATYPE='J') AND FFLOWCARDDETAILID=S.FDETAILID),0) AS REPORTBADQTY
                                            ,(SELECT ISNULL(SUM(FQUAQTY),0)+ISNULL(SUM(FBADQTY),0) FROM T_SFC_REPORTENTRY WHERE (FDATATYPE='E' OR FDATATYPE='J') AND FFLOWCARDDETAILID=S.FDETAILID) AS FREPORTQTY
                                            ,S1.FBILLNO AS FFLOWCARDNO
                                            ,ISNULL(S1.FFLOWCLOSE,0) AS FFLOWCLOSE 
                                            ,S1.FMODETAILID
                                            ,S1.FMOBILLNO
                                            ,S1.FBATCHNO
                                            ,S1.FUNITID
                                            ,S1.FCOMPANYID
                                            ,S1.FDEPTID
                                            ,S2.FENTRYID AS FMOENTRYID
                                            ,S2.FBSTATUS AS FMOSTATUS
                                            ,S2.FINTERID AS FMOID
                                            ,S2.FAUXPROPID
                                            ,S2.FBASEUNITID
                                            ,S2.FORDERINTERID
                                            ,S2.FORDERENTRYID
                                            ,S2.FORDERDETAILID
                                            ,S2.FTOTALFINISHQTY AS FMOTOTALFINISHQTY
                                            ,S2.FQTY
                                            ,S4.FBILLNO AS FMOBILLNO
                                            ,S3.FKFUNIT
                                            ,S3.FKFPERIOD
                                            ,S5.FCUSTOMERID --订单客户
                                        FROM T_SFC_FLOWCARDENTRY S (NOLOCK)                                                     
                                        LEFT JOIN T_SFC_FLOWCARD S1 (NOLOCK) ON S1.FINTERID = S.FINTERID         
                                        LEFT JOIN T_PRD_MOENTRY S2 (NOLOCK) ON S2.FDETAILID = S1.FMODETAILID 
		                                LEFT JOIN T_BD_MATERIAL S3 (NOLOCK) ON S3.FINTERID = S1.FPRODUCTID 
                                        LEFT JOIN T_PRD_MO S4 (NOLOCK) ON S4.FINTERID = S2.FINTERID 
                                        LEFT JOIN T_SAL_ORDER S5 (NOLOCK) ON S5.FINTERID = S2.FORDERINTERID 
                                        WHERE S.FCODE='{EscapeSqlText(fCode)}'";
                DataTable dt = xAPServer.Database.SqlQuery(sql);
                // An unknown code fails with code 404. The hang-up test right after it reads every
                // returned row, while the other checks read only the first row.
                if (dt == null || dt.Rows.Count <= 0)
                {
                    throw new O3AppException($"资源【{resourceNo}】：工序流转卡信息未找到，请检查!", 404);
                }
                if (dt.Select("FHANGUP=1").Length != 0)
                {
                    throw new O3AppException($"资源【{resourceNo}】：工序流转卡中存在工序被挂起，请检查!", 500);
                } 
                
                // FFLOWCARDNO is empty when the LEFT JOIN found no flow card header, so an
                // orphaned step gets the same not-found message as an unknown code.
                if (string.IsNullOrEmpty(dt.Rows[0]["FFLOWCARDNO"].ToStringEx()))
                {
                    throw new O3AppException($"资源【{resourceNo}】：工序流转卡信息未找到，请检查!", 404);
                }

                if (string.IsNullOrEmpty(dt.Rows[0]["FMOBILLNO"].ToStringEx()))
                {
                    throw new O3AppException($"资源【{resourceNo}】：生产任务单信息未找到，请检查!", 404);
                }

                //0生产任务取消 1发料后行料 2发料前行料 3变更退料 4未发料结案 5已发料未结案 6已结案
                if (operationType == 0
                    &&
                    (dt.Rows[0]["FFLOWCLOSE"].ToInt() == 1 || dt.Rows[0]["FFLOWCLOSE"].ToInt() == 2)
                    )
                {
                    // The close flag blocks the call only when operationType is 0. FFLOWCLOSE
                    // values 1 and 2 both count as closed.
                    throw new O3AppException($"资源【{resourceNo}】：工序流转卡已关闭，请检查!", 500);
                }

                // The work order status is compared as text with the integer value of
                // WORKORDERSTATUS.FINISHED. This check applies to every operationType.
                if (dt.Rows[0]["FMOSTATUS"].ToStringEx().Equals($"{(int)GlobalCommonData.WORKORDERSTATUS.FINISHED}"))
                {
                    throw new O3AppException($"资源【{resourceNo}】：工单已结案，请检查!", 500);
                }

                // Everything below runs only for a report, and reportClass is read only inside
                // this block. A caller passing IsReport true must also supply reportClass.
                if (IsReport)
                {
                    #region 汇报数量判断
                    //检查FStartMode,如果是序列号、周转码或在制品开工,则判断累计汇报数量是否大于FStartQty
                    int FStartMode = dt.Rows[0]["FSTARTMODE"].ToInt();
                    // FSTARTQTY on the report header must cover what this report adds plus all
                    // entries already under that header. For example, a start quantity of 100 with
                    // 60 already entered, and 30 passed plus 15 bad now, gives 105 > 100, which
                    // throws. Modes 0 and 1 skip this check.
                    switch (FStartMode)
                    {
                        case 2:
                        case 3:
                        case 4:
                            {
                                #region 
                                string sql_1 = "SELECT SUM(FQTY) as FQTY FROM dbo.T_SFC_REPORTENTRY WHERE FINTERID='" + EscapeSqlText(reportClass.FReportID) + "'";
                                DataTable dt_1 = xAPServer.Database.SqlQuery(sql_1);
                                string sql_2 = "SELECT * FROM dbo.T_SFC_REPORT WHERE FINTERID='" + EscapeSqlText(reportClass.FReportID) + "'";
                                DataTable dt_2 = xAPServer.Database.SqlQuery(sql_2);
                                if (dt_2.Rows[0]["FSTARTQTY"].ToDecimal() < reportClass.FBadQty + reportClass.FPassQty + dt_1.Rows[0]["FQTY"].ToDecimal())
                                {
                                    throw new O3AppException(string.Format("资源【{0}】：汇报数量大于开工数量{1}", resourceNo, dt_2.Rows[0]["FSTARTQTY"].ToDecimal()), 404);
                                }
                                #endregion
                            }
                            break;

                    }
                    #endregion

                    // Not started, closed, outsourced and stopped flow cards cannot be reported.
                    // Any other FPROCESSSTATUS continues to the quantity checks.
                    int iProcessType = dt.Rows[0]["FPROCESSSTATUS"].ToInt();
                    switch (iProcessType)
                    {
                        case (int)GlobalCommonData.FLOWCARDSTATUS.NOSTARED:
                        case (int)GlobalCommonData.FLOWCARDSTATUS.CLOSE:
                            throw new O3AppException($"资源【{resourceNo}】：流转卡未开工，不可汇报", 500);
                        case (int)GlobalCommonData.FLOWCARDSTATUS.OUTSOURCE:
                            throw new O3AppException($"资源【{resourceNo}】：流转卡已委外发出，不可汇报", 500);
                        case (int)GlobalCommonData.FLOWCARDSTATUS.STOP:
                            throw new O3AppException($"资源【{resourceNo}】：流转卡已关闭，不可汇报", 500);
                    }
                    int iPCP = dt.Rows[0]["FISCONTROLPLANQTY"].ToInt();
                    decimal decPlanQty = dt.Rows[0]["FAUXQTY"].ToDecimal();
                    decimal decReportQty = dt.Rows[0]["REPORTQUAQTY"].ToDecimal();
                    decimal decBadQty = dt.Rows[0]["REPORTBADQTY"].ToDecimal();
                    bool FIsControlOrder = dt.Rows[0]["FISCONTROLORDER"].ToBoolean();
                    #region 
                    // Only the two listed modes limit quantity; any other FISCONTROLPLANQTY value
                    // lets the report through. With plan 1050, 800 passed and 50 bad already
                    // reported: QUALIFIED allows at most 250 more passed, whatever the bad count.
                    // TOTAL allows at most 1050 − 800 − 50 = 200 passed plus bad.
                    switch (iPCP)
                    {
                        // Equality is allowed. With the figures above, exactly 250 passed units
                        // still go through, and 251 throws.
                        case (int)GlobalCommonData.CONTROLPLANQTY.QUALIFIED://合格品            
                            if (reportClass.FPassQty > decPlanQty - decReportQty)
                            {
                                throw new O3AppException($"资源【{resourceNo}】：本次合格数量 > 计划数量 + 最大可超产数量 - 累计已汇报合格数量!", 500);
                            }
                            break;
                        case (int)GlobalCommonData.CONTROLPLANQTY.TOTAL://总数量
                            if (reportClass.FPassQty + reportClass.FBadQty > decPlanQty - decReportQty - decBadQty)
                            {
                                throw new O3AppException($"资源【{resourceNo}】：本次汇报数量 > 计划数量 + 最大可超产数量 - 累计已汇报数量!", 500);
                            }
                            break;
                    }
                    #endregion

                    #region 超序控制
                    // Over-sequence control compares the step's running total with what the
                    // previous step has passed. For example, the previous step has 500 qualified,
                    // this step already has 400 passed and 20 bad, and 70 plus 15 arrive now: 505
                    // > 500, which throws. FAUXQTY's overrun allowance plays no part here.
                    if (FIsControlOrder)
                    {
                        //前一道工序，生产任务单表体内码
                        string fFrondDetailID = ProcessHandleRepository.GetFrontDetailID(xAPServer, dt.Rows[0]["FINTERID"].ToStringEx(), dt.Rows[0]["FDETAILID"].ToStringEx(), true, true);

                        // An empty previous-step ID, such as on the first step, or a missing
                        // previous row, skips the check.
                        if (!fFrondDetailID.IsNullOrEmpty())
                        {
                            //前道工序信息
                            sql = $@"  SELECT
                                                FQUAQTY AS FQTY
                                                FROM T_SFC_FLOWCARDENTRY S
                                                WHERE FDETAILID='{EscapeSqlText(fFrondDetailID)}'";
                            DataTable dtFrondProcess = xAPServer.Database.SqlQuery(sql);
                            if (dtFrondProcess != null && dtFrondProcess.Rows.Count > 0)
                            {
                                //前一道工序是否已完成足够的数量
                                if ((reportClass.FPassQty + reportClass.FBadQty + decReportQty + decBadQty) > dtFrondProcess.Rows[0]["FQTY"].ToDecimal())
                                {
                                    throw new O3AppException($"资源【{resourceNo}】：此次汇报数量 > 上道工序汇报的合格数量!", 500);
                                }
                            }
                        }
                    }
                    #endregion


                }


                // The whole flow card table is returned so the caller can reuse its columns, such
                // as FSTARTMODE, FPROCESSSTATUS and FINTERID, without querying again.
                return dt;
            }
        }


        /// <summary>
        /// 检查完工码并返回工序流转单表体ID
        /// </summary>
        /// <param name="Fcode"></param>
        /// <param name="resourceNo"></param>
        /// <returns></returns>
        public decimal CheckFcode(string Fcode, string resourceNo)
        {
            string sql = string.Empty;
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // The flow card code must identify a step that starts by flow card code. Its
                // previous step's inspections must be completed before this step may start.
                sql = "SELECT FSTARTMODE,FREPORTMODE,FINTERID,FDETAILID,FAUXQTY,FTOTALFINISHQTY FROM T_SFC_FLOWCARDENTRY WHERE FCODE = '" + EscapeSqlText(Fcode) + "'";

                DataTable dt = xAPServer.Database.SqlQuery(sql);
                if (dt == null || dt.Rows.Count <= 0)
                {
                    throw new O3AppException($"资源【{resourceNo}】：输入的工序识别码不存在，请检查!", 404);
                }
                // FSTARTMODE 0 means no start mode was set. Only mode 1 continues. Modes 2 to 4
                // are named in the mismatch message, and any other value gives the same error with
                // no mode name.
                if (dt.Rows[0]["FSTARTMODE"].ToInt() == 0)
                {
                    throw new O3AppException($"资源【{resourceNo}】：当前流转卡未设置汇报模式，请检查!", 404);
                }
                if (dt.Rows[0]["FSTARTMODE"].ToInt() != 1)
                {
                    string strMode = string.Empty;
                    switch (dt.Rows[0]["FSTARTMODE"].ToInt())
                    {
                        case 2:
                            strMode = "序列号开工";
                            break;
                        case 3:
                            strMode = "周转码开工";
                            break;
                        case 4:
                            strMode = "在制品开工";
                            break;
                    }
                    throw new O3AppException($"资源【{resourceNo}】：当前条码属于{strMode}，与识别码开工模式不匹配，请检查!", 404);
                }
                // Looks up the previous step of this step's flow card. An empty result skips all
                // inspection checks.
                string frontID = ProcessHandleRepository.GetFrontDetailID(xAPServer, dt.Rows[0]["FINTERID"].ToString(), dt.Rows[0]["FDETAILID"].ToString(), true, true);

                if (!frontID.IsNullOrEmpty())
                {
                    DataTable dtFront = ProcessHandleRepository.GetReportData(xAPServer, 2, frontID);
                    if (dtFront != null && dtFront.Rows.Count > 0)
                    {
                        // When the previous step was outsourced (FISOUTSOURCE 1) with end QC, it
                        // needs a non-deleted outsourcing inspection record with FSTATUS 40 for
                        // that step's detail ID.
                        if (dtFront.Rows[0]["FISOUTSOURCE"].ToInt() == 1 && dtFront.Rows[0]["FISENDQC"].ToBoolean()) {
                            string sql_2 = "SELECT 1 FROM T_SFC_OUTINPECTION WHERE FFLOWCARDDETAILID='" + EscapeSqlText(frontID) + "' AND FDELETED= 0 AND FSTATUS=40";
                            DataTable dt_2 = xAPServer.Database.SqlQuery(sql_2);
                            if (dt_2.Rows.Count < 1)
                            {
                                throw new O3AppException($"资源【{resourceNo}】：前工序配置委外检验,但是未进行委外检验!", 404);
                            }
                        }
                        // A previous step with process QC needs a non-deleted process inspection
                        // with FSTATUS 40 for its detail ID, whatever its outsourcing setting.
                        if (dtFront.Rows[0]["FISCOURSEQC"].ToBoolean()) {
                            string sql_2 = $"SELECT 1 FROM T_SFC_PROCESSINPECTION WHERE FFLOWCARDDETAILID='{EscapeSqlText(dtFront.Rows[0]["FDETAILID"])}' AND FDELETED= 0 AND FSTATUS=40";
                            DataTable dt_2 = xAPServer.Database.SqlQuery(sql_2);
                            if (dt_2.Rows.Count < 1)
                            {
                                throw new O3AppException($"资源【{resourceNo}】：前工序配置过程检,但是未进行过程检验!", 404);
                            }
                        }
                    }
                }
                // Despite the decimal type, the result is the step's remaining quantity, not a
                // detail ID. FAUXQTY minus FTOTALFINISHQTY is read from the step row without the
                // overrun widening, so for example 1000 − 640 returns 360.
                return dt.Rows[0]["FAUXQTY"].ToDecimal() - dt.Rows[0]["FTOTALFINISHQTY"].ToDecimal();
            }
        }


        /// <summary>
        /// 检查序列号码并返回工序流转单表体ID
        /// </summary>
        /// <param name="resourceID"></param>
        /// <param name="SNCode"></param>
        /// <param name="operateType">1.开工汇报，2条码投料</param>
        /// <param name="resourceNo"></param>
        /// <returns></returns>
        public string CheckSNAndReturnFlowDetailId(string resourceID, string SNCode, int operateType, string resourceNo)
        {
            string sql = string.Empty;
            // The SN is escaped once here and then placed directly into every query below, so it
            // must not be escaped again.
            SNCode = EscapeSqlText(SNCode);
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                sql = $@" SELECT 
                                             FSOURCEINTERID
                                            ,FSNSTATUS
                                            ,FQUALITYSTATUS
                                            ,FQTY
                                            ,FISDEPLETE
                                            ,FSTOCKID
                                            ,FSTOCKLOCID
                                            ,FISCHECK
                                        FROM T_SFC_BARCODESN  (NOLOCK)                                                     
                                        WHERE FSNCODE='{SNCode}'";
                DataTable dt = xAPServer.Database.SqlQuery(sql);
                if (dt == null || dt.Rows.Count <= 0)
                {
                    throw new O3AppException($"资源【{resourceNo}】：输入的序列号不存在，请检查!", 404);
                }
                // A truthy FQUALITYSTATUS means the serial failed quality. Quality and consumption
                // are checked before the SN status, for both operateType values.
                if (dt.Rows[0]["FQUALITYSTATUS"].ToBoolean())
                {
                    throw new O3AppException($"资源【{resourceNo}】：输入的序列号质量不合格，请检查!", 500);
                }
                if (dt.Rows[0]["FISDEPLETE"].ToBoolean())
                {
                    throw new O3AppException($"资源【{resourceNo}】：输入的序列号被消耗，请检查!", 500);
                }

                int ifSNStatus = dt.Rows[0]["FSNSTATUS"].ToInt();

                DataTable dtCardEntry = new DataTable();

                // operateType 1 finds the step where the SN may start or report; 2 finds the
                // serial-start step for feeding. Any other value skips the switch and leaves
                // dtCardEntry as the empty table created above.
                switch (operateType)
                {
                    case 1:

                        // Statuses 0 and 1 use the same query: the earliest reportable step
                        // (lowest FPROCESSSEQ) of the SN's source flow card at the SN's next
                        // process. Status 4 also requires FSOURCETRANTYPE=3. Status 6 drops the
                        // FISREPORT filter and the ordering.
                        switch (ifSNStatus)
                        {
                            case 0://新建
                                sql = $@"
                                           SELECT TOP 1  T1.FDETAILID,T1.FCODE,T1.FSTARTMODE,T1.FISREPORT,T2.FWIPSTATUS
                                           FROM   T_SFC_FLOWCARDENTRY (nolock) T1
                                                  LEFT JOIN T_SFC_BARCODESN (nolock) T2 ON T2.FSOURCEINTERID = T1.FINTERID AND T1.FPROCESSID=T2.FNEXTPROCESSID
                                           WHERE  T2.FSNCODE = '{SNCode}' AND T1.FISREPORT=1
                                           ORDER  BY T1.FPROCESSSEQ ";

                             
                                break;
                            case 1: //工序流程卡
                                sql = $@"
                                            SELECT TOP 1  T1.FDETAILID,T1.FCODE,T1.FSTARTMODE,T1.FISREPORT,T2.FWIPSTATUS
                                            FROM   T_SFC_FLOWCARDENTRY (nolock) T1
                                            LEFT JOIN T_SFC_BARCODESN (nolock) T2 ON T2.FSOURCEINTERID = T1.FINTERID AND T1.FPROCESSID = T2.FNEXTPROCESSID
                                            WHERE  T2.FSNCODE = '{SNCode}' AND T1.FISREPORT=1
                                            ORDER  BY T1.FPROCESSSEQ ";

                                break;
                            case 2://委外验货
                            case 3://报废
                            case 5://调拨
                                throw new O3AppException("输入的序列号状态不正确，请检查!", 500);

                            case 4://在制品
                                sql = $@"
                                                SELECT TOP 1  T1.FDETAILID,T1.FCODE,T1.FSTARTMODE,T1.FISREPORT,T2.FWIPSTATUS
                                                FROM   T_SFC_FLOWCARDENTRY (nolock) T1
                                                       LEFT JOIN T_SFC_BARCODESN (nolock) T2 ON T2.FSOURCEINTERID = T1.FINTERID AND T2.FSOURCETRANTYPE=3
                                                WHERE  T2.FSNCODE = '{SNCode}' AND T1.FISREPORT=1
                                                       AND T1.FPROCESSID = T2.FNEXTPROCESSID
                                                ORDER  BY T1.FPROCESSSEQ ";
                                break;
                            case 6://计量设备校验                            
                                sql = $@"
                                                SELECT TOP 1 T1.FDETAILID,T1.FCODE,T1.FSTARTMODE,T1.FISREPORT,T2.FWIPSTATUS
                                                FROM T_SFC_FLOWCARDENTRY(nolock) T1
                                                LEFT JOIN T_SFC_BARCODESN(nolock) T2 ON T1.FPROCESSID = T2.FNEXTPROCESSID AND T1.FINTERID = T2.FSOURCEINTERID AND T2.FSOURCETRANTYPE=3
                                                WHERE T2.FSNCODE = '{SNCode}' ";
                                break;
                        }

                        // Because the WHERE clause tests T2.FSNCODE, the LEFT JOIN keeps only
                        // matched rows. No row means the SN has no reportable step here.
                        dtCardEntry = xAPServer.Database.SqlQuery(sql);
                        if (dtCardEntry.Rows.Count < 1)
                        {
                            throw new O3AppException($"资源【{resourceNo}】：SN不能在当前站点开工，请检查!", 404);
                        }

                        #region
                        // The query for status 6 does not filter on FISREPORT, so this check is
                        // what refuses a non-reporting step on that path.
                        if (!dtCardEntry.Rows[0]["FISREPORT"].ToBoolean())
                        {
                            throw new O3AppException($"资源【{resourceNo}】：当前工序无需汇报!", 404);
                        }

                        if (dtCardEntry.Rows[0]["FSTARTMODE"].ToInt() == 0)
                        {
                            throw new O3AppException($"资源【{resourceNo}】：当前流转卡未设置汇报模式!", 404);
                        }
                        // Only serial-number start (mode 2) passes. The message names flow card,
                        // turnover or WIP start for modes 1, 3 and 4.
                        if (dtCardEntry.Rows[0]["FSTARTMODE"].ToInt() != 2)
                        {
                            string errMode = string.Empty;
                            switch (dtCardEntry.Rows[0]["FSTARTMODE"].ToInt())
                            {
                                case 1:
                                    errMode = "流转卡开工";
                                    break;
                                case 3:
                                    errMode = "周转码开工";
                                    break;
                                case 4:
                                    errMode = "在制品开工";
                                    break;
                            }
                            throw new O3AppException($"资源【{resourceNo}】：当前条码属于{errMode},与序列号开工模式不匹配，请检查!", 404);
                        }
                        // The previous step is looked up from the SN's own source flow card
                        // together with the step just found.
                        string fFrondDetailID = ProcessHandleRepository.GetFrontDetailID(xAPServer, dt.Rows[0]["FSOURCEINTERID"].ToStringEx(), dtCardEntry.Rows[0]["FDETAILID"].ToStringEx(), true, true);

                        if (!fFrondDetailID.IsNullOrEmpty())
                        {
                            DataTable dtFrondSN = ProcessHandleRepository.GetReportData(xAPServer, 2, fFrondDetailID);
                            if (dtFrondSN != null && dtFrondSN.Rows.Count > 0)
                            {
                                // The serial number has one FISCHECK flag. It must be set whether
                                // the previous step asks for outsourcing end QC, process QC, or
                                // both.
                                if (dtFrondSN.Rows[0]["FISOUTSOURCE"].ToInt() == 1 && dtFrondSN.Rows[0]["FISENDQC"].ToBoolean())
                                {
                                    if (!dt.Rows[0]["FISCHECK"].ToBoolean())
                                    {
                                        throw new O3AppException($"资源【{resourceNo}】：前工序配置委外检验,当前条码未经过委外检验!", 404);
                                    }
                                }
                                if (dtFrondSN.Rows[0]["FISCOURSEQC"].ToBoolean())
                                {
                                    if (!dt.Rows[0]["FISCHECK"].ToBoolean())
                                    {
                                        throw new O3AppException($"资源【{resourceNo}】：前工序配置过程检验,当前条码未经过过程检验!", 404);
                                    }
                                }
                            }
                        }

                        //是否启用车间制品管理
                        string msg;
                        // Compares the SN's stock and location with the resource's workshop stock.
                        // A false result throws only when msg has text.
                        if (!CheckStock(resourceID, dt.Rows[0]["FSTOCKID"].ToStringEx(), dt.Rows[0]["FSTOCKLOCID"].ToStringEx(), out msg))
                        {
                            if (!msg.IsNullOrEmpty())
                            {
                                throw new O3AppException($"资源【{resourceNo}】：{msg}", 404);
                            }
                        }

                        #endregion

                        break;
                    case 2://条码投料
                        // As for a turnover code: the serial-start step at the SN's current process.
                        dtCardEntry = xAPServer.Database.SqlQuery($@"
                                                SELECT TOP 1 T1.FDETAILID,T1.FCODE,T1.FSTARTMODE,T1.FISREPORT,T2.FWIPSTATUS
                                                FROM T_SFC_FLOWCARDENTRY(nolock) T1
                                                LEFT JOIN T_SFC_BARCODESN(nolock) T2 ON T1.FPROCESSID = T2.FCURPROCESSID AND T1.FINTERID = T2.FSOURCEINTERID
                                                WHERE T2.FSNCODE = '{SNCode}' AND T1.FSTARTMODE = 2 ");
                        // The feeding path checks only that a serial-start step exists at the SN's
                        // current process. It skips the report flag, the previous-step and the
                        // stock checks.
                        if (dtCardEntry.Rows.Count < 1)
                        {
                            throw new O3AppException($"资源【{resourceNo}】：输入的序列号不存在，请检查!", 404);
                        }
                        break;
                }
                // Returns the step's FDETAILID as text, from the first row of whichever query ran.
                return dtCardEntry.Rows[0]["FDETAILID"].ToStringEx();
            }
        }

        /// <summary>
        /// 检查周转码并返回工序流转单表体ID
        /// </summary>
        /// <param name="resourceID"></param>
        /// <param name="TCCode"></param>
        /// <param name="operateType"></param>
        /// <param name="resourceNo"></param>
        /// <returns></returns>
        public string CheckTCAndReturnFlowDetailId(string resourceID, string TCCode, int operateType, string resourceNo, out decimal reportQty)
        {
            string sql = string.Empty;
            TCCode = EscapeSqlText(TCCode);
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // The whole turnover-code row is kept. FTCSTATUS, FSOURCEINTERID, FISCHECK,
                // FSTOCKID and FSTOCKLOCID are all read from it later.
                sql = $@" SELECT 
                                             *
                                        FROM T_SFC_BARCODETC (NOLOCK)                                                     
                                        WHERE FTCCODE='{TCCode}'";
                DataTable dt = xAPServer.Database.SqlQuery(sql);
                if (dt == null || dt.Rows.Count <= 0)
                {
                    throw new O3AppException($"资源【{resourceNo}】：输入的周转码不存在，请检查!", 404);
                }
                if (dt.Rows[0]["FQUALITYSTATUS"].ToBoolean())
                {
                    throw new O3AppException($"资源【{resourceNo}】：输入的周转码质量不合格，请检查!", 500);
                }
                if (dt.Rows[0]["FISDEPLETE"].ToBoolean())
                {
                    throw new O3AppException($"资源【{resourceNo}】：输入的周转码被消耗，请检查!", 500);
                }

                if (dt.Rows[0]["FDELETED"].ToBoolean())
                {
                    // No code is passed here, unlike the other refusals in this method.
                    throw new O3AppException($"资源【{resourceNo}】：输入的周转码已作废，请检查!");
                }

                int iTCStatus = dt.Rows[0]["FTCSTATUS"].ToInt();

                // Statuses 0 and 1 with operateType 1 share a query: the earliest reportable step
                // at the code's current process (FSOURCETRANTYPE=1). Status 0 refuses feeding
                // because the code has never started. Status 1 feeding needs a step with
                // FSTARTMODE 3 and FREPORTMODE 4. Status 4 allows reporting only. Status 6 skips
                // the FISREPORT filter and the ordering.
                switch (iTCStatus)
                {
                    case 0:
                        if (operateType == 1)
                        {
                            sql = $@"
                                        SELECT TOP 1  T1.FDETAILID,T2.FQTY,T1.FSTARTMODE,T2.FWIPSTATUS,T2.FTOTQTY
                                        FROM   T_SFC_FLOWCARDENTRY (nolock) T1
                                               LEFT JOIN T_SFC_BARCODETC (nolock) T2 ON T2.FSOURCEINTERID = T1.FINTERID AND T1.FPROCESSID = T2.FCURPROCESSID AND T2.FSOURCETRANTYPE=1
                                        WHERE  T2.FTCCODE = '{TCCode}' AND T1.FISREPORT=1
                                        ORDER  BY T1.FPROCESSSEQ ";
                        }
                        else if (operateType == 2)
                        {
                            throw new O3AppException($"资源【{resourceNo}】：此周转码还未开过工，请检查!", 500);
                        }
                        break;
                    case 1:
                        if (operateType == 1)
                        {
                            sql = $@"
                                        SELECT TOP 1  T1.FDETAILID,T2.FQTY,T1.FSTARTMODE,T2.FWIPSTATUS,T2.FTOTQTY
                                        FROM   T_SFC_FLOWCARDENTRY (nolock) T1
                                        LEFT JOIN T_SFC_BARCODETC (nolock) T2 ON T2.FSOURCEINTERID = T1.FINTERID AND T1.FPROCESSID = T2.FCURPROCESSID AND T2.FSOURCETRANTYPE=1
                                        WHERE  T2.FTCCODE = '{TCCode}' AND T1.FISREPORT=1
                                        ORDER  BY T1.FPROCESSSEQ ";
                        }
                        else if (operateType == 2)
                        {
                            sql = $@"
                                        SELECT TOP 1  T1.FDETAILID,T2.FQTY,T1.FSTARTMODE,T2.FWIPSTATUS,T2.FTOTQTY
                                        FROM   T_SFC_FLOWCARDENTRY(nolock) T1
                                               LEFT JOIN T_SFC_BARCODETC(nolock) T2 ON T1.FPROCESSID = T2.FCURPROCESSID AND T1.FINTERID = T2.FSOURCEINTERID AND T2.FSOURCETRANTYPE=1
                                        WHERE  T2.FTCCODE = '{TCCode}' AND (T1.FSTARTMODE = 3 AND T1.FREPORTMODE = 4 ) ";
                        }
                        break;
                    case 2://委外验货
                    case 3://报废
                    case 5://调拨
                        throw new O3AppException($"资源【{resourceNo}】：输入的周转码状态不正确，请检查!", 500);
                    case 4://在制品
                        if (operateType == 1)
                        {
                            sql = $@"
                                        SELECT TOP 1  T1.FDETAILID,T2.FQTY,T1.FSTARTMODE,T2.FWIPSTATUS,T2.FTOTQTY
                                        FROM   T_SFC_FLOWCARDENTRY (nolock) T1
                                               LEFT JOIN T_SFC_BARCODETC (nolock) T2 ON T2.FSOURCEINTERID = T1.FINTERID AND T2.FSOURCETRANTYPE=1
                                        WHERE  T2.FTCCODE = '{TCCode}' AND T1.FISREPORT=1
                                               AND T1.FPROCESSID = T2.FCURPROCESSID
                                        ORDER  BY T1.FPROCESSSEQ ";
                        }
                        else if (operateType == 2)
                        {
                            throw new O3AppException($"资源【{resourceNo}】：输入的周转码状态不正确，请检查!", 500);
                        }
                        break;
                    case 6://计量设备校验
                        sql = $@"
                                    SELECT TOP 1 T1.FDETAILID,T2.FQTY,T1.FSTARTMODE,T2.FWIPSTATUS,T2.FTOTQTY
                                    FROM T_SFC_FLOWCARDENTRY(nolock) T1
                                    LEFT JOIN T_SFC_BARCODETC(nolock) T2 ON T1.FPROCESSID = T2.FCURPROCESSID AND T1.FINTERID = T2.FSOURCEINTERID AND T2.FSOURCETRANTYPE=1
                                    WHERE T2.FTCCODE = '{TCCode}' ";
                        break;
                }
                // The step row also carries the code's FQTY and FTOTQTY, which set the reportQty
                // output below.
                DataTable dtCardEntry = xAPServer.Database.SqlQuery(sql);
                if (dtCardEntry.Rows.Count < 1)
                {
                    throw new O3AppException($"资源【{resourceNo}】：输入的周转码不存在，请检查!", 404);
                }
                if (dtCardEntry.Rows[0]["FSTARTMODE"].ToInt() == 0)
                {
                    throw new O3AppException($"资源【{resourceNo}】：当前流转卡未设置汇报模式!", 404);
                }
                // The start-mode check applies only to operateType 1. The feeding query already
                // required FSTARTMODE 3.
                if (dtCardEntry.Rows[0]["FSTARTMODE"].ToInt() != 3 && operateType == 1)
                {
                    string errMode = string.Empty;
                    switch (dtCardEntry.Rows[0]["FSTARTMODE"].ToInt())
                    {
                        case 1:
                            errMode = "流转卡开工";
                            break;
                        case 2:
                            errMode = "序列号开工";
                            break;
                        case 4:
                            errMode = "在制品开工";
                            break;
                    }
                    throw new O3AppException($"资源【{resourceNo}】：当前条码属于{errMode},与周转码开工模式不匹配，请检查!", 404);
                }
                // As with serial numbers, the previous step comes from the code's source flow
                // card. The code's single FISCHECK flag must cover whichever QC that step asks
                // for.
                string fFrondDetailID = ProcessHandleRepository.GetFrontDetailID(xAPServer, dt.Rows[0]["FSOURCEINTERID"].ToStringEx(), dtCardEntry.Rows[0]["FDETAILID"].ToStringEx(), true, true);

                if (!fFrondDetailID.IsNullOrEmpty())
                {
                    DataTable dtFrondSN = ProcessHandleRepository.GetReportData(xAPServer, 2, fFrondDetailID);
                    if (dtFrondSN != null && dtFrondSN.Rows.Count > 0)
                    {
                        if (dtFrondSN.Rows[0]["FISOUTSOURCE"].ToInt() == 1 && dtFrondSN.Rows[0]["FISENDQC"].ToBoolean())
                        {
                            if (!dt.Rows[0]["FISCHECK"].ToBoolean())
                            {
                                throw new O3AppException($"资源【{resourceNo}】：前工序配置委外检验,当前条码未经过委外检验!", 404);
                            }
                        }
                        if (dtFrondSN.Rows[0]["FISCOURSEQC"].ToBoolean())
                        {
                            if (!dt.Rows[0]["FISCHECK"].ToBoolean())
                            {
                                throw new O3AppException($"资源【{resourceNo}】：前工序配置过程检验,当前条码未经过过程检验!", 404);
                            }
                        }
                    }
                }

                //是否启用车间制品管理
                string msg;
                if (!CheckStock(resourceID, dt.Rows[0]["FSTOCKID"].ToStringEx(), dt.Rows[0]["FSTOCKLOCID"].ToStringEx(), out msg))
                {
                    if (!msg.IsNullOrEmpty())
                    {
                        throw new O3AppException($"资源【{resourceNo}】：{msg}", 404);
                    }
                }
                // The quantity still open on the turnover code. For example, FQTY 50 with FTOTQTY
                // 20 gives 30.
                reportQty = dtCardEntry.Rows[0]["FQTY"].ToDecimal() - dtCardEntry.Rows[0]["FTOTQTY"].ToDecimal();
                return dtCardEntry.Rows[0]["FDETAILID"].ToStringEx();
            }

        }


        /// <summary>
        /// 检查在制品
        /// </summary>
        /// <param name="resourceID"></param>
        /// <param name="WIPCode"></param>
        /// <param name="productionAct"></param>
        /// <param name="reportQty"></param>
        /// <returns></returns>
        public string CheckWIPAndReturnFlowDetailId(string resourceID, string WIPCode, ProductionAct productionAct, out decimal reportQty)
        {
            string sql = string.Empty;
            // Escaped once here, and used unchanged in every query below, including the feed-line
            // check.
            WIPCode = EscapeSqlText(WIPCode);
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                sql = $@" SELECT 
                                             FFLOWCARDID
                                            ,FWIPSTATUS
                                            ,FQUALITYSTATUS
                                            ,FQTY
                                            ,FISDEPLETE
                                            ,FSTOCKID
                                            ,FSTOCKLOCID
                                            ,FBARSTATUS
                                            ,FISCHECK
                                        FROM T_SFC_BARCODEWIP (NOLOCK)                                                     
                                        WHERE FWIPCODE='{WIPCode}'";
                DataTable dt = xAPServer.Database.SqlQuery(sql);
                if (dt == null || dt.Rows.Count <= 0)
                {
                    throw new O3AppException($"资源【{productionAct.ResourcesNO}】：输入的在制品条码不存在，请检查!", 404);
                }
                // A WIP code is refused if it failed quality, if FISDEPLETE is set, or if
                // FBARSTATUS is 3. The last two give the same message.
                if (dt.Rows[0]["FQUALITYSTATUS"].ToBoolean())
                {
                    throw new O3AppException($"资源【{productionAct.ResourcesNO}】：输入的在制品条码不合格，请检查!", 500);
                }
                if (dt.Rows[0]["FISDEPLETE"].ToBoolean())
                {
                    throw new O3AppException($"资源【{productionAct.ResourcesNO}】：输入的在制品条码被消耗，请检查!", 500);
                }

                if (dt.Rows[0]["FBARSTATUS"].ToInt() == 3)
                {
                    throw new O3AppException($"资源【{productionAct.ResourcesNO}】：输入的在制品条码被消耗，请检查!", 500);
                }

                int iWIPStatus = dt.Rows[0]["FWIPSTATUS"].ToInt();
                // Status 1 (already fed) and status 3 (already reported) are refused first. The
                // second switch then builds the step query for statuses 0 and 2.
                switch (iWIPStatus)
                {
                    case 1:
                        throw new O3AppException($"资源【{productionAct.ResourcesNO}】：输入的在制品条码已被投料，请检查!", 500);
                    case 3:
                        throw new O3AppException($"资源【{productionAct.ResourcesNO}】：输入的在制品条码已汇报,不可再次汇报，请检查!", 500);
                }

                // Status 0 looks for a reportable step at the WIP code's own process. Status 2
                // takes the earliest reportable WIP-start (mode 4) step of the flow card, whatever
                // its process.
                switch (iWIPStatus)
                {
                    case 0:
                        sql = $@"
                                SELECT TOP 1  T1.FDETAILID,T1.FSTARTMODE,T2.FWIPSTATUS
                                FROM   T_SFC_FLOWCARDENTRY (nolock) T1
                                       LEFT JOIN T_SFC_BARCODEWIP (nolock) T2 ON T2.FFLOWCARDID = T1.FINTERID 
                                WHERE  T2.FWIPCODE = '{WIPCode}' AND T1.FISREPORT=1   
                                       AND T1.FPROCESSID = T2.FPROCESSID";
                        break;
                    case 2:
                        sql = $@"
                                 SELECT TOP 1  T1.FDETAILID,T1.FSTARTMODE,T2.FWIPSTATUS
                                 FROM   T_SFC_FLOWCARDENTRY (nolock) T1
                                        LEFT JOIN T_SFC_BARCODEWIP (nolock) T2 ON T2.FFLOWCARDID = T1.FINTERID
                                 WHERE  T2.FWIPCODE = '{WIPCode}' AND T1.FSTARTMODE = 4 AND T1.FISREPORT=1   
                                 ORDER  BY T1.FPROCESSSEQ ";
                        break;
                }

                DataTable dtCardEntry = xAPServer.Database.SqlQuery(sql);
                if (dtCardEntry.Rows.Count < 1)
                {
                    throw new O3AppException($"资源【{productionAct.ResourcesNO}】：输入的在制品条码不存在，请检查!", 404);
                }
                if (dtCardEntry.Rows[0]["FSTARTMODE"].ToInt() == 0)
                {
                    throw new O3AppException($"资源【{productionAct.ResourcesNO}】：当前流转卡未设置汇报模式", 404);
                }
                // Only WIP start (mode 4) passes. For status 0 this is the first place the start
                // mode is checked.
                if (dtCardEntry.Rows[0]["FSTARTMODE"].ToInt() != 4)
                {
                    string errMode = string.Empty;
                    switch (dtCardEntry.Rows[0]["FSTARTMODE"].ToInt())
                    {
                        case 1:
                            errMode = "流转卡开工";
                            break;
                        case 2:
                            errMode = "序列号开工";
                            break;
                        case 3:
                            errMode = "周转码开工";
                            break;
                    }
                    throw new O3AppException($"资源【{productionAct.ResourcesNO}】：当前条码属于{errMode},与在制品开工模式不匹配，请检查!", 404);
                }


                //检查改线边条码是否已在线边仓汇报过， 在制品条码+工序ID，有此数据则线边仓已汇报过，如果按投料数量进行资源耗用就不存在这种情况，
                //此判断为了处理在制品条码指定数据量耗用，工序完工逻辑（完工后，在制品条码不能再次汇报），当然这种情况可以通过将在制品条码回冲更新为未中转解决，
                //但此逻辑还是保留，不确定是否还有存在客户还是这样实施的数据
                sql = $"SELECT 1 FROM dbo.T_SFC_REPORTENTRY3 WHERE FMBARCODE='" + WIPCode + "'";
                // Any feed line holding this WIP code, at any step, marks it as already started
                // and refuses it.
                DataTable dt_1 = xAPServer.Database.SqlQuery(sql);
                if (dt_1 != null && dt_1.Rows.Count > 0)
                {
                    throw new O3AppException($"资源【{productionAct.ResourcesNO}】：该在制品条码已开工过，不可再次投入使用!", 404);
                }

                // The previous step is found from the WIP code's FFLOWCARDID, and its QC settings
                // are checked against the code's FISCHECK.
                string fFrondDetailID = ProcessHandleRepository.GetFrontDetailID(xAPServer, dt.Rows[0]["FFLOWCARDID"].ToStringEx(), dtCardEntry.Rows[0]["FDETAILID"].ToStringEx(), true, true);

                if (!fFrondDetailID.IsNullOrEmpty())
                {
                    DataTable dtFrondWIP = ProcessHandleRepository.GetReportData(xAPServer, 2, fFrondDetailID);
                    if (dtFrondWIP != null && dtFrondWIP.Rows.Count > 0)
                    {
                        if (dtFrondWIP.Rows[0]["FISOUTSOURCE"].ToInt() == 1 && dtFrondWIP.Rows[0]["FISENDQC"].ToBoolean())
                        {
                            if (!dt.Rows[0]["FISCHECK"].ToBoolean())
                            {
                                throw new O3AppException($"资源【{productionAct.ResourcesNO}】：前工序配置委外检验,当前条码未经过委外检验!", 404);
                            }
                        }
                        if (dtFrondWIP.Rows[0]["FISCOURSEQC"].ToBoolean())
                        {
                            if (!dt.Rows[0]["FISCHECK"].ToBoolean())
                            {
                                throw new O3AppException($"资源【{productionAct.ResourcesNO}】：前工序配置过程检验,当前条码未经过过程检验!", 404);
                            }
                        }
                    }
                }

                //是否启用车间制品管理
                string msg;
                // The same workshop-stock comparison as for serial numbers and turnover codes. A
                // false result with empty msg lets the call continue.
                if (!CheckStock(resourceID, dt.Rows[0]["FSTOCKID"].ToStringEx(), dt.Rows[0]["FSTOCKLOCID"].ToStringEx(), out msg))
                {
                    if (!msg.IsNullOrEmpty())
                    {
                        throw new O3AppException($"资源【{productionAct.ResourcesNO}】：{msg}", 404);
                    }
                }

                // reportQty is the WIP code's whole FQTY. Quantities already reported are taken
                // off later, in DoCheckWipBeforeReport.
                reportQty = dt.Rows[0]["FQTY"].ToDecimal();
                return dtCardEntry.Rows[0]["FDETAILID"].ToStringEx();

            }
        }


        /// <summary>
        /// 提交前，考虑划转情况, 周转码数量比较特殊,FTOTQTY 可能有值 \
        /// </summary>
        /// <param name="productionAct"></param>
        /// <param name="reportClass"></param>
        /// <param name="workStatus"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public DataTable DoCheckTCBeforeReport(ProductionAct productionAct, ReportClass reportClass, int workStatus)
        {
            string sql;
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {

                // The code is read again at submit time, so quantities reported since the scan are
                // counted.
                sql = "SELECT FQTY,FTOTQTY,FTOTQUAQTY FROM dbo.T_SFC_BARCODETC WHERE FTCCODE='" + EscapeSqlText(productionAct.FInputBarCode) + "'";
                DataTable dt = xAPServer.Database.SqlQuery(sql);


                // A missing code fails before any quantity is read.
                if (dt.Rows.Count < 1)
                {
                    throw new O3AppException("周转码不存在", 404);
                }

                decimal fQty = dt.Rows[0]["FQTY"].ToDecimal();
                decimal totQty = dt.Rows[0]["FTOTQTY"].ToDecimal();

                // workStatus 2 (machine adjustment) and every other status apply the same limit;
                // only the message differs. For example, FQTY 50 with FTOTQTY 20 leaves 30, so 25
                // passed plus 6 bad (31) throws, and 30 passes.
                if (workStatus == 2)
                {
                    if (reportClass.FPassQty + reportClass.FBadQty > fQty - totQty)
                    {
                        throw new O3AppException($"调机数量【{reportClass.FPassQty + reportClass.FBadQty}】不可大于周转码未汇报数量【{fQty - totQty}】", 500);
                    }

                }
                else
                {
                    if (reportClass.FPassQty + reportClass.FBadQty > fQty - totQty)
                    {
                        throw new O3AppException($"汇报数量【{reportClass.FPassQty + reportClass.FBadQty}】不可大于周转码未汇报数量【{fQty - totQty}】", 500);
                    }
                }

                // Returns FQTY, FTOTQTY and FTOTQUAQTY so the caller can use the code's current
                // totals.
                return dt;

            }
        }

        /// <summary>
        /// 提交前， 考虑划转情况， 在制品数量考虑FtotQty
        /// </summary>
        /// <param name="productionAct"></param>
        /// <param name="reportClass"></param>
        /// <param name="workStatus"></param>
        /// <returns></returns>
        public DataTable DoCheckWipBeforeReport(ProductionAct productionAct, ReportClass reportClass, int workStatus)
        {
            string sql;
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {


                // FTOTQTY is a placeholder column, set below to the quantity already reported, so
                // the result has the same FQTY/FTOTQTY shape as the turnover-code check.
                sql = "SELECT FQTY,0 as FTOTQTY FROM dbo.T_SFC_BARCODEWIP WHERE FWIPCODE='" + EscapeSqlText(productionAct.FInputBarCode) + "'";
                DataTable dt = xAPServer.Database.SqlQuery(sql);

                //已汇报数量
                sql = "SELECT SUM(A.FQTY) AS QTY FROM dbo.T_SFC_REPORTENTRY A  WHERE A.FINTERID='" + EscapeSqlText(productionAct.FReportID) + "'";
                // Sums every entry under the report header. This runs before the existence check,
                // so the sum is read even for an unknown WIP code.
                DataTable dtReport = xAPServer.Database.SqlQuery(sql);
                decimal FReportQty = dtReport.Rows[0]["QTY"].ToDecimal();



                if (dt.Rows.Count < 1)
                {
                    throw new O3AppException("在制品不存在", 404);
                }

                decimal decQty = dt.Rows[0]["FQTY"].ToDecimal();

                // The new pass and bad quantities plus what is already reported must not exceed
                // the WIP quantity. For example, 100 in WIP with 70 reported allows up to 30 more,
                // so 25 plus 10 throws.
                if (workStatus == 2)
                {
                    if (reportClass.FPassQty + reportClass.FBadQty + FReportQty > decQty)
                    {
                        throw new O3AppException("调机数量不可大于在制品数量", 500);
                    }

                }
                else
                {
                    if (reportClass.FPassQty + reportClass.FBadQty + FReportQty > decQty)
                    {
                        throw new O3AppException("汇报数量不可大于在制品数量", 500);
                    }
                }

                // Clears ReadOnly on every column so the assignment below is accepted whatever
                // flags the query left on the placeholder column.
                foreach (DataColumn dc in dt.Columns)
                {
                    dc.ReadOnly = false;
                }
                dt.Rows[0]["FTOTQTY"] = FReportQty;

                return dt;

            }
        }

        /// <summary>
        /// 汇报前检查序列号：状态、质量、所在工序，以及是否已在当前工序汇报过
        /// </summary>
        /// <param name="productionAct"></param>
        /// <param name="reportClass"></param>
        /// <param name="dtFlowCard"></param>
        /// <param name="snCode"></param>
        /// <param name="workStatus"></param>
        /// <exception cref="O3AppException"></exception>
        public void CheckSnReport(ProductionAct productionAct, ReportClass reportClass, DataTable dtFlowCard
            , string snCode, int workStatus)
        {
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                // Reads the serial's status, current and next process, quality and source flow
                // card. These are checked against the flow card row passed in from
                // CheckFlowCardInfo.
                string sql = "SELECT FSNSTATUS,FCURPROCESSID,FNEXTPROCESSID,FQUALITYSTATUS,FSOURCEINTERID FROM dbo.T_SFC_BARCODESN WHERE FSNCODE='" + EscapeSqlText(snCode) + "'";
                DataTable dt = xAPServer.Database.SqlQuery(sql);

                if (dt.Rows.Count < 1)
                {
                    throw new O3AppException("SN不存在", 404);
                }

                // An SN whose status column is empty is refused before any other rule.
                if (dt.Rows[0]["FSNSTATUS"] == null || dt.Rows[0]["FSNSTATUS"].ToStringEx().IsNullOrEmpty())
                {
                    throw new O3AppException("SN状态丢失", 500);
                }
                if (dt.Rows[0]["FQUALITYSTATUS"].ToBoolean())
                {
                    throw new O3AppException("SN不合格，不可再次汇报", 500);
                }

                // For a serial-start step, the SN must be in status 1 and its current process must
                // equal the step's FPROCESSID. Otherwise the message names the process where it
                // should report.
                if (dtFlowCard.Rows[0]["FSTARTMODE"].ToInt() == 2)
                {
                    if (dt.Rows[0]["FSNSTATUS"].ToInt() != 1)
                    {
                        throw new O3AppException("SN非开工状态，不可汇报", 500);
                    }
                    if (!dt.Rows[0]["FCURPROCESSID"].Equals(dtFlowCard.Rows[0]["FPROCESSID"].ToString()))
                    {
                        // Reads the process name only to build the message, which points the
                        // operator to the right process.
                        DataTable dtPro = xAPServer.Database.SqlQuery($"SELECT FNAME FROM dbo.T_SFC_PROCESS WHERE FINTERID='{EscapeSqlText(dt.Rows[0]["FCURPROCESSID"])}'");
                        throw new O3AppException("工序错误,应在" + dtPro.Rows[0]["FNAME"].ToStringEx() + "汇报", 500);
                    }
                }
                else
                {
                    // For other start modes, the flow card's process status is checked the same
                    // way as in CheckFlowCardInfo. The SN must also come from this flow card.
                    int iProcessType = dtFlowCard.Rows[0]["FPROCESSSTATUS"].ToInt();
                    switch (iProcessType)
                    {
                        case (int)GlobalCommonData.FLOWCARDSTATUS.NOSTARED:
                        case (int)GlobalCommonData.FLOWCARDSTATUS.CLOSE:
                            throw new O3AppException("流转卡未开工，不可汇报", 500);
                        case (int)GlobalCommonData.FLOWCARDSTATUS.OUTSOURCE:
                            throw new O3AppException("流转卡已委外发出，不可汇报", 500);
                        case (int)GlobalCommonData.FLOWCARDSTATUS.STOP:
                            throw new O3AppException("流转卡已关闭，不可汇报", 500);
                    }

                    if (!dt.Rows[0]["FSOURCEINTERID"].ToStringEx().Equals(dtFlowCard.Rows[0]["FINTERID"].ToStringEx()))
                    {
                        throw new O3AppException("SN不属于当前流转卡", 500);
                    }


                    // An SN with a positive-quantity report entry at this process is refused as
                    // already reported. Entries with zero quantity do not count.
                    sql = $"SELECT 1 FROM dbo.T_SFC_REPORTENTRY WHERE FBARCODE='{EscapeSqlText(snCode)}' AND FPROCESSID='{EscapeSqlText(dtFlowCard.Rows[0]["FPROCESSID"])}' AND FQTY>0";
                    dt = xAPServer.Database.SqlQuery(sql);

                    if (dt.Rows.Count > 0)
                    {
                        throw new O3AppException("SN已汇报，无需汇报", 500);
                    }

                }
            }
        }

        /// <summary>
        /// 检查资源绑定的仓库和仓位是否和条码的一致，是否启用车间制品管理
        /// </summary>
        /// <param name="resid"></param>
        /// <param name="stockid"></param>
        /// <param name="stocklocid"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool CheckStock(string resid, string stockid, string stocklocid, out string msg)
        {
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                //检查是否启用车间在制品管理
                Hashtable ht = xAPServer.PBValue("FNeedWorkInProcessYN,L,Y;");
                // With the parameter missing, or set to false, the stock is not compared and the
                // method returns true.
                if (ht != null && ht.Contains("FNeedWorkInProcessYN"))
                {
                    // Convert.ToBoolean accepts a bool or the strings "True"/"False"; any other
                    // text throws a FormatException here.
                    bool FNeedWorkInProcessYN = Convert.ToBoolean(ht["FNeedWorkInProcessYN"]);
                    if (FNeedWorkInProcessYN)
                    {
                        //检查资源线边仓是否已设置
                        GetResourceStock(resid, out string asetstock, out string aset_spid, out bool isopenlocation, out msg);
                        if (!string.IsNullOrEmpty(msg))
                        {
                            return false;
                        }
                        // A barcode with no stock fails once WIP management is on. The stock must
                        // then equal the resource's stock exactly, as a string.
                        if (stockid.IsNullOrEmpty())
                        {
                            msg = "启用车间在制品管理，但是在制品条码未设置仓库仓位，请检查!";
                            return false;
                        }
                        if (!stockid.Equals(asetstock))
                        {
                            msg = "启用车间在制品管理，资源仓库与条码所在仓库不一致!";
                            return false;
                        }
                        // Locations are compared only when the resource's stock uses locations.
                        // The static string.Equals treats two nulls as equal.
                        if (isopenlocation)
                        {
                            if (!string.Equals(stocklocid, aset_spid))
                            {
                                msg = "启用车间在制品管理，资源仓位与条码所在仓位不一致!";
                                return false;
                            }
                        }
                    }
                }


                // Reached when WIP management is off, or when every comparison matched. msg is
                // reset to empty.
                msg = "";
                return true;
            }
        }


        /// <summary>
        /// 返回资源绑定的仓库和仓位信息
        /// </summary>
        /// <param name="resid"></param>
        /// <param name="stockid"></param>
        /// <param name="stocklocid"></param>
        /// <param name="isopenlocation"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool GetResourceStock(string resid, out string stockid, out string stocklocid, out bool isopenlocation, out string msg)
        {
            using var xAPServer = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                try
                {
                    // Every path assigns all four out values. Each failure path clears stockid and
                    // stocklocid to empty strings and fills msg.
                    isopenlocation = true;
                    string sql = "SELECT FSTOCKID,FSTOCKLOCID FROM dbo.T_ENG_RESOURCE WHERE FINTERID='" + EscapeSqlText(resid) + "'";
                    DataTable dt = xAPServer.Database.SqlQuery(sql);
                    if (dt.Rows.Count < 1)
                    {
                        stockid = "";
                        stocklocid = "";
                        msg = "资源不存在";
                        isopenlocation = false;
                        return false;
                    }
                    // DBNull.ToString gives an empty string, so a resource with no FSTOCKID falls
                    // into the "no stock set" branch below.
                    stockid = dt.Rows[0]["FSTOCKID"].ToString();
                    stocklocid = dt.Rows[0]["FSTOCKLOCID"].ToString();
                    if (string.IsNullOrEmpty(stockid))
                    {
                        stockid = "";
                        stocklocid = "";
                        msg = "该资源未设置仓库";
                        isopenlocation = false;
                        return false;
                    }
                    sql = "SELECT FISOPENLOCATION FROM T_BD_STOCK WHERE FINTERID='" + EscapeSqlText(stockid) + "'";
                    dt = xAPServer.Database.SqlQuery(sql);
                    if (dt.Rows.Count < 1)
                    {
                        stockid = "";
                        stocklocid = "";
                        msg = "资源设定的仓库不存在！";
                        isopenlocation = false;
                        return false;
                    }
                    // The location rule comes from the stock, not the resource. For example, a
                    // stock with FISOPENLOCATION set and a resource with no FSTOCKLOCID fails
                    // here.
                    isopenlocation = dt.Rows[0]["FISOPENLOCATION"].ToBoolean();
                    if (isopenlocation && string.IsNullOrEmpty(stocklocid))
                    {
                        stockid = "";
                        stocklocid = "";
                        msg = "资源设定的仓库启用了仓位管理,但是该资源未设置仓位！";
                        return false;
                    }
                    msg = "";
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception becomes msg and a false result, so a caller sees a database
                    // error the same way as a missing setting.
                    isopenlocation = false;
                    stockid = "";
                    stocklocid = "";
                    msg = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// 将值转换为 SQL 字符串字面量内容（单引号转义）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlText(object value)
        {
            // Only single quotes change: each one is doubled, so "a'b" becomes "a''b". A null
            // value gives an empty string, and other values are converted with Convert.ToString.
            return Convert.ToString(value)?.Replace("'", "''");
        }


    }

}
