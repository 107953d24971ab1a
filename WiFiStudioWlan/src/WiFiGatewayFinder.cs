namespace WiFiStudio.Wlan;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using WiFiStudio.Core;

/// <summary>An interface's IPv4 gateway and address, by its NetworkInterface.Id.</summary>
public sealed class WiFiGatewayFinder : IGatewayFinder
{
    public string? Find(string interfaceId) =>
        Interface(interfaceId)?.GetIPProperties().GatewayAddresses.Select(gateway => gateway.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any))?.ToString();

    public static IPAddress? Source(string interfaceId) =>
        Interface(interfaceId)?.GetIPProperties().UnicastAddresses.Select(unicast => unicast.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);

    /// <summary>
    /// Ids compare without case; a null or empty id gives null without enumerating interfaces.
    /// </summary>
    internal static NetworkInterface? Interface(string? interfaceId) =>
        string.IsNullOrEmpty(interfaceId) ? null
            : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => string.Equals(n.Id, interfaceId, StringComparison.OrdinalIgnoreCase));
}
