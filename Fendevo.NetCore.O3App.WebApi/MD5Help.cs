/*
 * Hashes the UTF-8 bytes of the source with MD5 and writes each 4-bit half of each byte as one
 * character of hStrText. The result is always 32 characters long, and hStrText needs at least 16
 * characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fendevo.NetCore.O3App.WebApi
{
    public static class MD5Help
    {
        private const String MD5Key = "YOUR-16-CHAR-KEY";
        public static string MD5Encrypt(string source, String hStrText = MD5Key)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] fromData = md5.ComputeHash(Encoding.UTF8.GetBytes(source));
            string targetData = string.Empty;
            for (int i = 0; i < fromData.Length; i++)
            {
                // For example, byte 0x3A gives a high half of 3 and a low half of 10. It is
                // therefore written as hStrText[3] followed by hStrText[10].
                int hbit = 15 & (fromData[i] >> 4);
                int lbit = 15 & fromData[i];
                targetData += hStrText.Substring(hbit, 1) + hStrText[lbit];
            };
            return targetData;
        }
    }
}
