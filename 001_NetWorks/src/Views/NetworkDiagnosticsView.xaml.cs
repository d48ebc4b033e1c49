/*
 * Drives the tools panel that holds the current diagnostic target. Static Current* values outlast
 * the view, and the target box, port box, HTTPS check and browser list mirror them whenever the
 * view is loaded. A target comes from one of three sources: an applied preset, an external call to
 * SetActiveTarget, or a guess from the active adapter's gateway; _currentPreset and
 * _lastPredictedTarget decide which of them may overwrite the box. Adapter change events from the
 * IP editor feed the prediction, and ping output from the diagnostics and terminal services drives
 * the loss and recovery notifications and the latency chart. Loaded and Unloaded add and remove
 * those output subscriptions, and Loaded replays any reset requested while the view was not
 * loaded.
 */
using NetWorks.Models;
using NetWorks.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Threading;

namespace NetWorks.Views
{
    public partial class NetworkDiagnosticsView : System.Windows.Controls.UserControl
    {
        DiagnosticsService _diagnostics;
        ToolService _toolService;
        /// <summary>
        /// Preset that currently owns the target box. While it is non-null, adapter predictions
        /// leave the box alone, and every path that takes the target from somewhere else sets it
        /// back to null.
        /// </summary>
        NetWorks.Services.PresetItem? _currentPreset = null;
        /// <summary>
        /// Writes the static target state first, so the values persist even when the view is not
        /// loaded. It then mirrors them into the main window's view only if that view is loaded. A
        /// null port or HTTPS flag, or an empty browser name, keeps the previous value; the target
        /// itself is always replaced.
        /// </summary>
        public static void SetActiveTarget(string targetIp, string port = null, bool? https = null, string browser = null)
        {
            CurrentTarget = targetIp;
            if (port != null) CurrentPort = port;
            if (https.HasValue) CurrentHttps = https.Value;
            if (!string.IsNullOrEmpty(browser)) CurrentBrowser = browser;

            if (MainWindow.Instance?.DiagnosticsView is NetworkDiagnosticsView view && view.IsLoaded)
            {
                // Setting the box text fires the TextChanged handler wired in the constructor,
                // which writes the trimmed text back to CurrentTarget.
                view.TargetIpBox.Text = targetIp;
                if (port != null) view.PortBox.Text = port;
                if (https.HasValue) view.UseHttpsCheck.IsChecked = https.Value;
                if (!string.IsNullOrEmpty(browser)) view.SelectBrowserByName(browser);
                view._currentPreset = null; // Reset state so transient data takes precedence
                view._lastPredictedTarget = null;
            }
        }
        // Transient diagnostics history (not saved to disk)
        readonly List<string> _diagnosticsHistory = new List<string>();
        /// <summary>
        /// Latch for ping loss. It is set on the first failure line, so one outage gives one
        /// "Connection Interrupted" notification, and it is cleared by the next reply line, which
        /// also sends "Connection Restored".
        /// </summary>
        bool _hasToastedFailure = false;
        /// <summary>
        /// Host whose chart series gets a failure point when a loss line arrives; while it is null
        /// or empty, a loss adds nothing to the chart.
        /// </summary>
        string _lastSeenIp = null; // Track last pinged IP

        /// <summary>
        /// Adapter and flag for a ResetToDefaults call made before the view was loaded. Loaded uses
        /// them once and clears them, and a second early call replaces the stored adapter.
        /// </summary>
        NetworkAdapterInfo _pendingResetAdapter = null;
        bool _pendingReset = false;

        // IP editor alert baselines (avoid false positives on first prediction)
        string _lastKnownAdapterKey = null;
        /// <summary>
        /// With the key above, the last adapter identity and IPv4 seen from the IP editor. Both
        /// start null, so the first non-null event always counts as a change.
        /// </summary>
        string _lastKnownAdapterIp = null;
        /// <summary>
        /// Last target that prediction wrote into the box. It is passed to the refresh helper to
        /// tell an auto-filled value from a typed one, and it is cleared whenever a preset, a reset
        /// or an external target takes over.
        /// </summary>
        string _lastPredictedTarget = null;
        
