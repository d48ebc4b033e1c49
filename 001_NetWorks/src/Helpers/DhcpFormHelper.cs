/*
 * Pure helpers of the point-to-point DHCP form: the subnet choices, mask/prefix conversion, a
 * suggested gateway, whether the typed PC address differs from the adapter's, the serving card's
 * extras line, and the form <-> DhcpProfile mapping.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NetWorks.Services.MicroDhcp;

namespace NetWorks.Helpers;

public static class DhcpFormHelper
{
    /// <summary>The prefixes offered in the mask list, /8 to /30.</summary>
    public static IEnumerable<int> StandardPrefixes => Enumerable.Range(8, 23);

    /// <summary>Example: 24 gives "255.255.255.0 (/24)".</summary>
    public static string FormatSubnetOption(int prefix) => $"{PrefixToMask(prefix)} (/{prefix})";

    /// <summary>Prefix length (clamped to 0..32) to a dotted mask.</summary>
    public static IPAddress PrefixToMask(int prefix)
    {
        prefix = System.Math.Clamp(prefix, 0, 32);
        uint m = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        return AdapterEligibility.FromUInt(m);
    }

    /// <summary>Number of leading one bits of the mask: 255.255.255.0 gives 24.</summary>
    public static int MaskToPrefix(IPAddress mask)
    {
        uint m = AdapterEligibility.ToUInt(mask);
        int prefix = 0;
        while (prefix < 32 && (m & (0x80000000u >> prefix)) != 0) prefix++;
        return prefix;
    }

    /// <summary>
    /// The lowest host of the subnet that is neither this PC's address nor the address the
    /// device will be offered; null when the subnet has no such host.
    /// </summary>
    public static IPAddress? SuggestGateway(IPAddress server, IPAddress mask)
    {
        uint ip = AdapterEligibility.ToUInt(server), m = AdapterEligibility.ToUInt(mask);
        uint network = ip & m, broadcast = network | ~m;
        var pool = AdapterEligibility.PickPoolAddress(server, mask);
        uint poolU = pool == null ? ip : AdapterEligibility.ToUInt(pool);
        for (uint c = network + 1; c < broadcast && c > network; c++)
            if (c != ip && c != poolU) return AdapterEligibility.FromUInt(c);
        return null;
    }

    /// <summary>
    /// True when the typed PC address (non-empty, parsable or not) or the prefix differs from the
    /// adapter's current primary address and mask.
    /// </summary>
    public static bool DoesAdapterDiffer(IPAddress? currentIp, IPAddress? currentMask, string typedIp, int prefix)
    {
        if (string.IsNullOrWhiteSpace(typedIp)) return false;
        if (currentIp == null || currentMask == null) return true;
        if (!IPAddress.TryParse(typedIp.Trim(), out var typed) || !typed.Equals(currentIp)) return true;
        return !PrefixToMask(prefix).Equals(currentMask);
    }

    /// <summary>What the device was also given besides its address; "" when nothing.</summary>
    public static string FormatServingExtrasHint(IPAddress? gateway, IReadOnlyList<IPAddress> dns)
    {
        var parts = new List<string>();
        if (gateway != null) parts.Add($"gateway {gateway}");
        if (dns != null && dns.Count > 0) parts.Add("DNS " + string.Join(", ", dns));
        return parts.Count == 0 ? "" : "Also sent: " + string.Join("; ", parts) + ".";
    }

    /// <summary>The form's starting point: no address or adapter yet, /24, 30 minutes, no options.</summary>
    public static DhcpProfile CreateAutomaticDefaults() => new()
    {
        ServerIp = "",
        AdapterName = "",
        PrefixLength = 24,
        SessionMinutes = 30,
    };

    public static DhcpProfile CreateProfileFromForm(string name, string serverIp, int prefix,
        bool isCustomOffer, string offerIp, bool sendGw, string gw, bool sendDns, string dns1, string dns2,
        int sessionMinutes, bool keepGoing, string? adapterName, bool sendPxe, string pxeServer,
        string pxeFile, string pxeBios, string pxeUefi, string pxeScript) => new()
    {
        Name = name ?? "",
        AdapterName = adapterName ?? "",
        ServerIp = serverIp ?? "",
        PrefixLength = prefix,
        OfferAddress = isCustomOffer ? offerIp ?? "" : "",
        SendGateway = sendGw,
        Gateway = gw ?? "",
        SendDns = sendDns,
        Dns1 = dns1 ?? "",
        Dns2 = dns2 ?? "",
        SessionMinutes = sessionMinutes,
        KeepGoingBetweenDevices = keepGoing,
        SendPxe = sendPxe,
        PxeNextServer = pxeServer ?? "",
        PxeBootFile = pxeFile ?? "",
        PxeBootFileBios = pxeBios ?? "",
        PxeBootFileUefi64 = pxeUefi ?? "",
        PxeScriptFile = pxeScript ?? "",
    };
}
