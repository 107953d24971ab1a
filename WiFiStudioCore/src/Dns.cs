/*
 * Measures how long a DNS lookup takes by sending one hand-built UDP question to a resolver and
 * timing the matching reply on a monotonic clock. Measure picks one hostname per minute from a
 * cleaned list of up to five names. It takes the first server from a resolver callback, runs the
 * injected query function (such as Query), and reads an optional cached time. When PublicDue
 * allows it, Measure repeats the lookup against a public resolver and stamps the shared
 * DnsPublicState. Query opens and disposes one socket per call, skips replies from other addresses
 * or with another id, and maps response codes to error kinds. Helpers clean hostnames, parse
 * nameserver text and blobs, order resolvers and choose a bind address; BeaconDetails separately
 * holds Wi-Fi beacon facts.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WiFiStudio.Core
{
    /// <summary>
    /// A hand-rolled DNS resolver, for the one number a browser hides inside
    /// its own lookup: how long DNS actually takes.
    /// </summary>
    public readonly record struct DnsAnswer(double? Ms, bool Ok, string? Kind, string? Error)
    {
        /// <summary>
        /// A failed answer carries no time; when no detail is given, the text from DnsText.Of(kind)
        /// is used instead, and either text passes through DnsText.Clip.
        /// </summary>
        public static DnsAnswer Bad(string kind, string? detail = null) =>
            new(null, false, kind, DnsText.Clip(detail ?? DnsText.Of(kind)));
    }

    /// <summary>
    /// State that makes public-resolver checks occur only once per configured
    /// interval — it bounds the blast radius of a resolver fault to at most
    /// one extra DNS query.
    /// </summary>
    public sealed class DnsPublicState { public long LastAt { get; set; } }

    /// <summary>
    /// One tick's result; the four Public* properties stay null unless the public check ran during
    /// that same Measure call.
    /// </summary>
    public sealed class DnsReading
    {
        public string? Resolver { get; set; }
        public double? LookupMs { get; set; }
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? ErrorKind { get; set; }
        /// <summary>
        /// A lookup time for the same name taken from the cache callback, kept only when
        /// SensorRules.ValidMs accepts it.
        /// </summary>
        public double? CachedMs { get; set; }
        public double? PublicMs { get; set; }
        public bool? PublicOk { get; set; }
        public string? PublicResolver { get; set; }
        /// <summary>
        /// Set to the caller's timestampMs, not a clock reading, whenever the public check ran.
        /// </summary>
        public long? PublicAt { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class DnsQueryOptions
    {
        public IPAddress? BindAddress { get; init; }
        /// <summary>
        /// Receives the server's address family and BindAddress; when null, Query builds a
        /// UdpDnsSocket itself.
        /// </summary>
        public Func<AddressFamily, IPAddress?, IDnsSocket>? OpenSocket { get; init; }
        public Func<double>? ClockMs { get; init; }
        /// <summary>
        /// A fixed transaction id; without it every query draws a fresh random one.
        /// </summary>
        public ushort? Id { get; init; }
        /// <summary>
        /// One budget for the whole exchange, counted from just before the send, so ignored replies
        /// use up the same time.
        /// </summary>
        public int TimeoutMs { get; init; } = 2000;
        public int Port { get; init; } = 53;
        /// <summary>
        /// Called with a short text for each reply that Query skips.
        /// </summary>
        internal Action<string>? Note { get; init; }
    }

    public static class DnsMeasure
    {
        public const string PublicResolver = "1.1.1.1";
        public static readonly string[] DefaultNames =
            ["google.com", "apple.com", "microsoft.com", "cloudflare.com", "amazon.com"];
        /// <summary>
        /// Configured servers found in this set are moved to the end by OrderResolvers, after the
        /// other configured ones.
        /// </summary>
        public static readonly string[] BackupResolvers =
            ["1.1.1.1", "1.0.0.1", "9.9.9.9", "8.8.8.8", "8.8.4.4"];
        private static readonly HashSet<string> Backups =
            new(BackupResolvers, StringComparer.Ordinal);
        /// <summary>
        /// Matched against the IPAddress.ToString form that Canonical produces, ignoring case.
        /// </summary>
        private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
        {
            // Windows can fabricate a DHCPv6 DNS server that the platform
            // ignores; treat these site-local placeholders as absent rather
            // than reporting five timeouts for an address nothing uses.
            "fec0:0:0:ffff::1", "fec0:0:0:ffff::2", "fec0:0:0:ffff::3",
        };
        /// <summary>
        /// Accepts only lowercase names of at least two labels, each 1 to 63 letters, digits or
        /// hyphens, not starting or ending with a hyphen, and 253 characters at most. So
        /// "localhost" fails, while "Apple.COM." passes once CleanHost has lowered it to
        /// "apple.com".
        /// </summary>
        private static readonly Regex Hostname = new(
            @"\A(?=.{1,253}$)(?!-)[a-z0-9-]{1,63}(?<!-)(?:\.(?!-)[a-z0-9-]{1,63}(?<!-))+\z",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The valid, distinct names of the list, at most five.
        /// Falls back to `legacy`, then the defaults, so a config without the
        /// list still measures sensibly.
        /// </summary>
        public static IReadOnlyList<string> Names(IReadOnlyList<string>? raw, string? legacy = null)
        {
            // The list wins only when it has entries; otherwise a non-blank legacy name becomes a
            // one-item list.
            IReadOnlyList<string>? source = raw is { Count: > 0 } ? raw
                : string.IsNullOrWhiteSpace(legacy) ? null : [legacy];
            var names = new List<string>();
            if (source != null)
                foreach (var candidate in source)
                {
                    var name = CleanHost(candidate);
                    // Duplicates are compared after cleaning, so "Google.com" and "google.com."
                    // count once.
                    if (name != null && !names.Contains(name)) names.Add(name);
                    // Only valid, distinct names count toward the cap of five; invalid entries are
                    // skipped without using a slot.
                    if (names.Count == 5) break;
                }
            // A fresh copy of the defaults is returned, so callers cannot change DefaultNames
            // through the result.
            return names.Count > 0 ? names : [.. DefaultNames];
        }

        public static string? CleanHost(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // TrimEnd strips every trailing dot, so " Apple.COM.. " becomes "apple.com".
            string host = name.Trim().ToLowerInvariant().TrimEnd('.');
            return Hostname.IsMatch(host) ? host : null;
        }

        /// <summary>
        /// The one the ticker measures right now: stable for a whole minute
        /// so a single reading is a clean sample of one name, rotated every
        /// minute so five names are seen over five minutes and one host's
        /// caching cannot masquerade as the network's general behaviour.
        /// </summary>
        public static string Pick(IReadOnlyList<string> names, long timestampMs)
        {
            // An empty list falls back to the defaults, so the modulo below never divides by zero.
            IReadOnlyList<string> usable = names.Count > 0 ? names : DefaultNames;
            // Whole minutes since the epoch pick the slot; for example, 185000 ms is minute 3,
            // which with five names selects the fourth one.
            int index = (int)((timestampMs / 60000) % usable.Count);
            // C# remainders keep the sign of the dividend; for -90000 ms the minute is -1, giving
            // -1 % 5 = -1, which is shifted to 4.
            if (index < 0) index += usable.Count;
            return usable[index];
        }

        /// <summary>
        /// dns_names out of the targets document's top level, in the server's
        /// own order. Null when the key is absent or not a list, which the
        /// caller reads as "keep what you have"; not as an empty list, which
        /// is a real answer.
        /// </summary>
        public static IReadOnlyList<string>? NamesInTargets(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var document = JsonDocument.Parse(body);
                // Missing key, non-array value and malformed JSON all give null, distinct from an
                // empty array.
                if (!document.RootElement.TryGetProperty("dns_names", out var element) ||
                    element.ValueKind != JsonValueKind.Array) return null;
                // Non-string items become "" instead of being dropped, so positions still follow
                // the server's list; Names rejects the blanks later.
                return element.EnumerateArray()
                    .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "")
                    .ToList();
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Splits on whitespace, commas and semicolons, and strips the quotes
        /// around each entry.
        /// </summary>
        public static IEnumerable<string> SplitServers(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;
            foreach (string part in text.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
                yield return part.Trim().Trim('\'', '"');
        }

        /// <summary>
        /// Reads a packed list of 16-byte addresses.
        /// </summary>
        public static List<string> Ipv6Blob(byte[]? blob)
        {
            var found = new List<string>();
            if (blob == null) return found;
            // Trailing bytes that do not fill a whole 16-byte slot are ignored, and a null blob
            // gives an empty list.
            for (int offset = 0; offset + 16 <= blob.Length; offset += 16)
            {
                // A separate 16-byte array is built for each slot, so each one is read as an IPv6
                // address.
                byte[] raw = new byte[16];
                Array.Copy(blob, offset, raw, 0, 16);
                found.Add(new IPAddress(raw).ToString());
            }
            return found;
        }

        /// <summary>
        /// A usable nameserver address, or null. Loopback, the wildcard
        /// addresses and the placeholder servers are rejected.
        /// </summary>
        public static string? Canonical(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (!TryParseIp(raw, out var address)) return null;
            if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
                return null;
            string text = address.ToString();
            return Placeholders.Contains(text) ? null : text;
        }

        /// <summary>
        /// Servers the connection itself supplies come first, in their own
        /// order; the configured ones follow as a fallback rather than a
        /// replacement, with the public backups last.
        /// </summary>
        public static List<string> OrderResolvers(
            IEnumerable<string> dhcp, IEnumerable<string> configured)
        {
            var lead = Normalise(dhcp);
            var own = Normalise(configured).Where(server => !lead.Contains(server)).ToList();
            return [
                .. lead,
                .. own.Where(server => !Backups.Contains(server)),
                .. own.Where(Backups.Contains),
            ];
        }

        public static bool PublicDue(long timestampMs, long lastAt, int intervalMinutes)
        {
            if (intervalMinutes <= 0) return false;
            // The 5-second allowance lets a slightly early tick still count; with a 10-minute
            // interval the check is due once 595000 ms have passed. An interval of zero or less
            // turns it off, and a LastAt of 0 makes the first call due.
            return timestampMs - lastAt >= intervalMinutes * 60_000L - 5_000L;
        }

        /// <summary>
        /// The local address to send from: same family as the server and not
        /// loopback. A link-local server gets a link-local source, any other
        /// IPv6 server prefers a routable one. Null when nothing fits.
        /// </summary>
        public static IPAddress? ChooseBind(string? server, IEnumerable<string>? localAddresses)
        {
            // Both sides go through TryParseIp, so scoped or quoted local addresses still compare
            // by family.
            if (!TryParseIp(server, out var serverAddress) || localAddresses == null) return null;
            var candidates = new List<IPAddress>();
            foreach (var local in localAddresses)
                if (TryParseIp(local, out var address) && address.AddressFamily == serverAddress.AddressFamily &&
                    !IPAddress.IsLoopback(address))
                    candidates.Add(address);
            if (serverAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (serverAddress.IsIPv6LinkLocal)
                    return candidates.FirstOrDefault(address => address.IsIPv6LinkLocal);
                // For other IPv6 servers, a routable source is preferred and a link-local one is
                // accepted only when nothing else fits.
                return candidates.FirstOrDefault(address => !address.IsIPv6LinkLocal) ?? candidates.FirstOrDefault();
            }
            return candidates.FirstOrDefault();
        }

        public static string CheckJson(DnsReading reading)
        {
            var fields = new Dictionary<string, object?>
            {
                ["dns_name"] = reading.Name,
                ["dns_resolver"] = reading.Resolver,
                ["dns_lookup_ms"] = reading.LookupMs,
                ["dns_ok"] = reading.Ok,
                ["dns_error"] = reading.Error,
                ["dns_error_kind"] = reading.ErrorKind,
                ["dns_cached_ms"] = reading.CachedMs,
            };
            // The public keys are written only when the public check ran; otherwise they are left
            // out, not sent as null, while the base keys always appear even when null.
            if (reading.PublicOk.HasValue || reading.PublicResolver != null)
            {
                fields["dns_public_ms"] = reading.PublicMs;
                fields["dns_public_ok"] = reading.PublicOk;
                fields["dns_public_resolver"] = reading.PublicResolver;
            }
            return JsonSerializer.Serialize(fields);
        }

        /// <summary>
        /// A failed reading of kind "other" with no resolver or time; the names pass through Names
        /// first, so an empty or invalid list still picks a default name.
        /// </summary>
        public static DnsReading Unmeasured(IReadOnlyList<string> names, long timestampMs) => new()
        {
            Name = Pick(Names(names), timestampMs),
            Ok = false,
            ErrorKind = "other",
            Error = DnsText.Other,
        };

        public static DnsReading Measure(
            IReadOnlyList<string> rawNames, long timestampMs, int intervalMinutes, DnsPublicState state,
            Func<string, string, DnsAnswer> query,
            Func<IReadOnlyList<string>>? resolvers = null,
            Func<string, double?>? cached = null,
            string? legacyName = null)
        {
            // The legacy name matters only when rawNames is null or empty.
            var name = Pick(Names(rawNames, legacyName), timestampMs);
            IReadOnlyList<string> servers;
            // A null callback and a throwing callback both leave the server list empty.
            try { servers = resolvers?.Invoke() ?? []; }
            catch { servers = []; }            // a bad DHCP line must not cost the rest
            // Only the first server in the list is measured.
            string? server = servers.Count > 0 ? servers[0] : null;

            DnsAnswer reading;
            // A null server is passed straight through; Query answers a blank server with the
            // no-server error rather than throwing.
            try { reading = query(server!, name); }
            catch (Exception failure) { reading = DnsAnswer.Bad("other", $"DNS query failed: {failure.Message}"); }

            double? echoed;
            try { echoed = cached?.Invoke(name); }
            catch { echoed = null; }; // a cache entry must not cost the reading
            // Non-finite or otherwise rejected cached values are dropped, so CachedMs is either
            // valid or null.
            if (echoed is not { } value || !SensorRules.ValidMs(value)) echoed = null;

            var result = new DnsReading
            {
                Name = name,
                Resolver = server,
                LookupMs = reading.Ms,
                Ok = reading.Ok,
                Error = reading.Error,
                ErrorKind = reading.Kind,
                CachedMs = echoed,
            };

            // LastAt is stamped before the public query runs, so a failing or throwing public
            // lookup still uses up this interval's single extra query.
            if (!PublicDue(timestampMs, state.LastAt, intervalMinutes)) return result;
            state.LastAt = timestampMs;
            result.PublicAt = timestampMs;
            try { reading = query(PublicResolver, name); }
            catch (Exception failure) { reading = DnsAnswer.Bad("other", $"DNS query failed: {failure.Message}"); }
            result.PublicMs = reading.Ms;
            result.PublicOk = reading.Ok;
            result.PublicResolver = PublicResolver;
            return result;
        }

        /// <summary>
        /// Ms is set only for a reply with response code 0. Every other outcome is returned as a
        /// DnsAnswer.Bad value; a failure before the socket exists or around send and receive
        /// becomes an error kind rather than an exception.
        /// </summary>
        public static DnsAnswer Query(string server, string name, DnsQueryOptions? options = null)
        {
            options ??= new();
            if (string.IsNullOrWhiteSpace(server))
                return DnsAnswer.Bad("other", DnsText.NoServer);
            if (!TryParseIp(server, out var serverAddress))
                return DnsAnswer.Bad("other", "DNS query could not start: the DNS server address could not be read");

            // The id is drawn from the cryptographic generator over the full 16-bit range, 0 to
            // 65535.
            ushort id = options.Id ?? (ushort)RandomNumberGenerator.GetInt32(0, 65536);
            byte[] packet;
            IDnsSocket socket;
            Func<double> clock;
            try
            {
                packet = DnsMessages.Question(id, name);
                // The default socket binds to BindAddress, else to the server's own address when
                // that address is loopback, else to the wildcard.
                socket = options.OpenSocket is null
                    ? new UdpDnsSocket(serverAddress.AddressFamily, options.BindAddress ?? (IPAddress.IsLoopback(serverAddress) ? serverAddress : null))
                    : options.OpenSocket(serverAddress.AddressFamily, options.BindAddress);
            }
            catch (Exception failure) { return DnsAnswer.Bad("other", $"DNS query could not start: {failure.Message}"); }
            clock = options.ClockMs ?? MonotonicMs;

            try
            {
                // Timing starts before the send, so the send time is included in the result.
                double start = clock();
                try { socket.Send(packet, new IPEndPoint(serverAddress, options.Port)); }
                catch (Exception failure) { return DnsAnswer.Bad("other", $"DNS query failed: {failure.Message}"); }
                double deadline = start + options.TimeoutMs;

                while (true)
                {
                    double remaining = deadline - clock();
                    if (remaining <= 0) return DnsAnswer.Bad("timeout");
                    bool received;
                    byte[] payload;
                    IPAddress? source;
                    // The remaining time is rounded up and kept at least 1 ms; for example, 0.3 ms
                    // left becomes a 1 ms wait.
                    try { received = socket.Receive((int)Math.Clamp(Math.Ceiling(remaining), 1, int.MaxValue), out payload, out source); }
                    catch (Exception failure) { return DnsAnswer.Bad("other", $"DNS query failed: {failure.Message}"); }
                    if (!received) return DnsAnswer.Bad("timeout");
                    // Replies from another address are skipped while the deadline keeps running; a
                    // null or wildcard source is accepted as coming from the server.
                    if (source is not null && !IsUnspecified(source) && !SameAddress(source, serverAddress))
                    { options.Note?.Invoke($"ignored reply from {source}"); continue; }
                    // A payload shorter than the 12-byte DNS header ends the query as "other"
                    // instead of waiting for more replies.
                    if (payload == null || payload.Length < 12) return DnsAnswer.Bad("other");
                    int? rcode = DnsMessages.ReplyRcode(payload, id);
                    // A null code means the reply did not match this query, and the loop waits
                    // again.
                    if (rcode is not null) { double elapsed = clock() - start;
                        // A success with a negative or non-finite elapsed time keeps Ok true but
                        // reports no time; for a failure code, detail text from DnsText.Code is
                        // added only for kind "other".
                        return rcode == 0
                            ? new(elapsed >= 0 && double.IsFinite(elapsed) ? elapsed : null, true, null, null)
                            : DnsAnswer.Bad(KindOf(rcode.Value), KindOf(rcode.Value) == "other" ? DnsText.Code(rcode.Value) : null); }
                    options.Note?.Invoke("ignored reply that did not match this query");
                }
            }
            finally { socket.Dispose(); }
        }

        /// <summary>
        /// For example, code 3 maps to "nxdomain", while code 1 maps to "other".
        /// </summary>
        public static string KindOf(int rcode) => rcode switch
        {
            3 => "nxdomain",
            2 => "servfail",
            5 => "refused",
            _ => "other",
        };

        /// <summary>
        /// Order is kept and the first copy of each canonical address wins; unusable entries are
        /// dropped.
        /// </summary>
        private static List<string> Normalise(IEnumerable<string>? raw)
        {
            var normalised = new List<string>();
            if (raw == null) return normalised;
            foreach (var candidate in raw)
            {
                var canon = Canonical(candidate);
                if (canon != null && !normalised.Contains(canon)) normalised.Add(canon);
            }
            return normalised;
        }

        public static bool TryParseIp(string? raw, out IPAddress address)
        {
            address = IPAddress.None;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            // Surrounding whitespace and quotes are removed first, so "'fe80::1%12'" still parses.
            string value = raw.Trim().Trim('\'', '"');

            if (IPAddress.TryParse(value, out address)) { address = Unscoped(address); return true; }
            // For a suffix the parser rejects, only the text before the first '%' is parsed.
            var parts = value.Split('%');
            if (!IPAddress.TryParse(parts[0], out address)) return false;
            address = Unscoped(address);
            return true;
        }

        /// <summary>
        /// Rebuilding from the raw bytes drops any IPv6 scope id, so fe80::1%3 equals fe80::1;
        /// IPv4-mapped addresses become plain IPv4.
        /// </summary>
        private static IPAddress Unscoped(IPAddress address)
        {
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            return new IPAddress(address.GetAddressBytes());
        }
        private static bool SameAddress(IPAddress source, IPAddress server)
            => Unscoped(source).Equals(Unscoped(server));
        private static bool IsUnspecified(IPAddress source)
        {
            IPAddress unscoped = Unscoped(source);
            return unscoped.Equals(IPAddress.Any) || unscoped.Equals(IPAddress.IPv6Any);
        }
        /// <summary>
        /// Stopwatch ticks converted to milliseconds, unaffected by wall-clock changes.
        /// </summary>
        private static double MonotonicMs() => StopwatchTicks() * 1000.0 / Stopwatch.Frequency;
        private static long StopwatchTicks()
            => Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Default socket for Query: one UDP socket bound to an ephemeral port, used for one query and
    /// then disposed.
    /// </summary>
    internal sealed class UdpDnsSocket : IDnsSocket
    {
        private readonly UdpClient udp;
        public UdpDnsSocket(AddressFamily family, IPAddress? bind)
        {
            udp = new UdpClient(family);
            if (family == AddressFamily.InterNetworkV6)
                try { udp.Client.DualMode = false; } catch (SocketException) { }
            // Windows-only socket control call; a SocketException from it is ignored.
            if (OperatingSystem.IsWindows())
                try { udp.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null); }
                catch (SocketException) { }
            // Port 0 lets the system choose the source port.
            IPAddress any = bind ?? (family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any);
            // On a bind failure the client is disposed before rethrowing, and Query's catch turns
            // the failure into "could not start".
            try { udp.Client.Bind(new IPEndPoint(any, 0)); }
            catch { udp.Dispose(); throw; }
        }
        public void Send(byte[] packet, IPEndPoint destination) => udp.Send(packet, destination);
        public bool Receive(int timeoutMs, out byte[] payload, out IPAddress? source)
        {
            // The timeout is reset on every call, and kept at least 1 because a ReceiveTimeout of
            // 0 means wait forever.
            udp.Client.ReceiveTimeout = Math.Max(1, timeoutMs);
            try
            {
                var endpoint = new IPEndPoint(udp.Client.AddressFamily == AddressFamily.InterNetworkV6
                    ? IPAddress.IPv6Any : IPAddress.Any, 0);
                payload = udp.Receive(ref endpoint);
                source = endpoint.Address;
                return true;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                // Only a timeout becomes false; other socket errors propagate to Query, which
                // reports them as "other".
                payload = [];
                source = null;
                return false;
            }
        }
        public void Dispose() => udp.Dispose();
    }

    /// <summary>
    /// Beacon facts; a missing value is an unknown.
    /// </summary>
    public sealed class BeaconDetails
    {
        public string? Ssid { get; set; }
        public bool Hidden { get; set; }
        public int? Channel { get; set; }
        public int? CenterChannel { get; set; }
        public int? ChannelWidthMhz { get; set; }
        public int? Streams { get; set; }
        public double? MaxRateMbps { get; set; }
        public string? Phy { get; set; }
        public string? Security { get; set; }
        public string? Pmf { get; set; }
        public int? Clients { get; set; }
        public double? ChannelUtilPct { get; set; }
        public string? CountryCode { get; set; }
        public bool? RoamingK { get; set; }
        public bool? RoamingV { get; set; }
        public bool? RoamingR { get; set; }
        public List<double> BasicRatesMbps { get; } = [];
        /// <summary>
        /// Null when no basic rates were recorded; otherwise the lowest one.
        /// </summary>
        public double? MinBasicRateMbps => BasicRatesMbps.Count == 0 ? null : BasicRatesMbps.Min();
        public int? DtimPeriod { get; set; }
    }
}
