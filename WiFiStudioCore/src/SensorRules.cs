using System.Text.Json;
using System.Text.RegularExpressions;

namespace WiFiStudio.Core;

/// <summary>
/// The sensor agent's contract with its worker and the pure transforms on its samples:
/// validation, cleaning and parsing. Everything here is a function of its inputs - no socket,
/// no disk, no clock - so callers pass the time in where it matters.
/// </summary>
public static class SensorRules
{
    private static readonly Regex Bssid = new(
        @"\A[0-9a-f]{2}(:[0-9a-f]{2}){5}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RequestId = new(
        @"\A[0-9a-fA-F-]{36}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static readonly string[] EnvReasons =
        ["busy", "permission", "timeout", "error", "location_denied", "scan_disabled", "no_wifi"];

    /// <summary>A BSSID: six pairs of hex digits in either case, joined by colons, and not all
    /// zeros. Anything else - a blank or a malformed string - is not one.</summary>
    public static bool ValidBssid(string? value) =>
        value != null && Bssid.IsMatch(value.ToLowerInvariant()) && value != "00:00:00:00:00:00";

    /// <summary>
    /// A duration in milliseconds: finite, from zero up to two minutes (120000); NaN and infinities
    /// fail, and so does null.
    /// </summary>
    public static bool ValidMs(double? value) => value is >= 0 and <= 120000 && double.IsFinite(value.Value);

    /// <summary>A sample's own clock: at most a week old and at most two minutes ahead of
    /// now.</summary>
    public static bool ValidTime(long timestamp, long now) =>
        timestamp >= now - 7 * 24 * 3600 * 1000 && timestamp <= now + 2 * 60000;

    public static bool ValidRequest(string? id) => id != null && RequestId.IsMatch(id);

    /// <summary>A pairing code as an operator types it: case, dashes and spaces away, one that
    /// cannot be one at all left as none.</summary>
    public static string? NormaliseCode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Spaces and dashes are dropped before the length test, so "ab-12 c3" becomes "AB12C3" and
        // passes as six characters.
        var code = new string(raw.Where(c => c is not (' ' or '-')).ToArray()).ToUpperInvariant();
        return code.Length == 6 && code.All(char.IsAsciiLetterOrDigit) ? code : null;
    }

