/*
 * Parses the scan box into a sorted, de-duplicated list of IPv4 hosts, and suggests a default CIDR
 * network from an adapter's address and mask. TryParse splits the text into items. TryParseItem
 * turns each item into an inclusive first..last range of 32-bit address numbers, and TryParse then
 * expands those ranges into IPAddress objects, failing once the total passes MaxHosts.
 * TryParseAddress parses the octets for every form. ToUInt and FromUInt convert between IPAddress
 * and the big-endian number used for arithmetic and sorting.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Text.RegularExpressions;

namespace NetWorks.Helpers;

/// <summary>
/// Turns what the LAN scanner's address box contains into a flat list of hosts.
/// Accepts any mix of single addresses, CIDR networks and last-octet ranges, so a target
/// that works once keeps working. Pure text in, pure data out.
/// </summary>
public static class ScanTargetParser
{
    /// <summary>
    /// Exactly 2044 hosts still pass. Two /22 networks give 2 × 1022 = 2044, and one more address
    /// anywhere fails.
    /// </summary>
    public const int MaxHosts = 2044;

    /// <summary>
    /// The smallest CIDR prefix accepted. A /22 holds 1022 usable hosts, so a single network always
    /// fits under MaxHosts.
    /// </summary>
    private const int MinPrefix = 22;

    /// <summary>
    /// The network an adapter sits on, as CIDR, for putting in front of the user when the
    /// scan box is empty. Derived from the address and the prefix the OS reports, so a
    /// laptop on 10.42.0.57/22 is offered the /22 its NIC actually sees - not a /24
    /// guess, and not a different private range. A prefix outside the range TryParse
    /// takes falls back to the /24, so the offer always validates.
    /// </summary>
    public static string DefaultNetwork(string ipv4, string subnetMask)
    {
        if (!IPAddress.TryParse(ipv4, out IPAddress? a) || a.AddressFamily != AddressFamily.InterNetwork)
        {
            return null!;
        }
        byte[] ab = a.GetAddressBytes();
        // Built before the mask is examined, so that every bad-mask path can return it.
        string fallback = $"{ab[0]}.{ab[1]}.{ab[2]}.0/24";

        if (!IPAddress.TryParse(subnetMask, out IPAddress? m) || m.AddressFamily != AddressFamily.InterNetwork)
        {
            return fallback;
        }
        byte[] mb = m.GetAddressBytes();
        uint mask = ((uint)mb[0] << 24) | ((uint)mb[1] << 16) | ((uint)mb[2] << 8) | mb[3];
        int prefix = System.Numerics.BitOperations.PopCount(mask);
        // The first test rejects masks whose ones are not contiguous: the mask must equal prefix
        // ones shifted to the top. A valid mask outside /22 to /30 also falls back to the /24.
        if (mask != (uint)(prefix == 0 ? 0 : -1 << (32 - prefix)) || prefix < MinPrefix || prefix > 30)
        {
            return fallback;
        }
        uint network = (((uint)ab[0] << 24) | ((uint)ab[1] << 16) | ((uint)ab[2] << 8) | ab[3]) & mask;
        return $"{(network >> 24)}.{((network >> 16) & 255)}.{((network >> 8) & 255)}.{network & 255}/{prefix}";
    }

    /// <summary>Parses the whole box. On failure <paramref name="hosts" /> is empty and <paramref name="error" /> says what was wrong.</summary>
    public static bool TryParse(string text, out List<IPAddress> hosts, out string error)
    {
        hosts = new List<IPAddress>();
        error = "";
        HashSet<uint> seen = new HashSet<uint>();

        string[] items = (text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (items.Length == 0)
        {
            error = "Enter a network to scan, for example 192.168.0.0/24.";
            return false;
        }

        foreach (string item in items)
        {
            // One bad item fails the whole box, with that item's message and no hosts.
            if (!TryParseItem(item, out uint first, out uint last, out error))
            {
                hosts.Clear();
                return false;
            }
            for (uint n = first; n <= last; n++)
            {
                // The seen set keeps overlapping items, such as a /24 and a range inside it, from
                // adding the same address twice.
                if (seen.Add(n))
                {
                    hosts.Add(FromUInt(n));
                }
                // Checked after each add, so exactly MaxHosts still succeeds and the first extra
                // address fails. This check also bounds dash ranges, which no prefix limit
                // restricts.
                if (hosts.Count > MaxHosts)
                {
                    error = $"That is more than {MaxHosts} addresses. Scan a smaller range, for example a /24 or 192.168.0.1-254.";
                    hosts.Clear();
                    return false;
                }
                if (n == uint.MaxValue)
                {
                    break;
                }
            }
        }

        // Items may come in any order, so the result is sorted by numeric value rather than by
        // text.
        hosts.Sort((a, b) => ToUInt(a).CompareTo(ToUInt(b)));
        return true;
    }

    private static bool TryParseItem(string item, out uint first, out uint last, out string error)
    {
        first = last = 0;
        error = "";

        // CIDR: 192.168.0.0/24
        int slash = item.IndexOf('/');
        if (slash >= 0)
        {
            // A CIDR needs all four octets and a prefix from /22 to /32.
            if (!TryParseAddress(item.Substring(0, slash), out uint net, out bool hasFourth) || !hasFourth
                || !int.TryParse(item.Substring(slash + 1), out int bits) || bits < MinPrefix || bits > 32)
            {
                error = "\"" + item + "\" is not a valid network. Use something like 192.168.0.0/24 (/" + MinPrefix + " to /32).";
                return false;
            }
            uint mask = bits == 0 ? 0u : 0xFFFFFFFFu << (32 - bits);
            uint lo = net & mask;
            uint hi = lo | ~mask;
            first = bits >= 31 ? lo : lo + 1;
            last = bits >= 31 ? hi : hi - 1;
            return true;
        }

        // Range: 192.168.0.200-254 or 192.168.0.200-192.168.1.20
        int dash = item.IndexOf('-');
        if (dash >= 0)
        {
            string left = item.Substring(0, dash);
            string right = item.Substring(dash + 1);
            // The start of a range must be a full four-octet address.
            if (!TryParseAddress(left, out first, out bool leftFull) || !leftFull)
            {
                error = "\"" + item + "\" is not a valid range. Use 192.168.0.200-254 or 192.168.0.250-192.168.1.20.";
                return false;
            }
            // "-254" reads as "same network's 254"; a full address reads as itself.
            if (int.TryParse(right, out int lastOctet) && !right.Contains('.'))
            {
                if (lastOctet < 0 || lastOctet > 255)
                {
                    error = "\"" + item + "\": the end of the range must be 0 to 255.";
                    return false;
                }
                last = (first & 0xFFFFFF00u) | (uint)lastOctet;
            }
            else if (!TryParseAddress(right, out last, out bool rightFull) || !rightFull)
            {
                error = "\"" + item + "\" is not a valid range. Use 192.168.0.200-254 or 192.168.0.250-192.168.1.20.";
                return false;
            }
            if (last < first)
            {
                error = "\"" + item + "\": the range ends before it starts.";
                return false;
            }
            return true;
        }

        // Single address or prefix: scan the whole /24 it belongs to.
        if (!TryParseAddress(item, out uint single, out _))
        {
            error = "\"" + item + "\" is not a valid address. Use something like 192.168.0.0/24.";
            return false;
        }
        first = (single & 0xFFFFFF00u) + 1;
        last = (single & 0xFFFFFF00u) + 254;
        return true;
    }

    /// <summary>
    /// "192.168.0" and "192.168.0." both become 192.168.0.0 with <paramref name="hasFourthOctet" />
    /// false, which is what tells a partial address from a full one.
    /// </summary>
    private static bool TryParseAddress(string text, out uint value, out bool hasFourthOctet)
    {
        value = 0;
        hasFourthOctet = false;
        // The pattern needs three dot-separated groups of one to three digits and allows an
        // optional fourth. It accepts 999, so values above 255 are rejected below.
        Match m = Ip.Match(text.Trim());
        if (!m.Success)
        {
            return false;
        }
        uint b = 0;
        for (int i = 1; i <= 3; i++)
        {
            if (!int.TryParse(m.Groups[i].Value, out int oct) || oct > 255)
            {
                return false;
            }
            // Octets are shifted in big-endian order, so "192.168.0" builds 0xC0A800 before the
            // fourth octet is appended.
            b = (b << 8) | (uint)oct;
        }
        hasFourthOctet = m.Groups[4].Success;
        int last = 0;
        if (hasFourthOctet)
        {
            if (!int.TryParse(m.Groups[4].Value, out last) || last > 255)
            {
                return false;
            }
        }
        // A missing fourth octet is appended as 0.
        value = (b << 8) | (uint)last;
        return true;
    }

    /// <summary>
    /// The first octet becomes the high byte, so numeric order matches address order. This assumes
    /// a four-byte IPv4 address.
    /// </summary>
    private static uint ToUInt(IPAddress a)
    {
        byte[] b = a.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    /// <summary>
    /// The reverse of ToUInt: the high byte becomes the first octet.
    /// </summary>
    private static IPAddress FromUInt(uint v)
    {
        return new IPAddress(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
    }

    private static readonly Regex Ip = new Regex(
        @"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})(?:\.(\d{1,3}))?$",
        RegexOptions.Compiled);
}
