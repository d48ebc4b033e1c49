/*
 * Opens inbound Windows Firewall access for the file server on one adapter only, through the
 * dynamic COM policy object, and removes that access again. PrepareAsync first clears this
 * program's earlier rules, then scans for enabled inbound Block rules naming this executable, and
 * adds Allow rules only if none are found. Every rule shares the Group string, so RemoveAsync and
 * CleanUpOrphans can find and delete them by group alone. Failures are returned as results or
 * swallowed, never thrown.
 */
namespace NetWorks.Services.FileServer;

/// <summary>
/// Temporary Windows Firewall rules for the NetWorks file server.
///
/// The rules are written through <c>HNetCfg.FwPolicy2</c>. Each one is tied to this program,
/// to a single adapter and, when set, to a remote address range. All of them share one group
/// so that they can be removed together:
///
/// - one TFTP inbound rule (UDP) when TFTP is used
/// - one FTP inbound rule (TCP) when FTP is used, limited to the given port list
///
/// A rule left behind from a crashed run is removed the next time the server starts (<see cref="CleanUpOrphans"/>).
/// </summary>
public sealed class FileServerFirewallScope : NetWorks.Services.MicroDhcp.IFirewallScope
{
    /// <summary>
    /// Every rule created here gets this Grouping; RemoveOurs uses it as the only mark of
    /// ownership.
    /// </summary>
    public const string Group = "NetWorks-FileServer";

    /// <summary>
    /// Numeric values of the firewall API's direction and action enums; 6 and 17 are the TCP and
    /// UDP protocol numbers, and 256 is the API's any-protocol value.
    /// </summary>
    const int DirIn = 1;
    const int ActionBlock = 0;
    const int ActionAllow = 1;
    const int Tcp = 6, Udp = 17, ProtoAny = 256;

    readonly bool _tftp;
    /// <summary>
    /// Null means FTP is not served; otherwise the string is passed unchanged to the rule's
    /// LocalPorts.
    /// </summary>
    readonly string? _ftpPorts;
    /// <summary>
    /// Null or empty leaves the rules open to any remote address.
    /// </summary>
    readonly string? _remoteScope;

    public FileServerFirewallScope(bool tftp, string? ftpPorts, string? remoteScope)
    {
        _tftp = tftp;
        _ftpPorts = ftpPorts;
        _remoteScope = remoteScope;
    }

