/*
 * Holds the settings for one arming of the address service and turns form text into them.
 * ArmOptionsParser.TryBuild checks only that each typed field is present and well-formed IPv4, and
 * stops at the first bad one. OfferValidation.Validate then checks the built options against a
 * chosen adapter's subnet and collects every problem. Validate reuses AdapterEligibility's integer
 * helpers and PickPoolAddress. When no address is typed, the gateway is therefore compared against
 * the same address the pool logic would offer.
 */
using System.Net;
using System.Net.Sockets;
using NetWorks.Helpers;

namespace NetWorks.Services.MicroDhcp;

/// <summary>
/// Options for one arming of the service (REQ-282).
/// </summary>
public sealed class ArmOptions
{
    /// <summary>Stop giving out addresses after this long. Null = until told otherwise.</summary>
    public TimeSpan? SessionLimit { get; init; }

    /// <summary>
    /// Keep giving out addresses after one device is done, instead of the default
    /// one-device-per-arming flow.
    /// </summary>
    public bool KeepGoingBetweenDevices { get; init; }

    /// <summary>The one address offered to every device; null = hand out from this adapter's subnet.</summary>
    public IPAddress? OfferAddress { get; init; }

    /// <summary>
    /// Default gateway for the cable-tester DHCP option (3) - handed out with every
    /// offer and ACK. Must sit in the offered subnet and not be this PC, the offered
    /// address, or the subnet's network/broadcast address.
    /// </summary>
    public IPAddress? Gateway { get; init; }

    /// <summary>
    /// DNS resolvers for option 6, one per address, sent in order. Each must be a usable
    /// unicast address and listed only once. An EMPTY list means option 6 is not sent at all.
    /// Capped at <c>OfferValidation.MaxDnsServers</c>.
    /// </summary>
    public IReadOnlyList<IPAddress> DnsServers { get; init; } = Array.Empty<IPAddress>();

    /// <summary>Allow arming on virtual/loopback adapters (NAT-only installer VMs).</summary>
    public bool AllowVirtualNics { get; set; } = false;

    /// <summary>
    /// PXE / network-boot options. Null (the default) sends none of them, and a plain
    /// cable tester never has this set.
    /// </summary>
    public PxeOptions? Pxe { get; init; }
}

/// <summary>
/// Plain-language checks on the options (REQ-282).
/// </summary>
public static class OfferValidation
{
    /// <summary>The widest DNS option 6 list the service will send.</summary>
    public const int MaxDnsServers = 3;

