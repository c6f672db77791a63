/*
 * Builds the material view for one production report step and, when output is reported, consumes
 * issued material against it. GetMaterialInventory combines on-hand stock and bill-of-material
 * demand for a manufacturing order entry and step with what has already been issued to the report,
 * returning one MaterialInventory per row. CheckMaterialAndReduceAsync loads the report's issue
 * rows with their remaining quantity and passes them to CheckMaterialQuant, which draws the
 * reported pass plus bad quantity from them and falls back to substitutes. All consumption is
 * collected as SQL text and ReportEntry6 records and sent in one batch at the end, so a shortage
 * exception writes nothing.
 */
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Repositories.IPadReport
{
    /// <summary>
    /// Holds no state. Every method takes the server context and report data as arguments, builds
    /// SQL text with values passed through SqlText, and runs it through xAPServer.Database.
    /// </summary>
    public static class MaterialHandleRepository
    {
        /// <summary>
        /// 获取物料库存
        /// </summary>
        /// <returns></returns>
        public static List<MaterialInventory> GetMaterialInventory(APPServerContext xAPServer, ProductionAct reportMsg)
        {
            // Collects the step's materials with stock, demand and issued quantities. The
            // production act is changed in one place: FIsFeeded is set when issue rows exist.
            List<MaterialInventory> listMaterialInventory = new List<MaterialInventory>();
            try
            {
                string SQL = string.Empty;
                // The UNION ALL stacks stock rows (only for materials on this step's BOM) with BOM
                // rows. Each side zeroes the other's columns, so grouping per material gives one
                // row holding both. For example, material A with stock rows 20 and 10 and a BOM
                // demand of 100 yields FMTQTY 30 and FDEMANDQTY 100. FBATCHNO comes back empty and
                // FINPUTQTY and FMARGINQTY come back zero; the merge below fills them.
                SQL = $@"
                                      SELECT 
			                            S.FMATERIALID,
			                            CONVERT(VARCHAR(50),'') AS FBATCHNO,
			                            S1.FNUMBER,
			                            S1.FNAME,
			                            S1.FSPECIFICATION, --规格型号
			                            S1.FTYPEID, --类别
			                            S1.FFEEDSN,
			                            S1.FOTHERSN,
			                            S2.FNAME AS FUNITNAME,
			                            Cast(0 AS DECIMAL(13, 2))                   AS FINPUTQTY,
			                            Cast(SUM(S.FMTQTY) AS DECIMAL(13, 2))       AS FMTQTY,
			                            Cast(SUM(S.FMTINQTY) AS DECIMAL(13, 2))     AS FMTINQTY,
			                            Cast(SUM(S.FMTOUTQTY) AS DECIMAL(13, 2))    AS FMTOUTQTY,
			                            Cast(SUM(S.FDEMANDQTY) AS DECIMAL(13, 2))   AS FDEMANDQTY,
			                            Cast(SUM(S.FUNITQTY) AS DECIMAL(13, 2))     AS FUNITQTY,
                                        Cast(0 AS DECIMAL(13, 2))                   AS FMARGINQTY
			                            FROM
			                            (   
			                             SELECT S.FMATERIALID,
						                            S.FMTQTY,
						                            S.FMTINQTY,
						                            S.FMTOUTQTY,
						                            0 AS FDEMANDQTY,
						                            0 AS FUNITQTY,
						                            S.FCODE
					                            FROM T_SFC_INVENTORY(NOLOCK) S
					                            WHERE S.FMODETAILID = '{SqlText(reportMsg.FMODETAILID)}' AND S.FMATERIALID IN (SELECT T.FMATERIALID
											                                                                                              FROM T_PRD_PPBOMENTRY(NOLOCK) T
											                                                                                              JOIN T_PRD_PPBOM(NOLOCK) T1 ON T.FINTERID = T1.FINTERID
											                                                                                              WHERE T1.FMOENTRYID = '{SqlText(reportMsg.FMODETAILID)}' AND T.FOPERID = '{SqlText(reportMsg.FProcessID)}')
					                            UNION ALL
					                            SELECT T.FMATERIALID,
							                            0 AS FMTQTY,
							                            0 AS FMTINQTY,
							                            0 AS FMTOUTQTY,
							                            T.FMUSTQTY AS FDEMANDQTY,
							                            T.FBASEQTY AS FUNITQTY,
							                            '' AS FCODE
					                            FROM   T_PRD_PPBOMENTRY(NOLOCK) T
					                            INNER JOIN T_PRD_PPBOM(NOLOCK) T1 ON T.FINTERID = T1.FINTERID
					                            WHERE  T1.FMOENTRYID = '{SqlText(reportMsg.FMODETAILID)}' AND T.FOPERID  = '{SqlText(reportMsg.FProcessID)}'
			                            )S
			                            LEFT JOIN T_BD_MATERIAL(NOLOCK) S1 ON S1.FINTERID = S.FMATERIALID 
			                            LEFT JOIN T_BD_UNIT(NOLOCK) S2 ON S2.FINTERID = S1.FBASEUNITID
			                            GROUP BY S.FMATERIALID,S1.FNUMBER,S1.FNAME,S1.FSPECIFICATION,S1.FTYPEID,S1.FFEEDSN,S1.FOTHERSN,S2.FNAME ";

                DataTable dtMaterial = xAPServer.Database.SqlQuery(SQL);

                // When the stock/BOM query returns no rows, issued materials are not merged at
                // all. The result is an empty list and FIsFeeded keeps its incoming value.
                if (dtMaterial != null && dtMaterial.Rows.Count > 0)
                {
                    //公共字段
                    foreach (DataColumn dc in dtMaterial.Columns)
                    {
                        // Clears ReadOnly on every column. Without this, the assignments below
                        // could fail on any column the loader marked read-only, such as the
                        // computed ones.
                        dtMaterial.Columns[dc.ColumnName].ReadOnly = false;
                    }

                    //获取汇报工单发料料表
                    SQL = $@"SELECT 
	                                        S.FMATERIALID,    
	                                        S.FBATCHNO,
	                                        S.FAUXPROPID,           
	                                        S1.FNUMBER,
	                                        S1.FNAME,
	                                        S1.FSPECIFICATION, --规格型号
	                                        S1.FTYPEID, --类别
	                                        S1.FFEEDSN,
	                                        S1.FOTHERSN,
	                                        S2.FNAME AS FUNITNAME,
	                                        SUM(S.FQTY) AS FQTY,
                                            SUM(S.FMARGINQTY) AS FMARGINQTY
	                                    FROM T_SFC_REPORTENTRY3 (NOLOCK) S
	                                    LEFT JOIN T_BD_MATERIAL (NOLOCK) S1 ON S1.FINTERID = S.FMATERIALID
                                        LEFT JOIN T_BD_UNIT(NOLOCK) S2 ON S2.FINTERID = S1.FBASEUNITID
	                                    WHERE S.FCODE = '{SqlText(reportMsg.FCode)}' AND S.FINTERID='{SqlText(reportMsg.FReportID)}'
	                                    GROUP BY S.FMATERIALID,S.FBATCHNO,S.FAUXPROPID,S1.FNUMBER,S1.FNAME,S1.FSPECIFICATION,S1.FTYPEID,S1.FFEEDSN,S1.FOTHERSN,S2.FNAME";

                    // Issue rows for this report and code, summed per material, batch and
                    // auxiliary property. A material issued in two batches therefore arrives as
                    // two rows.
                    DataTable dtReportTb = xAPServer.Database.SqlQuery(SQL);
                    // Any issue row at all marks the report as already fed, whatever quantities it
                    // holds.
                    if (dtReportTb != null && dtReportTb.Rows.Count > 0)
                    {
                        //是否已经发过料
                        reportMsg.FIsFeeded = true;
                        foreach (DataRow drReport in dtReportTb.Rows)
                        {
                            // The batch is read with ToStringEx so it can be used in the filter
                            // text below and compared with the empty batch the first query
                            // returns.
                            string fMaterialID = drReport["FMATERIALID"].ToStringEx();
                            string fBatchNO = drReport["FBATCHNO"].ToStringEx();
                            //这边合并一下汇报表中已经发料的物料
                            DataRow[] drArray = dtMaterial.Select(string.Format("FMATERIALID='{0}' AND (FBATCHNO='{1}' OR FBATCHNO='')", fMaterialID, fBatchNO));
                            // A match means a row of this material whose batch is still empty or
                            // already equals this batch. Once a row takes a batch, a second batch
                            // no longer matches it. For example, A issued as B1 qty 5 and B2 qty
                            // 3: B1 fills the stock row (batch B1, input 5), and B2 appends a new
                            // row with input 3 and zero stock and demand.
                            if (drArray.Length > 0)
                            {
                                for (int j = 0; j < dtMaterial.Rows.Count; j++)
                                {
                                    // Writes to the first row of this material in table order,
                                    // which is not necessarily the row matched by the filter.
                                    // Input and margin quantities are overwritten rather than
                                    // added. Two issue rows that both match keep only the last
                                    // one's values.
                                    if (dtMaterial.Rows[j]["FMATERIALID"].ToStringEx().Equals(fMaterialID))
                                    {
                                        dtMaterial.Rows[j]["FINPUTQTY"] = drReport["FQTY"].ToDecimal();
                                        dtMaterial.Rows[j]["FBATCHNO"] = drReport["FBATCHNO"].ToStringEx();
                                        dtMaterial.Rows[j]["FMARGINQTY"] = drReport["FMARGINQTY"].ToStringEx();
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // No usable row exists for this material and batch, so a row is
                                // appended. It is built only from the issue row: stock, demand and
                                // unit usage are zero, and the descriptive fields come from the
                                // issue query's joins.
                                DataRow drM = dtMaterial.NewRow();
                                drM["FMATERIALID"] = fMaterialID;
                                drM["FBATCHNO"] = drReport["FBATCHNO"];
                                drM["FINPUTQTY"] = drReport["FQTY"];
                                drM["FMTQTY"] = 0;
                                drM["FMTINQTY"] = 0;
                                drM["FMTOUTQTY"] = 0;
                                drM["FDEMANDQTY"] = 0;
                                drM["FUNITQTY"] = 0;
                                drM["FNUMBER"] = drReport["FNUMBER"];
                                drM["FNAME"] = drReport["FNAME"];
                                drM["FSPECIFICATION"] = drReport["FSPECIFICATION"];
                                drM["FTYPEID"] = drReport["FTYPEID"];
                                drM["FFEEDSN"] = drReport["FFEEDSN"];
                                drM["FOTHERSN"] = drReport["FOTHERSN"];
                                drM["FUNITNAME"] = drReport["FUNITNAME"];
                                drM["FMARGINQTY"] = drReport["FMARGINQTY"];
                                dtMaterial.Rows.Add(drM);
                            }
                        }
                    }
                }

                // Converts every row, merged or appended, into a MaterialInventory. FThisQty
                // always starts at 0. The text fields use ToString, so a null material or unit
                // name from the left joins becomes an empty string.
                foreach (DataRow dr in dtMaterial.Rows)
                {
                    listMaterialInventory.Add(new MaterialInventory
                    {
                        FMaterialID = dr["FMATERIALID"].ToStringEx(),
                        FBatchNO = dr["FBATCHNO"].ToStringEx(),
                        FNumber = dr["FNUMBER"].ToString(),
                        FName = dr["FNAME"].ToString(),
                        FModel = dr["FSPECIFICATION"].ToString(),
                        FTypeID = dr["FTYPEID"].ToString(),
                        FUnitName = dr["FUNITNAME"].ToString(),
                        FDemandQty = Convert.ToDecimal(dr["FDEMANDQTY"]),
                        FInputQty = Convert.ToDecimal(dr["FINPUTQTY"]),
                        FQty = Convert.ToDecimal(dr["FMTQTY"]),
                        FInQty = Convert.ToDecimal(dr["FMTINQTY"]),
                        FOutQty = Convert.ToDecimal(dr["FMTOUTQTY"]),
                        FMarginQty = Convert.ToDecimal(dr["FMARGINQTY"]),
                        FThisQty = 0,
                        FFeedSN = dr["FFEEDSN"].ToBoolean(),
                        FOtherSN = dr["FOTHERSN"].ToBoolean(),
                    });
                }
                return listMaterialInventory;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 检查发料
        /// </summary>
        /// <param name="xAPServer"></param>
        /// <param name="production"></param>
        /// <param name="passQty"></param>
        /// <param name="badQty"></param>
        /// <returns></returns>
        public static async Task CheckMaterialAndReduceAsync(APPServerContext xAPServer,ProductionAct production, decimal passQty, decimal badQty,string fReportDetailId,string barCode)
        {
            // Decides whether consumption must be checked. If the act expects feeding (FIsFeed) or
            // any issue rows exist, the rows must be present and CheckMaterialQuant runs. If
            // FIsFeed is false and there are no rows, the method returns without doing anything.
            try
            {
                string SQL = string.Empty;
                //获取发料物料数据
                SQL = $@"
                                    SELECT 
	                                    S.FMBARCODE
	                                    ,S.FMATERIALID 
	                                    ,CASE WHEN S.FBATCHNO='0' THEN '' ELSE S.FBATCHNO END FBATCHNO
	                                    ,CASE WHEN S.FAUXPROPID='0' THEN '' ELSE S.FAUXPROPID END FAUXPROPID
	                                    ,S.FQTY-S.FOUTQTY AS FQTY
	                                    ,S.FOUTQTY
	                                    ,S.FMARGINQTY
	                                    ,S.FDETAILID 
	                                    ,S.UID
	                                    ,S1.FNUMBER AS FMATERIALNUMBER
	                                    ,S1.FPRODUCEUNITID AS FUNITID                    
                                    FROM T_SFC_REPORTENTRY3 S (NOLOCK) 
                                    LEFT JOIN T_BD_MATERIAL S1 (NOLOCK) ON S1.FINTERID=S.FMATERIALID 
                                    WHERE S.FCODE='{SqlText(production.FCode)}' AND S.FINTERID='{SqlText(production.FReportID)}' ORDER BY S.FMATERIALID,S.C_YMD ASC ";

                // FQTY here is the remaining quantity (issued minus already consumed), and a batch
                // or property stored as '0' is mapped to empty. Rows are ordered by material, then
                // creation time, so the loops below use the earliest issue first.
                DataTable dtReportTB = xAPServer.Database.SqlQuery(SQL);
                if (production.FIsFeed || dtReportTB.Rows.Count > 0)
                {
                    // Raised when feeding is expected but every issue row has been consumed or
                    // none exists.
                    if (dtReportTB == null || !(dtReportTB.Rows.Count > 0))
                        throw new O3AppException("当前工序未发料或者发料已经消耗，请重新发料!", 500);

                    await CheckMaterialQuant(xAPServer,production, passQty, badQty, dtReportTB,fReportDetailId,barCode);
                }
                else if (!production.FIsFeed && dtReportTB.Rows.Count > 0)
                {
                    await CheckMaterialQuant(xAPServer,production, passQty, badQty, dtReportTB, fReportDetailId, barCode);
                }
                else if (!production.FIsFeed && (dtReportTB.Rows.Count == 0 || dtReportTB == null))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 检查发料数量
        /// </summary>
        /// <param name="xAPServer"></param>
        /// <param name="production"></param>
        /// <param name="dtReportTB"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public static async Task CheckMaterialQuant(APPServerContext xAPServer, ProductionAct production, decimal passQty, decimal badQty, DataTable dtReportTB, string fReportDetailId, string barCode)
        {
            // Draws material for passQty + badQty units from the issue rows in dtReportTB.
            // Remaining quantities are read from that snapshot, and this method does not reduce
            // them in memory as it consumes. Any exception thrown here happens before the single
            // database call at the end.
            string SQL = string.Empty;

            //获取PPBOM标准件用量对应的数据
            SQL = $@"SELECT 
                                S.FMATERIALID
                                ,S2.FNUMBER AS FMATERIALNUMBER
                                ,SUM(S.FNUMERATOR/S.FDENOMINATOR) AS FUNITQTY --基本单位用量
                            FROM T_PRD_PPBOMENTRY S
                            INNER JOIN T_PRD_PPBOM S1 ON S1.FINTERID = S.FINTERID                           
                            INNER JOIN T_BD_MATERIAL S2 ON S2.FINTERID = S.FMATERIALID
                            WHERE S.FMATERIALTYPE = '1' --标准件
                            AND S.FOPERID='{SqlText(production.FProcessID)}' AND S1.FMOENTRYID='{SqlText(production.FMODETAILID)}'
                            GROUP BY S.FMATERIALID,S2.FNUMBER";
            // Standard-part usage per unit of product for this step, summed over BOM lines of the
            // same material. For example, 1/4 gives 0.25, and two lines of 1/4 and 1/2 give 0.75.
            // A step with no standard parts throws, even if other material was issued.
            DataTable dtPPBom =  xAPServer.Database.SqlQuery(SQL);
            if (dtPPBom == null || !(dtPPBom.Rows.Count > 0))
                throw new O3AppException("当前工序在投料单中未绑定用料信息，请检查!", 500);
            //启用替代件的情况
            SQL = $@"SELECT 
                                S.FMATERIALID
                                ,S2.FNUMBER AS FMATERIALNUMBER
                                ,SUM(S.FNUMERATOR/S.FDENOMINATOR) AS FUNITQTY  --单位用量
                                ,S3.FMATERIALID AS FOLDMATERIALID
                            FROM T_PRD_PPBOMENTRY S
                            INNER JOIN T_PRD_PPBOM S1 ON S1.FINTERID = S.FINTERID                           
                            INNER JOIN T_BD_MATERIAL S2 ON S2.FINTERID = S.FMATERIALID
                            INNER JOIN T_PRD_PPBOMENTRY S3 ON S3.FINTERID = S.FINTERID AND S3.FREPLACEGROUP = S.FREPLACEGROUP
                            INNER JOIN T_PRD_PPBOM S4 ON S4.FINTERID = S3.FINTERID     
                            WHERE S.FMATERIALTYPE = '3' --替代件
                            AND ((S.FOPERID='{SqlText(production.FProcessID)}' AND S1.FMOENTRYID='{SqlText(production.FMODETAILID)}') OR (S3.FOPERID='{SqlText(production.FProcessID)}' AND S4.FMOENTRYID='{SqlText(production.FMODETAILID)}'))
                            GROUP BY S.FMATERIALID,S2.FNUMBER,S3.FMATERIALID";
            // Each substitute (type 3) is paired, as FOLDMATERIALID, with every BOM entry in its
            // replace group, including its own entry. A pair is kept when either side belongs to
            // this step and order entry. The standard loop looks up this table by FOLDMATERIALID
            // to find alternatives.
            DataTable dtPPBomReplace = xAPServer.Database.SqlQuery(SQL);
            #region 方案二
            StringBuilder sbSql = new StringBuilder();
            List<ReportEntry6> report6List = new List<ReportEntry6>();
            //处理财协库存(料架上没有用料,直接扣减掉)
            int RE6EntryID = 1;
            // Issued rows for materials that are not standard parts of this step's BOM are charged
            // here with the reported quantity, not quantity × usage. Each such material is charged
            // that quantity once, spread over its issue rows in issue order, each row giving at
            // most what it has left. Rows whose material is in the standard-part BOM, or is
            // registered as a substitute, are skipped and handled by the loop below.
            Dictionary<string, decimal> otherRemainQty = new Dictionary<string, decimal>();
            foreach (DataRow item in dtReportTB.Rows)
            {
                // Materials found in either BOM table are left to the standard-part loop. Rows
                // with nothing left to consume are skipped.
                if (dtPPBom.Select(string.Format("FMATERIALID='{0}'", item["FMATERIALID"])).Count() > 0
                    || dtPPBomReplace.Select(string.Format("FMATERIALID='{0}'", item["FMATERIALID"])).Count() > 0
                    || item["FQTY"].ToDecimal() <= 0)
                {
                    continue;
                }
                else
                {
                    string materialID = item["FMATERIALID"].ToStringEx();
                    if (!otherRemainQty.ContainsKey(materialID))
                        otherRemainQty[materialID] = passQty + badQty;
                    decimal thisQty = Math.Min(item["FQTY"].ToDecimal(), otherRemainQty[materialID]);
                    if (thisQty <= 0)
                        continue;
                    otherRemainQty[materialID] -= thisQty;
                    report6List.Add(new ReportEntry6
                    {
                        //默认条件
                        UID = Guid.NewGuid().ToString(),
                        FINTERID = production.FReportID,
                        FBODYID = fReportDetailId,
                        FDETAILID = Guid.NewGuid().ToString(),
                        FENTRYID = RE6EntryID++,
                        FWORKCENTERID = "",
                        FRESOURCESID = production.ResourcesID,
                        FFLOWCARDID = production.FFlowCardID,
                        FFLOWCARDDETAILID = production.FFlowCardDetailID,
                        FPROCESSID = production.FProcessID,
                        FCODE = production.FCode,
                        FMATERIALID = item["FMATERIALID"].ToStringEx(),
                        FMBARCODE = item["FMBARCODE"].ToStringEx(),
                        FUNITID = item["FUNITID"] == null ? "" : item["FUNITID"].ToString(),
                        FBATCHNO = item["FBATCHNO"].ToStringEx(),
                        FEMPID = production.EmpDutys[0].FEmpID,
                        FOPTIME = DateTime.Now,
                        FQTY = thisQty,
                        FTYPE = "2",
                        FSNBARCODE = barCode,
                        C_USER = xAPServer.UserID,
                        C_YMD = DateTime.Now
                    });
                    // Moves the charged quantity from margin to consumed on that issue row. Like
                    // every statement here, it is only queued in sbSql, so a later shortage
                    // exception discards it.
                    sbSql.Append($"UPDATE T_SFC_REPORTENTRY3 SET FOUTQTY=FOUTQTY+{thisQty},FMARGINQTY=FMARGINQTY-{thisQty} WHERE UID='{SqlText(item["UID"].ToStringEx())}';");
                }
            }

            #region 标准件扣除
            foreach (DataRow itemBom in dtPPBom.Rows)
            {
                // All issue rows of this standard part, in earliest-first order. When there are
                // none, the substitute checks below decide whether the part can still be covered.
                DataRow[] listDr = dtReportTB.Select("FMATERIALID='" + itemBom["FMATERIALID"].ToStringEx() + "'");
                if (listDr.Length == 0)
                {
                    //判断用料是否有替代件 
                    List<string> replaceList = dtPPBomReplace.AsEnumerable().Where(o => o["FOLDMATERIALID"].ToStringEx() == itemBom["FMATERIALID"].ToStringEx()).Select(o => o["FMATERIALID"].ToStringEx()).ToList();
                    // Direct shortage is allowed only when at least one registered substitute has
                    // an issue row, even one with nothing left. Quantity sufficiency is checked
                    // later, after the substitute loop.
                    if (replaceList.Count > 0)
                    {
                        //判断对应替代件的数量是否足够
                        if (!(dtReportTB.Select("FMATERIALID IN ('" + string.Join("','", replaceList)+ "')").Length > 0))
                            throw new O3AppException(string.Format("物料[{0}]可用发料数量 < 汇报总的需求量，请重新发料", itemBom["FMATERIALNUMBER"].ToStringEx()), 500);
                    }
                    else
                    {
                        throw new O3AppException(string.Format("物料[{0}]可用发料数量 < 汇报总的需求量，请重新发料", itemBom["FMATERIALNUMBER"].ToStringEx()), 500);
                    }
                }
                // The remaining need is kept in product units, and unitQty converts it to
                // material. For example, pass 10, bad 2 and usage 0.5 need 6 of this material.
                decimal reportRemainQty = (passQty + badQty);
                decimal unitQty = itemBom["FUNITQTY"].ToDecimal();
                //判断料架数量是否足够
                bool isEnough = false;
                foreach (DataRow itemDr in listDr)
                {
                    // With unitQty zero, any positive row meets the first branch with a charge of
                    // 0, so the division in the second branch is never reached.
                    decimal remainQty = itemDr["FQTY"].ToDecimal();//FQTY-FOUTQTY为当前物料的剩余量
                    if (remainQty <= 0)
                        continue;
                    // The row covers the whole remaining need. Continuing the example, after a
                    // 4-unit row the need is 4 products; a next row of 5 meets 4 × 0.5 = 2,
                    // charges 2 and ends the search.
                    if (remainQty >= reportRemainQty * unitQty)
                    {
                        //扣减剩下的
                        report6List.Add(new ReportEntry6
                        {
                            //默认条件
                            FINTERID = production.FReportID,
                            FBODYID = fReportDetailId,
                            FDETAILID = Guid.NewGuid().ToString(),
                            FENTRYID = RE6EntryID++,
                            FWORKCENTERID = production.WorkCenterID,
                            FRESOURCESID = production.ResourcesID,
                            FFLOWCARDID = production.FFlowCardID,
                            FFLOWCARDDETAILID = production.FFlowCardDetailID,
                            FPROCESSID = production.FProcessID,
                            FCODE = production.FCode,
                            FMATERIALID = itemDr["FMATERIALID"].ToStringEx(),
                            FMBARCODE = itemDr["FMBARCODE"].ToStringEx(),
                            FUNITID = production.ProductUnitID,
                            FBATCHNO = itemDr["FBATCHNO"].ToStringEx(),
                            FEMPID = production.EmpDutys[0].FEmpID,
                            FOPTIME = DateTime.Now,
                            FQTY = reportRemainQty * unitQty,
                            FTYPE = "2",
                            FSNBARCODE = barCode,
                            C_YMD = DateTime.Now,
                            C_USER = xAPServer.UserID
                        });
                        sbSql.Append($"UPDATE T_SFC_REPORTENTRY3 SET FOUTQTY=FOUTQTY+{(reportRemainQty * unitQty)},FMARGINQTY=FMARGINQTY-{(reportRemainQty * unitQty)} WHERE UID='{SqlText(itemDr["UID"].ToStringEx())}';");
                        reportRemainQty = 0;
                        isEnough = true;
                    }
                    else if (remainQty < reportRemainQty * unitQty)
                    {
                        // The row is used up and its quantity is converted back to product units,
                        // rounded to two places. For example, 4 / 0.5 = 8 leaves 12 − 8 = 4
                        // products, while 1 / 3 subtracts 0.33.
                        reportRemainQty -= Math.Round(remainQty / unitQty, 2);
                        //剩余额不足，先将剩余用完扣掉，检查下条数据是否满足
                        report6List.Add(new ReportEntry6
                        {
                            //默认条件
                            FINTERID = production.FReportID,
                            FBODYID = fReportDetailId,
                            FDETAILID = Guid.NewGuid().ToString(),
                            FENTRYID = RE6EntryID++,
                            FWORKCENTERID = production.WorkCenterID,
                            FRESOURCESID = production.ResourcesID,
                            FFLOWCARDID = production.FFlowCardID,
                            FFLOWCARDDETAILID = production.FFlowCardDetailID,
                            FPROCESSID = production.FProcessID,
                            FCODE = production.FCode,
                            FMATERIALID = itemDr["FMATERIALID"].ToStringEx(),
                            FMBARCODE = itemDr["FMBARCODE"].ToStringEx(),
                            FUNITID = production.ProductUnitID,
                            FBATCHNO = itemDr["FBATCHNO"].ToStringEx(),
                            FEMPID = production.EmpDutys[0].FEmpID,
                            FOPTIME = DateTime.Now,
                            FQTY = remainQty,
                            FTYPE = "2",
                            FSNBARCODE = barCode,
                            C_YMD = DateTime.Now,
                            C_USER = xAPServer.UserID
                        });
                        sbSql.Append($"UPDATE T_SFC_REPORTENTRY3 SET FOUTQTY=FOUTQTY+{remainQty},FMARGINQTY=FMARGINQTY-{remainQty} WHERE UID='{SqlText(itemDr["UID"].ToStringEx())}';");
                    }
                    if (isEnough)
                        break;
                }
                // The part is fully covered, so substitutes are not considered.
                if (isEnough)
                    continue;
                //用替代件的料替代
                if (reportRemainQty > 0)
                {
                    // Alternatives registered against this standard part. The remaining need
                    // carries over in product units and is converted with each substitute's own
                    // usage.
                    DataRow[] replaceDrs = dtPPBomReplace.Select("FOLDMATERIALID='" + itemBom["FMATERIALID"].ToStringEx() + "'");
                    if (replaceDrs != null && replaceDrs.Length > 0)
                    {
                        foreach (DataRow itemReplace in replaceDrs)
                        {
                            listDr = dtReportTB.Select("FMATERIALID='" + itemReplace["FMATERIALID"].ToStringEx() + "'");
                            // Substitutes are tried in the order returned. A substitute with no
                            // issued rows is skipped and the next one is tried.
                            if (listDr.Length == 0)
                            {
                                continue;
                            }
                            // For example, 4 products still needed with a substitute usage of 2
                            // require 8 of that substitute. The variable is replaced, so the
                            // standard part's usage is no longer used for this BOM row.
                            unitQty = itemReplace["FUNITQTY"].ToDecimal();
                            foreach (DataRow itemDr in listDr)
                            {
                                decimal remainQty = itemDr["FQTY"].ToDecimal();//FQTY-FOUTQTY为当前物料的剩余量
                                if (remainQty <= 0)
                                    continue;
                                // Mirrors the standard-part branch above: a full charge ends both
                                // loops through isEnough.
                                if (remainQty >= reportRemainQty * unitQty)
                                {
                                    //扣减剩下的
                                    report6List.Add(new ReportEntry6
                                    {
                                        //默认条件
                                        FINTERID = production.FReportID,
                                        FBODYID = fReportDetailId,
                                        FDETAILID = Guid.NewGuid().ToString(),
                                        FENTRYID = RE6EntryID++,
                                        FWORKCENTERID = production.WorkCenterID,
                                        FRESOURCESID = production.ResourcesID,
                                        FFLOWCARDID = production.FFlowCardID,
                                        FFLOWCARDDETAILID = production.FFlowCardDetailID,
                                        FPROCESSID = production.FProcessID,
                                        FCODE = production.FCode,
                                        FMATERIALID = itemDr["FMATERIALID"].ToStringEx(),
                                        FMBARCODE = itemDr["FMBARCODE"].ToStringEx(),
                                        FUNITID = production.ProductUnitID,
                                        FBATCHNO = itemDr["FBATCHNO"].ToStringEx(),
                                        FEMPID = production.EmpDutys[0].FEmpID,
                                        FOPTIME = DateTime.Now,
                                        FQTY = reportRemainQty * unitQty,
                                        FTYPE = "2",
                                        FSNBARCODE = barCode,
                                        C_YMD = DateTime.Now,
                                        C_USER = xAPServer.UserID
                                    });
                                    sbSql.Append($"UPDATE T_SFC_REPORTENTRY3 SET FOUTQTY=FOUTQTY+{(reportRemainQty * unitQty)},FMARGINQTY=FMARGINQTY-{(reportRemainQty * unitQty)} WHERE UID='{SqlText(itemDr["UID"].ToStringEx())}';");
                                    reportRemainQty = 0;
                                    isEnough = true;
                                }
                                else if (remainQty < reportRemainQty * unitQty)
                                {
                                    // Partial use of a substitute row, converted to product units
                                    // with the substitute's usage, then the next row or substitute
                                    // is tried.
                                    reportRemainQty -= Math.Round(remainQty / unitQty, 2);
                                    //剩余额不足，先将剩余用完扣掉，检查下条数据是否满足
                                    report6List.Add(new ReportEntry6
                                    {
                                        //默认条件
                                        FINTERID = production.FReportID,
                                        FBODYID = fReportDetailId,
                                        FDETAILID = Guid.NewGuid().ToString(),
                                        FENTRYID = RE6EntryID++,
                                        FWORKCENTERID = production.WorkCenterID,
                                        FRESOURCESID = production.ResourcesID,
                                        FFLOWCARDID = production.FFlowCardID,
                                        FFLOWCARDDETAILID = production.FFlowCardDetailID,
                                        FPROCESSID = production.FProcessID,
                                        FCODE = production.FCode,
                                        FMATERIALID = itemDr["FMATERIALID"].ToStringEx(),
                                        FMBARCODE = itemDr["FMBARCODE"].ToStringEx(),
                                        FUNITID = production.ProductUnitID,
                                        FBATCHNO = itemDr["FBATCHNO"].ToStringEx(),
                                        FEMPID = production.EmpDutys[0].FEmpID,
                                        FOPTIME = DateTime.Now,
                                        FQTY = remainQty,
                                        FTYPE = "2",
                                        FSNBARCODE = barCode,
                                        C_YMD = DateTime.Now,
                                        C_USER = xAPServer.UserID
                                    });
                                    sbSql.Append($"UPDATE T_SFC_REPORTENTRY3 SET FOUTQTY=FOUTQTY+{remainQty},FMARGINQTY=FMARGINQTY-{remainQty} WHERE UID='{SqlText(itemDr["UID"].ToStringEx())}';");
                                }
                                if (isEnough)
                                    break;
                            }
                            if (isEnough)
                                break;
                        }
                    }
                    else
                    {
                        // Nothing has been written yet, so throwing here discards every statement
                        // and entry gathered so far.
                        throw new O3AppException(string.Format("物料[{0}]可用发料数量 < 汇报总的需求量，请重新发料", itemBom["FMATERIALNUMBER"].ToStringEx()), 500);
                    }
                }
                // Reached when direct rows and all substitutes together could not cover the need.
                // One short material aborts the whole report, including parts already charged.
                if (reportRemainQty > 0)
                {
                    throw new O3AppException(string.Format("物料[{0}]可用发料数量 < 汇报总的需求量，请重新发料", itemBom["FMATERIALNUMBER"].ToStringEx()), 500);
                }
            }
            #endregion
            // Updates and ReportEntry6 inserts go to the database in one call. Entries are created
            // only alongside their update statements, so when the list is empty there is nothing
            // to send.
            if (report6List.Count > 0)
            {
                sbSql.Append(ProcessHandleRepository.ReportEntry6(report6List));
                await xAPServer.Database.SqlNonQueryAsync(sbSql.ToString());
            }
            #endregion
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(object value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal. For
            // example, a'b becomes a''b. A null value returns null, which the interpolated strings
            // render as empty text.
            return value?.ToString()?.Replace("'", "''");
        }
    }
}
