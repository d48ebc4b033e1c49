/*
 * Decides which network adapters may host the address service, and what address to offer on them.
 * Snapshot and SnapshotAll read live adapter state into AdapterFacts. Every other method works
 * only on those facts, so the checks can run without real hardware. Candidates filters and sorts
 * the list shown to the user, and Problems explains why a given adapter is refused.
 * PickPoolAddress derives the offered address from the adapter's own address and mask, and
 * OverlapWarnings flags other connected adapters on the same range. Addresses are handled as
 * 32-bit integers through ToUInt and FromUInt, which the option checks also reuse.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetWorks.Models;

namespace NetWorks.Services.MicroDhcp;

/// <summary>
/// Which network adapters NetWorks may run the little gets-an-address service on (REQ-276),
/// and which are the virtual ones UE-006 keeps getting confused with real ones (REQ-277).
/// The choice itself is pure, so it can be tested on any bench.
/// </summary>
public static class AdapterEligibility
{
    /// <summary>AF_INET, the IPv4 address family for the iphlpapi notification calls.</summary>
    internal const ushort AfInet = 2;

    /// <summary>What kind of adapter this is, by name and description (REQ-277).</summary>
    public static AdapterKind KindOf(AdapterFacts f) =>
        AdapterClassifier.Classify(f.Name, f.Description,
            f.IsEthernetType ? NetworkInterfaceType.Ethernet : NetworkInterfaceType.Unknown);

    /// <summary>
    /// Plain reasons a given adapter cannot be used, worded so someone who has not used this
    /// app can act on them. Empty list means the adapter passes.
    /// </summary>
    public static IReadOnlyList<string> Problems(AdapterFacts f,
        bool addressWillBeApplied = false, bool allowVirtualNics = false)
    {
        // Problems are collected rather than returned on the first one, so the user sees every
        // reason at once.
        var problems = new List<string>();

        // The check that encodes UE-006: only a plain cable connection is used on its
        // own. A static address alone does not promote a virtual adapter.
        if (!f.IsEthernetType)
            problems.Add("It is not a wired Ethernet adapter (Wi-Fi and other types are never used).");
        // This is separate from the Ethernet-type check. An adapter that reports Ethernet type but
        // is classified as virtual or VPN is still refused here, unless allowVirtualNics is set.
        if (LooksVirtual(f, allowVirtualNics))
            problems.Add($"It looks like a virtual or VPN adapter ({f.Description}).");

        if (!f.IsUp)
            problems.Add("The cable is not connected (no link).");

        // When the caller is about to apply NetWorks's IP to the adapter (the network
        // tool path), judge it by what it will BECOME, not what it is now - an adapter
        // set to get its address automatically must not be refused if the server will
        // fix that. The other checks stay.
        if (!addressWillBeApplied)
        {
            // These three checks depend on the adapter's current configuration. That is why they
            // are skipped together when addressWillBeApplied is true.
            if (f.IsDhcpEnabled)
                problems.Add("It is set to get its address automatically. Give it a static IP address first.");
            if (f.HasGateway)
                problems.Add("It has a default gateway, which means it is connected to a real network. A DHCP server must never run there.");
            if (f.PrimaryAddress == null)
                problems.Add("It has no static IPv4 address. Set one in the IP Editor first.");
        }

        // An empty list means the adapter is eligible.
        return problems;
    }

    /// <summary>
    /// True when the adapter kind is not one NetWorks may transmit on by default.
    /// With <paramref name="allowVirtualNics"/> the virtual and VPN kinds are allowed too.
    /// </summary>
    public static bool LooksVirtual(AdapterFacts f, bool allowVirtualNics = false)
    {
        var kind = KindOf(f);
        // Unknown is treated as not virtual, so an adapter the classifier cannot place is allowed
        // rather than refused. Any kind other than Physical, Unknown, Virtual or VpnTunnel returns
        // true even when allowVirtualNics is set.
        if (kind is AdapterKind.Physical or AdapterKind.Unknown) return false;
        if (allowVirtualNics && kind is AdapterKind.Virtual or AdapterKind.VpnTunnel) return false;
        return true;
    }

    /// <summary>
    /// The candidate list shown to the user: wired, with an interface index, recognisably
    /// physical unless <paramref name="allowVirtualNics"/> is set, connected ones first.
    /// </summary>
    public static IReadOnlyList<AdapterFacts> Candidates(IEnumerable<AdapterFacts> all,
        bool allowVirtualNics = false) =>
        all.Where(f => f.IsEthernetType && f.IfIndex > 0 && !LooksVirtual(f, allowVirtualNics))
           .OrderByDescending(f => f.IsUp) // connected ones first
           .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
           .ToList();

    /// <summary>
    /// The address to offer on this adapter's subnet: the top of the range, just below the
    /// broadcast address. Null if the range is unusable.
    /// </summary>
    public static IPAddress? PickPoolAddress(IPAddress adapterIp, IPAddress mask)
    {
        uint ip = ToUInt(adapterIp), m = ToUInt(mask);
        uint network = ip & m;
        uint broadcast = network | ~m;
        // A /31 gives a difference of 1 and a /32 gives 0, so both return null. A /30 gives 3 and
        // passes, offering network+2, or network+1 when the adapter holds network+2.
        if (broadcast - network < 3) return null; // a /31-ish or smaller leaves nothing to offer
        // Just below the broadcast address, but never equal to the adapter's own address.
        for (uint candidate = broadcast - 1; candidate > network; candidate--)
            if (candidate != ip) return FromUInt(candidate);
        return null;
    }

    /// <summary>
    /// Other adapters on the same subnet as the chosen one, worded for the log.
    /// Windows uses the best route when it SENDS a DHCP offer, so a second adapter
    /// on the same subnet can steal the broadcast even with layer-2 binding.
    /// </summary>
    public static IReadOnlyList<string> OverlapWarnings(AdapterFacts chosen, IEnumerable<AdapterFacts> all)
    {
        var warnings = new List<string>();
        // An adapter with no IPv4 address has no subnet to compare, so it produces no warnings.
        if (chosen.PrimaryAddress is not (var ip, var mask)) return warnings;
        uint network = ToUInt(ip) & ToUInt(mask);
        foreach (var other in all)
        {
            // The chosen adapter is skipped by name, and only connected adapters with an IPv4
            // address are compared.
            if (string.Equals(other.Name, chosen.Name, StringComparison.OrdinalIgnoreCase)) continue;
            if (!other.IsUp) continue;
            if (other.PrimaryAddress is not (var oip, var omask)) continue;
            uint onet = ToUInt(oip) & ToUInt(omask);
            bool sameSubnet = (ToUInt(oip) & ToUInt(mask)) == network || (ToUInt(ip) & ToUInt(omask)) == onet;
            if (!sameSubnet) continue;
            warnings.Add(
                $"'{other.Name}' is on the same address range ({oip}) as '{chosen.Name}'. " +
                $"Windows may send traffic for the device out the wrong adapter. " +
                $"If you cannot reach the device afterwards, disconnect '{other.Name}' or give '{chosen.Name}' a different address.");
        }
        return warnings;
    }

    /// <summary>Live facts for every adapter, via GetAllNetworkInterfaces().</summary>
    public static IReadOnlyList<AdapterFacts> SnapshotAll()
    {
        var list = new List<AdapterFacts>();
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Each adapter is built through Snapshot by name, so the list holds the same facts as
            // a single-adapter lookup.
            var f = Snapshot(n.Name);
            if (f != null) list.Add(f);
        }
        return list;
    }

    public static AdapterFacts? Snapshot(string adapterName)
    {
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            // The name match ignores case, and the first adapter with that name is the one
            // returned.
            if (!string.Equals(n.Name, adapterName, StringComparison.OrdinalIgnoreCase)) continue;
            var props = n.GetIPProperties();
            IPv4InterfaceProperties? v4 = null;
            if (n.Supports(NetworkInterfaceComponent.IPv4))
            {
                // If the IPv4 properties cannot be read, v4 stays null. IfIndex then becomes -1
                // and IsDhcpEnabled false, and Candidates leaves out any adapter whose IfIndex is
                // not positive.
                try { v4 = props.GetIPv4Properties(); }
                catch (NetworkInformationException) { }
            }
            // Every IPv4 unicast address is kept with its mask, in the order the system lists
            // them.
            var addrs = props.UnicastAddresses
                .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(u => (u.Address, u.IPv4Mask))
                .ToList();
            return new AdapterFacts
            {
                Name = n.Name,
                Description = n.Description,
                IfIndex = v4?.Index ?? -1,
                IsEthernetType = n.NetworkInterfaceType == NetworkInterfaceType.Ethernet,
                IsUp = n.OperationalStatus == OperationalStatus.Up,
                HasGateway = props.GatewayAddresses
                    .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)),
                IsDhcpEnabled = v4?.IsDhcpEnabled ?? false,
                IPv4 = addrs,
            };
        }
        // Null means no adapter currently has that name.
        return null;
    }

    internal static uint ToUInt(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
    }

    /// <summary>
    /// Inverse of ToUInt: 0xC0A8010A gives back 192.168.1.10.
    /// </summary>
    internal static IPAddress FromUInt(uint v) =>
        new IPAddress([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
}