    /// <summary>
    /// Plain reasons these options cannot be used with the given adapter's subnet.
    /// Empty list means they are fine.
    /// </summary>
    public static IReadOnlyList<string> Validate(AdapterFacts facts, ArmOptions o)
    {
        var problems = new List<string>();
        if (facts.PrimaryAddress is not (var adapterIp, var mask))
            return problems; // no usable subnet - other checks already explain this

        uint ip = AdapterEligibility.ToUInt(adapterIp), m = AdapterEligibility.ToUInt(mask);
        uint network = ip & m;
        uint broadcast = network | ~m;
        string subnetText = $"{AdapterEligibility.FromUInt(network)}/{CountBits(m)}";

        // offered stays null when a typed address is rejected or no pool address exists. In that
        // case the gateway-equals-device check below is skipped.
        uint? offered = null;
        if (o.OfferAddress != null)
        {
            if (o.OfferAddress.AddressFamily != AddressFamily.InterNetwork)
                problems.Add("The address for the device must be an IPv4 address.");
            else
            {
                uint target = AdapterEligibility.ToUInt(o.OfferAddress);
                if ((target & m) != network)
                    problems.Add($"The address for the device ({o.OfferAddress}) must be inside this adapter's subnet {subnetText}.");
                else if (target == ip)
                    problems.Add($"The address for the device ({o.OfferAddress}) is this PC's own address.");
                else if (target == network || target == broadcast)
                    problems.Add($"The address for the device ({o.OfferAddress}) is the subnet's network or broadcast address.");
                else offered = target;
            }
        }
        else if (AdapterEligibility.PickPoolAddress(adapterIp, mask) is { } pool)
            offered = AdapterEligibility.ToUInt(pool);

        if (o.Gateway != null)
        {
            // The gateway checks are also chained. A gateway equal to this PC's address is
            // reported as that, even if other checks would also fail.
            if (!IsUsableUnicast(o.Gateway))
                problems.Add($"The gateway ({o.Gateway}) is not a usable address.");
            else
            {
                uint g = AdapterEligibility.ToUInt(o.Gateway);
                if (g == ip)
                    problems.Add("The gateway cannot be this PC's address: this PC does not route traffic. Use your router's address.");
                else if (offered is { } target && g == target)
                    problems.Add("The gateway cannot be the same as the address given to the device.");
                else if ((g & m) != network)
                    problems.Add($"The gateway ({o.Gateway}) must be inside the same subnet as the device's address ({subnetText}).");
                else if (g == network || g == broadcast)
                    problems.Add($"The gateway ({o.Gateway}) is the subnet's network or broadcast address.");
            }
        }

        // PXE settings are checked by PxeOptions itself against the same adapter address and mask.
        // Their messages are appended here.
        if (o.Pxe != null)
            problems.AddRange(o.Pxe.Validate(adapterIp, mask));

        // An over-long list is reported, and each entry is still checked below, so a bad fourth
        // server gets its own message as well.
        if (o.DnsServers.Count > MaxDnsServers)
            problems.Add($"At most {MaxDnsServers} DNS servers can be sent.");
        // Duplicates are detected by the address's text form. The first occurrence is accepted and
        // each repeat is reported.
        var seen = new HashSet<string>();
        foreach (var dns in o.DnsServers)
        {
            if (!IsUsableUnicast(dns))
                problems.Add($"The DNS server ({dns}) is not a usable address.");
            else if (!seen.Add(dns.ToString()))
                problems.Add($"The DNS server {dns} is listed twice.");
        }

        return problems;
    }

    /// <summary>A real IPv4 unicast address (not unspecified/loopback/multicast/APIPA).</summary>
    public static bool IsUsableUnicast(IPAddress a)
    {
        if (a.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = a.GetAddressBytes();
        if (b[0] == 0 || b[0] == 127 || b[0] >= 224) return false;
        if (b[0] == 169 && b[1] == 254) return false; // APIPA
        return true;
    }

    private static int CountBits(uint mask)
    {
        int n = 0;
        for (; mask != 0; mask >>= 1) n += (int)(mask & 1);
        return n;
    }
}

/// <summary>
/// Turns the page's text boxes into validated arming options (REQ-283).
/// </summary>
public static class ArmOptionsParser
{
    /// <summary>
    /// Parses the form fields. Returns false with a plain message in error on the first
    /// thing that does not make sense, so the caller can show it and stop.
    /// </summary>
    public static bool TryBuild(
        string? offerAddressText, bool sendGateway, string? gatewayText,
        bool sendDns, string? dns1Text, string? dns2Text,
        TimeSpan? sessionLimit, bool keepGoing, out ArmOptions options, out string error) =>
        TryBuild(offerAddressText, sendGateway, gatewayText,
            sendDns, dns1Text, dns2Text,
            sessionLimit, keepGoing,
            false, null, null, null, null,
            out options, out error);

