/*
 * The seams between the TFTP and FTP engines and the file server service: the engine contract, the
 * client gate that admits or holds a client, the sink that takes log lines and transfer records,
 * and the two small enums they share.
 */
using System.Net;

namespace NetWorks.Services.FileServer;

/// <summary>Whether a client asks to download (Read) or upload (Write).</summary>
public enum TransferDirection { Read, Write }

/// <summary>The gate's answer: serve, refuse, or hold until the operator decides.</summary>
public enum GateDecision { Allow, Deny, Pending }

/// <summary>One protocol server the file server runs.</summary>
public interface IServerEngine : IDisposable
{
    IPEndPoint? LocalEndPoint { get; }
    void Start();
    void Stop();
}

/// <summary>Decides per connection ("(connect)") and per file whether a client may go on.</summary>
public interface IClientGate
{
    GateDecision Check(IPAddress client, string requestedName, TransferDirection direction);
}

/// <summary>Where the engines report: log lines and transfer records.</summary>
public interface IFileServerSink
{
    void Info(string message);
    void Warn(string message);
    void Transfer(TransferRecord record);
}
