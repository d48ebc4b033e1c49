/*
 * Defines the data shared by the point-to-point DHCP session: records for a served device, a
 * client's description of itself and an arm attempt, plus a bag of dependencies.
 * MicroDhcpDependencies defaults every environmental hook to the real Windows implementation. Each
 * hook is init-only, so a caller can replace any of them when building the bag, and none can
 * change afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace NetWorks.Services.MicroDhcp
{
    /// <summary>
    /// One device we answered for: who it is, which hostname it gave us, and when we
    /// granted it.
    /// </summary>
    public sealed class ServedDevice
    {
        /// <summary>
        /// Unset values are an empty string rather than null, and Fingerprint behaves the same way.
        /// </summary>
        public string Mac { get; init; } = "";
        public string? HostName { get; init; }
        public IPAddress? Address { get; init; }

        /// <summary>Device signature, so each lease can be attributed by fingerprint.</summary>
        public string Fingerprint { get; init; } = "";
        public DateTime GrantedUtc { get; init; }
    }

    /// <summary>What the DHCP request said the device is, if it said anything.</summary>
    public sealed class ClientInfo
    {
        public string Mac { get; init; } = "";
        public string? Vendor { get; init; }
        public string? HostName { get; init; }
        public string? VendorClass { get; init; }
        public string? ParamRequestList { get; init; }

        /// <summary>Device signature.</summary>
        public string Fingerprint { get; init; } = "";
        /// <summary>
        /// Defaults to an empty list, never null.
        /// </summary>
        public IReadOnlyList<string> OtherDevicesOnLink { get; init; } = System.Array.Empty<string>();
    }

    /// <summary>
    /// How an arm attempt ended, with any warnings raised on the way.
    /// </summary>
    public sealed class ArmResult
    {
        /// <summary>
        /// Fail leaves Warnings empty.
        /// </summary>
        public static ArmResult Fail(string message) => new() { Ok = false, Message = message };

        public bool Ok { get; init; }
        public string Message { get; init; } = "";
        public IReadOnlyList<string> Warnings { get; init; } = System.Array.Empty<string>();
    }

    /// <summary>
    /// Everything MicroDhcpSession touches that is not pure protocol logic, pulled
    /// into one record so the tests can arm a session on Linux: the OS facts, the
    /// clock, the log and the firewall are all environmental.
    /// </summary>
    public sealed class MicroDhcpDependencies
    {
        /// <summary>
        /// The lease clamp. One source for the service and the card, so "the setting
        /// was honoured" has one definition.
        /// </summary>
        public const int MinLeaseSeconds = 120;
        public const int MaxLeaseSeconds = 1800;
        /// <summary>
        /// Example: 60 becomes 120, 3600 becomes 1800, and 600 stays 600.
        /// </summary>
        public static int ClampLease(int seconds) =>
            System.Math.Clamp(seconds, MinLeaseSeconds, MaxLeaseSeconds);

        /// <summary>
        /// The lease duration. Unless set explicitly, the persisted setting, clamped.
        /// </summary>
        public int LeaseSeconds
        {
            // Without an explicit value, the persisted setting is read and clamped on every get,
            // so a settings change shows up on the next read. An explicit value is returned as
            // given, without clamping.
            get => _leaseSeconds
                   ?? ClampLease(Helpers.SettingsManager.Current.DhcpLeaseSeconds);
            init => _leaseSeconds = value;
        }
        private int? _leaseSeconds;

        public System.Func<string, AdapterFacts?> Snapshot { get; init; } = AdapterEligibility.Snapshot;
        /// <summary>Every adapter.</summary>
        public System.Func<System.Collections.Generic.IReadOnlyList<AdapterFacts>> AllAdapters { get; init; } = AdapterEligibility.SnapshotAll;
        public System.Func<int, IDhcpTransport> TransportFactory { get; init; } = idx => new UdpDhcpTransport(idx);
        public IFirewallScope Firewall { get; init; } = new WindowsFirewallScope();
        public IRogueServerProbe Probe { get; init; } = new DhcpProbe();
        /// <summary>The flag passed on is linkDownIsNormal: with it, a link that drops and
        /// returns is not a violation. Callers that subscribe LinkStateChanged additionally
        /// get the transitions propagated.</summary>
        public System.Func<AdapterFacts, bool, ILinkGuard> GuardFactory { get; init; } = (f, linkDownIsNormal) => new LinkGuard(f, linkDownIsNormal);
        public System.Func<int, IPAddress, IReadOnlyList<string>> Neighbors { get; init; } = LinkNeighbors.OtherDevices;
        public System.Func<System.DateTime> Clock { get; init; } = () => System.DateTime.UtcNow;
        /// <summary>
        /// Every message is prefixed with "[P2P DHCP]", and the task returned by WriteLogAsync is
        /// not awaited.
        /// </summary>
        public System.Action<string, LogLevel> Log { get; init; } = (m, l) => LogService.Instance.WriteLogAsync($"[P2P DHCP] {m}", l);

        /// <summary>
        /// Init-only, like the two timings below it, so shorter values can be supplied when the bag
        /// is built.
        /// </summary>
        public System.TimeSpan ProbeWindow { get; init; } = System.TimeSpan.FromSeconds(5);
        public System.TimeSpan LinkSettleDelay { get; init; } = System.TimeSpan.FromMilliseconds(1500);
        public System.TimeSpan SessionLimit { get; init; } = System.TimeSpan.FromMinutes(30);

        /// <summary>Tests drive Tick() by hand and must not also get a real one.</summary>
        public bool RunTimer { get; init; } = true;
    }
}
