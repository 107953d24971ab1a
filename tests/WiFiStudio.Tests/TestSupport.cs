using System.Net;
using System.Text;
using WiFiStudio.Core;

namespace WiFiStudio.Tests;

/// <summary>One request the code under test sent.</summary>
public sealed record Sent(string Method, string Path, byte[] Body, string? ContentType)
{
    public string Text => Encoding.UTF8.GetString(Body);
}

/// <summary>Answers every request in the process, so nothing leaves this machine.</summary>
public sealed class Handler(Func<Sent, (int Status, string Body)> answer) : HttpMessageHandler
{
    public List<Sent> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content == null ? [] : await request.Content.ReadAsByteArrayAsync(ct);
        var sent = new Sent(request.Method.Method, request.RequestUri!.AbsolutePath, body, request.Content?.Headers.ContentType?.MediaType);
        lock (Requests) Requests.Add(sent);
        var (status, text) = answer(sent);
        return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(text) };
    }
}

public sealed class TestClock : IClock
{
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
    public long Milliseconds { get; set; } = 1_000_000;
    public Task DelayAsync(int milliseconds, CancellationToken ct) { Advance(milliseconds); return Task.CompletedTask; }
    public void Advance(long milliseconds) { Now = Now.AddMilliseconds(milliseconds); Milliseconds += milliseconds; }
}

/// <summary>Replies at once from every target, without sending a packet.</summary>
public sealed class TestPinger : IPingSampler
{
    public List<string> Targets { get; } = new();
    public Task<PingLeg> PingAsync(string target, int count, int intervalMs, int timeoutMs, string interfaceId, CancellationToken ct)
    {
        lock (Targets) Targets.Add(target);
        return Task.FromResult(PingLeg.FromReplies(target, count, Enumerable.Repeat(4.0, count)));
    }
}

public sealed class TestGateway(string? address) : IGatewayFinder
{
    public string? Find(string interfaceId) => address;
}

public sealed class TestLinks : ISensorLinkSource
{
    public SensorLink Link { get; set; } = new(true, -55, "00:14:51:aa:bb:01", 6, "2.4", "Office", 2437, 144, 144, "wlan0");
    public SensorLink Read() => Link;
}

public sealed class TestScanner : INeighbourScanner
{
    public string? Reason { get; set; }
    public Task<NeighbourScan> ScanAsync(CancellationToken ct) =>
        Task.FromResult(Reason == null ? new NeighbourScan(null, FakeWlanClient.FromFixture("Fixtures/scan.json").Results.Networks) : new NeighbourScan(Reason, []));
}

public sealed class TestProbes : ISensorProbes
{
    private readonly TestPinger pinger = new();
    public bool HasWifiIpv4(string interfaceId) => true;
    public string? WifiGateway(string interfaceId) => "192.0.2.1";
    public Task<PingLeg> PingAsync(string target, string interfaceId, int count, CancellationToken ct) =>
        pinger.PingAsync(target, count, 150, 1000, interfaceId, ct);
    public Task<DnsReading> DnsAsync(string interfaceId, IReadOnlyList<string> dnsNames, long timestampMs, long lastPublicAt,
        int publicIntervalMinutes, CancellationToken ct) =>
        Task.FromResult(new DnsReading { Name = "example.com", Resolver = "192.0.2.53", Ok = true, LookupMs = 12 });
    public Task<IReadOnlyList<HttpAttempt>> LoadAsync(IReadOnlyList<SensorTarget> targets, string interfaceId, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<HttpAttempt>>([]);
    public Task<SensorSpeed?> SpeedAsync(string interfaceId, long now, CancellationToken ct) => Task.FromResult<SensorSpeed?>(null);
}

public static class Shared
{
    /// <summary>The embedded OUI list, read once for every test.</summary>
    public static readonly VendorLookup Vendors = new();
}
