/*
 * The auto-diagnose check behind the diagnostics tab's Auto-Diagnose button. It takes the IP
 * editor's adapter (or the adapter carrying the default route), probes it step by step (link,
 * IPv4 lease, gateway ping, DNS lookup, Windows' internet state) and stops probing at the first
 * failure. Evaluate turns the probe results into one verdict with at most one remedy, in the
 * order: link down → IP editor, no usable IPv4 → renew DHCP, gateway silent → IP editor, DNS
 * failing → flush DNS; it is a plain function so the rules can be tested without a network.
 * The other adapters are listed with a one-line health label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using NetWorks.Helpers;
using NetWorks.Models;

namespace NetWorks.Services
{
    /// <summary>The one remedy the result window offers.</summary>
    public enum DiagnosticActionType
    {
        None,
        RenewDhcp,
        FlushDns,
        OpenIpEditor
    }

    /// <summary>Health line for an adapter other than the diagnosed one.</summary>
    public class AdapterDiagnosticStatus
    {
        public string AdapterName { get; set; } = "";
        public string IPv4 { get; set; } = "";
        public string StatusLabel { get; set; } = "";
        public bool IsHealthy { get; set; }
    }

    public class ConnectionDiagnosticsResult
    {
        public bool Success { get; set; }
        public string Status { get; set; } = "";
        public string Detail { get; set; } = "";
        public string Suggestion { get; set; } = "";
        public DiagnosticActionType ActionType { get; set; } = DiagnosticActionType.None;
        public string ActionLabel { get; set; } = "";
        /// <summary>Name of the diagnosed adapter; the remedies act on it.</summary>
        public string AdapterName { get; set; } = "";
        public List<AdapterDiagnosticStatus> OtherAdapters { get; set; } = new List<AdapterDiagnosticStatus>();
    }

    public static class ConnectionDiagnostics
    {
        /// <summary>Host looked up for the DNS step (the name Windows' own connectivity check uses).</summary>
        const string DnsProbeHost = "www.msftconnecttest.com";
        const int GatewayTimeoutMs = 1500;
        const int DnsTimeoutMs = 3000;

        public static async Task<ConnectionDiagnosticsResult> RunDiagnosticCheckAsync()
        {
            // Read on the caller's (UI) thread before the first await.
            string preferred = NetWorks.Views.IpEditorView.ActiveAdapter?.Name;

            var adapters = await new NetworkAdapterService().GetAdaptersAsync().ConfigureAwait(false);
            var adapter = PickAdapter(adapters, preferred);

            // Each probe runs only when every step before it passed; Evaluate never reads the
            // later ones in that case.
            bool gatewayOk = false, dnsOk = false, internetOk = false;
            if (adapter != null && adapter.Status == OperationalStatus.Up && HasUsableIPv4(adapter.IPv4))
            {
                gatewayOk = await PingAsync(adapter.Gateway).ConfigureAwait(false);
                if (gatewayOk) dnsOk = await ResolvesAsync(DnsProbeHost).ConfigureAwait(false);
                if (dnsOk) internetOk = InternetConnectivity.IsInternetAvailable();
            }

            var others = adapters.Where(a => !ReferenceEquals(a, adapter));
            return Evaluate(adapter, gatewayOk, dnsOk, internetOk, others);
        }

        /// <summary>
        /// The IP editor's adapter when it is in the list, otherwise the first adapter that is up
        /// with a gateway, otherwise the first one up, otherwise null.
        /// </summary>
        public static NetworkAdapterInfo PickAdapter(IList<NetworkAdapterInfo> adapters, string preferredName)
        {
            if (adapters == null || adapters.Count == 0) return null;
            if (!string.IsNullOrEmpty(preferredName))
            {
                var chosen = adapters.FirstOrDefault(a => a.Name == preferredName);
                if (chosen != null) return chosen;
            }
            return adapters.FirstOrDefault(a => a.Status == OperationalStatus.Up && HasGateway(a.Gateway))
                ?? adapters.FirstOrDefault(a => a.Status == OperationalStatus.Up);
        }

        /// <summary>
        /// The verdict. Steps are taken in order and the first failing one decides; a probe result
        /// after a failed step is ignored.
        /// </summary>
        public static ConnectionDiagnosticsResult Evaluate(NetworkAdapterInfo adapter, bool gatewayReachable, bool dnsResolves,
            bool internetAvailable, IEnumerable<NetworkAdapterInfo> otherAdapters = null)
        {
            var r = new ConnectionDiagnosticsResult
            {
                AdapterName = adapter?.Name ?? "",
                OtherAdapters = (otherAdapters ?? Enumerable.Empty<NetworkAdapterInfo>()).Select(Describe).ToList()
            };

            if (adapter == null)
                return Fail(r, "No Network Adapter", "No network adapter was found.",
                    "Check that an adapter is installed and enabled, then pick it in the IP editor.",
                    DiagnosticActionType.OpenIpEditor, "Open IP Editor");

            if (adapter.Status != OperationalStatus.Up)
                return Fail(r, "Link Down", $"'{adapter.Name}' is not connected ({adapter.Status}).",
                    "Check the cable or Wi-Fi connection, or choose another adapter in the IP editor.",
                    DiagnosticActionType.OpenIpEditor, "Open IP Editor");

            if (!HasUsableIPv4(adapter.IPv4))
                return Fail(r, "No IP Address",
                    string.IsNullOrEmpty(adapter.IPv4)
                        ? $"'{adapter.Name}' has no IPv4 address."
                        : $"'{adapter.Name}' has a self-assigned address ({adapter.IPv4}): no DHCP server answered.",
                    "Request a new DHCP lease, or set a static address in the IP editor.",
                    DiagnosticActionType.RenewDhcp, "Renew DHCP");

            if (!HasGateway(adapter.Gateway))
                return Fail(r, "No Gateway", $"'{adapter.Name}' ({adapter.IPv4}) has no default gateway.",
                    "Set a default gateway in the IP editor.",
                    DiagnosticActionType.OpenIpEditor, "Open IP Editor");

            if (!gatewayReachable)
                return Fail(r, "Gateway Unreachable", $"The gateway {adapter.Gateway} does not answer ping from {adapter.IPv4}.",
                    "Check the address, mask and gateway in the IP editor.",
                    DiagnosticActionType.OpenIpEditor, "Open IP Editor");

            if (!dnsResolves)
                return Fail(r, "DNS Failure", $"The gateway {adapter.Gateway} answers, but host names do not resolve.",
                    "Flush the DNS cache, and check the DNS servers if that does not help.",
                    DiagnosticActionType.FlushDns, "Flush DNS");

            if (!internetAvailable)
                return Fail(r, "No Internet Access", $"The local network and DNS work on '{adapter.Name}', but Windows reports no internet access.",
                    "The problem lies beyond the gateway (proxy, firewall or provider).",
                    DiagnosticActionType.None, "");

            r.Success = true;
            r.Status = "Connection OK";
            r.Detail = $"'{adapter.Name}' ({adapter.IPv4}) reaches its gateway {adapter.Gateway}, resolves names and has internet access.";
            return r;
        }

        /// <summary>Health label of one adapter: healthy means up with a usable IPv4.</summary>
        public static AdapterDiagnosticStatus Describe(NetworkAdapterInfo a)
        {
            string label;
            if (a.Status != OperationalStatus.Up) label = "Disconnected";
            else if (string.IsNullOrEmpty(a.IPv4)) label = "No IPv4 address";
            else if (!HasUsableIPv4(a.IPv4)) label = "Self-assigned address (no DHCP)";
            else label = "Connected";
            return new AdapterDiagnosticStatus
            {
                AdapterName = a.Name,
                IPv4 = a.IPv4 ?? "",
                StatusLabel = label,
                IsHealthy = label == "Connected"
            };
        }

        static ConnectionDiagnosticsResult Fail(ConnectionDiagnosticsResult r, string status, string detail, string suggestion,
            DiagnosticActionType action, string actionLabel)
        {
            r.Success = false;
            r.Status = status;
            r.Detail = detail;
            r.Suggestion = suggestion;
            r.ActionType = action;
            r.ActionLabel = actionLabel;
            return r;
        }

        static bool HasUsableIPv4(string ip) =>
            !string.IsNullOrEmpty(ip) && !ip.StartsWith("169.254.", StringComparison.Ordinal);

        static bool HasGateway(string gw) => !string.IsNullOrEmpty(gw) && gw != "0.0.0.0";

        static async Task<bool> PingAsync(string host)
        {
            if (!HasGateway(host)) return false;
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(host, GatewayTimeoutMs).ConfigureAwait(false);
                return reply.Status == IPStatus.Success;
            }
            catch { return false; }
        }

        static async Task<bool> ResolvesAsync(string host)
        {
            try
            {
                using var cts = new CancellationTokenSource(DnsTimeoutMs);
                var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
                return addresses.Length > 0;
            }
            catch { return false; }
        }
    }
}
