/*
 * What sort of network adapter an entry is, as AdapterClassifier decides it from the name,
 * description and interface type.
 */
namespace NetWorks.Models;

public enum AdapterKind
{
    Unknown,
    Physical,
    Wireless,
    Virtual,
    Vpn,
    VpnTunnel = Vpn,
    Bluetooth,
    GuestVmNic,
    HyperVHostOnly,
    Noise,
    P2p
}
