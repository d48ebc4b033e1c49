/*
 * Wraps the TFTP and FTP servers behind IServerEngine, and gathers every outside dependency of the
 * file server as a replaceable delegate with a working default. Each port comes from an explicit
 * init value, or else from the current app settings, limited to a valid range. Adapter snapshots,
 * root checks, the firewall scope, the link guard, engine creation, port probes, logging and the
 * clock are each a delegate, so any of them can be replaced when the dependencies are built.
 */
using System.Net;
using NetWorks.Helpers;
using NetWorks.Services.MicroDhcp;

namespace NetWorks.Services.FileServer;

/// <summary>
/// Adapts the TFTP server to the file server's engine contract.
/// </summary>
public sealed class TftpEngine : IServerEngine
{
    private readonly TftpServer _s;
    /// <summary>
    /// Each adapter only forwards calls to the server it creates at construction, and disposes that
    /// server when it is disposed itself.
    /// </summary>
    public TftpEngine(FileServerOptions o, IClientGate g, IFileServerSink k) => _s = new(o, g, k);
    public IPEndPoint? LocalEndPoint => _s.LocalEndPoint;
    public void Start() => _s.Start();
    public void Stop() => _s.Stop();
    public void Dispose() => _s.Dispose();
}

/// <summary>
/// Adapts the FTP server to the file server's engine contract.
/// </summary>
public sealed class FtpEngine : IServerEngine
{
    private readonly FtpServer _s;
    public FtpEngine(FileServerOptions o, IClientGate g, IFileServerSink k) => _s = new(o, g, k);
    public IPEndPoint? LocalEndPoint => _s.LocalEndPoint;
    public void Start() => _s.Start();
    public void Stop() => _s.Stop();
    public void Dispose() => _s.Dispose();
}

/// <summary>Service seams for the file server.</summary>
public sealed class FileServerDependencies
{
    private int? _tftpPort;
    private int? _ftpPort;

    /// <summary>The configured port, or the protocol default when it is not set.</summary>
    public int TftpPort
    {
        // Without an init value, the setting is read again on every get, so a stored 0 or 70000
        // gives 69.
        get => _tftpPort ?? PortOrDefault(SettingsManager.Current.FileServerTftpPort, 69);
        init => _tftpPort = value;
    }

    /// <summary>The configured port, or the protocol default when it is not set.</summary>
    public int FtpPort
    {
        get => _ftpPort ?? PortOrDefault(SettingsManager.Current.FileServerFtpPort, 21);
        init => _ftpPort = value;
    }

    /// <summary>
    /// Anything outside 1-65535 falls back to the default.
    /// </summary>
    public static int PortOrDefault(int port, int fallback) =>
        port is >= 1 and <= 65535 ? port : fallback;

    public Func<string, AdapterFacts?> Snapshot { get; init; } = AdapterEligibility.Snapshot;
    public Func<string, (bool Ok, string Reason)> ValidateRoot { get; init; } = ServeRootValidator.Validate;
    public Func<string, bool> IsCloudSynced { get; init; } = ServeRootValidator.IsCloudSynced;
    public Func<bool, string, string, IFirewallScope> FirewallFactory { get; init; } =
        (tftp, ftpPorts, scope) => new FileServerFirewallScope(tftp, ftpPorts, scope);

    /// <summary>
    /// The guard is built from the adapter facts captured at start and uses
    /// FileServerGuardRules.Evaluate as its rule. The rule's third input is ignored.
    /// </summary>
    public Func<AdapterFacts, ILinkGuard> GuardFactory { get; init; } =
        facts => new LinkGuard(facts, false, null,
            (armed, now, _) => FileServerGuardRules.Evaluate(armed, now));

    public Func<FileServerOptions, IClientGate, IFileServerSink, IServerEngine> TftpFactory { get; init; } =
        (o, g, k) => new TftpEngine(o, g, k);
    public Func<FileServerOptions, IClientGate, IFileServerSink, IServerEngine> FtpFactory { get; init; } =
        (o, g, k) => new FtpEngine(o, g, k);

    /// <summary>
    /// MicroDhcp's pool address while it is running, or null when it is not.
    /// </summary>
    public Func<IPAddress?> DhcpLeasedClient { get; init; } = () =>
    {
        var dhcp = MicroDhcpService.Instance;
        return dhcp.IsRunning ? dhcp.PoolIp : null;
    };

    /// <summary>
    /// PortProbe takes the address first, so these lambdas swap the argument order.
    /// </summary>
    public Func<int, IPAddress, bool> UdpPortFree { get; init; } = (port, ip) => PortProbe.UdpFree(ip, port);
    public Func<int, IPAddress, bool> TcpPortFree { get; init; } = (port, ip) => PortProbe.TcpFree(ip, port);
    public Action<string, LogLevel> Log { get; init; } =
        (m, l) => LogService.Instance.WriteLogAsync($"[File Server] {m}", l);

    public Func<DateTime> Clock { get; init; } = () => DateTime.UtcNow;

    public bool RunTimer { get; init; } = true;

    /// <summary>
    /// The passive-mode data port range FTP tells clients to dial.
    /// </summary>
    public int FtpPassiveMin { get; init; } = 50000;
    /// <summary>
    /// FtpPassiveMin and FtpPassiveMax bound that range, which is 50000 through 50003 by default.
    /// </summary>
    public int FtpPassiveMax { get; init; } = 50003;
}
