/*
 * Measures the current Wi-Fi link and builds scan results, each returned as a JSON-style
 * dictionary. MeasureEngine holds the shared RadioLease for the whole dwell window. During that
 * window it samples the link about once a second and pings the gateway and two public resolvers in
 * parallel, then summarises RSSI and roaming. ScanService runs one scan at a time and reuses its
 * last result for 10 seconds. While a measurement holds the lease, it returns a busy payload
 * instead. ScanPayloadBuilder turns a raw scan into per-network entries, using VendorLookup to
 * name each BSSID's vendor.
 */
using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Text;

namespace WiFiStudio.Core;

public sealed class MeasureEngine : IMeasureEngine
{
    private readonly IWlanClient wlan;
    private readonly IGatewayFinder gateway;
    private readonly IPingSampler pinger;
    private readonly IClock clock;
    private readonly string deviceId;
    private readonly RadioLease radio;

    public MeasureEngine(IWlanClient wlan, IGatewayFinder gateway, IPingSampler pinger, IClock clock, string deviceId, RadioLease radio)
    {
        this.wlan = wlan;
        this.gateway = gateway;
        this.pinger = pinger;
        this.clock = clock;
        this.deviceId = deviceId;
        this.radio = radio;
    }

    public string AppVersion => ProductInfo.Version;
    public bool LocationAuthorised => wlan.LocationAuthorised;
    public bool IsBusy => radio.Measuring;

