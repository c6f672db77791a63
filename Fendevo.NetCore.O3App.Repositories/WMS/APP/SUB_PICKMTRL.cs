/*
 * Builds T-SQL query text for subcontract material picking and returning, listing each source line
 * with its work-order and material-list references, material, unit, department, supplier and
 * quantity figures. OutSoureBillData serves picking against a SUB_SUBREQORDER; InSoureBillData
 * serves returning against a SUB_SUBREQORDER or a SUB_PICKMTRL document. Each method turns the
 * organisation, bill number and line number into a filter fragment, chooses a template by
 * sourceTranType, and appends the fragment after the outer WHERE of a derived table named a. The
 * filters use unaliased output column names, so every template must expose FCOMPANYID, FSRCBILLNO,
 * FSRCENTRYID, FSTATUS and FDELETED under exactly those names.
 */
using System;

namespace Fendevo.NetCore.O3App.Repositories.WMS.APP
{
    /// <summary>
    /// Declared without an access modifier, so the class is internal and its static builders are
    /// reachable only from within this assembly.
    /// </summary>
    class SUB_PICKMTRL
    {
        /// <summary>
        /// Returns the picking query for SUB_SUBREQORDER and the empty string for any other type,
        /// null included. A blank orgID or sourceBillNO, or an entryID of zero or less, leaves that
        /// filter out, so with all three omitted the query returns every qualifying line of every
        /// such order.
        /// </summary>
        public static string OutSoureBillData(string orgID, string sourceTranType, string sourceBillNO = "",int entryID = 0) {
            #region where条件
            //orgID 组织id app默认传1，数据全名添加='1'
            string sqlWhere = string.Empty;
            string sql = string.Empty;
            //1.组织条件
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                // The fragment names the output column FCOMPANYID rather than a table alias,
                // because it is appended outside the derived table a, where only projected names
                // are visible. Quotes are doubled, so orgID "1" gives " AND FCOMPANYID='1'".
                sqlWhere +=" AND FCOMPANYID='"+orgID.Replace("'", "''")+"'";
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO)) {
                // FSRCBILLNO is the order's bill number as projected by the template, so this
                // matches every line of one source bill.
                sqlWhere += " AND FSRCBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }
            if (entryID > 0)
            {
                // FSRCENTRYID is projected from the order entry's FENTRYID, so entryID selects one
                // order line; bill SR01 with entryID 2 gives " AND FSRCBILLNO='SR01' AND
                // FSRCENTRYID=2". Every material-list component under that order line still comes
                // back.
                sqlWhere += string.Format(" AND FSRCENTRYID={0}", entryID);
            }


            #endregion

            switch (sourceTranType)
            {
                case "SUB_SUBREQORDER":
                    // Walks from the subcontract order T01 to its lines T02, then to the material
                    // list T03 raised for each line through FSUBREQENTRYID, then to that list's
                    // component lines T04, so each result row is one component of one order line.
                    // T10 joins the list's own material for the product columns, while T05
                    // describes the component. FREMINANQTY is FMUSTQTY minus FPICKEDQTY, so 10
                    // required and 4 picked leaves 6; FBASEREMINANQTY is the same in base units.
                    // Every join is a left join, so an order line with no material list still
                    // yields one row with NULL component columns.
                    sql = @"SELECT
                           *
                           FROM
                           (
                               SELECT
                               T01.FBILLTYPEID
                             , T01.FINTERID AS FMOID                                    --工单内码
                             , T01.FBILLNO AS FMOBILLNO                                 --工单编号
                             , T02.FENTRYID AS FMOENTRYID                               --工单行号
                             , T02.FDETAILID AS FMODETIALID                             --工单行内码
                             , T01.FINTERID AS FSRCID                                   --源单内码
                             , T01.FBILLNO AS FSRCBILLNO                                --源单编号
                             , T02.FENTRYID AS FSRCENTRYID                              --源单行号
                             , T02.FDETAILID AS FSRCDETAILID                            --源单行内码
                             , T03.FINTERID AS FPPBOMID                                 --生产用料清单内码
                             , T03.FBILLNO AS FPPBOMBILLNO                              --生产用料清单编码
                             , T04.FENTRYID AS FPPBOMENTRYID                            --生产用料清单行号
                             , T04.FDETAILID AS FPPBOMDETAILID                          --生产用料清单表体内码
                             , T10.FNUMBER AS FPRODUCTNUMBER                            --产品代码
                             , T10.FNAME AS FPRODUCTNAME                                --产品名称
                             , T10.FSPECIFICATION AS FPRODUCTSPEC                       --产品规格型号
                             , T04.FMATERIALID                                          --物料内码
                             , T04.FAUXPROPID                                           --辅助属性
                             , T04.FLOT                                                 --批次
                             , T08.FNAME AS FAUXPROPNAME
                             , T05.FNUMBER AS FITEMNUMBER                               --物料编号
                             , T05.FNAME AS FITEMNAME                                   --物料名称
                             , T05.FSPECIFICATION                                       --规格型号
                             , T05.FISKFPERIOD                                          --是否启用保质期
                             , T05.FKFPERIOD                                            --保质天数
                             , T04.FUNITID                                              --单位内码
                             , T06.FNUMBER AS FUNITNUMBER                               --单位编号
                             , T06.FNAME AS FUNITNAME                                   --单位名称
                             , T01.FDEPTID                                              --部门内码
                             , T07.FNUMBER AS FDEPTNUMBER                               --部门编号
                             , T07.FNAME AS FDEPTNAME                                   --部门名称
                             , T01.FCOMPANYID                                           --组织内码
                             , CONVERT(FLOAT,T04.FMUSTQTY) AS FAUXQTY                              --总数量
                             , CONVERT(FLOAT,T04.FPICKEDQTY) AS FRELATIONQTY                       --已领数量
                             , CONVERT(FLOAT,T04.FBASEMUSTQTY - T04.FBASEPICKEDQTY) AS FBASEREMINANQTY --未领数量
                             , CONVERT(FLOAT,T04.FMUSTQTY - T04.FPICKEDQTY) AS FREMINANQTY             --未领数量
                             , T09.FINTERID AS FSUPPLYID                                --供应商
                             , T09.FNUMBER AS FSUPPLYNUMBER                             --供应商代码
                             , T09.FNAME AS FSUPPLYNAME                                 --供应商名称
                             , T01.FDELETED                                             --禁用
                             , T01.FSTATUS                                              --状态
                               FROM dbo.T_SUB_REQORDER T01
                               LEFT JOIN T_SUB_REQORDERENTRY T02
                                   ON T02.FINTERID = T01.FINTERID
                               LEFT JOIN T_SUB_PPBOM T03
                                   ON T03.FSUBREQENTRYID = T02.FDETAILID
                               LEFT JOIN T_SUB_PPBOMENTRY T04
                                   ON T04.FINTERID = T03.FINTERID
                               LEFT JOIN T_BD_MATERIAL T05
                                   ON T05.FINTERID = T04.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06
                                   ON T06.FINTERID = T04.FUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07
                                   ON T07.FINTERID = T01.FDEPTID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08
                                   ON T04.FAUXPROPID = T08.FINTERID
                               LEFT JOIN T_BD_SUPPLIER T09(nolock) ON T09.FINTERID=T02.FSUPPLYID
                               LEFT JOIN T_BD_MATERIAL T10 ON T10.FINTERID=T03.FMATERIALID
                           ) a
                           WHERE FSTATUS = 40
                                 AND FDELETED = 0 " + sqlWhere;
                    break;
            }
            // Empty when sourceTranType matched no case.
            return sql;
        }

