/*
 * Derives a machine key from hardware and network data read through WMI. It scrambles that data
 * into 24 characters from a 36-character alphabet, grouped as four blocks of six. The server mode
 * stored by ManagerLicenseInfo decides which hardware data is used. The DES helpers encrypt and
 * decrypt the stored machine ID and the license strings. GetLicenseInfo reverses the insertion
 * layout of LicenseFunction.GetProductKey, using the same machine key, to recover the user limit,
 * the dates, the machine key and the mode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Management;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.WebApi
{
    static class SecurityManage
    {
        /// <summary>
        /// This key is shared by every DES call in this class for licenses, customer names and the
        /// stored machine ID. Changing it makes existing stored values unreadable.
        /// </summary>
        private static string _lkey = "CHANGEME";
        /// <summary>
        /// GetCustomerKey reduces character codes modulo the length of this string, so every output
        /// character comes from it.
        /// </summary>
        private static string strKeyList = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        /// <summary>
        /// Used as the DES initialization vector for both encryption and decryption, so the two
        /// must stay in step.
        /// </summary>
        private static byte[] Keys = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        #region Key & 数据加密
        private static String GetDiskVolumeSerialNumber()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");

            // This reads the volume serial number of drive D:. It throws if the drive does not
            // exist.
            ManagementObject disk = new ManagementObject(@"win32_logicaldisk.deviceid=""d:""");

            disk.Get();

            return disk.GetPropertyValue("VolumeSerialNumber").ToString();

        }

        #region 帮助方法

        private static string getCpu(bool isServer)
        {
            string strCpu = string.Empty;
            string strFeatures = string.Empty;
            try
            {

                // Server mode uses the first processor's Processorid. Other modes combine the
                // machine name, IP address and MAC address.
                if (isServer)
                {
                    ManagementClass myCpu;
                    ManagementObjectCollection mocpu;

                    myCpu = new ManagementClass("win32_Processor");
                    mocpu = myCpu.GetInstances();

                    foreach (ManagementObject moc in mocpu)
                    {
                        // strFeatures is set before Processorid is read. If that read throws, the
                        // fallback below uses this object's text together with the IP address.
                        strFeatures = moc.ToString();
                        strCpu = moc.Properties["Processorid"].Value.ToString();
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
                // Any WMI failure still yields a non-empty key source, as long as GetIP returns
                // something.
                strCpu = strFeatures + GetIP();
            }
            return strCpu;

        }

        private static string getPCSystem()
        {
            try
            {
                // GetIP and GetMacAddress catch their own errors and return "unknow". This catch
                // therefore only covers failures of MachineName.
                return Environment.MachineName + GetIP() + GetMacAddress();
            }
            catch
            {
                return "unknow";
            }
        }

        public static string GetDiskID()
        {
            try
            {
                //获取硬盘ID 
                String HDid = "";
                var mc = new ManagementClass("Win32_DiskDrive");
                ManagementObjectCollection mmc = mc.GetInstances();
                // The loop does not stop early, so the Model of the last disk drive listed is
                // returned.
                foreach (ManagementObject mo in mmc)
                {
                    HDid = (string)mo.Properties["Model"].Value;
                }
                mmc = null;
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

        public static string GetIP()
        {
            try
            {
                string strIP = "";

                var mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // Only the first adapter with IP enabled is used. If there is none, an empty
                    // string is returned; on any WMI error, "unknow" is returned.
                    if ((bool)mo["IPEnabled"])
                    {
                        Array ar;
                        ar = (Array)(mo.Properties["IpAddress"].Value);
                        // Only the first address in the adapter's list is kept.
                        strIP = ar.GetValue(0).ToString();
                        break;
                    }
                }
                moc = null;
                mc = null;
                return strIP;
            }
            catch
            {
                return "unknow";
            }
            finally
            {
            }

        }

        public static string GetMacAddress()
        {
            try

            {
                string addr = "";
                var mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    if ((bool)mo["IPEnabled"])
                    {
                        addr = mo["MacAddress"].ToString();
                        break;
                    }
                }
                moc = null;
                mc = null;
                return addr;
            }
            catch
            {
                return "unknow";
            }
            finally
            {
            }
        }
        #endregion

        public static string GetCustomerKey()
        {
            // Mode 1, which is also the default, counts as server mode and uses the processor ID.
            // Changing the stored mode therefore changes the machine key.
            bool isServer = GetServerMode() == 1;
            string strCpu = getCpu(isServer);
            string strReturn = "";
            int i;
            //生成扰码数组 
            int[] Rnd = new int[strCpu.Length * 2];
            for (i = 0; i < strCpu.Length; i++)
            {
                Rnd[i] = (strCpu[i] + i) % strKeyList.Length;
            }
            // With a 12-character source, this loop writes slots 22 down to 11. Slot 11 is
            // replaced by the value for i = 0, and slot 23 keeps its default 0, which maps to the
            // first alphabet character.
            for (i = strCpu.Length - 1; i >= 0; i--)
            {
                Rnd[strCpu.Length + i - 1] = (strCpu[i] + i) % strKeyList.Length;
            }

            for (i = 0; i < Rnd.Length; i++)
            {
                strReturn += strKeyList[Rnd[i]];
            }
            // Only the first 24 characters are kept, whatever the length of the source. They are
            // split into four groups of six joined by dashes.
            return strReturn.Substring(0, 6) + "-" + strReturn.Substring(6, 6) + "-" + strReturn.Substring(12, 6) + "-" + strReturn.Substring(18, 6);
        }
        /// <summary>
        /// 获取本机的MAC
        /// </summary>
        /// <param name="ProID"></param>
        /// <returns></returns>
        public static string GetLocalCustomerKey(string ProID)
        {
            string retS = "";

            ManagerLicenseInfo ml = new ManagerLicenseInfo();
            // The machine ID is stored in DES-encrypted form, so it is decrypted before use. If
            // nothing is stored, the empty string fails Base64 decoding and is returned as is.
            retS = ml.GetMacID();
            retS = DecryptDES(retS, _lkey);
            return retS;
        }

        public static string EncryptDES(string encryptString, string encryptKey)
        {
            try
            {
                // Only the first eight characters of the key are used, giving the eight-byte key
                // that DES needs. A shorter key throws and falls into the catch.
                byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                byte[] rgbIV = Keys;
                byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch
            {
                // On any failure the plain input is returned unchanged, so callers cannot tell an
                // encrypted result from a failed one.
                return encryptString;
            }

        }

        public static string DecryptDES(string decryptString, string decryptKey)
        {
            try
            {
                // The key's UTF-8 bytes are used whole, so it must encode to exactly eight bytes
                // for DES. Otherwise the failure is caught and the input comes back unchanged.
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey);
                byte[] rgbIV = Keys;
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

        #region 返回版本号及日期
        /// <summary>
        /// 根据客户的机器码及特征码获取使用日期
        /// </summary>
        /// <param name="strLicense"></param>
        /// <returns></returns>
        public static LicenseInfo GetLicenseInfo(string strLicense)
        {
            // The machine key without dashes is 24 characters long. That is the form GetProductKey
            // inserted and the form the decoder compares against.
            string strMAC = GetCustomerKey().Replace("-", "");
            return GetLicenseInfo(strLicense, strMAC, "");
        }

        public static LicenseInfo GetLicenseInfo(string strLicense, string strMAC)
        {
            return GetLicenseInfo(strLicense, strMAC, "");
        }

        public static LicenseInfo GetLicenseInfo(string strLicense, string strMAC, string wCustomerName)
        {
            // An empty machine key falls back to this machine's own key.
            if (string.IsNullOrEmpty(strMAC))
            {
                strMAC = GetCustomerKey().Replace("-", "");
            }
            string ret = "";

            LicenseInfo li = new LicenseInfo();

            StringBuilder sb = new StringBuilder();
            // If decryption fails, the text is used as it is. Any malformed layout then ends in
            // the outer catch with an empty SerialNumber.
            strLicense = DecryptDES(strLicense, _lkey);
            sb.Append(strLicense);
            try
            {
                li.CustomerName = string.IsNullOrEmpty(wCustomerName) ? "" : DecryptDES(wCustomerName, _lkey);
                // The length before the last insertion is the total length minus one. Each removal
                // undoes the latest insertion: the same machine key character modulo the same
                // length gives the same position. The blocks therefore come out in the reverse of
                // the order GetProductKey inserted them.
                int div = strLicense.Length - 1;
                #region 获取客户端的授权文件
                ret = "";
                // The five user-limit digits were inserted last, so they are removed first, from
                // the last index to the first. Each character is prepended to rebuild the original
                // order.
                for (int i = 4; i >= 0; i--)
                {
                    int ipos = strMAC[i] % div;
                    ret = sb[ipos] + ret;
                    sb.Remove(ipos, 1);
                    div--;
                }
                try
                {
                    if (string.IsNullOrEmpty(ret))
                        li.MaxUsers = 0;
                    else
                        li.MaxUsers = Convert.ToInt16(ret);
                }
                catch (Exception)
                {
                    li.MaxUsers = 0;
                }
                ret = "";
                // Eight letters decode to the expiry digits in yyyyMMdd form. An invalid date
                // throws in the DateTime constructor and ends decoding.
                for (int i = 7; i >= 0; i--)
                {
                    int ipos = strMAC[i] % div;
                    ret = GetKeyChar(sb[ipos].ToString()) + ret;
                    sb.Remove(ipos, 1);
                    div--;
                }
                li.LicenseDays = new DateTime(int.Parse(ret.Substring(0, 4)), int.Parse(ret.Substring(4, 2)), int.Parse(ret.Substring(6, 2)));
                ret = "";
                // The four version letters are taken out only to restore the positions of the
                // earlier blocks. Their value is discarded.
                for (int i = 3; i >= 0; i--)
                {
                    int ipos = strMAC[i] % div;
                    ret = GetKeyChar(sb[ipos].ToString()) + ret;
                    sb.Remove(ipos, 1);
                    div--;
                }
                ret = "";
                for (int i = 7; i >= 0; i--)
                {
                    int ipos = strMAC[i] % div;
                    ret = GetKeyChar(sb[ipos].ToString()) + ret;
                    sb.Remove(ipos, 1);
                    div--;
                }
                // SerialDate is the issue date that GetProductKey took from the clock. LicenseInfo
                // compares it with LicenseDays to detect a lifetime license.
                li.SerialDate = new DateTime(int.Parse(ret.Substring(0, 4)), int.Parse(ret.Substring(4, 2)), int.Parse(ret.Substring(6, 2)));
                ret = "";

                // The whole machine key comes out next. It matches only if this license was built
                // for this same machine key.
                for (int i = strMAC.Length - 1; i >= 0; i--)
                {
                    int ipos = strMAC[i] % div;
                    ret = sb[ipos] + ret;
                    sb.Remove(ipos, 1);
                    div--;
                }

                // A match stores the key in dashed form, which callers compare with dashed machine
                // IDs.
                if (ret == strMAC)
                {
                    li.SerialNumber = ret = ret.Substring(0, 6) + "-" + ret.Substring(6, 6) + "-" + ret.Substring(12, 6) + "-" + ret.Substring(18, 6);
                }
                else
                {
                    li.SerialNumber = "";
                }
                // The product ID was inserted first, so its three characters come out last and are
                // prepended to ret. ret is not cleared before this loop, so SoftMode is those
                // three characters followed by the text left in ret above.
                for (int i = 2; i >= 0; i--)
                {
                    int ipos = strMAC[i] % div;
                    ret = sb[ipos] + ret;
                    sb.Remove(ipos, 1);
                    div--;
                }
                li.SoftMode = ret;
                #endregion
            }
            catch (Exception)
            {
                // Any parsing or indexing failure leaves the license marked as absent. Fields
                // already set before the failure keep their values.
                li.SerialNumber = "";
            }
            return li;
        }

        private static string GetKeyChar(string key)
        {
            // This is the inverse of LicenseFunction.GetKeyChar: each character-code band maps
            // back to one digit. Anything outside 65 to 90 decodes as "0". Only the first
            // character is read, so an empty string throws.
            int iByte = key[0];
            string strReturn = "0";
            if (iByte >= 65 & iByte <= 66)
            {
                return "0";
            }
            else
                if (iByte >= 67 & iByte <= 68)
            {
                return "1";
            }
            else
                if (iByte >= 69 & iByte <= 70)
            {
                return "2";
            }
            else
                if (iByte >= 71 & iByte <= 73)
            {
                return "3";
            }
            else
                if (iByte >= 74 & iByte <= 76)
            {
                return "4";
            }
            else
                if (iByte >= 77 & iByte <= 79)
            {
                return "5";
            }
            else
                if (iByte >= 80 & iByte <= 82)
            {
                return "6";
            }
            else
                if (iByte >= 83 & iByte <= 85)
            {
                return "7";
            }
            else
                if (iByte >= 86 & iByte <= 88)
            {
                return "8";
            }
            else
                if (iByte >= 89 & iByte <= 90)
            {
                return "9";
            }
            else
                return strReturn;
        }

        public static List<LicenseInfo> GetLocalSystemLicenseInfo(string wMacID)
        {
            // wMacID must be in dashed form, the same form GetCustomerKey returns. The match below
            // compares it with the dashed SerialNumber.
            if (string.IsNullOrEmpty(wMacID))
                wMacID = GetCustomerKey();
            string strMAC = wMacID.Replace("-", "");
            List<LicenseInfo> licenses = new List<LicenseInfo>();
            ManagerLicenseInfo ml = new ManagerLicenseInfo();

            List<tagLicenseString> licensestring = ml.GetLocalSystemLicenseInfo();

            foreach (tagLicenseString ls in licensestring)
            {
                // GetLicenseInfo applies DecryptDES again to what it receives. That call hands
                // back its input unchanged whenever decryption throws.
                string licens = DecryptDES(ls.LiInfo, _lkey);
                string cusname = ls.CuInfo;
                LicenseInfo l = GetLicenseInfo(licens, strMAC, cusname);

                // Only licenses whose embedded machine key matches are kept. Entries built for
                // another machine, or that cannot be parsed, are dropped silently.
                if (l.SerialNumber == wMacID)
                {
                    licenses.Add(l);
                }

            }
            return licenses;
        }

        /// <summary>
        /// 将授权信息及ID写到本地的系统中
        /// </summary>
        /// <param name="wLicenseInfo"></param>
        /// <param name="wMacID"></param>
        /// <param name="wCustomerName"></param>
        /// <param name="wMode"></param>
        public static void WriteLicenseInfo(string wLicenseInfo, string wMacID, string wCustomerName, string wMode)
        {
            // Only the machine ID is encrypted here. The license and customer name are stored
            // exactly as passed in.
            wMacID = EncryptDES(wMacID, _lkey);
            ManagerLicenseInfo ml = new ManagerLicenseInfo();
            ml.WriteLicenseInfo(wLicenseInfo, wMacID, wCustomerName, wMode);
        }

        #endregion

        public static int GetServerMode()
        {
            ManagerLicenseInfo ml = new ManagerLicenseInfo();
            return ml.GetServerMode();
        }

        public static string WriteServerMode(string wMode)
        {
            ManagerLicenseInfo ml = new ManagerLicenseInfo();
            ml.WriteModeInfo(wMode);
            // The key is computed after the new mode is saved, because GetServerMode reads it back
            // from the file. The returned key therefore reflects the new mode.
            string strMac = GetCustomerKey();

            return strMac;
        }
    }
}
