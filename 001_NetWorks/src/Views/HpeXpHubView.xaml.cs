/*
 * Code-behind for the HPE XP hub page, whose only action is leaving: it clears the hub's active
 * flag and returns to the hub list.
 */
namespace NetWorks.Views
{
    public partial class HpeXpHubView : System.Windows.Controls.UserControl
    {
        public HpeXpHubView()
        {
            InitializeComponent();
        }

        private void BtnCloseSession_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (MainWindow.Instance?.DataContext is ViewModels.MainViewModel vm)
            {
                vm.IsHpeXpHubActive = false;
            }
            Services.AppNavigation.NavigateTo("Hubs");
        }
    }
}
