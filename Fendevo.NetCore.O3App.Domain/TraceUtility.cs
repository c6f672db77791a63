using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;
using Fendevo.NetCore.O3App.Shared;
using Constants=Fendevo.NetCore.O3App.Shared.Constants;
using System.Linq;
using System.Net;
namespace Fendevo.NetCore.O3App.Domain {
    public static class TraceUtility {
        /// <summary>
        ///*** Generate AgentId: 生成应用唯一ID
        /// </summary>
        public static string GenerateAgentId() {
            var ipv4 = IpHelper.GetIPv4().NullOrEmpty2Default("127.0.0.1");
            if (!IPAddress.TryParse(ipv4, out var address)) {
                address = Dns.GetHostEntry(ipv4).AddressList.First();
            }
            var md5 = new MD5CryptoServiceProvider().ComputeHash(Encoding.Default.GetBytes(Constants.AppNames.Self));
            var id = new StringBuilder();
            foreach (var t in md5) {
                // Bytes are written in hex with no zero padding, so 0x0a gives "a" and the string
                // may be under 32 characters.
                id.Append(t.ToString("x").PadLeft(1, '0'));
            }
            const int lastLength = 6;
            var md5str = id.ToString();
            var start = md5str.Length > lastLength ? md5str.Length - lastLength : 0;
            var length = md5str.Length < lastLength ? md5str.Length : lastLength;
            return $"{address}_{md5str.Substring(start, length)}";
        }
    }
}
