namespace WiFiStudio.Wlan;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using WiFiStudio.Core;

/// <summary>
/// The app's radio over the Native Wifi API (wlanapi.dll). Opening can block, so the app opens
/// it off the UI thread.
/// </summary>
public sealed class NativeWlanClient : IWlanClient
{
    private const int AccessDenied = 5, InvalidState = 5023;
    private const int AcmSource = 0x8, ScanComplete = 7, ScanFail = 8;
    private const int OpcodeCurrentConnection = 7, OpcodeChannelNumber = 8;
    // WLAN_BSS_ENTRY: its size and the offsets of the fields read from it.
    private const int BssEntrySize = 360, BssBssid = 40, BssRssi = 56, BssBeacon = 66, BssFrequency = 92, BssIeOffset = 352, BssIeSize = 356;
    // WLAN_CONNECTION_ATTRIBUTES: the association attributes start at 520.
    private const int ConnState = 0, ConnSsid = 520, ConnBssid = 560, ConnPhy = 568, ConnRx = 580, ConnTx = 584;

    private readonly IntPtr handle;
    private readonly Guid? interfaceGuid;
    private readonly WlanNotify notify;
    private TaskCompletionSource? pendingScan;
    private volatile bool locationAuthorised = true;
    private bool closed;

    public NativeWlanClient()
    {
        Check(WlanOpenHandle(2, IntPtr.Zero, out _, out handle));
        Check(WlanEnumInterfaces(handle, IntPtr.Zero, out IntPtr list));
        try
        {
            // WLAN_INTERFACE_INFO_LIST: two counts, then the entries, each starting with its GUID.
            if (Marshal.ReadInt32(list) > 0) interfaceGuid = Marshal.PtrToStructure<Guid>(list + 8);
        }
        finally { WlanFreeMemory(list); }
        // The delegate is kept in a field so it outlives the registration.
        notify = OnNotification;
        WlanRegisterNotification(handle, AcmSource, true, notify, IntPtr.Zero, IntPtr.Zero, out _);
        Location = new LocationRequest(this);
    }

    public bool LocationAuthorised => locationAuthorised;

    /// <summary>Asks Windows once for the Wi-Fi details it shows only with location access.</summary>
    public LocationRequest Location { get; }

    private string InterfaceId => interfaceGuid?.ToString("B").ToUpperInvariant() ?? "";

    public async Task<WlanScan> ScanAsync(bool trigger, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(closed, this);
        if (interfaceGuid is not { } guid) return new WlanScan([], Supported: false, Note: "No Wi-Fi interface is available.");
        if (trigger)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            pendingScan = done;
            int code = WlanScan(handle, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (code == AccessDenied) { locationAuthorised = false; return new WlanScan([], LocationAuthorised: false); }
            Check(code);
            // The driver says when the scan ends; a few seconds is the most it is given.
            if (await Task.WhenAny(done.Task, Task.Delay(4000, ct)) != done.Task)
            {
                ct.ThrowIfCancellationRequested();
                return new WlanScan([], Supported: false, Note: "The Wi-Fi scan timed out.");
            }
        }
        var networks = ReadBss(guid);
        return networks is null ? new WlanScan([], LocationAuthorised: false) : new WlanScan(networks);
    }

    public LinkSample Sample()
    {
        ObjectDisposedException.ThrowIf(closed, this);
        if (interfaceGuid is not { } guid) return new LinkSample("", false);
        int code = WlanQueryInterface(handle, ref guid, OpcodeCurrentConnection, IntPtr.Zero, out _, out IntPtr data, out _);
        if (code == InvalidState) return new LinkSample(InterfaceId, false);
        if (code == AccessDenied)
        {
            // The details are withheld; whether the link is up is still known from the interface.
            locationAuthorised = false;
            return new LinkSample(InterfaceId, WiFiGatewayFinder.Interface(InterfaceId)?.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);
        }
        Check(code);
        string ssid, bssid;
        int phy;
        double rx, tx;
        bool associated;
        try
        {
            associated = Marshal.ReadInt32(data, ConnState) == 1;
            ssid = Ssid(data + ConnSsid);
            bssid = Mac(data + ConnBssid);
            phy = Marshal.ReadInt32(data, ConnPhy);
            rx = (uint)Marshal.ReadInt32(data, ConnRx) / 1000.0;
            tx = (uint)Marshal.ReadInt32(data, ConnTx) / 1000.0;
        }
        finally { WlanFreeMemory(data); }
        locationAuthorised = true;
        if (!associated) return new LinkSample(InterfaceId, false);

        int? channel = null;
        if (WlanQueryInterface(handle, ref guid, OpcodeChannelNumber, IntPtr.Zero, out _, out IntPtr number, out _) == 0)
        {
            channel = Marshal.ReadInt32(number);
            WlanFreeMemory(number);
        }
        // The signal and the frequency come from the BSS list entry of the connected BSSID.
        var entry = ReadBss(guid)?.FirstOrDefault(n => n.Bssid == bssid);
        var (decoded, band) = entry is null ? (null, null) : Frequency.Decode(entry.FrequencyMhz);
        string? generation = phy switch
        {
            7 => "Wi-Fi 4",
            8 => "Wi-Fi 5",
            10 => band == "6" ? "Wi-Fi 6E" : "Wi-Fi 6",
            11 => "Wi-Fi 7",
            _ => null,
        };
        return new LinkSample(InterfaceId, true, ssid, bssid, entry?.Rssi, tx, channel ?? decoded, band, null, generation, rx);
    }

