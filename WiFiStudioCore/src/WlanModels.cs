using System.Collections.Generic;

namespace WiFiStudio.Core
{
    /// <summary>
    /// One reading of the radio this PC is using now.
    /// The fields the driver does not report stay null.
    /// </summary>
    public record LinkSample(
        string Interface,
        bool Associated,
        string? Ssid = null,
        string? Bssid = null,
        int? Rssi = null,
        double? TxRateMbps = null,
        int? Channel = null,
        string? Band = null,
        int? ChannelWidthMhz = null,
        string? Phy = null,
        double? RxRateMbps = null);

    /// <summary>One network the radio heard.</summary>
    public record BssNetwork(
        string Ssid,
        string Bssid,
        int Rssi,
        int FrequencyMhz,
        byte[] InformationElements,
        ushort BeaconInterval = 0,
        string? Security = null,
        string? Phy = null);

    /// <summary>One scan, as the radio reported it.</summary>
    public record WlanScan(
        IReadOnlyList<BssNetwork> Networks,
        bool Supported = true,
        bool LocationAuthorised = true,
        string? Note = null);
}
