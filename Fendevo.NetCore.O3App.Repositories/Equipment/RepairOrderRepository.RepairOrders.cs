/*
 * Builds and runs a paged query of repair records for the signed-in user. The request's basicType
 * picks the source: "1" reads T_ENG_EPMTWOMANAGE ordered by apply date, and "2" reads
 * T_ENG_WORKORDERMANAGE rows with FISCASECLOSED=0 ordered by maintenance date. A WHERE fragment is
 * built from statusType, the user's PAID and PAType, and the optional fNO, then placed inside a
 * ROW_NUMBER window that cuts out one page. Text values pass through EscapeSqlValue and page
 * numbers through ToSqlNumber before they go into the SQL string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Repositories.Equipment
{
    /// <summary>
    /// 设备报修、维修
    /// </summary>
    public partial class RepairOrderRepository : RepositoryBase<BaseEntity>, IRepairOrderRepository
    {
        /// <summary>
        /// 查询报修维修单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<List<GetRpairOrder>> RepairOrder(dynamic data)
        {
            // The input is turned to text and parsed again so that basicType, statusType, fNO,
            // PageNumber and BarNumber can be read below as dynamic members.
            dynamic getData = JsonOperator.JsonDeserialize<object>(data.ToString());
            // The context is opened with the current login's database alias and user ID, and the
            // using declaration disposes it when the method returns.
            using var context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID);
            var SQL = string.Empty;
            var whereSQL = string.Empty;
            // Each basicType picks the source table, the date column that orders the rows, and the
            // employee column joined for the person filter.
            switch (getData.basicType.ToString())
            {
                // basicType "1" has no fixed base condition, so its status fragment starts without
                // AND, and the default case writes 1=1 so the later " AND ..." parts have
                // something to attach to.
                case "1":
                    switch (getData.statusType.ToString())
                    {
                        case "1":
                            whereSQL = " (T1.FORDERSTATUS=0 OR T1.FORDERSTATUS=1)";
                            break;
                        case "2":
                            whereSQL = " (T1.FORDERSTATUS=2 OR T1.FORDERSTATUS=3)";
                            break;
                        default:
                            whereSQL = " 1=1";
                            break;
                    }
                    // A user with a non-empty PAID and PAType "1" sees unassigned records plus
                    // those whose repair person has employee number PAID; every other user sees
                    // only unassigned records.
                    if (!LoginInfo.PAID.IsNullOrEmpty() && LoginInfo.PAType.Equals("1"))
                    {
                        whereSQL = whereSQL + " AND　(ISNULL(T1.FREPAIRPERSON,'')='' OR T5.FNUMBER='" + EscapeSqlValue(LoginInfo.PAID) + "')";
                    }
                    else
                    {
                        whereSQL += " AND　ISNULL(T1.FREPAIRPERSON,'')=''";
                    }
                    // fNO narrows the list to one equipment number, and an empty value adds no
                    // condition.
                    if (!string.IsNullOrEmpty(getData.fNO.ToString()))
                        whereSQL += string.Format(" AND T2.FNUMBER='{0}'", EscapeSqlValue(getData.fNO));
                    // The inner query numbers all matching rows, and the outer query keeps one
                    // page: with PageNumber 2 and BarNumber 10 the range is (2-1)*10+1 = 11 to
                    // 2*10 = 20. FISFINISHED is 1 only for status 3.
                    SQL = $@" SELECT 
                                S.FINTERID,
                                S.FBILLNO,
                                S.FNAME,
                                S.FISFINISHED,
                                S.FDATE,
                                S.FORDERSTATUS,
                                S.FMACHINENAME,
                                S.FMACHINENUMBER,
                                S.FITEMID
                                FROM (
                                    SELECT ROW_NUMBER() OVER(ORDER BY T1.FAPPLYFORDATE ASC) AS RowNumber,
                                    T1.FINTERID,
                                    T1.FBILLNO,
                                    T1.FNAME,
                                    CONVERT(VARCHAR(100),T1.FAPPLYFORDATE) AS FDATE,
                                    T1.FORDERSTATUS,
									T2.FINTERID AS FITEMID,
									T2.FNAME AS FMACHINENAME,
                                    T2.FNUMBER AS FMACHINENUMBER,
                                    CASE WHEN T1.FORDERSTATUS=3 THEN 1 ELSE 0 END AS FISFINISHED
                                    FROM T_ENG_EPMTWOMANAGE T1
                                    INNER JOIN T_ENG_EQUIPMENT T2 ON T2.FINTERID=T1.FMACHINEID
                                    LEFT JOIN T_HR_EMPINFO T5 ON T5.FINTERID=T1.FREPAIRPERSON
                                    WHERE{whereSQL}
                            ) AS S  
                            WHERE S.RowNumber BETWEEN ({ToSqlNumber(getData.PageNumber)}-1)*{ToSqlNumber(getData.BarNumber)}+1 AND ({ToSqlNumber(getData.PageNumber)}*{ToSqlNumber(getData.BarNumber)})
                            ORDER BY RowNumber";
                    break;
                // This branch always starts from T1.FISCASECLOSED=0, so every fragment added here
                // begins with AND.
                case "2":
                    // There is no default branch here, so a statusType other than "1" or "2"
                    // leaves whereSQL empty and adds no status filter.
                    switch (getData.statusType.ToString())
                    {
                        case "1":
                            whereSQL = " AND (T1.FORDERSTATUS=0 OR T1.FORDERSTATUS=1)";
                            break;
                        case "2":
                            whereSQL = " AND (T1.FORDERSTATUS=2 OR T1.FORDERSTATUS=3)";
                            break;
                    }
                    //如果该用户类型为维修，则判断是否有验证维修权限且工单已接单
                    if (!LoginInfo.PAID.IsNullOrEmpty() && LoginInfo.PAType == "1")
                    {
                        whereSQL = whereSQL + @" AND　(ISNULL(T1.FREPAIRPERSON,'')='' OR T5.FNUMBER='" + EscapeSqlValue(LoginInfo.PAID) + "')";
                    }
                    else
                    {
                        whereSQL += " AND　ISNULL(T1.FREPAIRPERSON,'')=''";
                    }
                    if (!string.IsNullOrEmpty(getData.fNO.ToString()))
                        whereSQL += string.Format(" AND T2.FNUMBER='{0}'", EscapeSqlValue(getData.fNO));
                    // Here the employee join uses FREPAIRLEADER, rows are numbered by FMAINTDATE,
                    // and the date is returned as text with style 23 (yyyy-mm-dd).
                    SQL = $@" SELECT 
                            S.FINTERID,
                            S.FBILLNO,
                            S.FNAME,
                            S.FISFINISHED,
                            CONVERT(varchar(100), S.FDATE, 23) AS FDATE,
                            S.FORDERSTATUS,
                            S.FMACHINENAME,
                            S.FMACHINENUMBER,
                            S.FITEMID
                            FROM (
                                SELECT ROW_NUMBER() OVER(ORDER BY T1.FMAINTDATE ASC) AS RowNumber,
                                T1.FINTERID,
                                T1.FBILLNO,
                                T1.FNAME,
                                T1.FMAINTDATE AS FDATE,
                                T1.FORDERSTATUS,
                                T2.FINTERID AS FITEMID,
                                T2.FNAME AS FMACHINENAME,
                                T2.FNUMBER AS FMACHINENUMBER,
                                CASE WHEN T1.FORDERSTATUS=3 THEN 1 ELSE 0 END AS FISFINISHED
                                FROM T_ENG_WORKORDERMANAGE T1
                                INNER JOIN T_ENG_EQUIPMENT T2 ON T2.FINTERID=T1.FMACHINEID
                                LEFT JOIN T_HR_EMPINFO T5 ON T5.FINTERID=T1.FREPAIRLEADER
                                WHERE T1.FISCASECLOSED=0{whereSQL}
                            ) AS S  
                            WHERE S.RowNumber BETWEEN ({ToSqlNumber(getData.PageNumber)}-1)*{ToSqlNumber(getData.BarNumber)}+1 AND ({ToSqlNumber(getData.PageNumber)}*{ToSqlNumber(getData.BarNumber)})
                            ORDER BY RowNumber";
                    break;
            }
            // The SQL holds no parameters, so every value is already written into the text that
            // runs on the context.
            var repairOrders = await context.Database.SqlQueryAsync<GetRpairOrder>(SQL);
            return repairOrders;
        }

        /// <summary>
        /// Doubles each single quote so a value stays inside the '...' literal it is placed in; for
        /// example, ab'c becomes ab''c. A null value yields null, which string concatenation and
        /// string.Format write as empty.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            return value?.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Returns the value parsed as a long, or 0 when it is null or not an integer, so only a
        /// number reaches the paging expression. A PageNumber of 0 gives the range -BarNumber+1 to
        /// 0, which matches no row because ROW_NUMBER starts at 1.
        /// </summary>
        private static long ToSqlNumber(object value)
        {
            return long.TryParse(value?.ToString(), out var number) ? number : 0;
        }
    }
}
