/*
 * Drives a borderless modal dialog that picks one Wi-Fi target and hands it back through the
 * Selected* properties once DialogResult is true. The target is either the selected list row or,
 * while the hidden panel is showing, a typed SSID. Selecting a row and opening the hidden panel
 * each clear the other, and BtnConnect_Click gives the hidden panel precedence. The Connect button
 * and the password box are gated on the current row's saved-profile and open flags. Refresh and
 * the per-row Forget both go through RefreshNetworkListAsync, which rebuilds the list for the
 * adapter named at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views
{
    /// <summary>
    /// A picker for the Wi-Fi network to connect to. Lists the networks the adapter
    /// reports, lets a saved profile be forgotten per row, and also accepts the name of
    /// a hidden network typed in by hand.
    /// </summary>
    public partial class WifiNetworkPickerWindow : Window
    {
        /// <summary>
        /// The adapter name is passed unchanged to both the profile deletion and the rescan, so
        /// every reload targets the adapter the dialog opened for.
        /// </summary>
        private readonly string _adapterName;
        private readonly NetworkAdapterService _service = new NetworkAdapterService();

        /// <summary>The SSID to connect to (or, for a hidden network, the name entered).</summary>
        public string SelectedSsid { get; private set; }
        /// <summary>The password to supply, or empty for an open network / a saved profile.</summary>
        public string SelectedPassword { get; private set; }
        public bool SelectedIsHidden { get; private set; }
        public bool SelectedIsOpen { get; private set; }
        /// <summary>True when the computer already has a saved profile for the chosen
        /// network, so no password is asked for.</summary>
        public bool SelectedHasSavedProfile { get; private set; }

        /// <summary>
        /// adapterName must be non-null, since Equals is called on it. A name of "wi-fi" in any
        /// case gives the title "Connect to Wi-Fi", while "Wi-Fi 2" gives "Connect to Wi-Fi (Wi-Fi
        /// 2)".
        /// </summary>
        public WifiNetworkPickerWindow(string adapterName, IEnumerable<WifiNetworkChoice> choices)
        {
            InitializeComponent();
            _adapterName = adapterName;
            TxtTitle.Text = adapterName.Equals("Wi-Fi", StringComparison.OrdinalIgnoreCase)
                ? "Connect to Wi-Fi"
                : $"Connect to Wi-Fi ({adapterName})";
            // The list starts from the caller's choices; only RefreshNetworkListAsync replaces it
            // later.
            ListNetworks.ItemsSource = choices;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The window has no system title bar (WindowStyle None), so dragging this border is
            // how it is moved.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        private void ListNetworks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a listed network and opening the hidden panel shouldn't leave both
            // in effect — selecting a listed network collapses the hidden panel.
            if (ListNetworks.SelectedItem is WifiNetworkChoice)
                PanelHidden.Visibility = Visibility.Collapsed;

            // Example: a secured row with no saved profile shows the password box, while the same
            // row once saved, or any open row, hides it. With no row selected, Connect is
            // disabled.
            if (ListNetworks.SelectedItem is WifiNetworkChoice choice)
            {
                BtnConnect.IsEnabled = true;
                // No password box for a saved profile or an open network; only a
                // secured network without a saved profile asks for one.
                PanelPassword.Visibility = (choice.HasSavedProfile || choice.IsOpen)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                BtnConnect.IsEnabled = false;
                PanelPassword.Visibility = Visibility.Collapsed;
            }
        }

        private void ListNetworks_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This only acts when a row is selected, so double-clicking empty list space does
            // nothing.
            if (ListNetworks.SelectedItem is WifiNetworkChoice)
                BtnConnect_Click(sender, e);
        }

        private void BtnToggleHidden_Click(object sender, RoutedEventArgs e)
        {
            bool show = PanelHidden.Visibility != Visibility.Visible;
            PanelHidden.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
            {
                // Clearing a selected row raises SelectionChanged, which disables Connect and
                // hides the password box. The next line re-enables Connect, so these two lines
                // must stay in this order.
                ListNetworks.SelectedItem = null;         // only one target at a time
                BtnConnect.IsEnabled = true;
            }
            else
            {
                // Back on a listed network, restore the gating the selection earns.
                BtnConnect.IsEnabled = ListNetworks.SelectedItem is WifiNetworkChoice;
            }
        }

        /// <summary>
        /// Wired to both Checked and Unchecked, this keeps the hidden-network password box shown
        /// only while the open box is unticked.
        /// </summary>
        private void ChkHiddenOpen_CheckedChanged(object sender, RoutedEventArgs e)
        {
            PanelHiddenPassword.Visibility =
                ChkHiddenOpen.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // The hidden panel wins over any row, so only one target is live. Connect is also the
            // default button, so pressing Enter reaches here.
            if (PanelHidden.Visibility == Visibility.Visible)
            {
                string ssid = TxtHiddenSsid.Text.Trim();
                // The name is trimmed first, so "  " counts as empty and the dialog stays open.
                if (string.IsNullOrWhiteSpace(ssid))
                {
                    ThemedDialog.Show("Enter the hidden network's name (SSID).",
                        "Wi-Fi", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                SelectedSsid = ssid;
                SelectedIsHidden = true;
                SelectedIsOpen = ChkHiddenOpen.IsChecked == true;
                // Example: an open hidden network returns "" even if a password was typed before
                // the box was ticked.
                SelectedPassword = SelectedIsOpen ? "" : TxtHiddenPassword.Password;
                SelectedHasSavedProfile = false;
            }
            else if (ListNetworks.SelectedItem is WifiNetworkChoice choice)
            {
                SelectedSsid = choice.Ssid;
                SelectedIsHidden = false;
                SelectedHasSavedProfile = choice.HasSavedProfile;
                SelectedIsOpen = choice.IsOpen;
                // This uses the same condition as the password panel's visibility, so a password
                // is returned only when its box was showing.
                SelectedPassword =
                    (choice.HasSavedProfile || choice.IsOpen) ? "" : TxtPassword.Password;
            }
            else
            {
                // With neither target present, nothing is set and the dialog stays open.
                return;
            }
            // Setting DialogResult ends ShowDialog for the caller, which then reads the Selected*
            // properties.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>Forget the saved profile on this computer for the network a row names
        /// (the per-row "forget" button), then reload the list.</summary>
        private async void BtnForgetNetwork_Click(object sender, RoutedEventArgs e)
        {
            // Tag is bound to the row's Ssid in the item template, and the button only shows on
            // rows with a saved profile.
            if (sender is not Button btn || btn.Tag is not string ssid) return;
            var confirm = ThemedMessageBox.Show(
                $"Forget the saved network '{ssid}' on this device? You'll need to enter its password again to reconnect.",
                "Forget Network", MessageBoxButton.YesNo, MessageBoxImage.Question,
                "Forget", "Cancel");
            if (confirm != MessageBoxResult.Yes) return;

            // The button is disabled during the awaits so a second click cannot start another
            // removal. The finally block re-enables it on every exit, including the early return
            // on failure.
            btn.IsEnabled = false;
            try
            {
                var removal = await _service.DeleteWifiProfileAsync(_adapterName, ssid);
                if (!removal.Success)
                {
                    ThemedDialog.Show($"Couldn't remove '{ssid}': {removal.Error}",
                        "Forget Network", MessageBoxButton.OK, MessageBoxImage.Information);
                    // A reported failure leaves the list as it was.
                    return;
                }
                await RefreshNetworkListAsync();
            }
            catch (Exception ex)
            {
                // This is an async void handler, so exceptions are caught here rather than left to
                // escape. The log write is not awaited.
                _ = LogService.Instance.WriteLogAsync(
                    $"BtnForgetNetwork_Click failed: {ex}", LogLevel.ERROR);
                ThemedDialog.Show($"Couldn't remove the saved network: {ex.Message}",
                    "Forget Network", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        /// <summary>Rescan and reload the network list in place, keeping the window open.</summary>
        private async void BtnRefreshNetworks_Click(object sender, RoutedEventArgs e)
        {
            // The same disable, try and finally pattern as Forget keeps rescans from overlapping.
            BtnRefreshNetworks.IsEnabled = false;
            try
            {
                await RefreshNetworkListAsync();
            }
            catch (Exception ex)
            {
                _ = LogService.Instance.WriteLogAsync(
                    $"BtnRefreshNetworks_Click failed: {ex}", LogLevel.ERROR);
                ThemedDialog.Show($"Couldn't refresh the network list: {ex.Message}",
                    "Refresh Networks", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                BtnRefreshNetworks.IsEnabled = true;
            }
        }

        /// <summary>Re-enumerates the networks, shared by the refresh button and the
        /// per-row forget button.</summary>
        private async Task RefreshNetworkListAsync()
        {
            var fresh = await _service.GetWifiNetworkChoicesAsync(_adapterName);
            ListNetworks.ItemsSource = fresh;
            // When no row is selected after the list is swapped, Connect and the password box are
            // put back into their unselected state.
            if (ListNetworks.SelectedItem is not WifiNetworkChoice)
            {
                BtnConnect.IsEnabled = PanelHidden.Visibility == Visibility.Visible;
                PanelPassword.Visibility = Visibility.Collapsed;
            }
        }
    }
}