        // Network Service for resets
        NetworkAdapterService _networkService;
        bool _isMtrRunning = false;
        CancellationTokenSource _mtrCts;
        const int MaxGraphPoints = 80;

        Brush[] _colorPalette;

        // Tools tab target sync (only refreshed when IP editor reports a chosen adapter change)
        bool _targetRefreshOnAdapterSwitch;
        const int PingStreakFlushThreshold = 50;

        /// <summary>
        /// Wires the inputs to the static Current* state, so every edit, typed or programmatic, is
        /// stored at once, and sets which button Enter should trigger. Output subscriptions are
        /// left to Loaded; the log and adapter-change subscriptions are made here, once per
        /// instance.
        /// </summary>
        public NetworkDiagnosticsView()
        {
            InitializeComponent();
            _diagnostics = new DiagnosticsService();
            _toolService = new ToolService();
            _networkService = new NetworkAdapterService();

            // Bind IP Textbox
            TargetIpBox.TextChanged += (s, e) => CurrentTarget = TargetIpBox.Text.Trim();
            PortBox.TextChanged += (s, e) => CurrentPort = PortBox.Text.Trim();
            UseHttpsCheck.Checked += (s, e) => CurrentHttps = true;
            UseHttpsCheck.Unchecked += (s, e) => CurrentHttps = false;
            BrowserSelector.SelectionChanged += (s, e) => { if (BrowserSelector.SelectedItem is string b) CurrentBrowser = b; };
            
            // IsDefault logic
            TargetIpBox.GotFocus += (s, e) => { BtnPing.IsDefault = true; BtnTestPort.IsDefault = false; };
            PortBox.GotFocus += (s, e) => { };
            
            // Typing in a box makes its own button the default: Enter in the target box runs a
            // ping and Enter in the port box runs a port test. The IsFocused check keeps
            // programmatic text changes from moving the default.
            TargetIpBox.TextChanged += (s, e) => { if(TargetIpBox.IsFocused) { BtnPing.IsDefault = true; BtnTestPort.IsDefault = false; } };
            PortBox.TextChanged += (s, e) => { if(PortBox.IsFocused) { BtnTestPort.IsDefault = true; BtnPing.IsDefault = false; } };

            LegendItems.ItemsSource = _sessions;
            
            // Subscribe to logs for transient view
            NetWorks.Services.LogService.LogMessageReceived += (msg, lvl) =>
            {
                // Log lines are kept only while the panel is visible, each stamped with the local
                // date, time and level. The lock makes adds one at a time, because the event is
                // raised by the log service and nothing here ties it to the UI thread.
                if (IsVisible) 
                { 
                    lock (_diagnosticsHistory) 
                    { 
                        _diagnosticsHistory.Add($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{lvl}] {msg}"); 
                    } 
                }
            };

            this.Loaded += NetworkDiagnosticsView_Loaded;
            this.Unloaded += NetworkDiagnosticsView_Unloaded;
            
            // Subscribe to the IP editor for auto-updating the panel
            IpEditorView.ActiveAdapterChanged += OnActiveAdapterChanged;
        }

        private void OnActiveAdapterChanged(NetWorks.Models.NetworkAdapterInfo? adapter)
        {
            if (adapter == null)
            {
                _lastKnownAdapterKey = null;
                _lastKnownAdapterIp = null;
                return;
            }

            string key = (adapter.Id ?? adapter.Name ?? "").Trim();
            string ip = (adapter.IPv4 ?? "").Trim();
            bool adapterChanged = !string.Equals(key, _lastKnownAdapterKey, StringComparison.OrdinalIgnoreCase);
            bool ipChanged = !string.Equals(ip, _lastKnownAdapterIp, StringComparison.OrdinalIgnoreCase);

            if (!adapterChanged && !ipChanged) return;

            _lastKnownAdapterKey = key;
            _lastKnownAdapterIp = ip;

            if (adapterChanged)
            {
                _currentPreset = null;
                _targetRefreshOnAdapterSwitch = true;
            }

            PredictTargetFromAdapter(adapter);
        }

