/*
 * Hashes the UTF-8 bytes of a string with MD5 and writes each digest byte as two characters taken
 * from a 16-character table, so the result is always 32 characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Fendevo.NetCore.O3App
{
    public static class MD5Help
    {
        /// <summary>
        /// 哈希结果的编码字符表
        /// </summary>
        private const string MD5Key = "r16TD&*~12{]?[+3";

        public static string MD5Encrypt(string source, string hStrText = MD5Key)
        {
            //MD5
            MD5 md5 = new MD5CryptoServiceProvider();
            //md5加密
            byte[] hBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(source));
            //Hash 终值
            string hStrHashMd5 = string.Empty;
            for (int i = 0; i < hBytes.Length; i++)
            {
                //取高4位
                int hValue = (hBytes[i] >> 4) & 0x0F;
                //取低4位值  
                int hValue2 = hBytes[i] & 15;
                // Each nibble (0–15) indexes the table, so a custom hStrText needs at least 16
                // characters or indexing throws; e.g. byte 0xA3 adds hStrText[10] and then
                // hStrText[3].
                hStrHashMd5 += hStrText.Substring(hValue, 1) + hStrText[hValue2].ToString();
            }
            return hStrHashMd5;
        }
    }
}
