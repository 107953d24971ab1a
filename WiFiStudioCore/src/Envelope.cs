/*
 * Defines the message shapes for a Wi-Fi environment scan and for a detected roam. EnvPayload
 * holds lists of EnvNetwork and EnvChannel. JsonPropertyName attributes fix the snake_case wire
 * names, whatever naming policy is in use. Under AssureJson.Wire, members left null are omitted,
 * so optional data is absent from the output rather than written as null.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace WiFiStudio.Core
{
    /// <summary>
    /// SignalDbm is the only non-nullable number here, so it is always written. Unknown channel,
    /// width, station count or utilisation values are left null and so are dropped.
    /// </summary>
    public sealed record EnvNetwork(
        [property: JsonPropertyName("ssid")] string Ssid,
        [property: JsonPropertyName("bssid")] string Bssid,
        [property: JsonPropertyName("band")] string Band,
        [property: JsonPropertyName("channel")] int? Channel,
        [property: JsonPropertyName("channel_width_mhz")] int? WidthMhz,
        [property: JsonPropertyName("signal_dbm")] int SignalDbm,
        [property: JsonPropertyName("security")] string Security,
        [property: JsonPropertyName("wifi_generation")] string Generation,
        [property: JsonPropertyName("vendor")] string Vendor,
        [property: JsonPropertyName("station_count")] int? StationCount,
        [property: JsonPropertyName("channel_utilisation_pct")] int? UtilisationPct);

    public sealed record EnvChannel(
        [property: JsonPropertyName("band")] string Band,
        [property: JsonPropertyName("channel")] int Channel,
        [property: JsonPropertyName("radios")] int Radios);

    /// <summary>env message payload — mirror of the snapshot shape.</summary>
    public sealed class EnvPayload
    {
        /// <summary>
        /// This is not nullable, so it is always written and is 0 if never set.
        /// </summary>
        [JsonPropertyName("scanned_at")]
        public long ScannedAt { get; set; }
        [JsonPropertyName("interface")]
        public string Interface { get; set; } = "Wi-Fi";
        /// <summary>
        /// This default version string is sent unless the caller replaces it.
        /// </summary>
        [JsonPropertyName("agent_version")]
        public string AgentVersion { get; set; } = "win-1.1.5";
        [JsonPropertyName("networks")]
        public List<EnvNetwork> Networks { get; set; } = new();
        [JsonPropertyName("channels")]
        public List<EnvChannel> Channels { get; set; } = new();
        [JsonPropertyName("request_id")]
        public string RequestId { get; set; }
        [JsonPropertyName("reason")]
        public string Reason { get; set; }
        /// <summary>
        /// Nullable, so the key appears only when set; a plain bool would always be written as
        /// false.
        /// </summary>
        [JsonPropertyName("truncated")]
        public bool? Truncated { get; set; }
    }

    /// <summary>One detected roam, bundled in a ping lot.</summary>
    public sealed class RoamEvent
    {
        [JsonPropertyName("at")]
        public long At { get; set; }
        /// <summary>
        /// Both BSSIDs default to empty strings, so they are always written. The RSSI and channel
        /// fields, by contrast, vanish when null.
        /// </summary>
        [JsonPropertyName("from_bssid")]
        public string FromBssid { get; set; } = "";
        [JsonPropertyName("to_bssid")]
        public string ToBssid { get; set; } = "";
        [JsonPropertyName("rssi_before")]
        public int? RssiBefore { get; set; }
        [JsonPropertyName("rssi_after")]
        public int? RssiAfter { get; set; }
        [JsonPropertyName("channel_before")]
        public int? ChannelBefore { get; set; }
        [JsonPropertyName("channel_after")]
        public int? ChannelAfter { get; set; }
        /// <summary>
        /// This is not nullable, so it is always written, as false by default.
        /// </summary>
        [JsonPropertyName("neighbour_scan")]
        public bool NeighbourScan { get; set; }
    }
}
