/*
 * Runs a passive-mode FTP server for a configured root folder. A single accept loop screens each
 * incoming connection against an address ban, a client gate and a per-address session cap, then
 * hands it to its own session task. Each session reads CRLF command lines and requires USER then
 * PASS before any file command. It keeps a virtual current directory and opens one passive
 * listener at a time, which the next LIST, NLST, RETR or STOR uses up. Paths are normalized to a
 * rooted virtual form and resolved through ServeRootValidator before any disk access, and every
 * transfer outcome goes to the sink as a TransferRecord. Server-wide dictionaries track sessions,
 * sockets, passive listeners and failed logins so Stop can tear everything down; Start must run
 * before any client can connect.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NetWorks.Models;

namespace NetWorks.Services.FileServer
{
    /// <summary>
    /// RFC 959 FTP server (RFC 3659 extensions) serving a directory tree.
    /// Authenticates with the configured shared FTP credentials, serves the
    /// folder over passive-mode data connections (PASV / EPSV), and reports
    /// each transfer to <see cref="IFileServerSink"/>. Every transfer path is confined
    /// to the served folder by <see cref="ServeRootValidator"/>.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// Options are read at each use rather than held in locals, so credential, folder and limit
        /// values come from this object at the moment each command runs.
        /// </summary>
        private readonly FileServerOptions _options;
        private readonly IClientGate _gate;
        private readonly IFileServerSink _sink;

        /// <summary>
        /// Per-connection handle that lets another thread end a session. The accept loop aborts it
        /// when the same address reconnects, and Stop aborts all of them. The two settable
        /// properties point at the passive listener or data socket the session is using right now,
        /// so Abort can also break a transfer in progress.
        /// </summary>
        private sealed class FtpSessionHandle
        {
            public Socket ControlSocket { get; }
            public CancellationTokenSource SessionCts { get; }
            /// <summary>
            /// Set by PASV or EPSV, and cleared when the listener is closed or when a data wait
            /// ends.
            /// </summary>
            public TcpListener? ActivePassiveListener { get; set; }
            /// <summary>
            /// Set only while a listing or a file transfer is copying data over the data
            /// connection.
            /// </summary>
            public Socket? ActiveDataSocket { get; set; }

            public FtpSessionHandle(Socket controlSocket, CancellationTokenSource sessionCts)
            {
                ControlSocket = controlSocket;
                SessionCts = sessionCts;
            }

            /// <summary>
            /// Cancels the session token first so loops watching it stop, then releases the passive
            /// listener, data socket and control socket in that order. Each step has its own catch,
            /// so a failure in one still lets the rest run.
            /// </summary>
            public void Abort(string reason)
            {
                try { SessionCts.Cancel(); } catch { }
                try { ActivePassiveListener?.Stop(); } catch { }
                try { ActiveDataSocket?.Close(); } catch { }
                try { ControlSocket.Close(); } catch { }
            }
        }

        /// <summary>
        /// Holds at most one session per client address. A new connection from an address that
        /// already has one replaces it, and the Count of this map is what the concurrent session
        /// cap is measured against.
        /// </summary>
        private readonly ConcurrentDictionary<IPAddress, FtpSessionHandle> _activeSessions = new ConcurrentDictionary<IPAddress, FtpSessionHandle>();
        /// <summary>
        /// Used as a set, with the byte value ignored, of control and data sockets still open, so
        /// Stop can close them all. Sessions remove their own entries when they finish.
        /// </summary>
        private readonly ConcurrentDictionary<Socket, byte> _activeSockets = new ConcurrentDictionary<Socket, byte>();
        /// <summary>
        /// Set of passive listeners currently started by any session. ClosePassiveListener removes
        /// entries and Stop stops whatever remains.
        /// </summary>
        private readonly ConcurrentDictionary<TcpListener, byte> _activePassiveListeners = new ConcurrentDictionary<TcpListener, byte>();
        /// <summary>
        /// Failed PASS attempts per address across sessions. Failures counts up from 1, and
        /// LockedUntil stays DateTime.MinValue until the sixth failure sets it five minutes past
        /// Clock. A successful login removes the entry, and the accept loop removes it once a ban
        /// has expired.
        /// </summary>
        private readonly ConcurrentDictionary<IPAddress, (int Failures, DateTime LockedUntil)> _loginFailures = new ConcurrentDictionary<IPAddress, (int, DateTime)>();

        private Socket? _listenerSocket;
        private IPEndPoint? _localEndPoint;
        /// <summary>
        /// Replaced on each Start, so a server that was stopped can start again with a token that
        /// is not already cancelled.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Cleared by Stop; the accept loop and the session loops also test it, so they leave after
        /// shutdown even between token checks.
        /// </summary>
        private bool _isRunning;
        private bool _disposed;
        /// <summary>
        /// Stop tests _isRunning inside this lock, so concurrent calls, such as Dispose alongside
        /// an explicit Stop, run the teardown once.
        /// </summary>
        private readonly object _stopLock = new object();

        public IPEndPoint? LocalEndPoint => _localEndPoint;
        public bool IsRunning => _isRunning;

        /// <summary>Clock used for FTP failed-auth ban timestamps.</summary>
        public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// All three dependencies are required; a null argument throws here rather than failing
        /// later on the first connection.
        /// </summary>
        public FtpServer(FileServerOptions options, IClientGate gate, IFileServerSink sink)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        }

        /// <summary>
        /// Binds the listener synchronously, so a bad BindIp or a taken port throws from here to
        /// the caller, then starts the accept loop without awaiting it. A second call while running
        /// returns at once, and a call after Dispose throws.
        /// </summary>
        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(FtpServer));
            if (_isRunning) return;

            _cts = new CancellationTokenSource();
            // The socket is IPv4 only, which matches the PASV reply, since that reply formats
            // BindIp as exactly four bytes. ExclusiveAddressUse stops another socket from binding
            // the same address and port while this one holds it.
            _listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                ExclusiveAddressUse = true
            };
            _listenerSocket.Bind(new IPEndPoint(_options.BindIp, _options.Port));
            // Backlog of 10 pending connections waiting for the accept loop to pick them up.
            _listenerSocket.Listen(10);
            // Read after Bind so the stored endpoint carries the real port when Port is 0 and the
            // system picked one.
            _localEndPoint = (IPEndPoint)_listenerSocket.LocalEndPoint!;
            _isRunning = true;
            _sink.Info($"FTP server started on {_localEndPoint}");

            // Fire-and-forget: exceptions inside the loop are caught there, and the loop ends when
            // _cts is cancelled or Stop closes the listener socket.
            _ = AcceptLoopAsync(_cts.Token);
        }

        /// <summary>
        /// Teardown order matters: cancelling the token and closing the listener first stops new
        /// sessions from arriving while passive listeners, sockets and sessions are closed below.
        /// Each close is wrapped, so one failing object does not leave the rest open.
        /// </summary>
        public void Stop()
        {
            lock (_stopLock)
            {
                if (!_isRunning) return;
                // Clearing the flag before closing anything lets the accept loop treat the
                // resulting SocketException as a normal shutdown instead of logging it as an
                // error.
                _isRunning = false;

                try { _cts.Cancel(); } catch { }
                try { _listenerSocket?.Close(); } catch { }
                _listenerSocket = null;

                foreach (var pl in _activePassiveListeners.Keys)
                {
                    try { pl.Stop(); } catch { }
                }
                _activePassiveListeners.Clear();

                foreach (var s in _activeSockets.Keys)
                {
                    try { s.Close(); } catch { }
                }
                _activeSockets.Clear();

                foreach (var handle in _activeSessions.Values)
                {
                    try { handle.Abort("Server stopped."); } catch { }
                }
                _activeSessions.Clear();

                _sink.Info("FTP server stopped.");
            }
        }

        /// <summary>
        /// Marks the instance disposed first so Start refuses to run again, then stops the server
        /// and releases the last token source.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
            _cts.Dispose();
        }

        /// <summary>
        /// Writes a one-shot refusal record for a connection that never became a session.
        /// TotalBytes is -1 because no file size is known, and Completed is true because nothing
        /// further will be reported for it.
        /// </summary>
        private void ReportRefusal(IPAddress client, string name, TransferDirection direction, string reason)
        {
            _sink.Transfer(new TransferRecord
            {
                Protocol = "FTP", Client = client, RequestedName = name,
                Direction = direction, TotalBytes = -1L, Completed = true,
                Result = "Refused", Reason = reason
            });
        }

        /// <summary>
        /// Accepts one client per pass and applies three admission checks in order: address ban,
        /// client gate, then session cap. A refused client gets a single 421 reply on the raw
        /// socket and is closed, and the loop continues. An admitted client is registered and
        /// handed to HandleSessionAsync on a pool thread, so a slow session never holds up further
        /// accepts.
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _isRunning)
            {
                try
                {
                    // Stop sets the field to null, so this check covers the gap between one accept
                    // and the next.
                    if (_listenerSocket == null) break;
                    var clientSocket = await _listenerSocket.AcceptAsync(ct);
                    var remoteEp = (IPEndPoint)clientSocket.RemoteEndPoint!;
                    var remoteIp = remoteEp.Address;

                    // Failed-login ban check
                    if (_loginFailures.TryGetValue(remoteIp, out var failures))
                    {
                        // The ban applies only once six failures are recorded; fewer failures
                        // leave the entry in place but do not block the address. Example: three
                        // failures in one session and three in the next give Failures 6 and
                        // LockedUntil five minutes after the sixth failure, so connects in those
                        // minutes get 421.
                        if (failures.Failures >= 6)
                        {
                            // Clock is the same source used when the ban was set, so replacing it
                            // shifts both the ban start and this expiry test. Once Clock passes
                            // LockedUntil the entry is removed and the address counts from zero
                            // again.
                            if (failures.LockedUntil > Clock())
                            {
                                _sink.Warn($"FTP connection from banned IP {remoteIp} rejected (failed login ban active until {failures.LockedUntil}).");
                                ReportRefusal(remoteIp, "(connect)", TransferDirection.Read,
                                    "too many failed logins: this address is blocked for 5 minutes");
                                try { await SendRawAsync(clientSocket, "421 Temporarily banned due to excessive failed logins. Try again later.\r\n", ct); }
                                finally { clientSocket.Close(); }
                                continue;
                            }
                            else
                            {
                                // Ban expired, clear it
                                _loginFailures.TryRemove(remoteIp, out _);
                            }
                        }
                    }

                    // Enforce client gate at connection accept
                    var gateDecision = _gate.Check(remoteIp, "(connect)", TransferDirection.Read);
                    // The gate is asked with the name "(connect)" and Read direction because no
                    // file is involved yet; RETR and STOR ask again with the real name. A Pending
                    // answer is only logged, not written as a refusal record, and the client is
                    // told to reconnect.
                    if (gateDecision == GateDecision.Deny)
                    {
                        _sink.Warn($"FTP connection from {remoteIp} rejected by client gate: Not allowed.");
                        ReportRefusal(remoteIp, "(connect)", TransferDirection.Read, "this client address is not allowed");
                        try { await SendRawAsync(clientSocket, "421 Not allowed.\r\n", ct); }
                        finally { clientSocket.Close(); }
                        continue;
                    }
                    else if (gateDecision == GateDecision.Pending)
                    {
                        _sink.Info($"FTP connection from {remoteIp} pending approval.");
                        try { await SendRawAsync(clientSocket, "421 Waiting for approval, try again.\r\n", ct); }
                        finally { clientSocket.Close(); }
                        continue;
                    }

                    // Store active session, replacing an existing one from the same IP, within the concurrent session cap
                    FtpSessionHandle? existingHandle = null;
                    // The handle is built before the cap check so the same object can be stored in
                    // the map and later compared by reference to see whether this connection was
                    // admitted.
                    var sessionCts = new CancellationTokenSource();
                    var newSession = new FtpSessionHandle(clientSocket, sessionCts);
                    // Locking the dictionary makes the lookup, count and insert one step with
                    // respect to session cleanup, which takes the same lock. Example with a cap of
                    // 2 and sessions from A and B: a new connection from A replaces A's entry,
                    // while one from C finds Count 2 and is not inserted.
                    lock (_activeSessions)
                    {
                        if (_activeSessions.TryGetValue(remoteIp, out existingHandle))
                        {
                            _activeSessions[remoteIp] = newSession;
                        }
                        else if (_activeSessions.Count >= _options.MaxConcurrentTransfers)
                        {
                            _sink.Warn($"FTP connection from {remoteIp} rejected: concurrent session cap reached.");
                        }
                        else
                        {
                            _activeSessions[remoteIp] = newSession;
                        }
                    }

                    // Re-reading the map is how the cap branch is detected, since that branch
                    // stores nothing. If the entry is missing or belongs to another handle, this
                    // connection is turned away and its token source is released.
                    if (!_activeSessions.TryGetValue(remoteIp, out var registered) || registered != newSession)
                    {
                        sessionCts.Dispose();
                        try { await SendRawAsync(clientSocket, "421 Maximum concurrent sessions reached. Please try again later.\r\n", ct); }
                        finally { clientSocket.Close(); }
                        continue;
                    }

                    // The old session is aborted only after the new one is registered, so its
                    // cleanup finds a different handle and leaves the new entry alone.
                    if (existingHandle != null)
                    {
                        _sink.Info($"FTP connection from {remoteIp}: replacing existing active session.");
                        try { existingHandle.Abort("Replaced by new connection from same IP."); } catch { }
                    }

                    _activeSockets.TryAdd(clientSocket, 0);

                    // The session runs on the thread pool and the accept loop does not await it;
                    // the server token also goes into the session so Stop reaches it.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await HandleSessionAsync(newSession, clientSocket, remoteEp, ct);
                        }
                        finally
                        {
                            // Removes the map entry only if it still points at this session,
                            // because a replacement from the same address may already own it. The
                            // socket and token source are released either way.
                            lock (_activeSessions)
                            {
                                if (_activeSessions.TryGetValue(remoteIp, out var current) && current == newSession)
                                {
                                    _activeSessions.TryRemove(remoteIp, out _);
                                }
                            }
                            _activeSockets.TryRemove(clientSocket, out _);
                            try { clientSocket.Close(); } catch { }
                            try { sessionCts.Dispose(); } catch { }
                        }
                    }, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (SocketException) when (!_isRunning) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    // Errors while the server is still running are logged and the loop goes on to
                    // the next accept; after Stop they are silent.
                    if (_isRunning) _sink.Warn("FTP accept error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs one control connection until QUIT, EOF, idle timeout, too many failed logins, a
        /// Pending gate answer on a transfer, or cancellation. Commands are handled in a fixed
        /// order: USER and PASS first, then a block that allows only QUIT and NOOP before login,
        /// then the authenticated commands. passiveListener holds the listener from the latest PASV
        /// or EPSV; each data command that uses it closes it, and so does the final cleanup.
        /// </summary>
        private async Task HandleSessionAsync(FtpSessionHandle session, Socket controlSocket, IPEndPoint clientEp, CancellationToken ct)
        {
            // Linking the server token with the session's own token lets either Stop or a
            // replacing connection (through Abort) cancel reads, writes and transfers in this
            // session.
            using var sessionLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, session.SessionCts.Token);
            var sessionToken = sessionLinkedCts.Token;

            // ownsSocket is false because the accept loop's cleanup closes the socket, not
            // disposal of this stream. The same reader is also passed to the data-connection wait,
            // which may take a command line from it.
            using var stream = new NetworkStream(controlSocket, ownsSocket: false);
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);

            // Per-session state: the login flag, the name from the last USER, the failures in this
            // session, and the virtual directory. The directory always starts with "/" and is
            // joined with the root only when a path is resolved.
            var isAuthenticated = false;
            string? username = null;
            var failedLoginsThisSession = 0;
            var currentDir = "/"; // Virtual directory root is "/" (mapping to _options.RootFolder)
            TcpListener? passiveListener = null;

            // Idle timeout
            var idleTimeoutSec = Math.Max(30, _options.RetransmitSeconds * 10);

            try
            {
                await SendLineAsync(stream, "220 NetWorks Embedded FTP Service Ready.\r\n", sessionToken);

                while (!sessionToken.IsCancellationRequested && _isRunning)
                {
                    string? line;
                    // The idle limit is ten times RetransmitSeconds but never under 30 seconds;
                    // for example, 2 gives 30 and 5 gives 50. A fresh timer per line means the
                    // limit counts from the last command received.
                    using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(idleTimeoutSec)))
                    using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(sessionToken, timeoutCts.Token))
                    {
                        try
                        {
                            line = await ReadControlLineAsync(reader, linkedCts.Token);
                        }
                        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
                        {
                            // Only a timeout gets the 421 reply; a cancelled session token is not
                            // caught here and ends the session through the outer try.
                            await SendLineAsync(stream, "421 Idle timeout reached. Closing connection.\r\n", sessionToken);
                            break;
                        }
                    }

                    // ReadControlLineAsync returns null when the client closes the control connection.
                    if (line == null) break; // connection closed
                    line = line.Trim();
                    if (string.IsNullOrEmpty(line)) continue;

                    string cmd = "";
                    string arg = "";
                    // The command is the text before the first space, upper-cased so commands
                    // ignore case. The argument keeps its case and loses outer spaces. Example:
                    // "retr  My File.txt" gives cmd "RETR" and arg "My File.txt".
                    var spaceIdx = line.IndexOf(' ');
                    if (spaceIdx >= 0)
                    {
                        cmd = line.Substring(0, spaceIdx).ToUpperInvariant();
                        arg = line.Substring(spaceIdx + 1).Trim();
                    }
                    else
                    {
                        cmd = line.ToUpperInvariant();
                    }

                    // --- Authentication Commands ---
                    if (cmd == "USER")
                    {
                        // USER is refused once logged in; before that, a new USER replaces the
                        // stored name but does not reset the session failure count.
                        if (isAuthenticated)
                        {
                            await SendLineAsync(stream, "503 User already logged in.\r\n", ct);
                        }
                        else
                        {
                            username = arg;
                            await SendLineAsync(stream, "331 User name okay, need password.\r\n", ct);
                        }
                        continue;
                    }

                    if (cmd == "PASS")
                    {
                        if (isAuthenticated)
                        {
                            await SendLineAsync(stream, "503 User already logged in.\r\n", ct);
                        }
                        else if (username == null)
                        {
                            await SendLineAsync(stream, "503 Login with USER first.\r\n", ct);
                        }
                        else
                        {
                            // Both comparisons run before either result is tested, so a wrong user
                            // name takes as long to check as a wrong password. FixedTimeEquals has
                            // no early exit on the first differing byte, though inputs of
                            // different lengths return false at once.
                            var userMatch = ConstantTimeEquals(username, _options.FtpUser);
                            var passMatch = ConstantTimeEquals(arg, _options.FtpPassword);

                            if (userMatch && passMatch)
                            {
                                isAuthenticated = true;
                                failedLoginsThisSession = 0;
                                // A success clears the address's cross-session failure count, so
                                // an earlier partial count does not carry into later sessions.
                                _loginFailures.TryRemove(clientEp.Address, out _);
                                _sink.Info($"FTP login succeeded for user '{username}' from {clientEp.Address}");
                                await SendLineAsync(stream, "230 User logged in, proceed.\r\n", ct);
                            }
                            else
                            {
                                failedLoginsThisSession++;
                                // The first failure for an address creates (1, MinValue); each
                                // later one increments, and reaching six sets LockedUntil five
                                // minutes past Clock. The ban takes effect on the next connection,
                                // in the accept loop, not in this session.
                                _loginFailures.AddOrUpdate(
                                    clientEp.Address,
                                    _ => (1, DateTime.MinValue),
                                    (_, old) =>
                                    {
                                        var newFailures = old.Failures + 1;
                                        var lockedUntil = newFailures >= 6 ? Clock().AddMinutes(5) : DateTime.MinValue;
                                        return (newFailures, lockedUntil);
                                    });
                                _sink.Warn($"FTP login failed for user '{username}' from {clientEp.Address} (attempt {failedLoginsThisSession}/3 in session)");

                                // Three failures in one session end it. When
                                // FailedLoginDelaySeconds is above zero, the close is held back
                                // that many seconds after the 530 reply.
                                if (failedLoginsThisSession >= 3)
                                {
                                    await SendLineAsync(stream, "530 Maximum login attempts exceeded. Closing connection.\r\n", ct);
                                    if (_options.FailedLoginDelaySeconds > 0)
                                    {
                                        await Task.Delay(TimeSpan.FromSeconds(_options.FailedLoginDelaySeconds), ct);
                                    }
                                    break; // disconnect after 3 failed attempts
                                }

                                await SendLineAsync(stream, "530 Login incorrect.\r\n", ct);
                            }
                        }
                        continue;
                    }

                    // Before login only QUIT and NOOP are answered, since USER and PASS were
                    // handled above. Every other command gets 530 and the connection stays open.
                    if (!isAuthenticated)
                    {
                        // Unauthenticated commands (other than USER/PASS/QUIT)
                        if (cmd == "QUIT")
                        {
                            await SendLineAsync(stream, "221 Goodbye.\r\n", ct);
                            break;
                        }
                        else if (cmd == "NOOP")
                        {
                            await SendLineAsync(stream, "200 OK.\r\n", ct);
                            continue;
                        }

                        await SendLineAsync(stream, "530 Please login with USER and PASS.\r\n", ct);
                        continue;
                    }

                    // --- Authenticated Commands ---
                    if (cmd == "QUIT")
                    {
                        await SendLineAsync(stream, "221 Goodbye.\r\n", ct);
                        break;
                    }
                    else if (cmd == "NOOP")
                    {
                        await SendLineAsync(stream, "200 OK.\r\n", ct);
                        continue;
                    }
                    else if (cmd == "REST")
                    {
                        // Only a restart offset of 0 is accepted, so transfers always begin at the
                        // first byte; any other offset gets 502.
                        if (arg == "0")
                        {
                            await SendLineAsync(stream, "350 Restarting at 0.\r\n", ct);
                        }
                        else
                        {
                            await SendLineAsync(stream, "502 Restart not supported.\r\n", ct);
                        }
                        continue;
                    }
                    else if (cmd == "SYST")
                    {
                        // A fixed reply that does not depend on the host system.
                        await SendLineAsync(stream, "215 UNIX Type: L8\r\n", ct);
                        continue;
                    }
                    else if (cmd == "FEAT")
                    {
                        // A multi-line reply: the "211-" prefix opens it, each feature line starts
                        // with a space, and the final "211" line closes it.
                        await SendLineAsync(stream, "211-Features:\r\n SIZE\r\n MDTM\r\n EPSV\r\n PASV\r\n REST STREAM\r\n211 End\r\n", ct);
                        continue;
                    }
                    else if (cmd == "TYPE")
                    {
                        // Both image and ASCII types are acknowledged, but the choice is not
                        // stored; the transfers below copy bytes unchanged either way.
                        var typeArg = arg.ToUpperInvariant();
                        if (typeArg == "I" || typeArg == "L 8" || typeArg == "L8")
                        {
                            await SendLineAsync(stream, "200 Type set to I (binary).\r\n", ct);
                        }
                        else if (typeArg == "A")
                        {
                            await SendLineAsync(stream, "200 Type set to A (ASCII).\r\n", ct);
                        }
                        else
                        {
                            await SendLineAsync(stream, "504 Command not implemented for that parameter.\r\n", ct);
                        }
                        continue;
                    }
                    else if (cmd == "PWD")
                    {
                        await SendLineAsync(stream, $"257 \"{currentDir}\" is current directory.\r\n", ct);
                        continue;
                    }
                    else if (cmd == "CWD")
                    {
                        // Empty, "." and "/" go straight to the root without touching the disk,
                        // since the root maps to RootFolder itself and has no relative part to
                        // resolve.
                        if (string.IsNullOrEmpty(arg) || arg == "." || arg == "/")
                        {
                            currentDir = "/";
                            await SendLineAsync(stream, "250 Directory successfully changed.\r\n", ct);
                            continue;
                        }

                        // Example: in "/docs", "../pics" normalizes to "/pics". The path is
                        // adopted only if the validator resolves it inside RootFolder and it
                        // exists as a directory; otherwise the directory stays as it was.
                        var newPath = NormalizeFtpPath(currentDir, arg);
                        if (newPath == "/")
                        {
                            currentDir = "/";
                            await SendLineAsync(stream, "250 Directory successfully changed.\r\n", ct);
                            continue;
                        }

                        var relativePath = newPath.TrimStart('/');
                        if (ServeRootValidator.TryResolve(_options.RootFolder, relativePath, out var targetDir, out _))
                        {
                            if (System.IO.Directory.Exists(targetDir))
                            {
                                currentDir = newPath;
                                await SendLineAsync(stream, "250 Directory successfully changed.\r\n", ct);
                                continue;
                            }
                        }

                        await SendLineAsync(stream, "550 Directory not found or access denied.\r\n", ct);
                        continue;
                    }
                    else if (cmd == "CDUP")
                    {
                        // ".." at the root stays "/", and the new directory is not checked against
                        // the disk.
                        currentDir = NormalizeFtpPath(currentDir, "..");
                        await SendLineAsync(stream, "200 Directory successfully changed.\r\n", ct);
                        continue;
                    }

                    // --- Passive Mode commands ---
                    if (cmd == "PASV")
                    {
                        // Any listener left from an earlier PASV or EPSV is closed first, so a
                        // session holds at most one passive listener.
                        ClosePassiveListener(ref passiveListener, session);
                        var (listener, port) = CreatePassiveListener();
                        if (listener == null)
                        {
                            await SendLineAsync(stream, "425 Can't open passive connection (no ports available).\r\n", sessionToken);
                            continue;
                        }
                        passiveListener = listener;
                        session.ActivePassiveListener = listener;
                        _activePassiveListeners.TryAdd(listener, 0);

                        // The PASV reply splits the port into two bytes. Example: port 50021 gives
                        // p1 195 and p2 101, since 195 * 256 + 101 = 50021. The address sent is
                        // BindIp itself, so clients must be able to reach that address directly.
                        var ipBytes = _options.BindIp.GetAddressBytes();
                        int p1 = port / 256;
                        int p2 = port % 256;
                        await SendLineAsync(stream, $"227 Entering Passive Mode ({ipBytes[0]},{ipBytes[1]},{ipBytes[2]},{ipBytes[3]},{p1},{p2})\r\n", sessionToken);
                        continue;
                    }
                    else if (cmd == "EPSV")
                    {
                        ClosePassiveListener(ref passiveListener, session);
                        var (listener, port) = CreatePassiveListener();
                        if (listener == null)
                        {
                            await SendLineAsync(stream, "425 Can't open passive connection (no ports available).\r\n", sessionToken);
                            continue;
                        }
                        passiveListener = listener;
                        session.ActivePassiveListener = listener;
                        _activePassiveListeners.TryAdd(listener, 0);

                        // EPSV sends only the port; the client connects back to the address it
                        // already uses for the control connection.
                        await SendLineAsync(stream, $"229 Entering Extended Passive Mode (|||{port}|)\r\n", sessionToken);
                        continue;
                    }
                    else if (cmd == "PORT" || cmd == "EPRT")
                    {
                        // Only passive mode exists, so data sockets are always accepted by this
                        // server, never opened toward the client.
                        await SendLineAsync(stream, "502 Active mode not supported. Use PASV or EPSV.\r\n", ct);
                        continue;
                    }

                    // --- Inspection commands ---
                    if (cmd == "SIZE")
                    {
                        // SIZE and MDTM answer only for existing files inside the root. A
                        // directory, a missing file or a path the validator rejects all get the
                        // same 550.
                        if (string.IsNullOrWhiteSpace(arg))
                        {
                            await SendLineAsync(stream, "501 Syntax error in parameters.\r\n", ct);
                            continue;
                        }
                        var full = NormalizeFtpPath(currentDir, arg);
                        var relative = full.TrimStart('/');
                        if (ServeRootValidator.TryResolve(_options.RootFolder, relative, out var target, out _))
                        {
                            if (System.IO.File.Exists(target))
                            {
                                // The size is the byte length on disk, which is what RETR sends
                                // since it copies bytes unchanged.
                                var size = new System.IO.FileInfo(target).Length;
                                await SendLineAsync(stream, $"213 {size}\r\n", ct);
                                continue;
                            }
                        }
                        await SendLineAsync(stream, "550 File not found.\r\n", ct);
                        continue;
                    }
                    else if (cmd == "MDTM")
                    {
                        if (string.IsNullOrWhiteSpace(arg))
                        {
                            await SendLineAsync(stream, "501 Syntax error in parameters.\r\n", ct);
                            continue;
                        }
                        var full = NormalizeFtpPath(currentDir, arg);
                        var relative = full.TrimStart('/');
                        if (ServeRootValidator.TryResolve(_options.RootFolder, relative, out var target, out _))
                        {
                            if (System.IO.File.Exists(target))
                            {
                                // The modification time is sent in UTC as 14 digits, from the year
                                // down to seconds.
                                var mtime = System.IO.File.GetLastWriteTimeUtc(target);
                                await SendLineAsync(stream, $"213 {mtime:yyyyMMddHHmmss}\r\n", ct);
                                continue;
                            }
                        }
                        await SendLineAsync(stream, "550 File not found.\r\n", ct);
                        continue;
                    }

                    // --- List commands ---
                    if (cmd == "LIST" || cmd == "NLST")
                    {
                        // A data command needs an open passive listener. The check comes before
                        // the 150 reply, so a client that skipped PASV or EPSV gets 425 without a
                        // data wait.
                        if (passiveListener == null)
                        {
                            await SendLineAsync(stream, "425 Use PASV or EPSV first.\r\n", ct);
                            continue;
                        }

                        string targetDir;
                        var path = currentDir;
                        // An argument starting with "-" is taken as a listing option such as "-la"
                        // and ignored, so the current directory is listed.
                        if (!string.IsNullOrWhiteSpace(arg) && !arg.StartsWith("-"))
                        {
                            path = NormalizeFtpPath(currentDir, arg);
                        }

                        if (path == "/")
                        {
                            targetDir = _options.RootFolder;
                        }
                        else
                        {
                            var relative = path.TrimStart('/');
                            if (!ServeRootValidator.TryResolve(_options.RootFolder, relative, out var resolvedDir, out _) || !System.IO.Directory.Exists(resolvedDir))
                            {
                                await SendLineAsync(stream, "550 Directory not found.\r\n", ct);
                                continue;
                            }
                            targetDir = resolvedDir;
                        }

                        // The 150 reply goes out before waiting for the data connection;
                        // AcceptDataSocketWithIpCheckAsync bounds that wait with a ten-second
                        // timeout.
                        await SendLineAsync(stream, "150 Opening ASCII mode data connection for file list.\r\n", sessionToken);

                        using var dataSocket = await AcceptDataSocketWithIpCheckAsync(passiveListener, clientEp.Address, controlSocket, stream, reader, session, sessionToken);
                        try
                        {
                            // The listener is single-use: it is closed once the wait ends, whether
                            // or not a data socket arrived, so the next transfer needs a new PASV
                            // or EPSV.
                            ClosePassiveListener(ref passiveListener, session);
                            // A null socket means the wait already replied on the control
                            // connection, so nothing more is sent here.
                            if (dataSocket == null) continue;
                            try
                            {
                                // Stored on the session so an Abort from a replacing connection,
                                // or from Stop, closes the data socket mid-listing.
                                session.ActiveDataSocket = dataSocket;
                                using var dataStream = new NetworkStream(dataSocket, ownsSocket: false);
                                using var dataWriter = new StreamWriter(dataStream, Encoding.ASCII) { AutoFlush = true };

                                if (System.IO.Directory.Exists(targetDir))
                                {
                                    var dirInfo = new System.IO.DirectoryInfo(targetDir);
                                    foreach (var dir in dirInfo.GetDirectories())
                                    {
                                        // Reparse points and links are left out of the listing;
                                        // directories come first, then files.
                                        if ((dir.Attributes & System.IO.FileAttributes.ReparsePoint) != 0 || dir.LinkTarget != null) continue;
                                        if (cmd == "NLST")
                                        {
                                            await dataWriter.WriteAsync($"{dir.Name}\r\n");
                                        }
                                        else
                                        {
                                            var d = dir.LastWriteTime;
                                            var dateStr = d.ToString("MMM dd  yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                            // LIST lines follow a Unix long-listing layout with
                                            // fixed permission, owner and group fields.
                                            // Directories show size 0 and both kinds show the
                                            // local last-write date; NLST sends bare names only.
                                            await dataWriter.WriteAsync($"drwxr-xr-x 1 ftp ftp 0 {dateStr} {dir.Name}\r\n");
                                        }
                                    }
                                    foreach (var file in dirInfo.GetFiles())
                                    {
                                        if ((file.Attributes & System.IO.FileAttributes.ReparsePoint) != 0 || file.LinkTarget != null) continue;
                                        if (cmd == "NLST")
                                        {
                                            await dataWriter.WriteAsync($"{file.Name}\r\n");
                                        }
                                        else
                                        {
                                            var d = file.LastWriteTime;
                                            var len = file.Length;
                                            var dateStr = d.ToString("MMM dd  yyyy", System.Globalization.CultureInfo.InvariantCulture);
                                            await dataWriter.WriteAsync($"-rw-r--r-- 1 ftp ftp {len} {dateStr} {file.Name}\r\n");
                                        }
                                    }
                                }

                                await SendLineAsync(stream, "226 Directory send OK.\r\n", sessionToken);
                            }
                            catch (Exception ex)
                            {
                                // Any failure while listing is reported on the control connection
                                // with 451, and the session continues.
                                await SendLineAsync(stream, $"451 Transfer aborted: {ex.Message}\r\n", sessionToken);
                            }
                            finally
                            {
                                session.ActiveDataSocket = null;
                                _activeSockets.TryRemove(dataSocket, out _);
                            }
                        }
                        finally
                        {
                            dataSocket?.Dispose();
                        }
                        continue;
                    }

                    // --- RETR (Download) ---
                    if (cmd == "RETR")
                    {
                        if (string.IsNullOrWhiteSpace(arg))
                        {
                            await SendLineAsync(stream, "501 Syntax error in parameters.\r\n", ct);
                            continue;
                        }
                        var full = NormalizeFtpPath(currentDir, arg);
                        var relative = full.TrimStart('/');
                        // The record starts with TotalBytes -1 and no Result. The same object is
                        // reported several times as the transfer moves on, so the sink sees its
                        // state at each step.
                        var record = new TransferRecord { Protocol = "FTP", Client = clientEp.Address, RequestedName = relative, Direction = TransferDirection.Read, TotalBytes = -1L };

                        // The gate is checked before the path is resolved, so every request
                        // reaches the gate even if the file does not exist. Deny keeps the session
                        // open, while Pending sends 421 and ends the session so the client
                        // reconnects after approval.
                        var decision = _gate.Check(clientEp.Address, relative, TransferDirection.Read);
                        if (decision == GateDecision.Deny)
                        {
                            record.Result = "Refused";
                            record.Reason = "this client address is not allowed";
                            _sink.Transfer(record);
                            await SendLineAsync(stream, "550 Access denied by security policy.\r\n", ct);
                            continue;
                        }
                        else if (decision == GateDecision.Pending)
                        {
                            record.Result = "Pending";
                            _sink.Transfer(record);
                            await SendLineAsync(stream, "421 Transfer pending user approval. Please retry later.\r\n", ct);
                            break;
                        }

                        // The validator confines the path to RootFolder and returns a rejection
                        // text that is both recorded and echoed in the 550 reply.
                        if (!ServeRootValidator.TryResolve(_options.RootFolder, relative, out var targetDir, out var rejection))
                        {
                            record.Result = "Refused";
                            record.Reason = rejection;
                            _sink.Transfer(record);
                            await SendLineAsync(stream, $"550 Access violation: {rejection}\r\n", ct);
                            continue;
                        }

                        record.ResolvedPath = targetDir;

                        if (!System.IO.File.Exists(targetDir))
                        {
                            record.Result = "NotFound";
                            _sink.Transfer(record);
                            await SendLineAsync(stream, "550 File not found.\r\n", ct);
                            continue;
                        }

                        // The passive check comes after the file checks, so a missing file is
                        // reported as 550 even without PASV.
                        if (passiveListener == null)
                        {
                            await SendLineAsync(stream, "425 Use PASV or EPSV first.\r\n", ct);
                            continue;
                        }

                        // The first report with a known size goes out before the data wait, so the
                        // sink sees the transfer as started before the client connects.
                        var fileLen = new System.IO.FileInfo(targetDir).Length;
                        record.TotalBytes = fileLen;
                        _sink.Transfer(record);

                        await SendLineAsync(stream, $"150 Opening BINARY mode data connection for {arg} ({fileLen} bytes).\r\n", sessionToken);

                        using var dataSocket = await AcceptDataSocketWithIpCheckAsync(passiveListener, clientEp.Address, controlSocket, stream, reader, session, sessionToken);
                        try
                        {
                            ClosePassiveListener(ref passiveListener, session);
                            // When no data socket arrives, the record is closed as Aborted, so
                            // every started RETR reaches the sink with Completed true.
                            if (dataSocket == null)
                            {
                                record.Result = "Aborted";
                                record.Completed = true;
                                _sink.Transfer(record);
                                continue;
                            }

                            var startTime = DateTime.UtcNow;
                            var lastReportTime = DateTime.UtcNow;
                            try
                            {
                                session.ActiveDataSocket = dataSocket;
                                // FileShare.Read lets other readers open the file during the
                                // download but refuses writers.
                                using var fs = new System.IO.FileStream(targetDir, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                                using var dataStream = new NetworkStream(dataSocket, ownsSocket: false);

                                var buffer = new byte[65536];
                                int bytesRead;
                                long totalSent = 0;

                                // The file is copied in 64 KiB chunks; Bytes is updated after each
                                // chunk, and a progress report goes out at most once a second.
                                // Example: a 204800-byte file is sent as chunks of 65536, 65536,
                                // 65536 and 8192 bytes.
                                while ((bytesRead = await fs.ReadAsync(buffer, 0, buffer.Length, sessionToken)) > 0)
                                {
                                    await dataStream.WriteAsync(buffer, 0, bytesRead, sessionToken);
                                    totalSent += bytesRead;
                                    record.Bytes = totalSent;

                                    if ((DateTime.UtcNow - lastReportTime).TotalSeconds >= 1.0)
                                    {
                                        lastReportTime = DateTime.UtcNow;
                                        record.Elapsed = DateTime.UtcNow - startTime;
                                        _sink.Transfer(record);
                                    }
                                }

                                // Shutting down both directions before the 226 reply marks the end
                                // of the file for the client.
                                dataSocket.Shutdown(SocketShutdown.Both);
                                record.Completed = true;
                                record.Result = "OK";
                                record.Elapsed = DateTime.UtcNow - startTime;
                                _sink.Transfer(record);

                                await SendLineAsync(stream, "226 Transfer complete.\r\n", sessionToken);
                            }
                            catch (Exception ex)
                            {
                                // Errors during the copy, including cancellation by Abort or Stop,
                                // close the record with an Error result and send 451.
                                record.Completed = true;
                                record.Result = $"Error: {ex.Message}";
                                record.Elapsed = DateTime.UtcNow - startTime;
                                _sink.Transfer(record);
                                await SendLineAsync(stream, $"451 Transfer aborted: {ex.Message}\r\n", sessionToken);
                            }
                            finally
                            {
                                // Clearing ActiveDataSocket and the set entry stops Abort and Stop
                                // from reaching a socket this block has finished with.
                                session.ActiveDataSocket = null;
                                _activeSockets.TryRemove(dataSocket, out _);
                            }
                        }
                        finally
                        {
                            dataSocket?.Dispose();
                        }
                        continue;
                    }

                    // --- STOR (Upload) ---
                    if (cmd == "STOR")
                    {
                        if (string.IsNullOrWhiteSpace(arg))
                        {
                            await SendLineAsync(stream, "501 Syntax error in parameters.\r\n", ct);
                            continue;
                        }
                        var full = NormalizeFtpPath(currentDir, arg);
                        // The gate, the record and TryResolveUpload see only what Path.GetFileName
                        // returns for the normalized path after slashes become backslashes. The
                        // current directory does not choose the upload location; TryResolveUpload
                        // works from RootFolder and UploadsSubfolder.
                        var relative = System.IO.Path.GetFileName(full.Replace('/', '\\'));
                        var record = new TransferRecord { Protocol = "FTP", Client = clientEp.Address, RequestedName = relative, Direction = TransferDirection.Write, TotalBytes = -1L };

                        // Upload checks run in a fixed order: uploads enabled, gate, free disk
                        // space, path resolution, then an open passive listener. Each failing
                        // check before the last writes a record with its own result.
                        if (!_options.AllowUploads)
                        {
                            record.Result = "Refused";
                            record.Reason = "uploads are turned off";
                            _sink.Transfer(record);
                            await SendLineAsync(stream, "550 Uploads are disabled on this server.\r\n", ct);
                            continue;
                        }

                        var decision = _gate.Check(clientEp.Address, relative, TransferDirection.Write);
                        if (decision == GateDecision.Deny)
                        {
                            record.Result = "Refused";
                            record.Reason = "this client address is not allowed";
                            _sink.Transfer(record);
                            await SendLineAsync(stream, "550 Access denied by security policy.\r\n", ct);
                            continue;
                        }
                        else if (decision == GateDecision.Pending)
                        {
                            record.Result = "Pending";
                            _sink.Transfer(record);
                            await SendLineAsync(stream, "421 Transfer pending user approval. Please retry later.\r\n", ct);
                            break;
                        }

                        var driveRoot = System.IO.Path.GetPathRoot(_options.RootFolder);
                        // Free space is read from the drive holding RootFolder; below
                        // MinFreeDiskBytes the upload is refused with 452 before any data is read.
                        // An empty path root skips the check.
                        if (!string.IsNullOrEmpty(driveRoot) && new System.IO.DriveInfo(driveRoot).AvailableFreeSpace < _options.MinFreeDiskBytes)
                        {
                            record.Result = "DiskLow";
                            _sink.Transfer(record);
                            await SendLineAsync(stream, "452 Insufficient free disk space on server.\r\n", ct);
                            continue;
                        }

                        if (!ServeRootValidator.TryResolveUpload(_options.RootFolder, relative, _options.UploadsSubfolder, out var targetDir, out var rejection))
                        {
                            record.Result = "Refused";
                            record.Reason = rejection;
                            _sink.Transfer(record);
                            await SendLineAsync(stream, $"550 Access violation: {rejection}\r\n", ct);
                            continue;
                        }

                        record.ResolvedPath = targetDir;

                        if (passiveListener == null)
                        {
                            await SendLineAsync(stream, "425 Use PASV or EPSV first.\r\n", ct);
                            continue;
                        }

                        // The record is reported once the target is known and before the 150
                        // reply, so the sink sees the upload as started.
                        _sink.Transfer(record);

                        await SendLineAsync(stream, $"150 Opening BINARY mode data connection for {relative}.\r\n", sessionToken);

                        using var dataSocket = await AcceptDataSocketWithIpCheckAsync(passiveListener, clientEp.Address, controlSocket, stream, reader, session, sessionToken);
                        try
                        {
                            ClosePassiveListener(ref passiveListener, session);
                            if (dataSocket == null)
                            {
                                record.Result = "Aborted";
                                record.Completed = true;
                                _sink.Transfer(record);
                                continue;
                            }

                            var lastReportTime = DateTime.UtcNow;
                            var startTime = DateTime.UtcNow;
                            try
                            {
                                session.ActiveDataSocket = dataSocket;
                                // FileShare.None keeps other openers out of the file while the
                                // upload is written.
                                using var fs = new System.IO.FileStream(targetDir, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None);
                                using var dataStream = new NetworkStream(dataSocket, ownsSocket: false);

                                var buffer = new byte[65536];
                                int bytesRead;
                                long totalSent = 0;

                                // Data is read until the client closes its side, which is how the
                                // end of an upload is signalled in stream mode.
                                while ((bytesRead = await dataStream.ReadAsync(buffer, 0, buffer.Length, sessionToken)) > 0)
                                {
                                    await fs.WriteAsync(buffer, 0, bytesRead, sessionToken);
                                    totalSent += bytesRead;
                                    record.Bytes = totalSent;

                                    // The limit is checked after each chunk is written, so the
                                    // file can pass MaxUploadBytes by up to one chunk before it is
                                    // deleted. Example: with a limit of 100000 bytes and full 64
                                    // KiB chunks, the second chunk brings the total to 131072, the
                                    // file is removed and 552 is sent.
                                    if (totalSent > _options.MaxUploadBytes)
                                    {
                                        fs.Close();
                                        System.IO.File.Delete(targetDir);
                                        record.Completed = true;
                                        record.Result = "TooLarge";
                                        _sink.Transfer(record);
                                        await SendLineAsync(stream, $"552 Upload exceeds maximum allowed file size.\r\n", sessionToken);
                                        break;
                                    }

                                    if ((DateTime.UtcNow - startTime).TotalSeconds >= 1.0)
                                    {
                                        startTime = DateTime.UtcNow;
                                        record.Elapsed = DateTime.UtcNow - lastReportTime;
                                        _sink.Transfer(record);
                                    }
                                }

                                // After the size-limit break the Result is already TooLarge, so
                                // the OK report and the 226 reply are skipped.
                                if (record.Result != "TooLarge")
                                {
                                    record.Completed = true;
                                    record.Result = "OK";
                                    record.Elapsed = DateTime.UtcNow - lastReportTime;
                                    _sink.Transfer(record);
                                    await SendLineAsync(stream, "226 Transfer complete.\r\n", sessionToken);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The file at targetDir is deleted on any error, including
                                // cancellation, and a failure of the delete itself is ignored.
                                try { System.IO.File.Delete(targetDir); } catch { }
                                record.Completed = true;
                                record.Result = $"Error: {ex.Message}";
                                record.Elapsed = DateTime.UtcNow - lastReportTime;
                                _sink.Transfer(record);
                                await SendLineAsync(stream, $"451 Transfer aborted: {ex.Message}\r\n", sessionToken);
                            }
                            finally
                            {
                                session.ActiveDataSocket = null;
                                _activeSockets.TryRemove(dataSocket, out _);
                            }
                        }
                        finally
                        {
                            dataSocket?.Dispose();
                        }
                        continue;
                    }

                    // Other commands
                    await SendLineAsync(stream, "502 Command not implemented.\r\n", ct);
                }
            }
            finally
            {
                // Runs on every exit from the session, so a PASV listener that was never used is
                // still stopped and taken out of the server-wide set.
                ClosePassiveListener(ref passiveListener, session);
            }
        }

        /// <summary>
        /// Returns a started listener and its port, or (null, 0) when none could be opened; callers
        /// answer that with 425. A PassivePortMin of zero or less lets the system choose any free
        /// port. Otherwise the range is scanned from low to high and the first free port wins; for
        /// example, with 50000 to 50010 and 50000 busy, the listener gets 50001.
        /// </summary>
        private (TcpListener?, int) CreatePassiveListener()
        {
            if (_options.PassivePortMin <= 0)
            {
                // OS assigned ephemeral port
                try
                {
                    var l = new TcpListener(_options.BindIp, 0);
                    l.Start();
                    var port = ((IPEndPoint)l.LocalEndpoint).Port;
                    return (l, port);
                }
                catch
                {
                    return (null, 0);
                }
            }
            else
            {
                // The bounds are swapped if given in reverse, so 50010 and 50000 scan the same
                // range as 50000 and 50010.
                var min = Math.Min(_options.PassivePortMin, _options.PassivePortMax);
                var max = Math.Max(_options.PassivePortMin, _options.PassivePortMax);
                for (int p = min; p <= max; p++)
                {
                    try
                    {
                        var l = new TcpListener(_options.BindIp, p);
                        l.Start();
                        return (l, p);
                    }
                    catch (SocketException)
                    {
                        // port in use, try next port
                        continue;
                    }
                }
                return (null, 0);
            }
        }

        /// <summary>
        /// Takes the listener by reference so the caller's variable is set to null, which is what
        /// makes the next data command require a fresh PASV or EPSV. With a null listener it only
        /// clears the session's pointer.
        /// </summary>
        private void ClosePassiveListener(ref TcpListener? listener, FtpSessionHandle? session = null)
        {
            if (listener != null)
            {
                _activePassiveListeners.TryRemove(listener, out _);
                try { listener.Stop(); } catch { }
                listener = null;
            }

            if (session != null)
            {
                session.ActivePassiveListener = null;
            }
        }

        /// <summary>
        /// Waits up to ten seconds for the client's data connection while watching the control
        /// connection, and returns the data socket or null. On null the method has already sent any
        /// needed reply on the control connection, so callers only clean up. An accepted socket
        /// must come from the same address as the control connection, or it is closed and refused
        /// with 425.
        /// </summary>
        private async Task<Socket?> AcceptDataSocketWithIpCheckAsync(TcpListener listener, IPAddress controlClientIp, Socket controlSocket, Stream controlStream, StreamReader controlReader, FtpSessionHandle session, CancellationToken ct)
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            // The accept and the control watch race each other, and whichever finishes first
            // decides the outcome.
            var acceptTask = listener.AcceptSocketAsync(linked.Token).AsTask();

            // Polls the control socket every 50 milliseconds. Readable with no bytes available
            // means the peer closed it; readable with bytes means a command arrived during the
            // wait.
            var watchTask = Task.Run(async () =>
            {
                try
                {
                    while (!linked.Token.IsCancellationRequested)
                    {
                        bool readReady = controlSocket.Poll(0, SelectMode.SelectRead);
                        if (readReady)
                        {
                            if (controlSocket.Available == 0)
                                return ControlWatchStatus.Eof;
                            return ControlWatchStatus.DataAvailable;
                        }
                        await Task.Delay(50, linked.Token);
                    }
                }
                catch (OperationCanceledException) { }
                catch { }
                // Cancellation or any error in the watch yields None. That falls through to
                // awaiting the accept, where the same cancellation surfaces as
                // OperationCanceledException.
                return ControlWatchStatus.None;
            });

            try
            {
                var completed = await Task.WhenAny(acceptTask, watchTask);

                if (completed == watchTask)
                {
                    var status = await watchTask;
                    if (status == ControlWatchStatus.Eof)
                    {
                        _sink.Info($"FTP client {controlClientIp} closed control connection while waiting for data connection.");
                        return null;
                    }
                    else if (status == ControlWatchStatus.DataAvailable)
                    {
                        // The line is read through the session's own reader, so it is used up here
                        // and the session loop never sees it. ABOR gets 426 followed by 226, QUIT
                        // gets 221, and any other command aborts the pending transfer with 426.
                        var peekLine = await ReadControlLineAsync(controlReader, linked.Token);
                        var peekCmd = peekLine?.Trim().ToUpperInvariant() ?? "";
                        if (peekCmd.StartsWith("ABOR"))
                        {
                            _sink.Info($"FTP client {controlClientIp} sent ABOR during data wait.");
                            await SendLineAsync(controlStream, "426 Transfer aborted by client.\r\n", ct);
                            await SendLineAsync(controlStream, "226 Data connection closed.\r\n", ct);
                            return null;
                        }
                        else if (peekCmd.StartsWith("QUIT"))
                        {
                            _sink.Info($"FTP client {controlClientIp} sent QUIT during data wait.");
                            await SendLineAsync(controlStream, "221 Service closing control connection.\r\n", ct);
                            return null;
                        }
                        else
                        {
                            _sink.Warn($"FTP client {controlClientIp} sent '{peekCmd}' during data wait: aborting transfer.");
                            await SendLineAsync(controlStream, "426 Transfer aborted.\r\n", ct);
                            return null;
                        }
                    }
                }

                // Reached when the accept won or the watch returned None; awaiting a cancelled or
                // failed accept throws into the handlers below.
                var dataSocket = await acceptTask;
                // Added to the server-wide set at once, so Stop can close it even before the
                // session stores it as its data socket.
                _activeSockets.TryAdd(dataSocket, 0);
                var remoteEp = (IPEndPoint)dataSocket.RemoteEndPoint!;

                // Only the address is compared, not the port, so any data connection from an
                // address other than the control connection's is refused.
                if (!remoteEp.Address.Equals(controlClientIp))
                {
                    _sink.Warn($"FTP data connection rejected from foreign IP {remoteEp.Address} (control IP was {controlClientIp})");
                    dataSocket.Close();
                    _activeSockets.TryRemove(dataSocket, out _);
                    await SendLineAsync(controlStream, "425 Security violation: data connection must originate from control IP.\r\n", ct);
                    return null;
                }

                return dataSocket;
            }
            catch (OperationCanceledException)
            {
                // Only the ten-second timeout gets a 425 reply; if the session itself was
                // cancelled, the reply is skipped because the connection is closing.
                if (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    await SendLineAsync(controlStream, "425 Data connection timed out waiting for client.\r\n", ct);
                }
                return null;
            }
            catch (Exception ex)
            {
                if (_isRunning && !ct.IsCancellationRequested)
                {
                    await SendLineAsync(controlStream, $"425 Can't open data connection: {ex.Message}\r\n", ct);
                }
                return null;
            }
            finally
            {
                // Cleared on every exit; callers close the listener itself right after this
                // returns.
                session.ActivePassiveListener = null;
            }
        }

        /// <summary>
        /// Result of watching the control connection during a data wait.
        /// </summary>
        private enum ControlWatchStatus
        {
            None,
            Eof,
            DataAvailable
        }

        /// <summary>
        /// Produces a rooted virtual path with forward slashes and no ".", ".." or empty segments,
        /// without touching the disk and never above "/". Example: current "/a/b" with "../c" gives
        /// "/a/c", "/x/../../y" gives "/y", and a blank path returns currentDir unchanged.
        /// </summary>
        public static string NormalizeFtpPath(string currentDir, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return currentDir;

            string cleanPath = path.Trim();
            // A path wrapped in double quotes has the quotes removed and is trimmed again, so a
            // quoted name with spaces is handled like the bare name.
            if (cleanPath.Length >= 2 && cleanPath.StartsWith("\"") && cleanPath.EndsWith("\""))
            {
                cleanPath = cleanPath.Substring(1, cleanPath.Length - 2).Trim();
            }

            string combined;
            // A leading slash or backslash makes the path absolute and ignores currentDir; both
            // characters also split segments below.
            if (cleanPath.StartsWith("/") || cleanPath.StartsWith("\\"))
            {
                combined = cleanPath;
            }
            else
            {
                combined = currentDir == "/" ? "/" + cleanPath : currentDir + "/" + cleanPath;
            }

            var segments = combined.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            var stack = new List<string>();
            foreach (var seg in segments)
            {
                if (seg == ".") continue;
                if (seg == "..")
                {
                    // An extra ".." at the root is dropped, which keeps the result inside "/".
                    if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                }
                else
                {
                    stack.Add(seg);
                }
            }

            return "/" + string.Join("/", stack);
        }

        /// <summary>
        /// A null on either side counts as no match; both strings are compared as UTF-8 bytes.
        /// </summary>
        private static bool ConstantTimeEquals(string? a, string? b)
        {
            if (a == null || b == null) return false;
            var aBytes = Encoding.UTF8.GetBytes(a);
            var bBytes = Encoding.UTF8.GetBytes(b);
            return CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
        }

        /// <summary>
        /// Reads one command line up to its line feed, without the CR before it, or the last
        /// characters before end of stream; null at end of stream. A line longer than 8192
        /// characters throws IOException, which ends the session, so a client sending no line
        /// break cannot make the server hold an ever-growing line.
        /// </summary>
        private static async Task<string?> ReadControlLineAsync(StreamReader reader, CancellationToken ct)
        {
            var line = new StringBuilder();
            var next = new char[1];
            while (await reader.ReadAsync(next.AsMemory(), ct) == 1)
            {
                if (next[0] == '\n') return line.ToString().TrimEnd('\r');
                if (line.Length == 8192) throw new IOException("FTP command line too long.");
                line.Append(next[0]);
            }
            return line.Length > 0 ? line.ToString() : null;
        }

        /// <summary>
        /// Replies are encoded as ASCII, so non-ASCII characters in a reply, such as in a file name
        /// or exception text, are sent as question marks. Flushing after each reply makes sure it
        /// reaches the client before the next read.
        /// </summary>
        private static async Task SendLineAsync(Stream stream, string line, CancellationToken ct)
        {
            var bytes = Encoding.ASCII.GetBytes(line);
            await stream.WriteAsync(bytes, 0, bytes.Length, ct);
            await stream.FlushAsync(ct);
        }

        /// <summary>
        /// Used in the accept loop, where no NetworkStream exists yet, to send a single refusal
        /// reply straight on the socket.
        /// </summary>
        private static async Task SendRawAsync(Socket socket, string line, CancellationToken ct)
        {
            var bytes = Encoding.ASCII.GetBytes(line);
            await socket.SendAsync(bytes, SocketFlags.None, ct);
        }
    }
}