    /// <summary>The worker URL a pairing may be typed into, or none: https with a host and no
    /// credentials, query, fragment or path, reduced to its origin.</summary>
    public static Uri? ValidBase(string? input)
    {
        if (string.IsNullOrWhiteSpace(input) || !Uri.TryCreate(input, UriKind.Absolute, out var uri)) return null;
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(uri.Host))
            return null;
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            return null;
        // A path other than the root is refused rather than cut away, so a URL with a path is no
        // worker base at all.
        if (uri.AbsolutePath is not ("/" or "")) return null;
        return new Uri(uri.GetLeftPart(UriPartial.Authority));
    }

    public static Uri? OriginOfIngest(string? input)
    {
        // Only the exact ingest path is accepted; the origin then goes through the same https
        // rules as a typed base.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri)
            || uri.AbsolutePath != "/monitor/ingest"
            || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            return null;
        return ValidBase(uri.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>A worker's targets, kept only where they can be probed: ids and URLs within
    /// bounds, distinct http or https URLs with a host and no credentials, eight at most.</summary>
    public static List<SensorTarget> FilterTargets(IEnumerable<SensorTarget> targets)
    {
        var urls = new HashSet<string>(StringComparer.Ordinal);
        var accepted = new List<SensorTarget>();
        foreach (var target in targets)
        {
            // Bounds are checked before the URL is recorded, so an over-long entry does not block
            // a later one with the same URL.
            if (target.Id.Length is 0 or > 36 || target.Url.Length is 0 or > 500) continue;
            // The URL is recorded as seen before it is parsed, so a duplicate of an unparseable
            // URL is dropped as well.
            if (!urls.Add(target.Url)) continue;
            if (!Uri.TryCreate(target.Url, UriKind.Absolute, out var uri)) continue;
            if (uri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrEmpty(uri.Host)) continue;
            accepted.Add(target);
            if (accepted.Count == 8) break;
        }
        return accepted;
    }

    public static List<SensorHttpLoad> AcceptLoads(IEnumerable<HttpAttempt> attempts)
    {
        var urls = new HashSet<string>(StringComparer.Ordinal);
        var accepted = new List<SensorHttpLoad>();
        foreach (var attempt in attempts)
        {
            // Only a 2xx attempt with a finite time from zero to two minutes counts as a load.
            if (attempt.Status is < 200 or > 299 || !ValidMs(attempt.Ms) || attempt.Url.Length is 0 or > 500) continue;
            // The first attempt for a URL holds it; a later one for the same URL is skipped even
            // when the first was rejected for its id.
            if (!urls.Add(attempt.Url) || attempt.Id.Length > 36) continue;
            accepted.Add(new SensorHttpLoad { Id = attempt.Id, Url = attempt.Url, Ms = attempt.Ms!.Value });
            if (accepted.Count == 8) break;
        }
        return accepted;
    }

    public static bool ValidHttp(SensorHttpLoad load) => load.Id is { Length: <= 36 } &&
        load.Url.Length is > 0 and <= 500 && ValidMs(load.Ms) &&
        Uri.TryCreate(load.Url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";

    /// <summary>
    /// A speed result may be no more than two minutes (120000 ms) later than the sample it rides
    /// on.
    /// </summary>
    public static bool ValidSpeed(SensorSpeed speed, long sampleTimestamp) =>
        speed.Timestamp is >= 0 && speed.Timestamp <= sampleTimestamp + 120000 && Mbps(speed.DownloadMbps) && Mbps(speed.UploadMbps);

    private static bool Mbps(double? value) => value is >= 0 and <= 1e6 && double.IsFinite(value.Value);

    /// <summary>A ping leg as a probe run reports it, in wire form; null when its counts, its
    /// target or its timings are out of range.</summary>
    public static WirePing? Wire(PingLeg? leg) =>
        leg is null or { Sent: < 1 or > 1000 } or { Received: < 0 } || leg.Received > leg.Sent || leg.Target.Length is 0 or > 64 ? null
            : leg.LatencyMs is < 0 or > 60000 || leg.JitterMs is < 0 or > 60000 ? null
            : new WirePing { Sent = leg.Sent, Received = leg.Received, Target = leg.Target,
                RttMs = leg.LatencyMs is >= 0 and <= 60000 ? leg.LatencyMs : null,
                JitterMs = leg.JitterMs is >= 0 and <= 60000 ? leg.JitterMs : null };

    /// <summary>
    /// The outbox's invariant, which only this process can enforce: an acknowledged batch is
    /// gone, so every value past the schema's range must be removed before the first send -
    /// a repair later would edit a line already acknowledged on disk.
    /// </summary>
    public static void Clean(SensorSample sample)
    {
        // Signal strength is kept only from -150 to 0 dBm.
        if (sample.SignalDbm is < -150 or > 0) sample.SignalDbm = null;
        // Rates run from 0 to 100000 Mbps; NaN passes the range pattern, so finiteness is tested
        // on its own.
        if (sample.TxRateMbps is < 0 or > 100000 || sample.TxRateMbps is double tx && !double.IsFinite(tx)) sample.TxRateMbps = null;
        if (sample.RxRateMbps is < 0 or > 100000 || sample.RxRateMbps is double rx && !double.IsFinite(rx)) sample.RxRateMbps = null;
        if (sample.FrequencyMhz is < 2300 or > 7200) sample.FrequencyMhz = null;
        if (sample.Channel is < 1 or > 233) sample.Channel = null;
        // Lower-casing first lets an upper-case BSSID survive the validity check and reach the
        // wire in one form.
        if (!string.IsNullOrEmpty(sample.Bssid)) sample.Bssid = sample.Bssid.ToLowerInvariant();
        if (!ValidBssid(sample.Bssid)) sample.Bssid = null;
        sample.Gateway = CleanLeg(sample.Gateway);
        sample.Internet = CleanLeg(sample.Internet);
        CleanDns(sample);
        if (sample.HttpLoads != null)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Take(8) is applied before duplicates are removed, so fewer than eight loads can
            // remain; an empty result becomes null, not an empty list.
            sample.HttpLoads = sample.HttpLoads.Where(ValidHttp).Take(8).Where(l => seen.Add(l.Url)).ToList() is { Count: > 0 } loads ? loads : null;
        }
        if (sample.Speed != null && !ValidSpeed(sample.Speed, sample.Timestamp)) sample.Speed = null;
        // The schema tag is set on every cleaned sample, whatever it carried before.
        sample.Schema = "wlanpi-v1";
    }

    /// <summary>
    /// The DNS leg's half of the same invariant. A sample with no lookup carries no DNS detail;
    /// a failed lookup carries no latency, an error kind from the known set and a clipped error
    /// text; a public-resolver result names its resolver only when there is one.
    /// </summary>
    private static void CleanDns(SensorSample sample)
    {
        if (sample.DnsLookupMs.HasValue && !ValidMs(sample.DnsLookupMs)) sample.DnsLookupMs = null;
        if (sample.DnsCachedMs.HasValue && !ValidMs(sample.DnsCachedMs)) sample.DnsCachedMs = null;
        if (sample.DnsPublicMs.HasValue && !ValidMs(sample.DnsPublicMs)) sample.DnsPublicMs = null;
        // DnsLookupMs is left as it stands here; only the detail fields are cleared when no lookup
        // outcome is known.
        if (sample.DnsOk == null) { sample.DnsError = null; sample.DnsErrorKind = null; sample.DnsName = null; sample.DnsResolver = null;
            sample.DnsCachedMs = null; sample.DnsPublicMs = null; sample.DnsPublicOk = null; sample.DnsPublicResolver = null; return; }
        sample.DnsName = DnsMeasure.CleanHost(sample.DnsName);
        sample.DnsResolver = DnsMeasure.Canonical(sample.DnsResolver);
        if (sample.DnsOk is true) { sample.DnsError = null; sample.DnsErrorKind = null; }
        else { sample.DnsLookupMs = null; sample.DnsOk = false;
            if (sample.DnsErrorKind is not ("nxdomain" or "servfail" or "refused" or "timeout" or "other")) sample.DnsErrorKind = "other";
            // A blank error text is replaced with the standard text for its kind, so a failure
            // always carries some text.
            var text = string.IsNullOrWhiteSpace(sample.DnsError) ? DnsText.Of(sample.DnsErrorKind) : sample.DnsError.Trim();
            sample.DnsError = DnsText.Clip(text); }
        // Whatever resolver the sample named, a public result is always attributed to 1.1.1.1.
        if (sample.DnsPublicOk == null) { sample.DnsPublicMs = null; sample.DnsPublicResolver = null; } else sample.DnsPublicResolver = DnsMeasure.PublicResolver;
    }

    private static WirePing? CleanLeg(WirePing? leg)
    {
        // Counts must hold 1 to 1000 sent and 0 to sent received; failing either drops the whole
        // leg, while bad timings only clear themselves.
        if (leg is null or { Sent: < 1 or > 1000 } or { Received: < 0 } || leg.Received > leg.Sent
            || leg.Target is null or { Length: 0 or > 64 }) return null;
        if (leg.RttMs is < 0 or > 60000) leg.RttMs = null;
        if (leg.JitterMs is < 0 or > 60000) leg.JitterMs = null;
        return leg;
    }

    /// <summary>Download and upload rates in Mbps from a run's byte count and timings, or none
    /// when an input or a resulting rate is out of range.</summary>
    public static SensorSpeed? Speed(long downBytes, double downSeconds, double upSeconds, long now)
    {
        // Download must move 1 to 1000000 bytes and both durations must be positive, which keeps
        // the divisions below finite.
        if (downBytes is <= 0 or > 1000000 || downSeconds <= 0 || upSeconds <= 0) return null;
        // Bits per second over a million: 500000 bytes in 0.5 s gives 500000 × 8 / 0.5 / 1e6 = 8
        // Mbps.
        var down = downBytes * 8.0 / downSeconds / 1e6;
        // Upload assumes a fixed 2 megabits: an upload taking 0.25 s gives 2 / 0.25 = 8 Mbps.
        var up = 2.0 / upSeconds;
        return double.IsFinite(down) && double.IsFinite(up) && down is >= 0 and <= 1e6 && up is >= 0 and <= 1e6
            ? new SensorSpeed { Timestamp = now, DownloadMbps = down, UploadMbps = up }
            : null;
    }

    /// <summary>The text a worker's JSON error body carries, or null when it carries none.</summary>
    public static string? ErrorText(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A 200 pair response read strictly: ok, a non-empty token, and an origin-only ingest URL.
    /// Anything else returns null and is reported as a reason, never stored.
    /// </summary>
    public static PairResponse? ParsePair(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException when a key is missing, which the catch below
            // turns into null.
            if (root.ValueKind != JsonValueKind.Object || root.GetProperty("ok").ValueKind != JsonValueKind.True)
                return null;
            var token = root.GetProperty("token").GetString();
            var ingest = root.GetProperty("ingest_url").GetString();
            // A token or ingest URL that is missing, empty, or not an origin-only https ingest
            // address rejects the whole response.
            if (string.IsNullOrEmpty(token) || OriginOfIngest(ingest) == null) return null;
            return new PairResponse(root.GetProperty("sensor_id").GetString() ?? "",
                root.GetProperty("name").GetString() ?? "", token, ingest!);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A 200 pending environment request read as strictly as a pair response: a valid request id
    /// and its two unix-ms times. Anything else returns null.
    /// </summary>
    public static PendingRequest? ParsePending(string body) => ParseRequest(body, (id, root) =>
        new PendingRequest(id, root.GetProperty("requested_at").GetInt64(), root.GetProperty("expires_at").GetInt64()));

    /// <summary>A JSON object with a valid request id, handed with the object to make; anything else is null.</summary>
    internal static T? ParseRequest<T>(string body, Func<string, JsonElement, T> make) where T : class
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var id = root.GetProperty("request_id").GetString();
            if (!ValidRequest(id)) return null;
            return make(id!, root);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>A heartbeat response's target set; anything unreadable is no promise at all.</summary>
    public static List<SensorTarget> ParseTargets(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("targets", out var targets) || targets.ValueKind != JsonValueKind.Array)
                return [];
            // A target missing id or url gets an empty string, which FilterTargets then drops; a
            // non-object element throws and the whole set becomes empty.
            return targets.EnumerateArray().Select(t => new SensorTarget(
                t.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                t.TryGetProperty("url", out var url) ? url.GetString() ?? "" : "")).ToList();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return []; }
    }
}

/// <summary>
/// A worker's completed pairing: the ingest address and the only credential.
/// </summary>
public sealed record PairResponse(string SensorId, string Name, string Token, string IngestUrl);

/// <summary>A one-shot request and the window in which it holds.</summary>
public sealed record PendingRequest(string Id, long RequestedAt, long ExpiresAt);
