/*
 * Builds license codes and keeps them in an XML file. LicenseFunction hides the product ID, MAC
 * key, issue date, version, end date and user count inside a random GUID. It inserts each
 * character at a position taken from the MAC key and disguises digits as random letters.
 * ManagerLicenseInfo is the XML store: constructing it creates the file if absent and loads it,
 * and its write methods edit nodes and then save. tagLicenseString carries raw stored entries, and
 * LicenseInfo holds a decoded license for SecurityManage.
 */
using System;
using System.Timers;
using Fendevo.Data;
using System.Collections.Generic;
using System.Text;

namespace Fendevo.NetCore.O3App.WebApi
{
    internal static class LicenseFunction
    {

        #region 授权函数
        /// <summary>  
        /// 计算版本编号
        /// </summary> 
        /// <param name="Ver1">版本分主版本</param>
        /// <param name="Ver2">版本分修订版本</param>
        /// <returns>返回字符串 </returns> 
        public static string GetVer(int Ver1, int Ver2)
        {
            // Both parts are zero-padded and only their first two digits are read, giving four
            // letters. For example GetVer(7, 0) turns "07" and "00" into 'A', then 'S' or 'T',
            // then 'A', 'A'.
            string V1 = Ver1.ToString().PadLeft(2, '0');
            string V2 = Ver2.ToString().PadLeft(2, '0');
            string strCode = "";
            strCode += GetKeyChar(V1.Substring(0, 1));
            strCode += GetKeyChar(V1.Substring(1, 1));
            strCode += GetKeyChar(V2.Substring(0, 1));
            strCode += GetKeyChar(V2.Substring(1, 1));
            return strCode;
        }
        /// <summary>  
        /// 计算授权使用时间
        /// </summary> 
        /// <param name="wKey">输入A表示一年，输入B表示2年，输入C表示3年，输入F表示永久授权，其他值使用传入的授权日期</param>
        /// <param name="wPDate">授权日期</param>
        /// <returns>返回一个8位数的授权日期 </returns> 
        public static string GetDays(string wKey, DateTime wPDate)
        {
            // A, B and C count whole years from today, not from wPDate; F picks a fixed far date;
            // any other key keeps wPDate as passed.
            DateTime m_Today = DateTime.Today;
            switch (wKey)
            {
                case "A":
                    wPDate = m_Today.AddYears(1); break;
                case "B":
                    wPDate = m_Today.AddYears(2); break;
                case "C":
                    wPDate = m_Today.AddYears(3); break;
                case "F":
                    wPDate = new DateTime(2099, 12, 31); break;
                default: break;
            }
            // Formats the date as yyyyMMdd, eight digits, the shape GetProductKey expects for Days
            // and GetLicenseInfo parses back.
            return wPDate.Year.ToString().PadLeft(4, '0') + wPDate.Month.ToString().PadLeft(2, '0') + wPDate.Day.ToString().PadLeft(2, '0');
        }
        /// <summary>  
        /// 根据ASCII循环取得数字
        /// </summary> 
        /// <param name="key">数字字符</param>
        /// <returns>返回一个字符串 </returns> 
        private static string GetKeyChar(string key)
        {
            // Input other than a single digit keeps 65 ('A'), which SecurityManage.GetKeyChar
            // reads back as "0".
            int strCAscii = 65;
            switch (key)
            {
                // Random.Next excludes its upper bound, so '0' always gives 'A' (65) and '3' gives
                // 71 or 72. Every pick lies inside the band that SecurityManage.GetKeyChar maps
                // back to the same digit.
                case "0": strCAscii = GetSeed(65, 66); break;
                case "1": strCAscii = GetSeed(67, 68); break;
                case "2": strCAscii = GetSeed(69, 70); break;
                case "3": strCAscii = GetSeed(71, 73); break;
                case "4": strCAscii = GetSeed(74, 76); break;
                case "5": strCAscii = GetSeed(77, 79); break;
                case "6": strCAscii = GetSeed(80, 82); break;
                case "7": strCAscii = GetSeed(83, 85); break;
                case "8": strCAscii = GetSeed(86, 88); break;
                case "9": strCAscii = GetSeed(89, 90); break;
                default: break;
            }
            return ((char)strCAscii).ToString();
        }

        private static int GetSeed(int fromN, int toN)
        {
            DateTime nowT = default(DateTime);
            nowT = DateTime.Now;

            // A new generator is seeded with the current millisecond (0–999) on every call, so
            // calls in the same millisecond return the same value, which lies between fromN and
            // toN - 1.
            Random rd = new Random(nowT.Millisecond);
            return rd.Next(fromN, toN); //注意参数的范围
        }

