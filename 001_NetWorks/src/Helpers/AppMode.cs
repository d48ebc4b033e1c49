/*
 * Derives interface visibility flags from the user's saved settings and applies changes to them.
 * AppMode reads SettingsManager.Current on every access, so its values track the settings
 * directly. Its mode and adapter setters save, rebuild adapter-list visibility, then notify both
 * AppModeState, a bindable singleton mirroring each flag, and ModeChanged subscribers.
 */
using System;
using System.ComponentModel;
using NetWorks.Services;

namespace NetWorks.Helpers;

public static class AppMode
{
    public static event Action? ModeChanged;

    /// <summary>
    /// A missing saved mode counts as Advanced.
    /// </summary>
    public static ApplicationMode Mode => SettingsManager.Current.UiMode ?? ApplicationMode.Advanced;

    public static bool IsAdvanced => Mode == ApplicationMode.Advanced;

    public static bool ShowNicProperties => IsAdvanced;

    public static bool ShowDeepDiagnostics => IsAdvanced;

    public static bool ShowExportReport => IsAdvanced;

    public static bool ShowPresetAdvancedOptions => IsAdvanced;

    public static bool ShowServerTools => IsAdvanced;

    public static bool ShowLogSettings => IsAdvanced;

    public static bool ShowDiagnosticSettings => IsAdvanced;

    public static bool ShowRevertHistory => IsAdvanced;

    public static bool ShowImportSessions => IsAdvanced;

    public static bool ShowPacketTools => IsAdvanced;

    public static bool ShowUserScripts => IsAdvanced;

    public static bool ShowAdvancedDeviceAccess => IsAdvanced;

    public static bool AllowVirtualNicsForDhcp => IsAdvanced;

    public static bool ShowOtherAdapters => SettingsManager.Current.ShowOtherAdapters;

    /// <summary>
    /// An explicit tooltip choice wins. With none saved, tooltips show in normal mode and are
    /// hidden in advanced mode.
    /// </summary>
    public static bool ShowTooltips => SettingsManager.Current.ShowTooltips ?? !IsAdvanced;

    /// <summary>
    /// Saves only; unlike the other setters, it neither refreshes adapter visibility nor raises a
    /// change notification.
    /// </summary>
    public static void SetShowTooltips(bool show)
    {
        SettingsManager.Current.ShowTooltips = show;
        SettingsManager.Save();
    }

    public static void SetMode(ApplicationMode mode)
    {
        var settings = SettingsManager.Current;

        // Because the nullable setting is compared with mode, a mode never saved before is stored
        // the first time, even when it equals the Advanced default.
        if (settings.UiMode == mode)
            return;

        settings.UiMode = mode;
        // Switching mode also resets ShowOtherAdapters to match it, replacing any earlier separate
        // choice.
        settings.ShowOtherAdapters = mode == ApplicationMode.Advanced;
        SettingsManager.Save();

        RefreshFromSettings();
        Raise();
    }

    public static void SetShowOtherAdapters(bool show)
    {
        var settings = SettingsManager.Current;

        if (settings.ShowOtherAdapters == show)
            return;

        settings.ShowOtherAdapters = show;
        SettingsManager.Save();

        RefreshFromSettings();
        Raise();
    }

    /// <summary>
    /// Replaces AdapterVisibility.Current with a fresh options object built from the saved flag.
    /// </summary>
    public static void RefreshFromSettings()
    {
        AdapterVisibility.Current = new AdapterListOptions
        {
            ShowOtherAdapters = SettingsManager.Current.ShowOtherAdapters
        };
    }

    private static void Raise()
    {
        // AppModeState is refreshed before ModeChanged fires, so bindings are notified before
        // event subscribers run.
        AppModeState.Instance.Refresh();
        ModeChanged?.Invoke();
    }
}

/// <summary>
/// Singleton with a private constructor. Every property forwards to AppMode, but bindings re-read
/// them only when Refresh raises PropertyChanged.
/// </summary>
public sealed class AppModeState : INotifyPropertyChanged
{
    private AppModeState()
    {
    }

    public static AppModeState Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh()
    {
        // An empty property name tells WPF bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public ApplicationMode Mode => AppMode.Mode;

    public bool IsAdvanced => AppMode.IsAdvanced;

    public bool IsNormal => !AppMode.IsAdvanced;

    public bool ShowNicProperties => AppMode.ShowNicProperties;

    public bool ShowDeepDiagnostics => AppMode.ShowDeepDiagnostics;

    public bool ShowExportReport => AppMode.ShowExportReport;

    public bool ShowPresetAdvancedOptions => AppMode.ShowPresetAdvancedOptions;

    public bool ShowServerTools => AppMode.ShowServerTools;

    public bool ShowLogSettings => AppMode.ShowLogSettings;

    public bool ShowDiagnosticSettings => AppMode.ShowDiagnosticSettings;

    public bool ShowRevertHistory => AppMode.ShowRevertHistory;

    public bool ShowImportSessions => AppMode.ShowImportSessions;

    public bool ShowPacketTools => AppMode.ShowPacketTools;

    public bool ShowUserScripts => AppMode.ShowUserScripts;

    public bool ShowAdvancedDeviceAccess => AppMode.ShowAdvancedDeviceAccess;

    public bool AllowVirtualNicsForDhcp => AppMode.AllowVirtualNicsForDhcp;

    public bool ShowOtherAdapters => AppMode.ShowOtherAdapters;

    public bool ShowTooltips => AppMode.ShowTooltips;
}