        /// <summary>
        /// Undoes the output subscriptions made in Loaded and calls StopMtr, so a hidden view no
        /// longer reacts to ping output. It also drops the adapter-change subscription, which Loaded
        /// makes again.
        /// </summary>
        private void NetworkDiagnosticsView_Unloaded(object sender, RoutedEventArgs e)
        {
            StopMtr();
            DiagnosticsService.OutputReceived -= OnOutputReceived;
            DiagnosticsService.ErrorReceived -= OnOutputReceived;
            TerminalService.GlobalOutputReceived -= OnOutputReceived;
            PresetService.PresetApplied -= OnPresetApplied;
            PresetService.PresetSelected -= OnPresetApplied;
            IpEditorView.ActiveAdapterChanged -= OnActiveAdapterChanged;
        }

        /// <summary>
        /// Called when user clicks Reset. Purges persistent target settings and 
        /// pre-fills the IP/Subnet/Gateway box from the current adapter.
        /// </summary>
        public void ResetToDefaults(NetWorks.Models.NetworkAdapterInfo adapter)
        {
            // Before the view is loaded, the request is stored and replayed by Loaded; only the
            // most recent adapter is kept.
            if (!IsLoaded) 
            {
                _pendingResetAdapter = adapter;
                _pendingReset = true;
                return;
            }

            // Any exception is logged as a warning and ends the reset where it failed, leaving the
            // earlier steps applied.
            try
            {
                // 1. Clear UI and Persisted State
                TargetIpBox.Text = "";
                PortBox.Text = "";
                CurrentTarget = "";
                CurrentPort = "";
                // Index 0 is the first browser entry, the same one SelectBrowserByName falls back
                // to.
                BrowserSelector.SelectedIndex = 0;
                _currentPreset = null;
                _lastPredictedTarget = null;

                // Clear any adapter-switch alert on the IP editor when user resets the panel
                IpEditorView.RequestClearAlertIndicator();

                // Reset buttons
                BtnPing.IsDefault = true;
                BtnTestPort.IsDefault = false;

                // 2. Predict from current adapter
                PredictTargetFromAdapter(adapter);

                UpdateTerminalButtonState();
                UpdateOpenBrowserButtonState();
            }
            catch (Exception ex)
            {
                NetWorks.Services.LogService.Instance.WriteLogAsync($"Error resetting diagnostics defaults: {ex.Message}", NetWorks.Services.LogLevel.WARNING);
            }
        }

        // Static Method for External Calls (Presets, Dashboard)
        public static void ClearSavedTarget()
        {
            // Resets only the static state and leaves the live boxes untouched; ClearActiveTarget
            // adds that part. HTTPS goes back to true, the same default a preset applies.
            CurrentTarget = "";
            CurrentPort = "";
            CurrentHttps = true;
            CurrentBrowser = "";
            CurrentNotes = "";
        }

        public static void ClearActiveTarget()
        {
             ClearSavedTarget();
             if (MainWindow.Instance?.DiagnosticsView is NetworkDiagnosticsView view && view.IsLoaded)
             {
                 view.TargetIpBox.Text = "";
                 view.PortBox.Text = "";
                 view.UseHttpsCheck.IsChecked = true;
                 // Guarded because Loaded fills the browser list asynchronously, so it may still
                 // be empty.
                 if (view.BrowserSelector.Items.Count > 0) view.BrowserSelector.SelectedIndex = 0;
                 view._currentPreset = null;
             }
        }

