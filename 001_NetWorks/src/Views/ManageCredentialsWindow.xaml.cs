/*
 * Lets the user browse, add, edit and delete the saved credentials in
 * SettingsManager.Current.HubCredentials, showing the selected one in the edit fields. The ListBox
 * is bound to a separate observable copy of that list, so each add and remove is applied to both
 * lists before SettingsManager.Save persists them. Passwords are decrypted into the fields on
 * selection and encrypted again on save. Showing the plain-text password passes a PIN gate whose
 * result is cached for the life of the window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;
using NetWorks.Models;

namespace NetWorks.Views
{
    public partial class ManageCredentialsWindow : Window
    {
        /// <summary>
        /// Built once from the settings list and not linked to it afterwards, so every add or
        /// remove must be made on both.
        /// </summary>
        private ObservableCollection<HubCredential> _credentials;
        /// <summary>
        /// Set once the PIN gate is passed or skipped and never reset, so later reveals in this
        /// window open no dialog.
        /// </summary>
        private bool _pinUnlockedThisSession;

        public ManageCredentialsWindow()
        {
            InitializeComponent();
            _credentials = new ObservableCollection<HubCredential>(SettingsManager.Current.HubCredentials);
            ListCredentials.ItemsSource = _credentials;
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void ListCredentials_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListCredentials.SelectedItem is HubCredential cred)
            {
                TxtName.Text = cred.Name;
                TxtUsername.Text = cred.Username;
                // The decrypted text fills both the masked and the plain box, so either can be
                // shown without decrypting again.
                string decrypted = SettingsManager.Unprotect(cred.EncryptedPasswordOrKey);
                TxtPassword.Password = decrypted;
                TxtPasswordText.Text = decrypted;
            }
            else
            {
                TxtName.Text = "";
                TxtUsername.Text = "";
                TxtPassword.Password = "";
                TxtPasswordText.Text = "";
            }
        }

        private void TogglePassword_Click(object sender, RoutedEventArgs e)
        {
            // A visible PasswordBox means the password is masked, so this branch reveals it.
            if (TxtPassword.Visibility == Visibility.Visible)
            {
                if (!_pinUnlockedThisSession)
                {
                    if (!VaultPinService.HasPin())
                    {
                        // With no PIN and setup declined earlier, the reveal goes ahead with no
                        // prompt.
                        if (SettingsManager.Current.VaultPinSetupDeclined)
                        {
                            _pinUnlockedThisSession = true;
                        }
                        else
                        {
                            var setupDlg = new VaultPinSetupDialog { Owner = this };
                            // Cancelling a dialog returns before anything changes, leaving the
                            // password masked and the gate still closed.
                            if (setupDlg.ShowDialog() != true) return;
                            _pinUnlockedThisSession = true;
                        }
                    }
                    else
                    {
                        var unlockDlg = new VaultPinUnlockDialog { Owner = this };
                        if (unlockDlg.ShowDialog() != true) return;
                        _pinUnlockedThisSession = true;
                    }
                }

                // Copies the masked value across first, because the user may have typed into the
                // PasswordBox since selecting.
                TxtPasswordText.Text = TxtPassword.Password;
                TxtPassword.Visibility = Visibility.Collapsed;
                TxtPasswordText.Visibility = Visibility.Visible;
                ImgPasswordToggle.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/images/hide.png"));
            }
            else
            {
                // Hiding copies back any edits made in the plain box.
                TxtPassword.Password = TxtPasswordText.Text;
                TxtPasswordText.Visibility = Visibility.Collapsed;
                TxtPassword.Visibility = Visibility.Visible;
                ImgPasswordToggle.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/images/show.png"));
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtName.Text.Trim();
            string username = TxtUsername.Text.Trim();
            // Only the visible box holds the user's latest edits, so that one is read.
            string password = TxtPassword.Visibility == Visibility.Visible ? TxtPassword.Password : TxtPasswordText.Text;

            // An empty password is accepted; only Name and Username are required.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(username))
            {
                ThemedDialog.Show("Name and Username are required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Both lists hold the same object; the ListBox is refreshed after Save so an edited
            // Name shows.
            if (ListCredentials.SelectedItem is HubCredential existing)
            {
                existing.Name = name;
                existing.Username = username;
                existing.EncryptedPasswordOrKey = SettingsManager.Protect(password);
            }
            else
            {
                var newCred = new HubCredential
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = name,
                    Username = username,
                    EncryptedPasswordOrKey = SettingsManager.Protect(password)
                };
                SettingsManager.Current.HubCredentials.Add(newCred);
                _credentials.Add(newCred);
            }

            SettingsManager.Save();
            ListCredentials.Items.Refresh();
            ThemedDialog.Show("Credential saved securely.", "Vault Success", MessageBoxButton.OK, MessageBoxImage.Information);
            // Clearing the selection runs SelectionChanged, which blanks the fields; the explicit
            // clearing below covers a new credential, where nothing was selected and no event
            // fires.
            ListCredentials.SelectedItem = null;
            TxtName.Text = "";
            TxtUsername.Text = "";
            TxtPassword.Password = "";
            TxtPasswordText.Text = "";
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (ListCredentials.SelectedItem is HubCredential existing)
            {
                if (ThemedDialog.Show($"Are you sure you want to delete '{existing.Name}' from the vault?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // Removal happens only after a Yes, and from both lists before saving.
                    SettingsManager.Current.HubCredentials.Remove(existing);
                    _credentials.Remove(existing);
                    SettingsManager.Save();
                    ListCredentials.SelectedItem = null;
                }
            }
            else
            {
                ThemedDialog.Show("Select a credential to delete.", "Delete Vault", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
