/*
 * Coordinates a Wi-Fi sensor paired with an Assure service. Pairing stores a token and API origin;
 * after that, manual readings and roam events measure the link, insert samples into a persisted
 * queue and drain it to the ingest endpoint under a per-minute cap and backoff. Polling first runs
 * PollLogsAsync, then asks for a pending environment request and uploads a neighbour scan when one
 * exists or the configured interval has passed. Neighbour scans share one radio gate and a
 * 20-second cache with the Scan nearby button. Config, queue, roams and upload times live in one
 * SensorState that is loaded at construction and saved after changes, while banner, backoff and
 * scan-cache fields live only in memory.
 */
using System.Text.Json;

namespace WiFiStudio.Core;

/// <summary>
/// Pairing, the queue and the poll loop. Owns one banner, the bounded queue,
/// rate limiting and the coalesce rule around roams.
/// </summary>
public sealed partial class AssureCoordinator : IDisposable
{
    private readonly ISensorLinkSource links;
    private readonly ISensorProbes probes;
    private readonly INeighbourScanner scanner;
    private readonly AssureClient api;
    private readonly ISensorStore store;
    private readonly IRadioGate radio;
    private readonly IClock clock;
    private readonly VendorLookup vendors;
    private readonly RoamTracker roams = new();
    private readonly SensorState state;

    /// <summary>
    /// Last successful neighbour scan, stored with no request id so replies can retag it; cleared
    /// whenever a scan fails.
    /// </summary>
    private EnvPayload? cachedScan;
    /// <summary>
    /// Unix ms of the last radio scan attempt, whether it succeeded or failed; both scan paths
    /// treat anything under 20,000 ms ago as fresh.
    /// </summary>
    private long? lastRadioScanAt;
    /// <summary>
    /// Failure reason of that scan, or null on success; replies inside the 20 s window send it, and
    /// pairing checks it for location denial.
    /// </summary>
    private string? lastRadioReason;
    /// <summary>
    /// Unix ms before which DrainAsync uploads nothing; zero means no wait.
    /// </summary>
    private long nextAttempt;
    /// <summary>
    /// Count of consecutive failed uploads that feeds Backoff; a successful upload or a new pairing
    /// resets it.
    /// </summary>
    private int failures;
    /// <summary>
    /// Set by a 401 or 403 reply; only PairAsync and Unpair clear it.
    /// </summary>
    private bool uploadsPaused;
    /// <summary>
    /// Message shown in the view; a null drain result leaves the previous text in place.
    /// </summary>
    private string? banner;
    private long? lastReadingAt;
    private long? lastSuccessScanAt;
    private List<string> cachedBssids = new();
    public string? LogFolder { get; set; }

    public event Action<string>? Notice;
    public List<string> Notices { get; } = new();

    public AssureCoordinator(ISensorLinkSource links, ISensorProbes probes, INeighbourScanner scanner, AssureClient api,
        ISensorStore store, IRadioGate radio, IClock clock, VendorLookup vendors)
    {
        this.links = links;
        this.probes = probes;
        this.scanner = scanner;
        this.api = api;
        this.store = store;
        this.radio = radio;
        this.clock = clock;
        this.vendors = vendors;
        // Loaded once, and every later Persist saves this same object.
        state = store.Load();
    }

    /// <summary>
    /// Both a non-empty token and an accepted base are needed, and the upload paths rely on this
    /// check before dereferencing them with the null-forgiving operator.
    /// </summary>
    public bool IsPaired => !string.IsNullOrEmpty(state.Config.Token) && SensorRules.ValidBase(state.Config.ApiBase) != null;

    public AssureView View
    {
        get
        {
            // The link is read fresh on every get, so the Wi-Fi line is always current.
            var link = links.Read();
            return new AssureView
            {
                Paired = IsPaired,
                SensorName = state.Config.SensorName,
                AllowRemoteScans = state.Config.AllowRemoteScans,
                WifiLine = WifiLine(link),
                PairLine = IsPaired ? $"Paired as \"{state.Config.SensorName}\"" : "Not paired",
                LastReadingAt = lastReadingAt,
                LastScanAt = lastSuccessScanAt,
                LastRoam = state.Roams.LastOrDefault(),
                Banner = banner,
                LastError = state.Queue.LastOrDefault()?.Status.LastError
            };
        }
    }

