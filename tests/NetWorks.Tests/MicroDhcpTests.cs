/*
 * Tests of the point-to-point DHCP server: a lease exchange over 127.0.0.1 through the real
 * MicroDhcpService, LeasePolicy and DhcpPacket (only the Windows-bound firewall, probe and link
 * guard are doubles, and the transport is a loopback one), then the pure rules.
 */
using System.Net;
using System.Net.Sockets;
using NetWorks.Helpers;
using NetWorks.Services;
using NetWorks.Services.MicroDhcp;
using Xunit;

namespace NetWorks.Tests;

/// <summary>
/// Each service test builds its own Harness. The pure-rule tests further down call LeasePolicy,
/// PxeOptions and the validators directly, with no sockets.
/// </summary>
public class MicroDhcpTests
{
    // Addresses below are packet contents only; every socket is bound to 127.0.0.1.
    static readonly IPAddress PcIp = IPAddress.Parse("10.99.0.1");
    static readonly IPAddress Mask24 = IPAddress.Parse("255.255.255.0");
    static readonly IPAddress Pool = IPAddress.Parse("10.99.0.254");
    const string MacA = "02:00:00:00:00:0A";
    const string MacB = "02:00:00:00:00:0B";

    /// <summary>
    /// Describes one up Ethernet adapter with IfIndex 7, DHCP off and PcIp/Mask24 by default. The
    /// up, gateway, ip and mask parameters let the rule tests change one fact at a time.
    /// </summary>
    static AdapterFacts Facts(bool up = true, bool gateway = false, IPAddress ip = null, IPAddress mask = null) => new()
    {
        Name = "Ethernet 2",
        Description = "Intel(R) Ethernet Connection",
        IfIndex = 7,
        IsEthernetType = true,
        IsUp = up,
        HasGateway = gateway,
        IsDhcpEnabled = false,
        IPv4 = new[] { (ip ?? PcIp, mask ?? Mask24) },
    };

    // ---- doubles of the Windows-only parts ----------------------------------------------------

    /// <summary>Same contract as UdpDhcpTransport, on 127.0.0.1, replying unicast to the test client.</summary>
    sealed class LoopbackTransport : IDhcpTransport
    {
        /// <summary>
        /// This is the test client's endpoint, and every reply is sent to it.
        /// </summary>
        readonly IPEndPoint _client;
        Socket _socket;
        /// <summary>
        /// Local is the port the OS picked during Open. Harness.Send targets it, so Open must run
        /// before anything is sent.
        /// </summary>
        public IPEndPoint Local => (IPEndPoint)_socket.LocalEndPoint;
        public TransportStats Stats { get; } = new();
        public LoopbackTransport(IPEndPoint client) => _client = client;

        public void Open()
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        }

