/*
 * Opens a terminal session to the address typed in the target box or, when the current preset's
 * name marks one of three storage systems, switches the main window to that system's hub instead.
 * Credentials come from the current preset only when its target or IP address equals the typed
 * address. Otherwise a picker dialog supplies them, and manually typed ones can be saved to the
 * vault after two prompts. Two helpers relabel the terminal button and the browser button. Main
 * window calls use dynamic dispatch, so a null instance makes each call do nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;

namespace NetWorks.Views
{
    public partial class NetworkDiagnosticsView : UserControl
    {
        private void BtnLaunchSsh_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed text is used for every later comparison; blank input ends the handler
            // without any message.
            var ip = TargetIpBox.Text.Trim();
            if (string.IsNullOrEmpty(ip)) return;
            
            // Validation
            if (!ValidateTarget(ip, "SSH")) return;

            // App-specific hub deep links (no credential handling needed)
            if (_currentPreset != null)
            {
                // Checks run in this order with case-sensitive substring matching, so a name
                // containing both "ECS" and "Dell Unity XT" opens the ECS hub. Only the ECS hub
                // receives the address.
                if (_currentPreset.Name.Contains("ECS", StringComparison.Ordinal))
                {
                    (MainWindow.Instance as dynamic)?.ActivateEcsHub(ip);
                    return;
                }
                if (_currentPreset.Name.Contains("Dell Unity XT", StringComparison.Ordinal))
                {
                    (MainWindow.Instance as dynamic)?.ActivateUnityHub();
                    return;
                }
                if (_currentPreset.Name.Contains("Dell PowerStore", StringComparison.Ordinal))
                {
                    (MainWindow.Instance as dynamic)?.ActivatePowerStoreHub();
                    return;
                }
            }

            string? user = null;
            var pass = "";

            // 1. Try to resolve credentials from current preset ONLY if target matches
            bool presetMatchesTarget = _currentPreset != null && (_currentPreset.Target == ip || _currentPreset.IpAddress == ip);
            
            if (presetMatchesTarget)
            {
                var (presetUser, presetPass) = _currentPreset!.GetEffectiveCredentials();
                user = presetUser;
                pass = presetPass;
            }

            // 2. Prompt user
            bool wasManualEntry = false;
            // A matching preset whose effective user name is blank also falls through to the
            // picker.
            if (string.IsNullOrWhiteSpace(user))
            {
                var owner = Window.GetWindow(this);
                var credPicker = new CredentialPickerWindow(ip, "Connect") { Owner = owner };
                // ShowDialog returns a nullable bool, so only an explicit true continues;
                // cancelling or closing aborts the whole launch.
                if (credPicker.ShowDialog() != true) return;
                
                user = credPicker.ResolvedUsername;
                pass = credPicker.ResolvedPassword;
                wasManualEntry = credPicker.WasManualEntry;
            }

            // Saving is offered only for manual entry with a non-blank password, so preset and
            // picked credentials are never offered again.
            if (wasManualEntry && !string.IsNullOrWhiteSpace(pass))
            {
                var saveResult = ThemedDialog.Show(
                    $"Save these credentials ('{user}') to the Credential Vault so you don't have to re-enter them next time?",
                    "Save to Vault",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (saveResult == MessageBoxResult.Yes)
                {
                    var (labelResult, saveLabel) = ThemedDialog.ShowInput(
                        "Name for this credential:", "Save to Vault", isPassword: false);
                    if (labelResult == MessageBoxResult.OK && !string.IsNullOrWhiteSpace(saveLabel))
                    {
                        // The password is stored only after passing through Protect, and Save
                        // persists the settings at once.
                        NetWorks.Helpers.SettingsManager.Current.HubCredentials.Add(new NetWorks.Models.HubCredential
                        {
                            Id = Guid.NewGuid().ToString(),
                            Name = saveLabel.Trim(),
                            Username = user,
                            EncryptedPasswordOrKey = NetWorks.Helpers.SettingsManager.Protect(pass),
                        });
                        NetWorks.Helpers.SettingsManager.Save();
                    }
                }
            }

            (MainWindow.Instance as dynamic)?.StartSshSession(ip, user, pass);
        }

        private void UpdateTerminalButtonState()
        {
            // Only content built as a StackPanel is changed; the icon and text become fixed values
            // whatever preset is active.
            if (BtnLaunchSsh?.Content is not System.Windows.Controls.StackPanel sp) return;
            var icon = sp.Children.OfType<MahApps.Metro.IconPacks.PackIconMaterial>().FirstOrDefault();
            if (icon != null) icon.Kind = MahApps.Metro.IconPacks.PackIconMaterialKind.Console;
            var text = sp.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
            if (text != null) text.Text = "Terminal";
        }

        private void UpdateOpenBrowserButtonState()
        {
            if (BtnOpenBrowser == null) return;
            
            // This reads the service's last selected preset rather than the view's current preset.
            var preset = NetWorks.Services.PresetService.LastSelectedPreset;
            string sysName = "Open Browser";
            
            if (preset != null)
            {
                // The same order and matching as the click handler, so an ECS name wins over the
                // other two here as well.
                if (preset.Name.Contains("ECS", StringComparison.Ordinal)) sysName = "ECS Hub";
                else if (preset.Name.Contains("Dell Unity XT", StringComparison.Ordinal)) sysName = "Unity Hub";
                else if (preset.Name.Contains("Dell PowerStore", StringComparison.Ordinal)) sysName = "PowerStore Hub";
            }
            
            if (BtnOpenBrowser.Content is System.Windows.Controls.StackPanel sp)
            {
                if (sp.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault() is System.Windows.Controls.TextBlock txt)
                    txt.Text = sysName;
            }
        }
    }
}
