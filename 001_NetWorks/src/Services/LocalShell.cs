/*
 * StartAsync picks an executable and a working directory and spawns the PTY at the size Resize
 * last stored. It then starts a background read loop that decodes UTF-8 and raises OutputReceived,
 * while the PTY's exit event clears the active flag and raises ShellClosed. The input methods
 * write bytes straight to the PTY writer stream and flush each write. StopAsync and Dispose share
 * one teardown: they cancel the read loop, release the connection and null the field, so later
 * input calls only log and return. Resize may be called before StartAsync, because its stored size
 * is what the spawn uses.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NetWorks.Helpers;
using Porta.Pty;

namespace NetWorks.Services
{
    // Local PTY-backed PowerShell shell.
    //
    // Uses Porta.Pty to host powershell.exe inside a real Windows PseudoConsole. That
    // changes how input/output flows: keystrokes are written as raw bytes to the PTY
    // input pipe (no TerminalInput gate, no line editing, no local echo), and everything
    // comes back as VT/ANSI escapes which TerminalView parses for colours, cursor
    // movement, and screen clearing.
    public class LocalShell : ITerminalShell
    {
        // Null once stopped / disposed. Every method that dereferences this reads it into a
        // local (or null-checks it) once, so a concurrent StopAsync/Dispose — the auto-reset
        // path and a manual reset can both land from the UI thread — turns the next use into
        // a silent no-op instead of a NullReferenceException escaping a `_ = Task.Run(...)`.
        private IPtyConnection? _pty;
        /// <summary>
        /// StartAsync creates a new one on each start, and StopAsync and Dispose cancel it to end
        /// ReadLoopAsync.
        /// </summary>
        private CancellationTokenSource? _readCts;
        /// <summary>
        /// Set only after a successful spawn and cleared on exit, stop or dispose; IsActive also
        /// requires a live _pty.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// Keeps Dispose(bool) from running its teardown twice.
        /// </summary>
        private bool _disposed;

        public event Action<string>? OutputReceived;
        public event Action? ShellClosed;

        public bool IsActive => _isActive && _pty != null;

        /// <summary>
        /// Used only if the directory exists at start time; otherwise StartAsync spawns in the user
        /// profile.
        /// </summary>
        public string WorkingDirectory { get; set; } =
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public string Prompt { get; set; } = "PowerShell";

        // The most recent terminal viewport size reported by TerminalView, in character
        // cells. Defaults are a sane guess until the first Resize arrives.
        private int _cols = 120;
        private int _rows = 40;

        // When true the shell is spawned via PtyProvider.SpawnAsync, which goes through
        // Porta.Pty.Win.Interop.ImpersonationHelper.RunAsUser: CreateProcessAsUserW on
        // the interactive session's primary token deliberately drops any "Run as
        // Administrator" elevation. Pipes still connect (explicit handle inheritance,
        // no console allocation), so the embedded shell stays usable — it's the
        // separate-window shell that inherits elevation, by design in TerminalView.
        public bool Elevated { get; set; }

        // Resolves the best available PowerShell executable to launch the embedded
        // terminal shell. Per-user MSI installs are invisible to an elevated launcher, so
        // fall back to System32 Windows PowerShell 5.1 (shipped with Windows).
        public static string? FindPowerShell7()
        {
            // Checked in order, a machine-wide install under Program Files first and then the
            // per-user app execution alias; the first existing file wins, and null makes the
            // caller fall back to Windows PowerShell.
            var candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe"),
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "WindowsApps", "pwsh.exe"),
            };
            foreach (var c in candidates)
                if (File.Exists(c)) return c;
            return null;
        }

        public async Task<(bool ok, string error)> StartAsync(
            Func<string, bool, bool>? hostKeyCallback = null)
        {
            try
            {
                // The PowerShell 7 search only runs when the setting asks for it, and a null from
                // either branch falls through to powershell.exe under the System folder.
                var app = (SettingsManager.Current.PreferPowerShell7
                           ? FindPowerShell7() : null)
                          ?? Path.Combine(Environment.GetFolderPath(
                              Environment.SpecialFolder.System),
                              "WindowsPowerShell", "v1.0", "powershell.exe");

                var cwd = Directory.Exists(WorkingDirectory)
                    ? WorkingDirectory
                    : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                // The two argument sets differ only by -NoProfile, which the Elevated spawn path
                // adds so that no profile script is loaded.
                var commandLine = Elevated
                    ? new[] { "-NoLogo", "-NoExit", "-NoProfile", "-ExecutionPolicy", "RemoteSigned" }
                    : new[] { "-NoLogo", "-NoExit", "-ExecutionPolicy", "RemoteSigned" };

                // ConPTY buffers a burst of escape sequences at its spawn dimensions and
                // each subsequent resize reflows/rewrites that buffer, producing garbage.
                // Spawn directly at the viewport's measured size (captured before the async
                // gap so a resize arriving while we spawn isn't clobbered), then issue a
                // belt-and-braces resize in case the viewport changed during spawn.
                var spawnCols = _cols;
                var spawnRows = _rows;

                // Kept in a local as well as in _pty, so the exit handler and the read loop stay
                // bound to this connection even after StopAsync nulls the field.
                IPtyConnection pty;
                if (Elevated)
                {
                    pty = await PtyProvider.SpawnAsync(new PtyOptions
                    {
                        Name = "NetWorks Terminal",
                        Cols = spawnCols,
                        Rows = spawnRows,
                        Cwd = cwd,
                        App = app,
                        CommandLine = commandLine,
                        VerbatimCommandLine = false
                    }, CancellationToken.None);
                    // Assigned in both branches before the size check below, which dereferences
                    // _pty.
                    _pty = pty;
                }
                else
                {
                    // NetWorks started elevated (run-as-admin makes its High integrity
                    // level inheritable to children) — strip it via the unelevated
                    // desktop shell's token before spawning, so the embedded shell
                    // doesn't run elevated.
                    pty = await Task.Run(() => DeElevatedPtyConnection.Create(
                        app, commandLine, cwd, spawnCols, spawnRows));
                    _pty = pty;
                }

                // Example: the spawn used 120x40 and a Resize to 100x30 arrived during the await,
                // so the fields now differ and the PTY is resized to 100x30.
                if (spawnCols != _cols || spawnRows != _rows)
                {
                    try { _pty.Resize(_cols, _rows); }
                    catch { /* best effort */ }
                }

                // Reached only after the spawn succeeds, so a failed start leaves IsActive false.
                _isActive = true;

                // Exit clears the flag but leaves _pty set, so StopAsync or Dispose is still
                // needed to release the connection. A shell that exited before the handler was
                // attached is caught by the check below; the guard raises ShellClosed only once.
                var exitHandled = 0;
                void OnExited()
                {
                    if (Interlocked.Exchange(ref exitHandled, 1) != 0) return;
                    _isActive = false;
                    ShellClosed?.Invoke();
                }
                pty.ProcessExited += (_, _) => OnExited();
                if (pty.WaitForExit(0))
                    OnExited();

                _readCts = new CancellationTokenSource();
                // Fire-and-forget: the loop ends on cancellation, at end of stream, or when the
                // stream is disposed or broken, and it swallows each of those exceptions.
                _ = Task.Run(() => ReadLoopAsync(pty, _readCts.Token));

                return (true, "");
            }
            catch (Exception ex)
            {
                // Any spawn failure, such as a missing executable, is returned as its message
                // instead of being thrown.
                return (false, ex.Message);
            }
        }

        private async Task ReadLoopAsync(IPtyConnection pty, CancellationToken token)
        {
            // UTF-8 decoding via the incremental Decoder so multi-byte sequences split
            // across read boundaries (powershell prompt glyphs, em-dashes, etc.) don't
            // turn into U+FFFD on either side.
            var buffer = new byte[4096];
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[4096];
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var n = await pty.ReaderStream.ReadAsync(buffer.AsMemory(), token);
                    // A zero-byte read means the PTY output has ended, which ends the loop.
                    if (n <= 0) break;
                    // flush: false keeps an incomplete trailing sequence inside the decoder; e.g.
                    // if a read ends after the first two of an em-dash's three bytes, those bytes
                    // yield no chars yet and complete on the next read, so charCount can be 0 and
                    // nothing is raised.
                    int charCount = decoder.GetChars(buffer, 0, n, chars, 0, flush: false);
                    if (charCount > 0)
                        OutputReceived?.Invoke(new string(chars, 0, charCount));
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (IOException) { }
        }

        public Task StopAsync()
        {
            // Unlike Dispose, this kills the process before disposing the PTY, and it leaves
            // _disposed unset, so StartAsync can run again on the same instance.
            _isActive = false;
            try { _readCts?.Cancel(); } catch { }
            try { _pty?.Kill(); } catch { }
            try { _pty?.Dispose(); } catch { }
            // With the field null, later WriteAsync, WriteRawAsync and SendInterruptAsync calls
            // log and return.
            _pty = null;
            return Task.CompletedTask;
        }

        public async Task WriteAsync(string text)
        {
            // Atomic read: a concurrent StopAsync/Dispose can null _pty mid-call.
            var pty = _pty;
            if (pty == null) { LogNoOp(nameof(WriteAsync)); return; }
            try
            {
                // ConPTY in non-VT-input mode only translates CR to Enter — LF stays as
                // literal Ctrl+J which readline ignores. Send CR for Enter.
                var bytes = Encoding.UTF8.GetBytes(text + "\r");
                // Embedded newlines are sent as they are, and only one CR is appended at the end;
                // e.g. "dir" goes out as the bytes d, i, r, 0x0D.
                await pty.WriterStream.WriteAsync(bytes.AsMemory());
                await pty.WriterStream.FlushAsync();
            }
            catch (ObjectDisposedException) { }
            catch (IOException) { }
        }

        public async Task WriteRawAsync(string sequence)
        {
            var pty = _pty;
            if (pty == null) { LogNoOp(nameof(WriteRawAsync)); return; }
            try
            {
                // No CR is appended, so escape sequences such as arrow keys reach the PTY
                // unchanged.
                var bytes = Encoding.UTF8.GetBytes(sequence);
                await pty.WriterStream.WriteAsync(bytes.AsMemory());
                await pty.WriterStream.FlushAsync();
            }
            catch (ObjectDisposedException) { }
            catch (IOException) { }
        }

        public async Task SendInterruptAsync()
        {
            var pty = _pty;
            if (pty == null) { LogNoOp(nameof(SendInterruptAsync)); return; }
            try
            {
                // Send ^C twice in one write so the running pipeline or the current
                // line is cancelled. After a 50ms pause, follow with a bare CR to clear
                // the cancelled prompt (harmless when the prompt is already idle — just
                // produces an extra blank prompt).
                var ctrlC = new byte[] { 0x03, 0x03 };
                await pty.WriterStream.WriteAsync(ctrlC.AsMemory());
                await pty.WriterStream.FlushAsync();
                await Task.Delay(50);
                var cr = Encoding.UTF8.GetBytes("\r");
                await pty.WriterStream.WriteAsync(cr.AsMemory());
                await pty.WriterStream.FlushAsync();
            }
            catch (ObjectDisposedException) { }
            catch (IOException) { }
        }

        // No-op calls are the prime suspect for a frozen/blank embedded terminal —
        // TerminalView's buffered keystrokes went nowhere because:
        //   a) the auto-reset leg stopped us, tore down the PTY, and respawned us
        //   b) PtyProvider.SpawnAsync silently failed somewhere upstream
        private static void LogNoOp(string caller) =>
            _ = LogService.Instance.WriteLogAsync(
                $"LocalShell.{caller}: no-op, _pty is null (shell not started or already stopped)",
                LogLevel.DEBUG);

        // TerminalView calls this when its viewport size changes. Forwarding it to the PTY
        // is what makes PSReadLine wrap, scroll, and right-align based on the real width
        // instead of its initial 80-column guess.
        public void Resize(int cols, int rows)
        {
            // Stored even when no PTY exists yet, so a size reported before StartAsync becomes the
            // spawn size.
            _cols = cols;
            _rows = rows;
            try { _pty?.Resize(cols, rows); }
            catch { /* pty already exited */ }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                // Unlike StopAsync this does not call Kill; it only cancels the reader and
                // disposes the connection.
                _isActive = false;
                try { _readCts?.Cancel(); } catch { }
                try { _pty?.Dispose(); } catch { }
                _pty = null;
            }
            _disposed = true;
        }
    }
}
