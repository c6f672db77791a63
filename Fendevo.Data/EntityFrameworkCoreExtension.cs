/*
 * Adds raw-SQL helpers to EF Core's DatabaseFacade that run outside change tracking. They return
 * ADO.NET DataTable or DataSet objects, or entity lists mapped by column name. Every helper goes
 * through CreateCommand, which opens the context's connection, joins any current EF transaction
 * and binds the given parameter objects. Those parameters must be of the active provider's type,
 * as APPServerContext.CreateParameter makes them. The connection is left open for the context to
 * close, and ToList<T> turns a DataTable into objects for the generic helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.SqlServer.Storage.Internal;
using Oracle.ManagedDataAccess.Client;
using MySql.EntityFrameworkCore.Extensions;
namespace Fendevo.Data
{
    public static class EntityFrameworkCoreExtension
    {
        /// <summary>
        /// Opens the connection only when it is not already open and never closes it. The out value
        /// hands the connection back, though the callers in this class ignore it.
        /// </summary>
        private static DbCommand CreateCommand(DatabaseFacade facade, string sql, out DbConnection connection, params object[] parameters)
        {
            var conn = facade.GetDbConnection();
            connection = conn;
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            DbCommand cmd = conn.CreateCommand();
            // Attaching EF's current transaction keeps raw SQL inside the same unit of work.
            // SqlClient refuses to run a command on a connection with a pending transaction unless
            // this is set.
            if (facade.CurrentTransaction != null)
                cmd.Transaction = facade.CurrentTransaction.GetDbTransaction();

            cmd.CommandText = sql;
            // ODP.NET binds parameters by position unless BindByName is set. With it set, ':P0'
            // style names match no matter what order the parameters were added in.
            if (facade.IsOracle())
            {
                ((cmd as OracleCommand)).BindByName = true;
            }
            cmd.Parameters.AddRange(parameters);
            return cmd;
        }
        /// <summary> 执行sql
        /// 返回DataTable
        /// </summary>
        public static DataTable SqlQuery(this DatabaseFacade facade, string sql, params object[] parameters)
        {
            // The reader is fully loaded into the table and closed before returning, so the
            // connection is free for the next command.
            var cmd = CreateCommand(facade, sql,out DbConnection conn  ,parameters);
            var reader = cmd.ExecuteReader();
            var dataTable = new DataTable();
            dataTable.Load(reader);
            reader.Close();
            return dataTable;
        }

        /// <summary>
        /// The timeout is in seconds. It sits before the params array, so callers who pass
        /// parameters by position must also pass a timeout. The adapter names the filled tables
        /// Table, Table1, and so on.
        /// </summary>
        public static DataSet SqlQueryDataSet(this DatabaseFacade facade, string sql,int timeout=36000, params object[] parameters)
        {
            var cmd = CreateCommand(facade, sql, out DbConnection conn, parameters);
            DataSet ds = new DataSet();
            if (facade.IsSqlServer())
            {
                using (SqlDataAdapter adapter = new SqlDataAdapter(cmd as SqlCommand))
                {
                    adapter.SelectCommand.CommandTimeout = timeout;
                    adapter.Fill(ds);
                }
            }
            if (facade.IsOracle())
            {
                using (OracleDataAdapter adapter = new OracleDataAdapter(cmd as OracleCommand))
                {
                    adapter.SelectCommand.CommandTimeout = timeout;
                    adapter.Fill(ds);
                }
            }
            // Clearing detaches the parameter objects from this command so they can be added to
            // another command afterwards.
            cmd.Parameters.Clear();
            cmd.Dispose();
            return ds;
        }

        /// <summary> 执行SQL语句，返回DataSet
        /// </summary>
        public static DataSet SqlQuery(this DatabaseFacade facade, List<string> listsql, params object[] parameters)
        {
            string PackSQL = "";
            List<string> tableNames = new List<string>();

            //组装查询语句
            if (facade.IsSqlServer() || facade.IsMySql())
            {
                int i = 1;
                foreach (var item in listsql)
                {
                    // SQL Server and MySQL return one result set per statement, named TableName1,
                    // TableName2, ... in order.
                    PackSQL += item + ";\r\n";
                    tableNames.Add(string.Format("TableName{0}", i));
                    i++;
                }            
            }

            //组装查询语句
            if (facade.IsOracle())
            {
                StringBuilder plsql = new StringBuilder();
                plsql.Append("BEGIN ");
                List<object> cursorlist = new List<object>();
                for (int i = 0; i < listsql.Count; i++)
                {
                    String cursorname = ":p_cursor_" + i.ToString();
                    plsql.AppendFormat("open {0} for {1}; ", cursorname, listsql[i]);
                    // Each statement returns its rows through an output ref cursor parameter.
                    // These go ahead of the caller's parameters, and binding by name makes that
                    // order irrelevant.
                    cursorlist.Add(new OracleParameter(cursorname, OracleDbType.RefCursor, System.DBNull.Value, ParameterDirection.Output));
                    tableNames.Add("TableName" + i.ToString());
                }
                plsql.Append("END; ");
                if (parameters != null && parameters.Length > 0)
                {
                    cursorlist.AddRange(parameters);
                }
                parameters = cursorlist.ToArray();
                PackSQL = plsql.ToString();
            }

            var cmd = CreateCommand(facade, PackSQL, out DbConnection conn, parameters);
            var reader = cmd.ExecuteReader();
            DataSet ds = new DataSet();
            // Load assigns the result sets to the given names in order.
            ds.Load(reader, LoadOption.Upsert, tableNames.ToArray());
            reader.Close();
            return ds;
        }

        /// <summary> 执行sql, 返回实体类集合
        /// </summary>
        public static List<T> SqlQuery<T>(this DatabaseFacade facade, string sql, params object[] parameters) where T : class, new()
        {
            // Maps each row to a new T through ToList<T>.
            return SqlQuery(facade, sql, parameters).ToList<T>();
        }

        /// <summary>
        /// Returns the first column of the first row as text, or an empty string when there are no
        /// rows. A database NULL also gives an empty string through Convert.ToString.
        /// </summary>
        public static string SqlQueryString(this DatabaseFacade facade, string sql, params object[] parameters)
        {
            DataTable ret = SqlQuery(facade, sql, parameters);
            if (ret == null || ret.Rows.Count == 0)
            {
                return string.Empty;
            }
            return Convert.ToString(ret.Rows[0][0]);
        }

        /// <summary> 执行sql ，返回实体类集合（异步方法）
        /// </summary>
        public static async Task<List<T>> SqlQueryAsync<T>(this DatabaseFacade facade, string sql, params object[] parameters) where T : class, new()
        {
            var ret = await SqlQueryAsync(facade, sql, parameters);
            return ret.ToList<T>();
        }

        /// <summary> 执行sql，返回DataTable（异步方法）
        /// </summary>
        private static async Task<DataTable> SqlQueryAsync(this DatabaseFacade facade, string sql, params object[] parameters)
        {
            var reader = await CreateCommand(facade, sql,out DbConnection conn,  parameters).ExecuteReaderAsync();
            var dt = new DataTable();
            dt.Load(reader);
            reader.Close();
            return dt;
        }

        /// <summary> 执行sql非查询（异步方法）
        /// </summary>
        public static async Task<int> SqlNonQueryAsync(this DatabaseFacade facade, string sql, params object[] parameters)
        {
            // Returns the affected-row count reported by the provider.
            return await CreateCommand(facade, sql,out  DbConnection conn, parameters).ExecuteNonQueryAsync();
        }

    
        /// <summary>
        /// DataTable实体转换器
        /// </summary>
        public static List<T> ToList<T>(this DataTable dt) where T : class, new()
        {
            var propertyInfos = typeof(T).GetProperties();
            List<T> list = new List<T>();

            foreach (DataRow dr in dt.Rows)
            {
                T t = new T();
                foreach (PropertyInfo p in propertyInfos)
                {
                    if (dt.Columns.Contains(p.Name) && dr[p.Name] != DBNull.Value)
                    {
                        Type valueType = p.PropertyType;
                        if (valueType.IsGenericType && Nullable.GetUnderlyingType(valueType) != null)
                        {
                            valueType = Nullable.GetUnderlyingType(valueType);
                        }


                        if (valueType == typeof(bool))
                        {
                            p.SetValue(t, dr[p.Name].ToBoolean(), null);
                            continue;

                        }

                        if (valueType == typeof(int))
                        {
                            p.SetValue(t, dr[p.Name].ToInt32(), null);
                            continue;

                        }
                        else if (valueType == typeof(decimal))
                        {
                            p.SetValue(t, dr[p.Name].ToDecimal(), null);
                            continue;
                        }
                        else if (valueType == typeof(long))
                        {
                            p.SetValue(t, dr[p.Name].ToInt64(), null);
                            continue;
                        }
                        else if (valueType == typeof(DateTime))
                        {
                            p.SetValue(t, dr[p.Name].ToDateTime(), null);
                            continue;
                        }

                        // Every other property type receives a string, so such properties must be
                        // string-typed or SetValue throws.
                        p.SetValue(t, Convert.ToString(dr[p.Name]), null);
                    }
                }
                list.Add(t);
            }
            return list;
        }

    }
}
