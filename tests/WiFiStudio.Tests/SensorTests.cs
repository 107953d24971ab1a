using System.IO.Compression;
using WiFiStudio.Core;

namespace WiFiStudio.Tests;

/// <summary>The coordinator as the app joins it, with a worker answered in-process.</summary>
public sealed class Sensor
{
    public const string RequestId = "0f8fad5b-d9cb-469f-a165-70867728950e";
    public TestLinks Links { get; } = new();
    public TestClock Clock { get; } = new();
    public MemorySensorStore Store { get; } = new();
    public TestScanner Scanner { get; } = new();
    public Handler Http { get; }
    public AssureCoordinator Coordinator { get; }
    public int IngestStatus { get; set; } = 200;
    public (int, string) EnvironmentPending { get; set; } = (204, "");
    public (int, string) LogsPending { get; set; } = (204, "");

    public Sensor()
    {
        Http = new Handler(r => r.Path switch
        {
            "/monitor/pair" => (201, """{"ok":true,"token":"tok","ingest_url":"https://worker.test/monitor/ingest","sensor_id":"s1","name":"Desk PC"}"""),
            "/monitor/ingest" => (IngestStatus, "{}"),
            "/monitor/http-targets" => (200, """{"targets":[],"dns_names":["example.com"]}"""),
            "/monitor/environment/pending" => EnvironmentPending,
            "/monitor/logs/pending" => LogsPending,
            _ => (200, "{}"),
        });
        Coordinator = new AssureCoordinator(Links, new TestProbes(), Scanner, new AssureClient(Http), Store,
            new LeaseRadioGate(new RadioLease()), Clock, Shared.Vendors);
    }

    public static async Task<Sensor> PairedAsync()
    {
        var sensor = new Sensor();
        Assert.Null(await sensor.Coordinator.PairAsync("7kq-4mz", default));
        sensor.Http.Requests.Clear();
        return sensor;
    }

    public IEnumerable<Sent> To(string path) => Http.Requests.Where(r => r.Path == path);
}

public class SensorTests
{
    [Fact]
    public async Task PairingStoresTheTokenAndUploadsTheFirstReading()
    {
        var sensor = new Sensor();

        Assert.Null(await sensor.Coordinator.PairAsync("7kq-4mz", default));

        Assert.Contains("\"code\":\"7KQ4MZ\"", sensor.To("/monitor/pair").Single().Text);
        Assert.Equal(("tok", "https://worker.test", "Desk PC"), (sensor.Store.State.Config.Token, sensor.Store.State.Config.ApiBase, sensor.Coordinator.View.SensorName));
        var ingest = sensor.To("/monitor/ingest").Single().Text;
        Assert.Contains("\"internet\":{", ingest);
        Assert.Contains("\"dns_name\":\"example.com\"", ingest);
        Assert.Contains("\"network_name\":\"Office\"", ingest);
        Assert.Empty(sensor.Store.State.Queue);
        Assert.NotNull(sensor.Coordinator.View.LastReadingAt);
    }

    [Theory]
    [InlineData(400, null, 0)]
    [InlineData(401, "Pair again (sensor token rejected).", 1)]
    [InlineData(403, "This account cannot use Assure.", 1)]
    [InlineData(429, "Rate limited. Try again later.", 1)]
    [InlineData(503, "Upload unavailable. Sample saved for retry.", 1)]
    public async Task UploadAnswersSetTheBannerAndTheQueue(int status, string? banner, int queued)
    {
        var sensor = await Sensor.PairedAsync();
        sensor.IngestStatus = status;
        sensor.Clock.Advance(1_000);

        await sensor.Coordinator.ReadAsync(default);

        Assert.Equal(banner, sensor.Coordinator.View.Banner);
        Assert.Equal(queued, sensor.Store.State.Queue.Count);
    }

    [Fact]
    public async Task UnpairForgetsTheTokenAndTheQueue()
    {
        var sensor = await Sensor.PairedAsync();
        sensor.IngestStatus = 503;
        sensor.Clock.Advance(1_000);
        await sensor.Coordinator.ReadAsync(default);

        sensor.Coordinator.Unpair();

        Assert.False(sensor.Coordinator.IsPaired);
        Assert.Null(sensor.Store.State.Config.Token);
        Assert.Empty(sensor.Store.State.Queue);
    }

    [Theory]
    [InlineData(true, "\"bssid\":\"00:14:51:aa:bb:01\"")]
    [InlineData(false, "\"reason\":\"scan_disabled\"")]
    public async Task APendingRequestIsAnsweredWithItsId(bool allowRemoteScans, string expected)
    {
        var sensor = await Sensor.PairedAsync();
        sensor.Coordinator.SetAllowRemoteScans(allowRemoteScans);
        sensor.Clock.Advance(30_000);
        sensor.EnvironmentPending = (200, $$"""{"request_id":"{{Sensor.RequestId}}","requested_at":1,"expires_at":2}""");

        await sensor.Coordinator.PollAsync(default);

        var envelope = sensor.To("/monitor/environment").Single().Text;
        Assert.Contains($"\"request_id\":\"{Sensor.RequestId}\"", envelope);
        Assert.Contains(expected, envelope);
        Assert.Equal(allowRemoteScans, sensor.Store.State.Config.AllowRemoteScans);
    }

