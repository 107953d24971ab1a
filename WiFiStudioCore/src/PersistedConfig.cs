using System.Collections.Generic;
using System.Text.Json;

namespace WiFiStudio.Core
{
    /// <summary>
    /// What is kept on disk between runs. The token itself is held in memory
    /// only; the file carries its protected form.
    /// </summary>
    public sealed class SensorConfig
    {
        public string ApiBase { get; set; } = "https://api.sensor-cloud.example";
        /// <summary>
        /// Never written by WriteConfig; only TokenProtected reaches the file.
        /// </summary>
        public string Token { get; set; }               // in-memory only
        public string TokenProtected { get; set; }      // on disk
        public bool AllowRemoteScans { get; set; } = true;
        public int ScanIntervalMinutes { get; set; } = 10;
        /// <summary>
        /// DNS PUBLIC probe cadence in minutes — independent of
        /// ScanIntervalMinutes/LastEnvScanAt. 0 = disabled.
        /// </summary>
        public int DnsPublicIntervalMinutes { get; set; } = 5;
        public bool StartAtSignIn { get; set; } = true;
        public string SensorName { get; set; }
        public string SensorId { get; set; }
        /// <summary>
        /// Unix ms timestamps; null means never, and the key is then left out of the file.
        /// </summary>
        public long? LastEnvScanAt { get; set; }
        /// <summary>Unix ms of the last timed speed test.</summary>
        public long? LastSpeedAt { get; set; }
        /// <summary>Unix ms of the last DNS PUBLIC probe.</summary>
        public long? LastDnsPublicAt { get; set; }
        public long? PairedAt { get; set; }
        /// <summary>
        /// Keys from the file that this build does not know, written back unchanged; known and
        /// legacy secret keys never land here.
        /// </summary>
        public System.Text.Json.Nodes.JsonObject Extra { get; } = new System.Text.Json.Nodes.JsonObject();
    }

    /// <summary>
    /// Everything an ISensorStore loads and saves as one unit.
    /// </summary>
    public sealed class SensorState
    {
        public SensorConfig Config { get; set; } = new SensorConfig();
        public List<QueuedSample> Queue { get; set; } = new List<QueuedSample>();
        public List<long> UploadTimes { get; set; } = new List<long>();
        public List<RoamEvent> Roams { get; set; } = new List<RoamEvent>();
    }

    /// <summary>
    /// An in-memory <see cref="ISensorStore"/> that holds the state in-process.
    /// It persists nothing.
    /// </summary>
    public sealed class MemorySensorStore : ISensorStore
    {
        public SensorState State { get; set; } = new SensorState();
        /// <summary>
        /// Counts Save calls so callers can check how often state was written.
        /// </summary>
        public int Saves { get; private set; }
        public SensorState Load() => State;
        /// <summary>
        /// Keeps the given object itself, so later changes to it are seen through State.
        /// </summary>
        public void Save(SensorState state) { State = state; Saves++; }
    }
}
