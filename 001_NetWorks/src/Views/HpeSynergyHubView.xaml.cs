/*
 * Runs a management-module session page. On each show it refreshes vendor entitlements, then shows
 * either an unlock prompt or the factory credentials, masking passwords unless the license is Pro.
 * The target IP box feeds the VNC and browser launchers and the diagnostics target, and falls back
 * to a fixed default when empty. Closing relocks the credentials, offers to return an adapter left
 * on the fixed static address to DHCP, and navigates back to the hub list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views
{
    public partial class HpeSynergyHubView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Used only to switch an adapter back to DHCP when the session closes.
        /// </summary>
        private readonly NetworkAdapterService _network = new NetworkAdapterService();
        /// <summary>
        /// Fallback for both launchers whenever the target IP box is empty or whitespace.
        /// </summary>
        private const string DefaultFlmIp   = "192.168.10.1";
        private const string DefaultVncPort = "5900";

        public HpeSynergyHubView()
        {
            InitializeComponent();
            // Fires on both show and hide, but only the transition to visible triggers activation,
            // so entitlements are re-checked every time the page is shown.
            IsVisibleChanged += async (s, e) => { if (IsVisible) await OnActivatedAsync(); };
        }

        // ── Lifecycle ──────────────────────────────────────────────────

        private async Task OnActivatedAsync()
        {
            // The server refresh comes first so that the unlocked check in the next call sees
            // current entitlements.
            await OemEntitlementManager.RefreshFromServerAsync();
            await RefreshOemStateAsync();
            Log("HPE Synergy Hub active. FLM default IP: 192.168.10.1");
        }

        private async Task RefreshOemStateAsync()
        {
            bool unlocked = OemEntitlementManager.IsOemUnlocked("HPE");
            LogService.Instance.WriteLogAsync($"HPE Synergy Hub: OEM entitlement check — unlocked={unlocked}.", LogLevel.INFO, false, null);
            // The panels are mutually exclusive: unlocked shows the credential list and hides the
            // prompt, and locked does the reverse.
            BorderOemPrompt.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
            BorderCredPanel.Visibility = unlocked ? Visibility.Visible   : Visibility.Collapsed;

            if (unlocked)
            {
                IconOemLock.Kind       = MahApps.Metro.IconPacks.PackIconMaterialKind.LockOpenVariantOutline;
                TxtOemStatus.Text      = "OEM Credentials Verified";
                // The locked branch below clears these border brushes, so a later lock returns to
                // the plain border from the XAML.
                BorderOemStatus.Background = new SolidColorBrush(Color.FromArgb(0x20, 0x4C, 0xAF, 0x50));
                BorderOemStatus.BorderBrush= new SolidColorBrush(Color.FromArgb(0x60, 0x4C, 0xAF, 0x50));
                TxtOemStatus.Foreground    = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
                // Credentials reload on every unlocked refresh, so a change in license status
                // appears after the next activation or unlock.
                await LoadCredentialsAsync();
            }
            else
            {
                IconOemLock.Kind       = MahApps.Metro.IconPacks.PackIconMaterialKind.Lock;
                TxtOemStatus.Text      = "OEM Credentials Locked";
                BorderOemStatus.ClearValue(Border.BackgroundProperty);
                BorderOemStatus.ClearValue(Border.BorderBrushProperty);
                TxtOemStatus.Foreground= new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
            }
        }

        private async Task LoadCredentialsAsync()
        {
            var creds = await OemCredentialProvider.GetCredentialsAsync("hpe.synergy");
            bool isPro = LicenseManager.IsPro;
            // Each item holds either the real password or the fixed eight-bullet mask. The copy
            // handler recognises masked rows by that exact string, so both literals must stay
            // identical.
            var items  = creds.Select(c => new CredentialItem
            {
                Role     = c.Role,
                Username = c.Username,
                Password = isPro ? c.Password : "••••••••",
                Notes    = c.Notes,
            }).ToList();
            CredentialList.ItemsSource = items;
        }

        // ── OEM Events ─────────────────────────────────────────────────

        private async void BtnUnlockOem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When not yet verified, the user gets a notification whose action opens the About
                // page, plus an immediate navigation there through the main view model.
                if (!OemEntitlementManager.IsOemUnlocked("HPE"))
                {
                    NotificationService.Instance.Show(
                        "Vendor Verification Required",
                        "Open Help & About → Vendor Verification to unlock HPE factory credentials.",
                        NotificationType.Info,
                        () => Services.AppNavigation.NavigateTo("About"));
                    Log("OEM verification requested — directed to Help & About.");
                    if (MainWindow.Instance?.DataContext is ViewModels.MainViewModel vm)
                        vm.NavigateCommand.Execute("About");
                    return;
                }

                await RefreshOemStateAsync();
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync($"BtnUnlockOem_Click failed: {ex}", LogLevel.ERROR, false, null);
                Log("[ERROR] " + ex.Message);
            }
        }

        private async void BtnLockOem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The refresh that follows hides the credential list and brings back the unlock
                // prompt.
                OemEntitlementManager.LockOem("HPE");
                Log("OEM credentials locked.");
                await RefreshOemStateAsync();
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync($"BtnLockOem_Click failed: {ex}", LogLevel.ERROR, false, null);
                Log("[ERROR] " + ex.Message);
            }
        }

        private void BtnCopyPassword_Click(object sender, RoutedEventArgs e)
        {
            // Tag carries the bound Password, so a masked row yields the mask string. Empty or
            // missing tags fall through both branches and do nothing.
            if (sender is Button btn && btn.Tag is string pw && !string.IsNullOrEmpty(pw) && pw != "••••••••")
            {
                Clipboard.SetText(pw);
                Log("Password copied to clipboard.");
                NotificationService.Instance.Show("Copied", "Password copied to clipboard.", NotificationType.Info,
                    () => Services.AppNavigation.NavigateTo("HpeSynergyHub"));
            }
            else if (sender is Button btn2 && btn2.Tag?.ToString() == "••••••••")
            {
                NotificationService.Instance.Show("Pro Required", "Upgrade to NetWorks Pro to reveal and copy factory credentials.", NotificationType.Warning,
                    () => Services.AppNavigation.NavigateTo("HpeSynergyHub"));
            }
        }

        // ── Connection Launchers ──────────────────────────────────────

        private void BtnVnc_Click(object sender, RoutedEventArgs e)
        {
            var ip   = TxtTargetIp.Text.Trim().Length > 0 ? TxtTargetIp.Text.Trim() : DefaultFlmIp;
            var port = DefaultVncPort;
            var addr = $"{ip}:{port}";
            Log($"Launching VNC → {addr}");
            VncLauncher.Launch(ip, port);
        }

        private void BtnOpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            var ip = TxtTargetIp.Text.Trim().Length > 0 ? TxtTargetIp.Text.Trim() : DefaultFlmIp;
            Log($"Opening browser → {ip}");
            try
            {
                var toolSvc = new ToolService();
                toolSvc.LaunchBrowser(ip, "Default Browser", false);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Could not open browser:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Hub Lifecycle ──────────────────────────────────────────────

        private void TxtTargetIp_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The guard skips the label update if the named element is not yet assigned.
            if (TxtComposerIp != null)
                TxtComposerIp.Text = TxtTargetIp.Text.Trim() + " (browser)";

            var ip = TxtTargetIp.Text.Trim();
            // Clearing the box leaves the last diagnostics target in place; only closing the
            // session clears it.
            if (!string.IsNullOrEmpty(ip))
                NetworkDiagnosticsView.SetActiveTarget(ip, "443", true, null);
        }

        private async void BtnCloseSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Locking happens first, so credentials are locked even if the dialog is dismissed
                // or a later step throws.
                OemEntitlementManager.LockOem("HPE");
                Log("Session closed. OEM credentials locked.");

                var adapter = Views.IpEditorView.ActiveAdapter;
                // Only an adapter still on the fixed static address gets the revert prompt and the
                // session release; any other adapter is left as is.
                if (adapter != null && adapter.IPv4 == "192.168.10.2")
                {
                    var revert = ThemedDialog.Show(
                        $"'{adapter.Name}' is still set to the HPE Synergy static IP (192.168.10.2). Revert it back to DHCP?",
                        "Revert Adapter to DHCP?",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    // Any answer other than Yes or No, such as closing the dialog, aborts the
                    // close. The page stays open, though it is already locked.
                    if (revert != MessageBoxResult.Yes && revert != MessageBoxResult.No)
                        return;

                    if (revert == MessageBoxResult.Yes)
                    {
                        await _network.SetDhcpAsync(adapter.Name);
                        NotificationService.Instance.Show("IP Reverted",
                            $"Restored '{adapter.Name}' to DHCP.",
                            NotificationType.Info,
                            () => Services.AppNavigation.NavigateTo("HpeSynergyHub"));
                    }
                    // Released after either answer, so declining the revert still ends this hub's
                    // claim on the adapter.
                    HubSessionRegistry.Release(adapter.Name, "HPE Synergy Hub");
                }
                NetworkDiagnosticsView.ClearActiveTarget();
                // Without a main view model the active flag stays set and no navigation happens.
                if (MainWindow.Instance?.DataContext is ViewModels.MainViewModel vm)
                {
                    vm.IsHpeSynergyHubActive = false;
                    vm.NavigateCommand.Execute("Hubs");
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync($"BtnCloseSession_Click (HpeSynergy) failed: {ex}", LogLevel.ERROR, false, null);
                Log("[ERROR] " + ex.Message);
            }
        }

        /// <summary>
        /// Clears only the on-screen log; entries sent to the log service are untouched.
        /// </summary>
        private void BtnClearLog_Click(object sender, RoutedEventArgs e) => TxtLog.Clear();

        private void BtnAcceptBeta_Click(object sender, RoutedEventArgs e)
        {
            BetaWarningOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnDeclineBeta_Click(object sender, RoutedEventArgs e)
        {
            // Declining runs the full close path, including the lock and the DHCP prompt. The
            // overlay itself is not collapsed here.
            BtnCloseSession_Click(sender, e);
        }

        // ── Helpers ────────────────────────────────────────────────────

        private void Log(string message)
        {
            // Local time in hours, minutes and seconds, e.g. [14:03:07], prefixes each message,
            // and the box scrolls to keep the newest line visible.
            var ts = DateTime.Now.ToString("HH:mm:ss");
            TxtLog.AppendText($"[{ts}] {message}\n");
            TxtLog.ScrollToEnd();
        }

        /// <summary>
        /// Display-only row for the credential template. Its init-only properties default to empty
        /// strings, and HasNotes hides the notes row when Notes is empty or whitespace.
        /// </summary>
        private sealed class CredentialItem
        {
            public string Role     { get; init; } = "";
            public string Username { get; init; } = "";
            public string Password { get; init; } = "";
            public string Notes    { get; init; } = "";
            public bool   HasNotes => !string.IsNullOrWhiteSpace(Notes);
        }
    }
}
