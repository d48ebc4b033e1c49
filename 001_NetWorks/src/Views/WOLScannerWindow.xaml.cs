/*
 * Lets the user pick an adapter, sweep its subnet and save chosen devices as Wake-on-LAN targets.
 * StartScanAsync pings every host address in parallel off the UI thread and discards the replies,
 * then reads the system ARP table for the MAC addresses of those hosts. Results are gathered in a
 * concurrent bag and moved into the grid-bound collection on the UI thread. _isScanning and _cts
 * tie the toggle button, the close button and the running scan together. BtnAddSelected_Click
 * writes new MACs into the settings and calls the owner's callback.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views
{
    public partial class WOLScannerWindow : Window
    {
        /// <summary>
        /// Bound to GridTargets; it is changed only on the UI thread, after both background phases
        /// finish.
        /// </summary>
        private readonly ObservableCollection<DiscoveredTarget> _targets = new ObservableCollection<DiscoveredTarget>();
        /// <summary>
        /// Called only when at least one new device was saved, so the owner can reload its list.
        /// </summary>
        private readonly Action _onScanCompleted;
        private readonly NetworkAdapterService _network = new NetworkAdapterService();
        private bool _isScanning;
        /// <summary>
        /// One source per scan; CancelScan cancels, disposes and clears it, so it is null whenever
        /// no scan is running.
        /// </summary>
        private CancellationTokenSource? _cts;

        public WOLScannerWindow(Action onScanCompleted)
        {
            InitializeComponent();
            _onScanCompleted = onScanCompleted;
            GridTargets.ItemsSource = _targets;
            // Async void, so the constructor returns before adapters arrive; failures show in the
            // status line rather than being thrown.
            LoadAdapters();
        }

        private async void LoadAdapters()
        {
            try
            {
                var adapters = await _network.GetAdaptersAsync();
                ComboAdapters.ItemsSource = adapters;
                if (adapters.Count > 0)
                {
                    // Prefer the adapter that is active in the editor view.
                    var preferred = IpEditorView.ActiveAdapter;
                    // Selection order: the editor's active adapter matched by name, then the first
                    // adapter that is up and has both an IPv4 address and a mask, then the first
                    // in the list.
                    var match = preferred is null
                        ? null
                        : adapters.FirstOrDefault(a => a.Name == preferred.Name);

                    match ??= adapters.FirstOrDefault(a =>
                        a.Status == System.Net.NetworkInformation.OperationalStatus.Up
                        && !string.IsNullOrEmpty(a.IPv4)
                        && !string.IsNullOrEmpty(a.SubnetMask));

                    ComboAdapters.SelectedItem = match ?? adapters.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Failed to load adapters: " + ex.Message;
            }
        }

        private void ComboAdapters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While a scan runs the status line shows scan progress, so a selection change must
            // not overwrite it.
            if (_isScanning) return;
            if (ComboAdapters.SelectedItem is NetworkAdapterInfo adapter)
                TxtStatus.Text = $"Ready to scan {adapter.Name} ({adapter.IPv4})...";
            else
                TxtStatus.Text = "Ready to scan local subnet...";
        }

        private void Window_DragOnly(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Stops any running sweep before the window goes away.
            CancelScan();
            Close();
        }

        private async void BtnToggleScan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_isScanning)
                {
                    CancelScan();
                }
                else
                {
                    await StartScanAsync();
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Scan failed: " + ex.Message;
                ThemedDialog.Show($"Failed to toggle scan: {ex.Message}", "Scan Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void CancelScan()
        {
            // With no scan running, _cts is null and only the UI reset below runs.
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            _isScanning = false;
            BtnToggleScan.Content = "Start Scan";
            TxtStatus.Text = "Scan cancelled.";
            ProgressBarScan.Value = 0;
            BtnAddSelected.IsEnabled = true;
        }

        private async Task StartScanAsync()
        {
            var adapter = ComboAdapters.SelectedItem as NetworkAdapterInfo;
            if (adapter == null)
            {
                ThemedDialog.Show("Please select a network adapter to scan first.", "Scan Error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string ipStr = adapter.IPv4;
            string maskStr = adapter.SubnetMask;

            // Both strings must parse, or there is no network to derive.
            if (!System.Net.IPAddress.TryParse(ipStr, out var localIp) || !System.Net.IPAddress.TryParse(maskStr, out var maskIp))
            {
                ThemedDialog.Show("Invalid adapter IP or subnet mask.", "Scan Error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _isScanning = true;
            BtnToggleScan.Content = "Stop Scan";
            BtnAddSelected.IsEnabled = false;
            ProgressBarScan.Value = 0;
            _targets.Clear();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            byte[] localBytes = localIp.GetAddressBytes();
            byte[] maskBytes = maskIp.GetAddressBytes();
            byte[] netBytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                netBytes[i] = (byte)(localBytes[i] & maskBytes[i]);
            }

            // Calculate prefix length dynamically from mask
            int prefixLength = 0;
            foreach (byte b in maskBytes)
            {
                for (int j = 7; j >= 0; j--)
                {
                    if (((b >> j) & 1) == 1)
                        prefixLength++;
                    else
                        break;
                }
            }

            // If the prefix is smaller than /22 (> 1022 hosts), cap scanning to the local /24 subnet containing the adapter
            if (prefixLength < 22)
            {
                netBytes[0] = localBytes[0];
                netBytes[1] = localBytes[1];
                netBytes[2] = localBytes[2];
                // The ARP filter below checks against the mask too, so it must narrow with the sweep.
                maskBytes = new byte[] { 255, 255, 255, 0 };
                prefixLength = 24;
            }

            uint netVal = (uint)(netBytes[0] << 24 | netBytes[1] << 16 | netBytes[2] << 8 | netBytes[3]);
            // A /24 gives 256 addresses, of which 254 are hosts once the network and broadcast
            // addresses are dropped.
            uint totalHosts = (uint)(1 << (32 - prefixLength));
            TxtStatus.Text = $"Sweeping local subnet ({totalHosts - 2} addresses)...";

            try
            {
                var discovered = new System.Collections.Concurrent.ConcurrentBag<DiscoveredTarget>();
                int completedCount = 0;

                // 1. Sweep all addresses in the calculated local network (skip network and broadcast addresses)
                await Task.Run(() =>
                {
                    var options = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = 50,
                        CancellationToken = token
                    };

                    // Runs from 1 up to, but not including, totalHosts - 1, which skips the
                    // network and broadcast addresses: for a /24 that is offsets 1 to 254.
                    Parallel.For(1, totalHosts - 1, options, (i, state) =>
                    {
                        if (token.IsCancellationRequested) return;

                        uint currentHostVal = netVal + (uint)i;
                        byte[] bytes = new byte[] {
                            (byte)((currentHostVal >> 24) & 0xFF),
                            (byte)((currentHostVal >> 16) & 0xFF),
                            (byte)((currentHostVal >> 8) & 0xFF),
                            (byte)(currentHostVal & 0xFF)
                        };
                        var currentIp = new System.Net.IPAddress(bytes);

                        try
                        {
                            // The reply is ignored; pinging makes the system resolve the address,
                            // so hosts that answer show up in the ARP table read in the next step.
                            // Exceptions are swallowed so that one bad address does not stop the
                            // sweep.
                            using var ping = new Ping();
                            ping.Send(currentIp, 150);
                        }
                        catch
                        {
                        }

                        // Up to 50 iterations run at once, so the counter is incremented
                        // atomically, and the progress bar is updated through the dispatcher
                        // because this code runs off the UI thread.
                        Interlocked.Increment(ref completedCount);
                        double pct = ((double)completedCount / (totalHosts - 2)) * 100.0;
                        Dispatcher.BeginInvoke(new Action(() => ProgressBarScan.Value = pct));
                    });
                }, token);

                // An early return still runs the finally block, which resets the buttons.
                if (token.IsCancellationRequested) return;

                // 2. Parse the ARP table for the MAC addresses of the hosts that answered
                TxtStatus.Text = "Parsing ARP results...";
                await Task.Run(() =>
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo("arp", "-a")
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var proc = System.Diagnostics.Process.Start(startInfo);
                    if (proc != null)
                    {
                        using var reader = proc.StandardOutput;
                        string? line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (token.IsCancellationRequested) return;
                            var match = System.Text.RegularExpressions.Regex.Match(line, @"([0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3})\s+([0-9a-fA-F-]{17})");
                            if (match.Success)
                            {
                                string foundIp = match.Groups[1].Value;
                                string foundMac = match.Groups[2].Value.Replace("-", ":").ToUpper();
                                // Broadcast and all-zero entries are not real devices.
                                if (foundMac != "FF:FF:FF:FF:FF:FF" && foundMac != "00:00:00:00:00:00")
                                {
                                    // Keeps only entries inside the scanned network and leaves out
                                    // the adapter's own address.
                                    if (IsIpInSubnet(foundIp, netBytes, maskBytes) && !foundIp.Equals(ipStr))
                                    {
                                        // Removes duplicates by MAC, so the first ARP line for a
                                        // device sets its IP address.
                                        if (!discovered.Any(t => t.MacAddress == foundMac))
                                        {
                                            discovered.Add(new DiscoveredTarget { IpAddress = foundIp, MacAddress = foundMac });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }, token);

                if (token.IsCancellationRequested) return;

                // Runs on the UI thread after the await; entries are ordered by their address
                // string, character by character.
                foreach (var t in discovered.OrderBy(x => x.IpAddress))
                {
                    _targets.Add(t);
                }

                TxtStatus.Text = $"Scan completed! Found {_targets.Count} local targets.";
                ProgressBarScan.Value = 100;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Scan failed.";
                ThemedDialog.Show($"Target scanning failed: {ex.Message}", "Scan Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Runs on every exit path, including cancellation and early returns, so the toggle
                // button always goes back to Start Scan.
                _isScanning = false;
                BtnToggleScan.Content = "Start Scan";
                BtnAddSelected.IsEnabled = true;
            }
        }

        private bool IsIpInSubnet(string ipAddress, byte[] netBytes, byte[] maskBytes)
        {
            // Text that does not parse, or a non-IPv4 address, is treated as outside the subnet.
            if (!System.Net.IPAddress.TryParse(ipAddress, out var ip))
                return false;

            byte[] testBytes = ip.GetAddressBytes();
            if (testBytes.Length != 4)
                return false;

            for (int i = 0; i < 4; i++)
            {
                if ((testBytes[i] & maskBytes[i]) != netBytes[i])
                    return false;
            }
            return true;
        }

        private void BtnAddSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = _targets.Where(t => t.IsSelected).ToList();
            if (selected.Count == 0)
            {
                ThemedDialog.Show("Please select at least one target device to save.", "Select Targets", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int added = 0;
            foreach (var target in selected)
            {
                // MACs already saved are skipped, compared without regard to case, so a repeat
                // scan adds no duplicates.
                if (!SettingsManager.Current.SavedWOLDevices.Any(d => d.MacAddress.Equals(target.MacAddress, StringComparison.OrdinalIgnoreCase)))
                {
                    string vendor = OuiVendorLookup.Lookup(target.MacAddress);
                    string name = !string.IsNullOrEmpty(vendor)
                        ? $"{vendor} Device ({target.IpAddress})"
                        : $"Discovered Device ({target.IpAddress})";
                    SettingsManager.Current.SavedWOLDevices.Add(new SavedWOLDevice
                    {
                        Name = name,
                        MacAddress = target.MacAddress,
                        IpAddress = target.IpAddress
                    });
                    added++;
                }
            }

            // Settings are written and the owner notified only when something new was added; the
            // window closes either way.
            if (added > 0)
            {
                SettingsManager.Save();
                _onScanCompleted?.Invoke();
            }
            Close();
        }

        /// <summary>
        /// One grid row, created during the ARP parse and then shown in the grid.
        /// </summary>
        public class DiscoveredTarget : INotifyPropertyChanged
        {
            public string IpAddress { get; set; } = "";
            public string MacAddress { get; set; } = "";

            /// <summary>
            /// Starts true, matching the header checkbox, which starts checked.
            /// </summary>
            private bool _isSelected = true;
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Raises the event only on a real change, so the two-way bound row checkbox
                    // refreshes when the header sets every row.
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        OnPropertyChanged(nameof(IsSelected));
                    }
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void HeaderSelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb)
            {
                // Copies the header's state to every row; checking or clearing a single row does
                // not change the header.
                bool isChecked = cb.IsChecked == true;
                foreach (var target in _targets)
                {
                    target.IsSelected = isChecked;
                }
            }
        }
    }
}
