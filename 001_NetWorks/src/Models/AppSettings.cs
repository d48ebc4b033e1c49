/*
 * Holds the user's saved preferences and app state as one flat object read and written with
 * System.Text.Json. Each initializer is the value used when the saved JSON lacks that key, so a
 * newly added property takes its default when an older file loads. Property names are the JSON
 * keys unless an attribute says otherwise, so renaming a property loses its saved value. A
 * collection found in a saved file replaces the default collection rather than merging with it.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System;
using NetWorks.Helpers;
using NetWorks.Services;

namespace NetWorks.Models;

public class AppSettings
{
    public string Theme { get; set; } = "NetWorks";
    public bool IsDarkMode { get; set; } = true;
    /// <summary>
    /// Interval in milliseconds; the default is two seconds.
    /// </summary>
    public int MtrIntervalMs { get; set; } = 2000;
    public bool FirstRun { get; set; } = true;
    public List<IPPreset> CustomPresets { get; set; } = new();
    public string? SavedUsername { get; set; }
    public string? SavedEncryptedPassword { get; set; }
    public string? SavedSerialNumber { get; set; }
    public string? SavedInvalidDate { get; set; }
    
    public bool SuppressCredentialPrompt { get; set; } = false;
    /// <summary>
    /// No initializer, so this starts as the enum's zero value.
    /// </summary>
    public MaintenanceGuardMode MaintenanceGuardLastMode { get; set; }
    public int MaintenanceGuardLastDurationMinutes { get; set; } = 30;
    public bool MaintenanceGuardBatteryGuardEnabled { get; set; } = true;
    public int MaintenanceGuardMaxSafetyHours { get; set; } = 4;
    public bool EnableToasts { get; set; } = true;
    public bool NotifyOnAdapterLinkChange { get; set; } = true;
    public bool RememberScanDevices { get; set; } = true;
    /// <summary>
    /// The store that ScanDeviceMemory reads and changes, keyed by "a.b.c.0/24" network strings. It
    /// is saved as a JSON object of arrays holding Ip and Misses pairs.
    /// </summary>
    public Dictionary<string, List<KnownScanDevice>> KnownScanDevices { get; set; } = new();
    public string ScannerStartFrom { get; set; } = "Adapter";
    public string? LastScanTarget { get; set; }
    public bool SuppressEcsScopeNotice { get; set; } = false;
    /// <summary>
    /// 600 seconds is ten minutes.
    /// </summary>
    public int DhcpLeaseSeconds { get; set; } = 600;
    public string? FileServerDefaultFolder { get; set; }
    /// <summary>
    /// The defaults are the standard TFTP (69) and FTP (21) ports.
    /// </summary>
    public int FileServerTftpPort { get; set; } = 69;
    public int FileServerFtpPort { get; set; } = 21;
    public bool PreferPowerShell7 { get; set; } = true;
    public bool IsHubsListView { get; set; } = false;
    public bool CloseToTray { get; set; } = false;
    public bool AutoTheme { get; set; } = false;
    /// <summary>
    /// RegistryHelper.IsStartWithWindowsEnabled reads the Run key directly and never consults this
    /// flag, so the two can differ when the registry entry is changed elsewhere.
    /// </summary>
    public bool StartWithWindows { get; set; } = false;
    public bool WarnOnVpnBluetoothChange { get; set; } = true;

    /// <summary>
    /// The optional cards start hidden; the core cards further down start shown.
    /// </summary>
    public bool IsPointToPointDhcpVisible { get; set; } = false;
    public bool IsFileServerVisible { get; set; } = false;
    public bool IsConnectionHubsVisible { get; set; } = false;
    public bool IsUserScriptsVisible { get; set; } = false;
    public bool IsSubnetCalcVisible { get; set; } = false;
    public bool IsWakeOnLanVisible { get; set; } = false;
    public bool IsWiresharkVisible { get; set; } = false;
    public bool IsSpeedtestVisible { get; set; } = false;
    public bool IsLanScannerVisible { get; set; } = false;
    public bool IsMaintenanceGuardVisible { get; set; } = false;
    
    public bool IsNetworkAdaptersVisible { get; set; } = true;
    public bool IsGlobalToolsVisible { get; set; } = true;
    public bool IsVpnMonitorVisible { get; set; } = true;
    public bool IsBandwidthMonitorVisible { get; set; } = true;
    public bool IsSystemLogsVisible { get; set; } = true;
    public bool IsTerminalVisible { get; set; } = true;

    public double WindowPositionX { get; set; } = -1;
    public double WindowPositionY { get; set; } = -1;
    public double WindowWidth { get; set; } = 1060;
    public double WindowHeight { get; set; } = 1010;

    public double TerminalWindowWidth { get; set; } = 600;
    public double TerminalWindowHeight { get; set; } = 400;
    public double DetachedTerminalWindowWidth { get; set; } = 800;
    public double DetachedTerminalWindowHeight { get; set; } = 500;
    // NaN = "never resized yet, open centred over the parent" instead of at a stale pixel.
    public double DetachedTerminalWindowX { get; set; } = double.NaN;
    public double DetachedTerminalWindowY { get; set; } = double.NaN;
    public Dictionary<string, double> HubTerminalPaneHeights { get; set; } = new();

    public double SecondaryIpWindowX { get; set; } = -1;
    public double SecondaryIpWindowY { get; set; } = -1;

    /// <summary>
    /// 1.0 means unscaled.
    /// </summary>
    public double ZoomLevel { get; set; } = 1.0;
    
    // Log filter state
    public bool ShowLogDebug { get; set; } = false;
    public bool ShowLogInfo { get; set; } = true;
    public bool ShowLogWarning { get; set; } = true;
    public bool ShowLogError { get; set; } = true;

    public bool HelpPanelLicensingExpanded { get; set; } = true;

    public bool HelpPanelPortableUsbExpanded { get; set; } = false;
    public bool HelpPanelVendorValidationExpanded { get; set; } = false;
    public bool HelpPanelLicenseRecoveryExpanded { get; set; } = false;

    public bool NicPropertiesPanelExpanded { get; set; } = false;
    /// <summary>
    /// The converter stores the mode by name rather than by number; null means no mode has been
    /// saved.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<ApplicationMode>))]
    public ApplicationMode? UiMode { get; set; } = null;
    public bool ShowOtherAdapters { get; set; } = false;
    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? ShowTooltips { get; set; } = null;

    /// <summary>
    /// Empty by default. Each string key maps to one card's saved layout.
    /// </summary>
    public Dictionary<string, CardLayoutInfo> DashboardLayouts { get; set; } = new()
    {
    };
    public bool ShowStatusBarTips { get; set; } = true;
    public string? CustomVpnName { get; set; } = "VPN";

    /// <summary>
    /// The two lists hold each column's cards in order. Because a saved list replaces these
    /// defaults, a card added to the defaults later does not appear for a user whose file already
    /// holds the lists.
    /// </summary>
    public List<string> Column0Cards { get; set; } = new() { 
        "NetworkAdaptersCard", 
        "ConnectionHubsCard" 
    };

    public List<string> Column1Cards { get; set; } = new() { 
        "GlobalToolsCard", 
        "VpnMonitorCard", 
        "RecentActivityCard", 
        "BandwidthCard", 
        "SystemLogsCard" 
    };

    public double TerminalWindowX { get; set; } = 0; // 0 or NaN means "no position" — open near parent
    public double TerminalWindowY { get; set; } = 0;
    public double TerminalFontSize { get; set; } = 12.0;
    /// <summary>
    /// Tells a font size the user chose apart from the default of 12.
    /// </summary>
    public bool TerminalFontSizeIsUserSet { get; set; } = false;
    /// <summary>
    /// The default quick-utility labels; a saved list replaces them entirely.
    /// </summary>
    public List<string> QuickUtilities { get; set; } = new() {
        "Flush DNS", "Reset IP Stack", "Adapters", "Device Mgr", "Services", "Task Mgr"
    };
    public string SidebarPosition { get; set; } = "Left"; // "Top", "Bottom", "Left", "Right"
    public string? SanitizationToolPath { get; set; } = null;
    public string? VncViewerPath { get; set; } = null;
    public string AppFontFamily { get; set; } = "Segoe UI";
    public double AppFontSize { get; set; } = 15.0;
    public string RecentCustomLogPaths { get; set; } = string.Empty;
    /// <summary>
    /// Starts false, so a settings file without this key loads as not yet completed.
    /// </summary>
    public bool MigrationCompleted_FullPresetRefresh_v2 { get; set; } = false;
    public bool IsSidebarExpanded { get; set; } = true;

    public bool IsProVersion { get; set; } = false;

    public string? DeviceId { get; set; }
    public string? DeviceIdProtected { get; set; }

    public string? OemHpeUnlockedProtected { get; set; }
    public string? OemDellUnlockedProtected { get; set; }
    
    public string? LemonSqueezyLicenseKeyProtected { get; set; }
    public string? LemonSqueezyInstanceId { get; set; }
    /// <summary>
    /// Null until a time has been stored.
    /// </summary>
    public DateTime? LemonSqueezyLastValidatedUtc { get; set; }
    public string? LemonSqueezyLastKnownStatus { get; set; }

    public List<string> InstalledHubIds { get; set; } = new();
    public List<string> AcceptedBmcThumbprints { get; set; } = new();
    public List<CustomPowerMaxProfile> CustomPowerMaxProfiles { get; set; } = new();
    public List<SavedWOLDevice> SavedWOLDevices { get; set; } = new();
    public List<SavedSpeedtestResult> SavedSpeedtestResults { get; set; } = new();
    public List<NetWorks.Models.HubCredential> HubCredentials { get; set; } = new();

    public string? CustomVpnPath { get; set; } = null;

    public string? PortableAddonLicenseKeyProtected { get; set; }
    public string? PortableAddonInstanceId { get; set; }
    public DateTime? PortableAddonLastValidatedUtc { get; set; }
    public string? PortableAddonLastKnownStatus { get; set; }

    // PIN-gated Credential Vault.
    public string? VaultPinHash { get; set; }
    public string? VaultPinSalt { get; set; }

    // User declined the PIN setup prompt.
    public bool VaultPinSetupDeclined { get; set; } = false;
}
