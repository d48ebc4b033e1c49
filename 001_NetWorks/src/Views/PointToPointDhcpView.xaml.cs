/*
 * Runs the point-to-point DHCP screen: form inputs become a DhcpProfile for saving and ArmOptions
 * for the shared MicroDhcpService, and a status column mirrors that service. Edits restart a 300
 * ms debounce whose tick runs ValidateCurrentForm, which enables Start only when no problem
 * remains. BtnStart_Click repeats the checks, may set the adapter's static address, asks the user
 * to confirm and arms the service on the thread pool. Service, file-server and network-change
 * events are marshalled onto the Dispatcher, and a one-second timer refreshes the countdowns. The
 * flags _formReady, _suppressValidation and _refreshingAdapters keep programmatic form changes
 * from triggering validation or replacing the chosen adapter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NetWorks.Models;
using NetWorks.Services;
using NetWorks.Services.MicroDhcp;
using NetWorks.Services.FileServer;
using NetWorks.Helpers;

namespace NetWorks.Views
{
    public partial class PointToPointDhcpView : UserControl
    {
        /// <summary>
        /// One-second tick that only redraws the countdowns and the other-devices line, so they
        /// keep moving between service PropertyChanged events; it runs only while the control is
        /// loaded and visible.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// One-shot debounce for validation: every edit stops and restarts it, and its tick stops
        /// it before validating, so a burst of edits produces exactly one ValidateCurrentForm call
        /// 300 ms after the last one.
        /// </summary>
        private readonly DispatcherTimer _formValidationTimer;
        /// <summary>
        /// Created lazily by the first network change that passes the guards in OnNetworkChanged,
        /// then reused; it stays null if the view never sees such an event, hence the
        /// null-conditional Stop on unload.
        /// </summary>
        private DispatcherTimer? _networkChangeDebounceTimer;
        private readonly DhcpProfileStore _profileStore;
        /// <summary>
        /// True between Loaded and Unloaded; the visibility and network handlers check it so an
        /// unloaded view neither restarts its countdown timer nor rescans adapters.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Makes the profile load happen on the first Loaded only; later Loaded events, when the
        /// control is put back into the tree, leave the user's current form values untouched.
        /// </summary>
        private bool _isInitialProfileLoaded = false;
        /// <summary>
        /// Raised while code fills several fields at once so the change handlers that check it skip
        /// their debounced validation; the filling method then validates once itself, after
        /// clearing it in a finally block.
        /// </summary>
        private bool _suppressValidation = false;
        /// <summary>
        /// The adapter the form targets; it outranks ComboAdapters.SelectedItem and can name an
        /// adapter that is not in the combo (a saved profile's adapter that is missing here), in
        /// which case validation keeps reporting on that name instead of silently switching
        /// adapters.
        /// </summary>
        private string? _selectedAdapterName = null;
        /// <summary>
        /// False while InitializeComponent runs, because the XAML already sets SelectedIndex and
        /// IsChecked and so raises SelectionChanged and Checked before the timers and profile store
        /// are assigned; every handler returns early until the constructor's last line sets it.
        /// </summary>
        private bool _formReady = false;
        private string? _applyFeedbackKey;

        /// <summary>Host shell navigation.</summary>
        public event RoutedEventHandler? BackRequested;

        /// <summary>
        /// Host upgrade prompt. When unset, falls back to NetWorks.Helpers.LicenseManager.ShowUpgradePrompt.
        /// </summary>
        public Action<string>? UpgradePromptAction { get; set; }

        /// <summary>
        /// Routes every PXE licence check through IsProChecker so a host can replace the licence
        /// lookup; the same value is also passed to ArmOptionsParser.TryBuild in both validation
        /// and Start.
        /// </summary>
        private bool IsPro() => IsProChecker();

        /// <summary>
        /// The host-supplied UpgradePromptAction takes precedence; LicenseManager's prompt is used
        /// only when no action has been assigned.
        /// </summary>
        private void ShowUpgradePrompt(string featureName)
        {
            if (UpgradePromptAction != null)
            {
                UpgradePromptAction(featureName);
                return;
            }

            NetWorks.Helpers.LicenseManager.ShowUpgradePrompt(featureName);
        }

        /// <summary>
        /// Pro check used by the PXE gate; defaults to the saved license state.
        /// </summary>
        public Func<bool> IsProChecker { get; set; } = () => NetWorks.Helpers.LicenseManager.IsPro;

        public PointToPointDhcpView()
        {
            // Must run before the fields below are assigned, and any events it raises are ignored
            // because _formReady is still false.
            InitializeComponent();

            _profileStore = new DhcpProfileStore();

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Calls UpdateTimers rather than UpdateUiFromServiceState, so the per-second work
            // stays limited to the countdown and device-count text.
            _timer.Tick += (s, e) => UpdateTimers();

            _formValidationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _formValidationTimer.Tick += (s, e) =>
            {
                // Stopping first turns the repeating DispatcherTimer into a single shot, so
                // validation does not rerun every 300 ms once typing stops.
                _formValidationTimer.Stop();
                ValidateCurrentForm();
            };

            // Subscriptions to the singleton services and to the static NetworkChange events are
            // made in Loaded and removed in Unloaded, so they exist only while the control is in
            // the visual tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;

            // Set last, after the timers and profile store exist, because handlers that pass the
            // _formReady guard use them.
            _formReady = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = true;
            // Removing before adding keeps exactly one subscription when Loaded fires more than
            // once for the same instance; without it each reload would add another handler and
            // repeat every UI refresh.
            MicroDhcpService.Instance.PropertyChanged -= OnServicePropertyChanged;
            MicroDhcpService.Instance.PropertyChanged += OnServicePropertyChanged;

            FileServerService.Instance.PropertyChanged -= OnFileServerChanged;
            FileServerService.Instance.PropertyChanged += OnFileServerChanged;

            // NetworkChange raises these events on background threads; OnNetworkChanged marshals
            // onto the Dispatcher before touching any control.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;

            // Populated once per instance; a later Loaded keeps the existing list and the user's
            // mask selection.
            if (ComboPcMask.Items.Count == 0)
            {
                PopulateMasksCombo();
            }

            if (!_isInitialProfileLoaded)
            {
                _isInitialProfileLoaded = true;
                InitializeProfilesAndForm();
            }

            // Adapter scanning is skipped while hidden; OnIsVisibleChanged performs it when the
            // view is shown.
            if (IsVisible)
            {
                RefreshAdaptersList();
            }
            // Runs even while hidden, so the status column already reflects the service when the
            // view appears.
            UpdateUiFromServiceState();

            if (IsVisible)
            {
                _timer.Start();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = false;
            // Stops all three timers and drops every subscription made in OnLoaded, so nothing
            // ticks or redraws after the control leaves the tree.
            _timer.Stop();
            _formValidationTimer.Stop();
            _networkChangeDebounceTimer?.Stop();
            MicroDhcpService.Instance.PropertyChanged -= OnServicePropertyChanged;
            FileServerService.Instance.PropertyChanged -= OnFileServerChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        }

        /// <summary>
        /// Hides a file-server status line that no longer matches reality: for example, the "not
        /// running" message while the server is now running, or the "active" message after it has
        /// stopped. The prefixes checked here must stay identical to the texts written in
        /// BtnUseFileServer_Click.
        /// </summary>
        private void OnFileServerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Avoids queuing work onto a dispatcher that is already shutting down during
            // application exit.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            // The handler may be invoked from a non-UI thread, so controls are read and changed
            // only inside the queued delegate.
            Dispatcher.BeginInvoke(() =>
            {
                // Nothing to correct when no status message is showing.
                if (TxtFileServerStatus.Visibility != Visibility.Visible)
                {
                    return;
                }

                bool running = FileServerService.Instance.IsRunning;
                string cur = TxtFileServerStatus.Text ?? "";
                bool isStaleError = running &&
                                    cur.StartsWith("File Server is not running", StringComparison.Ordinal);
                bool isStaleSuccess = !running &&
                                      cur.StartsWith("File Server active", StringComparison.Ordinal);
                if (isStaleError || isStaleSuccess)
                {
                    TxtFileServerStatus.Visibility = Visibility.Collapsed;
                    BtnOpenFileServerTool.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Hiding stops only the countdown timer; showing restarts it if loaded and rescans
        /// adapters only while the server is idle, because adapter controls are locked while it
        /// runs.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                _timer.Stop();
                return;
            }

            if (_isLoaded)
            {
                _timer.Start();
            }

            if (IsVisible && _isLoaded && !MicroDhcpService.Instance.IsRunning)
            {
                RefreshAdaptersList();
                UpdateUiFromServiceState();
            }
        }

        /// <summary>
        /// Network changes are ignored while the server runs, because the adapter list is frozen
        /// then, and while the view is hidden or unloaded. The guard is evaluated inside the queued
        /// delegate so IsVisible is read on the UI thread.
        /// </summary>
        private void OnNetworkChanged(object? sender, EventArgs e)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            Dispatcher.BeginInvoke(() =>
            {
                if (!IsVisible || !_isLoaded || MicroDhcpService.Instance.IsRunning)
                {
                    return;
                }

                // Created on first use; its tick stops itself, so each debounce cycle rescans at
                // most once.
                if (_networkChangeDebounceTimer == null)
                {
                    _networkChangeDebounceTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(500)
                    };
                    _networkChangeDebounceTimer.Tick += (s, ev) =>
                    {
                        _networkChangeDebounceTimer.Stop();
                        RefreshAdaptersList();
                    };
                }

                // Restarting pushes the rescan back: events at 0, 200 and 400 ms produce one
                // RefreshAdaptersList at about 900 ms instead of three overlapping scans.
                _networkChangeDebounceTimer.Stop();
                _networkChangeDebounceTimer.Start();
            });
        }

        /// <summary>
        /// Any service property change triggers a full redraw; BeginInvoke queues it onto the UI
        /// thread instead of running it on the raising thread.
        /// </summary>
        private void OnServicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            Dispatcher.BeginInvoke(() => UpdateUiFromServiceState());
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            BackRequested?.Invoke(this, e);
        }

        private void BtnRefreshAdapters_Click(object sender, RoutedEventArgs e)
        {
            RefreshAdaptersList();
        }

        /// <summary>
        /// Each mask item carries its prefix length as an int Tag; every reader of the mask uses
        /// "Tag as int?" with a fallback of 24, so an empty selection behaves like /24.
        /// </summary>
        private void PopulateMasksCombo()
        {
            ComboPcMask.Items.Clear();
            foreach (int prefix in DhcpFormHelper.StandardPrefixes)
            {
                var item = new ComboBoxItem
                {
                    Content = DhcpFormHelper.FormatSubnetOption(prefix),
                    Tag = prefix
                };
                ComboPcMask.Items.Add(item);
            }

            // Default to 255.255.255.0 (/24)
            SelectPrefixInCombo(24);
        }

        private void SelectPrefixInCombo(int prefix)
        {
            // Prefixes outside 8..30 are replaced by 24 before searching, so a prefix of 7 or 31
            // selects the /24 item.
            int pref = (prefix >= 8 && prefix <= 30) ? prefix : 24;
            for (int i = 0; i < ComboPcMask.Items.Count; i++)
            {
                if (ComboPcMask.Items[i] is ComboBoxItem item && item.Tag is int val && val == pref)
                {
                    ComboPcMask.SelectedIndex = i;
                    return;
                }
            }

            // Fallback default selection
            if (ComboPcMask.Items.Count > 2)
            {
                // Reached only when no item carries the wanted prefix; with two or fewer items the
                // current selection is left as it is.
                ComboPcMask.SelectedIndex = 2; 
            }
        }

        /// <summary>
        /// Session items in XAML carry their minutes as string Tags ("30", "60", "120"), hence the
        /// parse; a value not offered, such as 45, falls back to the first item.
        /// </summary>
        private void SelectSessionMinutesInCombo(int minutes)
        {
            for (int i = 0; i < ComboSessionLimit.Items.Count; i++)
            {
                if (ComboSessionLimit.Items[i] is ComboBoxItem item)
                {
                    string? tag = item.Tag as string;
                    if (tag != null && int.TryParse(tag, out int val) && val == minutes)
                    {
                        ComboSessionLimit.SelectedIndex = i;
                        return;
                    }
                }
            }
            ComboSessionLimit.SelectedIndex = 0; // default to 30 min
        }

        /// <summary>
        /// A stored last-used profile wins over the automatic defaults on first load; the combo
        /// entry is selected to match whichever was applied.
        /// </summary>
        private void InitializeProfilesAndForm()
        {
            var lastUsed = _profileStore.LastUsed();
            if (lastUsed != null)
            {
                PopulateProfilesCombo("Last used");
                ApplyProfileToForm(lastUsed);
            }
            else
            {
                PopulateProfilesCombo("Automatic (default)");
                ApplyProfileToForm(DhcpFormHelper.CreateAutomaticDefaults());
            }
        }

        /// <summary>
        /// Rebuilds the profile list in a fixed order: "Automatic (default)" first, then saved
        /// names, then "Last used" only when one is stored. Selection is made under
        /// _suppressValidation, so ComboProfiles_SelectionChanged returns early and the selected
        /// profile is not loaded into the form; callers apply a profile themselves where needed.
        /// </summary>
        private void PopulateProfilesCombo(string? selectName = null)
        {
            _suppressValidation = true;
            try
            {
                ComboProfiles.Items.Clear();
                ComboProfiles.Items.Add("Automatic (default)");
                
                foreach (var profile in _profileStore.List())
                {
                    ComboProfiles.Items.Add(profile.Name);
                }

                var lastUsed = _profileStore.LastUsed();
                if (lastUsed != null)
                {
                    ComboProfiles.Items.Add("Last used");
                }

                if (!string.IsNullOrEmpty(selectName))
                {
                    int index = -1;
                    for (int i = 0; i < ComboProfiles.Items.Count; i++)
                    {
                        // Names match case-insensitively; a name not found selects index 0, the
                        // automatic entry.
                        if (string.Equals(ComboProfiles.Items[i]?.ToString(), selectName, StringComparison.OrdinalIgnoreCase))
                        {
                            index = i;
                            break;
                        }
                    }
                    ComboProfiles.SelectedIndex = (index >= 0) ? index : 0;
                }
                else
                {
                    ComboProfiles.SelectedIndex = 0;
                }
            }
            finally
            {
                _suppressValidation = false;
            }

            // Called after suppression ends, so the Delete button reflects the final selection.
            UpdateProfileButtonsState();
        }

        /// <summary>
        /// Save is allowed whenever the server is idle; Delete additionally needs a real saved
        /// profile, never one of the two pseudo-entries.
        /// </summary>
        private void UpdateProfileButtonsState()
        {
            var sel = ComboProfiles.SelectedItem as string;
            bool isRunning = MicroDhcpService.Instance.IsRunning;

            BtnSaveProfile.IsEnabled = !isRunning;
            BtnDeleteProfile.IsEnabled = !isRunning && 
                                         !string.IsNullOrEmpty(sel) && 
                                         !string.Equals(sel, "Automatic (default)", StringComparison.OrdinalIgnoreCase) && 
                                         !string.Equals(sel, "Last used", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the chosen combo entry to a profile: the two pseudo-entries to defaults or the
        /// stored last-used profile, any other entry to a saved profile by case-insensitive name.
        /// If the lookup returns nothing, the form keeps its current values.
        /// </summary>
        private void ComboProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_formReady || _suppressValidation) return;

            string? selected = ComboProfiles.SelectedItem as string;
            if (string.IsNullOrEmpty(selected)) return;

            DhcpProfile? profileToLoad = null;
            if (string.Equals(selected, "Automatic (default)", StringComparison.OrdinalIgnoreCase))
            {
                profileToLoad = DhcpFormHelper.CreateAutomaticDefaults();
            }
            else if (string.Equals(selected, "Last used", StringComparison.OrdinalIgnoreCase))
            {
                profileToLoad = _profileStore.LastUsed();
            }
            else
            {
                profileToLoad = _profileStore.List().FirstOrDefault(p => string.Equals(p.Name, selected, StringComparison.OrdinalIgnoreCase));
            }

            if (profileToLoad != null)
            {
                ApplyProfileToForm(profileToLoad);
            }
            
            UpdateProfileButtonsState();
        }

        /// <summary>
        /// Fills the whole form from a profile under _suppressValidation and validates once at the
        /// end. An empty adapter name in the profile keeps the current adapter choice.
        /// </summary>
        private void ApplyProfileToForm(DhcpProfile profile)
        {
            _suppressValidation = true;
            try
            {
                // A saved adapter name replaces _selectedAdapterName even when that adapter is
                // absent, so validation then reports the missing adapter instead of using another
                // one.
                if (!string.IsNullOrWhiteSpace(profile.AdapterName))
                {
                    _selectedAdapterName = profile.AdapterName;
                    int index = -1;
                    for (int i = 0; i < ComboAdapters.Items.Count; i++)
                    {
                        if (string.Equals(ComboAdapters.Items[i]?.ToString(), profile.AdapterName, StringComparison.OrdinalIgnoreCase))
                        {
                            index = i;
                            break;
                        }
                    }

                    if (index >= 0)
                    {
                        ComboAdapters.SelectedIndex = index;
                    }
                    else
                    {
                        // Saved adapter not present on this PC. Drop the selection so
                        // ComboAdapters_SelectionChanged does NOT silently overwrite
                        // _selectedAdapterName with the first available adapter.
                        _refreshingAdapters = true;
                        // Clearing the selection raises SelectionChanged; with the flag set, that
                        // handler leaves _selectedAdapterName as the profile's name.
                        try { ComboAdapters.SelectedIndex = -1; }
                        finally { _refreshingAdapters = false; }
                    }
                }

                // A profile without a server IP falls back to the adapter's current primary
                // address, or to an empty field when there is no adapter or address.
                if (!string.IsNullOrEmpty(profile.ServerIp))
                {
                    TxtPcIp.Text = profile.ServerIp;
                }
                else
                {
                    var adapter = !string.IsNullOrEmpty(_selectedAdapterName)
                        ? AdapterEligibility.Snapshot(_selectedAdapterName)
                        : null;
                    TxtPcIp.Text = adapter?.PrimaryAddress?.Ip.ToString() ?? "";
                }

                SelectPrefixInCombo(profile.PrefixLength);

                // A blank offer address means automatic mode; any text means custom mode with that
                // address.
                if (string.IsNullOrWhiteSpace(profile.OfferAddress))
                {
                    RadioOfferAuto.IsChecked = true;
                    RadioOfferCustom.IsChecked = false;
                    TxtOfferCustomIp.Text = "";
                }
                else
                {
                    RadioOfferAuto.IsChecked = false;
                    RadioOfferCustom.IsChecked = true;
                    TxtOfferCustomIp.Text = profile.OfferAddress;
                }

                // Checked and Unchecked fire only when the value changes, so IsEnabled is also set
                // directly here. When the value does change, the handler may prefill a suggested
                // gateway, which the next line overwrites with the profile's value.
                ChkSendGateway.IsChecked = profile.SendGateway;
                TxtGateway.Text = profile.Gateway;
                TxtGateway.IsEnabled = profile.SendGateway;

                // Same pattern as the gateway: any DNS prefill done by the Checked handler is
                // replaced by the profile's DNS values on the next lines.
                ChkSendDns.IsChecked = profile.SendDns;
                TxtDns1.Text = profile.Dns1;
                TxtDns2.Text = profile.Dns2;
                TxtDns1.IsEnabled = profile.SendDns;
                TxtDns2.IsEnabled = profile.SendDns;

                // Unknown minute values select the first session item.
                SelectSessionMinutesInCombo(profile.SessionMinutes);
                ChkKeepGoing.IsChecked = profile.KeepGoingBetweenDevices;

                // ChkSendPxe reacts to Click, which programmatic IsChecked changes do not raise,
                // so loading a profile bypasses the Pro prompt; BtnStart_Click checks the PXE
                // licence again for that reason.
                ChkSendPxe.IsChecked = profile.SendPxe;
                TxtPxeNextServer.Text = profile.PxeNextServer;
                TxtPxeBootFile.Text = profile.PxeBootFile;
                TxtPxeBootFileBios.Text = profile.PxeBootFileBios;
                TxtPxeBootFileUefi64.Text = profile.PxeBootFileUefi64;
                TxtPxeScriptFile.Text = profile.PxeScriptFile;

                // Must follow the TxtPcIp assignment above, because it may copy the PC address
                // into an empty next-server field.
                SyncPxeVisibility();
            }
            finally
            {
                _suppressValidation = false;
            }

            // Validates immediately rather than through the debounce, so Start and the problems
            // panel match the loaded profile at once.
            ValidateCurrentForm();
        }

        /// <summary>
        /// Reads the form into a profile. Offer, gateway and DNS text is stored only when its
        /// option is enabled, while PXE fields are kept even with PXE off. Fallbacks are /24 with
        /// no mask selected and 30 minutes with an unparsable session tag.
        /// </summary>
        private DhcpProfile BuildProfileFromCurrentForm(string name)
        {
            string serverIp = TxtPcIp.Text.Trim();
            int prefix = (ComboPcMask.SelectedItem as ComboBoxItem)?.Tag as int? ?? 24;

            bool isCustomOffer = RadioOfferCustom.IsChecked == true;
            string offerIp = isCustomOffer ? TxtOfferCustomIp.Text.Trim() : "";

            bool sendGw = ChkSendGateway.IsChecked == true;
            string gw = sendGw ? TxtGateway.Text.Trim() : "";

            bool sendDns = ChkSendDns.IsChecked == true;
            string dns1 = sendDns ? TxtDns1.Text.Trim() : "";
            string dns2 = sendDns ? TxtDns2.Text.Trim() : "";

            // Same tag parsing as validation and Start: a Tag of "60" gives 60; no selection or a
            // non-numeric tag gives 30.
            int sessionMinutes = (ComboSessionLimit.SelectedItem as ComboBoxItem)?.Tag is string tagStr && int.TryParse(tagStr, out int val) ? val : 30;
            bool keepGoing = ChkKeepGoing.IsChecked == true;

            bool sendPxe = ChkSendPxe.IsChecked == true;
            string pxeServer = TxtPxeNextServer.Text.Trim();
            string pxeFile = TxtPxeBootFile.Text.Trim();
            string pxeBios = TxtPxeBootFileBios.Text.Trim();
            string pxeUefi = TxtPxeBootFileUefi64.Text.Trim();
            string pxeScript = TxtPxeScriptFile.Text.Trim();

            return DhcpFormHelper.CreateProfileFromForm(
                name,
                serverIp,
                prefix,
                isCustomOffer,
                offerIp,
                sendGw,
                gw,
                sendDns,
                dns1,
                dns2,
                sessionMinutes,
                keepGoing,
                _selectedAdapterName,
                sendPxe,
                pxeServer,
                pxeFile,
                pxeBios,
                pxeUefi,
                pxeScript
            );
        }

        /// <summary>
        /// Opens the name dialog with the current profile's name as its default, except that the
        /// two pseudo-entries are replaced by an empty default. Any rejection by the store comes
        /// back from Save as a message.
        /// </summary>
        private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            string? currentName = ComboProfiles.SelectedItem as string;
            if (string.Equals(currentName, "Automatic (default)", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(currentName, "Last used", StringComparison.OrdinalIgnoreCase))
            {
                currentName = "";
            }

            var dialog = new InputDialog("Save Profile As:", currentName ?? "")
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                string name = dialog.InputText.Trim();
                var profile = BuildProfileFromCurrentForm(name);
                string? error = _profileStore.Save(profile);
                if (error != null)
                {
                    ThemedDialog.Show(
                        error,
                        "Save Profile Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else
                {
                    // Reselects the saved name; the form is not reloaded because it already holds
                    // those values.
                    PopulateProfilesCombo(profile.Name);
                }
            }
        }

        /// <summary>
        /// Repeats the Delete button's guards so the pseudo-entries can never reach the store's
        /// Delete.
        /// </summary>
        private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            string? selected = ComboProfiles.SelectedItem as string;
            if (string.IsNullOrEmpty(selected) || 
                string.Equals(selected, "Automatic (default)", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(selected, "Last used", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (ThemedDialog.Show($"Delete profile '{selected}'?", "Delete DHCP Profile", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _profileStore.Delete(selected);
                // Resets the combo to the automatic entry without applying defaults, so the form
                // keeps the values it showed.
                PopulateProfilesCombo("Automatic (default)");
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for event handlers; RefreshAdaptersListAsync catches and logs
        /// its own exceptions, so none escape this async void method.
        /// </summary>
        private async void RefreshAdaptersList()
        {
            await RefreshAdaptersListAsync();
        }

        /// <summary>
        /// Incremented by every refresh; each refresh remembers its own number and discards its
        /// scan result if a newer refresh started while it awaited. For example, refreshes 1 and 2
        /// overlap: when 1 finishes the counter reads 2, so 1 returns without touching the combo.
        /// </summary>
        private int _refreshGeneration = 0;
        // True while we are programmatically rebuilding ComboAdapters. Used to
        // keep ComboAdapters_SelectionChanged from clobbering _selectedAdapterName
        // with whatever adapter happens to land at index 0 of the rebuilt combo.
        private bool _refreshingAdapters = false;

        /// <summary>
        /// Scans eligible adapters off the UI thread, rebuilds ComboAdapters and restores the
        /// previous choice by name, then validates the form.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAdaptersListAsync()
        {
            int generation = ++_refreshGeneration;
            try
            {
                // While the server runs, the adapter controls stay locked and no scan happens.
                if (MicroDhcpService.Instance.IsRunning)
                {
                    ComboAdapters.IsEnabled = false;
                    BtnRefreshAdapters.IsEnabled = false;
                    return;
                }

                ComboAdapters.IsEnabled = true;
                BtnRefreshAdapters.IsEnabled = true;

                // Prefers _selectedAdapterName so that an adapter restored from a profile, but not
                // yet in the combo, still counts as the user's choice.
                string? previousSelection = _selectedAdapterName ?? ComboAdapters.SelectedItem as string;

                ((dynamic?)MainWindow.Instance)?.SetBusy(true, "Scanning network adapters...");
                IReadOnlyList<AdapterFacts> candidates;
                try
                {
                    // The scan runs on the thread pool so the UI thread stays responsive; the busy
                    // indicator is cleared in finally even when the scan throws, and the outer
                    // catch then logs the exception.
                    candidates = await System.Threading.Tasks.Task.Run(() =>
                        AdapterEligibility.Candidates(AdapterEligibility.SnapshotAll(),
                                                      NetWorks.Helpers.AppMode.AllowVirtualNicsForDhcp));
                }
                finally
                {
                    ((dynamic?)MainWindow.Instance)?.SetBusy(false);
                }

                // After the await, a newer refresh or a server that has meanwhile started makes
                // this result obsolete, so the combo is left alone.
                if (generation != _refreshGeneration || MicroDhcpService.Instance.IsRunning)
                {
                    return;
                }

                // Set for the whole rebuild so that Clear and the SelectedIndex changes below do
                // not overwrite _selectedAdapterName through ComboAdapters_SelectionChanged.
                _refreshingAdapters = true;
                try
                {
                    ComboAdapters.Items.Clear();
                    foreach (var a in candidates)
                    {
                        ComboAdapters.Items.Add(a.Name);
                    }

                    if (ComboAdapters.Items.Count > 0)
                    {
                        int existingIndex = -1;
                        if (!string.IsNullOrEmpty(previousSelection))
                        {
                            for (int i = 0; i < ComboAdapters.Items.Count; i++)
                            {
                                if (string.Equals(ComboAdapters.Items[i]?.ToString(), previousSelection, StringComparison.OrdinalIgnoreCase))
                                {
                                    existingIndex = i;
                                    break;
                                }
                            }
                        }

                        // Three outcomes: the previous adapter is found and reselected; there was
                        // no previous choice, so the first adapter is taken; or the previous
                        // adapter vanished. Example for the last case: previous "Ethernet 2", list
                        // ["Ethernet"], the selection becomes -1 and the name is kept, so
                        // validation reports it.
                        if (existingIndex >= 0)
                        {
                            ComboAdapters.SelectedIndex = existingIndex;
                        }
                        else if (string.IsNullOrEmpty(previousSelection))
                        {
                            ComboAdapters.SelectedIndex = 0;
                            // Recorded by hand because the selection handler skips the name update
                            // while _refreshingAdapters is set.
                            _selectedAdapterName = ComboAdapters.SelectedItem as string;
                        }
                        else
                        {
                            // Saved adapter is no longer present — refuse to silently apply/start on the wrong NIC.
                            ComboAdapters.SelectedIndex = -1;
                        }
                    }
                }
                finally
                {
                    _refreshingAdapters = false;
                }

                // Both branches validate; an empty list first clears the name so validation shows
                // the no-adapter message and Start stays disabled.
                if (ComboAdapters.Items.Count > 0)
                {
                    InspectSelectedAdapter();
                }
                else
                {
                    _selectedAdapterName = null;
                    InspectSelectedAdapter();
                }
            }
            catch (Exception ex)
            {
                // The log write is not awaited, and a failed refresh leaves the combo as it was
                // without a visible message.
                _ = LogService.Instance.WriteLogAsync($"[P2P DHCP] Failed to refresh adapters list: {ex.Message}", NetWorks.Services.LogLevel.ERROR);
            }
        }

        /// <summary>
        /// Runs for user selections and for programmatic changes alike; only user selections update
        /// _selectedAdapterName.
        /// </summary>
        private void ComboAdapters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_formReady) return;

            // Only the user's selection should change _selectedAdapterName. Skip
            // when we are doing a programmatic rebuild so _selectedAdapterName
            // stays put.
            if (!_refreshingAdapters)
            {
                _selectedAdapterName = ComboAdapters.SelectedItem as string;
            }

            // Any earlier Start error belonged to the previous adapter, so it is hidden.
            PanelArmError.Visibility = Visibility.Collapsed;

            // The PC address is prefilled from the adapter only under the automatic entry or with
            // nothing selected, so a saved or last-used profile's address survives an adapter
            // change.
            string? currentProfile = ComboProfiles.SelectedItem as string;
            if (!_refreshingAdapters && (string.IsNullOrEmpty(currentProfile) || string.Equals(currentProfile, "Automatic (default)", StringComparison.OrdinalIgnoreCase)))
            {
                PrefillPcAddressFromAdapter();
            }

            InspectSelectedAdapter();
        }

        /// <summary>
        /// Copies the adapter's primary IPv4 address and mask into the form; an adapter without a
        /// primary address leaves the fields unchanged. Suppression stops the IP and mask change
        /// handlers from scheduling validation, because the caller validates straight afterwards.
        /// </summary>
        private void PrefillPcAddressFromAdapter()
        {
            if (string.IsNullOrEmpty(_selectedAdapterName)) return;

            var fact = AdapterEligibility.Snapshot(_selectedAdapterName);
            if (fact != null && fact.PrimaryAddress != null)
            {
                _suppressValidation = true;
                try
                {
                    TxtPcIp.Text = fact.PrimaryAddress.Value.Ip.ToString();
                    // The converted prefix goes through SelectPrefixInCombo, so a prefix outside
                    // 8..30 ends up as /24 in the form.
                    int prefixLen = DhcpFormHelper.MaskToPrefix(fact.PrimaryAddress.Value.Mask);
                    SelectPrefixInCombo(prefixLen);
                }
                finally
                {
                    _suppressValidation = false;
                }
            }
        }

        /// <summary>
        /// Mask changes are debounced like text edits.
        /// </summary>
        private void ComboPcMask_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_formReady) return;
            OnFormInputChanged(sender, e);
        }

        private void OnIpControlTextChanged(object sender, EventArgs e)
        {
            // IP controls report changes through a plain EventArgs event, so they share the
            // debounced path.
            if (!_formReady) return;
            TriggerDebouncedValidation();
        }

        /// <summary>
        /// Focusing or clicking into the custom address field selects the custom radio; its Checked
        /// event then schedules validation.
        /// </summary>
        private void TxtOfferCustomIp_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (RadioOfferCustom.IsChecked != true)
            {
                RadioOfferCustom.IsChecked = true;
            }
        }

        private void TxtOfferCustomIp_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (RadioOfferCustom.IsChecked != true)
            {
                RadioOfferCustom.IsChecked = true;
            }
        }

        /// <summary>
        /// The container's Transparent background makes its empty area hit-testable in WPF, so a
        /// click anywhere on the row also selects the custom option.
        /// </summary>
        private void CustomOfferContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (RadioOfferCustom.IsChecked != true)
            {
                RadioOfferCustom.IsChecked = true;
            }
        }

        /// <summary>
        /// Only Checked is wired, but checking one radio in a group raises Checked on the newly
        /// selected one, so switching in either direction schedules validation.
        /// </summary>
        private void OnDeviceOfferRadioChanged(object sender, RoutedEventArgs e)
        {
            if (!_formReady) return;
            TriggerDebouncedValidation();
        }

        /// <summary>
        /// Enabling the gateway with an empty field suggests one from this PC's address and mask;
        /// with an unparsable PC address, or a null suggestion, the field stays empty.
        /// </summary>
        private void ChkSendGateway_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (!_formReady) return;
            bool isChecked = ChkSendGateway.IsChecked == true;
            TxtGateway.IsEnabled = isChecked;

            if (isChecked && string.IsNullOrWhiteSpace(TxtGateway.Text))
            {
                if (System.Net.IPAddress.TryParse(TxtPcIp.Text.Trim(), out var serverAddr))
                {
                    // An empty mask selection is treated as /24, as elsewhere.
                    int maskLen = (ComboPcMask.SelectedItem as ComboBoxItem)?.Tag as int? ?? 24;
                    var mask = DhcpFormHelper.PrefixToMask(maskLen);
                    var suggested = DhcpFormHelper.SuggestGateway(serverAddr, mask);
                    if (suggested != null)
                    {
                        TxtGateway.Text = suggested.ToString();
                    }
                }
            }

            TriggerDebouncedValidation();
        }

        private void ChkSendDns_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (!_formReady) return;
            bool isChecked = ChkSendDns.IsChecked == true;
            TxtDns1.IsEnabled = isChecked;
            TxtDns2.IsEnabled = isChecked;

            // Enabling DNS with an empty first server copies the current gateway text, whether or
            // not the gateway is enabled.
            if (isChecked && string.IsNullOrWhiteSpace(TxtDns1.Text))
            {
                string gw = TxtGateway.Text.Trim();
                if (!string.IsNullOrEmpty(gw))
                {
                    TxtDns1.Text = gw;
                }
            }

            TriggerDebouncedValidation();
        }

        /// <summary>
        /// Click fires only for user interaction, so this licence gate applies to the user ticking
        /// the box. When the gate refuses, the box is unticked, the prompt is shown, the fields are
        /// hidden and the form is validated immediately rather than debounced.
        /// </summary>
        private void ChkSendPxe_Click(object sender, RoutedEventArgs e)
        {
            if (!_formReady || _suppressValidation) return;
            if (ChkSendPxe.IsChecked == true
                && FeatureGates.PxeOptionsRequirePro
                && !IsPro())
            {
                ChkSendPxe.IsChecked = false;
                ShowUpgradePrompt("PXE Network Boot");
                SyncPxeVisibility();
                ValidateCurrentForm();
                return;
            }

            SyncPxeVisibility();
            TriggerDebouncedValidation();
        }

        /// <summary>
        /// Shows the PXE fields to match the checkbox; ticking it with an empty next-server field
        /// copies the PC address there.
        /// </summary>
        private void SyncPxeVisibility()
        {
            bool isChecked = ChkSendPxe.IsChecked == true;
            PanelPxeFields.Visibility = isChecked ? Visibility.Visible : Visibility.Collapsed;

            // Auto-populate next-server if empty and checked
            if (isChecked && string.IsNullOrWhiteSpace(TxtPxeNextServer.Text))
            {
                TxtPxeNextServer.Text = TxtPcIp.Text.Trim();
            }
        }

        private void OnPxeTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_formReady || _suppressValidation) return;
            TriggerDebouncedValidation();
        }

        /// <summary>
        /// MainWindow.Instance is called through dynamic, so OpenFileServerTool is resolved at run
        /// time by the C# runtime binder; a null instance makes the call a no-op.
        /// </summary>
        private void BtnOpenFileServerTool_Click(object sender, RoutedEventArgs e)
        {
            ((dynamic?)MainWindow.Instance)?.OpenFileServerTool();
        }

        /// <summary>
        /// Fills the PXE fields from the running file server. When it is not running, a warning and
        /// a button to open the tool are shown and all file pickers are hidden. Otherwise the next
        /// server becomes the server's bound IP, if any, and boot files found under its root folder
        /// fill the four pickers.
        /// </summary>
        private void BtnUseFileServer_Click(object sender, RoutedEventArgs e)
        {
            if (!FileServerService.Instance.IsRunning)
            {
                TxtFileServerStatus.Text = "File Server is not running. Start it first in Tools -> File Server.";
                TxtFileServerStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 160, 0));
                TxtFileServerStatus.Visibility = Visibility.Visible;
                BtnOpenFileServerTool.Visibility = Visibility.Visible;

                foreach (var picker in PxeFilePickers())
                {
                    picker.Item1.Visibility = Visibility.Collapsed;
                }
                return;
            }

            BtnOpenFileServerTool.Visibility = Visibility.Collapsed;

            // Auto-fill host IP
            var ip = FileServerService.Instance.BindIp;
            // A null bind IP leaves the next-server field unchanged.
            if (ip != null)
            {
                TxtPxeNextServer.Text = ip.ToString();
            }

            string root = FileServerService.Instance.RootFolder;
            // A null root folder is passed as an empty string.
            var fileResults = NetWorks.Helpers.PxeBootFileHelper.DiscoverBootFiles(root ?? "", 200);

            // Clearing all four pickers first keeps repeated clicks from piling up duplicate
            // entries.
            foreach (var picker in PxeFilePickers())
            {
                picker.Item1.Items.Clear();
            }

            if (fileResults.Count > 0)
            {
                foreach (var picker in PxeFilePickers())
                {
                    // The placeholder occupies index 0, and the selection handler ignores index 0,
                    // so setting SelectedIndex to 0 below does not overwrite the text boxes.
                    picker.Item1.Items.Add("(Select boot file from File Server...)");
                    foreach (var f in fileResults)
                    {
                        picker.Item1.Items.Add(f);
                    }
                    picker.Item1.SelectedIndex = 0;
                    picker.Item1.Visibility = Visibility.Visible;
                }

                // This text begins with "File Server active", the prefix OnFileServerChanged
                // checks to hide the line once the server stops.
                TxtFileServerStatus.Text = $"File Server active at {ip} ({fileResults.Count} files found)";
                TxtFileServerStatus.Foreground = (System.Windows.Media.Brush)FindResource("BrushTextSecondary");
                TxtFileServerStatus.Visibility = Visibility.Visible;
            }
            else
            {
                foreach (var picker in PxeFilePickers())
                {
                    picker.Item1.Visibility = Visibility.Collapsed;
                }
                TxtFileServerStatus.Text = $"File Server active at {ip} (root folder is empty: {root})";
                TxtFileServerStatus.Foreground = (System.Windows.Media.Brush)FindResource("BrushTextSecondary");
                TxtFileServerStatus.Visibility = Visibility.Visible;
            }

            // Validates at once because the next-server field may have just changed.
            ValidateCurrentForm();
        }

        /// <summary>
        /// Shared by all four file pickers: the entry whose combo is the sender gets the chosen
        /// file copied into its paired text box, and only real files (index above 0) are copied.
        /// </summary>
        private void ComboPxeDiscoveredFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_formReady || _suppressValidation) return;
            foreach (var picker in PxeFilePickers())
            {
                if (picker.Item1 == sender && picker.Item1.SelectedIndex > 0)
                {
                    var selected = picker.Item1.SelectedItem as string;
                    if (selected != null)
                    {
                        picker.Item2.Text = selected;
                        TriggerDebouncedValidation();
                    }
                }
            }
        }

        /// <summary>
        /// Pairs each file picker with the text box it fills; BtnUseFileServer_Click and the picker
        /// selection handler both walk this list.
        /// </summary>
        private (ComboBox, TextBox)[] PxeFilePickers()
        {
            return new[]
            {
                (ComboPxeDiscoveredFiles, TxtPxeBootFile),
                (ComboPxeDiscoveredFilesBios, TxtPxeBootFileBios),
                (ComboPxeDiscoveredFilesUefi64, TxtPxeBootFileUefi64),
                (ComboPxeDiscoveredFilesScript, TxtPxeScriptFile)
            };
        }

        private void OnFormInputChanged(object sender, RoutedEventArgs e)
        {
            TriggerDebouncedValidation();
        }

        /// <summary>
        /// Restarting the timer coalesces edits: ten keystrokes 100 ms apart cause one validation
        /// about 300 ms after the last one. It does nothing before construction finishes or while
        /// fields are filled programmatically.
        /// </summary>
        private void TriggerDebouncedValidation()
        {
            if (!_formReady || _suppressValidation) return;
            _formValidationTimer.Stop();
            _formValidationTimer.Start();
        }

        /// <summary>
        /// Currently just validates the form; adapter changes, refreshes and Apply call it after
        /// changing the adapter or its address.
        /// </summary>
        private void InspectSelectedAdapter()
        {
            ValidateCurrentForm();
        }

        /// <summary>
        /// Collects every problem with the current form and enables Start only when there are none.
        /// A running server, a missing adapter name or an adapter that has disappeared end the
        /// check early; otherwise the PC address, adapter eligibility, the arm options and the
        /// offer are checked, and all messages are shown together.
        /// </summary>
        private void ValidateCurrentForm()
        {
            if (MicroDhcpService.Instance.IsRunning)
            {
                PanelProblems.Visibility = Visibility.Collapsed;
                BtnStart.IsEnabled = false;
                return;
            }

            if (string.IsNullOrEmpty(_selectedAdapterName))
            {
                TxtProblems.Text = "No wired Ethernet adapters found on this computer.";
                PanelProblems.Visibility = Visibility.Visible;
                BtnStart.IsEnabled = false;
                return;
            }

            var fact = AdapterEligibility.Snapshot(_selectedAdapterName);
            if (fact == null)
            {
                TxtProblems.Text = $"Adapter '{_selectedAdapterName}' is no longer available.";
                PanelProblems.Visibility = Visibility.Visible;
                BtnStart.IsEnabled = false;
                return;
            }

            var problems = new List<string>();

            string ipInput = TxtPcIp.Text.Trim();
            int prefix = (ComboPcMask.SelectedItem as ComboBoxItem)?.Tag as int? ?? 24;
            var subnetMask = DhcpFormHelper.PrefixToMask(prefix);

            string applyKey = $"{ipInput}/{prefix}";
            bool feedbackForCurrentInput = _applyFeedbackKey == applyKey
                                           && TxtPcAddressFeedback.Visibility == Visibility.Visible;

            // Stays null unless the input is a complete, acceptable IPv4 address; later steps use
            // null to skip address-dependent checks.
            System.Net.IPAddress? parsedIp = null;
            {
                var octets = ipInput.Split('.');
                bool structurallyValidIpv4 = octets.Length == 4 && octets.All(p =>
                    int.TryParse(p, out int oi) && oi >= 0 && oi <= 255);

                if (string.IsNullOrWhiteSpace(ipInput))
                {
                    // Don't scream on a fresh form that hasn't been filled in yet.
                    TxtPcAddressFeedback.Visibility = Visibility.Collapsed;
                }
                else if (!structurallyValidIpv4
                         || !System.Net.IPAddress.TryParse(ipInput, out parsedIp)
                         || parsedIp!.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    // Structurally not a valid TCP/IPv4 address — "300.200.2.10" and
                    // "8.8.8.8.9.9" both fail here, even though IPAddress.TryParse alone
                    // accepts few-octet dotted forms. All four octets must be present.
                    parsedIp = null;
                    // The message uses one brush and the problem list gets a separate entry naming
                    // this PC.
                    TxtPcAddressFeedback.Text = $"\"{ipInput}\" is not a valid IPv4 address.";
                    TxtPcAddressFeedback.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 83, 80));
                    TxtPcAddressFeedback.Visibility = Visibility.Visible;
                    problems.Add($"\"{ipInput}\" is not a valid IPv4 address for this PC.");
                }
                else
                {
                    string? conflict = AdapterAddressApplier.ValidateRequest(parsedIp, subnetMask);
                    // A non-null result is a message describing why the address and mask are not
                    // acceptable; it is shown and also added to the problem list.
                    if (conflict != null)
                    {
                        // Valid format but e.g. X.X.X.0 or X.X.X.255 -- show an explicit
                        // warning immediately instead of silently leaving the field stuck
                        // without visible feedback.
                        TxtPcAddressFeedback.Text = conflict;
                        TxtPcAddressFeedback.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(255, 160, 0));
                        TxtPcAddressFeedback.Visibility = Visibility.Visible;
                        problems.Add(conflict);
                    }
                    else if (!feedbackForCurrentInput)
                    {
                        TxtPcAddressFeedback.Visibility = Visibility.Collapsed;
                    }
                }
            }

            // True only for a valid, acceptable address that differs from the adapter's current
            // primary address or mask; in that case Start will offer to apply it.
            bool adapterAddressDiffers = parsedIp != null
                && AdapterAddressApplier.ValidateRequest(parsedIp, subnetMask) == null
                && DhcpFormHelper.DoesAdapterDiffer(
                    fact.PrimaryAddress?.Ip, fact.PrimaryAddress?.Mask, ipInput, prefix);

            // The Apply result for the same input takes precedence over this hint.
            if (adapterAddressDiffers && !feedbackForCurrentInput)
            {
                // Start itself will prompt and apply the address when the user clicks Start.
                TxtPcAddressFeedback.Text = $"Start will ask to set '{fact.Name}' to {parsedIp} / {subnetMask} first (this removes any gateway on that adapter).";
                TxtPcAddressFeedback.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 160, 0));
                TxtPcAddressFeedback.Visibility = Visibility.Visible;
            }

            // adapterAddressDiffers is passed as addressWillBeApplied because Start
            // applies the typed address before arming whenever they differ.
            var adapterProblems = AdapterEligibility.Problems(
                fact,
                addressWillBeApplied: adapterAddressDiffers,
                allowVirtualNics: NetWorks.Helpers.AppMode.AllowVirtualNicsForDhcp);
            problems.AddRange(adapterProblems);

            // Gathers the same inputs in the same way as BtnStart_Click, with disabled options
            // passed as null, so validation and Start judge the same option set.
            string? offerText = RadioOfferCustom.IsChecked == true ? TxtOfferCustomIp.Text : null;
            bool sendGw = ChkSendGateway.IsChecked == true;
            string? gwText = sendGw ? TxtGateway.Text : null;
            bool sendDns = ChkSendDns.IsChecked == true;
            string? dns1 = sendDns ? TxtDns1.Text : null;
            string? dns2 = sendDns ? TxtDns2.Text : null;
            
            string? sessionMinutesStr = (ComboSessionLimit.SelectedItem as ComboBoxItem)?.Tag as string;
            // A missing or non-numeric session tag means 30 minutes; "120" means two hours.
            TimeSpan session = TimeSpan.FromMinutes(sessionMinutesStr != null && int.TryParse(sessionMinutesStr, out int val) ? val : 30);
            
            bool keepGoing = ChkKeepGoing.IsChecked == true;
            
            bool sendPxe = ChkSendPxe.IsChecked == true;
            string? pxeServer = sendPxe ? TxtPxeNextServer.Text : null;
            string? pxeFile = sendPxe ? TxtPxeBootFile.Text : null;
            string? pxeBios = sendPxe ? TxtPxeBootFileBios.Text : null;
            string? pxeUefi = sendPxe ? TxtPxeBootFileUefi64.Text : null;
            string? pxeScript = sendPxe ? TxtPxeScriptFile.Text : null;

            // A failed build yields a single message; offer validation runs only when the options
            // could be built.
            if (!ArmOptionsParser.TryBuild(
                offerText, sendGw, gwText, sendDns, dns1, dns2, session, keepGoing,
                sendPxe, pxeServer, pxeFile, pxeBios, pxeUefi, out ArmOptions options,
                out string err, IsPro(), pxeScript))
            {
                problems.Add(err);
            }
            else
            {
                var factForOfferValidation = fact;
                if (parsedIp != null
                    && AdapterAddressApplier.ValidateRequest(parsedIp, subnetMask) == null)
                {
                    factForOfferValidation = new AdapterFacts
                    {
                        Name = fact.Name, Description = fact.Description, IfIndex = fact.IfIndex,
                        IsEthernetType = fact.IsEthernetType, IsUp = fact.IsUp, HasGateway = fact.HasGateway,
                        IsDhcpEnabled = fact.IsDhcpEnabled,
                        IPv4 = new[] { (parsedIp, subnetMask) }
                    };
                }

                var offerProblems = OfferValidation.Validate(factForOfferValidation, options);
                problems.AddRange(offerProblems);
            }

            if (problems.Count > 0)
            {
                // Distinct drops messages produced twice by different checks; each remaining
                // message becomes a bulleted line.
                TxtProblems.Text = "• " + string.Join("\n• ", problems.Distinct());
                PanelProblems.Visibility = Visibility.Visible;
                BtnStart.IsEnabled = false;
            }
            else
            {
                PanelProblems.Visibility = Visibility.Collapsed;
                BtnStart.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sets the typed address on the adapter right away, independent of Start. The input must
        /// parse as IPv4 with exactly four dotted parts and pass ValidateRequest before anything is
        /// applied.
        /// </summary>
        private async void BtnApplyToAdapter_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedAdapterName)) return;

            string ipInput = TxtPcIp.Text.Trim();
            if (!System.Net.IPAddress.TryParse(ipInput, out var parsed)
                || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                || ipInput.Split('.').Length != 4)
            {
                TxtPcAddressFeedback.Text = "Enter a valid IPv4 address before applying.";
                TxtPcAddressFeedback.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 83, 80));
                TxtPcAddressFeedback.Visibility = Visibility.Visible;
                return;
            }

            int prefix = (ComboPcMask.SelectedItem as ComboBoxItem)?.Tag as int? ?? 24;
            var subnetMask = DhcpFormHelper.PrefixToMask(prefix);

            string? localError = AdapterAddressApplier.ValidateRequest(parsed, subnetMask);
            if (localError != null)
            {
                TxtPcAddressFeedback.Text = localError;
                TxtPcAddressFeedback.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 83, 80));
                TxtPcAddressFeedback.Visibility = Visibility.Visible;
                return;
            }

            ((dynamic?)MainWindow.Instance)?.SetBusy(true, "Setting the adapter address...");
            // The busy indicator is cleared in finally even if applying throws.
            try
            {
                // The result's message is shown whether it succeeded or not, and the key is
                // recorded so validation keeps this message while the input stays the same.
                var result = await new AdapterAddressApplier().ApplyStaticAsync(_selectedAdapterName, parsed, subnetMask);

                string key = $"{ipInput}/{prefix}";
                _applyFeedbackKey = key;
                TxtPcAddressFeedback.Text = result.Message;
                TxtPcAddressFeedback.Foreground = result.Ok
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13,188,121))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239,83,80));
                TxtPcAddressFeedback.Visibility = Visibility.Visible;

                // Revalidates against the adapter's new state.
                InspectSelectedAdapter();
            }
            finally
            {
                ((dynamic?)MainWindow.Instance)?.SetBusy(false);
            }
        }

        /// <summary>
        /// Best effort: looks up the selected adapter so the IP editor opens on it; any lookup
        /// failure is swallowed and the navigation to the editor happens in every case.
        /// </summary>
        private async void BtnOpenIpEditor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_selectedAdapterName))
                {
                    var service = new NetworkAdapterService();
                    var adapters = await service.GetAdaptersAsync();
                    var matched = adapters.FirstOrDefault(a => string.Equals(a.Name, _selectedAdapterName, StringComparison.OrdinalIgnoreCase));
                    if (matched != null)
                    {
                        IpEditorView.ActiveAdapter = matched;
                    }
                }
            }
            catch { }

            AppNavigation.NavigateTo("IP");
        }

        /// <summary>
        /// Arms the server in a fixed order: licence gate, adapter checks, a warning for virtual
        /// adapters, applying the PC address if it differs, the PXE gate, building the options, a
        /// safety confirmation, then ArmAsync on the thread pool. Any refusal or failure returns
        /// before the service is armed.
        /// </summary>
        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // Reads LicenseManager directly, so the host's IsProChecker and UpgradePromptAction do
            // not apply to this gate.
            if (NetWorks.Helpers.FeatureGates.DhcpRequiresPro && !NetWorks.Helpers.LicenseManager.IsPro)
            {
                NetWorks.Helpers.LicenseManager.ShowUpgradePrompt("Integrated DHCP Server");
                return;
            }

            // Returns silently; validation already keeps Start disabled when no adapter is chosen.
            if (string.IsNullOrEmpty(_selectedAdapterName))
            {
                return;
            }

            // Hides the outcome of any previous attempt before this one.
            PanelArmError.Visibility = Visibility.Collapsed;
            PanelWarnings.Visibility = Visibility.Collapsed;

            var adapterFacts = AdapterEligibility.Snapshot(_selectedAdapterName);
            if (adapterFacts == null)
            {
                TxtArmError.Text = $"Adapter '{_selectedAdapterName}' is no longer available.";
                PanelArmError.Visibility = Visibility.Visible;
                return;
            }

            // Host-only switches and guest VM network cards need an explicit Yes before
            // continuing.
            var kind = AdapterEligibility.KindOf(adapterFacts);
            if (kind == AdapterKind.HyperVHostOnly
                || kind == AdapterKind.GuestVmNic)
            {
                string what = kind == AdapterKind.GuestVmNic
                    ? "the network card of this virtual machine"
                    : "a virtual switch or host-only adapter on this PC";
                var vmChoice = ThemedDialog.Show(
                    $"'{_selectedAdapterName}' is {what}.\n\n" +
                    "Serving DHCP here is meant for VM-to-VM labs and network-boot (PXE) testing. " +
                    "If this adapter is connected to a real network (for example a Hyper-V or VMware " +
                    "EXTERNAL switch bridged to your LAN), the address offers will reach that network too.\n\n" +
                    "Only continue if this adapter is isolated.",
                    "Virtual Adapter",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (vmChoice != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            int prefix = (ComboPcMask.SelectedItem as ComboBoxItem)?.Tag as int? ?? 24;
            var subnetMask = DhcpFormHelper.PrefixToMask(prefix);

            string ipInput = TxtPcIp.Text.Trim();
            // True when the typed address or mask differs from the adapter's current primary
            // address.
            bool needApply = DhcpFormHelper.DoesAdapterDiffer(
                                adapterFacts.PrimaryAddress?.Ip,
                                adapterFacts.PrimaryAddress?.Mask,
                                ipInput, prefix);

            if (needApply)
            {
                // Rechecked here because validation is debounced, so Start can be clicked within
                // 300 ms of an edit that validation has not seen yet.
                if (!System.Net.IPAddress.TryParse(ipInput, out var parsed)
                    || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                    || ipInput.Split('.').Length != 4)
                {
                    TxtArmError.Text = "Enter a valid IPv4 address for this PC before starting.";
                    PanelArmError.Visibility = Visibility.Visible;
                    return;
                }

                var choice = ThemedDialog.Show(
                    $"Set '{_selectedAdapterName}' to {parsed} / {subnetMask} now? " +
                    "This removes any gateway on that adapter.",
                    "Set Adapter Address",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (choice != MessageBoxResult.Yes)
                {
                    return;
                }

                ((dynamic?)MainWindow.Instance)?.SetBusy(true, "Setting the adapter address...");
                // A failed apply stops before arming; the finally block clears the busy indicator
                // and revalidates whether the apply succeeded, failed or threw.
                try
                {
                    var applyResult = await new AdapterAddressApplier().ApplyStaticAsync(_selectedAdapterName, parsed, subnetMask);
                    if (!applyResult.Ok)
                    {
                        TxtArmError.Text = applyResult.Message;
                        PanelArmError.Visibility = Visibility.Visible;
                        return;
                    }
                }
                finally
                {
                    ((dynamic?)MainWindow.Instance)?.SetBusy(false);
                    InspectSelectedAdapter();
                }
            }

            // Read after the apply so the options describe exactly what was validated.
            string? offerText = RadioOfferCustom.IsChecked == true ? TxtOfferCustomIp.Text : null;
            bool sendGw = ChkSendGateway.IsChecked == true;
            string? gwText = sendGw ? TxtGateway.Text : null;
            bool sendDns = ChkSendDns.IsChecked == true;
            string? dns1 = sendDns ? TxtDns1.Text : null;
            string? dns2 = sendDns ? TxtDns2.Text : null;

            string? sessionMinutesStr = (ComboSessionLimit.SelectedItem as ComboBoxItem)?.Tag as string;
            TimeSpan session = TimeSpan.FromMinutes(sessionMinutesStr != null && int.TryParse(sessionMinutesStr, out int val) ? val : 30);

            bool keepGoingBetweenDevices = ChkKeepGoing.IsChecked == true;

            bool sendPxe = ChkSendPxe.IsChecked == true;
            // Repeated here because loading a profile can tick PXE without going through the Click
            // handler's licence gate.
            if (sendPxe
                && FeatureGates.PxeOptionsRequirePro
                && !IsPro())
            {
                TxtArmError.Text = "Network boot (PXE) options require a NetWorks Pro license.";
                PanelArmError.Visibility = Visibility.Visible;
                ShowUpgradePrompt("PXE Network Boot");
                return;
            }

            string? pxeServer = sendPxe ? TxtPxeNextServer.Text : null;
            string? pxeFile = sendPxe ? TxtPxeBootFile.Text : null;
            string? pxeBios = sendPxe ? TxtPxeBootFileBios.Text : null;
            string? pxeUefi = sendPxe ? TxtPxeBootFileUefi64.Text : null;
            string? pxeScript = sendPxe ? TxtPxeScriptFile.Text : null;

            if (!ArmOptionsParser.TryBuild(
                offerText, sendGw, gwText, sendDns, dns1, dns2, session, keepGoingBetweenDevices,
                sendPxe, pxeServer, pxeFile, pxeBios, pxeUefi, out ArmOptions armOptions, out string err, IsPro(), pxeScript))
            {
                TxtArmError.Text = err;
                PanelArmError.Visibility = Visibility.Visible;
                return;
            }

            // Set after building, from the same AppMode switch used for adapter eligibility.
            armOptions.AllowVirtualNics = NetWorks.Helpers.AppMode.AllowVirtualNicsForDhcp;

            // OK continues; any other answer, including closing the dialog, cancels.
            var safetyResult = NetWorks.Helpers.ThemedDialog.Show(
                "Use this integrated DHCP server only on authorized, dedicated cables connected directly to a single unconfigured device.\n\n" +
                "Running a DHCP server on a live production or company network can disrupt network operations for other devices.\n\n" +
                "Do you want to continue?",
                "DHCP Server Safety Confirmation",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            
            // The user's answer is logged before it is acted upon, whatever it is.
            await NetWorks.Services.LogService.Instance.WriteLogAsync($"[P2P DHCP] Safety confirmation shown for '{_selectedAdapterName}'. User response: {safetyResult}");

            if (safetyResult != MessageBoxResult.OK)
            {
                return;
            }

            // Disabled so a second click cannot start another arm while this one runs.
            BtnStart.IsEnabled = false;
            PanelChecking.Visibility = Visibility.Visible;

            ((dynamic?)MainWindow.Instance)?.SetBusy(true, "Checking that the DHCP server is safe to start...");
            // The finally block clears the busy indicator and the checking panel and redraws from
            // the service, restoring the buttons after success, failure or an exception.
            try
            {
                // Copied into a local before the thread-pool lambda runs, so the adapter armed is
                // the one checked above.
                string adapterToArm = _selectedAdapterName!;
                // ArmAsync is started through Task.Run so even its synchronous part runs off the
                // UI thread; Task.Run unwraps the returned task.
                var result = await Task.Run(() => MicroDhcpService.Instance.ArmAsync(adapterToArm, armOptions, System.Threading.CancellationToken.None));

                if (!result.Ok)
                {
                    TxtArmError.Text = result.Message;
                    PanelArmError.Visibility = Visibility.Visible;
                }
                else
                {
                    // Only a successful arm stores the form as the "Last used" profile, which the
                    // next first load restores.
                    var profile = BuildProfileFromCurrentForm("Last used");
                    _profileStore.SaveLastUsed(profile);

                    // These warnings may be replaced in finally: UpdateUiFromServiceState shows
                    // the service's own warnings when it has any, and hides the panel only when
                    // the server is not running.
                    if (result.Warnings.Count > 0)
                    {
                        TxtWarnings.Text = string.Join("\n\n", result.Warnings);
                        PanelWarnings.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                TxtArmError.Text = $"Unexpected error starting DHCP server: {ex.Message}";
                PanelArmError.Visibility = Visibility.Visible;
                await LogService.Instance.WriteLogAsync($"[P2P DHCP] Arm exception: {ex}", NetWorks.Services.LogLevel.ERROR);
            }
            finally
            {
                ((dynamic?)MainWindow.Instance)?.SetBusy(false);
                PanelChecking.Visibility = Visibility.Collapsed;
                UpdateUiFromServiceState();
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Redraws at once instead of waiting for the service's PropertyChanged event.
            MicroDhcpService.Instance.Disarm("Stopped by user.");
            UpdateUiFromServiceState();
        }

        private void BtnAcceptClient_Click(object sender, RoutedEventArgs e)
        {
            // Accept and Ignore both act on the client the consent card shows, then redraw
            // immediately.
            MicroDhcpService.Instance.AcceptClient();
            UpdateUiFromServiceState();
        }

        private void BtnIgnoreClient_Click(object sender, RoutedEventArgs e)
        {
            MicroDhcpService.Instance.IgnoreClient();
            UpdateUiFromServiceState();
        }

        private void BtnExtendSession_Click(object sender, RoutedEventArgs e)
        {
            // Shared by both Extend buttons; only the countdowns are redrawn, since nothing else
            // changes.
            MicroDhcpService.Instance.ExtendSession();
            UpdateTimers();
        }

        private void BtnOpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            // The device's leased address; without one there is nothing to open.
            string? ip = MicroDhcpService.Instance.PoolIp?.ToString();
            if (string.IsNullOrEmpty(ip)) return;

            try
            {
                // Try https first, offering http as a fallback if that fails.
                new ToolService().LaunchBrowser("https://" + ip, "Default Browser");
            }
            catch (Exception ex)
            {
                // Reached only when launching the https address threw; the http attempt needs the
                // user's Yes, and its own failure is reported without further retries.
                var result = ThemedDialog.Show(
                    $"Could not launch https://{ip} ({ex.Message}). Would you like to try http://{ip} instead?",
                    "Browser Launch Error",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        new ToolService().LaunchBrowser("http://" + ip, "Default Browser");
                    }
                    catch (Exception ex2)
                    {
                        ThemedDialog.Show($"Failed to launch browser: {ex2.Message}", "Browser Error", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }

        private void BtnCopyIp_Click(object sender, RoutedEventArgs e)
        {
            string? ip = MicroDhcpService.Instance.PoolIp?.ToString();
            if (!string.IsNullOrEmpty(ip))
            {
                // Nothing is copied, and no notice is shown, when the service has no device
                // address.
                Clipboard.SetText(ip);
                NotificationService.Instance.Show("IP Copied", "Copied " + ip + " to clipboard.", NotificationType.Info);
            }
        }

        /// <summary>
        /// Redraws everything from the service's state. It runs on service events, on Loaded and
        /// visibility changes, and after each action. While the server runs, every form control is
        /// locked; when idle it ends by validating, so Start reflects the form again.
        /// </summary>
        private void UpdateUiFromServiceState()
        {
            var svc = MicroDhcpService.Instance;
            // The state decides the dot colour, the heading and which of the checking, consent,
            // waiting and serving cards is shown.
            var state = svc.State;

            // Basic info
            StateDot.Fill = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(PointToPointDhcpFormatHelper.GetStatusColorHex(state))!;
            TxtStateHeading.Text = PointToPointDhcpFormatHelper.GetStateHeading(state);
            TxtStatusDetail.Text = svc.StatusText;
            TxtServerIp.Text = svc.ServerIp?.ToString() ?? "--";
            TxtPoolIp.Text = svc.PoolIp?.ToString() ?? "--";
            TxtBoundAdapter.Text = svc.AdapterName ?? "--";

            if (svc.OfferedGateway != null)
            {
                TxtOfferedGateway.Text = svc.OfferedGateway.ToString();
                RowOfferedGateway.Visibility = Visibility.Visible;
            }
            else
            {
                RowOfferedGateway.Visibility = Visibility.Collapsed;
            }

            if (svc.OfferedDns != null && svc.OfferedDns.Count > 0)
            {
                TxtOfferedDns.Text = string.Join(", ", svc.OfferedDns);
                RowOfferedDns.Visibility = Visibility.Visible;
            }
            else
            {
                RowOfferedDns.Visibility = Visibility.Collapsed;
            }

            // The PXE row has fixed text; only its visibility follows the service.
            RowOfferedPxe.Visibility = svc.IsPxeEnabled ? Visibility.Visible : Visibility.Collapsed;

            // Toggle action buttons
            bool isRunning = svc.IsRunning;
            // Start and Stop swap places, so exactly one of them is visible at any time.
            BtnStart.Visibility = isRunning ? Visibility.Collapsed : Visibility.Visible;
            BtnStop.Visibility = isRunning ? Visibility.Visible : Visibility.Collapsed;

            ComboProfiles.IsEnabled = !isRunning;
            BtnSaveProfile.IsEnabled = !isRunning;
            // Recomputes Save and Delete from the running state and the selected profile, so
            // Delete stays off for the pseudo-entries even when idle.
            UpdateProfileButtonsState();

            ComboAdapters.IsEnabled = !isRunning;
            BtnRefreshAdapters.IsEnabled = !isRunning;
            TxtPcIp.IsEnabled = !isRunning;
            ComboPcMask.IsEnabled = !isRunning;
            BtnApplyToAdapter.IsEnabled = !isRunning;
            BtnOpenIpEditor.IsEnabled = !isRunning;
            RadioOfferAuto.IsEnabled = !isRunning;
            RadioOfferCustom.IsEnabled = !isRunning;
            TxtOfferCustomIp.IsEnabled = !isRunning;
            ExpanderExtras.IsEnabled = !isRunning;
            ExpanderPxe.IsEnabled = !isRunning;
            ComboSessionLimit.IsEnabled = !isRunning;
            ChkKeepGoing.IsEnabled = !isRunning;

            if (isRunning)
            {
                // While running, the checkbox mirrors the service's value; the Checked handler's
                // debounced validation then returns early because the server is running.
                ChkKeepGoing.IsChecked = svc.KeepGoingBetweenDevices;
            }

            // Served devices list
            string doneList = PointToPointDhcpFormatHelper.FormatDevicesDone(svc.ServedDevices, 6);
            // An empty list from the formatter hides the panel.
            TxtDevicesDone.Text = doneList;
            PanelDevicesDone.Visibility = doneList.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Checking step visibility
            PanelChecking.Visibility = (state == MicroDhcpState.Checking) ? Visibility.Visible : Visibility.Collapsed;

            // Warnings visibility
            if (svc.Warnings.Count > 0)
            {
                // The service's warnings replace any text; with none, the panel is hidden only
                // while idle, so warnings shown by Start stay visible during the session.
                TxtWarnings.Text = string.Join("\n\n", svc.Warnings);
                PanelWarnings.Visibility = Visibility.Visible;
            }
            else if (!isRunning)
            {
                PanelWarnings.Visibility = Visibility.Collapsed;
            }

            // Awaiting Consent card
            if (state == MicroDhcpState.AwaitingConsent && svc.Client != null)
            {
                // Shown only in AwaitingConsent with a known client; empty fields get placeholder
                // text instead of blank lines.
                var client = svc.Client;
                TxtConsentFingerprint.Text = string.IsNullOrEmpty(client.Fingerprint) ? "Unrecognized Device" : client.Fingerprint;
                TxtConsentMac.Text = client.Mac;
                TxtConsentVendor.Text = string.IsNullOrEmpty(client.Vendor) ? "Unknown Vendor" : client.Vendor;
                TxtConsentHostName.Text = string.IsNullOrEmpty(client.HostName) ? "(None provided)" : client.HostName;
                TxtConsentVendorClass.Text = string.IsNullOrEmpty(client.VendorClass) ? "(None provided)" : client.VendorClass;

                // Warns when other devices share the link with the requesting one.
                if (client.OtherDevicesOnLink.Count > 0)
                {
                    TxtConsentMultiWarning.Text = PointToPointDhcpFormatHelper.FormatOtherDevicesWarning(client.OtherDevicesOnLink.Count);
                    PanelConsentMultiWarning.Visibility = Visibility.Visible;
                }
                else
                {
                    PanelConsentMultiWarning.Visibility = Visibility.Collapsed;
                }

                PanelConsentCard.Visibility = Visibility.Visible;
            }
            else
            {
                PanelConsentCard.Visibility = Visibility.Collapsed;
            }

            // Waiting For Device card
            PanelWaitingForDevice.Visibility = (state == MicroDhcpState.WaitingForDevice) ? Visibility.Visible : Visibility.Collapsed;

            // Serving card
            if (state == MicroDhcpState.Serving && svc.PoolIp != null)
            {
                // Shown only while Serving with a device address; a missing client shows the
                // generic word "Client".
                TxtServingIp.Text = svc.PoolIp.ToString();
                string details = svc.Client != null ? $"{svc.Client.Fingerprint} ({svc.Client.Mac})" : "Client";
                TxtServingDetails.Text = $"Device: {details}";

                string extrasHint = NetWorks.Helpers.DhcpFormHelper.FormatServingExtrasHint(
                    svc.OfferedGateway, svc.OfferedDns);
                // An empty hint hides its line.
                TxtServingExtrasHint.Text = extrasHint;
                TxtServingExtrasHint.Visibility = string.IsNullOrEmpty(extrasHint)
                    ? Visibility.Collapsed
                    : Visibility.Visible;

                PanelServingCard.Visibility = Visibility.Visible;
            }
            else
            {
                PanelServingCard.Visibility = Visibility.Collapsed;
            }

            // Extend session visibility (still visible while Serving)
            BtnExtendSession.Visibility = isRunning ? Visibility.Visible : Visibility.Collapsed;

            // Other devices on link count
            if (svc.OtherDeviceCount > 0)
            {
                // Also refreshed every second in UpdateTimers, so the count keeps up between
                // service events.
                TxtOtherDevicesCount.Text = PointToPointDhcpFormatHelper.FormatOtherDevicesIgnored(svc.OtherDeviceCount);
                PanelOtherDevices.Visibility = Visibility.Visible;
            }
            else
            {
                PanelOtherDevices.Visibility = Visibility.Collapsed;
            }

            // The countdowns are redrawn here too so they change immediately with the state.
            UpdateTimers();

            if (!isRunning)
            {
                // Validation is skipped while running; it would only hide the problems panel and
                // disable Start.
                InspectSelectedAdapter();
            }
        }

        /// <summary>
        /// Formats both countdowns against the same instant, so session and lease times stay
        /// consistent with each other.
        /// </summary>
        private void UpdateTimers()
        {
            var svc = MicroDhcpService.Instance;
            var now = DateTime.UtcNow;

            TxtSessionCountdown.Text = PointToPointDhcpFormatHelper.FormatRemaining(svc.SessionEndsUtc, now);
            TxtLeaseCountdown.Text = PointToPointDhcpFormatHelper.FormatRemaining(svc.LeaseExpiresUtc, now);

            // Repeated here so the ignored-device count updates every second, not only on service
            // events.
            if (svc.OtherDeviceCount > 0)
            {
                TxtOtherDevicesCount.Text = PointToPointDhcpFormatHelper.FormatOtherDevicesIgnored(svc.OtherDeviceCount);
                PanelOtherDevices.Visibility = Visibility.Visible;
            }
            else
            {
                PanelOtherDevices.Visibility = Visibility.Collapsed;
            }
        }
    }
}
