/*
 * Builds SQL SELECT text for production source documents and returns it as a string without
 * running it. InSoureBillData produces the rows and remaining quantities that can still be put
 * into stock. OutSoureBillData produces the rows and quantities that can still be returned. Both
 * methods first turn the optional company, bill number and entry filters into a shared AND-clause
 * fragment. They then pick one query template by source type and append that fragment after a
 * fixed status and deleted-flag condition, so the caller runs the text and reads columns such as
 * FSRCBILLNO, FAUXQTY, FRELATIONQTY and FREMINANQTY.
 */
using System;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// 生产入库单
    /// </summary>
    public class PRD_INSTOCK
    {
        /// <summary>
        /// 入库检验申请单生成检验单
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="sourceTranType"></param>
        /// <param name="sourceBillNO"></param>
        /// <param name="entryID"></param>
        /// <returns></returns>
        public static string InSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            // Stays empty when sourceTranType matches no case. A null type also matches no case in
            // a C# string switch, so the caller gets string.Empty rather than an exception and has
            // to check for it before running the text.
            string sql = string.Empty;
            // Holds zero or more " AND ..." fragments. Every template ends with a complete WHERE
            // condition, so this can be appended directly, and when it is empty the query returns
            // every approved, undeleted row of that source type.
            string whereSql = string.Empty;

            // A null, empty or whitespace orgID adds no company filter, so rows from all companies
            // come back.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // Single quotes are doubled so that a value such as O'Neil becomes 'O''Neil' and
                // stays one SQL literal instead of ending the string early. The S2 alias is valid
                // here because every template names its header table S2.
                whereSql += " AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            // The bill number filter works the same way as the company filter: it is skipped when
            // blank and quote-doubled when present.
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                // The filter goes on S2.FBILLNO, the header's number, so all entries of that one
                // bill match unless entryID narrows them further.
                whereSql += " AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }

            // Only a positive entryID filters. With the default of 0 or any negative value, every
            // entry of the matched bills is returned.
            if (entryID > 0)
            {
                // An int can only format as digits, so no quoting is needed. S.FENTRYID is the
                // entry of whichever table is aliased S, which is the MO entry for PRD_MO and the
                // report entry for the two report types.
                whereSql += string.Format(" AND S.FENTRYID={0}", entryID);
            }

            // The switch has no default branch, so an unlisted type leaves sql empty. The cases
            // alias their differing source columns to largely the same output names so callers can
            // read results the same way.
            switch (sourceTranType)
            {
                // The source is the production order entry itself. The entry serves as both source
                // and MO link, so FSRCID/FMOID, FSRCENTRYID/FMOENTRYID and
                // FSRCDETAILID/FMODETIALID are filled from the same columns.
                case "PRD_MO":
                    // The remaining quantity is the ordered quantity minus the quantity already
                    // stocked. For example, FQTY 100 and FSTOCKQTY 30 give FREMINANQTY 70, and the
                    // base-unit figure uses FBASEUNITQTY and FSTOCKBASEQTY the same way. S2 is
                    // LEFT JOINed, but the WHERE clause tests S2 columns, so entries without a
                    // header drop out.
                    sql = @" 
                                SELECT
                                S2.FBILLTYPE AS FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FINTERID AS FMOID,
                                S2.FBILLNO AS FMOBILLNO,
                                S.FENTRYID AS FMOENTRYID,
                                S.FDETAILID AS FMODETIALID,
                                S.FORDERTYPEID,
                                S.FORDERINTERID,
                                S6.FBILLNO AS FPOORDERBILLNO,
                                S.FORDERENTRYID,
                                S.FORDERDETAILID,
                                CONVERT(FLOAT,S.FQTY) AS FAUXQTY,  --总数量
                                CONVERT(FLOAT,S.FSTOCKQTY) AS FRELATIONQTY,  -- 已入库数量
                                CONVERT(FLOAT,S.FBASEUNITQTY-S.FSTOCKBASEQTY) AS FBASEREMINANQTY, --可入数量（基本单位）
                                CONVERT(FLOAT,S.FQTY-S.FSTOCKQTY) AS FREMINANQTY, --可入数量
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
                                S.FCOMMONUNITID AS FUNITID,
								S.FBASEUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S.FWORKSHOPID AS FDEPTID,  --部门内码
                                S5.FNUMBER AS FDEPTNUMBER,--部门代码
                                S5.FNAME AS FDEPTNAME, --部门名称
                                S2.FCOMPANYID,
                                S.FBSTATUS,S.FBOMID
                                FROM T_PRD_MOENTRY S (nolock)
                                LEFT JOIN T_PRD_MO S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FCOMMONUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_DEPARTMENT S5(nolock) ON S5.FINTERID=S.FWORKSHOPID
                                LEFT JOIN T_SAL_ORDER S6(nolock) ON S6.FINTERID=S.FORDERINTERID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + whereSql + @"
                                ";
                    // Without this break C# will not compile the switch. Each case assigns sql
                    // exactly once.
                    break;
                // The source here is a production report entry. Its MO link fields are copied from
                // the report columns FMOID, FMOBILLNO, FMOENTRYSEQ and FMOENTRYID.
                case "PRD_MORPT"://生产汇报
                    // FMOENTRYID takes the report's FMOENTRYSEQ, and FMODETIALID takes its
                    // FMOENTRYID. The join to T_PRD_MOENTRY on FDETAILID = S.FMOENTRYID supplies
                    // FBSTATUS and FBOMID from the order entry, and these come back NULL when no
                    // order entry matches. The remaining quantity is FFINISHQTY minus
                    // FSTOCKINSELQTY; for example, 80 minus 50 gives 30.
                    sql = @" 
                                SELECT
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
								S6.FBSTATUS,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FMOID AS FMOID,
                                S.FMOBILLNO AS FMOBILLNO,
                                S.FMOENTRYSEQ AS FMOENTRYID,
                                S.FMOENTRYID AS FMODETIALID,
                                CONVERT(FLOAT,S.FFINISHQTY) AS FAUXQTY,  --总数量
                                CONVERT(FLOAT,S.FSTOCKINSELQTY) AS FRELATIONQTY,  -- 已入库数量
                                CONVERT(FLOAT,S.FBASEFINISHQTY-S.FBASESTOCKINSELQTY) AS FBASEREMINANQTY, --可入数量（基本单位）
                                CONVERT(FLOAT,S.FFINISHQTY-S.FSTOCKINSELQTY) AS FREMINANQTY, --可入数量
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
								S.FBASEUNITID, --基本单位
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S.FWORKSHOPID AS FDEPTID,  --部门内码
                                S5.FNUMBER AS FDEPTNUMBER,--部门代码
                                S5.FNAME AS FDEPTNAME, --部门名称
                                S2.FCOMPANYID,S6.FBOMID
                                FROM T_PRD_MORPTENTRY S (nolock)
                                LEFT JOIN T_PRD_MORPT S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
								LEFT JOIN T_PRD_MOENTRY S6 ON S6.FDETAILID = S.FMOENTRYID
                                LEFT JOIN T_BD_DEPARTMENT S5(nolock) ON S5.FINTERID=S.FWORKSHOPID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + whereSql + @"
                                ";
                    // This case ends here, so the SFC_OPTRPT template below is never concatenated
                    // onto this one.
                    break;

                // The source is a task report entry. Its layout mirrors PRD_MORPT, but it uses
                // different quantity columns and takes the workshop from the header.
                case "SFC_OPTRPT"://生产任务汇报
                    // The department comes from S2.FWORKSHOPID rather than from the entry, and the
                    // join to S5 uses that same header column. The remaining quantity is
                    // FFINISHQTY minus FSTOCKINQUAAUXQTY. This text ends directly with whereSql,
                    // with no trailing whitespace.
                    sql = @" 
                                SELECT
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
								S6.FBSTATUS,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FMOID AS FMOID,
                                S.FMOBILLNO AS FMOBILLNO,
                                S.FMOENTRYSEQ AS FMOENTRYID,
                                S.FMOENTRYID AS FMODETIALID,
                                CONVERT(FLOAT,S.FFINISHQTY) AS FAUXQTY,  --总数量
                                CONVERT(FLOAT,S.FSTOCKINQUAAUXQTY) AS FRELATIONQTY,  -- 已入库数量
                                CONVERT(FLOAT,S.FBASEFINISHQTY-S.FBASESTOCKINQUAQTY) AS FBASEREMINANQTY, --可入数量（基本单位）
                                CONVERT(FLOAT,S.FFINISHQTY-S.FSTOCKINQUAAUXQTY) AS FREMINANQTY, --可入数量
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
								S.FBASEUNITID, --基本单位
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S2.FWORKSHOPID AS FDEPTID,  --部门内码
                                S5.FNUMBER AS FDEPTNUMBER,--部门代码
                                S5.FNAME AS FDEPTNAME, --部门名称
                                S2.FCOMPANYID,S6.FBOMID
                                FROM T_SFC_OPTRPTENTRY S (nolock)
                                LEFT JOIN T_SFC_OPTRPT S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
								LEFT JOIN T_PRD_MOENTRY S6 ON S6.FDETAILID = S.FMOENTRYID
                                LEFT JOIN T_BD_DEPARTMENT S5(nolock) ON S5.FINTERID=S2.FWORKSHOPID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + whereSql;
                    // This is the last case. Any other type falls through the switch with sql
                    // still empty.
                    break;
            }
            // The returned text is built by plain concatenation. Callers execute it as is, and the
            // quoting above is the only treatment the string inputs receive.
            return sql;
        }


        /// <summary>
        /// 入库退源单关联数据生成退料通知单
        /// </summary>
        /// <param name="orgID"></param>
        /// <param name="sourceTranType"></param>
        /// <param name="sourceBillNO"></param>
        /// <param name="entryID"></param>
        /// <returns></returns>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "", int entryID = 0)
        {
            // As in InSoureBillData, this stays string.Empty for a null or unlisted
            // sourceTranType.
            string sql = string.Empty;
            // This fragment is built by the same three filters as InSoureBillData. A change to one
            // method's filtering has to be repeated here to keep the two consistent.
            string whereSql = string.Empty;

            // A blank orgID leaves the company unrestricted.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // Quotes are doubled so the organisation value stays inside one SQL literal.
                whereSql += " AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'";
            }
            // A blank bill number leaves every bill of the chosen type eligible.
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                // This restricts the result to one header bill by its S2.FBILLNO number.
                whereSql += " AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }

            // Only a positive entryID narrows the result to a single entry.
            if (entryID > 0)
            {
                // The filter applies to the S alias. In the PRD_INSTOCK case it lands inside the
                // inner subquery, where S is still the stock-in entry table.
                whereSql += string.Format(" AND S.FENTRYID={0}", entryID);
            }

            // There are four source types here, including PRD_INSTOCK, which InSoureBillData does
            // not handle. No default branch exists, so other values return empty text.
            switch (sourceTranType)
            {
                // The source is the production order entry. The returned quantity is summed from
                // return entries that point at this order entry.
                case "PRD_MO":
                    // FRELATIONQTY sums FREALQTY over T_PRD_RESTOCKENTRY rows whose FMOENTRYID
                    // equals this entry's FDETAILID. ISNULL turns the NULL sum of no matching rows
                    // into 0. FREMINANQTY and FBASEREMINANQTY are the stocked quantities as
                    // stored, with no subtraction; for example, FSTOCKQTY 40 is reported as 40
                    // whether or not anything was returned.
                    sql = @" 
                                SELECT
                                S2.FBILLTYPE AS FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FINTERID AS FMOID,
                                S2.FBILLNO AS FMOBILLNO,
                                S.FENTRYID AS FMOENTRYID,
                                S.FDETAILID AS FMODETIALID,
                                S.FORDERTYPEID,
                                S.FORDERINTERID,
                                S6.FBILLNO AS FPOORDERBILLNO,
                                S.FORDERENTRYID,
                                S.FORDERDETAILID,
                                CONVERT(FLOAT,S.FQTY) AS FAUXQTY,  --总数量
                                CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FREALQTY)
                                          FROM dbo.T_PRD_RESTOCKENTRY
                                          WHERE FMOENTRYID = S.FDETAILID
                                      ),0
                                     )) AS FRELATIONQTY,             --已退数量                             
                                CONVERT(FLOAT,S.FSTOCKBASEQTY) AS FBASEREMINANQTY, --可退数量（基本单位）
                                CONVERT(FLOAT,S.FSTOCKQTY) AS FREMINANQTY, --可退数量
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
                                S.FCOMMONUNITID AS FUNITID,
								S.FBASEUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S.FWORKSHOPID AS FDEPTID,  --部门内码
                                S5.FNUMBER AS FDEPTNUMBER,--部门代码
                                S5.FNAME AS FDEPTNAME, --部门名称
                                S2.FCOMPANYID,
                                S.FBSTATUS
                                FROM T_PRD_MOENTRY S (nolock)
                                LEFT JOIN T_PRD_MO S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FCOMMONUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_DEPARTMENT S5(nolock) ON S5.FINTERID=S.FWORKSHOPID
                                LEFT JOIN T_SAL_ORDER S6(nolock) ON S6.FINTERID=S.FORDERINTERID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + whereSql + @"
                                ";
                    // This closes the PRD_MO case. Unlike the inbound PRD_MO query, this one
                    // selects no FBOMID.
                    break;
                // The source is a production stock-in entry. This is the only case that subtracts
                // already returned quantities to get a remaining figure.
                case "PRD_INSTOCK":
                    // The inner query gathers the stocked quantities and the summed returns
                    // matched on FSRCDETAILID = S.FDETAILID, with ISNULL giving 0 when nothing was
                    // returned. The outer SELECT then subtracts, because an alias cannot be used
                    // in the same SELECT level that defines it. For example, a stocked 50 with 20
                    // returned yields FREMINANQTY 30. whereSql has to stay inside the subquery,
                    // since S2 and S.FENTRYID do not exist at the outer level.
                    sql = @" SELECT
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
                                        S.FMOID,
                                        S.FMOBILLNO,
                                        S.FMOENTRYID AS FMODETIALID,
                                        S.FMOENTRYSEQ FMOENTRYID,
                                        CONVERT(FLOAT,S.FREALQTY) AS FAUXQTY,  --入库数量
                                        CONVERT(FLOAT,S.FBASEUNITQTY) AS FBASEUNITQTY,  --入库数量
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
                                        CONVERT(FLOAT,ISNULL((SELECT SUM(FREALQTY) FROM T_PRD_RESTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FRELATIONQTY,  --已退数量
                                        CONVERT(FLOAT,ISNULL((SELECT SUM(FBASEUNITQTY) FROM T_PRD_RESTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FBASERELATIONQTY  --已退数量（基本单位）
                                        FROM T_PRD_INSTOCKENTRY S (nolock)
                                        LEFT JOIN T_PRD_INSTOCK S2 (nolock) ON S2.FINTERID=S.FINTERID
                                        LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                        LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                        LEFT JOIN T_BD_DEPARTMENT S5(nolock) ON S5.FINTERID=S.FWORKSHOPID
                                        LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                        WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + whereSql + @"
                                    )S
                                ";
                    // This ends the stock-in case. The outer S.* also passes every inner column,
                    // including FBASEUNITQTY and FBASERELATIONQTY, through to the caller.
                    break;
                // The source is a production report entry. Returns are matched to it through the
                // return entries' FSRCDETAILID.
                case "PRD_MORPT"://生产汇报
                    // FRELATIONQTY is the sum of returned FREALQTY for this report entry, or 0 if
                    // there are none. FREMINANQTY is the report's own stocked quantity
                    // FSTOCKINSELQTY, and the base-unit figure is FBASESTOCKINSELQTY, with nothing
                    // subtracted. FBSTATUS comes from the linked order entry, which is joined on
                    // its FDETAILID.
                    sql = @" 
                                SELECT
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
								S6.FBSTATUS,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FMOID AS FMOID,
                                S.FMOBILLNO AS FMOBILLNO,
                                S.FMOENTRYSEQ AS FMOENTRYID,
                                S.FMOENTRYID AS FMODETIALID,
                                CONVERT(FLOAT,S.FFINISHQTY) AS FAUXQTY,  --总数量
                                CONVERT(FLOAT,ISNULL((
                                        SELECT
                                        SUM(FREALQTY)
                                        FROM dbo.T_PRD_RESTOCKENTRY
                                        WHERE FSRCDETAILID = S.FDETAILID
                                    ),0
                                )) AS FRELATIONQTY,             --已退数量  
                                CONVERT(FLOAT,S.FBASESTOCKINSELQTY) AS FBASEREMINANQTY, --可退数量（基本单位）
                                CONVERT(FLOAT,S.FSTOCKINSELQTY) AS FREMINANQTY, --可退数量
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
								S.FBASEUNITID, --基本单位
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S.FWORKSHOPID AS FDEPTID,  --部门内码
                                S5.FNUMBER AS FDEPTNUMBER,--部门代码
                                S5.FNAME AS FDEPTNAME, --部门名称
                                S2.FCOMPANYID
                                FROM T_PRD_MORPTENTRY S (nolock)
                                LEFT JOIN T_PRD_MORPT S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
								LEFT JOIN T_PRD_MOENTRY S6 ON S6.FDETAILID = S.FMOENTRYID
                                LEFT JOIN T_BD_DEPARTMENT S5(nolock) ON S5.FINTERID=S.FWORKSHOPID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + whereSql + @"
                                ";
                    // This ends the report case. No FBOMID is selected here, unlike the inbound
                    // PRD_MORPT query.
                    break;
                // The source is a task report entry. Returns are matched in the same way as for
                // PRD_MORPT.
                case "SFC_OPTRPT"://生产任务汇报
                    // Both reported quantities are the task report's stocked-in columns,
                    // FSTOCKINQUAAUXQTY and FBASESTOCKINQUAQTY, with nothing subtracted.
                    // FRELATIONQTY sums return entries by FSRCDETAILID. As in the inbound version,
                    // the department and its join come from the header's FWORKSHOPID, and the text
                    // ends directly with whereSql.
                    sql = @" 
                                SELECT
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
								S6.FBSTATUS,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                S.FMOID AS FMOID,
                                S.FMOBILLNO AS FMOBILLNO,
                                S.FMOENTRYSEQ AS FMOENTRYID,
                                S.FMOENTRYID AS FMODETIALID,
                                CONVERT(FLOAT,S.FFINISHQTY) AS FAUXQTY,  --总数量
                                CONVERT(FLOAT,ISNULL((
                                        SELECT
                                        SUM(FREALQTY)
                                        FROM dbo.T_PRD_RESTOCKENTRY
                                        WHERE FSRCDETAILID = S.FDETAILID
                                    ),0
                                )) AS FRELATIONQTY,             --已退数量  
                                CONVERT(FLOAT,S.FBASESTOCKINQUAQTY) AS FBASEREMINANQTY, --可退数量（基本单位）
                                CONVERT(FLOAT,S.FSTOCKINQUAAUXQTY) AS FREMINANQTY, --可退数量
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
								S.FBASEUNITID, --基本单位
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S2.FWORKSHOPID AS FDEPTID,  --部门内码
                                S5.FNUMBER AS FDEPTNUMBER,--部门代码
                                S5.FNAME AS FDEPTNAME, --部门名称
                                S2.FCOMPANYID
                                FROM T_SFC_OPTRPTENTRY S (nolock)
                                LEFT JOIN T_SFC_OPTRPT S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
								LEFT JOIN T_PRD_MOENTRY S6 ON S6.FDETAILID = S.FMOENTRYID
                                LEFT JOIN T_BD_DEPARTMENT S5(nolock) ON S5.FINTERID=S2.FWORKSHOPID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + whereSql;
                    // This is the last case. Any other source type leaves sql empty.
                    break;
            }
            // The caller receives either a complete query string or string.Empty, and should treat
            // empty as an unsupported source type rather than run it.
            return sql;
        }
    }
}
