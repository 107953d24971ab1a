/*
 * Runs delivery-test measurements pinned to one Wi-Fi interface: ping through an injected
 * IPingSampler, DNS timing against that interface's resolvers, timed HTTP GETs of configured
 * targets, and a download and upload speed test. An interface id is turned into a source IPv4
 * address by WiFiGatewayFinder.Source. Each HttpClient built by Client binds its sockets to that
 * address when there is one. The DNS, load and speed probes catch their expected failures and
 * return unmeasured, null-valued or null results instead of throwing.
 */
namespace WiFiStudio.Wlan;

using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using WiFiStudio.Core;

/// <summary>The delivery-test probes bound to the Wi-Fi line: the
/// ping, the name lookup and the download are sent out through the selected interface's
/// own address, the gateway is read from the interface's own address rather than the
/// system's idea of the connection, and every cache check is cut off after two seconds.</summary>
public sealed class WindowsSensorProbes : ISensorProbes
{
    private readonly IPingSampler ping;
    public WindowsSensorProbes(IPingSampler ping) => this.ping = ping;

    /// <summary>
    /// A null or empty id yields null, which makes HasWifiIpv4 false and leaves Client's sockets
    /// unbound.
    /// </summary>
    private static IPAddress? Source(string? id) => string.IsNullOrEmpty(id) ? null : WiFiGatewayFinder.Source(id);

    public string? WifiGateway(string interfaceId) =>
        string.IsNullOrEmpty(interfaceId) ? null : new WiFiGatewayFinder().Find(interfaceId);

    public bool HasWifiIpv4(string interfaceId) => Source(interfaceId) is not null;

    /// <summary>
    /// A null interfaceId is passed on as an empty string.
    /// </summary>
    public Task<PingLeg> PingAsync(string target, string interfaceId, int count, CancellationToken ct) =>
        ping.PingAsync(target, count, 150, 1000, interfaceId ?? "", ct);

