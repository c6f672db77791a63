/*
 * Picks the first IPv4 unicast address found on any network interface that is up and is not
 * loopback.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Fendevo.NetCore.O3App.Shared
{
    public static class IpHelper
    {
        /// <summary>
        /// 本机第一个已启用的非回环网卡的 IPv4 地址，没有时为空串
        /// </summary>
        public static string GetIPv4()
        {
            // Order follows the interface enumeration order. Interfaces with only IPv6 addresses
            // are passed over, and when nothing qualifies the result is an empty string.
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return address?.ToString() ?? string.Empty;
        }
    }
}