        /// <summary>
        /// Picks an adapter in order: the one passed in, then the main window's active adapter,
        /// then the first adapter that is up with a non-link-local IPv4. From it, derives a default
        /// target and writes it on the UI thread, unless a preset owns the box or the refresh
        /// helper declines. Failures are logged, never thrown.
        /// </summary>
        async void PredictTargetFromAdapter(NetWorks.Models.NetworkAdapterInfo? specificAdapter = null)
        {
            try
            {
                NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] PredictTargetFromAdapter started. IsLoaded={this.IsLoaded}, HasAdapter={specificAdapter != null}", NetWorks.Services.LogLevel.DEBUG);

                // Without an explicit adapter, an unloaded view does nothing; with one, the
                // prediction still runs.
                if (!this.IsLoaded && specificAdapter == null) return;

                var active = specificAdapter;

                if (active == null)
                {
                    // Try to get from MainWindow first
                    active = MainWindow.Instance?.GetActiveAdapter();
                    NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] Got active adapter from MainWindow: {active?.Name ?? "NULL"}", NetWorks.Services.LogLevel.DEBUG);
                }

                if (active == null)
                {
                    NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] No active adapter, fetching adapter list...", NetWorks.Services.LogLevel.DEBUG);
                    var adapters = await _networkService.GetAdaptersAsync();
                    NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] Found {adapters.Count} adapters", NetWorks.Services.LogLevel.DEBUG);

                    // Skips addresses starting with 169.254, the IPv4 link-local range a host
                    // assigns itself when no DHCP server answers.
                    active = adapters.FirstOrDefault(a =>
                        a.Status == System.Net.NetworkInformation.OperationalStatus.Up &&
                        !string.IsNullOrEmpty(a.IPv4) &&
                        !a.IPv4.StartsWith("169.254", StringComparison.Ordinal));

