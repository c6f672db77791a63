/*
 * Builds product license keys. It starts from a fresh uppercase GUID and inserts the product ID,
 * the machine key, today's date, a version code, the expiry date and the user limit into it. Each
 * insert position comes from a character of the machine key, modulo the current length. Digits are
 * hidden as random letters from a fixed band per digit, and SecurityManage.GetKeyChar reverses
 * that mapping. GetDays produces the eight-digit expiry string that is passed to GetProductKey as
 * Days.
 */
using System;
using System.Text;
using Fendevo.Data;

namespace Fendevo.NetCore.O3App.WebApi
{
    static class LicenseFunction
    {
        /// <summary>
        /// 获取软件版本号
        /// </summary>
        /// <param name="Ver1">主版本号</param>
        /// <param name="Ver2">副版本</param>
        /// <returns></returns>
        public static string GetVer(int Ver1, int Ver2)
        {
            // Each part is padded to two digits, so the result is always four letters. For
            // example, GetVer(7, 0) encodes the digits 0, 7, 0, 0; a part of 100 or more keeps
            // only its first two digits.
            string org = Ver1.ToString().PadLeft(2, '0');
            string org2 = Ver2.ToString().PadLeft(2, '0');
            string retS = "";
            retS += GetKeyChar(org.Substring(0, 1));
            retS += GetKeyChar(org.Substring(1, 1));
            retS += GetKeyChar(org2.Substring(0, 1));
            retS += GetKeyChar(org2.Substring(1, 1));
            return retS;
        }
        /// <summary>
        /// 获取到期日期
        /// </summary>
        /// <param name="wKey"></param>
        /// <param name="wPDate"></param>
        /// <returns></returns>
        public static string GetDays(string wKey, DateTime wPDate)
        {
            DateTime wToday = DateTime.Today;

            // Keys A, B and C count one, two or three years from today. Key F uses a fixed
            // far-future date. Key E, and any key not listed, keeps the date passed in.
            switch (wKey)
            {
                case "A":
                    wPDate = wToday.AddYears(1);
                    break;
                case "B":
                    wPDate = wToday.AddYears(2);
                    break;
                case "C":
                    wPDate = wToday.AddYears(3);
                    break;
                case "E":
                    break;
                case "F":
                    wPDate = new DateTime(2099, 12, 31);
                    break;
            }
            // The output is always eight digits: a four-digit year, then a two-digit month and a
            // two-digit day.
            string strYear = wPDate.Year.ToString().PadLeft(4, '0');
            string strMonth = wPDate.Month.ToString().PadLeft(2, '0');
            string strDay = wPDate.Day.ToString().PadLeft(2, '0');
            return strYear + strMonth + strDay;
        }

        private static string GetKeyChar(string key)
        {
            // If the input is not a single digit, the result stays at code 65.
            int iChar = 65;
            switch (key)
            {
                case "0":
                    // Random.Next excludes its upper bound. So "0" always gives 65, "3" gives 71
                    // or 72, and "9" always gives 89. Every result lies inside the band that
                    // SecurityManage.GetKeyChar decodes back to the same digit.
                    iChar = GetSeed(65, 66);
                    break;
                case "1":
                    iChar = GetSeed(67, 68);
                    break;
                case "2":
                    iChar = GetSeed(69, 70);
                    break;
                case "3":
                    iChar = GetSeed(71, 73);
                    break;
                case "4":
                    iChar = GetSeed(74, 76);
                    break;
                case "5":
                    iChar = GetSeed(77, 79);
                    break;
                case "6":
                    iChar = GetSeed(80, 82);
                    break;
                case "7":
                    iChar = GetSeed(83, 85);
                    break;
                case "8":
                    iChar = GetSeed(86, 88);
                    break;
                case "9":
                    iChar = GetSeed(89, 90);
                    break;
                default:
                    break;
            };
            return Convert.ToChar(iChar).ToString();
        }

        private static int GetSeed(int fromN, int toN)
        {
            DateTime TS;
            TS = new DateTime();
            TS = DateTime.Now;
            // A new generator is seeded from the current millisecond on every call. Calls made
            // within the same millisecond therefore return the same value.
            Random ram = new Random(TS.Millisecond);
            return ram.Next(fromN, toN);
        }

        /// <summary>
        /// 获取产品许可码
        /// </summary>
        /// <param name="ProID"></param>
        /// <param name="Days"></param>
        /// <param name="MacKey"></param>
        /// <returns></returns>
        public static string GetProductKey(string ProID, string Days, string MacKey, int MaxUsers)
        {
            //包含产品ID、到期日期、授权类型

            string ProVer = GetVer(7, 00);
            // The machine key with dashes removed drives every insert position. It needs at least
            // as many characters as ProID and at least eight, or indexing throws.
            string wMacKey = MacKey.Replace("-", "");
            string _PKey = System.Guid.NewGuid().ToString().ToUpper();
            StringBuilder sb1 = new StringBuilder();
            sb1.Append(_PKey);
            // The length is tracked by hand and kept equal to sb1.Length. A GUID string is 36
            // characters, so if the first machine key character has code 65, the first ProID
            // character goes in at 65 % 36 = 29.
            int iLengnth = _PKey.Length;
            for (int i = 0; i < ProID.Length; i++)
            {
                // Each insert uses the position taken modulo the length before that insert. The
                // decoder works with the same machine key and the same shrinking length, so it can
                // remove the characters in exact reverse order.
                int ipos = wMacKey[i] % iLengnth;
                sb1.Insert(ipos, ProID[i]);
                iLengnth = iLengnth + 1;
            }
            for (int i = 0; i < wMacKey.Length; i++)
            {
                int ipos = wMacKey[i] % iLengnth;
                sb1.Insert(ipos, wMacKey[i]);
                iLengnth = iLengnth + 1;
            }
            // The issue date is today's date in yyyyMMdd form, hidden as eight letters. The
            // decoder reads it back as SerialDate.
            string strSys = System.DateTime.Now.Year.ToString().PadLeft(4, '0') + System.DateTime.Now.Month.ToString().PadLeft(2, '0') +
                System.DateTime.Now.Day.ToString().PadLeft(2, '0');

            for (int i = 0; i < strSys.Length; i++)
            {
                int ipos = wMacKey[i] % iLengnth;
                sb1.Insert(ipos, GetKeyChar(strSys[i].ToString()));
                iLengnth = iLengnth + 1;
            }
            for (int i = 0; i < ProVer.Length; i++)
            {
                int ipos = wMacKey[i] % iLengnth;
                sb1.Insert(ipos, ProVer[i]);
                iLengnth = iLengnth + 1;
            }
            // Days is expected to be the eight-digit string from GetDays. The decoder reads
            // exactly eight characters here and parses them as LicenseDays.
            for (int i = 0; i < Days.Length; i++)
            {
                int ipos = wMacKey[i] % iLengnth;
                sb1.Insert(ipos, GetKeyChar(Days[i].ToString()));
                iLengnth = iLengnth + 1;
            }
            // The user limit is zero-padded to at least five digits, and TypeExtend.Left is
            // applied with length 5. For example, 50 becomes "00050". The decoder pulls out
            // exactly five characters.
            string tMaxU = TypeExtend.Left(MaxUsers.ToString().PadLeft(5, '0'),5);
            for (int i = 0; i < tMaxU.Length; i++)
            {
                int ipos = wMacKey[i] % iLengnth;
                sb1.Insert(ipos, tMaxU[i]);
                iLengnth = iLengnth + 1;
            }

            return sb1.ToString();
        }
    }
}
