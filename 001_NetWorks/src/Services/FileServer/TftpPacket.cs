/*
 * Reads and writes TFTP packets (RFC 1350) with the option extension (RFC 2347-2349): RRQ/WRQ
 * carry "name\0mode\0" and then "option\0value\0" pairs, DATA and ACK a 16-bit block number, ERROR
 * a code and a text, OACK the accepted options. Option names are matched ignoring case and unknown
 * options are ignored. All numbers are big-endian.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace NetWorks.Services.FileServer;

public sealed class TftpPacket
{
    public const ushort OpRrq = 1, OpWrq = 2, OpData = 3, OpAck = 4, OpError = 5, OpOack = 6;

    /// <summary>
    /// Only the properties that belong to Opcode carry meaning; the others keep their defaults.
    /// Setters are private, so every packet comes from TryParse or one of the Create methods.
    /// </summary>
    public ushort Opcode { get; private set; }
    public string Filename { get; private set; } = "";
    public string Mode { get; private set; } = "";
    /// <summary>
    /// BlkSize, TSize and TimeoutSeconds are set only when the matching option parses as a number
    /// in range (blksize and timeout above zero, tsize zero or more); otherwise they stay null
    /// while the raw text remains in Options.
    /// </summary>
    public int? BlkSize { get; private set; }
    public long? TSize { get; private set; }
    public int? TimeoutSeconds { get; private set; }
    public ushort BlockNumber { get; private set; }
    public byte[] Data { get; private set; } = Array.Empty<byte>();
    public ushort ErrorCode { get; private set; }
    public string ErrorMessage { get; private set; } = "";
    /// <summary>
    /// Keys compare ignoring case, so a name sent twice in any casing keeps the value that came
    /// last.
    /// </summary>
    public Dictionary<string, string> Options { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    public static bool TryParse(ReadOnlySpan<byte> buf, out TftpPacket? packet, out string error)
    {
        packet = null;
        error = "";
        // Four bytes is the opcode plus a two-byte field, which also lets the DATA, ACK and ERROR
        // branches read their 16-bit number and slice past it without a further length check.
        if (buf.Length < 4)
        {
            error = "Packet too short.";
            return false;
        }
        var p = new TftpPacket { Opcode = BinaryPrimitives.ReadUInt16BigEndian(buf) };
        var body = buf[2..];
        switch (p.Opcode)
        {
            case OpRrq:
            case OpWrq:
            case OpOack:
            {
                var strings = SplitStrings(body);
                if (strings == null)
                {
                    error = "Strings are not zero-terminated.";
                    return false;
                }
                // An OACK carries no file name or mode, so its option pairs start at the first
                // string.
                int i = 0;
                if (p.Opcode != OpOack)
                {
                    // A four-byte request such as opcode, 0, 0 splits into two empty strings and
                    // is refused here for the empty name.
                    if (strings.Count < 2 || strings[0].Length == 0)
                    {
                        error = "Request without a file name or mode.";
                        return false;
                    }
                    p.Filename = strings[0];
                    p.Mode = strings[1];
                    i = 2;
                }
                // A trailing option with no value is dropped: for "f", "octet", "blksize" the loop
                // starts at 2, and 3 < 3 fails.
                for (; i + 1 < strings.Count; i += 2)
                    p.Options[strings[i]] = strings[i + 1];
                // For example blksize "1428" gives BlkSize 1428, while "0" or "abc" leaves it
                // null.
                if (p.Options.TryGetValue("blksize", out var b) && int.TryParse(b, out var bv) && bv > 0) p.BlkSize = bv;
                if (p.Options.TryGetValue("tsize", out var t) && long.TryParse(t, out var tv) && tv >= 0) p.TSize = tv;
                if (p.Options.TryGetValue("timeout", out var to) && int.TryParse(to, out var tov) && tov > 0) p.TimeoutSeconds = tov;
                break;
            }
            case OpData:
                p.BlockNumber = BinaryPrimitives.ReadUInt16BigEndian(body);
                // A four-byte DATA packet yields an empty Data array.
                p.Data = body[2..].ToArray();
                break;
            case OpAck:
                p.BlockNumber = BinaryPrimitives.ReadUInt16BigEndian(body);
                break;
            case OpError:
            {
                p.ErrorCode = BinaryPrimitives.ReadUInt16BigEndian(body);
                var rest = body[2..];
                // Without a terminator, the rest of the packet is taken as the message.
                int z = rest.IndexOf((byte)0);
                p.ErrorMessage = Encoding.ASCII.GetString(z >= 0 ? rest[..z] : rest);
                break;
            }
            default:
                error = $"Unknown opcode {p.Opcode}.";
                return false;
        }
        packet = p;
        return true;
    }

    /// <summary>Zero-terminated ASCII strings; null when the last one has no terminator.</summary>
    private static List<string>? SplitStrings(ReadOnlySpan<byte> body)
    {
        var list = new List<string>();
        while (body.Length > 0)
        {
            // For the body "a\0b\0" this gives ["a", "b"]; "a\0b" returns null; an empty body
            // gives an empty list.
            int z = body.IndexOf((byte)0);
            if (z < 0) return null;
            list.Add(Encoding.ASCII.GetString(body[..z]));
            body = body[(z + 1)..];
        }
        return list;
    }

    public static TftpPacket CreateAck(ushort block) => new() { Opcode = OpAck, BlockNumber = block };

    public static TftpPacket CreateData(ushort block, byte[] data) => new() { Opcode = OpData, BlockNumber = block, Data = data };

    public static TftpPacket CreateError(ushort code, string message) => new() { Opcode = OpError, ErrorCode = code, ErrorMessage = message ?? "" };

    /// <summary>
    /// The options are copied into a new case-insensitive dictionary, so later changes to the
    /// caller's dictionary do not reach the packet.
    /// </summary>
    public static TftpPacket CreateOack(Dictionary<string, string> options) =>
        new() { Opcode = OpOack, Options = new(options, StringComparer.OrdinalIgnoreCase) };

    /// <summary>
    /// One two-byte span is reused for the opcode and each 16-bit field. Strings are written as
    /// ASCII with a zero byte after each, so characters outside ASCII come out as '?'. An opcode
    /// outside the switch produces just the two opcode bytes.
    /// </summary>
    public byte[] ToBytes()
    {
        var ms = new MemoryStream();
        Span<byte> two = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(two, Opcode);
        ms.Write(two);
        void Str(string s)
        {
            ms.Write(Encoding.ASCII.GetBytes(s));
            ms.WriteByte(0);
        }
        switch (Opcode)
        {
            case OpRrq:
            case OpWrq:
                Str(Filename);
                Str(Mode);
                // Only the entries of Options are written, in the dictionary's enumeration order;
                // BlkSize, TSize and TimeoutSeconds are not serialised separately.
                foreach (var kv in Options) { Str(kv.Key); Str(kv.Value); }
                break;
            case OpOack:
                foreach (var kv in Options) { Str(kv.Key); Str(kv.Value); }
                break;
            case OpData:
                BinaryPrimitives.WriteUInt16BigEndian(two, BlockNumber);
                ms.Write(two);
                ms.Write(Data);
                break;
            case OpAck:
                BinaryPrimitives.WriteUInt16BigEndian(two, BlockNumber);
                ms.Write(two);
                break;
            case OpError:
                BinaryPrimitives.WriteUInt16BigEndian(two, ErrorCode);
                ms.Write(two);
                Str(ErrorMessage);
                break;
        }
        return ms.ToArray();
    }
}
