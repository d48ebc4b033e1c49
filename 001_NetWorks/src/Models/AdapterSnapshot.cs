/*
 * One recorded state of an adapter: address mode, IPv4, mask, gateway, DNS and (when recorded) its
 * NIC Properties bindings, with when and why it was taken. SameConfigAs compares two states,
 * Describe and Lines render one for the revert picker, and BindingChanges lists the bindings that
 * differ between two sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace NetWorks.Models;

public class AdapterSnapshot
{
    public string AdapterId { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime TakenUtc { get; set; }
    public string Reason { get; set; } = "";
    public bool IsDhcp { get; set; }
    public string IPv4 { get; set; } = "";
    public string SubnetMask { get; set; } = "";
    public string Gateway { get; set; } = "";
    public bool DnsIsStatic { get; set; }
    public List<string> Dns { get; set; } = new();
    public List<SnapshotBinding> Bindings { get; set; } = new();

    /// <summary>The reason as a short phrase for the picker.</summary>
    [JsonIgnore]
    public string ReasonPhrase => Reason switch
    {
        "Set IP" => "before Set IP",
        "Reset to DHCP" => "before switching to DHCP",
        "Set DNS" => "before Set DNS",
        "NIC Properties" => "before a NIC Properties change",
        "Before revert" => "before a revert",
        "" => "saved",
        _ => Reason
    };

    /// <summary>
    /// True when both states have the same address settings and no binding differs. Leased
    /// addresses of two DHCP states do not count; bindings count only when both sides recorded them.
    /// </summary>
    public bool SameConfigAs(AdapterSnapshot? other)
    {
        if (other is null) return false;
        if (IsDhcp != other.IsDhcp) return false;
        if (!IsDhcp && (!Same(IPv4, other.IPv4) || !Same(SubnetMask, other.SubnetMask) || !Same(Gateway, other.Gateway)))
            return false;
        if (DnsIsStatic != other.DnsIsStatic) return false;
        if (DnsIsStatic && !Dns.SequenceEqual(other.Dns, StringComparer.OrdinalIgnoreCase)) return false;
        if (Bindings.Count > 0 && other.Bindings.Count > 0 && BindingChanges(other.Bindings, Bindings).Count > 0)
            return false;
        return true;
    }

    /// <summary>A one-line summary, e.g. "Static 192.168.1.10/255.255.255.0, gw 192.168.1.1, DNS 8.8.8.8".</summary>
    public string Describe()
    {
        var text = IsDhcp
            ? "DHCP"
            : $"Static {(IPv4 == "" ? "(no address)" : IPv4)}{(SubnetMask == "" ? "" : "/" + SubnetMask)}";
        if (!IsDhcp && Gateway != "") text += $", gw {Gateway}";
        text += DnsIsStatic && Dns.Count > 0 ? $", DNS {string.Join(", ", Dns)}" : ", DNS automatic";
        if (Bindings.Count > 0) text += $", {Bindings.Count(b => !b.Enabled)} NIC Properties off";
        return text;
    }

    /// <summary>The state as (label, value) lines for the picker; ("Mode", "DHCP"/"Static") first.</summary>
    public IEnumerable<(string Label, string Value)> Lines()
    {
        var lines = new List<(string Label, string Value)> { ("Mode", IsDhcp ? "DHCP" : "Static") };
        if (!IsDhcp || IPv4 != "")
        {
            lines.Add(("IP address", IPv4 == "" ? "(none)" : IPv4));
            lines.Add(("Subnet mask", SubnetMask == "" ? "(none)" : SubnetMask));
            lines.Add(("Gateway", Gateway == "" ? "(none)" : Gateway));
        }
        lines.Add(("DNS", DnsIsStatic && Dns.Count > 0 ? string.Join(", ", Dns) : "Automatic"));
        if (Bindings.Count > 0)
        {
            var off = Bindings.Where(b => !b.Enabled).Select(b => b.DisplayName).ToList();
            lines.Add(("NIC Properties", off.Count == 0 ? "all on" : "off: " + string.Join(", ", off)));
        }
        return lines;
    }

    /// <summary>
    /// The NIC Properties changes restoring this state would make on <paramref name="current"/>,
    /// as text. Empty when this state recorded no bindings.
    /// </summary>
    public List<string> DescribeBindingChanges(AdapterSnapshot? current)
    {
        if (Bindings.Count == 0) return new List<string>();
        if (current is null || current.Bindings.Count == 0)
            return Bindings.Where(b => !b.Enabled).Select(b => $"{b.DisplayName} off").ToList();
        return BindingChanges(current.Bindings, Bindings)
            .Select(c => $"{c.DisplayName} {(c.To ? "on" : "off")}")
            .ToList();
    }

    /// <summary>
    /// The components of <paramref name="to"/> that <paramref name="from"/> also holds (by id,
    /// ignoring case) with another Enabled value. Components missing on either side are skipped.
    /// </summary>
    public static List<BindingChange> BindingChanges(IEnumerable<SnapshotBinding> from, IEnumerable<SnapshotBinding> to)
    {
        var fromMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in from) fromMap[b.ComponentId] = b.Enabled;
        return to
            .Where(b => fromMap.TryGetValue(b.ComponentId, out var was) && was != b.Enabled)
            .Select(b => new BindingChange(b.ComponentId, b.DisplayName, fromMap[b.ComponentId], b.Enabled))
            .ToList();
    }

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
