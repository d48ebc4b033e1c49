/*
 * Shows the tools page as a grid of buttons, with tool panels stacked over the same grid cells,
 * and switches between them only by changing visibility. Opening a tool goes through
 * ShowToolPanel: HideAllToolPanels collapses every panel, then the button grid and title are
 * hidden and one panel is shown. Each panel's BackRequested handler reverses that. The LAN scanner
 * is the only panel whose state is reset, and only when it stops being visible. The portable USB
 * action passes several guards (portable install, license, drive choice, free space), moves a
 * root-level copy into a NetWorks folder, then calls PortableUsbService and reports the result
 * while the button is disabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;
using NetWorks.Services;

namespace NetWorks.Views
{
    public partial class ToolsView : UserControl
    {
        /// <summary>
        /// Sets up font scaling and one Back handler per panel, so each panel can return to the
        /// button grid on its own.
        /// </summary>
        public ToolsView()
        {
            // Must run first: it assigns every named element used below, so subscribing to
            // BackRequested before it would dereference null fields.
            InitializeComponent();

            // Tools content (panel titles, the big UserScriptsView, etc.) lives in XAML
            // at fixed font sizes. Re-scale everything in this subtree to the user's
            // chosen font size once it loads.
            Loaded += (_, _) =>
            {
                try
                {
                    // The ratio is taken against 13. For example, an AppFontSize of 16 gives 16 /
                    // 13 ≈ 1.23, and an AppFontSize of 13 gives exactly 1.0.
                    double fontRatio = SettingsManager.Current.AppFontSize / 13.0;
                    UiHelper.ScaleFontSizes(this, fontRatio);
                }
                catch { /* never let cosmetic scaling break the tools view itself */ }
            };

            // Wire Back navigation
            UserScriptsControl.BackRequested += (_, _) =>
            {
                // Each Back handler undoes only its own panel: it collapses that panel and
                // restores the button grid and title. That is enough because ShowToolPanel never
                // leaves more than one panel visible.
                UserScriptsControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            SubnetCalcControl.BackRequested += (_, _) =>
            {
                SubnetCalcControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            WakeOnLanControl.BackRequested += (_, _) =>
            {
                WakeOnLanControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            MaintenanceGuardControl.BackRequested += (_, _) =>
            {
                MaintenanceGuardControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            PointToPointDhcpControl.BackRequested += (_, _) =>
            {
                PointToPointDhcpControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            FileServerControl.BackRequested += (_, _) =>
            {
                FileServerControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            WiresharkControl.BackRequested += (_, _) =>
            {
                WiresharkControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            SpeedtestControl.BackRequested += (_, _) =>
            {
                SpeedtestControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            LogViewerControl.BackRequested += (_, _) =>
            {
                LogViewerControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            LanScannerControl.BackRequested += (_, _) =>
            {
                // Reset the scanner's state when it is exited so the next visit
                // starts clean.
                LanScannerControl.ResetForNextVisit();
                // The reset runs while the scanner is still visible. On the next switch
                // HideAllToolPanels sees it already collapsed, so it does not reset it a second
                // time.
                LanScannerControl.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };

            GlobalToolsControlPanel.BackRequested += (_, _) =>
            {
                GlobalToolsControlPanel.Visibility = Visibility.Collapsed;
                SystemToolsPanel.Visibility = Visibility.Visible;
                TitleText.Visibility = Visibility.Visible;
            };
        }

        /// <summary>
        /// Hide every individual tool panel without changing the main grid's
        /// visibility. Tool panels live inside the same parent as the main grid,
        /// so hiding all of them first and showing the wanted one last guarantees
        /// only one ever ends up visible.
        /// </summary>
        private void HideAllToolPanels()
        {
            // The null checks let ResetToMainGrid call this at any time. Panels are set to
            // Collapsed rather than Hidden, so a closed panel takes no layout space in the shared
            // rows.
            if (UserScriptsControl != null) UserScriptsControl.Visibility = Visibility.Collapsed;
            if (SubnetCalcControl != null) SubnetCalcControl.Visibility = Visibility.Collapsed;
            if (WakeOnLanControl != null) WakeOnLanControl.Visibility = Visibility.Collapsed;
            if (MaintenanceGuardControl != null) MaintenanceGuardControl.Visibility = Visibility.Collapsed;
            if (PointToPointDhcpControl != null) PointToPointDhcpControl.Visibility = Visibility.Collapsed;
            if (FileServerControl != null) FileServerControl.Visibility = Visibility.Collapsed;
            if (WiresharkControl != null) WiresharkControl.Visibility = Visibility.Collapsed;
            if (SpeedtestControl != null) SpeedtestControl.Visibility = Visibility.Collapsed;
            if (LogViewerControl != null) LogViewerControl.Visibility = Visibility.Collapsed;
            if (LanScannerControl != null)
            {
                // The scanner is reset only if it was on screen. Example: open the scanner, then
                // open Subnet Calculator, and the scanner is reset once here. Then open
                // Wake-on-LAN, and the scanner is already collapsed, so it is not reset again.
                bool wasVisible = LanScannerControl.Visibility == Visibility.Visible;
                if (wasVisible) LanScannerControl.ResetForNextVisit();
                LanScannerControl.Visibility = Visibility.Collapsed;
            }
            if (GlobalToolsControlPanel != null) GlobalToolsControlPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reset the whole tools page back to its main grid with no individual tool
        /// panel open at all, so leaving the tools page and coming back does not
        /// leave a previously opened panel visible.
        /// </summary>
        public void ResetToMainGrid()
        {
            // Because this goes through HideAllToolPanels, an open LAN scanner is reset here just
            // as it is by its own Back button.
            HideAllToolPanels();
            if (SystemToolsPanel != null) SystemToolsPanel.Visibility = Visibility.Visible;
            if (TitleText != null) TitleText.Visibility = Visibility.Visible;
        }

        /// <summary>Hide every tool panel plus the main grid, then show the requested panel.</summary>
        private void ShowToolPanel(UIElement control)
        {
            // Re-opening the LAN Device Scanner while it is already shown is a
            // no-op, so its current state is not reset.
            if (control == LanScannerControl && LanScannerControl.Visibility == Visibility.Visible)
                return;

            // Hide everything first, then the main grid, then show the requested panel.
            HideAllToolPanels();
            // The panels span both grid rows and are declared after the button grid, so they draw
            // on top of it. Collapsing the grid and title keeps them from showing through or
            // taking input behind the open panel.
            SystemToolsPanel.Visibility = Visibility.Collapsed;
            TitleText.Visibility = Visibility.Collapsed;
            // For any panel other than the scanner, showing the panel that is already open just
            // hides and re-shows it. Only visibility changes, so its contents are kept.
            control.Visibility = Visibility.Visible;
        }

        private void BtnUserScripts_Click(object sender, RoutedEventArgs e)
        {
            ShowUserScripts();
        }

        /// <summary>
        /// Public so other code can open a panel directly. Like every Show method, it goes through
        /// ShowToolPanel, so the one-panel-at-a-time rule holds whether the call comes from a
        /// button or from elsewhere.
        /// </summary>
        public void ShowUserScripts()
        {
            ShowToolPanel(UserScriptsControl);
        }

        private void BtnCredentialVault_Click(object sender, RoutedEventArgs e)
        {
            // The credential vault opens as a modal window, not as a panel, so the page underneath
            // stays as it is. ShowDialog blocks this handler until the window closes.
            var win = new ManageCredentialsWindow
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
        }

        private void BtnSubnetCalc_Click(object sender, RoutedEventArgs e)
        {
            ShowSubnetCalc();
        }

        public void ShowSubnetCalc()
        {
            ShowToolPanel(SubnetCalcControl);
        }

        private void BtnWakeOnLan_Click(object sender, RoutedEventArgs e)
        {
            ShowWakeOnLan();
        }

        public void ShowWakeOnLan()
        {
            ShowToolPanel(WakeOnLanControl);
        }

        private void BtnMaintenanceGuard_Click(object sender, RoutedEventArgs e)
        {
            ShowMaintenanceGuard();
        }

        public void ShowMaintenanceGuard()
        {
            ShowToolPanel(MaintenanceGuardControl);
        }

        private void BtnPointToPointDhcp_Click(object sender, RoutedEventArgs e)
        {
            ShowPointToPointDhcp();
        }

        public void ShowPointToPointDhcp()
        {
            ShowToolPanel(PointToPointDhcpControl);
        }

        private void BtnFileServer_Click(object sender, RoutedEventArgs e)
        {
            ShowFileServer();
        }

        public void ShowFileServer()
        {
            ShowToolPanel(FileServerControl);
        }

        private void BtnWireshark_Click(object sender, RoutedEventArgs e)
        {
            ShowWireshark();
        }

        public void ShowWireshark()
        {
            ShowToolPanel(WiresharkControl);
        }

        private void BtnSpeedtest_Click(object sender, RoutedEventArgs e)
        {
            ShowSpeedtest();
        }

        public void ShowSpeedtest()
        {
            ShowToolPanel(SpeedtestControl);
        }

        private void BtnLogViewer_Click(object sender, RoutedEventArgs e)
        {
            ShowLogViewer();
        }

        public void ShowLogViewer()
        {
            ShowToolPanel(LogViewerControl);
        }

        private void BtnLanScanner_Click(object sender, RoutedEventArgs e)
        {
            ShowLanScanner();
        }

        public void ShowLanScanner()
        {
            // ShowToolPanel compares this target against LanScannerControl, and that comparison is
            // where the repeat-open and reset rules for the scanner apply.
            ShowToolPanel(LanScannerControl);
        }

        private void BtnGlobalTools_Click(object sender, RoutedEventArgs e)
        {
            ShowGlobalTools();
        }

        public void ShowGlobalTools()
        {
            ShowToolPanel(GlobalToolsControlPanel);
        }

        /// <summary>
        /// A Click handler has to be async void. Awaiting the Task means the USB flow continues on
        /// the UI thread after each await, so the UI updates below are made from that thread.
        /// </summary>
        private async void BtnCreatePortableUsb_Click(object sender, RoutedEventArgs e)
        {
            await TriggerCreatePortableUsb();
        }

        /// <summary>
        /// Public and returns a Task, so callers other than the button can start the same flow and
        /// await it. Every guard returns before the button is disabled, so the early exits leave
        /// nothing to restore.
        /// </summary>
        public async System.Threading.Tasks.Task TriggerCreatePortableUsb()
        {
            // Checked before the license, so a portable copy always gets this explanation, even
            // when it is also unlicensed.
            if (SettingsManager.IsPortableInstall)
            {
                ThemedDialog.Show(
                    "This copy of NetWorks is itself running from a portable USB copy, so it can't create another one. Create or update portable copies from your main system install instead.",
                    "Not Available From a Portable Copy", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!LicenseManager.HasPortableUsb)
            {
                ThemedDialog.Show(
                    "Activate the Portable USB Add-on first (Help panel).",
                    "Portable USB Add-on Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The picker is owned by the main window, not by this view's window. A cancelled
            // dialog (a result of false or null) or no chosen drive ends the flow without a
            // message.
            var picker = new UsbDrivePickerWindow { Owner = MainWindow.Instance };

            if (picker.ShowDialog() != true || picker.SelectedDrive == null)
            {
                return;
            }

            // 300 × 1024 × 1024 = 314,572,800 bytes, so a drive with 314,572,799 bytes free is
            // rejected.
            const long minFreeSpaceBytes = 300L * 1024L * 1024L; // 300 MB minimum.

            if (picker.SelectedDrive.AvailableFreeSpace < minFreeSpaceBytes)
            {
                ThemedDialog.Show(
                    $"The selected drive ({picker.SelectedDrive.Name}) does not have enough free space. At least 300 MB is required.",
                    "Not Enough Space", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // All paths below are built from the drive's Name. For a Name of E:\ the new root is
            // E:\NetWorks and the old settings file is E:\Data\settings.json.
            string driveRoot = picker.SelectedDrive.Name;
            // Old flat layout: the exe and its Data folder directly on the drive root.
            string portableExePath = System.IO.Path.Combine(driveRoot, "NetWorks.exe");
            string legacyDataDir = System.IO.Path.Combine(driveRoot, "Data");
            string legacySettingsPath = System.IO.Path.Combine(legacyDataDir, "settings.json");
            // New layout: everything lives in a "NetWorks" folder on the USB.
            string portableRoot = System.IO.Path.Combine(driveRoot, "NetWorks");

            // Migrate a copy in the old flat layout into the new folder, moving its
            // Data folder over and removing the stale top-level files.
            if (System.IO.File.Exists(portableExePath) || System.IO.File.Exists(legacySettingsPath))
            {
                // Migration runs only when the old exe or the old settings file is on the root. A
                // bare root Data folder without settings.json does not trigger it.
                try
                {
                    // CreateDirectory does nothing if the folder already exists, so a repeated
                    // migration attempt does not fail at this step.
                    System.IO.Directory.CreateDirectory(portableRoot);

                    var oldDataDir = System.IO.Path.Combine(driveRoot, "Data");
                    var newDataDir = System.IO.Path.Combine(portableRoot, "Data");
                    // Data is moved only when the new folder has no Data folder yet, so settings
                    // already in NetWorks\Data are never overwritten. In that case the root Data
                    // folder stays where it is.
                    if (System.IO.Directory.Exists(oldDataDir) && !System.IO.Directory.Exists(newDataDir))
                        System.IO.Directory.Move(oldDataDir, newDataDir);

                    // The root exe and runtime leftovers are deleted rather than moved, and the
                    // create-or-update call below works only on the new folder.
                    if (System.IO.File.Exists(portableExePath))
                        System.IO.File.Delete(portableExePath);

                    var diagChildLeftover = System.IO.Path.Combine(driveRoot, "NetWorks.app.Diagnostics.exe");
                    if (System.IO.File.Exists(diagChildLeftover))
                        System.IO.File.Delete(diagChildLeftover);

                    var assetsDir = System.IO.Path.Combine(driveRoot, "Assets");
                    if (System.IO.Directory.Exists(assetsDir))
                        System.IO.Directory.Delete(assetsDir, true);

                    var runtimesDir = System.IO.Path.Combine(driveRoot, "runtimes");
                    if (System.IO.Directory.Exists(runtimesDir))
                        System.IO.Directory.Delete(runtimesDir, true);

                    // Native DLLs left in the drive root by the old layout.
                    var oldNativeDllNames = new[]
                    {
                        "WebView2Loader.dll", "D3DCompiler_47_cor3.dll", "PenImc_cor3.dll",
                        "PresentationNative_cor3.dll", "vcruntime140_cor3.dll", "wpfgfx_cor3.dll"
                    };
                    // Each name is checked on its own, so a file that is missing is skipped
                    // instead of stopping the loop.
                    foreach (var dllName in oldNativeDllNames)
                    {
                        var leftover = System.IO.Path.Combine(driveRoot, dllName);
                        if (System.IO.File.Exists(leftover))
                            System.IO.File.Delete(leftover);
                    }

                    // This dialog appears only if every step above succeeded, because an exception
                    // at any step jumps past it.
                    ThemedDialog.Show(
                        $"NetWorks was found directly on {driveRoot} and has been migrated to {portableRoot}.",
                        "Portable Copy Migrated", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // A failed migration is logged and shown. While the old settings are still on
                    // the root and not yet moved, the flow stops before creating the copy in the
                    // new folder, which would strand them. Any steps finished before the failure
                    // stay done.
                    LogService.Instance.WriteLogAsync($"Failed to migrate old portable copy: {ex}", LogLevel.WARNING);
                    ThemedDialog.Show(
                        $"NetWorks was found directly on {driveRoot} but could not be migrated to {portableRoot}: {ex.Message}",
                        "Portable Copy Migration Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (System.IO.File.Exists(legacySettingsPath) && !System.IO.Directory.Exists(System.IO.Path.Combine(portableRoot, "Data")))
                        return;
                }
            }

            // Checked after the migration, against the new "NetWorks" folder only.
            bool hasExistingCopy = System.IO.File.Exists(System.IO.Path.Combine(portableRoot, "Data", "settings.json"));

            // hasExistingCopy only chooses the busy text; the success title uses result.WasUpdate,
            // so the two can differ. Disabling the button stops a second run from starting while
            // this one is being awaited.
            BtnCreatePortableUsb.IsEnabled = false;
            // SetBusy is called through dynamic, so it is bound at run time by Microsoft.CSharp.
            // The null-conditional skips the call when MainWindow.Instance is null.
            string busyMessage = hasExistingCopy
                ? $"Updating existing portable copy on {picker.SelectedDrive.Name}..."
                : $"Creating new portable copy on {picker.SelectedDrive.Name}...";
            (MainWindow.Instance as dynamic)?.SetBusy(true, busyMessage);

            try
            {
                // Everything from here on is inside try/finally, so the button is re-enabled and
                // the busy state is cleared whether the call succeeds, reports a failure or
                // throws.
                var result = await PortableUsbService.CreateOrUpdateAsync(portableRoot);

                // A reported failure (Success false) shows result.Error in a dialog. A thrown
                // exception instead is logged at ERROR level and its message is shown.
                if (result.Success)
                {
                    string title = result.WasUpdate ? "Portable USB Ready - Existing copy updated" : "Portable USB Ready - New copy created";
                    string body;
                    // The two bodies differ only in what they say about vendor unlocks carrying
                    // over, and WasUpdate chooses between them.
                    if (result.WasUpdate)
                    {
                        body = $"NetWorks copied to '{result.DestinationPath}'. Your license travels with it, but saved hub credentials stay on this machine. " +
                               $"Vendor unlocks (Dell/HPE) already verified on this drive carry over -- no need to re-verify. Re-run this whenever your Pro or Portable USB status changes on this machine.";
                    }
                    else
                    {
                        body = $"NetWorks copied to '{result.DestinationPath}'. Your license travels with it, but saved hub credentials stay on this machine. " +
                               $"Vendor unlocks (Dell/HPE) don't carry over from this machine -- the USB copy has its own separate identity, so you'll need to verify vendor access by email the first time you use it from this drive. Re-run this whenever your Pro or Portable USB status changes on this machine.";
                    }

                    // Success is reported as a notification instead of a modal dialog, and the
                    // callback passed with it navigates to the Tools page.
                    NotificationService.Instance.Show(
                        title,
                        body,
                        Models.NotificationType.Success,
                        () => AppNavigation.NavigateTo("Tools"));
                }
                else
                {
                    ThemedDialog.Show($"Failed to create/update the portable copy: {result.Error}", "Portable USB Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync($"BtnCreatePortableUsb_Click failed: {ex}", LogLevel.ERROR);
                ThemedDialog.Show("Unexpected error creating the portable copy: " + ex.Message, "Portable USB Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enabling here, rather than at the end of the try, keeps the button usable
                // after an exception.
                BtnCreatePortableUsb.IsEnabled = true;
                (MainWindow.Instance as dynamic)?.SetBusy(false);
            }
        }
    }
}
