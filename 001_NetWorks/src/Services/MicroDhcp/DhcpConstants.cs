/*
 * Numbers of the DHCP protocol (RFC 2131/2132) named once: the ports, the BOOTP op codes, the
 * broadcast flag and the option codes the server and the probe write.
 */
namespace NetWorks.Services.MicroDhcp;

/// <summary>Option codes written into replies.</summary>
public static class DhcpOption
{
    public const byte SubnetMask = 1;
    public const byte Router = 3;
    public const byte DnsServer = 6;
    public const byte LeaseTime = 51;
    public const byte MessageType = 53;
    public const byte ServerIdentifier = 54;
}

/// <summary>Ports, op codes and flags used when building a probe DISCOVER.</summary>
public static class DhcpConstants
{
    public const int ServerPort = 67;
    public const int ClientPort = 68;
    public const byte OpRequest = DhcpPacket.BootRequestOp;
    public const byte OpReply = DhcpPacket.BootReplyOp;
    /// <summary>Asks the server to broadcast its answer; the client has no address yet.</summary>
    public const ushort FlagBroadcast = 0x8000;
    public const byte OptMessageType = DhcpOption.MessageType;
    public const byte OptHostName = 12;
    public const byte Discover = DhcpPacket.Discover;
}