        /// <summary>  
        /// 取得授权码
        /// </summary> 
        /// <param name="ProID">产品编号</param>
        /// <param name="Days">授权日期</param>
        /// <param name="MacKey">授权MAC地址</param>
        /// <param name="MaxUsers">授权用户点</param>
        /// <returns>返回授权码 </returns> 
        public static string GetProductKey(string ProID, string Days, string MacKey, int MaxUsers)
        {
            // The version is fixed at 7.0 and goes in as four disguised letters.
            string strVer = GetVer(7, 0);
            // Every insertion position comes from ProMac, which must be at least as long as ProID
            // and Days and at least eight characters, or the loops below throw.
            string ProMac = MacKey.Replace("-", "");
            //初始化授权字符串
            string ProKey = Guid.NewGuid().ToString().ToUpper();
            StringBuilder strTemp = new StringBuilder();
            strTemp.Append(ProKey);
            // Before each insertion, count equals the builder's current length, so j = ProMac[i] %
            // count is always a valid index. For example, ProMac[0] = 'A' (65) gives 65 % 36 = 29
            // for the first ProID character.
            int count = ProKey.Length;
            for (int i = 0; i < ProID.Length; i++)
            {
                int j = ProMac[i] % count;
                strTemp.Insert(j, ProID[i]);
                count++;
            }
            for (int i = 0; i < ProMac.Length; i++)
            {
                int j = ProMac[i] % count;
                strTemp.Insert(j, ProMac[i]);
                count++;
            }
            //插入授权日期信息
            string StrDays = DateTime.Now.Year.ToString().PadLeft(4, '0') + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0');
            for (int i = 0; i < StrDays.Length; i++)
            {
                int j = ProMac[i] % count;
                strTemp.Insert(j, GetKeyChar(StrDays[i].ToString()));
                count++;
            }
            //插入授权产品版本信息
            for (int i = 0; i < strVer.Length; i++)
            {
                int j = ProMac[i] % count;
                strTemp.Insert(j, strVer[i]);
                count++;
            }
            // The Days digits are disguised the same way; the decoder takes exactly eight, so Days
            // should be GetDays output.
            for (int i = 0; i < Days.Length; i++)
            {
                int j = ProMac[i] % count;
                strTemp.Insert(j, GetKeyChar(Days[i].ToString()));
                count++;
            }
            //取得用户数特征值进行格式化
            string strMaxUsers = MaxUsers.ToString().PadLeft(5, '0').Left(5);
            for (int i = 0; i < strMaxUsers.Length; i++)
            {
                int j = ProMac[i] % count;
                strTemp.Insert(j, strMaxUsers[i]);
                count++;
            }
            // The order of insertions is the contract with SecurityManage.GetLicenseInfo, which
            // removes the pieces in reverse using the same MAC-derived positions. With a
            // three-character ProID and a 24-character MAC the result has 36+3+24+8+4+8+5 = 88
            // characters.
            return strTemp.ToString();
        }

        #endregion
    }

    /// <summary>
    /// XmlDocument bound to the file named by DBConnectionInfo.DBFilename. Each instance loads the
    /// file once in its constructor, so it does not see saves made through other instances after
    /// that.
    /// </summary>
    internal class ManagerLicenseInfo : System.Xml.XmlDocument
    {

        private string tXMLPath
        {
            // Path.Combine with one argument returns it unchanged, so this is the configured file
            // name itself.
            get { return System.IO.Path.Combine(DBConnectionInfo.DBFilename); }
        }
        ///<summary>构造函数 </summary>
        public ManagerLicenseInfo()
        {
            Init(tXMLPath);
        }

        #region 初始化文件
        /// <summary>
        /// 处理用户授权信息自检
        /// </summary>
        private void Init(string FileNameAll)
        {
            // A missing file is first written with empty sections, so the Load below finds a file
            // and the later FindNode calls on these paths find nodes.
            if (!System.IO.File.Exists(FileNameAll))
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                xDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?> \r\n"
                                + "<DBManage> "
                                + "\r\n<DBGroup></DBGroup>"
                                + "\r\n<DBInfo></DBInfo>"
                                + "\r\n<UserInfo >"
                                + "\r\n<User ID='" + SymmetricMethod.Decrypt("admin") + "' Pwd='" + SymmetricMethod.Decrypt("admin") + "' />"
                                + "\r\n</UserInfo>"
                                + "\r\n<LicenseList>"
                                + "\r\n</LicenseList>"
                                + "\r\n<MacCodeInfo></MacCodeInfo>"
                                + "\r\n<ServerMode></ServerMode>"
                            + "\r\n</DBManage>");

