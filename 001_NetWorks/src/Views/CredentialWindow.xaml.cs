/*
 * Modal user name / password prompt. OK closes with DialogResult true only when a user name was
 * entered; the values and the "do not ask again" choice are then read from the properties.
 */
using System.Windows;

namespace NetWorks.Views;

public partial class CredentialWindow : Window
{
    public string Username => TxtUsername.Text.Trim();
    public string Password => TxtPassword.Password;
    public bool DoNotAskAgain => ChkDoNotAsk.IsChecked == true;

    public CredentialWindow(string title)
    {
        InitializeComponent();
        Title = title.Trim();
        TxtHeader.Text = title.Trim();
        Loaded += (s, e) => TxtUsername.Focus();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtUsername.Text))
        {
            TxtUsername.Focus();
            return;
        }
        DialogResult = true;
    }
}
