/*
 * Keeps license data in an XML file under the DBManage root: a server mode, an encrypted machine
 * ID and a LicenseList. The constructor creates the file from a default layout if it is missing,
 * then loads it into this document. The public write methods change nodes in memory and then save
 * back to the same path. The read methods query nodes by XPath and fall back to defaults when a
 * node is absent.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.WebApi
{
    /// <summary>
    /// 管理XML格式的授权文件
    /// </summary>
    class ManagerLicenseInfo : XmlDocument
    {
        private string tXMLPath
        {
            get
            {
                // Path.Combine with a single argument returns that argument, so the file path is
                // exactly DBConnectionInfo.DBFilename.
                return  Path.Combine(DBConnectionInfo.DBFilename);
            }
        }

        /// <summary>
        /// 初始化XML文件 
        /// </summary>
        public ManagerLicenseInfo()
        {
            // Every instance reads the file from disk. A new instance therefore sees changes saved
            // by earlier ones, but not changes that were made in memory and never saved.
            Init(tXMLPath);
        }

        /// <summary>
        /// 初始化XML文件
        /// </summary>
        /// <param name="FileNameAll"></param>
        private void Init(string FileNameAll)
        {
            ///不造存在，创建文件
            if (!File.Exists(FileNameAll))
            {
                XmlDocument xmldoc = new XmlDocument();
                // The default layout has empty group, database, license, machine code and server
                // mode nodes. The single User element has its ID and Pwd attributes filled from
                // SymmetricMethod.Decrypt results.
                xmldoc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?> 
<DBManage> 
<DBGroup></DBGroup>
<DBInfo></DBInfo>
<UserInfo >
<User ID='"+ SymmetricMethod.Decrypt("admin") + "' Pwd='" + SymmetricMethod.Decrypt("admin") +"' />\r\n</UserInfo>\r\n" +
@"<LicenseList>
</LicenseList>
<MacCodeInfo></MacCodeInfo>
<ServerMode></ServerMode>
</DBManage>");
                xmldoc.Save(FileNameAll);

            }
            Load(FileNameAll);
        }

        /// <summary>
        /// 保存授权信息及本机的MACID
        /// </summary>
        /// <param name="wLicenseInfo"></param>
        /// <param name="wMacID"></param>
        /// <param name="wCustomerName"></param>
        public void WriteLicenseInfo(string wLicenseInfo, string wMacID, string wCustomerName, string wMode)
        {
            // All three changes go into the in-memory document before the single Save. A failure
            // partway through leaves the file unchanged.
            WriteMode(wMode);
            WriteMacID(wMacID);
            WriteLicense(wLicenseInfo, wCustomerName);
            Save(tXMLPath);

            
        }

        public void WriteModeInfo(string wMode)
        {
            WriteMode(wMode);
            Save(tXMLPath);
        }

        public List<tagLicenseString> GetLocalSystemLicenseInfo()
        {
            List< tagLicenseString> lss = new List<tagLicenseString> () ;
            // Each child of LicenseList becomes one entry. Its inner XML is the license text, and
            // its CustomerName attribute becomes the customer, or an empty string if the attribute
            // is missing.
            XmlNode LicenseListNode = FindNode("DBManage/LicenseList");
            if (LicenseListNode != null)
            {
                if (LicenseListNode.HasChildNodes)
                {
                    for (int i = 0; i < LicenseListNode.ChildNodes.Count; i++)
                    {
                        XmlAttribute xx = LicenseListNode.ChildNodes[i].Attributes["CustomerName"];
                        string cusname = "";
                        if (xx != null)
                        {
                            cusname = xx.InnerXml;
                        }
                        tagLicenseString ls = new tagLicenseString()
                        {
                            LiInfo = LicenseListNode.ChildNodes[i].InnerXml,
                            CuInfo = cusname
                        };
                        lss.Add(ls);
                    } 
                }

            }
            return lss;
        }

        /// <summary>
        /// 写模式
        /// </summary>
        /// <param name="mode"></param>
        private void WriteMode(string mode)
        {
            // This creates ServerMode under DBManage if it is missing, otherwise it replaces its
            // content. Setting InnerXml parses the value as markup, so the mode must be a
            // well-formed XML fragment.
            XmlNode MacCodeInfoNode = FindNode("DBManage/ServerMode");
            if (MacCodeInfoNode == null)
            {
                XmlNode PackageNode = FindNode("DBManage");
                CreateNode(PackageNode, "ServerMode", mode);
            }
            else
            {
                MacCodeInfoNode.InnerXml = mode;
            }
        }
        /// <summary>
        /// 写MACID
        /// </summary>
        /// <param name="wMacID"></param>
        private void WriteMacID(string wMacID)
        {
            XmlNode MacCodeInfoNode = FindNode("DBManage/MacCodeInfo");
            if (MacCodeInfoNode == null)
            {
                XmlNode PackageNode = FindNode("DBManage");
                CreateNode(PackageNode, "MacCodeInfo", wMacID);
            }
            else
            {
                MacCodeInfoNode.InnerXml = wMacID;
            }
        }
        /// <summary>
        /// 保存授权信息 To XML
        /// </summary>
        /// <param name="wLicenseInfo"></param>
        /// <param name="wCustomerName"></param>
        private void WriteLicense(string wLicenseInfo, string wCustomerName)
        {
            // There is only ever one license entry, named "WE". Writing a license overwrites that
            // entry instead of adding a new one.
            string nodeName = "WE";
            XmlNode LicenseListNode = FindNode("DBManage/LicenseList");
            if (LicenseListNode == null)
            {
                XmlNode PackageNode = FindNode("DBManage");
                LicenseListNode = CreateNode(PackageNode, "LicenseList", "");
            }
            // This runs after LicenseList is guaranteed to exist, so the parent lookup in the
            // create branch finds it.
            XmlNode LLItemNode = FindNode("DBManage/LicenseList/" + nodeName);
            if (LLItemNode == null)
            {
                XmlNode PackageNode = FindNode("DBManage/LicenseList");

                XmlNode Node = CreateNode(PackageNode, nodeName, wLicenseInfo);

                XmlAttribute att = CreateAttribute("CustomerName");
                att.InnerXml = wCustomerName;
                Node.Attributes.Append(att);
            }
            else
            {
                // The customer attribute is updated even when it already exists, so the entry and
                // the customer name always change together.
                LLItemNode.InnerXml = wLicenseInfo;

                XmlAttribute att = LLItemNode.Attributes["CustomerName"];
                if (att == null)
                {
                    att = CreateAttribute("CustomerName");
                    att.InnerXml = wCustomerName;
                    LLItemNode.Attributes.Append(att);
                }
                else
                {
                    att.InnerXml = wCustomerName;
                }
            }
        }

        public int GetServerMode()
        {
            XmlNode ServerModeNode = FindNode("DBManage/ServerMode");
            if (ServerModeNode == null)
            {
                return 1;
            }
            else
            {
                // Only the exact text "2" selects mode 2. A missing node, an empty node or any
                // other value gives mode 1.
                if (ServerModeNode.InnerXml.ToStringEx().Equals("2"))
                {
                    return 2;
                }
                else
                {
                    return 1;
                }
            }
        }
        /// <summary>
        /// 获取本机的授权信息串
        /// </summary>
        /// <returns></returns>
        public string GetMacID()
        {
            XmlNode MacCodeInfoNode = FindNode("DBManage/MacCodeInfo");
            if (MacCodeInfoNode == null)
            {
                // An empty string means no machine ID has been stored yet.
                return "";
            }
            else
            {
                return MacCodeInfoNode.InnerXml;
            }
        }

        /// <summary>
        /// 创建一个节点
        /// </summary>
        /// <param name="ParaNode"></param>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        private XmlNode CreateNode(XmlNode ParaNode, string Name, string Value)
        {
            XmlNode CNode = CreateElement(Name);
            // InnerXml parses Value as markup, so text containing '<' or '&' must already be valid
            // XML.
            CNode.InnerXml = Value;
            ParaNode.AppendChild(CNode);
            return CNode;
        }
        /// <summary>
        /// 根据路径查找节点
        /// </summary>
        /// <param name="xPath"></param>
        /// <returns></returns>
        private XmlNode FindNode(string xPath)
        {
            // The paths are relative to the document, so they start at the DBManage root element.
            XmlNode CNode = this.SelectSingleNode(xPath);
            return CNode;
        }

    }

    /// <summary>
    /// 授权文件类型
    /// </summary>
    class tagLicenseString
    {
        /// <summary>
        /// 授权信息
        /// </summary>
	    public string LiInfo
        {
            get; set;
        }
        /// <summary>
        /// 客户名称
        /// </summary>
        public string CuInfo
        {
            get; set;
        }
    }
}
