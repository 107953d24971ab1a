using System.Net;
using System.Text.Json;
using WiFiStudio.Core;
using WiFiStudio.Server;

namespace WiFiStudio.Tests;

public class ServerTests
{
    private const string Page = "https://radio-check.example";

    private sealed class Running(LocalServer server, AccountGate gate) : IAsyncDisposable
    {
        public LocalServer Server => server;
        public AccountGate Gate => gate;
        private readonly HttpClient http = new(new SocketsHttpHandler { UseProxy = false });

        public async Task<(HttpStatusCode Status, JsonElement Body, HttpResponseMessage Response)> SendAsync(
            HttpMethod method, string path, string? origin = Page, string? host = null)
        {
            var request = new HttpRequestMessage(method, $"http://127.0.0.1:{server.Port}{path}");
            if (origin != null) request.Headers.Add("Origin", origin);
            if (host != null) request.Headers.Host = host;
            var response = await http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone(), response);
        }

        public async ValueTask DisposeAsync() { http.Dispose(); await server.DisposeAsync(); }
    }

    private static async Task<Running> StartAsync(int port = 0)
    {
        var gate = new AccountGate();
        var radio = new RadioLease();
        var wlan = FakeWlanClient.FromFixture("Fixtures/scan.json");
        wlan.Samples = [new LinkSample("wlan0", true, "Office", "00:14:51:aa:bb:01", -55, 144, 6, "2.4")];
        var clock = new TestClock();
        var scans = new ScanService(wlan, gate, radio, clock, Shared.Vendors);
        var engine = new MeasureEngine(wlan, new TestGateway("192.0.2.1"), new TestPinger(), clock, "device-1", radio);
        return new Running(await LocalServer.StartAsync(scans, gate, engine, radio, port), gate);
    }

    [Fact]
    public async Task HealthAnswersOnTheBoundPort()
    {
        await using var running = await StartAsync();

        var (status, body, _) = await running.SendAsync(HttpMethod.Get, "/health", origin: null);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("""{"bridge":"ok","version":"1.1.5","busy":false}""", body.GetRawText());
    }

    [Fact]
    public async Task ScanIsLockedThenListsNetworksForAllowedPagesOnly()
    {
        await using var running = await StartAsync();

        var (_, locked, response) = await running.SendAsync(HttpMethod.Get, "/scan");
        Assert.True(locked.GetProperty("signInRequired").GetBoolean());
        Assert.Equal(Page, response.Headers.GetValues("Access-Control-Allow-Origin").Single());

        running.Gate.Set(new AccountSnapshot(AccountState.SignedIn));
        var (status, scan, _) = await running.SendAsync(HttpMethod.Get, "/scan");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Office", scan.GetProperty("networks")[0].GetProperty("ssid").GetString());

        var (foreign, error, _) = await running.SendAsync(HttpMethod.Get, "/scan", "https://elsewhere.example");
        Assert.Equal((HttpStatusCode.Forbidden, "forbidden"), (foreign, error.GetProperty("error").GetString()));
        var (measurePage, _, _) = await running.SendAsync(HttpMethod.Get, "/scan", "https://0123456789abcdef01234567--radio-check.example");
        Assert.Equal(HttpStatusCode.Forbidden, measurePage);
    }

    [Fact]
    public async Task PreflightFromAnAllowedPageNamesTheMethods()
    {
        await using var running = await StartAsync();

        var (status, _, response) = await running.SendAsync(HttpMethod.Options, "/measure/req-1");

        Assert.Equal(HttpStatusCode.NoContent, status);
        Assert.Contains("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Equal("Content-Type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }

    [Fact]
    public async Task MeasureIsHeldToTheHostThenToSignIn()
    {
        await using var running = await StartAsync();

        var (wrongHost, _, _) = await running.SendAsync(HttpMethod.Post, "/measure/req-1?dwellMs=3000", host: "rebound.example");
        Assert.Equal(HttpStatusCode.Forbidden, wrongHost);

        var (locked, note, _) = await running.SendAsync(HttpMethod.Post, "/measure/req-1?dwellMs=3000");
        Assert.Equal((HttpStatusCode.Unauthorized, ProductInfo.MeasureSignInNote), (locked, note.GetProperty("note").GetString()));

        running.Gate.Set(new AccountSnapshot(AccountState.SignedIn));
        var (status, body, _) = await running.SendAsync(HttpMethod.Post, "/measure/req-1?dwellMs=3000");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("req-1", body.GetProperty("snapshot").GetProperty("sessionId").GetString());
        Assert.Equal(3, body.GetProperty("link").GetProperty("samples").GetInt32());
    }

    [Fact]
    public async Task ATakenPortThrowsAndTheProbeFindsThisApp()
    {
        await using var first = await StartAsync(7099);

        await Assert.ThrowsAsync<IOException>(() => StartAsync(7099));
        var anotherCopy = await PortClashProbe.ProbeAsync();

        Assert.True(anotherCopy);
        Assert.Contains("already running", PortClashProbe.Message(anotherCopy));
    }
}
