using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using NetWorks.Helpers;
using NetWorks.Models;

namespace NetWorks.Services.MicroDhcp
{
    /// <summary>The outcome of applying an address. A small value, not an exception -
    /// refusing is an expected way for this to end.</summary>
    public sealed class ApplyResult
    {
        /// <summary>
        /// Ok is false unless set, so a default ApplyResult reads as a failure.
        /// </summary>
        public bool Ok        { get; init; }
        public string Message { get; init; } = "";

        public static ApplyResult Fail(string message) => new() { Ok = false, Message = message };
    }

    /// <summary>
    /// Puts a static address with no gateway on an adapter for a short-lived
    /// MicroDhcp session, then removes the adapter's default route. Removing the
    /// default route costs the support computer its Internet through that adapter.
    /// </summary>
    public sealed class AdapterAddressApplier : IAdapterAddressApplier
    {
        /// <summary>Guards that a bad argument never turns into a netsh call.</summary>
        public static string? ValidateRequest(IPAddress ip, IPAddress mask)
        {
            // Returns null for an acceptable pair, otherwise a message meant for the user.
            if (!OfferValidation.IsUsableUnicast(ip))
                return $"{ip} is not a usable address for this PC.";
            if (mask.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return "The subnet mask must be an IPv4 mask.";

            uint m = AdapterEligibility.ToUInt(mask);
            // A mask is valid when its zero bits form one low run, meaning ~m + 1 is a power of
            // two. For example, ~m = 0xFF gives 0xFF & 0x100 = 0 and passes, while ~m = 0x00FF00FF
            // gives 0x00FF0000 and fails. m == 0 is rejected separately.
            if (m == 0 || (~m & (~m + 1)) != 0)
                return $"{mask} is not a valid subnet mask.";
            // /30 is the floor: one usable host address besides this PC is the whole point.
            if (~m < 3)
                return "That subnet is too small: it needs room for this PC and one device.";

            // Host bits all zero or all one is the network or broadcast address -
            // a device on the LAN cannot be answered for on it.
            uint host = AdapterEligibility.ToUInt(ip) & ~m;
            if (host == 0 || host == ~m)
                return $"{ip} is the network or broadcast address of that subnet, not a host address.";

            return null;
        }

        public async Task<ApplyResult> ApplyStaticAsync(string adapterName, IPAddress ip, IPAddress mask)
        {
            // All arguments are checked before anything runs, so a rejected request changes
            // nothing.
            string? problem = ValidateRequest(ip, mask);
            if (problem != null) return ApplyResult.Fail(problem);
            if (!SecurityValidator.IsSafeAdapterName(adapterName))
                return ApplyResult.Fail("That adapter name cannot be used.");

            CommandResult result = await new NetworkAdapterService().SetStaticIpAsync(
                adapterName, ip.ToString(), mask.ToString(), null).ConfigureAwait(false);
            // A refused address change returns before any route is touched. The message uses
            // Error, or Output when Error is blank.
            if (!result.Success)
                return ApplyResult.Fail(
                    "Windows refused the address change: " +
                    (string.IsNullOrWhiteSpace(result.Error) ? result.Output.Trim() : result.Error.Trim()));

            // Done second, after the address change; it changes only the route table.
            await RunPowerShell("Get-NetRoute -InterfaceAlias '" + adapterName.Replace("'", "''") +
                                "' -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue " +
                                "| Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue")
                .ConfigureAwait(false);

            // The route script puts the adapter name in a single-quoted PowerShell string with
            // each ' doubled, and its own errors are not checked. Success is judged only here: up
            // to 10 snapshots 300 ms apart, about 3 seconds in all, must show the requested
            // address as primary, DHCP off and no gateway. The delay also follows the last miss.
            foreach (int attempt in Enumerable.Range(0, 10))
            {
                AdapterFacts? facts = AdapterEligibility.Snapshot(adapterName);
                var primary = facts?.PrimaryAddress;
                if (facts != null && primary is { } p
                    && p.Ip.Equals(ip) && p.Mask.Equals(mask)
                    && !facts.IsDhcpEnabled && !facts.HasGateway)
                {
                    return new ApplyResult { Ok = true, Message = $"'{adapterName}' is now {ip} / {mask} with no gateway." };
                }
                await Task.Delay(300).ConfigureAwait(false);
            }
            return ApplyResult.Fail(
                $"The address change was sent but '{adapterName}' does not show {ip} / {mask} with no gateway yet. Check it in the IP Editor.");
        }

        // The whole script reaches -Command as one argument.
        private static async Task RunPowerShell(string script)
        {
            // -NoProfile skips the user's profile scripts, and -NonInteractive keeps any prompt
            // from waiting for input. The call returns only after PowerShell exits, or at once if
            // no process was started.
            try
            {
                var psi = new ProcessStartInfo("powershell.exe")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                psi.ArgumentList.Add("-NoProfile");
                psi.ArgumentList.Add("-NonInteractive");
                psi.ArgumentList.Add("-Command");
                psi.ArgumentList.Add(script);
                using Process? proc = Process.Start(psi);
                if (proc != null) await proc.WaitForExitAsync().ConfigureAwait(false);
            }
            catch
            {
                // PowerShell missing or blocked: the address change already succeeded,
                // which is still better than not having it. The caller owns the decision.
            }
        }
    }
}
