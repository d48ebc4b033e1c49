/*
 * Activates, re-validates and deactivates a licence key against the Lemon Squeezy licenses API,
 * and keeps the result in SettingsManager.Current as an encrypted key, an instance id, a
 * last-known status and a last-validated time. ActivateAsync must succeed first, because it is the
 * only method that stores the key and instance id that ValidateAsync and DeactivateAsync send
 * back. HasValidCachedLicense reads only those cached fields and never calls the network, so it is
 * cheap enough to call for every feature gate. A failed network call leaves the cache alone, which
 * lets a machine stay Pro offline until the grace window since the last successful check runs out.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using NetWorks.Services;

namespace NetWorks.Helpers;

/// <summary>
/// Holds no licence data itself: every call reads and writes SettingsManager.Current and saves
/// through SettingsManager.Save.
/// </summary>
public static class LemonSqueezyLicenseService
{
    /// <summary>
    /// Settable inside the assembly so that tests can point it at a loopback stand-in
    /// (stubs/LicenseServer); PortableAddonLicenseService calls the same API.
    /// </summary>
    internal static string ApiBase { get; set; } = "https://api.lemonsqueezy.com/v1/licenses";
    // Lock these to the specific NetWorks Pro product, for defense-in-depth against a key
    // from a different Lemon Squeezy product being pasted in.
    private const long ExpectedStoreId = 0;
    private const long ExpectedProductId = 0;
    private const long ExpectedVariantId = 0;
    /// <summary>
    /// Measured from LemonSqueezyLastValidatedUtc, which only a successful ActivateAsync or
    /// ValidateAsync moves forward.
    /// </summary>
    private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);
    /// <summary>
    /// One client is shared by all calls, and a request that runs past 15 seconds throws inside
    /// each method's try block, so it is reported as "Could not reach Lemon Squeezy".
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // Portable USB floating-license rule: the host computer's invalidation propagates to
    // the portable seat on the very next Validate call. When that happens, the app
    // surfaces a non-blocking notice explaining the license was deactivated, and
    // Pro features are locked (HasValidCachedLicense returns false once LastKnownStatus != active).
    // This flag prevents the notice from firing repeatedly if Validate is called multiple
    // times while the license is invalid on the same session.
    private static bool _portableRevokedNoticeShown;

    // True if a license key has previously been activated on this PC and is still considered valid
    // from the cached status, even if offline. Capped at OfflineGracePeriod since the last successful
    // validate, so a machine can't stay Pro indefinitely without re-checking.
    public static bool HasValidCachedLicense()
    {
        // All four checks must pass: a key and instance id are present, the status is exactly
        // "active", a validation time exists, and the key still decrypts.
        var s = SettingsManager.Current;
        if (string.IsNullOrEmpty(s.LemonSqueezyLicenseKeyProtected) || string.IsNullOrEmpty(s.LemonSqueezyInstanceId))
            return false;
        if (s.LemonSqueezyLastKnownStatus != "active")
            return false;
        if (s.LemonSqueezyLastValidatedUtc == null)
            return false;

        // A key we can't decrypt is no good.
        var decrypted = SettingsManager.Unprotect(s.LemonSqueezyLicenseKeyProtected);
        if (string.IsNullOrEmpty(decrypted))
            return false;

        // The lower bound accepts a stored time up to five minutes in the future. A check three
        // days ago gives elapsed = 3 days, which returns true, while eight days gives false until
        // ValidateAsync succeeds again.
        TimeSpan elapsed = DateTime.UtcNow - s.LemonSqueezyLastValidatedUtc.Value;
        return elapsed >= TimeSpan.FromMinutes(-5) && elapsed <= OfflineGracePeriod;
    }

    // Whether this install has a license at all recorded (even if cached-only/offline).
    // True if the session test key is active, or if an actual activated
    // Lemon Squeezy license exists.
    public static bool HasStoredLicense()
    {
        // Only checks that the fields are present, not status or age, so a revoked or stale cached
        // licence still counts as stored here.
        return LicenseManager.IsSessionTestKeyActive || (!string.IsNullOrEmpty(SettingsManager.Current.LemonSqueezyLicenseKeyProtected) && !string.IsNullOrEmpty(SettingsManager.Current.LemonSqueezyInstanceId));
    }

    /// <summary>
    /// Validates and activates a NetWorks Pro license via the Lemon Squeezy API, checking 
    /// that the key belongs to the specific store, product, and variant.
    /// </summary>
    /// <param name="licenseKey">The license key string to activate.</param>
    /// <returns>A <see cref="LicenseResult"/> indicating success or failure with error details.</returns>
    public static async Task<LicenseResult> ActivateAsync(string licenseKey)
    {
        // The trimmed form is both the one sent and the one later encrypted and saved.
        licenseKey = licenseKey.Trim();
        if (string.IsNullOrEmpty(licenseKey))
            return new LicenseResult(false, "Enter a license key.");

        try
        {
            var body = new Dictionary<string, string>
            {
                ["license_key"] = licenseKey,
                ["instance_name"] = SettingsManager.GetDeviceId()
            };

            // Both the key and the device id go in a form-encoded body, and the response supplies
            // the instance id that all later calls use.
            using var response = await Http.PostAsync($"{ApiBase}/activate", new FormUrlEncodedContent(body));
            // The body is parsed whatever the HTTP status, because failures are read from JSON
            // fields. A non-JSON body throws and lands in the catch below.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            if (!(root.TryGetProperty("activated", out var activated) && activated.ValueKind == JsonValueKind.True))
            {
                return new LicenseResult(false, ExtractError(root, "Activation failed — check the license key and try again."));
            }

            // This runs after the server has already confirmed activation. A key from another
            // product is therefore rejected with nothing saved locally.
            if (!BelongsToThisProduct(root))
                return new LicenseResult(false, "This license key doesn't belong to NetWorks Pro.");

            if (!root.TryGetProperty("instance", out var instance) || !instance.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
                return new LicenseResult(false, "Activation succeeded but Lemon Squeezy didn't return an instance ID.");

            // A missing status is taken as "active". A returned status such as "expired" is stored
            // as it is, and HasValidCachedLicense then returns false.
            string status = GetLicenseStatus(root) ?? "active";

            // Settings are written only after every check has passed, so any earlier return leaves
            // the previous licence state untouched.
            SettingsManager.Current.LemonSqueezyLicenseKeyProtected = SettingsManager.Protect(licenseKey);
            SettingsManager.Current.LemonSqueezyInstanceId = idEl.GetString();
            SettingsManager.Current.LemonSqueezyLastValidatedUtc = DateTime.UtcNow;
            SettingsManager.Current.LemonSqueezyLastKnownStatus = status;
            SettingsManager.Save();

            return new LicenseResult(true, null);
        }
        catch (Exception ex)
        {
            return new LicenseResult(false, "Could not reach Lemon Squeezy: " + ex.Message);
        }
    }

    /// <summary>
    /// Validates the stored Lemon Squeezy license key and instance ID against the Lemon Squeezy API
    /// to verify current licensing status.
    /// </summary>
    /// <returns>A <see cref="LicenseResult"/> indicating success or failure with error details.</returns>
    public static async Task<LicenseResult> ValidateAsync()
    {
        var settings = SettingsManager.Current;
        // This passes when only the session test key is active, even with no stored key or
        // instance id.
        if (!HasStoredLicense())
            return new LicenseResult(false, "No license activated on this device.");

        string decrypted = SettingsManager.Unprotect(settings.LemonSqueezyLicenseKeyProtected);
        if (string.IsNullOrEmpty(decrypted))
        {
            // A stored key we can't decrypt is unrecoverable without re-entering it,
            // clear it so HasStoredLicense() is truthful and the user sees the normal
            // paste-your-key state instead of a permanently "locked" one.
            settings.LemonSqueezyLicenseKeyProtected = null;
            settings.LemonSqueezyInstanceId = null;
            settings.LemonSqueezyLastValidatedUtc = null;
            // Setting "invalid" rather than null also makes HasValidCachedLicense fail right away.
            settings.LemonSqueezyLastKnownStatus = "invalid";
            SettingsManager.Save();
            return new LicenseResult(false, "Stored license key could not be decrypted.");
        }

        try
        {
            var body = new Dictionary<string, string>
            {
                ["license_key"] = decrypted,
                ["instance_id"] = settings.LemonSqueezyInstanceId!
            };

            using var response = await Http.PostAsync($"{ApiBase}/validate", new FormUrlEncodedContent(body));
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            // Success needs both "valid": true and a matching product, and nothing else moves the
            // validation time forward.
            bool valid = root.TryGetProperty("valid", out var validEl) && validEl.ValueKind == JsonValueKind.True;
            string status = GetLicenseStatus(root);

            if (valid && BelongsToThisProduct(root))
            {
                settings.LemonSqueezyLastValidatedUtc = DateTime.UtcNow;
                // The timestamp refresh restarts the seven-day offline window.
                settings.LemonSqueezyLastKnownStatus = status ?? "active";
                SettingsManager.Save();
                return new LicenseResult(true, null);
            }

            // A rejected key keeps the server's status, such as "disabled", or else "invalid".
            // Because the status is no longer "active", HasValidCachedLicense locks Pro features
            // at once instead of waiting out the grace period.
            settings.LemonSqueezyLastKnownStatus = status ?? "invalid";
            SettingsManager.Save();

            // The flag is never reset in this class, so the notice appears at most once per
            // process, however often validation fails.
            if (SettingsManager.IsPortableInstall && !_portableRevokedNoticeShown)
            {
                _portableRevokedNoticeShown = true;
                // BeginInvoke queues the message box on the UI thread without waiting, so
                // validation can run on any thread. When Application.Current is null no notice is
                // shown, but the flag is still set.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => ThemedMessageBox.Show(
                    "The host computer that created this portable drive has deactivated its license. Pro features have been locked. To restore access, please plug this drive into a licensed computer and run 'Update Portable USB'.",
                    "Portable License Deactivated",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning)));
            }

            return new LicenseResult(false, ExtractError(root, "License is no longer valid."));
        }
        catch (Exception ex)
        {
            return new LicenseResult(false, "Could not reach Lemon Squeezy: " + ex.Message);
        }
    }

    /// <summary>
    /// Deactivates the currently stored Lemon Squeezy license instance on the Lemon Squeezy API
    /// and resets all cached license state, session bypass, and Pro flags locally.
    /// </summary>
    /// <returns>A <see cref="LicenseResult"/> indicating success or failure.</returns>
    public static async Task<LicenseResult> DeactivateAsync()
    {
        var settings = SettingsManager.Current;
        if (!HasStoredLicense())
            return new LicenseResult(false, "No license activated on this device.");

        // The key and instance id are read before the local state is cleared below, because the
        // request needs them.
        string decrypted = SettingsManager.Unprotect(settings.LemonSqueezyLicenseKeyProtected);
        string? instanceId = settings.LemonSqueezyInstanceId;

        LicenseResult result;
        try
        {
            var body = new Dictionary<string, string>
            {
                ["license_key"] = decrypted,
                ["instance_id"] = instanceId!
            };

            using var response = await Http.PostAsync($"{ApiBase}/deactivate", new FormUrlEncodedContent(body));
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // The outcome is only recorded here. The local reset below runs whether the server
            // confirmed, refused or could not be reached.
            result = (doc.RootElement.TryGetProperty("deactivated", out var deactivatedEl) && deactivatedEl.ValueKind == JsonValueKind.True)
                ? new LicenseResult(true, null)
                : new LicenseResult(false, ExtractError(doc.RootElement, "Deactivation request was not confirmed by Lemon Squeezy."));
        }
        catch (Exception ex)
        {
            result = new LicenseResult(false, "Could not reach Lemon Squeezy: " + ex.Message);
        }

        // Clear any session test key
        LicenseManager.IsSessionTestKeyActive = false;

        // Always clear local state so the user isn't left stuck on a half-deactivated
        // state (e.g. they reinstalled and lost the instance ID, or the machine is
        // permanently gone, they still need a way to "give up" their seat locally).
        settings.LemonSqueezyLicenseKeyProtected = null;
        // Clearing the key and instance id makes both HasStoredLicense and HasValidCachedLicense
        // false afterwards.
        settings.LemonSqueezyInstanceId = null;
        settings.LemonSqueezyLastValidatedUtc = null;
        settings.LemonSqueezyLastKnownStatus = null;
        settings.IsProVersion = false;
        SettingsManager.Save();

        return result;
    }

    /// <summary>
    /// Reads store, product and variant ids from the response's "meta" object. A missing "meta"
    /// fails outright, and a missing or non-integer id becomes -1 before all three are compared
    /// with the expected constants.
    /// </summary>
    private static bool BelongsToThisProduct(JsonElement root)
    {
        if (!root.TryGetProperty("meta", out var meta))
            return false;
        long storeId = meta.TryGetProperty("store_id", out var sEl) && sEl.TryGetInt64(out var s) ? s : -1;
        long productId = meta.TryGetProperty("product_id", out var pEl) && pEl.TryGetInt64(out long p) ? p : -1;
        long variantId = meta.TryGetProperty("variant_id", out var vEl) && vEl.TryGetInt64(out long v) ? v : -1;
        return storeId == ExpectedStoreId && productId == ExpectedProductId && variantId == ExpectedVariantId;
    }

    /// <summary>
    /// Returns the nested license_key.status string, or null when any part is missing, null or not a
    /// string, so each caller picks its own default.
    /// </summary>
    internal static string? GetLicenseStatus(JsonElement root)
    {
        if (root.TryGetProperty("license_key", out var keyEl) &&
            keyEl.ValueKind == JsonValueKind.Object &&
            keyEl.TryGetProperty("status", out var statusEl) &&
            statusEl.ValueKind == JsonValueKind.String)
            return statusEl.GetString();
        return null;
    }

    /// <summary>
    /// Prefers the server's "error" string so its wording reaches the user, and uses the caller's
    /// message when there is none.
    /// </summary>
    internal static string ExtractError(JsonElement root, string fallback)
    {
        if (root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
            return errEl.GetString() ?? fallback;
        return fallback;
    }

    /// <summary>
    /// ErrorMessage is null on success and holds user-facing text on failure.
    /// </summary>
    public record LicenseResult(bool Success, string? ErrorMessage);
}
