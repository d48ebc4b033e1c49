/*
 * The rule set that makes it safe to run at all.
 *
 * Two guards keep this from sabotaging your network:
 *
 *  1. A client is never given an address until YOU pick it. We hold what we
 *     heard from this client, show its identity, and wait. Declining leaves
 *     the client unanswered, so it falls back to APIPA instead of being handed
 *     whatever address we happen to be configured with.
 *
 *  2. Once granted, only that client is answered, and only to its IP. Every
 *     other device on the link is ignored outright, not declined, because a
 *     decline from a real server would make an ordinary device drop back to
 *     APIPA too.
 */

using System;
using System.Collections.Generic;
using System.Net;

namespace NetWorks.Services.MicroDhcp;

/// <summary>Everything the consent and binding logic produced for one exchange.</summary>
public readonly struct PolicyResult
{
    /// <summary>
    /// Bundles the optional reply frame, the audit event and the user-facing note. A null reply
    /// means nothing is sent, which is how most branches of Handle end.
    /// </summary>
    public PolicyResult(DhcpPacket? reply, PolicyEvent ev, string note)
    {
        Reply = reply;
        Event = ev;
        Note = note;
    }

    public DhcpPacket? Reply { get; }
    public PolicyEvent Event { get; }
    /// <summary>Shown to the user whether or not a frame was sent.</summary>
    public string Note { get; }
}

/// <summary>
/// The stateful consent and binding logic. This is where the safety property
/// lives, so it takes no sockets and has no I/O of its own: <see cref="Handle"/>
/// returns the reply AND the security event as one result, which keeps the two
/// from drifting apart. A DHCP server that binds one address to two clients
/// hands out conflicting leases silently, so the audit trail is part of the
/// return value, not a side channel that could be forgotten in a later branch.
/// </summary>
public sealed class LeasePolicy
{
    /// <summary>
    /// Devices heard but never chosen, kept for display. Handle fills it only when a packet comes
    /// from a device other than the pending or allowed one, and nothing here ever clears it.
    /// </summary>
    private readonly HashSet<string> _otherMacs = new();
    /// <summary>
    /// Devices the user declined. This is consulted only while no device is allowed, and a later
    /// Allow of the same device removes it again.
    /// </summary>
    private readonly HashSet<string> _ignoredMacs = new();
    /// <summary>
    /// The first device that asked while nothing was chosen. It stays pending until Allow or Ignore
    /// clears it, and while it is set every other asking device is recorded as other and left
    /// unanswered.
    /// </summary>
    private string? _pendingMac;

    public LeasePolicy(IPAddress serverIp, IPAddress poolIp, IPAddress mask, int leaseSeconds,
                       IPAddress? gateway = null, IReadOnlyList<IPAddress>? dnsServers = null,
                       PxeOptions? pxe = null)
    {
        ServerIp = serverIp;
        PoolIp = poolIp;
        Mask = mask;
        LeaseSeconds = leaseSeconds;
        Gateway = gateway;
        // Stores an empty list rather than null, so Build can test Count without a null check.
        DnsServers = dnsServers ?? Array.Empty<IPAddress>();
        Pxe = pxe;
    }

    /// <summary>Boot server options added to every offer and acknowledgement. Null means normal service only.</summary>
    public PxeOptions? Pxe { get; }

    /// <summary>Default gateway, so the guest leaves the link instead of idling on it.</summary>
    public IPAddress? Gateway { get; }

    public IReadOnlyList<IPAddress> DnsServers { get; }

    /// <summary>
    /// The same parameters with no memory of any client. A session reruns
    /// on this instead of cloning whichever policy instance last served someone.
    /// </summary>
    public LeasePolicy CloneFresh() => new LeasePolicy(ServerIp, PoolIp, Mask, LeaseSeconds, Gateway, DnsServers, Pxe);

    public IPAddress ServerIp { get; }
    public IPAddress PoolIp { get; }
    public IPAddress Mask { get; }
    public int LeaseSeconds { get; }

