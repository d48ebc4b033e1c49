/*
 * Lists the machine's Ethernet and Wi-Fi adapters as AdapterInfo snapshots and changes their
 * settings by running netsh or ipconfig as hidden child processes. GetAdapters reads everything
 * from NetworkInterface and drops any adapter whose name or description contains a listed keyword.
 * The change methods check the adapter name with SecurityValidator, build a netsh command line and
 * hand it to RunNetsh, which checks the whole line again and waits for netsh to exit.
 * CidrToSubnetMask and SubnetMaskToCidr convert between a prefix length and a dotted mask.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System;
using System.Linq;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using System.Collections.Generic;

namespace NetWorks.Helpers;

/// <summary>
/// A snapshot of one adapter. Strings stay empty when the adapter has no value, for example IPv4
/// and SubnetMask when it has no IPv4 address.
/// </summary>
public class AdapterInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";        // NetworkInterface.Name (e.g. "EthB")
    public string Description { get; set; } = ""; // NetworkInterface.Description (e.g. "Intel(R)...")
    /// <summary>
    /// Hex digits from PhysicalAddress.ToString with no separators, such as "001A2B3C4D5E".
    /// </summary>
    public string MacAddress { get; set; } = "";
    public string IPv4 { get; set; } = "";
    public string SubnetMask { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string DNS { get; set; } = "";
    public OperationalStatus Status { get; set; }
    public bool IsDhcpEnabled { get; set; }
    /// <summary>
    /// Bits per second, as reported by NetworkInterface.Speed.
    /// </summary>
    public long Speed { get; set; } = 0;
}

public static class NetworkManager
{
    // Filter out VPN / virtual adapters
    public static List<AdapterInfo> GetAdapters()
    {
        var list = new List<AdapterInfo>();
        // An exception anywhere in the scan ends it; the adapters already added are still
        // returned.
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in interfaces)
            {
                // Ethernet and Wireless only
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                    ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    // Additional heuristic filters to hide VPN adapters etc.
                    string name = ni.Name;
                    string desc = ni.Description;
                    // Each test is a case-insensitive substring match, so a keyword anywhere in
                    // the name or description hides the adapter.
                    if (desc.Contains("BLUETOOTH", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("BLUETOOTH", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("VPN", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("VPN", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("TAP", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("TAP", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("TUN", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("TUN", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("SONICWALL", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("SONICWALL", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("VMWARE", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("VMWARE", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("DIRECT", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("DIRECT", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("FORTINET", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("FORTINET", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("JUNIPER", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("JUNIPER", StringComparison.OrdinalIgnoreCase) ||
                        desc.Contains("CISCO ANYCONNECT", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("CISCO ANYCONNECT", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var ipProps = ni.GetIPProperties();
                    // Only the first IPv4 unicast address is kept; any further IPv4 addresses on
                    // the same adapter are not shown.
                    var unicast = ipProps.UnicastAddresses
                        .FirstOrDefault(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork);

                    var info = new AdapterInfo
                    {
                        Id = ni.Id,
                        Name = ni.Name,
                        Description = ni.Description,
                        Status = ni.OperationalStatus,
                        Speed = ni.Speed,
                        MacAddress = ni.GetPhysicalAddress().ToString()
                    };

                    if (unicast != null)
                    {
                        info.IPv4 = unicast.Address.ToString();
                        info.SubnetMask = unicast.IPv4Mask.ToString();
                    }

                    // The first gateway and the first DNS entry are taken as listed, with no
                    // address-family filter, so either can be an IPv6 address.
                    var gateway = ipProps.GatewayAddresses.FirstOrDefault();
                    if (gateway != null)
                        info.Gateway = gateway.Address.ToString();

                    var dns = ipProps.DnsAddresses.FirstOrDefault();
                    if (dns != null)
                        info.DNS = dns.ToString();

                    try
                    {
                        var ipv4Props = ipProps.GetIPv4Properties();
                        if (ipv4Props != null)
                            info.IsDhcpEnabled = ipv4Props.IsDhcpEnabled;
                    }
                    catch (NetworkInformationException) { }

                    list.Add(info);
                }
            }
        }
        catch (Exception)
        {
        }

        return list;
    }

    public static bool ResetDHCP(string adapterName)
    {
        // A rejected name returns false before netsh runs.
        if (!SecurityValidator.IsSafeQuotedValue(adapterName)) return false;
        try
        {
            // The address is switched first and DNS second, so both come from DHCP. True means
            // neither launch threw; netsh's exit code is not read, and a line that RunNetsh
            // rejects is dropped silently.
            RunNetsh($"interface ip set address name=\"{adapterName}\" source=dhcp");
            RunNetsh($"interface ip set dns name=\"{adapterName}\" source=dhcp");
            return true;
        }
        catch { return false; }
    }

    public static bool SetStaticIP(string adapterName, string ip, string subnet, string gateway, string dns)
    {
        // adapterName goes into netsh's quoted NAME= below.
        if (!SecurityValidator.IsSafeQuotedValue(adapterName)) return false;
        try
        {
            string args = $"interface ip set address name=\"{adapterName}\" static {ip} {subnet} {gateway}";
            if (string.IsNullOrWhiteSpace(gateway))
            {
                args = $"interface ip set address name=\"{adapterName}\" static {ip} {subnet}";
            }
            RunNetsh(args);

            // A blank dns leaves the adapter's DNS settings as they were.
            if (!string.IsNullOrWhiteSpace(dns))
            {
                RunNetsh($"interface ip set dns name=\"{adapterName}\" static {dns}");
            }
            return true;
        }
        catch { return false; }
    }

    public static bool ToggleAdapter(string adapterName, bool enable)
    {
        if (!SecurityValidator.IsSafeQuotedValue(adapterName)) return false;
        try
        {
            string state = enable ? "ENABLED" : "DISABLED";
            RunNetsh($"interface set interface \"{adapterName}\" admin={state}");
            return true;
        }
        catch { return false; }
    }

    public static void ResetIPStack()
    {
        try
        {
            // The IP stack reset runs before the Winsock reset. Errors from either are ignored and
            // nothing is reported back.
            RunNetsh("int ip reset");
            RunNetsh("winsock reset");
        }
        catch { }
    }

    public static void FlushDNS()
    {
        try
        {
            var p = new ProcessStartInfo
            {
                FileName = "ipconfig",
                Arguments = "/flushdns",
                CreateNoWindow = true,
                UseShellExecute = false // Run silently
            };
            // Waits for ipconfig to finish, so the cache is already flushed when this returns; a
            // null process is skipped.
            Process.Start(p)?.WaitForExit();
        }
        catch { }
    }

    public static string CidrToSubnetMask(int cidr)
    {
        // A prefix outside 0-32 falls back to a /24 mask instead of throwing.
        if (cidr < 0 || cidr > 32) return "255.255.255.0";

        // Zero is handled separately because C# masks a uint shift count to 5 bits, so << 32 would
        // shift by 0 and give all ones. For example, 20 gives 0xFFFFF000, which is 255.255.240.0.
        uint num = cidr == 0 ? 0u : 0xFFFFFFFFu << (32 - cidr);
        
        byte[] b = new byte[4];
        b[0] = (byte)((num >> 24) & 0xFF);
        b[1] = (byte)((num >> 16) & 0xFF);
        b[2] = (byte)((num >> 8) & 0xFF);
        b[3] = (byte)(num & 0xFF);

        return $"{b[0]}.{b[1]}.{b[2]}.{b[3]}";
    }

    public static int SubnetMaskToCidr(string subnetMask)
    {
        // Blank input is treated as /24.
        if (string.IsNullOrWhiteSpace(subnetMask)) return 24;
        try
        {
            var parts = subnetMask.Split('.');

            byte[] b = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                // A missing or unparsable octet counts as 0, so "255.255" reads as 255.255.0.0.
                if (i < parts.Length && byte.TryParse(parts[i], out byte val))
                    b[i] = val;
                else
                    b[i] = 0;
            }

            uint num = 0;
            num |= (uint)b[0] << 24;
            num |= (uint)b[1] << 16;
            num |= (uint)b[2] << 8;
            num |= b[3];

            int prefixLength = 0;
            while (num != 0)
            {
                if ((num & 0x80000000u) == 0)
                    break;
                num <<= 1;
                prefixLength++;
            }
            return prefixLength;
        }
        catch { return 24; }
    }

    private static void RunNetsh(string args)
    {
        // Every netsh line passes this check, including the ip, subnet, gateway and dns values
        // that the callers do not check themselves. A rejected line is dropped without an
        // exception.
        if (!SecurityValidator.IsNetshArgumentsSafe(args)) return;
        var p = new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = args,
            CreateNoWindow = true,
            UseShellExecute = false,
            Verb = "runas" // Request Elevation
        };
        using var proc = Process.Start(p);
        // Blocks until netsh exits, so commands issued one after another also run one after
        // another.
        proc?.WaitForExit();
    }
}
