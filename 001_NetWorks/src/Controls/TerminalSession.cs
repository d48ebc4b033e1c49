/*
 * One terminal tab: a shell and the view that shows it. Shell output is rendered through
 * AnsiParser into a read-only RichTextBox on the dispatcher, and complete lines of interactive
 * output are fed to TerminalService.GlobalOutputReceived. Keys typed into the view go to the shell
 * as VT input; the viewport size in character cells is forwarded as Resize. A session built with
 * started = false starts its shell itself, when its view first loads or input first arrives; input
 * given before the shell is active is queued and sent once it is.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NetWorks.Helpers;
using NetWorks.Services;

namespace NetWorks.Controls
{
    public class TerminalSession : INotifyPropertyChanged, IDisposable
    {
        private readonly Dispatcher _dispatcher;
        private readonly RichTextBox _box;
        private readonly Paragraph _paragraph = new();
        private readonly TerminalTheme _theme = new() { BaseBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)) };
        private readonly Queue<string> _pendingInput = new();
        private readonly object _pendingLock = new();
        private readonly StringBuilder _lineBuffer = new();
        private readonly StringBuilder _log = new();
        private const int MaxLogChars = 200_000;
        private bool _started;
        private bool _starting;
        private bool _disposed;
        private string _title = "Terminal";

        public event PropertyChangedEventHandler? PropertyChanged;

        public ITerminalShell Shell { get; }

        /// <summary>The element shown as the tab's content.</summary>
        public FrameworkElement View => _box;

        public string Title
        {
            get => _title;
            set { _title = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title))); }
        }

        public bool IsEnded { get; private set; }

        /// <summary>
        /// started = true: the caller has already called StartAsync (AddShellTab). false: the
        /// session starts the shell on first load of its view or on first input.
        /// </summary>
        public TerminalSession(ITerminalShell shell, bool started)
        {
            Shell = shell;
            _started = started;
            _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

            _box = new RichTextBox
            {
                IsReadOnly = true,
                IsReadOnlyCaretVisible = true,
                AcceptsTab = true,
                Background = new SolidColorBrush(Color.FromRgb(0x0C, 0x0C, 0x0C)),
                Foreground = _theme.BaseBrush,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
                FontSize = FontSizeSetting(),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Document = new FlowDocument(_paragraph) { PagePadding = new Thickness(4) },
            };
            _box.Document.PageWidth = 10000;
            _box.PreviewKeyDown += Box_PreviewKeyDown;
            _box.PreviewTextInput += Box_PreviewTextInput;
            _box.SizeChanged += (_, _) => ForwardSize();
            _box.Loaded += (_, _) => { EnsureStarted(); ForwardSize(); };
            _box.GotKeyboardFocus += (_, _) => EnsureStarted();

            shell.OutputReceived += OnShellOutput;
            shell.ShellClosed += OnShellClosed;

            if (started && !shell.IsActive) _ = FlushWhenActiveAsync();
        }

        private static double FontSizeSetting()
        {
            try { return SettingsManager.Current.TerminalFontSize > 0 ? SettingsManager.Current.TerminalFontSize : 12; }
            catch { return 12; }
        }

        public void SetFontSize(double size)
        {
            _box.FontSize = size;
            ForwardSize();
        }

        /// <summary>Starts the shell once, unless the caller already did.</summary>
        public void Start() => EnsureStarted();

        private void EnsureStarted()
        {
            if (_started || _starting || _disposed) return;
            _starting = true;
            _ = StartShellAsync();
        }

        private async Task StartShellAsync()
        {
            var host = (Shell as SshShell)?.Host ?? "";
            Func<string, bool, bool> hostKeyCallback = (fp, mismatch) =>
                _dispatcher.Invoke(() => ThemedDialog.ShowSshHostKeyConfirm(host, fp, mismatch));
            ForwardSize();
            (bool ok, string error) result;
            try { result = await Shell.StartAsync(hostKeyCallback); }
            catch (Exception ex) { result = (false, ex.Message); }
            _started = true;
            _starting = false;
            if (!result.ok)
            {
                AppendLocal($"[Failed to start: {result.error}]\r\n", _theme.CriticalBrush);
                return;
            }
            ForwardSize();
            FlushPending();
        }

        /// <summary>
        /// For shells started by the caller without awaiting (PowerStore's LocalShell): waits up to
        /// 30 s for IsActive, then sends what was queued.
        /// </summary>
        private async Task FlushWhenActiveAsync()
        {
            for (int i = 0; i < 300 && !_disposed && !Shell.IsActive; i++)
                await Task.Delay(100);
            FlushPending();
        }

        private void FlushPending()
        {
            while (true)
            {
                string text;
                lock (_pendingLock)
                {
                    if (_pendingInput.Count == 0 || !Shell.IsActive) return;
                    text = _pendingInput.Dequeue();
                }
                _ = Shell.WriteRawAsync(text);
            }
        }

        /// <summary>Sends raw text to the shell, queued until the shell is active.</summary>
        public void InjectInput(string text)
        {
            if (_disposed || string.IsNullOrEmpty(text)) return;
            lock (_pendingLock)
            {
                if (Shell.IsActive && _pendingInput.Count == 0)
                {
                    _ = Shell.WriteRawAsync(text);
                    return;
                }
                _pendingInput.Enqueue(text);
            }
            if (!_started) EnsureStarted();
            else if (!Shell.IsActive) _ = FlushWhenActiveAsync();
            else FlushPending();
        }

        public void FocusTerminal()
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                _box.Focus();
                Keyboard.Focus(_box);
            }), DispatcherPriority.Input);
        }

        public void Clear()
        {
            _dispatcher.BeginInvoke(new Action(() => _paragraph.Inlines.Clear()));
        }

        /// <summary>The session's text so far, without ANSI sequences (last 200,000 characters).</summary>
        public string GetLog()
        {
            lock (_log) return _log.ToString();
        }

        /// <summary>Shows text in this tab without sending it to the shell or the global feed.</summary>
        public void AppendLocal(string text, Brush? brush = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            AddToLog(text);
            Render(text, brush);
        }

        private void OnShellOutput(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            AddToLog(text);
            if (Shell is not OutputOnlyShell) FeedGlobal(text);
            Render(text, null);
        }

        private void AddToLog(string text)
        {
            lock (_log)
            {
                _log.Append(AnsiParser.StripAnsi(text));
                if (_log.Length > MaxLogChars) _log.Remove(0, _log.Length - MaxLogChars);
            }
        }

        /// <summary>
        /// Buffers output into lines; each complete line, stripped of ANSI and CR, is raised on
        /// TerminalService. A partial line waits for the rest.
        /// </summary>
        private void FeedGlobal(string text)
        {
            List<string> lines = new();
            lock (_lineBuffer)
            {
                _lineBuffer.Append(text);
                var all = _lineBuffer.ToString();
                int start = 0, nl;
                while ((nl = all.IndexOf('\n', start)) >= 0)
                {
                    lines.Add(AnsiParser.StripAnsi(all.Substring(start, nl - start)).Trim('\r'));
                    start = nl + 1;
                }
                _lineBuffer.Clear();
                _lineBuffer.Append(all, start, all.Length - start);
            }
            foreach (var line in lines)
            {
                try { TerminalService.RaiseGlobalOutput(line); } catch { }
            }
        }

        private void Render(string text, Brush? brush)
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                var theme = brush == null ? _theme : new TerminalTheme
                {
                    BaseBrush = brush, SuccessBrush = _theme.SuccessBrush, CriticalBrush = _theme.CriticalBrush,
                    AccentBrush = _theme.AccentBrush, CyanBrush = _theme.CyanBrush, SpecialBrush = _theme.SpecialBrush,
                };
                AnsiParser.Parse(text, _paragraph, theme);
                _box.ScrollToEnd();
            }));
        }

        private void OnShellClosed()
        {
            IsEnded = true;
            AppendLocal("\r\n[Session ended]\r\n", Brushes.Gray);
        }

        /// <summary>
        /// Measures one character cell of the view's font and tells the shell how many columns and
        /// rows fit.
        /// </summary>
        private void ForwardSize()
        {
            if (!_dispatcher.CheckAccess()) { _dispatcher.BeginInvoke(new Action(ForwardSize)); return; }
            if (_box.ActualWidth <= 0 || _box.ActualHeight <= 0) return;
            var ft = new FormattedText("W", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(_box.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                _box.FontSize, Brushes.White, VisualTreeHelper.GetDpi(_box).PixelsPerDip);
            int cols = (int)((_box.ActualWidth - 30) / Math.Max(1, ft.WidthIncludingTrailingWhitespace));
            int rows = (int)((_box.ActualHeight - 8) / Math.Max(1, ft.Height));
            try { Shell.Resize(Math.Max(20, cols), Math.Max(5, rows)); } catch { }
        }

        private void Box_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text)) return;
            // Control characters arrive through PreviewKeyDown.
            if (e.Text.Length == 1 && char.IsControl(e.Text[0])) { e.Handled = true; return; }
            SendKeys(e.Text);
            e.Handled = true;
        }

        private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            if (ctrl && key == Key.C)
            {
                // Copy when text is selected, otherwise interrupt.
                if (!_box.Selection.IsEmpty) return;
                EnsureStarted();
                _ = Shell.SendInterruptAsync();
                e.Handled = true;
                return;
            }
            if (ctrl && key == Key.V)
            {
                if (Clipboard.ContainsText()) SendKeys(Clipboard.GetText().Replace("\r\n", "\r").Replace('\n', '\r'));
                e.Handled = true;
                return;
            }
            if (ctrl && key == Key.A) return;

            string? seq = key switch
            {
                Key.Enter => "\r",
                Key.Back => "\x7f",
                Key.Tab => "\t",
                Key.Escape => "\x1b",
                Key.Up => "\x1b[A",
                Key.Down => "\x1b[B",
                Key.Right => "\x1b[C",
                Key.Left => "\x1b[D",
                Key.Home => "\x1b[H",
                Key.End => "\x1b[F",
                Key.Delete => "\x1b[3~",
                Key.Insert => "\x1b[2~",
                Key.PageUp => "\x1b[5~",
                Key.PageDown => "\x1b[6~",
                _ => null,
            };
            if (seq == null && ctrl && key >= Key.A && key <= Key.Z)
            {
                // Ctrl+letter is the matching control character: Ctrl+D gives 0x04.
                seq = ((char)(key - Key.A + 1)).ToString();
            }
            if (seq == null) return;
            SendKeys(seq);
            e.Handled = true;
        }

        private void SendKeys(string seq)
        {
            if (Shell is OutputOnlyShell) return;
            InjectInput(seq);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Shell.OutputReceived -= OnShellOutput;
            Shell.ShellClosed -= OnShellClosed;
            var shell = Shell;
            _ = Task.Run(async () =>
            {
                try { await shell.StopAsync(); } catch { }
                try { shell.Dispose(); } catch { }
            });
        }
    }
}