    /// <summary>The selected client, or null while we are still looking.</summary>
    public string? AllowedMac { get; private set; }

    /// <summary>The client the address is currently bound to.</summary>
    public string? BoundMac { get; private set; }

    public IReadOnlyCollection<string> OtherMacs => _otherMacs;

    /// <summary>The user picked this client; it may now be answered.</summary>
    public void Allow(string mac)
    {
        // Stored normalised so it compares against packet addresses in one form, for example
        // "aa-bb-cc-dd-ee-ff" becomes "AA:BB:CC:DD:EE:FF".
        AllowedMac = Normalize(mac);
        _pendingMac = null;
        // A device declined earlier can still be picked later, and removing it here keeps the
        // allowed and declined sets from disagreeing.
        _ignoredMacs.Remove(AllowedMac);
    }

    /// <summary>Refuse this client outright, and stop waiting on it if it was pending.</summary>
    public void Ignore(string mac)
    {
        var norm = Normalize(mac);
        _ignoredMacs.Add(norm);
        // Clearing the pending slot lets the next device that asks become pending instead of being
        // logged as other.
        if (_pendingMac == norm) _pendingMac = null;
    }

    /// <summary>
    /// Null becomes an empty string, so the result is never null.
    /// </summary>
    public static string Normalize(string? mac) =>
        (mac ?? "").Trim().Replace('-', ':').ToUpperInvariant();

    /// <summary>
    /// Decides one request in a fixed order: non-client and relayed packets first, then the consent
    /// stage while AllowedMac is null, then the selected-device and binding checks, and only then
    /// the message type. Every exit returns a PolicyResult, and only Discover and Request ever
    /// produce a reply.
    /// </summary>
    public PolicyResult Handle(DhcpPacket m)
    {
        if (m.Op != DhcpPacket.BootRequestOp)
            return new PolicyResult(null, PolicyEvent.None, "ignored: not a client message");

        // A relayed packet has passed a router (giaddr set, hops >= 1). Acting on
        // one would reply unicast to the relay, not the client - or simply
        // broadcast the address to an entire routed network. This tool serves a
        // single point-to-point link, so a relayed request is an abort, never a
        // reply; silence lets the client back off instead of being half-served.
        if (m.IsRelayed)
            return new PolicyResult(null, PolicyEvent.RelayedPacket,
                $"relayed packet (giaddr={m.GiAddr}): this is a routed network, not a point-to-point link");

        var mac = m.ClientMac;
        var type = m.MessageType;

        // In the consent stage nothing is ever sent; only the pending device and the two sets are
        // updated.
        if (AllowedMac is null)
        {
            if (_ignoredMacs.Contains(mac))
                return new PolicyResult(null, PolicyEvent.OtherClientIgnored, $"ignored: you declined {mac}");

            // Nothing chosen yet, so discovery and leftover requests both simply
            // mean "a device showed up". Nothing is sent until the user acts.
            if (type != DhcpPacket.Discover && type != DhcpPacket.Request)
                return new PolicyResult(null, PolicyEvent.None, $"ignored: {DhcpPacket.TypeName(type)} before consent");

            // Example: device A discovers and becomes pending with ClientSeen. When A asks again
            // it gets "waiting for consent", and when device B asks it is added to OtherMacs and
            // left unanswered.
            if (_pendingMac is null)
            {
                _pendingMac = mac;
                return new PolicyResult(null, PolicyEvent.ClientSeen,
                    $"device {mac} is asking for an address; waiting for your consent");
            }
            if (_pendingMac == mac)
                return new PolicyResult(null, PolicyEvent.None, "waiting for consent");

            _otherMacs.Add(mac);
            return new PolicyResult(null, PolicyEvent.OtherClientIgnored, $"ignored: a different device ({mac}) while waiting for consent");
        }

        if (mac != AllowedMac)
        {
            _otherMacs.Add(mac);
            return new PolicyResult(null, PolicyEvent.OtherClientIgnored, $"ignored: {mac} is not the selected device {AllowedMac}");
        }

        // The lease is held by one client at a time, even the selected one.
        if (BoundMac is not null && mac != BoundMac)
            return new PolicyResult(null, PolicyEvent.OtherClientIgnored, $"ignored: lease already bound to {BoundMac}");

        switch (type)
        {
            case DhcpPacket.Discover:
                return new PolicyResult(Build(m, DhcpPacket.Offer), PolicyEvent.Offered, $"OFFER {PoolIp}");

            case DhcpPacket.Request:
            {
                // A Request can be addressed to us, to a different server, or broadcast.
                // We only answer ours. Staying silent on the rest is what lets the
                // leftover Request of some other DHCP session die instead of being
                // granted by this one.
                if (m.ServerId is not null && !m.ServerId.Equals(ServerIp))
                    return new PolicyResult(null, PolicyEvent.NotForUs, $"client chose another server ({m.ServerId})");

                // A requested-address option wins. Otherwise a non-zero ciaddr, as a renewing
                // client sends, counts as the request; with neither, asked stays null and the
                // client gets a NAK.
                var asked = m.RequestedIp
                            ?? (!m.CiAddr.Equals(IPAddress.Any) ? m.CiAddr : null);

                if (asked is not null && asked.Equals(PoolIp))
                {
                    // Binding happens only on an ACK; an OFFER alone never sets BoundMac.
                    BoundMac = mac;
                    return new PolicyResult(Build(m, DhcpPacket.Ack), PolicyEvent.Acked, $"ACK {PoolIp}");
                }
                var nak = Build(m, DhcpPacket.Nak);
                return new PolicyResult(nak, PolicyEvent.Nak, $"NAK (client asked for {asked?.ToString() ?? "nothing"})");
            }

            case DhcpPacket.Release:
                // Release and Decline free the binding without any reply, so the selected device
                // can be granted again on its next Request.
                BoundMac = null;
                return new PolicyResult(null, PolicyEvent.Released, "device released the lease");

            case DhcpPacket.Decline:
                BoundMac = null;
                return new PolicyResult(null, PolicyEvent.Declined, "device declined the address (it reports an IP conflict)");

            default:
                return new PolicyResult(null, PolicyEvent.None, $"ignored: {DhcpPacket.TypeName(type)}");
        }
    }