    public async Task<string?> PairAsync(string raw, CancellationToken ct)
    {
        var code = SensorRules.NormaliseCode(raw);
        if (code == null) return "That pairing code is not valid. It looks like 7KQ-4MZ.";
        var apiBase = SensorRules.ValidBase(state.Config.ApiBase);
        if (apiBase == null) return "The Assure address must be an HTTPS origin.";

        var link = links.Read();
        // The gateway is only probed when the adapter is associated and has an IPv4 address.
        var gateway = link.Associated && probes.HasWifiIpv4(link.InterfaceId) ? probes.WifiGateway(link.InterfaceId) : null;
        var status = DeviceStatus(link, gateway);
        var (http, body) = await api.PairAsync(apiBase, code, status, ct);
        // Any reply other than 201 is a failure, and the server's own error text is preferred when
        // it can be parsed.
        if (http != 201)
            return SensorRules.ErrorText(body) ?? "Pairing failed.";

        var paired = SensorRules.ParsePair(body);
        var origin = paired == null ? null : SensorRules.OriginOfIngest(paired.IngestUrl);
        if (paired == null || origin == null) return "Pairing failed.";

        // The stored base becomes the origin of the returned ingest URL, with its trailing slash
        // trimmed, so later calls go there.
        state.Config.ApiBase = origin.AbsoluteUri.TrimEnd('/');
        state.Config.Token = paired.Token;
        state.Config.SensorName = paired.Name;
        state.Config.SensorId = paired.SensorId;
        state.Config.AllowRemoteScans = true;
        state.Config.PairedAt = Now();
        // Clearing the pause and the backoff lets the first reading after pairing upload at once.
        uploadsPaused = false;
        banner = null;
        failures = 0;
        nextAttempt = 0;
        Persist();

        // PollAsync may run a scan that sets lastRadioReason, which the location check below
        // reads.
        await ReadAsync(ct);
        await PollAsync(ct);
        // The link used here was read before the pairing request was sent.
        if (link.LocationDenied || lastRadioReason == "location_denied")
            Notify("Turn on Location services and Let desktop apps access your location so Wi-Fi Studio can read nearby networks");
        return null;
    }

    /// <summary>
    /// Clears identity and the queue but keeps ApiBase, AllowRemoteScans, roam history and upload
    /// times; failures and nextAttempt are reset only by the next pairing.
    /// </summary>
    public void Unpair()
    {
        state.Config.Token = null;
        state.Config.TokenProtected = null;
        state.Config.SensorId = null;
        state.Config.SensorName = null;
        state.Config.PairedAt = null;
        state.Queue.Clear();
        uploadsPaused = false;
        banner = null;
        Persist();
    }

    public void SetAllowRemoteScans(bool allow)
    {
        state.Config.AllowRemoteScans = allow;
        Persist();
    }

    /// <summary>Cheap watcher tick; gateway-only sample on a roam.</summary>
    public async Task WatchAsync(CancellationToken ct)
    {
        var link = links.Read();
        // RoamTracker decides from successive link reads whether a roam happened; only then does a
        // gateway-only sample run.
        var ev = roams.ObserveLink(link, Now());
        if (ev != null) await OnRoamAsync(ev, ct);
    }

    /// <summary>Manual reading: measure, queue, bounded drain, one UI answer.</summary>
    public async Task ReadAsync(CancellationToken ct)
    {
        if (!IsPaired) return;
        // Runs a full measurement, not the gateway-only one.
        var (sample, status) = await MeasureAsync(false, ct);
        Queue(sample, status);
        var result = await DrainAsync(ct);
        // A null result, meaning the queue emptied or the rate cap was reached, keeps the existing
        // banner.
        banner = result ?? banner;
        lastReadingAt = sample.Timestamp;
        Persist();
    }

