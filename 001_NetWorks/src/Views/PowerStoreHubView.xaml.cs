/*
 * Opens each appliance node's web console in a browser and starts or clears serial-over-LAN
 * sessions by typing ipmitool command lines into embedded terminal tabs. The Service Tag box feeds
 * two things: the copyable clear-command preview, which is rebuilt on every edit, and RunIpmi,
 * which checks the tag before building the real command. Both activate and deactivate go through
 * RunIpmi, which reuses a node's existing tab by its title or else opens a new shell tab.
 * Finishing can switch the active adapter back to DHCP and release its hub claim, then clears the
 * hub flag and navigates away.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Services;
using NetWorks.ViewModels;

namespace NetWorks.Views {
    public partial class PowerStoreHubView : UserControl {
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// Fixed path under the app's base folder; it is checked at construction for the banner and
        /// again before every run, so a run never depends on the banner's state.
        /// </summary>
        private string _ipmiPath = Path.Combine(AppContext.BaseDirectory, "Assets", "IPMItool", "ipmitool.exe");

        /// <summary>
        /// Used only by the Finish handler to switch the adapter back to DHCP.
        /// </summary>
        private readonly NetworkAdapterService _network = new();

        public PowerStoreHubView() {
            InitializeComponent();

            CheckIpmiTool();
            UpdateCommandPreviews();

            // Fit the terminal row to the available space the first time this view becomes visible.
            IsVisibleChanged += (s, e) => {
                // The flag means the row is fitted only once, so later hide and show cycles keep
                // whatever height the user dragged it to.
                if (IsVisible && !_terminalRowFitted) {
                    _terminalRowFitted = true;
                    // Loaded priority runs after layout, so ContentScroll has real sizes by the
                    // time the row height is worked out.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                        new Action(() => Helpers.UiHelper.FitTerminalRowToAvailableSpace("PowerStore", ContentScroll, TerminalRow)));
                }
            };
        }

        // Set once the terminal-row height has been fitted -- see IsVisibleChanged in the constructor.
        private bool _terminalRowFitted;

        /// <summary>
        /// This only ever shows the banner; nothing in this class hides it again.
        /// </summary>
        private void CheckIpmiTool() {
            if (!File.Exists(_ipmiPath)) {
                BdrIpmiMissing.Visibility = Visibility.Visible;
            }
        }

        private void UpdateCommandPreviews() {
            // Placeholders keep the preview readable: a blank box gives "-P [Service Tag]". The
            // host stays "[IP]" because the preview isn't tied to a node, so a copied command
            // still needs the address filled in.
            var sn = string.IsNullOrWhiteSpace(TxtServiceTag.Text) ? "[Service Tag]" : TxtServiceTag.Text;
            TxtClearSolCmd.Text = $".\\ipmitool.exe -I lanplus -C 3 -U console -P {sn} -H [IP] sol deactivate";
        }

        private void TxtServiceTag_TextChanged(object sender, TextChangedEventArgs e) {
            UpdateCommandPreviews();
        }

        private void TerminalSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
            // Stores the row's final ActualHeight under the same "PowerStore" key that the
            // constructor passes to the fit helper.
            Helpers.UiHelper.SaveTerminalPaneHeightFromDrag("PowerStore", TerminalRow.ActualHeight);
        }

        private void BtnWebNodeA_Click(object sender, RoutedEventArgs e) {
            OpenUrl("128.221.1.250");
        }

        private void BtnWebNodeB_Click(object sender, RoutedEventArgs e) {
            OpenUrl("128.221.1.251");
        }

        /// <summary>
        /// Failures are sent to the main window's terminal through a dynamic call, which is skipped
        /// when Instance is null; the status text changes only on success.
        /// </summary>
        private void OpenUrl(string ip) {
            try {
                new ToolService().LaunchBrowser($"https://{ip}", "Default Browser", false);
                TxtStatus.Text = $"Launched Browser to {ip}";
            } catch (Exception ex) {
                (MainWindow.Instance as dynamic)?.AppendToTerminal("Error launching browser: " + ex.Message);
            }
        }

        /// <summary>
        /// Serial-over-LAN targets .252 and .253, which are separate from the web console addresses
        /// .250 and .251.
        /// </summary>
        private void BtnIpmiNodeA_Click(object sender, RoutedEventArgs e) {
            RunIpmi("128.221.1.252", "activate");
        }

        private void BtnIpmiNodeB_Click(object sender, RoutedEventArgs e) {
            RunIpmi("128.221.1.253", "activate");
        }

        private void RunIpmi(string ip, string action) {
            if (string.IsNullOrWhiteSpace(TxtServiceTag.Text)) {
                Helpers.ThemedDialog.Show("Please enter the 7-character Service Tag first.", "Service Tag Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtServiceTag.Focus();
                return;
            }

            string sn = TxtServiceTag.Text;
            // The tag is pasted directly into a line that is typed into a shell, so only letters
            // and digits pass; spaces, quotes or symbols would change the command. The 7-character
            // limit comes from the box's MaxLength and is not checked here.
            if (!sn.All(char.IsLetterOrDigit)) {
                Helpers.ThemedDialog.Show("The Service Tag may only contain letters and digits.", "Service Tag Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtServiceTag.Focus();
                return;
            }
            string args = $"-I lanplus -C 3 -U console -P {sn} -H {ip} sol {action}";
            string fullCmd = $".\\ipmitool.exe {args}";

            if (!File.Exists(_ipmiPath)) {
                Helpers.ThemedDialog.Show($"ipmitool.exe was not found at:\n  {_ipmiPath}\n\nIt's an optional component of " +
                    $"the NetWorks installer -- re-run the NetWorks installer (or Windows Settings > Apps > NetWorks > Modify) " +
                    $"and make sure \"IPMITool\" is checked.", "IPMItool Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The prompt appears only when the ownership check fails; any answer except Yes logs
            // and stops. The log write is not awaited.
            if (!ToolService.IsFileOwnershipSafe(_ipmiPath) && Helpers.ThemedDialog.Show(
                $"'{_ipmiPath}' isn't owned by you or by an administrator -- it may have been placed by someone else on this machine. " +
                $"Only continue if you're certain this is the correct, trusted tool.\n\nRun it anyway?",
                "Unverified File Ownership", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) {
                _ = LogService.Instance.WriteLogAsync("ipmitool.exe run cancelled -- ownership check declined.");
                return;
            }

            // One tab per node, keyed by title: a repeat click for a node that already has a live tab
            // re-types the command into that tab rather than opening a second one.
            string nodeLabel = ip.EndsWith(".252", StringComparison.Ordinal) ? "Node A" : ip.EndsWith(".253", StringComparison.Ordinal) ? "Node B" : ip;
            // .252 maps to Node A and .253 to Node B; any other address uses the raw IP. This
            // makes deactivate land in the same tab that activate opened for that node.
            string tabTitle = $"SOL — {nodeLabel}";

            var existing = PowerStoreTerminal.FindSessionByTitle(tabTitle);
            if (existing != null) {
                PowerStoreTerminal.TabSessions.SelectedItem = existing;
                // The trailing "\r" submits the line as if Enter were pressed.
                existing.InjectInput(fullCmd + "\r");
            } else {
                // No tab for this node yet -- start a fresh shell in ipmitool.exe's own folder.
                var shell = new LocalShell {
                    WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "Assets", "IPMItool"),
                };
                // Dispose the shell if the tab add/injection throws.
                bool tabAdded = false;
                try {
                    shell.StartAsync(null);
                    PowerStoreTerminal.AddShellTab(shell, tabTitle)?.InjectInput(fullCmd + "\r");
                    tabAdded = true;
                } finally {
                    // The exception itself isn't caught here, so it still propagates out of the
                    // click handler after the shell is disposed.
                    if (!tabAdded) shell.Dispose();
                }
            }

            // This reports only that the command was typed; nothing reads ipmitool's output.
            TxtStatus.Text = $"SOL {action} initiated for {ip}";
        }

        private void BtnClearSol_Click(object sender, RoutedEventArgs e) {
            // Yes maps to Node A and No to Node B; Cancel, or closing the dialog, does nothing.
            var res = Helpers.ThemedDialog.Show("Clear SOL session for Node A?\n(Select 'No' for Node B, 'Cancel' to abort)", "Select Target", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
            if (res == MessageBoxResult.Yes) {
                RunIpmi("128.221.1.252", "deactivate");
            } else if (res == MessageBoxResult.No) {
                RunIpmi("128.221.1.253", "deactivate");
            }
        }

        private void BtnInjectCmd_Click(object sender, RoutedEventArgs e) {
            // Tag is bound to TxtClearSolCmd.Text, so the clipboard gets the current preview,
            // placeholders included.
            if (sender is Button btn && btn.Tag is string cmd) {
                Clipboard.SetText(cmd);
                TxtStatus.Text = "Command copied to clipboard.";
            }
        }

        private async void BtnCloseSession_Click(object sender, RoutedEventArgs e) {
            // The adapter carrying the PowerStore static IP should not be left changed once the hub closes.
            // Checked before leaving the hub, so dismissing the prompt leaves the session untouched.
            try {
                var activeAdapter = IpEditorView.ActiveAdapter;
                if (activeAdapter != null && activeAdapter.IPv4 == "128.221.1.249") {
                    var revert = Helpers.ThemedDialog.Show(
                        $"'{activeAdapter.Name}' is still set to the PowerStore static IP (128.221.1.249). Revert it back to DHCP?",
                        "Revert Adapter to DHCP?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (revert != MessageBoxResult.Yes && revert != MessageBoxResult.No) return;
                    if (revert == MessageBoxResult.Yes) {
                        // Awaited, so the DHCP change finishes before the hub flag is cleared and
                        // navigation happens.
                        await _network.SetDhcpAsync(activeAdapter.Name);
                        NotificationService.Instance.Show("IP Reverted", $"Restored '{activeAdapter.Name}' to DHCP.",
                            Models.NotificationType.Info, () => AppNavigation.NavigateTo("PowerStoreHub"));
                    }
                    // Runs for both Yes and No, so the adapter's hub claim is dropped even when
                    // its address is kept.
                    Services.HubSessionRegistry.Release(activeAdapter.Name, "PowerStore Hub");
                }
            } catch (Exception ex) {
                // Logged only; leaving the hub still proceeds.
                _ = LogService.Instance.WriteLogAsync($"BtnCloseSession_Click (PowerStore) IP revert failed: {ex}", LogLevel.ERROR);
            }

            // Mark the hub inactive and return to the Hubs page.
            if ((MainWindow.Instance as dynamic)?.DataContext is MainViewModel vm) {
                // If Instance is null or its DataContext isn't a MainViewModel, this block is
                // skipped and the page stays open.
                vm.IsPowerStoreHubActive = false;
                vm.NavigateCommand.Execute("Hubs");
            }
        }
    }
}
