/*
 * Modal picker for the login of an SSH or PuTTY launch. It lists the vault's saved credentials
 * (SettingsManager.Current.HubCredentials) and also takes a user name and password typed by hand.
 * A selected vault entry wins; its secret is decrypted with SettingsManager.Unprotect only when
 * the dialog is confirmed. WasManualEntry tells the caller the login was typed, so it can offer to
 * save it to the vault.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NetWorks.Helpers;
using NetWorks.Models;

namespace NetWorks.Views;

public partial class CredentialPickerWindow : Window
{
    public string ResolvedUsername { get; private set; } = "";
    public string ResolvedPassword { get; private set; } = "";
    public bool WasManualEntry { get; private set; }
    private bool _clearing;

    public CredentialPickerWindow(string target, string actionLabel)
    {
        InitializeComponent();
        Title = $"{actionLabel} - {target}";
        TxtHeader.Text = $"Credentials for {target}";
        BtnOk.Content = actionLabel;

        var saved = SettingsManager.Current.HubCredentials.ToList();
        ListCredentials.ItemsSource = saved;
        if (saved.Count == 0) VaultSection.Visibility = Visibility.Collapsed;

        Loaded += (s, e) => { if (saved.Count == 0) TxtUsername.Focus(); else ListCredentials.Focus(); };
    }

    private void ListCredentials_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking a saved entry clears the typed fields so only one source is ever in use.
        if (ListCredentials.SelectedItem == null) return;
        _clearing = true;
        TxtUsername.Text = "";
        TxtPassword.Password = "";
        _clearing = false;
    }

    private void ListCredentials_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ListCredentials.SelectedItem != null) BtnOk_Click(sender, e);
    }

    private void ManualEntry_Changed(object sender, RoutedEventArgs e)
    {
        // Typing drops the vault selection.
        if (_clearing) return;
        if (TxtUsername.Text.Length > 0 || TxtPassword.Password.Length > 0)
            ListCredentials.SelectedItem = null;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (ListCredentials.SelectedItem is HubCredential cred)
        {
            ResolvedUsername = cred.Username;
            ResolvedPassword = SettingsManager.Unprotect(cred.EncryptedPasswordOrKey);
            WasManualEntry = false;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(TxtUsername.Text))
            {
                TxtError.Text = "Pick a saved credential or enter a user name.";
                TxtError.Visibility = Visibility.Visible;
                return;
            }
            ResolvedUsername = TxtUsername.Text.Trim();
            ResolvedPassword = TxtPassword.Password;
            WasManualEntry = true;
        }
        DialogResult = true;
    }
}
