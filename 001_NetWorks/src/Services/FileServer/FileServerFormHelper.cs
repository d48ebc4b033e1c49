/*
 * Checks the File Server form and turns it into the settings for one start, and builds the
 * profiles the form saves and loads. Pure logic: the view passes in what the controls hold.
 */
using System.Net;

namespace NetWorks.Services.FileServer;

public static class FileServerFormHelper
{
    /// <summary>
    /// True with settings when the form can start a server; false with the first problem
    /// otherwise, in the order the form reads from top to bottom.
    /// </summary>
    public static bool ValidateForm(string? adapterName, IPAddress? ip, IPAddress? mask, string rootFolder,
        bool enableTftp, bool enableFtp, bool allowUploads, string clientAllowText, bool allowDhcpLeased,
        int sessionMinutes, out FileServerSettings? settings, out string? firstError)
    {
        settings = null;
        firstError = null;

        if (string.IsNullOrWhiteSpace(adapterName))
        {
            firstError = "Choose a wired Ethernet adapter.";
            return false;
        }
        if (ip == null || mask == null)
        {
            firstError = "The adapter has no IPv4 address. Give it a static address first (IP Editor).";
            return false;
        }

        var (rootOk, rootReason) = ServeRootValidator.Validate(rootFolder ?? "");
        if (!rootOk)
        {
            firstError = rootReason;
            return false;
        }

        if (!enableTftp && !enableFtp)
        {
            firstError = "Turn on TFTP, FTP or both.";
            return false;
        }

        if (!ClientAllowList.TryParse(clientAllowText ?? "", ip, mask, out var list, out var listError))
        {
            firstError = listError;
            return false;
        }
        if (list.Count == 0 && !allowDhcpLeased)
        {
            firstError = "Enter the address of the device that may use the server, or allow the device the Integrated DHCP server gives an address to.";
            return false;
        }

        if (sessionMinutes <= 0)
        {
            firstError = "Choose a session limit.";
            return false;
        }

        settings = new FileServerSettings
        {
            AdapterName = adapterName,
            RootFolder = rootFolder!.Trim(),
            EnableTftp = enableTftp,
            EnableFtp = enableFtp,
            AllowUploads = allowUploads,
            ClientAllowText = (clientAllowText ?? "").Trim(),
            AllowDhcpLeasedDevice = allowDhcpLeased,
            SessionLimit = TimeSpan.FromMinutes(sessionMinutes),
        };
        return true;
    }

    public static FileServerProfile CreateProfileFromForm(string name, string? adapterName, string rootFolder,
        bool tftp, bool ftp, bool uploads, string allowText, bool dhcp, int sessionMinutes) => new()
    {
        Name = (name ?? "").Trim(),
        AdapterName = adapterName ?? "",
        RootFolder = (rootFolder ?? "").Trim(),
        EnableTftp = tftp,
        EnableFtp = ftp,
        AllowUploads = uploads,
        ClientAllowText = (allowText ?? "").Trim(),
        AllowDhcpLeasedDevice = dhcp,
        SessionMinutes = sessionMinutes,
    };

    /// <summary>The built-in "Default" entry: TFTP only, no uploads, one hour, no folder yet.</summary>
    public static FileServerProfile CreateDefaultProfile() => new()
    {
        Name = "Default",
        EnableTftp = true,
        SessionMinutes = 60,
    };
}
