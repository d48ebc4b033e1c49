using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NetWorks.Services.MicroDhcp
{
    /// <summary>Per-adapter UDP 67/68 allow rule via the HNetCfg.FwPolicy2 COM API (all profiles; the adapter is the scope).</summary>
    public sealed class WindowsFirewallScope : IFirewallScope
    {
        public const string Group = "NetWorks-MicroDhcp";
        const string RuleName = "NetWorks point-to-point DHCP server (temporary)";

        const int DirIn = 1, ActionBlock = 0, ActionAllow = 1, Udp = 17, ProtoAny = 256;

        static object NewPolicy() => Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: true))!;

        public Task<FirewallPrepareResult> PrepareAsync(string adapterAlias) => Task.Run(() =>
        {
            try
            {
                string exe = Environment.ProcessPath ?? "";
                dynamic policy = NewPolicy();
                RemoveOurs(policy);

                // A Block rule for this same app (e.g. saved when Cancel was clicked on a
                // firewall prompt) silently beats our allow rule (block outranks allow).
                // Refuse now with an actionable message instead of letting the
                // server run deaf.
                var blockers = new List<string>();
                foreach (dynamic existing in (IEnumerable)policy.Rules)
                {
                    try
                    {
                        if ((int)existing.Direction != DirIn || (int)existing.Action != ActionBlock || !(bool)existing.Enabled) continue;
                        if (existing.ApplicationName as string is not { } app || !string.Equals(app, exe, StringComparison.OrdinalIgnoreCase)) continue;
                        int proto = (int)existing.Protocol;
                        if (proto == Udp || proto == ProtoAny) blockers.Add((string)existing.Name);
                    }
                    catch { }
                }
                if (blockers.Count > 0)
                    return new FirewallPrepareResult { Ok = false, BlockingRules = blockers,
                        Message = "Windows Firewall has a Block rule for NetWorks (usually created by clicking Cancel on a firewall prompt): " + string.Join(", ", blockers) +
                                  ". Remove it in Windows Defender Firewall > Inbound Rules, then try again." };

                dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", throwOnError: true))!;
                rule.Name = RuleName;
                rule.Description = "Temporary rule created by NetWorks while the point-to-point DHCP server is armed. Removed automatically.";
                rule.Grouping = Group;
                rule.Direction = DirIn;
                rule.Action = ActionAllow;
                rule.Protocol = Udp;
                rule.LocalPorts = "67,68";
                rule.ApplicationName = exe;
                rule.Interfaces = new object[] { adapterAlias };
                rule.Profiles = int.MaxValue; // cover the adapter's network category wherever it currently is
                rule.Enabled = true;
                policy.Rules.Add(rule);
                return new FirewallPrepareResult { Ok = true, Message = $"Firewall rule created for '{adapterAlias}' only." };
            }
            catch (Exception ex)
            {
                return new FirewallPrepareResult { Ok = false, Message = "Could not create the firewall rule: " + ex.Message };
            }
        });

        public Task RemoveAsync() => Task.Run(() => { try { RemoveOurs(NewPolicy()); } catch { } });

        /// <summary>Startup sweep: only rules carrying our grouping (never touches user or system rules).</summary>
        public static void CleanUpOrphans()
        {
            try { RemoveOurs(NewPolicy()); } catch { }
        }

        static void RemoveOurs(dynamic policy)
        {
            // Bounded: repeat until a pass finds nothing left to remove.
            for (int pass = 0; pass < 20; pass++)
            {
                bool removed = false;
                var names = new List<string>();
                foreach (dynamic r in (IEnumerable)policy.Rules)
                {
                    try { if (r.Grouping as string == Group) names.Add((string)r.Name); } catch { }
                }
                foreach (string name in names)
                {
                    policy.Rules.Remove(name);
                    removed = true;
                }
                if (!removed) break;
            }
        }
    }
}
