/*
 * Runs one interactive SSH terminal. StartAsync signs in with the stored password, checks the
 * server key against the known-hosts store and opens an xterm shell stream. A background loop then
 * decodes the output as UTF-8 and raises OutputReceived until the stream ends, then raises
 * ShellClosed. The write and resize methods act on that stream only while IsActive holds.
 * StopAsync cancels the loop, sends exit, disconnects the client, closes the stream and then
 * disposes the client; Dispose releases whatever is left, the client first.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using NetWorks.Helpers;

namespace NetWorks.Services
{
    public class SshShell : ITerminalShell, IDisposable
    {
        private SshClient? _client;
        private ShellStream? _stream;
        private CancellationTokenSource? _cts;
        private readonly object _lock = new object();
        private string _host;
        private string _user;
        private string _pass;
        private bool _disposed;

        public string? Host => _host;
        public string? User => _user;
        public string? Password => _pass;
        public event Action<string>? OutputReceived;
        public event Action? ShellClosed;

        /// <summary>
        /// True only after a successful StartAsync and before StopAsync clears the fields; the
        /// write methods check it, so text written too early or too late is dropped silently.
        /// </summary>
        public bool IsActive => _client?.IsConnected == true && _stream != null && _stream.CanWrite;
        public string Prompt { get; set; } = "$ ";

        public SshShell(string host, string user, string pass)
        {
            _host = host;
            _user = user;
            _pass = pass;
        }

        /// <summary>
        /// The callback gets the colon-separated fingerprint and whether it differs from a stored
        /// one, and returns true to trust it; accepted keys are saved. Any failure sends its
        /// message both to OutputReceived and into the returned tuple.
        /// </summary>
        public async Task<(bool ok, string error)> StartAsync(Func<string, bool, bool>? hostKeyCallback = null)
        {
            try
            {
                var authMethods = new System.Collections.Generic.List<AuthenticationMethod>();
                var passwordAuth = new PasswordAuthenticationMethod(_user, _pass);
                authMethods.Add(passwordAuth);

                // Prompts that mention "Password", in any case, get the stored password, and other
                // prompts stay unanswered.
                var keyboardInteractiveAuth = new KeyboardInteractiveAuthenticationMethod(_user);
                keyboardInteractiveAuth.AuthenticationPrompt += (s, e) =>
                {
                    foreach (var prompt in e.Prompts)
                    {
                        if (prompt.Request.Contains("Password", StringComparison.OrdinalIgnoreCase))
                        {
                            prompt.Response = _pass;
                        }
                    }
                };
                authMethods.Add(keyboardInteractiveAuth);

                var connectionInfo = new ConnectionInfo(_host, _user, authMethods.ToArray());
                _client = new SshClient(connectionInfo);

                _client.HostKeyReceived += (s, e) =>
                {
                    // Bytes 0x1A and 0x2B become "1A-2B" and then "1A:2B", the form used in the
                    // known-hosts store.
                    var fingerprint = BitConverter.ToString(e.FingerPrint).Replace("-", ":", StringComparison.Ordinal);
                    // Every lookup and save uses port 22, the default port this ConnectionInfo
                    // constructor connects to.
                    var result = KnownHostsManager.VerifyHost(_host, 22, fingerprint);

                    if (result == KnownHostsManager.VerificationResult.Trusted)
                    {
                        e.CanTrust = true;
                    }
                    else
                    {
                        if (hostKeyCallback != null)
                        {
                            bool isMismatch = (result == KnownHostsManager.VerificationResult.Mismatch);
                            if (hostKeyCallback(fingerprint, isMismatch))
                            {
                                KnownHostsManager.TrustHost(_host, 22, fingerprint);
                                e.CanTrust = true;
                            }
                            else
                            {
                                e.CanTrust = false;
                            }
                        }
                        else
                        {
                            // Without a confirmation callback there's no way to ask
                            // the user. Fail closed for a *changed* key — auto-trusting
                            // here would silently overwrite an existing known_hosts entry
                            // and defeat the detection of a possible MITM. Only a key we
                            // don't already know gets trusted on first use.
                            string fp = BitConverter.ToString(e.FingerPrint).Replace("-", ":", StringComparison.Ordinal);
                            if (result == KnownHostsManager.VerificationResult.Mismatch)
                            {
                                _ = LogService.Instance.WriteLogAsync(
                                    $"SSH host key for {_host}:{22} changed and was rejected because no host-key callback is wired up for this connection. Fingerprint: {fp}",
                                    LogLevel.WARNING);
                                e.CanTrust = false;
                                return;
                            }
                            KnownHostsManager.TrustHost(_host, 22, fp);
                            e.CanTrust = true;
                        }
                    }
                };

                // Connect blocks, so it runs on the thread pool; the host key handler above fires
                // during it, and a rejected key makes it throw into the catch below.
                await Task.Run(() => _client.Connect());

                // Create shell stream with standard terminal parameters
                _stream = _client.CreateShellStream("xterm", 220, 50, 1000, 500, 8192);

                _cts = new CancellationTokenSource();
                var token = _cts.Token;

                _ = Task.Run(async () =>
                {
                    byte[] buffer = new byte[8192];
                    try
                    {
                        // The loop ends on cancellation, when the session stops being active, or
                        // when a read returns zero bytes; ShellClosed fires in the finally on
                        // every exit, read errors included.
                        while (!token.IsCancellationRequested && IsActive)
                        {
                            int count = await _stream.ReadAsync(buffer.AsMemory(), token);
                            if (count == 0) break;

                            string text = Encoding.UTF8.GetString(buffer, 0, count);
                            OutputReceived?.Invoke(text);

                        }
                    }
                    catch { /* Ignore shell read errors */ }
                    finally
                    {
                        ShellClosed?.Invoke();
                    }
                }, token);

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    try
                    {
                        _client?.Disconnect();
                        _client?.Dispose();
                    }
                    catch { }
                    _client = null;
                }
                OutputReceived?.Invoke($"[Error] SSH Connection failed: {ex.Message}\n");
                return (false, ex.Message);
            }
        }

        public async Task StopAsync()
        {
            // Cancelling first lets the read loop stop before the stream it reads is closed.
            if (_cts != null) await _cts.CancelAsync();
            await Task.Run(() =>
            {
                lock (_lock)
                {
                    // The stream and the client are closed in separate try blocks, so a failure on
                    // the stream still lets the client disconnect.
                    try
                    {
                        // Use "exit" to terminate both shell and client
                        _stream?.Write("exit\n");
                        // Disconnect before closing the stream: ShellStream.Dispose holds its lock while it
                        // closes the channel, and the server's close after "exit" takes the two locks in
                        // the other order (SSH.NET), so closing the stream first can deadlock.
                        _client?.Disconnect();
                        _stream?.Close();
                        _stream?.Dispose();
                    }
                    catch { }

                    try
                    {
                        _client?.Disconnect();
                        _client?.Dispose();
                    }
                    catch { }

                    // Clearing both makes IsActive false, so later writes and resizes do nothing
                    // until StartAsync runs again.
                    _stream = null;
                    _client = null;
                }
            });
        }

        public Task WriteAsync(string text)
        {
            lock (_lock)
            {
                if (IsActive && _stream != null)
                {
                    // "ls" is sent as "ls\n", so each call submits one command line.
                    _stream.Write(text + "\n");
                    _stream.Flush();
                }
            }
            return Task.CompletedTask;
        }

        public Task WriteRawAsync(string sequence)
        {
            lock (_lock)
            {
                if (IsActive && _stream != null)
                {
                    // No newline is added, so escape sequences and control characters reach the shell
                    // exactly as given.
                    _stream.Write(sequence);
                    _stream.Flush();
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 0x03 is the Ctrl+C character, which the remote terminal turns into an interrupt.
        /// </summary>
        public Task SendInterruptAsync() => WriteRawAsync("\x03");

        public void Resize(int cols, int rows)
        {
            try
            {
                // Pixel sizes are passed as zero, and errors are ignored, so a resize during
                // teardown does nothing.
                _stream?.ChangeWindowSize((uint)cols, (uint)rows, 0, 0);
            }
            catch { }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls harmless; Dispose neither sends exit nor raises
            // ShellClosed itself.
            if (_disposed) return;
            if (disposing)
            {
                _cts?.Cancel();
                _cts?.Dispose();
                _client?.Dispose();
                _stream?.Dispose();
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// New instances read as "Disconnected" with "VPN" branding, no IP address and every flag
    /// false.
    /// </summary>
    public class VpnStatusResult
    {
        public string Status { get; set; } = "Disconnected";
        public string? IpAddress { get; set; }
        public bool IsServiceRunning { get; set; }
        public bool HasCisco { get; set; }
        public bool IsCisco { get; set; }
        public bool HasVpnClient { get; set; }
        public string DetectedBranding { get; set; } = "VPN";
    }
}
