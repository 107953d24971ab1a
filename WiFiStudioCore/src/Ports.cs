using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WiFiStudio.Core
{
    /// <summary>Real time or a fake, so a timing test owns both sides.</summary>
    public interface IClock
    {
        DateTimeOffset Now { get; }
        /// <summary>
        /// Monotonic tick count, so intervals measured with it do not jump when the wall clock is
        /// changed.
        /// </summary>
        long Milliseconds { get; }
        Task DelayAsync(int milliseconds, CancellationToken ct);
    }

    public sealed class SystemClock : IClock
    {
        public DateTimeOffset Now => DateTimeOffset.UtcNow;
        public long Milliseconds => Environment.TickCount64;
        /// <summary>
        /// Task.Delay throws on negatives other than -1, and -1 waits forever, so a computed
        /// negative wait is clamped to an immediate zero delay.
        /// </summary>
        public Task DelayAsync(int milliseconds, CancellationToken ct) =>
            Task.Delay(Math.Max(0, milliseconds), ct);
    }

    /// <summary>
    /// The radio, seen from above. FakeWlanClient lets every decision in this project be tested
    /// without a real radio.
    /// </summary>
    public interface IWlanClient : IDisposable
    {
        /// <summary>
        /// When trigger is true the driver scans and waits for the result; on a radio the app
        /// borrowed it reads what the driver last saw, without asking the driver to scan again.
        /// </summary>
        Task<WlanScan> ScanAsync(bool trigger, CancellationToken ct);

        /// <summary>What the radio is linked to and running at now, without scanning.</summary>
        LinkSample Sample();

        /// <summary>False while Windows withholds Wi-Fi details for want of location access.</summary>
        bool LocationAuthorised { get; }
    }

    /// <summary>Where the signed-in session is kept between runs.</summary>
    public interface ISessionStore
    {
        AccountSession? Load();
        void Save(AccountSession session);
        void Delete();
    }

    /// <summary>One request to the account service.</summary>
    public interface IAccountTransport
    {
        Task<AccountResponse> RequestAsync(string path, string method, object? body, string? bearer, int timeoutSeconds, CancellationToken ct);
    }

    /// <summary>The default gateway of an interface, as text, or null.</summary>
    public interface IGatewayFinder
    {
        string? Find(string interfaceId);
    }

    /// <summary>A run of echo requests to one target.</summary>
    public interface IPingSampler
    {
        Task<PingLeg> PingAsync(string target, int count, int intervalMs, int timeoutMs, string interfaceId, CancellationToken ct);
    }

    /// <summary>The link measurement the local server hands to web pages.</summary>
    public interface IMeasureEngine
    {
        string AppVersion { get; }
        bool LocationAuthorised { get; }
        bool IsBusy { get; }
        Task<MeasureResult> MeasureAsync(int dwellMs, string requestId, CancellationToken ct);
    }

    /// <summary>The sensor's view of the Wi-Fi link now.</summary>
    public interface ISensorLinkSource
    {
        SensorLink Read();
    }

    /// <summary>The sensor's probes over the Wi-Fi line.</summary>
    public interface ISensorProbes
    {
        bool HasWifiIpv4(string interfaceId);
        string? WifiGateway(string interfaceId);
        Task<PingLeg> PingAsync(string target, string interfaceId, int count, CancellationToken ct);
        Task<DnsReading> DnsAsync(string interfaceId, IReadOnlyList<string> dnsNames, long timestampMs,
            long lastPublicAt, int publicIntervalMinutes, CancellationToken ct);
        Task<IReadOnlyList<HttpAttempt>> LoadAsync(IReadOnlyList<SensorTarget> targets, string interfaceId, CancellationToken ct);
        Task<SensorSpeed?> SpeedAsync(string interfaceId, long now, CancellationToken ct);
    }

    /// <summary>A nearby-network scan for the sensor; Reason is null when it worked.</summary>
    public interface INeighbourScanner
    {
        Task<NeighbourScan> ScanAsync(CancellationToken ct);
    }

    /// <summary>Where the sensor's config, queue and roams are kept.</summary>
    public interface ISensorStore
    {
        SensorState Load();
        void Save(SensorState state);
    }

    /// <summary>The sensor's side of the radio lease.</summary>
    public interface IRadioGate
    {
        bool Measuring { get; }
        bool TryAcquire();
        void Release();
    }

    /// <summary>One UDP socket for a DNS question and its reply.</summary>
    public interface IDnsSocket : IDisposable
    {
        void Send(byte[] packet, IPEndPoint destination);
        bool Receive(int timeoutMs, out byte[] payload, out IPAddress? source);
    }

    /// <summary>
    /// Who may use the radio, and for what. Upload and the battery loop are meant to run back to
    /// back, so a measurement waits for the line to go free instead of being refused, and it is
    /// ordered ahead of upload when both are waiting.
    /// </summary>
    public sealed class RadioLease
    {
        // 0 free, 1 upload, 2 measure. Priority is enforced by the callers, not by this, because
        // "who must wait" is a question of requests, not of the radio.
        int owner;

        public bool Busy => Volatile.Read(ref owner) != 0;
        public bool Measuring => Volatile.Read(ref owner) == 2;
        /// <summary>
        /// Succeeds only from free (0). A caller that finds the radio held gets false at once and
        /// must retry; nothing here queues it.
        /// </summary>
        public bool TryAcquire(bool measure) => Interlocked.CompareExchange(ref owner, measure ? 2 : 1, 0) == 0;
        /// <summary>
        /// Clears whichever owner holds the lease, so only the holder should call it.
        /// </summary>
        public void Release() => Interlocked.Exchange(ref owner, 0);
    }
}
