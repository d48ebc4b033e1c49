/*
 * The main window: a sidebar of pages (IP, Tools, Terminal, Hubs, the open hubs, Settings, About),
 * each page created the first time it is shown and kept, a status bar with the busy indicator and
 * the global Stop button, and the tray icon. It owns the one terminal control of the app and routes
 * commands, ping output and SSH sessions into it, and it opens the hub pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NetWorks.Controls;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using NetWorks.ViewModels;
using NetWorks.Views;

namespace NetWorks;

public partial class MainWindow : Window
{
    public static MainWindow Instance { get; private set; }

    private readonly MainViewModel _viewModel;
    private readonly Dictionary<string, FrameworkElement> _pages = new();
    private readonly Dictionary<string, OutputOnlyShell> _outputShells = new();
    private ToolsView _toolsView;
    private System.Windows.Forms.NotifyIcon _trayIcon;
    private bool _exiting;

    /// <summary>The one terminal control; TerminalView and the detached windows mount it.</summary>
    public UnifiedTerminalControl TerminalControl { get; }

    /// <summary>The terminal as the diagnostics code reaches it: a TerminalProxy over TerminalControl.</summary>
    public dynamic MainTerminal { get; }

    /// <summary>Set by the diagnostics view when it loads.</summary>
    public NetworkDiagnosticsView DiagnosticsView { get; set; }

    /// <summary>Set by the presets view; RefreshAllViews reloads it.</summary>
    public PresetsView PresetsView { get; set; }

    public MainWindow()
    {
        Instance = this;
        InitializeComponent();
        _viewModel = MainViewModel.Instance ?? new MainViewModel();
        DataContext = _viewModel;

        TerminalControl = new UnifiedTerminalControl();
        MainTerminal = new TerminalProxy { RealTerminal = TerminalControl };

        var s = SettingsManager.Current;
        if (s.WindowWidth > 0) Width = s.WindowWidth;
        if (s.WindowHeight > 0) Height = s.WindowHeight;
        if (s.WindowPositionX >= 0 && s.WindowPositionY >= 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = s.WindowPositionX;
            Top = s.WindowPositionY;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentViewName)) ShowPage(_viewModel.CurrentViewName);
        };
        ShowPage(_viewModel.CurrentViewName);
        CreateTrayIcon();
    }

    // ── Pages ──────────────────────────────────────────────────────────────────────────

    /// <summary>Shows that page and hides the others; hidden pages stay loaded, so their work goes on.</summary>
    private void ShowPage(string name)
    {
        var page = Page<FrameworkElement>(name);
        if (page == null) return;
        foreach (UIElement child in PageHost.Children)
            child.Visibility = child == page ? Visibility.Visible : Visibility.Collapsed;
        if (name == "Tools") _toolsView?.ResetToMainGrid();
    }

    private FrameworkElement CreatePage(string name)
    {
        switch (name)
        {
            case "IP":
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var presets = new PresetsView();
                var editor = new IpEditorView { Margin = new Thickness(8, 0, 0, 0) };
                Grid.SetColumn(editor, 1);
                grid.Children.Add(presets);
                grid.Children.Add(editor);
                return grid;
            }
            case "Tools":
            {
                var panel = new DockPanel();
                var diagnostics = new NetworkDiagnosticsView();
                DockPanel.SetDock(diagnostics, Dock.Top);
                panel.Children.Add(diagnostics);
                _toolsView = new ToolsView();
                panel.Children.Add(_toolsView);
                return panel;
            }
            case "Terminal": return new TerminalView();
            case "Hubs": return new HubsView { DataContext = new HubsViewModel() };
            case "Settings": return new SettingsView();
            case "About": return new HelpView();
            case "PowerStoreHub": return new PowerStoreHubView();
            case "HpeSynergyHub": return new HpeSynergyHubView();
            case "SanitizationHub": return new SanitizationHubView();
            case "HpcAiHub": return new HpcAiHubView();
            case "CustomHub": return new CustomHubRunnerView();
            case "EcsHub": return new EcsHubView();
            case "UnityHub": return new UnityHubView();
            case "PowerMaxHub": return new PowerMaxHubView();
            case "HpeXpHub": return new HpeXpHubView();
            case "CustomHubDesigner": return new CustomHubDesignerView();
            default: return null;
        }
    }

    /// <summary>The page of that name, created (hidden) the first time it is asked for.</summary>
    private T Page<T>(string name) where T : FrameworkElement
    {
        if (!_pages.TryGetValue(name, out var page))
        {
            page = CreatePage(name);
            if (page == null) return null;
            page.Visibility = Visibility.Collapsed;
            _pages[name] = page;
            PageHost.Children.Add(page);
        }
        return page as T;
    }

    public async void RefreshAllViews(bool resetSelection)
    {
        if (PresetsView == null) return;
        await PresetsView.RefreshData();
        if (resetSelection) PresetsView.ResetSelection();
    }

    public NetworkAdapterInfo GetActiveAdapter() => IpEditorView.ActiveAdapter;

    public void OpenFileServerTool()
    {
        _viewModel.NavigateCommand.Execute("Tools");
        _toolsView?.ShowFileServer();
    }

    // ── Hubs ───────────────────────────────────────────────────────────────────────────

    public void ActivateEcsHub(string ip = null)
    {
        if (!ActivateHub("dell.ecs", "EcsHub", () => _viewModel.IsEcsHubActive = true)) return;
        // After navigating: declining the scope notice clears the flag and returns to Hubs.
        Page<EcsHubView>("EcsHub")?.Activate(ip);
    }

    public void ActivateUnityHub() => ActivateHub("dell.unity", "UnityHub", () => _viewModel.IsUnityHubActive = true);
    public void ActivatePowerStoreHub() => ActivateHub("dell.powerstore", "PowerStoreHub", () => _viewModel.IsPowerStoreHubActive = true);
    public void ActivatePowerMaxHub() => ActivateHub("dell.powermax", "PowerMaxHub", () => _viewModel.IsPowerMaxHubActive = true);
    public void ActivateHpeXpHub() => ActivateHub("hpe.xp", "HpeXpHub", () => _viewModel.IsHpeXpHubActive = true);
    public void ActivateHpeSynergyHub() => ActivateHub("hpe.synergy", "HpeSynergyHub", () => _viewModel.IsHpeSynergyHubActive = true);
    public void ActivateSanitizationHub() => ActivateHub("dell.sanitization", "SanitizationHub", () => _viewModel.IsSanitizationHubActive = true);
    public void ActivateHpcAiHub() => ActivateHub("multi.hpcai", "HpcAiHub", () => _viewModel.IsHpcAiHubActive = true);

    public void ActivateCustomHubRunner(string hubId)
    {
        if (!HubRegistryService.EnsureLaunchAllowed(hubId)) return;
        ActivateHub(null, "CustomHub", () => _viewModel.IsCustomHubActive = true);
        // After navigating: a hub that fails to load sends the user back to Hubs.
        Page<CustomHubRunnerView>("CustomHub")?.LoadHub(hubId);
    }

    /// <summary>Opens the designer on that hub, or on a new one for null; Preview is gated inside it.</summary>
    public void ActivateCustomHubDesigner(string hubId)
    {
        Page<CustomHubDesignerView>("CustomHubDesigner")?.LoadHub(hubId);
        ActivateHub(null, "CustomHubDesigner", () => _viewModel.IsHubDesignerActive = true);
    }

    /// <summary>The hub's launch gate (Pro hubs), then its sidebar flag and page; a null id is already checked.</summary>
    private bool ActivateHub(string hubId, string viewName, Action setActive)
    {
        if (hubId != null && !HubRegistryService.EnsureLaunchAllowed(hubId)) return false;
        setActive();
        _viewModel.NavigateCommand.Execute(viewName);
        return true;
    }

    // ── Status bar ─────────────────────────────────────────────────────────────────────

    public void SetStatus(string message) => OnUi(() => StatusText.Text = message ?? "");

    public void SetBusy(bool busy, string message = null) => OnUi(() =>
    {
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (message != null) StatusText.Text = message;
        else if (!busy) StatusText.Text = "Ready";
    });

    public void SetStopButtonVisibility(bool visible) =>
        OnUi(() => BtnGlobalStop.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);

    private void BtnGlobalStop_Click(object sender, RoutedEventArgs e)
    {
        DiagnosticsView?.StopAllPings();
        DiagnosticsView?.StopPingProcess();
    }

    // The bubbling KeyDown: a box that handled Enter itself stops it before it gets here.
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _viewModel.CurrentViewName == "Tools" && DiagnosticsView != null && DiagnosticsView.HandleGlobalEnter())
            e.Handled = true;
    }

    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action);
    }

    // ── Terminal ───────────────────────────────────────────────────────────────────────

    public void RunCommandInTerminal(string command, bool execute = true, bool switchTo = true) => OnUi(() =>
    {
        if (execute) MainTerminal.InjectCommand(command);
        else MainTerminal.AppendText(command + "\n");
        if (switchTo) _viewModel.NavigateCommand.Execute("Terminal");
    });

    /// <summary>Runs the command in a new local tab with that title; the order is TerminalProxy's (command, title).</summary>
    public void RunInDedicatedTab(string command, string title, bool elevated = false) => OnUi(() =>
    {
        MainTerminal.RunInDedicatedTab(command, title, elevated);
        _viewModel.NavigateCommand.Execute("Terminal");
    });

    public void AppendToTerminal(string text) => OnUi(() =>
    {
        TerminalControl.AppendText(text + "\n");
    });

    /// <summary>Writes a line to the output tab "{tabPrefix}: {target}", creating it if needed; no target writes to the main terminal.</summary>
    public void AppendToPingConsole(string text, bool isError, string target = null, Brush color = null, string tabPrefix = "Ping") => OnUi(() =>
    {
        var brush = isError ? Brushes.IndianRed : color;
        if (string.IsNullOrEmpty(target))
        {
            TerminalControl.AppendText(text.EndsWith("\n") ? text : text + "\n", brush);
            return;
        }
        var title = $"{tabPrefix}: {target}";
        if (!_outputShells.TryGetValue(title, out var shell) || TerminalControl.FindSessionByTitle(title) == null)
        {
            shell = new OutputOnlyShell();
            TerminalControl.AddShellTab(shell, title);
            _outputShells[title] = shell;
        }
        shell.Append(text, brush);
    });

    public void CloseTabByTitle(string title) => OnUi(() =>
    {
        _outputShells.Remove(title);
        var session = TerminalControl.FindSessionByTitle(title);
        if (session == null) return;
        TerminalControl.Sessions.Remove(session);
        session.Dispose();
    });

    /// <summary>Shows the Terminal page with the tab of that title selected.</summary>
    public void SelectTerminalTab(string title)
    {
        _viewModel.NavigateCommand.Execute("Terminal");
        var session = TerminalControl.FindSessionByTitle(title);
        if (session != null) TerminalControl.TabSessions.SelectedItem = session;
    }

    /// <summary>Opens an SSH tab; without a user name the credential picker asks for one.</summary>
    public void StartSshSession(string ip, string user = null, string pass = null)
    {
        if (string.IsNullOrWhiteSpace(user))
        {
            var picker = new CredentialPickerWindow(ip, "Connect") { Owner = this };
            if (picker.ShowDialog() != true) return;
            user = picker.ResolvedUsername;
            pass = picker.ResolvedPassword;
        }
        LogService.RegisterSensitiveValue(pass);
        // The session starts the shell (with the host-key prompt) when its view loads.
        var session = new TerminalSession(new SshShell(ip, user, pass), false) { Title = $"SSH: {ip}" };
        TerminalControl.Sessions.Add(session);
        _viewModel.NavigateCommand.Execute("Terminal");
        TerminalControl.TabSessions.SelectedItem = session;
    }

    /// <summary>The text of every terminal tab, for issue reports.</summary>
    public string GetTerminalLog() => TerminalControl.GetTerminalLog();

    public string GetGlobalLog() => LogService.Instance.GetRecentLines();

    // ── Tray and closing ───────────────────────────────────────────────────────────────

    private void CreateTrayIcon()
    {
        try
        {
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? ""),
                Text = "NetWorks",
                Visible = true
            };
            _trayIcon.MouseClick += (_, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                    new TrayContextMenuWindow().ShowNearCursor();
                else
                    AppNavigation.RestoreMainWindow();
            };
        }
        catch (Exception ex)
        {
            _ = LogService.Instance.WriteLogAsync("Tray icon unavailable: " + ex.Message, LogLevel.WARNING);
        }
    }

    /// <summary>Closes the window for real, even when CloseToTray is on (tray menu Exit).</summary>
    public void ExitApplication()
    {
        _exiting = true;
        Close();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        var s = SettingsManager.Current;
        if (WindowState == WindowState.Normal)
        {
            s.WindowPositionX = Left;
            s.WindowPositionY = Top;
            s.WindowWidth = Width;
            s.WindowHeight = Height;
        }

        if (s.CloseToTray && !_exiting && _trayIcon != null)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        SettingsManager.Save();
        _trayIcon?.Dispose();
        _trayIcon = null;
    }
}
