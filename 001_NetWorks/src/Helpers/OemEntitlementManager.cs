/*
 * Keeps a per-vendor unlock flag in the settings in protected form. The flag is changed locally,
 * by a confirmed one-time code, by an override key or by a server status check. Every change goes
 * through SetUnlockedLocally, which protects the value, saves the settings and raises
 * UnlockStatusChanged, so listeners see each write. The network calls are made by
 * OemVerificationClient; this class only records their outcome.
 */
using NetWorks.Services;
using System;
using System.Threading.Tasks;

namespace NetWorks.Helpers;

/// <summary>
/// Client side of the optional HPE/Dell OEM features.
///
/// A per-user LOCAL unlock flag per vendor (HPE, Dell). While a vendor's flag is on,
/// OemCredentialProvider may hand that vendor's credentials back to this client.
/// The flag is stored protected via SettingsManager (Protect/Unprotect).
///
/// The flag is set by an emailed one-time code confirmed with the server
/// (see OemVerificationClient), by a server-granted override key
/// (see OemVerificationClient.ManualUnlockAsync), or by a status refresh from the server.
/// </summary>
public static class OemEntitlementManager
{
    public const string VendorHpe = "HPE";
    public const string VendorDell = "DELL";
    /// <summary>
    /// Only the setting methods accept this, and they expand it into both vendors; IsOemUnlocked
    /// has no combined flag for it.
    /// </summary>
    public const string VendorBoth = "BOTH";

    /// <summary>Fired when a vendor's unlock flag changes (locally, by a code, or by a refresh).</summary>
    public static event Action? UnlockStatusChanged;

    /// <summary>The current locally-stored unlock state for one vendor ("HPE" or "DELL").</summary>
    public static bool IsOemUnlocked(string vendorCode)
    {
        // Any code other than VendorHpe reads OemDellUnlockedProtected.
        var protectedValue = vendorCode == VendorHpe
            ? SettingsManager.Current.OemHpeUnlockedProtected
            : SettingsManager.Current.OemDellUnlockedProtected;
        if (string.IsNullOrEmpty(protectedValue)) return false;
        // Only an unprotected value of exactly "true" counts as unlocked; "false" or any other
        // text reads as locked.
        return SettingsManager.Unprotect(protectedValue) == "true";
    }

    /// <summary>Sets one vendor's (or both vendors', for <see cref="VendorBoth"/>) unlock flag and persists it.</summary>
    public static void SetUnlockedLocally(string vendorCode, bool unlocked)
    {
        if (vendorCode == VendorBoth)
        {
            // Each recursive call saves the settings and raises the event on its own.
            SetUnlockedLocally(VendorHpe, unlocked);
            SetUnlockedLocally(VendorDell, unlocked);
            return;
        }
        var protectedValue = SettingsManager.Protect(unlocked ? "true" : "false");
        // Any other code stores no flag, but the settings are still saved and the event is still
        // raised.
        if (vendorCode == VendorHpe) SettingsManager.Current.OemHpeUnlockedProtected = protectedValue;
        else if (vendorCode == VendorDell) SettingsManager.Current.OemDellUnlockedProtected = protectedValue;
        SettingsManager.Save();
        UnlockStatusChanged?.Invoke();
    }

    /// <summary>
    /// Re-checks server-side status for both vendors and reconciles the local flags with
    /// whatever the server reports. A vendor the server gives no answer for keeps its
    /// current locally-stored state.
    /// </summary>
    public static async Task RefreshFromServerAsync()
    {
        // A null means the server gave no answer for that vendor, so only the vendors it answered
        // for are written.
        var (hpe, dell) = await OemVerificationClient.GetStatusAsync();
        if (hpe.HasValue) SetUnlockedLocally(VendorHpe, hpe.Value);
        if (dell.HasValue) SetUnlockedLocally(VendorDell, dell.Value);
    }

    /// <summary>Explicitly re-locks one vendor (or both for <see cref="VendorBoth"/>).</summary>
    public static void LockOem(string vendorCode)
    {
        SetUnlockedLocally(vendorCode, false);
    }

    /// <summary>Asks the server to send a one-time code to the supplied address. See <see cref="OemVerificationClient.RequestCodeAsync"/>.</summary>
    public static async Task<OemVerificationClient.OemResult> RequestCodeAsync(string vendorCode, string email)
    {
        // Only asks for a code; no flag changes here.
        return await OemVerificationClient.RequestCodeAsync(vendorCode, email);
    }

    /// <summary>
    /// Confirms a one-time code with the server. On success the local unlock flag is set
    /// for the vendor.
    /// </summary>
    public static async Task<bool> ConfirmCodeAsync(string vendorCode, string email, string code)
    {
        var result = await OemVerificationClient.ConfirmCodeAsync(vendorCode, email, code);
        // With VendorBoth, a success unlocks both vendors through the expansion in
        // SetUnlockedLocally.
        if (result.Success) SetUnlockedLocally(vendorCode, true);
        return result.Success;
    }

    /// <summary>
    /// Submits a server-granted per-vendor override key directly. On success the local
    /// unlock flag is set for the vendor; a wrong key leaves it unchanged.
    /// </summary>
    public static async Task<bool> ManualUnlockAsync(string vendorCode, string overrideKey)
    {
        var result = await OemVerificationClient.ManualUnlockAsync(vendorCode, overrideKey);
        // A failed result changes nothing locally.
        if (result.Success) SetUnlockedLocally(vendorCode, true);
        return result.Success;
    }
}
