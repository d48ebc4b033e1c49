/*
 * Lets the user browse, add, edit and delete saved site credentials, using one in-memory list
 * loaded from EcsSessionManager as the ListBox's item source. Selecting a row copies its fields
 * into the form and decrypts the password through SettingsManager. The selected-site field then
 * decides whether Save edits that entry or appends a new one, and both Save and Delete write the
 * whole list back. The password sits in two overlaid boxes, a masked PasswordBox and a plain
 * TextBox, which the reveal button swaps and keeps in sync.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views
{
    public partial class EcsCustomerManagerWindow : Window
    {
        /// <summary>
        /// As an ObservableCollection, adds and removes show up in the ListBox without rebinding.
        /// </summary>
        private ObservableCollection<EcsSite> _sites;
        /// <summary>
        /// Null means the form describes a new entry; only selection changes set it.
        /// </summary>
        private EcsSite? _selectedSite;

        public EcsCustomerManagerWindow()
        {
            InitializeComponent();
            _sites = new ObservableCollection<EcsSite>(EcsSessionManager.LoadSites());
            ListSites.ItemsSource = _sites;
        }

        private void ListSites_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedSite = ListSites.SelectedItem as EcsSite;
            // When the selection clears, the form keeps whatever it already shows.
            if (_selectedSite != null)
            {
                TxtSiteName.Text = _selectedSite.Name;
                TxtTargetIp.Text = _selectedSite.TargetIp;
                TxtUsername.Text = _selectedSite.Username;
                // A null result from Unprotect shows an empty password rather than failing.
                SetPassword(SettingsManager.Unprotect(_selectedSite.EncryptedPassword) ?? "");
            }
        }

        /// <summary>
        /// Both boxes get the value, so whichever is visible shows the same text.
        /// </summary>
        private void SetPassword(string value)
        {
            PassBox.Password = value;
            TxtPassReveal.Text = value;
        }

        private void BtnAddNew_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection raises SelectionChanged, which sets _selectedSite to null, so
            // the next Save appends instead of overwriting.
            ListSites.SelectedItem = null;
            TxtSiteName.Text = "New Site";
            TxtTargetIp.Text = "192.168.219.1";
            TxtUsername.Text = "admin";
            SetPassword("");
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Only the name is checked; IP, username and password may be empty.
            if (string.IsNullOrWhiteSpace(TxtSiteName.Text))
            {
                ThemedMessageBox.Show("Please enter a site name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_selectedSite == null)
            {
                // Add new
                var newSite = new EcsSite
                {
                    Name = TxtSiteName.Text,
                    TargetIp = TxtTargetIp.Text,
                    Username = TxtUsername.Text,
                    EncryptedPassword = SettingsManager.Protect(TxtPassReveal?.Visibility == Visibility.Visible ? TxtPassReveal.Text : PassBox.Password) ?? ""
                };
                // The new row is not selected, so _selectedSite stays null and a second Save
                // without choosing a row appends another entry.
                _sites.Add(newSite);
            }
            else
            {
                // Update existing
                _selectedSite.Name = TxtSiteName.Text;
                _selectedSite.TargetIp = TxtTargetIp.Text;
                _selectedSite.Username = TxtUsername.Text;
                // The value is read from the visible box because edits typed while revealed reach
                // PassBox only when it is hidden again.
                _selectedSite.EncryptedPassword = SettingsManager.Protect(TxtPassReveal?.Visibility == Visibility.Visible ? TxtPassReveal.Text : PassBox.Password) ?? "";
            }

            // The whole list is written each time, not just the changed entry.
            EcsSessionManager.SaveSites(_sites.ToList());
            // Refresh regenerates the rows so an edited Name appears in the list.
            ListSites.Items.Refresh();
            NotificationService.Instance.Show("Settings Saved", $"Credentials for {TxtSiteName.Text} have been updated.", NotificationType.Success, () => AppNavigation.NavigateTo("EcsHub"));
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button has its own item as Tag, so it deletes that site whatever is
            // selected.
            if (sender is Button btn && btn.Tag is EcsSite site)
            {
                var result = ThemedMessageBox.Show($"Are you sure you want to delete credentials for '{site.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    _sites.Remove(site);
                    EcsSessionManager.SaveSites(_sites.ToList());
                }
            }
        }

        private void BtnRevealPass_Click(object sender, RoutedEventArgs e)
        {
            // Revealing copies the masked value into the text box first, and hiding copies it
            // back, so edits made in either box carry over.
            if (PassBox.Visibility == Visibility.Visible)
            {
                TxtPassReveal.Text = PassBox.Password;
                PassBox.Visibility = Visibility.Hidden;
                TxtPassReveal.Visibility = Visibility.Visible;
                IconReveal.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/images/hide.png"));
            }
            else
            {
                PassBox.Password = TxtPassReveal.Text;
                TxtPassReveal.Visibility = Visibility.Hidden;
                PassBox.Visibility = Visibility.Visible;
                IconReveal.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/images/show.png"));
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // This reports true to a caller that opened the window with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void FormInput_Changed(object sender, System.EventArgs e)
        {
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The title bar drags the borderless window.
            DragMove();
        }
    }
}
