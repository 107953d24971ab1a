using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WiFiStudio.Core;

/// <summary>
/// Snapshot of the 802.11 link.
/// </summary>
public sealed record SensorLink(
    bool Associated,
    int? Rssi = null,
    string? Bssid = null,
    int? Channel = null,
    string? Band = null,
    string? Ssid = null,
    int? FrequencyMhz = null,
    double? TxRateMbps = null,
    double? RxRateMbps = null,
    string? InterfaceId = null,
    bool LocationDenied = false);

/// <summary>
/// One complete reading, serialized as snake_case JSON -- this is the wire
/// contract.
/// </summary>
public sealed class SensorSample
{
    /// <summary>
    /// Default value for every new sample; changing it changes what the server receives for each
    /// reading unless the caller overwrites it.
    /// </summary>
    [JsonPropertyName("schema")] public string Schema { get; set; } = "wlanpi-v1";
    [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    [JsonPropertyName("associated")] public bool Associated { get; set; }
    /// <summary>
    /// Null when no RSSI reading exists, for example while not associated, so "no signal" stays
    /// distinct from a real dBm value.
    /// </summary>
    [JsonPropertyName("signal_dbm")] public int? SignalDbm { get; set; }
    [JsonPropertyName("tx_rate_mbps")] public double? TxRateMbps { get; set; }
    [JsonPropertyName("rx_rate_mbps")] public double? RxRateMbps { get; set; }
    [JsonPropertyName("frequency_mhz")] public int? FrequencyMhz { get; set; }
    [JsonPropertyName("channel")] public int? Channel { get; set; }
    [JsonPropertyName("bssid")] public string? Bssid { get; set; }
    /// <summary>
    /// Null means the test did not run. A run that got no replies still has Sent greater than zero
    /// with Received at zero.
    /// </summary>
    [JsonPropertyName("gateway")] public WirePing? Gateway { get; set; }
    [JsonPropertyName("internet")] public WirePing? Internet { get; set; }
    [JsonPropertyName("dns_lookup_ms")] public double? DnsLookupMs { get; set; }
    [JsonPropertyName("dns_ok")] public bool? DnsOk { get; set; }
    [JsonPropertyName("dns_error")] public string? DnsError { get; set; }
    /// <summary>The client-observed cause behind the aggregate DnsOk.</summary>
    [JsonPropertyName("dns_error_kind")] public string? DnsErrorKind { get; set; }
    /// <summary>The name resolved (set with every DnsLookupMs sample).</summary>
    [JsonPropertyName("dns_name")] public string? DnsName { get; set; }
    /// <summary>The resolver an observed name point went through.</summary>
    [JsonPropertyName("dns_resolver")] public string? DnsResolver { get; set; }
    [JsonPropertyName("dns_cached_ms")] public double? DnsCachedMs { get; set; }
    /// <summary>The public resolver lookup — pairs with dns_name as the
    /// same-name A/B.</summary>
    [JsonPropertyName("dns_public_ms")] public double? DnsPublicMs { get; set; }
    [JsonPropertyName("dns_public_ok")] public bool? DnsPublicOk { get; set; }
    [JsonPropertyName("dns_public_resolver")] public string? DnsPublicResolver { get; set; }
    /// <summary>Detailed per-target page loads and API calls.</summary>
    [JsonPropertyName("http_loads")] public List<SensorHttpLoad>? HttpLoads { get; set; }
    /// <summary>A speed test's result, threaded onto a live sample.</summary>
    [JsonPropertyName("speed")] public SensorSpeed? Speed { get; set; }
}

public sealed class WirePing
{
    [JsonPropertyName("sent")] public int Sent { get; set; }
    [JsonPropertyName("received")] public int Received { get; set; }
    /// <summary>
    /// Nullable because a round where every ping is lost has no round-trip time. Received at zero
    /// with a null RttMs is the expected pair.
    /// </summary>
    [JsonPropertyName("rtt_ms")] public double? RttMs { get; set; }
    [JsonPropertyName("jitter_ms")] public double? JitterMs { get; set; }
    /// <summary>What the test pinged.</summary>
    [JsonPropertyName("target")] public string? Target { get; set; }
}

/// <summary>A detailed per-target page load or an API-call attempt.</summary>
public sealed class SensorHttpLoad
{
    /// <summary>target label (page) or api-id (api-category rows).</summary>
    [JsonPropertyName("id")] public string? Id { get; set; }
    /// <summary>
    /// Empty rather than null by default so the url key is always a JSON string, even on a row
    /// built without one.
    /// </summary>
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    /// <summary>
    /// Not nullable, so a row always carries a number. A failed or timed-out attempt cannot be
    /// written here as null.
    /// </summary>
    [JsonPropertyName("ms")] public double Ms { get; set; }
}

public sealed class SensorSpeed
{
    /// <summary>
    /// Kept separate from the sample's own timestamp because the test can finish at another time
    /// than the live sample it is attached to.
    /// </summary>
    [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    [JsonPropertyName("download_mbps")] public double? DownloadMbps { get; set; }
    [JsonPropertyName("upload_mbps")] public double? UploadMbps { get; set; }
}

public sealed class SensorStatus
{
    /// <summary>
    /// Default value for every status sent. Because each queued sample keeps its own status,
    /// replayed rows keep the status they were queued with.
    /// </summary>
    [JsonPropertyName("agent_version")] public string AgentVersion { get; set; } = "win-1.1.5";
    [JsonPropertyName("interface")] public string? Interface { get; set; }
    [JsonPropertyName("gateway_ip")] public string? GatewayIp { get; set; }
    [JsonPropertyName("network_name")] public string? NetworkName { get; set; }
    [JsonPropertyName("last_error")] public string? LastError { get; set; }
}

/// <summary>A probe target: its id and URL.</summary>
public sealed record SensorTarget(string Id, string Url);

/// <summary>
/// POST /api/sensor/ingest body:
/// { samples: [...], status: {...} }.
/// </summary>
public sealed class IngestBody
{
    [JsonPropertyName("samples")] public List<SensorSample> Samples { get; set; } = new();
    /// <summary>
    /// Initialized so a body built without one still serializes a status object rather than null.
    /// </summary>
    [JsonPropertyName("status")] public SensorStatus Status { get; set; } = new();
}

/// <summary>
/// One snapshot held across a network outage, carrying its own status.
/// </summary>
public sealed class QueuedSample
{
    /// <summary>
    /// Initialized so a deserialized entry without these keys still yields objects rather than
    /// null.
    /// </summary>
    [JsonPropertyName("sample")] public SensorSample Sample { get; set; } = new();
    [JsonPropertyName("status")] public SensorStatus Status { get; set; } = new();
}
