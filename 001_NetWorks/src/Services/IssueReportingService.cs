/*
 * Builds the diagnostics ZIP that ReportIssueWindow attaches to a support email. The ZIP goes to
 * Documents\NetWorks and holds the description, basic system facts and, as asked, the terminal and
 * user logs, the log files, the adapter list and the licence/add-on/vendor state (never a key).
 * Every text passes through LogService's secret scrubbing before it is written.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using NetWorks.Helpers;

namespace NetWorks.Services;

/// <summary>What goes into the diagnostics ZIP besides the description and the two log texts.</summary>
public class DiagnosticsBundleOptions
{
    public bool IncludeSystemLogs { get; set; }
    public bool IncludeNetworkAdapters { get; set; }
    public bool IncludeEntitlementState { get; set; }
}

public class IssueReportingService
{
    /// <summary>Where the ZIP is written; tests set their own folder.</summary>
    internal string OutputFolder { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NetWorks");

    /// <summary>Writes the ZIP and returns its full path.</summary>
    public async Task<string> CreateDiagnosticsBundleAsync(string description, bool includeLogs, string terminalLog,
        string userLog, DiagnosticsBundleOptions options)
    {
        options ??= new DiagnosticsBundleOptions();
        Directory.CreateDirectory(OutputFolder);
        string zipPath = Path.Combine(OutputFolder, $"NetWorks_Diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.zip");

        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            AddText(zip, "description.txt", description);
            AddText(zip, "system_info.txt", BuildSystemInfo());

            if (includeLogs)
            {
                if (!string.IsNullOrEmpty(terminalLog)) AddText(zip, "terminal_log.txt", terminalLog);
                if (!string.IsNullOrEmpty(userLog)) AddText(zip, "user_log.txt", userLog);

                if (options.IncludeSystemLogs && Directory.Exists(LogService.LogDirectory))
                {
                    foreach (string file in Directory.GetFiles(LogService.LogDirectory, "*.log"))
                    {
                        try
                        {
                            // Share modes let the log file be read while LogService appends to it.
                            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                            using var reader = new StreamReader(fs);
                            AddText(zip, "Logs/" + Path.GetFileName(file), await reader.ReadToEndAsync());
                        }
                        catch (IOException ex)
                        {
                            _ = LogService.Instance.WriteLogAsync($"IssueReportingService: skipped log {file}: {ex.Message}", LogLevel.WARNING);
                        }
                    }
                }
            }

            if (options.IncludeNetworkAdapters)
                AddText(zip, "network_adapters.txt", await BuildAdapterListAsync());

            if (options.IncludeEntitlementState)
                AddText(zip, "entitlements.txt", BuildEntitlementState());
        }

        _ = LogService.Instance.WriteLogAsync($"Diagnostics bundle created: {zipPath}", LogLevel.INFO);
        return zipPath;
    }

    private static void AddText(ZipArchive zip, string name, string text)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(LogService.Scrub(text ?? ""));
    }

    private static string BuildSystemInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"NetWorks version: {Assembly.GetExecutingAssembly().GetName().Version}");
        sb.AppendLine($"Created: {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        sb.AppendLine($".NET: {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"Portable install: {SettingsManager.IsPortableInstall}");
        sb.AppendLine($"Interface mode: {AppMode.Mode}");
        return sb.ToString();
    }

    private static async Task<string> BuildAdapterListAsync()
    {
        try
        {
            var adapters = await new NetworkAdapterService().GetAdaptersAsync();
            var sb = new StringBuilder();
            foreach (var a in adapters)
            {
                sb.AppendLine($"{a.Name} | {a.Description} | {a.Status} | {a.Kind}");
                sb.AppendLine($"    IPv4 {a.IPv4} / {a.SubnetMask}, gateway {a.Gateway}, DNS {a.Dns}, DHCP {a.IsDhcpEnabled}, speed {a.Speed}");
            }
            return sb.Length > 0 ? sb.ToString() : "(no adapters listed)";
        }
        catch (Exception ex)
        {
            return "Adapter list failed: " + ex.Message;
        }
    }

    /// <summary>Statuses and times only: the stored keys and instance ids are never written.</summary>
    private static string BuildEntitlementState()
    {
        var s = SettingsManager.Current;
        var sb = new StringBuilder();
        sb.AppendLine($"Pro: {LicenseManager.IsPro}");
        sb.AppendLine($"Pro licence stored: {LemonSqueezyLicenseService.HasStoredLicense()}, status {s.LemonSqueezyLastKnownStatus ?? "(none)"}, last validated {s.LemonSqueezyLastValidatedUtc?.ToString("u") ?? "(never)"}");
        sb.AppendLine($"Portable USB add-on: {LicenseManager.HasPortableUsb}");
        sb.AppendLine($"Add-on licence stored: {PortableAddonLicenseService.HasStoredLicense()}, status {s.PortableAddonLastKnownStatus ?? "(none)"}, last validated {s.PortableAddonLastValidatedUtc?.ToString("u") ?? "(never)"}");
        sb.AppendLine($"OEM HPE unlocked: {OemEntitlementManager.IsOemUnlocked(OemEntitlementManager.VendorHpe)}");
        sb.AppendLine($"OEM DELL unlocked: {OemEntitlementManager.IsOemUnlocked(OemEntitlementManager.VendorDell)}");
        return sb.ToString();
    }
}