        /// <summary>
        /// Returns the return query for SUB_SUBREQORDER or SUB_PICKMTRL, and the empty string for
        /// any other type. The filter fragment is built exactly as in OutSoureBillData and is
        /// appended after the outer WHERE in both templates.
        /// </summary>
        public static string  InSoureBillData(string orgID, string sourceTranType, string sourceBillNO="", int entryID = 0) {
            #region where条件
            //orgID 组织id app默认传1，数据全名添加='1'
            string sqlWhere = string.Empty;
            string sql = string.Empty;
            //1.组织条件
            if (!string.IsNullOrWhiteSpace(orgID))
            {
                sqlWhere +=" AND FCOMPANYID='"+orgID.Replace("'", "''")+"'";
            }
            if (!string.IsNullOrWhiteSpace(sourceBillNO)) {
                sqlWhere += " AND FSRCBILLNO='" + sourceBillNO.Replace("'", "''") + "'";
            }
            if (entryID > 0)
            {
                // Both templates below project FSRCENTRYID from the source line's FENTRYID, so
                // this filters by line in either case.
                sqlWhere += string.Format(" AND FSRCENTRYID={0}", entryID);
            }
            #endregion

            switch (sourceTranType)
            {
                case "SUB_SUBREQORDER":
                    // Uses the same join path as the picking query, but the returnable quantity
                    // subtracts what T_SUB_RETURNMTRLENTRY already holds for this order's bill
                    // number and this component's material. Returns are matched by FSRCBILLNO and
                    // FMATERIALID rather than by line id, so components of the same material on
                    // one order share one returned total. For example, 8 picked with returns of 3
                    // gives FREMINANQTY 5 and FRELATIONQTY 3; with no return rows, ISNULL makes
                    // the subtraction use 0.
                    sql = @"SELECT
                           *
                           FROM
                           (
                               SELECT
                               T01.FBILLTYPEID
                             , T01.FINTERID AS FMOID                                 --工单内码
                             , T01.FBILLNO AS FMOBILLNO                              --工单编号
                             , T02.FENTRYID AS FMOENTRYID                            --工单行号
                             , T02.FDETAILID AS FMODETIALID                          --工单行内码
                             , T01.FINTERID AS FSRCID                                --源单内码
                             , T01.FBILLNO AS FSRCBILLNO                             --源单编号
                             , T02.FENTRYID AS FSRCENTRYID                           --源单行号
                             , T02.FDETAILID AS FSRCDETAILID                         --源单行内码
                             , T04.FLOT                            --批次
                             , T03.FINTERID AS FPPBOMID                              --生产用料清单内码
                             , T03.FBILLNO AS FPPBOMBILLNO                           --生产用料清单编码
                             , T04.FENTRYID AS FPPBOMENTRYID                         --生产用料清单行号
                             , T04.FDETAILID AS FPPBOMDETAILID                       --生产用料清单表体内码
                             , T10.FNUMBER AS FPRODUCTNUMBER                            --产品代码
                             , T10.FNAME AS FPRODUCTNAME                                --产品名称
                             , T10.FSPECIFICATION AS FPRODUCTSPEC                       --产品规格型号
                             , T04.FMATERIALID                                       --物料内码
                             , T04.FAUXPROPID                                        --辅助属性
                             , T08.FNAME AS FAUXPROPNAME
                             , T05.FNUMBER AS FITEMNUMBER                            --物料编号
                             , T05.FNAME AS FITEMNAME                                --物料名称
                             , T05.FSPECIFICATION                                    --规格型号
                             , T05.FISKFPERIOD                                       --是否启用保质期
                             , T05.FKFPERIOD                                         --保质天数
                             , T04.FUNITID                                           --单位内码
                             , T06.FNUMBER AS FUNITNUMBER                            --单位编号
                             , T06.FNAME AS FUNITNAME                                --单位名称
                             , T01.FDEPTID                                           --部门内码
                             , T07.FNUMBER AS FDEPTNUMBER                            --部门编号
                             , T07.FNAME AS FDEPTNAME                                --部门名称
                             , T01.FCOMPANYID                                        --组织内码
                             , CONVERT(FLOAT,T04.FMUSTQTY) AS FAUXQTY                               --总数量
                             , CONVERT(FLOAT,T04.FPICKEDQTY - ISNULL((
                                          SELECT
                                          SUM(FACTUALQTY)
                                          FROM dbo.T_SUB_RETURNMTRLENTRY
                                          WHERE FSRCBILLNO = T01.FBILLNO AND FMATERIALID=T04.FMATERIALID
                                      )
                                    , 0
                                     )) AS FREMINANQTY                         --可退数量
                             , CONVERT(FLOAT,T04.FBASEPICKEDQTY - ISNULL((
                                          SELECT
                                          SUM(FBASEUNITQTY)
                                          FROM dbo.T_SUB_RETURNMTRLENTRY
                                          WHERE FSRCBILLNO = T01.FBILLNO AND FMATERIALID=T04.FMATERIALID
                                      )
                                    , 0
                                     )) AS FBASEREMINANQTY                 --可退数量
                             , CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FACTUALQTY)
                                          FROM dbo.T_SUB_RETURNMTRLENTRY
                                          WHERE FSRCBILLNO = T01.FBILLNO AND FMATERIALID=T04.FMATERIALID
                                      )
                                    , 0
                                     )) AS FRELATIONQTY             --已退数量        
                             , T09.FINTERID AS FSUPPLYID                                --供应商
                             , T09.FNUMBER AS FSUPPLYNUMBER                             --供应商代码
                             , T09.FNAME AS FSUPPLYNAME                                 --供应商名称
                             , T01.FDELETED                                          --禁用
                             , T01.FSTATUS                                           --状态
                               FROM dbo.T_SUB_REQORDER T01
                               LEFT JOIN dbo.T_SUB_REQORDERENTRY T02
                                   ON T02.FINTERID = T01.FINTERID
                               LEFT JOIN T_SUB_PPBOM T03
                                   ON T03.FSUBREQENTRYID = T02.FDETAILID
                               LEFT JOIN T_SUB_PPBOMENTRY T04
                                   ON T04.FINTERID = T03.FINTERID
                               LEFT JOIN T_BD_MATERIAL T05
                                   ON T05.FINTERID = T04.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06
                                   ON T06.FINTERID = T04.FUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07
                                   ON T07.FINTERID = T01.FDEPTID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08
                                   ON T04.FAUXPROPID = T08.FINTERID
                               LEFT JOIN T_BD_SUPPLIER T09(nolock) ON T09.FINTERID=T02.FSUPPLYID
                               LEFT JOIN T_BD_MATERIAL T10 ON T10.FINTERID=T03.FMATERIALID
                           ) a
                           WHERE FSTATUS = 40
                                 AND FDELETED = 0 " + sqlWhere;
                    break;
                case "SUB_PICKMTRL":
                    // Reads issued picking documents T01 with their lines T02; work-order and
                    // material-list references are copied from columns stored on the line instead
                    // of being joined. The inner query totals earlier returns for this bill number
                    // and material in entry units and base units. The outer select subtracts the
                    // base total from the line's FBASEUNITQTY, since an alias cannot be used in
                    // the SELECT that defines it. For example, base quantity 12 with returns of 5
                    // gives FBASEREMINANQTY 7. FSUPPLYID comes from the header and is also the key
                    // for the supplier joined as T09.
                    sql = @"SELECT
                           a.*
                           , CONVERT(FLOAT,a.FBASEUNITQTY - a.FBASERELATIONQTY) AS FBASEREMINANQTY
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
                             , T01.FSUPPLYID                       --供应商
                             , T05.FNUMBER AS FITEMNUMBER          --物料编号
                             , T05.FNAME AS FITEMNAME              --物料名称
                             , T05.FSPECIFICATION                  --规格型号
                             , T05.FISKFPERIOD                     --是否启用保质期
                             , T05.FKFPERIOD                       --保质天数
                             , T02.FUNITID                         --单位内码
                             , T06.FNUMBER AS FUNITNUMBER          --单位编号
                             , T06.FNAME AS FUNITNAME              --单位名称
                             , T01.FDEPTID                         --部门内码
                             , T07.FNUMBER AS FDEPTNUMBER          --部门编号
                             , T07.FNAME AS FDEPTNAME              --部门名称
                             , T01.FCOMPANYID                      --组织内码
                             , CONVERT(FLOAT,T02.FREALQTY) AS FAUXQTY         --总数量
                             , CONVERT(FLOAT,T02.FBASEUNITQTY) AS FBASEUNITQTY         --总数量
                             , CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FACTUALQTY)
                                          FROM dbo.T_SUB_RETURNMTRLENTRY
                                          WHERE FSRCBILLNO = T01.FBILLNO AND FMATERIALID=T02.FMATERIALID
                                      )
                                    , 0
                                     )) AS FRELATIONQTY             --已退数量
                              , CONVERT(FLOAT,ISNULL((
                                          SELECT
                                          SUM(FBASEUNITQTY)
                                          FROM dbo.T_SUB_RETURNMTRLENTRY
                                          WHERE FSRCBILLNO = T01.FBILLNO AND FMATERIALID=T02.FMATERIALID
                                      )
                                    , 0
                                     )) AS FBASERELATIONQTY             --已退数量
                             , T09.FNUMBER AS FSUPPLYNUMBER                             --供应商代码
                             , T09.FNAME AS FSUPPLYNAME                                 --供应商名称
                             , T01.FDELETED                        --禁用
                             , T01.FSTATUS                         --状态
                               FROM T_SUB_PICKMTRL T01
                               LEFT JOIN T_SUB_PICKMTRLENTRY T02
                                   ON T02.FINTERID = T01.FINTERID
                               LEFT JOIN T_BD_MATERIAL T05
                                   ON T05.FINTERID = T02.FMATERIALID
                               LEFT JOIN T_BD_UNIT T06
                                   ON T06.FINTERID = T02.FUNITID
                               LEFT JOIN T_BD_DEPARTMENT T07
                                   ON T07.FINTERID = T01.FDEPTID
                               LEFT JOIN T_BD_FLEXSITEMDETAILV T08
                                   ON T02.FAUXPROPID = T08.FINTERID
                               LEFT JOIN T_BD_SUPPLIER T09 ON T09.FINTERID=T01.FSUPPLYID
                           ) a
                           WHERE FSTATUS = 40
                                 AND FDELETED = 0 " + sqlWhere;
                    break;

            }
            return sql;

        }





    }
}
