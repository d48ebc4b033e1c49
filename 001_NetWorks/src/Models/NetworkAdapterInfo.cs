/*
 * One network adapter as NetworkAdapterService lists it: identity, link state, the display IPv4
 * with its mask, gateway and DNS, and the flags the adapter lists filter on.
 */
using System.Net.NetworkInformation;

namespace NetWorks.Models;

public class NetworkAdapterInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public OperationalStatus Status { get; set; }
    public string IPv4 { get; set; } = "";
    public string IPv6 { get; set; } = "";
    public string SubnetMask { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string Dns { get; set; } = "";
    public bool IsDhcpEnabled { get; set; }
    public bool IsSelectable { get; set; }
    public bool IsVpn { get; set; }
    public bool IsAdminEnabled { get; set; } = true;
    public bool IsBluetooth { get; set; }
    public bool IsWifi { get; set; }
    public long Speed { get; set; }
    public AdapterKind Kind { get; set; }

    public override string ToString() => Name;
}
