/*
 * Keeps the sample upload queue and the roam history. Samples are kept in timestamp order, stale
 * ones are trimmed against the current time, and NextBatch picks the oldest that fit the byte
 * limit. RoamTracker compares each observation with the last remembered BSSID and emits events
 * that RememberRoam stores and FormatRoam describes.
 */
namespace WiFiStudio.Core;

public static class SensorQueue
{
    public static void Trim(List<QueuedSample> queue, long now) => queue.RemoveAll(item => !SensorRules.ValidTime(item.Sample.Timestamp, now));
    /// <summary>
    /// Returns false when the timestamp is invalid or already queued; otherwise adds the sample and
    /// re-sorts so the oldest stays first.
    /// </summary>
    public static bool Insert(List<QueuedSample> queue, QueuedSample item, long now)
    {
        Trim(queue, now); SensorRules.Clean(item.Sample); item.Status.AgentVersion = "win-1.1.5";
        if (!SensorRules.ValidTime(item.Sample.Timestamp, now) || queue.Any(q => q.Sample.Timestamp == item.Sample.Timestamp)) return false;
        queue.Add(item); queue.Sort((a, b) => a.Sample.Timestamp.CompareTo(b.Sample.Timestamp)); return true;
    }
    public static List<QueuedSample> NextBatch(IReadOnlyList<QueuedSample> queue)
    {
        if (queue.Count == 0) return [];
        // Fewer than four queued items go one at a time, so 2 queued gives 1 and 50 queued gives
        // the 30 oldest. Items are then dropped from the end until the body is at most 60000
        // bytes, never below one.
        var batch = queue.Take(queue.Count > 3 ? Math.Min(30, queue.Count) : 1).ToList();
        while (batch.Count > 1 && AssureJson.Bytes(Body(batch)).Length > 60000) batch.RemoveAt(batch.Count - 1);
        return batch;
    }
    public static IngestBody Body(IReadOnlyList<QueuedSample> batch)
    {
        // Status is taken from the newest item in the batch, or defaults when the batch is empty
        // or the parse fails; over-long fields are then reset or truncated.
        var status = batch.Count == 0 ? new SensorStatus() : AssureJson.Parse<SensorStatus>(AssureJson.Text(batch[^1].Status)) ?? new SensorStatus();
        status.AgentVersion = "win-1.1.5";
        if (status.Interface is { Length: > 16 }) status.Interface = "Wi-Fi"; if (status.GatewayIp is { Length: > 45 }) status.GatewayIp = null;
        if (status.NetworkName is { Length: > 64 }) status.NetworkName = status.NetworkName[..64]; if (status.LastError is { Length: > 200 }) status.LastError = status.LastError[..200];
        if (status.AgentVersion.Length > 32) status.AgentVersion = "win-1.1.5";
        return new() { Samples = batch.Select(b => b.Sample).ToList(), Status = status };
    }
    public static void RememberRoam(List<RoamEvent> roams, RoamEvent ev, long now)
    {
        // Keeps roams from the last seven days, counted in milliseconds, and then at most the 200
        // newest.
        roams.RemoveAll(r => r.At < now - 7L * 86400000); roams.Add(ev);
        if (roams.Count > 200) roams.RemoveRange(0, roams.Count - 200);
    }
    public static string FormatRoam(RoamEvent ev)
    {
        List<string> parts = [];
        if (ev.RssiBefore is { } before && ev.RssiAfter is { } after) parts.Add($"{Dbm(before)} → {Dbm(after)} dBm");
        if (ev.ChannelBefore is { } from && ev.ChannelAfter is { } to) parts.Add($"ch {from} → ch {to}");
        if (ev.NeighbourScan) parts.Add("seen in a nearby scan");
        return parts.Count == 0 ? $"{ev.FromBssid} → {ev.ToBssid}" : string.Join(", ", parts);
    }
    /// <summary>
    /// Negative values use the Unicode minus sign, so -67 gives "−67".
    /// </summary>
    private static string Dbm(int value) => value >= 0 ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "−" + (-value).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
public sealed class RoamTracker
{
    /// <summary>
    /// Last BSSID (lower-case), RSSI and channel; lastKey is the from&gt;to key of the last
    /// reported roam.
    /// </summary>
    private string? bssid; private int? rssi, channel; private bool associated; private string? lastKey;
    public RoamEvent? ObserveLink(SensorLink link, long now)
    {
        if (!link.Associated || !SensorRules.ValidBssid(link.Bssid)) { associated = false; return null; }
        // A roam needs an unbroken association with a different BSSID, so a disconnect followed by
        // a connection elsewhere reports nothing.
        var ev = associated && bssid != null && !Same(bssid, link.Bssid) ? Make(now, bssid, link, false) : null;
        Remember(link); associated = true; return Fresh(ev);
    }
    public RoamEvent? ObserveScan(IEnumerable<string> neighbourBssids, SensorLink link, long now)
    {
        if (!link.Associated || !SensorRules.ValidBssid(link.Bssid)) return null;
        if (bssid == null || !associated || Same(bssid, link.Bssid)) { Remember(link); associated = true; return null; }
        // A roam is reported only if the previous BSSID is still among the neighbours; otherwise
        // the state stays unchanged.
        if (!neighbourBssids.Any(n => Same(n, bssid))) return null;
        var ev = Make(now, bssid, link, true); Remember(link); associated = true; return Fresh(ev);
    }
    /// <summary>
    /// Repeats of the last reported from&gt;to pair are dropped, but a→b followed by b→a reports
    /// both.
    /// </summary>
    private RoamEvent? Fresh(RoamEvent? ev) { if (ev == null) return null; var key = $"{ev.FromBssid}>{ev.ToBssid}"; if (key == lastKey) return null; lastKey = key; return ev; }
    private RoamEvent Make(long now, string from, SensorLink link, bool neighbour) => new() { At = now, FromBssid = from.ToLowerInvariant(), ToBssid = link.Bssid.ToLowerInvariant(), NeighbourScan = neighbour, RssiBefore = rssi, RssiAfter = link.Rssi, ChannelBefore = channel, ChannelAfter = link.Channel };
    private void Remember(SensorLink link) { bssid = link.Bssid.ToLowerInvariant(); rssi = link.Rssi; channel = link.Channel; }
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
