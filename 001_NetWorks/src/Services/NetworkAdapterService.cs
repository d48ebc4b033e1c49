/*
 * Wraps Windows adapter inspection and configuration behind one service. Listing joins two WMI
 * queries (admin state and connector presence by adapter name, configured addresses by SettingID)
 * with the .NET NetworkInterface view. It drops loopback, tunnel, noise and ghost entries, picks
 * one display IPv4 per adapter, and passes the result through the AdapterVisibility filters. Every
 * change runs netsh, ipconfig or PowerShell through RunCommand, where exit code 0 counts as
 * Success; the IP, DHCP and DNS setters first record a snapshot with AdapterSnapshotService. Wi-Fi
 * work parses netsh text output with regular expressions, and connecting polls netsh until the
 * adapter reports the requested SSID as connected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Management;
using NetWorks.Models;
using System.Runtime.InteropServices;

namespace NetWorks.Services
{
    /// <summary>
    /// Keeps no fields of its own; every method gathers fresh data from WMI, NetworkInterface or
    /// child processes, so each result reflects the system at the moment of the call.
    /// </summary>
    public class NetworkAdapterService
    {
        /// <summary>
        /// Characters Windows rejects in a network-connection name: the file-system-forbidden
        /// set `\ / : * ? " &lt; &gt; |`. Checked client-side, before the call ever reaches PowerShell.
        /// </summary>
        public static readonly char[] InvalidAdapterNameChars = new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// Client-side check for a new adapter name -- a pure predicate kept separate
        /// from the actual rename so it stays unit-testable without a live network stack. Checks
        /// the Windows-forbidden characters above, Windows' 63-character network-connection-name
        /// limit, and "must not collide with another adapter, case-insensitive."
        /// </summary>
        public static bool ValidateAdapterName(string newName, string oldName,
            IEnumerable<string> existingNames, out string errorMessage)
        {
            // A blank or unchanged name returns false with errorMessage left empty, so callers can
            // tell "nothing to do" apart from "invalid" by checking whether a message was set.
            errorMessage = "";
            if (string.IsNullOrWhiteSpace(newName) || newName == oldName) return false;

            if (newName.IndexOfAny(InvalidAdapterNameChars) >= 0)
            {
                errorMessage = "Adapter names can't contain any of: \\ / : * ? \" < > |";
                return false;
            }

            // Length counts UTF-16 code units, so a 63-character name passes and a 64-character
            // one fails; a character stored as a surrogate pair counts as two.
            if (newName.Length > 63)
            {
                errorMessage = "Adapter names must be 63 characters or fewer.";
                return false;
            }

            // If existingNames includes oldName, a case-only rename such as "Ethernet" to
            // "ETHERNET" fails here as a duplicate, because the earlier newName == oldName check
            // is case-sensitive and lets it through.
            if (existingNames.Any(n => string.Equals(n, newName, StringComparison.OrdinalIgnoreCase)))
            {
                errorMessage = $"An adapter named \"{newName}\" already exists.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Widens the saved visibility settings so Bluetooth PAN adapters are included when either
        /// the saved setting or the argument asks for them; the argument can only add Bluetooth,
        /// never hide it. A new options object is built, so AdapterVisibility.Current is left as it
        /// was.
        /// </summary>
        public async Task<List<NetworkAdapterInfo>> GetAdaptersAsync(bool includeBluetoothPan = false)
        {
            AdapterListOptions saved = AdapterVisibility.Current;
            var merged = new AdapterListOptions
            {
                ShowOtherAdapters = saved.ShowOtherAdapters,
                IncludeBluetooth = saved.IncludeBluetooth || includeBluetoothPan
            };

            // Only the adapter list is returned; anything else AdapterListResult carries from the
            // filtering is dropped.
            AdapterListResult list = await GetAdapterListAsync(merged).ConfigureAwait(false);
            return list.Adapters;
        }

        /// <summary>
        /// Same enumeration `GetAdaptersAsync` performs, passed through the visibility
        /// filters so the caller gets the full filter result rather than just the adapter list.
        /// </summary>
        public async Task<AdapterListResult> GetAdapterListAsync(AdapterListOptions options = null)
        {
            // Enumeration always produces the full unfiltered set, and all hiding decisions rest
            // with AdapterVisibility.Apply, which receives options as passed, null included.
            List<NetworkAdapterInfo> enumerated = await EnumerateAdaptersAsync().ConfigureAwait(false);
            return AdapterVisibility.Apply(enumerated, options);
        }

        /// <summary>
        /// Runs the blocking WMI and NetworkInterface calls on a thread-pool thread. An exception
        /// outside the per-adapter try blocks ends enumeration and returns the adapters gathered so
        /// far, sorted, so the result is never null.
        /// </summary>
        private async Task<List<NetworkAdapterInfo>> EnumerateAdaptersAsync()
        {
            return await Task.Run(() =>
            {
                var list = new List<NetworkAdapterInfo>();
                try
                {
                    // Name-keyed maps compare case-insensitively to line up with NetworkInterface
                    // names; wmiIpMap uses the default case-sensitive comparer and is keyed by
                    // SettingID, looked up later with ni.Id.
                    var wmiAdapterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var wmiEnabledMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    var wmiConnectorMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    var wmiIpMap = new Dictionary<string, List<string>>();

                    // Both WMI queries share one try. If the first fails, the maps stay empty and
                    // the pass below runs unfiltered, treating every adapter as enabled with an
                    // unknown connector. If only the second fails, name filtering still applies
                    // but no WMI addresses are available.
                    try
                    {
                        // Fetch MSFT_NetAdapter status in a single fast query
                        using (var searcher = new ManagementObjectSearcher(
                            "root\\StandardCimv2",
                            "SELECT Name, InterfaceAdminStatus, InterfaceOperationalStatus, ConnectorPresent FROM MSFT_NetAdapter WHERE InterfaceOperationalStatus != 5"))
                        {
                            foreach (ManagementObject obj in searcher.Get())
                            {
                                string name = obj["Name"]?.ToString();
                                string adminStatus = obj["InterfaceAdminStatus"]?.ToString();
                                if (!string.IsNullOrEmpty(name))
                                {
                                    // Every named row is recorded, so an adapter whose admin
                                    // status is anything but 1 is still listed, only marked
                                    // disabled.
                                    wmiAdapterNames.Add(name);
                                    // NetAdapterAdministrativeState.Enabled == 1
                                    wmiEnabledMap[name] = (adminStatus == "1");
                                    // The key is stored only when WMI returns a real bool; a null
                                    // or missing value leaves it absent, which later reads as
                                    // "unknown" rather than false.
                                    if (obj["ConnectorPresent"] is bool cp)
                                    {
                                        wmiConnectorMap[name] = cp;
                                    }
                                }
                            }
                        }

                        // Fetch Win32_NetworkAdapterConfiguration static IPs efficiently
                        using (var searcher = new ManagementObjectSearcher(
                            "SELECT SettingID, IPAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
                        {
                            foreach (ManagementObject obj in searcher.Get())
                            {
                                string guid = obj["SettingID"]?.ToString();
                                string[] ips = obj["IPAddress"] as string[];
                                if (!string.IsNullOrEmpty(guid) && ips != null)
                                {
                                    // Holds every configured address, IPv4 and IPv6 mixed, in
                                    // WMI's order; it is used only to break ties when choosing the
                                    // display IPv4.
                                    wmiIpMap[guid] = ips.ToList();
                                }
                            }
                        }
                    }
                    catch (Exception) { }

                    // NetworkInterface decides which adapters can appear at all; WMI data only
                    // filters and annotates them.
                    var interfaces = NetworkInterface.GetAllNetworkInterfaces();

                    foreach (var ni in interfaces)
                    {
                        string name = ni.Name;
                        string description = ni.Description;
                        string macAddress = ni.GetPhysicalAddress().ToString();

                        NetworkInterfaceType netType = ni.NetworkInterfaceType;
                        if (netType == NetworkInterfaceType.Loopback || netType == NetworkInterfaceType.Tunnel)
                            continue;

                        // Check if enabled by WMI/Registry
                        bool wmiExists = wmiAdapterNames.Contains(name);
                        // When WMI returned at least one adapter, names missing from that set are
                        // skipped. When WMI returned nothing, the filter is off, so a failed query
                        // does not empty the list.
                        if (wmiAdapterNames.Count > 0 && !wmiExists)
                        {
                            continue;
                        }

                        // Adapters absent from the enabled map default to enabled, which is every
                        // adapter when WMI was unavailable.
                        bool isAdminEnabled = wmiEnabledMap.TryGetValue(name, out bool enabled) ? enabled : true;

                        // The classification rules live in AdapterClassifier; Noise adapters are
                        // dropped before any address work is done.
                        AdapterKind kind = AdapterClassifier.Classify(name, description, netType);
                        if (kind == AdapterKind.Noise) continue;

                        // Null passes "connector unknown" to the ghost check as a state distinct
                        // from a reported false.
                        bool? hasConnector = wmiConnectorMap.TryGetValue(name, out bool hc) ? hc : (bool?)null;
                        if (AdapterClassifier.IsGhostWithoutConnector(netType, isAdminEnabled, hasConnector, kind))
                            continue;

                        bool isBluetoothPan = (kind == AdapterKind.Bluetooth);

                        // An adapter counts as selectable if its MAC text is non-empty, or if it
                        // is Wi-Fi or Ethernet whatever its MAC; every other adapter is skipped
                        // here.
                        bool isSelectable = !String.IsNullOrEmpty(macAddress) ||
                            netType == NetworkInterfaceType.Wireless80211 ||
                            netType == NetworkInterfaceType.Ethernet;
                        if (!isSelectable)
                        {
                            continue;
                        }

                        // VPN detection is wider than the classifier: VPN in the name or
                        // description, or either of two vendor substrings in the description, also
                        // sets IsVpn when kind is something else.
                        bool isVpn = (kind == AdapterKind.Vpn) ||
                                     name.Contains("VPN", StringComparison.OrdinalIgnoreCase) ||
                                     description.Contains("VPN", StringComparison.OrdinalIgnoreCase) ||
                                     description.Contains("AnyConnect", StringComparison.OrdinalIgnoreCase) ||
                                     description.Contains("Cisco", StringComparison.OrdinalIgnoreCase);

                        IPInterfaceProperties props = null;
                        // GetIPProperties can throw for some interfaces; that leaves props null
                        // and every address field empty, but the adapter is still listed.
                        try { props = ni.GetIPProperties(); } catch { }
                        IPAddress bestIp = null;
                        List<UnicastIPAddressInformation> allIpv4 = new List<UnicastIPAddressInformation>();
                        string ipv4 = "";
                        string subnetMask = "";
                        string ipv6 = "";
                        string gateway = "";
                        string dns = "";

                        if (props != null)
                        {
                            // Any failure while reading addresses keeps the fields assigned before
                            // it and still lists the adapter.
                            try
                            {
                                // Only the first gateway is used here, whatever its family; if it
                                // is IPv6, its 16 bytes fail the 4-byte check below and selection
                                // falls to the WMI step.
                                IPAddress gatewayIpAddr = props.GatewayAddresses.FirstOrDefault()?.Address;

                                allIpv4 = props.UnicastAddresses
                                    .Where(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    .ToList();

                                // The display IPv4 is chosen in up to three stages, each run only
                                // if the one before found nothing: share the gateway's first two
                                // octets, then the first non-APIPA address in WMI's configured
                                // order, then the first non-APIPA address from NetworkInterface,
                                // and finally the first IPv4 even if it is APIPA.
                                if (allIpv4.Count > 0)
                                {
                                    if (gatewayIpAddr != null)
                                    {
                                        byte[] gwBytes = gatewayIpAddr.GetAddressBytes();
                                        foreach (var add in allIpv4)
                                        {
                                            byte[] addBytes = add.Address.GetAddressBytes();
                                            if (addBytes.Length == 4 && gwBytes.Length == 4 &&
                                                addBytes[0] == gwBytes[0] && addBytes[1] == gwBytes[1])
                                            {
                                                bestIp = add.Address;
                                                break;
                                            }
                                        }
                                    }

                                    // Looks up WMI's address list under ni.Id; a key that differs
                                    // only in case misses, because this dictionary is
                                    // case-sensitive.
                                    if (bestIp == null && wmiIpMap.TryGetValue(ni.Id, out var wmiIps))
                                    {
                                        foreach (var wmiIp in wmiIps)
                                        {
                                            // 169.254.x.x is the link-local (APIPA) range;
                                            // skipping it keeps a self-assigned address from
                                            // winning while a configured one exists.
                                            if (wmiIp.StartsWith("169.254", StringComparison.Ordinal)) continue;
                                            // A WMI address counts only if it also appears in
                                            // NetworkInterface's IPv4 list, so the IPv6 entries in
                                            // the WMI array never match.
                                            var match = allIpv4.FirstOrDefault(u => u.Address.ToString() == wmiIp);
                                            if (match != null)
                                            {
                                                bestIp = match.Address;
                                                break;
                                            }
                                        }
                                    }

                                    if (bestIp == null)
                                    {
                                        var nonApipa = allIpv4
                                            .Where(u => !u.Address.ToString().StartsWith("169.254", StringComparison.Ordinal))
                                            .Select(u => u.Address)
                                            .ToList();

                                        if (nonApipa.Count > 0)
                                        {
                                            bestIp = nonApipa.First();
                                        }
                                        else
                                        {
                                            // Reached only when every IPv4 address is APIPA;
                                            // allIpv4 is non-empty in this branch, so First()
                                            // cannot throw.
                                            bestIp = allIpv4.First().Address;
                                        }
                                    }
                                }

                                // With no IPv4 at all, bestIp stays null, so ipv4 and subnetMask
                                // both end up empty.
                                ipv4 = bestIp?.ToString() ?? "";
                                subnetMask = allIpv4.FirstOrDefault(u => u.Address.Equals(bestIp))?.IPv4Mask?.ToString() ?? "";

                                // Prefers any IPv6 that is not link-local and falls back to a
                                // link-local one, so an adapter with only an fe80:: address still
                                // shows an IPv6.
                                ipv6 = props.UnicastAddresses.FirstOrDefault(u =>
                                    u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !u.Address.IsIPv6LinkLocal)?.Address.ToString() ?? "";

                                if (string.IsNullOrEmpty(ipv6))
                                {
                                    ipv6 = props.UnicastAddresses.FirstOrDefault(u =>
                                        u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)?.Address.ToString() ?? "";
                                }

                                // This picks the first IPv4 gateway, so when an IPv6 gateway is
                                // listed first, the gateway shown can differ from the one used for
                                // address selection.
                                gateway = props.GatewayAddresses.FirstOrDefault(g =>
                                    g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? "";

                                var dnsList = props.DnsAddresses
                                    .Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    .Select(d => d.ToString())
                                    .ToList();
                                dns = string.Join(",", dnsList);
                            }
                            catch { }
                        }

                        // Status comes from NetworkInterface and IsAdminEnabled from WMI, so an
                        // adapter that is down can be told apart as administratively disabled or
                        // only disconnected.
                        var adapter = new NetworkAdapterInfo
                        {
                            Id = ni.Id,
                            Name = ni.Name,
                            Description = ni.Description,
                            Status = ni.OperationalStatus,
                            IPv4 = ipv4,
                            IPv6 = ipv6,
                            SubnetMask = subnetMask,
                            Gateway = gateway,
                            Dns = dns,
                            IsSelectable = isSelectable,
                            IsVpn = isVpn,
                            IsAdminEnabled = wmiEnabledMap.TryGetValue(name, out bool activeEnabled) ? activeEnabled : true,
                            Speed = ni.Speed,
                            IsBluetooth = isBluetoothPan,
                            IsWifi = netType == NetworkInterfaceType.Wireless80211,
                            Kind = kind
                        };

                        // IsDhcpEnabled starts from the IPv4 properties and is cleared when the
                        // chosen display address has PrefixOrigin.Manual, so a manually configured
                        // display address shows as static even if the interface reports DHCP on.
                        try
                        {
                            IPv4InterfaceProperties ipProps = props != null ? props.GetIPv4Properties() : null;
                            if (ipProps != null)
                            {
                                adapter.IsDhcpEnabled = ipProps.IsDhcpEnabled;
                                if (adapter.IsDhcpEnabled && bestIp != null)
                                {
                                    var bestIpInfo = allIpv4.FirstOrDefault(u => u.Address.Equals(bestIp));
                                    if (bestIpInfo != null && bestIpInfo.PrefixOrigin == PrefixOrigin.Manual)
                                    {
                                        adapter.IsDhcpEnabled = false;
                                    }
                                }
                            }
                        }
                        catch (NetworkInformationException) { }
                        catch { }

                        if (isSelectable)
                        {
                            list.Add(adapter);
                        }
                    }
                }
                catch (Exception) { }

                // A stable sort: adapters that are Up come first, and each group keeps
                // NetworkInterface's order.
                return list.OrderByDescending(a => a.Status == OperationalStatus.Up).ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The snapshot is taken before any command. Address, DNS and interface DHCP are then
        /// switched in turn. The netsh address result decides the outcome; the PowerShell result is
        /// returned only when that failed, and the DNS step's result is discarded.
        /// </summary>
        public async Task<CommandResult> SetDhcpAsync(string adapterName)
        {
            AdapterSnapshotService.Default.CaptureBeforeChange(adapterName, "Reset to DHCP");
            var result = await RunCommand("netsh", $"interface ip set address \"{adapterName}\" dhcp").ConfigureAwait(false);
            await RunCommand("netsh", $"interface ip set dns \"{adapterName}\" dhcp").ConfigureAwait(false);
            var psResult = await RunCommand("powershell", $"-Command \"Set-NetIPInterface -InterfaceAlias '{EscapeForPowerShell(adapterName)}' -Dhcp Enabled -ErrorAction SilentlyContinue\"").ConfigureAwait(false);
            return result.Success ? result : psResult;
        }

        /// <summary>
        /// Without a gateway, netsh sets only the address and mask. If netsh fails with "Element
        /// not found" and the TCP/IPv4 binding (ms_tcpip) is reported off, the binding is turned
        /// on. After a 1.5-second pause the same command is retried once, and the retry's result
        /// replaces the first.
        /// </summary>
        public async Task<CommandResult> SetStaticIpAsync(string adapterName, string ipAddress, string subnetMask, string gateway = null)
        {
            AdapterSnapshotService.Default.CaptureBeforeChange(adapterName, "Set IP");
            string args = $"interface ip set address \"{adapterName}\" static {ipAddress} {subnetMask}";
            if (!string.IsNullOrEmpty(gateway))
            {
                args += $" {gateway}";
            }

            CommandResult result = await RunCommand("netsh", args).ConfigureAwait(false);
            // Error and output are searched together, so the message is found whichever stream
            // carries it.
            string errAndOut = (result.Error + " " + result.Output);
            if (!result.Success && errAndOut.Contains("Element not found", StringComparison.OrdinalIgnoreCase))
            {
                List<NicBindingInfo> bindings = await GetAdapterBindingsAsync(adapterName).ConfigureAwait(false);
                NicBindingInfo ipv4Binding = bindings.FirstOrDefault(b => string.Equals(b.ComponentId, "ms_tcpip", StringComparison.OrdinalIgnoreCase));
                // An empty binding list from a failed query gives null here, so no retry is made
                // and the original failure is returned.
                if (ipv4Binding != null && !ipv4Binding.Enabled)
                {
                    await LogService.Instance.WriteLogAsync(
                        $"'{adapterName}' has IPv4 (TCP/IPv4) turned off; turning it back on to apply the static IP.",
                        LogLevel.WARNING).ConfigureAwait(false);

                    CommandResult bindingResult = await SetAdapterBindingAsync(adapterName, "ms_tcpip", true).ConfigureAwait(false);
                    if (bindingResult.Success)
                    {
                        await Task.Delay(1500).ConfigureAwait(false);
                        result = await RunCommand("netsh", args).ConfigureAwait(false);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// An empty dns1 switches DNS back to DHCP and ignores dns2. Otherwise dns1 replaces the
        /// server list, and dns2 is appended at index 2 only when that succeeded. The returned
        /// result always reflects dns1 alone. validate=no skips netsh's check of the server.
        /// </summary>
        public async Task<CommandResult> SetDnsServersAsync(string adapterName, string dns1, string dns2)
        {
            AdapterSnapshotService.Default.CaptureBeforeChange(adapterName, "Set DNS");
            if (string.IsNullOrEmpty(dns1))
            {
                return await RunCommand("netsh", $"interface ip set dns \"{adapterName}\" dhcp").ConfigureAwait(false);
            }

            var res = await RunCommand("netsh", $"interface ip set dns \"{adapterName}\" static {dns1} validate=no").ConfigureAwait(false);
            if (res.Success && !string.IsNullOrEmpty(dns2))
            {
                await RunCommand("netsh", $"interface ip add dns \"{adapterName}\" {dns2} index=2 validate=no").ConfigureAwait(false);
            }
            return res;
        }

        /// <summary>
        /// Clears the ARP cache first and discards that result; only the DNS flush result is
        /// returned.
        /// </summary>
        public async Task<CommandResult> FlushDnsAsync()
        {
            await RunCommand("netsh", "interface ip delete arpcache").ConfigureAwait(false);
            return await RunCommand("ipconfig", "/flushdns").ConfigureAwait(false);
        }

        /// <summary>
        /// Resets TCP/IP and then Winsock; the first step's result is discarded and only the
        /// Winsock reset result is returned.
        /// </summary>
        public async Task<CommandResult> ResetStackAsync()
        {
            await RunCommand("netsh", "int ip reset").ConfigureAwait(false);
            return await RunCommand("netsh", "winsock reset").ConfigureAwait(false);
        }

        /// <summary>
        /// -Confirm:$false suppresses the cmdlet's confirmation prompt, since the process runs
        /// hidden with nobody to answer it.
        /// </summary>
        public async Task<CommandResult> ToggleAdapterAsync(string adapterName, bool enable)
        {
            string action = enable ? "Enable-NetAdapter" : "Disable-NetAdapter";
            return await RunCommand("powershell", $"-Command \"{action} -Name '{EscapeForPowerShell(adapterName)}' -Confirm:$false\"").ConfigureAwait(false);
        }

        // `Rename-NetAdapter` is the PowerShell NetAdapter module cmdlet, matching how
        // `ToggleAdapterAsync` uses `Enable-NetAdapter`/`Disable-NetAdapter`. The new name is
        // expected to have been checked with `ValidateAdapterName` beforehand.
        public async Task<CommandResult> RenameAdapterAsync(string currentName, string newName)
        {
            // Single quotes in either name are doubled so each name stays inside its PowerShell
            // single-quoted literal.
            return await RunCommand("powershell", $"-Command \"Rename-NetAdapter -Name '{EscapeForPowerShell(currentName)}' -NewName '{EscapeForPowerShell(newName)}' -Confirm:$false\"").ConfigureAwait(false);
        }

        // `Get-NetAdapterBinding -Name "<adapter>"` returns one object per protocol/service bound
        // to the NIC -- DisplayName, ComponentID (e.g. `ms_tcpip`) and Enabled. The JSON output may
        // be a single object or an array; anything unparseable yields an empty list, so callers
        // that get an empty set must treat the bindings as unavailable.
        public async Task<List<NicBindingInfo>> GetAdapterBindingsAsync(string adapterName)
        {
            var bindings = new List<NicBindingInfo>();
            CommandResult result = await RunCommand("powershell",
                $"-NoProfile -Command \"Get-NetAdapterBinding -Name '{EscapeForPowerShell(adapterName)}' " +
                $"| Select-Object DisplayName, ComponentID, Enabled | ConvertTo-Json -Compress\"").ConfigureAwait(false);

            // A failed or empty PowerShell run gives the same empty list as an adapter with no
            // bindings.
            if (!result.Success || string.IsNullOrWhiteSpace(result.Output)) return bindings;

            try
            {
                string trimmed = result.Output.Trim();
                // ConvertTo-Json writes a bare object for one binding and an array for several, so
                // the first character picks the type to deserialize; any other leading character
                // returns the empty list.
                if (trimmed.StartsWith("["))
                {
                    List<PsBindingJson> items = JsonSerializer.Deserialize<List<PsBindingJson>>(trimmed);
                    if (items != null) bindings.AddRange(items.Select(i => i.ToInfo()));
                }
                else if (trimmed.StartsWith("{"))
                {
                    PsBindingJson item = JsonSerializer.Deserialize<PsBindingJson>(trimmed);
                    if (item != null) bindings.Add(item.ToInfo());
                }
            }
            catch { }

            return bindings;
        }

        // `Enable-NetAdapterBinding`/`Disable-NetAdapterBinding` for a single component of the adapter.
        public async Task<CommandResult> SetAdapterBindingAsync(string adapterName, string componentId, bool enable)
        {
            // -NoProfile keeps user profile scripts out of the run; componentId is quoted and
            // escaped the same way as the adapter name.
            string cmdlet = enable ? "Enable-NetAdapterBinding" : "Disable-NetAdapterBinding";
            return await RunCommand("powershell",
                $"-NoProfile -Command \"{cmdlet} -Name '{EscapeForPowerShell(adapterName)}' -ComponentID '{EscapeForPowerShell(componentId)}' -Confirm:$false\"").ConfigureAwait(false);
        }

        /// <summary>
        /// Doubles each single quote, the escape used inside PowerShell single-quoted strings:
        /// "Lab's LAN" becomes "Lab''s LAN". A null value throws, since Replace is called on it.
        /// </summary>
        private static string EscapeForPowerShell(string value) => value.Replace("'", "''");

        /// <summary>
        /// Queries the signal strength (0-100) of the active WLAN interface associated with the specified adapter.
        /// </summary>
        public async Task<int> GetWifiSignalStrengthAsync(string adapterName)
        {
            var result = await RunCommand("netsh", "wlan show interfaces").ConfigureAwait(false);
            // Returns -1 when netsh fails or prints nothing, and also when no block names this
            // adapter or the matching block has no Signal line, so callers must treat negatives as
            // "unknown".
            if (!result.Success || string.IsNullOrWhiteSpace(result.Output)) return -1;

            // Splits before each line that starts with "Name :", giving one block per WLAN
            // interface with its Name line at the top; any text before the first Name line forms a
            // block with no name and is skipped.
            var blocks = Regex.Split(result.Output, @"(?=^\s*Name\s*:)", RegexOptions.Multiline);
            foreach (var block in blocks)
            {
                var nameMatch = Regex.Match(block, @"^\s*Name\s*:\s*(.+)$", RegexOptions.Multiline);
                if (nameMatch.Success && nameMatch.Groups[1].Value.Trim().Equals(adapterName, StringComparison.OrdinalIgnoreCase))
                {
                    // Matches a line such as "Signal : 87%" and returns 87; the label must read
                    // exactly "Signal" for a value to be found.
                    var sigMatch = Regex.Match(block, @"^\s*Signal\s*:\s*(\d+)%", RegexOptions.Multiline);
                    if (sigMatch.Success && int.TryParse(sigMatch.Groups[1].Value, out int signal))
                    {
                        return signal;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Disconnects if currently connected; otherwise picks a saved network, preferring one in
        /// range, from <see cref="GetWifiNetworkChoicesAsync"/> and connects to it.
        /// </summary>
        public async Task<CommandResult> ToggleWifiConnectionAsync(string adapterName, bool isCurrentlyConnected)
        {
            string safeAdapterName = adapterName; // netsh takes the name as is inside its double quotes

            // The caller's isCurrentlyConnected decides the branch; no status check is made here.
            if (isCurrentlyConnected)
            {
                return await RunCommand("netsh", $"wlan disconnect interface=\"{safeAdapterName}\"").ConfigureAwait(false);
            }

            var choices = await GetWifiNetworkChoicesAsync(adapterName).ConfigureAwait(false);
            // Choices arrive sorted with in-range networks first, so this takes the first one in
            // range and falls back to the top entry when none is. With no saved network in range,
            // that entry can be an in-range network that has no saved profile.
            var target = choices.FirstOrDefault(c => c.InRange) ?? choices.FirstOrDefault();

            // Null only when both netsh queries yielded no networks.
            if (target == null)
            {
                return new CommandResult
                {
                    Success = false,
                    Error = "No saved Wi-Fi network found for this adapter. Connect once via Windows' own Wi-Fi menu, and Reconnect will work here after that."
                };
            }

            return await ConnectToWifiAsync(adapterName, target.Ssid).ConfigureAwait(false);
        }

        /// <summary>
        /// Combines the saved profiles ("netsh wlan show profiles") with the networks in range
        /// ("netsh wlan show networks") without repeating an SSID: networks in range first,
        /// then saved profiles before unsaved networks.
        /// </summary>
        public async Task<List<WifiNetworkChoice>> GetWifiNetworkChoicesAsync(string adapterName)
        {
            string safeAdapterName = adapterName; // netsh takes the name as is inside its double quotes
            var profilesResult = await RunCommand("netsh", $"wlan show profiles interface=\"{safeAdapterName}\"").ConfigureAwait(false);
            // Profile names come from lines labelled "All User Profile"; a failed netsh run yields
            // no saved profiles rather than an error.
            var savedProfiles = profilesResult.Success
                ? Regex.Matches(profilesResult.Output, @"All User Profile\s*:\s*(.+)$", RegexOptions.Multiline)
                    .Select(m => m.Groups[1].Value.Trim())
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .ToList()
                : new List<string>();

            var networksResult = await RunCommand("netsh", $"wlan show networks interface=\"{safeAdapterName}\"").ConfigureAwait(false);
            // Each match runs from an "SSID n :" header to the first Authentication line before
            // the next header. The negative lookahead keeps one network from taking a later
            // network's Authentication line, and Singleline lets "." cross the lines in between. A
            // network with no Authentication line before the next header is not matched. Only
            // spaces and tabs may follow the header's colon, so a hidden network's empty SSID
            // stays empty instead of taking the next line.
            var nearby = networksResult.Success
                ? Regex.Matches(networksResult.Output, @"SSID\s+\d+\s*:[ \t]*(.*?)\r?\n(?:(?!SSID\s+\d+\s*:).)*?Authentication\s*:\s*(.+?)\r?\n", RegexOptions.Singleline)
                    .Select(m => (Ssid: m.Groups[1].Value.Trim(), Authentication: m.Groups[2].Value.Trim()))
                    .Where(n => !string.IsNullOrWhiteSpace(n.Ssid))
                    .ToList()
                : new List<(string Ssid, string Authentication)>();

            var choices = new List<WifiNetworkChoice>();

            // Saved profiles are added first, in netsh order, each marked InRange when a nearby
            // SSID matches case-insensitively; nearbyMatch is a value tuple, so "no match" is a
            // default tuple whose Ssid is null.
            foreach (string ssid in savedProfiles)
            {
                var nearbyMatch = nearby.FirstOrDefault(n => string.Equals(n.Ssid, ssid, StringComparison.OrdinalIgnoreCase));
                choices.Add(new WifiNetworkChoice
                {
                    Ssid = ssid,
                    InRange = nearbyMatch.Ssid != null,
                    HasSavedProfile = true
                });
            }

            // Nearby networks without a saved profile are added once, and repeats of a saved or
            // earlier SSID are skipped. Only these entries get IsOpen, set when their
            // Authentication value contains "Open".
            foreach (var n in nearby)
            {
                if (!choices.Any(c => c.Ssid.Equals(n.Ssid, StringComparison.OrdinalIgnoreCase)))
                {
                    choices.Add(new WifiNetworkChoice
                    {
                        Ssid = n.Ssid,
                        InRange = true,
                        HasSavedProfile = false,
                        IsOpen = n.Authentication.Contains("Open", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }

            // Final order is saved in range, then unsaved in range, then saved out of range: saved
            // A out of range, saved B in range and unsaved C give B, C, A. The sort is stable, so
            // ties keep insertion order.
            return choices.OrderByDescending(c => c.InRange).ThenByDescending(c => c.HasSavedProfile).ToList();
        }

        /// <summary>
        /// Rejects empty SSIDs and any containing a double quote, asterisk or question mark, since
        /// the SSID is placed inside a double-quoted netsh argument; all other characters pass
        /// unchanged.
        /// </summary>
        private bool IsSsidSafeForNetsh(string ssid)
        {
            if (string.IsNullOrEmpty(ssid)) return false;
            if (ssid.Contains("\"") || ssid.Contains("*") || ssid.Contains("?")) return false;
            return true;
        }

        public async Task<CommandResult> ConnectToWifiAsync(string adapterName, string ssid)
        {
            if (!IsSsidSafeForNetsh(ssid))
            {
                return new CommandResult { Success = false, Error = $"The network name (SSID) contains characters (\", *, or ?) that cannot be safely processed." };
            }

            string safeAdapterName = adapterName; // netsh takes the name as is inside its double quotes
            // netsh's name= argument is the profile name, so this connects using the profile saved
            // under the SSID; a refused request returns netsh's result without waiting.
            var connectResult = await RunCommand("netsh", $"wlan connect name=\"{ssid}\" interface=\"{safeAdapterName}\"").ConfigureAwait(false);
            if (!connectResult.Success) return connectResult;

            // `netsh wlan connect` returning exit 0 only means Windows accepted the request, not
            // that the adapter actually associated with the target network -- a wrong PSK, or a
            // profile saved under a different security type than what the AP advertises, still
            // returns success here and would otherwise be reported to the caller as a clean
            // connection. Verify the adapter really reached a connected state for this SSID
            // before surfacing success.
            bool connected = await WaitForWifiConnectedAsync(adapterName, ssid, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            if (!connected)
            {
                return new CommandResult
                {
                    Success = false,
                    Error = $"Windows accepted the connection request, but the adapter never reached a connected state. Double-check the password and try again."
                };
            }

            // Report the SSID that was verified above instead of netsh's own output.
            connectResult.Output = ssid;
            return connectResult;
        }

        /// <summary>
        /// Polls "netsh wlan show interfaces" until the adapter is actually connected to <paramref name="ssid"/>
        /// (State: connected *and* SSID match, not just "a connection event fired") or the timeout elapses.
        /// </summary>
        private async Task<bool> WaitForWifiConnectedAsync(string adapterName, string ssid, TimeSpan timeout)
        {
            string safeAdapterName = adapterName; // netsh takes the name as is inside its double quotes
            var deadline = DateTime.UtcNow + timeout;

            while (DateTime.UtcNow < deadline)
            {
                var statusResult = await RunCommand("netsh", $"wlan show interfaces interface=\"{safeAdapterName}\"").ConfigureAwait(false);
                if (statusResult.Success && !string.IsNullOrEmpty(statusResult.Output))
                {
                    bool hasConnectedStateLine = Regex.IsMatch(statusResult.Output, @"^\s*State\s*:\s*connected\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    bool ssidMatches = Regex.IsMatch(statusResult.Output, @"^\s*SSID\s*:\s*" + Regex.Escape(ssid) + @"\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (hasConnectedStateLine && ssidMatches) return true;
                }
                await Task.Delay(750).ConfigureAwait(false);
            }
            return false;
        }

        /// <summary>
        /// Deletes a saved wireless profile for the specified adapter.
        /// </summary>
        public async Task<CommandResult> DeleteWifiProfileAsync(string adapterName, string ssid)
        {
            // Tries the delete for this interface first, and only if that fails repeats it without
            // naming an interface.
            if (!IsSsidSafeForNetsh(ssid))
            {
                return new CommandResult { Success = false, Error = "The network name (SSID) contains characters (\", *, or ?) that cannot be safely processed." };
            }

            string safeAdapterName = adapterName; // netsh takes the name as is inside its double quotes
            string safeSsid = ssid;

            var res = await RunCommand("netsh", $"wlan delete profile name=\"{safeSsid}\" interface=\"{safeAdapterName}\"").ConfigureAwait(false);
            if (res.Success) return res;

            return await RunCommand("netsh", $"wlan delete profile name=\"{safeSsid}\"").ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a WLAN profile XML, adds it through a temp file, connects through
        /// ConnectToWifiAsync, and deletes the new profile if that connect fails. Open networks get
        /// no key; all others are written as WPA2PSK with AES and the password as an unprotected
        /// passphrase. isHidden sets nonBroadcast.
        /// </summary>
        public async Task<CommandResult> ConnectToNewWifiAsync(string adapterName, string ssid, string password, bool isHidden, bool isOpen)
        {
            string safeAdapterName = adapterName; // netsh takes the name as is inside its double quotes

            // The SSID is written both as hex of its UTF-8 bytes and as escaped text; for example
            // "Lab" gives bytes 4C 61 62 and hex "4C6162".
            string hex = string.Concat(Encoding.UTF8.GetBytes(ssid).Select(b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
            // SecurityElement.Escape turns XML-special characters such as & and < into entities,
            // so SSIDs and passwords that contain them still produce well-formed XML.
            string safeSsidXml = System.Security.SecurityElement.Escape(ssid);
            string authStr = isOpen
                ? "<authEncryption><authentication>open</authentication><encryption>none</encryption><useOneX>false</useOneX></authEncryption>"
                : "<authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption>" +
                  $"<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>{System.Security.SecurityElement.Escape(password)}</keyMaterial></sharedKey>";

            // The profile name equals the SSID, which is the name ConnectToWifiAsync passes to
            // netsh; connectionMode auto lets Windows reconnect to the network by itself later.
            string profileXml = $"<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>{safeSsidXml}</name>" +
                                $"<SSIDConfig><SSID><hex>{hex}</hex><name>{safeSsidXml}</name></SSID><nonBroadcast>{(isHidden ? "true" : "false")}</nonBroadcast></SSIDConfig>" +
                                $"<connectionType>ESS</connectionType><connectionMode>auto</connectionMode><MSM><security>{authStr}</security></MSM></WLANProfile>";

            // A fresh GUID in the file name keeps concurrent calls from writing to the same file.
            string tempFile = Path.Combine(Path.GetTempPath(), $"netWorks-wifi-{Guid.NewGuid():N}.xml");
            try
            {
                await File.WriteAllTextAsync(tempFile, profileXml, Encoding.UTF8).ConfigureAwait(false);
                var addResult = await RunCommand("netsh", $"wlan add profile filename=\"{tempFile}\" interface=\"{safeAdapterName}\"").ConfigureAwait(false);
                if (!addResult.Success)
                {
                    // Prefers stderr text and falls back to stdout when stderr is blank, so the
                    // caller gets whichever stream carried the message.
                    return new CommandResult { Success = false, Error = string.IsNullOrWhiteSpace(addResult.Error) ? addResult.Output : addResult.Error };
                }

                var connectResult = await ConnectToWifiAsync(adapterName, ssid).ConfigureAwait(false);
                if (!connectResult.Success)
                {
                    // ConnectToWifiAsync verifies actual association before reporting success,
                    // so a just-created profile with the wrong password (or incompatible
                    // security/cipher advertised by the AP) ends up here. Remove it so the
                    // adapter doesn't keep retrying a known-bad PSK.
                    await DeleteWifiProfileAsync(adapterName, ssid).ConfigureAwait(false);
                }

                return connectResult;
            }
            finally
            {
                // Best-effort, not load-bearing: a failed cleanup of this one temp file in
                // %TEMP% is neither critical to correctness nor actionable by the user.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }
        }

        /// <summary>
        /// Adds an address alongside the existing ones rather than replacing them, and, unlike the
        /// setters above, records no snapshot first.
        /// </summary>
        public async Task<CommandResult> AddIpAddressAsync(string adapterName, string ipAddress, string subnetMask)
        {
            return await RunCommand("netsh", $"interface ip add address \"{adapterName}\" {ipAddress} {subnetMask}").ConfigureAwait(false);
        }

        public string CheckIpConflict(string ip, string currentAdapterId, string currentAdapterName = "")
        {
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in interfaces)
                {
                    if (!string.IsNullOrEmpty(currentAdapterId) && ni.Id == currentAdapterId)
                        continue;
                    if (!string.IsNullOrEmpty(currentAdapterName) && ni.Name == currentAdapterName)
                        continue;

                    var props = ni.GetIPProperties();
                    if (props != null)
                    {
                        foreach (var addr in props.UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                if (addr.Address.ToString() == ip)
                                {
                                    return ni.Name;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Starts the program directly, without a shell, with both streams redirected and decoded
        /// as UTF-8. Success means exit code 0. If starting throws, for example when the program is
        /// not found, Success is false, Error holds the exception message, and ExitCode is not set.
        /// </summary>
        private static async Task<CommandResult> RunCommand(string fileName, string arguments)
        {
            var result = new CommandResult();
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(psi))
                {
                    if (process != null)
                    {
                        // Both streams are read concurrently before waiting for exit, so a process
                        // that fills one pipe buffer does not stall while the other is being read.
                        var outTask = process.StandardOutput.ReadToEndAsync();
                        var errTask = process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync().ConfigureAwait(false);
                        result.Output = await outTask.ConfigureAwait(false);
                        result.Error = await errTask.ConfigureAwait(false);
                        result.ExitCode = process.ExitCode;
                        result.Success = (process.ExitCode == 0);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// `Get-NetAdapterBinding`'s object shape as emitted by ConvertTo-Json; ToInfo() maps it
        /// to a <see cref="NicBindingInfo"/>, replacing missing strings with empty ones.
        /// </summary>
        public class PsBindingJson
        {
            /// <summary>
            /// Property names match the ConvertTo-Json keys exactly, including ComponentID's
            /// capital D, because System.Text.Json matches names case-sensitively by default.
            /// </summary>
            public string DisplayName { get; set; }
            public string ComponentID { get; set; }
            /// <summary>
            /// A missing Enabled key leaves the value false.
            /// </summary>
            public bool Enabled { get; set; }
            public NicBindingInfo ToInfo() => new NicBindingInfo
            {
                DisplayName = DisplayName ?? "",
                ComponentId = ComponentID ?? "",
                Enabled = Enabled
            };
        }
    }
}
