/*
 * Builds SQL Server query text that lists the approved, undeleted lines of a source document with
 * their material, unit, customer, warehouse, location, auxiliary property, department and owner
 * details, for miscellaneous stock movements. Each method first turns the optional organization,
 * bill number and line number into an " AND ..." fragment. It then chooses a query by
 * sourceTranType and splices the fragment right after the fixed WHERE conditions. The text is
 * returned for the caller to execute, and an unmatched sourceTranType gives an empty string. The
 * two static methods share no state.
 */
using System;
using System.Text;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// 杂项领料单
    /// </summary>
    public class STK_MISCELLANEOUS
    {
        /// <summary>
        /// 查询入库源单数据
        /// </summary>
        /// <param name="orgID">当前组织</param>
        /// <param name="sourceTranType">单据类型</param>
        /// <param name="sourceBillNO">单据编号</param>
        /// <param name="entryID">行号</param>
        /// <returns></returns>
        public static string InSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            // Holds the query text to return; it starts empty, which is what the caller receives
            // when no query is selected.
            string mysqlCmd = string.Empty;


            // Collects optional filter clauses. Each one begins with " AND", so the fragment only
            // works after an existing WHERE condition, and any query using it must define aliases
            // S2 (header) and S (line).
            StringBuilder sbOrderWhere = new StringBuilder();

            // A null, empty or whitespace-only orgID adds no company filter. Otherwise single
            // quotes are doubled, so a value such as O'1 becomes 'O''1' and stays inside one SQL
            // string literal.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                sbOrderWhere.Append(" AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'");
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                sbOrderWhere.Append(" AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'");
            }
            // Only positive line numbers filter; the default 0 or any negative value keeps every
            // line. The int is formatted directly without quotes, e.g. 5 gives " AND
            // S.FENTRYID=5".
            if (entryID > 0)
            {
                sbOrderWhere.AppendFormat(" AND S.FENTRYID={0}", entryID);
            }
            switch (sourceTranType)
            {

            }
            return mysqlCmd;
        }

        /// <summary>
        /// 查询出库源单数据
        /// </summary>
        /// <param name="orgID">当前组织</param>
        /// <param name="sourceTranType">单据类型</param>
        /// <param name="sourceBillNO">单据编号</param>
        /// <param name="entryID">行号</param>
        /// <returns></returns>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            // Stays empty unless sourceTranType is STK_OUTSTOCKAPPLY or STK_MISDELIVERY; any other
            // value, including null, falls through the switch and returns string.Empty.
            string mysqlCmd = string.Empty;
            // Here the fragment uses T01 for the header and T02 for the line, matching the aliases
            // in both queries below.
            StringBuilder sbOrderWhere = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                sbOrderWhere.Append(" AND T01.FCOMPANYID='" + orgID.Replace("'", "''") + "'");
            }
            // Whitespace counts as absent, so the default "" returns lines of every matching bill
            // in the organization.
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                sbOrderWhere.Append(" AND T01.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'");
            }
            // T02 is LEFT JOINed, so a header without lines would yield one row of null line
            // columns; when a line number is given, this condition drops such rows.
            if (entryID > 0)
            {
                sbOrderWhere.AppendFormat(" AND T02.FENTRYID={0}", entryID);
            }
            switch (sourceTranType)
            {
                // Source is an outbound stock application. The inner query reads header T01 and
                // lines T02, and the outer query over derived table A derives the quantity columns
                // from them.
                case "STK_OUTSTOCKAPPLY":
                    // The quantity basis depends on FCHECKOTHER: when it is 0 the applied FQTY is
                    // used, otherwise the inspected FGOODQTY. Example: FQTY 10, FGOODQTY 8 and
                    // FOUTQTY 4 give a remainder of 6 when FCHECKOTHER is 0, else 4. FOUTQTY and
                    // FOUTBASEQTY sum the T_STK_MISDELIVERYENTRY rows whose FSRCDETAILID is this
                    // line's FDETAILID, and ISNULL makes a line with no deliveries 0. Owner
                    // columns come from organization or supplier by FOWNERTYPEID, and any other
                    // type reads the customer join T6. The filter sits inside A, so it restricts
                    // rows before the outer calculations.
                    mysqlCmd = @"    SELECT *,
                       CONVERT(FLOAT,CASE WHEN FCHECKOTHER=0 THEN FQTY ELSE FGOODQTY END) AS FAUXQTY,--数量
                       CONVERT(FLOAT,FOUTQTY) AS FRELATIONQTY,  -- 累计出库数量
                       CONVERT(FLOAT,CASE WHEN FCHECKOTHER=0 THEN FQTY-FOUTQTY ELSE FGOODQTY-FOUTQTY END) AS FREMINANQTY,--剩余数量
                       CONVERT(FLOAT,CASE WHEN FCHECKOTHER=0 THEN FBASEUNITQTY-FOUTBASEQTY ELSE FGOODBASEQTY-FOUTBASEQTY END) AS FBASEREMINANQTY --剩余基本单位数量
                      FROM
                        (           SELECT 
                                    T01.FBILLTYPEID,
                                    T01.FNOTE,
                                    T01.FDATE,
                                    T01.FINTERID AS FSRCID,--源单内码
                                    T01.FBILLNO AS FSRCBILLNO,--源单编号
                                    T01.FCUSTID,--客户
                                    T01.FYFXM AS FPAZEYFXM,        --研发项目
                                    T01.F_ORA_BASE as FPICKERID,   --领料人
                                    T02.FDETAILID AS FSRCDETAILID,--源单行内码
                                    T02.FENTRYID AS FSRCENTRYID,--源单行号
                                    T02.FCHECKOTHER,--其他检验
                                    CONVERT(FLOAT,ISNULL((SELECT SUM(FQTY) FROM T_STK_MISDELIVERYENTRY WHERE FSRCDETAILID=T02.FDETAILID),0)) AS FOUTQTY,  --累计出库数量
                                    CONVERT(FLOAT,ISNULL((SELECT SUM(FBASEUNITQTY) FROM T_STK_MISDELIVERYENTRY WHERE FSRCDETAILID=T02.FDETAILID),0)) AS FOUTBASEQTY,  --累计出库基本数量
                                    CONVERT(FLOAT, T02.FQTY) AS FQTY,--申请数量
                                    CONVERT(FLOAT,T02.FBASEUNITQTY) AS FBASEUNITQTY,
                                    CONVERT(FLOAT,T02.FGOODQTY) AS FGOODQTY,--检验合格数量(可出库数量)
                                    CONVERT(FLOAT,T02.FGOODBASEQTY) AS FGOODBASEQTY,
                                    T02.FLOT ,--批次
                                    T02.FSTOCKID,--出货仓库内码
                                    T02.FSTOCKLOCID,--出货仓位内码
                                    T02.FAUXPROPID,--辅助属性
                                    T02.FKFDATE,--保质期
                                    T02.FMATERIALID,--物料内码
                                    T03.FNUMBER AS FITEMNUMBER,--物料编号
                                    T03.FNAME AS FITEMNAME,--物料名称
                                    T03.FSPECIFICATION,--物料规格型号
                                    T03.FISBATCHMANAGE,--是否启用批号管理
                                    T03.FISKFPERIOD,--是否启用保质期
                                    T03.FKFPERIOD,--保质期限
                                    T03.FKFUNIT,--保质期单位
                                    T03.FBASEUNITID,--基本单位
                                    T02.FUNITID,--常用单位内码
                                    T04.FNUMBER AS FUNITNUMBER,--常用单位编号
                                    T04.FNAME AS FUNITNAME,--常用单位名称
                                    T05.FNUMBER AS FCUSTNUMBER, --客户编号
                                    T05.FNAME AS FCUSTNAME,--客户名称
                                    T06.FNUMBER AS FSTOCKNUMBER,--仓库编号
                                    T06.FNAME AS FSTOCKNAME,--仓库名称
                                    T06.FISOPENLOCATION,--是否启用仓位
                                    T07.FNAME AS FSTOCKLOCNAME,--仓位名称
                                    T08.FNAME AS FAUXPROPNAME,--辅助属性名称
                                    T01.FDEPTID,--部门内码
                                    T09.FNUMBER AS FDEPTNUMBER,--部门编号
                                    T09.FNAME AS FDEPTNAME,--部门名称
								    T02.FOWNERTYPEID, --货主
									CASE WHEN T02.FOWNERTYPEID='ORG_Organizations' THEN T7.FINTERID WHEN T02.FOWNERTYPEID='BD_SUPPLIER' THEN T8.FINTERID ELSE T6.FINTERID END as FOWNERNO , --货主代码
                                    CASE WHEN T02.FOWNERTYPEID='ORG_Organizations' THEN T7.FNAME WHEN T02.FOWNERTYPEID='BD_SUPPLIER' THEN T8.FNAME ELSE T6.FNAME END as FOWNERNAME    --货主名称
                                    FROM T_STK_OUTSTOCKAPPLY T01
                                    LEFT JOIN T_STK_OUTSTOCKAPPLYENTRY T02 ON T01.FINTERID =T02.FINTERID 
                                    LEFT JOIN T_BD_MATERIAL T03 ON T02.FMATERIALID=T03.FINTERID 
                                    LEFT JOIN T_BD_UNIT T04 ON T04.FINTERID= T02.FUNITID
                                    LEFT JOIN T_BD_CUSTOMER T05 ON T05.FINTERID= T01.FCUSTID
                                    LEFT JOIN T_BD_STOCK T06 ON T06.FINTERID=T02.FSTOCKID
                                    LEFT JOIN T_BAS_FLEXVALUESDETAIL T07 ON T02.FSTOCKLOCID = T07.FINTERID
	                                LEFT JOIN T_BD_FLEXSITEMDETAILV T08 ON T02.FAUXPROPID =T08.FINTERID
                                    LEFT JOIN T_BD_DEPARTMENT T09 ON T09.FINTERID=T01.FDEPTID
									LEFT JOIN T_BD_CUSTOMER T6 on T02.FOWNERID = T6.FINTERID 
									LEFT JOIN SYS_ORGSTRUCTURE T7 on T02.FOWNERID = T7.FINTERID 
									LEFT JOIN T_BD_SUPPLIER T8 on T02.FOWNERID = T8.FINTERID 
                                    WHERE T01.FSTATUS=40 AND T01.FDELETED=0 " + sbOrderWhere.ToString()
                                + @"
                                ) A
                                ";
                    break;
                // Source is an existing miscellaneous delivery. There is no derived table, and the
                // quantities come straight from stored line columns.
                case "STK_MISDELIVERY":
                    // The remaining quantity is FQTY minus the stored FJOINQTY, e.g. 12 - 5 = 7,
                    // and the base-unit remainder pairs FBASEUNITQTY with FBASEJOINQTY the same
                    // way. Unlike the application case, nothing here sums other tables. The
                    // header's FCUSTOMERID is exposed as FCUSTID, so both cases return the same
                    // column name. The filter fragment becomes the last part of the WHERE clause.
                    mysqlCmd = @"SELECT 
                                T01.FBILLTYPEID,
                                T01.FNOTE,
                                T01.FDATE,
                                T01.FINTERID AS FSRCID,--源单内码
                                T01.FBILLNO AS FSRCBILLNO,--源单编号
                                T01.FCUSTOMERID AS FCUSTID,--客户
                                T02.FDETAILID AS FSRCDETAILID,--源单行内码
                                T02.FENTRYID AS FSRCENTRYID,--源单行号
                                CONVERT(FLOAT,T02.FJOINQTY) AS FRELATIONQTY,  --累计退货数量
                                CONVERT(FLOAT,T02.FBASEJOINQTY) AS FBASEJOINQTY,  --累计退货基本数量
                                CONVERT(FLOAT,T02.FQTY) AS FAUXQTY,--数量
                                CONVERT(FLOAT,T02.FBASEUNITQTY) AS FBASEUNITQTY,
                                CONVERT(FLOAT,T02.FQTY-T02.FJOINQTY) AS FREMINANQTY,--剩余数量
                                CONVERT(FLOAT,T02.FBASEUNITQTY-T02.FBASEJOINQTY) AS FBASEREMINANQTY, --剩余基本单位数量
                                T02.FLOT ,--批次
                                T02.FSTOCKID,--出货仓库内码
                                T02.FSTOCKLOCID,--出货仓位内码
                                T02.FAUXPROPID,--辅助属性
                                T02.FKFDATE,--保质期
                                T02.FMATERIALID,--物料内码
                                T03.FNUMBER AS FITEMNUMBER,--物料编号
                                T03.FNAME AS FITEMNAME,--物料名称
                                T03.FSPECIFICATION,--物料规格型号
                                T03.FISBATCHMANAGE,--是否启用批号管理
                                T03.FISKFPERIOD,--是否启用保质期
                                T03.FKFPERIOD,--保质期限
                                T03.FKFUNIT,--保质期单位
                                T03.FBASEUNITID,--基本单位
                                T02.FUNITID,--常用单位内码
                                T04.FNUMBER AS FUNITNUMBER,--常用单位编号
                                T04.FNAME AS FUNITNAME,--常用单位名称
                                T05.FNUMBER AS FCUSTNUMBER, --客户编号
                                T05.FNAME AS FCUSTNAME,--客户名称
                                T06.FNUMBER AS FSTOCKNUMBER,--仓库编号
                                T06.FNAME AS FSTOCKNAME,--仓库名称
                                T06.FISOPENLOCATION,--是否启用仓位
                                T07.FNAME AS FSTOCKLOCNAME,--仓位名称
                                T08.FNAME AS FAUXPROPNAME,--辅助属性名称
                                T01.FDEPTID,--部门内码
                                T09.FNUMBER AS FDEPTNUMBER,--部门编号
                                T09.FNAME AS FDEPTNAME,--部门名称
								T02.FOWNERTYPEID, --货主
								CASE WHEN T02.FOWNERTYPEID='ORG_Organizations' THEN T7.FINTERID WHEN T02.FOWNERTYPEID='BD_SUPPLIER' THEN T8.FINTERID ELSE T6.FINTERID END as FOWNERNO , --货主代码
                                CASE WHEN T02.FOWNERTYPEID='ORG_Organizations' THEN T7.FNAME WHEN T02.FOWNERTYPEID='BD_SUPPLIER' THEN T8.FNAME ELSE T6.FNAME END as FOWNERNAME    --货主名称
                                FROM T_STK_MISDELIVERY T01
                                LEFT JOIN T_STK_MISDELIVERYENTRY T02 ON T01.FINTERID =T02.FINTERID 
                                LEFT JOIN T_BD_MATERIAL T03 ON T02.FMATERIALID=T03.FINTERID 
                                LEFT JOIN T_BD_UNIT T04 ON T04.FINTERID= T02.FUNITID
                                LEFT JOIN T_BD_CUSTOMER T05 ON T05.FINTERID= T01.FCUSTOMERID
                                LEFT JOIN T_BD_STOCK T06 ON T06.FINTERID=T02.FSTOCKID
                                LEFT JOIN T_BAS_FLEXVALUESDETAIL T07 ON T02.FSTOCKLOCID = T07.FINTERID
	                            LEFT JOIN T_BD_FLEXSITEMDETAILV T08 ON T02.FAUXPROPID =T08.FINTERID
                                LEFT JOIN T_BD_DEPARTMENT T09 ON T09.FINTERID=T01.FDEPTID
								LEFT JOIN T_BD_CUSTOMER T6 on T02.FOWNERID = T6.FINTERID 
							    LEFT JOIN SYS_ORGSTRUCTURE T7 on T02.FOWNERID = T7.FINTERID 
						    	LEFT JOIN T_BD_SUPPLIER T8 on T02.FOWNERID = T8.FINTERID 
                                WHERE T01.FSTATUS=40 AND T01.FDELETED=0 " + sbOrderWhere.ToString()
                                + @"
                                ";
                    break;

            }
            // Returns the selected query, or string.Empty for an unmatched type.
            return mysqlCmd;
        }
    }
}
