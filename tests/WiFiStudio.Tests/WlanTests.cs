using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using WiFiStudio.Core;
using WiFiStudio.Wlan;

namespace WiFiStudio.Tests;

public class WlanTests
{
    [Theory]
    [InlineData(true, true, null, null)]
    [InlineData(true, false, null, "location_denied")]
    [InlineData(false, true, "No Wi-Fi interface is available.", "no_wifi")]
    [InlineData(false, true, "The Wi-Fi scan timed out.", "timeout")]
    [InlineData(false, true, "The driver failed.", "error")]
    public async Task NeighbourScanReasons(bool supported, bool authorised, string? note, string? reason)
    {
        var wlan = FakeWlanClient.FromFixture("Fixtures/scan.json");
        wlan.Results = wlan.Results with { Supported = supported, LocationAuthorised = authorised, Note = note };

        var scan = await new WlanNeighbourScanner(wlan).ScanAsync(default);

        Assert.Equal(reason, scan.Reason);
        // Any reason empties the network list; with no reason the fixture yields two networks.
        Assert.Equal(reason == null ? 2 : 0, scan.Networks.Count);
        // The client is asked to scan exactly once in every case, even when scanning is
        // unsupported or location is denied.
        Assert.Equal([true], wlan.ScanCalls);
    }

    [Theory]
    [InlineData(true, true, 5180)]
    [InlineData(false, true, null)]
    [InlineData(true, false, null)]
    public void SensorLinkWithholdsDetailsWithoutLocation(bool authorised, bool associated, int? frequencyMhz)
    {
        var wlan = new FakeWlanClient
        {
            LocationAuthorised = authorised,
            Samples = [new LinkSample("wlan0", associated, "Office", "00:14:51:aa:bb:01", -60, 866, 36, "5")]
        };

        var link = new WlanSensorLinkSource(wlan).Read();

        // Association and interface id are reported even without location permission; only the
        // radio details are withheld.
        Assert.Equal((associated, "wlan0", !authorised), (link.Associated, link.InterfaceId, link.LocationDenied));
        // Channel 36 on the 5 GHz band gives 5000 + 36 × 5 = 5180 MHz.
        Assert.Equal(frequencyMhz, link.FrequencyMhz);
        Assert.Equal(authorised && associated ? "Office" : null, link.Ssid);
        Assert.Equal(authorised && associated ? -60 : null, link.Rssi);
    }

    [Fact]
    public async Task PingCountsLoopbackReplies()
    {
        var leg = await new WindowsPingSampler().PingAsync("127.0.0.1", 3, 50, 1000, "", default);

        // Loopback must answer all three pings.
        Assert.Equal(("127.0.0.1", 3, 3), (leg.Target, leg.Sent, leg.Received));
        Assert.NotNull(leg.LatencyMs);
    }

    [Fact]
    public void TheLoopbackInterfaceHasItsAddress()
    {
        var loopback = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);

        Assert.Equal(IPAddress.Loopback, WiFiGatewayFinder.Source(loopback.Id));
        // An unknown interface id yields null rather than throwing.
        Assert.Null(WiFiGatewayFinder.Source("no-such-interface"));
    }

    [Fact]
    public void SensorStateSurvivesASaveAndLoad()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var state = new SensorState();
        state.Config.SensorName = "Desk PC";
        state.Config.LastDnsPublicAt = 1_700_000_000_000;
        // Unknown settings kept in Extra must round-trip unchanged.
        state.Config.Extra["futureSetting"] = new JsonObject { ["on"] = true };
        state.Queue.Add(new QueuedSample { Sample = new SensorSample { Timestamp = 42, Bssid = "00:14:51:aa:bb:01" }, Status = new SensorStatus { GatewayIp = "192.0.2.1" } });
        state.Roams.Add(new RoamEvent { At = 41, FromBssid = "00:14:51:aa:bb:01", ToBssid = "00:14:51:aa:bb:02" });

        // Separate store instances make the load read from disk rather than from memory.
        new DpapiSensorStore(folder).Save(state);
        var loaded = new DpapiSensorStore(folder).Load();

        Assert.Equal(("Desk PC", 1_700_000_000_000L), (loaded.Config.SensorName, loaded.Config.LastDnsPublicAt));
        Assert.Equal("""{"on":true}""", loaded.Config.Extra["futureSetting"]!.ToJsonString());
        var queued = Assert.Single(loaded.Queue);
        Assert.Equal((42L, "00:14:51:aa:bb:01", "192.0.2.1"), (queued.Sample.Timestamp, queued.Sample.Bssid, queued.Status.GatewayIp));
        Assert.Equal("00:14:51:aa:bb:02", Assert.Single(loaded.Roams).ToBssid);
        Directory.Delete(folder, true);
    }
}
