/*
 * Builds SQL Server query text listing approved, undeleted source lines with the quantity already
 * handled and the quantity still open. For inbound, receive lines from T_STK_OEMRECEIVEENTRY are
 * offered with the quantity put in stock minus the quantity taken out. For outbound, either
 * receive lines or in-stock lines are offered, and the remainder is what went in minus what
 * already went out. Each method builds an " AND ..." fragment from the optional organization, bill
 * number and line number and splices it after the fixed WHERE conditions inside a derived table.
 * The outer query then computes the remainders, and an unmatched sourceTranType returns an empty
 * string.
 */
using System;
using System.Text;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// 受托加工入库
    /// </summary>
    public class STK_OEMINSTOCK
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
            // Left empty unless sourceTranType is STK_OEMRECEIVE; any other value, including null,
            // returns string.Empty.
            string mysqlCmd = string.Empty;
            // The fragment uses aliases S2 (header) and S (line), which match the query below,
            // where S2 is the receive bill being offered as source.
            StringBuilder sbOrderWhere = new StringBuilder();

            // Filters on the source header's company. Single quotes are doubled so the value stays
            // one SQL string literal, and a null or whitespace orgID skips the filter.
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                sbOrderWhere.Append(" AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'");
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                sbOrderWhere.Append(" AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'");
            }
            // Only an entryID above 0 restricts the result to one line; the default 0 keeps all
            // lines of the matching bills.
            if (entryID > 0)
            {
                sbOrderWhere.AppendFormat(" AND S.FENTRYID={0}", entryID);
            }
            switch (sourceTranType)
            {
                // Offers received lines for inbound. The base quantity is the received
                // FACTRECEIVEQTY, reduced by what has already been put in stock against the line.
                case "STK_OEMRECEIVE":
                    // FRELATIONQTY sums FREALQTY of the T_STK_OEMINSTOCKENTRY rows pointing at
                    // this receive line through FSRCDETAILID. It then subtracts the same sum over
                    // T_STK_OEMOUTSTOCKENTRY, with each sum ISNULL-ed to 0. Example: received 100,
                    // in-stocked 60 and out-stocked 10 give FRELATIONQTY 50 and FREMINANQTY 50.
                    // The base-unit pair works the same way with FBASEQTY and FBASEUNITQTY sums.
                    // The null VARCHAR(50) columns keep those column names in the result with no
                    // value. The filter sits inside the derived table, and tables marked (nolock)
                    // are read without taking shared locks.
                    mysqlCmd = @"SELECT
                                S.*,
                                CONVERT(FLOAT,S.FBASEQTY-S.FRELATIONBASEQTY) AS FBASEREMINANQTY, --剩余可入库数量（基本单位）
                                CONVERT(FLOAT,S.FAUXQTY-S.FRELATIONQTY) AS FREMINANQTY --剩余可入库数量
                                FROM 
								(
                                SELECT 
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,--源单内码
                                S.FENTRYID AS FSRCENTRYID,--源单行号
                                S.FDETAILID AS FSRCDETAILID,--源单行内码
                                S.FINTERID AS FMOID, --工单内码
                                S2.FBILLNO AS FMOBILLNO, -- 收料编号
                                S.FENTRYID AS FMOENTRYID,-- 工单行号
                                S.FDETAILID AS FMODETIALID,--工单行内码
                                CAST(NULL AS VARCHAR(50)) AS FORDERTYPEID,--填补受托收料SQL空缺的栏位
                                CAST(NULL AS VARCHAR(50)) AS FORDERINTERID,
                                CAST(NULL AS VARCHAR(50)) AS FPOORDERBILLNO,
                                CAST(NULL AS VARCHAR(50)) AS FORDERENTRYID,
                                CAST(NULL AS VARCHAR(50)) AS FORDERDETAILID,
                                CONVERT(FLOAT,S.FACTRECEIVEQTY) AS FAUXQTY,  --实收数量
                                CONVERT(FLOAT,S.FBASEQTY) AS FBASEQTY,  --实收数量
                                CONVERT(FLOAT,ISNULL((SELECT SUM(FBASEUNITQTY) FROM T_STK_OEMINSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)-ISNULL((SELECT SUM(FBASEUNITQTY) FROM T_STK_OEMOUTSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FRELATIONBASEQTY,  --累计入库基本单位数量
                                CONVERT(FLOAT,ISNULL((SELECT SUM(FREALQTY) FROM T_STK_OEMINSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)-ISNULL((SELECT SUM(FREALQTY) FROM T_STK_OEMOUTSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FRELATIONQTY,  --累计入库数量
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
								S.FBASEUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
								S5.FINTERID AS FCUSTID, --客户内码
								S5.FNUMBER AS FCUSTNUMBER, --客户代码
								S5.FNAME AS FCUSTNAME, --客户名称
                                S2.FCOMPANYID
                                FROM T_STK_OEMRECEIVEENTRY S (nolock)
                                LEFT JOIN T_STK_OEMRECEIVE S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
								LEFT JOIN T_BD_CUSTOMER S5 ON S2.FCUSTID = S5.FINTERID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + sbOrderWhere.ToString()
                                + @"
                                )S
                                ";
                    break;
            }
            // Returns the chosen query, or string.Empty.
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
            // Empty unless sourceTranType is STK_OEMRECEIVE or STK_OEMINSTOCK; any other value
            // returns string.Empty.
            string mysqlCmd = string.Empty;

            // Same fragment shape as the inbound method. S2 is the receive header in the first
            // case and the in-stock header in the second, so sourceBillNO matches whichever bill
            // type is being offered.
            StringBuilder sbOrderWhere = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                sbOrderWhere.Append(" AND S2.FCOMPANYID='" + orgID.Replace("'", "''") + "'");
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO))
            {
                sbOrderWhere.Append(" AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'");
            }
            // Filters on S.FENTRYID, the line number within the bill that S2 names.
            if (entryID > 0)
            {
                sbOrderWhere.AppendFormat(" AND S.FENTRYID={0}", entryID);
            }
            switch (sourceTranType)
            {
                // Receive lines offered for outbound. The available quantity is what has been put
                // in stock against the line, not what was received.
                case "STK_OEMRECEIVE":
                    // FAUXQTY sums FREALQTY of the in-stock entries linked to this receive line,
                    // and FRELATIONQTY sums FREALQTY of the out-stock entries linked to the same
                    // line; ISNULL makes each sum 0 when nothing is linked. Example: 60 in-stocked
                    // and 10 out-stocked give FREMINANQTY 50, and a line never put in stock gives
                    // 0 - 0 = 0. FBASEAUXQTY and FBASERELATIONQTY are summed from FBASEUNITQTY the
                    // same way.
                    mysqlCmd = @" 
                                SELECT
                                S.*,
                                CONVERT(FLOAT,S.FAUXQTY-S.FRELATIONQTY) AS FREMINANQTY, --剩余可出库数量
                                CONVERT(FLOAT,S.FBASEAUXQTY-S.FBASERELATIONQTY) AS FBASEREMINANQTY --剩余可出库基本单位数量
								FROM
								(
								SELECT 
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,--源单内码
                                S.FENTRYID AS FSRCENTRYID,--源单行号
                                S.FDETAILID AS FSRCDETAILID,--源单行内码
                                S.FINTERID AS FMOID, --工单内码
                                S2.FBILLNO AS FMOBILLNO, -- 收料编号
                                S.FENTRYID AS FMOENTRYID,-- 工单行号
                                S.FDETAILID AS FMODETIALID,--工单行内码
                                CONVERT(FLOAT,ISNULL((SELECT SUM(FREALQTY) FROM T_STK_OEMINSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FAUXQTY, --可出库数量
                                CONVERT(FLOAT,ISNULL((SELECT SUM(FBASEUNITQTY) FROM T_STK_OEMINSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FBASEAUXQTY, --可出库基本单位数量
                                CONVERT(FLOAT,ISNULL((SELECT SUM(FREALQTY) FROM T_STK_OEMOUTSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FRELATIONQTY,  -- 实累计出库数量
                                CONVERT(FLOAT,ISNULL((SELECT SUM(FBASEUNITQTY) FROM T_STK_OEMOUTSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FBASERELATIONQTY,  -- 实累计基本单位出库数量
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
								S.FBASEUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
								S5.FINTERID AS FCUSTID, --客户内码
								S5.FNUMBER AS FCUSTNUMBER, --客户代码
								S5.FNAME AS FCUSTNAME, --客户名称
                                S2.FCOMPANYID
                                FROM T_STK_OEMRECEIVEENTRY S (nolock)
                                LEFT JOIN T_STK_OEMRECEIVE S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
								LEFT JOIN T_BD_CUSTOMER S5(nolock) ON S5.FINTERID = S2.FCUSTID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + sbOrderWhere.ToString()
                                + @"
                                )S
                                ";
                    break;
                // In-stock lines as source. Out-stock entries are matched against the in-stock
                // line's own FDETAILID, not the receive line's.
                case "STK_OEMINSTOCK":
                    // FAUXQTY is the in-stock line's FREALQTY, and FRELATIONQTY sums FREALQTY over
                    // the T_STK_OEMOUTSTOCKENTRY rows whose FSRCDETAILID is that line. Example: 30
                    // in stock with 12 already out gives FREMINANQTY 18, and base units subtract
                    // FBASERELATIONQTY from FBASEUNITQTY. FMOID, FMOBILLNO, FMOENTRYID and
                    // FMODETIALID repeat the line's own identifiers here, so they refer to the
                    // in-stock bill.
                    mysqlCmd = @" 
                                SELECT
                                S.*,
                                CONVERT(FLOAT,S.FAUXQTY-S.FRELATIONQTY) AS FREMINANQTY, --剩余可出库数量
                                CONVERT(FLOAT,S.FBASEUNITQTY - S.FBASERELATIONQTY) AS FBASEREMINANQTY --剩余基本可出库数量
                                FROM 
								(
                                SELECT 
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,--源单内码
                                S.FENTRYID AS FSRCENTRYID,--源单行号
                                S.FDETAILID AS FSRCDETAILID,--源单行内码
                                S.FINTERID AS FMOID, --工单内码
                                S2.FBILLNO AS FMOBILLNO, -- 收料编号
                                S.FENTRYID AS FMOENTRYID,-- 工单行号
                                S.FDETAILID AS FMODETIALID,--工单行内码
                                CONVERT(FLOAT,S.FBASEUNITQTY) AS FBASEUNITQTY, --基本单位出库数量
                                CONVERT(FLOAT,S.FREALQTY) AS FAUXQTY,  --出库数量
                                CONVERT(FLOAT,ISNULL((SELECT SUM(FREALQTY) FROM T_STK_OEMOUTSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FRELATIONQTY,  -- 实累计出库数量
                                CONVERT(FLOAT,ISNULL((SELECT SUM(FBASEUNITQTY) FROM T_STK_OEMOUTSTOCKENTRY WHERE FSRCDETAILID=S.FDETAILID),0)) AS FBASERELATIONQTY,  -- 实累计基本单位出库数量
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
								S.FBASEUNITID,
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
								S5.FINTERID AS FCUSTID, --客户内码
								S5.FNUMBER AS FCUSTNUMBER, --客户代码
								S5.FNAME AS FCUSTNAME, --客户名称
                                S2.FCOMPANYID
                                FROM T_STK_OEMINSTOCKENTRY S (nolock)
                                LEFT JOIN T_STK_OEMINSTOCK S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
								LEFT JOIN T_BD_CUSTOMER S5(nolock) ON S5.FINTERID = S2.FCUSTID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + sbOrderWhere.ToString()
                                + @"
								)S
                                ";
                    break;

            }
            // Returns the chosen query, or string.Empty.
            return mysqlCmd;
        }
    }
}
