/*
 * Holds display values for pairing, sensor name, remote-scan permission, status lines, last
 * reading, scan and roam, banner and error, all init-only and optional.
 */
namespace WiFiStudio.Core;

public sealed class AssureView
{
    public bool Paired { get; init; }
    public string? SensorName { get; init; }
    public bool AllowRemoteScans { get; init; }
    public string? WifiLine { get; init; }
    public string? PairLine { get; init; }
    public long? LastReadingAt { get; init; }
    public long? LastScanAt { get; init; }
    public RoamEvent? LastRoam { get; init; }
    public string? Banner { get; init; }
    public string? LastError { get; init; }
}
