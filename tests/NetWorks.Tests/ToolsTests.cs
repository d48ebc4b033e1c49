/*
 * Tests of the tools area's logic: the subnet calculator's arithmetic, the LAN scanner's target
 * parser, device memory, ping-target check and ARP MAC filter, the OUI vendor lookup, the
 * Wake-on-LAN magic packet (sent to 127.0.0.1 only) and the host-name probes against small UDP
 * responders on loopback addresses. No packet ever goes to a LAN or broadcast address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NetWorks.Helpers;
using Xunit;

namespace NetWorks.Tests
{
    /// <summary>
    /// Every address these tests use is a loopback address, and the UDP tests return early when
    /// their port cannot be bound.
    /// </summary>
    public class ToolsTests
    {
        // ── Subnet calculator ──────────────────────────────────────────────────────────────

        [Fact]
        public void Subnet_GivesMaskNetworkBroadcastRangeAndHosts()
        {
            var r = SubnetCalculation.Calculate(new byte[] { 10, 1, 5, 20 }, 16);
            Assert.Equal("255.255.0.0", r.Mask);
            Assert.Equal("10.1.0.0", r.Network);
            Assert.Equal("10.1.255.255", r.Broadcast);
            Assert.Equal("10.1.0.1 - 10.1.255.254", r.Range);
            Assert.Equal(65534, r.UsableHosts);
        }

        [Fact]
        public void Subnet_PointToPointAndHostPrefixesKeepEveryAddress()
        {
            var p31 = SubnetCalculation.Calculate(new byte[] { 127, 0, 0, 5 }, 31);
            Assert.Equal(2, p31.UsableHosts);
            Assert.Equal("127.0.0.4 - 127.0.0.5", p31.Range);
            var p32 = SubnetCalculation.Calculate(new byte[] { 127, 0, 0, 5 }, 32);
            Assert.Equal(1, p32.UsableHosts);
            Assert.Equal("127.0.0.5", p32.Range);
        }

        // ── Scan target parser ─────────────────────────────────────────────────────────────

        [Fact]
        public void ScanTargets_CidrGivesItsHostsWithoutNetworkAndBroadcast()
        {
            Assert.True(ScanTargetParser.TryParse("127.0.0.0/29", out var hosts, out _));
            Assert.Equal(Enumerable.Range(1, 6).Select(i => "127.0.0." + i), hosts.Select(h => h.ToString()));
        }

        [Fact]
        public void ScanTargets_RangesMergeSortedWithoutDuplicates()
        {
            Assert.True(ScanTargetParser.TryParse("127.0.1.250-127.0.2.1, 127.0.0.10-12 127.0.0.11-12", out var hosts, out _));
            Assert.Equal(new[] { "127.0.0.10", "127.0.0.11", "127.0.0.12", "127.0.1.250", "127.0.1.251", "127.0.1.252",
                "127.0.1.253", "127.0.1.254", "127.0.1.255", "127.0.2.0", "127.0.2.1" }, hosts.Select(h => h.ToString()));
        }

        [Fact]
        public void ScanTargets_SingleAddressScansItsWholeSlash24()
        {
            // A bare address expands to .1 through .254 of its /24, which is 254 hosts.
            Assert.True(ScanTargetParser.TryParse("127.0.3.77", out var hosts, out _));
            Assert.Equal(254, hosts.Count);
            Assert.Equal("127.0.3.1", hosts[0].ToString());
            Assert.Equal("127.0.3.254", hosts[^1].ToString());
        }

        [Fact]
        public void ScanTargets_HostCapAllowsExactlyMaxHosts()
        {
            // Two /22 blocks give 2 × (1024 − 2) = 2044 hosts, exactly MaxHosts. Adding .9 and .10
            // makes 2046, so the parse fails and the host list comes back empty.
            Assert.True(ScanTargetParser.TryParse("127.0.0.0/22 127.0.4.0/22", out var hosts, out _));
            Assert.Equal(ScanTargetParser.MaxHosts, hosts.Count);
            Assert.False(ScanTargetParser.TryParse("127.0.0.0/22 127.0.4.0/22 127.0.9.9-10", out hosts, out var error));
            Assert.Empty(hosts);
            Assert.Contains("more than", error);
        }

        [Theory]
        [InlineData("127.0.0.0/16")]
        [InlineData("127.0.0.300")]
        [InlineData("127.0.0.20-10")]
        public void ScanTargets_ABadItemFailsTheWholeBox(string bad)
        {
            // One bad item fails the whole input even after a valid one, and the error quotes that
            // item. A /16 holds 65534 hosts, more than the cap, while .300 is out of range and
            // 20-10 runs backwards.
            Assert.False(ScanTargetParser.TryParse("127.0.0.1, " + bad, out var hosts, out var error));
            Assert.Empty(hosts);
            Assert.Contains(bad, error);
        }

        // ── Device memory ──────────────────────────────────────────────────────────────────

        [Fact]
        public void DeviceMemory_RemembersReportsMissingAndForgetsAfterMaxMisses()
        {
            var store = new Dictionary<string, List<KnownScanDevice>>();
            ScanDeviceMemory.Remember(store, new[] { "127.0.0.5", "127.0.0.6" });
            var targets = new HashSet<string> { "127.0.0.5", "127.0.0.6" };

            // Missing yields the remembered targets that did not answer, here only .5.
            var missing = ScanDeviceMemory.Missing(store, targets, new HashSet<string> { "127.0.0.6" });
            Assert.Equal(new[] { "127.0.0.5" }, missing);

            // After MaxMisses − 1 rechecks with no answer, both devices are still remembered. One
            // more recheck drops .5, and .6 stays because it was never on the recheck list.
            for (int i = 0; i < ScanDeviceMemory.MaxMisses - 1; i++)
                ScanDeviceMemory.RecordRecheck(store, missing, new HashSet<string>());
            Assert.Equal(2, ScanDeviceMemory.Count(store));
            ScanDeviceMemory.RecordRecheck(store, missing, new HashSet<string>());
            Assert.Equal(new[] { "127.0.0.6" }, store["127.0.0.0/24"].Select(d => d.Ip));
        }

        // ── LAN scanner row actions ────────────────────────────────────────────────────────

        [Fact]
        public void PingCommand_BuiltForAValidAddress()
        {
            // The surrounding spaces are trimmed before the address is checked and used in the
            // command.
            Assert.True(LanScannerHelper.TryBuildPingCommand(" 127.0.0.1 ", out var command, out var title, out _));
            Assert.Equal("ping 127.0.0.1", command);
            Assert.Equal("Ping: 127.0.0.1", title);
        }

        [Theory]
        [InlineData("127.0.0.1 & calc")]
        [InlineData("Unknown")]
        public void PingCommand_RefusesAnUnsafeTarget(string target)
        {
            // On refusal, command and title are "" rather than null, and the error says why. A
            // trailing "& calc" would add a second command.
            Assert.False(LanScannerHelper.TryBuildPingCommand(target, out var command, out var title, out var error));
            Assert.Equal("", command);
            Assert.Equal("", title);
            Assert.NotEmpty(error);
        }

        /// <summary>
        /// The cases are a unicast MAC, an all-zero address, a first octet with the multicast bit
        /// set, and a MAC only five octets long.
        /// </summary>
        [Theory]
        [InlineData("00:50:56:C0:00:08", true)]
        [InlineData("00:00:00:00:00:00", false)]
        [InlineData("01:00:5E:00:00:FB", false)]
        [InlineData("00:50:56:C0:00", false)]
        public void Arp_KeepsOnlyUnicastMacs(string mac, bool valid)
        {
            Assert.Equal(valid, ArpHelper.IsValidUnicastMac(mac));
        }

        // ── OUI vendor lookup ──────────────────────────────────────────────────────────────

        [Theory]
        [InlineData("00:50:56:12:34:56")]
        [InlineData("00-50-56-12-34-56")]
        [InlineData("005056123456")]
        public void Oui_FindsTheVendorInEveryMacForm(string mac)
        {
            // Colon, dash and no separator must all reach the same vendor entry.
            Assert.Equal("VMware, Inc.", OuiVendorLookup.Lookup(mac));
        }

        [Theory]
        [InlineData("02:00:00:12:34:56")]
        [InlineData("Unknown")]
        [InlineData(null)]
        public void Oui_UnknownOrUnreadableGivesEmpty(string mac)
        {
            // A prefix with no entry, a word that is not a MAC and null all give "" instead of
            // throwing.
            Assert.Equal("", OuiVendorLookup.Lookup(mac));
        }

        // ── Wake-on-LAN ────────────────────────────────────────────────────────────────────

        [Fact]
        public void WakeOnLan_MagicPacketIsSixFfThenTheMacSixteenTimes()
        {
            // Six 0xFF bytes plus 16 copies of the 6-byte MAC make 6 + 96 = 102 bytes. Lowercase
            // hex with dashes is accepted.
            Assert.True(WakeOnLan.TryBuildMagicPacket("00-11-22-aa-bb-cc", out var packet, out _));
            Assert.Equal(102, packet.Length);
            Assert.All(packet.Take(6), b => Assert.Equal(0xFF, b));
            var mac = new byte[] { 0x00, 0x11, 0x22, 0xAA, 0xBB, 0xCC };
            for (int i = 1; i <= 16; i++)
                Assert.Equal(mac, packet.Skip(i * 6).Take(6));
        }

        [Theory]
        [InlineData("Unknown")]
        [InlineData("00:11:22:33:44")]
        [InlineData("00:11:22:33:44:GG")]
        public void WakeOnLan_RefusesAnUnknownOrBadMac(string mac)
        {
            // The target address is passed in, so even a refused send never reaches a broadcast
            // address.
            Assert.False(WakeOnLan.TrySend(mac, out var error, IPAddress.Loopback));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public async Task WakeOnLan_SendsThePacketToPortNine()
        {
            UdpClient listener;
            // Port 9 is the port the packet is sent to, as the test name and the received bytes
            // confirm.
            try { listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9)); }
            catch (SocketException) { return; } // port 9 cannot be bound here (no rights or in use)
            using (listener)
            {
                Assert.True(WakeOnLan.TrySend("00:11:22:AA:BB:CC", out _, IPAddress.Loopback));
                var received = await listener.ReceiveAsync().WaitAsync(System.TimeSpan.FromSeconds(5));
                WakeOnLan.TryBuildMagicPacket("00:11:22:AA:BB:CC", out var expected, out _);
                // The bytes on the wire must equal the packet built separately for the same MAC.
                Assert.Equal(expected, received.Buffer);
            }
        }

        // ── Host names (NetBIOS node status, unicast mDNS) ────────────────────────────────

        /// <summary>Answers one request on a loopback port with reply(request); null when the port cannot be bound.</summary>
        private static Task Respond(IPAddress address, int port, System.Func<byte[], byte[]> reply, out UdpClient server)
        {
            // Binding happens before Task.Run, so a bind failure returns null and the caller can
            // skip. The server is handed out so the caller disposes it.
            try { server = new UdpClient(new IPEndPoint(address, port)); }
            catch (SocketException) { server = null; return null; }
            var s = server;
            return Task.Run(async () =>
            {
                // Only one request is answered, and then the task ends.
                var request = await s.ReceiveAsync();
                var answer = reply(request.Buffer);
                await s.SendAsync(answer, answer.Length, request.RemoteEndPoint);
            });
        }

        [Fact]
        public async Task HostName_NetBiosNodeStatusGivesTheFirstUniqueName()
        {
            var responder = Respond(IPAddress.Loopback, 137, request =>
            {
                Assert.Equal(50, request.Length);
                Assert.Equal(0x21, request[47]); // NBSTAT
                // After the count byte at offset 56, each of the two 18-byte name entries holds 15
                // padded characters, a suffix byte and two flag bytes. The 0x80 marks WORKGROUP as
                // a group name, so the resolver must pick FILESRV, trimmed.
                var reply = new byte[57 + 2 * 18];
                reply[56] = 2;
                Encoding.ASCII.GetBytes("WORKGROUP      ").CopyTo(reply, 57);
                reply[57 + 16] = 0x80; // group name: skipped
                Encoding.ASCII.GetBytes("FILESRV        ").CopyTo(reply, 75);
                reply[75 + 15] = 0x20;
                return reply;
            }, out var server);
            if (responder == null) return; // port 137 cannot be bound here
            using (server)
            {
                Assert.Equal("FILESRV", await HostNameResolver.QueryNetBiosNodeStatusAsync("127.0.0.1", 3000));
                await responder.WaitAsync(System.TimeSpan.FromSeconds(5));
            }
        }

        [Fact]
        public async Task HostName_MdnsPtrAnswerLosesItsLocalSuffix()
        {
            var address = IPAddress.Parse("127.0.0.2");
            var responder = Respond(address, 5353, request =>
            {
                // Copying the request keeps the DNS ID and question. Setting 0x84 marks the packet
                // as an authoritative response, and setting byte 7 makes the answer count 1.
                var reply = new List<byte>(request);
                reply[2] = 0x84;
                reply[7] = 1; // one answer
                // This answer record has a compression pointer to the question name at offset 12,
                // type PTR, class IN and a TTL of 120.
                reply.AddRange(new byte[] { 0xC0, 0x0C, 0x00, 0x0C, 0x00, 0x01, 0, 0, 0, 120 });
                var data = new List<byte>();
                foreach (var label in new[] { "printer", "local" })
                {
                    data.Add((byte)label.Length);
                    data.AddRange(Encoding.ASCII.GetBytes(label));
                }
                data.Add(0);
                // The two-byte RDLENGTH here is 15 bytes: 1+7 for printer, 1+5 for local, and the
                // closing zero.
                reply.Add(0);
                reply.Add((byte)data.Count);
                reply.AddRange(data);
                return reply.ToArray();
            }, out var server);
            if (responder == null) return; // port 5353 cannot be bound on 127.0.0.2 here
            using (server)
            {
                // The resolver returns the PTR name without its ".local" ending.
                Assert.Equal("printer", await HostNameResolver.QueryMdnsPtrAsync("127.0.0.2", 3000));
                await responder.WaitAsync(System.TimeSpan.FromSeconds(5));
            }
        }
    }
}
