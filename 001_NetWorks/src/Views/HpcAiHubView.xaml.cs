/*
 * Code-behind for a hub page whose only actions are dismissing the beta overlay or leaving.
 * Declining the beta and closing the session both clear the hub's active flag and return to the
 * hub list.
 */
namespace NetWorks.Views
{
    public partial class HpcAiHubView : System.Windows.Controls.UserControl
    {
        public HpcAiHubView()
        {
            InitializeComponent();
        }

        private void BtnAcceptBeta_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            BetaWarningOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void BtnDeclineBeta_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DeactivateAndNavigateToHubs();
        }

        private void BtnCloseSession_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DeactivateAndNavigateToHubs();
        }

        private void DeactivateAndNavigateToHubs()
        {
            // Without a main view model the flag stays set, but navigation still happens.
            if (MainWindow.Instance?.DataContext is ViewModels.MainViewModel vm)
            {
                vm.IsHpcAiHubActive = false;
            }
            Services.AppNavigation.NavigateTo("Hubs");
        }
    }
}
