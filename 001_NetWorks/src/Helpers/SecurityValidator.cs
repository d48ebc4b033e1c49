/*
 * Checks strings before callers put them into netsh, PowerShell or ssh command lines, and hashes
 * files. Each method is a standalone predicate over shared compiled patterns and lists. netsh
 * argument strings must begin with a listed subcommand and use only an allowed character set.
 * Quoted values use the same set but may not contain a double quote. Addresses and hostnames must
 * match strict patterns, and key paths are limited to three extensions under the user profile.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NetWorks.Helpers;

/// <summary>
/// Validates user-controlled data before it is embedded in a shell command.
///
/// Shared with AdvancedShell so the command textbox gets the same argument checks
/// as the network cards: there is only one implementation of this logic to keep
/// honest. Terminal remains the one exception, it is a real shell by design.
/// </summary>
public static class SecurityValidator
{
    /// <summary>
    /// The accepted leading netsh subcommands. They are compared case-insensitively after leading
    /// whitespace is trimmed.
    /// </summary>
    private static readonly string[] NetshWhitelist = new[] {
        "interface ip set address", "interface ip add address",
        "interface ip delete address", "interface ip set dns",
        "interface ip add dns", "interface ip delete arpcache",
        "int ip reset", "winsock reset", "interface set interface",
        "advfirewall set", "advfirewall firewall show rule",
        "advfirewall firewall add rule", "advfirewall firewall set rule",
        "advfirewall show", "advfirewall monitor show currentprofile"
    };

    // Only letters, digits, '.', '-', '_', quotes, parens, '=', ':', whitespace,
    // backslash, forward slash, '*', '#', '%' and '+'.
    private static readonly Regex SafeStringRegex = new(
        @"^[a-zA-Z0-9\.\-\s_""\(\)=:\\/\*#%+]+$",
        RegexOptions.Compiled
    );

    // Each octet: a real IPv4 address. "999.999.999.999" matches \d{1,3} but is
    // rejected here, which is the point of this check.
    private static readonly Regex IpRegex = new(
        @"^(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])(\.(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])){3}$",
        RegexOptions.Compiled
    );

    // RFC 1123: labels of letters, digits and hyphens, no leading/trailing
    // hyphen per label, at most 253 characters overall.
    private static readonly Regex HostnameRegex = new(
        @"^(?=.{1,253}$)(?!-)[A-Za-z0-9-]{1,63}(?<!-)(\.(?!-)[A-Za-z0-9-]{1,63}(?<!-))*$",
        RegexOptions.Compiled
    );

    /// <summary>
    /// Compared case-insensitively, so "id.PEM" passes as well.
    /// </summary>
    private static readonly string[] AllowedKeyExtensions = { ".pem", ".ppk", ".key" };

    /// <summary>
    /// Public so tools that execute tool-owned argument strings, without a
    /// user-controlled value embedded, can pass through the same netsh-prefix
    /// whitelist instead of shipping their own copy.
    /// </summary>
    public static bool IsNetshArgumentsSafe(string arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
            return false;

        // Block shell metacharacters that could extend the command line.
        char[] maliciousChars = { ';', '&', '|', '>', '<', '`', '$', '{', '}', '\n', '\r' };
        // Any of these characters fails the check at once, before the prefix and character-set
        // tests run.
        if (arguments.Any(c => maliciousChars.Contains(c)))
            return false;

        // Only the start of the string is compared with the list; the rest of the line is held to
        // the character set checked next.
        if (!NetshWhitelist.Any(cmd =>
            arguments.TrimStart().StartsWith(cmd, StringComparison.OrdinalIgnoreCase)))
            return false;

        if (!SafeStringRegex.IsMatch(arguments))
            return false;

        return true;
    }

    /// <summary>
    /// For a value that will be embedded inside double quotes, such as
    /// interface name="..." or name="Rule Name" in a netsh or PowerShell
    /// argument string.
    /// </summary>
    public static bool IsSafeQuotedValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        if (!SafeStringRegex.IsMatch(value))
            return false;
        // SafeStringRegex admits the double quote, so values containing one are rejected here
        // separately.
        if (value.Contains('"'))
            return false;
        return true;
    }

    /// <summary>
    /// Kept for existing callers: same rules as <see cref="IsSafeQuotedValue" />.
    /// </summary>
    public static bool IsSafeAdapterName(string name)
    {
        return IsSafeQuotedValue(name);
    }

    public static bool IsValidIpAddress(string ip)
    {
        return !string.IsNullOrWhiteSpace(ip) && IpRegex.IsMatch(ip);
    }

    public static bool IsValidHostname(string host)
    {
        // Each label must be 1 to 63 characters, and the lookahead limits the whole name to 253.
        return !string.IsNullOrWhiteSpace(host) && HostnameRegex.IsMatch(host);
    }

    /// <summary>
    /// For ping targets and trace routes, where either form is valid.
    /// </summary>
    public static bool IsValidTarget(string target)
    {
        return IsValidIpAddress(target)
            || (IsValidHostname(target) && !Regex.IsMatch(target, @"^[0-9]+(\.[0-9]+){3}$"));
    }

    /// <summary>
    /// For the SSH private key path. An empty value is valid: it just means
    /// key-based auth is not in use. Anything else must be a key file and
    /// must live under the current user's profile, so a stale or tampered
    /// settings.json cannot redirect ssh to an arbitrary path.
    /// </summary>
    public static bool IsValidSshKeyPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return true;

        string extension = Path.GetExtension(path);
        if (!AllowedKeyExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            return false;

        string userRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // GetFullPath resolves relative paths and ".." segments against the current directory
        // before the comparison.
        string fullPath = Path.GetFullPath(path);
        // The trailing separator stops a sibling folder from matching by prefix: a profile at
        // C:\Users\a does not accept C:\Users\ab\id.pem.
        string normalizedRoot = Path.GetFullPath(userRoot).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SHA256 of a file as hex, or an empty string when the file does not exist.
    /// </summary>
    public static string GetFileSha256(string filePath)
    {
        if (!File.Exists(filePath))
            return "";

        using var sha = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        // ToHexString gives 64 uppercase hex characters for the 32-byte hash.
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
}
