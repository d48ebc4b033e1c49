/*
 * Turns a file the operator picked into the name a device asks for: its path relative to the
 * served folder, with '/' between folders, or nothing when the file lies outside that folder.
 */
using System.IO;

namespace NetWorks.Services.FileServer;

public static class FileServerPathHelper
{
    public static bool TryGetServeRelativePath(string root, string file, out string relative)
    {
        relative = "";
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(file)) return false;
        string rel;
        try
        {
            rel = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(file));
        }
        catch
        {
            return false;
        }
        // A file outside the folder comes back with a leading ".." or as a path on another drive.
        if (rel == "." || rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(rel))
            return false;
        relative = rel.Replace('\\', '/');
        return true;
    }
}