    /// <summary>What the driver last saw; null when Windows refuses it for want of location access.</summary>
    private List<BssNetwork>? ReadBss(Guid guid)
    {
        // dot11_BSS_type_any (3), secured or not.
        int code = WlanGetNetworkBssList(handle, ref guid, IntPtr.Zero, 3, false, IntPtr.Zero, out IntPtr list);
        if (code == AccessDenied) { locationAuthorised = false; return null; }
        Check(code);
        try
        {
            var networks = new List<BssNetwork>();
            int count = Marshal.ReadInt32(list, 4);
            for (int i = 0; i < count; i++)
            {
                IntPtr entry = list + 8 + i * BssEntrySize;
                var ies = new byte[Marshal.ReadInt32(entry, BssIeSize)];
                Marshal.Copy(entry + Marshal.ReadInt32(entry, BssIeOffset), ies, 0, ies.Length);
                networks.Add(new BssNetwork(Ssid(entry), Mac(entry + BssBssid), Marshal.ReadInt32(entry, BssRssi),
                    Marshal.ReadInt32(entry, BssFrequency) / 1000, ies, (ushort)Marshal.ReadInt16(entry, BssBeacon)));
            }
            locationAuthorised = true;
            return networks;
        }
        finally { WlanFreeMemory(list); }
    }

    private void OnNotification(IntPtr data, IntPtr context)
    {
        // WLAN_NOTIFICATION_DATA: source, then code.
        if (Marshal.ReadInt32(data) == AcmSource && Marshal.ReadInt32(data, 4) is ScanComplete or ScanFail)
            pendingScan?.TrySetResult();
    }

    /// <summary>DOT11_SSID: a length, then up to 32 bytes.</summary>
    private static string Ssid(IntPtr at)
    {
        var bytes = new byte[Math.Clamp(Marshal.ReadInt32(at), 0, 32)];
        Marshal.Copy(at + 4, bytes, 0, bytes.Length);
        return Encoding.UTF8.GetString(bytes);
    }

    private static string Mac(IntPtr at)
    {
        var bytes = new byte[6];
        Marshal.Copy(at, bytes, 0, 6);
        return string.Join(":", bytes.Select(b => b.ToString("x2")));
    }

    private static void Check(int code)
    {
        if (code != 0) throw new Win32Exception(code);
    }

    public void Dispose()
    {
        if (closed) return;
        closed = true;
        WlanCloseHandle(handle, IntPtr.Zero);
    }

    public sealed class LocationRequest(NativeWlanClient client)
    {
        /// <summary>Reading the BSS list is what makes Windows show its location prompt to a desktop app.</summary>
        public Task RequestOnceAsync() => Task.Run(() =>
        {
            if (client.interfaceGuid is { } guid) client.ReadBss(guid);
        });
    }

    private delegate void WlanNotify(IntPtr data, IntPtr context);

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(int clientVersion, IntPtr reserved, out int negotiatedVersion, out IntPtr clientHandle);
    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);
    [DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);
    [DllImport("wlanapi.dll")]
    private static extern int WlanScan(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr ssid, IntPtr ieData, IntPtr reserved);
    [DllImport("wlanapi.dll")]
    private static extern int WlanGetNetworkBssList(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr ssid, int bssType,
        bool securityEnabled, IntPtr reserved, out IntPtr bssList);
    [DllImport("wlanapi.dll")]
    private static extern int WlanQueryInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opCode, IntPtr reserved,
        out int dataSize, out IntPtr data, out int valueType);
    [DllImport("wlanapi.dll")]
    private static extern int WlanRegisterNotification(IntPtr clientHandle, int source, bool ignoreDuplicate, WlanNotify callback,
        IntPtr context, IntPtr reserved, out int previousSource);
    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr memory);
}
