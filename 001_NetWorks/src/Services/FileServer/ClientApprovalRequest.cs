/*
 * Carries one client request for the operator to decide on. The client address is IPAddress.None
 * unless it is set.
 */
using System.Net;

namespace NetWorks.Services.FileServer;

/// <summary>
/// What the server has to tell the operator about a client: which address is
/// asking, whether it is asking to download or to upload, and the file it named.
/// </summary>
public sealed class ClientApprovalRequest
{
    public TransferDirection Direction { get; init; }
    public IPAddress Client { get; init; } = IPAddress.None;
    public string RequestedName { get; init; } = "";
}
