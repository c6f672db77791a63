/*
 * Serves the equipment spot-check tasks: a paged task list, one task's header with its entry rows,
 * and the submission of inspection results. Each method parses or receives request data, builds
 * SQL Server text with values passed through EscapeSql, and runs it on a fresh APPServerContext
 * opened for the current login's database and user. The context is disposed in a finally block.
 * The list filter on FFTYPE depends on SpotTaskSubmit, which writes FFTYPE. Submission can also
 * create maintenance plans in T_ENG_EPMTWOMANAGE for entries whose result is "2".
 */
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Repositories.Equipment
{
    /// <summary>
    /// T001_点检仓储
    /// </summary>
    [MapTo(typeof(IDspotcheckRepository), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient)]
    public class SpotcheckRepository : RepositoryBase<BaseEntity>, IDspotcheckRepository
    {
        public SpotcheckRepository()
        {
        }

        /// <summary>
        /// 点检任务查询
        /// </summary>
        /// <param name="data">参数</param>
        /// <returns></returns>
        public async Task<List<GETSPOTCHECK>> SpotTaskSearch(dynamic data)
        {
            // The request is turned back into text and re-parsed, so the fields below are read
            // from the JSON payload by name; a missing field fails at run time rather than compile
            // time.
            dynamic getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // 拼接SQLwhere
                string sqlWhere = string.Empty;
                // Splits tasks into three tabs. "1" keeps tasks whose effective date is today or
                // later and whose FFTYPE is not 2. "2" keeps FFTYPE 2, which SpotTaskSubmit writes
                // when every entry's result is "1" or "2". "3" keeps tasks whose effective date
                // has passed and whose FFTYPE is not 2. Any other value adds no filter.
                switch (getData.type.ToString())
                {
                    case "1":
                        sqlWhere = " AND DateDiff(dd, T01.FEFFECTIVEDATE, GetDate()) <= 0 AND T01.FFTYPE<>2";
                        break;
                    case "2":
                        sqlWhere = " AND T01.FFTYPE=2";
                        break;
                    case "3":
                        sqlWhere = " AND DateDiff(dd, T01.FEFFECTIVEDATE, GetDate()) > 0 AND T01.FFTYPE<>2";
                        break;
                }

                // 查询条件
                string searchType = getData.searchType.ToString();
                // A text filter is added only when searchType converts to a positive number and
                // searchData is non-empty. Codes 1, 2 and 3 search the department name, the task
                // name, and the equipment number or name. Other positive codes add nothing.
                if (searchType.ToInt() > 0 && !string.IsNullOrEmpty(getData.searchData.ToString()))
                {
                    switch (searchType.ToInt())
                    {
                        case 1:
                            sqlWhere += string.Format(" AND T03.FNAME LIKE '%{0}%'", EscapeSql((object)getData.searchData));
                            break;
                        case 2:
                            sqlWhere += string.Format(" AND T01.FNAME LIKE '%{0}%'", EscapeSql((object)getData.searchData));
                            break;
                        case 3:
                            sqlWhere += string.Format(" AND (T04.FNUMBER LIKE '%{0}%' OR T04.FNAME LIKE '%{1}%')", EscapeSql((object)getData.searchData), EscapeSql((object)getData.searchData));
                            break;
                    }
                }

                // When the login carries a PAID, results are limited by the employee whose FNUMBER
                // equals it. With a sales department on record, tasks of that department or tasks
                // executed by that employee are kept. Without one, unassigned tasks or the
                // employee's own tasks are kept.
                if (!LoginInfo.PAID.IsNullOrEmpty())
                {
                    object getUserDep = context.Database.SqlQueryString("SELECT FSALDEPTID FROM T_HR_EMPINFO WHERE FNUMBER='" + EscapeSql(LoginInfo.PAID) + "'");
                    if (!getUserDep.IsNullOrEmpty())
                    {
                        sqlWhere += " AND (T01.FDEPTID='" + EscapeSql(getUserDep) + "' OR ISNULL(T02.FNUMBER,'')='"+ EscapeSql(LoginInfo.PAID) + "')";
                    }
                    else {
                        sqlWhere += " AND (ISNULL(T01.FEMPID,'')='' OR ISNULL(T02.FNUMBER,'')='"+EscapeSql(LoginInfo.PAID)+"')";
                    }
                }
                // Rows are numbered by bill number descending, and the outer query keeps one page.
                // For example, pageIndex 3 and pageSize 20 give rows (3-1)*20+1 = 41 through 3*20
                // = 60. Only tasks with FSTATUS 40 are listed.
                string sqlView = @"SELECT S.*
                            FROM
                            (
                            SELECT
                            ROW_NUMBER() OVER(ORDER BY T01.FBILLNO DESC) AS ROWNUMBER,
                            T01.FINTERID,T01.FBILLNO,T01.FEFFECTIVEDATE,T01.M_YMD,
                            T01.FNAME,T01.FFTYPE,T01.FISSHOWLIMIT,T01.FISCREATEREPAIR,
                            T02.FNAME AS FEXECTOR,
                            T03.FNAME AS FDEPTNAME
                            FROM T_ENG_SPOTCHECKTASK T01
                            LEFT JOIN T_HR_EMPINFO T02 ON T01.FEMPID=T02.FINTERID
                            LEFT JOIN T_BD_DEPARTMENT T03 ON T01.FDEPTID = T03.FINTERID
                            LEFT JOIN T_ENG_EQUIPMENT T04 ON T01.FMACHINEID = T04.FINTERID
                            WHERE T01.FSTATUS=40 {0}
                            )S
                            WHERE S.RowNumber BETWEEN ({1}-1)*{2}+1 AND ({3}*{4})";

                var orgid = getData.orgId;
                // The company filter is appended after the template is declared but before it is
                // formatted, so it still lands in placeholder {0}.
                if (!string.IsNullOrEmpty(orgid))
                {
                    sqlWhere += string.Format(" AND T01.FCOMPANYID='{0}'", EscapeSql((object)orgid));
                }
                // The template uses separate placeholders for each page value, so pageIndex and
                // pageSize are each passed twice.
                string sql = string.Format(sqlView, sqlWhere, ((object)getData.pageIndex).ToInt(), ((object)getData.pageSize).ToInt(), ((object)getData.pageIndex).ToInt(), ((object)getData.pageSize).ToInt());
                IList<GETSPOTCHECK> spotTasks = await context.Database.SqlQueryAsync<GETSPOTCHECK>(sql);
                return spotTasks.ToList();

            }
            finally
            {
                // Disposal runs on both success and exception, so each call releases the context
                // it opened.
                if (context != null) context.Dispose();
            }
        }

        /// <summary>
        /// 点检任务详细信息查询
        /// </summary>
        /// <param name="data">参数</param>
        /// <returns></returns>
        public async Task<List<GETSPOTCHECK>> SpotTaskSearchDetail(dynamic data)
        {
            dynamic getData = JsonOperator.JsonDeserialize<dynamic>(data.ToString());
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // Same header columns as the list query, without paging, for a single task
                // FINTERID. The equipment join is not included here.
                string sqlHead = @"SELECT
                            ROW_NUMBER() OVER(ORDER BY T01.FBILLNO DESC) AS ROWNUMBER,
                            T01.FINTERID,T01.FBILLNO,T01.FEFFECTIVEDATE,T01.M_YMD,
                            T01.FNAME,T01.FFTYPE,T01.FISSHOWLIMIT,T01.FISCREATEREPAIR,
                            T02.FNAME AS FEXECTOR,
                            T03.FNAME AS FDEPTNAME
                            FROM T_ENG_SPOTCHECKTASK T01
                            LEFT JOIN T_HR_EMPINFO T02 ON T01.FEMPID=T02.FINTERID
                            LEFT JOIN T_BD_DEPARTMENT T03 ON T01.FDEPTID = T03.FINTERID
                            WHERE T01.FINTERID='{0}'";
                string sql = string.Format(sqlHead, EscapeSql((object)getData.finterid));
                IList<GETSPOTCHECK> taskHeads = await context.Database.SqlQueryAsync<GETSPOTCHECK>(sql);
                // An unknown task id ends the call with code 400 before the entry query runs.
                if (taskHeads.Count == 0)
                {
                    throw new O3AppException("当前单据信息未找到", 400);
                }

                // The query starts from the task and left-joins its entries. A task with no
                // entries still yields one row, with empty entry columns. Entry rows come back in
                // FENTRYID order with equipment, part, department and test-project names.
                string sqlBody = @"SELECT 
                    T1.FINTERID
                    ,T1.FEQUIPMENTID
                    ,T1.FDETAILID
                    ,T1.FENTRYID
                    ,T1.FPARTID
                    ,T1.FCONTENT
                    ,T1.FANALYSISWAY
                    ,T1.FTESTRESULT
                    ,T1.FVALUE
                    ,T1.FUPPERLIMIT
                    ,T1.FLWERLIMIT
                    ,T1.FTESTVALUE
                    ,T1.FNOTE
                    ,T1.FIMAGE
                    ,T1.FRANGE
                    ,T1.FISSTOPMACHINE
                    ,T3.FNUMBER AS FEQUIPNUMBER
                    ,T3.FNAME AS FEQUIPNAME
                    ,T4.FPARTNAME AS FPARTNAME
                    ,T5.FNUMBER AS FDEPTNUMBER
                    ,T5.FNAME AS FDEPTNAME
                    ,T6.FNUMBER AS FTESTPROJECTNUMBER   
                    ,T6.FNAME AS FTESTPROJECTNAME  
                    FROM T_ENG_SPOTCHECKTASK T
                    LEFT JOIN T_ENG_SPOTCHECKTASKENTRY T1 ON T.FINTERID=T1.FINTERID
                    LEFT JOIN T_ENG_EQUIPMENT T3 ON T1.FEQUIPMENTID=T3.FINTERID
                    LEFT JOIN T_ENG_EQUIPMENTENTRY3 T4 ON T1.FPARTID=T4.FDETAILID
                    LEFT JOIN T_BD_DEPARTMENT T5 ON T1.FDEPTID=T5.FINTERID 
                    LEFT JOIN T_ENG_EQTASKTYPE T6 ON T1.FTESTPROJECTID=T6.FINTERID
                    WHERE T.FINTERID='{0}'
                    ORDER BY T1.FENTRYID ASC";
                sql = string.Format(sqlBody, EscapeSql((object)getData.finterid));
                // The entries are read synchronously into a DataTable, which goes back to the
                // caller unchanged as SubItem.
                DataTable dtBody = context.Database.SqlQuery(sql);
                List<GETSPOTCHECK> spotCheck = new List<GETSPOTCHECK>
                {
                    taskHeads[0]
                };
                // The result list always holds exactly one header, the first row found, carrying
                // the entry table.
                spotCheck[0].SubItem = dtBody;
                return spotCheck;
            }
            finally
            {
                if (context != null) context.Dispose();
            }
        }

        /// <summary>
        /// 点检任务提交
        /// </summary>
        /// <param name="SData">单据数据</param>
        /// <returns>单据保存数据</returns>
        public async Task<Dictionary<string, Object>> SpotTaskSubmit(SpotCheckType SData)
        {
            APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            try
            {
                // All updates, inserts and the queued batch run inside one transaction. The commit
                // is reached only after every statement has run.
                context.Database.BeginTransaction();
                bool isCreateRepair =SData.IsCreateRepair.ToBoolean(); //创建保养计划
                string repairNote = SData.RepairNote.ToStringEx();
                List<Dictionary<string, object>> listData = SData.SData;

                // FType starts at 2 and becomes 1 below as soon as any stored result is neither
                // "1" nor "2". isStopMachine is reset for each maintenance plan.
                int FType = 2;
                int isStopMachine = 0;
                string SQL = string.Empty;
                string interID = string.Empty;
                Dictionary<string, Object> reData = new Dictionary<string, object>();
                System.Text.StringBuilder exeList = new StringBuilder();

                // The task id comes from the first submitted row and is used for the whole
                // submission, so at least one row is required.
                interID = listData[0]["FInterID"].ToStringEx();
                // 更新点检过程
                for (int i = 0; i < listData.Count; i++)
                {
                    // Each submitted row updates its entry by FDETAILID straight away. FTestValue
                    // and FIsStopMachine go in unquoted as numbers.
                    string sql = string.Format(@"UPDATE T_ENG_SPOTCHECKTASKENTRY 
                                    SET FTESTRESULT='{0}',
                                        FTESTVALUE={1},
                                        FIMAGE='{2}',
                                        FNOTE='{3}',
                                        FISSTOPMACHINE={4}
                                    WHERE FDETAILID='{5}'",
                        EscapeSql(listData[i]["FTestResult"]), listData[i]["FTestValue"].ToDecimal(),
                        EscapeSql(listData[i]["FPicture"]), EscapeSql(listData[i]["FNote"]), listData[i]["FIsStopMachine"].ToInt(),
                        EscapeSql(listData[i]["FDetailID"]));
                    await context.Database.SqlNonQueryAsync(sql);
                }
                // 判断点检任务是否正常(反向)
                DataTable FTestResult = context.Database.SqlQuery("SELECT FTESTRESULT FROM T_ENG_SPOTCHECKTASKENTRY WHERE FINTERID='" + EscapeSql(interID) + "'");
                for (int i = 0; i < FTestResult.Rows.Count; i++)
                {
                    if (FTestResult.Rows[i]["FTESTRESULT"].ToStringEx() != "1" && FTestResult.Rows[i]["FTESTRESULT"].ToStringEx() != "2") { FType = 1; }
                }
                // The status update is queued in exeList and runs with the final batch, not here.
                exeList.AppendLine(string.Format("UPDATE T_ENG_SPOTCHECKTASK SET FFTYPE={0} WHERE FINTERID='{1}'", FType, EscapeSql(interID)));
                // Maintenance plans are created only when every result is "1" or "2", the caller
                // asked for them, and at least one submitted row has result "2".
                if (FType == 2 & isCreateRepair && listData.Exists(o => o["FTestResult"].ToStringEx().Equals("2")))
                {
                    List<Dictionary<string, object>> listData2 = listData.Where(o => o["FTestResult"].ToStringEx().Equals("2")).ToList();
                    string FInterID = string.Empty;
                    string FBillNO = string.Empty;
                    // 单据头
                    var head = listData2.AsEnumerable().GroupBy<Dictionary<string, object>, string>(p => p["FEquipID"].ToString()).Select(S => new { S.Key }).ToList();
                    foreach (var item in head)
                    {
                        // The same new GUID is written to both FINTERID and UID of the plan
                        // header.
                        FInterID = System.Guid.NewGuid().ToString();
                        isStopMachine = 0;
                        FBillNO = CreateBilllNO(context, JsonOperator.JsonSerialize(new { clr = DateTime.Now }), "ENG_EPMTWOMANAGE", "T_ENG_EPMTWOMANAGE", "FBILLNO", "", "");
                        SQL = @"INSERT INTO T_ENG_EPMTWOMANAGE
                                               (FINTERID,FBILLNO,FNAME,FORDERSTATUS,FORDERTYPE,FORDERFROM,
                                               FPRIORITY,FACCIDENTDATE,FAPPLYFORDATE,FMAINTDATE,FMACHINEID,FCASESKETCH,UID,C_USER,C_YMD)
                                               VALUES( '" + FInterID + "' ,'" + FBillNO + "','保养自动产生', 0, '2' ,'5' ,2, GETDATE(), \r\n                                               GETDATE(), GETDATE(),'" + EscapeSql(item.Key) + "','" + EscapeSql(repairNote) + "','" + FInterID + "','" + EscapeSql(LoginInfo.UserID) + "',GETDATE());";
                        // The header insert runs immediately. Its entry inserts are only queued,
                        // so they execute after all headers exist.
                        await context.Database.SqlNonQueryAsync(SQL);
                        // 单据体
                        int entryID = 1;
                        // Entries for this equipment are numbered from 1 in submission order.
                        foreach (Dictionary<string, object> item2 in listData2.AsEnumerable().Where(p => p["FEquipID"].ToString() == item.Key))
                        {
                            string FDETAILID = System.Guid.NewGuid().ToString();
                            string strEntry = string.Format(@"INSERT INTO T_ENG_EPMTWOMANAGEENTRY1(FINTERID,FDETAILID,FENTRYID,FMACHINEPARTID,FISFINISHED,UID)
                              VALUES('{0}','{1}',{2},'{3}',0,'{4}')", FInterID, FDETAILID, entryID, EscapeSql(item2["FPartID"]), FDETAILID);
                            exeList.AppendLine(strEntry);
                            entryID++;
                            // FIsStopMachine may arrive as a JSON boolean or as a number; nonzero
                            // counts as true.
                            if (item2["FIsStopMachine"] is bool stopMachine ? stopMachine : item2["FIsStopMachine"].ToInt() != 0)
                            {
                                isStopMachine = 1;
                            }
                            // One update is queued per entry. Once any entry sets the flag, later
                            // updates keep writing 1, so the plan ends with 1 if any of its
                            // entries stops the machine.
                            string SQL1 = string.Format("UPDATE T_ENG_EPMTWOMANAGE SET FISSTOPMACHINE={0} WHERE FINTERID='{1}'", isStopMachine, FInterID);
                            exeList.AppendLine(SQL1);
                        }
                        // With several equipment groups, these keys are overwritten, so the caller
                        // receives the id and bill number of the last plan created.
                        reData["FREPAIRID"] = FInterID;
                        reData["FBILLNO"] = FBillNO;
                    }
                    // FInterID stays empty when no plan was made. Otherwise the task is linked to
                    // the last plan created.
                    if (!FInterID.IsNullOrEmpty())
                    {
                        exeList.AppendLine("UPDATE T_ENG_SPOTCHECKTASK SET FREPAIRID='" + FInterID + "' WHERE FINTERID='" + EscapeSql(interID) + "'");
                    }

                }

                if (exeList.Length > 0)
                {
                    // All queued statements are sent as one newline-separated command.
                    await context.Database.SqlNonQueryAsync(exeList.ToStringEx());
                }
                context.Database.CommitTransaction();
                return reData;
            }
            finally
            {
                if (context != null) context.Dispose();
            }
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSql(object value)
        {
            // Null becomes an empty string. Otherwise the value is converted with ToStringEx and
            // each single quote is doubled, so O'Brien becomes O''Brien.
            if (value == null) return string.Empty;
            return value.ToStringEx().Replace("'", "''");
        }
    }
}