    /// <summary>
    /// Logs poll; a pending environment request wins outright; an
    /// unprompted scan happens only at a sane interval with remote scans enabled.
    /// </summary>
    public async Task PollAsync(CancellationToken ct)
    {
        if (!IsPaired) return;
        // Logs are polled before, and regardless of, the pending-request check.
        await PollLogsAsync(ct);

        var now = Now();
        PendingRequest? pending = null;
        try
        {
            var apiBase = SensorRules.ValidBase(state.Config.ApiBase)!;
            var (http, body) = await api.PendingAsync(apiBase, state.Config.Token!, ct);
            // A 401 pauses uploads and ends the poll, while network errors and timeouts end it
            // silently.
            if (http == 401)
            { uploadsPaused = true; banner = "Pair again (sensor token rejected)."; return; }
            if (http == 200) pending = SensorRules.ParsePending(body);
        }
        catch (HttpRequestException) { return; }
        catch (TaskCanceledException) { return; }

        // With a 30-minute interval, a scan is due once now reaches LastEnvScanAt + 1,800,000 ms;
        // an interval of 0 disables unprompted scans.
        var due = state.Config.AllowRemoteScans && state.Config.ScanIntervalMinutes > 0 &&
                  (state.Config.LastEnvScanAt == null || now - state.Config.LastEnvScanAt >= state.Config.ScanIntervalMinutes * 60_000L);
        if (pending == null && !due) return;
        // An unprompted scan passes a null request id.
        await UploadEnvironmentAsync(pending?.Id, now, ct);
    }

    /// <summary>The "Scan nearby" button.</summary>
    public async Task<int> ScanNearbyAsync(CancellationToken ct)
    {
        var now = Now();
        // A press within 20 s of the last radio scan returns the cache rather than scanning twice.
        if (cachedScan != null && lastRadioScanAt != null && now - lastRadioScanAt < 20_000)
        { Notify($"Found {cachedScan.Networks.Count} networks"); return cachedScan.Networks.Count; }

        // A busy radio returns -1 without waiting, and the gate is released in finally even when
        // the scan throws.
        if (radio.Measuring || !radio.TryAcquire())
        { Notify("A measurement is in progress."); return -1; }
        NeighbourScan scan;
        try { scan = await scanner.ScanAsync(ct); }
        finally { radio.Release(); }
        // The time is recorded for failed scans too, so the 20 s window also covers failures.
        lastRadioScanAt = now;
        lastRadioReason = scan.Reason;
        // A failed scan drops the cache, so a reply within 20 s sends this failure's reason.
        if (scan.Reason != null) cachedScan = null;
        if (scan.Reason == "location_denied")
        { Notify("Turn on Location services and Let desktop apps access your location so Wi-Fi Studio can read nearby networks"); return -1; }
        if (scan.Reason != null) { Notify("Wi-Fi scan failed. Try again."); return -1; }

        var rows = EnvBuilder.FromBss(scan.Networks, vendors);
        // The cache is built with no request id, like the one PollAsync stores.
        cachedScan = EnvBuilder.Build(rows, now, null, null, 48_000);
        cachedBssids = rows.Select(n => n.Bssid).ToList();
        // The fresh BSSID list can reveal a roam, which is measured before the count is reported.
        var ev = roams.ObserveScan(cachedBssids, links.Read(), now);
        if (ev != null) await OnRoamAsync(ev, ct);
        lastSuccessScanAt = now;
        Notify($"Found {rows.Count} networks");
        return rows.Count;
    }

    // ---- uploads ---------------------------------------------------------

