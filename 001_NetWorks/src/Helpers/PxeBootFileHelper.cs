/*
 * Lists the network-boot files under the file server's root folder, as relative paths with '/'
 * separators, so they can be put straight into the PXE boot-file fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NetWorks.Helpers;

public static class PxeBootFileHelper
{
    /// <summary>Extensions of PXE / iPXE boot programs and scripts.</summary>
    private static readonly HashSet<string> BootExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".efi", ".kpxe", ".kkpxe", ".pxe", ".0", ".ipxe", ".com", ".n12", ".lkrn", ".bin",
    };

    /// <summary>
    /// Up to <paramref name="max"/> boot files under <paramref name="root"/>, sorted; empty for an
    /// empty or missing folder. Names a PXE reply could not carry (non-ASCII, too long) are left out.
    /// </summary>
    public static IReadOnlyList<string> DiscoverBootFiles(string root, int max)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root) || max <= 0) return Array.Empty<string>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        try
        {
            return Directory.EnumerateFiles(root, "*", options)
                .Where(f => BootExtensions.Contains(Path.GetExtension(f)))
                .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))
                .Where(r => r.Length <= 127 && !r.Contains("..") && !r.Contains(':') && r.All(c => c >= 0x20 && c < 0x7F))
                .OrderBy(r => r, StringComparer.OrdinalIgnoreCase)
                .Take(max)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }
}
