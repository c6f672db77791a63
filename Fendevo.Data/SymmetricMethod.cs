/*
 * Encrypts and decrypts short strings, such as stored passwords, with AES. Both methods use one
 * fixed key and IV, so Decrypt reverses Encrypt and the same plaintext always produces the same
 * Base64 text. Both methods catch every exception and return their input unchanged, so callers
 * never see a failure, and DBConnectionInfo can pass a plain-text Pwd through Decrypt.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fendevo.Data
{
    /// <summary>
    /// 对称加密：存储的密码（SYS_LOGINUSER.PR_PASSWORD、DB配置文件的密码）以 AES 加密后的 Base64 文本保存
    /// </summary>
    public static class SymmetricMethod
    {
        /// <summary>
        /// Built once from ASCII text and shared by both methods. Changing Key or IV stops values
        /// stored earlier from decrypting back to their plaintext.
        /// </summary>
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("DATA-SYMMETRIC-KEY-0123456789ABC");
        /// <summary>
        /// AES requires an IV of exactly 16 bytes, its block size, or CreateEncryptor and
        /// CreateDecryptor throw.
        /// </summary>
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("DATA-SYMMETRIC-V");

        /// <summary>
        /// 加密，返回 Base64 文本；加密失败时返回原文
        /// </summary>
        public static string Encrypt(string Source)
        {
            // A null Source makes GetBytes throw, so the catch returns null.
            try
            {
                // Aes.Create defaults to CBC with PKCS7 padding, so the output is rounded up to
                // whole 16-byte blocks. For example, 5 UTF-8 bytes become 16 bytes, which is 24
                // Base64 characters, and exactly 16 bytes gain a full extra block of padding.
                using (Aes aes = Aes.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(Source);
                    return Convert.ToBase64String(aes.CreateEncryptor(Key, IV).TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
            catch
            {
                return Source;
            }
        }

        /// <summary>
        /// 解密 Encrypt 的结果；不是加密文本时返回原文
        /// </summary>
        public static string Decrypt(string Source)
        {
            // Text that is not Base64 throws FormatException, and bad padding throws
            // CryptographicException. Both fall back to returning Source, so plain text passes
            // through unchanged and null comes back as null.
            try
            {
                using (Aes aes = Aes.Create())
                {
                    byte[] bytes = Convert.FromBase64String(Source);
                    // Decodes the bytes as UTF-8, which mirrors the encoding used in Encrypt.
                    return Encoding.UTF8.GetString(aes.CreateDecryptor(Key, IV).TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
            catch
            {
                return Source;
            }
        }
    }
}
