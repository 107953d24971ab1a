/*
 * Wraps one HttpClient for calls to a monitoring service: a device first pairs with a code, and
 * later calls carry a bearer token to send data, fetch HTTP targets, poll for pending environment
 * and log requests, and post results or log archives. Each public method builds its URL with
 * Endpoint and hands off to SendAsync. SendAsync returns the raw status code and body text without
 * checking for success, so callers must inspect the code themselves.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace WiFiStudio.Core;

public sealed class AssureClient : IDisposable
{
    private readonly HttpClient http;
    public AssureClient(HttpMessageHandler handler)
    {
        // All calls share this client, so the 25-second timeout covers every request; disposing
        // the client also disposes the supplied handler.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
    }
    public Task<(int, string)> PairAsync(Uri origin, string code, SensorStatus device, CancellationToken ct)
    {
        var body = new Dictionary<string, object>
        {
            ["code"] = code,
            ["device"] = Device(device)
        };
        // Pairing is the only call sent without a bearer token.
        return SendAsync(HttpMethod.Post, Endpoint(origin, "monitor/pair"), null, JsonSerializer.SerializeToUtf8Bytes(body), ct);
    }
    public Task<(int, string)> IngestAsync(Uri origin, string token, IngestBody body, CancellationToken ct)
        => SendAsync(HttpMethod.Post, Endpoint(origin, "monitor/ingest"), token, AssureJson.Bytes(body), ct);
    public Task<(int, string)> TargetsAsync(Uri origin, string token, CancellationToken ct)
        => SendAsync(HttpMethod.Get, Endpoint(origin, "monitor/http-targets"), token, null, ct);
    public Task<(int, string)> PendingAsync(Uri origin, string token, CancellationToken ct)
        => SendAsync(HttpMethod.Get, Endpoint(origin, "monitor/environment/pending"), token, null, ct);
    public Task<(int, string)> EnvironmentAsync(Uri origin, string token, EnvPayload payload, CancellationToken ct)
        => SendAsync(HttpMethod.Post, Endpoint(origin, "monitor/environment"), token, AssureJson.Bytes(payload), ct);
    public Task<(int, string)> LogsPendingAsync(Uri origin, string token, CancellationToken ct)
        => SendAsync(HttpMethod.Get, Endpoint(origin, "monitor/logs/pending"), token, null, ct);
    public Task<(int, string)> LogsUploadAsync(Uri origin, string token, string requestId, byte[] zip, CancellationToken ct)
        => SendAsync(HttpMethod.Post, Endpoint(origin, "monitor/logs/" + requestId), token, zip, ct, "application/zip");
    public Task<(int, string)> LogsFailedAsync(Uri origin, string token, string requestId, string message, CancellationToken ct)
    {
        var body = new Dictionary<string, string> { ["message"] = message };
        return SendAsync(HttpMethod.Post, Endpoint(origin, "monitor/logs/" + requestId + "/failed"), token,
            JsonSerializer.SerializeToUtf8Bytes(body), ct);
    }
    private static Dictionary<string, object> Device(SensorStatus status)
    {
        var value = new Dictionary<string, object>
        {
            ["agent_version"] = "win-1.1.5"
        };
        // Only non-empty values are added, so a missing interface, gateway or network name is left
        // out of the JSON rather than sent as null or empty.
        if (!string.IsNullOrEmpty(status.Interface)) value["interface"] = status.Interface!;
        if (!string.IsNullOrEmpty(status.GatewayIp)) value["gateway_ip"] = status.GatewayIp!;
        if (!string.IsNullOrEmpty(status.NetworkName)) value["network_name"] = status.NetworkName!;
        return value;
    }
    private static Uri Endpoint(Uri origin, string path)
        => new(new Uri(origin.GetLeftPart(UriPartial.Authority) + "/"), path);
    private async Task<(int code, string text)> SendAsync(HttpMethod method, Uri uri, string? token, byte[]? body,
        CancellationToken ct, string contentType = "application/json")
    {
        using var request = new HttpRequestMessage(method, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd("SELREFEN-Assure-Windows/1.1.5");
        // A null or empty token leaves the Authorization header off.
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
        {
            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            request.Content = content;
        }
        // Error statuses do not throw here, but cancellation, timeout and network failures surface
        // as exceptions.
        using var response = await http.SendAsync(request, ct);
        var code = (int)response.StatusCode;
        // The body is read as text whatever the status, so error responses reach the caller too.
        var text = await response.Content.ReadAsStringAsync(ct);
        return (code, text);
    }
    public void Dispose() => http.Dispose();
}