    /// <summary>
    /// Full form with the network-boot fields. isPro defaults to true and pxeScriptFile to null,
    /// and the shorter overload passes sendPxe false.
    /// </summary>
    public static bool TryBuild(
        string? offerAddressText, bool sendGateway, string? gatewayText,
        bool sendDns, string? dns1Text, string? dns2Text,
        TimeSpan? sessionLimit, bool keepGoing,
        bool sendPxe, string? pxeNextServer, string? pxeBootFile,
        string? pxeBootFileBios, string? pxeBootFileUefi64,
        out ArmOptions options, out string error,
        bool isPro = true, string? pxeScriptFile = null)
    {
        // Out parameters must be set before any early return. A failed call therefore hands back
        // options carrying only the session limit and keep-going flag.
        options = new ArmOptions
        {
            SessionLimit = sessionLimit,
            KeepGoingBetweenDevices = keepGoing,
        };
        error = "";

        IPAddress? offer = null, gateway = null;
        var dns = new List<IPAddress>();
        PxeOptions? pxe = null;

        // A blank device-address box leaves offer null, which later means an address is picked
        // from the adapter's subnet.
        if (!string.IsNullOrWhiteSpace(offerAddressText) && !TryIp(offerAddressText, out offer))
        {
            error = $"\"{offerAddressText.Trim()}\" is not a valid address for the device.";
            return false;
        }
        // The gateway text is parsed only when sendGateway is set. Otherwise it is ignored and no
        // gateway is sent.
        if (sendGateway && !TryIp(gatewayText, out gateway))
        {
            error = $"\"{(gatewayText ?? "").Trim()}\" is not a valid gateway address.";
            return false;
        }
        if (sendDns)
        {
            // Blank boxes are skipped, so filling only the second box gives a one-entry list.
            // Order is kept as typed.
            foreach (var box in new[] { dns1Text, dns2Text })
            {
                if (string.IsNullOrWhiteSpace(box)) continue;
                if (!TryIp(box, out var ip)) { error = $"\"{box.Trim()}\" is not a valid DNS server address."; return false; }
                dns.Add(ip!);
            }
            // With Send DNS ticked, at least one address is required. Unticked, the list stays
            // empty and option 6 is not sent.
            if (dns.Count == 0) { error = "Enter at least one DNS server address, or untick Send DNS."; return false; }
        }
        if (sendPxe)
        {
            // The licence gate is checked before any PXE field, so an unlicensed user sees that
            // message first.
            if (FeatureGates.PxeOptionsRequirePro && !isPro)
            {
                error = "Network boot (PXE) options require a NetWorks Pro license.";
                return false;
            }
            // A blank TFTP box and an unparseable one get different messages. Both stop the build.
            if (string.IsNullOrWhiteSpace(pxeNextServer) || !TryIp(pxeNextServer, out var tftp))
            {
                error = string.IsNullOrWhiteSpace(pxeNextServer)
                    ? "Enter the TFTP server address for network boot."
                    : $"\"{pxeNextServer.Trim()}\" is not a valid TFTP server address.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(pxeBootFile))
            {
                error = "Enter the boot file name for network boot.";
                return false;
            }

            // BootFile is required. The BIOS, UEFI x64 and script file names are optional and
            // become null when blank, and all names are trimmed.
            pxe = new PxeOptions
            {
                NextServer = tftp,
                BootFile = pxeBootFile.Trim(),
                BootFileBios = string.IsNullOrWhiteSpace(pxeBootFileBios) ? null : pxeBootFileBios.Trim(),
                BootFileUefi64 = string.IsNullOrWhiteSpace(pxeBootFileUefi64) ? null : pxeBootFileUefi64.Trim(),
                PxeScriptFile = string.IsNullOrWhiteSpace(pxeScriptFile) ? null : pxeScriptFile.Trim(),
            };
        }

        // The options are rebuilt with every parsed value only once all checks have passed.
        options = new ArmOptions
        {
            SessionLimit = sessionLimit,
            KeepGoingBetweenDevices = keepGoing,
            OfferAddress = offer,
            Gateway = gateway,
            DnsServers = dns,
            Pxe = pxe,
        };
        return true;
    }

    /// <summary>Plain IPv4 only, e.g. "x.x.x.x". Rejects IPv6 and anything with text around it.</summary>
    private static bool TryIp(string? text, out IPAddress? ip)
    {
        ip = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        // Reject IPv6, names, and short forms (IPAddress.TryParse is lenient:
        // it accepts "1.2.3").
        if (t.Split('.').Length != 4) return false;
        // A leading zero would be read as octal, so such octets are not accepted.
        foreach (var part in t.Split('.'))
            if (part.Length > 1 && part[0] == '0') return false;
        if (!IPAddress.TryParse(t, out var parsed)) return false;
        // Kept as a last check that only IPv4 results are returned.
        if (parsed.AddressFamily != AddressFamily.InterNetwork) return false;
        ip = parsed;
        return true;
    }
}
