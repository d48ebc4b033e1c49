/*
 * Holds the init-only inputs for one server start: the adapter, the served folder, the enabled
 * protocols, upload and client-admission choices, and a time limit.
 */
namespace NetWorks.Services.FileServer;

/// <summary>
/// Everything the file-server window needs to start a server.
/// </summary>
public sealed class FileServerSettings
{
    /// <summary>
    /// Defaults to 30 minutes when it is not set, whereas a saved profile defaults to 60.
    /// </summary>
    public TimeSpan SessionLimit { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>The adapter to serve on.</summary>
    public string AdapterName { get; init; } = "";

    /// <summary>The folder that is served.</summary>
    public string RootFolder { get; init; } = "";

    public bool EnableTftp { get; init; } = true;
    public bool EnableFtp { get; init; }
    public bool AllowUploads { get; init; }

    /// <summary>
    /// Also admit the device that holds the MicroDhcp pool address.
    /// </summary>
    public bool AllowDhcpLeasedDevice { get; init; }

    /// <summary>
    /// The client allow list as the operator typed it.
    /// </summary>
    public string ClientAllowText { get; init; } = "";
}
