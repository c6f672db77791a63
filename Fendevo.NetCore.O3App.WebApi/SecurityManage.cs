/*
 * Derives a customer key from this machine's hardware and decodes license codes against it.
 * GetCustomerKey reads the server mode from the XML store, collects hardware values through WMI
 * and folds them into four six-character groups. GetLicenseInfo DES-decrypts a code and removes,
 * in reverse order, the characters LicenseFunction.GetProductKey inserted, using the key's
 * characters for positions. Every store access creates a new ManagerLicenseInfo, so each call
 * rereads the file.
 */
using Fendevo.Data;
using System;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Management;
namespace Fendevo.NetCore.O3App.WebApi
{
    /// <summary>
    /// 软件锁类
    /// </summary>
    /// <remarks>
    /// 通过机器硬件信息生成客户密匙，并解析对应客户的授权码
    /// </remarks>
    internal static class SecurityManage
    {
        /// <summary>
        /// DES key for the stored license text, customer names and MAC ID. EncryptDES uses its
        /// first eight characters and DecryptDES all of its UTF-8 bytes, so the two agree only when
        /// it is exactly eight single-byte characters.
        /// </summary>
        private static string _lkey = "CHANGEME";
        /// <summary>
        /// Used as the DES IV in both directions, so encryption and decryption must share it.
        /// </summary>
        private static byte[] Keys = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// The 36-symbol alphabet of the customer key; each hardware character maps to one symbol
        /// modulo 36.
        /// </summary>
        private static string strKeyList = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private static string GetDiskVolumeSerialNumber()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"d:\"");
            disk.Get();
            return disk.GetPropertyValue("VolumeSerialNumber").ToString();
        }
        /// <summary>
        /// When isServer is true, uses the first processor's Processorid; otherwise uses machine
        /// name, IP and MAC. On any exception it returns whatever tPC held, followed by the IP.
        /// </summary>
        private static string getCpu(bool isServer)
        {
            string strCpu = string.Empty;
            string tPC = string.Empty;
            try
            {
                if (isServer)
                {
                    ManagementClass mc = new ManagementClass("win32_Processor");
                    ManagementObjectCollection moc = mc.GetInstances();
                    foreach (ManagementObject mo in moc)
                    {
                        tPC = mo.ToString();
                        strCpu = mo.Properties["Processorid"].Value.ToString();
                        break;
                    }

                }
                else
                {
                    strCpu = getPCSystem();
                }
            }
            catch
            {
                strCpu = tPC + GetIP();
            }
            return strCpu;

        }
        /// <summary>
        /// GetIP and GetMacAddress catch their own errors and return "unknow", so this catch mainly
        /// covers reading the machine name.
        /// </summary>
        private static string getPCSystem()
        {
            try
            {
                //获取机器名称  
                string strName = System.Environment.MachineName;
                //获取IP地址  
                string strIP = GetIP();
                //获取MAC地址  
                string strMac = GetMacAddress();
                string tInfo = strName + strIP + strMac;

                return tInfo;
            }
            catch
            {
                return "unknow";
            }
        }
        #region 获取部分硬件系列号
        /// <summary>
        /// 获取硬盘ID
        /// </summary>
        /// <returns> string型:硬盘ID</returns>
        public static string GetDiskID()
        {
            // The loop overwrites HDid on each pass, so the Model of the last drive enumerated is
            // returned, or "" when there are no drives.
            try
            {
                string HDid = "";

                ManagementClass mc = new ManagementClass("Win32_DiskDrive");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    HDid = (string)mo.Properties["Model"].Value;
                }

                moc = null;
                mc = null;

                return HDid;
            }
            catch
            {
                return "unknow";
            }
            finally
            {
            }
        }
        /// <summary>
        /// 获取IP
        /// </summary>
        /// <returns> string型:IP</returns>
        public static string GetIP()
        {
            try
            {
                string st = "";

                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();

                // Takes the first address of the first adapter whose IPEnabled is true; returns ""
                // if there is none and "unknow" on any WMI failure.
                foreach (ManagementObject mo in moc)
                {
                    if ((bool)mo["IPEnabled"] == true)
                    {

                        System.Array ar = (System.Array)(mo.Properties["IpAddress"].Value);
                        st = ar.GetValue(0).ToString();
                        break;
                    }
                }

                moc = null;
                mc = null;

                return st;
            }
            catch
            {
                return "unknow";
            }
            finally
            {
            }
        }
        /// <summary>
        /// 获取Mac地址
        /// </summary>
        /// <returns> string型:Mac地址</returns>
        public static string GetMacAddress()
        {
            try
            {
                string st = "";

                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();

                // Returns the MAC of the first IP-enabled adapter in WMI order, or "" if there is
                // none.
                foreach (ManagementObject mo in moc)
                {
                    if ((bool)mo["IPEnabled"] == true)
                    {

                        st = mo["MacAddress"].ToString();
                        break;
                    }
                }

                moc = null;
                mc = null;

                return st;

            }
            catch
            {
                return "unknow";
            }
            finally
            {
            }
        }
        #endregion //获取部分硬件系列号
        #region 加密和解密
        /// <summary>  
        /// 获取用户密匙
        /// </summary> 
        /// <returns>string型:用户密匙 </returns> 
        public static string GetCustomerKey()
        {
            // Mode 1, which is also the default, selects the processor ID; mode 2 uses machine
            // name, IP and MAC, so changing the stored mode changes the key.
            bool isServer = SecurityManage.GetServerMode() == 1;
            string cpuinfo = getCpu(isServer);
            //初始化加密字符串
            string enInfo = "";
            // enInfo is twice as long as cpuinfo, and the grouping below needs 24 characters, so
            // cpuinfo must have at least 12 or Substring throws.
            int[] enInfos = new int[cpuinfo.Length * 2];
            for (int i = 0; i < cpuinfo.Length; i++)
            {
                // Each character code plus its position, modulo 36, picks a symbol; e.g. 'B' (66)
                // at position 2 gives 68 % 36 = 32, which is '6'.
                enInfos[i] = (cpuinfo[i] + i) % strKeyList.Length;
            }
            for (int i = cpuinfo.Length - 1; i >= 0; i--)
            {
                enInfos[cpuinfo.Length + i - 1] = (cpuinfo[i] + i) % strKeyList.Length;
            }
            for (int i = 0; i < enInfos.Length; i++)
            {
                enInfo = enInfo + strKeyList[enInfos[i]].ToString();
            }

            // Only the first 24 symbols are kept, in the form XXXXXX-XXXXXX-XXXXXX-XXXXXX.
            return enInfo.Substring(0, 6) + "-" + enInfo.Substring(6, 6) + "-" + enInfo.Substring(12, 6) + "-" + enInfo.Substring(18, 6);
        }

        /// <summary>  
        /// 获取本地保存的用户密匙
        /// </summary> 
        /// <param name="ProID">产品编号</param>
        /// <returns>string型:用户密匙 </returns> 
        public static string GetLocalCustomerKey(string ProID)
        {
            string strLicense = "";
            ManagerLicenseInfo mLic = new ManagerLicenseInfo();
            strLicense = mLic.GetMacID();
            // WriteLicenseInfo stores the MAC ID encrypted with the same key, so this returns it,
            // or the stored text unchanged if decryption fails.
            strLicense = DecryptDES(strLicense, _lkey);
            return strLicense;
        }

        /// <summary>  
        /// DES加密子程序
        /// </summary> 
        /// <param name="encryptString">要加密的文本</param>
        ///  <param name="encryptKey">要加密的密匙</param>
        /// <returns>string型:加密的文本 </returns> 
        public static string EncryptDES(string encryptString, string encryptKey)
        {
            try
            {
                // A key shorter than eight characters makes Substring throw, and the method then
                // returns the input unchanged.
                byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                byte[] rgbIV = Keys;
                byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                // DESCryptoServiceProvider defaults to CBC with PKCS7 padding; the cipher bytes go
                // out as Base64, which DecryptDES expects.
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch
            {
                // Any failure returns the plain input, so the result alone does not show whether
                // encryption happened.
                return encryptString;
            }
        }

        /// <summary>  
        /// 解密文本
        /// </summary> 
        /// <param name="decryptString">要解密的文本</param>
        ///  <param name="decryptKey">要解密的密匙</param>
        /// <returns>string型:解密的文本 </returns> 
        public static string DecryptDES(string decryptString, string decryptKey)
        {
            try
            {
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey);
                byte[] rgbIV = Keys;
                // Input that is not Base64 throws here, and the catch returns it as it was.
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, DCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch
            {
                return decryptString;
            }
        }
        #endregion

        #region 授权解密

        /// <summary>  
        /// 取得授权内容
        /// </summary> 
        /// <param name="strLicense">授权码</param>
        /// <returns>返回一个授权类 </returns> 
        public static LicenseInfo GetLicenseInfo(string strLicense)
        {
            // Decodes against this machine's own key, with hyphens removed to match the form
            // GetProductKey was given.
            string MacID = SecurityManage.GetCustomerKey().Replace("-", "");
            return GetLicenseInfo(strLicense, MacID);
        }

        /// <summary>  
        /// 取得授权内容
        /// </summary> 
        /// <param name="strLicense">授权码</param>
        /// <returns>返回一个授权类 </returns> 
        public static LicenseInfo GetLicenseInfo(string strLicense, string strMAC)
        {
            return GetLicenseInfo(strLicense, strMAC, "");
        }

        /// <summary>  
        /// 取得授权内容
        /// </summary> 
        /// <param name="strLicense">授权码</param>
        /// <returns>返回一个授权类 </returns> 
        public static LicenseInfo GetLicenseInfo(string strLicense, string strMAC, string wCustomerName)
        {
            // An empty MAC falls back to this machine's key.
            if (string.IsNullOrEmpty(strMAC))
            {
                strMAC = SecurityManage.GetCustomerKey().Replace("-", "");
            }
            string strInfo = "";
            LicenseInfo _lic = new LicenseInfo();
            StringBuilder strTemp = new StringBuilder();
            // The code is decrypted first; the unpicking below works on the plain interleaved
            // string.
            strLicense = DecryptDES(strLicense, _lkey);
            strTemp.Append(strLicense);
            try
            {
                _lic.CustomerName = (string.IsNullOrEmpty(wCustomerName)) ? "" : DecryptDES(wCustomerName, _lkey);
                // Starts at length minus one because GetProductKey's last insertion used a count
                // one less than the final length. Each removal then undoes one insertion in
                // reverse; e.g. an 88-character code starts at 87.
                int count = (strLicense.Length) - 1;
                //取得用户数
                strInfo = "";
                // The last five characters inserted are the user-count digits; prepending puts
                // them back in order.
                for (int i = 4; i >= 0; i--)
                {
                    int j = strMAC[i] % count;
                    strInfo = strTemp[j].ToString() + strInfo;
                    strTemp.Remove(j, 1);
                    count--;
                }
                try
                {
                    if (string.IsNullOrEmpty(strInfo))
                    {
                        _lic.MaxUsers = 0;
                    }
                    else
                    {
                        // ToInt16 caps the count at 32767; a larger or non-numeric value throws
                        // and leaves MaxUsers at 0.
                        _lic.MaxUsers = Convert.ToInt16(strInfo);
                    }
                }
                catch (Exception)
                {
                    _lic.MaxUsers = 0;
                }
                //取得使用数据
                strInfo = "";
                // Next come the eight disguised digits of the end date, turned back into digits by
                // GetKeyChar.
                for (int i = 7; i >= 0; i--)
                {
                    int j = strMAC[i] % count;
                    strInfo = GetKeyChar(strTemp[j].ToString()) + strInfo;
                    strTemp.Remove(j, 1);
                    count--;
                }
                // A value that is not a valid date throws into the outer catch, leaving
                // SerialNumber empty and HaveLicense false.
                _lic.LicenseDays = new DateTime(int.Parse(strInfo.Substring(0, 4)), int.Parse(strInfo.Substring(4, 2)), int.Parse(strInfo.Substring(6, 2)));
                //取得软件版本
                strInfo = "";
                // The four version letters are removed to restore the positions of later pieces
                // but are not kept.
                for (int i = 3; i >= 0; i--)
                {
                    int j = strMAC[i] % count;
                    strInfo = GetKeyChar(strTemp[j].ToString()) + strInfo;
                    strTemp.Remove(j, 1);
                    count--;
                }

                //取得签发日期
                strInfo = "";
                // Then the issue date, which goes into SerialDate.
                for (int i = 7; i >= 0; i--)
                {
                    int j = strMAC[i] % count;
                    strInfo = GetKeyChar(strTemp[j].ToString()) + strInfo;
                    strTemp.Remove(j, 1);
                    count--;
                }
                _lic.SerialDate = new DateTime(int.Parse(strInfo.Substring(0, 4)), int.Parse(strInfo.Substring(4, 2)), int.Parse(strInfo.Substring(6, 2)));
                //取得硬盘号
                strInfo = "";
                // All MAC characters are removed; they must equal strMAC exactly for the code to
                // count as bound to this key.
                for (int i = strMAC.Length - 1; i >= 0; i--)
                {
                    int j = strMAC[i] % count;
                    strInfo = strTemp[j].ToString() + strInfo;
                    strTemp.Remove(j, 1);
                    count--;
                }
                if (strInfo == strMAC)
                {
                    // The hyphenated form needs strMAC to have at least 24 characters; otherwise
                    // the outer catch clears SerialNumber.
                    _lic.SerialNumber = strInfo = strInfo.Substring(0, 6) + "-" + strInfo.Substring(6, 6) + "-" + strInfo.Substring(12, 6) + "-" + strInfo.Substring(18, 6);
                }
                else
                {
                    _lic.SerialNumber = "";
                }
                // The three characters removed here are the earliest insertions, the ones
                // GetProductKey made from ProID.
                for (int i = 2; i >= 0; i--)
                {
                    int j = strMAC[i] % count;
                    strInfo = strTemp[j].ToString() + strInfo;
                    strTemp.Remove(j, 1);
                    count--;
                }
                _lic.SoftMode = strInfo;
            }
            catch (Exception)
            {
                // Any failure while unpicking, including an index out of range for a code built
                // for another key, yields a license with no serial number.
                _lic.SerialNumber = "";
            }
            return _lic;
        }

        /// <summary>  
        /// 内部根据ASCII循环取得数字
        /// </summary> 
        /// <param name="key">字符</param>
        /// <returns>返回一个字符串 </returns> 
        private static string GetKeyChar(string key)
        {
            // Reverses LicenseFunction.GetKeyChar: each letter band maps back to its digit, e.g.
            // 'S' (83) or 'T' (84) gives "7". Characters outside A–Z give "0", and an empty key
            // throws.
            int strCAscii = key[0];
            string tString = "0";
            if (strCAscii >= 65 && strCAscii <= 66) return "0";
            if (strCAscii >= 67 && strCAscii <= 68) return "1";
            if (strCAscii >= 69 && strCAscii <= 70) return "2";
            if (strCAscii >= 71 && strCAscii <= 73) return "3";
            if (strCAscii >= 74 && strCAscii <= 76) return "4";
            if (strCAscii >= 77 && strCAscii <= 79) return "5";
            if (strCAscii >= 80 && strCAscii <= 82) return "6";
            if (strCAscii >= 83 && strCAscii <= 85) return "7";
            if (strCAscii >= 86 && strCAscii <= 88) return "8";
            if (strCAscii >= 89 && strCAscii <= 90) return "9";
            return tString;
        }

        /// <summary>  
        /// 根据本机硬件获取授权信息
        /// </summary> 
        /// <param name="wMacID">用户密匙</param>
        /// <returns>返回一个List，对应各种部件 </returns> 
        public static List<LicenseInfo> GetLocalSystemLicenseInfo(string wMacID)
        {
            if (string.IsNullOrEmpty(wMacID))
            {
                wMacID = SecurityManage.GetCustomerKey();
            }
            // Hyphens are removed for decoding, but the filter below compares the hyphenated
            // SerialNumber with the original wMacID, so a hyphen-free argument never matches.
            string MacID = wMacID.Replace("-", "");
            List<LicenseInfo> lstLicense = new List<LicenseInfo>();
            ManagerLicenseInfo mLic = new ManagerLicenseInfo();
            List<tagLicenseString> lstLine = mLic.GetLocalSystemLicenseInfo();
            foreach (tagLicenseString t in lstLine)
            {
                string strLicense = DecryptDES(t.LiInfo, _lkey);
                string _CuInfo = t.CuInfo;
                LicenseInfo _lic = GetLicenseInfo(strLicense, MacID, _CuInfo);
                if (_lic.SerialNumber == wMacID)
                {
                    lstLicense.Add(_lic);
                }
            }
            return lstLicense;
        }

        /// <summary>  
        /// 写授权信息
        /// </summary> 
        /// <param name="wLicenseInfo">授权码</param>
        /// <param name="wMacID">用户密匙</param>
        /// <param name="wCustomerName">授权客户名称</param>
        /// <param name="wMode">服务模式</param>
        public static void WriteLicenseInfo(string wLicenseInfo, string wMacID, string wCustomerName, string wMode)
        {
            // Only the MAC ID is encrypted here. The license and customer name are stored as
            // passed, and GetLicenseInfo later decrypts both with _lkey, so callers pass them
            // already encrypted.
            wMacID = EncryptDES(wMacID, _lkey);
            ManagerLicenseInfo mLic = new ManagerLicenseInfo();
            mLic.WriteLicenseInfo(wLicenseInfo, wMacID, wCustomerName, wMode);
        }
        /// <summary>  
        ///     获取服务模式
        /// </summary> 
        /// <returns>1=单服务器，2=集群模式 </returns> 
        public static int GetServerMode()
        {
            // Each call rereads the file, creating it with an empty ServerMode, read as mode 1, if
            // it is absent.
            ManagerLicenseInfo mLic = new ManagerLicenseInfo();
            return mLic.GetServerMode();
        }
        /// <summary>  
        ///     写入服务模式
        /// </summary> 
        /// <param name="wMode">服务模式：1=单服务器，2=集群模式</param>
        /// <returns>用户密匙 </returns> 
        public static string WriteServerMode(string wMode)
        { 
            ManagerLicenseInfo mLic = new ManagerLicenseInfo();
            mLic.WriteModeInfo(wMode);
            // The key is computed after the mode is saved, so it reflects the new mode.
            string MacID = SecurityManage.GetCustomerKey();
            return MacID;
        }


        #endregion
    }
}
