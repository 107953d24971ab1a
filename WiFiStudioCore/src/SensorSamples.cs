namespace WiFiStudio.Core;

/// <summary>What one measurement round found, before it becomes a sample.</summary>
public sealed class MeasurementInput
{
    public required SensorLink Link { get; init; }
    public bool HasWifiIpv4 { get; init; }
    public string? GatewayIp { get; init; }
    public PingLeg? Gateway { get; init; }
    public PingLeg? Internet { get; init; }
    public DnsReading? Dns { get; init; }
    public List<SensorHttpLoad> HttpLoads { get; init; } = new();
    public SensorSpeed? Speed { get; init; }
    /// <summary>A roam sample: the link and the gateway leg only.</summary>
    public bool GatewayOnly { get; init; }
}

/// <summary>Turns a measurement round into the wire sample and the status sent with it.</summary>
public static class SensorSamples
{
    public static (SensorSample Sample, SensorStatus Status) Build(MeasurementInput input, long now)
    {
        var link = input.Link;
        var sample = new SensorSample
        {
            Timestamp = now, Associated = link.Associated, SignalDbm = link.Rssi, TxRateMbps = link.TxRateMbps,
            RxRateMbps = link.RxRateMbps, FrequencyMhz = link.FrequencyMhz, Channel = link.Channel, Bssid = link.Bssid,
            Gateway = SensorRules.Wire(input.Gateway)
        };
        if (!input.GatewayOnly)
        {
            sample.Internet = SensorRules.Wire(input.Internet);
            if (input.Dns is { } dns)
            {
                sample.DnsLookupMs = dns.LookupMs; sample.DnsOk = dns.Ok; sample.DnsError = dns.Error;
                sample.DnsErrorKind = dns.ErrorKind; sample.DnsName = dns.Name; sample.DnsResolver = dns.Resolver;
                sample.DnsCachedMs = dns.CachedMs; sample.DnsPublicMs = dns.PublicMs; sample.DnsPublicOk = dns.PublicOk;
                sample.DnsPublicResolver = dns.PublicResolver;
            }
            sample.HttpLoads = input.HttpLoads.Count > 0 ? input.HttpLoads : null;
            sample.Speed = input.Speed;
        }
        var status = AssureCoordinator.DeviceStatus(link, input.GatewayIp);
        // The reason a reading is thin, so the monitor can tell "off Wi-Fi" from "no address".
        status.LastError = !link.Associated ? "Not associated with a Wi-Fi network"
            : !input.HasWifiIpv4 ? "Associated, but Wi-Fi has no IPv4 address" : null;
        return (sample, status);
    }
}
