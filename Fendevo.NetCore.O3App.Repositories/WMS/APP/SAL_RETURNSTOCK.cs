/*
 * Builds SQL SELECT text for reading the source-document lines of a sales return, but does not run
 * it. InSoureBillData covers sales orders, return notices and sales outbound documents, and
 * OutSoureBillData covers sales orders and delivery notices. Both methods first build the same
 * filter fragment from organisation, bill number, entry ID and the kit flag. They then pick one
 * query template by sourceTranType and splice the fragment into its WHERE clause with
 * string.Format. Every template joins the entry table to its header, material, unit, customer and
 * auxiliary-property tables, keeps only headers with FSTATUS 40 and FDELETED 0, and returns shared
 * column names such as FSRCBILLNO, FAUXQTY, FRELATIONQTY and FREMINANQTY.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// 销售退货单
    /// </summary>
    public class SAL_RETURNSTOCK
    {
        #region 上游单据数据获取
        /// <summary>
        /// 当目标单为销售退货单时的源单据数据获取，可上下游单据都可以调用
        /// </summary>
        /// <param name="orgID">组织编码</param>
        /// <param name="sourceTranType">平台单据类型</param>
        /// <param name="sourceBillNO">平台源单编号</param>
        /// <param name="entryID">源单行ID</param>
        /// <param name="isSuit">是否含套件：true表示含套件；其它为不含套件</param>
        /// <returns></returns>
        public static string InSoureBillData(string orgID,string sourceTranType, string sourceBillNO = "", int entryID = 0, bool isSuit = false)
        {
            // Stays empty unless sourceTranType equals one of the literals tested below, so a null
            // or unlisted type makes the method return an empty string instead of a query.
            string result = string.Empty;

            // Each clause begins with " AND " so the fragment can follow the fixed header
            // conditions directly; with no filters it stays empty and the query returns every
            // qualifying line.
            string where = string.Empty;
            // Single quotes are doubled so the value stays inside the SQL literal, e.g. A'1 is
            // written as 'A''1'; a null, empty or whitespace organisation adds no company
            // condition.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                where = where + " AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            // Matches the header bill number exactly, with the same quote doubling.
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                where = where + " AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }
            // entryID is an int and is written unquoted; zero or negative values, including the
            // default 0, leave the line filter off so all lines of the bill come back.
            if (entryID > 0)
            {
                where += string.Format(" AND S.FENTRYID={0}", entryID);
            }
            // With isSuit false, the default, only rows whose FROWTYPE is 'Standard' are kept;
            // passing true drops the condition and rows of every row type are returned.
            if (!isSuit)
            {
                where += " AND S.FROWTYPE='Standard'";
            }

            #region 上游销售订单
            // The branches compare against distinct literals, so at most one of them assigns
            // result.
            if (sourceTranType == "SAL_SALEORDER")  //上游销售订单
            {
                // Sales order line as return source: FAUXQTY is the outbound quantity,
                // FRELATIONQTY the quantity already returned, and FREMINANQTY their difference,
                // e.g. 10 shipped and 3 returned leaves 7 returnable; the base-unit remainder uses
                // the base-unit counterparts. The order is reported as both source and order, so
                // FSRCID equals FORDERINTERID and FSRCDETAILID equals FORDERDETAILID, and
                // FCONSIGNDATE is exposed as FKFDATE.
                result = string.Format(@"
                                SELECT
                                S.FBOMID,
                                S.FROWTYPE,
                                S.FROWID,
                                S.FPARENTMATID,
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S.FCONSIGNDATE AS FKFDATE,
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
                                CONVERT(FLOAT,S.FSTOCKOUTQTY) AS FAUXQTY,  --数量
                                CONVERT(FLOAT,S.FRETURNQTY) AS FRELATIONQTY,  --累计出库数量
                                CONVERT(FLOAT,S.FSTOCKOUTQTY - S.FRETURNQTY) AS FREMINANQTY, --剩余数量
                                CONVERT(FLOAT,S.FSTOCKOUTBASEQTY-S.FRETURNBASEQTY) AS FBASEREMINANQTY, --剩余数量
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
                                S5.FINTERID AS FCUSTID,  --客户内码
                                S5.FNUMBER AS FCUSTNUMBER,--客户代码
                                S5.FNAME AS FCUSTNAME, --客户名称
                                S2.FCOMPANYID
                                FROM T_SAL_ORDERENTRY S(nolock)
                                LEFT JOIN T_SAL_ORDER S2(nolock) ON S2.FINTERID = S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID = S3.FINTERID
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID
                                LEFT JOIN T_BD_CUSTOMER S5(nolock) ON S5.FINTERID = S2.FCUSTOMERID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS = 40 AND S2.FDELETED = 0 {0}
                                ORDER BY S.FENTRYID",where);
            }
            #endregion

            #region 上游退货通知单
            // Return notices are matched by this exact type string only.
            if (sourceTranType == "SAL_RETURNNOTICE")  //上游退货通知单
            {
                // Return notice as source, with the order links copied from the entry's own
                // FORDER* columns. When FISRETURNCHECK is 0, FAUXQTY is FQTY and the remainder is
                // FQTY minus FBCOMMITQTY. Otherwise FAUXQTY is qualified plus unqualified
                // quantity, and the remainder is FQTY minus FBCOMMITQTY only if T_BD_QM_CL holds a
                // row for this detail with FLAUTYPE '10', FQCSTATE '3' and FSTATUS 40, and 0 if
                // not. Example: FQTY 10, committed 4, check on and no such row gives 0 rather than
                // 6.
                result = string.Format(@"
                                SELECT
                                S.FBOMID,
                                S.FROWTYPE,
                                S.FROWID,
                                S.FPARENTMATID,
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S.FFETCHDATE AS FKFDATE,
                                S2.FBILLTYPEID,
                                S2.FSETTLECURRID AS FCURRENCYID,
                                CONVERT(FLOAT,S2.FEXCHANGERATE) AS FEXCHANGERATE,
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FORDERINTERID,
                                S.FORDERBILLNO,
                                S.FORDERDETAILID,
                                S.FORDERENTRYID,
                                CONVERT(FLOAT,CASE WHEN S.FISRETURNCHECK=0 THEN S.FQTY ELSE S.FQUALIFIEDQTY+S.FUNQUALIFIEDQTY END) AS FAUXQTY,--数量
                                CONVERT(FLOAT,S.FBCOMMITQTY) AS FRELATIONQTY,  -- 累计退料数量
                                CONVERT(FLOAT,CASE WHEN S.FISRETURNCHECK=0 THEN S.FQTY-S.FBCOMMITQTY ELSE CASE WHEN EXISTS (SELECT FINTERID FROM T_BD_QM_CL WHERE FLAUTYPE='10' AND FSRCDETAILID=S.FDETAILID AND FQCSTATE='3' AND FSTATUS=40) THEN S.FQTY-S.FBCOMMITQTY ELSE 0 END END) AS FREMINANQTY,--剩余退料数量
                                CONVERT(FLOAT,CASE WHEN S.FISRETURNCHECK=0 THEN S.FBASEUNITQTY-S.FBCOMMITBASEQTY ELSE  CASE WHEN EXISTS (SELECT FINTERID FROM T_BD_QM_CL WHERE FLAUTYPE='10' AND FSRCDETAILID=S.FDETAILID AND FQCSTATE='3' AND FSTATUS=40) THEN S.FBASEUNITQTY-S.FBCOMMITBASEQTY ELSE 0 END END) AS FBASEREMINANQTY,--剩余基本单位退料数量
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
                                S5.FINTERID AS FCUSTID,  --客户内码
                                S5.FNUMBER AS FCUSTNUMBER,--客户代码
                                S5.FNAME AS FCUSTNAME, --客户名称
                                S2.FCOMPANYID
                                FROM T_SAL_RETURNNOTICEENTRY S(nolock)
                                LEFT JOIN T_SAL_RETURNNOTICE S2(nolock) ON S2.FINTERID = S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID = S3.FINTERID
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID
                                LEFT JOIN T_BD_CUSTOMER S5(nolock) ON S5.FINTERID = S2.FRETCUSTID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS = 40 AND S2.FDELETED = 0 {0}
                                ORDER BY S.FENTRYID",where);
            }
            #endregion

            #region 上游销售出库单
            // The plain and the _SUIT type strings run the same outbound query; which row types
            // appear depends only on isSuit through the FROWTYPE filter.
            if (sourceTranType == "SAL_OUTSTOCK" || sourceTranType== "SAL_OUTSTOCK_SUIT")  //上游销售出库单
            {
                // Outbound entries are read in an inner query and the remainders are computed in
                // the outer one, because the aliases FAUXQTY and FRELATIONQTY cannot be referenced
                // in the SELECT that defines them; for the same reason the ORDER BY uses the alias
                // FSRCENTRYID. Returned quantities are summed from every T_SAL_RETURNSTOCKENTRY
                // row whose FSRCDETAILID equals the outbound detail ID, and ISNULL turns no rows
                // into 0. Example: FREALQTY 8 with returns of 2 and 3 gives FREMINANQTY 3.
                result = string.Format(@"
                                     SELECT
                                    S.*,
                                    CONVERT(FLOAT,S.FAUXQTY-S.FRELATIONQTY) AS FREMINANQTY, --剩余可退货数量
                                    CONVERT(FLOAT,S.FBASEUNITQTY-S.FBASERELATIONQTY) AS FBASEREMINANQTY --剩余可退货数量
                                    FROM 
                                    (
                                        SELECT
                                        S.FBOMID,
                                        S.FROWTYPE,
                                        S.FROWID,
                                        S.FPARENTMATID,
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
                                        S.FORDERINTERID,
                                        S.FORDERBILLNO,
                                        S.FORDERDETAILID,
                                        S.FORDERENTRYID,
                                        CONVERT(FLOAT,S.FBASEUNITQTY) AS FBASEUNITQTY,
                                        CONVERT(FLOAT,S.FREALQTY) AS FAUXQTY,  --实发数量
                                        S.FKFDATE,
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
                                        S5.FINTERID AS FCUSTID,  --客户内码
                                        S5.FNUMBER AS FCUSTNUMBER,--客户代码
                                        S5.FNAME AS FCUSTNAME, --客户名称
                                        S2.FCOMPANYID,
                                        CONVERT(FLOAT,ISNULL((SELECT SUM(FREALQTY) FROM T_SAL_RETURNSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FRELATIONQTY,  --累计退货数量
                                        CONVERT(FLOAT,ISNULL((SELECT SUM(FBASEUNITQTY) FROM T_SAL_RETURNSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FBASERELATIONQTY  --累计退货数量
                                        FROM T_SAL_OUTSTOCKENTRY S (nolock)
                                        LEFT JOIN T_SAL_OUTSTOCK S2 (nolock) ON S2.FINTERID=S.FINTERID
                                        LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                        LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                        LEFT JOIN T_BD_CUSTOMER S5(nolock) ON S5.FINTERID=S2.FCUSTOMERID
                                        LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                        WHERE S2.FSTATUS=40 AND S2.FDELETED=0 {0}
                                    )S
                                    ORDER BY S.FSRCENTRYID
                                    ",where);
            }
            #endregion


            // Only SQL text leaves this method; executing it is up to the caller.
            return result;
        }
        #endregion

        #region 下游单据数据获取
        /// <summary>
        /// 当目标单为销售退货单时向下游赋值时的源单据数据获取，目前支持：销售订单、发货通知单
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="sourceTranType"></param>
        /// <param name="sourceBillNO"></param>
        /// <param name="entryID"></param>
        /// <param name="isSuit"></param>
        /// <returns></returns>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0, bool isSuit = false)
        {
            // Returns an empty string for any type other than the two handled here.
            string result = string.Empty;

            // Built exactly as in InSoureBillData, so both methods filter lines the same way for
            // the same arguments.
            string where = string.Empty;
            // Company condition on the header, quotes doubled.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                where = where + " AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            // Exact header bill number, quotes doubled.
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                where = where + " AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }
            // Only a positive entryID narrows the result to one line.
            if (entryID > 0)
            {
                where += string.Format(" AND S.FENTRYID={0}", entryID);
            }
            // Non-Standard row types are included only when isSuit is true.
            if (!isSuit)
            {
                where += " AND S.FROWTYPE='Standard'";
            }

            #region 上游销售订单
            // Here the sales order is read for pushing forward rather than for returns, so
            // quantities are measured against the ordered amount.
            if (sourceTranType == "SAL_SALEORDER")  //上游销售订单
            {
                // FAUXQTY is the ordered FQTY and FRELATIONQTY the outbound quantity, and
                // FREMINANQTY adds returns back into what is still open: ordered 10, shipped 6 and
                // 2 returned gives 10 - 6 + 2 = 6. The base-unit remainder follows the same
                // formula with base quantities.
                result = string.Format(@"
                                SELECT
                                S.FBOMID,
                                S.FROWTYPE,
                                S.FROWID,
                                S.FPARENTMATID,
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S.FCONSIGNDATE AS FKFDATE,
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
                                CONVERT(FLOAT,S.FSTOCKOUTQTY) AS FRELATIONQTY,  --累计出库数量
                                CONVERT(FLOAT,S.FQTY - S.FSTOCKOUTQTY + S.FRETURNQTY) AS FREMINANQTY, --剩余数量
                                CONVERT(FLOAT,S.FBASEUNITQTY - S.FSTOCKOUTBASEQTY + S.FRETURNBASEQTY) AS FBASEREMINANQTY, --剩余数量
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
                                S.FUNITID,S2.FCUSTOMERID as FCUSTID,
                                S.FBASEUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S5.FINTERID AS FCUSTID,  --客户内码
                                S5.FNUMBER AS FCUSTNUMBER,--客户代码
                                S5.FNAME AS FCUSTNAME, --客户名称
                                S2.FCOMPANYID
                                FROM T_SAL_ORDERENTRY S(nolock)
                                LEFT JOIN T_SAL_ORDER S2(nolock) ON S2.FINTERID = S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID = S3.FINTERID
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID
                                LEFT JOIN T_BD_CUSTOMER S5(nolock) ON S5.FINTERID = S2.FCUSTOMERID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID  
                                WHERE S2.FSTATUS = 40 AND S2.FDELETED = 0 {0}
                                ORDER BY S.FENTRYID", where);
            }
            #endregion

            #region 上游发货通知单
            // Delivery notices are the second forward source handled here.
            if (sourceTranType == "SAL_DELIVERYNOTICE")  //上游发货通知单
            {
                // When FCHECKSENDING is 0 the full FQTY counts, otherwise only FGOODQTY, and the
                // remainder subtracts FSUMOUTQTY from whichever applies, e.g. FQTY 10, FGOODQTY 8,
                // 5 out and the check on gives 3. This template also returns the header's
                // FSALEORGID and the custom fields F_SALECONTRACTNO and F_RECEIVEADDRESS, which
                // the other templates do not select.
                result = string.Format(@"
                                SELECT
                                S.FBOMID,
                                S.FROWTYPE,
                                S.FROWID,
                                S.FPARENTMATID,
                                CONVERT(FLOAT,S.FTAXPRICE) AS FTAXPRICE,
                                CONVERT(FLOAT,S.FTAXRATE) AS FTAXRATE,
                                CONVERT(FLOAT,S.FDISCOUNTRATE) AS FDISCOUNTRATE,
                                S.FPRODUCEDATE AS FKFDATE,
                                S2.FBILLTYPEID,
                                S2.FSETTLECURRID AS FCURRENCYID,
                                CONVERT(FLOAT,S2.FEXCHANGERATE) AS FEXCHANGERATE,
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FORDERINTERID,
                                S.FORDERBILLNO,
                                S.FORDERDETAILID,
                                S.FORDERENTRYID,
                                CONVERT(FLOAT,CASE WHEN S.FCHECKSENDING=0 THEN S.FQTY ELSE S.FGOODQTY END) AS FAUXQTY,--数量
                                CONVERT(FLOAT,S.FSUMOUTQTY) AS FRELATIONQTY,  -- 累计出库数量
                                CONVERT(FLOAT,CASE WHEN S.FCHECKSENDING=0 THEN S.FQTY-S.FSUMOUTQTY ELSE S.FGOODQTY-S.FSUMOUTQTY END) AS FREMINANQTY,--剩余数量
                                CONVERT(FLOAT,CASE WHEN S.FCHECKSENDING=0 THEN S.FBASEUNITQTY-S.FSUMOUTBASEQTY ELSE S.FGOODBASEQTY-S.FSUMOUTBASEQTY END) AS FBASEREMINANQTY,--剩余基本单位数量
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
                                S.FUNITID,S2.FCUSTOMERID as FCUSTID,
                                S.FBASEUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S5.FINTERID AS FCUSTID,  --客户内码
                                S5.FNUMBER AS FCUSTNUMBER,--客户代码
                                S5.FNAME AS FCUSTNAME, --客户名称
                                S2.FCOMPANYID,S2.FSALEORGID, --销售组织
                                S2.F_SALECONTRACTNO,S2.F_RECEIVEADDRESS   -- 自定义字段 销售合同和送货地址
                                FROM T_SAL_DELIVERYNOTICEENTRY S (nolock)
                                LEFT JOIN T_SAL_DELIVERYNOTICE S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_CUSTOMER S5(nolock) ON S5.FINTERID=S2.FCUSTOMERID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 {0}
                                ORDER BY S.FENTRYID", where);
            }
            #endregion
            // Empty when sourceTranType matched neither branch.
            return result;
        }
        #endregion

    }
}