    private async Task UploadEnvironmentAsync(string? requestId, long now, CancellationToken ct)
    {
        // With remote scans off, a scan_disabled failure still answers the pending request.
        if (!state.Config.AllowRemoteScans)
        { await PostEnvironmentAsync(EnvBuilder.Failure("scan_disabled", requestId, now), now, false, ct); return; }

        if (lastRadioScanAt != null && now - lastRadioScanAt < 20_000)
        {
            // Retag stamps the cached scan with this request id; without a cache the last failure
            // reason is sent, or busy if none is known.
            var reply = cachedScan != null
                ? EnvBuilder.Retag(cachedScan, requestId)
                : EnvBuilder.Failure(lastRadioReason ?? "busy", requestId, now);
            await PostEnvironmentAsync(reply, now, cachedScan != null, ct);
            return;
        }
        // A busy radio is reported as busy rather than waited for.
        if (radio.Measuring || !radio.TryAcquire())
        { await PostEnvironmentAsync(EnvBuilder.Failure("busy", requestId, now), now, false, ct); return; }
        NeighbourScan scan;
        try { scan = await scanner.ScanAsync(ct); }
        finally { radio.Release(); }
        lastRadioScanAt = now;
        lastRadioReason = scan.Reason;
        // A failed scan drops the cache, so a reply within 20 s sends this failure's reason.
        if (scan.Reason != null) cachedScan = null;
        EnvPayload payload;
        if (scan.Reason != null)
            payload = EnvBuilder.Failure(scan.Reason, requestId, now);
        else
        {
            var rows = EnvBuilder.FromBss(scan.Networks, vendors);
            payload = EnvBuilder.Build(rows, now, requestId, null, 48_000);
            // The cache keeps an untagged copy so that later replies can retag it for their own
            // request.
            cachedScan = EnvBuilder.Retag(payload, null);
            cachedBssids = rows.Select(n => n.Bssid).ToList();
            var ev = roams.ObserveScan(cachedBssids, links.Read(), now);
            if (ev != null) await OnRoamAsync(ev, ct);
        }
        // The scanned flag is true only when the radio scan succeeded.
        await PostEnvironmentAsync(payload, now, scan.Reason == null, ct);
    }

    /// <summary>
    /// Network errors and timeouts drop the payload, since nothing queues environment uploads; any
    /// accepted status, even for a failure payload, restarts the scan interval through
    /// LastEnvScanAt.
    /// </summary>
    private async Task PostEnvironmentAsync(EnvPayload payload, long now, bool scanned, CancellationToken ct)
    {
        int http;
        try
        {
            var apiBase = SensorRules.ValidBase(state.Config.ApiBase)!;
            http = (await api.EnvironmentAsync(apiBase, state.Config.Token!, payload, ct)).Item1;
        }
        catch (HttpRequestException) { return; }
        catch (TaskCanceledException) { return; }
        if (http is 200 or 201 or 202)
        {
            state.Config.LastEnvScanAt = now;
            if (scanned)
            {
                lastSuccessScanAt = now;
                // The notice appears only for successful scans that answered a remote request.
                if (payload.RequestId != null) Notify("Wi-Fi Studio scanned nearby networks");
            }
            Persist();
        }
    }

    private async Task OnRoamAsync(RoamEvent ev, CancellationToken ct)
    {
        // The roam is remembered and saved even when the sensor is unpaired.
        SensorQueue.RememberRoam(state.Roams, ev, ev.At);
        Persist();
        if (!IsPaired) return;
        var (sample, status) = await MeasureAsync(true, ct);
        // A sample stamped at the roam's own millisecond moves one later; for example, a roam at
        // 1000 gives a sample at 1001.
        if (sample.Timestamp == ev.At) sample.Timestamp = ev.At + 1;
        Queue(sample, status);
        var result = await DrainAsync(ct);
        banner = result ?? banner;
        Persist();
    }

    // ---- measurement + queue --------------------------------------------

