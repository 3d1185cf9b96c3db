/*
 * Reports whether any active TCP listener uses the given port on the IPv4 or IPv6 wildcard or
 * loopback address. A listener bound to any other specific address is ignored.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace CdbIngestService.Helpers;

public static class TcpIpHelper
{
  public static bool IsTcpPortInUse(int port)
  {
    IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
    IPEndPoint[] listeners = props.GetActiveTcpListeners();

    return listeners.Any(ep =>
        ep.Port == port &&
        (ep.Address.Equals(IPAddress.Any)
            || ep.Address.Equals(IPAddress.IPv6Any)
            || ep.Address.Equals(IPAddress.Loopback)
            || ep.Address.Equals(IPAddress.IPv6Loopback)));
  }
}
