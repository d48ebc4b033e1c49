/*
 * Decides whether a change to an adapter may proceed, asking the user through a warning dialog
 * only for VPN and Bluetooth adapters and only while the warning setting is on.
 */
using System.Windows;
using NetWorks.Models;

namespace NetWorks.Helpers
{
    /// <summary>
    /// The safety gate for anything that would change an adapter's network settings.
    /// Changing a VPN adapter's IP address or DNS can drop the VPN connection, and the VPN
    /// client may overwrite the change, so the user is asked before such a change goes ahead.
    /// </summary>
    public static class AdapterChangeGuard
    {
        /// <summary>
        /// Asks the user to confirm a change that would alter a VPN or Bluetooth adapter.
        /// Returns true to proceed, false to back off. A normal adapter returns true at once,
        /// as does any adapter when the warning is switched off in the settings.
        /// </summary>
        public static bool Confirm(AdapterKind kind, string adapterName)
        {
            string? what = kind switch
            {
                AdapterKind.Vpn => "a VPN adapter. Changing its address or DNS can drop the VPN " +
                                   "connection, and the VPN client may overwrite the change",
                AdapterKind.Bluetooth => "a Bluetooth network adapter. It is rarely the one you mean to " +
                                         "configure",
                _ => null
            };

            // Any kind other than VPN or Bluetooth goes ahead without consulting the settings.
            if (what is null) return true;

            // With the warning switched off, VPN and Bluetooth adapters also pass without a
            // prompt.
            if (!SettingsManager.Current.WarnOnVpnBluetoothChange) return true;

            var r = ThemedDialog.Show(
                $"\"{adapterName}\" is {what}.\n\nContinue anyway?",
                "Not a normal network adapter",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Closing the dialog without choosing Yes counts as a refusal.
            return r == MessageBoxResult.Yes;
        }
    }
}