    /// <summary>
    /// Any failure after the lease is taken becomes a 500 "measureFailed" result, except
    /// cancellation by the caller's token, which propagates.
    /// </summary>
    public async Task<MeasureResult> MeasureAsync(int dwellMs, string requestId, CancellationToken ct)
    {
        // If acquisition fails the method returns before the try, so nothing is released; from
        // here on the finally releases the lease on every exit, including the validation returns
        // below.
        if (!radio.TryAcquire(true)) return MeasureResult.Error(409, "busy");
        try
        {
            // An out-of-range dwell is reported as measureFailed, not as a separate client error.
            if (dwellMs < 3000 || dwellMs > 15000) return MeasureResult.Error(500, "measureFailed");
            var first = wlan.Sample();
            // The first sample's interface name is also the one every ping leg is bound to.
            if (first?.Associated != true || string.IsNullOrEmpty(first.Interface)) return MeasureResult.Error(422, "notOnWiFi");
            var localEndpoint = gateway.Find(first.Interface);
            var started = clock.Now;
            var start = clock.Milliseconds;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Pings and the final wait get a grace period past the dwell, e.g. 5000 ms dwell gives
            // a 7500 ms deadline, still cut short by the caller's token.
            deadline.CancelAfter(dwellMs + 2500);
            // Example: 5000 ms dwell gives 25 pings, 3000 ms gives 15.
            var count = Math.Max(10, dwellMs / 200);
            // A leg that hits the deadline or throws anything but cancellation yields null, so one
            // failed target does not fail the measurement.
            async Task<PingLeg?> Leg(string target)
            {
                try { return await pinger.PingAsync(target, count, 200, 1000, first!.Interface!, deadline.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
                catch (Exception exception) when (exception is not OperationCanceledException) { return null; }
            }
            // Without a gateway address the local leg is an already-completed null.
            var localTask = localEndpoint is null ? Task.FromResult<PingLeg?>(null) : Leg(localEndpoint);
            var cloudflareTask = Leg("1.1.1.1");
            var quad9Task = Leg("9.9.9.9");
            var samples = new List<LinkSample> { first };
            // Each wait targets start plus a whole-second offset, so slow samples don't push later
            // ones back; a 5000 ms dwell samples at 1, 2, 3 and 4 s, plus the first sample, and
            // null samples are dropped.
            for (var offset = 1000; offset < dwellMs; offset += 1000)
            {
                await clock.DelayAsync((int)Math.Max(0, start + offset - clock.Milliseconds), ct);
                var sample = wlan.Sample();
                if (sample is not null) samples.Add(sample);
            }
            await clock.DelayAsync((int)Math.Max(0, start + dwellMs - clock.Milliseconds), ct);
            var ended = clock.Now;
            // If the ping legs outlast the deadline this throws cancellation, which the outer
            // handler maps to measureFailed when the caller did not cancel.
            await Task.WhenAll(localTask, cloudflareTask, quad9Task).WaitAsync(deadline.Token);
            var link = samples.Where(s => s.Associated && s.Interface is not null).ToArray();
            // Only negative RSSI readings count; with none left the result is notOnWiFi even
            // though the first sample was associated.
            var rssi = link.Where(s => s.Rssi is < 0).Select(s => s.Rssi!.Value).ToArray();
            if (rssi.Length == 0 || link.Length == 0) return MeasureResult.Error(422, "notOnWiFi");
            // The last associated sample supplies the interface, rate, channel, band and width.
            var summary = link[^1];
            var locationAuthorised = LocationAuthorised;
            // SSID and BSSIDs are reported only with location permission; BSSIDs are lower-cased
            // and must be six colon-separated hex octets.
            var ssid = locationAuthorised ? link.Select(s => s.Ssid).LastOrDefault(s => s is not null) : null;
            var bssids = locationAuthorised ? link.Select(s => s.Bssid?.ToLowerInvariant()).Where(s => s is not null && Regex.IsMatch(s, "\\A[0-9a-f]{2}(:[0-9a-f]{2}){5}\\z")).Select(s => s!).ToArray() : [];
            var uniqueBssids = bssids.Distinct().ToArray();
            // observedAt is the window midpoint, e.g. a window from 10:00:00.000 to 10:00:06.000
            // gives 10:00:03.000; more than one distinct BSSID marks the window as roamed.
            var snapshot = Json.Obj(("supported", true), ("status", "complete"), ("sessionId", requestId), ("device", Json.Obj(("id", deviceId), ("name", ProductInfo.Name), ("kind", "survey-computer"))), ("interface", summary.Interface), ("ssid", ssid), ("bssid", bssids.LastOrDefault()), ("observedAt", FormatTime(started + (ended - started) / 2)), ("window", Json.Obj(("startedAt", FormatTime(started)), ("endedAt", FormatTime(ended)))), ("speedtest", null), ("quality", Json.Obj(("roamed", uniqueBssids.Length > 1))));
            if (localTask.Result is not null) snapshot["local"] = localTask.Result.Encode();
            // Only the better of the two resolver legs is reported as internet.
            var internet = PingLeg.Better(cloudflareTask.Result, quad9Task.Result);
            if (internet is not null) snapshot["internet"] = internet.Encode();
            // Example: readings -60, -55 and -70 give mean -61.7, min -70, max -55 and spreadDb
            // 15; a non-positive or non-finite tx rate becomes null.
            var linkPayload = Json.Obj(("samples", rssi.Length), ("rssi", Json.Obj(("mean", PingLeg.Round(rssi.Average(), 1)), ("min", rssi.Min()), ("max", rssi.Max()), ("spreadDb", rssi.Max() - rssi.Min()))),
                ("noiseDbm", null), ("txRateMbps", summary.TxRateMbps is > 0 and var tx && double.IsFinite(tx) ? tx : null), ("channel", summary.Channel is > 0 ? summary.Channel : null), ("band", summary.Band is "2.4" or "5" or "6" ? summary.Band : null), ("channelWidthMhz", summary.ChannelWidthMhz is > 0 ? summary.ChannelWidthMhz : null), ("phy", summary.Phy), ("ssid", ssid), ("bssidsSeen", uniqueBssids));
            return new MeasureResult(200, Json.Obj(("service", "wifi-studio-measure"), ("version", 1), ("snapshot", snapshot), ("link", linkPayload), ("app", Json.Obj(("version", AppVersion)))));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return MeasureResult.Error(500, "measureFailed"); }
        catch (Exception exception) when (exception is not OperationCanceledException) { return MeasureResult.Error(500, "measureFailed"); }
        finally { radio.Release(); }
    }
    /// <summary>
    /// Millisecond precision with a literal Z suffix, formatted from the value's own clock fields.
    /// </summary>
    internal static string FormatTime(DateTimeOffset value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
}

/// <summary>
/// Maps the first three octets of a BSSID to a vendor name read from a CSV with a header row.
/// </summary>
public sealed class VendorLookup
{
    private readonly Dictionary<string, string> vendors = new(StringComparer.OrdinalIgnoreCase);

    public VendorLookup(Stream? csv = null)
    {
        // Without a supplied stream the embedded resource is read; disposing the reader also
        // closes a caller-supplied stream.
        using var reader = new StreamReader(csv ?? typeof(VendorLookup).Assembly.GetManifestResourceStream("WiFiStudio.Core.oui.csv")!);
        reader.ReadLine();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            // A small quote-aware splitter: commas inside quotes stay in the field, and a doubled
            // quote inside a quoted field yields one quote.
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (ch == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else if (ch == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
                else field.Append(ch);
            }
            fields.Add(field.ToString());
            // Rows need at least three fields; column two is the key and column three the vendor,
            // and a later duplicate key overwrites the earlier one.
            if (fields.Count >= 3) vendors[fields[1]] = fields[2];
        }
    }

    /// <summary>
    /// Example: "aa:bb:cc:11:22:33" looks up "aabbcc", case-insensitively; input shorter than six
    /// hex digits after removing colons throws.
    /// </summary>
    public string? Find(string bssid) => vendors.GetValueOrDefault(bssid.Replace(":", "").Substring(0, 6));
}

public static class ScanPayloadBuilder
{
    /// <summary>
    /// Each name must be a key in every network entry, because the capability map indexes entries
    /// by these names.
    /// </summary>
    public static readonly string[] CapabilityFields =
    [
        "rssi", "channel", "bssid", "security", "phy", "minBasicRateMbps", "clients", "channelUtilPct", "channelWidthMhz",
        "vendor", "countryCode", "noiseDbm", "snrDb", "maxRateMbps", "streams", "pmf", "beaconIntervalMs", "dtimPeriod", "centerChannel"
    ];

    public static Dictionary<string, object?> Build(WlanScan scan, LinkSample? link, DateTimeOffset started, int duration, bool triggered, VendorLookup vendors)
    {
        // Missing location permission is checked first, so it wins over an unsupported interface.
        if (!scan.LocationAuthorised) return Json.Obj(("supported", false), ("networks", Array.Empty<object?>()), ("note", ProductInfo.LocationNote));
        if (!scan.Supported) return Json.Obj(("supported", false), ("networks", Array.Empty<object?>()), ("note", scan.Note ?? "No Wi-Fi interface is available."));

        var networks = new List<Dictionary<string, object?>>();
        var seen = new HashSet<string>();
        foreach (var network in scan.Networks)
        {
            var bssid = network.Bssid.ToLowerInvariant();
            // Entries are skipped for a malformed BSSID, a repeat of one already kept (first
            // occurrence wins) or a non-negative RSSI.
            if (!Regex.IsMatch(bssid, "\\A[0-9a-f]{2}(:[0-9a-f]{2}){5}\\z") || !seen.Add(bssid) || network.Rssi >= 0) continue;
            var (channel, band) = Frequency.Decode(network.FrequencyMhz);
            var beacon = InformationElements.Parse(network.InformationElements, channel, band);
            var ssid = string.IsNullOrEmpty(network.Ssid) ? null : network.Ssid;
            // Beacon values take precedence over what the radio reports, and the details text says
            // which source supplied them.
            var phy = beacon.Phy ?? network.Phy;
            var security = beacon.Security ?? network.Security;
            // Beacon interval arrives in 802.11 time units of 1.024 ms, so 100 becomes 102.4 ms.
            networks.Add(Json.Obj(
                ("ssid", ssid), ("hidden", ssid is null), ("bssid", bssid), ("rssi", network.Rssi), ("rssiDerived", false),
                ("channel", channel), ("band", band), ("current", bssid == link?.Bssid?.ToLowerInvariant()), ("phy", phy), ("phyDetails", phy is null ? null : beacon.Phy is null ? "Radio advertises " + phy + "." : "Beacon advertises " + phy + " for this radio."),
                ("security", security), ("securityDetails", security is null ? null : beacon.Security is null ? "Radio advertises " + security + "." : "Beacon advertises " + security + " for this radio."),
                ("minBasicRateMbps", beacon.MinBasicRateMbps), ("basicRatesMbps", beacon.BasicRatesMbps),
                ("roamingR", beacon.RoamingR), ("roamingK", beacon.RoamingK), ("roamingV", beacon.RoamingV), ("channelUtilPct", beacon.ChannelUtilPct), ("clients", beacon.Clients),
                ("channelWidthMhz", beacon.ChannelWidthMhz), ("centerChannel", beacon.CenterChannel), ("vendor", vendors.Find(bssid)), ("countryCode", beacon.CountryCode),
                ("noiseDbm", null), ("snrDb", null), ("maxRateMbps", beacon.MaxRateMbps), ("streams", beacon.Streams),
                ("fastRoaming", Json.Obj(("r", beacon.RoamingR), ("k", beacon.RoamingK), ("v", beacon.RoamingV))), ("pmf", beacon.Pmf),
                ("beaconIntervalMs", network.BeaconInterval > 0 ? network.BeaconInterval * 1.024 : null), ("dtimPeriod", beacon.DtimPeriod)));
        }
        // The current network is the kept entry matching the associated link's BSSID; if that
        // BSSID was filtered out there is no link payload.
        var current = (link?.Associated ?? false) ? networks.FirstOrDefault(n => Equals(n["bssid"], link!.Bssid?.ToLowerInvariant())) : null;
        Dictionary<string, object?>? linkPayload = null;
        if (current is not null)
        {
            linkPayload = Json.Obj(("bssid", link!.Bssid!.ToLowerInvariant()), ("ssid", current["ssid"]), ("channel", link.Channel), ("rssi", link.Rssi is < 0 ? link.Rssi : null), ("noiseDbm", null), ("txRateMbps", link.TxRateMbps is > 0 ? link.TxRateMbps : null), ("phy", link.Phy), ("channelWidthMhz", link.ChannelWidthMhz));
        }
        // A capability is true when at least one network has a non-null value for it; the
        // following aliases copy four of them under alternate names.
        var capabilities = CapabilityFields.ToDictionary(k => k, k => networks.Any(n => n[k] is not null));
        capabilities["rssiExact"] = capabilities["rssi"];
        capabilities["rates"] = capabilities["minBasicRateMbps"];
        capabilities["channelUtil"] = capabilities["channelUtilPct"];
        capabilities["channelWidth"] = capabilities["channelWidthMhz"];
        return Json.Obj(
            ("scannedAt", started.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")), ("durationMs", duration), ("platform", "win32"), ("backend", "wlanapi"), ("supported", true),
            ("bssidsAvailable", networks.Count > 0), ("canTrigger", true), ("triggered", triggered),
            ("capabilities", capabilities), ("networks", networks), ("link", linkPayload));
    }
}

public sealed class ScanService
{
    private readonly IWlanClient wlan;
    private readonly AccountGate gate;
    private readonly RadioLease radio;
    private readonly IClock clock;
    private readonly VendorLookup vendors;
    /// <summary>
    /// Lets only one scan run at a time, guarding cached and lastTrigger.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1);
    private Dictionary<string, object?>? cached;
    private long? lastTrigger;
    public ScanService(IWlanClient wlan, AccountGate gate, RadioLease radio, IClock clock, VendorLookup vendors)
    {
        this.wlan = wlan; this.gate = gate; this.radio = radio; this.clock = clock; this.vendors = vendors;
    }

    /// <summary>
    /// Lock and busy states are checked before and again after waiting, since either can change
    /// while a request queues.
    /// </summary>
    public async Task<Dictionary<string, object?>> GetAsync(CancellationToken ct)
    {
        if (!gate.IsUnlocked) return Locked();
        if (radio.Measuring) return Busy();
        await serial.WaitAsync(ct);
        try
        {
            if (!gate.IsUnlocked) return Locked();
            if (radio.Measuring) return Busy();
            // Within 10 s of the last trigger a copy of the cached payload is returned with
            // triggered false, e.g. trigger at 0 ms and request at 4000 ms.
            if (lastTrigger is { } last && clock.Milliseconds - last < 10000 && cached is not null)
                return new Dictionary<string, object?>(cached) { ["triggered"] = false };
            if (!radio.TryAcquire(false)) return Busy();
            try
            {
                var started = clock.Now;
                var start = clock.Milliseconds;
                // The trigger time is stored before scanning, so a failed scan still starts the 10
                // s window; without a cached payload the next call scans again.
                lastTrigger = start;
                var live = await wlan.ScanAsync(true, ct);
                var link = wlan.Sample();
                cached = ScanPayloadBuilder.Build(live, link, started, (int)Math.Max(0, clock.Milliseconds - start), true, vendors);
                // The gate is checked again after the scan; the cache is kept even when the caller
                // gets the locked payload.
                return gate.IsUnlocked ? cached : Locked();
            }
            finally { radio.Release(); }
        }
        finally { serial.Release(); }
    }

    private Dictionary<string, object?> Locked() => Json.Obj(("supported", false), ("networks", Array.Empty<object>()), ("signInRequired", true), ("note", gate.Note));
    private static Dictionary<string, object?> Busy() => Json.Obj(("supported", false), ("networks", Array.Empty<object>()), ("note", "Wi-Fi Studio is measuring on this computer. Scan again when the measurement finishes."));
}

public sealed record LogsRequest(string Id, int Days, int MaxBytes);
