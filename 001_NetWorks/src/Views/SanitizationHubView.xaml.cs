/*
 * Finds a saved batch tool, lets the user browse for it, and launches it with a target IP as its
 * only argument. On load, the saved path from SettingsManager is shown only if the file still
 * exists. The launch handler reads the path back from the read-only text box, so that box decides
 * what gets run. A launch needs an existing path, a literal IP and, when ownership looks unusual,
 * the user's consent. Declining the beta overlay or finishing clears the shared diagnostics target
 * and navigates back to the hubs list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using NetWorks.ViewModels;

namespace NetWorks.Views
{
    public partial class SanitizationHubView : UserControl
    {
        public SanitizationHubView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The try/catch keeps a failure from escaping this async void handler; the error goes to
        /// the log and the status line instead.
        /// </summary>
        private async void SanitizationHubView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await ResolveToolPathAsync();
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync($"SanitizationHubView_Loaded failed: {ex}", LogLevel.ERROR);
                TxtStatus.Text = "Error locating tool: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns an already-completed task, and all work runs synchronously on the UI thread. A
        /// saved path whose file no longer exists is treated like no saved path: the box stays
        /// empty and launch refuses until the user browses.
        /// </summary>
        private Task ResolveToolPathAsync()
        {
            string? toolPath = null;
            if (!string.IsNullOrEmpty(SettingsManager.Current.SanitizationToolPath) && File.Exists(SettingsManager.Current.SanitizationToolPath))
            {
                toolPath = SettingsManager.Current.SanitizationToolPath;
            }

            if (!string.IsNullOrEmpty(toolPath))
            {
                TxtToolPath.Text = toolPath;
                TxtStatus.Text = "Sanitization tool located.";
            }
            else
            {
                TxtToolPath.Text = "";
                TxtStatus.Text = "Sanitization tool (runField.bat) not found. Please locate it manually.";
            }
            return Task.CompletedTask;
        }

        private void BtnBrowseTool_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Batch Files (*.bat)|*.bat|All Files (*.*)|*.*",
                Title = "Locate runField.bat",
                FileName = "runField.bat"
            };

            if (dialog.ShowDialog() == true)
            {
                string path = dialog.FileName;
                TxtToolPath.Text = path;
                SettingsManager.Current.SanitizationToolPath = path;
                SettingsManager.Save();
                TxtStatus.Text = "Tool path updated manually.";
            }
        }

        private void BtnLaunchSanitization_Click(object sender, RoutedEventArgs e)
        {
            // Only ResolveToolPathAsync and the browse dialog write this box, and the browse
            // dialog also saves its choice to settings.
            string toolPath = TxtToolPath.Text;
            string targetIp = TxtTargetIp.Text;

            if (string.IsNullOrEmpty(toolPath) || !File.Exists(toolPath))
            {
                ThemedDialog.Show("Please select a valid runField.bat tool path first.", "Tool Not Found", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(targetIp))
            {
                ThemedDialog.Show("Target Host IP is required.", "Target IP Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The target is handed to a batch file, so only a literal IP address is accepted.
            if (!IPAddress.TryParse(targetIp, out _) || targetIp.Contains('%'))
            {
                // Reached for text that TryParse rejects, and for an IPv6 address with a %zone
                // suffix, which TryParse accepts but the % check refuses.
                ThemedDialog.Show("Target Host IP must be a valid IP address.", "Invalid Target IP", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // File-ownership trust check: runField.bat is about to run
            // locally, so warn when it isn't owned by the user or an
            // administrator and let the user decide.
            if (!ToolService.IsFileOwnershipSafe(toolPath))
            {
                // Asked only when ToolService.IsFileOwnershipSafe returns false; any answer but
                // Yes, including closing the prompt, cancels the launch.
                var trustResult = ThemedDialog.Show(
                    $"'{toolPath}' isn't owned by you or by an administrator -- it may have been placed by someone else on this machine. Only continue if you're certain this is the correct, trusted tool.\n\nRun it anyway?",
                    "Unverified File Ownership", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (trustResult != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // Set before the launch attempt, so the target stays active even if launching fails;
            // only BtnCloseSession_Click clears it.
            NetworkDiagnosticsView.SetActiveTarget(targetIp, null, null);

            try
            {
                // The batch file runs in its own folder. The root drive is used only when
                // GetDirectoryName returns null, as it does for a root path.
                string workingDirectory = Path.GetDirectoryName(toolPath) ?? @"C:\";

                // Shell.Application is resolved through COM and called through dynamic; if the
                // ProgID isn't registered or no instance is created, control falls through to
                // Process.Start.
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType is not null)
                {
                    dynamic? shell = Activator.CreateInstance(shellType);
                    if (shell != null)
                    {
                        // The arguments are file, parameters, directory, verb and show command,
                        // and a show value of 0 requests a hidden window. An exception here goes
                        // to the catch and skips the Process.Start path.
                        shell.ShellExecute(toolPath, targetIp, workingDirectory, "open", 0);
                        
                        TxtStatus.Text = "Launched runField.bat (User Mode).";
                        NotificationService.Instance.Show(
                            "Sanitization Launched",
                            $"Launched tool targeting {targetIp}.",
                            NotificationType.Success,
                            () => AppNavigation.NavigateTo("SanitizationHub"));
                        return;
                    }
                }

                // Fallback: Process.Start as a backup if COM is unavailable.
                Process.Start(new ProcessStartInfo(toolPath, targetIp)
                {
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = true
                });
                TxtStatus.Text = "Launched runField.bat.";
            }
            catch (Exception ex)
            {
                ThemedDialog.Show("Failed to launch sanitization tool: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnAcceptBeta_Click(object sender, RoutedEventArgs e)
        {
            BetaWarningOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnDeclineBeta_Click(object sender, RoutedEventArgs e)
        {
            // Declining leaves the hub the same way the Finish button does.
            BtnCloseSession_Click(this, new RoutedEventArgs());
        }

        private void BtnCloseSession_Click(object sender, RoutedEventArgs e)
        {
            NetworkDiagnosticsView.ClearActiveTarget();
            // Navigation happens only when the main window's data context is a MainViewModel; the
            // active target is cleared either way.
            if (MainWindow.Instance?.DataContext is MainViewModel vm)
            {
                vm.IsSanitizationHubActive = false;
                vm.NavigateCommand.Execute("Hubs");
            }
        }
    }
}
