/*
 * Drives the file server screen. It gathers adapter, folder, protocol, client and session choices,
 * checks them, and hands a settings object to the shared FileServerService to start or stop
 * serving, then mirrors that service's state back into the controls. Service and network events
 * can arrive on any thread, so they are posted to the dispatcher before any control is touched.
 * Typing is debounced through a 300 ms timer that calls ValidateCurrentForm, and a one second
 * timer drives the session countdown. Profiles are applied with validation suppressed and then
 * validated once. The adapter combo's item order is kept in step with the cached adapter list, so
 * a combo index maps straight to adapter facts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using NetWorks.Helpers;
using NetWorks.Services;
using NetWorks.Services.FileServer;
using NetWorks.Services.MicroDhcp;

namespace NetWorks.Views
{
    public partial class FileServerView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Ticks once a second while the view is visible to refresh the countdown and the no-device
        /// hint; it is stopped when the view is hidden or unloaded.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// One-shot debounce timer: every input change restarts it, and its tick stops it and
        /// validates, so validation runs 300 ms after the last change in a burst.
        /// </summary>
        private readonly DispatcherTimer _formValidationTimer;
        /// <summary>
        /// Holds the named profiles and the "Last used" profile; the view reads and writes only
        /// through it and rebuilds the profile combo after every change.
        /// </summary>
        private readonly FileServerProfileStore _profileStore;
        /// <summary>
        /// True between Loaded and Unloaded; network callbacks that land after unloading check it
        /// and do nothing.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Makes the startup profile load run only on the first Loaded event, so hiding and showing
        /// the view keeps the user's edits instead of reapplying the startup profile.
        /// </summary>
        private bool _isInitialProfileLoaded;
        /// <summary>
        /// Set while code fills the form; input handlers and ValidateCurrentForm return early, so a
        /// half-applied profile is never validated or re-applied.
        /// </summary>
        private bool _suppressValidation;
        /// <summary>
        /// False while InitializeComponent builds the XAML, so Checked and SelectionChanged events
        /// raised during construction are ignored.
        /// </summary>
        private bool _formReady;
        /// <summary>
        /// Adapter name last chosen by the user, kept so a refresh can reselect the same adapter
        /// after the list is rebuilt.
        /// </summary>
        private string? _selectedAdapterName;
        /// <summary>
        /// When the running session was first seen, and null while stopped; UpdateTimers measures
        /// from it to decide when to show the no-device hint.
        /// </summary>
        private DateTime? _runningSinceUtc;
        /// <summary>
        /// Incremented by every adapter refresh; a refresh whose number is no longer current throws
        /// its result away.
        /// </summary>
        private int _refreshGeneration;

        /// <summary>
        /// MaxHeight presets and limits for the transfers list, in device-independent pixels; the
        /// collapsed preset matches the MaxHeight set in the XAML.
        /// </summary>
        private const double TransfersCollapsedHeight = 220;
        private const double TransfersExpandedHeight = 640;
        private const double TransfersMinHeight = 120;
        private const double TransfersMaxHeight = 1200;

        /// <summary>
        /// Kept in the same order as ComboAdapters.Items, so a combo index can be used directly as
        /// an index into this list.
        /// </summary>
        private IReadOnlyList<AdapterFacts> _cachedAdapters = Array.Empty<AdapterFacts>();

        /// <summary>
        /// Raised by the Back button; the hosting code decides what going back means.
        /// </summary>
        public event RoutedEventHandler? BackRequested;
        /// <summary>
        /// Pending timer that clears a copied FTP password; only the timer for the latest copy is
        /// kept.
        /// </summary>
        private DispatcherTimer? _clipboardClearTimer;

        public FileServerView()
        {
            InitializeComponent();

            _profileStore = new FileServerProfileStore(null);
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => UpdateTimers();

            // Debounce validation/button updates while the user is typing
            _formValidationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // The tick stops the timer first, so it validates once per burst of input instead of
            // every 300 ms.
            _formValidationTimer.Tick += (s, e) =>
            {
                _formValidationTimer.Stop();
                ValidateCurrentForm();
            };

            // Service and network subscriptions are made in OnLoaded rather than here, so that
            // OnUnloaded can undo them.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;

            // All event-handled XAML controls are now defined; safe to arm validation.
            _formReady = true;
        }

        /// <summary>
        /// Reads the live port numbers from a new FileServerDependencies and writes them into the
        /// protocol labels and the intro text. The intro is rewritten by regex rather than rebuilt,
        /// replacing whatever digits follow "TFTP (UDP " and "FTP (TCP ". For example, with ports
        /// 6969 and 2121, "TFTP (UDP 69) ... FTP (TCP 21)" becomes "TFTP (UDP 6969) ... FTP (TCP
        /// 2121)". Because it matches any digits, calling it again on every load or show gives the
        /// same text.
        /// </summary>
        private void UpdatePortLabels()
        {
            var deps = new FileServerDependencies();
            var tftpPort = deps.TftpPort;
            var ftpPort = deps.FtpPort;

            TxtTftpLabel.Text = $"TFTP (UDP {tftpPort}) — Standard for switch upgrades (Cisco, Dell, Aruba), iDRAC/BMC updates, and network PXE boot";
            // The FTP label also shows the passive data port range, because passive FTP clients
            // open their data connections to ports in that range.
            TxtFtpLabel.Text = $"FTP (TCP {ftpPort}, passive data {deps.FtpPassiveMin}-{deps.FtpPassiveMax}) — Required for Brocade FOS switch firmware, configs, and supportsave";
            // The TFTP pattern is replaced first; the FTP pattern needs "TCP", so it never matches
            // the TFTP text that was just rewritten.
            TxtIntro.Text = System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(TxtIntro.Text, @"TFTP \(UDP \d+\)", $"TFTP (UDP {tftpPort})"),
                @"FTP \(TCP \d+\)", $"FTP (TCP {ftpPort})");
        }

        /// <summary>
        /// Loaded can fire again after Unloaded when the view re-enters the visual tree, so each
        /// subscription is removed before it is added, which keeps exactly one handler attached.
        /// Adapter scanning and the countdown timer are skipped while the view is hidden;
        /// OnIsVisibleChanged does both once it becomes visible.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = true;
            
            UpdatePortLabels();
            
            // Subscribe to service state changes
            FileServerService.Instance.PropertyChanged -= OnServicePropertyChanged;
            FileServerService.Instance.PropertyChanged += OnServicePropertyChanged;
            FileServerService.Instance.TransferChanged -= OnTransferChanged;
            FileServerService.Instance.TransferChanged += OnTransferChanged;
            FileServerService.Instance.ApprovalRequested -= OnApprovalRequested;
            FileServerService.Instance.ApprovalRequested += OnApprovalRequested;
            FileServerService.Instance.SessionEndingSoon -= OnSessionEndingSoon;
            FileServerService.Instance.SessionEndingSoon += OnSessionEndingSoon;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;

            // Initialize presets and commands
            if (ComboCommandPresets.Items.Count == 0)
            {
                // Guarded by the item count so a later Loaded keeps the chosen preset. Because
                // _formReady is already true, selecting the first preset here fills in its
                // description, placeholder file and command.
                PopulateCommandPresets();
            }

            // Load profiles if empty (prevent reverting to default on visibility toggles)
            if (!_isInitialProfileLoaded)
            {
                _isInitialProfileLoaded = true;
                // Picks "Last used" when one is stored and "Default" otherwise; selecting that
                // entry in the combo applies its values to the form.
                InitializeProfilesAndForm();
            }

            // Initialize adapters list only if visible
            if (IsVisible)
            {
                RefreshAdaptersList();
            }

            // Update UI to reflect current state
            UpdateUiFromServiceState();
            UpdateDhcpLeaseCheckbox();
            UpdateTransfersList();

            // Start timer only if visible
            if (IsVisible)
            {
                _timer.Start();
            }
        }

        /// <summary>
        /// Stops both timers and removes every subscription. The NetworkChange events are static,
        /// so handlers left attached would keep this view reachable and keep it refreshing after it
        /// is gone.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = false;
            _timer.Stop();
            _formValidationTimer.Stop();

            FileServerService.Instance.PropertyChanged -= OnServicePropertyChanged;
            FileServerService.Instance.TransferChanged -= OnTransferChanged;
            FileServerService.Instance.ApprovalRequested -= OnApprovalRequested;
            FileServerService.Instance.SessionEndingSoon -= OnSessionEndingSoon;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        }

        /// <summary>
        /// On becoming visible, repeats the refresh work that OnLoaded skipped for a hidden view.
        /// On becoming hidden, it only stops the countdown timer and leaves the event subscriptions
        /// in place.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                UpdatePortLabels();
                RefreshAdaptersList();
                UpdateUiFromServiceState();
                UpdateDhcpLeaseCheckbox();
                UpdateTransfersList();
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            BackRequested?.Invoke(this, e);
        }

        /// <summary>
        /// The service may raise this from any thread, so the work is posted to the dispatcher. Any
        /// property change refreshes the buttons, form locks, DHCP hint and transfers table.
        /// </summary>
        private void OnServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // When the server has just stopped, the adapter list is read again, because
                // RefreshAdaptersList does nothing while the server runs and adapters may have
                // changed in the meantime.
                if (e.PropertyName == nameof(FileServerService.IsRunning) && !FileServerService.Instance.IsRunning)
                {
                    if (IsVisible)
                        RefreshAdaptersList();
                }

                UpdateUiFromServiceState();
                UpdateDhcpLeaseCheckbox();
                UpdateTransfersList();
            }));
        }

        /// <summary>
        /// The record itself is not used; the whole table is rebuilt from RecentTransfers on the UI
        /// thread.
        /// </summary>
        private void OnTransferChanged(TransferRecord record)
        {
            Dispatcher.BeginInvoke(new Action(UpdateTransfersList));
        }

        /// <summary>
        /// Runs on the UI thread. It first shows a notification whose action opens this tool
        /// through a late-bound call on the main window, then blocks on a Yes/No dialog. Only a Yes
        /// answer approves; any other result passes false.
        /// </summary>
        private void OnApprovalRequested(ClientApprovalRequest req)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NotificationService.Instance.Show(
                    "File Server Client Approval",
                    $"Allow {req.Client} to {(req.Direction == TransferDirection.Read ? "download" : "upload")} '{req.RequestedName}'?",
                    Models.NotificationType.Info,
                    () => { (MainWindow.Instance as dynamic)?.OpenFileServerTool(); });

                // Ask the user whether this client may transfer
                var dialogResult = ThemedMessageBox.Show(
                    $"A client at {req.Client} is requesting to {(req.Direction == TransferDirection.Read ? "download" : "upload")}:\n\n" +
                    $"\"{req.RequestedName}\"\n\nAllow this client to perform this transfer?",
                    "File Server Consent Required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // ApproveClient receives only the client address and the answer, not the requested
                // file name.
                FileServerService.Instance.ApproveClient(req.Client, dialogResult == MessageBoxResult.Yes);
            }));
        }

        /// <summary>
        /// Minutes are rounded by the "0" format; for example, 4 minutes 40 seconds remaining is
        /// shown as 5 minutes.
        /// </summary>
        private void OnSessionEndingSoon(TimeSpan remaining)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NotificationService.Instance.Show(
                    "File Server Session Ending Soon",
                    $"The file server session will stop in {remaining.TotalMinutes:0} minutes. Open the File Server tool and click Extend to keep it running.",
                    Models.NotificationType.Warning,
                    () => { (MainWindow.Instance as dynamic)?.OpenFileServerTool(); });
            }));
        }

        /// <summary>
        /// NetworkChange raises these on a worker thread, possibly after the view has been unloaded
        /// or hidden, so the check runs after marshaling to the dispatcher.
        /// </summary>
        private void OnNetworkChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_isLoaded || !IsVisible) return;
                RefreshAdaptersList();
            }));
        }

        /// <summary>
        /// Called each second. While running, it shows the time left as whole minutes and seconds:
        /// 125.5 seconds gives (int)2.09 = 2 and 5 seconds, shown as "02m 05s", and 75 minutes
        /// shows "75m 00s" because minutes are not folded into hours. A past end time shows
        /// "Ending...", and a missing end time shows "--".
        /// </summary>
        private void UpdateTimers()
        {
            var fs = FileServerService.Instance;
            if (fs.IsRunning)
            {
                // Session countdown
                if (fs.SessionEndsUtc.HasValue)
                {
                    var left = fs.SessionEndsUtc.Value - DateTime.UtcNow;
                    if (left > TimeSpan.Zero)
                    {
                        TxtSessionRemaining.Text = $"{(int)left.TotalMinutes:D2}m {left.Seconds:D2}s";
                    }
                    else
                    {
                        TxtSessionRemaining.Text = "Ending...";
                    }
                }
                else
                {
                    TxtSessionRemaining.Text = "--";
                }

                // Device state detection
                if (_runningSinceUtc == null)
                {
                    // If the view opens on a server that is already running, the first tick counts
                    // as the start, so the 60 second grace period runs from when the view first
                    // saw the server running.
                    _runningSinceUtc = DateTime.UtcNow;
                }

                var runningSec = DateTime.UtcNow - _runningSinceUtc.Value;
                bool isIdle = fs.RecentTransfers.Count == 0;

                // The no-device hint appears once the session has run for at least 60 seconds and
                // RecentTransfers is still empty; any recorded transfer, successful or not, hides
                // it.
                if (runningSec.TotalSeconds >= 60 && isIdle)
                {
                    PanelNoDeviceYet.Visibility = Visibility.Visible;
                }
                else
                {
                    PanelNoDeviceYet.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Clearing the start time gives the next session its own 60 second grace period.
                _runningSinceUtc = null;
                TxtSessionRemaining.Text = "--";
                PanelNoDeviceYet.Visibility = Visibility.Collapsed;
            }
        }

        // Control states and dynamic visibilities
        private void UpdateUiFromServiceState()
        {
            // Rebuilds control state from the service. While running, Start is swapped for Stop,
            // every form input and profile control is locked so the shown values match the bound
            // session, and the status, credentials and warnings come from the service. While
            // stopped, the enabled state of Start comes from ValidateCurrentForm.
            var fs = FileServerService.Instance;
            bool running = fs.IsRunning;

            // Buttons
            BtnStart.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
            BtnStop.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

            // Running panel
            PanelRunningStatus.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

            // Form fields locking
            ComboAdapters.IsEnabled = !running;
            BtnRefreshAdapters.IsEnabled = !running;
            TxtRootFolder.IsEnabled = !running;
            BtnBrowseFolder.IsEnabled = !running;
            BtnUseSuggestedFolder.IsEnabled = !running;
            // The suggested-folder label is refreshed on every state change, because the folder
            // may have been created or removed since the last check.
            RefreshSuggestedFolderButton();
            ChkEnableTftp.IsEnabled = !running;
            ChkEnableFtp.IsEnabled = !running;
            TxtClientAllow.IsEnabled = !running;
            ChkAllowDhcpLeased.IsEnabled = !running;
            ChkAllowUploads.IsEnabled = !running;
            ComboSessionLimit.IsEnabled = !running;
            ComboProfiles.IsEnabled = !running;
            UpdateProfileButtonsState();

            if (running)
            {
                TxtRunningHeader.Text = fs.StatusText;
                TxtStatusDetail.Text = fs.StatusText;
                TxtBoundAdapter.Text = fs.AdapterName ?? "--";
                TxtBoundFolder.Text = fs.RootFolder ?? "--";
                TxtUploadsState.Text = fs.UploadsEnabled ? "Enabled (Uploads subfolder)" : "Disabled";

                // The credentials panel shows only when the service reports a nonzero FTP port in
                // use, which hides it in a TFTP-only session; the user field shows "nwtech" when
                // the service has no user.
                if (fs.FtpPortInUse > 0)
                {
                    PanelFtpCredentials.Visibility = Visibility.Visible;
                    TxtFtpUser.Text = fs.FtpUser ?? "nwtech";
                    TxtFtpPassword.Text = fs.FtpPassword ?? "--";
                }
                else
                {
                    PanelFtpCredentials.Visibility = Visibility.Collapsed;
                }

                // Warnings
                if (fs.Warnings != null && fs.Warnings.Count > 0)
                {
                    // Warnings are shown one per line and refreshed only while running;
                    // BtnStart_Click hides the panel before each new start.
                    TxtArmWarnings.Text = string.Join("\n", fs.Warnings);
                    PanelArmWarnings.Visibility = Visibility.Visible;
                }
                else
                {
                    PanelArmWarnings.Visibility = Visibility.Collapsed;
                }

                // The command helper is rebuilt so it uses the bound IP and the FTP credentials
                // once they exist.
                UpdateCommandOutput();
            }
            else
            {
                PanelFtpCredentials.Visibility = Visibility.Collapsed;
                // Validate form to toggle Start button enabled state
                ValidateCurrentForm();
            }
        }

        /// <summary>
        /// The description names the address the DHCP service is handing out only when that service
        /// is running and has a pool address. The checkbox itself is locked while the file server
        /// runs, like the other form inputs.
        /// </summary>
        private void UpdateDhcpLeaseCheckbox()
        {
            var dhcp = MicroDhcpService.Instance;
            if (dhcp.IsRunning && dhcp.PoolIp != null)
            {
                TxtAllowDhcpLeasedDesc.Text = $"Also allow the device the Integrated DHCP server gives an address to (right now: {dhcp.PoolIp}). " +
                                             "You can leave the box above empty to allow only that device.";
            }
            else
            {
                TxtAllowDhcpLeasedDesc.Text = "Also allow the device the Integrated DHCP server gives an address to. It takes effect once that " +
                                             "server is running, so you can leave the box above empty to allow only that device.";
            }
            ChkAllowDhcpLeased.IsEnabled = !FileServerService.Instance.IsRunning;
        }

        // Recent table populating
        private void UpdateTransfersList()
        {
            // The table's source is replaced with new display rows each time instead of being
            // updated row by row. An empty history hides the list and shows the placeholder text,
            // and the source is cleared so no stale rows remain.
            var records = FileServerService.Instance.RecentTransfers;
            // The plural is dropped only for exactly one: "0 transfers", "1 transfer", "2
            // transfers".
            TxtTransfersSummary.Text = $"{records.Count} transfer{(records.Count == 1 ? "" : "s")} recorded";

            if (records.Count == 0)
            {
                TxtEmptyTransfers.Visibility = Visibility.Visible;
                ListTransfers.Visibility = Visibility.Collapsed;
                ListTransfers.ItemsSource = null;
            }
            else
            {
                TxtEmptyTransfers.Visibility = Visibility.Collapsed;
                ListTransfers.Visibility = Visibility.Visible;

                // Size uses the transferred byte count first, then the expected total, then "--".
                // Time shows "< 1s" under a second and one optional decimal otherwise, so 12.34
                // seconds reads "12.3s" and 12.0 reads "12s".
                var items = records.Select(r => new TransferDisplayItem
                {
                    Protocol = r.Protocol,
                    Client = r.Client.ToString(),
                    DirectionText = r.Direction == TransferDirection.Read ? "Read" : "Write",
                    FileName = r.RequestedName,
                    SizeText = r.Bytes > 0 ? FormatBytes(r.Bytes) : (r.TotalBytes > 0 ? FormatBytes(r.TotalBytes) : "--"),
                    Result = r.Result,
                    TimeText = r.Elapsed.TotalSeconds < 1 ? "< 1s" : $"{r.Elapsed.TotalSeconds:0.#}s",
                    ReasonText = r.Reason ?? ""
                }).ToList();

                ListTransfers.ItemsSource = items;
            }
        }

        /// <summary>
        /// Uses 1024-based steps and picks the unit of the first bound not reached: 1023 gives
        /// "1023 B", 1536 gives "1.5 KB", 5242880 gives "5 MB", and 3221225472 gives "3 GB" with up
        /// to two decimals. The int products stay below int.MaxValue, so the comparisons do not
        /// overflow.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):0.#} MB";
            return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.##} GB";
        }

        // Browse firmware file
        private async void BtnBrowseCommandFile_Click(object sender, RoutedEventArgs e)
        {
            // Requires an existing serve folder, because Browse starts there and the chosen file
            // has to end up inside it. A file already under the folder is entered as its path
            // relative to the folder. A file from elsewhere can be copied into the folder's top
            // level under its own name. Every exception, including a failed copy, ends in one
            // warning dialog; this matters because an async void handler has no caller that could
            // catch it.
            try
            {
                string root = TxtRootFolder.Text?.Trim() ?? "";
                if (root.Length == 0 || !Directory.Exists(root))
                {
                    ThemedMessageBox.Show(
                        "Choose your serve folder first (above). The file has to be inside it, and Browse starts there.",
                        "File Server",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var dlg = new OpenFileDialog
                {
                    Title = "Pick the file the device will transfer",
                    InitialDirectory = root,
                    CheckFileExists = true,
                    Multiselect = false
                };
                // Cancel or an empty file name leaves the command file box as it was.
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;

                // The command file box holds a path relative to the serve folder, so a
                // file picked anywhere on the machine has to be copied in first.
                if (FileServerPathHelper.TryGetServeRelativePath(root, dlg.FileName, out var relative))
                {
                    TxtCommandFile.Text = relative;
                    return;
                }

                string chosen = dlg.FileName;
                string leaf = Path.GetFileName(chosen);
                // Only the leaf name is kept, so an outside file is always copied into the top of
                // the serve folder and never into a subfolder.
                string target = Path.Combine(root, leaf);

                var copy = ThemedMessageBox.Show(
                    $"The file server can only serve files inside your serve folder:\n{root}\n\n\"{leaf}\" is somewhere else. Copy it into the serve folder now?",
                    "File Server",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (copy != MessageBoxResult.Yes) return;

                bool overwrite = false;
                if (File.Exists(target))
                {
                    var replace = ThemedMessageBox.Show(
                        $"\"{leaf}\" already exists in the serve folder. Replace it with this file?",
                        "File Server",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (replace != MessageBoxResult.Yes)
                    {
                        // Refusing to replace still points the command at the file of that name
                        // already in the folder.
                        TxtCommandFile.Text = leaf;
                        return;
                    }
                    overwrite = true;
                }

                (MainWindow.Instance as dynamic)?.SetBusy(true, $"Copying {leaf} into the serve folder...");
                try
                {
                    // The copy runs on the thread pool so the window stays responsive; overwrite
                    // is true only after the user agreed to replace. The busy indicator is cleared
                    // in finally whether or not the copy succeeds.
                    await Task.Run(() => File.Copy(chosen, target, overwrite));
                    TxtCommandFile.Text = leaf;
                }
                finally
                {
                    (MainWindow.Instance as dynamic)?.SetBusy(false);
                }
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(
                    "Could not use that file:\n" + ex.Message,
                    "File Server",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        // Expand/shrink the Recent Transfers list. The button and the grip both just
        // set the list's MaxHeight; the button jumps between the two presets.
        private void BtnExpandTransfers_Click(object sender, RoutedEventArgs e)
        {
            // The flag is true when the list is below the expanded preset, and the 1 pixel
            // tolerance treats 639.5 as already expanded. For example, 220 goes to 640 with the
            // label "Shrink", 640 goes back to 220 with "Expand", and a dragged height of 900 also
            // goes back to 220.
            bool expanded = ListTransfers.MaxHeight < (TransfersExpandedHeight - 1);
            ListTransfers.MaxHeight = expanded ? TransfersExpandedHeight : TransfersCollapsedHeight;
            BtnExpandTransfers.Content = expanded ? "Shrink" : "Expand";
        }

        // Drag the handle under the list to resize it, down for more rows or up to tuck
        // it away. DragDelta only reports the movement, so the current height is added
        // to it; the Expand/Shrink label follows whether the list is at least at the
        // expanded preset.
        private void TransfersResizeGrip_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // A collapsed or unmeasured list has ActualHeight 0, so the base is raised to 120
            // before the drag is added. For example, 200 dragged down by 50 gives 250 with the
            // label "Expand", and any drag past 1200 is capped there.
            double current = Math.Max(ListTransfers.ActualHeight, TransfersMinHeight);
            ListTransfers.MaxHeight = Math.Min(TransfersMaxHeight,
                Math.Max(TransfersMinHeight, current + e.VerticalChange));
            BtnExpandTransfers.Content = ListTransfers.MaxHeight >= (TransfersExpandedHeight - 1)
                ? "Shrink" : "Expand";
        }

        // ==========================================
        // IPv4 ADAPTER CHOOSER AND FORM EVENT HANDLERS
        // ==========================================
        public async void RefreshAdaptersList()
        {
            // Does nothing while serving, so the combo cannot change under a bound session. It
            // reads and filters adapters on the thread pool, then rebuilds the combo and
            // _cachedAdapters together so their indices line up, reselects the previous adapter by
            // name, and validates. A failed scan leaves the old list in place. The method is
            // public so other code can ask for a rescan.
            if (FileServerService.Instance.IsRunning) return;

            int generation = ++_refreshGeneration;
            // The previous choice is captured before the await because clearing the combo items
            // below raises SelectionChanged, which resets _selectedAdapterName to null.
            string? previousSelection = _selectedAdapterName ?? (ComboAdapters.SelectedItem as string);

            (MainWindow.Instance as dynamic)?.SetBusy(true, "Reading network adapters...");
            IReadOnlyList<AdapterFacts> snap;
            try
            {
                snap = await Task.Run(() =>
                {
                    return AdapterEligibility.Candidates(AdapterEligibility.SnapshotAll(), AppMode.AllowVirtualNicsForDhcp);
                });
            }
            catch
            {
                // Background error silenced
                return;
            }
            finally
            {
                (MainWindow.Instance as dynamic)?.SetBusy(false);
            }

            // A newer refresh, or a start during the scan, makes this result stale. For example,
            // if refreshes 3 and 4 overlap and 3 finishes last, 3 sees generation 4 and returns
            // without touching the combo.
            if (generation != _refreshGeneration || FileServerService.Instance.IsRunning) return;

            _cachedAdapters = snap;
            ComboAdapters.Items.Clear();

            foreach (var a in snap)
            {
                string ipStr = a.PrimaryAddress?.Item1?.ToString() ?? "No IPv4";
                string statusStr = a.IsUp ? "Up" : "Cable unplugged";
                // Each entry reads "name (address - Up)" or "name (No IPv4 - Cable unplugged)";
                // only the order of the entries, not their text, is used to map back to adapters.
                ComboAdapters.Items.Add($"{a.Name} ({ipStr} - {statusStr})");
            }

            if (ComboAdapters.Items.Count > 0)
            {
                int targetIndex = -1;
                // The name comparison ignores case; when nothing matches, or there was no previous
                // choice, the first adapter is selected.
                if (!string.IsNullOrEmpty(previousSelection))
                {
                    for (int i = 0; i < snap.Count; i++)
                    {
                        if (string.Equals(snap[i].Name, previousSelection, StringComparison.OrdinalIgnoreCase))
                        {
                            targetIndex = i;
                            break;
                        }
                    }
                }

                ComboAdapters.SelectedIndex = targetIndex >= 0 ? targetIndex : 0;
            }

            ValidateCurrentForm();
        }

        /// <summary>
        /// Maps the combo index straight into _cachedAdapters; an index of -1 or one past the
        /// cached list gives null, which the checks below treat as no adapter.
        /// </summary>
        private AdapterFacts? GetSelectedAdapterFacts()
        {
            if (ComboAdapters.SelectedIndex >= 0 && ComboAdapters.SelectedIndex < _cachedAdapters.Count)
            {
                return _cachedAdapters[ComboAdapters.SelectedIndex];
            }
            return null;
        }

        /// <summary>
        /// Records the chosen name for later refreshes and hides any earlier start error, since it
        /// may concern the old adapter. This handler also runs while _suppressValidation is set,
        /// for example when ApplyProfile picks an adapter; ValidateCurrentForm then returns early,
        /// and ApplyProfile validates afterwards.
        /// </summary>
        private void ComboAdapters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_formReady) return;

            var selected = GetSelectedAdapterFacts();
            _selectedAdapterName = selected?.Name;
            PanelArmError.Visibility = Visibility.Collapsed;

            ValidateCurrentForm();
            UpdateCommandOutput();
        }

        private void BtnRefreshAdapters_Click(object sender, RoutedEventArgs e)
        {
            RefreshAdaptersList();
        }

        /// <summary>
        /// Text inputs restart the debounce timer instead of validating on each keystroke, because
        /// every pass runs the folder validator and the form helper.
        /// </summary>
        private void TxtRootFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_formReady || _suppressValidation) return;
            _formValidationTimer.Stop();
            _formValidationTimer.Start();
        }

        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens in the typed folder if it exists, otherwise at the root of C:.
            // Choosing a folder sets the text box, which restarts the debounce through
            // TextChanged.
            var dialog = new OpenFolderDialog
            {
                Title = "Select Folder to Serve",
                InitialDirectory = Directory.Exists(TxtRootFolder.Text) ? TxtRootFolder.Text : "C:\\"
            };

            if (dialog.ShowDialog() == true)
            {
                TxtRootFolder.Text = dialog.FolderName;
            }
        }

        private void BtnUseSuggestedFolder_Click(object sender, RoutedEventArgs e)
        {
            // EnsureSuggestedFolder returns the folder path, or null with an error message; the
            // button label is refreshed either way because the folder may exist now.
            var path = FileServerService.EnsureSuggestedFolder(out var error);
            if (path != null)
            {
                TxtRootFolder.Text = path;
            }
            else
            {
                ThemedMessageBox.Show("Could not create suggested folder:\n" + error, "File Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            RefreshSuggestedFolderButton();
        }

        private void RefreshSuggestedFolderButton()
        {
            // The label reads "Use <path>" when the folder exists and "Create <path>" when it does
            // not.
            bool exists = Directory.Exists(FileServerService.SuggestedRootFolder);
            BtnUseSuggestedFolder.Content = (exists ? "Use " : "Create ") + FileServerService.SuggestedRootFolder;
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var path = TxtRootFolder.Text.Trim();
            if (Directory.Exists(path))
            {
                try
                {
                    // Shell execute opens the folder in the default file browser; a folder that
                    // does not exist is reported instead of started.
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show("Could not open folder:\n" + ex.Message, "File Server", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                ThemedMessageBox.Show("Folder does not exist:\n" + path, "File Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void TxtClientAllow_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_formReady || _suppressValidation) return;
            _formValidationTimer.Stop();
            _formValidationTimer.Start();
        }

        /// <summary>
        /// Shared by the checkboxes and the session limit combo, which go through the same debounce
        /// as typing, so a burst of clicks validates only once.
        /// </summary>
        private void OnFormInputChanged(object sender, RoutedEventArgs e)
        {
            if (!_formReady || _suppressValidation) return;
            _formValidationTimer.Stop();
            _formValidationTimer.Start();
        }

        /// <summary>
        /// Shows per-field feedback in four steps, then asks FileServerFormHelper.ValidateForm for
        /// the overall verdict; its first error becomes the reason shown under a disabled Start
        /// button. The per-field messages only inform, and only the helper's verdict enables Start.
        /// The Start button is left alone while serving, because UpdateUiFromServiceState has
        /// hidden it.
        /// </summary>
        private void ValidateCurrentForm()
        {
            if (!_formReady || _suppressValidation) return;

            var selected = GetSelectedAdapterFacts();
            string? adapterName = selected?.Name;

            var ip = selected?.PrimaryAddress?.Item1;
            var mask = selected?.PrimaryAddress?.Item2;

            // 1. Interface Candidate Warnings/Problems
            if (selected != null)
            {
                var probs = FileServerEligibility.Problems(selected);
                var warns = FileServerEligibility.Warnings(selected);

                // Blocking problems and advisory warnings are shown together in one list, with the
                // problems first.
                var all = probs.Concat(warns).ToList();
                if (all.Count > 0)
                {
                    TxtAdapterFeedback.Text = string.Join("\n", all);
                    TxtAdapterFeedback.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtAdapterFeedback.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                TxtAdapterFeedback.Text = "No wired Ethernet adapter selected.";
                TxtAdapterFeedback.Visibility = Visibility.Visible;
            }

            // 2. Serve Folder Validator
            string rawRoot = TxtRootFolder.Text.Trim();
            if (!string.IsNullOrEmpty(rawRoot))
            {
                // An empty folder gets its own message without calling the validator. A non-empty
                // folder gets both the validity check and the cloud sync check, which are
                // independent, so a valid synced folder shows only the warning.
                var (rootValid, rootErr) = ServeRootValidator.Validate(rawRoot);
                if (!rootValid)
                {
                    TxtFolderError.Text = rootErr;
                    TxtFolderError.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtFolderError.Visibility = Visibility.Collapsed;
                }

                // Cloud sync warnings
                if (ServeRootValidator.IsCloudSynced(rawRoot))
                {
                    BorderCloudSyncWarning.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderCloudSyncWarning.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                TxtFolderError.Text = "Choose a folder to serve.";
                TxtFolderError.Visibility = Visibility.Visible;
                BorderCloudSyncWarning.Visibility = Visibility.Collapsed;
            }

            // 3. Client Allow List Validator
            string allowText = TxtClientAllow.Text.Trim();
            // The allow list can only be checked against an adapter that has an IPv4 address and
            // mask; without them, or with empty text, no list error is shown. The parsed list is
            // thrown away, and only the error text is used.
            if (!string.IsNullOrEmpty(allowText) && ip != null && mask != null)
            {
                if (!ClientAllowList.TryParse(allowText, ip, mask, out _, out string? listErr))
                {
                    TxtClientAllowError.Text = listErr;
                    TxtClientAllowError.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtClientAllowError.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                TxtClientAllowError.Visibility = Visibility.Collapsed;
            }

            // 4. Backend Form Helper run for Start button enable state
            int sessionMinutes = 60;
            // The session length falls back to 60 minutes unless the selected item is a
            // ComboBoxItem whose Tag parses as an integer.
            if (ComboSessionLimit.SelectedItem is ComboBoxItem sli && int.TryParse(sli.Tag?.ToString(), out int sm))
            {
                sessionMinutes = sm;
            }

            // The built settings are thrown away here; BtnStart_Click runs the same check again to
            // get them.
            bool isValid = FileServerFormHelper.ValidateForm(
                adapterName, ip, mask, rawRoot,
                ChkEnableTftp.IsChecked ?? false,
                ChkEnableFtp.IsChecked ?? false,
                ChkAllowUploads.IsChecked ?? false,
                allowText,
                ChkAllowDhcpLeased.IsChecked ?? false,
                sessionMinutes,
                out _,
                out string? firstError);

            if (!FileServerService.Instance.IsRunning)
            {
                BtnStart.IsEnabled = isValid;
                if (!isValid)
                {
                    TxtStartDisabledReason.Text = firstError;
                    TxtStartDisabledReason.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtStartDisabledReason.Visibility = Visibility.Collapsed;
                }
            }
        }

        // ==========================================
        // BUTTON ACTIONS
        // ==========================================
        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // The license gate comes before any validation, so an unlicensed click only shows the
            // upgrade prompt.
            if (FeatureGates.FileServerRequiresPro && !LicenseManager.IsPro)
            {
                LicenseManager.ShowUpgradePrompt("File Server");
                return;
            }

            var selected = GetSelectedAdapterFacts();
            string rawRoot = TxtRootFolder.Text.Trim();

            int sessionMinutes = 60;
            if (ComboSessionLimit.SelectedItem is ComboBoxItem sli && int.TryParse(sli.Tag?.ToString(), out int sm))
            {
                sessionMinutes = sm;
            }

            string? adapterName = selected?.Name;
            var ip = selected?.PrimaryAddress?.Item1;
            var mask = selected?.PrimaryAddress?.Item2;

            // The form is checked again here because the debounced check may not have run since
            // the last edit. A failure, or null settings, shows the error in the arm panel without
            // starting.
            if (!FileServerFormHelper.ValidateForm(
                adapterName, ip, mask, rawRoot,
                ChkEnableTftp.IsChecked ?? false,
                ChkEnableFtp.IsChecked ?? false,
                ChkAllowUploads.IsChecked ?? false,
                TxtClientAllow.Text.Trim(),
                ChkAllowDhcpLeased.IsChecked ?? false,
                sessionMinutes,
                out FileServerSettings? settings,
                out string? errorMsg) || settings == null)
            {
                TxtArmError.Text = errorMsg;
                PanelArmError.Visibility = Visibility.Visible;
                return;
            }

            // The old error and warning panels are cleared before arming so only this attempt's
            // results show. The busy indicator is cleared in finally even if arming throws.
            PanelArmError.Visibility = Visibility.Collapsed;
            PanelArmWarnings.Visibility = Visibility.Collapsed;
            (MainWindow.Instance as dynamic)?.SetBusy(true, "Starting File Server...");
            try
            {
                var result = await FileServerService.Instance.ArmAsync(settings);

                // A failed arm shows the service's message. The buttons and status switch only
                // when the service raises PropertyChanged.
                if (!result.Ok)
                {
                    TxtArmError.Text = result.Message;
                    PanelArmError.Visibility = Visibility.Visible;
                }
                else
                {
                    // save as last used
                    var lastUsed = FileServerFormHelper.CreateProfileFromForm(
                        "Last used", settings.AdapterName, settings.RootFolder,
                        settings.EnableTftp, settings.EnableFtp, settings.AllowUploads,
                        settings.ClientAllowText, settings.AllowDhcpLeasedDevice, sessionMinutes);
                    // On success the started configuration becomes the "Last used" profile. It is
                    // built from the validated settings rather than the raw text boxes, with the
                    // session length taken from the combo.
                    _profileStore.SaveLastUsed(lastUsed);
                    // Starting the clock here gives the no-device hint its full 60 seconds from
                    // this start.
                    _runningSinceUtc = DateTime.UtcNow;
                }
            }
            finally
            {
                (MainWindow.Instance as dynamic)?.SetBusy(false);
            }
        }

        /// <summary>
        /// The reason string goes to the service. The form is unlocked, and the adapter list read
        /// again, when the service reports IsRunning as false.
        /// </summary>
        private async void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            (MainWindow.Instance as dynamic)?.SetBusy(true, "Stopping File Server...");
            try
            {
                await FileServerService.Instance.DisarmAsync("Stopped by user from File Server tool.");
            }
            finally
            {
                (MainWindow.Instance as dynamic)?.SetBusy(false);
            }
        }

        /// <summary>
        /// Shows an informational notice telling the user to re-arm with a longer limit; nothing is
        /// sent to the service.
        /// </summary>
        private void BtnExtendSession_Click(object sender, RoutedEventArgs e)
        {
            NotificationService.Instance.Show(
                "File Server Session",
                "Session is actively running. Re-arm with a longer limit if needed for multi-hour tasks.",
                Models.NotificationType.Info,
                null);
        }

        /// <summary>
        /// Copies with the flag that keeps the text on the clipboard after the app exits. Clipboard
        /// errors, such as another process holding it open, are ignored.
        /// </summary>
        private void BtnCopyFtpUser_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetDataObject(TxtFtpUser.Text, true);
            }
            catch { }
        }

        /// <summary>
        /// An empty password or the "--" placeholder copies nothing. The password is placed without
        /// the flag that keeps data after exit. A two minute timer then clears the clipboard only
        /// if it still holds exactly this password, so anything copied later survives.
        /// </summary>
        private void BtnCopyFtpPass_Click(object sender, RoutedEventArgs e)
        {
            string pass = TxtFtpPassword.Text;
            if (string.IsNullOrEmpty(pass) || pass == "--") return;

            try
            {
                Clipboard.SetDataObject(pass, false);
                NotificationService.Instance.Show("Password Copied", "FTP password copied. It will be cleared from the clipboard in 2 minutes.", Models.NotificationType.Info, null);

                // A second copy replaces the pending timer, so the two minutes restart from the
                // latest copy.
                _clipboardClearTimer?.Stop();
                _clipboardClearTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
                _clipboardClearTimer.Tick += (s, ev) =>
                {
                    _clipboardClearTimer?.Stop();
                    _clipboardClearTimer = null;
                    try
                    {
                        if (Clipboard.ContainsText() && Clipboard.GetText() == pass)
                        {
                            Clipboard.Clear();
                        }
                    }
                    catch { }
                };
                _clipboardClearTimer.Start();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show("Could not copy password:\n" + ex.Message, "File Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ==========================================
        // PRESETS PROFILES AND LAST USED SAVE
        // ==========================================
        private void InitializeProfilesAndForm()
        {
            // LastUsed is read here only to choose which entry to select; PopulateProfilesCombo
            // reads it again to build the list.
            var lastUsed = _profileStore.LastUsed();
            PopulateProfilesCombo(lastUsed != null ? "Last used" : "Default");
        }

        /// <summary>
        /// Rebuilds the list as "Default", then "Last used" if one is stored, then the saved names
        /// in the store's order. Suppression covers the clear and the refill, so selection changes
        /// in between are ignored. A name that is not found falls back to "Default" at index 0.
        /// </summary>
        private void PopulateProfilesCombo(string selectName)
        {
            _suppressValidation = true;
            ComboProfiles.Items.Clear();
            ComboProfiles.Items.Add("Default");

            var last = _profileStore.LastUsed();
            if (last != null)
            {
                ComboProfiles.Items.Add("Last used");
            }

            var list = _profileStore.List();
            foreach (var p in list)
            {
                ComboProfiles.Items.Add(p.Name);
            }

            int index = -1;
            if (!string.IsNullOrEmpty(selectName))
            {
                for (int i = 0; i < ComboProfiles.Items.Count; i++)
                {
                    if (string.Equals(ComboProfiles.Items[i]?.ToString(), selectName, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }
            }

            // Suppression is lifted before selecting. After Clear the selection is -1, so setting
            // any index raises SelectionChanged and applies that profile's values.
            _suppressValidation = false;
            ComboProfiles.SelectedIndex = index >= 0 ? index : 0;
            UpdateProfileButtonsState();
        }

        /// <summary>
        /// Applies the selected entry. "Default" uses a fresh default profile; "Last used" and
        /// named profiles are looked up again in the store by case-insensitive name, and a name the
        /// store no longer has changes nothing.
        /// </summary>
        private void ComboProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_formReady || _suppressValidation) return;

            string? selectedName = ComboProfiles.SelectedItem as string;
            if (string.IsNullOrEmpty(selectedName)) return;

            UpdateProfileButtonsState();

            if (string.Equals(selectedName, "Default", StringComparison.OrdinalIgnoreCase))
            {
                ApplyProfile(FileServerFormHelper.CreateDefaultProfile());
                return;
            }
            else if (string.Equals(selectedName, "Last used", StringComparison.OrdinalIgnoreCase))
            {
                var last = _profileStore.LastUsed();
                if (last != null) ApplyProfile(last);
            }
            else
            {
                var p = _profileStore.List().FirstOrDefault(x => string.Equals(x.Name, selectedName, StringComparison.OrdinalIgnoreCase));
                if (p != null) ApplyProfile(p);
            }
        }

        /// <summary>
        /// Writes every field with suppression on, so each setter's change event is ignored, then
        /// validates and rebuilds the command once. A session length with no matching combo item,
        /// or an adapter missing from the cached list, leaves that control's current selection as
        /// it was.
        /// </summary>
        private void ApplyProfile(FileServerProfile p)
        {
            _suppressValidation = true;
            TxtRootFolder.Text = p.RootFolder;
            ChkEnableTftp.IsChecked = p.EnableTftp;
            ChkEnableFtp.IsChecked = p.EnableFtp;
            ChkAllowUploads.IsChecked = p.AllowUploads;
            TxtClientAllow.Text = p.ClientAllowText;
            ChkAllowDhcpLeased.IsChecked = p.AllowDhcpLeasedDevice;

            for (int i = 0; i < ComboSessionLimit.Items.Count; i++)
            {
                if (ComboSessionLimit.Items[i] is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out int val))
                {
                    if (val == p.SessionMinutes)
                    {
                        ComboSessionLimit.SelectedIndex = i;
                        break;
                    }
                }
            }

            // Adapters are matched against the cached list because the combo entries carry extra
            // text; with an empty cache the adapter selection is not touched.
            if (!string.IsNullOrEmpty(p.AdapterName) && _cachedAdapters.Count > 0)
            {
                for (int i = 0; i < _cachedAdapters.Count; i++)
                {
                    if (string.Equals(_cachedAdapters[i].Name, p.AdapterName, StringComparison.OrdinalIgnoreCase))
                    {
                        ComboAdapters.SelectedIndex = i;
                        break;
                    }
                }
            }

            _suppressValidation = false;
            ValidateCurrentForm();
            UpdateCommandOutput();
        }

        /// <summary>
        /// Only user-saved profiles can be deleted, since "Default" and "Last used" are built in.
        /// Both buttons are off while serving, because the form is locked then.
        /// </summary>
        private void UpdateProfileButtonsState()
        {
            string? selected = ComboProfiles.SelectedItem as string;
            bool isUser = !string.IsNullOrEmpty(selected)
                && !string.Equals(selected, "Default", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(selected, "Last used", StringComparison.OrdinalIgnoreCase);

            BtnDeleteProfile.IsEnabled = isUser && !FileServerService.Instance.IsRunning;
            BtnSaveProfile.IsEnabled = !FileServerService.Instance.IsRunning;
        }

        /// <summary>
        /// The dialog suggests the current profile's name, or an empty name for the built-in
        /// entries, so resaving a user profile is one click. Unlike "Last used", this profile is
        /// built from the raw form text rather than validated settings. Save returns an error
        /// message, or null on success.
        /// </summary>
        private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            string? selected = ComboProfiles.SelectedItem as string;
            if (string.Equals(selected, "Default", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(selected, "Last used", StringComparison.OrdinalIgnoreCase)) selected = "";

            var dlg = new InputDialog("Save File Server Profile As:", selected ?? "")
            {
                Owner = Window.GetWindow(this)
            };

            if (dlg.ShowDialog() == true)
            {
                string name = dlg.InputText.Trim();

                int sessionMinutes = 60;
                if (ComboSessionLimit.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out int m))
                {
                    sessionMinutes = m;
                }

                var selectedAdapter = GetSelectedAdapterFacts();
                var newProfile = FileServerFormHelper.CreateProfileFromForm(
                    name,
                    selectedAdapter?.Name,
                    TxtRootFolder.Text,
                    ChkEnableTftp.IsChecked ?? false,
                    ChkEnableFtp.IsChecked ?? false,
                    ChkAllowUploads.IsChecked ?? false,
                    TxtClientAllow.Text,
                    ChkAllowDhcpLeased.IsChecked ?? false,
                    sessionMinutes);

                var saveErr = _profileStore.Save(newProfile);
                if (saveErr != null)
                {
                    ThemedMessageBox.Show(saveErr, "Save Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Rebuilding the combo selects the new name, which applies the just-saved profile
                // to the form again.
                PopulateProfilesCombo(newProfile.Name);
            }
        }

        /// <summary>
        /// Built-in entries are ignored. After confirmation the combo is rebuilt on "Default", and
        /// selecting it applies the default values to the form.
        /// </summary>
        private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            string? selected = ComboProfiles.SelectedItem as string;
            if (string.IsNullOrEmpty(selected) ||
                string.Equals(selected, "Default", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(selected, "Last used", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var confirm = ThemedMessageBox.Show(
                $"Delete file server profile '{selected}'?",
                "Delete Profile",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm == MessageBoxResult.Yes)
            {
                _profileStore.Delete(selected);
                PopulateProfilesCombo("Default");
            }
        }

        // ==========================================
        // COMMAND HELPER AND PRESETS
        // ==========================================
        private void PopulateCommandPresets()
        {
            // The combo is bound to the helper's preset list and shows each Title; selecting the
            // first preset raises SelectionChanged, which fills in the rest.
            ComboCommandPresets.ItemsSource = FileServerCommandHelper.Presets;
            ComboCommandPresets.DisplayMemberPath = nameof(CommandPresetItem.Title);
            if (ComboCommandPresets.Items.Count > 0)
            {
                ComboCommandPresets.SelectedIndex = 0;
            }
        }

        private void ComboCommandPresets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_formReady) return;

            if (ComboCommandPresets.SelectedItem is CommandPresetItem item)
            {
                TxtCommandPresetDesc.Text = item.Description;

                // Set default placeholder file if empty or was a default placeholder
                if (string.IsNullOrEmpty(TxtCommandFile.Text) ||
                    FileServerCommandHelper.Presets.Any(p => p.DefaultFilePlaceholder == TxtCommandFile.Text))
                {
                    TxtCommandFile.Text = item.DefaultFilePlaceholder;
                }

                UpdateCommandOutput();
            }
        }

        /// <summary>
        /// The command text is rebuilt on every keystroke, without the debounce used for the form.
        /// </summary>
        private void TxtCommandFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_formReady) return;
            UpdateCommandOutput();
        }

        /// <summary>
        /// The address comes from the running server's bound IP, else the selected adapter's IPv4
        /// address, else the "&lt;server-ip&gt;" placeholder. The user falls back to "nwtech" and
        /// the password to a placeholder, so a command can be prepared before the server starts.
        /// Without a selected preset, nothing changes.
        /// </summary>
        private void UpdateCommandOutput()
        {
            if (!(ComboCommandPresets.SelectedItem is CommandPresetItem item)) return;

            var fs = FileServerService.Instance;
            string ip = fs.BindIp?.ToString() ?? GetSelectedAdapterFacts()?.PrimaryAddress?.Item1?.ToString() ?? "<server-ip>";
            string user = fs.FtpUser ?? "nwtech";
            string pass = fs.FtpPassword ?? "<ftp-password>";

            TxtCommandOutput.Text = FileServerCommandHelper.GenerateCommand(item.Preset, ip, TxtCommandFile.Text, user, pass);
        }

        /// <summary>
        /// Copies with the flag that keeps the text after exit; success shows a notification and
        /// failure a warning dialog.
        /// </summary>
        private void BtnCopyCommand_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetDataObject(TxtCommandOutput.Text, true);
                NotificationService.Instance.Show("Command Copied", "CLI commands copied to clipboard.", Models.NotificationType.Success, null);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show("Could not copy to clipboard:\n" + ex.Message, "File Server", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
