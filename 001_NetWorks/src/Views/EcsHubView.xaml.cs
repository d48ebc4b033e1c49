/*
 * Code-behind for the ECS hub page. Activate shows the ECS scope notice unless the user asked not
 * to see it again, and fills the target (the address diagnostics passed, or the ECS default).
 * Site Credentials opens EcsCustomerManagerWindow; Open Web UI opens the target in the browser.
 * Closing clears the hub's active flag and returns to the hub list.
 */
using System;
using System.Windows;
using NetWorks.Helpers;
using NetWorks.Services;

namespace NetWorks.Views
{
    public partial class EcsHubView : System.Windows.Controls.UserControl
    {
        private const string DefaultTargetIp = "192.168.219.1";

        public EcsHubView()
        {
            InitializeComponent();
            TxtTargetIp.Text = DefaultTargetIp;
        }

        /// <summary>
        /// Called each time the hub is opened. Declining the notice (closing it) leaves the hub.
        /// </summary>
        public void Activate(string? target = null)
        {
            TxtTargetIp.Text = string.IsNullOrWhiteSpace(target) ? DefaultTargetIp : target.Trim();
            if (!SettingsManager.Current.SuppressEcsScopeNotice)
            {
                var notice = new EcsScopeNoticeWindow { Owner = Window.GetWindow(this) };
                if (notice.ShowDialog() != true)
                {
                    CloseHub();
                    return;
                }
                SettingsManager.Current.SuppressEcsScopeNotice = !notice.KeepShowingNotice;
                SettingsManager.Save();
            }
        }

        private void BtnSites_Click(object sender, RoutedEventArgs e)
        {
            var win = new EcsCustomerManagerWindow { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        private void BtnOpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            var ip = TxtTargetIp.Text.Trim().Length > 0 ? TxtTargetIp.Text.Trim() : DefaultTargetIp;
            try
            {
                new ToolService().LaunchBrowser(ip, "Default Browser", false);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show($"Could not open browser:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnCloseSession_Click(object sender, RoutedEventArgs e) => CloseHub();

        private void CloseHub()
        {
            if (MainWindow.Instance?.DataContext is ViewModels.MainViewModel vm)
            {
                vm.IsEcsHubActive = false;
            }
            AppNavigation.NavigateTo("Hubs");
        }
    }
}
