/*
 * Reads database connection settings from an XML file, where each DB element under
 * DBManage/DBInfo/DB is keyed by its Alias attribute. The constructor finds the matching element,
 * parses Provider into a Backend value and builds the connection string from Connection. When a
 * Pwd attribute is present, its decrypted value is appended as the password. GetDBInfo lists every
 * alias with a display name from the same file. Both paths go through LoadDBNodes, which reads the
 * file again on each call, so a changed DBFilename or file content takes effect on the next
 * construction or listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Fendevo.Data
{
    /// <summary>
    /// 账套连接信息：从DB配置文件（DBManage/DBInfo/DB）按账套别名读取数据库类型和连接串
    /// </summary>
    public class DBConnectionInfo
    {
        /// <summary>
        /// DB配置文件的路径：默认取环境变量 DBConfigFile，未设置时为程序目录下的 DBConfig.xml
        /// </summary>
        public static string DBFilename { get; set; } = Environment.GetEnvironmentVariable("DBConfigFile") ?? Path.Combine(AppContext.BaseDirectory, "DBConfig.xml");

        /// <summary>
        /// Assigned only in the constructor. When Pwd is set, it already holds the decrypted
        /// password, so GetConnectionString returns secret text.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// userId is only stored and plays no part in the lookup. An alias that matches no DB
        /// element throws ApplicationException, so an instance never exists without a provider and
        /// connection string.
        /// </summary>
        public DBConnectionInfo(string dbAias, string userId)
        {
            DBAias = dbAias;
            UserID = userId;
            // Find keeps the first element whose Alias equals dbAias exactly, which makes the
            // match case-sensitive and lets the earlier element win when aliases repeat. Elements
            // without an Alias attribute give null through ?. and are skipped.
            XmlNode node = LoadDBNodes().Find(o => o.Attributes["Alias"]?.Value == dbAias);
            if (node == null)
                throw new ApplicationException("DB alias '" + dbAias + "' not found in " + DBFilename);
            // Parsing ignores case and also accepts numeric strings. A missing Provider attribute
            // throws NullReferenceException, and a name that matches no Backend member throws
            // ArgumentException.
            DataProvider = Enum.Parse<Backend>(node.Attributes["Provider"].Value, true);
            // Connection is required: if the attribute is missing, .Value throws
            // NullReferenceException.
            _connectionString = node.Attributes["Connection"].Value;
            string pwd = node.Attributes["Pwd"]?.Value;
            // Trailing semicolons are trimmed first so exactly one separator remains; for example
            // "Server=a;Database=b;" becomes "Server=a;Database=b;Password=" followed by the
            // decrypted text. Decrypt returns its input when it cannot decrypt, so a Pwd that is
            // not ciphertext is appended as written.
            if (!string.IsNullOrEmpty(pwd))
                _connectionString = _connectionString.TrimEnd(';') + ";Password=" + SymmetricMethod.Decrypt(pwd);
        }

        public string DBAias { get; }

        public string UserID { get; }

        public Backend DataProvider { get; }

        /// <summary>
        /// Returns the string assembled once in the constructor, including any appended password.
        /// </summary>
        public string GetConnectionString()
        {
            return _connectionString;
        }

        /// <summary>
        /// 配置文件中的全部账套
        /// </summary>
        public static List<CDBInfo> GetDBInfo()
        {
            // Returns one CDBInfo per DB element, including elements with no Alias. DBName falls
            // back to Alias when Name is missing, and both are null when neither attribute exists.
            return LoadDBNodes().ConvertAll(o => new CDBInfo
            {
                DBAias = o.Attributes["Alias"]?.Value,
                DBName = o.Attributes["Name"]?.Value ?? o.Attributes["Alias"]?.Value
            });
        }

        /// <summary>
        /// XmlDocument.Load lets a missing file or malformed XML throw to the caller. The path is
        /// resolved from the document node, so the root element must be DBManage; with any other
        /// root the result is an empty list.
        /// </summary>
        private static List<XmlNode> LoadDBNodes()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(DBFilename);
            // Copies the XmlNodeList into a List so that callers can use Find and ConvertAll.
            List<XmlNode> nodes = new List<XmlNode>();
            foreach (XmlNode node in doc.SelectNodes("DBManage/DBInfo/DB"))
                nodes.Add(node);
            return nodes;
        }
    }

    /// <summary>
    /// 账套信息
    /// </summary>
    public class CDBInfo
    {
        /// <summary>
        /// 账套别名
        /// </summary>
        public string DBAias { get; set; }

        /// <summary>
        /// 账套名称
        /// </summary>
        public string DBName { get; set; }
    }
}
