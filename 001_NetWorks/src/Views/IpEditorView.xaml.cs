/*
 * The IP editor on the "IP" page: the adapter list (NetworkAdapterService through AdapterVisibility),
 * the five address fields, Set IP (static or DHCP, with DNS and secondary addresses) after
 * AdapterChangeGuard, and the buttons for NIC Properties, secondary IPs, revert, Wi-Fi, enable or
 * disable, rename, DNS flush and stack reset. A background poll re-reads the adapters and refills
 * the fields only when IpEditorRefreshHelper allows it, and feeds AdapterLinkTracker, whose
 * confirmed link up/down events become toasts when NotifyOnAdapterLinkChange is on. A preset selected in PresetsView fills the
 * fields; a preset announced through PresetService.PresetApplied (Set IP, or the tray) is applied
 * to the active adapter. ActiveAdapter is shared with the other pages through static members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views
{
    public partial class IpEditorView : UserControl
    {
        private static NetworkAdapterInfo? _activeAdapter;

        /// <summary>The adapter the IP editor works on; other pages read it and may set it.</summary>
        public static NetworkAdapterInfo? ActiveAdapter
        {
            get => _activeAdapter;
            set
            {
                _activeAdapter = value;
                ActiveAdapterChanged?.Invoke(value);
            }
        }

        /// <summary>Raised whenever ActiveAdapter is set.</summary>
        public static event Action<NetworkAdapterInfo?>? ActiveAdapterChanged;

        private static event Action? ClearAlertRequested;

        /// <summary>Clears the "adapter changed" alert on the IP editor, if one is showing.</summary>
        public static void RequestClearAlertIndicator() => ClearAlertRequested?.Invoke();

        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

        private readonly NetworkAdapterService _network = new NetworkAdapterService();
        private readonly AdapterLinkTracker _linkTracker = new AdapterLinkTracker();
        private readonly DispatcherTimer _refreshTimer;
        private List<NetworkAdapterInfo> _adapters = new();
        private bool _isFilling;
        private bool _isBusy;
        private bool _refreshRunning;
        // What the fields held when last filled from the adapter or a preset; edits are judged against it.
        private (string Ip, string Subnet, string Gateway, string Dns1, string Dns2) _baseline = ("", "", "", "", "");
        // What the adapter had when last read into the fields; the poll judges outside changes against it.
        private (string Ip, string Subnet, string Gateway, string Dns1, string Dns2) _adapterValues = ("", "", "", "", "");
        private PresetItem? _selectedPreset;
        // Secondary addresses ("ip/mask") to add after the primary address on Set IP.
        private List<SecondaryIpItem> _secondaryIps = new();
        // Set when the Secondary IPs window changed the rows since the fields were last filled.
        private bool _secondaryIpsEdited;

        public IpEditorView()
        {
            InitializeComponent();
            BtnRevert.Content = AdapterRevertFlow.ButtonText;

            _refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
            _refreshTimer.Tick += async (s, e) => await BackgroundRefreshAsync();

            // The page is kept once created, so the static subscriptions last for the app's life.
            PresetService.PresetSelected += OnPresetSelected;
            PresetService.PresetApplied += OnPresetApplied;
            ActiveAdapterChanged += OnActiveAdapterChanged;
            ClearAlertRequested += () => Dispatcher.BeginInvoke(() => BorderAlert.Visibility = Visibility.Collapsed);
            AdapterSnapshotService.AdapterReverted += _ => Dispatcher.BeginInvoke(async () => await LoadAdaptersAsync(true));

            Loaded += async (s, e) =>
            {
                if (_adapters.Count == 0) await LoadAdaptersAsync(true);
                _refreshTimer.Start();
            };
            Unloaded += (s, e) => _refreshTimer.Stop();
        }

        private NetworkAdapterInfo? SelectedAdapter => ComboAdapters.SelectedItem as NetworkAdapterInfo;

        // ── Adapter list ──────────────────────────────────────────────────────────────────

        /// <summary>Reads the adapter list and keeps the current (or the active) adapter selected.</summary>
        private async Task LoadAdaptersAsync(bool fillFields)
        {
            List<NetworkAdapterInfo> list;
            try { list = await _network.GetAdaptersAsync(); }
            catch (Exception ex)
            {
                SetStatus($"Could not read the network adapters: {ex.Message}", true);
                return;
            }

            var keep = SelectedAdapter ?? ActiveAdapter;
            var match = IpEditorRefreshHelper.FindMatchingAdapter(list, keep?.Id, keep?.Name)
                        ?? list.FirstOrDefault(a => a.Status == OperationalStatus.Up)
                        ?? list.FirstOrDefault();

            _isFilling = true;
            _adapters = list;
            ComboAdapters.ItemsSource = list;
            ComboAdapters.SelectedItem = match;
            _isFilling = false;

            ShowAdapter(match, fillFields);
        }

        private void ShowAdapter(NetworkAdapterInfo? adapter, bool fillFields)
        {
            if (!ReferenceEquals(ActiveAdapter, adapter) && adapter != null) ActiveAdapter = adapter;
            UpdateAdapterInfo(adapter);
            if (adapter == null) return;
            if (fillFields)
            {
                _selectedPreset = null;
                TxtPreset.Visibility = Visibility.Collapsed;
                FillFromAdapter(adapter);
                _secondaryIps = ReadSecondaryIps(adapter);
            }
        }

        private void UpdateAdapterInfo(NetworkAdapterInfo? adapter)
        {
            bool has = adapter != null;
            foreach (var b in new[] { BtnApply, BtnSecondaryIps, BtnNicProperties, BtnRevert, BtnToggleAdapter, BtnRename })
                b.IsEnabled = has;
            if (adapter == null)
            {
                TxtAdapterInfo.Text = "No network adapter found.";
                BtnWifi.Visibility = Visibility.Collapsed;
                return;
            }

            string state = !adapter.IsAdminEnabled ? "Disabled" : adapter.Status.ToString();
            string speed = adapter.Speed > 0 ? $", {adapter.Speed / 1_000_000} Mbps" : "";
            TxtAdapterInfo.Text = $"{adapter.Description} · {state}{speed} · {(adapter.IsDhcpEnabled ? "DHCP" : "Static")}" +
                                  (adapter.IsVpn ? " · VPN" : "");
            BtnToggleAdapter.Content = adapter.IsAdminEnabled ? "Disable adapter" : "Enable adapter";
            BtnWifi.Visibility = adapter.IsWifi || adapter.Kind == AdapterKind.Wireless ? Visibility.Visible : Visibility.Collapsed;
            BtnRevert.IsEnabled = AdapterRevertFlow.HasHistory(adapter);
            UpdateFieldState();
        }

        private void FillFromAdapter(NetworkAdapterInfo adapter)
        {
            var dns = SplitDns(adapter.Dns);
            SetFields(adapter.IPv4, adapter.SubnetMask, adapter.Gateway, dns.Dns1, dns.Dns2, adapter.IsDhcpEnabled);
            _adapterValues = _baseline;
        }

        private void SetFields(string ip, string subnet, string gateway, string dns1, string dns2, bool dhcp)
        {
            _isFilling = true;
            TxtIp.Text = ip ?? "";
            TxtSubnet.Text = subnet ?? "";
            TxtGateway.Text = gateway ?? "";
            TxtDns1.Text = dns1 ?? "";
            TxtDns2.Text = dns2 ?? "";
            RadioDhcp.IsChecked = dhcp;
            RadioStatic.IsChecked = !dhcp;
            _isFilling = false;
            _baseline = (TxtIp.Text, TxtSubnet.Text, TxtGateway.Text, TxtDns1.Text, TxtDns2.Text);
            _secondaryIpsEdited = false;
            UpdateFieldState();
        }

        private static (string Dns1, string Dns2) SplitDns(string? dns)
        {
            var parts = (dns ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return (parts.ElementAtOrDefault(0) ?? "", parts.ElementAtOrDefault(1) ?? "");
        }

        /// <summary>The adapter's IPv4 addresses other than the one shown, as secondary rows.</summary>
        private static List<SecondaryIpItem> ReadSecondaryIps(NetworkAdapterInfo adapter)
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == adapter.Id);
                if (nic == null) return new List<SecondaryIpItem>();
                return nic.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && u.Address.ToString() != adapter.IPv4
                                && !u.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    .Select(u => new SecondaryIpItem { Ip = u.Address.ToString(), Subnet = u.IPv4Mask?.ToString() ?? "" })
                    .ToList();
            }
            catch { return new List<SecondaryIpItem>(); }
        }

        private bool HasUserEditedFields() => IpEditorRefreshHelper.HasUserEditedInputs(
            TxtIp.Text, TxtSubnet.Text, TxtGateway.Text, TxtDns1.Text, TxtDns2.Text,
            _baseline.Ip, _baseline.Subnet, _baseline.Gateway, _baseline.Dns1, _baseline.Dns2);

        /// <summary>
        /// The poll: re-reads the adapters, keeps the selection, and refills the fields only when
        /// the user has no pending edits and no preset is shown; otherwise flags the change.
        /// </summary>
        private async Task BackgroundRefreshAsync()
        {
            if (_refreshRunning || _isBusy || !IsVisible || ComboAdapters.IsDropDownOpen) return;
            _refreshRunning = true;
            try
            {
                List<NetworkAdapterInfo> list;
                try { list = await _network.GetAdaptersAsync(); } catch { return; }

                foreach (var link in _linkTracker.Observe(list.Select(a => new AdapterLinkSample(a.Id, a.Name, a.Kind, a.Status == OperationalStatus.Up))))
                {
                    if (SettingsManager.Current.NotifyOnAdapterLinkChange)
                        NotificationService.Instance.Show("Network Adapter", AdapterLinkTracker.Describe(link), link.Up ? NotificationType.Success : NotificationType.Warning);
                }

                var current = SelectedAdapter;
                var match = IpEditorRefreshHelper.FindMatchingAdapter(list, current?.Id, current?.Name);

                _isFilling = true;
                _adapters = list;
                ComboAdapters.ItemsSource = list;
                ComboAdapters.SelectedItem = match ?? list.FirstOrDefault();
                _isFilling = false;

                if (match == null)
                {
                    if (current != null) ShowAlert($"\"{current.Name}\" is no longer available.");
                    ShowAdapter(SelectedAdapter, true);
                    return;
                }

                _activeAdapter = match; // same adapter, fresher data; not a switch
                UpdateAdapterInfo(match);

                var dns = SplitDns(match.Dns);
                bool liveChanged = IpEditorRefreshHelper.HasUserEditedInputs(
                    match.IPv4, match.SubnetMask, match.Gateway, dns.Dns1, dns.Dns2,
                    _adapterValues.Ip, _adapterValues.Subnet, _adapterValues.Gateway, _adapterValues.Dns1, _adapterValues.Dns2);
                if (!liveChanged) return;

                if (IpEditorRefreshHelper.ShouldOverwriteFields(HasUserEditedFields(), _selectedPreset != null))
                {
                    FillFromAdapter(match);
                    _secondaryIps = ReadSecondaryIps(match);
                }
                else
                {
                    ShowAlert($"The settings of \"{match.Name}\" changed outside the editor. Reload to see them.");
                }
            }
            finally
            {
                _refreshRunning = false;
            }
        }

        private void ShowAlert(string text)
        {
            TxtAlert.Text = text;
            BorderAlert.Visibility = Visibility.Visible;
        }

        private void OnActiveAdapterChanged(NetworkAdapterInfo? adapter)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (adapter == null || ReferenceEquals(adapter, SelectedAdapter)) return;
                var match = IpEditorRefreshHelper.FindMatchingAdapter(_adapters, adapter.Id, adapter.Name);
                if (match == null) { _ = LoadAdaptersAsync(true); return; }
                _isFilling = true;
                ComboAdapters.SelectedItem = match;
                _isFilling = false;
                ShowAdapter(match, true);
            });
        }

        private void ComboAdapters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isFilling) return;
            BorderAlert.Visibility = Visibility.Collapsed;
            ShowAdapter(SelectedAdapter, true);
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            BorderAlert.Visibility = Visibility.Collapsed;
            await LoadAdaptersAsync(true);
        }

        private async void BtnDismissAlert_Click(object sender, RoutedEventArgs e)
        {
            BorderAlert.Visibility = Visibility.Collapsed;
            await LoadAdaptersAsync(true);
        }

        private void RadioMode_Checked(object sender, RoutedEventArgs e) => UpdateFieldState();

        private void UpdateFieldState()
        {
            if (TxtIp == null) return;
            bool isStatic = RadioStatic.IsChecked == true;
            TxtIp.IsEnabled = isStatic;
            TxtSubnet.IsEnabled = isStatic;
            TxtGateway.IsEnabled = isStatic;
            BtnSecondaryIps.IsEnabled = isStatic && SelectedAdapter != null;
        }

        // ── Presets ───────────────────────────────────────────────────────────────────────

        /// <summary>A preset chosen in PresetsView fills the fields (presets without an address leave them).</summary>
        private void OnPresetSelected(PresetItem? preset)
        {
            Dispatcher.BeginInvoke(async () =>
            {
                if (preset == null || preset.IsSeparator || string.IsNullOrWhiteSpace(preset.IpAddress))
                {
                    if (_selectedPreset == null) return;
                    _selectedPreset = null;
                    TxtPreset.Visibility = Visibility.Collapsed;
                    if (SelectedAdapter != null) ShowAdapter(SelectedAdapter, true);
                    return;
                }

                var dns = SplitDns(preset.Dns);
                SetFields(preset.IpAddress, preset.SubnetMask, preset.Gateway, dns.Dns1, dns.Dns2, false);
                _selectedPreset = preset;
                _secondaryIps = (preset.SecondaryIps ?? new List<string>())
                    .Select(s => s.Split('/'))
                    .Where(p => p.Length == 2)
                    .Select(p => new SecondaryIpItem { Ip = p[0], Subnet = p[1] })
                    .ToList();
                TxtPreset.Text = $"Preset \"{preset.Name}\": press Set IP to apply it to this adapter.";
                TxtPreset.Visibility = Visibility.Visible;

                // Preview of the preset's NIC Properties over the adapter's live bindings.
                var adapter = SelectedAdapter;
                if (adapter == null || preset.NicBindings is not { Count: > 0 }) return;
                var rows = await _network.GetAdapterBindingsAsync(adapter.Name);
                if (rows.Count == 0 || !ReferenceEquals(_selectedPreset, preset)) return;
                foreach (var row in rows) row.RealEnabled = row.Enabled;
                int pending = NicPreview.Apply(rows, preset.NicBindings);
                TxtPreset.Text += " " + NicPreview.Hint(preset.Name, pending);
            });
        }

        /// <summary>A preset announced as applied (Set IP with a preset shown, or the tray) is applied to the active adapter.</summary>
        private void OnPresetApplied(PresetItem preset)
        {
            Dispatcher.BeginInvoke(async () =>
            {
                var adapter = ActiveAdapter ?? SelectedAdapter;
                await ApplyPresetAsync(preset, adapter);
            });
        }

        /// <summary>
        /// Puts a preset on an adapter: the static address and gateway, its DNS (left alone when the
        /// preset has none), its secondary addresses and its NIC Properties bindings.
        /// </summary>
        private async Task ApplyPresetAsync(PresetItem preset, NetworkAdapterInfo? adapter)
        {
            if (preset == null || preset.IsSeparator) return;
            if (adapter == null)
            {
                SetStatus("Select a network adapter first.", true);
                return;
            }
            if (string.IsNullOrWhiteSpace(preset.IpAddress))
            {
                SetStatus($"\"{preset.Name}\" holds no adapter settings (no laptop IP address).", true);
                return;
            }
            if (!SecurityValidator.IsValidIpAddress(preset.IpAddress) || !SecurityValidator.IsValidIpAddress(preset.SubnetMask)
                || (!string.IsNullOrWhiteSpace(preset.Gateway) && !SecurityValidator.IsValidIpAddress(preset.Gateway)))
            {
                SetStatus($"\"{preset.Name}\" has an invalid address, mask or gateway.", true);
                return;
            }
            if (!AdapterChangeGuard.Confirm(adapter.Kind, adapter.Name)) return;

            await RunBusyAsync($"Applying \"{preset.Name}\" to {adapter.Name}...", async () =>
            {
                var result = await _network.SetStaticIpAsync(adapter.Name, preset.IpAddress.Trim(), preset.SubnetMask.Trim(),
                    string.IsNullOrWhiteSpace(preset.Gateway) ? null : preset.Gateway.Trim());
                if (!result.Success)
                {
                    SetStatus($"Windows did not accept the address: {ErrorText(result)}", true);
                    return;
                }

                var dns = SplitDns(preset.Dns);
                if (dns.Dns1 != "")
                    await _network.SetDnsServersAsync(adapter.Name, dns.Dns1, dns.Dns2);

                int secondaryFailed = await AddSecondaryIpsAsync(adapter.Name, preset.SecondaryIps?
                    .Select(s => s.Split('/')).Where(p => p.Length == 2)
                    .Select(p => new SecondaryIpItem { Ip = p[0], Subnet = p[1] }) ?? Enumerable.Empty<SecondaryIpItem>());

                int bindingsFailed = 0;
                if (preset.NicBindings is { Count: > 0 })
                    bindingsFailed = await ApplyBindingsAsync(adapter.Name, preset.NicBindings);

                string text = $"\"{preset.Name}\" applied to {adapter.Name}.";
                if (secondaryFailed > 0) text += $" {secondaryFailed} secondary address(es) failed.";
                if (bindingsFailed > 0) text += $" {bindingsFailed} NIC Properties setting(s) failed.";
                SetStatus(text, secondaryFailed + bindingsFailed > 0);
                _ = LogService.Instance.WriteLogAsync(text, LogLevel.INFO);
                NotificationService.Instance.Show("Preset Applied", text, NotificationType.Success, () => AppNavigation.NavigateTo("IP"));
            });
            await LoadAdaptersAsync(true);
        }

        /// <summary>Sets the preset's bindings that differ from the adapter's, after recording the current ones.</summary>
        private async Task<int> ApplyBindingsAsync(string adapterName, List<NicBindingInfo> wanted)
        {
            var current = await _network.GetAdapterBindingsAsync(adapterName);
            if (current.Count == 0) return 0;
            var changes = AdapterSnapshot.BindingChanges(
                AdapterSnapshotService.ToSnapshotBindings(current),
                AdapterSnapshotService.ToSnapshotBindings(wanted));
            if (changes.Count == 0) return 0;
            AdapterSnapshotService.Default.CaptureBindingsBeforeChange(adapterName, "NIC Properties", current);
            int failed = 0;
            foreach (var c in changes)
            {
                var r = await _network.SetAdapterBindingAsync(adapterName, c.ComponentId, c.To);
                if (!r.Success) failed++;
            }
            return failed;
        }

        private async Task<int> AddSecondaryIpsAsync(string adapterName, IEnumerable<SecondaryIpItem> items)
        {
            int failed = 0;
            foreach (var item in items)
            {
                if (!SecurityValidator.IsValidIpAddress(item.Ip) || !SecurityValidator.IsValidIpAddress(item.Subnet)) { failed++; continue; }
                var r = await _network.AddIpAddressAsync(adapterName, item.Ip, item.Subnet);
                if (!r.Success) failed++;
            }
            return failed;
        }

        // ── Set IP ────────────────────────────────────────────────────────────────────────

        private async void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            var adapter = SelectedAdapter;
            if (adapter == null) return;

            // A preset shown unchanged is announced as applied; OnPresetApplied does the work, and
            // the other pages hear of it too.
            if (_selectedPreset != null && !HasUserEditedFields() && !_secondaryIpsEdited && RadioStatic.IsChecked == true)
            {
                ActiveAdapter = adapter;
                PresetService.NotifyPresetApplied(_selectedPreset);
                return;
            }

            bool dhcp = RadioDhcp.IsChecked == true;
            string ip = TxtIp.Text.Trim(), mask = TxtSubnet.Text.Trim(), gw = TxtGateway.Text.Trim();
            string dns1 = TxtDns1.Text.Trim(), dns2 = TxtDns2.Text.Trim();

            string? error = null;
            if (!dhcp && !SecurityValidator.IsValidIpAddress(ip)) error = "The IP address is not valid.";
            else if (!dhcp && !SecurityValidator.IsValidIpAddress(mask)) error = "The subnet mask is not valid.";
            else if (!dhcp && gw != "" && !SecurityValidator.IsValidIpAddress(gw)) error = "The gateway is not valid.";
            else if (dns1 != "" && !SecurityValidator.IsValidIpAddress(dns1)) error = "DNS 1 is not valid.";
            else if (dns2 != "" && !SecurityValidator.IsValidIpAddress(dns2)) error = "DNS 2 is not valid.";
            else if (dns1 == "" && dns2 != "") error = "Fill DNS 1 before DNS 2.";
            if (error != null)
            {
                SetStatus(error, true);
                return;
            }

            if (!dhcp)
            {
                string conflict = _network.CheckIpConflict(ip, adapter.Id, adapter.Name);
                if (!string.IsNullOrEmpty(conflict))
                {
                    var answer = ThemedDialog.Show($"{ip} is already used by \"{conflict}\". Set it on \"{adapter.Name}\" anyway?",
                        "Address in use", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (answer != MessageBoxResult.Yes) return;
                }
            }

            if (!AdapterChangeGuard.Confirm(adapter.Kind, adapter.Name)) return;
            ActiveAdapter = adapter;

            await RunBusyAsync(dhcp ? $"Switching {adapter.Name} to DHCP..." : $"Setting {ip} on {adapter.Name}...", async () =>
            {
                CommandResult result;
                int secondaryFailed = 0;
                if (dhcp)
                {
                    result = await _network.SetDhcpAsync(adapter.Name);
                    if (result.Success && dns1 != "")
                        await _network.SetDnsServersAsync(adapter.Name, dns1, dns2);
                }
                else
                {
                    result = await _network.SetStaticIpAsync(adapter.Name, ip, mask, gw == "" ? null : gw);
                    if (result.Success)
                    {
                        await _network.SetDnsServersAsync(adapter.Name, dns1, dns2);
                        secondaryFailed = await AddSecondaryIpsAsync(adapter.Name, _secondaryIps);
                    }
                }

                if (result.Success)
                {
                    string text = dhcp ? $"{adapter.Name} now gets its address by DHCP." : $"{adapter.Name} set to {ip} / {mask}.";
                    if (secondaryFailed > 0) text += $" {secondaryFailed} secondary address(es) failed.";
                    SetStatus(text, secondaryFailed > 0);
                    _ = LogService.Instance.WriteLogAsync(text, LogLevel.INFO);
                }
                else
                {
                    SetStatus($"Windows did not accept the change: {ErrorText(result)}", true);
                }
            });
            await LoadAdaptersAsync(true);
        }

        // ── The other windows ─────────────────────────────────────────────────────────────

        private void BtnSecondaryIps_Click(object sender, RoutedEventArgs e)
        {
            var win = new SecondaryIpWindow(_secondaryIps.Select(i => new SecondaryIpItem { Ip = i.Ip, Subnet = i.Subnet }).ToList(), TxtIp.Text.Trim())
            {
                Owner = Window.GetWindow(this)
            };
            if (win.ShowDialog() == true)
            {
                _secondaryIps = win.SecondaryIps;
                _secondaryIpsEdited = true;
                SetStatus($"{_secondaryIps.Count} secondary address(es) will be added when you press Set IP.", false);
            }
        }

        private async void BtnNicProperties_Click(object sender, RoutedEventArgs e)
        {
            var adapter = SelectedAdapter;
            if (adapter == null) return;
            new NicPropertiesWindow(adapter.Name) { Owner = Window.GetWindow(this) }.ShowDialog();
            await LoadAdaptersAsync(false);
        }

        private async void BtnRevert_Click(object sender, RoutedEventArgs e)
        {
            var adapter = SelectedAdapter;
            if (adapter == null) return;
            if (AdapterRevertFlow.Show(Window.GetWindow(this), adapter))
                await LoadAdaptersAsync(true);
        }

        private async void BtnWifi_Click(object sender, RoutedEventArgs e)
        {
            var adapter = SelectedAdapter;
            if (adapter == null) return;

            List<WifiNetworkChoice> choices = new();
            await RunBusyAsync("Looking for Wi-Fi networks...", async () =>
                choices = await _network.GetWifiNetworkChoicesAsync(adapter.Name));

            var picker = new WifiNetworkPickerWindow(adapter.Name, choices) { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true || string.IsNullOrEmpty(picker.SelectedSsid)) return;

            await RunBusyAsync($"Connecting to {picker.SelectedSsid}...", async () =>
            {
                var result = picker.SelectedHasSavedProfile
                    ? await _network.ConnectToWifiAsync(adapter.Name, picker.SelectedSsid)
                    : await _network.ConnectToNewWifiAsync(adapter.Name, picker.SelectedSsid, picker.SelectedPassword ?? "",
                        picker.SelectedIsHidden, picker.SelectedIsOpen);
                SetStatus(result.Success ? $"Connected to {picker.SelectedSsid}." : $"Could not connect: {ErrorText(result)}", !result.Success);
            });
            await LoadAdaptersAsync(true);
        }

        private async void BtnToggleAdapter_Click(object sender, RoutedEventArgs e)
        {
            var adapter = SelectedAdapter;
            if (adapter == null) return;
            bool enable = !adapter.IsAdminEnabled;
            if (!enable && !AdapterChangeGuard.Confirm(adapter.Kind, adapter.Name)) return;

            await RunBusyAsync($"{(enable ? "Enabling" : "Disabling")} {adapter.Name}...", async () =>
            {
                var result = await _network.ToggleAdapterAsync(adapter.Name, enable);
                SetStatus(result.Success ? $"{adapter.Name} {(enable ? "enabled" : "disabled")}." : $"Windows did not accept the change: {ErrorText(result)}", !result.Success);
            });
            await LoadAdaptersAsync(false);
        }

        private async void BtnRename_Click(object sender, RoutedEventArgs e)
        {
            var adapter = SelectedAdapter;
            if (adapter == null) return;
            var dlg = new InputDialog($"New name for \"{adapter.Name}\":", adapter.Name) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            string newName = dlg.InputText.Trim();
            if (!NetworkAdapterService.ValidateAdapterName(newName, adapter.Name, _adapters.Select(a => a.Name), out string message))
            {
                if (message != "") SetStatus(message, true);
                return;
            }

            await RunBusyAsync($"Renaming {adapter.Name}...", async () =>
            {
                var result = await _network.RenameAdapterAsync(adapter.Name, newName);
                if (result.Success) adapter.Name = newName;
                SetStatus(result.Success ? $"Adapter renamed to {newName}." : $"Windows did not accept the name: {ErrorText(result)}", !result.Success);
            });
            await LoadAdaptersAsync(false);
        }

        private async void BtnFlushDns_Click(object sender, RoutedEventArgs e)
        {
            await RunBusyAsync("Flushing DNS and ARP caches...", async () =>
            {
                var result = await _network.FlushDnsAsync();
                SetStatus(result.Success ? "DNS and ARP caches flushed." : $"Flush failed: {ErrorText(result)}", !result.Success);
            });
        }

        private async void BtnResetStack_Click(object sender, RoutedEventArgs e)
        {
            var answer = ThemedDialog.Show(
                "Reset the TCP/IP stack and Winsock? Windows needs a restart afterwards, and adapter settings go back to their defaults.",
                "Reset IP stack", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;

            await RunBusyAsync("Resetting the IP stack...", async () =>
            {
                var result = await _network.ResetStackAsync();
                SetStatus(result.Success ? "IP stack reset. Restart Windows to finish." : $"Reset failed: {ErrorText(result)}", !result.Success);
            });
        }

        // ── Helpers ───────────────────────────────────────────────────────────────────────

        private async Task RunBusyAsync(string message, Func<Task> work)
        {
            _isBusy = true;
            IsEnabled = false;
            MainWindow.Instance?.SetBusy(true, message);
            SetStatus(message, false);
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                SetStatus($"Failed: {ex.Message}", true);
                _ = LogService.Instance.WriteLogAsync($"IP editor: {ex}", LogLevel.ERROR);
            }
            finally
            {
                IsEnabled = true;
                _isBusy = false;
                MainWindow.Instance?.SetBusy(false);
            }
        }

        private void SetStatus(string text, bool isError)
        {
            TxtStatus.Text = text;
            TxtStatus.SetResourceReference(TextBlock.ForegroundProperty, isError ? "BrushTextCritical" : "BrushTextSecondary");
        }

        private static string ErrorText(CommandResult result)
            => (string.IsNullOrWhiteSpace(result.Error) ? result.Output : result.Error).Trim();
    }
}
