/*
 * Runs the diagnostics screen's long-running actions from button handlers on the UI thread. A
 * continuous route trace first finds hops by raising the TTL, then pings every hop each round and
 * streams a statistics table to a terminal tab until it is cancelled. An automatic connection
 * check logs its verdict and shows it in a dialog, and an export writes the session's collected
 * diagnostic lines to a file the user chooses. The trace keeps its state in a running flag and a
 * cancellation source, which StopMtr clears once so the button returns to its normal look. Three
 * public methods let other code start the ping, route-trace and ARP actions as if their buttons
 * were clicked.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Management;
using System.Diagnostics;
using System.Windows.Threading;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;

using System.Net.Http;

namespace NetWorks.Views;

public partial class NetworkDiagnosticsView : UserControl
{
    private async Task RunMtrAsync(string target)
    {
        // The flag and a fresh token source are set before the first await, so StopMtr treats the
        // trace as active from the start.
        _isMtrRunning = true;
        _mtrCts = new System.Threading.CancellationTokenSource();
        var token = _mtrCts.Token;

        BtnMtr.Content = "STOP MTR";
        BtnMtr.Style = (Style)FindResource("ButtonNegative");
        NotificationService.Instance.Show(
            "MTR Started",
            $"Continuous trace to {target} is running — results are streaming into the 'MTR: {target}' Terminal tab.",
            NotificationType.Info,
            () => AppNavigation.NavigateToTerminalTab(target, "MTR"));

        MainWindow.Instance?.AppendToPingConsole(
            "> Starting MTR trace to " + target + "\n",
            false,
            target,
            tabPrefix: "MTR");
        await LogService.Instance.WriteLogAsync("Starting MTR trace to " + target + "...", LogLevel.INFO);

        try
        {
            // Hops are kept in discovery order, and an address already in the list is skipped, so
            // a router that answers several TTLs appears only once.
            var hops = new List<IPAddress>();
            MainWindow.Instance?.AppendToPingConsole("MTR Phase 1: Identifying routing hops...", false, target, tabPrefix: "MTR");

            using (Ping ping = new Ping())
            {
                // Discovery stops at 20 TTLs, and each probe waits up to 1500 ms, so a path that
                // never answers costs about 30 seconds before the fallback below.
                for (int ttl = 1; ttl <= 20; ttl++)
                {
                    if (token.IsCancellationRequested) break;

                    PingOptions options = new PingOptions(ttl, true);
                    // Send blocks, so it runs on the thread pool to keep the UI responsive. The
                    // console prints the TTL as the hop number, but the table later numbers rows
                    // by list position: if TTL 2 times out, the router at TTL 3 shows as "Hop 3"
                    // here and as row 2 in the table.
                    PingReply reply = await Task.Run(() => ping.Send(target, 1500, new byte[32], options));

                    if (reply.Status == IPStatus.TtlExpired || reply.Status == IPStatus.Success)
                    {
                        if (reply.Address != null && !hops.Contains(reply.Address))
                        {
                            hops.Add(reply.Address);
                            MainWindow.Instance?.AppendToPingConsole(
                                $"Hop {ttl}: {reply.Address}",
                                false,
                                target,
                                tabPrefix: "MTR");
                        }
                    }

                    // Success means the target itself replied, so higher TTLs would only reach it
                    // again.
                    if (reply.Status == IPStatus.Success) break;
                }
            }

            if (hops.Count == 0)
            {
                // If no hop answered, the target is used directly, but only when it is an IP
                // literal; a host name fails Parse, the exception is swallowed and the list stays
                // empty.
                try { hops.Add(IPAddress.Parse(target)); } catch { }
            }

            if (hops.Count == 0)
            {
                await LogService.Instance.WriteLogAsync("MTR Error: Failed to resolve routing hops.", LogLevel.ERROR);
                MainWindow.Instance?.AppendToPingConsole("MTR Error: Failed to resolve routing hops.", true, target, tabPrefix: "MTR");
                // StopMtr runs here and again in finally; the running flag makes the second call
                // return at once.
                StopMtr();
                return;
            }

            // One HopStat per hop gathers replies across all rounds, and its display properties
            // fill the table.
            var hopStats = hops.Select(h => new HopStat(h)).ToList();
            int iteration = 0;

            while (!token.IsCancellationRequested)
            {
                iteration++;

                using (Ping ping = new Ping())
                {
                    // Each round sends one probe per hop with a 1000 ms timeout, so a round can
                    // take up to one second per hop before the configured interval.
                    for (int i = 0; i < hopStats.Count; i++)
                    {
                        if (token.IsCancellationRequested) break;

                        var stat = hopStats[i];
                        try
                        {
                            PingReply reply = await Task.Run(() => ping.Send(stat.Address, 1000));
                            // -1 replaces the round-trip time whenever the reply is not Success or
                            // the send throws.
                            stat.RegisterReply(reply.Status == IPStatus.Success ? reply.RoundtripTime : -1);
                        }
                        catch
                        {
                            stat.RegisterReply(-1);
                        }
                    }
                }

                var sb = new StringBuilder();
                sb.AppendLine($"\nMTR Update (Target: {target}, Iteration: {iteration})");
                sb.AppendLine("--------------------------------------------------------------------------------");
                sb.AppendLine("Hop | IP Address        | Loss % | Last  | Avg   | Best  | Worst");
                sb.AppendLine("--------------------------------------------------------------------------------");
                for (int i = 0; i < hopStats.Count; i++)
                {
                    var stat = hopStats[i];
                    // Columns are left-padded to fixed widths, and loss is printed without
                    // decimals in a width of 5, so 33.3 appears as "   33%".
                    sb.AppendLine($"{i + 1,-3} | {stat.Address,-17} | {stat.LossPercentage,5:0}% | {stat.LastDisplay,-5} | {stat.AvgDisplay,-5} | {stat.BestDisplay,-5} | {stat.WorstDisplay,-5}");
                }
                sb.AppendLine("--------------------------------------------------------------------------------");

                MainWindow.Instance?.AppendToPingConsole(sb.ToString(), false, target, tabPrefix: "MTR");
                // Cancelling the token makes this delay throw TaskCanceledException, which is
                // caught silently so a user stop is not logged as an error.
                await Task.Delay(SettingsManager.Current.MtrIntervalMs, token);
            }
        }
        catch (TaskCanceledException) { }
        catch (Exception ex)
        {
            await LogService.Instance.WriteLogAsync("MTR Exception: " + ex.Message, LogLevel.ERROR);
            MainWindow.Instance?.AppendToPingConsole("MTR Exception: " + ex.Message, true, target, tabPrefix: "MTR");
        }
        finally
        {
            if (_mtrCts != null && _mtrCts.Token == token) StopMtr();
        }
    }

    /// <summary>
    /// Runs only once per trace because of the flag; it cancels and disposes the token source, then
    /// nulls it so no later call touches a disposed source.
    /// </summary>
    private void StopMtr()
    {
        if (!_isMtrRunning) return;
        _isMtrRunning = false;
        _mtrCts?.Cancel();
        _mtrCts?.Dispose();
        _mtrCts = null;

        // Invoke resets the button on the UI thread whichever thread calls StopMtr.
        Dispatcher.Invoke(() =>
        {
            BtnMtr.Content = "MTR";
            BtnMtr.Style = (Style)FindResource("ButtonAction");
        });
        _ = LogService.Instance.WriteLogAsync("MTR Trace stopped.", LogLevel.INFO);
    }

    /// <summary>
    /// The button stays disabled for the whole check so checks cannot overlap, and finally
    /// re-enables it even when the check throws.
    /// </summary>
    private async void BtnAutoDiagnose_Click(object sender, RoutedEventArgs e)
    {
        BtnAutoDiagnose.IsEnabled = false;
        NotificationService.Instance.Show(
            "Auto-Diagnose",
            "Running connection checks...",
            NotificationType.Info,
            () => AppNavigation.NavigateTo("Tools"));
        _ = LogService.Instance.WriteLogAsync("\n--- STARTING CONNECTION AUTO-DIAGNOSE ---", LogLevel.INFO);
        _ = LogService.Instance.WriteLogAsync("Running connection checks, please wait...", LogLevel.INFO);

        try
        {
            ConnectionDiagnosticsResult result = await ConnectionDiagnostics.RunDiagnosticCheckAsync();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("================================================================================");
            sb.AppendLine($"DIAGNOSIS STATUS: {result.Status}");
            sb.AppendLine($"DETAILS:          {result.Detail}");
            // The suggestion is added only for a failed check, and the same outcome raises the log
            // level to WARNING.
            if (!result.Success) sb.AppendLine($"SUGGESTED ACTION: {result.Suggestion}");
            sb.AppendLine("================================================================================");

            await LogService.Instance.WriteLogAsync(sb.ToString(), result.Success ? LogLevel.INFO : LogLevel.WARNING);

            // ShowDialog blocks until the result window closes, so the button stays disabled until
            // the user dismisses it.
            new AutoDiagnoseResultWindow(result).ShowDialog();
        }
        catch (Exception ex)
        {
            await LogService.Instance.WriteLogAsync("Auto-Diagnose failed to complete: " + ex.Message, LogLevel.ERROR);
            NotificationService.Instance.Show(
                "Auto-Diagnose Failed",
                ex.Message,
                NotificationType.Error,
                () => AppNavigation.NavigateTo("Tools"));
        }
        finally
        {
            BtnAutoDiagnose.IsEnabled = true;
        }
    }

    private void BtnExportReport_Click(object sender, RoutedEventArgs e)
    {
        string reportText;
        // The history is joined into one string under the lock, so the file dialog and the write
        // happen outside it. An empty history shows a message instead of opening a save dialog.
        lock (_diagnosticsHistory)
        {
            if (_diagnosticsHistory.Count == 0)
            {
                ThemedDialog.Show("There are no diagnostics logs in this session to export.", "Export Report", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            reportText = string.Join(Environment.NewLine, _diagnosticsHistory);
        }

        try
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                FileName = $"Diagnostics_Report_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                Title = "Export Diagnostics Report",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // ShowDialog returns a nullable bool, and only true means the user confirmed a path.
            if (saveFileDialog.ShowDialog() == true)
            {
                // An existing file at the chosen path is overwritten, and I/O errors go to the
                // catch below.
                File.WriteAllText(saveFileDialog.FileName, reportText);
                NotificationService.Instance.Show(
                    "Report Exported",
                    "Diagnostics report saved successfully.",
                    NotificationType.Success,
                    () => AppNavigation.NavigateTo("Tools"));
                _ = LogService.Instance.WriteLogAsync("Exported diagnostics report to: " + saveFileDialog.FileName, LogLevel.INFO);
            }
        }
        catch (Exception ex)
        {
            ThemedDialog.Show("Failed to export diagnostics report: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// These entry points reuse the click handlers, passing the matching button as sender and a
    /// fresh event-args object.
    /// </summary>
    public void ExecPing() => BtnPing_Click(BtnPing, new RoutedEventArgs());
    public void ExecTracert() => Tracert_Click(BtnTracert, new RoutedEventArgs());
    public void ExecArp() => ArpTarget_Click(BtnArp, new RoutedEventArgs());
}
