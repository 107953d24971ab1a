using System.Text.Json;
using System.Text.Json.Serialization;

namespace WiFiStudio.Core;

/// <summary>The active audit scan: turns a native BSS list into the scan-agent
/// envelope.</summary>
public static class EnvBuilder
{
    /// <summary>MHz → "2.4" / "5" / "6"; null outside the modelled ranges.</summary>
    public static string BandOf(int mhz) =>
        mhz <= 0 ? null : mhz < 3000 ? "2.4" : mhz < 5930 ? "5" : "6";

    /// <summary>Centre frequency → 802.11 channel number (also 6 GHz, where
    /// 2.4/5 GHz formulas would collide).</summary>
    public static int? ChannelOf(int mhz)
    {
        // 2484 MHz breaks the 5 MHz spacing of channels 1–13, so it has to be matched before the
        // general formula; without this it would come out as 15.4 and be dropped.
        if (mhz == 2484) return 14;
        if (mhz >= 2412 && mhz < 3000 && (mhz - 2407) % 5 == 0) return (mhz - 2407) / 5;
        // The 5 GHz channels are counted from 5000 MHz, so 5180 gives 36; stopping below 5930
        // keeps 6 GHz frequencies from producing 5 GHz numbers.
        if (mhz >= 5000 && mhz < 5930 && (mhz - 5000) % 5 == 0) return (mhz - 5000) / 5;
        // 5935 MHz is 6 GHz channel 2 and sits off the 5955-based grid, so it gets its own check.
        if (mhz == 5935) return 2;
        // The 6 GHz channels are counted from 5950 MHz, so 5955 gives 1 and 7115 gives 233;
        // anything above 233 comes back null.
        if (mhz >= 5955 && (mhz - 5950) % 5 == 0) { var c = (mhz - 5950) / 5; return c is >= 1 and <= 233 ? c : null; }
        return null;
    }

    /// <summary>The V1 scan-envelope security vocabulary. Anything outside the
    /// vocabulary passes through, capped at 40 characters.</summary>
    public static string SecurityLabel(string label)
    {
        switch (label)
        {
            case null or "": return null;
            case "Open": return "Open";
            case "WEP": return "WEP";
            case "WPA" or "WPA Personal": return "WPA";
            case "WPA2" or "WPA2 Personal": return "WPA2-Personal";
            case "WPA2 Enterprise" or "WPA Enterprise": return "WPA2-Enterprise";
            case "WPA3 Personal": return "WPA3-Personal";
            case "WPA3 Enterprise": return "WPA3-Enterprise";
            case "WPA2/WPA3 Personal": return "WPA3-Transition";
            case "OWE": return "OWE";
            default: return label.Length <= 40 ? label : label[..40];
        }
    }

    /// <summary>PHY identification → the envelope's generation vocabulary; anything
    /// else becomes null.</summary>
    public static string Generation(string phy) => phy switch
    {
        "Wi-Fi 7" => "Wi-Fi 7",
        "Wi-Fi 6E" or "Wi-Fi 6" => "Wi-Fi 6",
        "Wi-Fi 5" => "Wi-Fi 5",
        "Wi-Fi 4" => "Wi-Fi 4",
        _ => null
    };

    /// <summary>Native BSS rows → envelope networks (compact form downstream).</summary>
    public static List<EnvNetwork> FromBss(IEnumerable<BssNetwork> rows, VendorLookup vendors)
    {
        var nets = new List<EnvNetwork>();
        foreach (var b in rows)
        {
            var bssid = b.Bssid.ToLowerInvariant();
            // Rows whose BSSID is invalid, or whose RSSI is zero or positive, are skipped. The
            // BSSID is lowercased first, so the lowercase form is what gets validated and stored.
            if (!SensorRules.ValidBssid(bssid) || b.Rssi >= 0) continue;
            var band = BandOf(b.FrequencyMhz);
            var beacon = InformationElements.Parse(b.InformationElements, ChannelOf(b.FrequencyMhz), band);
            var channel = beacon.Channel ?? ChannelOf(b.FrequencyMhz);
            // A channel taken from the beacon is trusted only between 1 and 999; anything outside
            // that range becomes null.
            if (channel.HasValue && (channel < 1 || channel > 999)) channel = null;
            // RF facts parsed from the beacon
            var width = beacon.ChannelWidthMhz is 20 or 40 or 80 or 160 or 320
                ? beacon.ChannelWidthMhz : null;
            // Utilisation is rounded half away from zero, so 49.5 becomes 50, and it is then
            // limited to 0–100.
            var util = beacon.ChannelUtilPct is { } u ? (int?)Math.Round(u, MidpointRounding.AwayFromZero) : null;
            if (util is < 0 or > 100) util = null;
            var clients = beacon.Clients is { } cl && cl is >= 0 and < 100000 ? beacon.Clients : null;
            var ssid = string.IsNullOrEmpty(b.Ssid) ? "" : b.Ssid.Length <= 64 ? b.Ssid : b.Ssid[..64];
            nets.Add(new EnvNetwork(
                ssid, bssid,
                band is "2.4" or "5" or "6" ? band : null,
                channel, width, b.Rssi,
                // Beacon security wins over the BSS's capability-derived label.
                SecurityLabel(beacon.Security ?? b.Security),
                Generation(beacon.Phy ?? b.Phy),
                Vendor(bssid, vendors),
                clients, util));
        }
        return nets;
    }