    [Fact]
    public async Task ScanNearbyNoticesTheCount()
    {
        var sensor = new Sensor();

        Assert.Equal(2, await sensor.Coordinator.ScanNearbyAsync(default));

        Assert.Equal("Found 2 networks", Assert.Single(sensor.Coordinator.Notices));
        Assert.NotNull(sensor.Coordinator.View.LastScanAt);
    }

    [Fact]
    public async Task ARequestAfterAFailedScanGetsTheFailureNotTheOldNetworks()
    {
        var sensor = await Sensor.PairedAsync();
        await sensor.Coordinator.ScanNearbyAsync(default);
        sensor.Clock.Advance(25_000);
        sensor.Scanner.Reason = "timeout";
        Assert.Equal(-1, await sensor.Coordinator.ScanNearbyAsync(default));
        sensor.Clock.Advance(5_000);
        sensor.EnvironmentPending = (200, $$"""{"request_id":"{{Sensor.RequestId}}","requested_at":1,"expires_at":2}""");

        await sensor.Coordinator.PollAsync(default);

        var envelope = sensor.To("/monitor/environment").Single().Text;
        Assert.Contains("\"reason\":\"timeout\"", envelope);
        Assert.DoesNotContain("\"bssid\"", envelope);
    }

    [Fact]
    public async Task ARoamQueuesAGatewayOnlySample()
    {
        var sensor = await Sensor.PairedAsync();
        await sensor.Coordinator.WatchAsync(default);
        sensor.Links.Link = sensor.Links.Link with { Bssid = "00:14:51:aa:bb:02", Rssi = -48 };
        sensor.Clock.Advance(5_000);

        await sensor.Coordinator.WatchAsync(default);

        var roam = Assert.Single(sensor.Store.State.Roams);
        Assert.Equal(("00:14:51:aa:bb:01", "00:14:51:aa:bb:02"), (roam.FromBssid, roam.ToBssid));
        var ingest = sensor.To("/monitor/ingest").Single().Text;
        Assert.Contains("\"gateway\":{", ingest);
        Assert.DoesNotContain("\"internet\"", ingest);
        Assert.DoesNotContain("dns_", ingest);
    }

    [Theory]
    [InlineData(true, 100_000, "")]
    [InlineData(false, 100_000, "/failed")]
    [InlineData(true, 10, "/failed")]
    public async Task ALogsRequestUploadsAZipOrSaysWhyNot(bool logFile, int maxBytes, string suffix)
    {
        var sensor = await Sensor.PairedAsync();
        var folder = Directory.CreateTempSubdirectory().FullName;
        if (logFile) File.WriteAllText(Path.Combine(folder, "app-20261213.log"), "started\n");
        sensor.Coordinator.LogFolder = folder;
        sensor.LogsPending = (200, $$"""{"request_id":"{{Sensor.RequestId}}","days":7,"max_bytes":{{maxBytes}}}""");

        await sensor.Coordinator.PollAsync(default);

        var sent = sensor.To($"/monitor/logs/{Sensor.RequestId}{suffix}").Single();
        if (suffix == "")
        {
            Assert.Equal("application/zip", sent.ContentType);
            using var zip = new ZipArchive(new MemoryStream(sent.Body));
            Assert.Equal("app-20261213.log", Assert.Single(zip.Entries).Name);
        }
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData(false, false, "Not associated with a Wi-Fi network")]
    [InlineData(true, false, "Associated, but Wi-Fi has no IPv4 address")]
    [InlineData(true, true, null)]
    public void ASampleSaysWhyItIsThin(bool associated, bool hasIpv4, string? lastError)
    {
        var (sample, status) = SensorSamples.Build(new MeasurementInput
        {
            Link = new TestLinks().Link with { Associated = associated }, HasWifiIpv4 = hasIpv4, GatewayIp = "192.0.2.1",
            Internet = PingLeg.FromReplies("1.1.1.1", 2, [3, 5])
        }, 42);

        Assert.Equal(lastError, status.LastError);
        Assert.Equal(("192.0.2.1", "Office"), (status.GatewayIp, status.NetworkName));
        Assert.Equal((42, associated, 2, 4.0), (sample.Timestamp, sample.Associated, sample.Internet!.Sent, sample.Internet.RttMs));
    }

    [Theory]
    [InlineData("""{"request_id":"0f8fad5b-d9cb-469f-a165-70867728950e","requested_at":1,"expires_at":2}""", true)]
    [InlineData("""{"request_id":"../../etc","requested_at":1,"expires_at":2}""", false)]
    [InlineData("""{"request_id":"0f8fad5b-d9cb-469f-a165-70867728950e","requested_at":1}""", false)]
    [InlineData("""{"request_id":"0f8fad5b-d9cb-469f-a165-70867728950e","requested_at":"1","expires_at":2}""", false)]
    [InlineData("null", false)]
    [InlineData("not json", false)]
    public void PendingRequestsAreReadStrictly(string body, bool valid)
    {
        var pending = SensorRules.ParsePending(body);

        Assert.Equal(valid, pending is { Id: Sensor.RequestId, RequestedAt: 1, ExpiresAt: 2 });
        Assert.Equal(valid, pending != null);
    }
}
