/*
 * Hosts terminal sessions split off from the main window inside a borderless window with its own
 * title bar. The constructor docks the first session, then restores the saved position and
 * size from SettingsManager before the window is shown, wires LocationChanged and SizeChanged to store them again
 * while the window is in Normal state, and SourceInitialized to hook the native message loop. The
 * title-bar double-click, the maximize button and the system maximize and restore commands all end
 * in ToggleMaximize, whose timestamp field keeps two requests within 250 ms from cancelling each
 * other out. Activation sets UnifiedTerminalControl.LastFocusedDtw to this window, and closing
 * clears it again and ends the window's sessions.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using NetWorks.Controls;
using NetWorks.Helpers;

namespace NetWorks.Views
{
    public partial class DetachedTerminalWindow : Window
    {
        public UnifiedTerminalControl Terminal => InnerTerminal;
        /// <summary>
        /// Starting at MinValue makes the first gap huge, so the first toggle always passes the 250
        /// ms check.
        /// </summary>
        private DateTime _lastMaximizeToggle = DateTime.MinValue;

        public DetachedTerminalWindow(TerminalSession initialSession)
        {
            InitializeComponent();
            InnerTerminal.Sessions.Add(initialSession);
            InnerTerminal.TabSessions.SelectedItem = initialSession;
            InnerTerminal.SetDetachedMode(true);

            // Restore persisted position/size or center on parent, before Show reads them
            {
                // NaN in either coordinate means no position was stored, so the window centers on
                // its owner; both must be real numbers before they are used.
                if (double.IsNaN(SettingsManager.Current.DetachedTerminalWindowX) || double.IsNaN(SettingsManager.Current.DetachedTerminalWindowY))
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = SettingsManager.Current.DetachedTerminalWindowX;
                    Top  = SettingsManager.Current.DetachedTerminalWindowY;
                }
                // Size is applied in both branches, even when the position falls back to
                // centering.
                Width  = SettingsManager.Current.DetachedTerminalWindowWidth;
                Height = SettingsManager.Current.DetachedTerminalWindowHeight;
            }

            this.LocationChanged += (_, _) =>
            {
                // Only Normal-state bounds are stored, so maximized or minimized geometry never
                // replaces the size and place the window restores to.
                if (WindowState == WindowState.Normal)
                {
                    SettingsManager.Current.DetachedTerminalWindowX = Left;
                    SettingsManager.Current.DetachedTerminalWindowY = Top;
                    SettingsManager.Save();
                }
            };

            this.SizeChanged += (_, _) =>
            {
                if (WindowState == WindowState.Normal)
                {
                    SettingsManager.Current.DetachedTerminalWindowWidth  = Width;
                    SettingsManager.Current.DetachedTerminalWindowHeight = Height;
                    SettingsManager.Save();
                }
                // This runs in every state, because maximizing and restoring also raise
                // SizeChanged and the glyph must follow them.
                UpdateMaximizeIcon();
            };

            // Intercept native Windows SysCommand.SC_MAXIMIZE (0xF030) and SC_RESTORE (0xF120) messages
            // so that system maximize and restore go through ToggleMaximize.
            this.SourceInitialized += (_, _) =>
            {
                // The hook needs the native handle, which exists only from SourceInitialized on;
                // the null-conditional skips the hook if no HwndSource is found.
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
            };
        }

        /// <summary>Dock a terminal session from the main window's detach flow.</summary>
        public void AddSession(TerminalSession session)
        {
            // Adding the session and then selecting it brings the new tab to the front before it
            // takes keyboard focus.
            InnerTerminal.Sessions.Add(session);
            InnerTerminal.TabSessions.SelectedItem = session;
            session.FocusTerminal();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // A weak reference lets the static field point at this window without keeping it alive
            // after it closes.
            UnifiedTerminalControl.LastFocusedDtw = new System.WeakReference<DetachedTerminalWindow>(this);
        }

        // Unified maximize helper.
        private void ToggleMaximize()
        {
            // Debounce: if a window maximize was already toggled within 250ms (e.g. WndProc hook
            // just handled it), skip this call entirely to prevent double-toggle.
            if ((DateTime.UtcNow - _lastMaximizeToggle).TotalMilliseconds < 250) return;
            _lastMaximizeToggle = DateTime.UtcNow;
            // From Minimized this also goes to Maximized, because any state other than Maximized
            // maps to Maximized.
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        // WndProc hook: intercept Windows SysCommand.SC_MAXIMIZE and SC_RESTORE and route them
        // through ToggleMaximize() instead of letting Windows apply them.
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_SYSCOMMAND = 0x0112;
            const int SC_MAXIMIZE   = 0xF030;
            const int SC_RESTORE    = 0xF120;

            if (msg == WM_SYSCOMMAND)
            {
                // The low four bits of wParam carry extra system data, so they are masked off; for
                // example 0xF032 & 0xFFF0 gives 0xF030, which matches SC_MAXIMIZE.
                int cmd = wParam.ToInt32() & 0xFFF0;
                // SC_RESTORE while minimized is left to Windows so a taskbar restore works as
                // usual; only restore from maximized or normal state is rerouted.
                if (cmd == SC_MAXIMIZE || (cmd == SC_RESTORE && WindowState != WindowState.Minimized))
                {
                    // Setting handled stops Windows from applying the command itself, and the
                    // toggle runs later on the dispatcher.
                    Dispatcher.BeginInvoke(new Action(ToggleMaximize)); // defer until after OS loop completes
                    handled = true;
                }
            }

            return IntPtr.Zero;
        }

        private void UpdateMaximizeIcon()
        {
            // The first glyph is shown while maximized and the second otherwise.
            TxtMaximize.Text = WindowState == WindowState.Maximized ? "❐" : "☐";
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles maximize; a single press starts DragMove, which needs the
            // left button held down, as it is in this handler.
            if (e.ClickCount == 2)
                ToggleMaximize();
            else
                DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState.Minimized;

        private void BtnMaximize_Click(object sender, RoutedEventArgs e) => ToggleMaximize();

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The field is cleared only when it still targets this window, so closing another
            // detached window leaves the last-focused one in place.
            if (UnifiedTerminalControl.LastFocusedDtw != null
                && UnifiedTerminalControl.LastFocusedDtw.TryGetTarget(out var dtw)
                && dtw == this)
            {
                UnifiedTerminalControl.LastFocusedDtw = null;
            }

            // The tabs end with the window; nothing else could reach their shells afterwards.
            foreach (var session in InnerTerminal.Sessions) session.Dispose();
        }
    }
}
