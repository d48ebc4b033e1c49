/*
 * Defines a named DHCP setup and persists a list of them, plus a separate last-used setup, in one
 * JSON file. Every public store operation reloads the file under a lock, changes the loaded copy
 * and, for writes, saves the whole file again, so no profile state is cached between calls.
 * Callers only ever receive clones. An unreadable file is renamed aside and treated as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NetWorks.Helpers;

namespace NetWorks.Services.MicroDhcp;

/// <summary>A named DHCP configuration. Never contains network secrets (§2.4).</summary>
public sealed class DhcpProfile
{
    public string Name { get; set; } = "";
    public string AdapterName { get; set; } = "";

    // Network group
    public string ServerIp { get; set; } = "";
    public int PrefixLength { get; set; } = 24;
    public string OfferAddress { get; set; } = "";

    // General group
    public string Gateway { get; set; } = "";
    public string Dns1 { get; set; } = "";
    public string Dns2 { get; set; } = "";
    public bool SendGateway { get; set; }
    public bool SendDns { get; set; }
    public int SessionMinutes { get; set; } = 30;

    // Session behaviour
    public bool KeepGoingBetweenDevices { get; set; }

    // PXE
    public bool SendPxe { get; set; }
    public string PxeNextServer { get; set; } = "";
    public string PxeBootFile { get; set; } = "";
    public string PxeBootFileBios { get; set; } = "";
    public string PxeBootFileUefi64 { get; set; } = "";
    public string PxeScriptFile { get; set; } = "";

    /// <summary>
    /// Every property is a string, int or bool, so a shallow copy is fully independent of the
    /// original.
    /// </summary>
    public DhcpProfile Clone() => (DhcpProfile)MemberwiseClone();
}

/// <summary>
/// The profile store (PLAN §14.1). Profiles and the last-used settings persist as JSON.
/// </summary>
public sealed class DhcpProfileStore
{
    /// <summary>
    /// Applied to the name after trimming.
    /// </summary>
    public const int MaxNameLength = 40;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _path;
    /// <summary>
    /// Serializes load-modify-write sequences only among callers sharing this store instance.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// With no path given, the file lives in the application data folder, which is created if
    /// absent.
    /// </summary>
    public DhcpProfileStore(string? path = null)
    {
        if (path is null)
        {
            string dir = SettingsManager.AppDataPath;
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "p2p-dhcp-profiles.json");
        }
        _path = path;
    }

    /// <summary>
    /// The root object of the JSON file.
    /// </summary>
    private sealed class FileShape
    {
        public List<DhcpProfile> Profiles { get; set; } = new();
        public DhcpProfile? LastUsed { get; set; }
    }

    /// <summary>
    /// Returns copies sorted by name, ignoring case.
    /// </summary>
    public IReadOnlyList<DhcpProfile> List()
    {
        lock (_lock)
            return Load().Profiles.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p => p.Clone()).ToList();
    }

    public DhcpProfile? LastUsed()
    {
        lock (_lock) return Load().LastUsed?.Clone();
    }

    /// <summary>Validation error text, or null when the name is acceptable.</summary>
    public string? Save(DhcpProfile profile)
    {
        // Validation happens before the lock, so rejected names never touch the file.
        string? err = ValidateName(profile.Name);
        if (err is not null) return err;
        lock (_lock)
        {
            var file = Load();
            var copy = profile.Clone();
            copy.Name = profile.Name.Trim();
            // Names match case-insensitively, so saving "Lab " when "lab" exists replaces that
            // entry, and the stored name becomes "Lab".
            int i = file.Profiles.FindIndex(p => string.Equals(p.Name, copy.Name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) file.Profiles[i] = copy; else file.Profiles.Add(copy);
            Write(file);
        }
        return null;
    }

    public bool Delete(string name)
    {
        lock (_lock)
        {
            var file = Load();
            // A null name is treated as empty. The file is rewritten only when something was
            // actually removed.
            int removed = file.Profiles.RemoveAll(p => string.Equals(p.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (removed > 0) Write(file);
            return removed > 0;
        }
    }

    public void SaveLastUsed(DhcpProfile settings)
    {
        lock (_lock)
        {
            var file = Load();
            // The last-used entry is stored without name validation and is not part of the named
            // list.
            file.LastUsed = settings.Clone();
            Write(file);
        }
    }

    /// <summary>
    /// Checks run in order: empty, too long, control characters, then the two reserved names. A
    /// 41-character name therefore gets the length message.
    /// </summary>
    public static string? ValidateName(string name)
    {
        string t = (name ?? "").Trim();
        if (t.Length == 0) return "Give the profile a name.";
        if (t.Length > MaxNameLength) return $"The profile name can be at most {MaxNameLength} characters.";
        if (t.Any(char.IsControl)) return "The profile name contains characters that are not allowed.";
        if (t.Equals("Automatic (default)", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Last used", StringComparison.OrdinalIgnoreCase))
            return "That name is used by a built-in entry. Choose another name.";
        return null;
    }

    private FileShape Load()
    {
        try
        {
            if (!File.Exists(_path)) return new FileShape();
            var f = JsonSerializer.Deserialize<FileShape>(File.ReadAllText(_path), Json);
            if (f is null) return new FileShape();
            // Covers a file whose profiles value is null, so callers can always add to the list.
            f.Profiles ??= new List<DhcpProfile>();
            return f;
        }
        catch (Exception)
        {
            // An unreadable file is set aside and the store starts empty.
            try { File.Move(_path, _path + ".bad", overwrite: true); } catch { }
            // Moving the file overwrites any earlier ".bad" copy. The next write then creates a
            // fresh file.
            return new FileShape();
        }
    }

    private void Write(FileShape f)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a temporary file and then moving it over the real one means a failed write
        // leaves the previous file intact. Exceptions from writing reach the caller.
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(f, Json));
        File.Move(tmp, _path, overwrite: true);
    }
}
