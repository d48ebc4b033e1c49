/*
 * Runs quick checks against the host typed into the target box and launches remote sessions to it,
 * reporting through a coloured status line, toast notifications, the shared log and the app's
 * terminal. The port test shows a terminal command to the technician and, at the same time, makes
 * its own TCP connection raced against a three-second timer. The status line is hidden ten seconds
 * after each test. The session launchers validate the target before handing it to the tool
 * service. The SSH launcher takes credentials from the loaded preset first and only otherwise
 * offers the shared credential store.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NetWorks.Helpers;
using NetWorks.Services;
using NetWorks.Models;
using MessageBox = System.Windows.MessageBox;

namespace NetWorks.Views;

public partial class NetworkDiagnosticsView : UserControl
{
    // Static Session Management
    private static readonly ObservableCollection<PingSession> _sessions = [];
    /// <summary>
    /// Static like the collection above, so sessions are shared by every instance of the view and
    /// outlive any one of them.
    /// </summary>
    private static readonly Dictionary<string, PingSession> _sessionMap = [];
    private static double _globalMaxLatency = 100;

    /// <summary>
    /// Public and static, so the last target, port, HTTPS choice, browser and notes survive the
    /// view being recreated and can be read without an instance.
    /// </summary>
    public static string CurrentTarget { get; set; } = "";
    public static string CurrentPort { get; set; } = "";
    public static bool CurrentHttps { get; set; } = true;
    public static string CurrentBrowser { get; set; } = "";
    public static string CurrentNotes { get; set; } = "";

    private int _statusVersion;

    private async void TestPort_Click(object sender, RoutedEventArgs e)
    {
        string host = TargetIpBox.Text.Trim();
        string portStr = PortBox.Text.Trim();

        // Only the port's text format is checked: "80" passes, while "http" or an empty box stops
        // here with an error status and no connection attempt.
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(portStr) || !int.TryParse(portStr, out int port))
        {
            UpdateGlobalStatus("Invalid Input", NotificationType.Error);
            return;
        }

        UpdateGlobalStatus("Testing Port...", NotificationType.Info);
        BtnTestPort.IsEnabled = false;
        await LogService.Instance.WriteLogAsync($"Testing connection to {host}:{port}...");

        // Doubles single quotes so the host stays inside a PowerShell single-quoted literal, e.g.
        // O'Host becomes 'O''Host'.
        string quotedHost = host.Replace("'", "''");
        MainWindow.Instance?.RunCommandInTerminal($"Test-NetConnection -ComputerName '{quotedHost}' -Port {port}", true, false);

        MainWindow.Instance?.SetStatus($"Port {port} test for {host} is in the Terminal tab.");

        try
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(host, port);
            var timeoutTask = Task.Delay(3000);

            // WhenAny never rethrows. A refused connection faults connectTask, but it still wins
            // the race, so it is reported through the Connected check below rather than the catch
            // block.
            var winner = await Task.WhenAny(connectTask, timeoutTask);

            if (winner == connectTask)
            {
                // False when the connect task ended in failure, e.g. the host actively refused the
                // port.
                if (client.Connected)
                {
                    UpdateGlobalStatus($"PORT {port} OPEN", NotificationType.Success);
                    NotificationService.Instance.Show("Port Check", $"Port {port} on {host} is OPEN.", NotificationType.Success, () => AppNavigation.NavigateTo("Tools"));
                    await LogService.Instance.WriteLogAsync($"Port {port} on {host} is OPEN.");
                }
                else
                {
                    UpdateGlobalStatus($"PORT {port} CLOSED", NotificationType.Error);
                    NotificationService.Instance.Show("Port Check", $"Port {port} on {host} is CLOSED.", NotificationType.Error, () => AppNavigation.NavigateTo("Tools"));
                    await LogService.Instance.WriteLogAsync($"Port {port} on {host} is CLOSED.", severity: LogLevel.WARNING);
                }
            }
            else
            {
                // The connect attempt is not cancelled here; it ends when the client is disposed
                // as the method leaves the using scope.
                UpdateGlobalStatus($"PORT {port} TIMEOUT", NotificationType.Error);
                NotificationService.Instance.Show("Port Check", $"Port {port} on {host} timed out.", NotificationType.Warning, () => AppNavigation.NavigateTo("Tools"));
                await LogService.Instance.WriteLogAsync($"Port {port} on {host} TIMED OUT.", severity: LogLevel.WARNING);
            }
        }
        catch (Exception ex)
        {
            // An exception escaping the connect or log calls ends here with a generic status and,
            // unlike the branches above, no toast.
            UpdateGlobalStatus("PORT FAILED", NotificationType.Error);
            await LogService.Instance.WriteLogAsync($"Port {port} on {host} FAILED: {ex.Message}", severity: LogLevel.ERROR);
        }
        finally
        {
            // Runs on every path, so the button is re-enabled even after a failure.
            BtnTestPort.IsEnabled = true;
            // The delay runs on a pool thread, so hiding the status text must go back through the
            // Dispatcher to reach the UI thread.
            int version = _statusVersion;
            _ = Task.Run(async () => {
                await Task.Delay(10000);
                Dispatcher.Invoke(() => { if (version == _statusVersion) GlobalStatusText.Visibility = Visibility.Collapsed; });
            });
        }
    }

    private void UpdateGlobalStatus(string text, NotificationType type)
    {
        // The text is always shown upper-case, e.g. "Testing Port..." appears as "TESTING
        // PORT...".
        _statusVersion++;
        GlobalStatusText.Text = text.ToUpperInvariant();
        GlobalStatusText.Visibility = Visibility.Visible;
        
        switch (type)
        {
            case NotificationType.Success:
                // The theme brush is used when the resource exists and is a Brush; otherwise a
                // fixed colour is the fallback.
                GlobalStatusText.Foreground = TryFindResource("BrushTextSuccess") as Brush ?? Brushes.Green;
                break;
            case NotificationType.Error:
                GlobalStatusText.Foreground = TryFindResource("BrushTextCritical") as Brush ?? Brushes.Red;
                break;
            case NotificationType.Warning:
                // Warning is the only case that always uses a fixed colour instead of a theme
                // resource.
                GlobalStatusText.Foreground = Brushes.Yellow;
                break;
            default:
                GlobalStatusText.Foreground = TryFindResource("BrushTextAccent") as Brush ?? Brushes.Cyan;
                break;
        }
    }

    private void Arp_Click(object sender, RoutedEventArgs e)
    {
        string target = TargetIpBox.Text.Trim();
        if (string.IsNullOrEmpty(target))
        {
            MainWindow.Instance?.SetStatus("Enter a target IP or hostname before running ARP.");
            return;
        }
        // Stops without running arp when validation rejects the target.
        if (!ValidateTarget(target, "ARP"))
            return;
        MainWindow.Instance?.RunCommandInTerminal($"arp -a {target}", switchTo: false);
        MainWindow.Instance?.SetStatus($"ARP results for {target} are in the Terminal tab.");
    }

    private void Rdp_Click(object sender, RoutedEventArgs e)
    {
        string? target = TargetIpBox.Text.Trim();
        // An empty target skips validation and is still launched, so the session can start with no
        // preset host.
        if (!string.IsNullOrEmpty(target) && !ValidateTarget(target, "RDP"))
            return;
        LogService.Instance.WriteLogAsync("Launching RDP " + (string.IsNullOrEmpty(target) ? "" : $"to {target}") + "...");
        try
        {
            _toolService.LaunchRDP(target);
        }
        catch (Exception ex)
        {
            LogService.Instance.WriteLogAsync("Error: " + ex.Message, severity: LogLevel.ERROR);
        }
    }

    private void Vnc_Click(object sender, RoutedEventArgs e)
    {
        string? target = TargetIpBox.Text.Trim();
        if (!string.IsNullOrEmpty(target) && !ValidateTarget(target, "VNC"))
            return;
        LogService.Instance.WriteLogAsync("Launching VNC " + (string.IsNullOrEmpty(target) ? "" : $"to {target}") + "...");
        // The port is always passed as 5900, the default VNC port, whatever is in the port box.
        _toolService.LaunchVNC(target, "5900");
    }

    private void Putty_Click(object sender, RoutedEventArgs e)
    {
        string target = TargetIpBox.Text.Trim();
        if (string.IsNullOrEmpty(target))
        {
            MainWindow.Instance?.SetStatus("Enter a target IP or hostname before launching PuTTY.");
            return;
        }
        if (!ValidateTarget(target, "PuTTY"))
            return;

        string rawUser = "";
        string rawPass = "";
        string keyPath = "";
        bool resolved = false;

        // 1. Check if it's the current loaded preset
        if (_currentPreset != null && 
           (_currentPreset.Target == target || _currentPreset.IpAddress == target || _currentPreset.URL == target || _currentPreset.Name == target))
        {
            // The preset matches when the typed target equals its target, IP address, URL or name.
            // Only this path supplies a private key file.
            var creds = _currentPreset.GetEffectiveCredentials();
            rawUser = creds.Username;
            rawPass = creds.Password;
            keyPath = _currentPreset.PrivateKeyFile;
            resolved = true;
        }

        // 2. Scan for matching Credential Hubs if not already resolved
        if (!resolved)
        {
            var settings = SettingsManager.Current;
            // The picker is offered only when the shared store holds at least one entry; otherwise
            // the session starts without credentials.
            if (settings.HubCredentials.Count > 0)
            {
                var picker = new CredentialPickerWindow(target, "Connect") { Owner = Window.GetWindow(this) };
                // Cancelling the picker leaves the username and password empty, so no auto-login
                // is attempted.
                if (picker.ShowDialog() == true)
                {
                    rawUser = picker.ResolvedUsername;
                    rawPass = picker.ResolvedPassword;
                }
            }
        }

        // Auto-login is reported as true whenever a username was found, even if the password is
        // empty.
        LogService.Instance.WriteLogAsync($"Launching PuTTY to {target} (Auto-login: {!string.IsNullOrEmpty(rawUser)})...");
        try
        {
            _toolService.LaunchPuTTY(target, rawUser, rawPass, keyPath);
        }
        catch (Exception ex)
        {
            LogService.Instance.WriteLogAsync("Error: " + ex.Message, severity: LogLevel.ERROR);
            // Any exception from the launch, whatever its cause, leads to the download offer.
            ExternalToolPrompt.OfferDownload("PuTTY", "https://www.putty.org/");
        }
    }

    public void ResetUi()
    {
        TargetIpBox.Text = "";
        PortBox.Text = "";
        UseHttpsCheck.IsChecked = true;
        // The guard avoids setting an index on an empty selector.
        if (BrowserSelector.Items.Count > 0)
            BrowserSelector.SelectedIndex = 0;
        // Resets the visible fields first, then stops running pings and clears the saved target.
        StopAllPings();
        ClearSavedTarget();
    }

    private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        UiHelper.HandleHorizontalScroll(sender, e);
    }

    /// <summary>
    /// Redraws on every size change so the graph is rescaled to the new area.
    /// </summary>
    private void OnGraphSizeChanged(object sender, SizeChangedEventArgs e) => RedrawGraph();
}
