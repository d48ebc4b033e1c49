/*
 * Backs a modal dialog that edits a working copy of a preset and writes the form back into it only
 * when Save passes its checks. The constructor copies the incoming preset, fills the controls,
 * wires the paste, IP-entry, tray and expander handlers, and keeps the untouched preset for change
 * detection. The IP boxes share one set of keystroke, text-change and focus handlers, coordinated
 * through two window-level flags. Adapter bindings are read lazily the first time their expander
 * opens, and only a session that opened it writes bindings back. The caller reads Preset after the
 * dialog closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NetWorks.Helpers;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using NetWorks.Models;
using NetWorks.Services;
using System.Linq.Expressions;

namespace NetWorks.Views
{
    public partial class PresetEditorWindow : Window
    {
        /// <summary>
        /// One instance serves all binding scans this dialog makes; it is used only by
        /// LoadNicPropertiesForEditorAsync.
        /// </summary>
        private readonly NetworkAdapterService _networkService = new();
        /// <summary>
        /// Bound as the checkbox list's ItemsSource, so Add and Clear show up in the UI
        /// immediately, and the TwoWay Enabled binding writes ticks straight into these items.
        /// </summary>
        private readonly ObservableCollection<NicBindingInfo> _nicBindings = new();
        /// <summary>
        /// The working copy edited by this dialog; it is always assigned by the constructor, even
        /// when loading fails, and is only filled from the controls in BtnSave_Click.
        /// </summary>
        public PresetItem Preset { get; private set; }
        
        /// <summary>
        /// When set, Save refuses any changed configuration unless the name differs from the
        /// original, so the edit becomes a new preset.
        /// </summary>
        private bool _isProtected;
        /// <summary>
        /// Baseline for HasDataChanged and the name check in Save; a blank PresetItem for a new
        /// preset, so any filled field counts as a change.
        /// </summary>
        private PresetItem? _originalPreset;
        /// <summary>
        /// Set once the binding panel has been populated; it gates the reload, the binding
        /// comparison in HasDataChanged and the binding write-back in Save.
        /// </summary>
        private bool _nicPropertiesLoaded;
        /// <summary>
        /// Shared by every IP box: PreviewKeyDown records whether the last key was Backspace, and
        /// TextChanged reads it to decide whether to auto-append a dot.
        /// </summary>
        private bool _isBackspace;
        /// <summary>
        /// Re-entrancy guard, because assigning textBox.Text inside a TextChanged handler raises
        /// TextChanged again.
        /// </summary>
        private bool _isUpdating;

        /// <summary>
        /// Without a preset, the dialog opens in create mode; isProtected only has an effect when
        /// the name is kept on save.
        /// </summary>
        public PresetEditorWindow(PresetItem? existingPreset = null, bool isProtected = false)
        {
            InitializeComponent();
            
            _isProtected = isProtected;

            if (existingPreset != null)
            {
                try
                {
                    _originalPreset = existingPreset;
                    // The secondary IP list and each binding are copied into new objects, so edits
                    // here never reach the caller's preset until the caller takes Preset.
                    Preset = new PresetItem
                    {
                        Name = existingPreset.Name,
                        IpAddress = existingPreset.IpAddress,
                        SubnetMask = existingPreset.SubnetMask,
                        Gateway = existingPreset.Gateway,
                        Dns = existingPreset.Dns,
                        Target = existingPreset.Target,
                        URL = existingPreset.URL,
                        Notes = existingPreset.Notes,
                        Browser = existingPreset.Browser,
                        NoteAlertLevel = existingPreset.NoteAlertLevel ?? "Standard",
                        Group = existingPreset.Group ?? "",
                        IsDefault = existingPreset.IsDefault,
                        ShowInTrayQuickPresets = existingPreset.ShowInTrayQuickPresets,
                        Username = existingPreset.Username,
                        EncryptedPassword = existingPreset.EncryptedPassword,
                        VaultCredentialId = existingPreset.VaultCredentialId,
                        PrivateKeyFile = existingPreset.PrivateKeyFile,
                        SecondaryIps = existingPreset.SecondaryIps != null 
                            ? new List<string>(existingPreset.SecondaryIps) 
                            : new List<string>(),
                        NicBindings = existingPreset.NicBindings?
                            .Select(b => new NicBindingInfo
                            {
                                ComponentId = b.ComponentId,
                                DisplayName = b.DisplayName,
                                Enabled = b.Enabled
                            })
                            .ToList()
                    };

                    // Must run after Preset is assigned, because it reads every field from it.
                    PopulateFields();

                    // Dynamic Title handled here now that we know the mode
                    if (_isProtected) this.Title = "View Protected Preset";
                    else this.Title = "Edit Preset";
                }
                catch (Exception ex)
                {
                    // A failed load still leaves a usable blank Preset, so the handlers below can
                    // run without null checks.
                    ThemedDialog.Show($"Error loading preset: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                    Preset = new PresetItem();
                    this.Title = "Error Loading Preset";
                }
            }
            else
            {
                // Both the working copy and the baseline start blank in create mode.
                Preset = new PresetItem();
                _originalPreset = new PresetItem();
                this.Title = "New Preset";
                // A caller may prefill Preset after construction (target, notes, browser), so the
                // form is filled once the window loads.
                Loaded += (s, e) => PopulateFields();
            }

            // Lock Pasting to the Target Field
            DataObject.AddPastingHandler(TxtTarget, OnTargetPaste);

            // Hook up Events
            RefreshCredentialList();
            // Runs after PopulateFields, so the loaded text is filled in before these handlers
            // exist and is not reformatted on load.
            AttachValidations(); // Calls the helper below
            // Uses Preset.Name to exclude this preset from the tray count, so it must come after
            // Preset is set.
            RefreshTrayCheckboxState();

            ListPresetNicProperties.ItemsSource = _nicBindings;
            // The two expanders close each other, so only one of the SSH and binding panels is
            // open at a time.
            ExpSshAuth.Expanded += (s, e) =>
            {
                if (ExpNicProperties.IsExpanded) ExpNicProperties.IsExpanded = false;
            };
            // The scan runs only on the first expansion; later toggles keep whatever the user has
            // ticked.
            ExpNicProperties.Expanded += async (s, e) =>
            {
                if (ExpSshAuth.IsExpanded) ExpSshAuth.IsExpanded = false;
                if (!_nicPropertiesLoaded) await LoadNicPropertiesForEditorAsync();
            };
        }

        /// <summary>
        /// Rebuilds the credential list from the settings store, sorted by name, and restores the
        /// previous selection by its Id when that Id is still present.
        /// </summary>
        private void RefreshCredentialList()
        {
            // Captured before ItemsSource is replaced, because replacing the source clears the
            // selection.
            string? current = CmbSshCredential.SelectedValue as string;
            
            CmbSshCredential.ItemsSource = SettingsManager.Current.HubCredentials
                .OrderBy(c => c.Name)
                .ToList();

            if (!string.IsNullOrEmpty(current))
            {
                CmbSshCredential.SelectedValue = current;
            }
        }

        private void BtnAddCredential_Click(object sender, RoutedEventArgs e)
        {
            var win = new ManageCredentialsWindow { Owner = this };
            win.ShowDialog();
            // Reloads after the manager closes, so credentials added or removed there show at once
            // with the selection kept.
            RefreshCredentialList();
        }

        /// <summary>
        /// Loads the active adapter's current binding state into the editor, keeping any
        /// enabled states already saved with this preset. Without an active adapter, the
        /// bindings saved with the preset are shown instead.
        /// </summary>
        private async Task LoadNicPropertiesForEditorAsync()
        {
            _nicPropertiesLoaded = true; // don't re-clobber in-progress edits if the expander toggles again
            _nicBindings.Clear();

            // The adapter chosen elsewhere in the app decides which NIC is scanned; with none
            // chosen, the saved list is shown instead.
            string? activeAdapter = IpEditorView.ActiveAdapter?.Name;
            if (string.IsNullOrWhiteSpace(activeAdapter))
            {
                // No adapter available right now: show whatever this preset already captured,
                // so the user can still change those bindings.
                if (Preset.NicBindings != null)
                {
                    // Copies are added, so ticking a box here does not change Preset.NicBindings
                    // before Save.
                    foreach (var saved in Preset.NicBindings)
                    {
                        _nicBindings.Add(new NicBindingInfo
                        {
                            ComponentId = saved.ComponentId,
                            DisplayName = saved.DisplayName,
                            Enabled = saved.Enabled
                        });
                    }
                }
                // The hint differs depending on whether there were saved bindings to show.
                TxtNicPropertiesHint.Text = _nicBindings.Count > 0
                    ? "Showing the bindings last saved with this preset. Open Connection Center and select an adapter to refresh from live values."
                    : "Open Connection Center and select an adapter first, so NetWorks knows which NIC's bindings to show here.";
                TxtNicPropertiesHint.Visibility = Visibility.Visible;
                ScrollPresetNicProperties.Visibility = _nicBindings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            TxtNicPropertiesHint.Visibility = Visibility.Collapsed;
            // The busy overlay is cleared in the finally block, so it is removed even when the
            // scan throws.
            MainWindow.Instance?.SetBusy(true, $"Scanning NIC bindings for {activeAdapter}...");
            try
            {
                var liveBindings = await _networkService.GetAdapterBindingsAsync(activeAdapter);

                // Preserve any previously-saved Enabled states; unknown/new components fall back to
                // the live value the adapter currently reports.
                var saved = Preset.NicBindings?.ToDictionary(b => b.ComponentId, b => b.Enabled, StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                // Sorted by display name. The live objects themselves go into the list and are
                // edited in place through the checkbox binding.
                foreach (var live in liveBindings.OrderBy(b => b.DisplayName))
                {
                    // Example: saved says ms_tcpip6 off, live reports it on; the checkbox shows
                    // off. A component missing from the saved list keeps its live value.
                    if (saved.TryGetValue(live.ComponentId, out bool savedEnabled))
                    {
                        live.Enabled = savedEnabled;
                    }
                    _nicBindings.Add(live);
                }

                // An empty result with no exception still leaves the panel hidden and shows a hint
                // instead.
                if (_nicBindings.Count == 0)
                {
                    TxtNicPropertiesHint.Text = "Couldn't read bindings for the active adapter. Make sure NetWorks is running as Administrator.";
                    TxtNicPropertiesHint.Visibility = Visibility.Visible;
                }

                ScrollPresetNicProperties.Visibility = _nicBindings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Duplicate ComponentIds in the saved bindings make ToDictionary throw, which also
                // ends up here.
                TxtNicPropertiesHint.Text = $"Failed to load NIC properties: {ex.Message}";
                TxtNicPropertiesHint.Visibility = Visibility.Visible;
                // The log write is not awaited, so a slow log does not hold up the UI.
                _ = LogService.Instance.WriteLogAsync($"PresetEditorWindow NIC properties load failed: {ex}", LogLevel.ERROR);
            }
            finally
            {
                MainWindow.Instance?.SetBusy(false);
            }
        }

        // ---------------------------------------------------------
        // SMART FIELD VALIDATION
        // ---------------------------------------------------------
        private void AttachValidations()
        {
            // Only the subnet box accepts the slash form, so /24 can be typed and turned into a
            // mask on focus loss.
            AttachIpInput(TxtIp, false);
            AttachIpInput(TxtSubnet, true);
            AttachIpInput(TxtGateway);
            AttachIpInput(TxtDns1);
            AttachIpInput(TxtDns2);
        }

        // ---------------------------------------------------------
        // TRAY PRESET CHECKBOX (Pro-only beyond the free custom-preset cap)
        // ---------------------------------------------------------
        private int GetCustomTrayPresetCount(string? excludePresetName = null)
        {
            // Counts custom presets shown in the tray, leaving out separators, Default-type
            // entries and the preset with the given name (case-insensitive), so the one being
            // edited is not counted against itself.
            try
            {
                var presetService = new PresetService();
                // Loads synchronously from the UI thread by running the async load on the pool and
                // blocking on its result.
                var all = Task.Run(() => presetService.LoadPresetsAsync()).GetAwaiter().GetResult();
                return all.Count(p =>
                    !p.IsSeparator &&
                    p.PresetType != "Default" &&
                    p.ShowInTrayQuickPresets &&
                    !string.Equals(p.Name, excludePresetName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Any load failure counts as zero, so the tray checkbox is not limited.
                return 0;
            }
        }

        private void RefreshTrayCheckboxState()
        {
            bool isPro = LicenseManager.IsPro;
            int count = GetCustomTrayPresetCount(Preset?.Name);
            // The badge shows only for free users at two or more other tray presets when this
            // preset was not already in the tray; e.g. count 2, not Pro, not in tray gives the
            // badge.
            bool atCap = !isPro && count >= 2 && Preset?.ShowInTrayQuickPresets != true;
            BorderTrayProBadge.Visibility = atCap ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChkShowInTray_Click(object sender, RoutedEventArgs e)
        {
            // Pro users have no cap, so the click stands as it is.
            if (LicenseManager.IsPro)
            {
                return;
            }

            // The same cap of 2 as RefreshTrayCheckboxState. Unticking is never blocked; only a
            // tick made at the cap is undone.
            int count = GetCustomTrayPresetCount(Preset?.Name);
            if (count >= 2)
            {
                // Revert the check and nudge the user toward Pro.
                if (ChkShowInTray.IsChecked == true)
                {
                    ChkShowInTray.IsChecked = false;
                    LicenseManager.ShowUpgradePrompt("More than 2 Custom Presets in System Tray");
                }
            }
        }

        // --- Drag and UI Logic ---
        private void Window_DragOnly(object sender, MouseButtonEventArgs e) 
        { 
            // With WindowStyle None, this title strip is the only place the window can be dragged
            // from.
            if (e.ChangedButton == MouseButton.Left) DragMove(); 
        }

        /// <summary>
        /// Attaches keystroke filtering, live reformatting, colour feedback and focus-loss checks
        /// to one box; the subnet box also accepts a leading slash and gets a prefix-to-mask
        /// conversion.
        /// </summary>
        private void AttachIpInput(TextBox textBox, bool allowCidr = false)
        {
            textBox.PreviewKeyDown += (s, e) =>
            {
                // Space does not reach PreviewTextInput in a WPF TextBox, so it is blocked here.
                if (e.Key == Key.Space) e.Handled = true;
                _isBackspace = (e.Key == Key.Back);
            };

            // Filters typed characters only; pasted or assigned text bypasses this and is cleaned
            // in TextChanged.
            textBox.PreviewTextInput += (s, e) =>
            {
                string regex = allowCidr ? @"^[0-9./]+$" : @"^[0-9.]+$";
                if (!Regex.IsMatch(e.Text, regex)) e.Handled = true;
                // Blocks a second dot typed right after a dot at the end of the text; dots in the
                // middle are handled by the double-dot step in TextChanged.
                if (e.Text == "." && textBox.Text.EndsWith(".")) { e.Handled = true; return; }
            };

            textBox.TextChanged += (s, e) =>
            {
                if (_isUpdating) return;
                _isUpdating = true;

                try
                {
                    // The caret position is saved so it can be restored after the text is
                    // rewritten.
                    int caretIndex = textBox.SelectionStart;
                    string txt = textBox.Text;

                    // --- URL & Port Aggregation (Target Box Only) ---
                    if (txt.Contains("http") || txt.Contains(":"))
                    {
                        if (txt.Contains("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ChkHttps != null) ChkHttps.IsChecked = true;
                        }
                        else if (txt.Contains("http://", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ChkHttps != null) ChkHttps.IsChecked = false;
                        }

                        var portMatch = Regex.Match(txt, @":(\d+)");
                        if (portMatch.Success && TxtPort != null) 
                            TxtPort.Text = portMatch.Groups[1].Value;

                        string ipOnly = Regex.Replace(txt, @"https?://", "");
                        ipOnly = Regex.Replace(ipOnly, @":\d+.*", "");
                        ipOnly = Regex.Replace(ipOnly, @"[^0-9\.]", "");

                        if (ipOnly != txt)
                        {
                            txt = ipOnly;
                            textBox.Text = ipOnly;
                            textBox.SelectionStart = textBox.Text.Length;
                            caretIndex = textBox.Text.Length;
                        }
                    }
                    // ------------------------------------------------

                    string regexWhitelist = allowCidr ? @"[^0-9./]" : @"[^0-9\.]";
                    // Whatever is left outside the allowed characters is removed and the caret is
                    // moved to the end.
                    if (Regex.IsMatch(txt, regexWhitelist)) {
                        txt = Regex.Replace(txt, regexWhitelist, "");
                        textBox.Text = txt;
                        textBox.SelectionStart = textBox.Text.Length;
                        caretIndex = textBox.Text.Length;
                    }

                    // Example: 10..1 becomes 10.1.
                    if (txt.Contains("..")) { 
                        txt = txt.Replace("..", "."); 
                        textBox.Text = txt; 
                        textBox.SelectionStart = caretIndex; 
                    }

                    // CIDR text is capped at three characters, the slash and two digits, so /245
                    // is cut to /24.
                    if (allowCidr && txt.StartsWith("/")) {
                        if (txt.Length > 3) { 
                            textBox.Text = txt.Substring(0, 3); 
                            textBox.SelectionStart = textBox.Text.Length; 
                        }
                    }
                    else
                    {
                        // At most four octets are kept, each cut to three digits and clamped at
                        // 255; e.g. 1921.300.1.2.9 becomes 192.255.1.2.
                        string[] segments = txt.Split('.');
                        var cleaned = new List<string>();
                        int maxSegs = Math.Min(segments.Length, 4);
                        
                        for (int i = 0; i < maxSegs; i++) {
                            string seg = segments[i];
                            if (seg.Length > 3) seg = seg.Substring(0, 3); 

                            if (int.TryParse(seg, out int val) && val > 255) seg = "255";
                            cleaned.Add(seg);
                        }

                        string newText = string.Join(".", cleaned);
                        // A trailing dot is kept only while fewer than four octets exist, so
                        // 1.2.3.4. loses its fifth, empty segment and its dot.
                        if (txt.EndsWith(".") && segments.Length < 4 && !newText.EndsWith(".")) {
                            newText += ".";
                        }

                        if (txt != newText) { 
                            textBox.Text = newText; 
                            textBox.SelectionStart = Math.Min(caretIndex, newText.Length); 
                            txt = newText;
                        }

                        // Auto-advances: a third digit typed at the end of an octet adds a dot, so
                        // 192 becomes 192., but not after Backspace and not in the fourth octet.
                        if (!_isBackspace && textBox.SelectionStart == textBox.Text.Length && textBox.Text.Length > 0 && !txt.EndsWith(".")) {
                            string[] currentSegs = txt.Split('.');
                            if (currentSegs.Length < 4 && currentSegs[currentSegs.Length - 1].Length == 3) {
                                textBox.Text += ".";
                                textBox.SelectionStart = textBox.Text.Length;
                            }
                        }
                    }
                }
                finally
                {
                    // Cleared before validation, so the colour update below runs even when the
                    // text was rewritten.
                    _isUpdating = false;
                }

                string valText = textBox.Text.Trim();
                bool isValid = false;

                // A slash prefix counts as valid from /0 to /32; anything else must parse as an IP
                // address.
                if (allowCidr && valText.StartsWith("/")) {
                    if (int.TryParse(valText.AsSpan(1), out int cidr) && cidr >= 0 && cidr <= 32) isValid = true;
                } else {
                    isValid = IsValidIp(valText);
                }

                // Empty uses the normal colour, valid uses success, and invalid uses critical only
                // when the box is not focused, so half-typed input isn't flagged while typing.
                string resourceKey = string.IsNullOrEmpty(valText) ? "BrushInputText" : (isValid ? "BrushTextSuccess" : (textBox.IsKeyboardFocused ? "BrushInputText" : "BrushTextCritical"));
                textBox.SetResourceReference(Control.ForegroundProperty, resourceKey);
            };

            // Registered before the CIDR handler, so a slash value is skipped here and converted
            // by the next handler, whose text change then recolours the box.
            textBox.LostFocus += (s, e) => {
                string val = textBox.Text.Trim();
                if (val.Length > 0)
                {
                    if (allowCidr && val.StartsWith("/")) return; 
                    if (!IsValidIp(val)) textBox.SetResourceReference(Control.ForegroundProperty, "BrushTextCritical");
                }
            };

            if (allowCidr) {
                textBox.LostFocus += (s, e) => {
                    string val = textBox.Text.Trim();
                    if (val.StartsWith("/") && int.TryParse(val.AsSpan(1), out int cidr)) {
                        string mask = CidrToSubnetMask(cidr);
                        textBox.Text = mask;
                    }
                };
            }
        }

        /// <summary>
        /// Builds a dotted mask from a prefix length by shifting an all-ones 32-bit value left and
        /// reading out its four bytes.
        /// </summary>
        private string CidrToSubnetMask(int cidr)
        {
            // An out-of-range prefix such as /40 gives 255.255.255.0.
            if (cidr < 0 || cidr > 32) return "255.255.255.0";
            // Zero needs its own case because C# masks a uint shift count to five bits, so a shift
            // by 32 would leave all ones. Example: 24 gives 0xFFFFFF00, which is 255.255.255.0.
            uint mask = cidr == 0 ? 0u : 0xffffffff << (32 - cidr);
            byte[] bytes = new byte[4];
            bytes[0] = (byte)((mask >> 24) & 0xff);
            bytes[1] = (byte)((mask >> 16) & 0xff);
            bytes[2] = (byte)((mask >> 8) & 0xff);
            bytes[3] = (byte)(mask & 0xff);
            return $"{bytes[0]}.{bytes[1]}.{bytes[2]}.{bytes[3]}";
        }


        /// <summary>
        /// Handles pastes into the target box: text containing a colon is cut into scheme, host and
        /// port, and the default paste is cancelled; other text pastes as usual.
        /// </summary>
        private void OnTargetPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (e.SourceDataObject.GetDataPresent(DataFormats.Text))
            {
                string? text = e.SourceDataObject.GetData(DataFormats.Text) as string;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    if (text.Contains("://") || text.Contains(":"))
                    {
                        // The default paste is cancelled, and the cleaned text is assigned
                        // directly.
                        e.CancelCommand();
                        e.Handled = true;

                        if (text.Contains("https://", StringComparison.OrdinalIgnoreCase)) ChkHttps.IsChecked = true;
                        else if (text.Contains("http://", StringComparison.OrdinalIgnoreCase)) ChkHttps.IsChecked = false;

                        int protocolIndex = text.IndexOf("://", StringComparison.Ordinal);
                        if (protocolIndex >= 0) text = text.Substring(protocolIndex + 3);

                        int portIndex = text.LastIndexOf(':');
                        if (portIndex >= 0)
                        {
                            string portStr = text.Substring(portIndex + 1);
                            int slashIndex = portStr.IndexOf('/');
                            if (slashIndex >= 0) portStr = portStr.Substring(0, slashIndex);
                            
                            // If what follows the last colon is not a number, the colon is left in
                            // the text and the port box is unchanged.
                            if (int.TryParse(portStr, out int _))
                            {
                                TxtPort.Text = portStr;
                                text = text.Substring(0, portIndex);
                            }
                        }

                        // Any path after the host is dropped.
                        int pathIndex = text.IndexOf('/');
                        if (pathIndex >= 0) text = text.Substring(0, pathIndex);

                        TxtTarget.Text = text;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the working preset into the controls; the protocol and port are read back from
        /// the stored URL, while the target text is taken from Target.
        /// </summary>
        private void PopulateFields()
        {
            TxtName.Text = Preset.Name ?? "";
            TxtIp.Text = Preset.IpAddress ?? "";
            TxtSubnet.Text = Preset.SubnetMask ?? "";
            TxtGateway.Text = Preset.Gateway ?? "";
            // Accepts comma or semicolon lists; only the first two entries are shown.
            string[] dnsServers = (Preset.Dns ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            TxtDns1.Text = dnsServers.Length > 0 ? dnsServers[0] : "";
            TxtDns2.Text = dnsServers.Length > 1 ? dnsServers[1] : "";
            // The DNS section opens by itself only when a DNS value is present.
            ExpDns.IsExpanded = !string.IsNullOrWhiteSpace(TxtDns1.Text) || !string.IsNullOrWhiteSpace(TxtDns2.Text);
            TxtTarget.Text = Preset.Target ?? "";
            TxtNotes.Text = Preset.Notes ?? "";
            TxtGroup.Text = Preset.Group ?? "";
            ChkDefault.IsChecked = Preset.IsDefault;
            ChkShowInTray.IsChecked = Preset.ShowInTrayQuickPresets;
            
            // Populate Vault Credentials & Key
            CmbSshCredential.SelectedValue = Preset.VaultCredentialId ?? "";
            TxtSshKey.Text = Preset.PrivateKeyFile ?? "";

            if (!string.IsNullOrEmpty(Preset.URL))
            {
                ChkHttps.IsChecked = Preset.URL.StartsWith("https", StringComparison.OrdinalIgnoreCase);
                
                // Match last colon + digits (preset may have path, e.g. 192.168.1.1:443/path)
                int lastColon = Preset.URL.LastIndexOf(':');
                if (lastColon > 8)
                {
                    string portStr = Preset.URL.Substring(lastColon + 1);
                    int slashIdx = portStr.IndexOf('/');
                    if (slashIdx > 0) portStr = portStr.Substring(0, slashIdx);
                    if (int.TryParse(portStr, out int p))
                    {
                        TxtPort.Text = portStr;
                    }
                }
            }

            // Populate Browser
            string browserVal = string.IsNullOrEmpty(Preset.Browser) ? "Default Browser" : Preset.Browser;

            // SAFEGUARD: Ensure the saved browser is in the list, matching case-insensitively
            bool exists = false;
            foreach (var item in CmbBrowser.Items)
            {
                if (item is string s && s.Equals(browserVal, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
            }

            // Automated-Workflow is appended as an extra choice only when it is the saved value;
            // any other unknown value falls back to the first item.
            if (!exists && browserVal == "Automated-Workflow")
            {
                CmbBrowser.Items.Add("Automated-Workflow");
            }

            // CASE-INSENSITIVE: Manually find the match to ensure the UI highlights it
            bool selected = false;
            // Selection is done manually so a stored value that differs only in case still
            // highlights the item.
            foreach (var item in CmbBrowser.Items)
            {
                if (item != null && item is string s && string.Equals(s, browserVal, StringComparison.OrdinalIgnoreCase))
                {
                    CmbBrowser.SelectedItem = item;
                    selected = true;
                    break;
                }
            }

            // Default to first if not found
            if (!selected) CmbBrowser.SelectedIndex = 0;

            // The index order matches the ComboBoxItem order in the XAML: Standard, Warning,
            // Critical.
            string alertLvl = Preset.NoteAlertLevel ?? "Standard";
            if (alertLvl == "Warning") CmbAlertLevel.SelectedIndex = 1;
            else if (alertLvl == "Critical") CmbAlertLevel.SelectedIndex = 2;
            else CmbAlertLevel.SelectedIndex = 0;
        }

        /// <summary>
        /// Compares the trimmed form against the original preset field by field and returns on the
        /// first difference; the name is not compared, because Save handles it on its own.
        /// </summary>
        private bool HasDataChanged()
        {
            if (TxtIp.Text.Trim() != (_originalPreset?.IpAddress ?? "")) return true;
            if (TxtSubnet.Text.Trim() != (_originalPreset?.SubnetMask ?? "")) return true;
            if (TxtGateway.Text.Trim() != (_originalPreset?.Gateway ?? "")) return true;
            if (BuildDnsValue() != NormalizeDns(_originalPreset?.Dns)) return true;
            if (TxtTarget.Text.Trim() != (_originalPreset?.Target ?? "")) return true;
            if (TxtNotes.Text.Trim() != (_originalPreset?.Notes ?? "")) return true;
            if (TxtGroup.Text.Trim() != (_originalPreset?.Group ?? "")) return true;

            if ((CmbSshCredential.SelectedValue as string ?? "") != (_originalPreset?.VaultCredentialId ?? "")) return true;
            if (TxtSshKey.Text.Trim() != (_originalPreset?.PrivateKeyFile ?? "")) return true;

            string currBrowser = "";
            // The placeholder item is stored as an empty string, as Save does.
            if (CmbBrowser.SelectedItem is string s) currBrowser = s == "Default Browser" ? "" : s;
            if (currBrowser != (_originalPreset?.Browser ?? "")) return true;

            string currAlert = "Standard";
            if (CmbAlertLevel.SelectedIndex == 1) currAlert = "Warning";
            if (CmbAlertLevel.SelectedIndex == 2) currAlert = "Critical";
            if (currAlert != (_originalPreset?.NoteAlertLevel ?? "Standard")) return true;

            // Network Adapter Compatibility
            // Only check bindings if the user opened the Properties panel during this session.
            if (_nicPropertiesLoaded)
            {
                // Any count mismatch, missing ComponentId (case-insensitive) or different Enabled
                // value counts as a change.
                var originalBindings = _originalPreset?.NicBindings ?? new List<NicBindingInfo>();
                if (originalBindings.Count != _nicBindings.Count) return true;
                foreach (var current in _nicBindings)
                {
                    var match = originalBindings.FirstOrDefault(o => o.ComponentId.Equals(current.ComponentId, StringComparison.OrdinalIgnoreCase));
                    if (match == null || match.Enabled != current.Enabled) return true;
                }
            }
            
            return false;
        }

        // --- Button Actions ---
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Preset == null) Preset = new PresetItem();

                string newName = TxtName.Text.Trim();
                // A name that differs only in case counts as the same name.
                bool nameIsSame = newName.Equals(_originalPreset?.Name, StringComparison.OrdinalIgnoreCase);

                // Protected presets can be saved unchanged or saved under a new name; the check
                // runs before any field validation.
                if (_isProtected && nameIsSame)
                {
                    if (HasDataChanged())
                    {
                        ThemedDialog.Show("You cannot modify the configuration of a Protected Preset.\n\nPlease change the 'Preset Name' to save your changes as a new custom preset.", 
                            "Protected Preset", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                // Empty address fields are allowed; filled ones must parse as IP addresses.
                if (string.IsNullOrWhiteSpace(newName)) { ThemedDialog.Show("Preset Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                if (!string.IsNullOrWhiteSpace(TxtIp.Text) && !IsValidIp(TxtIp.Text)) { ThemedDialog.Show("Laptop IP Address is invalid.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                if (!string.IsNullOrWhiteSpace(TxtSubnet.Text) && !IsValidIp(TxtSubnet.Text)) { ThemedDialog.Show("Subnet Mask is invalid.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                if (!string.IsNullOrWhiteSpace(TxtGateway.Text) && !IsValidIp(TxtGateway.Text)) { ThemedDialog.Show("Gateway Address is invalid.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                if (!string.IsNullOrWhiteSpace(TxtDns1.Text) && !IsValidIp(TxtDns1.Text)) { ThemedDialog.Show("DNS 1 is invalid.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                if (!string.IsNullOrWhiteSpace(TxtDns2.Text) && !IsValidIp(TxtDns2.Text)) { ThemedDialog.Show("DNS 2 is invalid.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // DNS 2 alone is rejected, so the stored list always starts with DNS 1.
                if (string.IsNullOrWhiteSpace(TxtDns1.Text) && !string.IsNullOrWhiteSpace(TxtDns2.Text))
                {
                    ThemedDialog.Show("Enter DNS 1 before DNS 2.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // From here on the form is written into Preset before the key path check, so a
                // rejected path returns with these fields already assigned while the dialog stays
                // open.
                Preset.Name = newName;
                Preset.IpAddress = TxtIp.Text.Trim();
                Preset.SubnetMask = TxtSubnet.Text.Trim();
                Preset.Gateway = TxtGateway.Text.Trim();
                Preset.Dns = BuildDnsValue();
                Preset.Target = TxtTarget.Text.Trim();
                Preset.Notes = TxtNotes.Text.Trim();
                Preset.Group = TxtGroup.Text.Trim();
                Preset.IsDefault = ChkDefault.IsChecked == true;
                Preset.ShowInTrayQuickPresets = ChkShowInTray.IsChecked == true;
                
                // Save Vault Selection & Path with validation
                Preset.VaultCredentialId = CmbSshCredential.SelectedValue as string ?? "";
                string sshKeyPath = TxtSshKey.Text.Trim();
                if (!SecurityValidator.IsValidSshKeyPath(sshKeyPath))
                {
                    ThemedDialog.Show("SSH key file must be a .pem, .ppk, or .key file within your user profile folder.", "Invalid Key Path", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Preset.PrivateKeyFile = sshKeyPath;

                // Persist the current NIC binding state, if the user opened the panel this session.
                if (_nicPropertiesLoaded)
                {
                    // Written as fresh copies, detached from the list bound to the checkboxes.
                    Preset.NicBindings = _nicBindings.Select(b => new NicBindingInfo
                    {
                        ComponentId = b.ComponentId,
                        DisplayName = b.DisplayName,
                        Enabled = b.Enabled
                    }).ToList();
                }

                string? selectedBrowser = CmbBrowser.SelectedItem as string;
                if (selectedBrowser != null)
                {
                    // The placeholder item is stored as an empty string.
                    Preset.Browser = selectedBrowser == "Default Browser" ? "" : selectedBrowser;
                }

                if (CmbAlertLevel.SelectedIndex == 1) Preset.NoteAlertLevel = "Warning";
                else if (CmbAlertLevel.SelectedIndex == 2) Preset.NoteAlertLevel = "Critical";
                else Preset.NoteAlertLevel = "Standard";

                string prefix = ChkHttps.IsChecked == true ? "https://" : "http://";
                string port = TxtPort.Text.Trim();
                string portSuffix = (!string.IsNullOrEmpty(port) && port != "80" && port != "443") ? ":" + port : "";
                
                // With an empty target, the URL copied from the original preset is kept unchanged.
                if (!string.IsNullOrEmpty(Preset.Target)) 
                {
                    Preset.URL = prefix + Preset.Target + portSuffix;
                }

                // The caller reads Preset only after DialogResult is true.
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception while saving shows a message and leaves the dialog open.
                ThemedDialog.Show($"Error saving preset: {ex.Message}", "Crash Prevention", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Joins the two DNS boxes with a comma and skips empty ones, so one server gives no
        /// trailing comma.
        /// </summary>
        private string BuildDnsValue()
        {
            return string.Join(",", new[] { TxtDns1.Text.Trim(), TxtDns2.Text.Trim() }.Where(s => s.Length > 0));
        }

        /// <summary>
        /// Splits on comma or semicolon, trims the entries and rejoins them with commas, in the
        /// same form BuildDnsValue produces.
        /// </summary>
        private static string NormalizeDns(string? dns)
        {
            return string.Join(",", (dns ?? "")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        /// <summary>
        /// Relies on IPAddress.TryParse after trimming; null or whitespace counts as invalid.
        /// </summary>
        private bool IsValidIp(string ip) { if (string.IsNullOrWhiteSpace(ip)) return false; return IPAddress.TryParse(ip.Trim(), out _); }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { this.DialogResult = false; this.Close(); }

        /// <summary>
        /// Turns stored ip/subnet strings into editable items, opens the secondary IP window with
        /// the current laptop IP text, and replaces the list only when that window returns true.
        /// </summary>
        private void BtnAdvanced_Click(object sender, RoutedEventArgs e)
        {
            var currentIps = new List<SecondaryIpItem>();
            if (Preset.SecondaryIps != null)
            {
                foreach(var raw in Preset.SecondaryIps)
                {
                    // Entries that do not split into exactly two parts on a slash are left out of
                    // the editor.
                    var parts = raw.Split('/');
                    if (parts.Length == 2) currentIps.Add(new SecondaryIpItem { Ip = parts[0], Subnet = parts[1] });
                }
            }
            var win = new SecondaryIpWindow(currentIps, TxtIp.Text);
            if (win.ShowDialog() == true)
            {
                Preset.SecondaryIps = new List<string>();
                foreach(var item in win.SecondaryIps)
                {
                    Preset.SecondaryIps.Add($"{item.Ip}/{item.Subnet}");
                }
            }
        }

        /// <summary>
        /// Only fills the text box; the chosen path is checked later, in Save.
        /// </summary>
        private void BtnBrowseKey_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Select Private Key File", Filter = "Key Files (*.ppk;*.pem;*.key)|*.ppk;*.pem;*.key|All Files (*.*)|*.*" };
            if (dlg.ShowDialog() == true) TxtSshKey.Text = dlg.FileName;
        }
    }
}
