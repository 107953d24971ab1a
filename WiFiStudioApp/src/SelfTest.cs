/*
 * Runs a headless smoke test and ends the process with its result. It checks the generated icon
 * bytes, shows a tray icon, starts the local server on FakeWlanClient and requests /health. The
 * exit code is 0 when the reply reports the bridge as ok, and 3 when it does not or the request
 * fails. It is 4 when the server task runs past 45 seconds and 1 for any other exception.
 */
using WiFiStudio.Core;
using WiFiStudio.Server;
using WiFiStudio.Wlan;

namespace WiFiStudio.App;

internal static class SelfTest
{
    public static void Run()
    {
        System.Windows.Forms.NotifyIcon? tray = null;
        System.Drawing.Icon? icon = null;
        var exit = 1;
        try
        {
            AppLog.Write("selftest start");
            // 22 bytes is the 6-byte ICO header plus one 16-byte directory entry.
            if (TrayArtwork.BuildIco().Length < 22) throw new InvalidOperationException("The tray icon was not built.");

            icon = TrayArtwork.Create();
            tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = icon,
                Text = ProductInfo.Name,
                Visible = true
            };
            AppLog.Write("selftest tray created");
            var server = Task.Run(RunServerAsync);
            if (!server.Wait(TimeSpan.FromSeconds(45)))
            {
                AppLog.Write("selftest timed out");
                exit = 4;
            }
            else
            {
                exit = server.Result;
            }
        }
        catch (Exception error)
        {
            AppLog.Write("selftest failed", error);
            exit = 1;
        }
        finally
        {
            // The icon is hidden before it is disposed, so it leaves the notification area.
            if (tray is not null)
            {
                tray.Visible = false;
                tray.Dispose();
            }
            icon?.Dispose();
        }
        AppLog.Write($"selftest exit {exit}");
        Environment.Exit(exit);
    }

    private static async Task<int> RunServerAsync()
    {
        var gate = new AccountGate();
        var lease = new RadioLease();
        using var wlan = new FakeWlanClient();
        var scans = new ScanService(wlan, gate, lease, new SystemClock(), new VendorLookup());
        var engine = new MeasureEngine(wlan, new WiFiGatewayFinder(), new WindowsPingSampler(), new SystemClock(), "selftest", lease);
        await using var server = await LocalServer.StartAsync(scans, gate, engine, lease, 7099);
        AppLog.Write($"selftest server on {server.Port}");
        try
        {
            // The proxy is bypassed so the loopback request goes straight to the server. The
            // connection may take at most 2 seconds and the whole request at most 5.
            using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(2) })
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
            AppLog.Write("selftest health request");
            var health = await http.GetStringAsync($"http://127.0.0.1:{server.Port}/health");
            AppLog.Write("selftest health " + health);
            // Both spellings are accepted, so the check passes whether or not the JSON has a space
            // after the colon.
            return health.Contains("\"bridge\":\"ok\"", StringComparison.Ordinal)
                || health.Contains("\"bridge\": \"ok\"", StringComparison.Ordinal)
                ? 0
                : 3;
        }
        catch (Exception error)
        {
            AppLog.Write("selftest health failed", error);
            return 3;
        }
    }
}
