/*
 * Listens on UDP port 67 on all IPv4 addresses but serves only requests that arrived on one chosen
 * interface. Open must run first; ReceiveLoopAsync and SendBroadcastAsync throw without it. Open
 * turns on packet information so each datagram reports its interface, and pins outgoing sends to
 * that interface. The loop parses each datagram and awaits the handler before the next receive, so
 * requests are handled one at a time. Dispose clears the socket, which ends a running loop
 * quietly.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NetWorks.Services.MicroDhcp;

/// <summary>
/// Real UDP/67 over IPv4, tied to exactly one interface.
///
/// Requests that arrive on any other interface are counted and dropped, and
/// replies are sent out through this interface only.
/// </summary>
public sealed class UdpDhcpTransport : IDhcpTransport, IDisposable
{
    /// <summary>IP_UNICAST_IF (IPPROTO_IP) — sends out through one interface.</summary>
    private const int IpUnicastIf = 31;

    private readonly int _ifIndex;
    private Socket? _socket;

    public TransportStats Stats { get; } = new();

    public UdpDhcpTransport(int interfaceIndex) => _ifIndex = interfaceIndex;

    public void Open()
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // Needed so ReceiveMessageFromAsync reports the arrival interface that the loop
            // filters on.
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
            s.EnableBroadcast = true;
            s.Bind(new IPEndPoint(IPAddress.Any, 67));
            // This option takes the interface index in network byte order, hence the conversion.
            s.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)IpUnicastIf,
                IPAddress.HostToNetworkOrder(_ifIndex));
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AddressAlreadyInUse or SocketError.AccessDenied)
        {
            // Someone else has the port. Say which one, because "bind failed"
            // leaves the user nowhere to go.
            s.Dispose();
            throw new DhcpPortInUseException(
                $"UDP port 67 is already in use by {PortOwnerLookup.DescribeOwnerOfUdpPort(67)}. " +
                "Stop that program or feature, then try again.");
        }
        catch
        {
            // Any other failure also releases the socket before rethrowing, so a failed Open
            // leaves _socket unset.
            s.Dispose();
            throw;
        }
        _socket = s;
    }

    public async Task ReceiveLoopAsync(Func<ReceivedDhcp, Task> handler, CancellationToken ct)
    {
        var sock = _socket ?? throw new InvalidOperationException("Open() first");
        // One buffer serves every receive; it is safe because the handler is awaited before the
        // next receive overwrites it.
        var buf = new byte[2048];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);

        while (!ct.IsCancellationRequested)
        {
            SocketReceiveMessageFromResult r;
            bool transientError = false;
            // Cancellation, disposal, or a socket error during cancellation all end the loop
            // without throwing.
            try { r = await sock.ReceiveMessageFromAsync(buf, SocketFlags.None, any, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) when (ct.IsCancellationRequested) { return; }
            catch (SocketException)
            {
                transientError = true;
                r = default;
            }

            if (transientError)
                // e.g. ICMP port unreachable surfacing as a receive error on
                // Windows — ignored rather than killing the loop.
                await Task.Delay(200).ConfigureAwait(false);
            else
            {
                // Counted before filtering, so what reached the handler is Received minus
                // WrongInterface and Malformed.
                Stats.Received++;
                if (r.PacketInformation.Interface != _ifIndex) { Stats.WrongInterface++; continue; }
                if (!DhcpPacket.TryParse(buf.AsSpan(0, r.ReceivedBytes), out var pkt, out _))
                { Stats.Malformed++; continue; }

                try
                {
                    await handler(new ReceivedDhcp(pkt, r.PacketInformation.Interface,
                        (IPEndPoint)r.RemoteEndPoint, r.PacketInformation.Address))
                        .ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // one bad packet must not stop the server answering the next one
                }
            }
        }
    }

    public async Task SendBroadcastAsync(DhcpPacket reply, CancellationToken ct)
    {
        var sock = _socket ?? throw new InvalidOperationException("Open() first");
        // Always the limited broadcast to client port 68; the interface pinned in Open decides
        // which wire it leaves on.
        await sock.SendToAsync(reply.ToBytes(), SocketFlags.None,
            new IPEndPoint(IPAddress.Broadcast, 68), ct).ConfigureAwait(false);
        Stats.Sent++;
    }

    public void Dispose()
    {
        // Clears the field first so later calls see no socket and throw; disposing also makes a
        // pending receive end the loop.
        var s = _socket; _socket = null;
        try { s?.Dispose(); } catch { }
    }
}
