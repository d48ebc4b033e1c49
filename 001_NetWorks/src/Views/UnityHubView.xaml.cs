/*
 * Code-behind for the Unity hub page, whose only action is leaving: it releases the adapter the
 * hub list claimed for "Unity Hub", clears the hub's active flag and returns to the hub list.
 */
namespace NetWorks.Views
{
    public partial class UnityHubView : System.Windows.Controls.UserControl
    {
        public UnityHubView()
        {
            InitializeComponent();
        }

        private void BtnCloseSession_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var adapter = IpEditorView.ActiveAdapter;
            if (adapter != null)
            {
                Services.HubSessionRegistry.Release(adapter.Name, "Unity Hub");
            }
            if (MainWindow.Instance?.DataContext is ViewModels.MainViewModel vm)
            {
                vm.IsUnityHubActive = false;
            }
            Services.AppNavigation.NavigateTo("Hubs");
        }
    }
}
