/*
 * Holds the file server's settings, with defaults that bind to loopback and serve no folder until
 * changed.
 */
using System.Net;

namespace NetWorks.Services.FileServer;

public sealed class FileServerOptions
{
    public IPAddress BindIp { get; set; } = IPAddress.Loopback;
    public string RootFolder { get; set; } = "";
    public int Port { get; set; }
    public bool AllowUploads { get; set; }
    public string UploadsSubfolder { get; set; } = "Uploads";
    /// <summary>
    /// Defaults are a 4 GiB upload cap and a 2 GiB free-space floor.
    /// </summary>
    public long MaxUploadBytes { get; set; } = 4L * 1024 * 1024 * 1024;
    public long MinFreeDiskBytes { get; set; } = 2L * 1024 * 1024 * 1024;
    public int MaxConcurrentTransfers { get; set; } = 4;
    public int RetransmitSeconds { get; set; } = 3;
    public int MaxRetries { get; set; } = 5;
    /// <summary>
    /// The default passive range is four ports, the same count as the default
    /// MaxConcurrentTransfers.
    /// </summary>
    public int PassivePortMin { get; set; } = 50000;
    public int PassivePortMax { get; set; } = 50003;
    public string? FtpUser { get; set; }
    public string? FtpPassword { get; set; }
    public int FailedLoginDelaySeconds { get; set; } = 10;
}
