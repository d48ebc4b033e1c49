/*
 * Handles a ping request from the diagnostics view by checking the target and, unless continuous
 * mode is on, clearing earlier one-off sessions and their tabs. It then runs one 2-second
 * reachability check, logs the result and reports it in the global status. Next it builds a ping
 * command, bound with -S to the active adapter's IPv4 when the source option and deep diagnostics
 * are both on. Finally it either starts a continuous background session or runs a one-shot ping in
 * the terminal. The clicked button stays disabled from just before the check until the finally
 * block.
 */
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace NetWorks.Views;

public partial class NetworkDiagnosticsView : UserControl
{
    /// <summary>
    /// Both parameters default to null so the handler can be called from code; with no Button
    /// sender nothing is disabled or re-enabled.
    /// </summary>
    internal async void BtnPing_Click(object sender = null, RoutedEventArgs e = null)
    {
        string target = TargetIpBox.Text.Trim();
        if (string.IsNullOrEmpty(target))
        {
            LogService.Instance.WriteLogAsync("Please enter a target IP or Hostname.", LogLevel.WARNING, false, null);
            MainWindow.Instance?.SetStatus("Enter a target IP or hostname before pinging.");
            return;
        }

        if (!ValidateTarget(target, "ping"))
            return;

        MainWindow.Instance?.SetStatus("Pinging target " + target + "...");

        if (ContinuousCheck.IsChecked != true)
        {
            // The matches are copied with ToList first because the loop removes items from
            // _sessions while going through them.
            foreach (var s in _sessions.Where(s => !s.IsContinuous).ToList())
            {
                if (s.ProcessInstance != null)
                {
                    // A failing Kill, such as on an already exited process, is ignored so the
                    // session is still removed.
                    try { s.ProcessInstance.Kill(); } catch { }
                }
                _sessions.Remove(s);
                _sessionMap.Remove(s.IP);
                if (MainWindow.Instance != null && !string.IsNullOrEmpty(s.IP))
                {
                    MainWindow.Instance.CloseTabByTitle("Ping: " + s.IP);
                }
            }
        }

        GetOrCreateSession(target);
        _hasToastedFailure = false;

        if (sender is Button btn)
        {
            btn.IsEnabled = false;
        }

        bool pingFailed = false;
        try
        {
            LogService.Instance.WriteLogAsync("Initating connection check to " + target + "...", LogLevel.DEBUG, false, null);
            string statusLog = "";
            bool isReachable = false;
            using (Ping pinger = new Ping())
            {
                try
                {
                    // The check runs with a 2000 ms timeout; a non-Success status is reported by
                    // its enum name, and thrown errors, such as an unresolvable host, fall into
                    // the catch below.
                    PingReply reply = await pinger.SendPingAsync(target, 2000);
                    if (reply.Status == IPStatus.Success)
                    {
                        statusLog = "(SUCCESS)";
                        isReachable = true;
                    }
                    else
                    {
                        statusLog = "(FAILED: " + UiHelper.SpaceOutPascalCase(reply.Status.ToString()) + ")";
                    }
                }
                catch (Exception ex)
                {
                    statusLog = "(FAILED: " + ex.Message + ")";
                }
            }
            // The result is only reported; a failed check does not stop the ping command below
            // from running.
            await LogService.Instance.WriteLogAsync("Ping Check: " + target + " " + statusLog, isReachable ? LogLevel.SUCCESS : LogLevel.WARNING, false, null);
            UpdateGlobalStatus(isReachable ? "PING SUCCESS" : "PING " + statusLog, isReachable ? NotificationType.Success : NotificationType.Error);

            // standardCmd uses -t to keep pinging until stopped and feeds the continuous session;
            // silentCmd has no -t and goes to the terminal.
            string standardCmd = "ping.exe -t " + target;
            string silentCmd = "ping " + target;

            // Incorporate source IP switch only if ShowDeepDiagnostics is on
            if (SourceCheck.IsChecked == true && AppMode.ShowDeepDiagnostics)
            {
                dynamic activeAdapter = MainWindow.Instance?.GetActiveAdapter();
                if (activeAdapter != null && !string.IsNullOrEmpty(activeAdapter.IPv4) && !activeAdapter.IPv4.Contains("0.0.0.0", StringComparison.Ordinal))
                {
                    standardCmd += string.Format(" -S {0}", activeAdapter?.IPv4);
                    silentCmd = string.Format("ping -S {0} {1}", activeAdapter?.IPv4, target);
                }
            }

            bool useSilent = ContinuousCheck.IsChecked == true;
            MainWindow.Instance?.MainTerminal.AddToHistory(useSilent ? standardCmd : silentCmd);

            string full = $"-Command \"{standardCmd} | ForEach-Object {{ '[{target}] ' + $_ }}\"";
            if (useSilent)
            {
                StartSilentPingSession(target, full, standardCmd);
            }
            else
            {
                MainWindow.Instance?.RunCommandInTerminal(silentCmd, true, false);
            }

            _lastSeenIp = null;
        }
        catch (Exception ex)
        {
            pingFailed = true;
            LogService.Instance.WriteLogAsync($"BtnPing_Click failed: {ex}", LogLevel.ERROR, false, null);
            MainWindow.Instance?.SetStatus("Ping failed: " + ex.Message);
            return;
        }
        finally
        {
            if (sender is Button clickedButton)
            {
                clickedButton.IsEnabled = true;
            }

            // finally also runs after the catch returns, so the terminal hint is shown only in
            // one-shot mode when no failure was reported.
            if (!pingFailed && ContinuousCheck.IsChecked != true)
            {
                MainWindow.Instance?.SetStatus("Ping results for " + target + " are in the Terminal tab.");
            }
        }
    }

}
