using System;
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
