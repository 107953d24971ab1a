using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WiFiStudio.Core;

namespace WiFiStudio.Server;

/// <summary>
/// The server web pages ask on 127.0.0.1: health, the nearby scan and the link measurement.
/// Every request is held to MeasureRequestPolicy; a taken port throws IOException, as Kestrel does.
/// </summary>
public sealed class LocalServer : IAsyncDisposable
{
    private readonly WebApplication app;

    private LocalServer(WebApplication app) => this.app = app;

    /// <summary>The port bound; port 0 at the start takes a free one.</summary>
    public int Port { get; private set; }

    public static async Task<LocalServer> StartAsync(ScanService scans, AccountGate gate, IMeasureEngine engine, RadioLease radio, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        // Port holds the requested value until start and is replaced by the bound port below. The
        // middleware reads it per request, after that replacement.
        var server = new LocalServer(app) { Port = port };

        // This runs before every endpoint, preflights and unknown paths alike, so a refused Host
        // or Origin never reaches route code.
        app.Use(async (context, next) =>
        {
            string? origin = context.Request.Headers.Origin.FirstOrDefault();
            if (!MeasureRequestPolicy.AllowsHostAndOrigin(context.Request.Host.Value ?? "", origin, server.Port))
            { await Send(context, 403, Json.Obj(("error", "forbidden"))); return; }
            if (origin != null)
            {
                // The origin is echoed only after it has passed the list. Vary: Origin stops a
                // cache from reusing this response for another origin.
                context.Response.Headers.AccessControlAllowOrigin = origin;
                context.Response.Headers.Vary = "Origin";
            }
            // Preflights end here with 204 and never reach an endpoint.
            if (HttpMethods.IsOptions(context.Request.Method))
            {
                context.Response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
                context.Response.Headers.AccessControlAllowHeaders = "Content-Type";
                context.Response.StatusCode = 204;
                return;
            }
            await next(context);
        });
        app.MapGet("/health", context => Send(context, 200, Json.Obj(("bridge", "ok"), ("version", engine.AppVersion), ("busy", radio.Busy))));
        app.MapGet("/scan", async context =>
        {
            // Scan uses the narrower list: per-build origins pass the middleware but are refused
            // here.
            if (!CorsPolicy.ScanOriginAllowed(context.Request.Headers.Origin.FirstOrDefault()))
            { await Send(context, 403, Json.Obj(("error", "forbidden"))); return; }
            await Send(context, 200, await scans.GetAsync(context.RequestAborted));
        });
        app.MapPost("/measure/{requestId}", async context =>
        {
            if (!gate.IsUnlocked)
            { await Send(context, 401, Json.Obj(("error", "signInRequired"), ("note", ProductInfo.MeasureSignInNote))); return; }
            // A missing or non-numeric dwellMs leaves 0, and the engine is handed 0.
            int.TryParse(context.Request.Query["dwellMs"], out int dwellMs);
            var result = await engine.MeasureAsync(dwellMs, (string)context.Request.RouteValues["requestId"]!, context.RequestAborted);
            await Send(context, result.Status, result.Body);
        });

        // A start that fails, on a taken port say, frees what it built before the error goes up.
        try { await app.StartAsync(); }
        catch { await app.DisposeAsync(); throw; }
        // After start, app.Urls holds the bound address, so a requested port 0 becomes the real
        // one.
        server.Port = new Uri(app.Urls.First()).Port;
        return server;
    }

    private static Task Send(HttpContext context, int status, Dictionary<string, object?> body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(JsonSerializer.Serialize(body));
    }

    public async ValueTask DisposeAsync()
    {
        // The host is stopped before it is disposed.
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
