/*
 * Names the maker of a network card from the first three bytes of its MAC address (the IEEE OUI),
 * through a small built-in table of common vendors. The MAC may be written with colons, dashes,
 * dots or no separators, in either case. An unknown or unreadable MAC gives an empty string.
 */
using System;
using System.Collections.Generic;

namespace NetWorks.Helpers
{
    public static class OuiVendorLookup
    {
        /// <summary>Organisation names as the IEEE registry lists them, keyed by the six hex digits.</summary>
        private static readonly Dictionary<string, string> Vendors = new(StringComparer.OrdinalIgnoreCase)
        {
            ["00000C"] = "Cisco Systems, Inc",
            ["000393"] = "Apple, Inc.",
            ["000A95"] = "Apple, Inc.",
            ["0017F2"] = "Apple, Inc.",
            ["001EC2"] = "Apple, Inc.",
            ["0003FF"] = "Microsoft Corporation",
            ["000D3A"] = "Microsoft Corporation",
            ["00155D"] = "Microsoft Corporation",
            ["0050F2"] = "Microsoft Corporation",
            ["000569"] = "VMware, Inc.",
            ["000C29"] = "VMware, Inc.",
            ["001C14"] = "VMware, Inc.",
            ["005056"] = "VMware, Inc.",
            ["080027"] = "PCS Systemtechnik GmbH",
            ["00AA00"] = "Intel Corporation",
            ["00A0C9"] = "Intel Corporation",
            ["001B21"] = "Intel Corporation",
            ["3CFDFE"] = "Intel Corporation",
            ["001422"] = "Dell Inc.",
            ["0026B9"] = "Dell Inc.",
            ["B8AC6F"] = "Dell Inc.",
            ["D4BED9"] = "Dell Inc.",
            ["F01FAF"] = "Dell Inc.",
            ["F8BC12"] = "Dell Inc.",
            ["0017A4"] = "Hewlett Packard",
            ["3CD92B"] = "Hewlett Packard",
            ["9457A5"] = "Hewlett Packard",
            ["001018"] = "Broadcom",
            ["00E04C"] = "Realtek Semiconductor Corp.",
            ["001132"] = "Synology Incorporated",
            ["B827EB"] = "Raspberry Pi Foundation",
            ["DCA632"] = "Raspberry Pi Trading Ltd",
            ["E45F01"] = "Raspberry Pi Trading Ltd",
            ["0418D6"] = "Ubiquiti Networks Inc.",
            ["24A43C"] = "Ubiquiti Networks Inc.",
            ["802AA8"] = "Ubiquiti Networks Inc.",
            ["00095B"] = "NETGEAR",
            ["001D0F"] = "TP-LINK TECHNOLOGIES CO.,LTD.",
            ["50C7BF"] = "TP-LINK TECHNOLOGIES CO.,LTD.",
            ["001A11"] = "Google, Inc.",
            ["0004F2"] = "Polycom",
            ["000B82"] = "Grandstream Networks, Inc.",
            ["001565"] = "XIAMEN YEALINK NETWORK TECHNOLOGY CO.,LTD",
        };

        /// <summary>
        /// Returns the vendor for the MAC's OUI, or "" when the MAC is empty, not hex, shorter
        /// than three bytes, or its OUI is not in the table.
        /// </summary>
        public static string Lookup(string? mac)
        {
            if (string.IsNullOrWhiteSpace(mac)) return "";
            var hex = new System.Text.StringBuilder(12);
            foreach (char c in mac.Trim())
            {
                if (c is ':' or '-' or '.') continue;
                if (!Uri.IsHexDigit(c)) return "";
                hex.Append(char.ToUpperInvariant(c));
            }
            if (hex.Length < 6) return "";
            return Vendors.TryGetValue(hex.ToString(0, 6), out var vendor) ? vendor : "";
        }
    }
}
