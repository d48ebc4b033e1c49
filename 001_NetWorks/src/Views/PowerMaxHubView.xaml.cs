/*
 * Code-behind for the PowerMax hub page. It lists the saved PowerMax arrays
 * (AppSettings.CustomPowerMaxProfiles), and Setup Guide opens PowerMaxSetupWindow with one
 * endpoint per array. Closing clears the hub's active flag and returns to the hub list.
 */
using System.Linq;
using System.Windows;
using NetWorks.Helpers;

namespace NetWorks.Views
{
    public partial class PowerMaxHubView : System.Windows.Controls.UserControl
    {
        public PowerMaxHubView()
        {
            InitializeComponent();
            // Re-read each time the page is shown, so arrays saved meanwhile appear.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible) ListProfiles.ItemsSource = SettingsManager.Current.CustomPowerMaxProfiles.ToList();
            };
        }

        private void BtnSetup_Click(object sender, RoutedEventArgs e)
        {
            var endpoints = SettingsManager.Current.CustomPowerMaxProfiles
                .Where(p => !string.IsNullOrWhiteSpace(p.TargetIp))
                .Select(p => new PowerMaxSetupWindow.ArrayEndpoint { Name = p.Name, Url = "https://" + p.TargetIp.Trim() });
            var win = new PowerMaxSetupWindow(endpoints) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        private void BtnCloseSession_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Instance?.DataContext is ViewModels.MainViewModel vm)
            {
                vm.IsPowerMaxHubActive = false;
            }
            Services.AppNavigation.NavigateTo("Hubs");
        }
    }
}
