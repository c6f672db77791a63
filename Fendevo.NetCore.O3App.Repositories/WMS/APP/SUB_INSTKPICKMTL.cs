/*
 * Builds T-SQL query text that lists open source-document lines for the warehouse app, along with
 * their material, unit, supplier and auxiliary-property details and the quantities already handled
 * against each line. InSoureBillData covers stock-in against a purchase order. OutSoureBillData
 * covers outgoing picks against purchase orders, PUR_MOBPURRETURN documents or SUB_INSTKPICKMTL
 * documents. Both methods build the same filter fragment from the organisation, bill number and
 * line id, pick a fixed query template by sourceTranType, and splice the fragment into its WHERE
 * clause. Nothing is executed here; callers receive the SQL string, and an unrecognised type
 * yields an empty string.
 */
using System;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// Holds only static query builders with no shared state, so each call composes its string from
    /// its own arguments and the methods can be called in any order.
    /// </summary>
    public class SUB_INSTKPICKMTL
    {
        /// <summary>
        /// Returns the stock-in query for a source document type. Only PUR_PURCHASEORDER is
        /// recognised; any other value, null included, matches no case and returns the empty
        /// string. A blank orgID or sourceBillNO, or an entryID of zero or less, adds no condition,
        /// so with all three omitted the query covers every qualifying line.
        /// </summary>
        public static string InSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "",int entryID = 0) {
            #region where条件
            //orgID 组织id app默认传1，数据全名添加='1'
            string sqlWhere = string.Empty;
            // Stays empty unless a case below matches, and that empty string is what the caller
            // receives for an unknown type.
            string sql = string.Empty;
            //1.组织条件
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // Single quotes are doubled so the value stays inside the T-SQL string literal;
                // orgID "1" gives " AND S2.FCOMPANYID='1'". Each fragment starts with AND because
                // it is appended after the fixed status and deletion conditions.
                sqlWhere +=" AND S2.FCOMPANYID='"+orgID.Replace("'", "''")+"'";
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO)) {
                // Uses the same quoting as the organisation filter, so a bill number PO'7 becomes
                // S2.FBILLNO='PO''7'. It matches the header's bill number, so every line of that
                // bill qualifies unless entryID narrows it.
                sqlWhere += " AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }

            if (entryID > 0)
            {
                // entryID is an int, so it is formatted as a bare number without quotes. With
                // orgID "1", no bill number and entryID 3, the whole fragment reads " AND
                // S2.FCOMPANYID='1' AND S.FENTRYID=3".
                sqlWhere += string.Format(" AND S.FENTRYID={0}", entryID);
            }
            #endregion

            switch (sourceTranType)
            {
                case "PUR_PURCHASEORDER":
                    // Reads purchase order lines with their header. FREMINANQTY is FQTY minus
                    // FINSTOCKQTY already received, so 100 ordered and 40 received leaves 60;
                    // FBASEREMINANQTY is the same difference in base units. Only headers with
                    // FSTATUS 40 and FDELETED 0 are returned, and because those tests sit in WHERE
                    // on the left-joined header, lines without a matching header drop out.
                    sql = @" 
                                SELECT 
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                CONVERT(FLOAT,S.FQTY) AS FAUXQTY,  --数量
                                CONVERT(FLOAT,S.FINSTOCKQTY) AS FRELATIONQTY,  -- 已入数量
                                CONVERT(FLOAT,S.FQTY-S.FINSTOCKQTY) AS FREMINANQTY, --剩余入库数量
                                CONVERT(FLOAT,S.FBASEUNITQTY-S.FINSTOCKBASEQTY) AS FBASEREMINANQTY, --剩余入库数量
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
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + sqlWhere + @"
                                ";
                    break;
              


            }
            return sql;
        }

        /// <summary>
        /// Returns the query for picking material out against PUR_PURCHASEORDER, PUR_MOBPURRETURN
        /// or SUB_INSTKPICKMTL, and the empty string for any other type. Filter building repeats
        /// InSoureBillData line for line, so both methods produce identical fragments for the same
        /// arguments.
        /// </summary>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO="",int entryID=0) {
            #region where条件
            //orgID 组织id app默认传1，数据全名添加='1'
            string sqlWhere = string.Empty;
            string sql = string.Empty;
            //1.组织条件
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // The organisation and bill-number filters target the S2 header alias, which every
                // template below defines for its header table.
                sqlWhere +=" AND S2.FCOMPANYID='"+orgID.Replace("'", "''")+"'";
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO)) {
                sqlWhere += " AND S2.FBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }
            if (entryID > 0)
            {
                // The line filter targets alias S, which in every template is the entry table
                // being read, so one fragment serves all three types.
                sqlWhere += string.Format(" AND S.FENTRYID={0}", entryID);
            }
            #endregion

            switch (sourceTranType)
            {
                case "PUR_PURCHASEORDER":
                    // FRELATIONQTY sums FREALQTY of the T_SUB_OUTSTKPICKMTLENTRY rows whose
                    // FSRCDETAILID points at this line. ISNULL turns "no matching rows" into 0.
                    // FREMINANQTY and FBASEREMINANQTY carry the line's received quantities
                    // FINSTOCKQTY and FINSTOCKBASEQTY as they stand.
                    sql = @" 
                                SELECT 
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                CONVERT(FLOAT,S.FQTY) AS FAUXQTY,  --总数量
                                CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FREALQTY)
                                          FROM dbo.T_SUB_OUTSTKPICKMTLENTRY
                                          WHERE FSRCDETAILID = S.FDETAILID
                                      ),0
                                     )) AS FRELATIONQTY,             --已退数量（基本单位）                                    
                                CONVERT(FLOAT,S.FINSTOCKQTY) AS FREMINANQTY, --剩余可退库数量
                                CONVERT(FLOAT,S.FINSTOCKBASEQTY) AS FBASEREMINANQTY, --剩余可退库数量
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
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + sqlWhere + @"
                                ";
                    break;
                case "PUR_MOBPURRETURN":
                    // Reads PUR_MRAPP lines as S with their header as S2. The inner query totals
                    // earlier picks from T_SUB_OUTSTKPICKMTLENTRY by FSRCDETAILID, in base units
                    // and in entry units. The outer query then subtracts, because a column alias
                    // cannot be referenced in the SELECT list that defines it. For example, a base
                    // quantity of 50 with picks of 20 and 5 gives FBASERELATIONQTY 25 and
                    // FBASEREMINANQTY 25. The filter fragment sits inside the inner query, before
                    // its closing parenthesis, where S and S2 still exist.
                    sql = @" 
                                SELECT S.*,
                                CONVERT(FLOAT,S.FBASEUNITQTY-S.FBASERELATIONQTY) AS FBASEREMINANQTY --剩余可退货数量
                                FROM
								(
								SELECT
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                CONVERT(FLOAT,S.FMRAPPQTY) AS FAUXQTY,  --总数量
                                CONVERT(FLOAT,S.FBASEUNITQTY) AS FBASEUNITQTY,  --总数量
                                CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FBASEUNITQTY)
                                          FROM dbo.T_SUB_OUTSTKPICKMTLENTRY
                                          WHERE FSRCDETAILID = S.FDETAILID
                                      ),0
                                     )) AS FBASERELATIONQTY,             --已退数量（基本单位）
                                CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FREALQTY)
                                          FROM dbo.T_SUB_OUTSTKPICKMTLENTRY
                                          WHERE FSRCDETAILID = S.FDETAILID
                                      ),0
                                     )) AS FRELATIONQTY,             --已退数量（基本单位）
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
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + sqlWhere + @"
								)S
                                ";
                    break;

                case "SUB_INSTKPICKMTL":
                    // Has the same two-level shape as the return case but reads
                    // T_SUB_INSTKPICKMTLENTRY and its header. FAUXQTY is the line's FREALQTY, and
                    // FBASEREMINANQTY is its FBASEUNITQTY minus the base quantity already picked
                    // against it, so 30 minus 12 gives 18. Only this base-unit remainder is
                    // produced; there is no FREMINANQTY column here.
                    sql = @" 
                                SELECT S.*,
								CONVERT(FLOAT,S.FBASEUNITQTY-S.FBASERELATIONQTY) AS FBASEREMINANQTY --剩余可退货数量
								FROM
								(
								SELECT
                                S2.FBILLTYPEID, 
                                S2.FDATE,
                                S2.FBILLNO AS FSRCBILLNO,
                                S2.FINTERID AS FSRCID,
                                S.FENTRYID AS FSRCENTRYID,
                                S.FDETAILID AS FSRCDETAILID,
                                CONVERT(FLOAT,S.FREALQTY) AS FAUXQTY,  --总数量
                                CONVERT(FLOAT,S.FBASEUNITQTY) AS FBASEUNITQTY,  --总数量
                                CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FREALQTY)
                                          FROM dbo.T_SUB_OUTSTKPICKMTLENTRY
                                          WHERE FSRCDETAILID = S.FDETAILID
                                      ),0
                                     )) AS FRELATIONQTY,             --已退数量   
                                CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FBASEUNITQTY)
                                          FROM dbo.T_SUB_OUTSTKPICKMTLENTRY
                                          WHERE FSRCDETAILID = S.FDETAILID
                                      ),0
                                     )) AS FBASERELATIONQTY,             --已退数量（基本单位）        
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
                                S4.FNUMBER AS FUNITNUMBER,--单位代码
                                S4.FNAME AS FUNITNAME,--单位名称
                                S5.FINTERID AS FSUPPLYID,  --供应商
                                S5.FNUMBER AS FSUPPLYNUMBER,--供应商代码
                                S5.FNAME AS FSUPPLYNAME, --供应商名称
                                S2.FCOMPANYID
                                FROM T_SUB_INSTKPICKMTLENTRY S (nolock)
                                LEFT JOIN T_SUB_INSTKPICKMTL S2 (nolock) ON S2.FINTERID=S.FINTERID
                                LEFT JOIN T_BD_MATERIAL S3(nolock) ON S.FMATERIALID =S3.FINTERID 
                                LEFT JOIN T_BD_UNIT S4 ON S.FUNITID = S4.FINTERID 
                                LEFT JOIN T_BD_SUPPLIER S5(nolock) ON S5.FINTERID=S2.FSUPPLYID
                                LEFT JOIN T_BD_FLEXSITEMDETAILV S7 on S.FAUXPROPID = S7.FINTERID 
                                WHERE S2.FSTATUS=40 AND S2.FDELETED=0 " + sqlWhere + @"
								)S
                                ";
                    break;
            }
            // Empty when sourceTranType matched none of the three cases.
            return sql;
        }




    }
}
