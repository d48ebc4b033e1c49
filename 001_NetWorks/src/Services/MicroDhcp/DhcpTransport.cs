/*
 * Carries one received DHCP request with where it arrived and who sent it, names the port-conflict
 * failure, and holds a transport's packet counters.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NetWorks.Services.MicroDhcp;

/// <summary>A request, with the details needed to answer it on the right wire.</summary>
public sealed class ReceivedDhcp
{
    /// <summary>
    /// Interface index and destination come from the receive's packet information, so the answer
    /// can go back on the adapter it arrived on.
    /// </summary>
    public ReceivedDhcp(DhcpPacket packet, int interfaceIndex, IPEndPoint source, IPAddress destination)
    {
        Packet = packet;
        InterfaceIndex = interfaceIndex;
        Source = source;
        Destination = destination;
    }

    public DhcpPacket Packet { get; }
    public int InterfaceIndex { get; }
    public IPEndPoint Source { get; }
    public IPAddress Destination { get; }
}

/// <summary>
/// The DHCP server port is taken by another program; the message names it,
/// because a generic bind error leaves the user nowhere to go.
/// </summary>
public sealed class DhcpPortInUseException : Exception
{
    public DhcpPortInUseException(string message) : base(message) { }
}

/// <summary>Packet counters of a transport.</summary>
public sealed class TransportStats
{
    /// <summary>
    /// Plain fields bumped with ++ by the receive loop; Received counts every datagram, including
    /// those later counted as WrongInterface or Malformed.
    /// </summary>
    public long Received;
    public long Malformed;
    public long WrongInterface;
    public long Sent;
}
