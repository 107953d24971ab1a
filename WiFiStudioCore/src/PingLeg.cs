using System.Globalization;
using System.Text.RegularExpressions;

namespace WiFiStudio.Core;

/// <summary>Ping leg result — measures latency, jitter, and packet loss to a target.</summary>
public record PingLeg(string? Target, int Sent, int Received, double? LatencyMs, double? JitterMs)
{
    /// <summary>Computes packet loss percentage from sent and received counts.</summary>
    public double Loss => (Sent - Received) * 100.0 / Sent;

    /// <summary>Synthesize a PingLeg from individual reply times (test injection + native parser share one path).</summary>
    public static PingLeg FromReplies(string target, int sent, IEnumerable<double> replies)
    {
        // Negative and non-finite times are dropped before counting, so received means valid
        // replies only.
        var r = replies.Where(x => x >= 0 && double.IsFinite(x)).ToArray();
        if (sent < 1 || r.Length > sent) throw new ArgumentOutOfRangeException(nameof(sent));
        return new PingLeg(
            target,
            sent,
            r.Length,
            r.Length == 0 ? null : r.Average(),
            r.Length < 2 ? null : r.Skip(1).Zip(r).Select(p => Math.Abs(p.First - p.Second)).Average()
        );
    }

    /// <summary>Parse the text block emitted by the native runtimes; null for a malformed block.</summary>
    public static PingLeg? Parse(string text, string target)
    {
        // Sent is capped at 1000 and received may not exceed it, so Loss stays within 0..100.
        var m = Regex.Match(text, @"(\d+) packets transmitted, (\d+) packets received");
        if (!m.Success
            || !int.TryParse(m.Groups[1].Value, out int sent)
            || sent < 1 || sent > 1000
            || !int.TryParse(m.Groups[2].Value, out int received)
            || received > sent) return null;
        // Invariant culture keeps a decimal point parsing right on any locale; "time<1ms" counts
        // as 1.
        var ms = Regex.Matches(text, @"time[=<]([0-9]+(?:\.[0-9]+)?)\s*ms")
            .Select(mm => double.Parse(mm.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        return new PingLeg(
            target,
            sent,
            received,
            ms.Length == 0 ? null : ms.Average(),
            ms.Length < 2 ? null : ms.Skip(1).Zip(ms).Select(p => Math.Abs(p.First - p.Second)).Average()
        );
    }

    /// <summary>Choose the better (lower-loss, lower-latency) ping leg.</summary>
    public static PingLeg? Better(PingLeg? a, PingLeg? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        if (a.Loss != b.Loss) return a.Loss < b.Loss ? a : b;
        // Equal loss falls to latency, with a missing latency ranked worst; ties keep a.
        return (a.LatencyMs ?? double.MaxValue) <= (b.LatencyMs ?? double.MaxValue) ? a : b;
    }

    /// <summary>Encode ping metrics for JSON output (includes rounded latency, jitter, loss).</summary>
    public Dictionary<string, object?> Encode()
    {
        // Zero latency is written as null instead of 0.
        var o = Json.Obj(("target", Target), ("sent", Sent), ("received", Received),
            ("latencyMs", LatencyMs is > 0 ? Round(LatencyMs.Value, 3) : null), ("packetLossPct", Round(Loss, 3)));
        // The key is omitted when jitter is unknown, but written as null when it is zero.
        if (JitterMs is not null) o["jitterMs"] = JitterMs is > 0 ? Round(JitterMs.Value, 3) : null;
        return o;
    }

    /// <summary>Round a value with away-from-zero midpoint rounding (.NET default is bankers').</summary>
    public static double Round(double v, int places = 3)
        => Math.Round(v, places, MidpointRounding.AwayFromZero);
}
