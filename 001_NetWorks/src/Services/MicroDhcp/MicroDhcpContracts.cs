/*
 * The seams of the point-to-point DHCP server: the socket, the link guard, the firewall scope, the
 * rogue-server probe and the address applier. The real Windows classes implement them; tests hand
 * MicroDhcpDependencies their own versions. IFirewallScope and ILinkGuard are shared with the file
 * server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace NetWorks.Services.MicroDhcp;

/// <summary>DHCP socket on one interface: Open first, then receive and answer.</summary>
public interface IDhcpTransport : IDisposable
{
    TransportStats Stats { get; }
    void Open();
    Task ReceiveLoopAsync(Func<ReceivedDhcp, Task> handler, CancellationToken ct);
    Task SendBroadcastAsync(DhcpPacket reply, CancellationToken ct);
}

/// <summary>Watches the armed adapter; Violation ends the session.</summary>
public interface ILinkGuard : IDisposable
{
    event Action<string>? Violation;
    /// <summary>True when the link came up, false when it went down.</summary>
    event Action<bool>? LinkStateChanged;
    void Start();
}

/// <summary>A temporary inbound firewall opening on one adapter, removed again by RemoveAsync.</summary>
public interface IFirewallScope
{
    Task<FirewallPrepareResult> PrepareAsync(string adapterAlias);
    Task RemoveAsync();
}

/// <summary>Finds other DHCP servers answering on an interface.</summary>
public interface IRogueServerProbe
{
    Task<IReadOnlyList<IPAddress>> FindServersAsync(int interfaceIndex, TimeSpan window, CancellationToken ct);
}

/// <summary>Sets a static IPv4 address without a gateway on an adapter.</summary>
public interface IAdapterAddressApplier
{
    Task<ApplyResult> ApplyStaticAsync(string adapterName, IPAddress ip, IPAddress mask);
}
