namespace WiFiStudio.Wlan;

using System.Net.NetworkInformation;
using Microsoft.Win32;
using WiFiStudio.Core;

/// <summary>The DNS servers of a Wi-Fi interface, and the address to ask them from.</summary>
public static class WifiDns
{
    private const string Tcpip = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
    private const string Tcpip6 = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\";

    /// <summary>
    /// The servers the connection supplies, then the ones set by hand. Windows keeps both per
    /// interface in the registry; elsewhere the interface's own list counts as supplied.
    /// </summary>
    public static (List<string> Supplied, List<string> Configured) Read(string? interfaceId)
    {
        if (!OperatingSystem.IsWindows())
            return (WiFiGatewayFinder.Interface(interfaceId)?.GetIPProperties().DnsAddresses.Select(a => a.ToString()).ToList() ?? [], []);
        var supplied = new List<string>();
        var configured = new List<string>();
        using (var v4 = Registry.LocalMachine.OpenSubKey(Tcpip + interfaceId))
        {
            supplied.AddRange(DnsMeasure.SplitServers(v4?.GetValue("DhcpNameServer") as string));
            configured.AddRange(DnsMeasure.SplitServers(v4?.GetValue("NameServer") as string));
        }
        using (var v6 = Registry.LocalMachine.OpenSubKey(Tcpip6 + interfaceId))
        {
            supplied.AddRange(DnsMeasure.Ipv6Blob(v6?.GetValue("Dhcpv6DNSServers") as byte[]));
            configured.AddRange(DnsMeasure.SplitServers(v6?.GetValue("NameServer") as string));
        }
        return (supplied, configured);
    }

    public static System.Net.IPAddress? BindAddress(string? interfaceId, string server) =>
        DnsMeasure.ChooseBind(server, WiFiGatewayFinder.Interface(interfaceId)?.GetIPProperties().UnicastAddresses.Select(u => u.Address.ToString()));

    public static string? ActiveInterfaceId() =>
        NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
            n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.OperationalStatus == OperationalStatus.Up)?.Id;
}
