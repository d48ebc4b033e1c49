/*
 * Collects a new vault PIN twice and, when both entries match and are at least four characters
 * long, passes it to VaultPinService.SetPin and closes with a true result. Skip also closes with
 * true, so a caller cannot tell saving from skipping by the result alone.
 */
using System.Windows;
using System.Windows.Input;
using NetWorks.Helpers;

namespace NetWorks.Views
{
    public partial class VaultPinSetupDialog : Window
    {
        public VaultPinSetupDialog()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string pin = TxtPin.Password;
            string confirm = TxtPinConfirm.Password;

            // An empty box or a PIN of 1 to 3 characters stops here, before the match check, so a
            // short pair that matches still fails.
            if (string.IsNullOrEmpty(pin) || pin.Length < 4)
            {
                TxtError.Text = "PIN must be at least 4 characters long.";
                TxtError.Visibility = Visibility.Visible;
                return;
            }

            if (pin != confirm)
            {
                TxtError.Text = "PINs do not match.";
                TxtError.Visibility = Visibility.Visible;
                return;
            }

            VaultPinService.SetPin(pin);
            DialogResult = true;
            Close();
        }

        private void BtnSkip_Click(object sender, RoutedEventArgs e)
        {
            if (ChkDontAsk.IsChecked == true)
            {
                // The opt-out is saved only on Skip with the box checked; Cancel and the title-bar
                // close never record it.
                SettingsManager.Current.VaultPinSetupDeclined = true;
                SettingsManager.Save();
            }
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
