/*
 * Borderless pop-out window that hosts the shared terminal, with its own title bar, drag,
 * minimize, maximize and close. A window-procedure hook sends system maximize and restore commands
 * through the same debounced toggle as the title bar and button, and reports the custom maximize
 * button to Windows as the real one during hit-testing. While the window is in its normal state,
 * every move or resize is written to the settings and saved. InjectTerminal marks the terminal
 * popped out and hosts it; closing the window clears the flag and empties the host.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using NetWorks.Controls;

namespace NetWorks.Views
{
    public partial class TerminalWindow : Window
    {
        private const int WM_NCHITTEST = 0x0084;
        private const int HTMAXBUTTON = 9;
        public event Action? RequestPopIn;
        /// <summary>
        /// Time of the last accepted toggle, used to drop repeats within 250 ms.
        /// </summary>
        private DateTime _lastMaximizeToggle = DateTime.MinValue;

        public TerminalWindow()
        {
            InitializeComponent();
            this.LocationChanged += TerminalWindow_LocationChanged;
            this.SizeChanged += TerminalWindow_SizeChanged;
            this.SourceInitialized += TerminalWindow_SourceInitialized;
        }

        private void TerminalWindow_SourceInitialized(object? sender, EventArgs e)
        {
            // The window handle exists only once SourceInitialized fires, so the hook is attached
            // here and not in the constructor.
            var source = System.Windows.Interop.HwndSource.FromHwnd(
                new System.Windows.Interop.WindowInteropHelper(this).Handle);
            source?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Intercept system maximize/restore commands
            if (msg == 0x0112) // WM_SYSCOMMAND
            {
                // The system uses the low four bits of a command word, so they are masked off
                // before comparing.
                int command = wParam.ToInt32() & 0xFFF0;
                if ((command == 0xF030 /* SC_MAXIMIZE */ || command == 0xF120 /* SC_RESTORE */)
                    && this.WindowState != WindowState.Minimized)
                {
                    // The system command is swallowed and replaced by a deferred ToggleMaximize,
                    // so it obeys the same debounce as clicks.
                    this.Dispatcher.BeginInvoke(new Action(ToggleMaximize));
                    handled = true;
                    return IntPtr.Zero;
                }
            }

            if (msg == WM_NCHITTEST)
            {
                long packed = lParam.ToInt64();
                // The screen point is packed as two signed 16-bit words, x low and y high. The
                // short cast keeps negative coordinates on monitors left of or above the primary:
                // a low word of 0xFFF6 gives x = -10.
                int x = (short)(packed & 0xFFFF);
                int y = (short)((packed >> 16) & 0xFFFF);
                
                if (BtnMaximize != null && BtnMaximize.IsVisible)
                {
                    // Converts to button-local coordinates; a point inside the button's bounds is
                    // reported as the maximize button.
                    var pt = BtnMaximize.PointFromScreen(new Point(x, y));
                    if (pt.X >= 0 && pt.X <= BtnMaximize.ActualWidth &&
                        pt.Y >= 0 && pt.Y <= BtnMaximize.ActualHeight)
                    {
                        handled = true;
                        return new IntPtr(HTMAXBUTTON);
                    }
                }
            }
            // Other messages, and points outside the button, are left unhandled for default
            // processing.
            return IntPtr.Zero;
        }

        private void TerminalWindow_LocationChanged(object? sender, EventArgs e)
        {
            // Only normal-state bounds are stored, so maximized or minimized geometry never
            // overwrites the saved position. Settings are saved on every event, including each
            // step of a drag.
            if (this.WindowState == WindowState.Normal)
            {
                NetWorks.Helpers.SettingsManager.Current.TerminalWindowX = this.Left;
                NetWorks.Helpers.SettingsManager.Current.TerminalWindowY = this.Top;
                NetWorks.Helpers.SettingsManager.Save();
            }
        }

        private void TerminalWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (this.WindowState == WindowState.Normal)
            {
                NetWorks.Helpers.SettingsManager.Current.TerminalWindowWidth = this.Width;
                NetWorks.Helpers.SettingsManager.Current.TerminalWindowHeight = this.Height;
                NetWorks.Helpers.SettingsManager.Save();
            }
            // Maximizing and restoring change the size, so the icon is refreshed here.
            UpdateMaximizeIcon();
        }

        public Border Host => TerminalHost;

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
            }
            else if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Subscribers are told before Close. The Closed handler then releases the terminal if
            // it is still in the host.
            RequestPopIn?.Invoke();
            Close();
        }

        private void ToggleMaximize()
        {
            // The double-click, the button and the system command all arrive here. A call within
            // 250 ms of the last accepted one is ignored: a toggle at 0 ms and another at 100 ms
            // leave the window maximized.
            if ((DateTime.UtcNow - _lastMaximizeToggle).TotalMilliseconds < 250) return;
            _lastMaximizeToggle = DateTime.UtcNow;
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void UpdateMaximizeIcon()
        {
            if (BtnMaximizeIcon == null) return;
            BtnMaximizeIcon.Text = (WindowState == WindowState.Maximized)
                ? "2"  // restore icon
                : "1";  // maximize icon
        }

        public void InjectTerminal(UnifiedTerminalControl terminal)
        {
            // TerminalView checks this flag and leaves the terminal alone until the window closes.
            terminal.IsPoppedOut = true;
            TerminalHost.Child = terminal;
            
            terminal.RequestDockBack += OnTerminalRequestDockBack;
            this.Closed += TerminalWindow_Closed;
        }

        private void OnTerminalRequestDockBack()
        {
            this.Close();
        }

        private void TerminalWindow_Closed(object? sender, EventArgs e)
        {
            // Unsubscribes, clears the flag and empties the host, so the terminal has no parent
            // and can be mounted elsewhere.
            if (TerminalHost.Child is UnifiedTerminalControl terminal)
            {
                terminal.RequestDockBack -= OnTerminalRequestDockBack;
                terminal.IsPoppedOut = false;
                TerminalHost.Child = null;
            }
        }

        public void SetHistory(System.Collections.Generic.List<string> history)
        {
        }
    }
}
