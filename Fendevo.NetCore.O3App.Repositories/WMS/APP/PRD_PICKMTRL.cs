/*
 * Builds T-SQL text that a caller runs to list source-document lines for material movements, and
 * never runs the query itself. Each of the three static methods first turns its optional
 * organisation, bill-number and line-number arguments into a string of " AND ..." clauses. It then
 * picks a query template by the sourceTranType code and appends those clauses after the template's
 * closing WHERE. Every template wraps its joins in a derived table aliased a, and all of them
 * expose a common set of aliases such as FSRCBILLNO, FSRCENTRYID, FCOMPANYID, FAUXQTY,
 * FRELATIONQTY, FREMINANQTY and FBASEREMINANQTY. This lets the shared filter, and the caller,
 * treat rows from any source type alike. An unrecognised type code yields an empty string, and the
 * class keeps no state between calls.
 */
using System;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// Has only static members and no fields, so each call builds its SQL from its own arguments
    /// alone and calls can run in any order.
    /// </summary>
    public class PRD_PICKMTRL
    {
        /// <summary>
        /// 外发加工单
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="sourceTranType"></param>
        /// <param name="sourceBillNO"></param>
        /// <param name="entryID"></param>
        /// <returns></returns>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            // Stays empty unless a switch case below matches, so an unknown sourceTranType makes
            // the method return an empty string rather than a query.
            string sql = string.Empty;
            // Accumulates filter clauses that each begin with " AND ", so the string can only be
            // appended after an existing WHERE clause. Every template below ends with "WHERE
            // FSTATUS=40 AND FDELETED=0 " for that reason.
            string strFilter = string.Empty;
            // Null, empty and whitespace-only organisation IDs add no clause, so the query then
            // spans every organisation.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // Doubling each single quote keeps the value inside one T-SQL string literal; for
                // example O'1 becomes 'O''1'. FCOMPANYID is the alias from the inner select, so
                // the outer filter compares against whichever source column each template maps to
                // it.
                strFilter = strFilter + " AND FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            // As with orgID, a blank bill number adds no clause and every matching bill is
            // returned.
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                // FSRCBILLNO is the alias for the source bill number, which differs by template:
                // the work-order number for PRD_MO and the dispatch bill number for
                // SFC_DISPATCHEDINFO.
                strFilter = strFilter + " AND FSRCBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }
            // Only positive line numbers filter. The default 0, and any negative value, leave
            // every line of the bill in the result.
            if (entryID>0)
            {
                // The integer is formatted straight into the SQL without quotes; entryID 3 gives "
                // AND FSRCENTRYID=3".
                strFilter = strFilter + string.Format(" AND FSRCENTRYID={0}", entryID);
            }
            // Case labels compare exactly and are case-sensitive, so "prd_mo" matches no case and
            // the method returns an empty string.
            switch (sourceTranType)
            {
                // Lists component lines of released work orders together with their lot-level pick
                // progress.
                case "PRD_MO":
                    // Starts from work-order headers and goes down through work-order entries and
                    // their material lists (T03/T04) to the lot rows in T09. When a T09 row
                    // exists, quantities come from that lot row and the amount already picked is
                    // summed from T_PRD_PICKMTRLENTRY for the same list line, material and lot.
                    // Otherwise the list line's own must and picked quantities are used. For
                    // example, with no lot row, FMUSTQTY 100 and FPICKEDQTY 30 give FAUXQTY 100,
                    // FRELATIONQTY 30 and FREMINANQTY 70. With a lot row of FMUSTQTY 40 and picks
                    // summing 15, the results are 40, 15 and 25.
                    sql = @"SELECT 
                           *
                           FROM
                           (
                               SELECT 
                               T01.FBILLTYPE AS FBILLTYPEID, 
                               T01.FINTERID AS FMOID,--工单内码
                               T01.FBILLNO AS FMOBILLNO,--工单编号
                               T02.FENTRYID AS FMOENTRYID,--工单行号
                               T02.FDETAILID AS FMODETIALID,--工单行内码
                               T01.FINTERID AS FSRCID,--源单内码
                               T01.FBILLNO AS FSRCBILLNO,--源单编号
                               T02.FENTRYID AS FSRCENTRYID,--源单行号
                               T02.FDETAILID AS FSRCDETAILID,--源单行内码
						       T03.FINTERID AS FPPBOMID, --生产用料清单内码
                               T03.FBILLNO AS FPPBOMBILLNO, --生产用料清单编码
                               T04.FENTRYID AS FPPBOMENTRYID, --生产用料清单行号
                               T04.FDETAILID AS FPPBOMDETAILID, --生产用料清单表体内码
                               T10.FNUMBER AS FPRODUCTNUMBER,--产品代码
                               T10.FNAME AS FPRODUCTNAME,--产品名称
                               T10.FSPECIFICATION AS FPRODUCTSPEC,--产品规格型号
                               T04.FMATERIALID,--物料内码
                               T04.FAUXPROPID,--辅助属性
                               T08.FNAME AS FAUXPROPNAME,
                               T05.FNUMBER AS FITEMNUMBER,--物料编号
                               T05.FNAME AS FITEMNAME,--物料名称
                               T05.FSPECIFICATION,--规格型号
                               T05.FISKFPERIOD,--是否启用保质期
                               T05.FKFPERIOD,--保质天数
                               T04.FCOMMONUNITID AS FUNITID,--单位内码
                               T06.FNUMBER AS FUNITNUMBER,--单位编号
                               T06.FNAME AS FUNITNAME,--单位名称
                               T02.FWORKSHOPID AS FDEPTID,--部门内码
                               T07.FNUMBER AS FDEPTNUMBER,--部门编号
                               T07.FNAME AS FDEPTNAME,--部门名称
                               ISNULL(T09.FLOT,T04.FLOT) AS FLOT,
                               T01.FCOMPANYID,--组织内码
						       CONVERT(FLOAT,CASE
						       WHEN T09.FLOT IS NULL THEN T04.FMUSTQTY
						       ELSE T09.FMUSTQTY
						       END) AS FAUXQTY,--总数量
						       CONVERT(FLOAT,CASE
						       WHEN T09.FLOT IS NULL THEN T04.FPICKEDQTY
						       ELSE ISNULL((SELECT SUM(FACTUALQTY) FROM dbo.T_PRD_PICKMTRLENTRY WHERE FPPBOMENTRYID = T04.FDETAILID AND FMATERIALID=T09.FMATERIALID AND FLOT=T09.FLOT) , 0 )
						       END) AS FRELATIONQTY,--已领数量
						       CONVERT(FLOAT,CASE
						       WHEN T09.FLOT IS NULL THEN T04.FBASEQTY-T04.FPICKEDBASEQTY 
						       ELSE T09.FBASEMUSTQTY-ISNULL((SELECT SUM(FBASEUNITQTY) FROM dbo.T_PRD_PICKMTRLENTRY WHERE FPPBOMENTRYID = T04.FDETAILID AND FMATERIALID=T09.FMATERIALID AND FLOT=T09.FLOT) , 0 )
						       END) AS FBASEREMINANQTY,--未领基本单位数量
                               CONVERT(FLOAT,CASE
						       WHEN T09.FLOT IS NULL THEN T04.FMUSTQTY-T04.FPICKEDQTY 
						       ELSE T09.FMUSTQTY-ISNULL((SELECT SUM(FACTUALQTY) FROM dbo.T_PRD_PICKMTRLENTRY WHERE FPPBOMENTRYID = T04.FDETAILID AND FMATERIALID=T09.FMATERIALID AND FLOT=T09.FLOT) , 0 )
						       END) AS FREMINANQTY,--未领数量
                               T01.FDELETED,--禁用
                               T01.FSTATUS,--状态
                               T02.FCONVEYDATE--下达日期
                               FROM T_PRD_MO T01
                               LEFT JOIN T_PRD_MOENTRY T02 ON T02.FINTERID=T01.FINTERID
                               LEFT JOIN T_PRD_PPBOM T03 ON T03.FMOENTRYID=T02.FDETAILID
                               LEFT JOIN T_PRD_PPBOMENTRY T04 ON T04.FINTERID=T03.FINTERID
                               LEFT JOIN T_BD_MATERIAL T05 ON T05.FINTERID=T04.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06 ON T06.FINTERID=T04.FCOMMONUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07 ON T07.FINTERID=T02.FWORKSHOPID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08 on T04.FAUXPROPID = T08.FINTERID 
                               LEFT JOIN T_DEV_FLTZENTRY T09 ON T04.FDETAILID=T09.FSOURCEENTRYID
                               LEFT JOIN T_BD_MATERIAL T10 ON T10.FINTERID=T02.FMATERIALID
                               WHERE T02.FBSTATUS IN (3,4,5)
                           ) a WHERE FSTATUS=40 AND FDELETED=0 " + strFilter;
                    // Each list line with several T09 rows appears once per row, so one component
                    // can yield several lot lines. FLOT falls back to the list line's lot only
                    // when no T09 row matched.
                    break;
                // Lists component lines for dispatch records, with quantities capped to what the
                // dispatched count needs.
                case "SFC_DISPATCHEDINFO":
                    // The inner query caps the total at the dispatch need, FTHISCOUNT times the
                    // flow-card sub-entry FUNITQTY. It takes the smaller of that need and the list
                    // or lot must quantity, and the ELSE 0 branch covers NULL comparisons. The
                    // outer query then sets FREMINANQTY to the smaller of FAUXQTY and the quantity
                    // still unpicked on the list, and FRELATIONQTY to FAUXQTY minus FREMINANQTY.
                    // For example, 10 × 2 gives a need of 20 against a must quantity of 100, so
                    // FAUXQTY is 20. With 70 unpicked, FRELATIONQTY is 0 and FREMINANQTY is 20;
                    // with only 5 unpicked, they are 15 and 5.
                    sql = @"SELECT 
                           *,
                            CONVERT(FLOAT,CASE
                            WHEN a.FSRCNOPICKEDQTY>=a.FAUXQTY THEN 0
                            ELSE a.FAUXQTY-a.FSRCNOPICKEDQTY
                            END) AS FRELATIONQTY,--已领数量
                            CONVERT(FLOAT,CASE
                            WHEN A.FSRCNOPICKEDQTY>=A.FAUXQTY THEN A.FAUXQTY
                            ELSE A.FSRCNOPICKEDQTY
                            END) AS FREMINANQTY,--未领数量
                            CONVERT(FLOAT,CASE
                            WHEN A.FSRCNOPICKEDBASEQTY>=A.FAUXBASEQTY THEN A.FAUXBASEQTY
                            ELSE A.FSRCNOPICKEDBASEQTY
                            END) AS FBASEREMINANQTY--未领基本单位数量
                           FROM
                           (
                               SELECT 
                               '' AS FBILLTYPEID, 
                               T01.FINTERID AS FMOID,--工单内码
                               T01.FBILLNO AS FMOBILLNO,--工单编号
                               T02.FENTRYID AS FMOENTRYID,--工单行号
                               T02.FDETAILID AS FMODETIALID,--工单行内码
                               S.FINTERID AS FSRCID,--源单内码
                               S.FBILLNO AS FSRCBILLNO,--源单编号
                               S2.FENTRYID AS FSRCENTRYID,--源单行号
                               S2.FDETAILID AS FSRCDETAILID,--源单行内码
						       T03.FINTERID AS FPPBOMID, --生产用料清单内码
                               T03.FBILLNO AS FPPBOMBILLNO, --生产用料清单编码
                               T04.FENTRYID AS FPPBOMENTRYID, --生产用料清单行号
                               T04.FDETAILID AS FPPBOMDETAILID, --生产用料清单表体内码
                               S2.FMATERIALID,--物料内码
                               T04.FAUXPROPID,--辅助属性
                               T08.FNAME AS FAUXPROPNAME,
                               T05.FNUMBER AS FITEMNUMBER,--物料编号
                               T05.FNAME AS FITEMNAME,--物料名称
                               T05.FSPECIFICATION,--规格型号
                               T05.FISKFPERIOD,--是否启用保质期
                               T05.FKFPERIOD,--保质天数
                               T04.FCOMMONUNITID AS FUNITID,--单位内码
                               T06.FNUMBER AS FUNITNUMBER,--单位编号
                               T06.FNAME AS FUNITNAME,--单位名称
                               T03.FWORKSHOPID AS FDEPTID,--部门内码
                               T07.FNUMBER AS FDEPTNUMBER,--部门编号
                               T07.FNAME AS FDEPTNAME,--部门名称
                               ISNULL(T09.FLOT,T04.FLOT) AS FLOT,
                               S.FCOMPANYID,--组织内码
						       CONVERT(FLOAT,CASE
						       WHEN T09.FLOT IS NULL AND T04.FMUSTQTY>(S.FTHISCOUNT*S2.FUNITQTY) THEN (S.FTHISCOUNT*S2.FUNITQTY)
						       WHEN T09.FLOT IS NULL AND T04.FMUSTQTY<=(S.FTHISCOUNT*S2.FUNITQTY) THEN T04.FMUSTQTY
						       WHEN T09.FLOT IS NOT NULL AND T09.FMUSTQTY>(S.FTHISCOUNT*S2.FUNITQTY) THEN (S.FTHISCOUNT*S2.FUNITQTY)
						       WHEN T09.FLOT IS NOT NULL AND T09.FMUSTQTY<=(S.FTHISCOUNT*S2.FUNITQTY) THEN T09.FMUSTQTY
						       ELSE 0
						       END) AS FAUXQTY,--总数量
						       CONVERT(FLOAT,CASE
						       WHEN T09.FLOT IS NULL AND T04.FBASEQTY>(S.FTHISCOUNT*S2.FBASEUNITQTY) THEN (S.FTHISCOUNT*S2.FBASEUNITQTY)
						       WHEN T09.FLOT IS NULL AND T04.FBASEQTY<=(S.FTHISCOUNT*S2.FBASEUNITQTY) THEN T04.FBASEQTY
						       WHEN T09.FLOT IS NOT NULL AND T09.FBASEMUSTQTY>(S.FTHISCOUNT*S2.FBASEUNITQTY) THEN (S.FTHISCOUNT*S2.FBASEUNITQTY)
						       WHEN T09.FLOT IS NOT NULL AND T09.FBASEMUSTQTY<=(S.FTHISCOUNT*S2.FBASEUNITQTY) THEN T09.FBASEMUSTQTY
						       ELSE 0
						       END) AS FAUXBASEQTY,--总基本单位数量
						       CONVERT(FLOAT,CASE
						       WHEN T09.FLOT IS NULL THEN T04.FBASEQTY-T04.FPICKEDBASEQTY 
						       ELSE T09.FBASEMUSTQTY-ISNULL((SELECT SUM(FBASEUNITQTY) FROM dbo.T_PRD_PICKMTRLENTRY WHERE FPPBOMENTRYID = T04.FDETAILID AND FMATERIALID=T09.FMATERIALID AND FLOT=T09.FLOT) , 0 )
						       END) AS FSRCNOPICKEDBASEQTY,--投料单未领基本单位数量
                               CONVERT(FLOAT,CASE
						       WHEN T09.FLOT IS NULL THEN T04.FMUSTQTY-T04.FPICKEDQTY 
						       ELSE T09.FMUSTQTY-ISNULL((SELECT SUM(FACTUALQTY) FROM dbo.T_PRD_PICKMTRLENTRY WHERE FPPBOMENTRYID = T04.FDETAILID AND FMATERIALID=T09.FMATERIALID AND FLOT=T09.FLOT) , 0 )
						       END) AS FSRCNOPICKEDQTY,--投料单未领数量
                               S.FDELETED,--禁用
                               S.FSTATUS,--状态
                               T02.FCONVEYDATE--下达日期
                               FROM T_SFC_DISPATCH S
								LEFT JOIN T_SFC_FLOWCARDENTRY S1 ON S.FFLOWCARDDETAILID=S1.FDETAILID
								LEFT JOIN T_SFC_FLOWCARDENTRY1 S2 ON S2.FBODYID=S1.FDETAILID
								LEFT JOIN T_PRD_MO T01 ON S.FMOID=T01.FINTERID
                               LEFT JOIN T_PRD_MOENTRY T02 ON T02.FINTERID=T01.FINTERID
                                LEFT JOIN T_PRD_PPBOM T03 ON T03.FMOENTRYID = T02.FDETAILID
                                LEFT JOIN T_PRD_PPBOMENTRY T04 ON T04.FINTERID = T03.FINTERID AND T04.FMATERIALID=S2.FMATERIALID
                               LEFT JOIN T_BD_MATERIAL T05 ON T05.FINTERID=S2.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06 ON T06.FINTERID=T04.FCOMMONUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07 ON T07.FINTERID=T03.FWORKSHOPID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08 on T04.FAUXPROPID = T08.FINTERID 
                               LEFT JOIN T_DEV_FLTZENTRY T09 ON T04.FDETAILID=T09.FSOURCEENTRYID
                               WHERE T02.FBSTATUS IN (3,4,5)
                           ) a WHERE FSTATUS=40 AND FDELETED=0 AND FSRCDETAILID IS NOT NULL " + strFilter;
                    // The extra FSRCDETAILID IS NOT NULL test drops dispatches for which the left
                    // joins found no flow-card sub-entry. Here FSTATUS and FDELETED come from the
                    // dispatch row itself, not from the work order.
                    break;

            }
            // Returns the filled template, or an empty string when no case matched; callers must
            // check for that before running it.
            return sql;
        }
        /// <summary>
        /// 产品汇报单
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="sourceTranType"></param>
        /// <param name="MOBillNO"></param>
        /// <param name="MOEntryID"></param>
        /// <returns></returns>
        public static string FeedOutSoureBillData(string orgID, string sourceTranType, string MOBillNO = "", int MOEntryID = 0)
        {
            // Same convention as OutSoureBillData: it stays empty when sourceTranType has no
            // matching case.
            string sql = string.Empty;
            // Each clause begins with " AND " and is appended after the template's final WHERE
            // clause.
            string strFilter = string.Empty;
            // A blank orgID adds no organisation filter.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // Single quotes are doubled so the value stays inside one quoted literal.
                strFilter = strFilter + " AND FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            // MOBillNO is compared with the FSRCBILLNO alias. For PRD_MO this is the work-order
            // number; for REP_PPBOM it is the bill number of T_REP_PPBOM.
            if (!string.IsNullOrWhiteSpace(MOBillNO))
            {
                // The bill number is quoted as text, with embedded quotes doubled.
                strFilter = strFilter + " AND FSRCBILLNO='" + MOBillNO.Replace("'", "''") + "'";
            }
            // Zero or negative MOEntryID values leave every line of the bill in the result.
            if (MOEntryID > 0)
            {
                // FSRCENTRYID is the source line number: the work-order entry for PRD_MO and the
                // T_REP_PPBOM entry for REP_PPBOM.
                strFilter = strFilter + string.Format(" AND FSRCENTRYID={0}", MOEntryID);
            }
            // The type code must match a case label exactly.
            switch (sourceTranType)
            {
                // Lists component lines of released work orders using the material list's own
                // quantities only.
                case "PRD_MO":
                    // Unlike the PRD_MO case of OutSoureBillData, no quantity depends on T09. FLOT
                    // is taken from T09 alone, so it is NULL when no lot row exists. A T09 match
                    // still repeats the component line once per lot row. The department comes from
                    // the material list header T03, and FREMINANQTY is FMUSTQTY minus FPICKEDQTY;
                    // for example, 100 and 30 give 70.
                    sql = @"SELECT 
                           *
                           FROM
                           (
                               SELECT 
                               T01.FBILLTYPE AS FBILLTYPEID, 
                               T01.FINTERID AS FMOID,--工单内码
                               T01.FBILLNO AS FMOBILLNO,--工单编号
                               T02.FENTRYID AS FMOENTRYID,--工单行号
                               T02.FDETAILID AS FMODETIALID,--工单行内码
                               T01.FINTERID AS FSRCID,--源单内码
                               T01.FBILLNO AS FSRCBILLNO,--源单编号
                               T02.FENTRYID AS FSRCENTRYID,--源单行号
                               T02.FDETAILID AS FSRCDETAILID,--源单行内码
						       T03.FINTERID AS FPPBOMID, --生产用料清单内码
                               T03.FBILLNO AS FPPBOMBILLNO, --生产用料清单编码
                               T04.FENTRYID AS FPPBOMENTRYID, --生产用料清单行号
                               T04.FDETAILID AS FPPBOMDETAILID, --生产用料清单表体内码
                               T10.FNUMBER AS FPRODUCTNUMBER,--产品代码
                               T10.FNAME AS FPRODUCTNAME,--产品名称
                               T10.FSPECIFICATION AS FPRODUCTSPEC,--产品规格型号
                               T04.FMATERIALID,--物料内码
                               T04.FAUXPROPID,--辅助属性
                               T08.FNAME AS FAUXPROPNAME,
                               T05.FNUMBER AS FITEMNUMBER,--物料编号
                               T05.FNAME AS FITEMNAME,--物料名称
                               T05.FSPECIFICATION,--规格型号
                               T05.FISKFPERIOD,--是否启用保质期
                               T05.FKFPERIOD,--保质天数
                               T04.FCOMMONUNITID AS FUNITID,--单位内码
                               T06.FNUMBER AS FUNITNUMBER,--单位编号
                               T06.FNAME AS FUNITNAME,--单位名称
                               T03.FWORKSHOPID AS FDEPTID,--部门内码
                               T07.FNUMBER AS FDEPTNUMBER,--部门编号
                               T07.FNAME AS FDEPTNAME,--部门名称
                               T09.FLOT,
                               T01.FCOMPANYID,--组织内码
						       CONVERT(FLOAT,T04.FMUSTQTY) AS FAUXQTY,--总数量
						       CONVERT(FLOAT,T04.FPICKEDQTY) AS FRELATIONQTY,--已领数量
						       CONVERT(FLOAT,T04.FBASEQTY-T04.FPICKEDBASEQTY) AS FBASEREMINANQTY,--未领数量
                               CONVERT(FLOAT,T04.FMUSTQTY-T04.FPICKEDQTY) AS FREMINANQTY,--未领数量
                               T01.FDELETED,--禁用
                               T01.FSTATUS--状态
                               FROM T_PRD_MO T01
                               LEFT JOIN T_PRD_MOENTRY T02 ON T02.FINTERID=T01.FINTERID
                               LEFT JOIN T_PRD_PPBOM T03 ON T03.FMOENTRYID=T02.FDETAILID
                               LEFT JOIN T_PRD_PPBOMENTRY T04 ON T04.FINTERID=T03.FINTERID
                               LEFT JOIN T_BD_MATERIAL T05 ON T05.FINTERID=T04.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06 ON T06.FINTERID=T04.FCOMMONUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07 ON T07.FINTERID=T03.FWORKSHOPID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08 on T04.FAUXPROPID = T08.FINTERID 
                               LEFT JOIN T_DEV_FLTZENTRY T09 ON T04.FDETAILID=T09.FSOURCEENTRYID
                               LEFT JOIN T_BD_MATERIAL T10 ON T10.FINTERID=T02.FMATERIALID
                               WHERE T02.FBSTATUS IN (3,4,5)
                           ) a WHERE FSTATUS=40 AND FDELETED=0 " + strFilter;
                    // Leaves the PRD_MO template with the appended filter in sql.
                    break;
                // Lists lines of T_REP_PPBOM documents, tied back to their work order for product
                // and department details.
                case "REP_PPBOM":
                    // The source header T01 already carries the work-order and material-list
                    // references, so FMO* and FPPBOM* columns come from it. T03 and T04 add only
                    // the bill type, department and product. FPPBOMENTRYID and FPPBOMDETAILID are
                    // both filled from T02.FPPBOMENTRYID. The work-order entry status test applies
                    // to T04, the entry matched through T01.FMOENTRYID. Remaining quantity is
                    // T02's must quantity minus its picked quantity.
                    sql = @"SELECT 
                           *
                           FROM
                           (
                                SELECT 
                               T03.FBILLTYPE AS FBILLTYPEID, 
                               T01.FMOID AS FMOID,--工单内码
                               T01.FMOBILLNO AS FMOBILLNO,--工单编号
                               T01.FMOENTRYSEQ AS FMOENTRYID,--工单行号
                               T01.FMOENTRYID AS FMODETIALID,--工单行内码
                               T01.FINTERID AS FSRCID,--源单内码
                               T01.FBILLNO AS FSRCBILLNO,--源单编号
                               T02.FENTRYID AS FSRCENTRYID,--源单行号
                               T02.FDETAILID AS FSRCDETAILID,--源单行内码
						       T01.FPPBOMID AS FPPBOMID, --生产用料清单内码
                               T01.FPPBOMBILLNO AS FPPBOMBILLNO, --生产用料清单编码
                               T02.FPPBOMENTRYID AS FPPBOMENTRYID, --生产用料清单行号
                               T02.FPPBOMENTRYID AS FPPBOMDETAILID, --生产用料清单表体内码
                               T10.FNUMBER AS FPRODUCTNUMBER,--产品代码
                               T10.FNAME AS FPRODUCTNAME,--产品名称
                               T10.FSPECIFICATION AS FPRODUCTSPEC,--产品规格型号
                               T02.FMATERIALID,--物料内码
                               T02.FAUXPROPID,--辅助属性
                               T08.FNAME AS FAUXPROPNAME,
                               T05.FNUMBER AS FITEMNUMBER,--物料编号
                               T05.FNAME AS FITEMNAME,--物料名称
                               T05.FSPECIFICATION,--规格型号
                               T05.FISKFPERIOD,--是否启用保质期
                               T05.FKFPERIOD,--保质天数
                               T02.FUNITID AS FUNITID,--单位内码
                               T06.FNUMBER AS FUNITNUMBER,--单位编号
                               T06.FNAME AS FUNITNAME,--单位名称
                               T04.FWORKSHOPID AS FDEPTID,--部门内码
                               T07.FNUMBER AS FDEPTNUMBER,--部门编号
                               T07.FNAME AS FDEPTNAME,--部门名称
                               T02.FLOT,
                               T01.FCOMPANYID,--组织内码
                               CONVERT(FLOAT,T02.FMUSTQTY) AS FAUXQTY,--总数量
                               CONVERT(FLOAT,T02.FPICKEDQTY) AS FRELATIONQTY,--已领数量
                               CONVERT(FLOAT,T02.FBASEQTY-T02.FPICKEDBASEQTY) AS FBASEREMINANQTY,--未领数量
                               CONVERT(FLOAT,T02.FMUSTQTY-T02.FPICKEDQTY) AS FREMINANQTY,--未领数量
                               T01.FDELETED,--禁用
                               T01.FSTATUS--状态
                               FROM T_REP_PPBOM T01
                               LEFT JOIN T_REP_PPBOMENTRY T02 ON T02.FINTERID=T01.FINTERID
                               LEFT JOIN T_PRD_MO T03 ON T01.FMOID=T03.FINTERID
                               LEFT JOIN T_PRD_MOENTRY T04 ON T04.FDETAILID=T01.FMOENTRYID
                               LEFT JOIN T_BD_MATERIAL T05 ON T05.FINTERID=T02.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06 ON T06.FINTERID=T02.FUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07 ON T07.FINTERID=T04.FWORKSHOPID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08 on T02.FAUXPROPID = T08.FINTERID 
                               LEFT JOIN T_BD_MATERIAL T10 ON T10.FINTERID=T04.FMATERIALID
                               WHERE T04.FBSTATUS IN (3,4,5)
                           ) a WHERE FSTATUS=40 AND FDELETED=0 " + strFilter;
                    // Leaves the REP_PPBOM template with the filter in sql.
                    break;

            }
            // Returns the chosen template, or an empty string for an unknown type.
            return sql;
        }

        /// <summary>
        /// 生产领料
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="sourceTranType"></param>
        /// <param name="sourceBillNO"></param>
        /// <param name="entryID"></param>
        /// <returns></returns>
        public static string InSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            // Left empty when sourceTranType matches none of the three cases below.
            string sql = string.Empty;
            // Collects " AND ..." clauses for the outer WHERE of the chosen template.
            string strFilter = string.Empty;
            // No organisation clause is added for a blank orgID.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // Doubles single quotes so the ID stays within one literal.
                strFilter = strFilter + " AND FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            // A blank bill number returns all bills of the chosen type.
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                // FSRCBILLNO maps to the work order, pick-list or T_PUR_PROPPBOM bill number,
                // depending on the case.
                strFilter = strFilter + " AND FSRCBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }
            // Only a positive entryID narrows the result to one line.
            if (entryID > 0)
            {
                // The integer is inserted unquoted, for example " AND FSRCENTRYID=5".
                strFilter = strFilter + string.Format(" AND FSRCENTRYID={0}", entryID);
            }
            // Exact, case-sensitive match on the type code.
            switch (sourceTranType)
            {
                // Lists work-order components with picked quantities as the amount that can be
                // returned.
                case "PRD_MO":
                    // FREMINANQTY and FBASEREMINANQTY hold the list line's picked quantities as
                    // they stand, and FRELATIONQTY is a separate column. That column sums
                    // FACTUALQTY from T_PRD_RETURNMTRLENTRY rows whose FSRCBILLNO equals the
                    // work-order number and whose material matches. The sum therefore covers every
                    // work-order line that uses that material, and ISNULL turns "no returns" into
                    // 0.
                    sql = @"SELECT 
                           *
                           FROM
                           (
                                SELECT 
                               T01.FBILLTYPE AS FBILLTYPEID, 
                               T01.FINTERID AS FMOID,--工单内码
                               T01.FBILLNO AS FMOBILLNO,--工单编号
                               T02.FENTRYID AS FMOENTRYID,--工单行号
                               T02.FDETAILID AS FMODETIALID,--工单行内码
                               T01.FINTERID AS FSRCID,--源单内码
                               T01.FBILLNO AS FSRCBILLNO,--源单编号
                               T02.FENTRYID AS FSRCENTRYID,--源单行号
                               T02.FDETAILID AS FSRCDETAILID,--源单行内码
						       T03.FINTERID AS FPPBOMID, --生产用料清单内码
                               T03.FBILLNO AS FPPBOMBILLNO, --生产用料清单编码
                               T04.FENTRYID AS FPPBOMENTRYID, --生产用料清单行号
                               T04.FDETAILID AS FPPBOMDETAILID, --生产用料清单表体内码
                               T10.FNUMBER AS FPRODUCTNUMBER,--产品代码
                               T10.FNAME AS FPRODUCTNAME,--产品名称
                               T10.FSPECIFICATION AS FPRODUCTSPEC,--产品规格型号
                               T04.FMATERIALID,--物料内码
                               T04.FAUXPROPID,--辅助属性
                               T04.FLOT,
                               T08.FNAME AS FAUXPROPNAME,
                               T05.FNUMBER AS FITEMNUMBER,--物料编号
                               T05.FNAME AS FITEMNAME,--物料名称
                               T05.FSPECIFICATION,--规格型号
                               T05.FISKFPERIOD,--是否启用保质期
                               T05.FKFPERIOD,--保质天数
                               T04.FCOMMONUNITID AS FUNITID,--单位内码
                               T06.FNUMBER AS FUNITNUMBER,--单位编号
                               T06.FNAME AS FUNITNAME,--单位名称
                               T03.FWORKSHOPID AS FDEPTID,--部门内码
                               T07.FNUMBER AS FDEPTNUMBER,--部门编号
                               T07.FNAME AS FDEPTNAME,--部门名称
                               T01.FCOMPANYID,--组织内码
                               CONVERT(FLOAT,T04.FMUSTQTY) AS FAUXQTY,--总数量
                               CONVERT(FLOAT,T04.FPICKEDQTY) AS FREMINANQTY,--可退数量
                               CONVERT(FLOAT,T04.FPICKEDBASEQTY) AS FBASEREMINANQTY,--可退数量
                               CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FACTUALQTY)
                                          FROM dbo.T_PRD_RETURNMTRLENTRY
                                          WHERE FSRCBILLNO = T01.FBILLNO AND FMATERIALID=T04.FMATERIALID
                                      )
                                    , 0
                                     )) AS FRELATIONQTY ,            --已退数量                               
                               T01.FDELETED,--禁用
                               T01.FSTATUS--状态
                               FROM T_PRD_MO T01
                               LEFT JOIN T_PRD_MOENTRY T02 ON T02.FINTERID=T01.FINTERID
                               LEFT JOIN T_PRD_PPBOM T03 ON T03.FMOENTRYID=T02.FDETAILID
                               LEFT JOIN T_PRD_PPBOMENTRY T04 ON T04.FINTERID=T03.FINTERID
                               LEFT JOIN T_BD_MATERIAL T05 ON T05.FINTERID=T04.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06 ON T06.FINTERID=T04.FCOMMONUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07 ON T07.FINTERID=T03.FWORKSHOPID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08 on T04.FAUXPROPID = T08.FINTERID 
                               LEFT JOIN T_BD_MATERIAL T10 ON T10.FINTERID=T02.FMATERIALID
                               WHERE T02.FBSTATUS IN (3,4,5)
                           ) a WHERE FSTATUS=40 AND FDELETED=0 " + strFilter;
                    // Leaves the PRD_MO template with the filter in sql.
                    break;
                // Lists pick-list lines with how much of each has been returned and how much
                // remains.
                case "PRD_PICKMTRL":
                    // Returned quantity adds two sums. The first covers return lines sourced
                    // directly from this pick line, where FSRCFORMID is PRD_PICKMTRL. The second
                    // covers return lines sourced from a T_PUR_PROPPBOM entry whose own
                    // FSRCDETAILID points at this pick line. UPPER makes the form-ID test ignore
                    // letter case. Each sum is wrapped in ISNULL so that a missing side adds 0
                    // instead of turning the total NULL. The outer select subtracts the total: 50
                    // picked, 10 returned directly and 5 through PUR_PROPPBOM give FRELATIONQTY 15
                    // and FREMINANQTY 35. The base-unit columns follow the same pattern.
                    sql = @"SELECT
                           a.*
                           , CONVERT(FLOAT,a.FBASEUNITQTY - a.FBASERELATIONQTY) AS FBASEREMINANQTY
                           , CONVERT(FLOAT,a.FAUXQTY - a.FRELATIONQTY) AS FREMINANQTY
                           FROM
                           (
                               SELECT
                               T01.FBILLTYPEID AS FBILLTYPEID
                             , T01.FINTERID AS FSRCID              --源单内码
                             , T01.FBILLNO AS FSRCBILLNO           --源单编号
                             , T02.FENTRYID AS FSRCENTRYID         --源单行号
                             , T02.FDETAILID AS FSRCDETAILID       --源单行内码
                             , T02.FMOID AS FMOID                  --工单内码
                             , T02.FMOBILLNO AS FMOBILLNO          --工单编号
                             , T02.FMOENTRYSEQ AS FMOENTRYID       --工单行号
                             , T02.FMOENTRYID AS FMODETIALID       --工单行内码
                             , T02.FPPBOMID AS FPPBOMID            --生产用料清单内码
                             , T02.FPPBOMBILLNO AS FPPBOMBILLNO    --生产用料清单编码
                             , T02.FPPBOMENTRYSEQ AS FPPBOMENTRYID --生产用料清单行号
                             , T02.FPPBOMENTRYID AS FPPBOMDETAILID --生产用料清单表体内码
                             , T02.FMATERIALID                     --物料内码
                             , T02.FAUXPROPID                      --辅助属性
                             , T08.FNAME AS FAUXPROPNAME
                             , T02.FLOT                            --批次
                             , T02.FKFDATE                         --保质日期
                             , T02.FSUPPLYID                       --供应商
                             , T05.FNUMBER AS FITEMNUMBER          --物料编号
                             , T05.FNAME AS FITEMNAME              --物料名称
                             , T05.FSPECIFICATION                  --规格型号
                             , T05.FISKFPERIOD                     --是否启用保质期
                             , T05.FKFPERIOD                       --保质天数
                             , T02.FUNITID                         --单位内码
                             , T06.FNUMBER AS FUNITNUMBER          --单位编号
                             , T06.FNAME AS FUNITNAME              --单位名称
                             , T01.FWORKSHOPID AS FDEPTID          --部门内码
                             , T07.FNUMBER AS FDEPTNUMBER          --部门编号
                             , T07.FNAME AS FDEPTNAME              --部门名称
                             , T01.FCOMPANYID                      --组织内码
                             , CONVERT(FLOAT,T02.FACTUALQTY) AS FAUXQTY         --总数量
                             , CONVERT(FLOAT,T02.FBASEUNITQTY) AS FBASEUNITQTY       --总数量
                             , CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FACTUALQTY)
                                          FROM dbo.T_PRD_RETURNMTRLENTRY
                                          WHERE UPPER(FSRCFORMID)='PRD_PICKMTRL' AND FSRCDETAILID = T02.FDETAILID
                                      )
                                    , 0
                                     )+
                            ISNULL((
	                            SELECT 
	                            SUM(FACTUALQTY) 
	                            FROM dbo.T_PRD_RETURNMTRLENTRY S
	                            LEFT JOIN T_PUR_PROPPBOMENTRY S1 ON S.FSRCDETAILID=S1.FDETAILID
	                            WHERE UPPER(S.FSRCFORMID)='PUR_PROPPBOM' AND S1.FSRCDETAILID = T02.FDETAILID)
                            , 0
                            )) AS FRELATIONQTY             --已退数量
                             , CONVERT(FLOAT,ISNULL((
                                SELECT
                                SUM(FBASEUNITQTY)
                                FROM dbo.T_PRD_RETURNMTRLENTRY
                                WHERE UPPER(FSRCFORMID)='PRD_PICKMTRL' AND FSRCDETAILID = T02.FDETAILID
                            )
                            , 0
                            )+
                            ISNULL((
	                            SELECT 
	                            SUM(S.FBASEUNITQTY) 
	                            FROM dbo.T_PRD_RETURNMTRLENTRY S
	                            LEFT JOIN T_PUR_PROPPBOMENTRY S1 ON S.FSRCDETAILID=S1.FDETAILID
	                            WHERE UPPER(S.FSRCFORMID)='PUR_PROPPBOM' AND S1.FSRCDETAILID = T02.FDETAILID)
                            , 0
                            )) AS FBASERELATIONQTY         --已退数量
                             , T01.FDELETED                        --禁用
                             , T01.FSTATUS                         --状态
                               FROM T_PRD_PICKMTRL T01
                               LEFT JOIN T_PRD_PICKMTRLENTRY T02 ON T02.FINTERID = T01.FINTERID
                               LEFT JOIN T_BD_MATERIAL T05 ON T05.FINTERID = T02.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06 ON T06.FINTERID = T02.FUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07 ON T07.FINTERID = T01.FWORKSHOPID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08 on T02.FAUXPROPID = T08.FINTERID 
                           ) a WHERE FSTATUS = 40 AND FDELETED = 0 " + strFilter;
                    // Leaves the PRD_PICKMTRL template with the filter in sql.
                    break;
                // Lists T_PUR_PROPPBOM lines with their must, picked and remaining quantities.
                case "PUR_PROPPBOM":
                    // SRC1 and SRCENTRY1 are joined through T02's source IDs for every line. The
                    // CASE expressions use their bill type and supplier only when T02.FSRCFORMID
                    // equals 'PRD_PickMtrl', and give an empty string otherwise. Quantities come
                    // from T02 alone, with no return subqueries. FREMINANQTY is FMUSTQTY minus
                    // FPICKEDQTY, for example 40 and 12 give 28, and the base-unit remainder uses
                    // FBASEUNITQTY minus FPICKEDBASEQTY.
                    sql = @"SELECT
                           a.*
                           FROM
                           (
                             SELECT
                             CASE T02.FSRCFORMID
							 WHEN 'PRD_PickMtrl' THEN SRC1.FBILLTYPEID
							 ELSE ''
							 END FBILLTYPEID
                             , T01.FINTERID AS FSRCID              --源单内码
                             , T01.FBILLNO AS FSRCBILLNO           --源单编号
                             , T02.FENTRYID AS FSRCENTRYID         --源单行号
                             , T02.FDETAILID AS FSRCDETAILID       --源单行内码
                             , T02.FMOID AS FMOID                  --工单内码
                             , T02.FMOBILLNO AS FMOBILLNO          --工单编号
                             , T02.FMOENTRYSEQ AS FMOENTRYID       --工单行号
                             , T02.FMOENTRYID AS FMODETIALID       --工单行内码
                             , T02.FPPBOMID AS FPPBOMID            --生产用料清单内码
                             , T02.FPPBOMBILLNO AS FPPBOMBILLNO    --生产用料清单编码
                             , T02.FPPBOMENTRYSEQ AS FPPBOMENTRYID --生产用料清单行号
                             , T02.FPPBOMENTRYID AS FPPBOMDETAILID --生产用料清单表体内码
                             , T02.FMATERIALID                     --物料内码
                             , T02.FAUXPROPID                      --辅助属性
                             , T08.FNAME AS FAUXPROPNAME
                             , T02.FLOT                            --批次
                             , T02.FKFDATE                         --保质日期
							 ,CASE T02.FSRCFORMID
							 WHEN 'PRD_PickMtrl' THEN SRCENTRY1.FSUPPLYID
							 ELSE ''
							 END FSUPPLYID						   --供应商
                             , T05.FNUMBER AS FITEMNUMBER          --物料编号
                             , T05.FNAME AS FITEMNAME              --物料名称
                             , T05.FSPECIFICATION                  --规格型号
                             , T05.FISKFPERIOD                     --是否启用保质期
                             , T05.FKFPERIOD                       --保质天数
                             , T02.FUNITID                         --单位内码
                             , T06.FNUMBER AS FUNITNUMBER          --单位编号
                             , T06.FNAME AS FUNITNAME              --单位名称
                             , T01.FWORKSHOPID AS FDEPTID          --部门内码
                             , T07.FNUMBER AS FDEPTNUMBER          --部门编号
                             , T07.FNAME AS FDEPTNAME              --部门名称
                             , T01.FCOMPANYID                      --组织内码
                             , CONVERT(FLOAT,T02.FMUSTQTY) AS FAUXQTY         --总数量
                             , CONVERT(FLOAT,T02.FBASEUNITQTY) AS FBASEUNITQTY      --总数量
                             , CONVERT(FLOAT,T02.FPICKEDQTY) AS FRELATIONQTY             --已退数量
                             , CONVERT(FLOAT,T02.FPICKEDBASEQTY) AS FBASERELATIONQTY         --已退数量
							 , CONVERT(FLOAT,T02.FMUSTQTY -T02.FPICKEDQTY) AS FREMINANQTY--可退数量
							 , CONVERT(FLOAT,T02.FBASEUNITQTY-T02.FPICKEDBASEQTY) AS FBASEREMINANQTY--可退基本单位数量
                             , T01.FDELETED                        --禁用
                             , T01.FSTATUS                         --状态
                               FROM T_PUR_PROPPBOM T01
                               LEFT JOIN T_PUR_PROPPBOMENTRY T02 ON T02.FINTERID = T01.FINTERID
							   LEFT JOIN T_PRD_PICKMTRL SRC1 ON T02.FSRCID=SRC1.FINTERID
							   LEFT JOIN T_PRD_PICKMTRLENTRY SRCENTRY1 ON T02.FSRCDETAILID=SRCENTRY1.FDETAILID
                               LEFT JOIN T_BD_MATERIAL T05 ON T05.FINTERID = T02.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06 ON T06.FINTERID = T02.FUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07 ON T07.FINTERID = T01.FWORKSHOPID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08 on T02.FAUXPROPID = T08.FINTERID 
                           ) a WHERE FSTATUS = 40 AND FDELETED = 0 " + strFilter;
                    // Leaves the PUR_PROPPBOM template with the filter in sql.
                    break;
            }
            // Returns the built query, or an empty string when no case matched.
            return sql;
        }
    }
}
