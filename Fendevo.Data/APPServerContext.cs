/*
 * Wraps an Entity Framework Core context whose database provider is chosen at configuration time
 * from a connection description built from the alias and user given to the constructor.
 * CreateParameter and GetDBParName let raw SQL use '@' names and still work on Oracle, which needs
 * ':'. PBValue reads named settings from SYS_PARAMETERS in one parameterised query through the
 * SqlQuery extension. TagParas parses each setting's name, type and default. That extension opens
 * the shared connection and leaves it open, and Dispose closes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using MySql.Data.MySqlClient;
using MySql.EntityFrameworkCore.Extensions;
using Fendevo.Data.Model;
using Microsoft.Extensions.Logging;
using NETCore.Common.Model;

namespace Fendevo.Data
{
    public class APPServerContext : DbContext
    {
        public readonly string DBAias;
        public readonly string UserID;


        public DbSet<SYS_LOGINUSER> SYS_LOGINUSERS { get; set; }
        public DbSet<SYS_ENANNOU> SYS_ENANNOUS { get; set; }
        public DbSet<sysBarCodeNO> SYS_BARCODENO { get; set; }
        public DbSet<sysPrgWorkbench> SYS_PRGWORKBENCH { get; set; }
        public DbSet<SYS_ORGSTRUCTURE> SYS_ORGSTRUCTURE { get; set; }
        public DbSet<sysListCodeNO> SYS_LISTCODENO { get; set; }
        public DbSet<sysBatchCodeNO> SYS_BATCHCODENO { get; set; }

        public APPServerContext(string dbaias, string userid)
        {
            this.DBAias = dbaias;
            this.UserID = userid;
        }
        /// <summary>
        /// The context has no options constructor, so this is its only configuration.
        /// DBConnectionInfo decides the backend and the connection string, and a backend outside
        /// the three cases leaves no provider configured.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            var connectionInfo = new DBConnectionInfo(DBAias, UserID);
            switch (connectionInfo.DataProvider)
            {
                case Backend.MsSql:
                    optionsBuilder.UseSqlServer(connectionInfo.GetConnectionString());
                    break;
                case Backend.MySql:
                    optionsBuilder.UseMySQL(connectionInfo.GetConnectionString());
                    break;
                case Backend.Oracle:
                    optionsBuilder.UseOracle(connectionInfo.GetConnectionString());
                    break;
            }

            base.OnConfiguring(optionsBuilder);
        }

        #region 判断数据库类型
        public bool IsSqlServer => Database.IsSqlServer();

        public bool IsMySql => Database.IsMySql();

        public bool IsOracle => Database.IsOracle();

        #endregion

        public DbParameter CreateParameter(string Key,object Value)
        {
            if (Database.IsSqlServer())
                return new SqlParameter(Key,Value);
            if (Database.IsMySql())
                return new MySqlParameter(Key, Value);
            if (Database.IsOracle())
                return new OracleParameter(Key.Replace("@",":"), Value);
            return new SqlParameter(Key, Value);
        }
        /// <summary>
        /// Gives the placeholder text to put in SQL for a parameter name. It applies the same '@'
        /// to ':' rewrite as CreateParameter, so the SQL text and the bound parameter agree.
        /// </summary>
        public string GetDBParName(string parameterName)
        {
            if (Database.IsSqlServer())
                return parameterName;
            if (Database.IsMySql())
                return parameterName;
            if (Database.IsOracle())
                return parameterName.Replace("@", ":");
            return parameterName;
        }
        /// <summary>
        /// 获取系统参数用
        /// </summary>
        /// <param name="KeyList">参数为分号隔开格式，每个参数分三部分，用逗号分隔：参数名称，参数类型（N，C，L含义同表达式计算器函数），默认值</param>
        /// <returns>返回哈希表</returns>
        public Hashtable PBValue(string KeyList)
        {
            var ht = new Hashtable();
            var p = PrivatePBValue(KeyList);
            foreach (var item in p)
                ht.Add(item.Name, item.ParValue);
            return ht;
        }
        private List<TagParas> PrivatePBValue(string KeyList)
        {
            List<TagParas> oRstPars = new List<TagParas>();
            string[] entries = KeyList.Split(';');
            int i;
            for (i = 0; i < entries.GetLength(0); i++)
            {
                TagParas par = new TagParas(entries[i]);
                oRstPars.Add(par);
            }
            List<string> placeholders = oRstPars.Select((o, k) => GetDBParName("@P" + k)).ToList();
            // Names are sent as bound values, not as text in the SQL, and a null name is sent as
            // an empty string.
            object[] sqlPars = oRstPars.Select((o, k) => (object)CreateParameter("@P" + k, o.Name ?? "")).ToArray();
            string placeholderList = String.Join(",", placeholders);
            string sql = " select * from SYS_PARAMETERS where FNUMBER in (" + placeholderList + ") ";
            var dt = Database.SqlQuery(sql, sqlPars);
            for (int j = 0; j < dt.Rows.Count; j++)
            {
                var dr = dt.Rows[j];
                // The inner break stops at the first entry with the row's FNUMBER, so only that
                // entry is filled.
                foreach (TagParas item in oRstPars)
                {
                    if (item.Name == dr["FNUMBER"].ToString())
                    {
                        switch (item.PType)
                        {
                            case TagParType.Logic:
                                // Any FVALUE other than 'TRUE' or 'Y', in any letter case, reads
                                // as false, and so does an empty value.
                                if (dr["FVALUE"].ToStringEx().ToUpper() == "TRUE" || dr["FVALUE"].ToStringEx().ToUpper() == "Y")
                                {
                                    item.ParValue = true;
                                }
                                else
                                {
                                    item.ParValue = false;
                                }
                                break;
                            case TagParType.Number:
                                try
                                {
                                    item.ParValue = dr["FVALUE"].ToDecimal();
                                }
                                catch
                                {
                                    // A value whose ToDecimal conversion throws is stored as a
                                    // boxed int 0, not as a decimal.
                                    item.ParValue = 0;
                                }
                                break;
                            case TagParType.String:
                                item.ParValue = dr["FVALUE"].ToStringEx();
                                break;
                        }
                        break;
                    }
                }
            }
            return oRstPars;
        }


        public override void Dispose()
        {
            // CreateCommand opens this connection itself and leaves it open after each query, so
            // it is closed here before the base disposal.
            DbConnection conn = this.Database.GetDbConnection();
            if (conn.State == System.Data.ConnectionState.Open)
            {
                conn.Close();
            }
            base.Dispose();
        }
    }
}
