namespace WiFiStudio.Core;

/// <summary>The DNS leg's own question and the reading of a reply's header: a query message for
/// one name, and the response code of a reply that answers it.</summary>
public static class DnsMessages
{
    public static byte[] Question(ushort id, string name)
    {
        // Empty labels vanish, so a trailing dot or doubled dots do not add zero-length labels.
        var labels = name.Trim().TrimEnd('.').Split('.', StringSplitOptions.RemoveEmptyEntries);
        // 17 bytes: a 12-byte header, the terminating zero label and 4 bytes of type and class;
        // each label adds its length byte.
        var length = 17; foreach (var l in labels) length += l.Length + 1;
        var message = new byte[length];
        // Flags 0x0100 asks for recursion; the question count is one.
        message[0] = (byte)(id >> 8); message[1] = (byte)id; message[2] = 0x01; message[5] = 0x01;
        int o = 12; foreach (var l in labels) { var bytes = System.Text.Encoding.ASCII.GetBytes(l); message[o++] = (byte)Math.Min(255, bytes.Length); bytes.AsSpan(0, Math.Min(255, bytes.Length)).CopyTo(message.AsSpan(o)); o += Math.Min(255, bytes.Length); }
        // Type 1 and class 1 are stored as big-endian 16-bit values after the root label.
        message[o++] = 0x00; message[o + 1] = 0x01; message[o + 3] = 0x01;
        return message;
    }
    public static int? ReplyRcode(ReadOnlySpan<byte> message, ushort id)
    {
        if (message.Length < 12) return null;
        if (((ushort)(message[0] << 8 | message[1])) != id) return null;
        int flags = message[2] << 8 | message[3];
        // The top flag bit marks a response; a message without it, such as an echoed query, is not
        // taken as a reply.
        if ((flags & 0x8000) == 0) return null;
        // The response code is the low four bits of the flags word.
        return flags & 0x0F;
    }
    public static bool IsResponse(ReadOnlySpan<byte> message, ushort id) => ReplyRcode(message, id) is not null;
}
