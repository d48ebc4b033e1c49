/*
 * Edits a working copy of an adapter's secondary IP list and hands it back to the caller. The
 * constructor copies the given list into an observable collection bound to the grid, so the
 * caller's list stays untouched and the caller reads SecondaryIps after ShowDialog returns true.
 * Presets loaded in the background fill the IP and mask boxes. The mask box and the prefix combo
 * keep each other in step, with a shared flag stopping updates from bouncing back. The window
 * position is restored on open and saved on every close.
 */
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NetWorks.Views
{
    public class SecondaryIpItem
    {
        public string Ip { get; set; } = "";
        public string Subnet { get; set; } = "";
        public string DisplayString => $"{Ip} / {Subnet}";
    }

    public partial class SecondaryIpWindow : Window
    {
        /// <summary>
        /// Returns a new list on each read; the item objects are shared with the window's
        /// collection.
        /// </summary>
        public List<SecondaryIpItem> SecondaryIps => _localSecondaryIps.ToList();

        private ObservableCollection<SecondaryIpItem> _localSecondaryIps;
        private readonly PresetService _presetService = new PresetService();
        private readonly string _primaryIp;
        /// <summary>
        /// Set while one mask/prefix handler writes to the other control, so the second handler
        /// returns at once instead of writing back.
        /// </summary>
        private bool _isInternalNetChange = false;

        public SecondaryIpWindow(List<SecondaryIpItem> existingIps, string primaryIp)
        {
            InitializeComponent();
            _localSecondaryIps = new ObservableCollection<SecondaryIpItem>(existingIps);
            _primaryIp = primaryIp;
            GridSecondaryIps.ItemsSource = _localSecondaryIps;
            LblPrimaryIp.Text = $"Primary IP: {primaryIp}";
            
            LoadPresets();
            InitializeCidrCombo();
            RestoreWindowPosition();
            Closing += SecondaryIpWindow_Closing;
        }

        private void RestoreWindowPosition()
        {
            var settings = SettingsManager.Current;
            // -1 in either coordinate marks a position never saved, so the owner-centred startup
            // is kept.
            if (settings.SecondaryIpWindowX != -1 && settings.SecondaryIpWindowY != -1)
            {
                // The saved top-left is kept only if it lies no more than 100 px left of or 40 px
                // above the virtual desktop and not past its right or bottom edge; on a desktop
                // spanning 0 to 1920, X = -50 passes, while X = -150 or 1920 falls back to
                // centring.
                if (settings.SecondaryIpWindowX + 100 > SystemParameters.VirtualScreenLeft &&
                    settings.SecondaryIpWindowX < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
                    settings.SecondaryIpWindowY + 40 > SystemParameters.VirtualScreenTop &&
                    settings.SecondaryIpWindowY < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = settings.SecondaryIpWindowX;
                    Top = settings.SecondaryIpWindowY;
                }
            }
        }

        /// <summary>
        /// Runs for Save, Cancel and any other close, so the position is stored even when the edits
        /// are discarded.
        /// </summary>
        private void SecondaryIpWindow_Closing(object? sender, CancelEventArgs e)
        {
            var settings = SettingsManager.Current;
            settings.SecondaryIpWindowX = Left;
            settings.SecondaryIpWindowY = Top;
            SettingsManager.Save();
        }

        private void InitializeCidrCombo()
        {
            if (ComboSecondaryCidr == null) return;
            var cidrs = new List<string>();
            // Items run from /32 down to /1, so index i holds /(32 - i) and index 8 is /24.
            // Setting SelectedIndex raises SelectionChanged, which fills the mask box with
            // NetworkManager.CidrToSubnetMask(24) when the window opens.
            for (int i = 32; i >= 1; i--)
            {
                cidrs.Add($"/{i}");
            }
            ComboSecondaryCidr.ItemsSource = cidrs;
            ComboSecondaryCidr.SelectedIndex = 8; // Default to /24
        }

        /// <summary>
        /// Started from the constructor without being awaited, so the combo stays empty until the
        /// presets arrive.
        /// </summary>
        private async void LoadPresets()
        {
            try
            {
                var loaded = await _presetService.LoadPresetsAsync();
                var items = loaded.ToList();
                // The placeholder at index 0 gives the combo a prompt, and its name is filtered
                // out in ComboPresets_SelectionChanged.
                items.Insert(0, new PresetItem { Name = "Select to autofill..." });
                ComboPresets.ItemsSource = items;
                ComboPresets.SelectedIndex = 0;
            }
            catch (System.Exception ex)
            {
                // A failed presets load only costs the autofill dropdown
                // its list -- the manual IP/subnet entry on this window
                // still works. Log it for diagnostics, but don't pop an
                // alert the user can't act on from here.
                LogService.Instance.WriteLogAsync($"SecondaryIpWindow: failed to load presets for autofill — {ex}", LogLevel.ERROR);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The borderless window has no system title bar, so this border moves it; DragMove
            // only works while the left button is down.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string ip = TxtIp.Text;
            string subnet = TxtSubnet.Text;

            if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(subnet))
            {
                ThemedDialog.Show("IP and Subnet are required.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Reject an IP that duplicates the already-configured primary.
            if (ip == _primaryIp)
            {
                ThemedDialog.Show($"IP {ip} is already configured as the primary IP. It cannot be added as a secondary address.", "Invalid Configuration", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Duplicate within the secondary list itself.
            if (_localSecondaryIps.Any(x => x.Ip == ip))
            {
                ThemedDialog.Show($"IP {ip} is already in the secondary list.", "Duplicate IP", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _localSecondaryIps.Add(new SecondaryIpItem { Ip = ip, Subnet = subnet });
            // Only the IP box is cleared; the mask and prefix stay set for the next entry.
            TxtIp.Text = "";
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            // The hint matches the actual condition: an empty list, or
            // simply no selection.
            if (GridSecondaryIps.SelectedItem is not SecondaryIpItem selected)
            {
                ThemedDialog.Show(
                    _localSecondaryIps.Count == 0 ? "The secondary IP list is already empty." : "Please select an IP address from the list to remove.",
                    "Remove IP", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _localSecondaryIps.Remove(selected);
        }

        private void ComboPresets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Matched by name, so the placeholder, or any preset that shares its name, leaves the
            // boxes unchanged.
            if (ComboPresets.SelectedItem is PresetItem item && item.Name != "Select to autofill...")
            {
                TxtIp.Text = item.IpAddress;
                TxtSubnet.Text = item.SubnetMask;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult makes ShowDialog return true, which tells the caller to read
            // SecondaryIps.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ComboSecondaryCidr_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInternalNetChange) return;

            // Text such as "/24" is parsed from after the slash, giving 24.
            if (ComboSecondaryCidr.SelectedItem is string selectedCidr && selectedCidr.StartsWith('/') && int.TryParse(selectedCidr.AsSpan(1), out int cidr))
            {
                _isInternalNetChange = true;
                TxtSubnet.Text = NetworkManager.CidrToSubnetMask(cidr);
                _isInternalNetChange = false;
            }
        }

        private void TxtSubnet_TextChanged(object sender, System.EventArgs e)
        {
            if (_isInternalNetChange) return;

            string subnet = TxtSubnet.Text;
            if (string.IsNullOrWhiteSpace(subnet)) return;

            // Converts the typed mask to a prefix and selects the matching "/n" entry; the flag
            // stops ComboSecondaryCidr_SelectionChanged from rewriting the mask being typed.
            int cidr = NetworkManager.SubnetMaskToCidr(subnet);
            string cidrStr = $"/{cidr}";

            _isInternalNetChange = true;
            ComboSecondaryCidr.SelectedItem = cidrStr;
            _isInternalNetChange = false;
        }
    }
}
