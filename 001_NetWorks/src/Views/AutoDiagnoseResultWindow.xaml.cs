/*
 * Fills a borderless dialog from one ConnectionDiagnosticsResult in the constructor, then waits
 * for the user to close it or press the action button. The result is kept so the click handler can
 * later read ActionType and AdapterName and run the one matching remedy. Each remedy reports its
 * outcome through NotificationService, and clicking that notification navigates to the "IP" view.
 * Every path through the action button ends by closing the window, whether the remedy succeeded,
 * failed or threw.
 */
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NetWorks.Views
{
    public partial class AutoDiagnoseResultWindow : Window
    {
        /// <summary>
        /// Read again after construction by BtnRunAction_Click and the remedy methods, which take
        /// their action and adapter name from it.
        /// </summary>
        private readonly ConnectionDiagnosticsResult _result;

        public AutoDiagnoseResultWindow(ConnectionDiagnosticsResult result)
        {
            InitializeComponent();
            _result = result;

            StatusText.Text = result.Status;
            DetailText.Text = result.Detail;

            // One brush, green on success and red on failure, is shared by the icon and the status
            // text so both always match.
            var color = result.Success
                ? new SolidColorBrush(Color.FromRgb(52, 229, 140))
                : new SolidColorBrush(Color.FromRgb(224, 67, 54));

            ResultIcon.Kind = result.Success
                ? MahApps.Metro.IconPacks.PackIconMaterialKind.CheckCircle
                : MahApps.Metro.IconPacks.PackIconMaterialKind.AlertCircle;
            ResultIcon.Foreground = color;
            StatusText.Foreground = color;

            // The suggestion appears only for a failed result with non-blank text; a successful
            // result never shows it, even if it carries one.
            if (!result.Success && !string.IsNullOrWhiteSpace(result.Suggestion))
            {
                SuggestionBox.Visibility = Visibility.Visible;
                SuggestionText.Text = result.Suggestion;
            }

            // Any type other than None shows the button, but the click handler only handles three
            // types; any other value falls through the switch and the window simply closes.
            if (result.ActionType != DiagnosticActionType.None)
            {
                BtnRunAction.Content = result.ActionLabel;
                BtnRunAction.Visibility = Visibility.Visible;
            }

            PopulateOtherAdapters(result);

            // WPF throws when Owner is set to a window that has not been shown, so the owner is
            // assigned only while the main window is visible.
            if (Application.Current.MainWindow is { IsVisible: true })
            {
                Owner = Application.Current.MainWindow;
            }
        }

        private void PopulateOtherAdapters(ConnectionDiagnosticsResult result)
        {
            // A null or empty list leaves the whole section collapsed.
            if (result.OtherAdapters == null || result.OtherAdapters.Count == 0) return;

            OtherAdaptersSection.Visibility = Visibility.Visible;

            var green = new SolidColorBrush(Color.FromRgb(52, 229, 140));
            var red = new SolidColorBrush(Color.FromRgb(224, 67, 54));

            foreach (var status in result.OtherAdapters)
            {
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 8, Height = 8,
                    Fill = status.IsHealthy ? green : red,
                    Margin = new Thickness(2, 4, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };

                // With an empty IPv4 the parentheses are dropped, e.g. "Ethernet: Disconnected".
                // The size is 1.5 below the app font size, so without a MainViewModel instance it
                // is 13 - 1.5 = 11.5.
                var label = new TextBlock
                {
                    Text = $"{status.AdapterName}{(string.IsNullOrEmpty(status.IPv4) ? "" : " (" + status.IPv4 + ")")}: {status.StatusLabel}",
                    FontSize = (NetWorks.ViewModels.MainViewModel.Instance?.AppFontSize ?? 13) - 1.5,
                    Foreground = (Brush)TryFindResource("BrushTextPrimary") ?? Brushes.White,
                    TextWrapping = TextWrapping.Wrap
                };

                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                row.Children.Add(dot);
                row.Children.Add(label);

                OtherAdaptersList.Children.Add(row);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is called only while the
            // button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private async void BtnRunAction_Click(object sender, RoutedEventArgs e)
        {
            // Disabled first so a second click cannot start another remedy while the first is
            // awaited.
            BtnRunAction.IsEnabled = false;
            try
            {
                switch (_result.ActionType)
                {
                    case DiagnosticActionType.RenewDhcp:
                        await RunRenewDhcpAsync();
                        break;
                    case DiagnosticActionType.FlushDns:
                        await RunFlushDnsAsync();
                        break;
                    case DiagnosticActionType.OpenIpEditor:
                        await OpenIpEditorAsync();
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from any remedy end up here as an error notification; the window
                // still closes in the finally block.
                NotificationService.Instance.Show("Action Failed", ex.Message, NotificationType.Error, () =>
                {
                    AppNavigation.NavigateTo("IP");
                });
            }
            finally
            {
                Close();
            }
        }

        private async Task RunRenewDhcpAsync()
        {
            // Without an adapter name nothing runs and no notification is shown, but the caller
            // still closes the window.
            if (string.IsNullOrEmpty(_result.AdapterName)) return;

            var service = new Services.NetworkAdapterService();
            var dhcpResult = await service.SetDhcpAsync(_result.AdapterName);
            if (dhcpResult.Success)
            {
                NotificationService.Instance.Show(
                    "DHCP Renewed",
                    $"Requested a new DHCP lease on '{_result.AdapterName}'.",
                    NotificationType.Success,
                    () => AppNavigation.NavigateTo("IP"));

                // After a successful lease request the adapter list is read again and the adapter
                // whose Name matches exactly becomes the IP editor's active adapter; no match
                // leaves the current one unchanged.
                var adapterSvc = new Services.NetworkAdapterService();
                var adapters = await adapterSvc.GetAdaptersAsync(false);
                var adapter = adapters.FirstOrDefault(a => a.Name == _result.AdapterName);
                if (adapter != null)
                {
                    IpEditorView.ActiveAdapter = adapter;
                }

                MainWindow.Instance?.RefreshAllViews(false);
            }
            else
            {
                // The message prefers Error, then Output, and falls back to "Unknown error" only
                // when both are null.
                string error = (string)(dhcpResult.Error ?? dhcpResult.Output) ?? "Unknown error";
                NotificationService.Instance.Show(
                    "DHCP Renew Failed",
                    error,
                    NotificationType.Error,
                    () => AppNavigation.NavigateTo("IP"));
            }
        }

        private async Task RunFlushDnsAsync()
        {
            var service = new Services.NetworkAdapterService();
            var dnsResult = await service.FlushDnsAsync();
            if (dnsResult.Success)
            {
                NotificationService.Instance.Show(
                    "DNS Flushed",
                    "DNS cache cleared successfully.",
                    NotificationType.Success,
                    () => AppNavigation.NavigateTo("IP"));
            }
            else
            {
                // Uses the same Error, then Output, then "Unknown error" fallback as the DHCP
                // failure path.
                string error = (string)(dnsResult.Error ?? dnsResult.Output) ?? "Unknown error";
                NotificationService.Instance.Show(
                    "Flush DNS Failed",
                    error,
                    NotificationType.Error,
                    () => AppNavigation.NavigateTo("IP"));
            }
        }

        private async Task OpenIpEditorAsync()
        {
            // Selecting the adapter is optional; navigation below still happens when the name is
            // empty or not found.
            if (!string.IsNullOrEmpty(_result.AdapterName))
            {
                var adapterSvc = new Services.NetworkAdapterService();
                var adapters = await adapterSvc.GetAdaptersAsync(false);
                var adapter = adapters.FirstOrDefault(a => a.Name == _result.AdapterName);
                if (adapter != null)
                {
                    IpEditorView.ActiveAdapter = adapter;
                }
            }

            // If the main window's DataContext is not a MainViewModel, no navigation happens and
            // no message is shown.
            var mainVM = Application.Current.MainWindow?.DataContext as ViewModels.MainViewModel;
            if (mainVM != null)
            {
                mainVM.NavigateCommand.Execute("IP");
            }
        }
    }
}