    static dynamic NewPolicy() => System.Activator.CreateInstance(
        System.Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: true))!;

    /// <summary>
    /// Runs on the thread pool, and any exception becomes an Ok = false result instead of a faulted
    /// task.
    /// </summary>
    public System.Threading.Tasks.Task<NetWorks.Services.MicroDhcp.FirewallPrepareResult> PrepareAsync(string adapterAlias) =>
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // With no process path, exe is empty, so only rules whose application name is
                // empty would match.
                var exe = System.Environment.ProcessPath ?? "";
                dynamic policy = NewPolicy();
                // Removing earlier rules first means repeated calls do not pile up duplicate Allow
                // rules.
                RemoveOurs(policy);

                // An enabled inbound Block rule for our program on a protocol the server needs
                // always wins over the narrower Allow rules added below. Refuse to start and say exactly which.
                var blockers = new System.Collections.Generic.List<string>();
                foreach (dynamic rule in (System.Collections.IEnumerable)policy.Rules)
                {
                    try
                    {
                        // Only enabled inbound Block rules count; outbound rules and Allow rules
                        // are ignored.
                        if ((int)rule.Direction != DirIn || (int)rule.Action != ActionBlock || !(bool)rule.Enabled) continue;
                        // Paths are compared case-insensitively, and rules with no application
                        // name never match.
                        if (rule.ApplicationName is string app && string.Equals(app, exe, System.StringComparison.OrdinalIgnoreCase))
                        {
                            int protocol = (int)rule.Protocol;
                            // A rule for any protocol is reported whatever the server uses;
                            // otherwise UDP counts only with TFTP and TCP only with FTP.
                            if (_tftp && protocol == Udp || (_ftpPorts != null && protocol == Tcp || protocol == ProtoAny))
                                blockers.Add((string)rule.Name);
                        }
                    }
                    catch { /* rule fields can be unreadable; skip */ }
                }
                // Returning here adds no rules, because the earlier RemoveOurs has already cleared
                // this program's own rules.
                if (blockers.Count > 0)
                    return new NetWorks.Services.MicroDhcp.FirewallPrepareResult
                    {
                        Ok = false,
                        BlockingRules = blockers,
                        Message = "Windows Firewall has a Block rule for NetWorks (usually created by clicking Cancel on a firewall "
                            + "prompt): " + string.Join(", ", blockers) + ". Remove it in Windows Defender Firewall > Inbound Rules, then "
                            + "try again.",
                    };

                if (_tftp) Add(policy, exe, adapterAlias, "NetWorks TFTP file server (temporary)", Udp, null);
                if (_ftpPorts != null) Add(policy, exe, adapterAlias, "NetWorks FTP file server (temporary)", Tcp, _ftpPorts);

                return new NetWorks.Services.MicroDhcp.FirewallPrepareResult
                {
                    Ok = true,
                    Message = $"Firewall rule created for '{adapterAlias}' only.",
                };
            }
            catch (System.Exception ex)
            {
                return new NetWorks.Services.MicroDhcp.FirewallPrepareResult
                {
                    Ok = false,
                    Message = "Could not create the firewall rule: " + ex.Message,
                };
            }
        });

    /// <summary>The rule is only for inbound packets to the local PC, optionally restricted
    /// to a remote range (<see cref="_remoteScope"/>).</summary>
    void Add(dynamic policy, string exe, string alias, string name, int protocol, string? localPorts)
    {
        // Each call builds a fresh COM rule object; it takes effect only when added to
        // policy.Rules at the end.
        dynamic rule = System.Activator.CreateInstance(
            System.Type.GetTypeFromProgID("HNetCfg.FWRule", throwOnError: true))!;
        rule.Name = name;
        rule.Description = "Temporary rule created by NetWorks while the file server is running. Removed automatically.";
        rule.Grouping = Group;
        rule.Direction = DirIn;
        rule.Action = ActionAllow;
        rule.Protocol = protocol;
        if (localPorts != null) rule.LocalPorts = localPorts;  // port scope: FTP control + passive
        // The scope string is passed to the API as is; its format is not checked here.
        if (!string.IsNullOrEmpty(_remoteScope)) rule.RemoteAddresses = _remoteScope;
        rule.ApplicationName = exe;
        rule.Interfaces = new object[] { alias };          // InterfaceAlias, e.g. "Ethernet"
        rule.Profiles = int.MaxValue;                      // all profiles
        rule.Enabled = true;
        policy.Rules.Add(rule);
    }

    public System.Threading.Tasks.Task RemoveAsync() =>
        System.Threading.Tasks.Task.Run(() =>
        {
            // Failures are ignored, so a stopping server never faults on firewall errors.
            try { RemoveOurs(NewPolicy()); } catch { }
        });

    /// <summary>Removes any NetWorks file-server rules a previous run left behind.</summary>
    public static void CleanUpOrphans()
    {
        // Meant to run at startup, before PrepareAsync, to clear rules left by a crashed run.
        try { RemoveOurs(NewPolicy()); } catch { /* firewall may be unavailable; nothing to clean */ }
    }

    static void RemoveOurs(dynamic policy)
    {
        // Passes repeat until a scan finds no rule in the group, capped at 20 so a rule that will
        // not go away cannot loop forever.
        for (int pass = 0; pass < 20; pass++)
        {
            bool removedAny = false;
            // Names are collected first so the Rules collection is not changed while it is being
            // enumerated.
            var names = new System.Collections.Generic.List<string>();
            foreach (dynamic rule in (System.Collections.IEnumerable)policy.Rules)
            {
                try
                {
                    // A rule whose Grouping is not a string, or whose fields cannot be read, is
                    // skipped.
                    if (rule.Grouping as string == Group) names.Add((string)rule.Name);
                }
                catch { }
            }
            foreach (string name in names)
            {
                policy.Rules.Remove(name);  // by name
                removedAny = true;
            }
            if (!removedAny) break;
        }
    }
}
