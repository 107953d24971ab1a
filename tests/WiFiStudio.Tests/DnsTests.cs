using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using WiFiStudio.Core;

namespace WiFiStudio.Tests;

public class DnsTests
{
    [Theory]
    [InlineData(0, true, null)]
    [InlineData(3, false, "nxdomain")]
    [InlineData(-1, false, "timeout")]
    public async Task QueryReadsALoopbackResolver(int rcode, bool ok, string? kind)
    {
        using var resolver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)resolver.Client.LocalEndPoint!).Port;
        var answering = Task.Run(async () =>
        {
            var question = await resolver.ReceiveAsync();
            if (rcode < 0) return question.Buffer;
            var reply = question.Buffer.ToArray();
            reply[2] = 0x81;
            reply[3] = (byte)(0x80 | rcode);
            await resolver.SendAsync(reply, question.RemoteEndPoint);
            return question.Buffer;
        });

        var answer = DnsMeasure.Query("127.0.0.1", "example.com", new DnsQueryOptions { Port = port, TimeoutMs = rcode < 0 ? 200 : 5000 });

        Assert.Equal((ok, kind), (answer.Ok, answer.Kind));
        Assert.Equal(ok, answer.Ms is >= 0);
        Assert.Equal(DnsMessages.Question(0, "example.com")[12..], (await answering)[12..]);
    }

    [Fact]
    public void ThePublicResolverIsAskedOncePerInterval()
    {
        var state = new DnsPublicState();
        var asked = new List<string>();
        DnsAnswer Query(string server, string name) { asked.Add(server + " " + name); return new(5, true, null, null); }

        var first = DnsMeasure.Measure(["Example.com."], 600_000, 5, state, Query, () => ["192.0.2.53"]);
        var second = DnsMeasure.Measure(["example.com"], 660_000, 5, state, Query, () => ["192.0.2.53"]);

        Assert.Equal(["192.0.2.53 example.com", "1.1.1.1 example.com", "192.0.2.53 example.com"], asked);
        Assert.Equal((true, "1.1.1.1", 600_000L), (first.PublicOk, first.PublicResolver, first.PublicAt));
        Assert.Null(second.PublicOk);

        string[] Keys(DnsReading reading) =>
            JsonDocument.Parse(DnsMeasure.CheckJson(reading)).RootElement.EnumerateObject().Select(p => p.Name).ToArray();
        Assert.Equal(["dns_name", "dns_resolver", "dns_lookup_ms", "dns_ok", "dns_error", "dns_error_kind", "dns_cached_ms",
            "dns_public_ms", "dns_public_ok", "dns_public_resolver"], Keys(first));
        Assert.Equal(7, Keys(second).Length);
    }
}
