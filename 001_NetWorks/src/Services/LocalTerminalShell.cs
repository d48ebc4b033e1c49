/*
 * Runs powershell.exe as a hidden child process with redirected standard streams and no
 * pseudo-console, so output arrives line by line and gets a "\n" appended before OutputReceived. A
 * single lock guards _cmdProcess across starting, stopping, writing and disposing; the writers
 * copy the StandardInput reference under the lock and write outside it. WriteAsync starts the
 * shell on demand, while WriteRawAsync drops its input when no process is running. An interrupt
 * kills the whole process tree, and Resize keeps the interface's empty default.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace NetWorks.Services
{
    public class LocalTerminalShell : ITerminalShell
    {
        public event Action<string>? OutputReceived;
        public event Action? ShellClosed;

        private Process? _cmdProcess;

        /// <summary>
        /// False both before the first start and once the process has exited, so StartAsync then
        /// creates a fresh process.
        /// </summary>
        public bool IsActive => _cmdProcess != null && !_cmdProcess.HasExited;

        public string Prompt { get; set; } = "C:\\NetWorks> ";

        private readonly object _lock = new();
        private string? _workingDir;

        public LocalTerminalShell(string? workingDir = null)
        {
            _workingDir = workingDir;
        }

        public void Configure(string host, string user, string pass)
        {
            // Local PowerShell doesn't need configuration
        }

        public Task<(bool ok, string error)> StartAsync(Func<string, bool, bool>? hostKeyCallback = null)
        {
            lock (_lock)
            {
                // Starting twice is harmless: while a process runs, this returns success without
                // spawning another.
                if (IsActive) return Task.FromResult((true, ""));

                // With no directory given, the shell starts in the application's base directory.
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoLogo -ExecutionPolicy RemoteSigned",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = _workingDir ?? AppDomain.CurrentDomain.BaseDirectory,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                // A requested directory that doesn't exist yet is created here, and any failure to
                // create it is ignored.
                if (!string.IsNullOrEmpty(_workingDir) && !Directory.Exists(_workingDir))
                {
                    try { Directory.CreateDirectory(_workingDir); } catch { }
                }

                // EnableRaisingEvents is needed for Exited to fire and raise ShellClosed.
                _cmdProcess?.Dispose();
                _cmdProcess = new Process
                {
                    StartInfo = psi,
                    EnableRaisingEvents = true
                };

                // Line-based reading strips line endings and reports null at end of stream; the
                // null is skipped and "\n" is restored for each line.
                _cmdProcess.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                        OutputReceived?.Invoke(e.Data + "\n");
                };

                // Standard error goes through the same event, so subscribers can't tell it apart
                // from standard output.
                _cmdProcess.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                        OutputReceived?.Invoke(e.Data + "\n");
                };

                _cmdProcess.Exited += (s, e) =>
                {
                    ShellClosed?.Invoke();
                };

                try
                {
                    // Start must come before BeginOutputReadLine and BeginErrorReadLine, since the
                    // redirected streams only exist once the process runs.
                    _cmdProcess.Start();
                    _cmdProcess.BeginOutputReadLine();
                    _cmdProcess.BeginErrorReadLine();
                    return Task.FromResult((true, ""));
                }
                catch (Exception ex)
                {
                    // The failure is also written into the output so that the view shows it.
                    OutputReceived?.Invoke($"[ERROR] Failed to start shell: {ex.Message}\n");
                    _cmdProcess.Dispose();
                    _cmdProcess = null;
                    return Task.FromResult((false, ex.Message));
                }
            }
        }

        public Task StopAsync()
        {
            lock (_lock)
            {
                try
                {
                    if (_cmdProcess != null && !_cmdProcess.HasExited)
                    {
                        // entireProcessTree also ends any commands the shell has spawned.
                        _cmdProcess.Kill(entireProcessTree: true);
                    }
                }
                catch { }
                // Clearing the field makes IsActive false, so the next WriteAsync starts a new
                // shell.
                _cmdProcess?.Dispose();
                _cmdProcess = null;
            }
            return Task.CompletedTask;
        }

        public async Task WriteAsync(string text)
        {
            if (!IsActive)
            {
                // The first typed line launches PowerShell if no shell is running.
                await StartAsync();
            }

            StreamWriter? writer = null;
            lock (_lock)
            {
                // Checked again under the lock, since StopAsync may have cleared the process after
                // the IsActive check.
                if (_cmdProcess != null && !_cmdProcess.HasExited)
                    writer = _cmdProcess.StandardInput;
            }
            if (writer != null)
                await writer.WriteLineAsync(text);
        }

        public async Task WriteRawAsync(string sequence)
        {
            // Raw input never starts a shell, so with no process it is dropped.
            if (!IsActive) return;
            StreamWriter? writer = null;
            lock (_lock)
            {
                if (_cmdProcess != null && !_cmdProcess.HasExited)
                    writer = _cmdProcess.StandardInput;
            }
            if (writer != null)
                await writer.WriteAsync(sequence);
        }

        public Task SendInterruptAsync()
        {
            // No signal reaches the running pipeline; this kills the shell and its children, and
            // the next WriteAsync starts a new one.
            return StopAsync();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed;
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                lock (_lock)
                {
                    try
                    {
                        if (_cmdProcess != null && !_cmdProcess.HasExited)
                            _cmdProcess.Kill(entireProcessTree: true);
                    }
                    catch { }
                    // This also releases the Process object.
                    _cmdProcess?.Dispose();
                    _cmdProcess = null;
                }
            }
            _disposed = true;
        }
    }
}
