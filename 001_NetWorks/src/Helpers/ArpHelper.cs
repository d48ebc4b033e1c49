/*
 * Asks Windows for MAC addresses of IPv4 neighbours: SendARP resolves one address on demand, and
 * ReadArpCache reads the whole ARP table through GetIpNetTable. MACs are given as
 * "AA:BB:CC:DD:EE:FF". IsValidUnicastMac rejects the all-zero, broadcast and multicast addresses
 * that the table holds for entries that are not real devices. Off Windows, SendARP is reported as
 * unavailable and the table reads as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NetWorks.Helpers
{
    public static class ArpHelper
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint physAddrLen);

        [DllImport("iphlpapi.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern uint GetIpNetTable(nint table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order);

        /// <summary>One dynamic or static row of the ARP table with an Ethernet-style MAC.</summary>
        public readonly record struct ArpEntry(int InterfaceIndex, IPAddress Address, string Mac);

        private static bool? _sendArpAvailable;

        /// <summary>True on Windows when iphlpapi.dll exports SendARP; checked once.</summary>
        public static bool IsSendArpAvailable()
        {
            if (_sendArpAvailable.HasValue) return _sendArpAvailable.Value;
            bool available = false;
            try
            {
                if (OperatingSystem.IsWindows() && NativeLibrary.TryLoad("iphlpapi.dll", out var handle))
                    available = NativeLibrary.TryGetExport(handle, "SendARP", out _);
            }
            catch { }
            _sendArpAvailable = available;
            return available;
        }

        /// <summary>
        /// Sends an ARP request for ip and waits for the answer (Windows gives up after about
        /// three seconds). False for a non-IPv4 address, no answer or any error.
        /// </summary>
        public static bool TryGetMacAddress(IPAddress ip, out string mac)
        {
            mac = string.Empty;
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork || !IsSendArpAvailable()) return false;
            try
            {
                var buffer = new byte[6];
                uint length = (uint)buffer.Length;
                // The address bytes are already in network order; reading them as a machine word
                // keeps that order in memory, as SendARP expects.
                uint dest = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
                if (SendARP(dest, 0, buffer, ref length) != 0 || length != 6) return false;
                mac = FormatMac(buffer);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A MAC of six bytes (colon, dash or no separators) that is not all zero, not the
        /// broadcast FF:FF:FF:FF:FF:FF and not multicast (low bit of the first byte set).
        /// </summary>
        public static bool IsValidUnicastMac(string mac)
        {
            if (string.IsNullOrWhiteSpace(mac)) return false;
            string hex = mac.Trim().Replace(":", "").Replace("-", "");
            if (hex.Length != 12 || !hex.All(Uri.IsHexDigit)) return false;
            var bytes = Convert.FromHexString(hex);
            if (bytes.All(b => b == 0) || bytes.All(b => b == 0xFF)) return false;
            return (bytes[0] & 0x01) == 0;
        }

        /// <summary>IPv4 address text → MAC for every usable entry of the ARP table.</summary>
        public static Dictionary<string, string> ReadArpCache()
        {
            var result = new Dictionary<string, string>();
            foreach (var entry in ReadArpTable())
                result[entry.Address.ToString()] = entry.Mac;
            return result;
        }

        /// <summary>
        /// Reads the ARP table (MIB_IPNETTABLE): dynamic and static rows with six-byte unicast
        /// MACs only. Any failure gives the rows read so far, or none.
        /// </summary>
        public static List<ArpEntry> ReadArpTable()
        {
            var result = new List<ArpEntry>();
            if (!OperatingSystem.IsWindows()) return result;
            try
            {
                int size = 0;
                // The first call with no buffer only reports the buffer size the table needs.
                GetIpNetTable(IntPtr.Zero, ref size, false);
                if (size <= 0) return result;
                nint table = Marshal.AllocHGlobal(size);
                try
                {
                    if (GetIpNetTable(table, ref size, false) != 0) return result;
                    // The table begins with a 4-byte row count, and fixed 24-byte rows follow from
                    // offset 4. Within a row, the fields are read at offsets 0 (interface), 4
                    // (address length), 8 (MAC), 16 (IPv4) and 20 (type).
                    int count = Marshal.ReadInt32(table);
                    for (int i = 0; i < count; i++)
                    {
                        nint row = table + 4 + i * 24; // MIB_IPNETROW, sizeof = 24
                        int ifIndex = Marshal.ReadInt32(row, 0);
                        int macLength = Marshal.ReadInt32(row, 4);
                        int type = Marshal.ReadInt32(row, 20);
                        if (macLength != 6) continue; // Ethernet-style addresses only
                        if (type is not 3 and not 4) continue; // dynamic / static entries only
                        var mac = new byte[6];
                        Marshal.Copy(row + 8, mac, 0, 6);
                        string macText = FormatMac(mac);
                        if (!IsValidUnicastMac(macText)) continue;
                        var ip = new byte[4];
                        Marshal.Copy(row + 16, ip, 0, 4);
                        result.Add(new ArpEntry(ifIndex, new IPAddress(ip), macText));
                    }
                }
                finally { Marshal.FreeHGlobal(table); }
            }
            catch { /* advisory only */ }
            return result;
        }

        private static string FormatMac(byte[] mac) => string.Join(":", mac.Select(b => b.ToString("X2")));
    }
}
