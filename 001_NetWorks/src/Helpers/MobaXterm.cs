/*
 * Reads the text of a terminal client's INI file and returns its SSH bookmarks, plus a count of
 * the ones it skipped. Parse walks the text line by line and tracks two things: whether it is
 * inside a bookmarks section, and which folder the last SubRep line named. Each key=value entry is
 * first classified with AnyType, and only SSH entries go on to Session for host, port and user.
 * Keys are made unique case-insensitively, so every SSH bookmark appears once under its own name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NetWorks.Helpers;

/// <summary>
/// Parses the SSH bookmarks out of MobaXterm.ini.
/// MobaXterm keeps its saved sessions in this INI under [Bookmarks],
/// so they can be read as plain text without launching the program.
/// </summary>
public static class MobaXtermIniParser
{
    private const string SshType = "109"; // MobaXterm bookmark type code for SSH

    // #109#0%host%22%user%...        SSH session - host:port and username
    private static readonly Regex Session = new Regex(@"^#(\d+)#(\d+)%([^%]*)%(\d*)%([^%]*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // any leading "#<codenumber>#"   bookmark type - to tell SSH apart from RDP/VNC/local
    private static readonly Regex AnyType = new Regex(@"^#(\d+)#", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Parse the text of a MobaXterm.ini file. Returns the SSH sessions found.</summary>
    public static MobaXtermParseResult Parse(string text)
    {
        var sessions = new List<MobaXtermSession>();
        int skippedOtherTypes = 0;
        bool inBookmarks = false;
        string currentFolder = "";
        // Two different bookmarks can share a name (e.g. the same name saved in
        // different folders). Rename a colliding key instead of dropping it.
        var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The byte-order mark is removed so that a header on the first line still starts with "[".
        // Splitting on \n and then trimming also handles \r\n line endings.
        foreach (string raw in (text ?? "").Replace("\uFEFF", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(";")) continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                // Any header that starts with "[Bookmarks" counts, case-insensitively. Every new
                // section resets the folder, so a folder never carries over from one section to
                // the next.
                inBookmarks = line.StartsWith("[Bookmarks", StringComparison.OrdinalIgnoreCase);
                currentFolder = "";
                continue;
            }
            if (!inBookmarks) continue;

            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1).Trim();

            if (key.Equals("SubRep", StringComparison.OrdinalIgnoreCase))
            {
                // A SubRep value of "\Lab\Prod\" becomes "Lab/Prod".
                currentFolder = value.Replace("\\", "/").Trim('/');
                continue;
            }
            if (key.Equals("ImgNum", StringComparison.OrdinalIgnoreCase)) continue;

            // Classify the entry first: count everything that is NOT SSH, whatever
            // the hostname was - only then ask for SSH host details.
            var anyMatch = AnyType.Match(value);
            if (!anyMatch.Success) continue; // no bookmark type code - not a session
            // Entries of any other type are counted as skipped; a value with no leading type code
            // is ignored and not counted.
            if (anyMatch.Groups[1].Value != SshType) { skippedOtherTypes++; continue; }

            var m = Session.Match(value);
            string host = m.Success ? m.Groups[3].Value.Trim() : "";
            // A failed Session match also ends up here, so groups 4 and 5 are only read from a
            // successful match.
            if (host.Length == 0) { skippedOtherTypes++; continue; } // SSH but no hostname
            // The port falls back to 22 when the field is empty, not a number, or outside 1-65535.
            int port = 22;
            if (m.Groups[4].Value.Length > 0
                && int.TryParse(m.Groups[4].Value, out var p) && p >= 1 && p <= 65535)
                port = p;

            // Find a key that is genuinely free: try the "(folder)" decoration first,
            // then numbered suffixes.
            string sessionKey = key;
            // A second "web" in folder Lab becomes "web (Lab)" and a third becomes "web (Lab 2)".
            // With no folder the second is "web (2)" and the third is "web (3)", because the
            // loop's first try, "web (2)", is already taken.
            if (!usedKeys.Add(sessionKey))
            {
                sessionKey = currentFolder.Length > 0 ? $"{key} ({currentFolder})" : $"{key} (2)";
                int n = 2;
                while (!usedKeys.Add(sessionKey))
                    sessionKey = $"{key} ({currentFolder}{(currentFolder.Length > 0 ? " " : "")}{n++})";
            }
            sessions.Add(new MobaXtermSession(sessionKey, currentFolder, host, port, m.Groups[5].Value.Trim()));
        }
        return new MobaXtermParseResult(sessions, skippedOtherTypes);
    }
}

/// <summary>One SSH bookmark found in MobaXterm.ini.</summary>
public sealed record MobaXtermSession(string Name, string Folder, string Host, int Port, string Username);

/// <summary>Result of parsing MobaXterm.ini - the SSH sessions, plus a count of
/// bookmarks that were not SSH (or had no hostname) and were skipped over.</summary>
public sealed record MobaXtermParseResult(List<MobaXtermSession> Sessions, int SkippedOtherTypes);