    private async Task<(SensorSample Sample, SensorStatus Status)> MeasureAsync(bool gatewayOnly, CancellationToken ct)
    {
        // Probes run one after another, and without IPv4 every leg stays null while the sample is
        // still built from the link alone.
        var link = links.Read();
        var now = Now();
        var hasIp = link.Associated && probes.HasWifiIpv4(link.InterfaceId);
        var gatewayIp = hasIp ? probes.WifiGateway(link.InterfaceId) : null;
        PingLeg? gateway = null, internet = null;
        DnsReading? dns = null;
        var loads = new List<SensorHttpLoad>();
        SensorSpeed? speed = null;

        if (hasIp)
        {
            // The gateway leg runs even in gateway-only mode, which stops here.
            if (gatewayIp != null) gateway = await probes.PingAsync(gatewayIp, link.InterfaceId, 20, ct);
            if (!gatewayOnly)
            {
                // Two references -- one down is the monitor's problem, not this device's.
                var a = await probes.PingAsync("1.1.1.1", link.InterfaceId, 20, ct);
                var b = await probes.PingAsync("9.9.9.9", link.InterfaceId, 20, ct);
                // Both reference pings are combined through PingLeg.Better into a single internet
                // leg.
                internet = PingLeg.Better(a, b);

                // Targets are fetched on every full measurement; a failure yields an empty list
                // and null names.
                var (targets, names) = await FetchTargetsAsync(ct);
                // Failures become Unmeasured rather than faults; only cancellation
                // of this measurement still propagates.
                try
                {
                    // The last public DNS time, or 0 if none, and the interval go to the probe,
                    // and a returned PublicAt advances the stored time.
                    dns = await probes.DnsAsync(link.InterfaceId, names, now,
                        state.Config.LastDnsPublicAt ?? 0, state.Config.DnsPublicIntervalMinutes, ct);
                    if (dns.PublicAt is { } at) state.Config.LastDnsPublicAt = at;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) { dns = DnsMeasure.Unmeasured(names, now); }
                if (targets.Count > 0)
                {
                    // AcceptLoads filters the probe results, and network errors yield an empty
                    // list.
                    try { loads = SensorRules.AcceptLoads(await probes.LoadAsync(targets, link.InterfaceId, ct)); }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
                    { loads = new List<SensorHttpLoad>(); }
                }
                // A speed test runs at most once per 7,200,000 ms, which is two hours; a null
                // result leaves LastSpeedAt unchanged so the next measurement tries again.
                if (state.Config.LastSpeedAt == null || now - state.Config.LastSpeedAt >= 7_200_000L)
                {
                    speed = await probes.SpeedAsync(link.InterfaceId, now, ct);
                    if (speed != null) state.Config.LastSpeedAt = now;
                }
            }
        }
        // These state changes are not saved here; ReadAsync and OnRoamAsync call Persist
        // afterwards.
        return SensorSamples.Build(new MeasurementInput
        {
            Link = link, HasWifiIpv4 = hasIp, GatewayIp = gatewayIp, Gateway = gateway, Internet = internet,
            Dns = dns, HttpLoads = loads, Speed = speed, GatewayOnly = gatewayOnly
        }, now);
    }

    private async Task<(List<SensorTarget> Targets, IReadOnlyList<string>? Names)> FetchTargetsAsync(CancellationToken ct)
    {
        try
        {
            var apiBase = SensorRules.ValidBase(state.Config.ApiBase)!;
            var (http, body) = await api.TargetsAsync(apiBase, state.Config.Token!, ct);
            // A non-200 reply gives no targets and null names, the same as a network error.
            if (http != 200) return (new List<SensorTarget>(), null);
            return (SensorRules.FilterTargets(SensorRules.ParseTargets(body)), DnsMeasure.NamesInTargets(body));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return (new List<SensorTarget>(), null); }
    }

    private void Queue(SensorSample sample, SensorStatus status)
    {
        var now = Now();
        // A sample with no timestamp gets the current time before insertion.
        if (sample.Timestamp == 0) sample.Timestamp = now;
        SensorQueue.Insert(state.Queue, new QueuedSample { Sample = sample, Status = status }, now);
    }

