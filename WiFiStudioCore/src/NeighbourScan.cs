/*
 * Pairs a scan reason with its networks, and adapts a RadioLease to IRadioGate, always acquiring
 * with false as the argument.
 */
namespace WiFiStudio.Core;

public sealed record NeighbourScan(string Reason, IReadOnlyList<BssNetwork> Networks);

public sealed class LeaseRadioGate : IRadioGate
{
    private RadioLease lease;
    public LeaseRadioGate(RadioLease lease) => this.lease=lease;
    public bool Measuring => lease.Measuring;
    public bool TryAcquire() => lease.TryAcquire(false);
    public void Release() => lease.Release();
}
