using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Shared
{
    internal static class NetUtil
    {
        // NetworkInterface.GetIsNetworkAvailable() answers true on Mono even where only loopback
        // is up, so the interfaces themselves are looked at.
        public static bool IsInternetConnectionAvailable()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(networkInterface =>
                       (networkInterface.OperationalStatus == OperationalStatus.Up) &&
                       (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                       (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel));
        }

        public static byte[] DownloadFile(string url)
        {
            using (var webClient = new WebClient())
                return webClient.DownloadData(url);
        }
    }
}
