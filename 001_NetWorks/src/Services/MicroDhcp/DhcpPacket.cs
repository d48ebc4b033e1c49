/*
 * Reads and writes DHCP messages as plain objects. TryParse checks length, op, hardware type and
 * the magic cookie, copies the fixed header from set byte offsets, then walks the
 * code-length-value options into Options. It refuses anything that would read past the buffer. The
 * derived properties look options up by code in Options, so they reflect whatever was parsed or
 * added. A reply is built by setting fields and adding options, then calling ToBytes, which writes
 * the same layout back with the message type first and padding to MinPacketLength.
 */
using System.Net;

namespace NetWorks.Services.MicroDhcp;

/// <summary>
/// One parsed DHCP message (RFC 2131). Pure bytes in, fields out - no sockets, no
/// state, no clock - so every piece of the encoding can be tested on any OS.
/// </summary>
public sealed class DhcpPacket
{
    /// <summary>
    /// Op through the boot-file field take bytes 0 to 235. The cookie then occupies 236 to 239, and
    /// options start at 240.
    /// </summary>
    public const int HeaderLength = 236;        // fixed fields, before the magic cookie
    public const int MinPacketLength = 300;     // classic BOOTP floor - pad to this
    public const int MaxPacketLength = 1500;    // never accept a packet bigger than an Ethernet frame
    /// <summary>
    /// Enforced only when parsing. ToBytes writes however many options are in the list.
    /// </summary>
    public const int MaxOptions = 64;           // bounds a crafted option loop

    /// <summary>BOOTP op codes: a client request and a server reply.</summary>
    public const byte BootRequestOp = 1, BootReplyOp = 2;

    // DHCP message types (option 53).
    public const byte Discover = 1, Offer = 2, Request = 3, Decline = 4,
                      Ack = 5, Nak = 6, Release = 7, Inform = 8;

    public static readonly byte[] MagicCookie = { 99, 130, 83, 99 };

    // ---- fixed header fields ----------------------------------------------
    public byte Op { get; set; }
    /// <summary>
    /// Together with HLen these defaults match the only hardware type TryParse accepts: type 1,
    /// length 6.
    /// </summary>
    public byte HType { get; set; } = 1;        // Ethernet
    public byte HLen { get; set; } = 6;
    public byte Hops { get; set; }
    public uint Xid { get; set; }
    public ushort Secs { get; set; }
    public ushort Flags { get; set; }
    public IPAddress CiAddr { get; set; } = IPAddress.Any;   // client's current address
    public IPAddress YiAddr { get; set; } = IPAddress.Any;   // address WE are offering
    public IPAddress SiAddr { get; set; } = IPAddress.Any;
    public IPAddress GiAddr { get; set; } = IPAddress.Any;   // relay agent (non-zero = relayed)
    /// <summary>
    /// Always 16 bytes when parsed. Only the first HLen bytes form the MAC shown by ClientMac.
    /// </summary>
    public byte[] ChAddr { get; set; } = new byte[16];       // client hardware address
    public string SName { get; set; } = "";
    public string BootFile { get; set; } = "";

    /// <summary>Every option, in the order they arrived. Code 61 (client id) matters
    /// because it can differ from the hardware address; code 53 is the message type.</summary>
    public List<KeyValuePair<byte, byte[]>> Options { get; } = new();

    // ---- derived ----------------------------------------------------------
    public bool BroadcastFlag => (Flags & 0x8000) != 0;   // client cannot receive unicast yet
    public bool IsRelayed => !GiAddr.Equals(IPAddress.Any);

    /// <summary>Client hardware address as hex pairs, e.g. 00:12:3F:AA:BB:CC.</summary>
    public string ClientMac =>
        string.Join(":", ChAddr.Take(Math.Min((int)HLen, 16)).Select(b => b.ToString("X2")));

    /// <summary>
    /// The option value must be exactly one byte. Anything else gives null, which TypeName shows as
    /// "(no type)".
    /// </summary>
    public byte? MessageType => TryGet(53, out var v) && v.Length == 1 ? v[0] : (byte?)null;

    /// <summary>Option 12, the client's host name, as text.</summary>
    public string? HostName => Text(12);

    /// <summary>Option 50 - the address the client was offered and is asking to keep.</summary>
    public IPAddress? RequestedIp => TryGet(50, out var v) && v.Length == 4 ? new IPAddress(v) : null;

    /// <summary>Option 54 - which server the client is talking to.</summary>
    public IPAddress? ServerId => TryGet(54, out var v) && v.Length == 4 ? new IPAddress(v) : null;

    /// <summary>Option 55 - the parameters the client asked for.</summary>
    public string? ParamRequestList => TryGet(55, out var v) ? string.Join(",", v) : null;

    /// <summary>Option 61 - the client identifier, raw bytes as hex.</summary>
    public string? ClientId => TryGet(61, out var v) ? Convert.ToHexString(v) : null;

