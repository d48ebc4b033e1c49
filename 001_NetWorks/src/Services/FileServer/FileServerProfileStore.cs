/*
 * Keeps named file-server profiles and one last-used setup in a single JSON file whose root holds
 * a Profiles list and a LastUsed entry. Every public operation takes the instance lock, reloads
 * the whole file, changes it in memory and writes it back, so nothing is cached between calls.
 * Callers only get and give clones, and names are matched after trimming and ignoring case. A file
 * that cannot be read or parsed is set aside with a .bad suffix and treated as empty.
 */
using System.IO;
using System.Text.Json;
using NetWorks.Helpers;

namespace NetWorks.Services.FileServer;

/// <summary>
/// One saved file-server recipe: which adapter to serve on, what folder,
/// which client may reach it, whether clients may upload, FTP as well as
/// TFTP, and how long the session runs.
/// </summary>
public sealed class FileServerProfile
{
    public string Name { get; set; } = "";
    public string AdapterName { get; set; } = "";
    public string RootFolder { get; set; } = "";
    public bool EnableTftp { get; set; } = true;
    public bool EnableFtp { get; set; }
    public bool AllowUploads { get; set; }
    public bool AllowDhcpLeasedDevice { get; set; }
    public string ClientAllowText { get; set; } = "";
    public int SessionMinutes { get; set; } = 60;

    /// <summary>
    /// Every member is a value type or an immutable string, so this shallow copy shares nothing
    /// with the original.
    /// </summary>
    public FileServerProfile Clone() => (FileServerProfile)MemberwiseClone();
}

/// <summary>
/// User-named file-server profiles, stored in the per-user app data folder.
/// </summary>
public sealed class FileServerProfileStore
{
    public const int MaxNameLength = 40;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _path;
    private readonly object _lock = new();

    /// <summary>
    /// Without a path, the app data folder is created and used. A given path is used as is, and its
    /// folder is created on the first write.
    /// </summary>
    public FileServerProfileStore(string? path = null)
    {
        if (path is null)
        {
            string dir = SettingsManager.AppDataPath;
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "file-server-profiles.json");
        }
        _path = path;
    }

    public IReadOnlyList<FileServerProfile> List()
    {
        lock (_lock)
        {
            // Sorted by name ignoring case. A missing or unreadable file yields an empty list.
            return Load().Profiles.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                                  .Select(p => p.Clone()).ToList();
        }
    }

    public FileServerProfile? LastUsed()
    {
        lock (_lock) { return Load().LastUsed?.Clone(); }
    }

    /// <summary>Returns an error message for a name that cannot be saved.</summary>
    public string? Save(FileServerProfile profile)
    {
        // Null means success. An invalid name returns before the file is touched.
        string? problem = ValidateName(profile.Name);
        if (problem is not null) return problem;

        lock (_lock)
        {
            var file = Load();
            var copy = profile.Clone();
            // The trimmed name is stored and replaces any entry that is equal ignoring case.
            // Saving " Lab " over an existing "lab" leaves one entry named "Lab".
            copy.Name = profile.Name.Trim();
            int existing = file.Profiles.FindIndex(p =>
                string.Equals(p.Name, copy.Name, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0) file.Profiles[existing] = copy;
            else file.Profiles.Add(copy);
            Write(file);
        }
        return null;
    }

    public bool Delete(string name)
    {
        lock (_lock)
        {
            var file = Load();
            // Removes every entry whose name matches the trimmed argument ignoring case. A null
            // name is treated as empty, and the file is rewritten only when something was removed.
            int removed = file.Profiles.RemoveAll(p => string.Equals(
                p.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (removed > 0) Write(file);
            return removed > 0;
        }
    }

    public void SaveLastUsed(FileServerProfile settings)
    {
        lock (_lock)
        {
            var file = Load();
            // The last-used slot is separate from the named list, and its name is not validated.
            file.LastUsed = settings.Clone();
            Write(file);
        }
    }

    public static string? ValidateName(string? name)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0) return "Give the profile a name.";
        if (n.Length > MaxNameLength)
            return $"The profile name can be at most {MaxNameLength} characters.";
        if (n.Any(char.IsControl))
            return "The profile name contains characters that are not allowed.";
        // These two read as reserved labels in the list, so a user profile that
        // claimed them would be confusing at best.
        if (n.Equals("Default", StringComparison.OrdinalIgnoreCase)
            || n.Equals("Last used", StringComparison.OrdinalIgnoreCase))
            return "That name is used by a built-in entry. Choose another name.";
        return null;
    }

    private FileShape Load()
    {
        try
        {
            // A missing file, a JSON null root and a null Profiles array all come back as an empty
            // shape that can be written.
            if (!File.Exists(_path)) return new FileShape();
            var file = JsonSerializer.Deserialize<FileShape>(File.ReadAllText(_path), Json);
            if (file is null) return new FileShape();
            file.Profiles ??= new();
            return file;
        }
        catch (Exception)
        {
            // Any failure while reading, not only bad JSON, moves the file to .bad, replacing an
            // older .bad, so the next write starts a fresh file.
            try { File.Move(_path, _path + ".bad", overwrite: true); } catch { /* best effort */ }
            return new FileShape();
        }
    }

    private void Write(FileShape file)
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Writing to .tmp and then moving it over the real file means an interrupted write leaves
        // the previous file intact.
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
        File.Move(tmp, _path, overwrite: true);
    }

    private sealed class FileShape
    {
        public List<FileServerProfile> Profiles { get; set; } = new();
        public FileServerProfile? LastUsed { get; set; }
    }
}
