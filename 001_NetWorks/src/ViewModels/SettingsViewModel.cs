/*
 * The Settings page's view model. Each property reads SettingsManager.Current (the start-with-
 * Windows flag reads the registry, which is the truth) and its setter writes through the applier
 * that already exists for it: AppMode for the interface mode, other adapters and tooltips,
 * ThemeManager for the theme (a Pro feature), RegistryHelper for start with Windows; the rest are
 * stored and saved, and the code that reads them picks them up on its next read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using NetWorks.Helpers;
using NetWorks.Models;
using LicenseManager = NetWorks.Helpers.LicenseManager;

namespace NetWorks.ViewModels;

public class SettingsViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    private static AppSettings S => SettingsManager.Current;

    public SettingsViewModel()
    {
        ForgetScanDevicesCommand = new RelayCommand(_ => ForgetScanDevices(), _ => KnownScanDeviceCount > 0);
        // A mode switch also changes ShowOtherAdapters and the tooltip default, so every binding re-reads.
        AppMode.ModeChanged += () => OnPropertyChanged(string.Empty);
    }

    // ── General ──────────────────────────────────────────────────────────────────

    public bool IsAdvancedMode
    {
        get => AppMode.IsAdvanced;
        set => AppMode.SetMode(value ? ApplicationMode.Advanced : ApplicationMode.Normal);
    }

    public bool ShowOtherAdapters
    {
        get => AppMode.ShowOtherAdapters;
        set => AppMode.SetShowOtherAdapters(value);
    }

    public bool ShowTooltips
    {
        get => AppMode.ShowTooltips;
        set { AppMode.SetShowTooltips(value); OnPropertyChanged(); }
    }

    public bool StartWithWindows
    {
        get => RegistryHelper.IsStartWithWindowsEnabled();
        set
        {
            RegistryHelper.SetStartWithWindows(value);
            S.StartWithWindows = RegistryHelper.IsStartWithWindowsEnabled();
            SettingsManager.Save();
            OnPropertyChanged();
        }
    }

    public bool CloseToTray
    {
        get => S.CloseToTray;
        set { S.CloseToTray = value; SaveAndNotify(); }
    }

    public bool EnableToasts
    {
        get => S.EnableToasts;
        set { S.EnableToasts = value; SaveAndNotify(); }
    }

    public bool WarnOnVpnBluetoothChange
    {
        get => S.WarnOnVpnBluetoothChange;
        set { S.WarnOnVpnBluetoothChange = value; SaveAndNotify(); }
    }

    public bool NotifyOnAdapterLinkChange
    {
        get => S.NotifyOnAdapterLinkChange;
        set { S.NotifyOnAdapterLinkChange = value; SaveAndNotify(); }
    }

    // ── Appearance ───────────────────────────────────────────────────────────────

    /// <summary>Changing the theme is a Pro feature: without Pro the prompt shows and the theme stays.</summary>
    public bool IsDarkMode
    {
        get => S.IsDarkMode;
        set
        {
            if (value != S.IsDarkMode)
            {
                if (!LicenseManager.IsPro)
                    LicenseManager.ShowUpgradePrompt("Custom Themes");
                else
                {
                    S.IsDarkMode = value;
                    SettingsManager.Save();
                    ThemeManager.SetTheme(value ? ThemeManager.ThemeType.Dark : ThemeManager.ThemeType.Light);
                }
            }
            OnPropertyChanged();
        }
    }

    public double AppFontSize
    {
        get => S.AppFontSize;
        set { S.AppFontSize = value; SaveAndNotify(); }
    }

    // ── Terminal ─────────────────────────────────────────────────────────────────

    public bool PreferPowerShell7
    {
        get => S.PreferPowerShell7;
        set { S.PreferPowerShell7 = value; SaveAndNotify(); }
    }

    // ── Diagnostics ──────────────────────────────────────────────────────────────

    public int MtrIntervalMs
    {
        get => S.MtrIntervalMs;
        set { S.MtrIntervalMs = value; SaveAndNotify(); }
    }

    // ── LAN scanner ──────────────────────────────────────────────────────────────

    public bool RememberScanDevices
    {
        get => S.RememberScanDevices;
        set { S.RememberScanDevices = value; SaveAndNotify(); }
    }

    /// <summary>"Adapter" (the selected adapter's subnet) or "Last" (the last scan target).</summary>
    public string ScannerStartFrom
    {
        get => S.ScannerStartFrom;
        set { S.ScannerStartFrom = value; SaveAndNotify(); }
    }

    public int KnownScanDeviceCount => ScanDeviceMemory.Count(S.KnownScanDevices);

    public ICommand ForgetScanDevicesCommand { get; }

    /// <summary>Re-reads the remembered-device count (SettingsView calls this whenever it becomes visible).</summary>
    public void RefreshKnownScanDevices() => OnPropertyChanged(nameof(KnownScanDeviceCount));

    private void ForgetScanDevices()
    {
        S.KnownScanDevices.Clear();
        SettingsManager.Save();
        RefreshKnownScanDevices();
    }

    // ── Tools ────────────────────────────────────────────────────────────────────

    public string VncViewerPath
    {
        get => S.VncViewerPath;
        set { S.VncViewerPath = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); SaveAndNotify(); }
    }

    /// <summary>The Global Tools labels as one comma-separated line.</summary>
    public string QuickUtilities
    {
        get => string.Join(", ", S.QuickUtilities ?? new List<string>());
        set { S.QuickUtilities = (value ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(); SaveAndNotify(); }
    }

    public int MaintenanceGuardMaxSafetyHours
    {
        get => S.MaintenanceGuardMaxSafetyHours;
        set { S.MaintenanceGuardMaxSafetyHours = value; SaveAndNotify(); }
    }

    // ── Servers ──────────────────────────────────────────────────────────────────

    public int DhcpLeaseSeconds
    {
        get => S.DhcpLeaseSeconds;
        set { S.DhcpLeaseSeconds = value; SaveAndNotify(); }
    }

    public int FileServerTftpPort
    {
        get => S.FileServerTftpPort;
        set { S.FileServerTftpPort = value; SaveAndNotify(); }
    }

    public int FileServerFtpPort
    {
        get => S.FileServerFtpPort;
        set { S.FileServerFtpPort = value; SaveAndNotify(); }
    }

    public string FileServerDefaultFolder
    {
        get => S.FileServerDefaultFolder;
        set { S.FileServerDefaultFolder = value; SaveAndNotify(); }
    }

    private void SaveAndNotify([CallerMemberName] string name = null)
    {
        SettingsManager.Save();
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
