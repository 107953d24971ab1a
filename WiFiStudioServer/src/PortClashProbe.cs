using WiFiStudio.Core;

namespace WiFiStudio.Server;

/// <summary>Who holds the local server's port when the app cannot take it.</summary>
public static class PortClashProbe
{
    /// <summary>True when another copy of this app answered its health check on the port.</summary>
    public static async Task<bool> ProbeAsync()
    {
        // No proxy and short timeouts keep the loopback request from hanging or being routed elsewhere.
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(2) })
        {
            Timeout = TimeSpan.FromSeconds(3)
        };
        try { return (await http.GetStringAsync("http://127.0.0.1:7099/health")).Contains("\"bridge\":\"ok\"", StringComparison.Ordinal); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>The status line the tray shows for each answer.</summary>
    public static string Message(bool anotherCopy) => anotherCopy
        ? ProductInfo.Name + " is already running on this PC."
        : "Another program is using port 7099. " + ProductInfo.Name + " keeps trying.";
}
