/*
 * Walks a span of 802.11 information elements as id, length and body triples and fills one
 * BeaconDetails with SSID, basic rates, channel, width, security, roaming flags and stream count.
 * HT, VHT, HE and EHT elements also set generation flags and per-stream MCS values in locals.
 * After the loop those locals choose the Phy label and one of three rate formulas for MaxRateMbps.
 * Channel, width and streams can be overwritten by later elements, so where several elements carry
 * the same field, their order in the input decides the result. ParseRsn is called from the loop to
 * decode the RSN element into Security and Pmf strings.
 */
using System.Buffers.Binary;
using System.Text;

namespace WiFiStudio.Core;

/// <summary>802.11 capability detection via Information Elements / HT-VHT-HE-EHT capabilities.</summary>
public static class InformationElements
{
    /// <summary>Parse Information Elements and return capability details.</summary>
    public static BeaconDetails Parse(ReadOnlySpan<byte> bytes, int? primary = null, string? band = null)
    {
        // Channel starts as the caller's value; DS Params, HT Operation and the 6 GHz part of HE
        // Operation can overwrite it.
        var d = new BeaconDetails { Channel = primary };
        // These locals live only for this call and are read after the loop to pick Phy and the
        // rate formula.
        bool ht = false, vht = false, he = false, eht = false;
        int? htMcs = null, vhtMcs = null, heMcs = null;
        bool sgi20 = false, sgi40 = false;
        bool sgi160 = false, sgi80 = false;

        int offset = 0;
        while (offset + 2 <= bytes.Length)
        {
            int id = bytes[offset++];
            int len = bytes[offset++];
            // A body that runs past the end stops parsing altogether rather than skipping one
            // element, and everything read so far is kept.
            if (offset + len > bytes.Length) break;
            var body = bytes.Slice(offset, len);
            offset += len;

            switch (id)
            {
                case 0: // SSID
                    // A zero-length SSID or one made only of zero bytes counts as hidden and
                    // leaves Ssid null.
                    d.Hidden = body.Length == 0 || AllZero(body);
                    d.Ssid = d.Hidden ? null : Encoding.UTF8.GetString(body);
                    break;
                case 1:
                case 50: // Supported + Extended Supported Rates
                    foreach (var x in body)
                    {
                        // Only rates with the top bit set are kept; the low seven bits count 500
                        // kbps steps, e.g. 0x8C gives 12 / 2 = 6 Mbps.
                        if ((x & 0x80) != 0)
                        {
                            double mbps = (x & 0x7F) / 2.0;
                            if (mbps > 0 && !d.BasicRatesMbps.Contains(mbps)) d.BasicRatesMbps.Add(mbps);
                        }
                    }
                    break;
                case 3: // DS Params — primary channel
                    // Skipped for band "6", so there DS Params never overrides the channel.
                    if (body.Length >= 1 && band != "6") d.Channel = body[0];
                    break;
                case 5: // TIM — DTIM period
                    if (body.Length >= 2) d.DtimPeriod = body[1] > 0 ? body[1] : null;
                    break;
                case 7: // Country
                    if (body.Length >= 3) d.CountryCode = Encoding.ASCII.GetString(body[..2]);
                    break;
                case 11: // QBSS Load — clients + channel utilisation
                    if (body.Length >= 5)
                    {
                        d.Clients = U16(body);
                        // Scales the 0–255 load byte to a percentage, e.g. 128 gives 50.196,
                        // rounded to 50.2.
                        d.ChannelUtilPct = Math.Round(body[2] * 100.0 / 255.0, 1, MidpointRounding.AwayFromZero);
                    }
                    break;
                case 45: // HT Capabilities (802.11n/Wi-Fi 4)
                    if (body.Length >= 26)
                    {
                        ht = true;
                        // ??= sets 20 only when no width is known yet, so an operation element
                        // read earlier keeps its wider value.
                        d.ChannelWidthMhz ??= 20;
                        int htStreams = 0, htMaxMcs = -1;
                        // Bytes 3–6 are scanned as an MCS bitmask with 8 bits per stream; the last
                        // set bit wins, e.g. bit 7 of byte 4 gives i = 1, j = 7, so 2 streams and
                        // index 15.
                        for (int i = 0; i < 4; i++)
                            for (int j = 0; j < 8; j++)
                                if ((body[3 + i] & (1 << j)) != 0) { htStreams = i + 1; htMaxMcs = i * 8 + j; }
                        if (htStreams > 0)
                        {
                            d.Streams = htStreams;
                            // Index 15 becomes 7 here, which fits the 8-entry HtBase table.
                            htMcs = htMaxMcs % 8; // MCS index within one stream
                            sgi20 = (U16(body) & (1 << 5)) != 0;  // short GI 20 MHz
                            sgi40 = (U16(body) & (1 << 6)) != 0;  // short GI 40 MHz
                        }
                    }
                    break;
                case 61: // HT Operation — current channel / width
                    if (body.Length >= 22)
                    {
                        ht = true;
                        d.Channel = body[0];
                        int secOffset = body[1] & 0x03;
                        // Width is 40 only when bit 2 is set and the offset is 1 (above) or 3
                        // (below); e.g. channel 36 with body[1] = 0x05 gives 40 MHz centred on 38.
                        d.ChannelWidthMhz = (body[1] & 0x04) != 0 && secOffset is 1 or 3 ? 40 : 20;
                        d.CenterChannel = d.ChannelWidthMhz == 40 ? body[0] + (secOffset == 1 ? 2 : -2) : body[0];
                    }
                    break;
                case 48: // RSN — security / PMF
                    ParseRsn(body, d);
                    break;
                case 54: // Mobility Domain — 802.11r FT
                    if (body.Length >= 3) d.RoamingR = true;
                    break;
                case 70: // RRM Enabled Capabilities — 802.11k neighbor reports
                    if (body.Length >= 5) d.RoamingK = true;
                    break;
                case 127: // Extended Capabilities — bit 19 = BSS Transition (802.11v)
                    // Unlike the r and k flags, which only turn on, this flag can be reset to
                    // false by a later element.
                    if (body.Length >= 3) d.RoamingV = (body[2] & 0x08) != 0;
                    break;
                case 191: // VHT Capabilities (802.11ac / Wi-Fi 5)
                    if (body.Length >= 12)
                    {
                        vht = true;
                        // The MCS map starts after the 4-byte capability field; MapStreams returns
                        // the stream count and the highest 2-bit code, 0 to 2.
                        int streams = MapStreams(U16(body.Slice(4)), out int vm);
                        if (streams > 0)
                        {
                            d.Streams = streams;
                            vhtMcs = vm;
                            sgi80 = (U32(body) & (1u << 5)) != 0;   // SGI 80 MHz
                            sgi160 = (U32(body) & (1u << 6)) != 0;  // SGI 160 MHz
                        }
                    }
                    break;
                case 192: // VHT Operation — current channel width
                    if (body.Length >= 5)
                    {
                        vht = true;
                        byte cw = body[0];
                        if (cw != 0)
                        {
                            // Width code 0 leaves the HT width in place. Code 1 with centre
                            // segments 8 channels apart also counts as 160, e.g. 42 and 50 give
                            // 160 MHz centred on 50.
                            d.ChannelWidthMhz = cw == 2 || cw == 3 || (body[2] != 0 && Math.Abs(body[1] - body[2]) == 8)
                                ? 160 : 80;
                            d.CenterChannel = d.ChannelWidthMhz == 160 && body[2] != 0 ? body[2] : body[1];
                        }
                    }
                    break;
                case 221: // Vendor (Microsoft) — WPA OUI 00:50:F2 type 1
                    // ParseRsn assigns Security unconditionally and this line uses ??=, so a fully
                    // parsed RSN element decides Security whichever element comes first.
                    if (body.Length >= 6 && body[0] == 0x00 && body[1] == 0x50 && body[2] == 0xF2 && body[3] == 0x01)
                        d.Security ??= "WPA Personal";
                    break;
                case 255: // Element ID extension
                    if (body.Length < 1) break;
                    switch (body[0])
                    {
                        case 35: // HE Capabilities (802.11ax / Wi-Fi 6)
                            if (body.Length < 22) break;
                            he = true;
                            // The map at body offset 18 covers widths up to 80 MHz. When the flag
                            // below is set, the map at offset 22 replaces both streams and MCS.
                            int heStreams = MapStreams(U16(body.Slice(18)), out int hm);
                            if (heStreams > 0)
                            {
                                d.Streams = heStreams;
                                heMcs = hm;
                            }
                            if ((body[7] & 0x08) != 0 && body.Length >= 26)  // wider-channel MCS map present
                            {
                                int heStreams2 = MapStreams(U16(body.Slice(22)), out int hm2);
                                if (heStreams2 > 0) { d.Streams = heStreams2; heMcs = hm2; }
                            }
                            break;
                        case 36: // HE Operation (802.11ax / Wi-Fi 6)
                            if (body.Length < 7) break;
                            he = true;
                            // Reads a 24-bit little-endian field from bytes 1–3. With both
                            // optional parts present, the 6 GHz info starts at 7 + 3 + 1 = 11, so
                            // the body needs at least 16 bytes.
                            int parameters = body[1] | body[2] << 8 | body[3] << 16;
                            int sixGhzOffset = 7;  // after ext-id byte, parameters, BSS colour and basic MCS set
                            if ((parameters & (1 << 14)) != 0) sixGhzOffset += 3;   // VHT operation info present
                            if ((parameters & (1 << 15)) != 0) sixGhzOffset += 1;   // co-hosted BSS indicator present
                            if ((parameters & (1 << 17)) != 0 && body.Length >= sixGhzOffset + 5)  // 6 GHz operation info
                            {
                                d.Channel = body[sixGhzOffset];
                                int bw = body[sixGhzOffset + 1] & 0x03;
                                int ccSeg0 = body[sixGhzOffset + 2], ccSeg1 = body[sixGhzOffset + 3];
                                d.ChannelWidthMhz = bw == 0 ? 20 : bw == 1 ? 40 : bw == 2 ? 80 : 160;
                                // For 160 MHz the second segment is the centre when it is
                                // non-zero; otherwise the first segment is used.
                                d.CenterChannel = bw == 3 && ccSeg1 != 0 ? ccSeg1 : ccSeg0;
                            }
                            break;
                        case 108: // EHT Capabilities (802.11be / Wi-Fi 7) — spatial streams
                            if (body.Length < 12) break;
                            eht = true;
                            int mcsStart = 12;
                            if (body.Length < mcsStart + 3) break;
                            int maxStreams = 0;
                            // Takes the largest low nibble of every byte from offset 12 to the end
                            // as the stream count; no MCS is kept for EHT.
                            for (int i = mcsStart; i < body.Length; i++)
                                maxStreams = Math.Max(maxStreams, body[i] & 0x0F);
                            if (maxStreams > 0) d.Streams = maxStreams;
                            break;
                        case 106: // EHT Operation (802.11be / Wi-Fi 7) — channel width up to 320 MHz
                            if (body.Length < 6) break;
                            eht = true;
                            if ((body[1] & 0x01) != 0 && body.Length >= 9)
                            {
                                int width = body[6] & 0x07;
                                // Codes 5–7 yield a null width, and a null width skips the rate
                                // calculation below.
                                d.ChannelWidthMhz = width switch
                                {
                                    0 => 20,
                                    1 => 40,
                                    2 => 80,
                                    3 => 160,
                                    4 => 320,
                                    _ => null
                                };
                                d.CenterChannel = body[8] != 0 ? body[8] : body[7];
                            }
                            break;
                    }
                    break;
            }
        }

        // The newest generation seen wins; "Wi-Fi 6E" needs both HE and band "6".
        d.Phy = eht ? "Wi-Fi 7"
              : he ? (band == "6" ? "Wi-Fi 6E" : "Wi-Fi 6")
              : vht ? "Wi-Fi 5"
              : ht ? "Wi-Fi 4"
              : null;

        // Max link rate from the highest MCS/stream/width/GI capability found.
        if (d.Streams is int n && d.ChannelWidthMhz is int w)
        {
            // EHT always uses MCS code 13. If the chosen generation has no MCS value, the chain
            // falls through to older formulas. Both Streams and width must be known, or
            // MaxRateMbps stays unset.
            double? rate = eht ? HeRate(13, n, w)
                         : he && heMcs is int hm ? HeRate(hm, n, w)
                         : vht && vhtMcs is int vm ? VhtRate(vm, n, w, w == 160 ? sgi160 : sgi80)
                         : ht && htMcs is int mcs ? HtRate(mcs, n, w == 40, w == 40 ? sgi40 : sgi20)
                         : null;
            d.MaxRateMbps = rate is null ? null : Math.Round(rate.Value, 1, MidpointRounding.AwayFromZero);
        }
        // Rates are deduplicated as they are added and sorted ascending only here.
        d.BasicRatesMbps.Sort();
        return d;
    }