    /// <summary>Option 93 - the client system architecture (RFC 4578): 0 = BIOS x86,
    /// 6 = UEFI IA32, 7 = UEFI x64, 9 = UEFI x64 HTTP boot. Null if not present.</summary>
    public ushort? ClientArchitecture =>
        TryGet(93, out var v) && v.Length == 2 ? (ushort)((v[0] << 8) | v[1]) : (ushort?)null;

    /// <summary>True if option 60 begins with "PXEClient" - the device is PXE-aware and
    /// will use options 66/67 (whether or not they are present on THIS reply).</summary>
    public bool IsPxeClient => VendorClass != null && VendorClass.StartsWith("PXEClient", StringComparison.Ordinal);

    /// <summary>True if option 77 (user class) contains "iPXE" - the client is past the
    /// firmware PXE ROM and already running iPXE. Detected so the next-stage boot file
    /// is sent instead of the first-stage one (which would loop forever).</summary>
    public bool IsIpxeClient
    {
        get
        {
            // The value needs at least four bytes. The scan tries every start position, so "iPXE"
            // may appear anywhere, but the match is case-sensitive.
            if (!TryGet(77, out var v) || v.Length < 4) return false;
            for (int i = 0; i + 4 <= v.Length; i++)
                if (v[i] == (byte)'i' && v[i + 1] == (byte)'P' && v[i + 2] == (byte)'X' && v[i + 3] == (byte)'E')
                    return true;
            return false;
        }
    }

    /// <summary>Option 60, the device's vendor class (e.g. "CPQRIB3", "iDRAC", "MSFT 5.0").</summary>
    public string? VendorClass => Text(60);

    /// <summary>Plain option text with NULs dropped and non-printables as '?'; null if missing.</summary>
    private string? Text(byte code)
    {
        if (!TryGet(code, out var v)) return null;
        // Example: bytes 'a', 0, 0x01, 'b' become "a?b". The NUL is dropped and the control byte
        // shown as '?'.
        return new string(v.Where(b => b != 0).Select(b => b >= 0x20 && b < 0x7F ? (char)b : '?').ToArray());
    }

