/*
 * Names the maker of a network card from the first three bytes of its MAC address (the IEEE OUI).
 * The table is Debian's copy of the IEEE OUI list (package ieee-data), shipped inside the
 * assembly as the gzip resource Assets/oui.txt.gz with one "HEXHEX<TAB>Organisation" line per
 * entry, and read the first time a MAC is looked up. The MAC may be written with colons, dashes,
 * dots or no separators, in either case. An unknown or unreadable MAC gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace NetWorks.Helpers
{
    public static class OuiVendorLookup
    {
        /// <summary>Organisation names as the IEEE registry lists them, keyed by the six hex digits.</summary>
        private static readonly Lazy<Dictionary<string, string>> Vendors = new(LoadVendors);

        private static Dictionary<string, string> LoadVendors()
        {
            var vendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var stream = typeof(OuiVendorLookup).Assembly.GetManifestResourceStream("NetWorks.oui.txt.gz");
            if (stream == null) return vendors;
            using var reader = new StreamReader(new GZipStream(stream, CompressionMode.Decompress));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                int tab = line.IndexOf('\t');
                if (tab == 6) vendors[line.Substring(0, 6)] = line.Substring(7);
            }
            return vendors;
        }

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
            return Vendors.Value.TryGetValue(hex.ToString(0, 6), out var vendor) ? vendor : "";
        }
    }
}
