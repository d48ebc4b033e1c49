/*
 * Builds one log label for a device from its DHCP vendor class and MAC address. Known vendor-class
 * prefixes are checked first, in order and ignoring case. Failing those, the vendor name
 * OuiVendorLookup gives for the MAC is used, and an empty result gives the generic label.
 */
using NetWorks.Helpers;

namespace NetWorks.Services.MicroDhcp;

/// <summary>
/// Turns the Vendor Class / Host Name / MAC a device sent in its DISCOVER into one
/// short line for the arm window's discover log.
/// </summary>
public static class DhcpFingerprint
{
    /// <summary>Human label for the device behind these bytes. Never null.</summary>
    public static string Describe(string? mac, string? vendorClass, string? hostName)
    {
        // A missing vendor class becomes empty, so none of the prefix tests match and the MAC
        // lookup decides.
        string vc = vendorClass ?? "";
        string vendor = OuiVendorLookup.Lookup(mac);

        // Specific vendor-class matches first: they carry far more meaning than the OUI.
        if (vc.Equals("CPQRIB3", StringComparison.OrdinalIgnoreCase))
            return "HPE iLO management controller";
        if (vc.StartsWith("iDRAC", StringComparison.OrdinalIgnoreCase))
            return "Dell iDRAC management controller";
        if (vc.StartsWith("MSFT", StringComparison.OrdinalIgnoreCase))
            return "Windows computer";
        if (vc.StartsWith("android-dhcp", StringComparison.OrdinalIgnoreCase))
            return "Android device";

        // Example: an unmatched vendor class with a MAC the lookup recognises gives "Device from "
        // followed by that vendor name.
        if (!string.IsNullOrEmpty(vendor)) return "Device from " + vendor;
        return "Unknown device";
    }
}