    private async Task<string?> DrainAsync(CancellationToken ct)
    {
        if (!IsPaired) return null;
        long now = Now();
        // The queue is trimmed and upload times older than 60 s are pruned, as are future times
        // after a clock change, before anything is sent.
        SensorQueue.Trim(state.Queue, now);
        state.UploadTimes.RemoveAll(t => t <= now - 60_000 || t > now);
        // While paused or backing off, the current banner is returned unchanged.
        if (uploadsPaused || now < nextAttempt) return banner;
        // At most 9 ingest attempts go out per rolling minute; at the cap the loop ends, returns
        // null and leaves the rest queued.
        while (state.Queue.Count > 0 && state.UploadTimes.Count < 9)
        {
            var batch = SensorQueue.NextBatch(state.Queue);
            if (batch.Count == 0) break;
            var body = SensorQueue.Body(batch);
            // An oversized body drops only the batch's first entry, then the loop rebuilds the
            // batch.
            if (AssureJson.Bytes(body).Length > 65_536)
            { state.Queue.Remove(batch[0]); continue; }   // can never fit -> drop, don't wedge
            int http;
            try
            {
                var apiBase = SensorRules.ValidBase(state.Config.ApiBase)!;
                http = (await api.IngestAsync(apiBase, state.Config.Token!, body, ct)).Item1;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { Backoff(now); return "Upload unavailable. Sample saved for retry."; }
            // A real ingest attempt counts toward the rate cap whatever the verdict.
            state.UploadTimes.Add(now);
            // Success resets backoff, and a 400 discards the batch without touching backoff.
            if (http is 200 or 201) { Remove(batch); failures = 0; nextAttempt = 0; continue; }
            if (http == 400) { Remove(batch); continue; }
            if (http == 401) { uploadsPaused = true; return "Pair again (sensor token rejected)."; }
            if (http == 403) { uploadsPaused = true; return "This account cannot use Assure."; }
            // A 429 waits a fixed 60 s without counting as a failure.
            if (http == 429) { nextAttempt = now + 60_000; return "Rate limited. Try again later."; }
            Backoff(now);
            return "Upload unavailable. Sample saved for retry.";
        }
        return null;
    }

    /// <summary>
    /// The delay doubles from 1,000 ms: the first failure waits 1,000 ms and the second 2,000 ms.
    /// The shift stops at 8, so from the ninth failure on the delay stays at 256,000 ms.
    /// </summary>
    private void Backoff(long now)
    {
        failures++;
        var delay = Math.Min(300_000L, 1_000L << Math.Min(failures - 1, 8));
        nextAttempt = now + delay;
    }

    /// <summary>
    /// Entries are matched by timestamp, so any queued entry that shares a timestamp with a batch
    /// member is removed too.
    /// </summary>
    private void Remove(List<QueuedSample> batch)
    {
        var times = batch.Select(b => b.Sample.Timestamp).ToHashSet();
        state.Queue.RemoveAll(q => times.Contains(q.Sample.Timestamp));
    }

    internal static SensorStatus DeviceStatus(SensorLink link, string? gateway)
    {
        // Interface is null only when there is no interface id and no association.
        var status = new SensorStatus { AgentVersion = "win-1.1.5", Interface = string.IsNullOrEmpty(link.InterfaceId) && !link.Associated ? null : "Wi-Fi" };
        if (!string.IsNullOrEmpty(gateway) && gateway.Length <= 45) status.GatewayIp = gateway;
        // The SSID is withheld when location is denied or when it is longer than 64 characters.
        if (!link.LocationDenied && !string.IsNullOrEmpty(link.Ssid) && link.Ssid.Length <= 64) status.NetworkName = link.Ssid;
        return status;
    }

    /// <summary>
    /// An RSSI of -62, channel 36 and band "5" give "Connected to Home · −62 dBm · ch 36 (5 GHz)";
    /// values out of range are left out.
    /// </summary>
    private static string WifiLine(SensorLink link)
    {
        if (link.LocationDenied && link.Associated) return "Location is off — Wi-Fi details hidden";
        if (!link.Associated) return "Wi-Fi is off";
        var name = string.IsNullOrEmpty(link.Ssid) ? "Wi-Fi" : link.Ssid;
        var rssi = link.Rssi is >= -150 and <= -1 ? $" · −{-link.Rssi} dBm" : "";
        var channel = link.Channel is >= 1 and <= 233 ? $" · ch {link.Channel}" : "";
        var band = link.Band is "2.4" or "5" or "6" ? $" ({link.Band} GHz)" : "";
        return $"Connected to {name}{rssi}{channel}{band}";
    }

    private void Notify(string text)
    {
        // Every message is kept in Notices even when no handler is subscribed.
        Notices.Add(text);
        Notice?.Invoke(text);
    }

    private void Persist() => store.Save(state);
    private long Now() => clock.Now.ToUnixTimeMilliseconds();
    /// <summary>
    /// Only the API client is disposed.
    /// </summary>
    public void Dispose() => api.Dispose();
}
