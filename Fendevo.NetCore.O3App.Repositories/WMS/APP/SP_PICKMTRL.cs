/*
 * Builds SQL Server query text for source documents and returns it without running it.
 * InSoureBillData serves inbound-stock, BOM and picking sources, and OutSoureBillData serves
 * picking and BOM sources. Each method first assembles optional AND clauses from the organisation
 * ID, bill number and entry ID. It then picks a query by sourceTranType and appends those clauses
 * to that query's WHERE. The clauses name table aliases, so the alias chosen for each filter must
 * exist in the query that the same sourceTranType selects.
 */
using System;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// 生产领料
    /// </summary>
    internal class SP_PICKMTRL
    {
        /// <summary>
        /// 应用程序分法源
        /// </summary>
        /// <returns></returns>
        public static string InSoureBillData(string orgID,string sourceTranType,string sourceBillNO="",int entryID=0)
        {
            // Stays empty when sourceTranType matches no case, so an unknown type yields an empty
            // string rather than a query.
            string sql = string.Empty;
            string whereFilter = string.Empty;
            // Equals is called on sourceTranType in each filter block, so a null type throws once
            // any filter argument is given; with no filters, a null type just returns an empty
            // string.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // The picking query puts its tables inside a subquery aliased T01/T02, so its
                // filters must target those aliases; the other two queries name the header S.
                if (sourceTranType.Equals("SP_PICKMTRL"))
                {
                    whereFilter += " AND T01.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
                }
                else
                {
                    whereFilter += " AND S.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
                }
                
            }

            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                // Inbound stock matches its own bill number on the header. BD_BOM matches
                // S4.FNUMBER, the parent material's number, because that is what the BOM query
                // returns as FSRCBILLNO.
                if (sourceTranType.Equals("SP_INSTOCK"))
                {
                    whereFilter += " AND S.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
                }
                else if (sourceTranType.Equals("SP_PICKMTRL"))
                {
                    whereFilter += " AND T01.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
                }
                else
                {
                    whereFilter += " AND S4.FNUMBER='" + sourceBillNO.Replace("'", "''") + "'";
                }
            }

            if (entryID > 0)
            {
                if (sourceTranType.Equals("SP_PICKMTRL"))
                {
                    whereFilter += string.Format(" AND T02.FENTRYID='{0}'", entryID);
                }
                else
                {
                    whereFilter += string.Format(" AND S2.FENTRYID={0}", entryID);
                }  
            }
            // There is no default case, so sql stays empty for any other type even though
            // whereFilter was built.
            switch (sourceTranType)
            {
                case "SP_INSTOCK":
                    // Expands each inbound line into the components of its material's BOM, joining
                    // the BOM on material, then the BOM entries, then the component material. The
                    // S3 and S5 conditions in WHERE drop rows where those joins found nothing, so
                    // a line with no BOM of status 40 yields no rows. For example, a line whose
                    // BOM has 3 components gives 3 rows sharing one FSRCENTRYID.
                    sql = @"SELECT
                                S.FCOMPANYID,
                                S.FBILLNO AS FSRCBILLNO,
                                S.FINTERID  AS FSRCID,
                                S2.FENTRYID AS FSRCENTRYID,
                                S2.FDETAILID AS FSRCDETAILID,
                                S5.FINTERID AS FMATERIALID,
                                S5.FNUMBER AS FITEMNUMBER,
                                S5.FNAME AS FITEMNAME,
                                S5.FSPECIFICATION
                                FROM T_SP_INSTOCK S 
                                LEFT JOIN T_SP_INSTOCKENTRY S2 ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_BOM S3 ON S3.FMATERIALID=S2.FMATERIALID
                                LEFT JOIN T_BD_BOMENTRY S4 ON S4.FINTERID=S3.FINTERID
                                LEFT JOIN T_BD_MATERIAL S5 ON S5.FINTERID=S4.FMATERIALID
                                WHERE S.FSTATUS=40 AND S.FDELETED = 0 AND S3.FSTATUS=40 AND S3.FDELETED =0 AND ISNULL(S5.FINTERID,'')<>'' " + whereFilter + @"
                        ";
                    break;
                case "BD_BOM":
                    // Gives one row per BOM component. The BOM header supplies FORDERBILLNO, and
                    // the parent material (S4) supplies FSRCBILLNO and FSRCID. Only components
                    // whose material has status 40, is not deleted, and has FERPCLSID 2 and FSUITE
                    // 0 are kept.
                    sql = @"SELECT
                                S.FCOMPANYID,
                                S4.FNUMBER AS FSRCBILLNO,
                                S4.FINTERID  AS FSRCID,
                                S.FBILLNO AS FORDERBILLNO,
                                S.FINTERID AS FORDERINTERID,
                                S2.FENTRYID AS FORDERENTRYID,
                                S2.FDETAILID AS FORDERDETAILID,
                                S3.FINTERID AS FMATERIALID,
                                S3.FNUMBER AS FITEMNUMBER,
                                S3.FNAME AS FITEMNAME,
                                S3.FSPECIFICATION
                                FROM T_BD_BOM S
                                LEFT JOIN T_BD_BOMENTRY S2 ON S.FINTERID=S2.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3 ON S3.FINTERID=S2.FMATERIALID
                                LEFT JOIN T_BD_MATERIAL S4 ON S4.FINTERID=S.FMATERIALID
                                WHERE S.FSTATUS=40 AND S.FDELETED = 0 AND S3.FSTATUS=40 AND S3.FDELETED =0 AND ISNULL(S3.FINTERID,'')<>'' AND S3.FERPCLSID=2 AND S3.FSUITE=0 " + whereFilter + @"
                        ";
                    break;
                case  "SP_PICKMTRL":
                    // The inner query sums the quantities of return lines whose FSRCDETAILID
                    // points at each picking detail, and ISNULL turns "no returns" into 0. The
                    // outer SELECT subtracts those sums; it is a separate level because SQL Server
                    // cannot reuse FAUXQTY and FINQTY aliases in the same select list. Example:
                    // picked 10, returns of 3 and 2 give FINQTY 5 and FREMINANQTY 5. whereFilter
                    // sits inside the subquery, where T01 and T02 are visible.
                    sql = @"SELECT 
                           *,
                           CONVERT(FLOAT,FAUXQTY-FINQTY) AS FREMINANQTY, --剩余数量
                           CONVERT(FLOAT,FBASEUNITQTY-FINBASEQTY) AS FBASEREMINANQTY --剩余基本单位数量
                           FROM
                           (
                               SELECT 
                               T01.FBILLTYPEID AS FBILLTYPEID, 
                               T01.FINTERID AS FSRCID,--源单内码
                               T01.FBILLNO AS FSRCBILLNO,--源单编号
                               T02.FENTRYID AS FSRCENTRYID,--源单行号
                               T02.FDETAILID AS FSRCDETAILID,--源单行内码
                               T02.FMATERIALID,--物料内码
							   T02.FLOT,--批号
							   T02.FPRODUCTNO,--生产编号
                               T02.FAUXPROPID,--辅助属性
                               T05.FNAME AS FAUXPROPNAME,
                               T03.FNUMBER AS FITEMNUMBER,--物料编号
                               T03.FNAME AS FITEMNAME,--物料名称
                               T03.FSPECIFICATION,--规格型号
                               T03.FISKFPERIOD,--是否启用保质期
                               T02.FKFDATE,--生产日期
                               T02.FUSEFULDATE,--有效期至
                               T03.FKFPERIOD,--保质天数
                               T02.FUNITID,--单位内码
							   T02.FBASEUNITID,--基本单位内码
                               T04.FNUMBER AS FUNITNUMBER,--单位编号
                               T04.FNAME AS FUNITNAME,--单位名称
                               T01.FCOMPANYID,--组织内码
                               CONVERT(FLOAT,T02.FACTUALQTY) AS FAUXQTY,--总数量
							   CONVERT(FLOAT,T02.FBASEUNITQTY) AS FBASEUNITQTY,--基本单位数量
                               CONVERT(FLOAT,ISNULL((SELECT SUM(FACTUALQTY) FROM T_SP_RETURNMTRLENTRY WHERE FSRCDETAILID=T02.FDETAILID),0)) AS FINQTY,  --累计退料数量
                               CONVERT(FLOAT,ISNULL((SELECT SUM(FBASEUNITQTY) FROM T_SP_RETURNMTRLENTRY WHERE FSRCDETAILID=T02.FDETAILID),0)) AS FINBASEQTY,  --累计退料基本数量
                               T01.FDELETED,--禁用
                               T01.FSTATUS,--状态
							   T01.FWORKSHOPID AS FDEPTID,-- 部门内码
                               T06.FNUMBER AS FDEPTNUMBER,--部门代码
                               T06.FNAME AS FDEPTNAME --部门名称
                               FROM T_SP_PICKMTRL T01
                               LEFT JOIN T_SP_PICKMTRLENTRY T02 ON T02.FINTERID=T01.FINTERID
                               LEFT JOIN T_BD_MATERIAL T03 ON T03.FINTERID=T02.FMATERIALID
                               LEFT JOIN T_BD_UNIT T04 ON T04.FINTERID=T02.FUNITID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T05 on T02.FAUXPROPID = T05.FINTERID
                               LEFT JOIN T_BD_DEPARTMENT T06 on T01.FWORKSHOPID = T06.FINTERID
                               WHERE T01.FSTATUS=40 AND T01.FDELETED=0 " + whereFilter + @"
                           ) a";
                    break;
            }
            // The caller receives the SQL text only and must run it itself.
            return sql;
        }

        /// <summary>
        /// 应用程序分法源
        /// </summary>
        /// <returns></returns>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            string sql = string.Empty;
            string whereFilter = string.Empty;
            // Every query in this method aliases the header S and the entry table S2, so the
            // organisation and entry filters need no per-type alias.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                whereFilter += " AND S.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }

            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                if (sourceTranType.Equals("SP_PICKMTRL"))
                {
                    whereFilter += " AND S.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
                }
                else
                {
                    // For BD_BOM this matches the parent material's number, which the BOM query
                    // exposes as FSRCBILLNO.
                    whereFilter += " AND S4.FNUMBER='" + sourceBillNO.Replace("'", "''") + "'";
                }
            }

            if (entryID > 0)
            {
                whereFilter += string.Format(" AND S2.FENTRYID={0}", entryID);
            }
            switch (sourceTranType)
            {
                case "SP_PICKMTRL":
                    // Gives one row per picking line of status 40 that is not deleted, together
                    // with its material. Lines whose material join finds nothing are dropped.
                    // Unlike the picking query in InSoureBillData, no returned or remaining
                    // quantity is computed.
                    sql = @"SELECT
                                S.FCOMPANYID,
                                S.FBILLNO AS FSRCBILLNO,
                                S.FINTERID  AS FSRCID,
                                S2.FENTRYID AS FSRCENTRYID,
                                S2.FDETAILID AS FSRCDETAILID,
                                S5.FINTERID AS FMATERIALID,
                                S5.FNUMBER AS FITEMNUMBER,
                                S5.FNAME AS FITEMNAME,
                                S5.FSPECIFICATION
                                FROM T_SP_PICKMTRL S 
                                LEFT JOIN T_SP_PICKMTRLENTRY S2 ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S5 ON S5.FINTERID=S2.FMATERIALID
                                WHERE S.FSTATUS=40 AND S.FDELETED = 0 AND ISNULL(S5.FINTERID,'')<>''" + whereFilter + @"
                        ";
                    break;
                case "BD_BOM":
                    // Same component query as the BD_BOM case in InSoureBillData, with the same
                    // status, deletion and material-class conditions.
                    sql = @"SELECT
                                S.FCOMPANYID,
                                S4.FNUMBER AS FSRCBILLNO,
                                S4.FINTERID  AS FSRCID,
                                S.FBILLNO AS FORDERBILLNO,
                                S.FINTERID AS FORDERINTERID,
                                S2.FENTRYID AS FORDERENTRYID,
                                S2.FDETAILID AS FORDERDETAILID,
                                S3.FINTERID AS FMATERIALID,
                                S3.FNUMBER AS FITEMNUMBER,
                                S3.FNAME AS FITEMNAME,
                                S3.FSPECIFICATION
                                FROM T_BD_BOM S
                                LEFT JOIN T_BD_BOMENTRY S2 ON S.FINTERID=S2.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3 ON S3.FINTERID=S2.FMATERIALID
                                LEFT JOIN T_BD_MATERIAL S4 ON S4.FINTERID=S.FMATERIALID
                                WHERE S.FSTATUS=40 AND S.FDELETED = 0 AND S3.FSTATUS=40 AND S3.FDELETED =0 AND ISNULL(S3.FINTERID,'')<>'' AND S3.FERPCLSID=2 AND S3.FSUITE=0 " + whereFilter + @"
                        ";
                    break;
            }
            // Empty for any sourceTranType other than SP_PICKMTRL and BD_BOM.
            return sql;
        }
    }
}