                xDoc.Save(FileNameAll);
            }
            this.Load(FileNameAll);
        }

        #endregion
        #region 数据写入
        /// <summary>
        /// 写入授权码
        /// </summary>
        /// <param name="wLicenseInfo">授权码</param>
        /// <param name="wMacID">授权客户ID</param>
        /// <param name="wCustomerName">授权客户名称</param>
        /// <param name="wMode">服务模式</param>
        public void WriteLicenseInfo(string wLicenseInfo, string wMacID, string wCustomerName, string wMode)
        {
            // Mode, MAC ID and license are changed in memory and the whole document is saved once
            // at the end.
            this.WriteMode(wMode);
            this.WriteMacID(wMacID);
            this.WriteLicense(wLicenseInfo, wCustomerName);
            this.Save(tXMLPath);
        }
        /// <summary>
        /// 写入服务端模式
        /// </summary> 
        /// <param name="wMode">服务端模式(1:单服务器,2：集群云模式)</param>
        public void WriteModeInfo(string wMode)
        {
            this.WriteMode(wMode);
            this.Save(tXMLPath);
        }
        /// <summary>
        /// 取得本机授权列表
        /// </summary>
        /// <returns>返回一个系统列表</returns>
        public List<tagLicenseString> GetLocalSystemLicenseInfo()
        {
            List<tagLicenseString> strLicenses = new List<tagLicenseString>();
            // Every child of LicenseList counts as one license: its inner XML is the code, and its
            // CustomerName attribute, or "" if absent, is the customer.
            System.Xml.XmlNode xNode = FindNode("DBManage/LicenseList");
            if (xNode != null && xNode.HasChildNodes)
            {
                for (int i = 0; i < xNode.ChildNodes.Count; i++)
                {
                    System.Xml.XmlAttribute xAttribute = xNode.ChildNodes[i].Attributes["CustomerName"];
                    string CustomerName = "";
                    if (xAttribute != null)
                    {
                        CustomerName = xAttribute.InnerXml;
                    }
                    tagLicenseString _license = new tagLicenseString()
                    {
                        LiInfo = xNode.ChildNodes[i].InnerXml,
                        CuInfo = CustomerName
                    };
                    strLicenses.Add(_license);
                }
            }
            return strLicenses;
        }
        private void WriteMode(string mode)
        {
            // If the node is missing from the file it is recreated under DBManage; otherwise its
            // content is replaced. WriteMacID follows the same pattern.
            System.Xml.XmlNode xNode = FindNode("DBManage/ServerMode");
            if (xNode == null)
            {
                System.Xml.XmlNode pNode = FindNode("DBManage");
                CreateNode(pNode, "ServerMode", mode);
            }
            else
            {
                // Setting InnerXml parses the value as markup, so text containing < or & changes
                // the tree or throws.
                xNode.InnerXml = mode;
            }
        }
        private void WriteMacID(string wMacID)
        {
            System.Xml.XmlNode xNode = FindNode("DBManage/MacCodeInfo");
            if (xNode == null)
            {
                System.Xml.XmlNode pNode = FindNode("DBManage");
                CreateNode(pNode, "MacCodeInfo", wMacID);
            }
            else
            {
                xNode.InnerXml = wMacID;
            }
        }
        private void WriteLicense(string wLicenseInfo, string wCustomerName)
        {
            // All licenses written here go into one element named WE, so a new license replaces
            // the previous one rather than adding to the list.
            string strWE = "WE";
            System.Xml.XmlNode xNode = FindNode("DBManage/LicenseList");
            if (xNode == null)
            {
                System.Xml.XmlNode pNode = FindNode("DBManage");
                xNode = CreateNode(pNode, "LicenseList", "");
            }
            // Searching again after the create step means xNode is now the WE element or null,
            // never LicenseList.
            xNode = FindNode("DBManage/LicenseList/" + strWE);
            if (xNode == null)
            {
                System.Xml.XmlNode pNode = FindNode("DBManage/LicenseList");
                System.Xml.XmlNode element = CreateNode(pNode, strWE, wLicenseInfo);
                System.Xml.XmlAttribute xAttribute = CreateAttribute("CustomerName");
                xAttribute.InnerXml = wCustomerName;
                element.Attributes.Append(xAttribute);
            }
            else
            {
                // The license text is replaced, and the CustomerName attribute is updated in place
                // or added if it is missing.
                xNode.InnerXml = wLicenseInfo;
                System.Xml.XmlAttribute xAttribute = xNode.Attributes["CustomerName"];
                if (xAttribute == null)
                {
                    xAttribute = CreateAttribute("CustomerName");
                    xAttribute.InnerXml = wCustomerName;
                    xNode.Attributes.Append(xAttribute);
                }
                else
                {
                    xAttribute.InnerXml = wCustomerName;
                }
            }
        }
        #endregion
        #region 数据获取
        /// <summary>  
        ///     获取服务模式
        /// </summary> 
        /// <returns>1=单服务器，2=集群模式 </returns> 
        public int GetServerMode()
        {
            System.Xml.XmlNode xNode = FindNode("DBManage/ServerMode");
            if (xNode == null) return 1;
            // Only the exact text "2" selects cluster mode; a missing node, empty text or any
            // other value gives 1.
            if (xNode.InnerXml.ToStringEx().Equals("2"))
            {
                return 2;
            }
            else
            {
                return 1;
            }
        }
        /// <summary>
        /// 取得对应集群数据库ID
        /// </summary>
        /// <returns> 对应集群的DBID</returns>
        public string GetMacID()
        { 
            System.Xml.XmlNode xNode = FindNode("DBManage/MacCodeInfo");
            // Returns "" when the node is missing; otherwise it returns the stored text, which
            // SecurityManage.WriteLicenseInfo writes DES-encrypted.
            if (xNode == null) return "";
            return xNode.InnerXml;
        }
        #endregion
        #region 内部函数

        /// <summary>
        /// 添加子节点。
        /// </summary>
        /// <param name="ParaNode">父节点</param>
        /// <param name="Name">子节点名称</param>
        /// <param name="Value">值</param>
        /// <returns>节点</returns>
        private System.Xml.XmlNode CreateNode(System.Xml.XmlNode ParaNode, string Name, string Value)
        {
            // Creates the element in this document, fills it through InnerXml and appends it as
            // the last child of ParaNode, which must not be null.
            System.Xml.XmlNode newNode = this.CreateElement(Name);
            newNode.InnerXml = Value;
            ParaNode.AppendChild(newNode);
            return newNode;
        }

        /// <summary>
        /// 查询节点。
        /// </summary>
        /// <param name="xPath">X路径</param>
        /// <returns>节点</returns>
        private System.Xml.XmlNode FindNode(string xPath)
        {
            // The XPath is evaluated from the document root; null means no match, and callers use
            // that to decide whether to create the node.
            System.Xml.XmlNode Node = this.SelectSingleNode(xPath);
            return Node;
        }
        #endregion



    }

    /// <summary>
    /// Raw stored entry: LiInfo is a license element's inner XML and CuInfo its CustomerName
    /// attribute, both as written in the file.
    /// </summary>
    internal class tagLicenseString
    {
        public string LiInfo { get; set; }
        public string CuInfo { get; set; }
    }

    internal class LicenseInfo
    {
        public LicenseInfo()
        { }
        public string CustomerName { get; set; }
        /// <summary>  
        /// 授权用户数
        /// </summary> 
        /// <returns> 授权用户数  </returns> 
        public int MaxUsers { get; set; }
        /// <summary>  
        /// 授权时间
        /// </summary> 
        /// <returns> 授权时间  </returns> 
        public DateTime LicenseDays { get; set; }
        /// <summary>  
        /// 授权字符串
        /// </summary> 
        /// <returns> 授权字符串  </returns> 
        public string LicenseString
        {
            get
            {
                // A license whose end date is exactly 100 years after its issue date shows a fixed
                // lifetime label instead of a date.
                if (SerialDate.AddYears(100) == LicenseDays) return "终身使用";
                return LicenseDays.ToLongDateString();
            }
        }
        public DateTime SerialDate { get; set; }
        /// <summary>  
        /// 是否有授权
        /// </summary> 
        /// <returns> true--是，false--否  </returns> 
        public bool HaveLicense
        {
            get
            {
                // GetLicenseInfo sets SerialNumber only when the MAC key inside the code matches
                // the key used to decode it, so this is true only for a license bound to that key.
                if (string.IsNullOrEmpty(SerialNumber)) return false;
                return true;
            }
        }
        /// <summary>  
        /// 授权状态
        /// </summary> 
        /// <returns> 授权状态  </returns> 
        public string ErrType { get; set; }

        public string SerialNumber { get; set; }
        public string SoftMode { get; set; }
    }

}
