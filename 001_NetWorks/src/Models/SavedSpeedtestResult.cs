/*
 * Holds one speed test's ping, jitter and throughput figures; Timestamp defaults to local creation
 * time unless deserialization overwrites it.
 */
using System;

namespace NetWorks.Models
{
    public class SavedSpeedtestResult
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public double PingMs { get; set; }
        public double JitterMs { get; set; }
        public double DownloadMbps { get; set; }
        public double UploadMbps { get; set; }
        public string? ServerName { get; set; }
    }
}
