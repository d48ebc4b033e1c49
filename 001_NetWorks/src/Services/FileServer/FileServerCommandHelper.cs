/*
 * The command helper of the File Server tool: a list of device kinds and, for each, the commands
 * to type on the device so it fetches (or sends) a file from this PC's file server. The file is a
 * path relative to the served folder, with '/' between folders.
 */
namespace NetWorks.Services.FileServer;

/// <summary>
/// Each value selects one branch of GenerateCommand. GenericFtp is also the switch's fallback, so
/// an undefined value produces the generic FTP text.
/// </summary>
public enum CommandPreset
{
    CiscoIosTftp,
    DellOs10Tftp,
    ArubaCxTftp,
    IdracTftp,
    PxeBootTftp,
    ConfigBackupTftp,
    BrocadeFirmwareFtp,
    BrocadeConfigFtp,
    BrocadeSupportSaveFtp,
    GenericFtp,
}

/// <summary>One entry of the command helper's list.</summary>
public sealed class CommandPresetItem
{
    public CommandPreset Preset { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string DefaultFilePlaceholder { get; init; } = "";
}

public static class FileServerCommandHelper
{
    /// <summary>
    /// Listed in the same order as the enum. Title and Description are display text only and do not
    /// affect the generated command.
    /// </summary>
    public static IReadOnlyList<CommandPresetItem> Presets { get; } = new[]
    {
        new CommandPresetItem { Preset = CommandPreset.CiscoIosTftp, Title = "Cisco IOS / IOS-XE switch image (TFTP)",
            Description = "Copies the image from this PC into the switch's flash over TFTP. Check the free space with 'dir flash:' first.",
            DefaultFilePlaceholder = "c2960x-universalk9-mz.bin" },
        new CommandPresetItem { Preset = CommandPreset.DellOs10Tftp, Title = "Dell OS10 switch firmware (TFTP)",
            Description = "Installs the firmware into the standby partition; boot into it afterwards.",
            DefaultFilePlaceholder = "PKGS_OS10-Enterprise.bin" },
        new CommandPresetItem { Preset = CommandPreset.ArubaCxTftp, Title = "Aruba AOS-CX switch firmware (TFTP)",
            Description = "Copies the firmware into the secondary image over TFTP through the management VRF.",
            DefaultFilePlaceholder = "ArubaOS-CX.swi" },
        new CommandPresetItem { Preset = CommandPreset.IdracTftp, Title = "Dell iDRAC / BMC firmware (TFTP)",
            Description = "Runs on a PC or SSH session with RACADM: the iDRAC fetches the update package from this PC.",
            DefaultFilePlaceholder = "firmimg.d9" },
        new CommandPresetItem { Preset = CommandPreset.PxeBootTftp, Title = "PXE network boot (TFTP)",
            Description = "Values for the DHCP server: the boot server is this PC and the boot file is served from the folder.",
            DefaultFilePlaceholder = "pxelinux.0" },
        new CommandPresetItem { Preset = CommandPreset.ConfigBackupTftp, Title = "Switch config backup to this PC (TFTP upload)",
            Description = "Sends the running configuration to this PC. Turn on uploads; the file lands in the Uploads subfolder.",
            DefaultFilePlaceholder = "switch-running.cfg" },
        new CommandPresetItem { Preset = CommandPreset.BrocadeFirmwareFtp, Title = "Brocade FOS firmware (FTP)",
            Description = "The switch logs in over FTP and downloads the unpacked firmware folder. The file is that folder's name.",
            DefaultFilePlaceholder = "v9.1.1" },
        new CommandPresetItem { Preset = CommandPreset.BrocadeConfigFtp, Title = "Brocade FOS config upload (FTP)",
            Description = "Saves the switch configuration to this PC over FTP. Turn on uploads; the file lands in the Uploads subfolder.",
            DefaultFilePlaceholder = "brocade-config.txt" },
        new CommandPresetItem { Preset = CommandPreset.BrocadeSupportSaveFtp, Title = "Brocade FOS supportsave (FTP)",
            Description = "Sends the supportsave files to this PC over FTP. Turn on uploads; they land in the Uploads subfolder.",
            DefaultFilePlaceholder = "supportsave" },
        new CommandPresetItem { Preset = CommandPreset.GenericFtp, Title = "Any FTP client",
            Description = "A URL and a curl command for any FTP client or device.",
            DefaultFilePlaceholder = "firmware.bin" },
    };

    /// <summary>
    /// Only the file is normalised. ip, user and pass are inserted exactly as given, and each
    /// command sits on its own line, separated by '\n'.
    /// </summary>
    public static string GenerateCommand(CommandPreset preset, string ip, string file, string user, string pass)
    {
        // Trims the file, turns backslashes into '/' and drops leading slashes. For example, "
        // \img\c2960.bin" becomes "img/c2960.bin".
        string f = string.IsNullOrWhiteSpace(file) ? "<file>" : file.Trim().Replace('\\', '/').TrimStart('/');
        // leaf is the last path segment ("c2960.bin" from "img/c2960.bin"), or the whole name when
        // there is no folder.
        string leaf = f.Contains('/') ? f[(f.LastIndexOf('/') + 1)..] : f;
        string dir = f.Contains('/') ? f[..f.LastIndexOf('/')] : "";
        // Cisco and config backup name the target after the leaf only. Brocade firmware gives the
        // path from the FTP root with a leading '/'. Supportsave ignores the file and writes to
        // "/".
        return preset switch
        {
            CommandPreset.CiscoIosTftp =>
                $"copy tftp://{ip}/{f} flash:{leaf}\nverify /md5 flash:{leaf}",
            CommandPreset.DellOs10Tftp =>
                $"image install tftp://{ip}/{f}\nshow image status",
            CommandPreset.ArubaCxTftp =>
                $"copy tftp://{ip}/{f} secondary vrf mgmt",
            CommandPreset.IdracTftp =>
                $"racadm update -f {leaf} -e tftp://{ip}/{dir}",
            CommandPreset.PxeBootTftp =>
                $"DHCP option 66 (next-server): {ip}\nDHCP option 67 (boot file):   {f}",
            CommandPreset.ConfigBackupTftp =>
                $"copy running-config tftp://{ip}/{leaf}",
            CommandPreset.BrocadeFirmwareFtp =>
                $"firmwaredownload -p ftp {ip},{user},/{f},{pass}",
            CommandPreset.BrocadeConfigFtp =>
                $"configupload -all -p ftp {ip},{user},{leaf},{pass}",
            CommandPreset.BrocadeSupportSaveFtp =>
                $"supportsave -n -u {user} -p {pass} -h {ip} -d / -l ftp",
            _ =>
                $"ftp://{user}@{ip}/{f}\ncurl -u {user}:{pass} -O ftp://{ip}/{f}",
        };
    }
}
