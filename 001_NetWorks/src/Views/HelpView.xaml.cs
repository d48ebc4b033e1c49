/*
 * Code-behind for a help panel. It fills a version line and a diagnostics text box, and drives
 * four collapsible sections whose expanded state is read from and written back to
 * SettingsManager.Current. The constructor does only synchronous setup. The Loaded handler then
 * fills diagnostics and redraws the license and add-on panels, awaits a server refresh of vendor
 * entitlements, and only after that redraws the vendor badges, so the badges first show their XAML
 * defaults. Every license, add-on, vendor and recovery handler follows one pattern: check the
 * trimmed input, disable the pressed button, await a service call, show the result or a translated
 * reason code in a colored status line, log unexpected exceptions, and then re-enable or recompute
 * button state in finally. The Refresh methods are the only places that derive visibility from
 * service state, so handlers call them after any change instead of toggling panels themselves.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NetWorks.Helpers;
using MahApps.Metro.IconPacks;
using NetWorks.Services;

namespace NetWorks.Views
{
    public partial class HelpView : UserControl
    {
        public HelpView()
        {
            // InitializeComponent must run first: every named element used below, such as
            // TxtAppVersion, the expanders and the text boxes, is null until it creates them.
            InitializeComponent();

            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            TxtAppVersion.Text = version is not null ? $"Version {version.Major}.{version.Minor}.{version.Build}" : "Version";

            // Restore each collapsible group's expanded state from settings.
            LicensingGroup.IsExpanded = SettingsManager.Current.HelpPanelLicensingExpanded;
            // The portable add-on group pairs with the setting named HelpPanelPortableUsbExpanded.
            // CollapsibleGroup_Toggled uses the same pairing, so a rename must change both places
            // together.
            PortableAddonGroup.IsExpanded = SettingsManager.Current.HelpPanelPortableUsbExpanded;
            VendorValidationGroup.IsExpanded = SettingsManager.Current.HelpPanelVendorValidationExpanded;
            LicenseRecoveryGroup.IsExpanded = SettingsManager.Current.HelpPanelLicenseRecoveryExpanded;

            // Loaded fires each time the control enters the visual tree, so this whole refresh
            // sequence reruns on every load. The local refreshes run synchronously before the
            // first await, so the license and add-on panels show stored state immediately.
            Loaded += async (_, _) =>
            {
                LoadSystemInfo();
                RefreshLicenseUI();
                RefreshPortableAddonUI();
                // The badges are redrawn only after the server refresh finishes. Until then they
                // keep the XAML default of a Locked label with the alert icon.
                await OemEntitlementManager.RefreshFromServerAsync();
                RefreshOemBadges();
            };

            // Pressing Enter on a one-time-code / unlock-key field activates the
            // matching main button instead of bubbling up as a key event nothing
            // else handles.
            AttachEnterToClick(TxtOemEmail, BtnSendOemCode);
            AttachEnterToClick(TxtOemCode, BtnConfirmOemCode);
            AttachEnterToClick(TxtOemManualKey, BtnOemManualUnlock);
            AttachEnterToClick(TxtRecoveryLicenseKey, BtnSendRecoveryCode);
            // Both recovery inputs map to the same send button, so pressing Enter in either the
            // key field or the email field starts the code request.
            AttachEnterToClick(TxtRecoveryEmail, BtnSendRecoveryCode);
            AttachEnterToClick(TxtRecoveryCode, BtnConfirmRecoveryCode);
        }

        /// <summary>
        /// Hooks PreviewKeyDown, the tunneling event, so the handler sees Enter before the TextBox
        /// processes it. Only Enter is intercepted, and only while the target button is enabled. A
        /// request already in flight, whose button the click handler disabled, is therefore not
        /// started a second time.
        /// </summary>
        private static void AttachEnterToClick(System.Windows.Controls.TextBox box, System.Windows.Controls.Button button)
        {
            box.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && button.IsEnabled)
                {
                    // Marking the event handled stops it from reaching the TextBox or any parent
                    // key handler.
                    e.Handled = true;
                    // Raising ClickEvent directly invokes the Click handler wired in XAML. It
                    // bypasses the button's own enabled state, which is why IsEnabled is tested
                    // first.
                    button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
            };
        }

        // Persists a collapsible section's expanded/collapsed state the moment the
        // user toggles it, so it reopens exactly the way they left it next launch.
        private void CollapsibleGroup_Toggled(object sender, RoutedEventArgs e)
        {
            // One handler is wired to both Expanded and Collapsed on all four expanders, so it
            // reads the current IsExpanded value rather than checking which event fired.
            if (sender is not Expander expander) return;
            bool expanded = expander.IsExpanded;
            // Matching is by the x:Name string, so renaming an expander in XAML without updating
            // this switch stops its state from being persisted.
            switch (expander.Name)
            {
                case "LicensingGroup":
                    SettingsManager.Current.HelpPanelLicensingExpanded = expanded;
                    break;
                case "PortableAddonGroup":
                    SettingsManager.Current.HelpPanelPortableUsbExpanded = expanded;
                    break;
                case "VendorValidationGroup":
                    SettingsManager.Current.HelpPanelVendorValidationExpanded = expanded;
                    break;
                case "LicenseRecoveryGroup":
                    SettingsManager.Current.HelpPanelLicenseRecoveryExpanded = expanded;
                    break;
                default:
                    // An expander not listed here returns before Save, so nothing is written for
                    // it.
                    return;
            }
            SettingsManager.Save();
        }

        #region OEM Credential Verification

        /// <summary>
        /// Reads the Tag of the chosen ComboBoxItem, not its Content, so the combined item's code
        /// is "BOTH". With no selection, or a Tag that is not a string, it falls back to
        /// OemEntitlementManager.VendorHpe.
        /// </summary>
        private string SelectedOemVendor =>
            (ComboOemVendor.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? OemEntitlementManager.VendorHpe;

        /// <summary>
        /// Only the combined code gets a longer label. For example, "BOTH" expands to the
        /// two-vendor phrase, while a single vendor code is returned unchanged.
        /// </summary>
        private static string VendorDisplayName(string vendorCode) => vendorCode switch
        {
            "BOTH" => "HPE and DELL",
            _ => vendorCode
        };

        /// <summary>
        /// Redraws both verification badges.
        /// </summary>
        private void RefreshOemBadges()
        {
            // Each badge reflects only its own vendor's flag. The combined choice has no badge of
            // its own, because it is just both flags together.
            SetBadge(BadgeHpe, IconBadgeHpe, TxtBadgeHpe, "HPE", OemEntitlementManager.IsOemUnlocked("HPE"));
            SetBadge(BadgeDell, IconBadgeDell, TxtBadgeDell, "DELL", OemEntitlementManager.IsOemUnlocked("DELL"));
            // Button availability depends on the same flags, so it is recomputed every time the
            // badges change.
            RefreshOemActionAvailability();
        }

        /// <summary>
        /// Switching vendors re-evaluates the buttons and either clears or replaces the status
        /// line, so a message about one vendor does not stay visible after another is selected.
        /// </summary>
        private void ComboOemVendor_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshOemActionAvailability();

        /// <summary>
        /// Keeps the send-code / manual-unlock buttons sane for whichever vendor
        /// is currently selected in the combo box.
        /// </summary>
        private void RefreshOemActionAvailability()
        {
            // The combo box sets SelectedIndex in XAML, so SelectionChanged can fire during
            // InitializeComponent, before the elements declared after it are assigned. This guard
            // turns that early call into a no-op.
            if (BtnSendOemCode == null || BtnOemManualUnlock == null || PanelOemCodeEntry == null || TxtOemStatusMsg == null) return;

            string vendor = SelectedOemVendor;
            // For the combined code, the target counts as done only when both vendors are
            // unlocked. If just one is unlocked, the buttons stay enabled so the other vendor can
            // still be verified.
            bool alreadyUnlocked = vendor == "BOTH"
                ? OemEntitlementManager.IsOemUnlocked("HPE") && OemEntitlementManager.IsOemUnlocked("DELL")
                : OemEntitlementManager.IsOemUnlocked(vendor);

            // Both entry paths are disabled once the target is unlocked. Because the buttons are
            // disabled, AttachEnterToClick also ignores Enter in those fields.
            BtnSendOemCode.IsEnabled = !alreadyUnlocked;
            BtnOemManualUnlock.IsEnabled = !alreadyUnlocked;
            if (alreadyUnlocked)
            {
                // Hiding the code panel removes a pending code entry that no longer applies.
                PanelOemCodeEntry.Visibility = Visibility.Collapsed;
                SetOemStatus($"{VendorDisplayName(vendor)} already verified on this device.", false);
            }
            else
            {
                TxtOemStatusMsg.Text = ""; // never carry another vendor's error onto this one
            }
        }

        /// <summary>
        /// Paints one badge green when verified or orange when locked. The icon and text use the
        /// solid color, and the background reuses that color at 15% opacity as a tint.
        /// </summary>
        private static void SetBadge(Border border, PackIconMaterial icon, TextBlock text, string label, bool unlocked)
        {
            string colorHex = unlocked ? "#4CAF50" : "#FF9800";
            // A new brush is parsed on every call. For a hex string, BrushConverter yields a
            // SolidColorBrush, which the cast below relies on.
            Brush brush = (Brush)new BrushConverter().ConvertFromString(colorHex)!;

            // The background gets its own brush instead of setting Opacity on the shared one,
            // because the icon and text must stay fully opaque.
            border.Background = new SolidColorBrush(((SolidColorBrush)brush).Color) { Opacity = 0.15 };
            icon.Foreground = brush;
            icon.Kind = unlocked ? PackIconMaterialKind.ShieldCheck : PackIconMaterialKind.ShieldAlert;
            text.Foreground = brush;

            string state = unlocked ? "Verified" : "Locked";
            text.Text = $"{label}: {state}";
        }

        /// <summary>
        /// Status text is red for errors and green otherwise. The license, add-on and recovery
        /// status lines repeat the same two colors.
        /// </summary>
        private void SetOemStatus(string message, bool isError)
        {
            TxtOemStatusMsg.Text = message;
            TxtOemStatusMsg.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(251, 44, 40)
                : Color.FromRgb(76, 175, 80));
        }

        /// <summary>
        /// Maps server reason codes to user-facing sentences. For an unknown code, the raw code is
        /// appended in parentheses, and a null reason gets only the generic sentence. For reasons
        /// starting with "network_error", the 15-character "network_error: " prefix is cut off, so
        /// "network_error: timeout" ends with "(timeout)".
        /// </summary>
        private static string DescribeReason(string? reason) => reason switch
        {
            "domain_not_recognized" => "That email domain isn't recognized as an eligible vendor-partner domain for this OEM.",
            "rate_limited" => "Too many attempts. Please wait a few minutes and try again.",
            "email_send_failed" => "We couldn't send the verification email. Please try again shortly.",
            "expired_or_not_found" => "That code has expired or no code was requested. Send a new code.",
            "too_many_attempts" => "Too many incorrect attempts. Request a new code.",
            "invalid_code" => "That code isn't correct. Double-check your email and try again.",
            "invalid_key" => "That manual unlock key isn't valid.",
            "invalid_email" => "Enter a valid email address.",
            "not_configured" => "Credentials for this device aren't configured on the server yet.",
            _ when reason?.StartsWith("network_error", StringComparison.Ordinal) == true => "Couldn't reach the verification server (" + reason.Substring("network_error: ".Length) + ").",
            _ => "Something went wrong. Please try again." + (reason is null ? "" : $" ({reason})"),
        };

        /// <summary>
        /// Requesting a code requires Pro. A non-Pro user sees the upgrade prompt, and no network
        /// call is made.
        /// </summary>
        private async void BtnSendOemCode_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseManager.IsPro)
            {
                LicenseManager.ShowUpgradePrompt("Vendor Credential Verification");
                return;
            }

            // Only emptiness is checked here. Address format is left to the server, whose
            // "invalid_email" reason DescribeReason translates.
            string email = TxtOemEmail.Text.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                SetOemStatus("Enter your vendor work email first.", true);
                return;
            }

            // Finally does not simply re-enable this button. It recomputes availability, so the
            // button stays off if the vendor became unlocked in the meantime.
            BtnSendOemCode.IsEnabled = false;
            try
            {
                var result = await OemEntitlementManager.RequestCodeAsync(SelectedOemVendor, email);
                if (result.Success)
                {
                    // The code panel appears only after a successful send. The confirm step reads
                    // the email box again, so it uses whatever the box holds at that moment.
                    PanelOemCodeEntry.Visibility = Visibility.Visible;
                    SetOemStatus("Code sent — check your email and enter it below.", false);
                }
                else
                {
                    SetOemStatus(DescribeReason(result.Reason), true);
                }
            }
            catch (Exception ex)
            {
                // The log write is started without awaiting it, so the status message appears
                // immediately. The discard makes the dropped task explicit.
                _ = NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnSendOemCode_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
                SetOemStatus("An unexpected error occurred while sending the code. Please try again.", true);
            }
            finally
            {
                string statusText = TxtOemStatusMsg.Text;
                Brush statusBrush = TxtOemStatusMsg.Foreground;
                RefreshOemActionAvailability();
                TxtOemStatusMsg.Text = statusText;
                TxtOemStatusMsg.Foreground = statusBrush;
            }
        }

        /// <summary>
        /// There is no Pro check here, because the confirm button sits in the code panel, which
        /// only a Pro-gated successful send makes visible.
        /// </summary>
        private async void BtnConfirmOemCode_Click(object sender, RoutedEventArgs e)
        {
            string email = TxtOemEmail.Text.Trim();
            string code = TxtOemCode.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                SetOemStatus("Enter the code from your email.", true);
                return;
            }

            BtnConfirmOemCode.IsEnabled = false;
            try
            {
                string vendor = SelectedOemVendor;
                // This call returns a plain bool, so there is no reason code to explain a
                // rejection, and every false result shows the same message.
                bool success = await OemEntitlementManager.ConfirmCodeAsync(vendor, email, code);
                if (success)
                {
                    PanelOemCodeEntry.Visibility = Visibility.Collapsed;
                    // On success the code is cleared and the panel hidden. RefreshOemBadges then
                    // recolors the badges and reruns availability, which disables further sends
                    // for that vendor.
                    TxtOemCode.Clear();
                    RefreshOemBadges();
                    SetOemStatus($"{VendorDisplayName(vendor)} credentials verified. You can now view them in the relevant service hub.", false);
                }
                else
                {
                    SetOemStatus("That code wasn't accepted. Double-check it and try again, or request a new one.", true);
                }
            }
            catch (Exception ex)
            {
                _ = NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnConfirmOemCode_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
                SetOemStatus("An unexpected error occurred while confirming the code. Please try again.", true);
            }
            finally
            {
                // This button is simply re-enabled, since its panel is already hidden after a
                // success.
                BtnConfirmOemCode.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlocks with a key instead of an emailed code, and requires Pro just like the send path.
        /// </summary>
        private async void BtnOemManualUnlock_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseManager.IsPro)
            {
                LicenseManager.ShowUpgradePrompt("Vendor Credential Verification");
                return;
            }

            string key = TxtOemManualKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                SetOemStatus("Enter a manual unlock key first.", true);
                return;
            }

            BtnOemManualUnlock.IsEnabled = false;
            try
            {
                string vendor = SelectedOemVendor;
                // A false result is always reported as an invalid key. Exceptions go to the catch
                // block and show a separate message.
                bool success = await OemEntitlementManager.ManualUnlockAsync(vendor, key);
                if (success)
                {
                    TxtOemManualKey.Clear();
                    RefreshOemBadges();
                    SetOemStatus($"{VendorDisplayName(vendor)} credentials unlocked with manual key.", false);
                }
                else
                {
                    SetOemStatus("That manual unlock key isn't valid.", true);
                }
            }
            catch (Exception ex)
            {
                _ = NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnOemManualUnlock_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
                SetOemStatus("An unexpected error occurred during manual unlock. Please try again.", true);
            }
            finally
            {
                // As with sending, availability is recomputed rather than the button being
                // re-enabled, so a successful unlock leaves the button disabled.
                string statusText = TxtOemStatusMsg.Text;
                Brush statusBrush = TxtOemStatusMsg.Foreground;
                RefreshOemActionAvailability();
                TxtOemStatusMsg.Text = statusText;
                TxtOemStatusMsg.Foreground = statusBrush;
            }
        }

        /// <summary>
        /// Opens the default mail client with a prefilled request. It contains the selected vendor
        /// code, the machine name, the OS version and the device ID from SettingsManager.
        /// </summary>
        private void BtnOemEmailSupport_Click(object sender, RoutedEventArgs e)
        {
            string vendor = SelectedOemVendor;
            // EscapeDataString percent-encodes subject and body so that spaces, newlines and the
            // dash survive inside the mailto URI. For example, each \n becomes %0A.
            string subject = Uri.EscapeDataString($"NetWorks Manual Vendor Unlock Request — {vendor}");
            string body = Uri.EscapeDataString(
                $"Requesting a manual unlock key for {vendor} factory-default credentials.\n\n" +
                $"Machine Name: {Environment.MachineName}\n" +
                $"OS Version: {Environment.OSVersion}\n" +
                $"Device ID: {SettingsManager.GetDeviceId()}\n" +
                $"Target OEM: {vendor}\n");
            try
            {
                // UseShellExecute lets the shell resolve the mailto scheme to the registered mail
                // handler. Without it, Process.Start would try to run the URI as an executable.
                Process.Start(new ProcessStartInfo($"mailto:support@product.example?subject={subject}&body={body}") { UseShellExecute = true });
            }
            catch
            {
                // Some Windows environments throw when the default mail handler
                // isn't defined.
            }
        }

        #endregion

        /// <summary>
        /// Public entry point that runs the same handler as the button, with this view as sender,
        /// so other code can open the report dialog.
        /// </summary>
        public void ReportIssue() => ReportIssue_Click(this, new RoutedEventArgs());

        private void ReportIssue_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner keeps the dialog above the main window. ShowDialog blocks until the
            // dialog closes.
            var win = new ReportIssueWindow
            {
                Owner = MainWindow.Instance
            };
            win.ShowDialog();
        }

        /// <summary>
        /// Public entry point mirroring the button, so a manual update check can be started from
        /// elsewhere.
        /// </summary>
        public void CheckUpdates() => CheckUpdates_Click(this, new RoutedEventArgs());

        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LogService.Instance.WriteLogAsync("User triggered manual update check.", LogLevel.INFO);

                // A failed check is reported through CheckSucceeded rather than by throwing.
                // Exceptions that do occur land in the catch block below.
                var info = await UpdateService.CheckForUpdatesAsync();

                // Explicit indication of a failed check (offline / server error)
                // instead of silently implying the user is up to date.
                if (!info.CheckSucceeded)
                {
                    ThemedMessageBox.Show(
                        "Couldn't reach the update server. Check your internet connection and try again, or visit product.example/download directly.",
                        "Update Check Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Requires both the availability flag and a non-null desktop payload, because the
                // dialog reads its version and notes.
                if (info.IsDesktopUpdateAvailable && info.desktop != null)
                {
                    // Missing release notes become an empty string, which is passed as the
                    // dialog's extra detail text.
                    string notes = info.desktop.notes ?? "";
                    var result = ThemedMessageBox.Show(
                        $"A new version is available: v{info.desktop.version}\n\nOpen the download page?",
                        "Update Available",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information,
                        notes);

                    if (result == MessageBoxResult.Yes)
                    {
                        // The download page opens through ToolService only when the user answers
                        // Yes.
                        var tool = new NetWorks.Services.ToolService();
                        tool.LaunchBrowser("https://product.example/download");
                    }
                }
                else
                {
                    // Reached when the check succeeded and no desktop update was flagged. It is
                    // also reached when the flag is set but the desktop payload is null.
                    ThemedMessageBox.Show("You're on the latest version of NetWorks.", "Up to Date", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync("Update check failed: " + ex.Message, LogLevel.ERROR);
                ThemedMessageBox.Show("Couldn't check for updates: " + ex.Message, "Update Check Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a plain-text diagnostics report for InfoBox. InvariantCulture keeps numbers and
        /// the start time in the same format on every locale.
        /// </summary>
        private void LoadSystemInfo()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("--- SYSTEM DIAGNOSTICS ---");
                sb.AppendLine(CultureInfo.InvariantCulture, $"OS Version: {Environment.OSVersion}");
                sb.AppendLine(CultureInfo.InvariantCulture, $"Machine Name: {Environment.MachineName}");
                sb.AppendLine(CultureInfo.InvariantCulture, $"User Name: {Environment.UserName}");
                sb.AppendLine(CultureInfo.InvariantCulture, $"Process Architecture: {RuntimeInformation.ProcessArchitecture}");
                sb.AppendLine(CultureInfo.InvariantCulture, $"Runtime: {RuntimeInformation.FrameworkDescription}");

                try
                {
                    // The admin check has its own try, so a failure here replaces only that one
                    // line with "Unknown" instead of losing the whole report.
                    var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    sb.AppendLine(CultureInfo.InvariantCulture, $"Elevated Privileges: {(isAdmin ? "YES" : "NO")}");
                }
                catch
                {
                    sb.AppendLine("Elevated Privileges: Unknown");
                }

                sb.AppendLine();
                sb.AppendLine("--- APPLICATION INFO ---");

                // Each application line is guarded separately. Reading the process start time, for
                // example, can throw when process information is unavailable, and a failure just
                // leaves that line out.
                try
                {
                    sb.AppendLine(CultureInfo.InvariantCulture, $"Executable Path: {Environment.ProcessPath}");
                }
                catch { }
                try
                {
                    sb.AppendLine(CultureInfo.InvariantCulture, $"Start Time: {Process.GetCurrentProcess().StartTime}");
                }
                catch { }

                InfoBox.Text = sb.ToString();
            }
            catch (Exception ex)
            {
                // Even the fallback write is guarded, so a failure inside it is swallowed and does
                // not throw out of LoadSystemInfo.
                try
                {
                    InfoBox.Text = "Failed to load diagnostics: " + ex.Message;
                }
                catch { }
            }
        }

        /// <summary>
        /// Opens the hyperlink's absolute URI through the shell. e.Handled is set only when the
        /// launch succeeds, and any exception is ignored.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Looks for the notices file in the application base directory and opens it with its
        /// associated program. A missing file shows an informational dialog, and any other failure
        /// is ignored.
        /// </summary>
        private void BtnOpenSourceLicenses_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
                if (System.IO.File.Exists(filePath))
                {
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                }
                else
                {
                    ThemedDialog.Show("THIRD-PARTY-NOTICES.txt was not found alongside the application.", "File Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch { }
        }

        #region Licensing & Features

        /// <summary>
        /// Derives the whole license section from three values: a session test key, a valid cached
        /// license from LemonSqueezyLicenseService, and LicenseManager.IsPro. When IsPro is true
        /// but neither of the other two is, the text calls it a persistent developer test license.
        /// </summary>
        private void RefreshLicenseUI()
        {
            bool isSession = LicenseManager.IsSessionTestKeyActive;
            bool isLS = LemonSqueezyLicenseService.HasValidCachedLicense();
            bool isPro = LicenseManager.IsPro;

            if (isPro)
            {
                LicenseStatusHeader.Text = "NetWorks Pro Edition";
                LicenseStatusBadgeText.Text = "ACTIVE LICENSE";
                // The colors are 8-digit ARGB hex. The badge background is the text color at alpha
                // 0x33, which is 51 out of 255, about 20%, giving a tinted pill behind
                // full-strength text.
                LicenseStatusBadge.Background = (Brush)new BrushConverter().ConvertFromString("#3300E28B")!;
                LicenseStatusBadgeText.Foreground = (Brush)new BrushConverter().ConvertFromString("#00E28B")!;

                // The session key is checked before the cached license, so it wins when both are
                // present.
                if (isSession)
                {
                    LicenseStatusDescription.Text = "All features are unlocked by a developer session license (resets on app restart).";
                }
                else if (isLS)
                {
                    LicenseStatusDescription.Text = "All features are unlocked with an activated Pro license.";
                }
                else
                {
                    LicenseStatusDescription.Text = "All features are unlocked by a developer test license (persistent until deactivated).";
                }
            }
            else
            {
                LicenseStatusHeader.Text = "NetWorks Standard Edition";
                LicenseStatusBadgeText.Text = "FREE LICENSE";
                LicenseStatusBadge.Background = (Brush)new BrushConverter().ConvertFromString("#33FFB000")!;
                LicenseStatusBadgeText.Foreground = (Brush)new BrushConverter().ConvertFromString("#FFB000")!;
                LicenseStatusDescription.Text = "Custom themes, unlimited custom presets, premium service hubs, and advanced diagnostic scanner utilities are locked.";
            }

            // The upgrade button is shown only to non-Pro users.
            BtnUpgradeToPro.Visibility = isPro ? Visibility.Collapsed : Visibility.Visible;
            BtnUpgradeToPro.Content = "🚀 Upgrade to Pro";

            // The activation row and the Deactivate button swap on whether a license is stored,
            // not on IsPro. A stored license that is not currently valid therefore still hides the
            // key field and shows Deactivate.
            bool hasStored = LemonSqueezyLicenseService.HasStoredLicense();
            PanelLicenseActivation.Visibility = hasStored ? Visibility.Collapsed : Visibility.Visible;
            BtnDeactivateLicense.Visibility = hasStored ? Visibility.Visible : Visibility.Collapsed;

            // The status line follows the same priority as the description: session key, then
            // cached license, then persistent test license. Without a stored license the line is
            // cleared, which also wipes any earlier error.
            if (hasStored)
            {
                if (isSession) SetLicenseStatus("Pro session active via a developer license. Resets when application restarts.", false);
                else if (isLS) SetLicenseStatus("Pro license activated on this device.", false);
                else SetLicenseStatus("Pro active via a developer test license (persistent).", false);
            }
            else
            {
                TxtLicenseStatusMsg.Text = "";
            }
        }

        private void SetLicenseStatus(string message, bool isError)
        {
            TxtLicenseStatusMsg.Text = message;
            TxtLicenseStatusMsg.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(251, 44, 40)
                : Color.FromRgb(76, 175, 80));
        }

        private async void BtnActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Only emptiness is checked locally. Key format and validity are left to
            // ActivateAsync.
            string key = TxtLicenseKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                SetLicenseStatus("Enter your license key first.", true);
                return;
            }

            BtnActivateLicense.IsEnabled = false;
            try
            {
                var result = await LemonSqueezyLicenseService.ActivateAsync(key);
                if (result.Success)
                {
                    // No success message is set here, because RefreshLicenseUI writes one when it
                    // sees the newly stored license. The refresh also hides the key row and shows
                    // Deactivate.
                    TxtLicenseKey.Clear();
                    RefreshLicenseUI();
                }
                else
                {
                    // A null error message falls back to a generic one.
                    SetLicenseStatus(result.ErrorMessage ?? "Activation failed.", true);
                }
            }
            catch (Exception ex)
            {
                _ = NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnActivateLicense_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
                SetLicenseStatus("An unexpected error occurred during activation. Please try again.", true);
            }
            finally
            {
                BtnActivateLicense.IsEnabled = true;
            }
        }

        private async void BtnDeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Deactivation needs explicit confirmation. Any answer other than Yes, including
            // closing the dialog, leaves the license untouched.
            var confirm = ThemedMessageBox.Show(
                "Deactivate the Pro license on this device? You'll need to activate it again here (or on another device) to use it.",
                "Deactivate License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                confirmText: "Deactivate",
                cancelText: "Cancel");

            if (confirm != MessageBoxResult.Yes)
                return;

            BtnDeactivateLicense.IsEnabled = false;
            try
            {
                var result = await LemonSqueezyLicenseService.DeactivateAsync();
                // The refresh runs before the warning is written. RefreshLicenseUI clears the
                // status line when no license is stored, so the reverse order would erase the
                // warning.
                RefreshLicenseUI();
                if (!result.Success)
                    SetLicenseStatus("Device removed locally, but Lemon Squeezy didn't confirm: " + result.ErrorMessage, true);
            }
            catch (Exception ex)
            {
                _ = NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnDeactivateLicense_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
                SetLicenseStatus("An unexpected error occurred during deactivation. Please try again.", true);
            }
            finally
            {
                BtnDeactivateLicense.IsEnabled = true;
            }
        }

        #endregion

        #region Portable USB Add-on

        /// <summary>
        /// Shows the correct state for the Portable USB Add-on section: locked
        /// (purchase prompt), unlockable (activation field), or already unlocked.
        /// In a portable install, it's read-only regardless of anything else.
        /// </summary>
        private void RefreshPortableAddonUI()
        {
            bool isActive = LicenseManager.HasPortableUsb;
            TxtPortableAddonHeader.Text = isActive ? "Portable USB Add-on: Active" : "Portable USB Add-on: Not Active";

            // In a portable install the buy button and activation controls are hidden and the
            // notice is shown. The method returns before reading stored license state, so none of
            // the logic below runs.
            if (SettingsManager.IsPortableInstall)
            {
                BtnBuyPortableAddon.Visibility = Visibility.Collapsed;
                PortableAddonActivationSection.Visibility = Visibility.Collapsed;
                TxtPortableAddonReadOnlyNotice.Visibility = Visibility.Visible;
                return;
            }

            bool hasStored = PortableAddonLicenseService.HasStoredLicense();
            // Buy is keyed on whether the add-on is active, while activate and deactivate are
            // keyed on whether a license is stored. A stored but invalid license therefore shows
            // both Buy and Deactivate.
            BtnBuyPortableAddon.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;
            PanelPortableAddonActivation.Visibility = hasStored ? Visibility.Collapsed : Visibility.Visible;
            BtnDeactivatePortableAddon.Visibility = hasStored ? Visibility.Visible : Visibility.Collapsed;

            if (hasStored)
            {
                // The status is shown as an error only when a license is stored but not active,
                // which prompts re-activation.
                SetPortableAddonStatus(isActive ? "Portable USB Add-on activated on this device." : "License stored but not currently valid — try Activate again.", !isActive);
            }
            else
            {
                TxtPortableAddonStatusMsg.Text = "";
            }
        }

        private void SetPortableAddonStatus(string message, bool isError)
        {
            TxtPortableAddonStatusMsg.Text = message;
            TxtPortableAddonStatusMsg.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(251, 44, 40)
                : Color.FromRgb(76, 175, 80));
        }

        private async void BtnActivatePortableAddon_Click(object sender, RoutedEventArgs e)
        {
            string key = TxtPortableAddonKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                SetPortableAddonStatus("Enter your license key first.", true);
                return;
            }

            BtnActivatePortableAddon.IsEnabled = false;
            try
            {
                // Mirrors license activation. Only emptiness is checked locally, and success is
                // handled entirely by RefreshPortableAddonUI.
                var result = await PortableAddonLicenseService.ActivateAsync(key);
                if (result.Success)
                {
                    TxtPortableAddonKey.Clear();
                    RefreshPortableAddonUI();
                }
                else
                {
                    SetPortableAddonStatus(result.ErrorMessage ?? "Activation failed.", true);
                }
            }
            catch (Exception ex)
            {
                _ = NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnActivatePortableAddon_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
                SetPortableAddonStatus("An unexpected error occurred during activation. Please try again.", true);
            }
            finally
            {
                BtnActivatePortableAddon.IsEnabled = true;
            }
        }

        private async void BtnDeactivatePortableAddon_Click(object sender, RoutedEventArgs e)
        {
            var confirm = ThemedMessageBox.Show(
                "Deactivate the Portable USB Add-on on this device? You'll need to activate it again here (or on another device) to create or update portable copies.",
                "Deactivate Portable USB Add-on",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                confirmText: "Deactivate",
                cancelText: "Cancel");

            if (confirm != MessageBoxResult.Yes)
                return;

            BtnDeactivatePortableAddon.IsEnabled = false;
            try
            {
                var result = await PortableAddonLicenseService.DeactivateAsync();
                // Same order as license deactivation: refresh first, then write any warning, so
                // the refresh does not clear the warning.
                RefreshPortableAddonUI();
                if (!result.Success)
                    SetPortableAddonStatus("Device removed locally, but Lemon Squeezy didn't confirm: " + result.ErrorMessage, true);
            }
            catch (Exception ex)
            {
                _ = NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnDeactivatePortableAddon_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
                SetPortableAddonStatus("An unexpected error occurred during deactivation. Please try again.", true);
            }
            finally
            {
                BtnDeactivatePortableAddon.IsEnabled = true;
            }
        }

        #endregion

        #region License Recovery (email-verified device transfer)

        private void SetRecoveryStatus(string message, bool isError)
        {
            TxtRecoveryStatusMsg.Text = message;
            TxtRecoveryStatusMsg.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(251, 44, 40)
                : Color.FromRgb(76, 175, 80));
        }

        /// <summary>
        /// Recovery has its own reason map, separate from DescribeReason. Any reason starting with
        /// "network_error" gets a fixed connection message without the details, and other unknown
        /// reasons, including null, get a generic line.
        /// </summary>
        private static string FriendlyRecoveryReason(string? reason) => reason switch
        {
            "invalid_license_key" => "Enter a license key.",
            "invalid_email" => "Enter a valid email address.",
            "rate_limited" => "Too many attempts — wait a few minutes and try again.",
            "verification_failed" => "That license key and email don't match our records.",
            "email_send_failed" => "Couldn't send the email — try again shortly.",
            "expired_or_not_found" => "That code has expired — request a new one.",
            "too_many_attempts" => "Too many incorrect attempts — request a new code.",
            "invalid_code" => "That code is incorrect.",
            "license_no_longer_valid" => "This license key is no longer valid.",
            "invalid_request" => "Enter the license key, email, and code.",
            "instance_lookup_failed" => "Couldn't look up this license's activations — try again shortly.",
            "partial_deactivation_failed" => "Couldn't fully free up the old activation — try again, or email support if it keeps happening.",
            _ => reason?.StartsWith("network_error") == true ? "Could not reach the recovery server — check your connection." : "Something went wrong — try again.",
        };

        private async void BtnSendRecoveryCode_Click(object sender, RoutedEventArgs e)
        {
            // First recovery step. It asks the server to email a code for this key and purchase
            // email, and both fields are required before any call is made.
            string key = TxtRecoveryLicenseKey.Text.Trim();
            string email = TxtRecoveryEmail.Text.Trim();

            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(email))
            {
                SetRecoveryStatus("Enter both the license key and the email you purchased with.", true);
                return;
            }

            BtnSendRecoveryCode.IsEnabled = false;
            try
            {
                var result = await LicenseRecoveryClient.RequestCodeAsync(key, email);
                if (result.Success)
                {
                    // Success reveals the code panel. The key and email stay in their boxes
                    // because the confirm step reads them again.
                    PanelRecoveryCodeEntry.Visibility = Visibility.Visible;
                    SetRecoveryStatus("Code sent — check your email.", false);
                }
                else
                {
                    SetRecoveryStatus(FriendlyRecoveryReason(result.Reason), true);
                }
            }
            catch (Exception ex)
            {
                _ = NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnSendRecoveryCode_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
                SetRecoveryStatus("An unexpected error occurred. Please try again.", true);
            }
            finally
            {
                // The send button is re-enabled even after success, so a fresh code can be
                // requested if the first one expires.
                BtnSendRecoveryCode.IsEnabled = true;
            }
        }

        private async void BtnConfirmRecoveryCode_Click(object sender, RoutedEventArgs e)
        {
            // Second step. Key, email and code are sent together, so the key and email must still
            // match the ones used to request the code. Only the code is checked locally, and the
            // server's "invalid_request" reason covers a blank key or email.
            string key = TxtRecoveryLicenseKey.Text.Trim();
            string email = TxtRecoveryEmail.Text.Trim();
            string code = TxtRecoveryCode.Text.Trim();

            if (string.IsNullOrWhiteSpace(code))
            {
                SetRecoveryStatus("Enter the code from your email.", true);
                return;
            }

            BtnConfirmRecoveryCode.IsEnabled = false;
            try
            {
                var result = await LicenseRecoveryClient.ConfirmCodeAsync(key, email, code);
                if (result.Success)
                {
                    TxtRecoveryLicenseKey.Clear();
                    TxtRecoveryEmail.Clear();
                    TxtRecoveryCode.Clear();
                    PanelRecoveryCodeEntry.Visibility = Visibility.Collapsed;
                    // DeactivatedCount is nullable, and a missing count displays as 0, e.g. "Done
                    // — 0 old device activation(s) cleared." All three fields are cleared above so
                    // a finished transfer is not submitted again from stale input.
                    SetRecoveryStatus($"Done — {result.DeactivatedCount ?? 0} old device activation(s) cleared. You can now activate this key above.", false);
                }
                else
                {
                    SetRecoveryStatus(FriendlyRecoveryReason(result.Reason), true);
                }
            }
            catch (Exception ex)
            {
                _ = NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnConfirmRecoveryCode_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
                SetRecoveryStatus("An unexpected error occurred. Please try again.", true);
            }
            finally
            {
                BtnConfirmRecoveryCode.IsEnabled = true;
            }
        }

        #endregion

        private void BtnUpgradeToPro_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the store page through ToolService. A failure shows the exception message
                // in a dialog instead of propagating.
                var tool = new NetWorks.Services.ToolService();
                tool.LaunchBrowser("https://product.example/buy");
            }
            catch (Exception ex)
            {
                ThemedDialog.Show($"Could not open store link: {ex.Message}", "Upgrade to Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnBuyPortableAddon_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same pattern as the Pro upgrade link, pointing at the add-on's store page.
                var tool = new NetWorks.Services.ToolService();
                tool.LaunchBrowser("https://product.example/buy-usb");
            }
            catch (Exception ex)
            {
                ThemedDialog.Show($"Could not open store link: {ex.Message}", "Get Portable USB Add-on", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
