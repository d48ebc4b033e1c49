/*
 * Stores the network presets as one JSON list in the app data folder and serves them to the UI.
 * Each load reads the file, runs a one-time migration, sanitizes entries, drops retired names,
 * merges the built-in defaults over them and returns a sorted list with header items between
 * sections. Save, delete, import and restore all start from that merged list, strip the header
 * items and rewrite the whole file, so the defaults are persisted alongside user entries. Static
 * events and LastSelectedPreset are shared by every instance and carry the current selection to
 * listeners.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using NetWorks.Helpers;



namespace NetWorks.Services
{
    public class PresetService
    {
        /// <summary>
        /// Fixed location of the presets JSON file, set once in the constructor. Every read and
        /// write here uses it except export and restore, which take their own paths.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// True when the latest load could not read the presets file, so it must not be overwritten.
        /// </summary>
        private bool _lastLoadFailed;
/// <summary>
/// Static, so the undecryptable-password scan in LoadPresetsAsync runs once per process however
/// many instances are created.
/// </summary>
static bool _passwordScanDone = false;
        /// <summary>
        /// One options instance is shared by all reads and writes: property matching ignores case
        /// on input, and output is indented.
        /// </summary>
        private static JsonSerializerOptions _options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>
        /// Static events, so subscribers hear about selections made through any instance.
        /// </summary>
        public static event Action<PresetItem> PresetApplied;
        public static event Action<PresetItem> PresetSelected;
        /// <summary>
        /// Holds the most recent selection. It is set before each event fires, so handlers that
        /// read it see the new value.
        /// </summary>
        public static PresetItem LastSelectedPreset { get; private set; }

        public static void NotifyPresetApplied(PresetItem preset) 
        { 
            LastSelectedPreset = preset; 
            PresetApplied?.Invoke(preset); 
        }
        public static void NotifyPresetSelected(PresetItem preset) 
        { 
            LastSelectedPreset = preset; 
            PresetSelected?.Invoke(preset); 
        }
        /// <summary>
        /// Raises PresetSelected with null, so PresetSelected handlers must accept a null argument.
        /// </summary>
        public static void ClearSelection() 
        { 
            LastSelectedPreset = null; 
            PresetSelected?.Invoke(null); 
        }
        /// <summary>
        /// Resets the selection without raising any event, for callers that must not trigger
        /// listeners.
        /// </summary>
        public static void ClearSelectionSilently() { LastSelectedPreset = null; }

        public PresetService()
        {
            string dataFolder = SettingsManager.AppDataPath;
            // CreateDirectory does nothing when the folder already exists, so constructing more
            // instances is harmless.
            Directory.CreateDirectory(dataFolder);
            _filePath = Path.Combine(dataFolder, "presets.json");
        }

        /// <summary>
        /// Exports the current presets to the portable data folder, re-storing any saved passwords
        /// in the portable tagged format.
        /// </summary>
        public async Task ExportPortablePresetsAsync(string destinationDataFolder)
        {
            // Reads the raw file, not the merged list, so defaults missing from the file are not
            // exported and nothing is sorted or sanitized.
            List<PresetItem> currentPresets;
            if (File.Exists(_filePath))
            {
                using var stream = File.OpenRead(_filePath);
                currentPresets = await JsonSerializer.DeserializeAsync<List<PresetItem>>(stream, _options) ?? new List<PresetItem>();
            }
            else
            {
                currentPresets = new List<PresetItem>(); // Empty clean slate
            }

            // Re-encrypt passwords for Portable mode using tagged format
            foreach (var p in currentPresets)
            {
                // Each stored password is decrypted under the current user's protection and
                // re-stored in the tagged portable form. Only the in-memory copies change, so the
                // local file keeps its protected values.
                if (!string.IsNullOrEmpty(p.EncryptedPassword))
                {
                    string plain = SettingsManager.Unprotect(p.EncryptedPassword);
                    p.EncryptedPassword = SettingsManager.TagPortablePlainValue(plain);
                }
            }

            // The destination folder is created if needed, and File.Create replaces any existing
            // presets.json there.
            Directory.CreateDirectory(destinationDataFolder);
            string destPath = Path.Combine(destinationDataFolder, "presets.json");
            
            using var destStream = File.Create(destPath);
            await JsonSerializer.SerializeAsync(destStream, currentPresets, _options);
        }

        /// <summary>
        /// Returns the list the UI shows, header items included; any caller that saves it must drop
        /// them, which SaveAllAsync does. Any exception in the normal path returns the defaults
        /// with headers and writes nothing.
        /// </summary>
        public async Task<List<PresetItem>> LoadPresetsAsync()
        {
            _lastLoadFailed = false;
            // On first run the defaults are written to disk so later loads take the normal path.
            // Migration and the password scan are skipped on this path.
            if (!File.Exists(_filePath))
            {
                var defaults = GetDefaultPresets();
                await SaveAllAsync(defaults);

                return AddSeparators(defaults);
            }

            try
            {
                List<PresetItem> presets;
                using (var stream = File.OpenRead(_filePath))
                {
                    // A file containing JSON null deserializes to null and falls back to the
                    // defaults.
                    presets = await JsonSerializer.DeserializeAsync<List<PresetItem>>(stream, _options) 
                              ?? GetDefaultPresets();
                }

                // ONE-TIME CLEAN MIGRATION: Refresh Protected Defaults on upgrade without losing custom presets
                if (!SettingsManager.Current.MigrationCompleted_FullPresetRefresh_v2)
                {
                    // Migration swallows its own errors and then leaves the flag false. It is
                    // retried on the next load, and the reload below simply reads the unchanged
                    // file.
                    await PerformCleanMigrationAsync(presets);
                    
                    // Reload updated presets file after migration
                    using var refreshStream = File.OpenRead(_filePath);
                    presets = await JsonSerializer.DeserializeAsync<List<PresetItem>>(refreshStream, _options)
                              ?? GetDefaultPresets();
                }

                // Sanitizing runs before the merge, so entries whose names get cleaned are matched
                // by their cleaned names.
                presets.RemoveAll(p => p == null || string.IsNullOrEmpty(p.Name));
                foreach (var p in presets)
                {
                    SanitizeAndUpgrade(p);
                }

                // Remove stale entries dropped in recent versions so upgraded users
                // don't keep seeing them from their saved presets.json.
                presets.RemoveAll(p =>
                    p.Name == "PowerStore Service Port" ||
                    p.Name == "Dell PowerStore - Service LAN" ||
                    p.Name == "Dell PowerStore Hub (Service LAN)" ||
                    p.Name == "Dell ECS - Automated Service" ||
                    p.Name == "Dell PowerStore - Automated Service" ||
                    p.Name == "Dell Unity XT - IPMI Service" ||
                    p.Name == "PMAX 2500/8500 CS-1 (Subnet A - Front)" ||
                    p.Name == "PMAX 2500/8500 CS-1 (Subnet B - Rear)" ||
                    p.Name == "PMAX 2500/8500 CS-2 (Subnet A - Front)" ||
                    p.Name == "PMAX 2500/8500 CS-2 (Subnet B - Rear)" ||
                    p.Name == "PMAX 8000 MMCS-1 (Primary)" ||
                    p.Name == "PMAX 8000 MMCS-2 (Secondary)" ||
                    p.Name == "VMAX3/PMAX 2000 MMCS-1 (Primary)" ||
                    p.Name == "VMAX3/PMAX 2000 MMCS-2 (Secondary)" ||
                    p.Name == "PowerScale/PowerStore Data Sanitization" ||
                    p.Name == "Brocade Switch" ||
                    p.Name == "Brocade / Connectrix" ||
                    p.Name == "iDRAC Service Port" ||
                    p.Name == "Standard DHCP (Reset)");

                // The dictionary ignores case. A user entry named like a default, in any casing,
                // replaces that default, and of two user entries with the same name the later one
                // wins.
                var defaults = GetDefaultPresets();
                Dictionary<string, PresetItem> merged = new Dictionary<string, PresetItem>(StringComparer.OrdinalIgnoreCase);

                // 1. Seed factory defaults first
                foreach (var d in defaults)
                {
                    // GetDefaultPresets builds fresh instances, so the field copying below touches
                    // nothing shared.
                    merged[d.Name] = d;
                }

                // 2. Merge user presets, refreshing IP details for legacy matching defaults
                foreach (var p in presets)
                {
                    // Example: a saved "Default" entry with an outdated Target gets the current
                    // Target, URL, notes, browser, alert level and addressing copied in. Fields
                    // not listed, such as IsDefault, keep their saved values. A "Custom" entry
                    // with a default's name replaces that default unchanged.
                    if (merged.TryGetValue(p.Name, out var defaultMatch))
                    {
                        // If it is a legacy default preset, sync all underlying network details from the current version!
                        if (p.PresetType == "V4" || p.PresetType == "V3" || p.PresetType == "Default")
                        {
                            p.Target = defaultMatch.Target;
                            p.URL = defaultMatch.URL;
                            p.Notes = defaultMatch.Notes;
                            p.Browser = defaultMatch.Browser;
                            p.NoteAlertLevel = defaultMatch.NoteAlertLevel;
                            p.IpAddress = defaultMatch.IpAddress;
                            p.SubnetMask = defaultMatch.SubnetMask;
                            p.Gateway = defaultMatch.Gateway;
                            p.Dns = defaultMatch.Dns;
                        }

                        // Update/merge dictionary entry
                        merged[p.Name] = p;
                    }
                    else
                    {
                        // Custom user preset - keep as is
                        merged[p.Name] = p;
                    }
                }

                // Display priority: built-in defaults first, then user presets, then PuTTY, then
                // MobaXterm imports. Within each tier, presets are ordered by group and then by name.
                int TypeRank(string t) => t switch
                {
                    "V4"                => 1,
                    "V3"                => 2,
                    "Default"           => 3,
                    "Custom"            => 4,
                    "PuTTY Import"      => 5,
                    "MobaXterm Import"  => 6,
                    _                   => 7
                };
                // Blank names are dropped here. Order is tier rank, then Group, then Name, using
                // default string comparison, so a null or empty Group sorts before named groups.
                var sortedList = merged.Values
                    .Where(p => !string.IsNullOrEmpty(p.Name))
                    .OrderBy(p => TypeRank(p.PresetType))
                    .ThenBy(p => p.Group)
                    .ThenBy(p => p.Name)
                    .ToList();

                // Insert separators
                var finalPresets = AddSeparators(sortedList);

                // One-time startup scan: collect any presets whose stored password can't be decrypted in the
                // current user context so they can be re-prompted for.
                if (!_passwordScanDone)
                {
                    // The flag is set before scanning, so later loads in the same process never
                    // repeat the scan, even if this pass finds nothing.
                    _passwordScanDone = true;
                    foreach (var p in finalPresets.Where(x => !x.IsSeparator && !string.IsNullOrEmpty(x.EncryptedPassword)))
                    {
                        // An empty result from Unprotect is treated as "cannot decrypt here", and
                        // that name is queued on SettingsManager so the user can be prompted
                        // again.
                        if (string.IsNullOrEmpty(SettingsManager.Unprotect(p.EncryptedPassword)))
                            SettingsManager.PresetsNeedingPasswordUpdate.Add(p.Name);
                    }
                }

                return finalPresets;
            }
            catch
            {
                // Any read, parse or merge failure lands here. The defaults are shown, but the
                // file on disk is left as it was.
                _lastLoadFailed = true;
                return AddSeparators(GetDefaultPresets());
            }
        }

        /// <summary>
        /// Rebuilds the file from the current defaults plus the user's other entries. Entries typed
        /// V4, V3 or Default are discarded and only pass their IsDefault flag to the fresh default
        /// of the same name. Other entries are kept unless their name collides with a default. The
        /// settings flag set at the end stops it from running again after one success.
        /// </summary>
        private async Task PerformCleanMigrationAsync(List<PresetItem> legacyPresets)
        {
            try
            {
                // Backup existing presets.json before cleanup migration
                string backupPath = _filePath + ".migration.bak";
                if (File.Exists(_filePath))
                {
                    // The copy overwrites any earlier backup, so only the file as it stood before
                    // the latest attempt is kept.
                    File.Copy(_filePath, backupPath, true);
                }

                var freshDefaults = GetDefaultPresets();
                // The set holds the fresh default names, compared ignoring case, so a kept user
                // entry never duplicates a default.
                var customNames = new HashSet<string>(freshDefaults.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);

                foreach (var p in legacyPresets)
                {
                    // Nameless entries are dropped entirely.
                    if (string.IsNullOrWhiteSpace(p.Name)) continue;

                    bool isOldDefault = p.PresetType == "V4" || p.PresetType == "V3" || p.PresetType == "Default";

                    if (!isOldDefault)
                    {
                        // Preserve custom user presets
                        if (!customNames.Contains(p.Name))
                        {
                            SanitizeAndUpgrade(p);
                            // Kept entries are appended after the defaults; display order is
                            // recomputed on every load anyway.
                            freshDefaults.Add(p);
                        }
                    }
                    else
                    {
                        // Keep the "Is Default Startup" flag if the user previously set it
                        if (p.IsDefault)
                        {
                            var matchingNew = freshDefaults.FirstOrDefault(f => f.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                            if (matchingNew != null)
                            {
                                // Example: an old "Default" entry marked IsDefault passes the
                                // startup flag to the fresh default with the same name. If that
                                // name no longer exists among the defaults, the flag is lost.
                                matchingNew.IsDefault = true;
                            }
                        }
                    }
                }

                // The migration flag is set only after this write succeeds; an exception before
                // this point leaves it false.
                await SaveAllAsync(freshDefaults);
                
                SettingsManager.Current.MigrationCompleted_FullPresetRefresh_v2 = true;
                SettingsManager.Save();
            }
            catch (Exception)
            {
                // Ignore migration errors silently to prevent startup crashes
            }
        }

        /// <summary>
        /// Normalizes one entry in place: it fills a missing alert level, renames two retired
        /// browser values, makes SecondaryIps non-null and cleans registry-import entries.
        /// </summary>
        private void SanitizeAndUpgrade(PresetItem p)
        {
            if (p == null) return;

            // Ensure every preset has a valid alert level
            if (string.IsNullOrWhiteSpace(p.NoteAlertLevel))
            {
                p.NoteAlertLevel = "Standard";
            }

            // Upgrade legacy browser values
            if (p.Browser == "IE Mode")
            {
                p.Browser = "Internet Explorer (Mode)";
            }
            if (p.Browser == "System Default")
            {
                p.Browser = "Default Browser";
            }

            // Initialize missing lists
            if (p.SecondaryIps == null)
            {
                p.SecondaryIps = new List<string>();
            }

            // Sanitize imported presets
            if (p.PresetType == "PuTTY Import")
            {
                // Registry-imported entries always get an empty IpAddress, whatever the file
                // stored.
                p.IpAddress = "";
                // Strip legacy [PuTTY] prefix from name if present
                if (p.Name.StartsWith("[PuTTY] ", StringComparison.OrdinalIgnoreCase))
                {
                    // The bracketed prefix is 8 characters with its trailing space and 7 without.
                    // Only one prefix is removed per call.
                    p.Name = p.Name.Substring(8);
                }
                else if (p.Name.StartsWith("[PuTTY]", StringComparison.OrdinalIgnoreCase))
                {
                    p.Name = p.Name.Substring(7);
                }
            }
        }

        /// <summary>
        /// Walks an already-sorted list and inserts a header item each time the computed section
        /// changes, so headers come out right only when each section's items are contiguous.
        /// Example: two Default items, a Custom item with no group and a Custom item in group Lab
        /// give the headers Protected Defaults, User Presets and User Presets — Lab.
        /// </summary>
        private List<PresetItem> AddSeparators(List<PresetItem> list)
        {
            List<PresetItem> result = new List<PresetItem>();
            // Starting from an empty string means the first item always gets a header unless its
            // own section name is empty.
            string lastGroup = "";
            foreach (var item in list)
            {
                // Separator tiers mirror the display order in the dropdown: Protected Defaults → User Presets →
                // PuTTY Imports → MobaXterm Imports. User presets with a group get their own sub-header.
                string currentGroup;
                if (item.PresetType == "V4" || item.PresetType == "V3" || item.PresetType == "Default")
                    currentGroup = "Protected Defaults";
                else if (item.PresetType == "Custom")
                    currentGroup = string.IsNullOrWhiteSpace(item.Group)
                        ? "User Presets"
                        : $"User Presets — {item.Group}";
                else if (item.PresetType == "PuTTY Import" || item.PresetType == "PuTTY")
                    currentGroup = "PuTTY Imports";
                else if (item.PresetType == "MobaXterm Import")
                    currentGroup = "MobaXterm Imports";
                else
                    currentGroup = item.PresetType;

                if (currentGroup != lastGroup)
                {
                    // Headers are ordinary PresetItem objects flagged IsSeparator, so every save
                    // path has to filter them out.
                    result.Add(new PresetItem { IsSeparator = true, Name = "---", SeparatorTitle = currentGroup });
                    lastGroup = currentGroup;
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Builds a new list of new objects on every call, so callers may change the returned items
        /// freely. Every entry is typed Default with an empty gateway and browser and a Warning
        /// alert level. These names are reserved: SavePresetAsync refuses any name matching one of
        /// them ignoring case, and the merge on load restores them even if they were deleted from
        /// the file.
        /// </summary>
        public List<PresetItem> GetDefaultPresets()
        {
            return new List<PresetItem>
            {
                // Brocade / Connectrix — factory default management addresses
                new PresetItem
                {
                    Name = "Brocade / Connectrix — Standard",
                    IpAddress = "10.77.77.50",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "10.77.77.77",
                    URL = "10.77.77.77",
                    Notes = "Factory default Ethernet management port. Login: admin / password via SSH/HTTPS.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },
                new PresetItem
                {
                    Name = "Brocade / Connectrix — Director CP0",
                    IpAddress = "10.77.77.50",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "10.77.77.75",
                    URL = "10.77.77.75",
                    Notes = "Director model, control processor 0. Login: admin / password via SSH/HTTPS.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },
                new PresetItem
                {
                    Name = "Brocade / Connectrix — Director CP1",
                    IpAddress = "10.77.77.50",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "10.77.77.74",
                    URL = "10.77.77.74",
                    Notes = "Director model, control processor 1. Login: admin / password via SSH/HTTPS.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // HPE iLO — front-panel USB service port
                new PresetItem
                {
                    Name = "HPE iLO Service Port",
                    IpAddress = "169.254.1.2",
                    SubnetMask = "255.255.0.0",
                    Gateway = "",
                    Target = "169.254.1.1",
                    URL = "https://169.254.1.1",
                    Notes = "Front-panel USB service port (iLO 5 / iLO 6) via USB-to-Ethernet dongle. Login: Administrator / [password on pullout tag]. Dedicated management port defaults to DHCP.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // Dell iDRAC — direct micro-USB service port
                new PresetItem
                {
                    Name = "Dell iDRAC — Direct Micro-USB",
                    IpAddress = "169.254.0.4",
                    SubnetMask = "255.255.0.0",
                    Gateway = "",
                    Target = "169.254.0.3",
                    URL = "https://169.254.0.3",
                    Notes = "Direct micro-USB / notebook connection uses link-local addressing. Login: root / calvin or [password on pullout tag]. Some servers don't respond to a static IP — use DHCP if this fails.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // Dell iDRAC — dedicated Mgmt NIC
                new PresetItem
                {
                    Name = "Dell iDRAC — Dedicated Mgmt NIC",
                    IpAddress = "192.168.0.100",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "192.168.0.120",
                    URL = "https://192.168.0.120",
                    Notes = "Dedicated iDRAC RJ-45 management port default. Login: root / calvin or [password on pullout tag].",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // Lenovo XClarity (XCC / IMM)
                new PresetItem
                {
                    Name = "Lenovo XClarity (XCC / IMM)",
                    IpAddress = "192.168.70.100",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "192.168.70.125",
                    URL = "https://192.168.70.125",
                    Notes = "Factory default static IP for Lenovo ThinkSystem/System x management ports.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // Cisco CIMC — UCS C-Series standalone servers
                new PresetItem
                {
                    Name = "Cisco CIMC (UCS C-Series)",
                    IpAddress = "192.168.1.100",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "192.168.1.30",
                    URL = "https://192.168.1.30",
                    Notes = "Factory default IP for standalone Cisco Integrated Management Controller.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // Ubiquiti / UniFi — current gear defaults to 192.168.1.20
                new PresetItem
                {
                    Name = "Ubiquiti / UniFi Network Gear",
                    IpAddress = "192.168.1.100",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "192.168.1.20",
                    URL = "https://192.168.1.20",
                    Notes = "UniFi switches, access points, and gateways default to 192.168.1.20 when no DHCP server is present.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // MikroTik — RouterOS default LAN port
                new PresetItem
                {
                    Name = "MikroTik RouterOS",
                    IpAddress = "192.168.88.100",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "192.168.88.1",
                    URL = "https://192.168.88.1",
                    Notes = "Default LAN IP for RouterBOARD units out of the box, before any WinBox or web config is applied.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // Eaton — network management card
                new PresetItem
                {
                    Name = "Eaton Network-M2 (NMC)",
                    IpAddress = "192.168.1.100",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "192.168.1.171",
                    URL = "https://192.168.1.171",
                    Notes = "Default static IP on initial setup, before DHCP configuration is applied.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // Fortinet FortiGate — MGMT port is a DHCP *server* out of the box (gives laptops a lease)
                new PresetItem
                {
                    Name = "Fortinet FortiGate (MGMT/port1)",
                    IpAddress = "192.168.1.20",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "192.168.1.99",
                    URL = "https://192.168.1.99",
                    Notes = "Factory default: FortiGate is a DHCP server on this port and will normally hand your laptop a lease automatically — try DHCP first. This static fallback is for units that aren't DHCP-serving. Login: admin / (no password) after factory reset.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                },

                // Palo Alto Networks — physical firewalls (virtual instances default to DHCP instead)
                new PresetItem
                {
                    Name = "Palo Alto Networks (MGT)",
                    IpAddress = "192.168.1.2",
                    SubnetMask = "255.255.255.0",
                    Gateway = "",
                    Target = "192.168.1.1",
                    URL = "https://192.168.1.1",
                    Notes = "Factory default management IP for physical Palo Alto Networks firewalls. Login: admin / admin. Virtual firewalls default to DHCP instead.",
                    Browser = "",
                    PresetType = "Default",
                    NoteAlertLevel = "Warning"
                }
            };
        }

        /// <summary>
        /// Works on the merged list, so the saved file ends up holding the defaults plus any V4
        /// entries. Everything else, including V3 and imported entries, is removed. The return
        /// value is the number of list items removed.
        /// </summary>
        public async Task<int> DeleteAllCustomPresetsAsync()
        {
            var presets = await LoadPresetsAsync();

            // Keep only V4 and Default presets; header items are not presets
            var toDelete = presets.Where(p => !p.IsSeparator && p.PresetType != "V4" && p.PresetType != "Default").ToList();

            if (toDelete.Count > 0)
            {
                foreach (var p in toDelete)
                {
                    presets.Remove(p);
                }
                // The file is rewritten only when something was removed.
                await SaveAllAsync(presets);
            }

            return toDelete.Count;
        }

        /// <summary>
        /// Imports sessions parsed from MobaXterm.ini into the preset list. Re-runs update existing imports
        /// in place and leave other presets with the same name untouched. Folder paths are stored
        /// in the Notes field.
        /// </summary>
        public async Task<(int Imported, int Updated, int Already, int OtherTypesSkipped)> ImportMobaXtermSessionsAsync(string path)
        {
            // File read and parse exceptions propagate to the caller.
            string content = await File.ReadAllTextAsync(path);
            var parsed = MobaXtermIniParser.Parse(content);

            var presets = await LoadPresetsAsync();
            int imported = 0, updated = 0, already = 0;

            foreach (var s in parsed.Sessions)
            {
                // Example: a session on port 2222 in folder Lab gets notes ending "port 2222,
                // folder Lab". An empty folder adds nothing.
                string notes = $"Imported from MobaXterm (SSH, port {s.Port})" + (s.Folder.Length > 0 ? $", folder {s.Folder}" : "");
                // The match ignores case and skips header items, so it covers defaults, user
                // entries and earlier imports alike.
                var existing = presets.FirstOrDefault(p => !p.IsSeparator && p.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    // Port 22 stays implicit in Target and any other port is appended, so host sw1
                    // on port 2222 gives "sw1:2222".
                    presets.Add(new PresetItem
                    {
                        Name = s.Name,
                        IpAddress = "",
                        Target = s.Port == 22 ? s.Host : $"{s.Host}:{s.Port}",
                        Username = s.Username,
                        PresetType = "MobaXterm Import",
                        Notes = notes
                    });
                    imported++;
                }
                else if (existing.PresetType == "MobaXterm Import")
                {
                    // Only entries this importer created are refreshed, so re-running an import
                    // updates them instead of duplicating them.
                    existing.Target = s.Port == 22 ? s.Host : $"{s.Host}:{s.Port}";
                    existing.Username = s.Username;
                    existing.Notes = notes;
                    updated++;
                }
                else
                {
                    // User-authored or other-source preset with this name — never overwrite
                    already++;
                }
            }

            if (imported + updated > 0)
            {
                // The whole merged list is written, so defaults and every loaded entry are
                // persisted too, not just the imported sessions.
                await SaveAllAsync(presets.Where(x => !x.IsSeparator).ToList());
            }

            // The fourth value is the parser's own count of sessions it did not turn into entries.
            return (imported, updated, already, parsed.SkippedOtherTypes);
        }

        /// <summary>
        /// Returns the number of newly added sessions. The result is 0 off Windows, when the
        /// registry key is missing or when nothing new is found.
        /// </summary>
        public async Task<int> ImportPuttySessionsAsync()
        {
            if (!OperatingSystem.IsWindows()) return 0;

            int importedCount = 0;
            // The merged list is loaded, so the name checks below see defaults, user entries and
            // earlier imports.
            var presets = await LoadPresetsAsync();
            var existingNames = new HashSet<string>(presets.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);

            try
            {
                // Reads the current user's saved session list. A missing key means there are no
                // sessions.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\SimonTatham\PuTTY\Sessions"))
                {
                    if (key != null)
                    {
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            using (var sessionKey = key.OpenSubKey(subKeyName))
                            {
                                if (sessionKey != null)
                                {
                                    // Subkey names are stored URL-encoded, so decoding turns "%20"
                                    // into a space before prefix stripping and name matching.
                                    string name = System.Web.HttpUtility.UrlDecode(subKeyName);
                                    // Strip all PuTTY prefixes case-insensitively
                                    if (name.StartsWith("[PuTTY] ", StringComparison.OrdinalIgnoreCase))
                                    {
                                        name = name.Substring(8);
                                    }
                                    else if (name.StartsWith("[PuTTY]", StringComparison.OrdinalIgnoreCase))
                                    {
                                        name = name.Substring(7);
                                    }

                                    string host = sessionKey.GetValue("HostName")?.ToString() ?? "";
                                    string user = sessionKey.GetValue("UserName")?.ToString() ?? "";
                                    string key_path = sessionKey.GetValue("PublicKeyFile")?.ToString() ?? "";
                                    // A missing terminal type falls back to "xterm-256color".
                                    // ToString keeps non-string registry values as text.
                                    string term_type = sessionKey.GetValue("TerminalType")?.ToString() ?? "xterm-256color";

                                    // Sessions without a host name are skipped.
                                    if (!string.IsNullOrEmpty(host))
                                    {
                                        var newPreset = new PresetItem
                                        {
                                            Name = name,
                                            IpAddress = "",
                                            Target = host,
                                            PresetType = "PuTTY Import",
                                            Notes = "Imported from PuTTY",
                                            Browser = "PuTTY",
                                            Username = user,
                                            PrivateKeyFile = key_path,
                                            TermType = term_type
                                        };

                                        // The name match ignores case against everything loaded.
                                        // Only entries of the registry-import type are refreshed,
                                        // other entries are left alone, and neither case counts as
                                        // imported.
                                        var existingPreset = presets.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                                        if (existingPreset != null)
                                        {
                                            if (existingPreset.PresetType == "PuTTY Import")
                                            {
                                                existingPreset.IpAddress = "";
                                                existingPreset.Target = host;
                                                existingPreset.Username = user;
                                                existingPreset.PrivateKeyFile = key_path;
                                                existingPreset.TermType = term_type;
                                            }
                                            continue;
                                        }

                                        presets.Add(newPreset);
                                        existingNames.Add(name);
                                        importedCount++;
                                    }
                                }
                            }
                        }
                    }
                }

                // The file is written only when at least one new session was added, so refreshes
                // of existing imports alone are not saved.
                if (importedCount > 0)
                {
                    await SaveAllAsync(presets);
                }
            }
            catch (Exception)
            {
                // Ignore PuTTY import errors silently
                importedCount = 0;
            }

            return importedCount;
        }

        public string GetPresetsFilePath()
        {
            return _filePath;
        }

        /// <summary>
        /// Adds entries from a backup file without ever overwriting current ones and returns how
        /// many were added. A missing file throws FileNotFoundException, and invalid JSON throws
        /// from the deserializer.
        /// </summary>
        public async Task<int> RestorePresetsFromFileAsync(string restorePath)
        {
            if (!File.Exists(restorePath))
                throw new FileNotFoundException("Backup file not found.", restorePath);

            // Read restore file presets
            List<PresetItem> restoredPresets;
            using (var stream = File.OpenRead(restorePath))
            {
                var deserialized = await JsonSerializer.DeserializeAsync<List<PresetItem>>(stream, _options);
                restoredPresets = deserialized ?? new List<PresetItem>();
            }

            // Load current presets
            var currentPresets = await LoadPresetsAsync();
            var existingNames = new HashSet<string>(currentPresets.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);

            int addedCount = 0;
            foreach (var p in restoredPresets)
            {
                if (string.IsNullOrWhiteSpace(p.Name)) continue;

                // Sanitize/migrate non-default presets
                if (p.PresetType != "V4" && p.PresetType != "V3" && p.PresetType != "Default")
                {
                    SanitizeAndUpgrade(p);

                    // Names are compared ignoring case against the merged list and against entries
                    // already added in this loop, so among duplicates inside the backup only the
                    // first is kept.
                    if (!existingNames.Contains(p.Name))
                    {
                        currentPresets.Add(p);
                        existingNames.Add(p.Name);
                        addedCount++;
                    }
                }
                else
                {
                    // Apply "Is Default Startup" flag if the user restored a setting that was set as default
                    if (p.IsDefault)
                    {
                        // Default-typed entries are never added back; they only pass their startup
                        // flag to the current entry of the same name.
                        var matchingPreset = currentPresets.FirstOrDefault(f => f.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                        if (matchingPreset != null)
                        {
                            matchingPreset.IsDefault = true;
                        }
                    }
                }
            }

            // Save updated preset list
            if (addedCount > 0)
            {
                // Saving happens only when something was added, so a restored startup flag on its
                // own is not persisted.
                await SaveAllAsync(currentPresets);
            }

            return addedCount;
        }

        /// <summary>
        /// Adds or replaces one preset by name. Null presets, blank names and names of defaults are
        /// ignored silently. A new name counts against the free-tier limit; replacing an existing
        /// name never does.
        /// </summary>
        public async Task SavePresetAsync(PresetItem preset)
        {
            if (preset == null || string.IsNullOrWhiteSpace(preset.Name)) return;

            // Block saving if user attempts to overwrite or duplicate a factory default preset name
            var freshDefaults = GetDefaultPresets();
            if (freshDefaults.Any(d => d.Name.Equals(preset.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return; // Saves nothing; caller handles resetting text box
            }

            var presets = await LoadPresetsAsync();
            
            // Clean out separators from the loaded list
            presets.RemoveAll(p => p.IsSeparator);

            // The lookup ignores case, so saving "Lab Switch" replaces an existing "lab switch".
            var existing = presets.Find(p => p.Name.Equals(preset.Name, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                // Count custom presets (exclude factory defaults)
                var customCount = presets.Count(p => !freshDefaults.Any(d => d.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)));
                
                // Trial/Free tier limit is capped at 2 custom presets
                if (!LicenseManager.IsPro && customCount >= 2)
                {
                    ShowUpgradePromptOnUiThread();
                    return;
                }
            }

            if (existing != null)
            {
                // Removing then adding puts the saved entry at the end of the file; display order
                // is recomputed on load.
                presets.Remove(existing);
            }

            presets.Add(preset);
            // The full merged list is written, defaults included.
            await SaveAllAsync(presets);
        }

        /// <summary>
        /// Dispatcher.Invoke runs the prompt on the UI thread, since the awaits in SavePresetAsync
        /// may resume on another thread. A method of its own, so WPF is loaded only for the prompt.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShowUpgradePromptOnUiThread() =>
            Application.Current.Dispatcher.Invoke(() => LicenseManager.ShowUpgradePrompt("Unlimited Custom Presets"));

        /// <summary>
        /// Deleting a default's name removes it from the file, but the next load re-seeds it from
        /// the defaults.
        /// </summary>
        public async Task DeletePresetAsync(string name)
        {
            var presets = await LoadPresetsAsync();
            
            // Clean out separators
            presets.RemoveAll(p => p.IsSeparator);

            // Only the first case-insensitive match is removed, and nothing is written when no
            // entry matches.
            var existing = presets.Find(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                presets.Remove(existing);
                await SaveAllAsync(presets);
            }
        }

        /// <summary>
        /// The async save paths all funnel through here, and header items are stripped first.
        /// File.Create truncates, so the file always holds exactly the given list.
        /// </summary>
        private async Task SaveAllAsync(List<PresetItem> presets)
        {
            if (_lastLoadFailed)
                throw new InvalidOperationException("The presets file could not be read and was left unchanged.");
            var dataOnly = presets.Where(p => !p.IsSeparator).ToList();
            using var stream = File.Create(_filePath);
            await JsonSerializer.SerializeAsync(stream, dataOnly, _options);
        }

        /// <summary>
        /// Synchronous registry import that works on the raw file rather than the merged list: no
        /// migration, sanitizing or default merge is applied, and a missing file starts from the
        /// defaults. It returns the number added; any exception is swallowed and 0 is
        /// returned.
        /// </summary>
        public int ImportPuttySessions()
        {
            int importedCount = 0;
            try
            {
                List<PresetItem> presets;
                if (File.Exists(_filePath))
                {
                    string json = File.ReadAllText(_filePath);
                    presets = JsonSerializer.Deserialize<List<PresetItem>>(json, _options) ?? [];
                }
                else
                {
                    presets = GetDefaultPresets();
                }

                var existingNames = new HashSet<string>(presets.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);

                // Uses the same registry location as the async import; a missing key adds nothing.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\SimonTatham\PuTTY\Sessions"))
                {
                    if (key != null)
                    {
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            using (var sessionKey = key.OpenSubKey(subKeyName))
                            {
                                if (sessionKey != null)
                                {
                                    // Subkey names are URL-encoded and are decoded before prefix
                                    // stripping and name matching.
                                    string name = System.Net.WebUtility.UrlDecode(subKeyName);
                                    // Strip all PuTTY prefixes case-insensitively
                                    if (name.StartsWith("[PuTTY] ", StringComparison.OrdinalIgnoreCase))
                                    {
                                        name = name.Substring(8);
                                    }
                                    else if (name.StartsWith("[PuTTY]", StringComparison.OrdinalIgnoreCase))
                                    {
                                        name = name.Substring(7);
                                    }

                                    // "as string" turns a non-string registry value into the
                                    // fallback, so a numeric value gives an empty string here.
                                    string host = sessionKey.GetValue("HostName") as string ?? "";
                                    string user = sessionKey.GetValue("UserName") as string ?? "";
                                    string key_path = sessionKey.GetValue("PublicKeyFile") as string ?? "";
                                    string term_type = sessionKey.GetValue("TerminalType") as string ?? "xterm-256color";

                                    if (!string.IsNullOrEmpty(host))
                                    {
                                        // An existing entry of the registry-import type is
                                        // refreshed in place. Any other entry with that name is
                                        // left alone, and neither case counts toward the result.
                                        var existingPreset = presets.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                                        if (existingPreset != null)
                                        {
                                            if (existingPreset.PresetType == "PuTTY Import")
                                            {
                                                existingPreset.IpAddress = "";
                                                existingPreset.Target = host;
                                                existingPreset.Username = user;
                                                existingPreset.PrivateKeyFile = key_path;
                                                existingPreset.TermType = term_type;
                                            }
                                            continue;
                                        }

                                        var newPreset = new PresetItem
                                        {
                                            Name = name,
                                            IpAddress = "",
                                            Target = host,
                                            PresetType = "PuTTY Import",
                                            Notes = "Imported from PuTTY",
                                            Browser = "PuTTY",
                                            Username = user,
                                            PrivateKeyFile = key_path,
                                            TermType = term_type
                                        };

                                        presets.Add(newPreset);
                                        existingNames.Add(name);
                                        importedCount++;
                                    }
                                }
                            }
                        }
                    }
                }

                // As in the async import, refreshes alone do not cause a write.
                if (importedCount > 0)
                {
                    string json = JsonSerializer.Serialize(presets, _options);
                    // Written directly with File.WriteAllText, replacing the whole file.
                    File.WriteAllText(_filePath, json);
                }
            }
            catch (Exception) { importedCount = 0; }

            return importedCount;
        }

        /// <summary>
        /// True when the merged list holds no Custom or imported entries, so a list of only
        /// defaults, V4 or V3 entries counts as empty.
        /// </summary>
        public async Task<bool> IsDatabaseEmptyAsync()
        {
            var presets = await LoadPresetsAsync();
            
            // Empty means no user presets and no imported PuTTY/MobaXterm sessions.
            bool hasImports = presets.Any(p => !p.IsSeparator
                                           && (p.PresetType == "Custom" 
                                           || p.PresetType == "PuTTY Import" 
                                           || p.PresetType == "MobaXterm Import"));
            return !hasImports;
        }

        /// <summary>
        /// Clears IsDefault on every entry and sets it on the one whose name matches exactly, case
        /// included. A null or empty name just clears the flag everywhere. Example: with "A" marked
        /// and "B" requested, A is cleared, B is set and the file is rewritten.
        /// </summary>
        public async Task SetDefaultPresetAsync(string presetName)
        {
            var presets = await LoadPresetsAsync();
            bool changed = false;

            foreach (var p in presets)
            {
                if (p.IsDefault)
                {
                    p.IsDefault = false;
                    changed = true;
                }

                if (!string.IsNullOrEmpty(presetName) && p.Name == presetName)
                {
                    p.IsDefault = true;
                    changed = true;
                }
            }

            // changed also becomes true when the requested entry was already the default, so the
            // file is rewritten whenever any flag was set or cleared.
            if (changed)
            {
                await SaveAllAsync(presets);
            }
        }
    }
}
