/*
 * Finds the speed-test CLI, runs it as a child process and turns its JSON output lines into live
 * ping, jitter, download and upload figures plus a saved history entry. A click on the start
 * button leads to RunTest, which starts the process, sends each stdout line through the dispatcher
 * to ParseProgressLine, and waits for exit on a worker thread before calling OnTestFinished. A
 * DispatcherTimer watchdog runs beside the test, and HandleStall, CancelTest or OnTestFinished
 * each end a run by resetting _isRunning, the busy state and the button. History is kept in
 * settings and mirrored into one static collection that every instance of the view shows.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Threading;
using NetWorks.Helpers;
using NetWorks.Services;
using NetWorks.Models;

namespace NetWorks.Views
{
    public partial class SpeedtestView : System.Windows.Controls.UserControl
    {
        // Backing store kept at class level so it outlives individual instances
        // (navigating away from the Tools tab and back will create a new SpeedtestView instance)
        private static readonly ObservableCollection<NetWorks.Models.SavedSpeedtestResult> _sharedHistory = new ObservableCollection<NetWorks.Models.SavedSpeedtestResult>();
        /// <summary>
        /// Instance alias for the static collection, so the grid in every instance binds to the
        /// same list that LoadHistory refills.
        /// </summary>
        private ObservableCollection<NetWorks.Models.SavedSpeedtestResult> _history => _sharedHistory;
        private string _speedtestPath;
        /// <summary>
        /// Non-null only while a run is in progress; HandleStall and CancelTest kill and dispose
        /// it, and OnTestFinished only drops the reference.
        /// </summary>
        private DeElevatedProcessWithOutput _speedtestProcess;
        /// <summary>
        /// Switches the start button between starting and cancelling, and lets watchdog ticks that
        /// arrive after a run has ended do nothing.
        /// </summary>
        private bool _isRunning = false;
        public event EventHandler BackRequested;

        // Watchdog: the CLI can silently stall which would otherwise trap the user in the Running state.
        // If no progress or result has arrived within StallTimeout, or MaxTestDuration is exceeded
        // overall, the watchdog reports the run as blocked and returns the app to a usable state.
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan MaxTestDuration = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Replaced on each StartWatchdog and set to null by StopWatchdog, so at most one timer
        /// ticks at a time.
        /// </summary>
        private DispatcherTimer _watchdogTimer;
        /// <summary>
        /// Written only on the UI thread by the output handlers and read by the DispatcherTimer
        /// tick on that same thread, so no locking is needed.
        /// </summary>
        private DateTime _lastOutputAt;
        private DateTime _testStartedAt;

        // Dependency property to toggle compact layout mode cleanly
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(
                nameof(IsCompact),
                typeof(bool),
                typeof(SpeedtestView),
                new PropertyMetadata(false));

        /// <summary>
        /// When true, the XAML shows the short-label WrapPanel of the missing-tool panel and
        /// collapses the full-size button row through FullLayoutPanelStyle.
        /// </summary>
        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        public SpeedtestView()
        {
            InitializeComponent();

            // InitializeComponent has already run, so GridHistory exists and gets its ItemsSource
            // here.
            LoadHistory();

            // The path is resolved on every load rather than once, so returning to the view picks
            // up a tool installed in the meantime.
            Loaded += (s, e) => ScanAndInitialize();
            // Unloading the view kills any running process and resets the UI, whether or not a
            // test was running.
            Unloaded += (s, e) => CancelTest();
            IsVisibleChanged += (s, e) =>
            {
                // Reload history from settings each time the tab becomes visible,
                // so a test run earlier this session always shows up.
                if ((bool)e.NewValue) LoadHistory();
            };
        }

        /// <summary>
        /// Shows exactly one of the two panels, keyed only on whether FindSpeedtestPath returned a
        /// path.
        /// </summary>
        private void ScanAndInitialize()
        {
            _speedtestPath = FindSpeedtestPath();
            if (string.IsNullOrEmpty(_speedtestPath))
            {
                PanelSpeedtestWorkspace.Visibility = Visibility.Collapsed;
                PanelMissingGuide.Visibility = Visibility.Visible;
            }
            else
            {
                PanelMissingGuide.Visibility = Visibility.Collapsed;
                PanelSpeedtestWorkspace.Visibility = Visibility.Visible;
            }

            // The shared history collection only lives for the lifetime of this app process,
            // so reload from Settings every time the user enters the Speedtest tab to make
            // sure results persist across sessions.
            LoadHistory();
        }

        /// <summary>
        /// Checks fixed locations in order and returns the first existing file: the app's own
        /// folder, Program Files\NetWorks, Program Files (x86)\NetWorks, then the roaming
        /// application data folder under NetWorks.
        /// </summary>
        private string FindSpeedtestPath()
        {
            // Check local bin path
            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "speedtest.exe");
            if (File.Exists(localPath)) return localPath;

            // Check Program Files
            string programFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NetWorks", "speedtest.exe");
            if (File.Exists(programFilesPath)) return programFilesPath;

            // Check Program Files (x86)
            string programFilesX86Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "NetWorks", "speedtest.exe");
            if (File.Exists(programFilesX86Path)) return programFilesX86Path;

            // Check AppData
            string localAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetWorks", "speedtest.exe");
            if (File.Exists(localAppDataPath)) return localAppDataPath;

            // Check System path
            try
            {
                // Last resort: tries to start the bare command name with "-V". If no executable
                // resolves, Process.Start throws, the catch swallows it, and the method returns
                // null.
                var psi = new ProcessStartInfo("speedtest", "-V")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var p = Process.Start(psi))
                {
                    if (p != null)
                    {
                        p.WaitForExit();
                        // Returns the bare name rather than a full path, so later starts in
                        // RunTest resolve the executable through PATH again.
                        return "speedtest"; // Resolves in PATH
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Rebuilds the shared collection from settings each time instead of adding to it, so
        /// entries added or cleared elsewhere are reflected here.
        /// </summary>
        private void LoadHistory()
        {
            _sharedHistory.Clear();
            var savedHistory = SettingsManager.Current.SavedSpeedtestResults;
            if (savedHistory != null)
            {
                // Sorted newest first and capped at 50 for display. The saved list itself is not
                // trimmed here.
                foreach (var result in savedHistory.OrderByDescending(r => r.Timestamp).Take(50))
                {
                    _sharedHistory.Add(result);
                }
            }

            // Only touch UI elements if they've been materialized (XAML parsed).
            if (GridHistory != null)
            {
                GridHistory.ItemsSource = _history;
            }
            UpdateEmptyHint();
        }

        private void UpdateEmptyHint()
        {
            // Shows the empty-history hint only when the collection has no entries; call this
            // after any change to the collection.
            TxtHistoryEmptyHint.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            CancelTest();
            BackRequested?.Invoke(this, EventArgs.Empty);
        }

        private void BtnDownloadSpeedtest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var svc = new NetWorks.Services.ToolService();
                svc.LaunchBrowser("https://www.speedtest.net/apps/cli", "Default Browser", false);
            }
            catch { }
        }

        private void BtnRefreshScan_Click(object sender, RoutedEventArgs e)
        {
            ScanAndInitialize();
        }

        /// <summary>
        /// Creates Program Files\NetWorks if needed. If the file is already there, Explorer opens
        /// with it selected; otherwise the folder itself opens.
        /// </summary>
        private void BtnOpenSpeedtestFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NetWorks");
                Directory.CreateDirectory(folder);
                string filePath = Path.Combine(folder, "speedtest.exe");
                
                if (File.Exists(filePath))
                {
                    Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                }
                else
                {
                    Process.Start("explorer.exe", $"\"{folder}\"");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including failure to create the folder, ends up here as an error
                // notification whose action navigates to the Tools page.
                NetWorks.Services.NotificationService.Instance.Show("Error", $"Couldn't open the folder: {ex.Message}", NetWorks.Models.NotificationType.Error, () => AppNavigation.NavigateTo("Tools"));
            }
        }

        private void BtnStartTest_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts a test and cancels a running one; its label is switched in
            // RunTest and in each reset path.
            if (_isRunning)
            {
                CancelTest();
                return;
            }

            RunTest();
        }

        private void RunTest()
        {
            // Without a resolved path the click does nothing; the workspace panel is hidden in
            // that case anyway.
            if (string.IsNullOrEmpty(_speedtestPath)) return;

            _isRunning = true;
            BtnStartTest.Content = "Cancel Test";
            TxtProgressStatus.Text = "Initializing Speedtest...";
            ProgressBarTest.IsIndeterminate = true;
            ProgressBarTest.Value = 0;

            TxtPingVal.Text = "--ms";
            TxtJitterVal.Text = "--ms";
            TxtDownloadVal.Text = "--Mb/s";
            TxtUploadVal.Text = "--Mb/s";

            // Every path that ends the run (OnTestFinished, HandleStall, CancelTest and the catch
            // below) clears this busy state again.
            MainWindow.Instance?.SetBusy(true, "Running speed test benchmark...");

            try
            {
                // format=json and progress=yes give us machine-readable per-phase output.
                // IMPORTANT: We must NOT call process.WaitForExit() on the UI thread while the
                // process writes to both stdout and stderr — that deadlocks because whichever
                // pipe fills up first blocks the entire process, and nobody is reading it.
                // Instead, read both streams asynchronously and await completion on a background thread.
                string arguments = "--format=json --progress=yes --accept-license --accept-gdpr";

                // A start failure is turned into an exception so that it takes the same catch path
                // as any other failure here.
                if (!DeElevatedProcessWithOutput.TryStart(_speedtestPath, arguments, null, out _speedtestProcess, out var startError))
                {
                    throw new InvalidOperationException(startError);
                }

                // Progress and result JSON lines are parsed from stdout; stderr output only keeps the watchdog alive.
                _speedtestProcess.OutputDataReceived += (line) =>
                {
                    // The events arrive off the UI thread, so the TextBlock updates and the
                    // watchdog timestamp are queued onto the dispatcher. Any output line counts as
                    // activity for the stall check.
                    Dispatcher.BeginInvoke(() =>
                    {
                        _lastOutputAt = DateTime.Now;
                        ParseProgressLine(line);
                    });
                };
                _speedtestProcess.ErrorDataReceived += (line) =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        _lastOutputAt = DateTime.Now;
                    });
                };

                // Reading starts only after both handlers are attached, so the first lines already
                // have a subscriber.
                _speedtestProcess.BeginReadingOutput();

                // Both clocks start now, so the stall window and the total-duration window are
                // measured from the moment the process started.
                _lastOutputAt = DateTime.Now;
                _testStartedAt = DateTime.Now;
                StartWatchdog();

                // Wait for exit on a background thread so the UI thread stays free to receive
                // the async output events above. Dispatcher.BeginInvoke can't deadlock with us.
                Task.Run(() =>
                {
                    // Blocks only the worker thread. OnTestFinished is queued behind any output
                    // callbacks already waiting on the dispatcher.
                    _speedtestProcess.WaitForExit();
                    Dispatcher.BeginInvoke(() => OnTestFinished());
                });
            }
            catch (Exception ex)
            {
                // The busy state is cleared before the modal dialog. CancelTest then resets the
                // button and sets the status to "Test cancelled."
                MainWindow.Instance?.SetBusy(false);
                ThemedDialog.Show($"Failed to run speedtest: {ex.Message}", "Test Error", MessageBoxButton.OK, MessageBoxImage.Information);
                CancelTest();
            }
        }

        /// <summary>
        /// StopWatchdog runs first so that a second start does not leave an older timer ticking.
        /// </summary>
        private void StartWatchdog()
        {
            StopWatchdog();
            // Checks every 2 seconds, so a stall is detected between 20 and about 22 seconds after
            // the last output, and an overlong run between 45 and about 47 seconds after the
            // start.
            _watchdogTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _watchdogTimer.Tick += (s, e) =>
            {
                if (!_isRunning) return;

                // Example: with output last seen at 0 s and a start at 0 s, a tick at 22 s finds
                // stalled true. With output every second, only the 45-second overall limit can
                // trigger.
                bool stalled = (DateTime.Now - _lastOutputAt) >= StallTimeout;
                bool overDuration = (DateTime.Now - _testStartedAt) >= MaxTestDuration;

                if (stalled || overDuration)
                {
                    HandleStall();
                }
            };
            _watchdogTimer.Start();
        }

        private void StopWatchdog()
        {
            _watchdogTimer?.Stop();
            _watchdogTimer = null;
        }

        /// <summary>
        /// Like CancelTest, but leaves a message that the network may be blocking the traffic and
        /// writes a warning to the log.
        /// </summary>
        private void HandleStall()
        {
            StopWatchdog();

            MainWindow.Instance?.SetBusy(false);

            try
            {
                // The process can exit between the check and Kill; the empty catch absorbs that
                // race.
                if (_speedtestProcess != null && !_speedtestProcess.HasExited)
                {
                    _speedtestProcess.Kill();
                }
            }
            catch { }

            _speedtestProcess?.Dispose();
            _speedtestProcess = null;

            _isRunning = false;
            BtnStartTest.Content = "Run Speed Benchmark";
            ProgressBarTest.IsIndeterminate = false;
            ProgressBarTest.Value = 0;
            TxtProgressStatus.Text = "No response from the Speedtest servers -- this network may be blocking speed test traffic.";

            LogService.Instance.WriteLogAsync(
                $"[SPEEDTEST] Test stalled with no output for {StallTimeout.TotalSeconds}s -- likely blocked by network/firewall.",
                LogLevel.WARNING);
        }

        /// <summary>
        /// Safe to call when idle: it resets the watchdog, the busy state, the button and the
        /// progress bar, and sets the status to cancelled.
        /// </summary>
        private void CancelTest()
        {
            StopWatchdog();
            MainWindow.Instance?.SetBusy(false);
            
            if (_speedtestProcess != null)
            {
                try
                {
                    if (!_speedtestProcess.HasExited)
                    {
                        _speedtestProcess.Kill();
                    }
                }
                catch { }
                // Disposed even when Kill threw, and then set to null so a later call skips this
                // block.
                _speedtestProcess.Dispose();
                _speedtestProcess = null;
            }

            _isRunning = false;
            BtnStartTest.Content = "Run Speed Benchmark";
            TxtProgressStatus.Text = "Test cancelled.";
            ProgressBarTest.IsIndeterminate = false;
            ProgressBarTest.Value = 0;
        }

        /// <summary>
        /// Called through the dispatcher after a normal exit. The status text and progress value
        /// are left as ParseProgressLine last set them, such as "Speedtest complete!" at 100.
        /// </summary>
        private void OnTestFinished()
        {
            StopWatchdog();
            MainWindow.Instance?.SetBusy(false);
            _isRunning = false;
            BtnStartTest.Content = "Run Speed Benchmark";
            ProgressBarTest.IsIndeterminate = false;
            _speedtestProcess = null;
        }

        /// <summary>
        /// Each stdout line is parsed as one JSON object. Lines that are not JSON, lack "type" or
        /// hold non-numeric values throw inside the try and are dropped without changing anything
        /// further.
        /// </summary>
        private void ParseProgressLine(string line)
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;

                if (!root.TryGetProperty("type", out var typeProp)) return;
                string type = typeProp.GetString() ?? "";

                double progressPercent = 0;
                // The CLI puts progress inside the phase's own object ("download": {..., "progress": 0.42});
                // the top level is kept as a fallback.
                JsonElement pProp = default;
                bool hasProgress = (root.TryGetProperty(type, out var phase) && phase.ValueKind == JsonValueKind.Object
                                    && phase.TryGetProperty("progress", out pProp))
                                   || root.TryGetProperty("progress", out pProp);
                if (hasProgress)
                {
                    // Progress arrives as a fraction. For example, 0.42 becomes 42, which switches
                    // the bar from indeterminate to 42%. Without the property, the status text
                    // shows 0%.
                    progressPercent = pProp.GetDouble() * 100.0;
                    ProgressBarTest.IsIndeterminate = false;
                    ProgressBarTest.Value = progressPercent;
                }

                if (type == "ping")
                {
                    TxtProgressStatus.Text = $"Measuring Ping latency... {progressPercent:F0}%";
                    if (root.TryGetProperty("ping", out var ping))
                    {
                        if (ping.TryGetProperty("latency", out var l))
                            TxtPingVal.Text = $"{l.GetDouble():F0}ms";
                        if (ping.TryGetProperty("jitter", out var j))
                            TxtJitterVal.Text = $"{j.GetDouble():F0}ms";
                    }
                }
                else if (type == "download")
                {
                    TxtProgressStatus.Text = $"Measuring Download speed... {progressPercent:F0}%";
                    if (root.TryGetProperty("download", out var dl) && dl.TryGetProperty("bandwidth", out var bw))
                    {
                        // Treats bandwidth as bytes per second. For example, 12,500,000 × 8 /
                        // 1,000,000 shows as 100.0 Mb/s.
                        double dlMbps = (bw.GetDouble() * 8) / 1000000.0;
                        TxtDownloadVal.Text = $"{dlMbps:F1}Mb/s";
                    }
                }
                else if (type == "upload")
                {
                    TxtProgressStatus.Text = $"Measuring Upload speed... {progressPercent:F0}%";
                    if (root.TryGetProperty("upload", out var ul) && ul.TryGetProperty("bandwidth", out var bw))
                    {
                        double ulMbps = (bw.GetDouble() * 8) / 1000000.0;
                        TxtUploadVal.Text = $"{ulMbps:F1}Mb/s";
                    }
                }
                else if (type == "result")
                {
                    TxtProgressStatus.Text = "Speedtest complete!";
                    ProgressBarTest.Value = 100;

                    // Fields missing from the result line stay 0 or "Unknown", so a partial result
                    // is still saved and shown.
                    double ping = 0, jitter = 0, downloadMbps = 0, uploadMbps = 0;
                    string serverName = "Unknown";

                    if (root.TryGetProperty("ping", out var pingElement))
                    {
                        if (pingElement.TryGetProperty("latency", out var l)) ping = l.GetDouble();
                        if (pingElement.TryGetProperty("jitter", out var j)) jitter = j.GetDouble();
                    }
                    if (root.TryGetProperty("download", out var dl) && dl.TryGetProperty("bandwidth", out var bw))
                    {
                        downloadMbps = (bw.GetDouble() * 8) / 1000000.0;
                    }
                    if (root.TryGetProperty("upload", out var ul) && ul.TryGetProperty("bandwidth", out var bwu))
                    {
                        uploadMbps = (bwu.GetDouble() * 8) / 1000000.0;
                    }
                    if (root.TryGetProperty("server", out var srv) && srv.TryGetProperty("name", out var n))
                    {
                        serverName = n.GetString() ?? "Unknown";
                    }

                    TxtPingVal.Text = $"{ping:F0}ms";
                    TxtJitterVal.Text = $"{jitter:F0}ms";
                    TxtDownloadVal.Text = $"{downloadMbps:F1}Mb/s";
                    TxtUploadVal.Text = $"{uploadMbps:F1}Mb/s";

                    var historyEntry = new SavedSpeedtestResult
                    {
                        Timestamp = DateTime.Now,
                        PingMs = ping,
                        JitterMs = jitter,
                        DownloadMbps = downloadMbps,
                        UploadMbps = uploadMbps,
                        ServerName = serverName
                    };

                    // Adds to the saved list, writes the settings, then refills the shared
                    // collection. Because the display is sorted newest first, the new entry
                    // appears at the top of the grid.
                    SettingsManager.Current.SavedSpeedtestResults.Add(historyEntry);
                    SettingsManager.Save();
                    LoadHistory();

                    LogService.Instance.WriteLogAsync($"[SPEEDTEST] Benchmark complete: DL={downloadMbps:F1} Mbps, UL={uploadMbps:F1} Mbps, Ping={ping:F0} ms (Server: {serverName})", LogLevel.INFO);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs only after a Yes confirmation. It clears both the saved list and the displayed
        /// collection, then updates the empty-state hint.
        /// </summary>
        private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
        {
            if (ThemedDialog.Show("Are you sure you want to clear the Speedtest benchmark logs history?", "Confirm Clear", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                SettingsManager.Current.SavedSpeedtestResults.Clear();
                SettingsManager.Save();
                _history.Clear();
                UpdateEmptyHint();
            }
        }
    }
}
