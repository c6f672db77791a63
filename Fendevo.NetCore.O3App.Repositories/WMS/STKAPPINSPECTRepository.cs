/*
 * Serves the incoming inspection screens: it lists inspection documents, loads one document with
 * its items, test values and barcodes, judges measured values against a standard, and saves an
 * edited document. Each public method opens its own database context from the login user's
 * database alias and user id and runs raw SQL through it, so no connection or state is shared
 * between calls. Standards are strings that StandardField checks for syntax and ContrastValueIsOk
 * evaluates; ValueIsQualified and InspectionItemsSubmit both judge test values through them.
 * InspectionItems returns the data a client edits, and InspectionItemsSubmit takes the edited
 * items, test values and barcode scrap rows back, rewrites them, then recomputes the document's
 * result, state and quantities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    /// <summary>
    /// Registered as transient through MapTo, and the class holds no fields. Every method builds a
    /// fresh APPServerContext from LoginInfo's database alias and user id. Each method disposes
    /// that context when it returns, either through a using declaration or in a finally block.
    /// </summary>
    [MapTo(typeof(ISTKAPPINSPECTRepository), ServiceLifetime.Transient)]
    public class STKAPPINSPECTRepository : RepositoryBase<BaseEntity>, ISTKAPPINSPECTRepository
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public STKAPPINSPECTRepository () : base()
        {

        }

        /// <summary>
        /// 获取检验单测试工具集
        /// </summary>
        public async Task<List<GetBDInformation>> GetBDInformation(GetBDInformationParameter SData)
        {
            // Only fType "1" builds a query. It reads check tools from T_BD_CHECKTOOL and narrows
            // them to one group when fGroupID is non-empty. The @FGROUPID parameter is passed on
            // every call, whether or not the WHERE clause refers to it.
            var sql = string.Empty;
            var sqlWhere = string.Empty;
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                switch (TypeExtend.ToStringEx(SData.fType))
                {
                    case "1":
                        {
                            if (TypeExtend.ToStringEx(SData.fGroupID) != "")
                            {
                                sqlWhere = " WHERE FGROUPID=@FGROUPID";
                            }
                            sql = $@" SELECT FINTERID,FNUMBER,FNAME
                              FROM T_BD_CHECKTOOL
                              {sqlWhere}";
                        }
                        break;
                    default:
                        break;
                }
                var data = await context.Database.SqlQueryAsync<GetBDInformation>(sql, context.CreateParameter("@FGROUPID", TypeExtend.ToStringEx(SData.fGroupID)));
                return data;
            }
        }
        /// <summary>
        /// 获取GetAQL
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        public async Task<object> GetAQL(getAQL SData)
        {
            // Returns a fixed list chosen by fType without querying the database. Type "7" gets
            // the shorter 16-entry list ending at 10. Types "0" to "6" get the 26-entry list
            // ending at 1000. Any other type gets an empty list. GetTestItems and InspectionItems
            // attach the same two lists to each row, but they choose between them by FQCLEV
            // instead of fType.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                var sql = string.Empty;
                var AQL = new List<string>();
                switch (TypeExtend.ToStringEx(SData.fType))
                {
                    case "7":
                        AQL = new List<string>() { "0.01", "0.015", "0.025", "0.04", "0.065", "0.1", "0.15", "0.25", "0.4", "0.65", "1.0", "1.5", "2.5", "4.0", "6.5", "10" };
                        break;
                    case "0":
                    case "1":
                    case "2":
                    case "3":
                    case "4":
                    case "5":
                    case "6":
                        AQL = new List<string>() {"0.01","0.015",
                        "0.025","0.04","0.065", "0.1", "0.15",
                        "0.25","0.4","0.65", "1.0","1.5","2.5",
                        "4.0","6.5", "10","15","25","40", "65",
                        "100", "150", "250", "400","650", "1000" };
                        break;
                    default:
                        break;
                }
                // The list is already built at this point, so Task.Run only hands it back through
                // a task.
                return await Task.Run(() => AQL);
            }
        }
        /// <summary>
        /// 获得检验单测试项目DataTable
        /// </summary>
        public async Task<DataTable> GetTestItems(GetTestItems SData)
        {
            // Builds the blank item grid for a new inspection. It loads every inspection item of
            // the given organisation, plus the items whose company is empty. Each row then gets
            // editing columns, default values, its AQL choices and the instruments of its tool
            // group. Many column names match the item grid that InspectionItems returns for saved
            // items, so a client can fill both grids the same way.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                var TestItems = new DataTable();
                var sql = string.Empty;
                var sqlWhere = string.Empty;
                // FTESTLEVEL is returned as FQCLEV, and FTESTINSTRUMENT joins to the tool group,
                // which is returned as FGROUPID. The per-row loop picks the AQL list by FQCLEV and
                // the instrument list by FGROUPID. FQCSTD carries the name of the standard from
                // T_QM_INSPECTSTANDARD, not its id.
                sql = @"SELECT
                    T01.FINTERID AS FQCITEMID,--检验项目内码
                    T01.FNUMBER AS FQCITEMNUMBER,--检验项目编号
                    T01.FNAME AS FQCITEMNAME,--	检验项目名称
                    T01.FUNITID,--定量检验项目单位内码
                    T02.FNAME AS FUNITNAME,--定量检验项目单位名称
                    T01.FTESTLEVEL AS FQCLEV,--抽样方案
                    T01.FAQL,--AQL
                   -- T01.FTESTSTANDARD AS FQCSTD,--检验标准
					T04.FNAME AS FQCSTD,--	检验标准
                    T01.FANALYSISWAY AS FQCMETHOD,--测试方法(1=定性;2=定量)
                    T03.FINTERID AS FGROUPID,--检验工具类型内码
                    T03.FNAME AS FGROUPNAME--检验工具分组类型名称
                    FROM T_QM_INSPECTITEM T01
                    LEFT JOIN T_BD_UNIT T02 ON T01.FUNITID=T02.FINTERID
                    LEFT JOIN SYS_BASEDATAGROUP T03 ON T01.FTESTINSTRUMENT=T03.FINTERID
					LEFT JOIN T_QM_INSPECTSTANDARD T04 ON T01.FTESTSTANDARD = T04.FINTERID
                    WHERE (T01.FCOMPANYID=@FCOMPANYID OR T01.FCOMPANYID='')";
                TestItems = context.Database.SqlQuery(sql, context.CreateParameter("@FCOMPANYID", TypeExtend.ToStringEx(SData.orgID)));
                // The columns added after the query have no value in any row at first. The loop
                // below fills some of them and leaves FSAMPLEQTY, FAC and FRE empty. The columns
                // ToolList and testValue hold a whole DataTable inside one cell, and AQLlist holds
                // a List<string>.
                TestItems.Columns.Add("FSAMPLEQTY", typeof(decimal));
                TestItems.Columns.Add("FAC", typeof(decimal));
                TestItems.Columns.Add("FRE", typeof(decimal));
                TestItems.Columns.Add("FTOOLID", typeof(string));
                TestItems.Columns.Add("FTOOLNO", typeof(string));
                TestItems.Columns.Add("FTOOLNAME", typeof(string));
                TestItems.Columns.Add("FTOOLUNITID", typeof(string));
                TestItems.Columns.Add("FTOOLUNITNUMBER", typeof(string));
                TestItems.Columns.Add("FTOOLUNITNAME", typeof(string));
                TestItems.Columns.Add("ToolList", typeof(DataTable));
                TestItems.Columns.Add("FINTERID", typeof(string));
                TestItems.Columns.Add("FDETAILID", typeof(string));
                TestItems.Columns.Add("FQCCOUNT", typeof(int));
                TestItems.Columns.Add("FSTDATA", typeof(string));
                TestItems.Columns.Add("FQCRESULT", typeof(string));
                TestItems.Columns.Add("testValue", typeof(DataTable));
                TestItems.Columns.Add("AQLlist", typeof(List<string>));
                for (int i = 0; i < TestItems.Rows.Count; i++)
                {
                    // Each row is stamped with the document id from the request, an empty detail
                    // id, a test count of 1 and result "1". The empty FDETAILID is what makes
                    // InspectionItemsSubmit insert the row as a new item instead of updating an
                    // existing one.
                    TestItems.Rows[i]["FINTERID"] = TypeExtend.ToStringEx(SData.FINTERID);
                    TestItems.Rows[i]["FDETAILID"] = "";
                    TestItems.Rows[i]["FQCCOUNT"] = 1;
                    TestItems.Rows[i]["FSTDATA"] = "";
                    TestItems.Rows[i]["FQCRESULT"] = "1";
                   TestItems.Rows[i]["testValue"] = new DataTable();
                    // Level "7" gets the 16-entry list ending at 10. Any other level, including an
                    // empty one, gets the 26-entry list ending at 1000.
                    if (TypeExtend.ToStringEx(TestItems.Rows[i]["FQCLEV"]) == "7")
                    {
                        TestItems.Rows[i]["AQLlist"] = new List<string>() { "0.01", "0.015",
                        "0.025","0.04","0.065", "0.1", "0.15",
                        "0.25","0.4","0.65", "1.0","1.5","2.5",
                        "4.0","6.5", "10"  };
                    }
                    else
                    {
                        TestItems.Rows[i]["AQLlist"] = new List<string>() {"0.01","0.015",
                        "0.025","0.04","0.065", "0.1", "0.15",
                        "0.25","0.4","0.65", "1.0","1.5","2.5",
                        "4.0","6.5", "10","15","25","40", "65",
                        "100", "150", "250", "400","650", "1000" };
                    }
                    // sqlWhere is reset for every row so that one row's group filter never carries
                    // into the next. When a row has no group, the instrument query runs without a
                    // filter and returns every instrument.
                    sqlWhere = string.Empty;
                    if (!TypeExtend.ToStringEx(TestItems.Rows[i]["FGROUPID"]).IsNullOrEmpty())
                    {
                        sqlWhere = " WHERE T01.FGROUPID='" + TypeExtend.ToStringEx(TestItems.Rows[i]["FGROUPID"]) + "'";
                    }
                    // FNAME in the instrument list is the number and the name joined by a space.
                    // Each part is first converted to VARCHAR(20), and SQL Server cuts longer
                    // values to 20 characters in that conversion.
                    var ToolList = context.Database.SqlQuery(@"SELECT T01.FINTERID,T01.FNUMBER
                                                                 ,CONVERT(VARCHAR(20),T01.FNUMBER)+' '+CONVERT(VARCHAR(20),T01.FNAME) AS FNAME
                                                                 ,T01.FUNITID AS FTOOLUNITID,T02.FNUMBER AS FTOOLUNITNUMBER
                                                                 ,T02.FNAME AS FTOOLUNITNAME
                                                                  FROM T_QM_INSPECTINSTRUMENT T01
                                                                  LEFT JOIN T_BD_UNIT T02 ON T01.FUNITID=T02.FINTERID
                                                                  " + sqlWhere);
                    // The first instrument in the list becomes the default choice only when the
                    // row has no tool name yet and the list has at least one row. The full list is
                    // attached to the row in either case, so the client can still pick another
                    // instrument.
                    if (TypeExtend.ToStringEx(TestItems.Rows[i]["FTOOLNAME"]).IsNullOrEmpty() && ToolList.Rows.Count > 0)
                    {
                        TestItems.Rows[i]["FTOOLID"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FINTERID"]);
                        TestItems.Rows[i]["FTOOLNO"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FNUMBER"]);
                        TestItems.Rows[i]["FTOOLNAME"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FNAME"]);
                        TestItems.Rows[i]["FTOOLUNITID"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FTOOLUNITID"]);
                        TestItems.Rows[i]["FTOOLUNITNUMBER"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FTOOLUNITNUMBER"]);
                        TestItems.Rows[i]["FTOOLUNITNAME"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FTOOLUNITNAME"]);
                    }
                    TestItems.Rows[i]["ToolList"] = ToolList;

                }

                return await Task.Run(() => TestItems);
            }
        }
        /// <summary>
        /// 项目均合格修改状态
        /// </summary>
        public async Task<Boolean> ValueIsQualified(ValueIsQualified SData)
        {
            
            // Judges one test value against the item's standard string. When both the tool unit
            // and the item unit are given, the value is first passed through GetMaterQty2 together
            // with the document's material, both units and 6, and the converted result is judged.
            // Otherwise the raw value is judged. The method returns true only when
            // ContrastValueIsOk accepts the value, and that in turn needs the standard to pass
            // StandardField.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                var result = true;
                string FMATERIALID = context.Database.SqlQueryString("SELECT FMATERIALID FROM T_BD_QM_CL WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", TypeExtend.ToStringEx(SData.FINTERID)));
                if(!TypeExtend.ToStringEx(SData.FTOOLUNITID).IsNullOrEmpty() && !TypeExtend.ToStringEx(SData.FUNITID).IsNullOrEmpty())
                {
                    var testiteam = GetMaterQty2(context, TypeExtend.ToStringEx(FMATERIALID), TypeExtend.ToStringEx(SData.FTOOLUNITID), TypeExtend.ToStringEx(SData.FUNITID), TypeExtend.ToDecimal(SData.TestValue), 6);
                    result = ContrastValueIsOk(TypeExtend.ToStringEx(SData.FQCSTD), TypeExtend.ToDecimal(testiteam));
                }
                else
                {
                    result = ContrastValueIsOk(TypeExtend.ToStringEx(SData.FQCSTD), TypeExtend.ToDecimal(SData.TestValue));
                }
                return await Task.Run(() => result);
            }
        }
        /// <summary>
        /// 入厂检验列表
        /// </summary>
        /// <returns></returns>
        public async Task<DataTable> InStockInspectionList(InStockInspectionListRequest SData)
        {
            // Returns one page of inspection documents of type fType for the organisation, newest
            // C_YMD first. The list can be narrowed by a number or barcode in fNO, and by the
            // user's department or inspector id depending on the QCDivide setting. Before
            // querying, it checks that the login user is bound to an employee with a 'ZJY' post, a
            // department and an operator entry in the organisation. It throws O3AppException at
            // the first check that fails.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                try
                {
                    // FLAUTYPE is matched against fType, so the type that selects the barcode
                    // lookup below also selects which documents are listed.
                    var sqlWhere = " WHERE T01.FLAUTYPE=@FLAUTYPE AND T01.FCOMPANYID=@FCOMPANYID ";
                    var fNo = TypeExtend.ToStringEx(SData.fNO);
                    var fStkinspectDetailIDList = new List<string>();
                    var fStkinspectDetailIDTable = new DataTable();
                    // fNO is optional. When it is blank or whitespace, no number or barcode filter
                    // is added.
                    if (!fNo.IsNullOrWhiteSpace())
                    {
                        switch (SData.fType)
                        {
                            // Types "2" and "3" collect the inspection entry ids whose barcode
                            // equals fNO, taken from documents with FREASON other than 5. Type "4"
                            // does the same for FREASON 5. A document then matches by its bill
                            // number, by its material number (T02 is the material table in the
                            // final query), or by one of those entry ids. When no barcode matches,
                            // string.Join returns an empty string and the list becomes IN ('').
                            case "2":
                            case "3":
                                fStkinspectDetailIDTable = context.Database.SqlQuery($@"SELECT T01.FBODYID FROM T_QM_STKAPPINSPECTENTRY1 T01
                                                                                            LEFT JOIN T_QM_STKAPPINSPECT T02 ON T02.FINTERID=T01.FINTERID
                                                                                            WHERE T01.FBARCODE=@FNO AND T02.FREASON<>5", context.CreateParameter("@FNO", fNo));
                                for (int i = 0; i < fStkinspectDetailIDTable.Rows.Count; i++)
                                {
                                    fStkinspectDetailIDList.Add(TypeExtend.ToStringEx(fStkinspectDetailIDTable.Rows[i]["FBODYID"]));
                                }
                                sqlWhere += $" AND (T01.FBILLNO=@FNO OR T02.FNUMBER=@FNO OR T01.FSTKINSPECTDETAILID IN ('{string.Join("','",fStkinspectDetailIDList)}'))";
                                break;
                            case "4":
                                fStkinspectDetailIDTable = context.Database.SqlQuery($@"SELECT T01.FBODYID FROM T_QM_STKAPPINSPECTENTRY1 T01
                                                                                            LEFT JOIN T_QM_STKAPPINSPECT T02 ON T02.FINTERID=T01.FINTERID
                                                                                            WHERE T01.FBARCODE=@FNO AND T02.FREASON=5", context.CreateParameter("@FNO", fNo));
                                for (int i = 0; i < fStkinspectDetailIDTable.Rows.Count; i++)
                                {
                                    fStkinspectDetailIDList.Add(TypeExtend.ToStringEx(fStkinspectDetailIDTable.Rows[i]["FBODYID"]));
                                }
                                sqlWhere += $" AND (T01.FBILLNO=@FNO OR T02.FNUMBER=@FNO OR T01.FSTKINSPECTDETAILID IN ('{string.Join("','", fStkinspectDetailIDList)}'))";
                                break;
                            default:
                                // Other types match the bill number, the material number, or a
                                // T_BD_BARCODERS record whose barcode equals fNO and whose
                                // material and lot equal the document's material and lot.
                                sqlWhere += " AND (T01.FBILLNO=@FNO OR T02.FNUMBER=@FNO OR EXISTS(SELECT FBARCODE FROM T_BD_BARCODERS WHERE FBARCODE=@FNO AND FMATERIALID=T02.FINTERID AND FLOT=T01.FLOT))";
                                break;
                        }
                    }
                    // PBValue returns the QCDivide setting. A value of "1" narrows the list to the
                    // user's department, "2" narrows it to the user as inspector, and any other
                    // value adds no filter.
                    Hashtable PBCursor = context.PBValue($"QCDivide,N,;");
                    var QCDivide = PBCursor["QCDivide"].ToString();
                    var FSALDEPTID = new DataTable();//人员信息
                    DataTable T_BD_OPERATORENTRY = new DataTable();
                    // The login user row must have PATYPE "1" and a PA_ID. PA_ID is the employee
                    // number that the next query uses to find the employee and the employee's
                    // post.
                    var FINSPECTITEM = context.Database.SqlQuery(@"SELECT USER_ID AS UserID
                                                                        ,USER_NAME AS UserName
                                                                        ,PATYPE
                                                                        ,PA_ID AS PAID
                                                                        FROM SYS_LOGINUSER
                                                                        WHERE USER_ID='" + LoginInfo.UserID + "'");
                    if (TypeExtend.ToStringEx(FINSPECTITEM.Rows[0]["PATYPE"]) != "1" || TypeExtend.ToStringEx(FINSPECTITEM.Rows[0]["PAID"]) == "")
                    {
                        throw new O3AppException("用户" + LoginInfo.UserID + "未绑定职员信息!!");
                    }
                    // Only posts whose operator type is 'ZJY' qualify. The first row supplies the
                    // department (FSALDEPTID), the post id (FSTAFFID) and the employee id
                    // (FINTERID) used below. The three checks that follow throw when no row comes
                    // back or when the department or the post is empty.
                    FSALDEPTID = context.Database.SqlQuery(@"SELECT T01.FINTERID,FSALDEPTID,T03.FSTAFFID,T01.FCOMPANYID FROM T_HR_EMPINFO T01
                                                              LEFT JOIN T_BD_STAFF T02 ON T01.FINTERID=T02.FEMPINFOID
                                                              LEFT JOIN T_BD_OPERATORENTRY T03 ON T02.FINTERID = T03.FSTAFFID
                                                              LEFT JOIN T_BD_OPERATOR T04 ON T03.FINTERID = T04.FINTERID
                                                              WHERE T04.FOPERATORTYPE='ZJY' AND T01.FNUMBER='" + TypeExtend.ToStringEx(FINSPECTITEM.Rows[0]["PAID"]) + "'");
                    if (FSALDEPTID.Rows.Count == 0)
                    {
                        throw new O3AppException("用户" + LoginInfo.UserID + "绑定职员不存在!!");
                    }
                    if (TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FSALDEPTID"]) == "" || TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FSALDEPTID"]) == null)
                    {
                        throw new O3AppException("用户" + LoginInfo.UserID + "绑定职员部门信息为空!!");
                    }
                    if (TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FSTAFFID"]) == "")
                    {
                        throw new O3AppException("用户" + LoginInfo.UserID + "绑定职员任岗信息为空!!");
                    }
                    // The post must also have an operator entry in the requested organisation. The
                    // query only validates this, and its row is not used later in this method.
                    T_BD_OPERATORENTRY = context.Database.SqlQuery(@"SELECT * FROM T_BD_OPERATORENTRY WHERE FSTAFFID='" + TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FSTAFFID"]) + "' AND FCOMPANYID=@FCOMPANYID", context.CreateParameter("@FCOMPANYID", TypeExtend.ToStringEx(SData.orgID)));
                    if (T_BD_OPERATORENTRY.Rows.Count == 0)
                    {
                        throw new O3AppException("用户" + LoginInfo.UserID + "绑定职员任岗业务员信息不存在(请检查组织信息是否匹配!!)");
                    }
                    // Both narrowing modes also keep documents whose department or inspector is
                    // still empty, so unassigned documents are listed for every user.
                    switch (QCDivide)
                    {
                        case "1":
                            sqlWhere = sqlWhere + " AND (T01.FDEPTID='" + TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FSALDEPTID"]) + "' OR T01.FDEPTID='')";
                            break;
                        case "2":
                            sqlWhere = sqlWhere + " AND (T01.FINSPECTID='" + TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FINTERID"]) + "' OR T01.FINSPECTID='')";
                            break;
                        default:
                            break;
                    }

                    // ROW_NUMBER over C_YMD descending numbers the filtered rows. The outer WHERE
                    // keeps rows (PageNumber-1)*BarNumber+1 through PageNumber*BarNumber, so page
                    // 3 with 20 per page returns rows 41 to 60. Status 40 is always left out.
                    // FGODBADQTY is the good and bad quantity joined by a slash. FSCRAPQTY sums
                    // scrap over the document's barcode rows and is 0 when there are none.
                    var sql = $@"   SELECT S.*
                            FROM
                            (
                            SELECT 
                            ROW_NUMBER() OVER(ORDER BY T01.C_YMD DESC) AS RowNumber,
                            T01.FINTERID,--检验单内码
                            T01.FQCSTATE,--检验状态(1=待检;2=检验中;3=检验完成)
                            T01.FQCRESULT,--检验结果(1=未知;2=合格;3=不合格)
                            T01.FSTATUS,--0=新增;10暂存;20提交
                            T01.FBILLNO,--检验单号
                            T03.FNAME as FAUXPROPNAME,--版本名称
                            T02.FNUMBER AS FMATERNUMBER,--物料编码
                            T01.FMQTY,--送检数量
                            T01.C_YMD,--送检日期
                            T02.FNAME AS FMATERNAME,--物料名称
                            T02.FSPECIFICATION,--规格型号
                            T01.FLOT,
                            CONVERT(VARCHAR(20),T01.FGOODQTY)+'/'+CONVERT(VARCHAR(20),T01.FBADQTY) AS FGODBADQTY,--合格数/不合格数
                            ISNULL((SELECT SUM(FSCRAPQTY) FROM T_BD_QM_CL_BARCODE WHERE FINTERID=T01.FINTERID),0) FSCRAPQTY--报废数量
                            FROM T_BD_QM_CL T01
                            LEFT JOIN T_BD_MATERIAL T02 ON T01.FMATERIALID=T02.FINTERID
                            LEFT JOIN T_BD_FLEXSITEMDETAILV T03 on T01.FAUXPROPID = T03.FINTERID
                            {sqlWhere} AND T01.FSTATUS<>40
                            ) AS S
                            WHERE S.RowNumber BETWEEN (@PageNumber-1)*@BarNumber+1 AND (@PageNumber*@BarNumber)
                            ORDER BY RowNumber
                            ";
                    // @FNO is passed even when fNO is empty, but the SQL refers to it only when a
                    // number filter was added. Page number and page size are passed as decimals.
                    var data = context.Database.SqlQuery(sql, context.CreateParameter("@FLAUTYPE", SData.fType), context.CreateParameter("@FCOMPANYID", TypeExtend.ToStringEx(SData.orgID)), context.CreateParameter("@FNO", fNo),
                        context.CreateParameter("@PageNumber", TypeExtend.ToDecimal(SData.PageNumber)), context.CreateParameter("@BarNumber", TypeExtend.ToDecimal(SData.BarNumber)));
                    return await Task.Run(() => data);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 获得单据内容
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<List<InspectionItemsDetails>> InspectionItems(InspectionItems SData)
        {
            // Loads one inspection document for editing and returns it as a single-element list.
            // The element holds the header, the FISMODIFY flag that says whether the current user
            // may edit, the version choices, the item grid with test values and tool choices
            // (Body1), and the barcode rows (Body3). A missing document throws O3AppException with
            // code 400.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                var sql = string.Empty;
                var sqlWhere = string.Empty;
                var inspections = new List<InspectionItemsDetails>();
                var inspectionHeads = new List<InspectionItemsDetails>();
                sql = $@"       SELECT 
                            T01.FINTERID,--检验单内码
                            T01.FQCSTATE,--检验状态(1=待检;2=检验中;3=检验完成)
                            T01.FQCRESULT,--检验结果(1=未知;2=合格;3=不合格)
                            T01.FBILLNO,--检验单号
                            T03.FNAME as FAUXPROPNAME,--版本名称
                            T01.FAUXPROPID,--版本
                            CASE T01.FSTATUS
	                            WHEN '0' THEN '新增'
	                            WHEN '10' THEN '暂存'
	                            WHEN '20' THEN '提交'
	                            ELSE ''
                            END FSTATUS,--0=新增;10暂存;20提交
                            T01.FMATERIALID,--物料内码
                            T02.FNUMBER AS FMATERNUMBER,--物料编码
                            T01.FMQTY,--送检数量
                            T01.C_YMD,--送检日期
                            T02.FNAME AS FMATERNAME,--物料名称
                            T02.FSPECIFICATION,--规格型号
                            CONVERT(VARCHAR(20),T01.FGOODQTY)+'/'+CONVERT(VARCHAR(20),T01.FBADQTY) AS FGODBADQTY,--合格数/不合格数
                            ISNULL((SELECT SUM(FSCRAPQTY) FROM T_BD_QM_CL_BARCODE WHERE FINTERID=T01.FINTERID),0) FSCRAPQTY,--报废数量
							T01.FFILENO,--检验文件号
							T01.FFILEAUXPROPID,--检验文件版本内码
							T04.FDATAVALUE as FFILEAUXPROPNAME,--检验文件版本名称
							T01.FDRAWNO,--图纸文件号
							T01.FDRAWAUXPROPID,--图纸文件版本内码
							T05.FDATAVALUE as FDRAWAUXPROPNAME--图纸文件版本名称
                            FROM T_BD_QM_CL T01
                            LEFT JOIN T_BD_MATERIAL T02 ON T01.FMATERIALID=T02.FINTERID
                            LEFT JOIN T_BD_FLEXSITEMDETAILV T03 on T01.FAUXPROPID = T03.FINTERID
							LEFT JOIN T_BAS_ASSISTANTDATAENTRY T04 on T01.FFILEAUXPROPID = T04.FINTERID
							LEFT JOIN T_BAS_ASSISTANTDATAENTRY T05 on T01.FDRAWAUXPROPID = T05.FINTERID
                            WHERE T01.FINTERID=@FINTERID";
                inspectionHeads = await context.Database.SqlQueryAsync<InspectionItemsDetails>(sql, context.CreateParameter("@FINTERID", TypeExtend.ToStringEx(SData.finterID)));
                if (inspectionHeads.Count > 0)
                {
                    inspections.Add(inspectionHeads[0]);
                }
                else
                {
                    throw new O3AppException("当前单据信息未找到", 400);
                }

                // FISMODIFY starts true and is then decided by status. Documents at status 20 or
                // above are read-only. Below 20, the document is editable when no inspector is
                // assigned yet, or when the assigned FINSPECTID equals the FDETAILID of the user's
                // operator entry. InspectionItemsSubmit writes that same FDETAILID into
                // FINSPECTID, so the user who last saved the document keeps edit rights.
                inspections[0].FISMODIFY = true;
                // The status is read again as a raw value because the header query above returns
                // FSTATUS as a text label, which cannot be compared with 20.
                string fstatus = context.Database.SqlQueryString($@"SELECT FSTATUS FROM T_BD_QM_CL WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", TypeExtend.ToStringEx(SData.finterID)));
                if (TypeExtend.ToInt(fstatus) < 20)
                {
                    string FINSPECTID = context.Database.SqlQueryString($@"SELECT FINSPECTID FROM T_BD_QM_CL WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", TypeExtend.ToStringEx(inspections[0].FINTERID)));
                    if (TypeExtend.ToStringEx(FINSPECTID) == "")
                    {
                        inspections[0].FISMODIFY = true;
                    }
                    else
                    {
                        // The binding lookups follow the same user, employee and post chain as
                        // InStockInspectionList. Here the operator entry query also requires
                        // operator type 'ZJY' in the organisation from the request.
                        var FSALDEPTID = new DataTable();//人员信息
                        DataTable T_BD_OPERATORENTRY = new DataTable();
                        var FINSPECTITEM = context.Database.SqlQuery(@"SELECT USER_ID AS UserID
                                                                        ,USER_NAME AS UserName
                                                                        ,PATYPE
                                                                        ,PA_ID AS PAID
                                                                        FROM SYS_LOGINUSER
                                                                        WHERE USER_ID='" + LoginInfo.UserID + "'");
                        if (TypeExtend.ToStringEx(FINSPECTITEM.Rows[0]["PATYPE"]) != "1" || TypeExtend.ToStringEx(FINSPECTITEM.Rows[0]["PAID"]) == "")
                        {
                            throw new O3AppException("用户" + LoginInfo.UserID + "未绑定职员信息!!");
                        }

                        FSALDEPTID = context.Database.SqlQuery(@"SELECT T01.FINTERID,FSALDEPTID,T03.FSTAFFID,T01.FCOMPANYID FROM T_HR_EMPINFO T01
                                                              LEFT JOIN T_BD_STAFF T02 ON T01.FINTERID=T02.FEMPINFOID
                                                              LEFT JOIN T_BD_OPERATORENTRY T03 ON T02.FINTERID = T03.FSTAFFID
                                                              LEFT JOIN T_BD_OPERATOR T04 ON T03.FINTERID = T04.FINTERID
                                                              WHERE T04.FOPERATORTYPE='ZJY' AND T01.FNUMBER='" + TypeExtend.ToStringEx(FINSPECTITEM.Rows[0]["PAID"]) + "'");
                        if (TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FSALDEPTID"]) == "" || TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FSALDEPTID"]) == null)
                        {
                            throw new O3AppException("用户" + LoginInfo.UserID + "绑定职员部门信息为空!!");
                        }
                        if (TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FSTAFFID"]) == "")
                        {
                            throw new O3AppException("用户" + LoginInfo.UserID + "绑定职员任岗信息为空!!");
                        }
                        T_BD_OPERATORENTRY = context.Database.SqlQuery(@"SELECT T01.* FROM T_BD_OPERATORENTRY T01
                                                                            LEFT JOIN T_BD_OPERATOR T02 ON T01.FINTERID=T02.FINTERID
                                                                            WHERE T01.FSTAFFID='" + TypeExtend.ToStringEx(FSALDEPTID.Rows[0]["FSTAFFID"]) + @"' 
                                                                            AND T01.FCOMPANYID=@FCOMPANYID AND T02.FOPERATORTYPE='ZJY'", context.CreateParameter("@FCOMPANYID", TypeExtend.ToStringEx(SData.orgID)));
                        if (T_BD_OPERATORENTRY.Rows.Count == 0)
                        {
                            throw new O3AppException("用户" + LoginInfo.UserID + "绑定职员任岗业务员信息不存在!!");
                        }
                        if (TypeExtend.ToStringEx(FINSPECTID) == TypeExtend.ToStringEx(T_BD_OPERATORENTRY.Rows[0]["FDETAILID"]))
                        {
                            inspections[0].FISMODIFY = true;
                        }
                        else
                        {
                            inspections[0].FISMODIFY = false;
                        }
                    }
                }
                else
                {
                    inspections[0].FISMODIFY = false;
                }
                //版本列表
                DataTable editionList = context.Database.SqlQuery($@"select  T01.FINTERID,T01.FDATAVALUE AS FNAME
                                                                 from T_BAS_ASSISTANTDATAENTRY T01
                                                                 LEFT JOIN T_BAS_ASSISTANTDATA T02 on T01.FID = T02.FINTERID 
                                                                 WHERE T02.FNUMBER='BBH'");
                // The version choices are every entry of the assistant data set whose number is
                // 'BBH'.
                inspections[0].EDITIONLIST = editionList;

                // Items come back in FENTRYID order, which InspectionItemsSubmit assigns as it
                // inserts new rows. FTOOLUNITNUMBER comes from the unit of the saved instrument.
                // FTOOLUNITNAME is not selected by this query and is added as a column afterwards.
                sql = $@"   SELECT
                        T01.FINTERID,--检验单内码
                        T01.FDETAILID,--检验项目明细行内码
                        T01.FQCITEMID,--检验项目内码
                        T02.FNUMBER AS FQCITEMNUMBER,--检验项目编号
                        T02.FNAME AS FQCITEMNAME,--检验项目名称
                        T01.FUNITID,--定量检验项目单位内码
                        T05.FNAME AS FUNITNAME,--定量检验项目单位名称
                        T01.FSAMPLEQTY,--抽样数量
                        T01.FQCLEV,--检验水平
                        T01.FQCCOUNT,--测试次数
                        T01.FAC,--AC
                        T01.FRE,--RE
                        T01.FAQL,--AQL
                        T01.FQCSTD,--检验标准
                        T01.FQCMETHOD,--1=定性;2=定量
                        T01.FSTDATA,--定性测试值
                        T01.FTOOLID AS FTOOLID,--检验工具内码
                        T03.FNUMBER AS FTOOLNO,--检验工具编号
                        T03.FNAME AS FTOOLNAME,--检验工具名称
                        T06.FINTERID AS FTOOLUNITID,
                        T06.FNUMBER AS FTOOLUNITNUMBER,
                        T06.FNAME,
                        T04.FINTERID AS FGROUPID,--检验工具类型内码
                        T04.FNAME AS FGROUPNAME,--检验工具分组类型名称
                        T01.FQCRESULT,--检验结果(1=未知;2=合格;3=不合格)
                        T01.FNOTE--检验明细备注
                        FROM T_BD_QM_CL_ITEM T01
                        LEFT JOIN T_QM_INSPECTITEM T02 ON T01.FQCITEMID=T02.FINTERID
                        LEFT JOIN T_QM_INSPECTINSTRUMENT T03 ON T01.FTOOLID=T03.FINTERID
                        LEFT JOIN SYS_BASEDATAGROUP T04 ON T01.FQCTOOLID=T04.FINTERID
                        LEFT JOIN T_BD_UNIT T05 ON T01.FUNITID=T05.FINTERID
                        LEFT JOIN T_BD_UNIT T06 ON T03.FUNITID=T06.FINTERID
                        WHERE T01.FINTERID=@FINTERID
                        ORDER BY FENTRYID";
                DataTable T_BD_QM_CL_ITEM = context.Database.SqlQuery(sql, context.CreateParameter("@FINTERID", TypeExtend.ToStringEx(SData.finterID)));
                T_BD_QM_CL_ITEM.Columns.Add("testValue", typeof(DataTable));
                T_BD_QM_CL_ITEM.Columns.Add("AQLlist", typeof(List<string>));
                T_BD_QM_CL_ITEM.Columns.Add("ToolList", typeof(DataTable));
                // FTOOLUNITNAME is first set to the unit number for each row. It is replaced by
                // the unit name only when a default instrument is filled in below.
                T_BD_QM_CL_ITEM.Columns.Add("FTOOLUNITNAME", typeof(string));
                for (int i = 0; i < T_BD_QM_CL_ITEM.Rows.Count; i++)
                {
                    // The AQL list follows the same rule as in GetTestItems: level "7" gets the
                    // short list and any other level gets the long one.
                    if (TypeExtend.ToStringEx(T_BD_QM_CL_ITEM.Rows[i]["FQCLEV"]) == "7")
                    {
                        T_BD_QM_CL_ITEM.Rows[i]["AQLlist"] = new List<string>() { "0.01", "0.015", "0.025", "0.04", "0.065", "0.1", "0.15", "0.25", "0.4", "0.65", "1.0", "1.5", "2.5", "4.0", "6.5", "10" };
                    }
                    else
                    {
                        T_BD_QM_CL_ITEM.Rows[i]["AQLlist"] = new List<string>() {"0.01","0.015",
                        "0.025","0.04","0.065", "0.1", "0.15",
                        "0.25","0.4","0.65", "1.0","1.5","2.5",
                        "4.0","6.5", "10","15","25","40", "65",
                        "100", "150", "250", "400","650", "1000" };
                    }
                    // Stored test results 0, 1 and 2 are shown as 1, 2 and 3; any other value
                    // shows as an empty string. InspectionItemsSubmit subtracts 1 from the
                    // submitted result when it stores the value back, so the shift round-trips.
                    // Values keep their FENTRYID order, which is the order they were submitted in.
                    DataTable testValue = context.Database.SqlQuery($@" SELECT 
                                                                    FQCSEQ,--检验序号
                                                                    FBARCODE,--条码【ID】
                                                                    FQCVALUE,--测试值
                                                                    CASE FQCRESULT
	                                                                    WHEN '0' THEN '1'
	                                                                    WHEN '1' THEN '2'
	                                                                    WHEN '2' THEN '3'
	                                                                    ELSE ''
                                                                    END FQCRESULT--测试结果(1=PASS;2=NG)
                                                                    FROM T_BD_QM_CL_ITEM_ITEMS
                                                                    WHERE FBODYID='{TypeExtend.ToStringEx(T_BD_QM_CL_ITEM.Rows[i]["FDETAILID"])}'
                                                                    ORDER BY FENTRYID");
                    T_BD_QM_CL_ITEM.Rows[i]["testValue"] = testValue;
                    sqlWhere = string.Empty;
                    if (!TypeExtend.ToStringEx(T_BD_QM_CL_ITEM.Rows[i]["FGROUPID"]).IsNullOrEmpty())
                    {
                        sqlWhere = " WHERE T01.FGROUPID='" + TypeExtend.ToStringEx(T_BD_QM_CL_ITEM.Rows[i]["FGROUPID"]) + "'";
                    }
                    T_BD_QM_CL_ITEM.Rows[i]["FTOOLUNITNAME"] = TypeExtend.ToStringEx(T_BD_QM_CL_ITEM.Rows[i]["FTOOLUNITNUMBER"]);
                    var ToolList = context.Database.SqlQuery(@"SELECT T01.FINTERID,T01.FNUMBER
                                                                 ,CONVERT(VARCHAR(20),T01.FNUMBER)+' '+CONVERT(VARCHAR(20),T01.FNAME) AS FNAME
                                                                 ,T01.FUNITID AS FTOOLUNITID,T02.FNUMBER AS FTOOLUNITNUMBER
                                                                 ,T02.FNAME AS FTOOLUNITNAME
                                                                  FROM T_QM_INSPECTINSTRUMENT T01
                                                                  LEFT JOIN T_BD_UNIT T02 ON T01.FUNITID=T02.FINTERID
                                                                  " + sqlWhere);
                    if (TypeExtend.ToStringEx(T_BD_QM_CL_ITEM.Rows[i]["FTOOLNAME"]).IsNullOrEmpty() && ToolList.Rows.Count > 0)
                    {
                        T_BD_QM_CL_ITEM.Rows[i]["FTOOLID"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FINTERID"]);
                        T_BD_QM_CL_ITEM.Rows[i]["FTOOLNO"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FNUMBER"]);
                        T_BD_QM_CL_ITEM.Rows[i]["FTOOLNAME"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FNAME"]);
                        T_BD_QM_CL_ITEM.Rows[i]["FTOOLUNITID"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FTOOLUNITID"]);
                        T_BD_QM_CL_ITEM.Rows[i]["FTOOLUNITNUMBER"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FTOOLUNITNUMBER"]);
                        T_BD_QM_CL_ITEM.Rows[i]["FTOOLUNITNAME"] = TypeExtend.ToStringEx(ToolList.Rows[0]["FTOOLUNITNAME"]);
                    }
                    T_BD_QM_CL_ITEM.Rows[i]["ToolList"] = ToolList;

                }
                inspections[0].Body1 = T_BD_QM_CL_ITEM;
                // Body3 lists the document's barcode rows with lot, production date, supplier,
                // customer and scrap quantity. FKFPERIOD joins the material's period to a unit
                // word according to FKFUNIT 0, 1 or 2; any other code gives an empty string.
                sql = $@"   SELECT
                        T02.FBARCODE,--ID
                        T02.FLOT,--LOT
                        T01.FQTY,--条码数量
                        T02.FKFDATE,--生产日期
                        CASE T03.FKFUNIT
	                        WHEN 0 THEN CONVERT(VARCHAR(20),T03.FKFPERIOD)+'天'
	                        WHEN 1 THEN CONVERT(VARCHAR(20),T03.FKFPERIOD)+'月'
	                        WHEN 2 THEN CONVERT(VARCHAR(20),T03.FKFPERIOD)+'年'
	                        ELSE ''
                        END FKFPERIOD,--保质期
                        T01.FSUPPLIERID,--供应商内码
                        T04.FNUMBER AS FSUPPLIERNUMBER,--供应商编码
                        T04.FNAME AS FSUPPLIERNAME,--供应商名称
                        T01.FCUSTOMERID,--客户内码
                        T05.FNUMBER AS FCUSTNUMBER,--客户编码
                        T05.FNAME AS FCUSTNAME,--客户名称
                        T01.FNOTE,--备注
                        T01.FSCRAPQTY--报废数量
                        FROM T_BD_QM_CL_BARCODE T01
                        LEFT JOIN T_BD_BARCODERS T02 ON T01.FBARCODE=T02.FBARCODE
                        LEFT JOIN T_BD_MATERIAL T03 ON T01.FMATERIALID=T03.FINTERID
                        LEFT JOIN T_BD_SUPPLIER T04 ON T01.FSUPPLIERID=T04.FINTERID
                        LEFT JOIN T_BD_CUSTOMER T05 ON T01.FCUSTOMERID=T05.FINTERID
                        WHERE T01.FINTERID=@FINTERID";
                inspections[0].Body3 = context.Database.SqlQuery(sql, context.CreateParameter("@FINTERID", TypeExtend.ToStringEx(SData.finterID)));

                return inspections;
            }
        }

        /// <summary>
        /// 单据提交保存
        /// </summary>
        public async Task<string> InspectionItemsSubmit(InspectionItemsSubmit SData)
        {
            // Saves an edited inspection document in this order. It checks the quantity of newly
            // submitted barcodes, checks the user bindings, deletes removed items, and updates or
            // inserts each item together with its test values. It then applies scrap and bad
            // quantities per barcode and finally writes the header's result, state, quantities and
            // status. FSTATUS decides both the stored status and the returned message.
            var reMsg = "";
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            {
                var sqlWhere = string.Empty;
                var sql = string.Empty;
                var deletedItem = new List<string>();

                // Only the FDETAILID of each deleted row is kept. The rows are removed by that id
                // later, after the user binding checks have passed.
                for (int i = 0; i < SData.deletedItem.Count; i++)
                {
                    deletedItem.Add(TypeExtend.ToStringEx(SData.deletedItem[i]["FDETAILID"]));
                }
                List<Dictionary<string, object>> repair = SData.repair;
                int FQCRESULT = 0;
                string finterID = SData.FINTERID;
                string FQCSEQ = "";
                // mqty is the document's submitted quantity. storedBarcodeQty is the quantity
                // already carried by the document's barcode rows. Together they cap how much
                // quantity new barcodes may add.
                decimal mqty = TypeExtend.ToDecimal(context.Database.SqlQuery("SELECT FMQTY FROM T_BD_QM_CL WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", finterID)).Rows[0]["FMQTY"]);
                decimal storedBarcodeQty = TypeExtend.ToDecimal(context.Database.SqlQuery("SELECT SUM(FQTY) AS FQTY FROM T_BD_QM_CL_BARCODE WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", finterID)).Rows[0]["FQTY"]);
                List<string> storedBarcodes = context.Database.SqlQuery("SELECT FBARCODE FROM T_BD_QM_CL_BARCODE WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", finterID)).AsEnumerable().Select(o => TypeExtend.ToStringEx(o["FBARCODE"])).ToList();
                var submitBarcodes = new List<string>();
                // Only barcodes from scarpNum take part in this quantity check. Blank and repeated
                // barcodes are dropped before the comparison.
                submitBarcodes.AddRange(SData.scarpNum.Where(w => !TypeExtend.ToStringEx(w["FBARCODE"]).IsNullOrEmpty()).Select(o => TypeExtend.ToStringEx(o["FBARCODE"])).ToList());
                submitBarcodes = submitBarcodes.Where(o => !o.IsNullOrWhiteSpace()).Distinct().ToList();
                // Barcodes that are already on the document are excluded so their quantity is not
                // counted twice.
                var newBarcodes = submitBarcodes.Where(o => !storedBarcodes.Contains(o)).ToList();
                if (newBarcodes.Count > 0 && newBarcodes != null)
                {
                    // The IN list uses numbered parameters @FBARCODE0, @FBARCODE1 and so on, one
                    // per new barcode. Example: a submitted quantity of 100, 60 already stored and
                    // new barcodes totalling 50 gives 110, which is over 100 and throws; new
                    // barcodes totalling 40 would pass.
                    decimal newBarcodeQty = TypeExtend.ToDecimal(context.Database.SqlQuery($"SELECT SUM(FQTY) AS FQTY FROM T_BD_BARCODERS WHERE FBARCODE IN ({string.Join(",", newBarcodes.Select((o, k) => "@FBARCODE" + k))})",
                        newBarcodes.Select((o, k) => (object)context.CreateParameter("@FBARCODE" + k, o)).ToArray()).Rows[0]["FQTY"]);
                    if (newBarcodeQty + storedBarcodeQty > mqty)
                    {
                        throw new O3AppException("提交的条码数量总和大于送检数量，请检查！");
                    }
                }
                // The login user is joined to the employee by PA_ID and must have PATYPE 1, an
                // employee id and a department. The employee's FSALDEPTID later becomes the
                // document's FDEPTID, and the employee id is stamped on barcode master records.
                DataTable UserItem = context.Database.SqlQuery(@"SELECT T01.USER_ID AS UserID
                                                                        ,T01.USER_NAME AS UserName
                                                                        ,T01.PATYPE
                                                                        ,T01.PA_ID AS PAID
														                ,T02.FINTERID AS FINSPECTID
													                    ,T02.FNUMBER
													                    ,T02.FNAME
													                    ,T02.FSALDEPTID
                                                                        ,T02.FSTAFFID
                                                                        ,T02.FCOMPANYID
                                                                        FROM SYS_LOGINUSER T01
														                    LEFT JOIN T_HR_EMPINFO T02 ON T01.PA_ID=T02.FNUMBER
														                    WHERE T01.PATYPE=1 AND T01.USER_ID='" + LoginInfo.UserID + "'");
                DataTable T_BD_OPERATORENTRY = new DataTable();
                if (TypeExtend.ToStringEx(UserItem.Rows[0]["PATYPE"]) != "1" || TypeExtend.ToStringEx(UserItem.Rows[0]["FINSPECTID"]) == "" || TypeExtend.ToStringEx(UserItem.Rows[0]["FSALDEPTID"]) == "")
                {
                    throw new O3AppException("用户" + LoginInfo.UserID + "未绑定职员或绑定职员未绑定部门信息!!");
                }
                DataTable FSTAFFTD = new DataTable();
                // This repeats the employee to 'ZJY' post lookup from the read methods. The first
                // row's FSTAFFID must be non-empty, and the post must have a 'ZJY' operator entry
                // in the organisation from the request. That entry's FDETAILID is written as the
                // document's FINSPECTID at the end of the method.
                FSTAFFTD = context.Database.SqlQuery(@"SELECT T01.FINTERID,FSALDEPTID,T03.FSTAFFID,T01.FCOMPANYID FROM T_HR_EMPINFO T01
                                                              LEFT JOIN T_BD_STAFF T02 ON T01.FINTERID=T02.FEMPINFOID
                                                              LEFT JOIN T_BD_OPERATORENTRY T03 ON T02.FINTERID = T03.FSTAFFID
                                                              LEFT JOIN T_BD_OPERATOR T04 ON T03.FINTERID = T04.FINTERID
                                                              WHERE T04.FOPERATORTYPE='ZJY' AND T01.FNUMBER='" + TypeExtend.ToStringEx(UserItem.Rows[0]["PAID"]) + "'");
                if (TypeExtend.ToStringEx(FSTAFFTD.Rows[0]["FSTAFFID"]) != "")
                {
                    T_BD_OPERATORENTRY = context.Database.SqlQuery(@"SELECT T01.* FROM T_BD_OPERATORENTRY T01
                                                                LEFT JOIN T_BD_OPERATOR T02 ON T01.FINTERID=T02.FINTERID
                                                                WHERE T01.FSTAFFID='" + TypeExtend.ToStringEx(FSTAFFTD.Rows[0]["FSTAFFID"]) + @"' 
                                                                AND T01.FCOMPANYID=@FCOMPANYID AND T02.FOPERATORTYPE='ZJY'", context.CreateParameter("@FCOMPANYID", TypeExtend.ToStringEx(SData.orgID)));
                    if (T_BD_OPERATORENTRY.Rows.Count == 0)
                    {
                        throw new O3AppException("用户" + LoginInfo.UserID + "绑定职员任岗业务员信息不存在!!");
                    }
                }
                else
                {
                    throw new O3AppException("用户" + LoginInfo.UserID + "绑定职员任岗信息为空!!");
                }

                //删除行
                if (deletedItem != null && deletedItem.Count > 0)
                {
                    // Each deleted id gets its own numbered parameter, so any number of ids fit
                    // into one DELETE statement.
                    await context.Database.SqlNonQueryAsync($@"DELETE FROM T_BD_QM_CL_ITEM WHERE FDETAILID IN ({string.Join(",", deletedItem.Select((o, k) => "@FDETAILID" + k))}) ",
                        deletedItem.Select((o, k) => (object)context.CreateParameter("@FDETAILID" + k, o)).ToArray());
                }
                //修改内容
                DataTable T_BD_QM_CL_BARCODE = new DataTable();
                // New item rows take FENTRYID values that count up from the current maximum plus
                // one, so they sort after the existing rows when InspectionItems reads them.
                int fMaxEntryId = TypeExtend.ToInt(context.Database.SqlQueryString($@"SELECT MAX(FENTRYID) AS FMAXENTRYID FROM T_BD_QM_CL_ITEM WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", finterID))) + 1;
                for (int i = 0; i < repair.Count; i++)
                {
                    // testValue arrives inside each row as a JSON string. It is deserialised into
                    // a list of dictionaries with FQCVALUE, FBARCODE and FQCRESULT keys.
                    List<Dictionary<string, object>> testValue = JsonOperator.JsonDeserialize<List<Dictionary<string, object>>>(TypeExtend.ToStringEx(repair[i]["testValue"]));
                    decimal fBadNum = 0;
                    // FQCRESULT is reset for every row. Its value at this stage is written into
                    // the item's FSYSQCRESULT, while the item's FQCRESULT column takes the
                    // client's own value through the @FQCRESULT parameter.
                    FQCRESULT = 0;
                    // Only quantitative items (FQCMETHOD "2") that have values are judged here,
                    // and each value the standard rejects counts as bad. A bad count at or below
                    // AC gives 2, a bad count at or above RE gives 3, and a count in between
                    // leaves 0. Example with AC 1 and RE 3: one bad value gives 2, three give 3,
                    // and two leave 0.
                    if (TypeExtend.ToStringEx(repair[i]["FQCMETHOD"]) == "2")
                    {
                        //字段判断，并定义判断处理结果
                        if (testValue != null && testValue.Count > 0)
                        {
                            for (int j = 0; j < testValue.Count; j++)
                            {
                                if (!ContrastValueIsOk(TypeExtend.ToStringEx(repair[i]["FQCSTD"]), TypeExtend.ToDecimal(testValue[j]["FQCVALUE"])))
                                {
                                    fBadNum++;
                                }
                            }
                            if (fBadNum <= TypeExtend.ToInt(repair[i]["FAC"]))
                            {
                                FQCRESULT = 2;
                            }
                            else if (fBadNum >= TypeExtend.ToInt(repair[i]["FRE"]))
                            {
                                FQCRESULT = 3;
                            }
                        }
                    }
                    if (!TypeExtend.ToStringEx(repair[i]["FDETAILID"]).IsNullOrEmpty())
                    {
                        // FQCCOUNT, FAC, FRE and FSAMPLEQTY are formatted straight into the
                        // statement text as numbers. The text fields go through parameters.
                        sql = $@"  UPDATE T_BD_QM_CL_ITEM 
                                SET FAQL=@FAQL,FTOOLID=@FTOOLID
                                ,FQCRESULT=@FQCRESULT,FQCSTD=@FQCSTD
                                ,FQCCOUNT={TypeExtend.ToInt(repair[i]["FQCCOUNT"])},FAC={TypeExtend.ToDecimal(repair[i]["FAC"])},FRE={TypeExtend.ToDecimal(repair[i]["FRE"])}
                                ,FSAMPLEQTY={TypeExtend.ToDecimal(repair[i]["FSAMPLEQTY"])},FSTDATA=@FSTDATA
                                ,FSYSQCRESULT='{TypeExtend.ToStringEx(FQCRESULT)}',FNOTE=@FNOTE
                                WHERE FDETAILID=@FDETAILID;
";
                    }
                    else
                    {
                        // The new FDETAILID is written back into the row before the parameter list
                        // is built. That way the insert, the test value rows and the later lookup
                        // of test values by FBODYID all use the same id.
                        repair[i]["FDETAILID"] = TypeExtend.ToStringEx(Guid.NewGuid());
                        // The row's FGROUPID is stored as FQCTOOLID, the column that
                        // InspectionItems joins back to the tool group. The entry id is
                        // post-incremented so the next new row gets the following number.
                        sql = $@"INSERT INTO T_BD_QM_CL_ITEM
                                (UID,FINTERID,FDETAILID,FQCITEMID,FQCLEV,FSAMPLEQTY,FAC,FRE,FAQL,FQCMETHOD,FQCSTD,FQCCOUNT
                                ,FQCRESULT,FSYSQCRESULT,FQCTOOLID,FTOOLID,FSTDATA,FUNITID,FENTRYID,FNOTE)
                                VALUES
                                ('{TypeExtend.ToStringEx(Guid.NewGuid())}',@FINTERID,@FDETAILID,@FQCITEMID
                                ,@FQCLEV,{TypeExtend.ToDecimal(repair[i]["FSAMPLEQTY"])},{TypeExtend.ToDecimal(repair[i]["FAC"])},{TypeExtend.ToDecimal(repair[i]["FRE"])}
                                ,@FAQL,@FQCMETHOD,@FQCSTD
                                ,{TypeExtend.ToInt(repair[i]["FQCCOUNT"])},@FQCRESULT,'{TypeExtend.ToStringEx(FQCRESULT)}'
                                ,@FGROUPID,@FTOOLID
                                ,@FSTDATA,@FUNITID
                                ,{fMaxEntryId++},@FNOTE);
";
                    }
                    // Thirteen values are read from the row with GetValueOrDefault, so a missing
                    // key gives a parameter built from ToStringEx of null instead of an exception.
                    // The same list later gains one @FBARCODEj parameter per test value, matching
                    // the batch built below.
                    var parameters = new List<object> { context.CreateParameter("@FINTERID", finterID) };
                    parameters.AddRange(new[] { "FDETAILID", "FQCITEMID", "FQCLEV", "FAQL", "FQCMETHOD", "FQCSTD", "FQCRESULT", "FGROUPID", "FTOOLID", "FSTDATA", "FUNITID", "FNOTE", "FTOOLUNITID" }
                        .Select(o => context.CreateParameter("@" + o, TypeExtend.ToStringEx(repair[i].GetValueOrDefault(o)))));
                    // When values are submitted, every stored value of this item is deleted and
                    // then rewritten from the submission. When none are submitted, the stored
                    // values stay as they are.
                    if (testValue != null && testValue.Count > 0)
                    {
                        // This delete runs immediately. The batched update or insert of the item
                        // and its value rows runs only after the value loop has finished.
                        await context.Database.SqlNonQueryAsync("DELETE FROM T_BD_QM_CL_ITEM_ITEMS WHERE FBODYID=@FDETAILID", context.CreateParameter("@FDETAILID", TypeExtend.ToStringEx(repair[i]["FDETAILID"])));
                        // FSAMPLEQTY and FQCCOUNT number the values as sample-count pairs,
                        // starting at 1 and 0. Each value raises the count until it reaches the
                        // row's FQCCOUNT, then moves on to the next sample with count 1. Example
                        // with 2 samples of 2 tests each: the values are numbered 1-1, 1-2, 2-1
                        // and 2-2.
                        var fentryID = 1;
                        int FSAMPLEQTY = 1;
                        int FQCCOUNT = 0;
                        // fbarcodeEntryid starts at the current highest barcode entry id of the
                        // document and is pre-incremented for each barcode row inserted in the
                        // value loop.
                        var fbarcodeEntryid = TypeExtend.ToInt(context.Database.SqlQueryString($@"SELECT MAX(FENTRYID) FROM T_BD_QM_CL_BARCODE WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", finterID)));
                        for (int j = 0; j < testValue.Count; j++)
                        {
                            string FMATERIALID = context.Database.SqlQueryString("SELECT FMATERIALID FROM T_BD_QM_CL WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", TypeExtend.ToStringEx(finterID)));
                            var testiteam = 0.0M;
                            // The conversion rule is the same as in ValueIsQualified. When both
                            // the tool unit and the item unit are present, GetMaterQty2 receives
                            // the document's material, both units, the raw value and 6. Otherwise
                            // the raw value is judged.
                            if (!TypeExtend.ToStringEx(repair[i]["FTOOLUNITID"]).IsNullOrEmpty() && !TypeExtend.ToStringEx(repair[i]["FUNITID"]).IsNullOrEmpty())
                            {
                                testiteam = GetMaterQty2(context, TypeExtend.ToStringEx(FMATERIALID), TypeExtend.ToStringEx(repair[i]["FTOOLUNITID"]), TypeExtend.ToStringEx(repair[i]["FUNITID"]), TypeExtend.ToDecimal(testValue[j]["FQCVALUE"]), 6);

                            }
                            else
                            {
                                testiteam = TypeExtend.ToDecimal(testValue[j]["FQCVALUE"]);
                            }
                            // Each value gets its own system result: 1 when the standard accepts
                            // it and 2 when it does not. This reuses the FQCRESULT variable, which
                            // is safe because the item statement built above already holds the
                            // item-level result in its text.
                            if (ContrastValueIsOk(TypeExtend.ToStringEx(repair[i]["FQCSTD"]), TypeExtend.ToDecimal(testiteam)))
                            {
                                FQCRESULT = 1;
                            }
                            else
                            {
                                FQCRESULT = 2;
                            }
                            if (FSAMPLEQTY <= TypeExtend.ToInt(repair[i]["FSAMPLEQTY"]))
                            {
                                if (FQCCOUNT < TypeExtend.ToInt(repair[i]["FQCCOUNT"]))
                                {
                                    FQCCOUNT++;
                                }
                                else
                                {
                                    FSAMPLEQTY++;
                                    FQCCOUNT = 1;
                                }
                            }
                            FQCSEQ = string.Format("{0}-{1}", FSAMPLEQTY, FQCCOUNT);

                            // The format arguments fill the placeholders in order. {2} and {6}
                            // both get the current fentryID, because the post-increment in {6}
                            // takes effect only after that argument is read, so FENTRYID equals
                            // FQCTIMES. {4} stores the raw value as FQCVALUE and {12} the
                            // converted one as FJYVALUE. {10} is j, which points at @FBARCODEj.
                            // {11} is the client's result minus 1, which undoes the +1 shift that
                            // InspectionItems applies when reading.
                            sql = sql + string.Format(@"INSERT INTO T_BD_QM_CL_ITEM_ITEMS
                                      (UID,FINTERID,FDETAILID,FBODYID,FENTRYID,FQCITEMID,FQCTOOLID,FQCSEQ
                                      ,FQCVALUE,FSYSQCRESULT,FQCTIMES,FQCCOUNT,FMINIMUM,FMAXIMUM,FBARCODE,FQCRESULT,FUNITID,FTOOLUNITID,FJYVALUE)
                                      VALUES('{0}',@FINTERID,'{1}'
                                      ,@FDETAILID,{2},@FQCITEMID,@FTOOLID
                                      ,'{3}','{4}','{5}',{6}
                                      ,{7},{8},{9}
                                      ,@FBARCODE{10},'{11}',@FUNITID
                                      ,@FTOOLUNITID,{12});
",
                                      System.Guid.NewGuid(),
                                      Guid.NewGuid(),//明细通过FDETAILID和动态表体检验项目条码进行关联.
                                      fentryID,
                                      FQCSEQ,
                                      TypeExtend.ToDecimal(testValue[j]["FQCVALUE"]),
                                      TypeExtend.ToStringEx(FQCRESULT),
                                      fentryID++,
                                      FQCCOUNT,
                                      TypeExtend.ToDecimal(repair[i]["FAC"]),
                                      TypeExtend.ToDecimal(repair[i]["FRE"]),
                                      j,
                                      TypeExtend.ToInt(testValue[j]["FQCRESULT"]) - 1,
                                      TypeExtend.ToDecimal(testiteam));
                            // Each value's barcode gets its own @FBARCODEj parameter, matching
                            // placeholder {10} in the statement above.
                            parameters.Add(context.CreateParameter("@FBARCODE" + j, TypeExtend.ToStringEx(testValue[j]["FBARCODE"])));
                            // A barcode that is not yet on this document is added to
                            // T_BD_QM_CL_BARCODE. The new row takes its quantity, material,
                            // supplier and unit from the T_BD_BARCODERS master record and starts
                            // with zero scrap and bad quantity. Barcodes without a master record
                            // are skipped. This insert runs immediately, unlike the batched value
                            // rows.
                            T_BD_QM_CL_BARCODE = context.Database.SqlQuery(@" SELECT * FROM T_BD_QM_CL_BARCODE
                                                                             WHERE FBARCODE=@FBARCODE 
                                                                             AND FINTERID=@FINTERID", context.CreateParameter("@FBARCODE", TypeExtend.ToStringEx(testValue[j]["FBARCODE"])), context.CreateParameter("@FINTERID", finterID));
                            if (T_BD_QM_CL_BARCODE.Rows.Count <= 0)
                            {
                                DataTable fBarcodeItem = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS WHERE FBARCODE=@FBARCODE", context.CreateParameter("@FBARCODE", TypeExtend.ToStringEx(testValue[j]["FBARCODE"])));
                                if (fBarcodeItem.Rows.Count > 0)
                                {
                                    DataRow barcodeitem = fBarcodeItem.Rows[0];
                                    await context.Database.SqlNonQueryAsync(string.Format(@" INSERT INTO T_BD_QM_CL_BARCODE(UID,FINTERID,FDETAILID,FENTRYID,FBARCODE,FMATERIALID,FSUPPLIERID
                                                                ,FUNITID,FQTY,FSCRAPQTY,FBADQTY)
                                                                VALUES('{0}',@FINTERID
                                                                ,'{1}',{2},@FBARCODE
                                                                ,'{3}','{4}'
                                                                ,'{5}',{6}
                                                                ,0,0);",
                                                        System.Guid.NewGuid(),
                                                        Guid.NewGuid(),
                                                        ++fbarcodeEntryid,
                                                        TypeExtend.ToStringEx(barcodeitem["FMATERIALID"]),
                                                        TypeExtend.ToStringEx(barcodeitem["FSUPPLYID"]),
                                                        TypeExtend.ToStringEx(barcodeitem["FUNITID"]),
                                                        TypeExtend.ToDecimal(barcodeitem["FQTY"])),
                                                        context.CreateParameter("@FINTERID", finterID), context.CreateParameter("@FBARCODE", TypeExtend.ToStringEx(testValue[j]["FBARCODE"])));
                                }
                            }
                        }
                    }
                    // One call runs the item update or insert together with all of its value
                    // inserts. sql is then cleared so that the next item, and afterwards the
                    // barcode loop, start from an empty batch.
                    await context.Database.SqlNonQueryAsync(sql, parameters.ToArray());
                    sql = "";
                }
                //条码检验信息
                int fEntryid = TypeExtend.ToInt(context.Database.SqlQueryString($@"SELECT ISNULL(MAX(FENTRYID),0) FROM T_BD_QM_CL_BARCODE WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", finterID)));
                // fEntryid was read after the item loop, so it starts past any barcode rows
                // inserted during the value loop; ISNULL makes it 0 for a document with no barcode
                // rows.
                List<Dictionary<string, object>> scarpNum = SData.scarpNum;
                var barcodeParameters = new List<object> { context.CreateParameter("@FINTERID", finterID) };
                // Each scarpNum row gets its own @FBARCODEi parameter in the shared batch. For
                // barcodes already on the document, the batch adds the submitted scrap and bad
                // quantities to the stored ones, so submitting the same amounts twice counts them
                // twice.
                for (int i = 0; i < scarpNum.Count; i++)
                {
                    barcodeParameters.Add(context.CreateParameter("@FBARCODE" + i, TypeExtend.ToStringEx(scarpNum[i]["FBARCODE"])));
                    T_BD_QM_CL_BARCODE = context.Database.SqlQuery(@" SELECT * FROM T_BD_QM_CL_BARCODE
                                                                             WHERE FBARCODE=@FBARCODE 
                                                                             AND FINTERID=@FINTERID", context.CreateParameter("@FBARCODE", TypeExtend.ToStringEx(scarpNum[i]["FBARCODE"])), context.CreateParameter("@FINTERID", finterID));
                    if (T_BD_QM_CL_BARCODE.Rows.Count > 0)
                    {
                        sql = sql + string.Format(@"  UPDATE T_BD_QM_CL_BARCODE SET FSCRAPQTY=FSCRAPQTY+{0},FBADQTY=FBADQTY+{1}
                            WHERE FBARCODE=@FBARCODE{2} AND FINTERID=@FINTERID;
",
                            TypeExtend.ToDecimal(scarpNum[i]["FSCRAPQTY"]),
                            TypeExtend.ToInt(scarpNum[i]["FBADQTY"]),
                            i);

                    }
                    else
                    {
                        // A barcode that is not yet on the document is inserted immediately with
                        // its master quantity and the submitted scrap and bad quantities. Its test
                        // values are looked up under the item detail at the same index in repair,
                        // or under an empty id when repair has fewer rows.
                        DataTable fBarcodeItem = context.Database.SqlQuery("SELECT * FROM T_BD_BARCODERS WHERE FBARCODE=@FBARCODE", context.CreateParameter("@FBARCODE", TypeExtend.ToStringEx(scarpNum[i]["FBARCODE"])));
                        DataRow barcodeitem = fBarcodeItem.Rows[0];
                        FQCRESULT = 1;
                        DataTable T_BD_QM_CL_ITEM_ITEMS = context.Database.SqlQuery(@" SELECT * FROM T_BD_QM_CL_ITEM_ITEMS
                                                                                    WHERE FBARCODE=@FBARCODE
                                                                                    AND FBODYID=@FBODYID", context.CreateParameter("@FBARCODE", TypeExtend.ToStringEx(scarpNum[i]["FBARCODE"])), context.CreateParameter("@FBODYID", i < repair.Count ? TypeExtend.ToStringEx(repair[i]["FDETAILID"]) : ""));
                        for (int j = 0; j < T_BD_QM_CL_ITEM_ITEMS.Rows.Count; j++)
                        {
                            if (TypeExtend.ToStringEx(T_BD_QM_CL_ITEM_ITEMS.Rows[j]["FQCRESULT"]) == "2")
                            {
                                FQCRESULT = 3;
                            }
                            if (j + 1 == T_BD_QM_CL_ITEM_ITEMS.Rows.Count)
                            {
                                FQCRESULT = 2;
                            }
                        }
                        await context.Database.SqlNonQueryAsync(string.Format(@" INSERT INTO T_BD_QM_CL_BARCODE(UID,FINTERID,FDETAILID,FENTRYID,FBARCODE,FMATERIALID,FSUPPLIERID
                                                                ,FUNITID,FQTY,FQCRESULT,FSCRAPQTY,FBADQTY)
                                                                VALUES('{0}',@FINTERID
                                                                ,'{1}',{2},@FBARCODE
                                                                ,'{3}','{4}'
                                                                ,'{5}',{6}
                                                                ,'{7}',{8},{9})",
                                                        System.Guid.NewGuid(),
                                                        Guid.NewGuid(),
                                                        ++fEntryid,
                                                        TypeExtend.ToStringEx(barcodeitem["FMATERIALID"]),
                                                        TypeExtend.ToStringEx(barcodeitem["FSUPPLYID"]),
                                                        TypeExtend.ToStringEx(barcodeitem["FUNITID"]),
                                                        TypeExtend.ToDecimal(barcodeitem["FQTY"]),
                                                        TypeExtend.ToStringEx(FQCRESULT),
                                                        TypeExtend.ToDecimal(scarpNum[i]["FSCRAPQTY"]),
                                                        TypeExtend.ToInt(scarpNum[i]["FBADQTY"])),
                                                        context.CreateParameter("@FINTERID", finterID), context.CreateParameter("@FBARCODE", TypeExtend.ToStringEx(scarpNum[i]["FBARCODE"])));
                    }
                    // Every barcode in scarpNum, new or existing, has its master record stamped
                    // with the current time and the employee id as inspector. DateTime.Now is
                    // formatted into the SQL text, so its format follows the current culture.
                    sql = sql + string.Format(@" UPDATE T_BD_BARCODERS SET FINSPECTDATE='{0}',FINSPECTID='{1}'
                            WHERE FBARCODE=@FBARCODE{2};
",
                  DateTime.Now,
                   TypeExtend.ToStringEx(UserItem.Rows[0]["FINSPECTID"]),
                   i);
                }

                // The batch is empty only when scarpNum had no rows, because every row appends at
                // least the master record update.
                if (sql != "")
                {
                    await context.Database.SqlNonQueryAsync(sql, barcodeParameters.ToArray());
                }
                //修改测试结果.
                FQCRESULT = 2;
                var FSYSQCRESULT = 2;//检验结果是否根据标准规则判断(1=不是系统判断;2=系统判断)
                var FGodQty = 0;
                var FBadQty = 0;
                var FSrcQty = 0;
                var qtySql = string.Empty;
                //查询项目检验结果情况
                DataTable ProjectStatus = context.Database.SqlQuery(@"SELECT FQCRESULT,FSYSQCRESULT FROM T_BD_QM_CL_ITEM 
                                                                   WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", finterID));
                var StayNum = 0;//(计算项目里面是否存在待定状态)
                var UnknownNum = 0;//计算项目里面是否存在未知状态
                var FQCSTATE = 3;

                // The header results start at 2 and are lowered by the items. If any item result
                // is "3", the header gets 3; otherwise, if any is "1", it gets 1; otherwise it
                // stays 2. FSYSQCRESULT follows the same rule over the items' system results. A
                // document with no item rows keeps 2 for both results and 3 for FQCSTATE.
                if (ProjectStatus.Rows.Count > 0)
                {
                    for (int i = 0; i < ProjectStatus.Rows.Count; i++)
                    {
                        if (TypeExtend.ToStringEx(ProjectStatus.Rows[i]["FQCRESULT"]) == "3")
                        {
                            FQCRESULT = 3;
                            break;
                        }
                        else if (TypeExtend.ToStringEx(ProjectStatus.Rows[i]["FQCRESULT"]) == "1")
                        {
                            FQCRESULT = 1;
                        }
                    }
                    for (int i = 0; i < ProjectStatus.Rows.Count; i++)
                    {
                        if (TypeExtend.ToStringEx(ProjectStatus.Rows[i]["FSYSQCRESULT"]) == "3")
                        {
                            FSYSQCRESULT = 3;
                            break;
                        }
                        else if (TypeExtend.ToStringEx(ProjectStatus.Rows[i]["FSYSQCRESULT"]) == "1")
                        {
                            FSYSQCRESULT = 1;
                        }
                    }
                    // FQCSTATE is taken from the item results. When no item is at "1", the state
                    // is 3. When some items are at "1" and others are not, the state is 2. When
                    // every item is at "1", the state is 1. Example: item results 2, 1 and 3 give
                    // one at "1" and two others, so the state is 2.
                    for (int j = 0; j < ProjectStatus.Rows.Count; j++)
                    {
                        if (TypeExtend.ToStringEx(ProjectStatus.Rows[j]["FQCRESULT"]) == "1")
                        {
                            StayNum++;
                        }
                        else
                        {
                            UnknownNum++;
                        }
                    }
                    if (StayNum == 0 && UnknownNum > 0)
                    {
                        FQCSTATE = 3;
                    }
                    else if (StayNum > 0 && UnknownNum > 0)
                    {
                        FQCSTATE = 2;
                    }
                    else
                    {
                        FQCSTATE = 1;
                    }
                }
                else
                {
                    FQCRESULT = 2;
                    FSYSQCRESULT = 2;
                }
                // The scrap and bad totals are summed over every barcode row of the document after
                // the updates and inserts above have run.
                T_BD_QM_CL_BARCODE = context.Database.SqlQuery(@"SELECT * FROM T_BD_QM_CL_BARCODE WHERE FINTERID=@FINTERID", context.CreateParameter("@FINTERID", TypeExtend.ToStringEx(SData.FINTERID)));
                for (int i = 0; i < T_BD_QM_CL_BARCODE.Rows.Count; i++)
                {
                    FSrcQty = FSrcQty + TypeExtend.ToInt(T_BD_QM_CL_BARCODE.Rows[i]["FSCRAPQTY"]);
                    FBadQty = FBadQty + TypeExtend.ToInt(T_BD_QM_CL_BARCODE.Rows[i]["FBADQTY"]);
                }
                //如果检验结果判定为未知.
                if (FQCRESULT == 3)
                {
                    // A failed document (3) gets good 0 and bad equal to the submitted quantity
                    // minus scrap. A passed document (2) gets good equal to the submitted quantity
                    // minus bad and scrap; with 100 submitted, 5 bad and 3 scrap that gives 92.
                    // Result 1 leaves all quantity columns unchanged.
                    qtySql = string.Format(",FGOODQTY=0,FBADQTY=FMQTY-{0},FSCRAPQTY={1}", FSrcQty, FSrcQty);
                }
                else if (FQCRESULT == 2)
                {
                    qtySql = string.Format(",FGOODQTY=FMQTY-{0}-{1},FBADQTY={2},FSCRAPQTY={3}", FBadQty, FSrcQty, FBadQty, FSrcQty);
                }
                var submitSql = string.Empty;
                // Status "20" also records the submitting user and the database server's time.
                if (TypeExtend.ToStringEx(SData.FSTATUS) == "20")
                {
                    submitSql = ",FSUBMITID='" + LoginInfo.UserID + "',FSUBMITDATE=GETDATE()";
                }
                // The header takes both results, the state, the user's department, the operator
                // entry's FDETAILID as inspector, the current time and the requested status, plus
                // the optional quantity and submit columns. The second statement copies the header
                // result onto every barcode row of the document.
                await context.Database.SqlNonQueryAsync(string.Format(@" UPDATE T_BD_QM_CL SET FQCRESULT='{0}',FSYSQCRESULT='{1}'
                                                        ,FDEPTID='{2}' 
                                                        ,FINSPECTID='{3}'
                                                        ,FINSPECTDATE='{4}',FQCSTATE='{5}'
                                                        ,FSTATUS={6}{7}{8}
                                                        ,FFILENO=@FFILENO
                                                        ,FFILEAUXPROPID=@FFILEAUXPROPID
                                                        ,FDRAWNO=@FDRAWNO
                                                        ,FDRAWAUXPROPID=@FDRAWAUXPROPID
                                                        WHERE FINTERID=@FINTERID;
                                                        UPDATE T_BD_QM_CL_BARCODE SET FQCRESULT='{9}' WHERE FINTERID=@FINTERID",
                                                   TypeExtend.ToStringEx(FQCRESULT),
                                                  TypeExtend.ToStringEx(FSYSQCRESULT),
                                                  TypeExtend.ToStringEx(UserItem.Rows[0]["FSALDEPTID"]),
                                                  TypeExtend.ToStringEx(T_BD_OPERATORENTRY.Rows[0]["FDETAILID"]),
                                                  DateTime.Now,
                                                  TypeExtend.ToStringEx(FQCSTATE),
                                                  TypeExtend.ToInt(SData.FSTATUS),
                                                  qtySql, submitSql,
                                                  TypeExtend.ToStringEx(FQCRESULT)),
                                                  context.CreateParameter("@FFILENO", TypeExtend.ToStringEx(SData.FFILENO)),
                                                  context.CreateParameter("@FFILEAUXPROPID", TypeExtend.ToStringEx(SData.FFILEAUXPROPID)),
                                                  context.CreateParameter("@FDRAWNO", TypeExtend.ToStringEx(SData.FDRAWNO)),
                                                  context.CreateParameter("@FDRAWAUXPROPID", TypeExtend.ToStringEx(SData.FDRAWAUXPROPID)),
                                                  context.CreateParameter("@FINTERID", finterID));
                // The message names the status that was saved. Other statuses are still saved, but
                // the method returns an empty string for them.
                if (TypeExtend.ToStringEx(SData.FSTATUS) == "10")
                {
                    reMsg = "暂存成功";
                }
                else if (TypeExtend.ToStringEx(SData.FSTATUS) == "20")
                {
                    reMsg = "提交成功";

                }
                return await Task.Run(() => reMsg);
            }
        }

        /// <summary>
        /// 生成非公式单号
        /// </summary>
        /// <param name="date"></param>
        /// <param name="tranType"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public async Task<string> CreateBillNo(DateTime date, string tranType, string tableName)
        {

            // Wraps the date in a compact JSON object with the single key FDATE and passes it to
            // CreateBilllNO with the target table, FBILLNO as the number field and two empty
            // strings. Any error is rethrown as O3AppException carrying only the message. The
            // context is disposed in finally whether the call succeeds or fails.
            var dbContext = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                JObject json = new JObject()
                {
                    { "FDATE", date }
                };
                return CreateBilllNO(dbContext, json.ToString(Newtonsoft.Json.Formatting.None), tranType, tableName, "FBILLNO", "", "");
            }
            catch (Exception e)
            {
                throw new O3AppException(e.Message);
            }
            finally
            {
                if (dbContext != null) await dbContext.DisposeAsync();
            }
        }

        /// <summary>
        /// 执行事务，调用多少次gateway执行多少次SQL
        /// </summary>
        /// <param name="sqlList"></param>
        /// <returns></returns>
        /// <exception cref="O3AppException"></exception>
        public async Task<int> ExecuteTransactionAsync(List<string> sqlList)
        {
            // Runs each statement in list order inside one transaction and returns the sum of the
            // affected-row counts; an empty list commits at once and returns 0. Any failure rolls
            // the transaction back and is rethrown as O3AppException with the original message.
            var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            object ex = null;
            var returnValue = 0;
            try
            {
                await context.Database.BeginTransactionAsync().ConfigureAwait(false);
                try
                {
                    var qty = 0;
                    foreach (var sql in sqlList)
                    {
                        qty = qty + await context.Database.SqlNonQueryAsync(sql);
                    }
                    await context.Database.CommitTransactionAsync().ConfigureAwait(false);
                    returnValue = qty;
                }
                catch (Exception e)
                {
                    await context.Database.RollbackTransactionAsync().ConfigureAwait(false);
                    throw new O3AppException(e.Message);
                }
            }
            catch (Exception e)
            {
                // The exception is held here and rethrown in finally, after the context has been
                // disposed, so disposal always comes before the caller sees the error.
                ex = e;
            }
            finally
            {
                if (context != null) await context.DisposeAsync();
                if (ex != null)
                {
                    if (ex is Exception exception) throw exception;
                    else throw (Exception)ex;
                }
            }
            return returnValue;
        }
        /// <summary>
        /// 是在限定值中
        /// </summary>
        /// <param name="StrValue"></param>
        /// <param name="DemObj"></param>
        /// <returns></returns>
        public bool ContrastValueIsOk(string StrValue, decimal DemObj)
        {
            // A standard must pass StandardField first, so malformed text always judges false. The
            // accepted forms are: bracket lists such as [1~3,5] (1 to 3 inclusive, or exactly 5);
            // a single bracket range [1~3]; comparisons =5, >5, >=5, ≥5, <5, <=5 and ≤5;
            // tolerances 10±0.5 and 10±5%; and offsets 10+0.2/-0.1, 10+0.2 and 10-0.2. A form
            // whose test is not met falls through to false.
            bool IsTrue = StandardField(StrValue);
            if (!IsTrue)
            {
                return false;
            }
            // Inside brackets, the value passes as soon as any one item matches it, whether a
            // point or a range.
            if (StrValue.StartsWith("[") && StrValue.EndsWith("]"))
            {
                StrValue = StrValue.Substring(1, StrValue.Length - 2);
                if (StrValue.Contains(","))
                {
                    string[] Str = StrValue.Split(',');
                    foreach (string item in Str)
                    {
                        if (item.Contains("~"))
                        {
                            decimal firObj, endObj;
                            JudgeFirAndEnd(item, out firObj, out endObj);
                            if (DemObj >= firObj && DemObj <= endObj)
                                return true;
                        }
                        else
                        {
                            decimal point;
                            GetDecimal(item, out point);
                            if (DemObj == point)
                                return true;
                        }
                    }
                }
                else if (StrValue.Contains("~"))
                {
                    decimal firObj, endObj;
                    JudgeFirAndEnd(StrValue, out firObj, out endObj);
                    if (DemObj >= firObj && DemObj <= endObj)
                        return true;
                }
            }
            else if (StrValue.StartsWith("=") || StrValue.StartsWith(">") || StrValue.StartsWith(">=") || StrValue.StartsWith("≥") ||
                StrValue.StartsWith("<") || StrValue.StartsWith("<=") || StrValue.StartsWith("≤") || StrValue.Contains("±")
                || StrValue.Contains("+") || StrValue.Contains("-"))
            {
                // Two-character operators are tested before the one-character operators they start
                // with, so >=5 is read as at least 5 and not as > followed by the text "=5".
                if (StrValue.StartsWith("="))
                {
                    decimal point;
                    GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point);
                    if (point == DemObj)
                        return true;
                }
                else if (StrValue.StartsWith(">="))
                {
                    decimal point;
                    GetDecimal(StrValue.Substring(2, StrValue.Length - 2), out point);
                    if (DemObj >= point)
                        return true;
                }
                else if (StrValue.StartsWith("≥"))
                {
                    decimal point;
                    GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point);
                    if (DemObj >= point)
                        return true;
                }
                else if (StrValue.StartsWith(">"))
                {
                    decimal point;
                    GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point);
                    if (DemObj > point)
                        return true;
                }
                else if (StrValue.StartsWith("<="))
                {
                    decimal point;
                    GetDecimal(StrValue.Substring(2, StrValue.Length - 2), out point);
                    if (DemObj <= point)
                        return true;
                }
                else if (StrValue.StartsWith("≤"))
                {
                    decimal point;
                    GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point);
                    if (DemObj <= point)
                        return true;
                }
                else if (StrValue.StartsWith("<"))
                {
                    decimal point;
                    GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point);
                    if (DemObj < point)
                        return true;
                }
                else if (StrValue.Contains("±"))
                {
                    // A percentage tolerance is relative to the standard, so 10±5% gives 9.5 to
                    // 10.5 inclusive. The two branches handle bounds in either order. For example,
                    // -10±10% gives -11 on the plus side and -9 on the minus side, and the second
                    // branch checks -11 to -9.
                    if (StrValue.EndsWith("%"))
                    {
                        StrValue = StrValue.Substring(0, StrValue.Length - 1);
                        string[] strObj = StrValue.Split('±');
                        decimal firObj, endObj;//FIR 标准值.End 公差值.
                        GetDecimal(strObj[0], out firObj);
                        GetDecimal(strObj[1], out endObj);
                        decimal firObj2 = firObj + firObj * endObj / 100;
                        decimal endObj2 = firObj - firObj * endObj / 100;
                        if (endObj2 < firObj2)
                        {
                            if (DemObj >= endObj2 && DemObj <= firObj2)
                                return true;
                        }
                        else if (endObj2 > firObj2)
                        {
                            if (DemObj <= endObj2 && DemObj >= firObj2)
                                return true;
                        }
                    }
                    else
                    {
                        // An absolute tolerance is applied to both sides, so 10±0.5 accepts 9.5 to
                        // 10.5 inclusive.
                        string[] strObj = StrValue.Split('±');
                        decimal firObj, endObj;//FIR 标准值.End 公差值.
                        decimal firObj2, endObj2;
                        GetDecimal(strObj[0], out firObj);
                        GetDecimal(strObj[1], out endObj);
                        firObj2 = firObj + endObj;
                        endObj2 = firObj - endObj;
                        if (endObj2 < firObj2)
                        {
                            if (DemObj >= endObj2 && DemObj <= firObj2)
                                return true;
                        }
                        else if (endObj2 > firObj2)
                        {
                            if (DemObj <= endObj2 && DemObj >= firObj2)
                                return true;
                        }
                    }
                }
                else if (StrValue.Contains("+") && StrValue.Contains("-") && StrValue.Contains("/"))
                {
                    // The form centre+upper/-lower is split three times. 10+0.2/-0.1 yields 10,
                    // 0.2 and the text after the minus sign, 0.1. It accepts 9.9 to 10.2
                    // inclusive.
                    string[] strObj = StrValue.Split('+');
                    decimal firObj;/*中值*/
                    GetDecimal(strObj[0], out firObj);
                    string[] strObj1 = strObj[1].Split('/');
                    decimal firObj1;/*上公差值*/
                    GetDecimal(strObj1[0], out firObj1);
                    string[] strObj2 = strObj1[1].Split('-');
                    decimal firObj3;/*下公差值*/
                    GetDecimal(strObj2[1], out firObj3);
                    decimal demObj = firObj + firObj1;
                    decimal demObj1 = firObj - firObj3;
                    if (demObj1 < demObj)
                    {
                        if (DemObj >= demObj1 && DemObj <= demObj)
                            return true;
                    }
                    else if (demObj1 > demObj)
                    {
                        if (DemObj <= demObj1 && DemObj >= demObj)
                            return true;
                    }
                }
                else if (StrValue.Contains("+"))
                {
                    // 10+0.2 accepts 10 to 10.2 inclusive. A negative offset such as 10+-0.2 gives
                    // the bounds in reverse order, and the second branch handles that case,
                    // accepting 9.8 to 10.
                    string[] strObj = StrValue.Split('+');
                    decimal firObj, endObj;
                    GetDecimal(strObj[0], out firObj);
                    GetDecimal(strObj[1], out endObj);
                    decimal firObj1 = firObj + endObj;

                    if (firObj < firObj1)
                    {
                        if (DemObj >= firObj && DemObj <= firObj1)
                            return true;
                    }
                    else if (firObj > firObj1)
                    {
                        if (DemObj <= firObj && DemObj >= firObj1)
                            return true;
                    }
                }
                else if (StrValue.Contains("-"))
                {
                    // 10-0.2 accepts 9.8 to 10 inclusive. Only the first two parts of the split
                    // are read.
                    string[] strObj = StrValue.Split('-');
                    decimal firObj, endObj;
                    GetDecimal(strObj[0], out firObj);
                    GetDecimal(strObj[1], out endObj);
                    decimal firObj1 = firObj - endObj;
                    if (firObj1 < firObj)
                    {
                        if (DemObj >= firObj1 && DemObj <= firObj)
                            return true;
                    }
                    else if (firObj1 > firObj)
                    {
                        if (DemObj <= firObj1 && DemObj >= firObj)
                            return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 是否是符合标准格式
        /// </summary>
        /// <param name="StrValue"></param>
        /// <returns></returns>
        public static bool StandardField(string StrValue)
        {

            // Checks syntax only, using the same order of forms as ContrastValueIsOk. Every number
            // must parse, a bracket list may not repeat an item, a range needs an end greater than
            // its start, and brackets must hold a comma or a tilde. Text that matches no form
            // returns false. Example: [1,1], [3~1] and [5] are rejected, while [1~3,5] passes.
            if (StrValue.StartsWith("[") && StrValue.EndsWith("]"))
            {
                StrValue = StrValue.Substring(1, StrValue.Length - 2);
                if (StrValue.Contains(","))
                {
                    string[] Str = StrValue.Split(',');
                    // Duplicates are compared as raw text, so [1,1.0] counts as two different
                    // items and passes this check.
                    if (Str.GroupBy(x => x)
                             .Where(g => g.Count() > 1).Count() > 0)
                        return false;
                    foreach (string item in Str)
                    {
                        if (item.Contains("~"))
                        {
                            decimal firObj, endObj;
                            if (!JudgeFirAndEnd(item, out firObj, out endObj))
                                return false;
                        }
                        else
                        {
                            decimal point;
                            if (!GetDecimal(item, out point))
                                return false;
                        }
                    }
                }
                else if (StrValue.Contains("~"))
                {
                    decimal firObj, endObj;
                    if (!JudgeFirAndEnd(StrValue, out firObj, out endObj))
                        return false;
                }
                else
                    return false;
            }
            else if (StrValue.StartsWith("=") || StrValue.StartsWith(">") || StrValue.StartsWith(">=") || StrValue.StartsWith("≥") ||
                StrValue.StartsWith("<") || StrValue.StartsWith("<=") || StrValue.StartsWith("≤") || StrValue.Contains("±")
                || StrValue.Contains("+") || StrValue.Contains("-"))
            {
                if (StrValue.StartsWith("="))
                {
                    decimal point;
                    if (!GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point))
                        return false;
                }
                else if (StrValue.StartsWith(">="))
                {
                    decimal point;
                    if (!GetDecimal(StrValue.Substring(2, StrValue.Length - 2), out point))
                        return false;
                }
                else if (StrValue.StartsWith("≥"))
                {
                    decimal point;
                    if (!GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point))
                        return false;
                }
                else if (StrValue.StartsWith(">"))
                {
                    decimal point;
                    if (!GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point))
                        return false;
                }
                else if (StrValue.StartsWith("<="))
                {
                    decimal point;
                    if (!GetDecimal(StrValue.Substring(2, StrValue.Length - 2), out point))
                        return false;
                }
                else if (StrValue.StartsWith("≤"))
                {
                    decimal point;
                    if (!GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point))
                        return false;
                }
                else if (StrValue.StartsWith("<"))
                {
                    decimal point;
                    if (!GetDecimal(StrValue.Substring(1, StrValue.Length - 1), out point))
                        return false;
                }
                else if (StrValue.Contains("±"))
                {
                    if (StrValue.EndsWith("%"))
                    {
                        StrValue = StrValue.Substring(0, StrValue.Length - 1);
                        string[] strObj = StrValue.Split('±');
                        decimal firObj, endObj;//FIR 标准值.End 公差值.
                        if (!GetDecimal(strObj[0], out firObj))
                            return false;
                        if (!GetDecimal(strObj[1], out endObj))
                            return false;
                    }
                    else
                    {
                        string[] strObj = StrValue.Split('±');
                        decimal firObj, endObj;//FIR 标准值.End 公差值.
                        if (!GetDecimal(strObj[0], out firObj))
                            return false;
                        if (!GetDecimal(strObj[1], out endObj))
                            return false;
                    }
                }
                else if (StrValue.Contains("+") && StrValue.Contains("-") && StrValue.Contains("/"))
                {
                    string[] strObj = StrValue.Split('+');
                    decimal firObj;/*中值*/
                    if (!GetDecimal(strObj[0], out firObj))
                        return false;
                    string[] strObj1 = strObj[1].Split('/');
                    decimal firObj1;/*上公差值*/
                    if (!GetDecimal(strObj1[0], out firObj1))
                        return false;
                    string[] strObj2 = strObj1[1].Split('-');
                    decimal firObj3;/*下公差值*/
                    if (!GetDecimal(strObj2[1], out firObj3))
                        return false;
                }
                else if (StrValue.Contains("+"))
                {
                    string[] strObj = StrValue.Split('+');
                    decimal firObj, endObj;
                    if (!GetDecimal(strObj[0], out firObj))
                        return false;
                    if (!GetDecimal(strObj[1], out endObj))
                        return false;
                }
                else if (StrValue.Contains("-"))
                {
                    string[] strObj = StrValue.Split('-');
                    decimal firObj, endObj;
                    if (!GetDecimal(strObj[0], out firObj))
                        return false;
                    if (!GetDecimal(strObj[1], out endObj))
                        return false;
                }
            }
            else
                return false;
            return true;
        }
        /// <summary>
        /// 判断区间值
        /// </summary>
        /// <param name="StrValue"></param>
        /// <param name="firObj"></param>
        /// <param name="endObj"></param>
        /// <returns></returns>
        private static bool JudgeFirAndEnd(string StrValue, out decimal firObj, out decimal endObj)
        {
            // Splits on the tilde and parses the first two parts. The range is valid only when its
            // end is strictly greater than its start, so 2~2 and 3~1 fail, while 1~3 yields 1 and
            // 3.
            firObj = endObj = 0;
            string[] JoinStr = StrValue.Split('~');
            if (!GetDecimal(JoinStr[0], out firObj))
                return false;
            else if (!GetDecimal(JoinStr[1], out endObj))
                return false;
            else if (endObj <= firObj)
                return false;
            else
                return true;
        }
        /// <summary>
        /// 判断标准字段值是否计算正确
        /// </summary>
        /// <param name="Str"></param>
        /// <param name="DemObj"></param>
        /// <returns></returns>
        private static bool GetDecimal(string Str, out decimal DemObj)
        {
            // Decimal.TryParse without a culture argument uses the current culture and the Number
            // style. The decimal separator therefore follows the thread's culture, and surrounding
            // spaces and thousands separators are accepted. On failure DemObj is 0 and the method
            // returns false.
            DemObj = new decimal();
            try
            {
                if (Decimal.TryParse(Str, out DemObj))
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
