/*
 * Holds the details and outcome of one file transfer as plain settable properties, with no
 * behaviour of its own.
 */
using System;
using System.Net;

namespace NetWorks.Services.FileServer;

public sealed class TransferRecord
{
    public string Protocol { get; set; } = "";
    public IPAddress Client { get; set; } = IPAddress.None;
    public string RequestedName { get; set; } = "";
    public string? ResolvedPath { get; set; }
    public TransferDirection Direction { get; set; }
    public long Bytes { get; set; }
    public long TotalBytes { get; set; }
    public TimeSpan Elapsed { get; set; }
    public bool Completed { get; set; }
    public string Result { get; set; } = "";
    public string Reason { get; set; } = "";
}
