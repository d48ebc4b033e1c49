/*
 * The terminal control: a tab strip of TerminalSessions (local PowerShell, SSH, output-only
 * consoles) with a toolbar for a new tab, command history, detaching a tab into a
 * DetachedTerminalWindow, popping the whole control out into a TerminalWindow and docking it back,
 * closing a tab and a settings menu. MainWindow owns one instance (reached through TerminalProxy);
 * hub pages and detached windows make their own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NetWorks.Helpers;
using NetWorks.Services;
using NetWorks.Views;

namespace NetWorks.Controls
{
    public partial class UnifiedTerminalControl : UserControl
    {
        /// <summary>The detached window that was active last; a detached tab joins it.</summary>
        public static WeakReference<DetachedTerminalWindow>? LastFocusedDtw { get; set; }

        public ObservableCollection<TerminalSession> Sessions { get; } = new();

        private readonly List<string> _history = new();
        private const int MaxHistory = 100;
        private bool _showHeaders = true;
        private bool _isPoppedOut;
        private FrameworkElement? _dockParent;

        public event Action? RequestDockBack;

        public UnifiedTerminalControl()
        {
            InitializeComponent();
            TabSessions.ItemsSource = Sessions;
            Sessions.CollectionChanged += (_, _) =>
            {
                // A detached window closes with its last tab.
                if (IsDetached && Sessions.Count == 0) Window.GetWindow(this)?.Close();
            };
            TabSessions.SelectionChanged += (_, e) =>
            {
                if (e.OriginalSource != TabSessions) return;
                // The tab content template is built anew for each selection; free the old view
                // from the old template first, or hosting it again fails (it keeps one parent).
                foreach (var old in e.RemovedItems.OfType<TerminalSession>()) ReleaseView(old.View);
                if (TabSessions.SelectedItem is TerminalSession s) s.FocusTerminal();
            };
        }

        public bool ShowHeaders
        {
            get => _showHeaders;
            set
            {
                _showHeaders = value;
                HeaderBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                // Hidden headers: the selected tab's content still shows.
                Style? style = null;
                if (!value)
                {
                    style = new Style(typeof(TabItem), TryFindResource(typeof(TabItem)) as Style);
                    style.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
                }
                TabSessions.ItemContainerStyle = style;
            }
        }

        public bool IsPoppedOut
        {
            get => _isPoppedOut;
            set
            {
                _isPoppedOut = value;
                UpdateButtons();
            }
        }

        public bool IsDetached { get; private set; }

        public void SetDetachedMode(bool detached)
        {
            IsDetached = detached;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            BtnDockBack.Visibility = _isPoppedOut ? Visibility.Visible : Visibility.Collapsed;
            BtnPopOut.Visibility = _isPoppedOut || IsDetached ? Visibility.Collapsed : Visibility.Visible;
            BtnDetach.Visibility = IsDetached ? Visibility.Collapsed : Visibility.Visible;
        }

        private TerminalSession? SelectedSession => TabSessions.SelectedItem as TerminalSession;

        /// <summary>
        /// Opens a local PowerShell tab and selects it. autoRun false leaves the shell to start on
        /// first focus or input.
        /// </summary>
        public TerminalSession AddLocalTab(string title, bool elevated = false, bool autoRun = true)
        {
            var session = new TerminalSession(new LocalShell { Elevated = elevated }, false) { Title = title };
            Sessions.Add(session);
            TabSessions.SelectedItem = session;
            if (autoRun) session.Start();
            return session;
        }

        /// <summary>Adds a tab for a shell the caller has already started.</summary>
        public TerminalSession? AddShellTab(ITerminalShell shell, string title)
        {
            if (shell == null) return null;
            var session = new TerminalSession(shell, true) { Title = title };
            Sessions.Add(session);
            TabSessions.SelectedItem = session;
            return session;
        }

        public TerminalSession? FindSessionByTitle(string title)
            => Sessions.FirstOrDefault(s => s.Title == title);

        /// <summary>Text shown in the selected tab (a new "Output" tab if there is none).</summary>
        public void AppendText(string text, Brush? brush = null)
        {
            var session = SelectedSession ?? AddShellTab(new OutputOnlyShell(), "Output");
            session?.AppendLocal(text, brush);
        }

        /// <summary>
        /// Types the command and Enter into the main local tab (the first local PowerShell tab),
        /// opening one if none exists, and selects it.
        /// </summary>
        public void InjectCommand(string cmd)
        {
            var session = Sessions.FirstOrDefault(s => s.Shell is LocalShell && !s.IsEnded)
                          ?? AddLocalTab("PowerShell");
            TabSessions.SelectedItem = session;
            session.InjectInput(cmd + "\r");
        }

        public void AddToHistory(string cmd)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return;
            _history.Remove(cmd);
            _history.Add(cmd);
            if (_history.Count > MaxHistory) _history.RemoveAt(0);
        }

        /// <summary>All tabs' text, without ANSI sequences, for issue reports.</summary>
        public string GetTerminalLog()
            => string.Join(Environment.NewLine, Sessions.Select(s => $"===== {s.Title} ====={Environment.NewLine}{s.GetLog()}"));

        public void ShowSettingsMenu(FrameworkElement anchor)
        {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var clear = new MenuItem { Header = "Clear tab", IsEnabled = SelectedSession != null };
            clear.Click += (_, _) => SelectedSession?.Clear();
            menu.Items.Add(clear);

            var font = new MenuItem { Header = "Font size" };
            foreach (var size in new[] { 10.0, 11, 12, 14, 16, 18, 20 })
            {
                var item = new MenuItem { Header = size.ToString(), IsCheckable = true, IsChecked = Math.Abs(SettingsManager.Current.TerminalFontSize - size) < 0.1 };
                item.Click += (_, _) =>
                {
                    SettingsManager.Current.TerminalFontSize = size;
                    SettingsManager.Current.TerminalFontSizeIsUserSet = true;
                    SettingsManager.Save();
                    foreach (var s in Sessions) s.SetFontSize(size);
                };
                font.Items.Add(item);
            }
            menu.Items.Add(font);
            menu.IsOpen = true;
        }

        private void BtnNewTab_Click(object sender, RoutedEventArgs e) => AddLocalTab("PowerShell");

        private void BtnHistory_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            if (_history.Count == 0) menu.Items.Add(new MenuItem { Header = "(no commands yet)", IsEnabled = false });
            // Newest first; a pick is typed into the selected tab (or the main tab) without Enter.
            foreach (var cmd in Enumerable.Reverse(_history))
            {
                var item = new MenuItem { Header = cmd };
                item.Click += (_, _) =>
                {
                    var target = SelectedSession is { Shell: not OutputOnlyShell } s ? s
                        : Sessions.FirstOrDefault(x => x.Shell is LocalShell) ?? AddLocalTab("PowerShell");
                    TabSessions.SelectedItem = target;
                    target.InjectInput(cmd);
                    target.FocusTerminal();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e) => ShowSettingsMenu((FrameworkElement)sender);

        private void BtnCloseTab_Click(object sender, RoutedEventArgs e)
        {
            var s = SelectedSession;
            if (s == null) return;
            Sessions.Remove(s);
            s.Dispose();
        }

        /// <summary>
        /// Moves the selected tab into the last active detached window, or into a new one.
        /// </summary>
        private void BtnDetach_Click(object sender, RoutedEventArgs e)
        {
            var s = SelectedSession;
            if (s == null) return;
            Sessions.Remove(s);
            ReleaseView(s.View);
            if (LastFocusedDtw != null && LastFocusedDtw.TryGetTarget(out var dtw) && dtw.IsLoaded)
            {
                dtw.AddSession(s);
                dtw.Activate();
            }
            else
            {
                var win = new DetachedTerminalWindow(s) { Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow };
                win.Show();
            }
        }

        /// <summary>
        /// Takes a session view out of the tab content that hosted it, so another tab strip can
        /// host it at once.
        /// </summary>
        private static void ReleaseView(FrameworkElement view)
        {
            switch (view.Parent ?? VisualTreeHelper.GetParent(view))
            {
                case ContentControl cc: cc.Content = null; break;
                case ContentPresenter cp: cp.Content = null; break;
                case Decorator d: d.Child = null; break;
                case Panel p: p.Children.Remove(view); break;
            }
        }

        /// <summary>
        /// Opens the whole control in a TerminalWindow at the saved place and size; closing or
        /// docking back returns it to the element it came from.
        /// </summary>
        private void BtnPopOut_Click(object sender, RoutedEventArgs e)
        {
            if (IsPoppedOut || IsDetached) return;
            _dockParent = Parent as FrameworkElement;
            switch (Parent)
            {
                case Decorator d: d.Child = null; break;
                case Panel p: p.Children.Remove(this); break;
                case ContentControl cc: cc.Content = null; break;
            }

            var owner = Window.GetWindow(_dockParent) ?? Application.Current?.MainWindow;
            var win = new TerminalWindow { Owner = owner };
            var st = SettingsManager.Current;
            if (st.TerminalWindowWidth > 0) win.Width = st.TerminalWindowWidth;
            if (st.TerminalWindowHeight > 0) win.Height = st.TerminalWindowHeight;
            // 0 or NaN means no saved position: open near the parent.
            if (st.TerminalWindowX == 0 || double.IsNaN(st.TerminalWindowX) || double.IsNaN(st.TerminalWindowY))
            {
                win.WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            }
            else
            {
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Left = st.TerminalWindowX;
                win.Top = st.TerminalWindowY;
            }
            win.InjectTerminal(this);
            // Runs after the window's own Closed handler has released the control.
            win.Closed += (_, _) => DockBackToParent();
            win.Show();
        }

        private void DockBackToParent()
        {
            var target = _dockParent;
            _dockParent = null;
            if (Parent != null || target == null) return;
            switch (target)
            {
                case Decorator d when d.Child == null: d.Child = this; break;
                case Panel p: p.Children.Add(this); break;
                case ContentControl cc when cc.Content == null: cc.Content = this; break;
            }
        }

        private void BtnDockBack_Click(object sender, RoutedEventArgs e) => RequestDockBack?.Invoke();
    }
}
