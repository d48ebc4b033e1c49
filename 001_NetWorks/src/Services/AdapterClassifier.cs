/*
 * Decides what kind of adapter an entry is from its name, description and interface type, which
 * kinds the adapter list always shows, and which enabled adapters are ghosts with no connector.
 * Pure: works on the strings and flags it is given.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using NetWorks.Models;

namespace NetWorks.Services;

public static class AdapterClassifier
{
    // Pseudo-interfaces that are never worth listing.
    private static readonly string[] NoiseWords =
    {
        "WAN Miniport", "Teredo", "ISATAP", "6to4", "IP-HTTPS", "Kernel Debug", "Pseudo-Interface",
        "Microsoft Kernel Debug", "Filter Driver", "QoS Packet Scheduler", "WFP "
    };

    private static readonly string[] VpnWords =
    {
        "VPN", "AnyConnect", "TAP-Windows", "TAP Adapter", "Wintun", "WireGuard", "OpenVPN", "SonicWall",
        "Fortinet", "FortiClient", "Juniper", "Pulse Secure", "GlobalProtect", "PANGP", "Zscaler", "Tailscale", "ZeroTier"
    };

    private static readonly string[] HostOnlyWords =
    {
        "vEthernet", "Hyper-V Virtual Ethernet", "VMware Virtual Ethernet", "VirtualBox Host-Only", "Host-Only"
    };

    private static readonly string[] GuestNicWords =
    {
        "Microsoft Hyper-V Network Adapter", "vmxnet", "VMware PCI Ethernet",
        "VirtIO", "Red Hat VirtIO", "Parallels", "Xen"
    };

    private static readonly string[] VirtualWords =
    {
        "Virtual", "VMware", "VirtualBox", "Npcap Loopback", "Loopback", "Docker", "WSL"
    };

    /// <summary>The kind of an adapter, from its name, description and interface type.</summary>
    public static AdapterKind Classify(string name, string description, NetworkInterfaceType type)
    {
        name ??= "";
        description ??= "";
        bool Has(params string[] words) => words.Any(w =>
            name.Contains(w, StringComparison.OrdinalIgnoreCase) ||
            description.Contains(w, StringComparison.OrdinalIgnoreCase));

        if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel || Has(NoiseWords))
            return AdapterKind.Noise;
        if (Has("Bluetooth")) return AdapterKind.Bluetooth;
        if (Has("Wi-Fi Direct", "WiFi Direct", "Direct Virtual")) return AdapterKind.P2p;
        if (Has(VpnWords)) return AdapterKind.Vpn;
        if (Has(HostOnlyWords)) return AdapterKind.HyperVHostOnly;
        if (Has(GuestNicWords)) return AdapterKind.GuestVmNic;
        if (Has(VirtualWords)) return AdapterKind.Virtual;
        if (type == NetworkInterfaceType.Wireless80211 || Has("Wi-Fi", "Wireless", "WLAN", "802.11"))
            return AdapterKind.Wireless;
        if (type == NetworkInterfaceType.Ethernet || type == NetworkInterfaceType.GigabitEthernet
            || type == NetworkInterfaceType.FastEthernetT || type == NetworkInterfaceType.FastEthernetFx)
            return AdapterKind.Physical;
        return AdapterKind.Unknown;
    }

    /// <summary>Kinds the adapter list always shows: wired Ethernet and Wi-Fi.</summary>
    public static bool IsPrimary(AdapterKind kind) => kind is AdapterKind.Physical or AdapterKind.Wireless;

    /// <summary>
    /// True for an enabled adapter of a physical kind whose driver reports no connector present (a
    /// leftover of removed hardware). An unknown connector state never hides an adapter.
    /// </summary>
    public static bool IsGhostWithoutConnector(NetworkInterfaceType type, bool adminEnabled, bool? hasConnector, AdapterKind kind)
        => adminEnabled
           && hasConnector == false
           && kind is AdapterKind.Physical or AdapterKind.Wireless
           && type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet;
}
