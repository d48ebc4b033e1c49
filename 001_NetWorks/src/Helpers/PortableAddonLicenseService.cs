/*
 * The Portable USB add-on's licence: the same Lemon Squeezy activate / validate / deactivate calls
 * and the same rules as LemonSqueezyLicenseService (status "active", product lock, seven-day
 * offline grace, a key that must decrypt), kept in the add-on's own settings fields
 * (PortableAddon*) and locked to the add-on's own store, product and variant ids.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using NetWorks.Services;
using LicenseResult = NetWorks.Helpers.LemonSqueezyLicenseService.LicenseResult;

namespace NetWorks.Helpers;

/// <summary>
/// Stores the add-on licence in the shared settings object and persists it with
/// SettingsManager.Save after every change. ActivateAsync writes the protected key, instance id,
/// validation time and status. HasValidCachedLicense reads those four fields offline. ValidateAsync
/// refreshes the time and status on a positive answer, and only records the status on a refusal.
/// DeactivateAsync clears all four fields. Each network method turns a thrown exception into a
/// failed LicenseResult rather than passing it on, so callers only ever inspect the result.
/// </summary>
public static class PortableAddonLicenseService
{
    // Lock these to the Portable USB add-on product.
    private const long ExpectedStoreId = 0;
    private const long ExpectedProductId = 0;
    private const long ExpectedVariantId = 0;
    /// <summary>
    /// The cached licence stays usable for this long after the last successful activation or
    /// validation, with no network contact needed in between.
    /// </summary>
    private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Same four checks as the Pro licence, on the add-on fields; no network call.</summary>
    public static bool HasValidCachedLicense()
    {
        var s = SettingsManager.Current;
        // Without both a key and an instance id there is nothing to validate, so the cached check
        // fails before looking at status or time.
        if (string.IsNullOrEmpty(s.PortableAddonLicenseKeyProtected) || string.IsNullOrEmpty(s.PortableAddonInstanceId))
            return false;
        if (s.PortableAddonLastKnownStatus != "active")
            return false;
        if (s.PortableAddonLastValidatedUtc == null)
            return false;
        // A key that no longer unprotects on this machine counts as no licence, even though the
        // other fields still look valid.
        if (string.IsNullOrEmpty(SettingsManager.Unprotect(s.PortableAddonLicenseKeyProtected)))
            return false;

        // A small negative elapsed time is tolerated for clock skew. For example, a validation
        // stamped 2 minutes in the future gives −2 minutes and passes. One 10 minutes ahead fails,
        // and one 8 days old exceeds the 7-day grace and fails.
        TimeSpan elapsed = DateTime.UtcNow - s.PortableAddonLastValidatedUtc.Value;
        return elapsed >= TimeSpan.FromMinutes(-5) && elapsed <= OfflineGracePeriod;
    }

    /// <summary>A key and instance id are recorded, whatever their status or age.</summary>
    public static bool HasStoredLicense()
    {
        return !string.IsNullOrEmpty(SettingsManager.Current.PortableAddonLicenseKeyProtected) &&
               !string.IsNullOrEmpty(SettingsManager.Current.PortableAddonInstanceId);
    }

    public static async Task<LicenseResult> ActivateAsync(string licenseKey)
    {
        // A null or whitespace-only key becomes "" and is refused here without a network call.
        licenseKey = (licenseKey ?? "").Trim();
        if (string.IsNullOrEmpty(licenseKey))
            return new LicenseResult(false, "Enter a license key.");

        try
        {
            var body = new Dictionary<string, string>
            {
                ["license_key"] = licenseKey,
                ["instance_name"] = SettingsManager.GetDeviceId()
            };
            using var response = await Http.PostAsync($"{LemonSqueezyLicenseService.ApiBase}/activate", new FormUrlEncodedContent(body));
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            // A missing "activated" property, or any value other than JSON true, is treated as a
            // refusal. The server's error text is used when ExtractError finds one.
            if (!(root.TryGetProperty("activated", out var activated) && activated.ValueKind == JsonValueKind.True))
                return new LicenseResult(false, LemonSqueezyLicenseService.ExtractError(root, "Activation failed — check the license key and try again."));

            // The product check comes after activation succeeds, so a key for another product gets
            // this message instead of being stored.
            if (!BelongsToThisProduct(root))
                return new LicenseResult(false, "This license key doesn't belong to the NetWorks Portable USB add-on.");

            // The instance id is required because ValidateAsync and DeactivateAsync send it back.
            // Without it nothing is saved.
            if (!root.TryGetProperty("instance", out var instance) || !instance.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
                return new LicenseResult(false, "Activation succeeded but Lemon Squeezy didn't return an instance ID.");

            var s = SettingsManager.Current;
            s.PortableAddonLicenseKeyProtected = SettingsManager.Protect(licenseKey);
            s.PortableAddonInstanceId = idEl.GetString();
            s.PortableAddonLastValidatedUtc = DateTime.UtcNow;
            // Falls back to "active" when the response carries no readable status, so
            // HasValidCachedLicense accepts the fresh activation.
            s.PortableAddonLastKnownStatus = LemonSqueezyLicenseService.GetLicenseStatus(root) ?? "active";
            SettingsManager.Save();
            return new LicenseResult(true, null);
        }
        catch (Exception ex)
        {
            return new LicenseResult(false, "Could not reach Lemon Squeezy: " + ex.Message);
        }
    }

    /// <summary>Re-checks the stored add-on key; a refusal stores the server's status and locks at once.</summary>
    public static async Task<LicenseResult> ValidateAsync()
    {
        var s = SettingsManager.Current;
        if (!HasStoredLicense())
            return new LicenseResult(false, "No add-on license activated on this device.");

        // The stored key is unprotected before any network call. A key that cannot be read wipes
        // the local state and marks it "invalid" rather than sending an empty key.
        string decrypted = SettingsManager.Unprotect(s.PortableAddonLicenseKeyProtected);
        if (string.IsNullOrEmpty(decrypted))
        {
            s.PortableAddonLicenseKeyProtected = null;
            s.PortableAddonInstanceId = null;
            s.PortableAddonLastValidatedUtc = null;
            s.PortableAddonLastKnownStatus = "invalid";
            SettingsManager.Save();
            return new LicenseResult(false, "Stored add-on license key could not be decrypted.");
        }

        try
        {
            var body = new Dictionary<string, string>
            {
                ["license_key"] = decrypted,
                ["instance_id"] = s.PortableAddonInstanceId!
            };
            using var response = await Http.PostAsync($"{LemonSqueezyLicenseService.ApiBase}/validate", new FormUrlEncodedContent(body));
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;

            bool valid = root.TryGetProperty("valid", out var validEl) && validEl.ValueKind == JsonValueKind.True;
            string status = LemonSqueezyLicenseService.GetLicenseStatus(root);
            // Both a true "valid" and a matching store, product and variant are needed. A valid
            // key for another product takes the refusal path below.
            if (valid && BelongsToThisProduct(root))
            {
                s.PortableAddonLastValidatedUtc = DateTime.UtcNow;
                s.PortableAddonLastKnownStatus = status ?? "active";
                SettingsManager.Save();
                return new LicenseResult(true, null);
            }

            // Only the status changes on a refusal. A status other than "active" makes
            // HasValidCachedLicense fail at once, without waiting for the grace period to end.
            s.PortableAddonLastKnownStatus = status ?? "invalid";
            SettingsManager.Save();
            return new LicenseResult(false, LemonSqueezyLicenseService.ExtractError(root, "Add-on license is no longer valid."));
        }
        catch (Exception ex)
        {
            return new LicenseResult(false, "Could not reach Lemon Squeezy: " + ex.Message);
        }
    }

    /// <summary>Asks the server to free the seat, then always clears the local add-on state.</summary>
    public static async Task<LicenseResult> DeactivateAsync()
    {
        var s = SettingsManager.Current;
        if (!HasStoredLicense())
            return new LicenseResult(false, "No add-on license activated on this device.");

        // The result is kept aside so the local state below is cleared whether the server
        // confirmed, refused or could not be reached.
        LicenseResult result;
        try
        {
            var body = new Dictionary<string, string>
            {
                ["license_key"] = SettingsManager.Unprotect(s.PortableAddonLicenseKeyProtected),
                ["instance_id"] = s.PortableAddonInstanceId!
            };
            using var response = await Http.PostAsync($"{LemonSqueezyLicenseService.ApiBase}/deactivate", new FormUrlEncodedContent(body));
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            result = (doc.RootElement.TryGetProperty("deactivated", out var el) && el.ValueKind == JsonValueKind.True)
                ? new LicenseResult(true, null)
                : new LicenseResult(false, LemonSqueezyLicenseService.ExtractError(doc.RootElement, "Deactivation request was not confirmed by Lemon Squeezy."));
        }
        catch (Exception ex)
        {
            result = new LicenseResult(false, "Could not reach Lemon Squeezy: " + ex.Message);
        }

        // After this, HasStoredLicense returns false and the add-on is locked. A failed server
        // call may leave the seat taken on the server side.
        s.PortableAddonLicenseKeyProtected = null;
        s.PortableAddonInstanceId = null;
        s.PortableAddonLastValidatedUtc = null;
        s.PortableAddonLastKnownStatus = null;
        SettingsManager.Save();
        return result;
    }

    private static bool BelongsToThisProduct(JsonElement root)
    {
        if (!root.TryGetProperty("meta", out var meta))
            return false;
        // A missing or non-integer id becomes −1, which fails the comparison below unless an
        // expected id is itself −1.
        long storeId = meta.TryGetProperty("store_id", out var sEl) && sEl.TryGetInt64(out var st) ? st : -1;
        long productId = meta.TryGetProperty("product_id", out var pEl) && pEl.TryGetInt64(out long p) ? p : -1;
        long variantId = meta.TryGetProperty("variant_id", out var vEl) && vEl.TryGetInt64(out long v) ? v : -1;
        // All three ids must match. A key from the same store but a different variant is rejected.
        return storeId == ExpectedStoreId && productId == ExpectedProductId && variantId == ExpectedVariantId;
    }
}