    /// <summary>
    /// Returns the first option with the code. A repeated code later in the list is never seen by
    /// any getter.
    /// </summary>
    public bool TryGet(byte code, out byte[] value)
    {
        foreach (var o in Options)
            if (o.Key == code) { value = o.Value; return true; }
        // A miss gives an empty array rather than null, so callers can read Length safely.
        value = Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// Known types get their names. Any other value, such as 9, gives "type9".
    /// </summary>
    public static string TypeName(byte? t) => t switch
    {
        Discover => "DISCOVER",
        Offer => "OFFER",
        Request => "REQUEST",
        Decline => "DECLINE",
        Ack => "ACK",
        Nak => "NAK",
        Release => "RELEASE",
        Inform => "INFORM",
        null => "(no type)",
        var x => $"type{x}",
    };

    // ---- parse / write ----------------------------------------------------

    /// <summary>
    /// Parses one message. Returns false for anything that is not a well-formed, sane
    /// DHCP packet - a network service gets garbage from scanners and broken devices
    /// as well as from DHCP clients, and must never throw on it.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> d, out DhcpPacket msg, out string error)
    {
        // msg is created up front because it is an out parameter. A failed parse hands back a
        // partly filled packet that callers should not use.
        msg = new DhcpPacket();
        error = "";

        // 240 bytes is the fixed header plus the cookie, the least a packet can be. Options may
        // then be absent entirely.
        if (d.Length < HeaderLength + 4)
        { error = $"too short ({d.Length} bytes)"; return false; }
        if (d.Length > MaxPacketLength)
        { error = "too long"; return false; }

        // Op 1 is a client request and op 2 a server reply.
        if (d[0] is not (1 or 2)) { error = $"bad op {d[0]}"; return false; }
        // Only Ethernet with 6-byte addresses is accepted.
        if (d[1] != 1 || d[2] != 6) { error = $"unsupported htype/hlen {d[1]}/{d[2]}"; return false; }
        if (!d.Slice(HeaderLength, 4).SequenceEqual(MagicCookie))
        { error = "bad magic cookie"; return false; }

        msg.Op = d[0];
        msg.HType = d[1];
        msg.HLen = d[2];
        msg.Hops = d[3];
        // Multi-byte header fields are big-endian. Example: bytes 12 34 56 78 give Xid 0x12345678.
        msg.Xid = (uint)(d[4] << 24 | d[5] << 16 | d[6] << 8 | d[7]);
        msg.Secs = (ushort)(d[8] << 8 | d[9]);
        msg.Flags = (ushort)(d[10] << 8 | d[11]);
        msg.CiAddr = new IPAddress(d.Slice(12, 4));
        msg.YiAddr = new IPAddress(d.Slice(16, 4));
        msg.SiAddr = new IPAddress(d.Slice(20, 4));
        msg.GiAddr = new IPAddress(d.Slice(24, 4));
        msg.ChAddr = d.Slice(28, 16).ToArray();
        msg.SName = CString(d.Slice(44, 64));
        msg.BootFile = CString(d.Slice(108, 128));

        // Each option is a code byte, a length byte and that many value bytes.
        int i = 240; // options after the magic cookie
        while (i < d.Length)
        {
            byte code = d[i++];
            // Pad has no length byte, so the loop moves on by one byte.
            if (code == 0) continue;     // pad
            // Bytes after the end option are ignored. A packet with no end option still parses,
            // stopping at the buffer's end.
            if (code == 255) break;      // end
            if (i >= d.Length) { error = "option truncated (no length)"; return false; }
            int len = d[i++];
            // Example: with i at 250 after the length byte, length 10 and a 255-byte packet, 260 >
            // 255 is refused.
            if (i + len > d.Length) { error = $"option {code} runs past the packet"; return false; }
            // Checked before adding, so at most 64 options are kept. A packet with more is refused
            // outright rather than cut short.
            if (msg.Options.Count >= MaxOptions) { error = "too many options"; return false; }
            msg.Options.Add(new KeyValuePair<byte, byte[]>(code, d.Slice(i, len).ToArray()));
            i += len;
        }
        return true;
    }

    /// <summary>NUL-terminated text in a fixed field, with non-printables shown as '?'.</summary>
    private static string CString(ReadOnlySpan<byte> f)
    {
        // A field with no NUL is read in full.
        int end = f.IndexOf((byte)0);
        if (end < 0) end = f.Length;
        var sb = new System.Text.StringBuilder(end);
        for (int i = 0; i < end; i++) sb.Append(f[i] is >= 0x20 and < 0x7F ? (char)f[i] : '?');
        return sb.ToString();
    }

    private static byte[] FixedField(string? text, int size)
    {
        var buf = new byte[size]; // zero = NUL-terminated / empty
        if (string.IsNullOrEmpty(text)) return buf;
        // One byte is always left as zero for the terminator. Example: a 70-character server name
        // written into the 64-byte field keeps 63 characters plus the NUL.
        int n = Math.Min(text.Length, size - 1);
        for (int i = 0; i < n; i++)
            buf[i] = text[i] is >= (char)0x20 and < (char)0x7F ? (byte)text[i] : (byte)'?';
        return buf; // the zero padding terminates it
    }

    /// <summary>Writes this message for transmission: fixed header, cookie, options, end,
    /// padded to the classic 300-byte floor (some old clients ignore shorter replies).</summary>
    public byte[] ToBytes()
    {
        var o = new List<byte>(MinPacketLength)
        {
            Op, HType, HLen, Hops,
            (byte)(Xid >> 24), (byte)(Xid >> 16), (byte)(Xid >> 8), (byte)Xid,
            (byte)(Secs >> 8), (byte)Secs, (byte)(Flags >> 8), (byte)Flags,
        };
        o.AddRange(CiAddr.GetAddressBytes());
        o.AddRange(YiAddr.GetAddressBytes());
        o.AddRange(SiAddr.GetAddressBytes());
        o.AddRange(GiAddr.GetAddressBytes());
        // A shorter ChAddr is padded with zeros and a longer one cut to 16, so the header stays
        // aligned.
        o.AddRange(ChAddr.Length == 16 ? ChAddr : ChAddr.Concat(new byte[16]).Take(16));
        o.AddRange(FixedField(SName, 64));
        o.AddRange(FixedField(BootFile, 128));
        o.AddRange(MagicCookie);

        // OrderBy is stable, so the message-type option goes first and the others keep the order
        // they were added.
        foreach (var opt in Options.OrderBy(o => o.Key == 53 ? 0 : 1))
        {
            o.Add(opt.Key);
            o.Add((byte)opt.Value.Length);
            o.AddRange(opt.Value);
        }
        // After the end option, zeros pad the message up to 300 bytes.
        o.Add(255); // end
        while (o.Count < MinPacketLength) o.Add(0);
        return o.ToArray();
    }

    /// <summary>Parses "AA:BB:CC:DD:EE:FF" or "AA-BB-..." into 6 bytes; null if bad.</summary>
    public static byte[]? ParseMac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac)) return null;
        // Both separators are accepted, even mixed.
        var parts = mac.Trim().Split(':', '-');
        if (parts.Length != 6) return null;
        var b = new byte[6];
        // Each part is read as hex. Example: "a" and "0A" both give 10, while "100" overflows a
        // byte and makes the whole result null.
        for (int i = 0; i < 6; i++)
            if (!byte.TryParse(parts[i], System.Globalization.NumberStyles.HexNumber, null, out b[i]))
                return null;
        return b;
    }
}
