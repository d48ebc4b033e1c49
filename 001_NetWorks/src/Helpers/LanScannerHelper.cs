/*
 * Checks a target taken from a LAN scanner row and, only if it passes, builds the ping command
 * text and the terminal tab title for it. Otherwise it puts the reason in errorMessage. All
 * outputs are reset first, so command and tabTitle are empty after any failure.
 */
using System;

namespace NetWorks.Helpers
{
    public static class LanScannerHelper
    {
        /// <summary>
        /// Validates a LAN-scanner row target and builds the ping command it dispatches into a terminal
        /// tab. Pure (no UI / session references), so it's unit-testable.
        ///
        /// Only values SecurityValidator accepts are admitted: a valid IPv4 address, or a hostname that
        /// passes IsValidTarget. Anything else is rejected without ever reaching a shell.
        /// </summary>
        public static bool TryBuildPingCommand(string? target, out string command, out string tabTitle, out string errorMessage)
        {
            command = string.Empty;
            tabTitle = string.Empty;
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(target))
            {
                errorMessage = "Host address or name cannot be empty.";
                return false;
            }

            var trimmed = target.Trim();

            // The literal Unknown, in any letter case, is refused before validation with its own
            // message.
            if (string.Equals(trimmed, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "Cannot ping a host with an unknown address.";
                return false;
            }

            // Shaped like an IPv4 literal (digits and dots) only chooses the validator branch.
            bool looksLikeIpv4 = true;
            foreach (char c in trimmed)
            {
                if (!((c >= '0' && c <= '9') || c == '.'))
                {
                    looksLikeIpv4 = false;
                    break;
                }
            }

            if (!(looksLikeIpv4 ? SecurityValidator.IsValidIpAddress(trimmed) : SecurityValidator.IsValidTarget(trimmed)))
            {
                errorMessage = $"Target '{trimmed}' is not a valid IP address or hostname.";
                return false;
            }

            // The trimmed value goes into both the command and the title, so surrounding spaces
            // never reach the terminal.
            command = $"ping {trimmed}";
            tabTitle = $"Ping: {trimmed}";
            return true;
        }
    }
}
