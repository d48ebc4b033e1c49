/*
 * Checks the folder the file server offers and keeps every requested name inside it. Validate
 * judges the folder itself, IsCloudSynced spots folders kept by a sync client, TryResolve maps a
 * requested name to a path under the folder, and TryResolveUpload places an upload's bare file
 * name in the uploads subfolder. Requested names may use '/' or '\' as separators, because TFTP
 * devices send either; "..", ':' and links are refused, and every error reads as a sentence the
 * engines can echo to the client.
 */
using System.IO;

namespace NetWorks.Services.FileServer;

public static class ServeRootValidator
{
    private static readonly char[] Separators = { '/', '\\' };

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Whether the folder can be served, and why not.</summary>
    public static (bool Ok, string Reason) Validate(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return (false, "Choose a folder to serve.");
        root = root.Trim();
        if (!Path.IsPathFullyQualified(root)) return (false, "Enter the full path of the folder (for example C:\\Firmware).");
        string full;
        try { full = Path.GetFullPath(root); }
        catch (Exception ex) { return (false, "The folder path is not valid: " + ex.Message); }
        if (!Directory.Exists(full)) return (false, "The folder does not exist.");
        if (string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""), PathComparison))
            return (false, "A whole drive cannot be served. Choose a folder that holds only the files the device needs.");
        if (new DirectoryInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint))
            return (false, "The folder is a link to another place. Choose the real folder.");
        return (true, "");
    }

    /// <summary>True when the folder lies in a OneDrive, Dropbox, Google Drive or iCloud folder.</summary>
    public static bool IsCloudSynced(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        foreach (var env in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            var dir = Environment.GetEnvironmentVariable(env);
            if (!string.IsNullOrWhiteSpace(dir) && IsUnder(Path.TrimEndingDirectorySeparator(dir), root.Trim()))
                return true;
        }
        foreach (var seg in root.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (seg.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)
                || seg.Equals("Dropbox", StringComparison.OrdinalIgnoreCase)
                || seg.Equals("Google Drive", StringComparison.OrdinalIgnoreCase)
                || seg.Equals("My Drive", StringComparison.OrdinalIgnoreCase)
                || seg.Equals("iCloudDrive", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Maps a requested name (relative, with '/' or '\') to a path inside root. An empty name is the
    /// root itself. The target need not exist.
    /// </summary>
    public static bool TryResolve(string root, string requested, out string fullPath, out string error)
    {
        fullPath = "";
        error = "";
        requested ??= "";
        if (requested.IndexOf(':') >= 0 || requested.IndexOf('\0') >= 0)
        {
            error = "the name may not contain ':'";
            return false;
        }
        var parts = requested.Split(Separators, StringSplitOptions.RemoveEmptyEntries)
                             .Where(s => s != ".").ToList();
        if (parts.Any(s => s == ".."))
        {
            error = "'..' is not allowed; only files inside the served folder can be reached";
            return false;
        }

        string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string candidate = Path.GetFullPath(Path.Combine(new[] { rootFull }.Concat(parts).ToArray()));
        if (!IsUnder(rootFull, candidate))
        {
            error = "the name points outside the served folder";
            return false;
        }

        // Each existing step below the root must be a real file or folder, not a link out of it.
        string walk = rootFull;
        foreach (var part in parts)
        {
            walk = Path.Combine(walk, part);
            if (!File.Exists(walk) && !Directory.Exists(walk)) break;
            if (File.GetAttributes(walk).HasFlag(FileAttributes.ReparsePoint))
            {
                error = "links are not served";
                return false;
            }
        }

        fullPath = candidate;
        return true;
    }

    /// <summary>
    /// Places the bare file name of an upload in root\uploadsSubfolder (created when missing). Any
    /// folder part of the name is dropped, and a file that already exists is never replaced.
    /// </summary>
    public static bool TryResolveUpload(string root, string requestedName, string uploadsSubfolder, out string targetPath, out string error)
    {
        targetPath = "";
        error = "";
        string leaf = (requestedName ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        if (leaf.Length == 0 || leaf == "." || leaf == "..")
        {
            error = "the upload has no file name";
            return false;
        }
        if (leaf.IndexOf(':') >= 0 || leaf.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            error = $"'{leaf}' is not a valid file name";
            return false;
        }
        if (!TryResolve(root, uploadsSubfolder, out var dir, out error)) return false;
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex)
        {
            error = "the uploads folder could not be created: " + ex.Message;
            return false;
        }
        var target = Path.Combine(dir, leaf);
        if (File.Exists(target) || Directory.Exists(target))
        {
            error = $"'{leaf}' already exists in the {uploadsSubfolder} folder; it is never overwritten";
            return false;
        }
        targetPath = target;
        return true;
    }

    private static bool IsUnder(string rootFull, string path)
    {
        path = Path.TrimEndingDirectorySeparator(path);
        return string.Equals(path, rootFull, PathComparison)
            || path.StartsWith(rootFull + Path.DirectorySeparatorChar, PathComparison);
    }
}
