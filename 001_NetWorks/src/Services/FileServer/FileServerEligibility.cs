/*
 * Decides from an AdapterFacts snapshot whether the file server may use an adapter, what to warn
 * about, and when a running server must stop because the adapter changed. It also checks whether a
 * port already has a listener. Problems refuse, Warnings only inform, and FileServerGuardRules
 * compares the facts taken when the guard was armed against fresh facts.
 */
using System.Net;
using NetWorks.Services.MicroDhcp;

namespace NetWorks.Services.FileServer;

/// <summary>
/// Which adapters the file server will serve on, and what to warn about.
/// </summary>
public static class FileServerEligibility
{
    /// <summary>
    /// Reasons to refuse to serve on this adapter; an empty list means it may.
    /// </summary>
    public static IReadOnlyList<string> Problems(AdapterFacts f)
    {
        // All failing checks are reported together, so an unplugged Wi-Fi adapter without an
        // address yields three messages.
        var list = new List<string>();
        if (!f.IsEthernetType)
            list.Add("Only a wired Ethernet adapter can be used. Wi-Fi and virtual "
                   + "adapters are refused so the files are never offered to a wireless "
                   + "or shared network.");
        if (!f.IsUp) list.Add("The adapter has no link. Plug the cable in first.");
        if (f.PrimaryAddress is null)
            list.Add("The adapter has no usable IPv4 address. Give it a static address first (IP Editor).");
        return list;
    }

    /// <summary>
    /// Context to show the operator without refusing.
    /// </summary>
    public static IReadOnlyList<string> Warnings(AdapterFacts f)
    {
        // A gateway or DHCP never blocks serving; each only adds a message.
        var list = new List<string>();
        if (f.HasGateway)
            list.Add("This adapter has a default gateway, so it is probably on a real "
                   + "network. Only the client addresses you allow can use the server, "
                   + "but check that is what you want.");
        if (f.IsDhcpEnabled)
            list.Add("This adapter gets its address from DHCP; if it changes, the file "
                   + "server stops. A static address is safer.");
        return list;
    }
}

/// <summary>
/// The link rules that stop the file server: the adapter going away, losing
/// link, or its address or subnet mask changing.
/// </summary>
public static class FileServerGuardRules
{
    public static string? Evaluate(AdapterFacts armed, AdapterFacts? now)
    {
        // The checks run in order and the first one that fails wins: removal, then link down, then
        // address.
        if (now is null) return "The network adapter was removed.";
        if (!now.IsUp) return "The cable was unplugged or the adapter went down.";
        if (now.PrimaryAddress is not { } p || armed.PrimaryAddress is not { } a
            || !p.Ip.Equals(a.Ip) || !p.Mask.Equals(a.Mask))
            return "The adapter's IP address or subnet mask changed.";
        return null;
    }
}

/// <summary>
/// Whether a UDP or TCP port is free on one address.
/// </summary>
public static class PortProbe
{
    public static bool UdpFree(IPAddress ip, int port)
    {
        try
        {
            // A port counts as taken when something listens on it on the IPv4 wildcard address or
            // on this exact address. If the listener table cannot be read, the port is reported
            // free.
            return !System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties().GetActiveUdpListeners()
                .Any(l => l.Port == port
                          && (l.Address.Equals(IPAddress.Any) || l.Address.Equals(ip)));
        }
        catch { return true; }
    }

    public static bool TcpFree(IPAddress ip, int port)
    {
        try
        {
            // Same rule as UdpFree, applied to TCP listeners.
            return !System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties().GetActiveTcpListeners()
                .Any(l => l.Port == port
                          && (l.Address.Equals(IPAddress.Any) || l.Address.Equals(ip)));
        }
        catch { return true; }
    }
}
