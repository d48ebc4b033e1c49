/*
 * Wake-on-LAN for the LAN scanner rows and the saved devices of the Wake-on-LAN page: builds the
 * magic packet (6 bytes of 0xFF, then the MAC 16 times) and sends it over UDP to ports 9 and 7 of
 * the limited broadcast address.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NetWorks.Helpers
{
    public static class WakeOnLan
    {
        /// <summary>
        /// The 102-byte magic packet for mac (colon, dash or no separators). Returns false with a
        /// message for an unknown MAC, a MAC that does not clean to 12 characters, or non-hex digits.
        /// </summary>
        public static bool TryBuildMagicPacket(string? mac, out byte[] packet, out string? errorMessage)
        {
            packet = Array.Empty<byte>();
            errorMessage = null;
            // "Unknown" is the placeholder for rows found only by ping, so there is no MAC to
            // wake.
            if (mac == "Unknown" || string.IsNullOrWhiteSpace(mac))
            {
                errorMessage = "MAC Address is unknown. Cannot broadcast Wake-on-LAN packet.";
                return false;
            }

            try
            {
                // Separators are stripped, so "aa:bb:cc:dd:ee:ff" and "AA-BB-CC-DD-EE-FF" both
                // become "AABBCCDDEEFF".
                string cleaned = mac.Replace(":", "").Replace("-", "").ToUpper();
                if (cleaned.Length != 12)
                {
                    errorMessage = "Invalid MAC Address format.";
                    return false;
                }

                byte[] macBytes = new byte[6];
                for (int i = 0; i < 6; i++)
                {
                    // Each pair of hex digits becomes one byte. A non-hex pair throws, and the
                    // catch turns that into the error message.
                    macBytes[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);
                }

                // 6 bytes of 0xFF followed by 16 copies of the 6-byte MAC: 6 + 16 × 6 = 102 bytes.
                packet = new byte[102];
                for (int i = 0; i < 6; i++)
                {
                    packet[i] = 0xFF;
                }
                for (int i = 1; i <= 16; i++)
                {
                    Array.Copy(macBytes, 0, packet, i * 6, 6);
                }
                return true;
            }
            catch (Exception ex)
            {
                packet = Array.Empty<byte>();
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends the magic packet for mac to UDP ports 9 and 7 of address (the limited broadcast
        /// address when none is given). Returns false with a message on a bad MAC or a socket error.
        /// </summary>
        public static bool TrySend(string? mac, out string? errorMessage, IPAddress? address = null)
        {
            if (!TryBuildMagicPacket(mac, out var packet, out errorMessage)) return false;
            try
            {
                var target = address ?? IPAddress.Broadcast;
                using var client = new UdpClient();
                client.EnableBroadcast = true;
                // The same packet is sent on UDP ports 9 and 7, the two ports usually used for
                // Wake-on-LAN.
                client.Send(packet, packet.Length, new IPEndPoint(target, 9));
                client.Send(packet, packet.Length, new IPEndPoint(target, 7));
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