    private static bool AllZero(ReadOnlySpan<byte> b) { foreach (var x in b) if (x != 0) return false; return true; }
    private static ushort U16(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadUInt16LittleEndian(b);
    private static uint U32(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadUInt32LittleEndian(b);

    // VHT-MCS map: 2 bits per spatial stream -> (streams, highest MCS)
    private static int MapStreams(ushort map, out int mcs)
    {
        // Each stream has 2 bits and code 3 means unsupported. Streams is the highest supported
        // index plus one, even with gaps, e.g. 0xFFFA gives 2 streams and code 2.
        int streams = 0; mcs = 0;
        for (int i = 0; i < 8; i++)
        {
            int v = (map >> (i * 2)) & 3;
            if (v != 3) { streams = i + 1; mcs = Math.Max(mcs, v); }
        }
        return streams;
    }

    // PHY rate formulas
    private static readonly double[] HtBase = { 6.5, 13, 19.5, 26, 39, 52, 58.5, 65 };

    /// <summary>
    /// HtBase holds one-stream 20 MHz long-GI rates. Width scales by 108/52 tones and SGI by 4/3.6
    /// µs, e.g. MCS 7, 2 streams, 40 MHz, SGI: 65 × 2 × 2.077 × 1.111 = 300 Mbps.
    /// </summary>
    private static double HtRate(int mcs, int streams, bool wide, bool sgi)
        => HtBase[mcs] * streams * (wide ? 108.0 / 52 : 1) * (sgi ? 4.0 / 3.6 : 1);

    private static double VhtRate(int mcs, int streams, int width, bool sgi)
    {
        int tones = width switch { 20 => 52, 40 => 108, 160 => 468, _ => 234 };
        // At 20 MHz, code 2 drops to code 1 unless the stream count is a multiple of 3.
        if (width == 20 && mcs == 2 && streams % 3 != 0) mcs = 1; // highest MCS invalid at 20 MHz unless 3 or 6 streams
        // Bits per tone times coding rate for the top MCS of codes 0, 1 and 2. Dividing by the 4.0
        // or 3.6 µs symbol gives Mbps, e.g. 80 MHz, code 2, 2 streams, SGI: 234 × 6.667 × 2 / 3.6
        // = 866.7.
        double b = mcs switch { 0 => 5, 1 => 6, _ => 20.0 / 3 };
        return tones * b * streams / (sgi ? 3.6 : 4.0);
    }

    private static double HeRate(int mcs, int streams, int width)
    {
        int data = width switch { 20 => 234, 40 => 468, 160 => 1960, 320 => 3920, _ => 980 };
        // Code 13 is only passed for EHT. Dividing by the 13.6 µs symbol gives Mbps, e.g. 80 MHz,
        // code 2, 2 streams: 980 × 8.333 × 2 / 13.6 = 1201.0.
        double b = mcs switch { 0 => 5, 1 => 20.0 / 3, 13 => 10, _ => 25.0 / 3 };
        return data * b * streams / 13.6; // 800 ns GI
    }

    private static void ParseRsn(ReadOnlySpan<byte> b, BeaconDetails d)
    {
        // Only version 1 is read. Bytes 2–5 hold the group suite, which is skipped, so the
        // pairwise count sits at offset 6.
        if (b.Length < 8 || U16(b) != 1) return;
        int offset = 6;
        int pairwiseCount = U16(b.Slice(offset)); offset += 2;
        // Each 4-byte suite list must fit in the buffer; if it doesn't, return leaves Security and
        // Pmf untouched.
        if (pairwiseCount > (b.Length - offset) / 4) return;
        offset += pairwiseCount * 4;
        if (offset + 2 > b.Length) return;
        int akmCount = U16(b.Slice(offset)); offset += 2;
        if (akmCount > (b.Length - offset) / 4) return;
        bool psk = false, sae = false, owe = false, ent = false, eap256 = false;
        // AKM suites outside the 00-0F-AC OUI are skipped.
        for (int i = 0; i < akmCount; i++, offset += 4)
        {
            if (b[offset] != 0x00 || b[offset + 1] != 0x0F || b[offset + 2] != 0xAC) continue;
            switch (b[offset + 3])
            {
                case 1: case 3: case 5: ent = true; break;
                case 2: case 4: case 6: psk = true; break;
                case 8: case 9: sae = true; break;
                case 12: case 13: eap256 = true; break;
                case 18: owe = true; break;
            }
        }
        // Checks run in priority order, so OWE beats everything else. A valid element with no
        // recognised AKM still reports "WPA2".
        d.Security = owe ? "OWE"
                   : eap256 ? "WPA3 Enterprise"
                   : sae && psk ? "WPA2/WPA3 Personal"
                   : sae ? "WPA3 Personal"
                   : ent ? "WPA2 Enterprise"
                   : psk ? "WPA2 Personal" : "WPA2";

        // The capabilities word follows the AKM list. Bit 6 means required and bit 7 means
        // capable, and required is checked first. Pmf stays unchanged when the word is missing.
        if (offset + 2 <= b.Length)
        {
            ushort caps = U16(b.Slice(offset));
            d.Pmf = (caps & 0x40) != 0 ? "Required" : (caps & 0x80) != 0 ? "Capable" : "Not supported";
        }
    }
}
