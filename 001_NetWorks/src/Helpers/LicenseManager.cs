/*
 * Decides whether Pro features are unlocked, either through a session test key or through the
 * cached Lemon Squeezy licence, and shows the upgrade message when a gated feature is blocked.
 */
using System.Windows;

namespace NetWorks.Helpers;

using NetWorks.Services;

public static class LicenseManager
{
    // Free users get exactly 2 custom tray presets. Pro users are unlimited.
    public const int FreeTrayCustomPresetLimit = 2;

    /// <summary>
    /// An in-memory flag that is lost on restart. LemonSqueezyLicenseService.DeactivateAsync clears
    /// it.
    /// </summary>
    public static bool IsSessionTestKeyActive
    {
        get;
        set;
    }

    /// <summary>
    /// Evaluated on every read and makes no network call, since it relies only on cached settings.
    /// </summary>
    public static bool IsPro
    {
        get
        {
            return IsSessionTestKeyActive ||
                   LemonSqueezyLicenseService.HasValidCachedLicense();
        }
    }

    /// <summary>
    /// Delegates to PortableAddonLicenseService, which is a separate check from IsPro.
    /// </summary>
    public static bool HasPortableUsb => PortableAddonLicenseService.HasValidCachedLicense();

    public static void ShowUpgradePrompt(string featureName)
    {
        // The blocked attempt is logged before the modal box, which waits until the user closes
        // it.
        LogService.Instance.WriteLogAsync($"LicenseManager: Pro feature '{featureName}' was blocked (not licensed).", LogLevel.INFO);
        ThemedMessageBox.Show(
            $"The '{featureName}' feature requires a NetWorks Pro License.\n\nPlease upgrade to the Pro version to unlock custom themes, unlimited custom presets, premium service automation hubs, and diagnostic utility tools.",
            "NetWorks Pro Feature",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
