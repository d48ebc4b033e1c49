/*
 * Sends one broadcast DHCP Discover pinned to a chosen interface, collects the address of every
 * server that replies within a time window, and reads the system ARP table to list other hardware
 * addresses seen on that same interface. The probe owns one socket for the whole call. It sends
 * first and then listens until the window closes or the caller cancels. The neighbor lookup is a
 * separate, synchronous, best-effort query that returns an empty or partial list instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NetWorks.Services.MicroDhcp;

/// <summary>
/// Rogue-server detection (PLAN §12.8, TECHNICAL-SPEC §7.10): broadcast a Discover and listen
/// — on the chosen interface — for every server that answers with an Offer/Ack.
/// The probe pins its traffic to the chosen interface with the IP_UNICAST_IF option.
/// </summary>
public sealed class DhcpProbe : IRogueServerProbe
{
    /// <summary>IP_UNICAST_IF (socket option level IP). Not a named SocketOptionName.</summary>
    private const int IpUnicastIf = 31;

    /// <summary>
    /// Returns each distinct responding server once, in the order first heard. An empty list means
    /// nobody answered within the window. If the caller's token fires, this throws instead of
    /// returning what it has so far.
    /// </summary>
    public async Task<IReadOnlyList<IPAddress>> FindServersAsync(int interfaceIndex, TimeSpan window, CancellationToken ct)
    {
        var found = new List<IPAddress>();

        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Makes every received datagram report the interface it arrived on, which the interface
        // filter in the receive loop depends on.
        s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
        s.EnableBroadcast = true;
        // The interface index is converted to network byte order before being passed to this
        // option.
        s.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)IpUnicastIf,
            IPAddress.HostToNetworkOrder(interfaceIndex));
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        // Replies are addressed to the DHCP client port, so the socket must listen there rather
        // than on an ephemeral port.
        s.Bind(new IPEndPoint(IPAddress.Any, DhcpConstants.ClientPort));

        // A broadcast Discover from a random, locally administered hardware address.
        var disc = new DhcpPacket
        {
            Op = DhcpConstants.OpRequest,
            Xid = (uint)Random.Shared.Next(),
            Flags = DhcpConstants.FlagBroadcast,
        };
        // A first byte of 0x02 has the multicast bit clear and the locally administered bit set,
        // so the address is unicast and cannot collide with a vendor-assigned one.
        disc.ChAddr[0] = 0x02;
        for (int b = 1; b < 6; b++) disc.ChAddr[b] = (byte)Random.Shared.Next(256);
        disc.Options.Add(new(DhcpConstants.OptMessageType, new[] { DhcpConstants.Discover }));
        disc.Options.Add(new(DhcpConstants.OptHostName, Encoding.ASCII.GetBytes("networks-probe")));

        await s.SendToAsync(disc.ToBytes(), SocketFlags.None,
            new IPEndPoint(IPAddress.Broadcast, DhcpConstants.ServerPort), ct).ConfigureAwait(false);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(window);
        var buf = new byte[2048];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        // The loop keeps listening after the first reply so that every server answering in the
        // window is collected, not just the fastest.
        while (!cts.IsCancellationRequested)
        {
            SocketReceiveMessageFromResult r;
            try
            {
                r = await s.ReceiveMessageFromAsync(buf, SocketFlags.None, any, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { break; }

            // Drops datagrams that arrived on any other interface, so servers on other networks
            // are not reported.
            if (r.PacketInformation.Interface != interfaceIndex) continue;
            if (!DhcpPacket.TryParse(buf.AsSpan(0, r.ReceivedBytes), out var p, out _)) continue;
            // Only replies carrying this probe's transaction id count; other clients' DHCP traffic
            // on the link is ignored.
            if (p.Op != DhcpConstants.OpReply || p.Xid != disc.Xid) continue;

            // There is no point comparing against "the" configured server for a passive listener
            // that intends to report *other* servers: the enforcement path compares against the
            // configured address. Here we simply report each distinct responding server.
            var serverId = p.ServerId ?? ((IPEndPoint)r.RemoteEndPoint).Address;
            // Uses the reply's server identifier when present, otherwise the sender's address. The
            // check means a server sending several replies is listed once.
            if (!found.Contains(serverId)) found.Add(serverId);
        }
        ct.ThrowIfCancellationRequested();
        return found;
    }
}

/// <summary>The peers visible on the link (PLAN §12.8 "P2P device visibility").</summary>
public static class LinkNeighbors
{
    [System.Runtime.InteropServices.DllImport("iphlpapi.dll")]
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(
        System.Runtime.InteropServices.DllImportSearchPath.System32)]
    private static extern uint GetIpNetTable(nint table, ref int size, [System.Runtime.InteropServices.MarshalAs(
        System.Runtime.InteropServices.UnmanagedType.Bool)] bool order);

    /// <summary>
    /// Returns MAC strings of ARP entries on the given interface, excluding this host's own
    /// address. Any failure is swallowed, so callers get an empty or partial list rather than an
    /// exception.
    /// </summary>
    public static IReadOnlyList<string> OtherDevices(int interfaceIndex, IPAddress ownIp)
    {
        var result = new List<string>();
        try
        {
            int size = 0;
            // The first call with no buffer only reports the buffer size the table needs.
            GetIpNetTable(IntPtr.Zero, ref size, false);
            if (size <= 0) return result;
            nint table = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            try
            {
                // A nonzero status means the table could not be read, and the empty list is
                // returned.
                if (GetIpNetTable(table, ref size, false) != 0) return result;
                // The table begins with a 4-byte row count, and fixed 24-byte rows follow from
                // offset 4. Within a row, the fields are read at offsets 0 (interface), 4 (address
                // length), 8 (MAC), 16 (IPv4) and 20 (type).
                int count = System.Runtime.InteropServices.Marshal.ReadInt32(table);
                byte[] own = ownIp.GetAddressBytes();
                for (int i = 0; i < count; i++)
                {
                    nint row = table + 4 + i * 24; // MIB_IPNETROW, sizeof = 24
                    int ifIndex = System.Runtime.InteropServices.Marshal.ReadInt32(row, 0);
                    if (ifIndex != interfaceIndex) continue;
                    int macLength = System.Runtime.InteropServices.Marshal.ReadInt32(row, 4);
                    int type = System.Runtime.InteropServices.Marshal.ReadInt32(row, 20);
                    if (macLength != 6) continue; // Ethernet-style addresses only
                    if (type is not 3 and not 4) continue; // dynamic / static entries only
                    var mac = new byte[6];
                    System.Runtime.InteropServices.Marshal.Copy(row + 8, mac, 0, 6);
                    // Skips all-zero, all-ones and multicast (low bit of the first byte set)
                    // addresses, which are not real peers.
                    if (mac.All(b => b == 0) || mac.All(b => b == 0xFF) || (mac[0] & 0x01) != 0) continue;
                    var ip = new byte[4];
                    System.Runtime.InteropServices.Marshal.Copy(row + 16, ip, 0, 4);
                    if (ip.AsSpan().SequenceEqual(own)) continue;
                    // For example, bytes 02 1A 2B 3C 4D 5E become "02:1A:2B:3C:4D:5E".
                    string mac64 = string.Join(":", mac.Select(b => b.ToString("X2")));
                    if (!result.Contains(mac64)) result.Add(mac64);
                }
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(table); }
        }
        catch { /* advisory only */ }
        // If an exception occurs part-way through, the entries collected before it are still
        // returned.
        return result;
    }
}