    public Task<DnsReading> DnsAsync(
        string interfaceId, IReadOnlyList<string> dnsNames, long timestampMs,
        long lastPublicAt, int publicIntervalMinutes, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                // Resolvers come from the interface's own supplied and configured lists, ordered
                // by DnsMeasure.OrderResolvers. Each query binds to the address
                // WifiDns.BindAddress picks for that server.
                var resolvers = WifiDns.Read(interfaceId);
                var servers = DnsMeasure.OrderResolvers(resolvers.Supplied, resolvers.Configured);
                // The state object carries the last public-resolver time into Measure. If Measure
                // moves LastAt, the new time is copied into reading.PublicAt so the caller can
                // keep it for the next run.
                var state = new DnsPublicState { LastAt = lastPublicAt };
                var reading = DnsMeasure.Measure(
                    dnsNames, timestampMs, publicIntervalMinutes, state,
                    (server, name) => DnsMeasure.Query(server, name, new DnsQueryOptions
                    { BindAddress = WifiDns.BindAddress(interfaceId, server) }),
                    () => servers,
                    name => CachedMs(name));
                if (state.LastAt != lastPublicAt) reading.PublicAt = state.LastAt;
                return reading;
            }
            catch (Exception) { return DnsMeasure.Unmeasured(dnsNames, timestampMs); }
        }, ct);

    /// <summary>
    /// Times a lookup through the system resolver. It returns milliseconds only when at least one
    /// address came back and SensorRules.ValidMs accepts the duration; a timeout, an empty answer
    /// or any of the listed errors gives null.
    /// </summary>
    private static double? CachedMs(string name)
    {
        long start = Stopwatch.GetTimestamp();
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            IPAddress[] found = Dns.GetHostAddressesAsync(name, budget.Token).GetAwaiter().GetResult();
            double milliseconds = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            return found.Length > 0 && SensorRules.ValidMs(milliseconds) ? milliseconds : null;
        }
        catch (Exception error) when (
            error is SocketException or IOException or OperationCanceledException or ArgumentException or AggregateException)
        { return null; }
    }

    private static HttpClient Client(IPAddress? source)
    {
        // Cookies are off, redirects are followed and connecting is limited to 15 seconds; the
        // client Timeout below also bounds each whole request to 15 seconds.
        var handler = new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = true, ConnectTimeout = TimeSpan.FromSeconds(15) };
        // The download must leave through the adapter measuring it even where a virtual
        // adapter would win the route: the socket binds the chosen interface's
        // own address before the connection starts.
        if (source is not null)
        {
            handler.ConnectCallback = async (context, token) =>
            {
                // The socket is IPv4 because source is the interface's IPv4 address. Binding to
                // port 0 lets the system pick the local port.
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.Bind(new IPEndPoint(source, 0));
                    await socket.ConnectAsync(context.DnsEndPoint, token);
                    // The stream owns the socket, so disposing the connection closes it. Before
                    // that point, any failure disposes the socket here and rethrows.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch { socket.Dispose(); throw; }
            };
        }
        return new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<IReadOnlyList<HttpAttempt>> LoadAsync(
        IReadOnlyList<SensorTarget> targets, string interfaceId, CancellationToken ct)
    {
        var results = new List<HttpAttempt>();
        // A single client serves every target in this call and is disposed after the loop.
        using var client = Client(Source(interfaceId));
        foreach (SensorTarget target in targets)
        {
            // Each target adds exactly one HttpAttempt, in order. A failed request records null
            // time and status and the loop moves on to the next target.
            try { results.Add(await TimedGetAsync(client, target, ct)); }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or SocketException or IOException)
            { results.Add(new HttpAttempt(target.Id, target.Url, null, null)); }
        }
        return results;
    }

    public async Task<SensorSpeed?> SpeedAsync(string interfaceId, long now, CancellationToken ct)
    {
        try
        {
            using var client = Client(Source(interfaceId));
            long downStart = Stopwatch.GetTimestamp();
            using HttpResponseMessage down = await client.GetAsync(
                "https://speed.cloudflare.com/__down?bytes=1000000",
                HttpCompletionOption.ResponseHeadersRead, ct);
            // Reads at most 1,000,000 bytes. A larger body, or a status other than 200, ends the
            // test with null. downSeconds covers both the wait for headers and the body read.
            int? downloaded = await ReadCapAsync(down, 1_000_000, ct);
            double downSeconds = Stopwatch.GetElapsedTime(downStart).TotalSeconds;
            if (down.StatusCode != HttpStatusCode.OK || downloaded is null) return null;

            // The upload sends 250,000 bytes of 'A', and the timing spans the whole POST.
            // SensorRules.Speed receives the downloaded byte count and both durations, but not
            // this upload size.
            var body = new byte[250_000];
            Array.Fill<byte>(body, (byte)'A');
            long upStart = Stopwatch.GetTimestamp();
            using HttpResponseMessage up = await client.PostAsync(
                "https://speed.cloudflare.com/__up", new ByteArrayContent(body), ct);
            double upSeconds = Stopwatch.GetElapsedTime(upStart).TotalSeconds;
            if (up.StatusCode != HttpStatusCode.OK) return null;
            return SensorRules.Speed(downloaded.Value, downSeconds, upSeconds, now);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or SocketException or IOException)
        { return null; }
    }

    /// <summary>
    /// Elapsed time runs from sending the request to the end of the body, so it includes connection
    /// setup. If the body exceeds 8,000,000 bytes, both time and status are null even though a
    /// response arrived.
    /// </summary>
    private static async Task<HttpAttempt> TimedGetAsync(HttpClient client, SensorTarget target, CancellationToken ct)
    {
        long start = Stopwatch.GetTimestamp();
        using HttpResponseMessage response = await client.GetAsync(target.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        int? captured = await ReadCapAsync(response, 8_000_000, ct);
        double elapsed = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        return new HttpAttempt(
            target.Id,
            target.Url,
            captured is null ? null : elapsed,
            captured is null ? null : (int)response.StatusCode);
    }

    /// <summary>
    /// Counts body bytes in 81,920-byte chunks and discards them, returning null as soon as the
    /// total passes cap. For example, with cap 1,000,000, a 1,000,001-byte body gives null, while a
    /// body of exactly 1,000,000 bytes gives 1,000,000.
    /// </summary>
    private static async Task<int?> ReadCapAsync(HttpResponseMessage response, int cap, CancellationToken ct)
    {
        long total = 0;
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81_920];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, ct);
            if (read <= 0) break;
            total += read;
            if (total > cap) return null;
        }
        return total <= int.MaxValue ? (int)total : null;
    }
}
