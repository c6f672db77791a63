/*
 * Builds the text of SQL SELECT statements that read line rows of source bills, joined to their
 * header, material, unit, supplier and auxiliary-property rows, so that inbound and outbound stock
 * work can start from those lines. Each of the two static methods first assembles the same
 * optional filter from organisation, bill number and entry id. It then picks a query template by
 * the source type string and appends the filter after the fixed header conditions. Neither method
 * runs the query or keeps state: each returns the text, or an empty string when the source type
 * matches none of its cases.
 */
using System;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// Holds no fields and is not instantiated by this code; its two static methods are independent
    /// and may be called in any order.
    /// </summary>
    public  class STK_INSTOCK
    {
        /// <summary>
        /// Returns a query for lines that can still be received into stock, from a purchase order
        /// or a receive bill; any other sourceTranType, including null, leaves the result empty.
        /// The optional arguments only narrow the rows: an empty or whitespace organisation or bill
        /// number and an entryID of 0 or less each add no condition, so with all three unset every
        /// approved, undeleted line of that source type comes back.
        /// </summary>
        public static string InSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {

            // Stays empty unless a case below assigns it, which is how an unknown source type
            // yields an empty string.
            string sql = string.Empty;
            // Each piece begins with " AND" so it can be appended directly after the fixed WHERE
            // conditions in the templates; the text cannot stand as the first condition of a WHERE
            // clause.
            string strWhere = string.Empty;

            // Organisation filtering is on the header's company column, so every line of a
            // matching bill passes this test together.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // Single quotes are doubled so the value stays inside the SQL string literal, e.g.
                // A'B becomes 'A''B'.
                strWhere += " AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                // Filters on the header bill number, so all lines of that bill are returned unless
                // entryID also narrows them to one line.
                strWhere += " AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }

            // Zero is the default and negative values are treated the same way, adding no line
            // filter.
            if (entryID > 0)
            {
                // entryID is an int, so the formatted text is only digits; a value of 3 appends "
                // AND S.FENTRYID=3" and picks one line of the bill.
                strWhere += string.Format(" AND S.FENTRYID={0}", entryID);
            }
            // There is no default branch, so a type matching neither case, or a null type, skips
            // every assignment.
            switch (sourceTranType)
            {
                // The purchase order is its own order, so both the FSRC* and the FORDER* columns
                // in this query point at the same order header and line.
                case "PUR_PURCHASEORDER":
                    // Remaining quantity adds back what was returned: ordered 100, stocked in 60
                    // and returned 10 gives FREMINANQTY 100-60+10 = 50, and the base-unit column
                    // repeats this in base units. FKFDATE and FPAZEYFXM are blank constants here,
                    // so these rows carry the same column names that the receive-bill query fills
                    // from the line. The joins are LEFT, but the S2 conditions in WHERE drop any
                    // line whose header row is missing, since a null FSTATUS fails the comparison.
                    sql = @" 
                                SELECT 
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S2.FSETTLEID,
                                S2.FCHARGEID,
                                S2.FBILLTYPEID,
                                S2.FSETTLECURRID AS FCURRENCYID,
                                CONVERT(FLOAT,S2.FEXCHANGERATE) AS FEXCHANGERATE,
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S2.FBILLNO AS FORDERBILLNO,
                                S2.FINTERID AS FORDERINTERID,
                                S.FENTRYID AS FORDERENTRYID,
                                S.FDETAILID AS FORDERDETAILID,
                                CONVERT(FLOAT,S.FQTY) AS FAUXQTY,  --数量
                                CONVERT(FLOAT,S.FINSTOCKQTY) AS FINSTOCKQTY,  -- 累计入库数量
                                CONVERT(FLOAT,S.FQTY-S.FINSTOCKQTY + S.FMRBQTY) AS FREMINANQTY, --剩余数量
                                CONVERT(FLOAT,S.FBASEUNITQTY-S.FINSTOCKBASEQTY + S.FMRBBASEQTY) AS FBASEREMINANQTY, --剩余基本单位数量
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
                                '' AS FKFDATE,
                                '' AS FPAZEYFXM,
                                S3.FISBATCHMANAGE, --是否批次管理
                                S.FUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S5.FINTERID AS FSUPPLYID,  --供应商
                                S5.FNUMBER AS FSUPPLYNUMBER,--供应商代码
                                S5.FNAME AS FSUPPLYNAME, --供应商名称
                                S2.FCOMPANYID,
                                S2.FCOMPANYID as FDEMANDORGID  -- 需求组织
                                FROM T_PUR_POORDERENTRY S (nolock)
                                LEFT JOIN T_PUR_POORDER S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_SUPPLIER S5(nolock) ON S5.FINTERID=S2.FSUPPLYID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + strWhere + @"
                                ";
                    break;
                // Order references come from the receive line's own source fields rather than from
                // this bill's header.
                case "PUR_RECEIVEBILL":
                    // When FCHECKINCOMING is 0 the whole received quantity counts; otherwise only
                    // the good quantity does. For example, received 100, good 90 and already
                    // stocked 30 gives FREMINANQTY 70 without the check and 60 with it. FHISQTY
                    // sums the quantities of barcodes with FISOUT=1, grouped by purchase detail id
                    // and joined on this line's FDETAILID. ISNULL turns lines with no such barcode
                    // into 0 instead of null.
                    sql = @" 
                               SELECT
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S2.FSETTLEID,
                                S2.FCHARGEID,
                                S2.FSETTLECURRID AS FCURRENCYID,
                                CONVERT(FLOAT,S2.FEXCHANGERATE) AS FEXCHANGERATE,
                                S2.FDATE,
                                S2.FBILLTYPEID,
                                S2.FBILLNO AS  FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS  FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FSRCID as FORDERINTERID ,--订单内码
                                S.FSRCBILLNO as FORDERBILLNO ,--订单编号
                                S.FSRCDETAILID as FORDERDETAILID,--订单单表体内码
                                S.FSRCENTRYID as FORDERENTRYID,--订单单表体行号
                                CONVERT(FLOAT,CASE WHEN S.FCHECKINCOMING=0 THEN S.FACTRECEIVEQTY ELSE S.FGODQTY END) AS FAUXQTY,--数量
                                CONVERT(FLOAT,S.FINSTOCKQTY) AS FRELATIONQTY,  -- 累计入库数量
                                CONVERT(FLOAT,CASE WHEN S.FCHECKINCOMING=0 THEN S.FACTRECEIVEQTY-S.FINSTOCKQTY ELSE S.FGODQTY-S.FINSTOCKQTY END) AS FREMINANQTY,--剩余数量
                                S.FCHECKINCOMING,
                                CONVERT(FLOAT,CASE WHEN S.FCHECKINCOMING=0 THEN S.FBASEUNITQTY-S.FINSTOCKBASEQTY ELSE S.FGODBASEQTY-S.FINSTOCKBASEQTY END) AS FBASEREMINANQTY,--剩余基本单位数量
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
                                S.FKFDATE,
                                S3.FISBATCHMANAGE, --是否批次管理
                                S.FUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S5.FINTERID AS FSUPPLYID,  --供应商
                                S5.FNUMBER AS FSUPPLYNUMBER,--供应商代码
                                S5.FNAME AS FSUPPLYNAME, --供应商名称
                                S2.FCOMPANYID,S.FYFZXM as FPAZEYFXM, -- 研发项目
                                S2.FDEMANDORGID,
								S.FACTRECEIVEQTY,    --总数量
								ISNULL(S8.FQTY,0)  FHISQTY   --已扫入数量
                                FROM T_PUR_RECEIVEENTRY S (nolock)
                                LEFT JOIN T_PUR_RECEIVE S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_SUPPLIER S5(nolock) ON S5.FINTERID=S2.FSUPPLYID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
								LEFT JOIN (	SELECT T1.FPURDETAILID ,SUM(T2.FQTY)  FQTY
								  	  from T_BD_BARCODERS1 T1
										  JOIN T_BD_BARCODERS T2 ON T1.FBARCODE=T2.FBARCODE AND T2.FISOUT=1
								      GROUP BY FPURDETAILID
										  ) S8 ON S.FDETAILID=S8.FPURDETAILID
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0   " + strWhere + @"
                                ";
                    break;
            }

            // The filter values are embedded in the returned text itself, so no separate
            // parameters go with it.
            return sql;

        }
        /// <summary>
        /// Returns a query for lines that can still be returned to the supplier, from a purchase
        /// order, a return application, a stock-in bill or a receive bill; other types, including
        /// null, give an empty string. The filter arguments are handled by the same steps as in
        /// InSoureBillData, so the two copies have to be changed together for both directions to
        /// filter alike.
        /// </summary>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {

            string sql = string.Empty;
            // Holds the same " AND"-prefixed conditions as in the inbound method and is appended
            // after the fixed WHERE conditions of whichever template is chosen.
            string strWhere = string.Empty;

            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // Doubling single quotes keeps the organisation value inside its string literal.
                strWhere += " AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                // Matches the header bill number, returning every line of that bill unless entryID
                // is also given.
                strWhere += " AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }

            // Values of 0 or less leave the query covering all lines of the matching bills.
            if (entryID > 0)
            {
                // The int formats as plain digits, e.g. 5 gives " AND S.FENTRYID=5".
                strWhere += string.Format(" AND S.FENTRYID={0}", entryID);
            }
            // No default branch here either, so an unmatched type returns the empty string.
            switch (sourceTranType)
            {
                case "PUR_PURCHASEORDER":
                    // Returnable quantity is ordered minus returned; for example, ordered 100 and
                    // returned 15 gives 85. The base-unit column instead starts from the base
                    // quantity stocked in, so the two remaining columns can differ when not
                    // everything ordered was received. FMRBQTY appears both as FRELATIONQTY and
                    // under its own name.
                    sql = @" 
                                SELECT
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S2.FBILLTYPEID,
                                S2.FSETTLECURRID AS FCURRENCYID,
                                CONVERT(FLOAT,S2.FEXCHANGERATE) AS FEXCHANGERATE,
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S2.FBILLNO AS FORDERBILLNO,
                                S2.FINTERID AS FORDERINTERID,
                                S.FENTRYID AS FORDERENTRYID,
                                S.FDETAILID AS FORDERDETAILID,
                                CONVERT(FLOAT,S.FQTY) AS FAUXQTY,  --数量
                                CONVERT(FLOAT,S.FMRBQTY) AS FRELATIONQTY,  -- 已退数量
                                CONVERT(FLOAT,S.FQTY-S.FMRBQTY) AS FREMINANQTY, --可退数量
                                CONVERT(FLOAT,S.FINSTOCKBASEQTY-S.FMRBBASEQTY) AS FBASEREMINANQTY, --剩余基本单位数量
                                S.FMRBQTY,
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
                                '' AS FKFDATE,
                                S3.FISBATCHMANAGE, --是否批次管理
                                S.FUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S5.FINTERID AS FSUPPLYID,  --供应商
                                S5.FNUMBER AS FSUPPLYNUMBER,--供应商代码
                                S5.FNAME AS FSUPPLYNAME, --供应商名称
                                S2.FCOMPANYID
                                FROM T_PUR_POOrderEntry S (nolock)
                                LEFT JOIN T_PUR_POORDER S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_SUPPLIER S5(nolock) ON S5.FINTERID=S2.FSUPPLYID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + strWhere + @"
                                ";
                    break;
                // Return application lines carry their own order references, which are copied as
                // they stand.
                case "PUR_MOBPURRETURN":
                    // Remaining is the requested return quantity minus what has already been
                    // returned; for example, applied 20 and returned 8 gives 12. The base-unit
                    // column subtracts returned base quantity from the line's base quantity.
                    sql = @" 
                                SELECT
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S2.FBILLTYPEID,
                                S2.FCURRENCYID,
                                CONVERT(FLOAT,S2.FEXCHANGERATE) AS FEXCHANGERATE,
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FORDERINTERID as FORDERINTERID ,--订单内码
                                S.FORDERBILLNO as FORDERBILLNO ,--订单编号
                                S.FORDERDETAILID as FORDERDETAILID,--订单单表体内码
                                S.FORDERENTRYID as FORDERENTRYID,--订单单表体行号
                                CONVERT(FLOAT,S.FMRAPPQTY) AS FAUXQTY,  --申请退料数量
                                CONVERT(FLOAT,S.FMRBQTY) AS FRELATIONQTY,  -- 退料数量
                                CONVERT(FLOAT,S.FMRAPPQTY-S.FMRBQTY) AS FREMINANQTY, --剩余数量
                                CONVERT(FLOAT,S.FBASEUNITQTY-S.FMRBBASEQTY) AS FBASEREMINANQTY, --剩余数量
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
                                '' AS FKFDATE,
                                S3.FISBATCHMANAGE, --是否批次管理
                                S.FUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S5.FINTERID AS FSUPPLYID,  --供应商
                                S5.FNUMBER AS FSUPPLYNUMBER,--供应商代码
                                S5.FNAME AS FSUPPLYNAME, --供应商名称
                                S2.FCOMPANYID
                                FROM T_PUR_MRAPPENTRY S (nolock)
                                LEFT JOIN T_PUR_MRAPP S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_SUPPLIER S5(nolock) ON S5.FINTERID=S2.FSUPPLYID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + strWhere + @"
                                ";
                    break;
                // Stock-in lines are the source here, with their order references read from the
                // line.
                case "STK_INSTOCK":
                    // FREMINANQTY equals the actually received FREALQTY, the same value as
                    // FRELATIONQTY, with nothing deducted; only the base-unit column subtracts
                    // returns. That subtraction sums FBASEUNITQTY of T_PUR_MRBENTRY rows whose
                    // FSRCDETAILID is this line's FDETAILID: base 50 with return rows of 20 and 5
                    // gives 25. The inner ISNULL makes a line with no returns count them as 0, and
                    // the outer ISNULL turns a null result into 0.
                    sql = @" 
                                SELECT
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S2.FBILLTYPEID,
                                S2.FCURRENCYID,
                                CONVERT(FLOAT,S2.FEXCHANGERATE) AS FEXCHANGERATE,
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FORDERINTERID ,--订单内码
                                S.FORDERBILLNO ,--订单编号
                                S.FORDERDETAILID,--订单单表体内码
                                S.FORDERENTRYID,--订单单表体行号
                                CONVERT(FLOAT,S.FMUSTQTY) AS FAUXQTY,  --应收数量
                                CONVERT(FLOAT,S.FREALQTY) AS FRELATIONQTY,  -- 实收数量
                                CONVERT(FLOAT,S.FREALQTY) AS FREMINANQTY, --剩余数量
                                CONVERT(FLOAT,ISNULL((S.FBASEUNITQTY - (SELECT ISNULL(SUM(FBASEUNITQTY), 0) FROM T_PUR_MRBENTRY WHERE FSRCDETAILID = S.FDETAILID)),0)) AS FBASEREMINANQTY, --剩余数量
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
                                S.FKFDATE,
                                S3.FISBATCHMANAGE, --是否批次管理
                                S.FUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S5.FINTERID AS FSUPPLYID,  --供应商
                                S5.FNUMBER AS FSUPPLYNUMBER,--供应商代码
                                S5.FNAME AS FSUPPLYNAME, --供应商名称
                                S2.FCOMPANYID
                                FROM T_STK_INSTOCKENTRY S (nolock)
                                LEFT JOIN T_STK_INSTOCK S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_SUPPLIER S5(nolock) ON S5.FINTERID=S2.FSUPPLYID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + strWhere + @"
                                ";
                    break;
                // Receive lines again take their order references from the line's source fields.
                case "PUR_RECEIVEBILL":
                    // With FCHECKINCOMING 0 the whole received quantity is the starting point, and
                    // both what was stocked in and what was returned are taken off. Otherwise the
                    // returnable part is received minus good quantity, less returns already made.
                    // With the check: received 100, good 90 and returned 4 gives FAUXQTY 10 and
                    // FREMINANQTY 6. Without it, the same line with 70 stocked in gives FAUXQTY
                    // 100 and FREMINANQTY 26.
                    sql = @" 
                                SELECT
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S2.FBILLTYPEID,
                                S2.FSETTLECURRID AS FCURRENCYID,
                                CONVERT(FLOAT,S2.FEXCHANGERATE) AS FEXCHANGERATE,
                                S2.FDATE,
                                S2.FBILLNO AS  FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS  FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FSRCID as FORDERINTERID ,--订单内码
                                S.FSRCBILLNO as FORDERBILLNO ,--订单编号
                                S.FSRCDETAILID as FORDERDETAILID,--订单单表体内码
                                S.FSRCENTRYID as FORDERENTRYID,--订单单表体行号
                                CONVERT(FLOAT,CASE WHEN S.FCHECKINCOMING=0 THEN S.FACTRECEIVEQTY ELSE S.FACTRECEIVEQTY-S.FGODQTY END) AS FAUXQTY,--申请退料数量
                                CONVERT(FLOAT,S.FRETURNQTY) AS FRELATIONQTY,  -- 累计退料数量
                                CONVERT(FLOAT,CASE WHEN S.FCHECKINCOMING=0 THEN S.FACTRECEIVEQTY-S.FINSTOCKQTY-S.FRETURNQTY ELSE S.FACTRECEIVEQTY-S.FGODQTY-S.FRETURNQTY END) AS FREMINANQTY,--剩余数量
                                CONVERT(FLOAT,CASE WHEN S.FCHECKINCOMING=0 THEN S.FBASEUNITQTY-S.FINSTOCKBASEQTY-S.FRETURNBASEQTY ELSE S.FBASEUNITQTY-S.FGODBASEQTY-S.FRETURNBASEQTY END) AS FBASEREMINANQTY,--剩余基本单位数量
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
                                S.FKFDATE,
                                S3.FISBATCHMANAGE, --是否批次管理
                                S.FUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S5.FINTERID AS FSUPPLYID,  --供应商
                                S5.FNUMBER AS FSUPPLYNUMBER,--供应商代码
                                S5.FNAME AS FSUPPLYNAME, --供应商名称
                                S2.FCOMPANYID
                                FROM T_PUR_RECEIVEENTRY S (nolock)
                                LEFT JOIN T_PUR_RECEIVE S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_SUPPLIER S5(nolock) ON S5.FINTERID=S2.FSUPPLYID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + strWhere + @"
                                ";
                    break;
            }

            // Either one of the four templates with the filter appended, or the initial empty
            // string.
            return sql;

        }
    }
}