    /// <summary>
    /// Builds an OFFER, ACK or NAK that echoes the request's transaction id, flags, hardware
    /// address and ciaddr, so the client can match the reply to what it sent.
    /// </summary>
    private DhcpPacket Build(DhcpPacket req, byte type)
    {
        var rep = new DhcpPacket
        {
            Op = DhcpPacket.BootReplyOp,
            HType = 1, HLen = 6,
            Xid = req.Xid,
            Flags = req.Flags,
            ChAddr = req.ChAddr,
            CiAddr = req.CiAddr,
            YiAddr = (type == DhcpPacket.Nak) ? IPAddress.Any : PoolIp,
            SiAddr = (type == DhcpPacket.Nak) ? IPAddress.Any : ServerIp,
        };
        rep.Options.Add(new(DhcpOption.MessageType, new[] { type }));
        rep.Options.Add(new(DhcpOption.ServerIdentifier, ServerIp.GetAddressBytes()));
        if (type != DhcpPacket.Nak)
        {
            // The lease is written as four bytes in network order, so 600 seconds becomes 00 00 02
            // 58 whichever byte order the host uses.
            rep.Options.Add(new(DhcpOption.LeaseTime,
                BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder(LeaseSeconds))));
            rep.Options.Add(new(DhcpOption.SubnetMask, Mask.GetAddressBytes()));
            if (Gateway is not null)
                rep.Options.Add(new(DhcpOption.Router, Gateway.GetAddressBytes()));
            if (DnsServers.Count > 0)
                rep.Options.Add(new(DhcpOption.DnsServer,
                    [.. System.Linq.Enumerable.SelectMany(DnsServers, d => d.GetAddressBytes())]));
            // Runs last, after the standard options are in place, and never on a NAK.
            Pxe?.Apply(req, rep);
        }
        return rep;
    }
}
