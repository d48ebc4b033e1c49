/*
 * Turns the user's description into a support email draft. The constructor reads the current
 * user's mailto handler from the registry and preselects the dispatch method. Changing the issue
 * type swaps the info text and shows or hides the diagnostics checkboxes. Submit validates the
 * description. For non-feedback types it gathers the optional log texts, asks
 * IssueReportingService for a ZIP path and selects that ZIP in Explorer. It then builds the
 * subject and body and passes them to the mailto launcher or the Outlook command-line launcher, as
 * the dispatch combo says. The selection handler and the submit handler use the same substring
 * test to decide "feedback", so change them together.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using NetWorks.Services;
using NetWorks.Helpers;
using Microsoft.Win32;

namespace NetWorks.Views
{
    public partial class ReportIssueWindow : Window
    {
        private bool _launchFailed;

        public ReportIssueWindow()
        {
            InitializeComponent();
            DetectDefaultMailClient();
        }

        /// <summary>
        /// Changes the selection only when the mailto ProgId contains "AppX", ignoring case; index
        /// 1 is the "Default Mail App" item. Any other ProgId, a missing key or a missing value
        /// leaves the XAML default of index 0.
        /// </summary>
        private void DetectDefaultMailClient()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice");
                if (key != null)
                {
                    var progId = key.GetValue("ProgId")?.ToString();
                    if (!string.IsNullOrEmpty(progId) && progId.Contains("AppX", StringComparison.OrdinalIgnoreCase))
                    {
                        // New Outlook (UWP/AppX) is default -> Select Default Mail option
                        CmbDispatchMethod.SelectedIndex = 1;
                    }
                }
            }
            catch
            {
                // Fails safe to Outlook Desktop if registry check fails
                CmbDispatchMethod.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns early while the info text blocks are still null, which is the case if the event
        /// fires before those fields are connected.
        /// </summary>
        private void CmbIssueType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (TxtInfoTitle == null || TxtInfoBody == null) return;

            var selectedType = CmbIssueType.SelectedItem as string;
            if (selectedType != null)
            {
                // This is an ordinal, case-sensitive substring test, so "Feature Request" and
                // "Question" count as feedback while "Bug Report" and "Connectivity Problem" do
                // not; renaming an item changes its mode.
                bool isFeedback = selectedType.Contains("Feature", StringComparison.Ordinal) ||
                                  selectedType.Contains("Question", StringComparison.Ordinal);

                if (isFeedback)
                {
                    TxtInfoTitle.Text = "General Feedback Mode";
                    TxtInfoBody.Text = "Logs will NOT be gathered. Your description will be sent directly to the developer.";
                }
                else
                {
                    TxtInfoTitle.Text = "Diagnostic Mode";
                    TxtInfoBody.Text = "A ZIP file of system logs will be created. Select 'Outlook Desktop' for full automation if available.";
                }

                // Toggle diagnostics checklist visibility
                if (PanelDiagnosticsOptions != null)
                {
                    // Collapsing the panel leaves the checkboxes as they are; submit ignores them
                    // for feedback because includeLogs is then false.
                    PanelDiagnosticsOptions.Visibility = isFeedback ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// The overlay and the disabled button stay in place for the whole run and are restored
        /// only in the catch or after a failed mail launch, because a successful run closes the window.
        /// </summary>
        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtDescription.Text))
            {
                ThemedDialog.Show("Please enter a description of the issue.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Show overlay/progress status
                Overlay.Visibility = Visibility.Visible;
                BtnSubmit.IsEnabled = false;

                var issueService = new IssueReportingService();
                // A null selection falls back to "Issue", which contains neither keyword, so it is
                // handled as a diagnostic report.
                string issueType = CmbIssueType.SelectedItem as string ?? "Issue";
                bool isFeedback = issueType.Contains("Feature", StringComparison.Ordinal) ||
                                  issueType.Contains("Question", StringComparison.Ordinal);
                bool includeLogs = !isFeedback;
                string description = TxtDescription.Text;
                string zipPath = "";

                if (includeLogs)
                {
                    // Gather terminal and user logs if checked
                    TxtInfoTitle.Text = "Gathering Diagnostics...";
                    // Each log stays empty when its box is unchecked, when MainWindow.Instance is
                    // null, or when the getter throws; a failure is only logged and does not stop
                    // the bundle.
                    string terminalLog = "";
                    string userLog = "";
                    if (ChkIncludeTerminalLog.IsChecked == true)
                    {
                        try { terminalLog = MainWindow.Instance?.GetTerminalLog() ?? ""; }
                        catch (Exception ex)
                        {
                            LogService.Instance.WriteLogAsync(
                                $"ReportIssueWindow: failed to gather terminal log for diagnostics bundle: {ex}", LogLevel.ERROR);
                        }
                    }
                    if (ChkIncludeUserLog.IsChecked == true)
                    {
                        try { userLog = MainWindow.Instance?.GetGlobalLog() ?? ""; }
                        catch (Exception ex)
                        {
                            LogService.Instance.WriteLogAsync(
                                $"ReportIssueWindow: failed to gather user log for diagnostics bundle: {ex}", LogLevel.ERROR);
                        }
                    }

                    var bundleOptions = new DiagnosticsBundleOptions
                    {
                        IncludeSystemLogs         = ChkIncludeSystemLogs.IsChecked == true,
                        IncludeNetworkAdapters    = ChkIncludeNetworkAdapters.IsChecked == true,
                        IncludeEntitlementState   = ChkIncludeEntitlementState.IsChecked == true,
                    };
                    // The first argument puts a type line before the description, e.g. "Type: Bug
                    // Report\n\n" followed by the user's text. The returned path feeds the
                    // Explorer selection, the body text and the Outlook attachment.
                    zipPath = await issueService.CreateDiagnosticsBundleAsync(
                        "Type: " + issueType + "\n\n" + description, includeLogs, terminalLog, userLog, bundleOptions);
                    // "/select," opens Explorer with the file highlighted, and the quotes keep a
                    // path with spaces as one argument.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{zipPath}\"") { UseShellExecute = true });
                }

                // For example, "NetWorks Bug Report: " followed by the Windows user name.
                string subject = $"NetWorks {issueType}: " + Environment.UserName;
                string body = includeLogs
                    ? "[System Report Prepared]\n\nDescription:\n" + description + "\n\nZIP Path: " + zipPath
                    : "Description:\n" + description;

                // Truncation runs before escaping. A 2,500-character body becomes its first 2,000
                // characters plus "\n\n[TRUNCATED]", 2,013 characters in all, and the escaped URI
                // text then grows from that length.
                if (body.Length > 2000)
                {
                    body = body[..2000] + "\n\n[TRUNCATED]";
                }

                // Only index 1 ("Default Mail App") takes the mailto route; any other index,
                // including -1, goes to Outlook.
                bool isMailto = CmbDispatchMethod.SelectedIndex == 1;

                _launchFailed = false;
                if (isMailto)
                {
                    await LaunchMailtoAsync(subject, body);
                }
                else
                {
                    await LaunchOutlookDirectAsync(subject, body, zipPath);
                }

                if (_launchFailed)
                {
                    Overlay.Visibility = Visibility.Collapsed;
                    BtnSubmit.IsEnabled = true;
                    return;
                }

                // The message is chosen by two flags, the dispatch route and whether logs were
                // bundled, giving four texts.
                string resultMsg = isMailto
                    ? (includeLogs
                        ? "An email draft has been opened in your default email client.\n\n" +
                          "IMPORTANT: Because you are using the default email app / New Outlook, please manually drag and drop the diagnostics ZIP file into the email draft.\n\n" +
                          "I have opened and selected the diagnostics ZIP file in File Explorer for you."
                        : "An email draft has been opened in your default email client.")
                    : (includeLogs
                        ? "Email draft created in Outlook Classic with diagnostics ZIP attached.\n\n" +
                          "IMPORTANT: If you use 'Outlook (New)', the message may sit in your 'Outbox' until 'Outlook (Classic)' is opened to send/receive.\n\n" +
                          "I have also opened the diagnostics folder in Explorer for your reference."
                        : "Feedback draft created in Outlook Classic.\n\n" +
                          "IMPORTANT: If you use 'Outlook (New)', the message may sit in your 'Outbox' until 'Outlook (Classic)' is opened to send/receive.");

                ThemedDialog.Show(resultMsg, "Email Dispatch Advisory",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                // Errors from bundling or from starting Explorer land here. Both launchers catch
                // and show their own errors; a failed mail launch returns above and keeps the
                // window open.
                ThemedDialog.Show($"Failed to create report: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Overlay.Visibility = Visibility.Collapsed;
                BtnSubmit.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a mailto URI whose subject and body are percent-encoded by Uri.EscapeDataString,
        /// and lets the shell pass it to the registered mailto handler. A mailto URI carries no
        /// attachment, which is why submit selects the ZIP in Explorer for this route.
        /// </summary>
        private async System.Threading.Tasks.Task LaunchMailtoAsync(string subject, string body)
        {
            try
            {
                // Open default email client via mailto
                string mailtoUri = $"mailto:support@helpdesk.example?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
                Process.Start(new ProcessStartInfo { FileName = mailtoUri, UseShellExecute = true });
                // The method runs synchronously; awaiting a completed task only satisfies the
                // async signature.
                await System.Threading.Tasks.Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _launchFailed = true;
                ThemedDialog.Show($"Could not launch default email app: {ex.Message}\n\nDiagnostics ZIP has been saved to your My Documents\\NetWorks folder.",
                    "Email Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Reads Outlook's path from the default value of the machine-wide App Paths key. If the
        /// key or value is absent, it keeps the bare "outlook.exe" for the shell to resolve.
        /// </summary>
        private async System.Threading.Tasks.Task LaunchOutlookDirectAsync(string subject, string body, string zipPath)
        {
            try
            {
                string regPath = "outlook.exe";
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE"))
                {
                    if (key != null)
                    {
                        var val = key.GetValue("");
                        if (val != null) regPath = val.ToString()!;
                    }
                }

                // zipPath is still "" for feedback, so no attachment switch is added.
                string attach = !string.IsNullOrEmpty(zipPath) ? $"/a \"{zipPath}\"" : "";
                // "/c ipm.note" asks for a new message, "/m" carries the recipient with
                // query-style subject and body, and "/a" names the attachment. The quotes keep
                // each value as one argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = regPath,
                    Arguments = $"/c ipm.note /m \"support@helpdesk.example?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}\" {attach}",
                    UseShellExecute = true
                });
                await System.Threading.Tasks.Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _launchFailed = true;
                ThemedDialog.Show($"Could not launch Outlook: {ex.Message}\n\nDiagnostics ZIP has been saved to your My Documents\\NetWorks folder.",
                    "Outlook Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The Cancel button is marked IsCancel, so Escape also reaches this handler.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
