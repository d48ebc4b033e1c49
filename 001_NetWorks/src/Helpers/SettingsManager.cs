/*
 * Loads, saves and backs up the application's settings as one JSON file. The file lives in a Data
 * folder beside the executable when a settings file already exists there, and otherwise in the
 * per-user roaming application data folder. Load reads it through LoadWithRecovery, which retries
 * locked reads and falls back to the .lastgood and then the .daybefore snapshot, then fills in the
 * UI mode and device id before other code reads Current. Changes are written by calling Save,
 * which only rearms a 400 ms timer; SaveNow then serializes Current to a temp file and swaps it
 * in, and Flush forces that write at once. Secret fields pass through Protect and Unprotect, which
 * use per-user DPAPI or a plain-text prefix for portable exports. All state is static and shared,
 * and _saveLock serializes the timer and Flush writes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace NetWorks.Helpers
{
    using System;
    using System.Linq;
    using System.Threading;
    using Microsoft.Win32;
    using NetWorks.Models;
    using NetWorks.Services;

    /// <summary>
    /// Central persistence layer for AppSettings.
    /// Handles loading/saving settings.json and provides DPAPI-based protection for sensitive fields.
    /// </summary>
    public static class SettingsManager
    {
        /// <summary>
        /// Gets the current loaded application settings.
        /// </summary>
        public static AppSettings Current { get; private set; } = new AppSettings();

        /// <summary>
        /// Gets the local application data path where config and logs are stored.
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                // Portable mode is decided on every access by whether Data\settings.json exists
                // beside the executable, so creating or deleting that one file switches every path
                // derived from AppDataPath, including SettingsFile.
                if (IsPortableInstall)
                {
                    return PortableDataPath;
                }
                // Otherwise the per-user roaming application data folder is used, with a NetWorks
                // subfolder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetWorks");
            }
        }

        /// <summary>Portable data folder: {exe folder}\Data.</summary>
        private static string PortableDataPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        /// <summary>Portable settings file inside the Data folder.</summary>
        private static string PortableSettingsFile => Path.Combine(PortableDataPath, "settings.json");

        /// <summary>Whether the app is running from a portable install (settings file present in the Data folder).</summary>
        public static bool IsPortableInstall => File.Exists(PortableSettingsFile);

        /// <summary>
        /// Gets the active settings JSON file path.
        /// </summary>
        private static string SettingsFile => Path.Combine(AppDataPath, "settings.json");

        /// <summary>
        /// Options used for reading and writing configuration file.
        /// </summary>
        public static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            // Allows Infinity/NaN values to be written and read instead of throwing JsonException.
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        /// <summary>
        /// Whether the last load found a settings file that could not be read (locked/damaged)
        /// and no backup could be restored. Lets the settings-load caller show a popup
        /// instead of silently treating it the same as a missing file.
        /// </summary>
        public static bool LastLoadFailed { get; private set; }

        /// <summary>Human-readable reason for the last load failure, for the popup/log.</summary>
        public static string LastLoadNote { get; private set; }

        /// <summary>
        /// Reads the settings file, falling back to the last.good and day.before backups when it
        /// cannot be read. <paramref name="log"/> receives the message and whether it is an error.
        /// Returns null when the file is absent or nothing could be recovered.
        /// </summary>
        public static AppSettings LoadWithRecovery(string settingsFile, Action<string, bool> log, out bool failed, out string note, int attempts = 6, int delayMs = 200)
        {
            // Outputs are reset first so every return path, including the absent-file one, reports
            // success with no note unless a later branch sets them.
            failed = false;
            note = null;
            // A missing file is not a failure: failed stays false, so the caller can tell a first
            // run from a damaged file even though both return null.
            if (!File.Exists(settingsFile))
            {
                return null; // genuinely absent = first run, caller uses defaults
            }
            string primaryError;
            // The primary file gets the caller's retry budget, by default six attempts with a 200
            // ms sleep between them, so at most five sleeps or about one second of waiting before
            // this falls back.
            var recovered = TryReadSettings(settingsFile, out primaryError, attempts, delayMs);
            if (recovered != null)
            {
                // Backups are refreshed only from a file that has just parsed, so this path never
                // copies a damaged file into .lastgood.
                BackupLastGoodIfDue(settingsFile); // refreshes only if last.good is already >=6h old
                return recovered;
            }
            // Preserve the unreadable file BEFORE the restore overwrites it (triage evidence).
            var unreadableKeptAs = KeepUnreadableCopy(settingsFile);
            // keptNote is appended to the logged message in both the restore and the failure
            // branch, but it is never part of the note returned to the caller.
            var keptNote = unreadableKeptAs != null ? $" The unreadable file was kept as {Path.GetFileName(unreadableKeptAs)}." : "";

            string fromBackupError;
            // Backups get a shorter budget of two attempts 100 ms apart. Their error text is
            // discarded, so the note always quotes the primary file's error.
            var fromBackup = File.Exists(settingsFile + SettingsManager.LastGoodSuffix)
                ? TryReadSettings(settingsFile + SettingsManager.LastGoodSuffix, out fromBackupError, attempts: 2, delayMs: 100)
                : null;
            // Newest (last.good) unreadable -> try the older day.before snapshot.
            if (fromBackup == null)
            {
                var olderPath = settingsFile + SettingsManager.DayBeforeSuffix;
                if (File.Exists(olderPath))
                {
                    // The older snapshot is tried only when .lastgood is missing or could not be
                    // read.
                    fromBackup = TryReadSettings(olderPath, out _, attempts: 2, delayMs: 100);
                }
            }
            // A restore is logged as information, failed stays false, and this method does not
            // write the restored settings back to settings.json.
            if (fromBackup != null)
            {
                note = $"settings.json could not be read ({primaryError}); your last saved settings were restored from the automatic backup.";
                log?.Invoke($"SettingsManager.Load: {note}{keptNote}", false);
                return fromBackup;
            }

            // Reached only when the primary file exists but could not be read and neither backup
            // parsed. Unlike the absent-file null, this null comes with failed set to true.
            failed = true;
            note = $"settings.json could not be read ({primaryError}) and no backup was available; starting with default settings.";
            log?.Invoke($"SettingsManager.Load: {note}{keptNote}", true);
            return null; // Caller keeps Current = new AppSettings() (defaults) and shows the popup
        }

        /// <summary>
        /// Reads and deserializes settings.json, retrying briefly if the file is momentarily
        /// locked. Returns null when the file is missing, empty/damaged, or still unreadable
        /// after all retries.
        /// </summary>
        public static AppSettings? TryReadSettings(string path, out string error, int attempts = 6, int delayMs = 200)
        {
            error = null;
            // Only IO and access errors are retried. A missing file or folder, bad JSON and a null
            // result return at once, because waiting cannot change them. With attempts at zero or
            // below, the loop never runs and the method returns null with error still null.
            for (int i = 1; i <= attempts; i++)
            {
                try
                {
                    // Read, write and delete sharing lets this open succeed while another handle
                    // still has the file open for writing or deletion.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    using var sr = new StreamReader(fs);
                    // Deserialize returns null when the whole JSON text is the literal null.
                    // Malformed or empty text throws JsonException instead.
                    var loaded = JsonSerializer.Deserialize<AppSettings>(sr.ReadToEnd(), SerializerOptions);
                    if (loaded == null)
                    {
                        error = "the file is empty";
                        return null;
                    }
                    return loaded;
                }
                catch (FileNotFoundException fnf)
                {
                    // The file can vanish after the caller's existence check. That is reported at
                    // once rather than retried.
                    error = fnf.Message;
                    return null;
                }
                catch (DirectoryNotFoundException dnf)
                {
                    error = dnf.Message;
                    return null;
                }
                catch (JsonException jex)
                {
                    error = "the file is damaged: " + jex.Message;
                    return null;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    error = ex.Message;
                    if (i < attempts) Thread.Sleep(delayMs);
                }
            }
            // Reached only after every attempt hit an IO or access error. error holds the message
            // from the final attempt.
            return null;
        }

        /// <summary>
        /// Quick check whether a settings file has any saved Pro license, without passing
        /// through Load() or SettingsManager's Current singleton.
        /// </summary>
        private static bool FileHasLicense(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                // JsonDocument inspects only the root property, so a file that AppSettings could
                // not bind can still be checked. Any open or parse failure is caught below and
                // counts as no license.
                using var doc = JsonDocument.Parse(fs);
                // The name is matched exactly, which fits how SerializerOptions writes it because
                // no naming policy is set. Only a non-empty string counts; null, a number or an
                // empty string returns false.
                return doc.RootElement.TryGetProperty(nameof(AppSettings.LemonSqueezyLicenseKeyProtected), out var v)
                       && v.ValueKind == JsonValueKind.String
                       && !string.IsNullOrEmpty(v.GetString());
            }
            catch { return false; }
        }

        /// <summary>
        /// Rolling protection for settings.json: at most once every <see cref="LastGoodRefreshInterval"/>,
        /// the current file is copied into last.good (previous last.good -> day.before).
        /// Because refreshes are spaced out, a corruption cannot destroy every backup at once.
        ///
        /// An unlicensed settings file never overwrites a licensed
        /// (<see cref="FileHasLicense"/>) last.good.
        /// </summary>
        public static void BackupLastGoodIfDue(string settingsFile, DateTime? nowUtc = null)
        {
            try
            {
                var goodPath = settingsFile + SettingsManager.LastGoodSuffix;
                var dayBeforePath = settingsFile + SettingsManager.DayBeforeSuffix;
                // nowUtc lets a caller supply the clock. The same value drives the age check and
                // is stamped on the new snapshot.
                var now = nowUtc ?? DateTime.UtcNow;

                if (File.Exists(goodPath))
                {
                    // Example: a .lastgood stamped at 08:00 UTC is left alone for calls up to
                    // 13:59 and rotated from 14:00. A write time in the future gives a negative
                    // age and also returns here.
                    if (now - File.GetLastWriteTimeUtc(goodPath) < LastGoodRefreshInterval)
                        return; // Snapshot is still recent enough.

                    // An unlicensed settings.json must never overwrite an
                    // existing licensed last.good.
                    if (FileHasLicense(goodPath) && !FileHasLicense(settingsFile))
                        return;

                    // The rotation must run before the new copy, or the previous snapshot would be
                    // overwritten before it reached .daybefore.
                    File.Copy(goodPath, dayBeforePath, overwrite: true); // Rotate: 6+ hours old -> day.before.
                }

                // On the first run with no .lastgood, the rotation is skipped and the current file
                // becomes the first snapshot straight away.
                File.Copy(settingsFile, goodPath, overwrite: true);
                // File.Copy keeps the source's last write time on Windows. Stamping it here makes
                // the next age check measure from this refresh, not from when settings.json was
                // last saved.
                File.SetLastWriteTimeUtc(goodPath, now);
            }
            catch
            {
                // Backup failure must never break the next save.
            }
        }

        /// <summary>
        /// Copies the unreadable settings file aside (settings.json.unreadable-{stamp}) the
        /// moment Load detects a read failure, before any restore can overwrite it, and
        /// keeps only the newest 5 such files. Returns the new path, or null on failure.
        /// </summary>
        public static string? KeepUnreadableCopy(string settingsFile)
        {
            try
            {
                // The stamp has one-second resolution, so two failures within the same second
                // share a name and the later copy overwrites the earlier one.
                var target = settingsFile + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                File.Copy(settingsFile, target, overwrite: true);
                // The yyyyMMdd-HHmmss stamp sorts the same as text and as time, so descending
                // order puts the newest first and Skip(5) leaves only older copies to delete. The
                // copy just made counts toward the five.
                foreach (var stale in Directory.GetFiles(Path.GetDirectoryName(settingsFile)!, Path.GetFileName(settingsFile) + ".unreadable-*")
                                                .OrderByDescending(f => f).Skip(5))
                {
                    // A copy that cannot be deleted stays in place without failing the method.
                    try { File.Delete(stale); } catch { }
                }
                return target;
            }
            catch
            {
                // On null the caller leaves out the kept-file sentence from its log.
                return null;
            }
        }

        /// <summary>
        /// Writes a portable copy of <see cref="Current"/>: a deep copy of the active settings with
        /// the license and add-on keys decrypted and re-encoded with the portable marker prefix,
        /// and a portable device id, so the file works on a different PC.
        /// </summary>
        public static void ExportPortableSnapshot(string destinationFilePath)
        {
            // Round-tripping Current through JSON yields a separate object, so the fields cleared
            // below never change the live settings. A new default instance is used only if
            // deserialization returns null.
            var clone = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(
                System.Text.Json.JsonSerializer.Serialize(Current, SerializerOptions),
                SerializerOptions) ?? new AppSettings();

            // Keys are decrypted with this account's DPAPI key and stored with the portable
            // prefix, so Unprotect on any machine strips the prefix instead of decrypting. A key
            // that fails to decrypt becomes empty and stays empty, because TagPortablePlainValue
            // does not tag empty values.
            clone.LemonSqueezyLicenseKeyProtected = TagPortablePlainValue(Unprotect(Current.LemonSqueezyLicenseKeyProtected ?? ""));
            clone.PortableAddonLicenseKeyProtected = TagPortablePlainValue(Unprotect(Current.PortableAddonLicenseKeyProtected ?? ""));
            // Preserve device continuity across re-export to the same destination, otherwise fresh GUID.
            var deviceId = TryReadExistingPortableDeviceId(destinationFilePath) ?? Guid.NewGuid().ToString("N");
            // The device id is also tagged rather than encrypted, so
            // TryReadExistingPortableDeviceId can read it back from an earlier export on any
            // account.
            clone.DeviceIdProtected = TagPortablePlainValue(deviceId);
            clone.DeviceId = null;  // Legacy field intentionally cleared.
            // The OEM unlock fields are dropped from the export entirely.
            clone.OemHpeUnlockedProtected = null;
            clone.OemDellUnlockedProtected = null;
            // Hub passwords and the PIN vault are DPAPI-encrypted to this machine
            // and can never work on a recipient's PC: ship the portable file clean.
            clone.HubCredentials = new System.Collections.Generic.List<NetWorks.Models.HubCredential>();
            clone.VaultPinHash = null;
            clone.VaultPinSalt = null;
            clone.VaultPinSetupDeclined = false;

            var json = JsonSerializer.Serialize(clone, SerializerOptions);
            var destDir = Path.GetDirectoryName(destinationFilePath);
            // Path.GetDirectoryName returns an empty string for a bare file name, which means the
            // current directory and needs no creation.
            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }
            // The export is written in place, not through the temp-file swap SaveNow uses, and any
            // IO exception reaches the caller.
            File.WriteAllText(destinationFilePath, json);
        }

        /// <summary>
        /// Returns the id from an earlier export at the same path, first from DeviceIdProtected and
        /// then from the legacy DeviceId. It returns null when the file is absent, cannot be
        /// parsed, or has neither field.
        /// </summary>
        private static string? TryReadExistingPortableDeviceId(string destinationFilePath)
        {
            try
            {
                if (!File.Exists(destinationFilePath))
                {
                    return null;
                }

                var raw = File.ReadAllText(destinationFilePath);
                var existing = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(raw, SerializerOptions);
                if (existing == null)
                {
                    return null;
                }

                if (!string.IsNullOrEmpty(existing.DeviceIdProtected))
                {
                    // A DPAPI value from another account fails to decrypt here, which sets
                    // PasswordMigrationRequired as a side effect, and then falls through to the
                    // legacy field.
                    var decrypted = Unprotect(existing.DeviceIdProtected);
                    if (!string.IsNullOrEmpty(decrypted))
                    {
                        return decrypted;
                    }
                }

                if (!string.IsNullOrEmpty(existing.DeviceId))
                {
                    return existing.DeviceId;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads settings from the target settings.json on disk.
        /// Resolves the UI mode and migrates the device ID if needed.
        /// </summary>
        public static void Load()
        {
            try
            {
                // In portable mode the Data folder already exists, because its settings file is
                // what selected that mode. This creation matters only for the roaming folder.
                if (!Directory.Exists(AppDataPath))
                {
                    Directory.CreateDirectory(AppDataPath);
                }

                // The new-install check runs before reading, so an empty or {} file counts as new.
                // Its result later decides which UI mode defaults apply.
                var isNewInstall = IsNewInstallFile(SettingsFile);
                // The log callback maps restore notes to INFO and failures to ERROR. The returned
                // logging task is not awaited, so loading does not wait for it.
                var recovered = LoadWithRecovery(SettingsFile, (msg, isError) =>
                    LogService.Instance.WriteLogAsync(msg,
                        isError ? LogLevel.ERROR : LogLevel.INFO, isConsoleOutput: false),
                    out bool loadFailed, out string? loadNote);
                LastLoadFailed = loadFailed;
                LastLoadNote = loadNote;
                // On null, Current keeps what it already held. On a first call that is the default
                // instance.
                if (recovered != null)
                {
                    Current = recovered;
                }
                // New-install defaults apply only when the file was absent or empty and did not
                // fail to load. A damaged file falls into the Advanced branch used for existing
                // installs.
                var uiModeResolved = ResolveUiMode(Current, isNewInstall && !LastLoadFailed);
                if (uiModeResolved && !LastLoadFailed)
                {
                    // Saving goes through the debounced Save, so the resolved mode reaches disk
                    // about 400 ms later.
                    Save();
                }

                AppMode.RefreshFromSettings();
            }
            catch (Exception ex)
            {
                // Keep Current as empty/default settings
                LastLoadFailed = true;
                // Any exception outside LoadWithRecovery, such as failing to create the folder, is
                // reported through the same flag and note as an unreadable file.
                LastLoadNote = "Loading settings failed: " + ex.Message;
                _ = LogService.Instance.WriteLogAsync($"SettingsManager.Load failed: {ex}", LogLevel.ERROR, isConsoleOutput: false);
            }

            // Run device ID migration on load
            EnsureDeviceIdMigrated();
        }

        /// <summary>
        /// Treats a missing file, an empty or whitespace-only file, or one whose trimmed text is
        /// exactly {} as new; "{ }" with a space does not count. A read error returns false, so an
        /// unreadable file is never taken for a fresh one.
        /// </summary>
        public static bool IsNewInstallFile(string settingsFile)
        {
            try
            {
                if (!File.Exists(settingsFile))
                    return true;
                var raw = File.ReadAllText(settingsFile).Trim();
                return raw.Length == 0 || raw == "{}";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills UiMode only when it is null, and returns true exactly when it changed the
        /// settings, which tells Load to save. An existing mode leaves every setting untouched.
        /// </summary>
        public static bool ResolveUiMode(AppSettings settings, bool isNewInstall)
        {
            if (settings.UiMode != null)
            {
                return false;
            }

            if (isNewInstall)
            {
                // A new install starts in Normal mode with the other-adapters, VPN monitor and
                // system log views hidden. An older file without UiMode keeps those flags and gets
                // Advanced.
                settings.UiMode = ApplicationMode.Normal;
                settings.ShowOtherAdapters = false;
                settings.IsVpnMonitorVisible = false;
                settings.IsSystemLogsVisible = false;
            }
            else
            {
                settings.UiMode = ApplicationMode.Advanced;
            }

            return true;
        }

        /// <summary>
        /// Migrates any plaintext DeviceId to encrypted DeviceIdProtected format on load.
        /// </summary>
        private static void EnsureDeviceIdMigrated()
        {
            // An id that decrypts is kept. An empty id or one protected under another Windows
            // account is replaced: by the legacy DeviceId if present, otherwise by a fresh GUID,
            // so the id changes in that case.
            if (!string.IsNullOrEmpty(Unprotect(Current.DeviceIdProtected ?? "")))
            {
                return;
            }
            var legacy = !string.IsNullOrEmpty(Current.DeviceId) ? Current.DeviceId : Guid.NewGuid().ToString("N");
            // If Protect fails it returns an empty string, so the next call finds nothing to
            // decrypt and runs this migration again.
            Current.DeviceIdProtected = Protect(legacy);
            Current.DeviceId = null;
            // This runs on every load and every GetDeviceId call, but it reaches this save only
            // when the id was missing or could not be decrypted, and not after a failed load.
            if (!LastLoadFailed)
            {
                Save();
            }
        }

        /// <summary>
        /// Returns the device ID, prioritizing decrypted protected values.
        /// </summary>
        public static string GetDeviceId()
        {
            // Migration runs first so even a caller before Load, or after a failed decrypt, gets a
            // non-empty id unless Protect itself fails.
            EnsureDeviceIdMigrated();
            return Unprotect(Current.DeviceIdProtected ?? "");
        }

        /// <summary>
        /// The lock guards the timer field and also serializes SaveNow, so a timer callback and a
        /// Flush never write the file at the same time.
        /// </summary>
        private static readonly object _saveLock = new();
        /// <summary>
        /// Holds the one pending one-shot timer; replacing it cancels the previous pending write.
        /// </summary>
        private static Timer? _saveDebounceTimer;
        private static readonly TimeSpan SaveDebounceDelay = TimeSpan.FromMilliseconds(400);

        /// <summary>Save is a debounced request to write the current settings soon; hot paths should keep calling it.</summary>
        public static void Save()
        {
            lock (_saveLock)
            {
                // Disposing and recreating the timer restarts the wait, so a burst of calls
                // produces one write 400 ms after the last one. Example: calls at 0, 300 and 600
                // ms give a single write at about 1000 ms.
                _saveDebounceTimer?.Dispose();
                // An infinite period makes the timer fire once, and its callback runs on a
                // thread-pool thread.
                _saveDebounceTimer = new Timer(_ => SaveNow(), null, SaveDebounceDelay, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>Write any pending debounced save immediately. Call this on app shutdown before exit so the final state always lands on disk.</summary>
        public static void Flush()
        {
            lock (_saveLock)
            {
                // Cancelling the pending timer avoids a second write after this one. A callback
                // that has already started still runs, but the lock orders it before or after this
                // write; SaveNow is called outside this lock and takes it itself.
                _saveDebounceTimer?.Dispose();
                _saveDebounceTimer = null;
            }
            SaveNow();
        }

        /// <summary>Persists AppSettings to disk atomically using settings.json.tmp replacement.</summary>
        private static void SaveNow()
        {
            lock (_saveLock)
            {
                try
                {
                    if (!Directory.Exists(AppDataPath))
                    {
                        Directory.CreateDirectory(AppDataPath);
                    }

                    // Current is serialized at write time, so the file reflects the settings when
                    // the timer fires, not when Save was called.
                    var json = JsonSerializer.Serialize(Current, SerializerOptions);
                    var tempFile = SettingsFile + ".tmp";
                    // The full text goes to settings.json.tmp first, so an interrupted write
                    // leaves the existing settings.json intact.
                    File.WriteAllText(tempFile, json);

                    if (File.Exists(SettingsFile))
                    {
                        // Passing null skips File.Replace's own backup copy. The .lastgood and
                        // .daybefore snapshots are made separately, during load.
                        File.Replace(tempFile, SettingsFile, null);
                    }
                    else
                    {
                        // On the first save there is no target to replace, so a plain rename is
                        // used.
                        File.Move(tempFile, SettingsFile);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so a failed save never throws into a
                    // timer thread or into the Flush caller.
                    LogService.Instance.WriteLogAsync($"SettingsManager.Save failed: {ex}", LogLevel.ERROR, isConsoleOutput: false);
                }
            }
        }

        /// <summary>
        /// Protects clear text using Windows DPAPI (current user scope) and encodes it in Base64.
        /// </summary>
        /// <param name="clearText">Plain text to be encrypted.</param>
        /// <returns>Encrypted Base64 string.</returns>
        public static string Protect(string clearText)
        {
            // Empty input gives an empty result, and so does any DPAPI failure, so callers cannot
            // tell the two apart.
            if (string.IsNullOrEmpty(clearText)) return "";
            try
            {
                var data = System.Text.Encoding.UTF8.GetBytes(clearText);
                // CurrentUser scope ties the ciphertext to this Windows account. Unprotect under
                // another account fails and is handled there.
                var protectedData = System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedData);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Indicates that a protected value could not be decrypted on the current Windows account.
        /// The setting remains in the file, but this session uses an empty value.
        /// </summary>
        public static bool PasswordMigrationRequired { get; private set; }

        /// <summary>
        /// Values starting with this marker are returned verbatim by Unprotect. The comparison is
        /// ordinal, so the case must match exactly.
        /// </summary>
        private const string PortablePlainPrefix = "PORTABLE-PLAIN:";

        public static string TagPortablePlainValue(string clearText)
        {
            // Empty input stays empty rather than becoming a bare prefix.
            if (string.IsNullOrEmpty(clearText))
            {
                return "";
            }

            return PortablePlainPrefix + clearText;
        }

        /// <summary>
        /// Decrypts a value produced by Protect, or strips the portable prefix from a tagged value.
        /// Returns empty when the value cannot be decrypted on this account.
        /// </summary>
        public static string Unprotect(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
            {
                return "";
            }

            // Portable build settings intentionally store secret fields as plain tagged text.
            // This keeps re-packaged portable drops reusable across machines/users.
            if (encryptedText.StartsWith(PortablePlainPrefix, StringComparison.Ordinal))
            {
                // Example: PORTABLE-PLAIN:abc returns abc, without any DPAPI call.
                return encryptedText.Substring(PortablePlainPrefix.Length);
            }

            try
            {
                // Text that is not Base64 throws FormatException here and takes the same failure
                // path as a DPAPI error.
                var protectedData = Convert.FromBase64String(encryptedText);
                var data = System.Security.Cryptography.ProtectedData.Unprotect(
                    protectedData,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);

                var clearText = System.Text.Encoding.UTF8.GetString(data);
                return clearText;
            }
            catch
            {
                // The flag stays set for the rest of the session, and the caller gets an empty
                // string, the same as for an unset value.
                PasswordMigrationRequired = true;
                return "";
            }
        }

        /// <summary>
        /// List of built-in SSH presets that had password reset due to decryption failure.
        /// </summary>
        public static System.Collections.Generic.List<string> PresetsNeedingPasswordUpdate { get; } = new();

        /// <summary>Records a custom log path at the top of the recent list (up to 5 entries).</summary>
        public static void AddRecentCustomLogPath(string path)
        {
            try
            {
                // The recent list is stored as a JSON array string inside one settings field and
                // is rebuilt on every call.
                var list = new System.Collections.Generic.List<string>();
                var current = Current.RecentCustomLogPaths;
                if (!string.IsNullOrEmpty(current))
                {
                    // A stored value that is not a JSON string array throws here, and the catch
                    // below leaves both the list and the settings unchanged.
                    var deserialized = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(current);
                    if (deserialized != null) list = deserialized;
                }

                // Delete duplicates
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    // Walking backward lets RemoveAt run without skipping items. Matching ignores
                    // case, so C:\Logs and c:\logs count as one entry and the newly passed
                    // spelling wins.
                    if (list[i].Equals(path, StringComparison.OrdinalIgnoreCase))
                    {
                        list.RemoveAt(i);
                    }
                }

                // Insert at the beginning
                list.Insert(0, path);

                // Keep up to 5
                while (list.Count > 5)
                {
                    // Example: five stored entries plus a new path make six after the insert, and
                    // the oldest entry at the end is dropped.
                    list.RemoveAt(list.Count - 1);
                }

                Current.RecentCustomLogPaths = System.Text.Json.JsonSerializer.Serialize(list);
                // The list change reaches disk through the debounced save.
                Save();
            }
            catch { }
        }

        /// <summary>Suffix of the newest snapshot, kept next to settings.json.</summary>
        public const string LastGoodSuffix = ".lastgood";
        /// <summary>Suffix of the older rotated snapshot.</summary>
        public const string DayBeforeSuffix = ".daybefore";
        /// <summary>Snapshots are refreshed at most once per this interval.</summary>
        private static readonly TimeSpan LastGoodRefreshInterval = TimeSpan.FromHours(6);
    }
}