    private static string Vendor(string bssid, VendorLookup vendors)
    {
        // Bit 1 of the first octet marks a locally administered (often randomised) address, which
        // has no vendor prefix to look up.
        if ((Convert.ToInt32(bssid[..2], 16) & 2) != 0) return null; // locally administered
        var v = vendors.Find(bssid)?.Trim();
        if (string.IsNullOrEmpty(v)) return null;
        return v.Length > 40 ? v[..40] : v;
    }

    /// <summary>Assemble the envelope — dedupe, cap, enforce the byte budget, or
    /// build the empty failure envelope when a reason is set.</summary>
    public static EnvPayload Build(IReadOnlyList<EnvNetwork> networks, long scannedAt,
                                   string requestId, string reason, int maxBytes = 48000)
    {
        if (!string.IsNullOrEmpty(reason)) return Failure(reason, requestId, scannedAt);
        // The cap of 80 is applied after the strongest-first sort, so it is the weakest networks
        // that get cut.
        var nets = Dedupe(networks).Take(80).ToList();
        var p = Payload(nets, scannedAt, requestId, false);
        // Each pass cuts up to 10 of the weakest rows, because Dedupe sorts strongest first, and
        // always keeps at least one row. That means the result can still be larger than maxBytes.
        while (AssureJson.Bytes(p).Length > maxBytes && nets.Count > 1)
        {
            var drop = Math.Min(10, nets.Count - 1);
            nets.RemoveRange(nets.Count - drop, drop);
            // Once any row has been dropped, the envelope is marked truncated. The first payload
            // built above never carries the flag.
            p = Payload(nets, scannedAt, requestId, true);
        }
        return p;
    }

    /// <summary>The empty failure envelope for non-scanning failures.</summary>
    public static EnvPayload Failure(string reason, string requestId, long scannedAt) =>
        new()
        {
            ScannedAt = scannedAt, Interface = "Wi-Fi", AgentVersion = "win-1.1.5",
            RequestId = SensorRules.ValidRequest(requestId) ? requestId : null,
            Reason = SensorRules.EnvReasons.Contains(reason) ? reason : "error",
            Networks = [], Channels = []
        };

    /// <summary>The portal-held envelope re-tagged with a fresh request id. Falls
    /// back to the failure envelope (carrying the scan's timestamp) when the
    /// round-trip cannot be deserialised.</summary>
    public static EnvPayload Retag(EnvPayload source, string requestId)
    {
        // The value goes through a serialise and parse round-trip so the edits below never change
        // the caller's source object.
        var env = AssureJson.Parse<EnvPayload>(AssureJson.Text(source))
                  ?? Failure("error", null, source.ScannedAt);
        env.RequestId = SensorRules.ValidRequest(requestId) ? requestId : null;
        env.AgentVersion = "win-1.1.5";
        env.Interface = "Wi-Fi";
        env.ScannedAt = source.ScannedAt;
        return env;
    }

    /// <summary>Drop junk rows (BSSID/RSSI per the sensor rules), dedupe by BSSID
    /// keeping the strongest instance.</summary>
    public static List<EnvNetwork> Dedupe(IEnumerable<EnvNetwork> networks) =>
        networks.Where(n => SensorRules.ValidBssid(n.Bssid) && n.SignalDbm < 0)
                .GroupBy(n => n.Bssid)
                .Select(g => g.OrderByDescending(n => n.SignalDbm).First())
                .OrderByDescending(n => n.SignalDbm)
                .ThenBy(n => n.Ssid, StringComparer.Ordinal)
                .ToList();

    private static EnvPayload Payload(List<EnvNetwork> rows, long scannedAt, string requestId,
                                      bool truncated) =>
        new()
        {
            ScannedAt = scannedAt, Interface = "Wi-Fi", AgentVersion = "win-1.1.5",
            RequestId = SensorRules.ValidRequest(requestId) ? requestId : null,
            Truncated = truncated ? true : null,
            Networks = rows,
            Channels = Channels(rows)
        };

    /// <summary>Channel-occupancy histogram from the deduped rows — distinct BSSIDs
    /// per (band, channel), ordered 2.4 → 5 → 6 then channel ascending.</summary>
    public static List<EnvChannel> Channels(IEnumerable<EnvNetwork> rows) =>
        rows.Where(n => n.Band is "2.4" or "5" or "6" && n.Channel > 0)
            .GroupBy(n => (n.Band, n.Channel!.Value))
            .Select(g => new EnvChannel(g.Key.Item1, g.Key.Value,
                g.Select(n => n.Bssid).Distinct(StringComparer.OrdinalIgnoreCase).Count()))
            .OrderBy(c => c.Band switch { "2.4" => 0, "5" => 1, "6" => 2, _ => 9 })
            .ThenBy(c => c.Channel)
            .ToList();
}
