/*
 * Builds SQL text for production stock-in documents, following the same pattern as the sales
 * return queries. InSoureBillData lists BOM headers joined to their material, limited to materials
 * with FERPCLSID 2 and FSUITE 0, and returns material and stock-unit columns. OutSoureBillData
 * handles only the "SP_INSTOCK" type: it reads stock-in entries with their workshop department,
 * sums the quantities already issued against each detail in T_SP_OUTSTOCKENTRY, and computes what
 * remains. Both methods append a filter fragment built from organisation, bill number and entry ID
 * by plain string concatenation rather than string.Format.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// 生产入库单
    /// </summary>
    class SP_INSTOCK
    {
        /// <summary>
        /// 当目标单为生产入库单获取来源单据数据
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="sourceTranType"></param>
        /// <param name="sourceBillNO"></param>
        /// <param name="entryID"></param>
        /// <returns></returns>
        public static string InSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {

            // Reassigned unconditionally below, so this method always returns the query text
            // whatever sourceTranType holds.
            string result = string.Empty;

            string where = string.Empty;
            // The company condition targets the BOM header under alias S, while most other methods
            // here put it on S2.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                where = where + " AND S.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            // The bill number is compared with the material's FNUMBER, so the value passed as
            // sourceBillNO is matched against a material code; quotes are doubled as elsewhere.
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                where = where + " AND S2.FNUMBER='" + sourceBillNO.Replace("'", "''") + "'";
            }

            // Applied only when positive, and placed on alias S, the BOM table.
            if (entryID > 0)
            {
                where += string.Format(" AND S.FENTRYID={0}", entryID);
            }

            // The material's FINTERID is returned as both FSRCID and FMATERIALID, and its FNUMBER
            // as both FSRCBILLNO and FITEMNUMBER, while the BOM's own bill number and ID become
            // FORDERBILLNO and FORDERINTERID. The INNER JOIN drops BOMs without a matching
            // material row, and the unit comes from the material's FSTOREUNITID.
            result = @" SELECT
                        S.FCOMPANYID,
                        S2.FINTERID AS FSRCID,
                        S2.FNUMBER AS FSRCBILLNO,
                        S.FBILLNO AS FORDERBILLNO,
                        S.FINTERID  AS FORDERINTERID,
                        S2.FINTERID AS FMATERIALID,
                        S2.FNUMBER AS FITEMNUMBER,
                        S2.FNAME AS FITEMNAME,
                        S2.FSPECIFICATION,
                        S2.FSTOREUNITID AS FUNITID,
                        S3.FNUMBER AS FUNITNUMBER,--单位编号
                        S3.FNAME AS FUNITNAME--单位名称
                        FROM T_BD_BOM S
                        INNER JOIN T_BD_MATERIAL S2 ON S2.FINTERID=S.FMATERIALID
                        LEFT JOIN T_BD_UNIT S3 ON S3.FINTERID=S2.FSTOREUNITID
                        WHERE S.FSTATUS=40 AND S.FDELETED = 0 AND S2.FSTATUS=40 AND S2.FDELETED =0 AND ISNULL(S2.FINTERID,'')<>'' AND S2.FERPCLSID=2 AND S2.FSUITE=0 " + where + @"
                        ";
            return result;
        }

        /// <summary>
        /// 当目标单为产品入库单获取下游单据数据
        /// </summary>
        /// <param name="orgID">组织内码</param>
        /// <param name="sourceTranType">单据类型</param>
        /// <param name="entryID">源单行ID</param>
        /// <param name="sourceBillNO">源单编码</param>
        /// <returns></returns>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            // Stays empty for any type other than "SP_INSTOCK".
            string result = string.Empty;

            string where = string.Empty;
            // Here the company and bill number conditions apply to the stock-in header S2.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                where = where + " AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                where = where + " AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }

            // A positive entryID limits the result to that stock-in entry line.
            if (entryID > 0)
            {
                where += string.Format(" AND S.FENTRYID={0}", entryID);
            }

            #region 上游生产入库单
            if (sourceTranType == "SP_INSTOCK")
            {
                // The inner query totals issued quantities per detail from T_SP_OUTSTOCKENTRY,
                // with ISNULL making none 0, and the outer query subtracts them: 12 received with
                // 5 already issued leaves FREMINANQTY 7. Unlike the sales templates there is no
                // ORDER BY, so the database decides row order.
                result = @" 
                                    SELECT
                                    S.*,
                                    CONVERT(FLOAT,S.FAUXQTY-S.FRELATIONQTY) AS FREMINANQTY, --剩余可退库数量
                                    CONVERT(FLOAT,S.FBASEUNITQTY-S.FBASERELATIONQTY) AS FBASEREMINANQTY --剩余可退库数量
                                    FROM 
                                    (
                                        SELECT
                                        S2.FBILLTYPEID,
                                        S2.FDATE,
                                        S2.FBILLNO AS FSRCBILLNO,
                                        S2.FINTERID AS FSRCID,
                                        S.FENTRYID AS FSRCENTRYID,
                                        S.FDETAILID AS FSRCDETAILID,
                                        CONVERT(FLOAT,S.FREALQTY) AS FAUXQTY,  --入库数量
                                        CONVERT(FLOAT,S.FBASEREALQTY) AS FBASEUNITQTY,  --入库数量
                                        S.FLOT,--批号
                                        S.FAUXPROPID, --辅助属性
                                        S7.FNAME as FAUXPROPNAME,
                                        S.FMATERIALID,--物料内码
                                        S3.FNUMBER AS FITEMNUMBER,--物料代码
                                        S3.FNAME AS FITEMNAME,--物料名称
                                        S3.FSPECIFICATION, --规格型号
                                        S3.FERPCLSID,--物料属性
                                        S3.FISKFPERIOD,--是否启用保质期
                                        S3.FKFPERIOD,--保质期（天）
                                        S3.FKFUNIT,--保质期单位
                                        S3.FISBATCHMANAGE, --是否批次管理
                                        S.FUNITID,
                                        S.FBASEUNITID,
                                        S4.FNUMBER AS FUNITNUMBER,--单位代码
                                        S4.FNAME AS FUNITNAME,--单位名称
                                        S.FWORKSHOPID AS FDEPTID,  --部门内码
                                        S5.FNUMBER AS FDEPTNUMBER,--部门代码
                                        S5.FNAME AS FDEPTNAME, --部门名称
                                        S2.FCOMPANYID,
                                        CONVERT(FLOAT,ISNULL((SELECT SUM(FREALQTY) FROM T_SP_OUTSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FRELATIONQTY,  --已退数量
                                        CONVERT(FLOAT,ISNULL((SELECT SUM(FBASEREALQTY) FROM T_SP_OUTSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FBASERELATIONQTY  --已退数量（基本单位）
                                        FROM T_SP_INSTOCKENTRY S (nolock)
                                        LEFT JOIN T_SP_INSTOCK S2 (nolock) ON S2.FINTERID=S.FINTERID
                                        LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                        LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                        LEFT JOIN T_BD_DEPARTMENT S5(nolock) ON S5.FINTERID=S.FWORKSHOPID
                                        LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                        WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + where + @"
                                    )S
                                ";
            }
            #endregion

            // Empty unless the SP_INSTOCK branch ran.
            return result;
        }
    }
}
