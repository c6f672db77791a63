/*
 * Builds the data for a lookup window: the public OpenWin chooses a target form template and a
 * field-mapping string from the request. The private overload then loads that template's visible
 * list columns and runs the template's stored SQL, wrapped in an optional filter. It returns the
 * columns, the rows and the field mapping together as one JObject. Three field names map to fixed
 * templates, and any other is resolved through the calling template's SYS_BILLTEMPLATEENTRY2 rows
 * with FLOOKUPCTLTYPE=3. Every query goes through QueryTable on one APPServerContext created per
 * call.
 */
using System;
using System.Collections.Generic;
using Fendevo.NetCore.O3App.Domain.Interface;
using System.Linq;
using Fendevo.NetCore.O3App.Domain;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.Public.IRepositories;

namespace Fendevo.NetCore.O3App.Repositories.Public
{
    [MapTo(typeof(IPublicRepository), ServiceLifetime.Transient)]
    public class PublicRepository : RepositoryBase<BaseEntity>, IPublicRepository
    {
        public async System.Threading.Tasks.Task<object> OpenWin(JObject request)
        {
            // The context is built from LoginInfo and disposed once the chosen branch returns. The
            // private overload is synchronous, so all of its queries finish before disposal.
            using (APPServerContext context = new APPServerContext(LoginInfo.DBAias, LoginInfo.UserID))
            {
                // These are the lookup settings of the calling template (request PrgKey). Only the
                // default branch reads them.
                DataTable SYS_BILLTEMPLATE3 = QueryTable(context, "SELECT T01.* FROM SYS_BILLTEMPLATEENTRY2 T01 LEFT JOIN SYS_BILLTEMPLATE T02 ON T01.FINTERID=T02.FINTERID WHERE T02.FNUMBER=@PrgKey AND FLOOKUPCTLTYPE=3 ORDER BY T01.FSHOWINDEX",
                    new Dictionary<string, object> { { "@PrgKey", request["PrgKey"].ToStringEx() } });
                string winSetVar;
                string openWinPrgKey;
                string filterValue;
                switch (request["openWinNumber"].ToStringEx())
                {
                    case "FPROCESSNUMBER":
                        openWinPrgKey = "SFC_PROCESS";
                        winSetVar = "FPROCESSID=FINTERID;FPROCESSNUMBER=FNUMBER;FPROCESSNAME=FNAME";
                        // A missing or empty filterValue becomes null, which tells the private
                        // overload to apply no filter and add no parameter.
                        return OpenWin(openWinPrgKey, context, request["openWinNumber"].ToStringEx(), request["filterValue"].ToStringEx().IsNullOrEmpty() ? null : request["filterValue"].ToStringEx(), winSetVar);
                    case "FCOMPANYNAME":
                        openWinPrgKey = "ORG_Organizations";
                        winSetVar = "FCOMPANYID=FINTERID;FCOMPANYNAME=FNAME";
                        return OpenWin(openWinPrgKey, context, request["openWinNumber"].ToStringEx(), request["filterValue"].ToStringEx().IsNullOrEmpty() ? null : request["filterValue"].ToStringEx(), winSetVar);
                    case "FRESOURCENUMBER":
                        openWinPrgKey = "ENG_Resource";
                        winSetVar = "FRESOURCEID=FINTERID;FRESOURCENUMBER=FNUMBER;FRESOURCENAME=FNAME";
                        return OpenWin(openWinPrgKey, context, request["openWinNumber"].ToStringEx(), request["filterValue"].ToStringEx().IsNullOrEmpty() ? null : request["filterValue"].ToStringEx(), winSetVar);
                    default:
                        // The first row whose FFIELDNAMEAS equals openWinNumber supplies both the
                        // target template (FLOOKUPCLASSID) and the mapping string (FWINSETVAR).
                        var para = SYS_BILLTEMPLATE3.Rows.Cast<DataRow>().FirstOrDefault(o => o["FFIELDNAMEAS"].ToStringEx().Equals(request["openWinNumber"].ToStringEx()));
                        if (para == null)
                        {
                            throw new Exception("开窗参数不存在");
                        }
                        else
                        {
                            openWinPrgKey = para["FLOOKUPCLASSID"].ToStringEx();
                            filterValue = request["filterValue"].ToStringEx().IsNullOrEmpty() ? null : request["filterValue"].ToStringEx();
                        }
                        return OpenWin(openWinPrgKey, context, request["openWinNumber"].ToStringEx(), filterValue, para["FWINSETVAR"].ToStringEx());
                }
            }
        }
        private JObject OpenWin(string openWinPrgKey, APPServerContext context, string openWinNumber, string filterValue = null, string winSetVar = null)
        {
            var rtn = new JObject();
            // Only the first FSTYPE=2 row of the target template is used. It supplies FDETAILID
            // for the column query, plus FORDERKEY and FSQL for the data query.
            var row = QueryTable(context, "SELECT T01.* FROM SYS_BILLTEMPLATEENTRY T01 LEFT JOIN SYS_BILLTEMPLATE T02 ON T01.FINTERID=T02.FINTERID WHERE T02.FNUMBER=@openWinPrgKey AND FSTYPE=2 ;",
                new Dictionary<string, object> { { "@openWinPrgKey", openWinPrgKey } }).Rows.Cast<DataRow>().FirstOrDefault();
            if (row == null)
            {
                throw new Exception("表单" + openWinPrgKey + "不存在");
            }
            DataTable listDt = QueryTable(context, "SELECT T01.* FROM SYS_BILLTEMPLATEENTRY2 T01 LEFT JOIN SYS_BILLTEMPLATE T02 ON T01.FINTERID=T02.FINTERID WHERE  T01.FBODYID=@FBODYID AND T01.FISVISIBLE=1 ORDER BY FSHOWINDEX;",
                new Dictionary<string, object> { { "@FBODYID", row["FDETAILID"].ToStringEx() } });
            if (listDt != null && listDt.Rows.Count > 0)
            {
                var MappingRelations = new JArray();
                rtn.Add("MappingRelation", MappingRelations);
                foreach (DataRow item in listDt.Rows)
                {
                    var tmp = new JObject();
                    // Each mapping entry is a single-property object from column caption to field
                    // name, for example {"Name":"FNAME"}, kept in FSHOWINDEX order.
                    tmp.Add(item["FHEADCAPTION"].ToStringEx(), item["FFIELDNAMEAS"].ToStringEx());
                    MappingRelations.Add(tmp);
                }
                var orderStr = row["FORDERKEY"].ToStringEx().IsNullOrEmpty() ? string.Empty : "order by " + row["FORDERKEY"].ToStringEx();
                var where = GetWhere(openWinNumber, filterValue, winSetVar);
                // For example, FSQL "SELECT ... FROM X", openWinNumber FPROCESSNUMBER, a filter
                // value and FORDERKEY "FNUMBER" give "SELECT * FROM (SELECT ... FROM X)T WHERE 1=1
                // AND FNUMBER=@openWinFilterValue order by FNUMBER".
                var sql = "SELECT * FROM (" + row["FSQL"].ToStringEx() + ")T " + where + " " + orderStr;
                var whereParameters = new Dictionary<string, object>();
                // The parameter is added under the same condition that makes GetWhere reference
                // it, so the SQL and the parameter list stay in step.
                if (filterValue != null)
                {
                    whereParameters.Add("@openWinFilterValue", filterValue);
                }
                var Values = QueryTable(context, sql, whereParameters);
                // Newtonsoft serializes a DataTable as an array of row objects keyed by column
                // name, and that text is parsed back into a JArray.
                rtn.Add("table", JArray.Parse(JsonConvert.SerializeObject(Values)));
                rtn.Add("setValue", SetValue(winSetVar));
                return rtn;
            }
            else
            {
                throw new Exception("开窗字段列表不存在");
            }
        }
        /// <summary>
        /// Turns "A=B;C=D" into [{billObject:A,tableObject:B},{billObject:C,tableObject:D}]. A
        /// piece that does not split into exactly two parts is skipped, so an empty string yields
        /// an empty array.
        /// </summary>
        private JArray SetValue(string winSetVar)
        {
            var str = winSetVar.Split(';');

            JArray rtn = new JArray();
            foreach (var item in str)
            {
                var ss = item.Split('=');
                if (ss.Length == 2)
                {
                    var jobj = new JObject();
                    rtn.Add(jobj);
                    jobj.Add("billObject", ss[0]);
                    jobj.Add("tableObject", ss[1]);
                }
            }
            return rtn;
        }
        private string GetWhere(string openWinNumber, string value, string winSetVar)
        {
            // "1=1" lets the optional condition always be appended with AND.
            string rtn = "WHERE 1=1";
            if (value != null)
            {
                var str = winSetVar.Split(';');

                var dic = new Dictionary<string, string>();
                foreach (var item in str)
                {
                    var ss = item.Split('=');
                    if (ss.Length == 2)
                    {
                        dic.Add(ss[0], ss[1]);
                    }
                }
                rtn += " AND " + dic[openWinNumber] + "=@openWinFilterValue";
            }
            return rtn;
        }
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }
        /// <summary>
        /// Runs SQL on the context's underlying connection and returns the full result as a
        /// DataTable.
        /// </summary>
        private static DataTable QueryTable(APPServerContext context, string sql, IDictionary<string, object> parameters)
        {
            var connection = context.Database.GetDbConnection();
            // The method opens the connection only if it is not already open, and closes only a
            // connection it opened itself. A connection opened by the caller is left as it was
            // found.
            var opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                connection.Open();
            }
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // Enlisting in the context's current EF transaction is needed because the
                    // provider rejects a command that omits the active transaction on its
                    // connection.
                    var transaction = context.Database.CurrentTransaction;
                    if (transaction != null)
                    {
                        command.Transaction = transaction.GetDbTransaction();
                    }
                    foreach (var p in parameters)
                    {
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = p.Key;
                        // A null value is sent as DBNull, since ADO.NET parameters do not accept
                        // null for SQL NULL.
                        parameter.Value = p.Value ?? DBNull.Value;
                        command.Parameters.Add(parameter);
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        var table = new DataTable();
                        // Load reads the whole reader before it is disposed, so the table stays
                        // usable after the connection closes.
                        table.Load(reader);
                        return table;
                    }
                }
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
        }
    }
}
