/*
 * Maps a hub id to a vendor code, checks that vendor's local unlock flag, and only then asks
 * OemVerificationClient for credential sets. Every refusal is logged and answered with an empty
 * array, so callers never receive null from the refusal paths.
 */
using System;
using System.Collections.Generic;
using NetWorks.Services;

namespace NetWorks.Helpers;

// The single hook the rest of the app uses to ask "what vendor credentials should I send
// to this host?" for profile-based detection. Credentials are only ever returned for a
// vendor whose local unlock flag is set; otherwise an empty list comes back.
//
// Hub id -> vendor family. The hub ids must match the profile ids exactly (the lookup
// is case-sensitive).
public static class OemCredentialProvider
{
    /// <summary>
    /// Uses the default case-sensitive comparer, and several hub ids can map to the same vendor.
    /// </summary>
    private static readonly Dictionary<string, string> HubVendor = new()
    {
        ["hpe.xp"]       = OemEntitlementManager.VendorHpe,
        ["hpe.synergy"]  = OemEntitlementManager.VendorHpe,
        ["dell.ecs"]     = OemEntitlementManager.VendorDell
    };

    /// <summary>
    /// Returns the credential sets to try against a host of this hub type, or an EMPTY list
    /// when there is nothing to offer. The credentials are fetched through
    /// OemVerificationClient per vendor and hub.
    /// </summary>
    public static async System.Threading.Tasks.Task<IReadOnlyList<OemVerificationClient.OemCredentialSet>>
        GetCredentialsAsync(string hubId)
    {
        if (!HubVendor.TryGetValue(hubId, out var vendorCode))
        {
            // The log write is not awaited, so the lookup does not wait on logging.
            _ = LogService.Instance.WriteLogAsync(
                $"OemCredentialProvider: no vendor mapping for hubId '{hubId}'.", LogLevel.WARNING, false, null);
            return Array.Empty<OemVerificationClient.OemCredentialSet>();
        }
        // The flag is read from local settings, and the server is not contacted while it is off.
        if (!OemEntitlementManager.IsOemUnlocked(vendorCode))
        {
            _ = LogService.Instance.WriteLogAsync(
                $"OemCredentialProvider: vendor '{vendorCode}' (hub '{hubId}') is not unlocked -- returning no credentials.", LogLevel.INFO, false, null);
            return Array.Empty<OemVerificationClient.OemCredentialSet>();
        }
        // Whatever the client returns is passed through unchanged.
        return await OemVerificationClient.GetCredentialsAsync(vendorCode, hubId);
    }
}
