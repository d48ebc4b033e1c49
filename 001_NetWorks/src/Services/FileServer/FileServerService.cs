/*
 * The file server the File Server tool starts and stops: one session at a time, bound to one wired
 * adapter's IPv4 address, serving one folder over TFTP, FTP or both. ArmAsync checks the adapter,
 * folder, allow list and ports, opens the firewall on that adapter, starts the engines through the
 * factories in FileServerDependencies and watches the link; DisarmAsync undoes all of it. The
 * session is the engines' client gate (listed host, DHCP-leased device, or the operator's answer
 * for an address inside a listed block) and their sink (log and transfer list). Built on the
 * pattern of MicroDhcpService.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using NetWorks.Helpers;
using NetWorks.Services.MicroDhcp;

namespace NetWorks.Services.FileServer;

public sealed class FileServerService : INotifyPropertyChanged
{
    private static readonly Lazy<FileServerService> _instance =
        new(() => new FileServerService(new FileServerDependencies()));

    public static FileServerService Instance => _instance.Value;

    /// <summary>How long before the session ends the operator is warned, once per session.</summary>
    public static readonly TimeSpan EndingSoonWarning = TimeSpan.FromMinutes(2);

    /// <summary>The shared FTP user name; the password is new for every session.</summary>
    public const string DefaultFtpUser = "nwtech";

    /// <summary>The transfer list keeps this many records, newest last.</summary>
    public const int MaxRecentTransfers = 200;

    private readonly FileServerDependencies _d;
    private readonly object _lock = new();
    private Session? _session;
    private bool _arming;
    private Timer? _timer;
    private bool _warnedEnding;
    private readonly List<TransferRecord> _transfers = new();

    public FileServerService(FileServerDependencies deps)
    {
        _d = deps;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<TransferRecord>? TransferChanged;
    public event Action<ClientApprovalRequest>? ApprovalRequested;
    public event Action<TimeSpan>? SessionEndingSoon;

    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public bool IsRunning { get { lock (_lock) return _session != null; } }
    public DateTime? SessionEndsUtc { get; private set; }
    public string? AdapterName { get; private set; }
    public string? RootFolder { get; private set; }
    public IPAddress? BindIp { get; private set; }
    public bool UploadsEnabled { get; private set; }
    /// <summary>The FTP control port in use, or 0 when FTP is not served.</summary>
    public int FtpPortInUse { get; private set; }
    /// <summary>The TFTP port in use, or 0 when TFTP is not served.</summary>
    public int TftpPortInUse { get; private set; }
    public string? FtpUser { get; private set; }
    public string? FtpPassword { get; private set; }
    public IReadOnlyList<string> Warnings { get; private set; } = Array.Empty<string>();
    /// <summary>Why the last session stopped, or empty if none has stopped yet.</summary>
    public string LastStopReason { get; private set; } = "";

    public IReadOnlyList<TransferRecord> RecentTransfers
    {
        get { lock (_transfers) return _transfers.ToList(); }
    }

    public string StatusText
    {
        get
        {
            if (!IsRunning) return LastStopReason.Length > 0 ? "Stopped: " + LastStopReason : "Off";
            var protocols = new List<string>();
            if (TftpPortInUse > 0) protocols.Add($"TFTP (UDP {TftpPortInUse})");
            if (FtpPortInUse > 0) protocols.Add($"FTP (TCP {FtpPortInUse})");
            return $"FILE SERVER RUNNING on {AdapterName} at {BindIp}: {string.Join(" and ", protocols)}";
        }
    }

    /// <summary>The folder offered by "Use suggested folder": the setting, else a fixed folder.</summary>
    public static string SuggestedRootFolder
    {
        get
        {
            try
            {
                var configured = SettingsManager.Current.FileServerDefaultFolder;
                if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
            }
            catch
            {
                // Settings unreadable: fall back to the fixed folder.
            }
            // The root of the system drive, away from a Documents folder that may be cloud-synced.
            var drive = Path.GetPathRoot(Environment.SystemDirectory);
            return Path.Combine(string.IsNullOrEmpty(drive)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : drive, "NetWorks-Files");
        }
    }

    /// <summary>Creates the suggested folder when missing; null with an error when it cannot.</summary>
    public static string? EnsureSuggestedFolder(out string error)
    {
        error = "";
        var path = SuggestedRootFolder;
        try
        {
            Directory.CreateDirectory(path);
            return path;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    // ---- Arming ----

    /// <summary>
    /// Starts serving with these settings. Refuses, with the reason, when a check fails; nothing is
    /// left open after a refusal.
    /// </summary>
    public async Task<ArmResult> ArmAsync(FileServerSettings s)
    {
        lock (_lock)
        {
            if (_session != null || _arming) return ArmResult.Fail("The file server is already running.");
            _arming = true;
        }

        var session = new Session(this);
        try
        {
            var facts = _d.Snapshot(s.AdapterName);
            if (facts == null) return await Abort(session, $"Adapter '{s.AdapterName}' was not found.");

            var problems = FileServerEligibility.Problems(facts);
            if (problems.Count > 0) return await Abort(session, "This adapter cannot be used: " + string.Join(" ", problems));
            var warnings = new List<string>(FileServerEligibility.Warnings(facts));

            var root = s.RootFolder.Trim();
            var (rootOk, rootReason) = _d.ValidateRoot(root);
            if (!rootOk) return await Abort(session, rootReason);
            root = Path.GetFullPath(root);
            if (_d.IsCloudSynced(root))
                warnings.Add("The served folder is kept by a cloud sync client. Files may be placeholders that are not on "
                    + "this PC yet, and uploads will be synced to the cloud.");

            if (!s.EnableTftp && !s.EnableFtp) return await Abort(session, "Turn on TFTP, FTP or both.");

            var (ip, mask) = facts.PrimaryAddress!.Value;
            if (!ClientAllowList.TryParse(s.ClientAllowText, ip, mask, out var list, out var listError))
                return await Abort(session, listError);
            if (list.Count == 0 && !s.AllowDhcpLeasedDevice)
                return await Abort(session, "No client is allowed. Enter the device's address, or allow the device the Integrated DHCP server gives an address to.");

            if (s.EnableTftp && !_d.UdpPortFree(_d.TftpPort, ip))
                return await Abort(session, $"UDP port {_d.TftpPort} is already in use on {ip}. Close the other TFTP server first.");
            if (s.EnableFtp && !_d.TcpPortFree(_d.FtpPort, ip))
                return await Abort(session, $"TCP port {_d.FtpPort} is already in use on {ip}. Close the other FTP server first.");

            // The rules only admit the adapter's own subnet: every listed client and the DHCP
            // pool address lie inside it.
            uint net = AdapterEligibility.ToUInt(ip) & AdapterEligibility.ToUInt(mask);
            string remoteScope = $"{AdapterEligibility.FromUInt(net)}/{mask}";
            session.Firewall = _d.FirewallFactory(s.EnableTftp,
                s.EnableFtp ? $"{_d.FtpPort},{_d.FtpPassiveMin}-{_d.FtpPassiveMax}" : null, remoteScope);
            var fw = await session.Firewall.PrepareAsync(s.AdapterName).ConfigureAwait(false);
            if (!fw.Ok) return await Abort(session, fw.Message);

            // The transfer list shows this session only; the last session's list stays until now.
            lock (_transfers) _transfers.Clear();
            session.AllowList = list;
            session.AllowDhcpLeased = s.AllowDhcpLeasedDevice;
            string? user = s.EnableFtp ? DefaultFtpUser : null;
            string? password = s.EnableFtp ? NewPassword() : null;

            FileServerOptions Options(int port) => new()
            {
                BindIp = ip,
                RootFolder = root,
                Port = port,
                AllowUploads = s.AllowUploads,
                PassivePortMin = _d.FtpPassiveMin,
                PassivePortMax = _d.FtpPassiveMax,
                FtpUser = user,
                FtpPassword = password,
            };

            try
            {
                if (s.EnableTftp)
                {
                    session.Tftp = _d.TftpFactory(Options(_d.TftpPort), session, session);
                    session.Tftp.Start();
                }
                if (s.EnableFtp)
                {
                    session.Ftp = _d.FtpFactory(Options(_d.FtpPort), session, session);
                    session.Ftp.Start();
                }
            }
            catch (SocketException ex)
            {
                return await Abort(session, $"Could not open the server port on {ip}: {ex.Message}");
            }

            session.Guard = _d.GuardFactory(facts);
            session.Guard.Violation += reason => { _ = DisarmAsync(reason); };

            lock (_lock)
            {
                _session = session;
                _arming = false;
                AdapterName = s.AdapterName;
                RootFolder = root;
                BindIp = ip;
                UploadsEnabled = s.AllowUploads;
                TftpPortInUse = session.Tftp?.LocalEndPoint?.Port ?? 0;
                FtpPortInUse = session.Ftp?.LocalEndPoint?.Port ?? 0;
                FtpUser = user;
                FtpPassword = password;
                Warnings = warnings;
                LastStopReason = "";
                SessionEndsUtc = _d.Clock() + s.SessionLimit;
                _warnedEnding = false;
            }

            session.Guard.Start();

            if (_d.RunTimer)
                _timer = new Timer(_ => Tick(_d.Clock()), null, 1000, 1000);

            NotifyAll();
            _d.Log($"Started on '{s.AdapterName}' ({ip}), serving {root}"
                   + (TftpPortInUse > 0 ? $"; TFTP on UDP {TftpPortInUse}" : "")
                   + (FtpPortInUse > 0 ? $"; FTP on TCP {FtpPortInUse}" : "")
                   + $"; uploads {(s.AllowUploads ? "on" : "off")}; session limit {s.SessionLimit.TotalMinutes:0} minutes.",
                LogLevel.INFO);
            foreach (var w in warnings) _d.Log("Warning: " + w, LogLevel.WARNING);

            return new ArmResult { Ok = true, Warnings = warnings, Message = $"File server running on '{s.AdapterName}' at {ip}." };
        }
        catch (Exception ex)
        {
            return await Abort(session, "Could not start: " + ex.Message);
        }
    }

    private async Task<ArmResult> Abort(Session session, string message)
    {
        lock (_lock)
        {
            if (ReferenceEquals(_session, session)) _session = null;
            session.Stopped = true;
            _arming = false;
        }
        try { session.Guard?.Dispose(); } catch { }
        session.StopEngines();
        if (session.Firewall != null)
            await session.Firewall.RemoveAsync().ConfigureAwait(false);
        _d.Log("Refused to start: " + message, LogLevel.WARNING);
        return ArmResult.Fail(message);
    }

    private static string NewPassword() =>
        RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789", 12);

    // ---- Operator answers ----

    /// <summary>
    /// Records the operator's answer for this address for the rest of the session. The device is
    /// served (or refused) on its next request.
    /// </summary>
    public void ApproveClient(IPAddress client, bool allow)
    {
        lock (_lock)
        {
            if (_session == null) return;
            _session.Decisions[client] = allow;
        }
        _d.Log($"{client} was {(allow ? "allowed" : "refused")} by you for this session.", LogLevel.INFO);
    }

    // ---- Timer ----

    public void Tick(DateTime nowUtc)
    {
        string? expired = null;
        TimeSpan? warnIn = null;
        lock (_lock)
        {
            if (_session == null || !SessionEndsUtc.HasValue) return;
            var left = SessionEndsUtc.Value - nowUtc;
            if (left <= TimeSpan.Zero)
                expired = "The session limit was reached. Start it again if you still need it.";
            else if (!_warnedEnding && left <= EndingSoonWarning)
            {
                _warnedEnding = true;
                warnIn = left;
            }
        }
        if (warnIn.HasValue) SessionEndingSoon?.Invoke(warnIn.Value);
        if (expired != null) _ = DisarmAsync(expired);
    }

    // ---- Disarm ----

    /// <summary>Stops the engines, removes the firewall rules and clears the session.</summary>
    public async Task DisarmAsync(string reason)
    {
        Session? session;
        lock (_lock)
        {
            session = _session;
            if (session == null) return;
            _session = null;
            session.Stopped = true;
            _timer?.Dispose();
            _timer = null;
            LastStopReason = reason;
            AdapterName = null;
            RootFolder = null;
            BindIp = null;
            UploadsEnabled = false;
            TftpPortInUse = 0;
            FtpPortInUse = 0;
            FtpUser = null;
            FtpPassword = null;
            Warnings = Array.Empty<string>();
            SessionEndsUtc = null;
        }

        try { session.Guard?.Dispose(); } catch { }
        await Task.Run(session.StopEngines).ConfigureAwait(false);
        if (session.Firewall != null)
            await session.Firewall.RemoveAsync().ConfigureAwait(false);

        _d.Log("Stopped: " + reason, LogLevel.INFO);
        NotifyAll();
    }

    private void NotifyAll()
    {
        Notify(nameof(AdapterName));
        Notify(nameof(RootFolder));
        Notify(nameof(BindIp));
        Notify(nameof(UploadsEnabled));
        Notify(nameof(TftpPortInUse));
        Notify(nameof(FtpPortInUse));
        Notify(nameof(FtpUser));
        Notify(nameof(FtpPassword));
        Notify(nameof(Warnings));
        Notify(nameof(SessionEndsUtc));
        Notify(nameof(StatusText));
        Notify(nameof(IsRunning));
    }

    // ---- Gate and sink ----

    private GateDecision Check(Session s, IPAddress client, string requestedName, TransferDirection direction)
    {
        if (client.IsIPv4MappedToIPv6) client = client.MapToIPv4();
        IPAddress? leased = s.AllowDhcpLeased ? _d.DhcpLeasedClient() : null;
        bool ask;
        lock (_lock)
        {
            if (s.Stopped) return GateDecision.Deny;
            if (s.Decisions.TryGetValue(client, out var allowed)) return allowed ? GateDecision.Allow : GateDecision.Deny;
            if (s.AllowList.MatchesExactly(client)) return GateDecision.Allow;
            if (leased != null && leased.Equals(client)) return GateDecision.Allow;
            // Inside a listed block but not named: the operator decides, asked once per address
            // (TFTP devices repeat their request while they wait).
            if (!s.AllowList.Matches(client)) return GateDecision.Deny;
            ask = s.Asked.Add(client);
        }
        if (ask)
        {
            _d.Log($"{client} asks to {(direction == TransferDirection.Read ? "download" : "upload")} '{requestedName}'. Waiting for your answer.", LogLevel.INFO);
            ApprovalRequested?.Invoke(new ClientApprovalRequest { Client = client, Direction = direction, RequestedName = requestedName });
        }
        return GateDecision.Pending;
    }

    private void OnTransfer(TransferRecord record)
    {
        // Engines report the same record at start, during and at the end; it is listed once.
        lock (_transfers)
        {
            if (!_transfers.Contains(record))
            {
                _transfers.Add(record);
                if (_transfers.Count > MaxRecentTransfers) _transfers.RemoveAt(0);
            }
        }
        TransferChanged?.Invoke(record);
    }

    /// <summary>One running session: its engines, firewall, guard and client decisions.</summary>
    private sealed class Session : IClientGate, IFileServerSink
    {
        private readonly FileServerService _owner;
        public Session(FileServerService owner) => _owner = owner;

        public IServerEngine? Tftp;
        public IServerEngine? Ftp;
        public IFirewallScope? Firewall;
        public ILinkGuard? Guard;
        public ClientAllowList AllowList = ClientAllowList.Empty;
        public bool AllowDhcpLeased;
        /// <summary>Set once the session is stopped or refused; the gate then refuses everyone.</summary>
        public bool Stopped;
        public readonly Dictionary<IPAddress, bool> Decisions = new();
        public readonly HashSet<IPAddress> Asked = new();

        public GateDecision Check(IPAddress client, string requestedName, TransferDirection direction)
            => _owner.Check(this, client, requestedName, direction);

        public void Info(string message) => _owner._d.Log(message, LogLevel.INFO);
        public void Warn(string message) => _owner._d.Log(message, LogLevel.WARNING);
        public void Transfer(TransferRecord record) => _owner.OnTransfer(record);

        public void StopEngines()
        {
            foreach (var e in new[] { Tftp, Ftp })
            {
                if (e == null) continue;
                try { e.Stop(); } catch { }
                try { e.Dispose(); } catch { }
            }
        }
    }
}
