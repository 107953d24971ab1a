namespace WiFiStudio.Wlan;

using System.Diagnostics;
using System.Net.NetworkInformation;
using WiFiStudio.Core;

/// <summary>Echo requests on a fixed schedule; a lost or failed one counts as sent, not received.</summary>
public sealed class WindowsPingSampler : IPingSampler
{
    public async Task<PingLeg> PingAsync(string target, int count, int intervalMs, int timeoutMs, string interfaceId, CancellationToken ct)
    {
        using var ping = new Ping();
        var replies = new List<double>();
        var clock = Stopwatch.StartNew();
        for (int i = 0; i < count; i++)
        {
            // Each request leaves at its own slot from the start, however long the last reply took.
            long wait = (long)i * intervalMs - clock.ElapsedMilliseconds;
            if (wait > 0) await Task.Delay(TimeSpan.FromMilliseconds(wait), ct);
            try
            {
                PingReply reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(timeoutMs), null, null, ct);
                if (reply.Status == IPStatus.Success) replies.Add(reply.RoundtripTime);
            }
            catch (PingException) { }
        }
        return PingLeg.FromReplies(target, count, replies);
    }
}
