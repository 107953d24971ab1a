using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WiFiStudio.Core
{
    /// <summary>2.4 GHz channel 14 is 2484; 5 up to 6 GHz. Everything else has no channel and no band.</summary>
    public static class Frequency
    {
        /// <summary>
        /// Arm order matters. 2484 comes before the 2.4 range, and the on-grid arms come before the
        /// off-grid ones that give a band only. For example, 2437 gives (2437-2407)/5 = channel 6,
        /// 5180 gives channel 36, and 5955 gives channel 1.
        /// </summary>
        public static (int? Channel, string? Band) Decode(int mhz) => mhz switch
        {
            2484 => (14, "2.4"),
            >= 2412 and <= 2472 when (mhz - 2407) % 5 == 0 => ((mhz - 2407) / 5, "2.4"),
            >= 5150 and <= 5895 when (mhz - 5000) % 5 == 0 => ((mhz - 5000) / 5, "5"),
            5935 => (2, "6"),
            >= 5955 and <= 7125 when (mhz - 5950) % 5 == 0 => ((mhz - 5950) / 5, "6"),
            >= 5925 and <= 7125 => (null, "6"),
            >= 2412 and < 2484 => (null, "2.4"),
            >= 5150 and <= 5895 => (null, "5"),
            _ => (null, null),
        };

        /// <summary>
        /// Inverse of Decode for on-grid channels: channel 6 on "2.4" gives 2437, and channel 2 on
        /// "6" gives 5935. Any other band string yields null.
        /// </summary>
        public static int? Encode(int channel, string band) => band switch
        {
            "2.4" => channel == 14 ? 2484 : 2407 + channel * 5,
            "5" => 5000 + channel * 5,
            "6" => channel == 2 ? 5935 : 5950 + channel * 5,
            _ => null,
        };
    }

    /// <summary>
    /// Which pages may ask this machine to measure, written once for the two servers.
    /// DNS rebinding re-aims a page's own name at this address, so the policy has to look at ports
    /// and not just names.
    /// </summary>
    public static class CorsPolicy
    {
        const string Production = "https://radio-check.example";
        const RegexOptions Culture = RegexOptions.CultureInvariant;

        /// <summary>
        /// Whole-string comparison, so the scheme and port must match exactly, and a trailing slash
        /// or different port fails.
        /// </summary>
        public static bool ScanOriginAllowed(string? origin) => origin is Production
            or "http://127.0.0.1:8765" or "http://localhost:8765";

        /// <summary>
        /// Adds per-build hosts of exactly 24 lowercase hex characters before the suffix. \A and \z
        /// pin the match to the whole origin.
        /// </summary>
        public static bool MeasureOriginAllowed(string? origin) =>
            ScanOriginAllowed(origin) ||
            (origin != null && Regex.IsMatch(origin,
                @"\Ahttps://[0-9a-f]{24}--radio-check\.example\z", Culture));
    }

    /// <summary>The cross-site rule for the measure server.</summary>
    /// <remarks>
    /// Even a "simple" POST is sent before the browser asks anything, and the measure call names
    /// its file in the address, like DELETE, so every request is held to the list. Matching is
    /// exact and whole, after the port has been checked: regex matching is unanchored by default
    /// in most languages and "starts with" is not the same test.
    /// </remarks>
    public static class MeasureRequestPolicy
    {
        public static bool AllowsHostAndOrigin(string host, string? origin, int port)
        {
            // Host must carry this server's own port, so a rebound name or another port on
            // loopback is refused.
            var exact = host == $"127.0.0.1:{port}" || host == $"localhost:{port}";
            // A request with no Origin header passes once the host is exact.
            return exact && (origin == null || CorsPolicy.MeasureOriginAllowed(origin));
        }
    }

    /// <summary>A radio that reads back what a fixture says, for tests.</summary>
    public sealed class FakeWlanClient : IWlanClient
    {
        public WlanScan Results { get; set; } = new(Array.Empty<BssNetwork>());

        /// <summary>Stands in for the time a real scan takes.</summary>
        public Func<CancellationToken, Task>? ScanWait { get; set; }
        public bool LocationAuthorised { get; set; } = true;

        /// <summary>
        /// Back to back, one reading each. When the list runs out the last one stays.
        /// </summary>
        public List<LinkSample> Samples { get; set; } = new();

        public List<bool> ScanCalls { get; } = new();
        public List<long> SampleTimes { get; } = new();
        public IClock Clock { get; set; } = new SystemClock();

        public async Task<WlanScan> ScanAsync(bool trigger, CancellationToken ct)
        {
            ScanCalls.Add(trigger);
            // Lets a test hold a scan open and see how cancellation reaches it.
            if (ScanWait != null) await ScanWait(ct);
            return Results;
        }

        public LinkSample? Sample()
        {
            SampleTimes.Add(Clock.Milliseconds);
            // The nth call returns sample n-1, clamped to the last one. An empty list gives null.
            return Samples.Count == 0 ? null : Samples[Math.Min(SampleTimes.Count - 1, Samples.Count - 1)];
        }

        public static FakeWlanClient FromFixture(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var networks = doc.RootElement.GetProperty("networks").EnumerateArray().Select(n =>
                new BssNetwork(
                    Json.Text(n, "ssid"), Json.Text(n, "bssid"),
                    n.GetProperty("rssi").GetInt32(), n.GetProperty("frequencyMhz").GetInt32(),
                    Convert.FromHexString(Json.Text(n, "ieHex")),
                    (ushort)(Json.Number(n, "beaconInterval") ?? 100))).ToArray();
            return new FakeWlanClient { Results = new WlanScan(networks) };
        }

        public void Dispose() { }
    }
}