                    NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] Selected adapter: {active?.Name ?? "NULL"}", NetWorks.Services.LogLevel.DEBUG);
                }

                if (active == null || string.IsNullOrEmpty(active.IPv4))
                {
                    NetWorks.Services.LogService.Instance.WriteLogAsync("[DEBUG] No valid adapter to predict target", NetWorks.Services.LogLevel.DEBUG);
                    return;
                }

                NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] Using adapter {active.Name} with IP {active.IPv4}, Gateway {active.Gateway}", NetWorks.Services.LogLevel.DEBUG);

                // Check if Gateway shares the first two octets with the adapter's IP
                bool gatewayInSubnet = false;

                if (!string.IsNullOrEmpty(active.Gateway) && active.Gateway != "0.0.0.0")
                {
                    var gatewayParts = active.Gateway.Split('.');
                    var adapterParts = active.IPv4.Split('.');

                    if (gatewayParts.Length == 4 && adapterParts.Length == 4)
                    {
                        gatewayInSubnet = (gatewayParts[0] == adapterParts[0] &&
                                         gatewayParts[1] == adapterParts[1]);
                    }
                }

                NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] Gateway in subnet: {gatewayInSubnet}", NetWorks.Services.LogLevel.DEBUG);

                // Apply on UI thread
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // CRITICAL: If a preset is active, DO NOT overwrite the target box
                        // This ensures that the selected preset "sticks" when returning to the tab
                        if (_currentPreset != null)
                        {
                            NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] Preset active ({_currentPreset.Name}), skipping auto-target overwrite.", NetWorks.Services.LogLevel.DEBUG);
                            return;
                        }

                        NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] Updating UI with target IP", NetWorks.Services.LogLevel.DEBUG);

                        if (TargetIpBox == null)
                        {
                            NetWorks.Services.LogService.Instance.WriteLogAsync("[ERROR] TargetIpBox is NULL in Dispatcher", NetWorks.Services.LogLevel.ERROR);
                            return;
                        }
                       
                        string targetIp = "";
                        if (gatewayInSubnet)
                        {
                            targetIp = active.Gateway;
                        }
                        else
                        {
                            // If gateway is outside subnet (rare), just use the .1 of the IP's subnet
                            var parts = active.IPv4.Split('.');
                            if (parts.Length == 4)
                            {
                                targetIp = $"{parts[0]}.{parts[1]}.{parts[2]}.1";
                            }
                        }

                        if (!string.IsNullOrEmpty(targetIp))
                        {
                            // The adapter-switch flag is used up here, before the helper runs, so
                            // it affects exactly one prediction whether or not the box is updated.
                            bool refresh = _targetRefreshOnAdapterSwitch;
                            _targetRefreshOnAdapterSwitch = false;

                            // Update when: Tools panel skipped while elsewhere in app, and we still track what
                            // we auto-applied last. Do not overwrite a custom entry just because IP changed.
                            if (NetWorks.Helpers.IpEditorRefreshHelper.ShouldUpdateDiagnosticsTarget(
                                    TargetIpBox.Text,
                                    _lastPredictedTarget,
                                    isPresetActive: _currentPreset != null,
                                    refresh))
                            {
                                // Recording the written value lets later predictions recognise the
                                // box as still auto-filled.
                                TargetIpBox.Text = targetIp;
                                _lastPredictedTarget = targetIp;
                            }
                        }

                        // Update tooltip to show current host details
                        // Intentionally NOT calling ParseTargetInput() here to prevent race conditions with PresetApplied
                        if (!string.IsNullOrEmpty(active.IPv6))
                        {
                            // The tooltip is updated even when the helper kept the current text,
                            // so it describes the adapter just used.
                            TargetIpBox.ToolTip = $"Adapter: {active.Name}\nIP: {active.IPv4}\nIPv6: {active.IPv6}";
                        }
                        else
                        {
                            TargetIpBox.ToolTip = $"Adapter: {active.Name}\nIP: {active.IPv4}";
                        }

                        NetWorks.Services.LogService.Instance.WriteLogAsync($"[DEBUG] UI updated successfully with {TargetIpBox.Text}", NetWorks.Services.LogLevel.DEBUG);
                    }
                    catch (Exception ex2)
                    {
                        NetWorks.Services.LogService.Instance.WriteLogAsync($"[ERROR] Failed to update UI in Dispatcher: {ex2.Message}\n{ex2.StackTrace}", NetWorks.Services.LogLevel.ERROR);
                    }
                });
            }
            catch (Exception ex)
            {
                NetWorks.Services.LogService.Instance.WriteLogAsync($"[ERROR] PredictTarget Error: {ex.Message}\n{ex.StackTrace}", NetWorks.Services.LogLevel.ERROR);
            }
        }

        // PresetApplied: Populate target input with selected preset's target
        public void OnPresetApplied(NetWorks.Services.PresetItem? preset)
        {
             // A null preset clears the boxes and the static state and drops the alert indicator.
             // Otherwise the target is the first non-empty of URL, Target, Gateway and IpAddress.
             // The port is cleared, HTTPS is set to true, and ParseTargetInput runs before the
             // static values are copied from the controls.
             try
            {
                if (preset == null)
                {
                    _currentPreset = null;
                    _lastPredictedTarget = null;
                    TargetIpBox.Text = "";
                    PortBox.Text = "";
                    BrowserSelector.SelectedIndex = 0;

                    // Clear transient variables too so new opens of the view are clean
                   CurrentTarget = "";
                   CurrentPort = "";
                   CurrentNotes = "";
                   CurrentBrowser = "";

                    NetWorks.Services.LogService.Instance.WriteLogAsync("Preset configuration cleared.", NetWorks.Services.LogLevel.DEBUG);
                    UpdateTerminalButtonState();
                    UpdateOpenBrowserButtonState();
                    IpEditorView.RequestClearAlertIndicator();
                    return;
                }

                // _lastPredictedTarget is cleared so the preset's value is never taken for an
                // auto-filled one.
                _currentPreset = preset;
                _lastPredictedTarget = null;
                
                // 1. Reset unused fields
                PortBox.Text = "";
                UseHttpsCheck.IsChecked = true;
                 if (BrowserSelector.Items.Count > 0) BrowserSelector.SelectedIndex = 0; // Reset to default

                // 2. Resolve Target
                string t = preset.URL;
                // If all four fields are empty, t stays null or empty and the box is cleared.
                if (string.IsNullOrEmpty(t)) t = preset.Target;
                if (string.IsNullOrEmpty(t)) t = preset.Gateway;
                if (string.IsNullOrEmpty(t)) t = preset.IpAddress;
                
                TargetIpBox.Text = t;

                // 3. Trigger parser to resolve CIDR based on the newly populated text
                ParseTargetInput();

                // CurrentPort and CurrentHttps are read back from the controls after
                // ParseTargetInput, so they reflect what the boxes hold at this point rather than
                // the preset itself.
                CurrentTarget = t;
                CurrentNotes = preset.Notes ?? "";
                CurrentBrowser = preset.Browser ?? "";
                CurrentPort = PortBox.Text;
                CurrentHttps = UseHttpsCheck.IsChecked ?? false;

                // 4. Select Browser if matches
                SelectBrowserByName(CurrentBrowser);
                NetWorks.Services.LogService.Instance.WriteLogAsync($"Loaded preset: {preset.Name} (Target: {TargetIpBox.Text})", NetWorks.Services.LogLevel.INFO);
                UpdateTerminalButtonState();
                UpdateOpenBrowserButtonState();
            }
            catch(Exception ex)
            {
                Services.LogService.Instance.WriteLogAsync("[Error] Failed apply preset: "+ex.Message, NetWorks.Services.LogLevel.ERROR);
            }
        }

        /// <summary>
        /// Maps a stored browser name onto a BrowserSelector item. "Automated-Workflow" leaves the
        /// selection as it is, and "System Default", "Default" and "IE Mode" are renamed to their
        /// list labels. It then tries an exact case-insensitive match, then a containment match in
        /// either direction: "Chrome" selects an item "Google Chrome". With no match the first item
        /// is selected; null or empty input changes nothing.
        /// </summary>
        void SelectBrowserByName(string name)
        {
            if (string.IsNullOrEmpty(name) || BrowserSelector == null) return;

            if (name.Equals("Automated-Workflow", StringComparison.OrdinalIgnoreCase)) return;

            if (name.Equals("System Default", StringComparison.OrdinalIgnoreCase) || name.Equals("Default", StringComparison.OrdinalIgnoreCase))
            {
                 name = "Default Browser";
            }
            if (name.Equals("IE Mode", StringComparison.OrdinalIgnoreCase)) 
            {
                name = "Internet Explorer (Mode)";
            }

            foreach (var item in BrowserSelector.Items)
            {
                if (item != null && string.Equals(item.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    BrowserSelector.SelectedItem = item;
                    return;
                }
            }

            // Fallback
             foreach (string item in BrowserSelector.Items)
                {
                    if (item.Contains(name, StringComparison.OrdinalIgnoreCase) || name.Contains(item, StringComparison.OrdinalIgnoreCase))
                {
                    BrowserSelector.SelectedItem = item;
                    return;
                }
            }
            BrowserSelector.SelectedIndex = 0;
        }

        /// <summary>
        /// Marshals to the UI thread, since it reads TargetIpBox and updates the chart whichever
        /// thread raised the output. Lines are sorted by text. Windows ping failure phrases raise
        /// the loss notification once and add a failure point. "Reply from" lines clear the latch
        /// and feed latency parsing. Banner and statistics lines go to the app log. Other lines are
        /// ignored, and exceptions inside are dropped.
        /// </summary>
        void OnOutputReceived(string message)
        {
             if (string.IsNullOrEmpty(message)) return;
             // Write to the MAIN app log instead of the local console
             base.Dispatcher.Invoke(() => 
             {
                 try 
                 {
                     // Detect Failure (Trigger Error Indicator)
                     if (message.Contains("Request timed out", StringComparison.OrdinalIgnoreCase) || 
                         message.Contains("Destination host unreachable", StringComparison.OrdinalIgnoreCase) ||
                         message.Contains("General failure", StringComparison.OrdinalIgnoreCase) ||
                         message.Contains("Transmit failed", StringComparison.OrdinalIgnoreCase) ||
                         message.Contains("could not find host", StringComparison.OrdinalIgnoreCase))
                     {
                         if (!_hasToastedFailure)
                         {
                             _hasToastedFailure = true;
                             NotificationService.Instance.Show("Connection Interrupted", $"Target {TargetIpBox.Text} is no longer reachable.", NotificationType.Error, () => 
                             {
                                  AppNavigation.NavigateTo("Tools");
                             });
                             NetWorks.Services.LogService.Instance.WriteLogAsync($"Ping Issue: {message.Trim()}", NetWorks.Services.LogLevel.WARNING);
                         }

                         // Optimistic Chart Drop: Show Red immediately
                         if (!string.IsNullOrEmpty(_lastSeenIp))
                         {
                             // A point of -1 is added for every failure line, not only the first,
                             // so each lost reply appears on the chart.
                             AddPingPoint(_lastSeenIp, -1);
                         }
                     }
                     // Detect Success (Reset Indicator)
                     else if (message.Contains("Reply from", StringComparison.OrdinalIgnoreCase))
                     {
                         if (_hasToastedFailure)
                         {
                             _hasToastedFailure = false;
                             NotificationService.Instance.Show("Connection Restored", $"Target {TargetIpBox.Text} is now reachable.", NotificationType.Success, () => 
                             {
                                  AppNavigation.NavigateTo("Tools");
                             });
                             NetWorks.Services.LogService.Instance.WriteLogAsync($"Ping Success: Target is reachable again.", NetWorks.Services.LogLevel.INFO);
                         }

                         // --- Latency Charting ---
                         ParseLatencyFromMessage(message);
                     }
                     else if (message.Contains("Pinging", StringComparison.OrdinalIgnoreCase))
                     {
                         NetWorks.Services.LogService.Instance.WriteLogAsync(message.Trim() ?? "", NetWorks.Services.LogLevel.INFO);
                     }
                     else if (message.Contains("Statistics", StringComparison.OrdinalIgnoreCase) || 
                              message.Contains("Packets:", StringComparison.OrdinalIgnoreCase))
                     {
                         NetWorks.Services.LogService.Instance.WriteLogAsync(message.Trim(), NetWorks.Services.LogLevel.INFO);
                     }
                 }
                 catch {}
             });
        }

        /// <summary>
        /// Leaving the box parses its text, the same parse that Enter and an applied preset
        /// trigger.
        /// </summary>
        void TargetIpBox_LostFocus(object sender, RoutedEventArgs e)
        {
             ParseTargetInput();
        }

        void TargetIpBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
             // A triple-click selects the whole target; marking the event handled stops the box's
             // own click handling from replacing that selection.
             if (e.ClickCount == 3)
             {
                 TargetIpBox.SelectAll();
                 e.Handled = true;
             }
        }

        void TargetIpBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter always parses first, so the ping uses the parsed input. The ping runs only
            // when its button is default and enabled; otherwise the key is left unhandled.
            if (e.Key == Key.Enter)
            {
                ParseTargetInput();
                
                // Logic: Execute PING ONLY if it is the current default. The Netsh buttons will never satisfy this.
                if (BtnPing.IsDefault && BtnPing.IsEnabled)
                {
                    BtnPing_Click(BtnPing, new RoutedEventArgs());
                    e.Handled = true;
                }
            }
        }

        void PortBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the port test only when that button is default and enabled, which typing
            // in the port box sets up.
            if (e.Key == Key.Enter && BtnTestPort.IsDefault && BtnTestPort.IsEnabled)
            {
                TestPort_Click(BtnTestPort, new RoutedEventArgs());
                e.Handled = true;
            }
        }
    }
}
