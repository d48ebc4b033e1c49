/*
 * Scans a subnet or address list for devices and shows them as rows, then offers wake, remote
 * desktop, SSH, ping and copy actions on the selection. BtnScan_Click drives the whole scan in
 * four progress steps: ping and SendARP in batches with an `arp -a` fallback, a slower ping of the
 * quiet addresses plus a recheck of remembered devices, then row building, name lookups and vendor
 * lookups. The Scan and Stop buttons' visibility doubles as the "scan running" flag that other
 * handlers read, _scanCts carries cancellation from Stop or Escape, and _resetPending defers a
 * visit reset until the running scan unwinds. Loaded and Unloaded manage the subscription that
 * keeps the address box in step with the IP Editor's active adapter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views
{
    public partial class LanScannerCard : UserControl
    {
        /// <summary>
        /// One bound row of the results list. Each setter raises PropertyChanged only when the
        /// value really changes, so the names and vendor phases can overwrite a row in place and
        /// the ListView redraws just that cell.
        /// </summary>
        public class LanHostInfo : INotifyPropertyChanged
        {
            /// <summary>
            /// Rows start with an empty IP and vendor, and "Unknown" hostname and MAC. Other code
            /// compares against the literal "Unknown" to tell a missing value from a real one.
            /// </summary>
            private string _ip = "";
            private string _hostname = "Unknown";
            private string _mac = "Unknown";
            private string _vendor = "";

            public string IP
            {
                get => _ip;
                set { if (_ip != value) { _ip = value; OnPropertyChanged(nameof(IP)); } }
            }
            public string Hostname
            {
                get => _hostname;
                set { if (_hostname != value) { _hostname = value; OnPropertyChanged(nameof(Hostname)); } }
            }
            public string MAC
            {
                get => _mac;
                set { if (_mac != value) { _mac = value; OnPropertyChanged(nameof(MAC)); } }
            }
            public string Vendor
            {
                get => _vendor;
                set { if (_vendor != value) { _vendor = value; OnPropertyChanged(nameof(Vendor)); } }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// Raised on whichever thread runs the setter. The names phase marshals its writes to
            /// the UI thread with Dispatcher.Invoke before setting Hostname.
            /// </summary>
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }



        /// <summary>Narrows the address box on Panel &gt; Tools compact rows.</summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(LanScannerCard),
                new PropertyMetadata(false, (d, e) => ((LanScannerCard)d).ApplyAddressBoxWidth()));


        /// <summary>
        /// Runs from the IsCompact change callback. The null check covers a call made before
        /// InitializeComponent has created the box.
        /// </summary>
        private void ApplyAddressBoxWidth()
        {
            // Compact rows get half the normal width, 170 rather than 340.
            if (TxtSubnet != null) TxtSubnet.Width = IsCompact ? 170 : 340;
        }

        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        /// <summary>
        /// Raised by the Back button. The card does not navigate itself; whoever hosts it decides
        /// what Back means.
        /// </summary>
        public event EventHandler? BackRequested;
        /// <summary>
        /// The ItemsSource of LstHosts. In the shown code every Clear and Add runs on the UI
        /// thread, because BtnScan_Click resumes there after each await.
        /// </summary>
        private readonly ObservableCollection<LanHostInfo> _hosts = new ObservableCollection<LanHostInfo>();

        // The subnet we last auto filled into the box. Tracking it lets us tell an untouched
        // box apart from one the user actually edited, so an adapter change can refresh it without
        // ever wiping something the user typed.
        private string _autoFilledSubnet = "";

        public LanScannerCard()
        {
            InitializeComponent();
            // The binding is set once here. Later scans only clear and refill this same
            // collection, so the view never needs rebinding.
            LstHosts.ItemsSource = _hosts;
            Loaded += LanScannerCard_Loaded;
            Unloaded += LanScannerCard_Unloaded;
        }
        /// <summary>
        /// A new source is created for each scan. Stop, Escape and ResetForNextVisit cancel
        /// whichever scan is current through it.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        // Set when the user leaves page while a scan still running
        private bool _resetPending;

        // Called when the tools panel shows this card again, so the next visit starts clean.
        public void ResetForNextVisit()
        {
            // Compact cards keep their results and address box across visits. Only the full-size
            // card is reset.
            if (IsCompact) return;
            // A visible Stop button means BtnScan_Click is still running. Clearing _hosts
            // underneath it would race the scan, so the reset is handed to that scan's finally
            // block instead.
            if (BtnStop.Visibility == Visibility.Visible)
            {
                _resetPending = true;
                _scanCts?.Cancel();
            }
            else
            {
                // No scan is running, so the reset can happen right away.
                ClearForNextVisit();
            }
        }

        /// <summary>
        /// Returns the card to its idle look: empty list, default texts and a freshly detected
        /// subnet. Clearing _resetPending here stops a deferred reset from firing a second time.
        /// </summary>
        private void ClearForNextVisit()
        {
            _resetPending = false;
            _hosts.Clear();
            TxtStatus.Text = "Ready to scan";
            TxtSummary.Text = "0 hosts found";
            // A fresh visit is a chance to pick up the user's new active adapter, then the one the app
            // is running on, then a private range.
            FillDefaultSubnet();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Runs before the context menu opens, so ContextMenuOpening sees the right selection
        /// count. The loop walks up the visual tree from the clicked element until it reaches the
        /// row container.
        /// </summary>
        private void LstHosts_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            while (source != null && !(source is ListViewItem))
            {
                source = VisualTreeHelper.GetParent(source);
            }

            if (source is ListViewItem item)
            {
                // Right-clicking a row that is already part of a multi-selection keeps the whole
                // selection, so the multi-row menu acts on all of them. Right-clicking an
                // unselected row replaces the selection with just that row.
                if (!item.IsSelected)
                {
                    LstHosts.SelectedItems.Clear();
                    item.IsSelected = true;
                }
            }
            else
            {
                // A click on empty space clears the selection. ContextMenuOpening then counts zero
                // rows and suppresses the menu.
                LstHosts.SelectedItems.Clear();
            }
        }

        private void TxtSubnet_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter only starts a scan while the Scan button is visible, so pressing it during
                // a scan does not launch a second one.
                if (BtnScan.Visibility == Visibility.Visible)
                {
                    BtnScan_Click(BtnScan, new RoutedEventArgs());
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape && BtnStop.Visibility == Visibility.Visible)
            {
                BtnStop_Click(BtnStop, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ctrl+C copies every selected row as tab-separated lines, the same text as Copy rows. The
        /// key is marked handled even with nothing selected, so the ListView's own copy handling
        /// never runs.
        /// </summary>
        private void LstHosts_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                var selected = LstHosts.SelectedItems.OfType<LanHostInfo>().ToList();
                if (selected.Count > 0)
                {
                    SetClipboardText(string.Join(Environment.NewLine, selected.Select(FormatHostRow)));
                }
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && BtnStop.Visibility == Visibility.Visible)
            {
                BtnStop_Click(BtnStop, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        // Use the single row menu or the multi select menu depending on how many rows are selected,
        // and adjust their items to the current selection.
        private void LstHosts_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is chosen here rather than in XAML. Both menus are resources, and whichever
            // one is assigned to LstHosts.ContextMenu is what WPF shows.
            int count = LstHosts.SelectedItems.Count;
            if (count == 0)
            {
                // Marking the event handled cancels the menu when no row is selected.
                e.Handled = true;
                return;
            }

            if (count == 1)
            {
                if (TryFindResource("HostRowContextMenu") is ContextMenu single)
                {
                    var selectedHost = LstHosts.SelectedItem as LanHostInfo;
                    // A hostname of "Unknown" or blank is a placeholder, so Copy hostname is
                    // disabled for it. MnuCopyHostname_Click applies the same test again.
                    bool hasHostname = selectedHost != null
                        && !string.IsNullOrWhiteSpace(selectedHost.Hostname)
                        && !selectedHost.Hostname.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
                    foreach (var child in single.Items)
                    {
                        if (child is MenuItem top && top.Header?.ToString() == "Copy")
                        {
                            foreach (var sub in top.Items)
                            {
                                if (sub is MenuItem subMi && subMi.Header?.ToString() == "Copy hostname")
                                {
                                    subMi.IsEnabled = hasHostname;
                                }
                            }
                        }
                    }
                    // Assigning the menu means GetTargetHost later finds LstHosts as the menu's
                    // PlacementTarget.
                    LstHosts.ContextMenu = single;
                }
                return;
            }

            if (TryFindResource("HostMultiContextMenu") is ContextMenu multi)
            {
                foreach (var child in multi.Items)
                {
                    // The match uses StartsWith because the header is rewritten below. After the
                    // first opening it reads "Wake 3 devices", and that still begins with "Wake".
                    if (child is MenuItem mi && mi.Header?.ToString()?.StartsWith("Wake") == true)
                    {
                        // For example, with 3 rows selected the item reads "Wake 3 devices".
                        mi.Header = $"Wake {count} devices";
                    }
                }
                LstHosts.ContextMenu = multi;
            }
        }

        /// <summary>
        /// Picks the text for the address box. The order is: the last scan target when settings say
        /// to start from "Last", then the IP Editor's active adapter, then the first adapter that
        /// is Up with an IPv4 address, then any adapter with IPv4. A null from DefaultNetwork falls
        /// through to the next source.
        /// </summary>
        private static string DefaultSubnet()
        {
            try
            {
                var configured = SettingsManager.Current;
                // "Last" only wins when a previous target was actually stored. Otherwise detection
                // continues from the adapters.
                if (configured.ScannerStartFrom == "Last" && !string.IsNullOrWhiteSpace(configured.LastScanTarget))
                {
                    return configured.LastScanTarget;
                }

                var active = IpEditorView.ActiveAdapter;
                var fromActive = ScanTargetParser.DefaultNetwork(active?.IPv4, active?.SubnetMask);
                if (fromActive != null) return fromActive;

                var adapters = NetWorks.Helpers.NetworkManager.GetAdapters();
                // An adapter that is Up is preferred. A down adapter that still holds an IPv4
                // address is only used when no Up one exists.
                var up = adapters.FirstOrDefault(a => a.Status == OperationalStatus.Up && !string.IsNullOrEmpty(a.IPv4))
                         ?? adapters.FirstOrDefault(a => !string.IsNullOrEmpty(a.IPv4));
                // The literal /24 range is the last resort, and the catch below returns it too if
                // any lookup throws.
                return ScanTargetParser.DefaultNetwork(up?.IPv4, up?.SubnetMask) ?? "192.168.1.0/24";
            }
            catch { return "192.168.1.0/24"; }
        }

        // Fill the address box with the default subnet and record it as the auto filled value.
        private void FillDefaultSubnet()
        {
            // Box and record are written together. OnActiveAdapterChanged relies on them matching
            // to know the box is still untouched.
            var detected = DefaultSubnet();
            TxtSubnet.Text = detected;
            _autoFilledSubnet = detected;
        }

        // The user switched the active adapter in the IP Editor. If the box still holds the
        // value this card last filled in, refresh it to the new adapter's subnet. A value the user
        // typed themselves is left strictly alone, and a scan that is running is never touched.
        private void OnActiveAdapterChanged(NetworkAdapterInfo adapter)
        {
            // Posts the work to the card's dispatcher, so the controls are only read and written
            // on the UI thread.
            Dispatcher.BeginInvoke(() =>
            {
                // The Scan button is hidden for the whole run of BtnScan_Click, so a hidden button
                // means a scan is in progress.
                if (BtnScan.Visibility != Visibility.Visible) return;   // a scan is in progress
                // Trimmed text is compared with the recorded value. Trailing spaces alone
                // therefore do not count as a user edit.
                if (TxtSubnet.Text.Trim() != _autoFilledSubnet) return; // user edited
                FillDefaultSubnet();
            });
        }

        // Subscribe to adapter changes while this card is on screen, drop it the moment it leaves.
        private void LanScannerCard_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtSubnet.Text) || TxtSubnet.Text.Trim() == _autoFilledSubnet) FillDefaultSubnet();
            // Loaded can fire more than once for the same card. Removing the handler before adding
            // it keeps exactly one subscription to the static event.
            IpEditorView.ActiveAdapterChanged -= OnActiveAdapterChanged;
            IpEditorView.ActiveAdapterChanged += OnActiveAdapterChanged;
        }

        private void LanScannerCard_Unloaded(object sender, RoutedEventArgs e)
        {
            // The event is static, so this removal is what stops the card from receiving adapter
            // changes once it is off screen.
            IpEditorView.ActiveAdapterChanged -= OnActiveAdapterChanged;
        }

        /// <summary>
        /// Runs the whole scan on the UI thread, with the heavy work pushed out to Task.Run and
        /// dedicated threads. Progress runs 0–45 for discovery, 45–55 for quiet pings, 55–60 for
        /// rechecks, 60–90 for names and 90–100 for vendors. Stop cancels through the token, and
        /// the finally block always restores the buttons.
        /// </summary>
        private async void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // Non-Pro users get the upgrade prompt and no scan runs.
            if (!NetWorks.Helpers.LicenseManager.IsPro)
            {
                NetWorks.Helpers.LicenseManager.ShowUpgradePrompt("Subnet LAN Device Scanner");
                return;
            }

            string subnetText = TxtSubnet.Text.Trim();
            if (!ScanTargetParser.TryParse(subnetText, out var targetIps, out string error))
            {
                TxtStatus.Text = error;
                return;
            }

            // The target is stored before scanning begins. The SettingsManager.Save call after
            // discovery persists it together with the device memory.
            SettingsManager.Current.LastScanTarget = subnetText;
            // Old rows are cleared up front. Rows only reappear after discovery finishes, when
            // they are built in one go.
            _hosts.Clear();
            AutoSizeColumns();
            BtnScan.Visibility = Visibility.Collapsed;
            BtnStop.Visibility = Visibility.Visible;
            PrgScan.Visibility = Visibility.Visible;
            PrgScan.Value = 0;
            TxtStatus.Text = "Starting scan...";
            TxtSummary.Text = "0 found so far";
            // A fresh token source for this scan. ResetForNextVisit, Stop and Escape all cancel it
            // through _scanCts.
            _scanCts = new CancellationTokenSource();
            var token = _scanCts.Token;
            MainWindow.Instance?.SetBusy(true, "LAN scan: starting...");

            // Set once the scan ends, so progress updates still queued on the dispatcher
            // do not overwrite the final status
            bool scanFinished = false;
            // Both locals are captured by SafeReportProgress and the lambdas it posts, so they are
            // shared by every worker thread of this scan.
            long lastProgressTick = 0;

            // Called from many background threads. It throttles on Stopwatch ticks, where
            // Stopwatch.Frequency / 10 equals 100 ms, then posts the UI update with BeginInvoke so
            // workers never wait on the UI thread.
            void SafeReportProgress(double percent, string statusText)
            {
                // Example: a report 60 ms after the last one is dropped unless its percent is 100
                // or more. A report 120 ms after the last one goes through and resets the timer.
                long currentTick = Stopwatch.GetTimestamp();
                // Update at most 10 times a second, but always let the final step through so the bar finishes at 100.
                if (percent >= 100 || currentTick - lastProgressTick > Stopwatch.Frequency / 10)
                {
                    lastProgressTick = currentTick;
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // A post that was queued before the scan ended but runs after it must not
                        // overwrite the final status text.
                        if (scanFinished) return;
                        PrgScan.Value = percent;
                        TxtStatus.Text = statusText;
                        TxtSummary.Text = $"{_hosts.Count} found so far";
                        MainWindow.Instance?.SetStatus("LAN scan, " + statusText);
                    }));
                }
            }

            var swTotal = Stopwatch.StartNew();
            var swDiscovery = Stopwatch.StartNew();

            try
            {
                // Each step's percent is derived from a count, e.g. discovery reports done /
                // totalTargets × 45, so 512 of 1024 addresses gives 22.5.
                int totalTargets = targetIps.Count;
                // Maps address text to MAC and collects every address seen alive. Both are written
                // from many threads, hence the concurrent types, and an address may appear more
                // than once in the bag.
                var arpHosts = new ConcurrentDictionary<string, string>();
                var activeHosts = new ConcurrentBag<string>();
                int discoveryDone = 0;

                SafeReportProgress(0, $"Step 1 of 4: Finding devices on the network... 0 of {totalTargets} answered or timed out");

                // Phase 1: Discovery, batched passes so the GUI is not overwhelmed with
                // continuations in one giant Task.Run. Works through /8 ranges or arbitrary IP lists.
                int offset = 0;
                // Example: a /22 target of 1024 addresses is one pass, while 2500 addresses take
                // three passes of 1024, 1024 and 452.
                while (offset < totalTargets)
                {
                    token.ThrowIfCancellationRequested();

                    // Skip/Take re-walks the list from the start on every pass, and 1024 is also
                    // the step that advances offset below.
                    var batch = targetIps.Skip(offset).Take(1024).ToList();

                    // Start the fallback on its own thread immediately, but we still wait for the ping wave to finish before processing the ARP results.
                    var fallbackTask = Task.Run(async () =>
                    {
                        // At most 100 pings are in flight at once, each waiting up to 150 ms. The
                        // semaphore is disposed only after every ping in the batch has released
                        // it.
                        var pingSemaphore = new SemaphoreSlim(100, 100);
                        try
                        {
                            await Task.WhenAll(batch.Select(async ip =>
                            {
                                if (token.IsCancellationRequested) return;
                                // WaitAsync throws once the token is cancelled. The surrounding
                                // catch swallows that, so a cancelled address simply ends its own
                                // task.
                                await pingSemaphore.WaitAsync(token);
                                try
                                {
                                    if (token.IsCancellationRequested) return;
                                    using var ping = new Ping();
                                    var reply = await ping.SendPingAsync(ip, 150);
                                    // Only a Success reply counts as alive. Timeouts and errors
                                    // leave the address for the quiet-ping step.
                                    if (reply.Status == IPStatus.Success && !token.IsCancellationRequested) activeHosts.Add(ip.ToString());
                                }
                                catch { }
                                finally { pingSemaphore.Release(); }
                            }));
                        }
                        finally { pingSemaphore.Dispose(); }
                    }, token);

                    // Send ARP queries directly in a dedicated background thread pool
                    bool sendArpAvail = ArpHelper.IsSendArpAvailable();
                    var arpTasks = new List<Task>();
                    if (sendArpAvail)
                    {
                        foreach (var ip in batch)
                        {
                            // One task per address with LongRunning, which on the default
                            // scheduler gets its own thread. This keeps the blocking SendARP calls
                            // from starving the thread pool that the pings use.
                            var arpTask = Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    if (token.IsCancellationRequested) return;
                                    // A MAC is only kept when ArpHelper.IsValidUnicastMac accepts
                                    // it. The address is then marked alive even if it never
                                    // answered ping.
                                    if (ArpHelper.TryGetMacAddress(ip, out string macAddr) && ArpHelper.IsValidUnicastMac(macAddr) && !token.IsCancellationRequested)
                                    {
                                        string ipStr = ip.ToString();
                                        arpHosts[ipStr] = macAddr;
                                        activeHosts.Add(ipStr);
                                    }
                                }
                                catch { }
                                finally
                                {
                                    int done = Interlocked.Increment(ref discoveryDone);
                                    // Only ARP tasks advance the discovery counter, so the 0–45
                                    // range tracks SendARP completions for the batch.
                                    if (!token.IsCancellationRequested) SafeReportProgress((done / (double)totalTargets) * 45, $"Step 1 of 4: Finding devices on the network... {done} of {totalTargets} answered or timed out");
                                }
                            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                            arpTasks.Add(arpTask);
                        }
                    }

                    // Waits for every ARP task of the batch plus the ping wave.
                    var sendArpWait = Task.WhenAll([.. arpTasks, fallbackTask]);
                    // The completion source turns the token into a task. Racing it with WhenAny
                    // lets Stop return at once instead of waiting for SendARP calls that are
                    // blocked.
                    var cancelTcs = new TaskCompletionSource<bool>();
                    using (var reg = token.Register(() => cancelTcs.TrySetCanceled()))
                    {
                        var completed = await Task.WhenAny(sendArpWait, cancelTcs.Task);
                        if (completed == cancelTcs.Task) token.ThrowIfCancellationRequested();
                    }

                    // Fallback to `arp -a` if SendARP is unavailable or has found nothing so far.
                    if (!sendArpAvail || arpHosts.IsEmpty)
                    {
                        token.ThrowIfCancellationRequested();

                        // Only lines for addresses in this batch are kept. The ARP table can also
                        // hold neighbours outside the requested range.
                        var targetIpSet = new HashSet<string>(batch.Select(ip => ip.ToString()));

                        await Task.Run(() =>
                        {
                            try
                            {
                                // Runs the system `arp -a` with its output redirected and no
                                // window, and reads it line by line.
                                var psi = new ProcessStartInfo("arp", "-a")
                                {
                                    RedirectStandardOutput = true,
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                };
                                using var process = Process.Start(psi);
                                if (process != null)
                                {
                                    using var reader = process.StandardOutput;
                                    string? line;
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        if (token.IsCancellationRequested) break;

                                        var match = Regex.Match(line, @"([0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3})\s+([0-9a-fA-F-]{17})");
                                        if (match.Success)
                                        {
                                            string ipStr = match.Groups[1].Value;
                                            // Normalised to the colon, upper-case form that
                                            // SendARP results use, e.g. "aa-bb-cc-dd-ee-ff"
                                            // becomes "AA:BB:CC:DD:EE:FF".
                                            string mac = match.Groups[2].Value.Replace("-", ":").ToUpper();

                                            if (targetIpSet.Contains(ipStr) && ArpHelper.IsValidUnicastMac(mac))
                                            {
                                                arpHosts[ipStr] = mac;
                                                activeHosts.Add(ipStr);
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }, token);
                    }

                    // Moves to the next batch. The final pass may hold fewer than 1024 addresses,
                    // and Take simply returns what is left.
                    offset += 1024;
                }

                token.ThrowIfCancellationRequested();

                // Second chance exact validation for the addresses that seemed quiet, which pops up hosts that block discovery ping
                var activeSet = new HashSet<string>(activeHosts);
                // Every target that neither answered ping nor showed up in ARP is tried again.
                var quietIps = targetIps.Where(ip => !activeSet.Contains(ip.ToString())).ToList();
                if (quietIps.Count > 0)
                {
                    int quietDone = 0;
                    int quietTotal = quietIps.Count;
                    SafeReportProgress(45, $"Step 2 of 4: Double checking quiet devices (ping)... 0 of {quietTotal}");

                    await Task.Run(async () =>
                    {
                        // Up to 256 quiet pings at a time, each with a 500 ms timeout, over three
                        // times the 150 ms allowed in discovery.
                        var quietSemaphore = new SemaphoreSlim(256, 256);
                        try
                        {
                            // Give every quiet address a real chance, the batch timeout decides reachability, not Task.Delay
                            var pingTask = Task.WhenAll(quietIps.Select(async ip =>
                            {
                                if (token.IsCancellationRequested) return;
                                await quietSemaphore.WaitAsync(token);
                                try
                                {
                                    if (token.IsCancellationRequested) return;
                                    using var ping = new Ping();
                                    // A device that answers only slowly, or whose first ping was
                                    // lost, shows up here.
                                    var reply = await ping.SendPingAsync(ip, 500);
                                    if (reply.Status == IPStatus.Success && !token.IsCancellationRequested) activeHosts.Add(ip.ToString());
                                }
                                catch { }
                                finally
                                {
                                    quietSemaphore.Release();
                                    int done = Interlocked.Increment(ref quietDone);
                                    // Maps this step onto 45–55. For example, 50 of 200 done
                                    // reports 45 + 0.25 × 10 = 47.5.
                                    if (!token.IsCancellationRequested) SafeReportProgress(45 + (done / (double)quietTotal) * 10, $"Step 2 of 4: Double checking quiet devices (ping)... {done} of {quietTotal}");
                                }
                            }));

                            var cancelTcs = new TaskCompletionSource<bool>();
                            using (var reg = token.Register(() => cancelTcs.TrySetCanceled()))
                            {
                                if (await Task.WhenAny(pingTask, cancelTcs.Task) == cancelTcs.Task) token.ThrowIfCancellationRequested();
                            }
                        }
                        finally { quietSemaphore.Dispose(); }
                    }, token);
                }
                else SafeReportProgress(55, "Step 2 of 4: Double checking quiet devices (ping)... Done");
                // Covers a cancel raised inside the quiet-ping Task.Run, and keeps an empty quiet
                // list from moving on after Stop.
                token.ThrowIfCancellationRequested();

                // Missing device memory, the scanner does not give up on a device that one pass failed to find
                var wantedIps = new HashSet<string>(targetIps.Select(ip => ip.ToString()));

                // Reads the ARP cache, which the pings above have just filled, and merges the
                // entries that fall in the target range. TryAdd keeps any MAC already recorded for
                // an address.
                async Task ApplyFreshArpAsync()
                {
                    foreach (var macEntry in await Task.Run(() => ArpHelper.ReadArpCache(), token))
                    {
                        if (wantedIps.Contains(macEntry.Key))
                        {
                            arpHosts.TryAdd(macEntry.Key, macEntry.Value);
                            activeHosts.Add(macEntry.Key);
                        }
                    }
                }
                // Runs once before the recheck and once after it, so both passes of pings feed
                // into the MAC table.
                await ApplyFreshArpAsync();
                // Remembered devices live in the settings object, and they are saved together with
                // LastScanTarget further down.
                var memory = SettingsManager.Current.KnownScanDevices;
                // Stays empty when remembering is off, so RecordRecheck is never given stale
                // addresses.
                var recheckedIps = new List<string>();
                // Pings go at most two at a time, a second and a half each, spread through the progress
                // step so the bar and the LAN Scan indicator never look frozen while they run.
                if (SettingsManager.Current.RememberScanDevices)
                {
                    var foundThisScan = new HashSet<string>(activeHosts.Union(arpHosts.Keys));
                    // The addresses returned here, drawn from memory, the wanted range and what
                    // this scan found, are pinged again below.
                    recheckedIps = ScanDeviceMemory.Missing(memory, wantedIps, foundThisScan);
                    if (recheckedIps.Count > 0)
                    {
                        int recheckDone = 0;
                        int recheckTotal = recheckedIps.Count;
                        SafeReportProgress(55, $"Step 2 of 4: Rechecking {recheckTotal} known device{(recheckTotal == 1 ? "" : "s")}... 0 of {recheckTotal}");
                        // The delay honours the token, so a Stop during it throws straight into
                        // the cancel path.
                        await Task.Delay(500, token); // let that last pass traffic go quiet before the second pass
                        await Task.Run(async () =>
                        {
                            // Only two rechecks run at once. Each gets up to two attempts of a
                            // 1500 ms ping, then SendARP, then a 300 ms pause, about 3.6 s per
                            // address in the worst case.
                            var recheckSemaphore = new SemaphoreSlim(2, 2);
                            try
                            {
                                await Task.WhenAll(recheckedIps.Select(async ipStr =>
                                {
                                    await recheckSemaphore.WaitAsync(token);
                                    try
                                    {
                                        var ip = IPAddress.Parse(ipStr);
                                        // The attempt stops as soon as ping or ARP confirms the
                                        // device. Returning skips the remaining attempt, while the
                                        // finally block still releases the semaphore.
                                        for (int attempt = 0; attempt < 2 && !token.IsCancellationRequested; attempt++)
                                        {
                                            try
                                            {
                                                using var ping = new Ping();
                                                if ((await ping.SendPingAsync(ip, 1500)).Status == IPStatus.Success)
                                                {
                                                    activeHosts.Add(ipStr);
                                                    return;
                                                }
                                            }
                                            catch { }
                                            // A device that ignores ping but resolves over ARP
                                            // still counts as found, and its MAC replaces any
                                            // earlier one.
                                            if (ArpHelper.TryGetMacAddress(ip, out string mac) && ArpHelper.IsValidUnicastMac(mac))
                                            {
                                                arpHosts[ipStr] = mac;  // match the confirmed one just seen
                                                activeHosts.Add(ipStr);
                                                return;
                                            }
                                            // The catch below absorbs a cancellation raised here,
                                            // so a stopped recheck ends quietly. The outer token
                                            // check then raises it.
                                            await Task.Delay(300, token); // walking away, give it a beat before the second pass
                                        }
                                    }
                                    catch (OperationCanceledException) { }
                                    finally
                                    {
                                        // Releasing before reporting lets the next queued address
                                        // start straight away. Progress for this step spans 55–60.
                                        recheckSemaphore.Release();
                                        int done = Interlocked.Increment(ref recheckDone);
                                        if (!token.IsCancellationRequested) SafeReportProgress(55 + ((done / (double)recheckTotal) * 5), $"Step 2 of 4: Rechecking {recheckTotal} known device{(recheckTotal == 1 ? "" : "s")}... {done} of {recheckTotal}");
                                    }
                                }));
                            }
                            finally { recheckSemaphore.Dispose(); }
                        }, token);
                        // Picks up ARP entries created by the recheck pings.
                        await ApplyFreshArpAsync();
                    }
                }

                swDiscovery.Stop();
                long discoveryTimeMs = swDiscovery.ElapsedMilliseconds;

                // Turn every found address into a row straight away, with whatever name and vendor we
                // already have. Results appear here immediately, the name and vendor lookups below
                // only overwrite what is already on screen, so the user is never sat waiting on us.
                var finalIps = activeHosts.Union(arpHosts.Keys).Distinct()
                    .Select(ipStr => IPAddress.TryParse(ipStr, out var ip) ? ip : null)
                    .Where(ip => ip != null)
                    .OrderBy(ip => { var b = ip!.GetAddressBytes(); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; })
                    .Select(ip => ip!.ToString())
                    .ToList();

                _hosts.Clear();
                foreach (var ipStr in finalIps)
                {
                    // Addresses found only by ping have no MAC and show "Unknown".
                    string mac = arpHosts.TryGetValue(ipStr, out var m) ? m : "Unknown";
                    // The vendor is looked up right away when a MAC is known. A null from the
                    // lookup becomes an empty string.
                    string vendor = string.IsNullOrEmpty(mac) || mac == "Unknown" ? "" : (OuiVendorLookup.Lookup(mac) ?? "");
                    // "Resolving..." is a placeholder. The names phase replaces it, and the cancel
                    // path turns any leftover into "Unknown".
                    _hosts.Add(new LanHostInfo { IP = ipStr, MAC = mac, Hostname = "Resolving...", Vendor = vendor });
                }
                TxtSummary.Text = $"{_hosts.Count} hosts found";
                AutoSizeColumns();

                // Remember everything this scan turned up, and count a miss for the rechecked addresses it did not.
                if (SettingsManager.Current.RememberScanDevices)
                {
                    var found = new HashSet<string>(finalIps);
                    // Rechecked addresses are scored against this scan's final list before every
                    // found address is stored.
                    ScanDeviceMemory.RecordRecheck(memory, recheckedIps, found);
                    ScanDeviceMemory.Remember(memory, finalIps);
                }
                // Persists settings even when remembering is off, which also saves the
                // LastScanTarget set at the start.
                SettingsManager.Save();

                LogService.Instance.WriteLogAsync($"[Scanner] Discovery phase took {discoveryTimeMs} ms ({finalIps.Count} hosts found)", LogLevel.INFO);

                // Throwing here skips names and vendors. The finally block below still restores
                // the buttons and progress bar.
                token.ThrowIfCancellationRequested();

                // Phase 2: Names, one pass only, every row on screen, lookups 32 at a time.
                var swNames = Stopwatch.StartNew();
                // Names are looked up for every row currently on screen, all in a single pass.
                int totalHosts = _hosts.Count;
                if (totalHosts > 0)
                {
                    int nameDone = 0;
                    SafeReportProgress(60, $"Step 3 of 4: Looking up names... 0 of {totalHosts}");
                    await Task.Run(async () =>
                    {
                        // Use a SemaphoreSlim instead of batching Task.WhenAll to prevent the slowest lookup from blocking the throughput.
                        using var nameSemaphore = new SemaphoreSlim(32, 32);
                        // Turns the token into a task, the same way discovery does, so the outer
                        // await ends as soon as Stop is pressed.
                        var cancelTcs = new TaskCompletionSource<bool>();
                        using var reg = token.Register(() => cancelTcs.TrySetCanceled());

                        // Select is lazy, so these lookups start when Task.WhenAll enumerates them
                        // below. Each one holds a semaphore slot, so at most 32 run at once.
                        var allNameTasks = _hosts.Select(async host =>
                        {
                            if (token.IsCancellationRequested) return;
                            await nameSemaphore.WaitAsync(token);
                            try
                            {
                                if (token.IsCancellationRequested) return;
                                string name = await HostNameResolver.ResolveHostNameAsync(host.IP, token);
                                // A blank result becomes "Unknown", the same placeholder the copy
                                // and context menu checks skip.
                                string finalName = !string.IsNullOrWhiteSpace(name) ? name : "Unknown";
                                if (!token.IsCancellationRequested)
                                {
                                    // Row properties are bound to the UI, so the write is made on
                                    // the UI thread. Invoke waits for it, which keeps the progress
                                    // count after the write.
                                    Dispatcher.Invoke(() => host.Hostname = finalName);
                                }
                            }
                            catch (OperationCanceledException) { }
                            catch { }
                            finally
                            {
                                nameSemaphore.Release();
                                int done = Interlocked.Increment(ref nameDone);
                                // Maps names onto 60–90. For example, 10 of 40 reports 60 + 0.25 ×
                                // 30 = 67.5.
                                if (!token.IsCancellationRequested) SafeReportProgress(60 + (done / (double)totalHosts) * 30, $"Step 3 of 4: Looking up names... {done} of {totalHosts}");
                            }
                        });

                        var namesTask = Task.WhenAll(allNameTasks);
                        if (await Task.WhenAny(namesTask, cancelTcs.Task) == cancelTcs.Task) token.ThrowIfCancellationRequested();
                    }, token);
                    // Resizes the hostname and vendor columns to fit the names just filled in.
                    Dispatcher.Invoke(() => AutoSizeColumns());
                }
                else SafeReportProgress(90, "Step 3 of 4: Looking up names... None found");

                swNames.Stop();
                long resolveTimeMs = swNames.ElapsedMilliseconds;
                LogService.Instance.WriteLogAsync($"[Scanner] Names phase took {resolveTimeMs} ms", LogLevel.INFO);

                if (token.IsCancellationRequested) return;

                // Phase 3: Vendor Lookup (instant)
                int vendorTotal = _hosts.Count;
                // Runs on the UI thread, because the await before it resumed there, so rows can be
                // written directly.
                if (vendorTotal > 0)
                {
                    int vendorDone = 0;
                    SafeReportProgress(90, $"Step 4 of 4: Identifying makers... 0 of {vendorTotal}");
                    foreach (var host in _hosts)
                    {
                        token.ThrowIfCancellationRequested();
                        // Only rows still lacking a vendor but holding a MAC are looked up. Most
                        // were filled when the rows were built.
                        if (string.IsNullOrEmpty(host.Vendor) && host.MAC != "Unknown") host.Vendor = OuiVendorLookup.Lookup(host.MAC) ?? "";
                        vendorDone++;
                        // Progress spans 90–100. The last row reports exactly 100, which always
                        // passes the throttle.
                        SafeReportProgress(90 + (vendorDone / (double)vendorTotal) * 10, $"Step 4 of 4: Identifying makers... {vendorDone} of {vendorTotal}");
                    }
                    Dispatcher.Invoke(() => AutoSizeColumns());
                }

                swTotal.Stop();
                long totalTimeMs = swTotal.ElapsedMilliseconds;
                // Set directly rather than through SafeReportProgress, so the last posted progress
                // update cannot replace this text.
                TxtStatus.Text = $"Scan complete, {_hosts.Count} devices";
                TxtSummary.Text = $"{_hosts.Count} hosts found";
                PrgScan.Value = 100;
                AutoSizeColumns();
                LogService.Instance.WriteLogAsync($"[Scanner] Total scan took {totalTimeMs} ms ({_hosts.Count} devices) on {subnetText}", LogLevel.INFO);
                LogService.Instance.WriteLogAsync($"LAN Scan complete: {_hosts.Count} host(s) found on {subnetText}", LogLevel.INFO);
            }
            catch (OperationCanceledException)
            {
                // Rows built before the stop stay on screen. Only the status text says the scan
                // stopped.
                TxtStatus.Text = "Scan stopped";
                foreach (var host in _hosts)
                {
                    // Lookups that never finished would otherwise keep showing "Resolving..."
                    // forever.
                    if (host.Hostname == "Resolving...")
                        host.Hostname = "Unknown";
                }
                // Redraws every row after the placeholder changes.
                LstHosts.Items.Refresh();
            }
            catch (Exception ex)
            {
                // The exception message is shown in the status line and also logged as an error.
                TxtStatus.Text = "Scan failed: " + ex.Message;
                LogService.Instance.WriteLogAsync("LAN Scan failed: " + ex.Message, LogLevel.ERROR);
            }
            finally
            {
                // Set before anything else here, so progress posts still queued behind this point
                // are ignored.
                scanFinished = true;
                MainWindow.Instance?.SetBusy(false);
                // Showing Scan again is what the Enter key, OnActiveAdapterChanged and
                // ResetForNextVisit read as "no scan running".
                BtnScan.Visibility = Visibility.Visible;
                BtnStop.Visibility = Visibility.Collapsed;
                PrgScan.Visibility = Visibility.Collapsed;
                AutoSizeColumns();

                // Completes a reset that ResetForNextVisit deferred while this scan was running.
                if (_resetPending) ClearForNextVisit();
            }
        }

        /// <summary>
        /// Sizes the hostname and vendor columns to their content, within fixed limits. IP and MAC
        /// keep the widths set in XAML.
        /// </summary>
        private void AutoSizeColumns()
        {
            // Relies on the XAML column order: IP, Hostname, MAC, Vendor.
            if (LstHosts.View is not GridView gv || gv.Columns.Count < 4) return;

            // Columns 1 = Hostname, 3 = Vendor. Fill the free width between fixed sizes and clamp extremes.
            var colHost = gv.Columns[1];
            var colVendor = gv.Columns[3];

            const double hostMin = 90, hostMax = 260;
            const double vendorMin = 140, vendorMax = 200;

            // Let WPF measure first at the current viewport and the current text content...
            if (double.IsNaN(colHost.Width)) colHost.Width = colHost.ActualWidth;
            // Setting an already NaN width to NaN again changes nothing. Passing through
            // ActualWidth first makes the column measure its content afresh.
            colHost.Width = double.NaN;

            if (double.IsNaN(colVendor.Width)) colVendor.Width = colVendor.ActualWidth;
            colVendor.Width = double.NaN;

            // then after layout finishes, clamp the result so short host names do not get tiny columns.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                // Runs at ContextIdle priority, after layout has produced new ActualWidths.
                ClampColumn(colHost, hostMin, hostMax);
                ClampColumn(colVendor, vendorMin, vendorMax);
            });
        }

        /// <summary>
        /// Keeps a column between the given limits. For the hostname column (90–260), a measured 50
        /// becomes 90, 300 becomes 260 and 150 stays 150.
        /// </summary>
        private static void ClampColumn(GridViewColumn col, double minWidth, double maxWidth)
        {
            double actual = col.ActualWidth;
            // A NaN width is treated like a too-narrow column and gets the minimum.
            if (double.IsNaN(actual) || actual < minWidth) col.Width = minWidth;
            else if (actual > maxWidth) col.Width = maxWidth;
            else col.Width = actual;
        }

        /// <summary>
        /// Only signals cancellation. BtnScan_Click's catch and finally then update the UI.
        /// </summary>
        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            _scanCts?.Cancel();
        }

        /// <summary>
        /// Finds the row an action should use. From a context menu it is the DataContext of the
        /// menu's target, which is also selected. Otherwise, for example from the toolbar buttons,
        /// it is the current SelectedItem.
        /// </summary>
        private LanHostInfo? GetTargetHost(object sender)
        {
            if (sender is MenuItem mi && mi.Parent is ContextMenu cm && cm.PlacementTarget is FrameworkElement fe)
            {
                if (fe.DataContext is LanHostInfo host)
                {
                    LstHosts.SelectedItem = host;
                    return host;
                }
            }
            // With several rows selected, SelectedItem is the first one, so single-row actions use
            // that row.
            return LstHosts.SelectedItem as LanHostInfo;
        }

        private void MnuWake_Click(object sender, RoutedEventArgs e)
        {
            // When the right click menu has multiple rows selected, broadcast Wake-on-LAN to all of them.
            if (LstHosts.SelectedItems.Count > 1 && sender is Button)
            {
                // Only the toolbar Wake button (a Button sender) hands over to the multi-device
                // handler when several rows are selected. The context menu's single-row item wakes
                // just its target.
                MnuWakeMulti_Click(sender, e);
                return;
            }

            // With no selected row nothing happens, not even an error message.
            var host = GetTargetHost(sender);
            if (host != null)
            {
                if (WakeOnLan.TrySend(host.MAC, out string? err))
                {
                    // The action passed with the notification navigates the app to Tools.
                    NotificationService.Instance.Show("WOL Sent", $"Sent Magic Packet to {host.IP} ({host.MAC}).", NotificationType.Success, () =>
                    {
                        AppNavigation.NavigateTo("Tools");
                    });
                }
                else
                {
                    ThemedMessageBox.Show(err ?? "Failed to send magic packet.", "Wake Error");
                }
            }
        }

        /// <summary>
        /// Wakes every selected row and counts successes and failures without showing each error.
        /// </summary>
        private void MnuWakeMulti_Click(object sender, RoutedEventArgs e)
        {
            var hosts = LstHosts.SelectedItems.OfType<LanHostInfo>().ToList();
            if (hosts.Count == 0)
            {
                return;
            }

            int sent = 0;
            int failed = 0;
            foreach (var host in hosts)
            {
                if (WakeOnLan.TrySend(host.MAC, out _))
                {
                    sent++;
                }
                else
                {
                    failed++;
                }
            }

            // With mixed results only this success notice appears, giving the number sent.
            if (sent > 0)
            {
                NotificationService.Instance.Show(
                    "WOL Sent",
                    $"Sent Magic Packet to {sent} device(s).",
                    NotificationType.Success,
                    () => AppNavigation.NavigateTo("Tools"));
            }

            // The error box shows only when every selected device failed.
            if (failed > 0 && sent == 0)
            {
                ThemedMessageBox.Show(
                    "Could not send Wake-on-LAN packets for selected device(s) (unknown or invalid MAC address).",
                    "Wake Error");
            }
        }

        /// <summary>
        /// Starts the Windows Remote Desktop client with /v: set to the row's IP.
        /// </summary>
        private void MnuRdp_Click(object sender, RoutedEventArgs e)
        {
            var host = GetTargetHost(sender);
            if (host != null)
            {
                // The address is checked before it is placed in the mstsc argument string. A
                // failed check shows a message and starts nothing.
                if (!SecurityValidator.IsValidIpAddress(host.IP ?? ""))
                {
                    ThemedMessageBox.Show($"'{host.IP}' is not a valid IP address, so Remote Desktop was not started.", "Remote Desktop");
                    return;
                }
                try
                {
                    Process.Start(new ProcessStartInfo("mstsc.exe", $"/v:{host.IP}") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show("Failed to open RDP: " + ex.Message, "NetWorks");
                }
            }
        }

        private void MnuSsh_Click(object sender, RoutedEventArgs e)
        {
            var host = GetTargetHost(sender);
            if (host != null)
            {
                // Hands the IP to the main window to open an SSH session. Nothing happens if there
                // is no main window instance.
                MainWindow.Instance?.StartSshSession(host.IP!);
            }
        }

        /// <summary>
        /// Opens a ping of the chosen row in a dedicated terminal tab of the main window.
        /// </summary>
        private void MnuPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var host = GetTargetHost(sender);
                if (host == null) return;

                // Prefers the IP and falls back to the hostname when the IP is blank.
                string addrSource = !string.IsNullOrWhiteSpace(host.IP) ? host.IP.Trim() : (host.Hostname ?? string.Empty).Trim();
                // The helper builds both the tab title and the command, or gives a reason that is
                // shown to the user instead.
                if (!LanScannerHelper.TryBuildPingCommand(addrSource, out var tabTitle, out var pingCommand, out var failReason))
                {
                    ThemedMessageBox.Show(failReason, "Ping Host");
                    return;
                }

                // Falls back to the window hosting this card when the static instance is not set.
                var mainWindow = MainWindow.Instance ?? Window.GetWindow(this) as MainWindow;
                if (mainWindow == null)
                {
                    ThemedMessageBox.Show("Main application window was not found.", "Ping Host");
                    return;
                }

                mainWindow.RunInDedicatedTab(tabTitle, pingCommand);
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync("LAN Scanner ping failed: " + ex.Message, LogLevel.ERROR);
                ThemedMessageBox.Show("Failed to launch ping in terminal: " + ex.Message, "Ping Host");
            }
        }

        private static string FormatHostRow(LanHostInfo host)
        {
            return $"{host.IP}\t{host.Hostname}\t{host.MAC}\t{host.Vendor}";
        }

        private static void SetClipboardText(string text)
        {
            // An empty string is never written, so copying a selection whose values were all
            // filtered out leaves the clipboard as it was.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                // copy: true asks Windows to keep the text on the clipboard after the app exits.
                Clipboard.SetDataObject(text, copy: true);
            }
            catch
            {
                // The clipboard can be briefly locked while another tool owns it, skipping one copy is acceptable
            }
        }

        private void MnuCopyIp_Click(object sender, RoutedEventArgs e)
        {
            if (LstHosts.SelectedItem is LanHostInfo host && !string.IsNullOrEmpty(host.IP))
            {
                SetClipboardText(host.IP!);
            }
        }

        private void MnuCopyHostname_Click(object sender, RoutedEventArgs e)
        {
            // Placeholder hostnames are skipped, matching the disabled state set in
            // ContextMenuOpening.
            if (LstHosts.SelectedItem is LanHostInfo host &&
                !string.IsNullOrEmpty(host.Hostname) &&
                !host.Hostname.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            {
                SetClipboardText(host.Hostname!);
            }
        }

        private void MnuCopyMac_Click(object sender, RoutedEventArgs e)
        {
            if (LstHosts.SelectedItem is LanHostInfo host && !string.IsNullOrEmpty(host.MAC))
            {
                SetClipboardText(host.MAC!);
            }
        }

        private void MnuCopyVendor_Click(object sender, RoutedEventArgs e)
        {
            if (LstHosts.SelectedItem is LanHostInfo host && !string.IsNullOrEmpty(host.Vendor))
            {
                SetClipboardText(host.Vendor!);
            }
        }

        private void MnuCopyRow_Click(object sender, RoutedEventArgs e)
        {
            if (LstHosts.SelectedItem is LanHostInfo host)
            {
                SetClipboardText(FormatHostRow(host));
            }
        }

        // Multi select copy, one value per line so it pastes cleanly into a spreadsheet or text file
        private void MnuCopyIps_Click(object sender, RoutedEventArgs e)
        {
            // Skips only blank IPs. Every row built by a scan has one.
            var selected = LstHosts.SelectedItems.OfType<LanHostInfo>().ToList();
            SetClipboardText(string.Join(Environment.NewLine, selected.Select(h => h.IP).Where(ip => !string.IsNullOrWhiteSpace(ip))));
        }

        private void MnuCopyHostnames_Click(object sender, RoutedEventArgs e)
        {
            var selected = LstHosts.SelectedItems.OfType<LanHostInfo>().ToList();
            // Blank and "Unknown" names are left out, so the lines can be fewer than the selected
            // rows.
            SetClipboardText(string.Join(Environment.NewLine, selected
                .Select(h => h.Hostname)
                .Where(h => !string.IsNullOrWhiteSpace(h) && !h.Equals("Unknown", StringComparison.OrdinalIgnoreCase))));
        }

        private void MnuCopyMacs_Click(object sender, RoutedEventArgs e)
        {
            var selected = LstHosts.SelectedItems.OfType<LanHostInfo>().ToList();
            // Rows found only by ping carry "Unknown" as MAC, and those are filtered out here.
            SetClipboardText(string.Join(Environment.NewLine, selected
                .Select(h => h.MAC)
                .Where(m => !string.IsNullOrWhiteSpace(m) && !m.Equals("Unknown", StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Writes the same text as Ctrl+C in the list, one tab-separated line per selected row.
        /// </summary>
        private void MnuCopyRows_Click(object sender, RoutedEventArgs e)
        {
            var selected = LstHosts.SelectedItems.OfType<LanHostInfo>().ToList();
            SetClipboardText(string.Join(Environment.NewLine, selected.Select(FormatHostRow)));
        }
    }
}