        /// <summary>
        /// Reads until cancellation, and any receive error, including cancellation or a closed
        /// socket, ends the loop quietly. Every datagram adds to Received. One that
        /// DhcpPacket.TryParse rejects also adds to Malformed and is dropped. A valid one is handed
        /// on with interface index 7, matching Facts, and the loopback address as the local
        /// address.
        /// </summary>
        public async Task ReceiveLoopAsync(Func<ReceivedDhcp, Task> handler, CancellationToken ct)
        {
            var buf = new byte[2048];
            while (!ct.IsCancellationRequested)
            {
                SocketReceiveFromResult r;
                try { r = await _socket.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct); }
                catch (Exception) { return; }
                Stats.Received++;
                if (!DhcpPacket.TryParse(buf.AsSpan(0, r.ReceivedBytes), out var p, out _)) { Stats.Malformed++; continue; }
                await handler(new ReceivedDhcp(p, 7, (IPEndPoint)r.RemoteEndPoint, IPAddress.Loopback));
            }
        }

        /// <summary>
        /// The reply goes straight to the test client rather than being broadcast, then it is
        /// counted in Sent.
        /// </summary>
        public async Task SendBroadcastAsync(DhcpPacket reply, CancellationToken ct)
        {
            await _socket.SendToAsync(reply.ToBytes(), SocketFlags.None, _client, ct);
            Stats.Sent++;
        }

        public void Dispose() => _socket?.Dispose();
    }

    sealed class FakeFirewall : IFirewallScope
    {
        /// <summary>
        /// Setting Ok to false before arming makes PrepareAsync refuse with the message that the
        /// firewall test asserts.
        /// </summary>
        public bool Ok = true;
        /// <summary>
        /// Counts RemoveAsync calls. Interlocked keeps the count right if the service removes the
        /// scope from another thread.
        /// </summary>
        public int Removed;
        public Task<FirewallPrepareResult> PrepareAsync(string adapterAlias) =>
            Task.FromResult(new FirewallPrepareResult { Ok = Ok, Message = Ok ? "" : "blocked by a rule" });
        public Task RemoveAsync() { Interlocked.Increment(ref Removed); return Task.CompletedTask; }
    }

    sealed class FakeProbe : IRogueServerProbe
    {
        /// <summary>
        /// An empty Answer means no other DHCP server was heard. Any address placed here makes
        /// arming refuse.
        /// </summary>
        public IReadOnlyList<IPAddress> Answer = Array.Empty<IPAddress>();
        public Task<IReadOnlyList<IPAddress>> FindServersAsync(int interfaceIndex, TimeSpan window, CancellationToken ct) =>
            Task.FromResult(Answer);
    }

    /// <summary>
    /// Start does nothing, so Violation and LinkStateChanged are raised only when a test calls
    /// Violate or Link.
    /// </summary>
    sealed class FakeGuard : ILinkGuard
    {
        public event Action<string> Violation;
        public event Action<bool> LinkStateChanged;
        public void Start() { }
        public void Dispose() { }
        public void Violate(string why) => Violation?.Invoke(why);
        public void Link(bool up) => LinkStateChanged?.Invoke(up);
    }

    /// <summary>A service wired like MicroDhcpService.Instance, with the doubles above and a test client socket.</summary>
    sealed class Harness : IDisposable
    {
        /// <summary>
        /// This socket acts as the device: it sends requests to Transport.Local and receives every
        /// reply from LoopbackTransport.
        /// </summary>
        public readonly Socket Client = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        public readonly FakeFirewall Firewall = new();
        public readonly FakeProbe Probe = new();
        /// <summary>
        /// Guard and Transport stay null until the service calls its factories while arming, so
        /// they are only usable after Arm.
        /// </summary>
        public FakeGuard Guard;
        public LoopbackTransport Transport;
        /// <summary>
        /// The clock is fixed, so lease expiry can be asserted as exactly Now plus LeaseSeconds.
        /// </summary>
        public DateTime Now = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        public readonly MicroDhcpService Service;

        public Harness()
        {
            Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // Receive gives up after 3 seconds with a SocketException, so a missing reply fails
            // the test instead of hanging it.
            Client.ReceiveTimeout = 3000;
            var facts = Facts();
            // With RunTimer false, session checks happen only when a test calls Tick. The 10 ms
            // probe window and zero settle delay let arming and re-arming finish well inside
            // WaitFor's limit.
            Service = new MicroDhcpService(new MicroDhcpDependencies
            {
                Snapshot = _ => facts,
                AllAdapters = () => new[] { facts },
                TransportFactory = _ => Transport = new LoopbackTransport((IPEndPoint)Client.LocalEndPoint),
                Firewall = Firewall,
                Probe = Probe,
                GuardFactory = (_, _) => Guard = new FakeGuard(),
                Neighbors = (_, _) => Array.Empty<string>(),
                Clock = () => Now,
                Log = (_, _) => { },
                LeaseSeconds = 600,
                RunTimer = false,
                ProbeWindow = TimeSpan.FromMilliseconds(10),
                LinkSettleDelay = TimeSpan.Zero,
            });
        }

        public Task<ArmResult> Arm(bool keepGoing = false) =>
            Service.ArmAsync("Ethernet 2", new ArmOptions { KeepGoingBetweenDevices = keepGoing });

        /// <summary>
        /// Transport exists only once Arm has created it through TransportFactory.
        /// </summary>
        public void Send(DhcpPacket p) => Client.SendTo(p.ToBytes(), Transport.Local);

        public DhcpPacket Receive()
        {
            var buf = new byte[2048];
            int n = Client.Receive(buf);
            // A reply that fails to parse fails the test, with the parser's error as the message.
            Assert.True(DhcpPacket.TryParse(buf.AsSpan(0, n), out var p, out var err), err);
            return p;
        }

        /// <summary>
        /// Returns true when nothing arrives within ms milliseconds, because the timeout's
        /// SocketException is read as silence. The finally block puts the 3-second timeout back.
        /// </summary>
        public bool ReceivesNothing(int ms)
        {
            Client.ReceiveTimeout = ms;
            try { Client.Receive(new byte[2048]); return false; }
            catch (SocketException) { return true; }
            finally { Client.ReceiveTimeout = 3000; }
        }

        /// <summary>Arms, lets MacA ask, accepts it and completes DISCOVER/OFFER/REQUEST/ACK.</summary>
        public async Task ServeMacA()
        {
            Assert.True((await Arm()).Ok);
            Send(Msg(DhcpPacket.Discover, MacA));
            await WaitFor(() => Service.State == MicroDhcpState.AwaitingConsent);
            Assert.True(Service.AcceptClient());
            // The first DISCOVER only moves the service to AwaitingConsent and gets no reply, so
            // after AcceptClient the device must ask again to receive an OFFER.
            Send(Msg(DhcpPacket.Discover, MacA));
            Assert.Equal(DhcpPacket.Offer, Receive().MessageType);
            // The REQUEST asks for Pool and names PcIp as server id, matching the OFFER, so it is
            // acknowledged.
            Send(Msg(DhcpPacket.Request, MacA, Pool, PcIp));
            Assert.Equal(DhcpPacket.Ack, Receive().MessageType);
            await WaitFor(() => Service.State == MicroDhcpState.Serving);
        }

        public void Dispose()
        {
            // Disarms the service before the client socket closes, whatever state the test left it
            // in.
            Service.DisarmBlocking("test end");
            Client.Dispose();
        }
    }

    /// <summary>
    /// Builds a client request with a fixed Xid. Flags 0x8000 is the broadcast bit that the
    /// round-trip test reads back. Options are added in this order: 53 message type, then, when
    /// given, 50 requested address, 54 server identifier and 12 host name.
    /// </summary>
    static DhcpPacket Msg(byte type, string mac, IPAddress requested = null, IPAddress serverId = null, string host = null)
    {
        var p = new DhcpPacket { Op = DhcpPacket.BootRequestOp, Xid = 0x1234, Flags = 0x8000 };
        DhcpPacket.ParseMac(mac).CopyTo(p.ChAddr, 0);
        p.Options.Add(new(53, new[] { type }));
        if (requested != null) p.Options.Add(new(50, requested.GetAddressBytes()));
        if (serverId != null) p.Options.Add(new(54, serverId.GetAddressBytes()));
        if (host != null) p.Options.Add(new(12, System.Text.Encoding.ASCII.GetBytes(host)));
        return p;
    }

    /// <summary>
    /// Polls every 10 ms, up to 300 times (about 3 seconds). It then asserts the condition once
    /// more, so a timeout fails instead of passing silently.
    /// </summary>
    static async Task WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    // ---- the service over loopback -------------------------------------------------------------

    [Fact]
    public async Task LeaseExchange_OfferAckThenNakForAnotherAddress()
    {
        using var h = new Harness();
        string granted = null;
        // The event may be raised off the test thread, so its effect is awaited through WaitFor
        // below.
        h.Service.LeaseGranted += (mac, ip) => granted = $"{mac} {ip}";

        var arm = await h.Arm();
        Assert.True(arm.Ok, arm.Message);
        Assert.Equal(MicroDhcpState.Armed, h.Service.State);
        // Without options, the address handed out is Pool.
        Assert.Equal(Pool, h.Service.PoolIp);

        h.Send(Msg(DhcpPacket.Discover, MacA, host: "camera-7"));
        await WaitFor(() => h.Service.State == MicroDhcpState.AwaitingConsent);
        // The host name is taken from option 12 of the first DISCOVER, before consent is given.
        Assert.Equal("camera-7", h.Service.Client.HostName);
        Assert.True(h.ReceivesNothing(200)); // nothing is sent before consent

        Assert.True(h.Service.AcceptClient());
        h.Send(Msg(DhcpPacket.Discover, MacA));
        var offer = h.Receive();
        Assert.Equal(DhcpPacket.Offer, offer.MessageType);
        // The OFFER carries Pool as the device address and PcIp as the server id, and it is
        // addressed to MacA.
        Assert.Equal(Pool, offer.YiAddr);
        Assert.Equal(PcIp, offer.ServerId);
        Assert.Equal(MacA, offer.ClientMac);

        h.Send(Msg(DhcpPacket.Request, MacA, Pool, PcIp));
        Assert.Equal(DhcpPacket.Ack, h.Receive().MessageType);
        await WaitFor(() => h.Service.State == MicroDhcpState.Serving);
        Assert.Equal(1, h.Service.DevicesServedCount);
        await WaitFor(() => granted == $"{MacA} {Pool}");
        // Expiry is the fixed clock plus the 600-second LeaseSeconds: 12:00:00 plus 600 s is
        // 12:10:00 UTC.
        Assert.Equal(h.Now.AddSeconds(600), h.Service.LeaseExpiresUtc);

        // A REQUEST for any address other than Pool gets a NAK whose device address is 0.0.0.0.
        h.Send(Msg(DhcpPacket.Request, MacA, IPAddress.Parse("10.99.0.50"), PcIp));
        var nak = h.Receive();
        Assert.Equal(DhcpPacket.Nak, nak.MessageType);
        Assert.Equal(IPAddress.Any, nak.YiAddr);

        await h.Service.DisarmAsync("done");
        Assert.Equal(MicroDhcpState.Idle, h.Service.State);
        // Disarming removes the firewall scope at least once.
        Assert.True(h.Firewall.Removed >= 1);
    }

    [Fact]
    public async Task OtherMac_AfterConsent_GetsNoReplyAndIsCounted()
    {
        using var h = new Harness();
        Assert.True((await h.Arm()).Ok);
        h.Send(Msg(DhcpPacket.Discover, MacA));
        await WaitFor(() => h.Service.State == MicroDhcpState.AwaitingConsent);
        h.Service.AcceptClient();

        // After consent was given to MacA, a DISCOVER from MacB gets no reply and is counted once
        // in OtherDeviceCount.
        h.Send(Msg(DhcpPacket.Discover, MacB));
        Assert.True(h.ReceivesNothing(300));
        await WaitFor(() => h.Service.OtherDeviceCount == 1);
    }

    [Fact]
    public async Task Release_WaitsForDevice_ThenDeclineDisarms()
    {
        using var h = new Harness();
        await h.ServeMacA();

        // A RELEASE ends the lease and clears its expiry, but the service stays up and waits for
        // the device.
        h.Send(Msg(DhcpPacket.Release, MacA));
        await WaitFor(() => h.Service.State == MicroDhcpState.WaitingForDevice);
        Assert.Null(h.Service.LeaseExpiresUtc);

        // A DECLINE reports the offered address as in use, so the service disarms and gives that
        // as its reason.
        h.Send(Msg(DhcpPacket.Decline, MacA));
        await WaitFor(() => h.Service.State == MicroDhcpState.Idle);
        Assert.Contains("already in use", h.Service.LastDisarmReason);
    }

    [Fact]
    public async Task SessionLimit_WarnsThenDisarmsThroughTick()
    {
        using var h = new Harness();
        TimeSpan? warned = null;
        h.Service.SessionEndingSoon += t => warned = t;
        Assert.True((await h.Arm()).Ok);
        // Once the service is armed, SessionEndsUtc has a value.
        var end = h.Service.SessionEndsUtc.Value;

        // One minute before the end, Tick raises SessionEndingSoon with the one minute left and
        // keeps the service running.
        h.Service.Tick(end - TimeSpan.FromMinutes(1));
        Assert.Equal(TimeSpan.FromMinutes(1), warned);
        Assert.True(h.Service.IsRunning);

        // At the end time itself, Tick disarms the service with the session-limit reason.
        h.Service.Tick(end);
        await WaitFor(() => h.Service.State == MicroDhcpState.Idle);
        Assert.Contains("session limit", h.Service.LastDisarmReason);
    }

    [Fact]
    public async Task LinkGuardViolation_Disarms()
    {
        using var h = new Harness();
        Assert.True((await h.Arm()).Ok);
        // A guard violation disarms the service and passes its text through as LastDisarmReason.
        h.Guard.Violate("The adapter gained a default gateway.");
        await WaitFor(() => h.Service.State == MicroDhcpState.Idle);
        Assert.Equal("The adapter gained a default gateway.", h.Service.LastDisarmReason);
    }

    [Fact]
    public async Task KeepGoing_CableOutAndBack_ReprobesAndRearms()
    {
        using var h = new Harness();
        Assert.True((await h.Arm(keepGoing: true)).Ok);
        // With KeepGoingBetweenDevices set, losing the cable moves the service to WaitingForCable
        // at once rather than disarming it. The state is asserted with no wait.
        h.Guard.Link(false);
        Assert.Equal(MicroDhcpState.WaitingForCable, h.Service.State);

        // When the cable returns, the service probes for other servers again and re-arms.
        h.Guard.Link(true);
        await WaitFor(() => h.Service.State == MicroDhcpState.Armed);
    }

    [Fact]
    public async Task Arm_RefusedWhenAnotherServerAnswers()
    {
        using var h = new Harness();
        // The probe reports one other server, so arming is refused.
        h.Probe.Answer = new[] { IPAddress.Parse("10.99.0.77") };
        var r = await h.Arm();
        Assert.False(r.Ok);
        Assert.Contains("Another DHCP server", r.Message);
        Assert.Equal(MicroDhcpState.Idle, h.Service.State);
        // The refusal removes the firewall scope exactly once.
        Assert.Equal(1, h.Firewall.Removed);
    }

    [Fact]
    public async Task Arm_RefusedWhenFirewallRefuses()
    {
        using var h = new Harness();
        // The firewall's message comes back unchanged as the arm result's message.
        h.Firewall.Ok = false;
        var r = await h.Arm();
        Assert.False(r.Ok);
        Assert.Equal("blocked by a rule", r.Message);
        Assert.Null(h.Transport); // the port was never opened
    }

    // ---- pure rules ----------------------------------------------------------------------------

    [Fact]
    public void Packet_RoundTripsAndRefusesGarbage()
    {
        // A REQUEST with a host name, with option 61 then inserted at the head of the option list.
        var p = Msg(DhcpPacket.Request, MacA, Pool, PcIp, "dev");
        p.Options.Insert(0, new(61, new byte[] { 1, 2 }));
        var bytes = p.ToBytes();
        // The packet is padded to MinPacketLength.
        Assert.Equal(DhcpPacket.MinPacketLength, bytes.Length);
        // Options start at byte 240, after the 236-byte fixed header and the 4-byte magic cookie.
        // Option 61 sits ahead of 53 in the list, yet 53 is written first.
        Assert.Equal(53, bytes[240]); // message type is written first

        Assert.True(DhcpPacket.TryParse(bytes, out var q, out _));
        Assert.Equal(MacA, q.ClientMac);
        Assert.Equal(Pool, q.RequestedIp);
        Assert.Equal(PcIp, q.ServerId);
        Assert.Equal("dev", q.HostName);
        // This is the broadcast bit that Msg set through Flags 0x8000.
        Assert.True(q.BroadcastFlag);

        // Byte 236 is the first byte of the cookie.
        bytes[236] = 0; // magic cookie
        Assert.False(DhcpPacket.TryParse(bytes, out _, out var err));
        Assert.Equal("bad magic cookie", err);
        // 100 bytes is shorter than the 236-byte fixed header, so the buffer is refused.
        Assert.False(DhcpPacket.TryParse(new byte[100], out _, out _));
    }

    [Fact]
    public void LeasePolicy_RelayedAndForeignServerAndDeclinedMac()
    {
        var policy = new LeasePolicy(PcIp, Pool, Mask24, 600);
        var relayed = Msg(DhcpPacket.Discover, MacA);
        // A non-zero GiAddr marks the packet as relayed.
        relayed.GiAddr = IPAddress.Parse("10.99.0.9");
        Assert.Equal(PolicyEvent.RelayedPacket, policy.Handle(relayed).Event);

        // A MAC the policy has not met is reported as ClientSeen.
        Assert.Equal(PolicyEvent.ClientSeen, policy.Handle(Msg(DhcpPacket.Discover, MacA)).Event);
        policy.Ignore(MacA);
        // After Ignore, the same MAC is reported as OtherClientIgnored.
        Assert.Equal(PolicyEvent.OtherClientIgnored, policy.Handle(Msg(DhcpPacket.Discover, MacA)).Event);

        // Allow given the dash-separated, lower-case form still matches MacA, so MAC matching
        // ignores the separator and the letter case.
        policy.Allow(MacA.Replace(':', '-').ToLowerInvariant());
        // A REQUEST naming a server id other than PcIp is meant for another server, so it gives
        // NotForUs and no reply.
        var other = policy.Handle(Msg(DhcpPacket.Request, MacA, Pool, IPAddress.Parse("10.99.0.9")));
        Assert.Equal(PolicyEvent.NotForUs, other.Event);
        Assert.Null(other.Reply);
    }

    [Fact]
    public void PxeOptions_ArchitectureAndIpxeScriptAndSubnetRule()
    {
        var pxe = new PxeOptions { NextServer = PcIp, BootFile = "boot/undionly.kpxe", BootFileUefi64 = "ipxe.efi", PxeScriptFile = "boot.ipxe" };
        // Architecture type 7 selects BootFileUefi64, and type 0 selects the plain BootFile.
        Assert.Equal("ipxe.efi", pxe.SelectBootFile(7));
        Assert.Equal("boot/undionly.kpxe", pxe.SelectBootFile(0));

        var policy = new LeasePolicy(PcIp, Pool, Mask24, 600, pxe: pxe);
        policy.Allow(MacA);
        var req = Msg(DhcpPacket.Discover, MacA);
        // Option 77 carrying "iPXE" gets PxeScriptFile as its boot file rather than a binary, with
        // NextServer as SiAddr.
        req.Options.Add(new(77, System.Text.Encoding.ASCII.GetBytes("iPXE")));
        var offer = policy.Handle(req).Reply;
        Assert.Equal("boot.ipxe", offer.BootFile);
        Assert.Equal(PcIp, offer.SiAddr);

        var bad = new PxeOptions { NextServer = IPAddress.Parse("10.98.0.5"), BootFile = "../x.efi" };
        var problems = bad.Validate(PcIp, Mask24);
        Assert.Equal(2, problems.Count);
    }

    [Fact]
    public void ArmOptionsParser_ProGateAndDnsAndShortAddresses()
    {
        // A build that names a boot file ("a.efi") with isPro false is refused, with an error that
        // mentions Pro.
        Assert.False(ArmOptionsParser.TryBuild(null, false, null, false, null, null, null, false,
            true, "10.99.0.1", "a.efi", null, null, out _, out var err, isPro: false));
        Assert.Contains("Pro", err);

        // Asking for DNS while giving only blank entries is refused.
        Assert.False(ArmOptionsParser.TryBuild(null, false, null, true, " ", "", null, false, out _, out err));
        Assert.StartsWith("Enter at least one DNS", err);

        // A two-octet address is refused.
        Assert.False(ArmOptionsParser.TryBuild("10.99", false, null, false, null, null, null, false, out _, out err));
        // A zero-padded octet would be read as octal (010 as 8), so it is refused.
        Assert.False(ArmOptionsParser.TryBuild("10.99.0.010", false, null, false, null, null, null, false, out _, out err));
        Assert.True(ArmOptionsParser.TryBuild("", true, "10.99.0.2", true, null, "9.9.9.9", null, false, out var o, out _));
        Assert.Equal(IPAddress.Parse("10.99.0.2"), o.Gateway);
        Assert.Single(o.DnsServers);
    }

    [Fact]
    public void OfferValidation_GatewayAndOfferRules()
    {
        var f = Facts();
        Assert.Contains("this PC's address", OfferValidation.Validate(f, new ArmOptions { Gateway = PcIp })[0]);
        Assert.Contains("same as the address given", OfferValidation.Validate(f, new ArmOptions { Gateway = Pool })[0]);
        Assert.Contains("inside this adapter's subnet",
            OfferValidation.Validate(f, new ArmOptions { OfferAddress = IPAddress.Parse("10.98.0.5") })[0]);
        Assert.Contains("listed twice", OfferValidation.Validate(f,
            new ArmOptions { DnsServers = new[] { IPAddress.Parse("9.9.9.9"), IPAddress.Parse("9.9.9.9") } })[0]);
        // The gateway the form suggests must pass the same rules.
        Assert.Empty(OfferValidation.Validate(f, new ArmOptions { Gateway = DhcpFormHelper.SuggestGateway(PcIp, Mask24) }));
    }

    [Fact]
    public void PcAddressAndAdapterRules()
    {
        // A null result means the address and mask are accepted.
        Assert.Null(AdapterAddressApplier.ValidateRequest(PcIp, Mask24));
        Assert.Contains("network or broadcast", AdapterAddressApplier.ValidateRequest(IPAddress.Parse("10.99.0.255"), Mask24));
        // A /31 mask leaves too few addresses.
        Assert.Contains("too small", AdapterAddressApplier.ValidateRequest(PcIp, IPAddress.Parse("255.255.255.254")));
        Assert.Contains("not a valid subnet mask", AdapterAddressApplier.ValidateRequest(PcIp, IPAddress.Parse("255.0.255.0")));

        var withGateway = Facts(gateway: true);
        // An existing gateway is one problem, and it is waived when an address will be applied to
        // the adapter.
        Assert.Single(AdapterEligibility.Problems(withGateway));
        Assert.Empty(AdapterEligibility.Problems(withGateway, addressWillBeApplied: true));
    }

    [Fact]
    public void GuardRules_Evaluate()
    {
        var armed = Facts();
        // Null means no violation when the current facts equal the facts at arming.
        Assert.Null(GuardRules.Evaluate(armed, Facts()));
        Assert.Equal("The network adapter was removed.", GuardRules.Evaluate(armed, null));
        // A link that is down counts as a violation unless linkDownIsNormal is set.
        Assert.NotNull(GuardRules.Evaluate(armed, Facts(up: false)));
        Assert.Null(GuardRules.Evaluate(armed, Facts(up: false), linkDownIsNormal: true));
        Assert.Contains("gateway", GuardRules.Evaluate(armed, Facts(gateway: true)));
        // Going from a /24 to a /16 mask counts as changed addressing.
        Assert.Contains("changed", GuardRules.Evaluate(armed, Facts(mask: IPAddress.Parse("255.255.0.0"))));
    }

    [Fact]
    public void ProfileStore_SaveListDeleteLastUsed()
    {
        // The folder is not created here, so the store's first Save has to create it.
        var dir = Path.Combine(Path.GetTempPath(), "nw-dhcp-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new DhcpProfileStore(Path.Combine(dir, "profiles.json"));
            // "Last used" is refused as a profile name. A non-null return is the error text, and
            // null is success.
            Assert.NotNull(store.Save(new DhcpProfile { Name = "Last used" }));
            Assert.Null(store.Save(new DhcpProfile { Name = "lab", ServerIp = "10.99.0.1" }));
            // Names match after trimming and ignoring case, so " LAB " replaces "lab". The entry
            // keeps the trimmed new name and the new ServerIp.
            Assert.Null(store.Save(new DhcpProfile { Name = " LAB ", ServerIp = "10.99.0.2" }));
            var list = store.List();
            Assert.Single(list);
            Assert.Equal("LAB", list[0].Name);
            Assert.Equal("10.99.0.2", list[0].ServerIp);

            store.SaveLastUsed(new DhcpProfile { PrefixLength = 30 });
            // This is read through a new store on the same file, which shows the last-used profile
            // was written to disk.
            Assert.Equal(30, new DhcpProfileStore(Path.Combine(dir, "profiles.json")).LastUsed().PrefixLength);
            // Deleting "lab" also matches the stored "LAB".
            Assert.True(store.Delete("lab"));
            Assert.Empty(store.List());

            // A corrupt file makes List return empty, and a profiles.json.bad file appears beside
            // it.
            File.WriteAllText(Path.Combine(dir, "profiles.json"), "{ not json");
            Assert.Empty(store.List());
            Assert.True(File.Exists(Path.Combine(dir, "profiles.json.bad")));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
