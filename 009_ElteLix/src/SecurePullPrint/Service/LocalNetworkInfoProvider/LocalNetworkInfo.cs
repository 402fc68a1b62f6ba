using System.Net;

namespace ElteLix.SecurePullPrint.Service.LocalNetworkInfoProvider
{
    /// <summary>
    /// One connected network of this machine: its interface address, gateway and Wi-Fi name (null
    /// when wired or unknown).
    /// </summary>
    public class LocalNetworkInfo
    {
        public string InterfaceName { get; set; }

        public IPAddress LocalIpAddress { get; set; }

        public IPAddress Gateway { get; set; }

        public string WifiSsid { get; set; }

        public override string ToString() => $"{InterfaceName} ip:{LocalIpAddress} gateway:{Gateway} ssid:{WifiSsid}";
    }
}
