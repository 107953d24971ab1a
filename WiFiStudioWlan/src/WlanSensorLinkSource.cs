/*
 * Reads the current link once from IWlanClient and converts it to a SensorLink. Without location
 * permission, an associated link keeps only the connected flag, interface name and denied flag.
 * RSSI, BSSID, channel, band, SSID, frequency and rates all become null.
 */
namespace WiFiStudio.Wlan;

using WiFiStudio.Core;

/// <summary>The unattended collector's standing where Core cannot reach the API.</summary>
public sealed class WlanSensorLinkSource : ISensorLinkSource
{
    private readonly IWlanClient wlan;
    public WlanSensorLinkSource(IWlanClient wlan) => this.wlan = wlan;

    public SensorLink Read()
    {
        LinkSample? sample;
        try { sample = wlan.Sample(); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or ObjectDisposedException)
        { return new SensorLink(false, null, null, null, null, null, null, null, null, null, false); }
        if (sample is null) return new SensorLink(false, null, null, null, null, null, null, null, null, null, !wlan.LocationAuthorised);

        bool denied = !wlan.LocationAuthorised;
        // Frequency is computed only when both channel and band are present. Results outside
        // 2300–7200 MHz are dropped to null.
        int? mhz = sample.Channel is null || sample.Band is null ? null : Frequency.Encode(sample.Channel.Value, sample.Band);
        if (mhz is < 2300 or > 7200) mhz = null;
        // A sample that is not associated keeps only the interface name and the denied flag.
        if (!sample.Associated) return new SensorLink(false, null, null, null, null, null, null, null, null, sample.Interface, denied);

        return new SensorLink(
            true,
            denied ? null : sample.Rssi,
            denied ? null : sample.Bssid,
            denied ? null : sample.Channel,
            denied ? null : sample.Band,
            denied ? null : sample.Ssid,
            denied ? null : mhz,
            denied ? null : sample.TxRateMbps,
            denied ? null : sample.RxRateMbps,
            sample.Interface,
            denied);
    }
}
