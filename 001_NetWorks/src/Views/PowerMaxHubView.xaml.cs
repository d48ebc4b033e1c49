/*
 * Code-behind for the PowerMax hub page. It lists the saved PowerMax arrays
 * (AppSettings.CustomPowerMaxProfiles), and Setup Guide opens PowerMaxSetupWindow with one
 * endpoint per array. Add saves an array (Name and Target IP required, Service IP optional) and
 * Remove drops the selected one. Closing clears the hub's active flag and returns to the hub list.
 */
using System.Linq;
using System.Windows;
using NetWorks.Helpers;
using NetWorks.Models;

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
                if (IsVisible) ShowProfiles();
            };
        }

        private void ShowProfiles() => ListProfiles.ItemsSource = SettingsManager.Current.CustomPowerMaxProfiles.ToList();

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtName.Text.Trim(), target = TxtTargetIp.Text.Trim(), service = TxtServiceIp.Text.Trim();
            string? error = null;
            if (name.Length == 0) error = "Enter a name for the array.";
            else if (!SecurityValidator.IsValidIpAddress(target)) error = "The Target IP is not valid.";
            else if (service.Length > 0 && !SecurityValidator.IsValidIpAddress(service)) error = "The Service IP is not valid.";
            if (error != null)
            {
                ThemedDialog.Show(error, "Add Array", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SettingsManager.Current.CustomPowerMaxProfiles.Add(new CustomPowerMaxProfile { Name = name, TargetIp = target, ServiceIp = service });
            SettingsManager.Save();
            TxtName.Text = TxtTargetIp.Text = TxtServiceIp.Text = "";
            ShowProfiles();
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (ListProfiles.SelectedItem is not CustomPowerMaxProfile profile) return;
            SettingsManager.Current.CustomPowerMaxProfiles.Remove(profile);
            SettingsManager.Save();
            ShowProfiles();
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
