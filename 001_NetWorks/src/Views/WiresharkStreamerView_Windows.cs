/*
 * Wraps a command-line packet capture in a WPF view. On load it looks for tshark, then either
 * shows the install guide or lists the interfaces from "tshark -D" in both the full and compact
 * combo boxes. Starting a stream launches tshark on the chosen interface with an optional capture
 * filter, and the stdout and stderr lines it produces arrive on background threads and go into a
 * concurrent queue. A 150 ms dispatcher timer drains that queue on the UI thread, appends each
 * batch to both logs and keeps them bounded. IsCompact decides which set of controls is read, and
 * StopCapture is the single path that kills the process and resets both layouts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NetWorks.Helpers;

namespace NetWorks.Views
{
    /// <summary>
    /// Interaction logic for WiresharkStreamerView.xaml
    /// </summary>
    public partial class WiresharkStreamerView : UserControl
    {
        /// <summary>
        /// Registered with a change callback so that flipping the layout runs SyncCompactUI; the
        /// XAML triggers bound to this property only decide which layout is visible.
        /// </summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(WiresharkStreamerView),
                new PropertyMetadata(false, OnIsCompactChanged));

        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        /// <summary>
        /// WPF calls this only when the value actually changes, so setting the same value twice
        /// does not copy the fields again.
        /// </summary>
        private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WiresharkStreamerView view)
            {
                view.SyncCompactUI();
            }
        }

        /// <summary>
        /// Holds either a full file path or the bare name "tshark" when it was found on PATH; null
        /// or empty means not found, and LoadInterfaces and StartCapture then do nothing.
        /// </summary>
        private string _tsharkPath;
        /// <summary>
        /// The live tshark process, set in StartCapture and cleared again by StopCapture.
        /// </summary>
        private Process _captureProcess;
        /// <summary>
        /// Becomes true only after the process started successfully; the Exited handler reads it to
        /// tell a stop made here apart from an unexpected exit.
        /// </summary>
        private bool _isCapturing = false;

        private DispatcherTimer _flushTimer;
        /// <summary>
        /// Written from the process output threads and drained on the UI thread by FlushLogQueue,
        /// so the text boxes are never touched from those threads.
        /// </summary>
        private readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Running total of dequeued lines, stderr lines included, shown in the compact status;
        /// reset by StartCapture and BtnClearLog.
        /// </summary>
        private int _packetCount = 0;

        public event EventHandler BackRequested;

        public WiresharkStreamerView()
        {
            InitializeComponent();

            // Init UI update timer
            _flushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _flushTimer.Tick += FlushLogQueue;
            // Started at construction, so it also ticks while no capture runs; FlushLogQueue
            // returns at once when the queue is empty.
            _flushTimer.Start();

            // Look for tshark when the view loads
            this.Loaded += (s, e) =>
            {
                // Unloaded stops the timer, so a view shown again restarts it.
                _flushTimer.Start();
                ScanAndInitialize();
            };
            // Leaving the visual tree stops the timer and kills any running capture, so tshark
            // does not keep running after the view is gone.
            this.Unloaded += (s, e) =>
            {
                if (_flushTimer != null)
                {
                    _flushTimer.Stop();
                }
                StopCapture();
            };
        }

        /// <summary>
        /// Runs on every Loaded and on Scan Again, so it probes for tshark each time and switches
        /// between the install guide and the workspace.
        /// </summary>
        private void ScanAndInitialize()
        {
            _tsharkPath = FindTsharkPath();
            if (string.IsNullOrEmpty(_tsharkPath))
            {
                PanelCaptureWorkspace.Visibility = Visibility.Collapsed;
                PanelMissingGuide.Visibility = Visibility.Visible;
            }
            else
            {
                PanelMissingGuide.Visibility = Visibility.Collapsed;
                PanelCaptureWorkspace.Visibility = Visibility.Visible;

                // Writes the idle hint only when the compact log is empty, so a rescan or reload
                // keeps text that has already streamed.
                if (TxtConsoleLogCompact != null && string.IsNullOrEmpty(TxtConsoleLogCompact.Text))
                {
                    TxtConsoleLogCompact.Text = "Stream idle. Select an interface and click 'Start Stream' to capture live packets.\r\n";
                }

                // LoadInterfaces is async void, so this returns before the interface list is
                // filled.
                LoadInterfaces();
            }
        }

        /// <summary>
        /// Locates tshark.exe in the default Wireshark install folder or on the system PATH.
        /// </summary>
        private string FindTsharkPath()
        {
            // 1. Check the default install path
            string stdPath = @"C:\Program Files\Wireshark\tshark.exe";
            // The fixed install location is tried first because checking it needs no process
            // launch.
            if (File.Exists(stdPath)) return stdPath;

            // 2. Check if tshark.exe is registered and resolvable globally in PATH environment variable
            try
            {
                // Starting "tshark -v" by bare name relies on PATH lookup; if the name cannot be
                // resolved, Process.Start throws and the empty catch falls through to null.
                var psi = new ProcessStartInfo("tshark", "-v")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p != null)
                {
                    p.WaitForExit();
                    // Any successful start counts as found, whatever the exit code; the bare name
                    // is returned so that later launches also resolve it through PATH.
                    return "tshark"; // Found in PATH
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Parses the output of "tshark -D" into a list of capture interfaces.
        /// </summary>
        private async void LoadInterfaces()
        {
            if (string.IsNullOrEmpty(_tsharkPath)) return;

            // ItemsSource is cleared before Items.Clear because WPF throws if Items is modified
            // while an ItemsSource is set; this also removes entries left by an earlier scan.
            ComboInterfaces.ItemsSource = null;
            ComboInterfaces.Items.Clear();

            if (ComboInterfacesCompact != null)
            {
                ComboInterfacesCompact.ItemsSource = null;
                ComboInterfacesCompact.Items.Clear();
            }

            var interfacesList = new List<TsharkInterface>();

            try
            {
                // "tshark -D" runs on a worker thread so the UI stays responsive while adapters
                // are listed; after the await, execution is back on the UI thread, where the combo
                // boxes are filled.
                var lines = await Task.Run(() =>
                {
                    var outLines = new List<string>();
                    var psi = new ProcessStartInfo(_tsharkPath, "-D")
                    {
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var p = Process.Start(psi);
                    if (p != null)
                    {
                        using var reader = p.StandardOutput;
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            outLines.Add(line);
                        }
                        // Output is read to its end before WaitForExit, so the loop finishes when
                        // tshark closes stdout.
                        p.WaitForExit();
                    }
                    return outLines;
                });

                foreach (var l in lines)
                {
                    // Parse lines like: "1. \Device\NPF_{GUID} (Wi-Fi)"
                    var match = Regex.Match(l, @"^(\d+)\.\s+(.+)");
                    if (match.Success)
                    {
                        string id = match.Groups[1].Value;
                        string rawName = match.Groups[2].Value;

                        // Clean up adapter names: e.g. extract "Wi-Fi" or "Ethernet" from NPF sequences
                        string friendlyName = rawName;
                        // Only a parenthesised suffix at the very end counts; for "1.
                        // \Device\NPF_{GUID} (Wi-Fi)" the label becomes "Wi-Fi", the Id stays "1",
                        // and the Name is "1. Wi-Fi".
                        var parenMatch = Regex.Match(rawName, @"\(([^)]+)\)$");
                        if (parenMatch.Success)
                        {
                            friendlyName = parenMatch.Groups[1].Value;
                        }
                        else
                        {
                            // Fallback strip NPF prefix if present
                            friendlyName = friendlyName.Replace(@"\Device\NPF_", "");
                        }

                        // Truncate extremely long captions
                        if (friendlyName.Length > 28)
                        {
                            // Example: a 40-character label keeps its first 25 characters plus
                            // "...", 28 in all; a label of exactly 28 characters is left as it is.
                            friendlyName = friendlyName.Substring(0, 25) + "...";
                        }

                        // Id holds only the number, which StartCapture passes to "-i".
                        interfacesList.Add(new TsharkInterface
                        {
                            Id = id,
                            Name = $"{id}. {friendlyName}"
                        });
                    }
                    else
                    {
                        // Fallback general row
                        string displayName = l;
                        if (displayName.Length > 28)
                        {
                            displayName = displayName.Substring(0, 25) + "...";
                        }
                        // A line that does not start with a number and a dot keeps the whole raw
                        // line as its Id, so that text itself is what "-i" receives if this entry
                        // is selected.
                        interfacesList.Add(new TsharkInterface
                        {
                            Id = l,
                            Name = displayName
                        });
                    }
                }

                // Both combo boxes share the same list instance, so they always show the same
                // entries in the same order, which SyncCompactUI relies on when it copies
                // SelectedIndex across.
                ComboInterfaces.ItemsSource = interfacesList;
                if (ComboInterfacesCompact != null)
                {
                    ComboInterfacesCompact.ItemsSource = interfacesList;
                }

                if (ComboInterfaces.Items.Count > 0)
                {
                    ComboInterfaces.SelectedIndex = 0;
                    if (ComboInterfacesCompact != null)
                    {
                        ComboInterfacesCompact.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures to start tshark or to read its output; in that case the combo
                // boxes stay empty.
                ThemedDialog.Show($"Failed to enumerate network interfaces: {ex.Message}", "TShark Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Copies in the direction of the layout just entered: entering compact pushes the
        /// full-layout values into the compact controls, and leaving it pulls them back. Only the
        /// filter text and the interface index are copied; a running capture is unaffected because
        /// StartCapture already read its values.
        /// </summary>
        private void SyncCompactUI()
        {
            if (IsCompact)
            {
                if (TxtFilterCompact != null && TxtFilter != null)
                {
                    TxtFilterCompact.Text = TxtFilter.Text;
                }
                // The index comparison skips a redundant selection change.
                if (ComboInterfacesCompact != null && ComboInterfaces != null && ComboInterfacesCompact.SelectedIndex != ComboInterfaces.SelectedIndex)
                {
                    ComboInterfacesCompact.SelectedIndex = ComboInterfaces.SelectedIndex;
                }
            }
            else
            {
                if (TxtFilter != null && TxtFilterCompact != null)
                {
                    TxtFilter.Text = TxtFilterCompact.Text;
                }
                if (ComboInterfaces != null && ComboInterfacesCompact != null && ComboInterfaces.SelectedIndex != ComboInterfacesCompact.SelectedIndex)
                {
                    ComboInterfaces.SelectedIndex = ComboInterfacesCompact.SelectedIndex;
                }
            }
        }

        /// <summary>
        /// Mirrors every compact-filter edit into the full filter straight away, so the full layout
        /// holds the latest filter even without a layout switch; the inequality check skips the
        /// assignment when the texts already match.
        /// </summary>
        private void TxtFilterCompact_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtFilter != null && TxtFilterCompact != null && TxtFilter.Text != TxtFilterCompact.Text)
            {
                TxtFilter.Text = TxtFilterCompact.Text;
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Stopped first, so the tshark process is killed before the host reacts to the event.
            StopCapture();
            BackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Any exception from the browser launch is swallowed, which leaves the view unchanged.
        /// </summary>
        private void BtnDownloadWireshark_Click(object sender, RoutedEventArgs e)
        {
            // Opens the official Wireshark download page in the default browser
            try
            {
                var toolSvc = new Services.ToolService();
                toolSvc.LaunchBrowser("https://www.wireshark.org/download.html", "Default Browser", false);
            }
            catch { }
        }

        private void BtnRefreshScan_Click(object sender, RoutedEventArgs e)
        {
            ScanAndInitialize();
        }

        private void BtnToggleCapture_Click(object sender, RoutedEventArgs e)
        {
            ToggleCaptureState();
        }

        private void BtnToggleCaptureCompact_Click(object sender, RoutedEventArgs e)
        {
            ToggleCaptureState();
        }

        /// <summary>
        /// The buttons of both layouts route here, and _isCapturing alone decides whether to stop
        /// or start.
        /// </summary>
        private void ToggleCaptureState()
        {
            if (_isCapturing)
            {
                StopCapture();
            }
            else
            {
                StartCapture();
            }
        }

        private void StartCapture()
        {
            if (string.IsNullOrEmpty(_tsharkPath)) return;

            // Reads the interface and filter from whichever layout is showing; SyncCompactUI and
            // the compact TextChanged handler keep the other layout in step.
            var selectedInterface = IsCompact ?
                ComboInterfacesCompact?.SelectedItem as TsharkInterface :
                ComboInterfaces.SelectedItem as TsharkInterface;

            if (selectedInterface == null)
            {
                ThemedDialog.Show("Please select a network interface to capture packets.", "Interface Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The null-safe chain makes a missing compact box count as an empty filter;
            // whitespace-only text trims to empty, which means no "-f" argument and capture of all
            // traffic.
            string bpfFilter = (IsCompact ? TxtFilterCompact?.Text : TxtFilter.Text)?.Trim() ?? "";

            // Clear buffer & start session
            _packetCount = 0;
            if (TxtConsoleLog != null)
            {
                TxtConsoleLog.Text = $"=== STARTING PACKET CAPTURE ON INTERFACE: {selectedInterface.Name} ===\n";
                if (!string.IsNullOrEmpty(bpfFilter))
                {
                    TxtConsoleLog.AppendText($"[BPF Filter applied: {bpfFilter}]\n\n");
                }
                else
                {
                    TxtConsoleLog.AppendText($"[No Filter applied - Capturing all packets]\n\n");
                }
            }

            if (TxtPacketStatusCompact != null)
            {
                TxtPacketStatusCompact.Text = "Streaming live feed... 0 packets";
            }

            if (TxtConsoleLogCompact != null)
            {
                TxtConsoleLogCompact.Visibility = Visibility.Visible;
                TxtConsoleLogCompact.Text = $"=== STREAMING ON {selectedInterface.Name} ===\r\n";
            }

            // "-l" makes tshark flush its output after each packet, so lines arrive as packets are
            // captured rather than in buffered blocks.
            var args = new List<string> { "-i", selectedInterface.Id, "-l" };
            if (!string.IsNullOrEmpty(bpfFilter))
            {
                args.Add("-f");
                args.Add(bpfFilter);
            }

            try
            {
                var psi = new ProcessStartInfo(_tsharkPath)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                // ArgumentList passes each entry as its own argument with quoting handled, so a
                // filter such as "tcp port 443" reaches tshark as a single "-f" value.
                foreach (var arg in args)
                {
                    psi.ArgumentList.Add(arg);
                }

                _captureProcess = new Process { StartInfo = psi };

                // Data arrived from tshark
                _captureProcess.OutputDataReceived += (s, e) =>
                {
                    // A null Data marks the end of the stream and is not queued.
                    if (e.Data != null)
                    {
                        // These handlers run on thread-pool threads, so they only enqueue;
                        // FlushLogQueue does the UI work.
                        _logQueue.Enqueue(e.Data);
                    }
                };

                _captureProcess.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                    {
                        _logQueue.Enqueue($"[stderr] {e.Data}");
                    }
                };

                // Must be set for Exited to be raised.
                _captureProcess.EnableRaisingEvents = true;
                _captureProcess.Exited += (s, e) =>
                {
                    // Invoke runs the check on the UI thread. When StopCapture kills the process,
                    // this queued call cannot run until StopCapture has returned, and by then
                    // _isCapturing is false, so only an exit not caused by StopCapture shows the
                    // dialog.
                    Dispatcher.Invoke(() =>
                    {
                        // If we weren't the one who stopped the process, clean up the UI to STOPPED and notify the user
                        if (_isCapturing)
                        {
                            int exitCode = 0;
                            // If _captureProcess is already null, or reading ExitCode throws, the
                            // dialog reports 0.
                            try { exitCode = _captureProcess?.ExitCode ?? 0; } catch { }

                            StopCapture();
                            ThemedDialog.Show(
                                $"tshark stopped unexpectedly (exit code {exitCode}). " +
                                "Check the console log above for the reason — common causes are missing " +
                                "Npcap/WinPcap or insufficient capture permissions.",
                                "Capture Stopped", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    });
                };

                _captureProcess.Start();
                // The asynchronous readers can only begin after Start; from here on, the output
                // handlers queue lines.
                _captureProcess.BeginOutputReadLine();
                _captureProcess.BeginErrorReadLine();

                // Set only after Start succeeded, so a failed launch leaves the view in the
                // stopped state.
                _isCapturing = true;
                BtnToggleCapture.Content = "Stop Stream";
                if (BtnToggleCaptureCompact != null)
                {
                    BtnToggleCaptureCompact.Content = "Stop Stream";
                }

                PanelStatusIndicator.Visibility = Visibility.Visible;
                if (PanelStatusIndicatorCompact != null)
                {
                    PanelStatusIndicatorCompact.Visibility = Visibility.Visible;
                }
                if (TxtStoppedStatusCompact != null)
                {
                    TxtStoppedStatusCompact.Visibility = Visibility.Collapsed;
                }

                // Interface and filter are locked during a capture, since a change would not reach
                // the running process.
                ComboInterfaces.IsEnabled = false;
                if (ComboInterfacesCompact != null)
                {
                    ComboInterfacesCompact.IsEnabled = false;
                }
                TxtFilter.IsEnabled = false;
                if (TxtFilterCompact != null)
                {
                    TxtFilterCompact.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                ThemedDialog.Show($"Failed to launch tshark: {ex.Message}", "Capture Error", MessageBoxButton.OK, MessageBoxImage.Information);
                // Resets both layouts and disposes the Process object; _isCapturing was never set
                // to true on this path.
                StopCapture();
            }
        }

        /// <summary>
        /// With no process, this only resets the UI, so Back, Unloaded, Exited, a launch failure
        /// and the toggle can all call it in any state.
        /// </summary>
        private void StopCapture()
        {
            if (_captureProcess != null)
            {
                try
                {
                    // HasExited throws for a process that never started; the empty catch absorbs
                    // that so Dispose still runs.
                    if (!_captureProcess.HasExited)
                    {
                        _captureProcess.Kill();
                    }
                }
                catch { }

                _captureProcess.Dispose();
                _captureProcess = null;
            }

            // Cleared on the UI thread before the queued Exited callback can run, which is what
            // suppresses the unexpected-exit dialog.
            _isCapturing = false;
            BtnToggleCapture.Content = "Start Stream";
            if (BtnToggleCaptureCompact != null)
            {
                BtnToggleCaptureCompact.Content = "Start Stream";
            }

            PanelStatusIndicator.Visibility = Visibility.Collapsed;
            if (PanelStatusIndicatorCompact != null)
            {
                PanelStatusIndicatorCompact.Visibility = Visibility.Collapsed;
            }
            if (TxtStoppedStatusCompact != null)
            {
                TxtStoppedStatusCompact.Visibility = Visibility.Visible; // Show stopped notice
            }

            ComboInterfaces.IsEnabled = true;
            if (ComboInterfacesCompact != null)
            {
                ComboInterfacesCompact.IsEnabled = true;
            }
            TxtFilter.IsEnabled = true;
            if (TxtFilterCompact != null)
            {
                TxtFilterCompact.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread every 150 ms and drains everything queued since the last tick into
        /// one string, so each tick costs a single append per log however many lines arrived.
        /// </summary>
        private void FlushLogQueue(object sender, EventArgs e)
        {
            if (_logQueue.IsEmpty) return;

            int count = 0;
            var sb = new StringBuilder();

            while (_logQueue.TryDequeue(out string line))
            {
                sb.AppendLine(line);
                count++;
            }

            _packetCount += count;
            if (TxtPacketStatusCompact != null)
            {
                TxtPacketStatusCompact.Text = $"Streaming live feed... {_packetCount} packets";
            }

            if (TxtConsoleLog != null)
            {
                string newText = sb.ToString();
                // Drop the oldest text to keep the log bounded
                if (TxtConsoleLog.Text.Length > 200000)
                {
                    // Example: at 200,050 characters the first 100,000 are dropped, leaving
                    // 100,050 before the new batch is appended; the check comes before the append,
                    // so the text can exceed 200,000 by one batch.
                    TxtConsoleLog.Text = TxtConsoleLog.Text.Substring(100000);
                }
                TxtConsoleLog.AppendText(newText);
                // Keeps the newest lines in view after each batch.
                TxtConsoleLog.ScrollToEnd();
            }

            if (TxtConsoleLogCompact != null)
            {
                string newTextCompact = sb.ToString();
                if (TxtConsoleLogCompact.Text.Length > 60000)
                {
                    // Same trimming with smaller bounds for the compact log: above 60,000
                    // characters, the first 30,000 are removed.
                    TxtConsoleLogCompact.Text = TxtConsoleLogCompact.Text.Substring(30000);
                }
                TxtConsoleLogCompact.AppendText(newTextCompact);
                TxtConsoleLogCompact.ScrollToEnd();
            }
        }

        /// <summary>
        /// Empties both logs and resets the counter without stopping a running capture, so
        /// streaming continues into the empty logs.
        /// </summary>
        private void BtnClearLog_Click(object sender, RoutedEventArgs e)
        {
            if (TxtConsoleLog != null)
            {
                TxtConsoleLog.Text = "";
            }
            _packetCount = 0;
            if (TxtPacketStatusCompact != null)
            {
                TxtPacketStatusCompact.Text = "Streaming live feed... 0 packets";
            }

            if (TxtConsoleLogCompact != null)
            {
                TxtConsoleLogCompact.Text = "";
            }
        }

        /// <summary>
        /// ToString returns Name, so the combo boxes display it without an item template or
        /// DisplayMemberPath.
        /// </summary>
        public class TsharkInterface
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public override string ToString() => Name;
        }
    }
}
