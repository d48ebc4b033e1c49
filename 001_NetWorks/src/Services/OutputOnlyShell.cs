/*
 * A shell with no process behind it, for the ping and MTR console tabs. Append turns the text into
 * whole lines of output (callers pass process lines without their newline, so a missing one is
 * added), wrapped in a 24-bit SGR colour when a solid brush is given, so the session renders it
 * through AnsiParser like any other shell output. Input is ignored; the shell is active from
 * construction until it is stopped or disposed.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;

namespace NetWorks.Services
{
    public class OutputOnlyShell : ITerminalShell
    {
        private bool _active = true;

        public event Action<string>? OutputReceived;
        public event Action? ShellClosed;

        public bool IsActive => _active;

        public string Prompt { get; set; } = "";

        public void Append(string text, Brush? color = null)
        {
            if (!_active || string.IsNullOrEmpty(text)) return;
            if (!text.EndsWith('\n')) text += "\n";
            OutputReceived?.Invoke(color is SolidColorBrush b ? Colorize(text, b.Color.R, b.Color.G, b.Color.B) : text);
        }

        /// <summary>
        /// Wraps each line in its own colour sequence, because the renderer starts every chunk in
        /// the base colour: "a\nb" in red gives ESC[38;2;255;0;0ma ESC[39m\n ESC[38;2;255;0;0mb ESC[39m.
        /// </summary>
        internal static string Colorize(string text, byte r, byte g, byte b)
        {
            var sgr = $"\x1b[38;2;{r};{g};{b}m";
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // A trailing CR stays outside the colour, or the renderer would read "\r ESC" as a
                // line rewrite.
                var line = lines[i];
                var cr = line.EndsWith('\r') ? "\r" : "";
                var body = line.Substring(0, line.Length - cr.Length);
                if (body.Length > 0) lines[i] = sgr + body + "\x1b[39m" + cr;
            }
            return string.Join("\n", lines);
        }

        public Task<(bool ok, string error)> StartAsync(Func<string, bool, bool>? hostKeyCallback = null)
            => Task.FromResult((true, ""));

        public Task StopAsync()
        {
            if (_active)
            {
                _active = false;
                ShellClosed?.Invoke();
            }
            return Task.CompletedTask;
        }

        public Task WriteAsync(string text) => Task.CompletedTask;
        public Task WriteRawAsync(string sequence) => Task.CompletedTask;
        public Task SendInterruptAsync() => Task.CompletedTask;

        public void Dispose() => _active = false;
    }
}
