/*
 * Handles two jobs for the diagnostics view: drawing each ping session's latency sparkline, and
 * turning the target box into a device launch. PingSession holds one target's samples, its canvas
 * and its colour, and raises change events for bound text. RedrawGraph finds one shared latency
 * maximum across all sessions and then redraws every session's canvas against it, so all rows use
 * the same vertical scale. HopStat gathers per-hop replies and losses into display strings.
 * BtnOpenBrowser_Click either hands off to a hub or local tool chosen by the preset name, or
 * builds a URL (with credentials for V3/V4 presets) and passes it to the tool service.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;
using NetWorks.Views;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Net;
using System.Threading;
using NetWorks.Services;


namespace NetWorks.Views;

/// <summary>
/// Network diagnostics: live ping monitoring with sparkline graphs and device browser launch.
/// </summary>
public partial class NetworkDiagnosticsView : UserControl
{
    /// <summary>
    /// A single ping session entry for the live monitor: its parameters, live state and the
    /// WPF shapes its sparkline is drawn with.
    /// </summary>
    public class PingSession : INotifyPropertyChanged
    {
        /// <summary>The pinged target as entered.</summary>
        public string Target { get; set; } = "";
        /// <summary>The address shown for this session.</summary>
        public string IP { get; set; } = "";
        /// <summary>
        /// Returns IP, not Target, so the displayed text follows whatever was stored in IP.
        /// </summary>
        public string TargetDisplay => IP;

        /// <summary>
        /// Shows "---" until a latency value is assigned.
        /// </summary>
        private string _latencyDisplay = "---";
        public string LatencyDisplay
        {
            get => _latencyDisplay;
            set
            {
                _latencyDisplay = value;
                // Raised on every assignment, even when the text is unchanged, so bound cells
                // always refresh.
                OnPropertyChanged(nameof(LatencyDisplay));
            }
        }

        public System.Diagnostics.Process? ProcessInstance { get; set; }
        public int? LastKnownProcessId { get; set; }
        public bool HasToastedFailure { get; set; }
        public string? SuccessStreakLastLine { get; set; }
        public int SuccessStreakCount { get; set; }
        public DateTime SuccessStreakStartedUtc { get; set; }
        /// <summary>
        /// RedrawGraph skips a session whose canvas is null or has zero ActualWidth, so samples are
        /// only drawn once the canvas exists and has been laid out.
        /// </summary>
        public Canvas? RowCanvas { get; set; } // The sparkline canvas itself
        public Brush LineColor { get; set; } = System.Windows.Media.Brushes.Gray;
        public Brush FillBrush { get; set; } = System.Windows.Media.Brushes.Transparent;
        /// <summary>
        /// RedrawGraph plots one point per entry, spaced at canvas width / 79, so entries 0 to 79
        /// span the full width; -1 is left out when the shared maximum is found.
        /// </summary>
        public List<double> Values { get; } = new(); // Raw ping latency values (-1 = Timeout/Loss)
        public Polyline Line { get; } = new();
        public Polygon Area { get; } = new();
        public DateTime LastUpdate { get; set; } = DateTime.Now;

        private bool _isContinuous;
        public bool IsContinuous
        {
            get => _isContinuous;
            set
            {
                // Only a real change raises PropertyChanged, so setting the same value twice
                // notifies once.
                if (_isContinuous != value)
                {
                    _isContinuous = value;
                    OnPropertyChanged(nameof(IsContinuous));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The null-conditional invoke makes raising the event a no-op when nothing is subscribed.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>How one <c>tracert</c> hop has behaved across every cycle pinged into it so far (latency distribution plus loss).</summary>
    public class HopStat
    {
        public System.Net.IPAddress Address { get; }
        private readonly List<long> _rtts = new();
        private int _sent, _lost;

        /// <summary>
        /// Each instance tracks one hop address; all figures below come only from replies
        /// registered into it.
        /// </summary>
        public HopStat(System.Net.IPAddress address) => Address = address;

        /// <summary>
        /// Every call counts as one sent probe; a negative rtt counts as lost and is not added to
        /// the latency list, so Last, Avg, Best and Worst ignore timeouts.
        /// </summary>
        public void RegisterReply(long rtt)
        {
            _sent++;
            if (rtt >= 0) _rtts.Add(rtt); else _lost++;
        }

        /// <summary>
        /// Zero before anything is registered; for example 1 lost out of 4 sent gives 25.
        /// </summary>
        public double LossPercentage => _sent == 0 ? 0 : _lost * 100.0 / _sent;
        /// <summary>
        /// All four displays show "-" until at least one non-negative reply exists; Avg is rounded
        /// to whole milliseconds by the "0" format.
        /// </summary>
        public string LastDisplay => _rtts.Count > 0 ? $"{_rtts.Last()}ms" : "-";
        public string AvgDisplay => _rtts.Count > 0 ? $"{_rtts.Average():0}ms" : "-";
        public string BestDisplay => _rtts.Count > 0 ? $"{_rtts.Min()}ms" : "-";
        public string WorstDisplay => _rtts.Count > 0 ? $"{_rtts.Max()}ms" : "-";
    }

    /// <summary>
    /// Rebuilds every session's sparkline from scratch, because it clears the canvas children and
    /// adds new shapes on each call.
    /// </summary>
    private void RedrawGraph()
    {
        try
        {
            // Returns without drawing if the legend or the session list is not yet available.
            if (LegendItems == null || _sessions == null) return;

            // Works on a copied list so the loops run over a fixed set of sessions.
            var sessions = _sessions.ToList();

            // First pass to find global max for baseline scaling
            double visibleMax = 20.0;
            foreach (var session in sessions)
            {
                // Copies each value list before scanning it for the maximum.
                var values = session.Values.ToList();
                foreach (var val in values)
                {
                    // The maximum starts at 20 and -1 entries are skipped, so the scale never
                    // drops below 20 ms and timeouts cannot raise it.
                    if (val > visibleMax && val != -1) visibleMax = val;
                }
            }
            // Example: a highest sample of 40 gives a scale of 50, so the tallest point sits at 80
            // % of the usable height; with all samples under 20 the scale is 25.
            _globalMaxLatency = visibleMax * 1.25; // 25% padding for scaling

            foreach (var session in sessions)
            {
                // Skips before clearing, so a canvas without width keeps whatever it last showed.
                if (session.RowCanvas == null || session.RowCanvas.ActualWidth == 0) continue;
                
                // Cleared before the empty-values check, so a session with no samples ends up with
                // a blank canvas.
                session.RowCanvas.Children.Clear();
                double canvasW = session.RowCanvas.ActualWidth;
                double canvasH = 20.0; // Fixed height for graph area
                
                if (session.Values.Count < 1) continue;

                // Latency to pixel Y helper (0 is top, max is bottom)
                double yRange = canvasH - 4.0;
                // 79 intervals give 80 evenly spaced positions from x = 0 to the full width.
                double xInc = canvasW / 79.0;

                PointCollection linePts = new PointCollection();
                PointCollection areaPts = new PointCollection();
                
                // Start area at bottom left
                areaPts.Add(new Point(-2, canvasH + 2)); 

                for (int i = 0; i < session.Values.Count; i++)
                {
                    double val = Math.Max(0, session.Values[i]);
                    // Samples beyond the 80th are placed past the right edge, because x keeps
                    // growing with i.
                    double x = i * xInc;
                    
                    // Example: height 20 gives a yRange of 16; with a scale of 50 a 25 ms sample
                    // lands at 20 - 2 - 8 = 10, halfway up the usable band.
                    double primaryY = canvasH - 2 - val / _globalMaxLatency * yRange;
                    // Keeps a 2-pixel margin at the top of the canvas.
                    if (primaryY < 2) primaryY = 2;

                    Point pt = new Point(x, primaryY);
                    linePts.Add(pt);
                    areaPts.Add(pt);
                }

                // Close area at bottom right
                areaPts.Add(new Point((session.Values.Count - 1) * xInc + 2, canvasH + 2));

                Polyline line = new Polyline { Points = linePts, Stroke = session.LineColor, StrokeThickness = 1, StrokeLineJoin = PenLineJoin.Round };
                
                // Semi-transparent area fill (dims for overlap)
                var areaBrush = session.LineColor is SolidColorBrush scb ? scb.Clone() : new SolidColorBrush(Colors.Gray);
                areaBrush.Opacity = 0.45; // Clean uniform transparency for old-school overlap
                
                // Opacity is set on both the brush and the polygon, so the fill shows at 0.45 ×
                // 0.45 ≈ 0.20 of full strength.
                Polygon area = new Polygon { Points = areaPts, Fill = areaBrush, Opacity = 0.45, StrokeThickness = 0 };
                
                // The area is added before the line, so the line draws on top of its fill.
                session.RowCanvas.Children.Add(area);
                session.RowCanvas.Children.Add(line);

                // Draw strong red incident bars for timeout values
                for (int i = 0; i < session.Values.Count; i++)
                {
                    // A full-height bar is drawn only for samples exactly equal to -1; the theme's
                    // BrushTextCritical resource is used when found, otherwise red.
                    if (session.Values[i] == -1)
                    {
                        var lossLine = new Line 
                        { 
                            X1 = i * xInc, 
                            Y1 = 0, 
                            X2 = i * xInc, 
                            Y2 = canvasH, 
                            Stroke = (Brush)(TryFindResource("BrushTextCritical") ?? Brushes.Red), 
                            StrokeThickness = 2.0, 
                            Opacity = 0.6 
                        };
                        session.RowCanvas.Children.Add(lossLine);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged at DEBUG level, so a failure partway through can leave some
            // canvases redrawn and others cleared or stale.
            NetWorks.Services.LogService.Instance.WriteLogAsync($"RedrawGraph Error: {ex.Message}", NetWorks.Services.LogLevel.DEBUG);
        }
    }
    /// <summary>
    /// Checks run in a fixed order: empty or invalid target, then four preset-name handoffs that
    /// each return early, then URL building with optional auto-login, and finally the browser
    /// launch.
    /// </summary>
    private async void BtnOpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string target = TargetIpBox.Text.Trim();
            if (string.IsNullOrEmpty(target)) return;
            // Any rejection by ValidateTarget ends the click with nothing launched.
            if (!ValidateTarget(target, "browser launch")) return;
                
            bool useHttps = UseHttpsCheck.IsChecked == true;
            string protocol = useHttps ? "https://" : "http://";
            string port = PortBox.Text.Trim(); 
            
            // Construct URL
            string url = $"{protocol}{target}";
            if (!string.IsNullOrEmpty(port) && port != (useHttps ? "443" : "80"))
            {
                url += $":{port}";
            }

            // Determine Browser
            string browserMode = "";
            // browserMode stays an empty string when no string item is selected.
            if (BrowserSelector.SelectedItem is string selected)
            {
                browserMode = selected;
            }
            
            // 1. ECS Hub Special Handling
            if (_currentPreset != null && _currentPreset.Name.Contains("ECS"))
            {
                // The call is bound at run time through dynamic, so a missing method throws and
                // lands in the outer catch, which reports it in the status bar.
                object? mainWindow = MainWindow.Instance;
                if (mainWindow != null)
                {
                    ((dynamic)mainWindow).ActivateEcsHub(target);
                }
                return;
            }

            // 2. Dell Unity XT Special Handling
            if (_currentPreset != null && _currentPreset.Name.Contains("Dell Unity XT"))
            {
                object? mainWindow = MainWindow.Instance;
                if (mainWindow != null)
                {
                    ((dynamic)mainWindow).ActivateUnityHub();
                }
                return;
            }

            // 3. Dell PowerStore Special Handling
            if (_currentPreset != null && _currentPreset.Name.Contains("Dell PowerStore"))
            {
                object? mainWindow = MainWindow.Instance;
                if (mainWindow != null)
                {
                    ((dynamic)mainWindow).ActivatePowerStoreHub();
                }
                return;
            }
        
                
            // 4. Dell PowerScale Special Handling (PowerField Launch)
            if (_currentPreset != null && _currentPreset.Name.Contains("PowerScale", StringComparison.OrdinalIgnoreCase))
            {
                NetWorks.Services.LogService.Instance.WriteLogAsync($"PowerScale Preset Detected. Locating runField.bat...", NetWorks.Services.LogLevel.INFO);

                string scriptPath = "";

                // 1. Try User Settings First
                if (!string.IsNullOrEmpty(NetWorks.Helpers.SettingsManager.Current.SanitizationToolPath) && 
                    System.IO.File.Exists(NetWorks.Helpers.SettingsManager.Current.SanitizationToolPath))
                {
                    scriptPath = NetWorks.Helpers.SettingsManager.Current.SanitizationToolPath;
                    NetWorks.Services.LogService.Instance.WriteLogAsync($"Found saved path: {scriptPath}", NetWorks.Services.LogLevel.DEBUG);
                }
                
                // 2. Fallback: Prompt User
                if (string.IsNullOrEmpty(scriptPath))
                {
                    // The dialog is modal; only an explicit Yes opens the file picker, and
                    // cancelling either step leaves scriptPath empty.
                    var promptMsgBox = new NetWorks.Helpers.ThemedMessageBox("The 'runField.bat' tool could not be located automatically.\n\nWould you like to locate it manually?", "Tool Not Found", MessageBoxButton.YesNo);
                    promptMsgBox.ShowDialog();
                    var promptResult = promptMsgBox.Result;

                    if (promptResult == MessageBoxResult.Yes)
                    {
                        var dlg = new Microsoft.Win32.OpenFileDialog();
                        dlg.Filter = "Batch Files (*.bat)|*.bat|All Files (*.*)|*.*";
                        dlg.Title = "Locate runField.bat";
                        dlg.FileName = "runField.bat";

                        if (dlg.ShowDialog() == true)
                        {
                            scriptPath = dlg.FileName;
                        }
                    }
                }

                // Both an empty saved setting and a cancelled prompt end here, logged as an error,
                // with no browser launched.
                if (string.IsNullOrEmpty(scriptPath))
                {
                    NetWorks.Services.LogService.Instance.WriteLogAsync("[Error] valid runField.bat not found or selection cancelled.", NetWorks.Services.LogLevel.ERROR);
                    return;
                }

                // 3. Launch
                // A file not owned by the current user or an administrator needs explicit confirmation before it is run.
                if (!NetWorks.Services.ToolService.IsFileOwnershipSafe(scriptPath))
                {
                    var ownershipPrompt = new NetWorks.Helpers.ThemedMessageBox($"'{scriptPath}' isn't owned by you or by an administrator -- it may have been placed by someone else on this machine. Only continue if you're certain this is the correct, trusted tool.\n\nRun it anyway?", "Unverified File Ownership", MessageBoxButton.YesNo);
                    ownershipPrompt.ShowDialog();
                    if (ownershipPrompt.Result != MessageBoxResult.Yes)
                    {
                        NetWorks.Services.LogService.Instance.WriteLogAsync("runField.bat launch cancelled -- ownership check declined.", NetWorks.Services.LogLevel.INFO);
                        return;
                    }
                }

                try
                {
                    // Persist New Correct Path
                    if (NetWorks.Helpers.SettingsManager.Current.SanitizationToolPath != scriptPath)
                    {
                        NetWorks.Helpers.SettingsManager.Current.SanitizationToolPath = scriptPath;
                        NetWorks.Helpers.SettingsManager.Save();
                        NetWorks.Services.LogService.Instance.WriteLogAsync($"Saved new tool path to settings.", NetWorks.Services.LogLevel.INFO);
                    }

                    // Working Directory: Script's Folder
                    string workingDir = System.IO.Path.GetDirectoryName(scriptPath) ?? @"C:\";
                    
                    // Argument: Target IP
                    string arguments = "192.168.169.5"; 
                    
                       // De-elevate to Medium Integrity
                        bool success = false;
                        try 
                        {
                            // Late-bound lookup of the shell COM object; if it is unavailable or
                            // any step throws, success stays false and the fallback below runs.
                            Type? shellType = Type.GetTypeFromProgID("Shell.Application");
                            if (shellType != null)
                            {
                                dynamic shell = Activator.CreateInstance(shellType)!;
                                if (shell != null)
                                {
                                    // Shell.Application.ShellExecute takes file, arguments,
                                    // directory, verb and a show mode; 0 is passed here as the
                                    // show mode.
                                    shell.ShellExecute(scriptPath, arguments, workingDir, "open", 0);
                                    NetWorks.Services.LogService.Instance.WriteLogAsync($"Launched runField.bat (User Mode).", NetWorks.Services.LogLevel.INFO);
                                    success = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                             NetWorks.Services.LogService.Instance.WriteLogAsync($"De-elevation attempt failed: {ex.Message}", NetWorks.Services.LogLevel.DEBUG);
                        }

                        // Runs only when the shell route did not launch, with the same script,
                        // arguments and working directory but a normal window.
                        if (!success)
                        {
                            // Fallback to standard
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = scriptPath,
                                Arguments = arguments,
                                UseShellExecute = true,
                                WorkingDirectory = workingDir,
                                WindowStyle = ProcessWindowStyle.Normal
                            });
                            NetWorks.Services.LogService.Instance.WriteLogAsync($"Launched runField.bat (Admin/Standard Fallback).", NetWorks.Services.LogLevel.INFO);
                        }

                        // Either launch route ends the click here, so the browser launch below is
                        // never reached for this preset.
                        return; // Short-circuit browser launch
                    }
                    catch (Exception ex)
                    {
                        NetWorks.Services.LogService.Instance.WriteLogAsync($"[Error] Failed to launch script: {ex.Message}", NetWorks.Services.LogLevel.ERROR);
                        return;
                    }
                }

            // URL as written to the log (never carries credentials)
            string logUrl = url;

            // Magic URL / Auto-Login Logic
            if (_currentPreset != null && (_currentPreset.PresetType == "V3" || _currentPreset.PresetType == "V4"))
            {
                // If we have NO credentials and haven't declined yet, prompt user
                if (!CredentialService.HasCredentials() && !CredentialService.UserDeclined && !NetWorks.Helpers.SettingsManager.Current.SuppressCredentialPrompt)
                {
                    var credWin = new CredentialWindow(" Hub Credentials ") { Owner = Window.GetWindow(this) };
                    bool? dialogResult = credWin.ShowDialog();
                    bool result = dialogResult == true;
                    
                    // Credentials are stored on CredentialService, and DoNotAskAgain is saved to
                    // settings so later clicks skip the prompt.
                    if (result)
                    {
                        // Save to session
                        CredentialService.Username = credWin.Username;
                        CredentialService.Password = credWin.Password;

                        if (credWin.DoNotAskAgain)
                        {
                            NetWorks.Helpers.SettingsManager.Current.SuppressCredentialPrompt = true;
                            NetWorks.Helpers.SettingsManager.Save();
                        }
                    }
                    else
                    {
                        // Marking the decline stops further prompts while the flag stays set; the
                        // click continues with the plain URL.
                        CredentialService.UserDeclined = true;
                        NetWorks.Services.LogService.Instance.WriteLogAsync("Auto-login cancelled. Proceeding with standard launch.", NetWorks.Services.LogLevel.INFO);
                    }
                }

                // Also true when credentials were entered on an earlier click, so the prompt above
                // is skipped but the login URL is still built.
                if (CredentialService.HasCredentials())
                {
                    try
                    {
                        string user = CredentialService.Username ?? "";
                        string pass = CredentialService.Password ?? "";
                        
                        // Register the raw password as a known secret so it is scrubbed from log output.
                        NetWorks.Services.LogService.RegisterSensitiveValue(pass);

                        // URL Encode to be safe
                        user = Uri.EscapeDataString(user);
                        string encodedPass = Uri.EscapeDataString(pass);
                        
                        // The encoded form is registered too when it differs, so either spelling
                        // is scrubbed from logs.
                        if (encodedPass != pass)
                        {
                            NetWorks.Services.LogService.RegisterSensitiveValue(encodedPass);
                        }

                        // Fixed Port for Login endpoint
                        string loginPort = "9519";
                        
                        // Format: https://ip:9519/login:user:pass:SLC/remctrl_menu.html
                        url = $"https://{target}:{loginPort}/login:{user}:{encodedPass}:SLC/remctrl_menu.html";
                        logUrl = $"https://{target}:{loginPort}/login:***:***:SLC/remctrl_menu.html";
                        
                        // Force IE Mode for this specific feature
                        browserMode = "Internet Explorer (Mode)"; 
                        
                        NetWorks.Services.LogService.Instance.WriteLogAsync($"Launching with auto-login credentials...", NetWorks.Services.LogLevel.INFO);
                        NetWorks.Services.LogService.Instance.WriteLogAsync("Generated Magic URL for Auto-Login.", NetWorks.Services.LogLevel.DEBUG);
                    }
                    catch (Exception ex)
                    {
                        // If anything throws before the assignments, url, logUrl and browserMode
                        // keep their earlier values.
                        NetWorks.Services.LogService.Instance.WriteLogAsync($"Magic URL Generation Failed: {ex.Message}. Using standard URL.", NetWorks.Services.LogLevel.ERROR);
                    }
                }
            }

            NetWorks.Services.LogService.Instance.WriteLogAsync($"Launching Browser: {browserMode} -> {logUrl}", NetWorks.Services.LogLevel.INFO);
            
            // Execute Launch
            try 
            {
                 // url may hold credentials; only logUrl is ever written to the log.
                 _toolService.LaunchBrowser(url, browserMode);
                 NetWorks.Services.LogService.Instance.WriteLogAsync("Browser launched successfully.", NetWorks.Services.LogLevel.INFO);
            }
            catch (Exception ex)
            {
                NetWorks.Services.LogService.Instance.WriteLogAsync($"Failed to launch browser: {ex.Message}", NetWorks.Services.LogLevel.ERROR);
                NetWorks.Services.LogService.Instance.WriteLogAsync($"Browser Launch Failed: {ex.Message}", NetWorks.Services.LogLevel.ERROR);
            }
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, and only its message is shown through the main
            // window's SetStatus, itself called late-bound.
            NetWorks.Services.LogService.Instance.WriteLogAsync($"BtnOpenBrowser_Click failed: {ex}", NetWorks.Services.LogLevel.ERROR);
            object? mainWindow = MainWindow.Instance;
            if (mainWindow != null)
            {
                ((dynamic)mainWindow).SetStatus($"Failed to open browser: {ex.Message}");
            }
        }
    }
}
