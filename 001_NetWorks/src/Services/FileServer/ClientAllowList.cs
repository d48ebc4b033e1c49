/*
 * Restricts the served folder to listed IPv4 clients, storing each entry as a network, a mask, and
 * whether it was a single host. TryParse builds a list from text and checks each entry against the
 * adapter's subnet, stopping at the first bad one with a message. Matches tests a client against
 * any entry; MatchesExactly tests only single hosts. An empty list matches nothing and is not
 * IsExactOnly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NetWorks.Services.MicroDhcp;

namespace NetWorks.Services.FileServer;

/// <summary>Optional filter: only these client addresses may use the served folder.</summary>
public sealed class ClientAllowList
{
    /// <summary>(network, mask, isExactHost) per entry.</summary>
    private readonly List<(uint Net, uint Mask, bool ExactHost)> _entries = new();
    /// <summary>
    /// Entries are only added to fresh lists inside TryParse, so this shared instance stays empty.
    /// </summary>
    public static readonly ClientAllowList Empty = new();
    public int Count => _entries.Count;

    public bool IsExactOnly => _entries.Count > 0 && _entries.All(e => e.ExactHost);

    public bool Matches(IPAddress client)
    {
        if (client.AddressFamily != AddressFamily.InterNetwork) return false;
        uint c = Services.MicroDhcp.AdapterEligibility.ToUInt(client);
        // A single host has an all-ones mask, so it matches only its own address; IPv6 clients
        // never match.
        return _entries.Any(e => (c & e.Mask) == e.Net);
    }

    /// <summary>True only when the client is one of the literal single-host entries (e.g. "192.168.0.112").</summary>
    public bool MatchesExactly(IPAddress client)
    {
        if (client.AddressFamily != AddressFamily.InterNetwork) return false;
        uint c = Services.MicroDhcp.AdapterEligibility.ToUInt(client);
        return _entries.Any(e => e.ExactHost && e.Net == c);
    }

    /// <summary>
    /// Parses a comma/space separated list: "192.168.0.112" means exactly that,
    /// "192.168.0.0/28" means that block. A host address with mask bits set is
    /// still read as its block — people write 192.168.0.112/28 meaning
    /// 192.168.0.112 .. .127.
    /// </summary>
    public static bool TryParse(string text, IPAddress adapterIp, IPAddress adapterMask,
        out ClientAllowList list, out string error)
    {
        list = new ClientAllowList();
        error = "";
        // Blank text counts as success with an empty list.
        if (string.IsNullOrWhiteSpace(text)) return true;

        uint adapter = AdapterEligibility.ToUInt(adapterIp);
        uint sn = AdapterEligibility.ToUInt(adapterMask);
        uint network = adapter & sn;
        uint broadcast = network | ~sn;

        foreach (string raw in text.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' },
                                          System.StringSplitOptions.RemoveEmptyEntries))
        {
            string item = raw.Trim();
            string addrPart = item;
            int maskBits = 32;
            int slash = item.IndexOf('/');
            if (slash >= 0)
            {
                addrPart = item[..slash];
                // Only /24 to /32 are accepted, so one entry covers at most 256 addresses.
                if (!int.TryParse(item[(slash + 1)..], out maskBits) || maskBits is < 24 or > 32)
                {
                    error = $"\"{item}\" is not allowed: use a single address or a block of /24 or smaller " +
                            "(for example 192.168.0.0/28).";
                    return false;
                }
            }
            // The four-part check refuses short forms such as "10.1" that IPAddress.TryParse would
            // otherwise accept.
            if (!IPAddress.TryParse(addrPart, out var parsed) ||
                parsed.AddressFamily != AddressFamily.InterNetwork ||
                addrPart.Split('.').Length != 4)
            {
                error = $"\"{item}\" is not a valid IPv4 address.";
                return false;
            }
            uint v = AdapterEligibility.ToUInt(parsed);
            uint m = maskBits == 0 ? 0 : uint.MaxValue << (32 - maskBits);
            uint entryNet = v & m;

            if ((entryNet & sn) != network || ((entryNet | ~m) & sn) != network)
            {
                error = $"\"{item}\" is outside this adapter's subnet " +
                        $"({AdapterEligibility.FromUInt(network)}). The device is plugged into this adapter, so it must be inside it.";
                return false;
            }
            // This and the next check apply to single hosts only.
            if (maskBits == 32 && v == adapter)
            {
                error = "The device address cannot be this PC's own address.";
                return false;
            }
            if (maskBits == 32 && (v == network || v == broadcast))
            {
                error = $"\"{item}\" is the subnet's network or broadcast address.";
                return false;
            }
            // ExactHost is true only for /32, whether written out or implied by a bare address.
            list._entries.Add((entryNet, m, maskBits == 32));
        }
        return true;
    }
}
