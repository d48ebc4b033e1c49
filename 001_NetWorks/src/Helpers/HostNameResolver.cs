/*
 * Resolves an IPv4 address to a device name by trying three lookups in turn, each swallowing its
 * own errors and giving null on failure. ResolveHostNameAsync first races a reverse DNS lookup
 * against a one-second delay. If that gives no usable name and the token is not cancelled, it
 * fires a NetBIOS node-status query and a unicast mDNS PTR query at the same time, each bounded to
 * 700 ms. Both query methods build their UDP packets by hand and parse the reply bytes themselves.
 * ParseDnsLabels serves the mDNS parser by joining length-prefixed labels and compression pointers
 * into a dotted name.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading.Tasks;

namespace NetWorks.Helpers
{
    public static class HostNameResolver
    {
        /// <summary>
        /// Returns the first non-blank name in the order DNS, NetBIOS, mDNS, or null when all fail,
        /// the input is blank, or the token is cancelled before the second stage; the worst case is
        /// about 1.7 seconds.
        /// </summary>
        public static async Task<string?> ResolveHostNameAsync(string ipAddress, System.Threading.CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ipAddress)) return null;

            // 1. Try DNS (Fastest)
            try
            {
                var dnsTask = Dns.GetHostEntryAsync(ipAddress);
                var delayTask = Task.Delay(1000, ct);
                // Whichever task finishes first wins; ct does not reach the DNS task, so a
                // cancelled token makes the delay finish first and control falls through to the
                // cancellation check below.
                var winner = await Task.WhenAny(dnsTask, delayTask);

                // A faulted lookup is skipped rather than awaited, so its exception is never
                // rethrown.
                if (winner == dnsTask && !dnsTask.IsFaulted)
                {
                    var entry = await dnsTask;
                    // A HostName equal to the input address is treated as no answer, so the
                    // fallbacks still get a chance.
                    if (!string.IsNullOrWhiteSpace(entry.HostName) && 
                        !string.Equals(entry.HostName, ipAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        return entry.HostName;
                    }
                }
            }
            catch { }

            // Skips the two UDP probes once the caller has cancelled, including when cancellation
            // is what ended the DNS race.
            if (ct.IsCancellationRequested) return null;

            // 2. Try NetBIOS and 3. Try mDNS (Parallel)
            try
            {
                var netbiosTask = QueryNetBiosNodeStatusAsync(ipAddress, 700, ct);
                var mdnsTask = QueryMdnsPtrAsync(ipAddress, 700, ct);

                // The probes run at the same time, so this stage costs about 700 ms rather than
                // 1400 ms; each probe catches its own errors and returns null, so WhenAll normally
                // completes without throwing.
                await Task.WhenAll(netbiosTask, mdnsTask);

                // NetBIOS wins when both answer; reading Result cannot block here because WhenAll
                // has already completed both tasks.
                if (!string.IsNullOrWhiteSpace(netbiosTask.Result)) return netbiosTask.Result;
                if (!string.IsNullOrWhiteSpace(mdnsTask.Result)) return mdnsTask.Result;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Sends one NetBIOS node-status request to UDP port 137 and returns the first unique name
        /// in the reply, or null for non-IPv4 input, a timeout, cancellation or an unusable reply.
        /// </summary>
        public static async Task<string?> QueryNetBiosNodeStatusAsync(string ipAddress, int timeoutMs = 700, System.Threading.CancellationToken ct = default)
        {
            // Only IPv4 literals are probed; host names and IPv6 addresses return null at once.
            if (!IPAddress.TryParse(ipAddress, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                return null;

            try
            {
                // The 50-byte request is fixed: a 12-byte header with one question, a 34-byte
                // query name, then four bytes of query type and class; all unset bytes stay zero.
                byte[] req = new byte[50];
                req[0] = 0x12; req[1] = 0x34; // Transaction ID
                req[4] = 0x00; req[5] = 0x01; // Questions: 1
                req[12] = 0x20; req[13] = (byte)'C'; req[14] = (byte)'K';
                for (int i = 15; i < 45; i++) req[i] = (byte)'A';
                req[45] = 0x00; // Root
                req[46] = 0x00; req[47] = 0x21; // Type: NBSTAT
                req[48] = 0x00; req[49] = 0x01; // Class: IN

                using var udp = new UdpClient();
                udp.Client.SendTimeout = timeoutMs;
                udp.Client.ReceiveTimeout = timeoutMs;
                
                // The linked source ends the receive after timeoutMs or when ct is cancelled,
                // whichever comes first; the resulting cancellation exception lands in the catch
                // below and yields null.
                using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(timeoutMs);

                var remoteEp = new IPEndPoint(ip, 137);
                await udp.SendAsync(req, req.Length, remoteEp);
                
                var receiveTask = udp.ReceiveAsync(cts.Token).AsTask();
                var recvResult = await receiveTask;
                var buf = recvResult.Buffer;

                // The reply is read as a name count at byte 56 followed by 18-byte entries from
                // byte 57, each a 15-byte name, one type byte and two flag bytes; replies shorter
                // than 57 bytes are ignored.
                if (buf.Length >= 57)
                {
                    int numNames = buf[56];
                    for (int i = 0; i < numNames; i++)
                    {
                        int offset = 57 + (i * 18);
                        // Stops at a truncated entry instead of reading past the buffer; with 3
                        // names claimed but only 80 bytes received, entry 0 uses bytes 57 to 74
                        // and entry 1 would need up to 92, so only entry 0 is examined.
                        if (offset + 18 > buf.Length) break;

                        byte type = buf[offset + 15];
                        ushort flags = (ushort)((buf[offset + 16] << 8) | buf[offset + 17]);
                        bool isGroup = (flags & 0x8000) != 0;

                        // Takes only entries whose top flag bit is clear and whose type byte is
                        // 0x00 or 0x20; the first of these with a non-blank name is returned.
                        if (!isGroup && (type == 0x00 || type == 0x20))
                        {
                            // Trim removes the padding around the 15 name bytes before the blank
                            // check.
                            string name = Encoding.ASCII.GetString(buf, offset, 15).Trim();
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                return name;
                            }
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Sends a unicast mDNS PTR query straight to UDP port 5353 on the target and returns the
        /// first PTR answer with any .local suffix and trailing dots removed, or null on any
        /// failure.
        /// </summary>
        public static async Task<string?> QueryMdnsPtrAsync(string ipAddress, int timeoutMs = 700, System.Threading.CancellationToken ct = default)
        {
            if (!IPAddress.TryParse(ipAddress, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                return null;

            try
            {
                byte[] bytes = ip.GetAddressBytes();
                using var ms = new MemoryStream();
                
                // DNS Header: ID=0, FLAGS=0, QDCOUNT=1, ANCOUNT=0, NSCOUNT=0, ARCOUNT=0
                ms.Write(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                
                // QNAME
                string[] labels = new string[]
                {
                    bytes[3].ToString(),
                    bytes[2].ToString(),
                    bytes[1].ToString(),
                    bytes[0].ToString(),
                    "in-addr",
                    "arpa"
                };
                
                foreach (var label in labels)
                {
                    var lBytes = Encoding.ASCII.GetBytes(label);
                    ms.WriteByte((byte)lBytes.Length);
                    ms.Write(lBytes, 0, lBytes.Length);
                }
                
                ms.WriteByte(0x00); // Root
                
                // QTYPE: PTR (12)
                ms.WriteByte(0x00); ms.WriteByte(0x0C);
                
                // QCLASS: IN (1)
                ms.WriteByte(0x00); ms.WriteByte(0x01);

                byte[] req = ms.ToArray();

                using var udp = new UdpClient();
                udp.Client.SendTimeout = timeoutMs;
                udp.Client.ReceiveTimeout = timeoutMs;

                using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(timeoutMs);

                var remoteEp = new IPEndPoint(ip, 5353);
                await udp.SendAsync(req, req.Length, remoteEp);

                var receiveTask = udp.ReceiveAsync(cts.Token).AsTask();
                var recvResult = await receiveTask;
                var buf = recvResult.Buffer;

                // A reply of 12 bytes or fewer holds at most a header and is ignored; the answer
                // count comes from header bytes 6 and 7.
                if (buf.Length > 12)
                {
                    int ancount = (buf[6] << 8) | buf[7];
                    if (ancount > 0)
                    {
                        // The echoed question is assumed to be uncompressed: its labels are
                        // skipped by their length bytes, then 5 more bytes cover the closing zero,
                        // query type and query class.
                        int offset = 12;
                        // Skip query labels
                        while (offset < buf.Length && buf[offset] != 0)
                            offset += buf[offset] + 1;
                        offset += 5; // null byte + qtype + qclass

                        // At least 10 bytes must remain past offset, enough for type, class, TTL
                        // and data length; the loop stops early when the buffer runs out before
                        // ancount records are read.
                        for (int i = 0; i < ancount && offset < buf.Length - 10; i++)
                        {
                            // Skip name (handle both pointer and raw labels)
                            if ((buf[offset] & 0xC0) == 0xC0)
                                offset += 2;
                            else
                            {
                                while (offset < buf.Length && buf[offset] != 0)
                                    offset += buf[offset] + 1;
                                if (offset < buf.Length && buf[offset] == 0)
                                    offset++;
                            }

                            // Rechecks that the 10 bytes are still there, because skipping a long
                            // owner name may have used them up.
                            if (offset >= buf.Length - 10) break;

                            ushort type = (ushort)((buf[offset] << 8) | buf[offset + 1]);
                            offset += 2;
                            offset += 2; // class
                            offset += 4; // TTL

                            ushort rdlen = (ushort)((buf[offset] << 8) | buf[offset + 1]);
                            offset += 2;

                            // Only PTR records whose data fits inside the buffer are decoded; any
                            // other record is skipped by its declared data length.
                            if (type == 12 && offset + rdlen <= buf.Length) // PTR
                            {
                                string hostname = ParseDnsLabels(buf, offset, offset + rdlen);
                                if (!string.IsNullOrWhiteSpace(hostname))
                                {
                                    // For example printer.local becomes printer; if stripping
                                    // leaves nothing, the loop moves on to the next answer.
                                    if (hostname.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                                        hostname = hostname.Substring(0, hostname.Length - 6);
                                    hostname = hostname.TrimEnd('.');
                                    if (!string.IsNullOrWhiteSpace(hostname))
                                        return hostname;
                                }
                            }

                            offset += rdlen;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Decodes labels from start up to end into a dotted string, at most 10 labels per call; a
        /// compression pointer is followed by a recursive call that reads from the target offset to
        /// the buffer's end, and it always ends the name.
        /// </summary>
        private static string ParseDnsLabels(byte[] buf, int start, int end)
        {
            var sb = new StringBuilder();
            int offset = start;
            int safetyCounter = 0;

            while (offset < end && offset < buf.Length && safetyCounter++ < 10)
            {
                byte len = buf[offset];
                if (len == 0) break;

                // A length byte with both top bits set begins a two-byte pointer whose remaining
                // 14 bits are a message offset; the bytes 0xC0 0x0C point to offset 12.
                if ((len & 0xC0) == 0xC0) // Pointer
                {
                    if (offset + 1 >= buf.Length) break;
                    int ptr = ((len & 0x3F) << 8) | buf[offset + 1];
                    if (ptr >= start) break;
                    var sub = ParseDnsLabels(buf, ptr, buf.Length);
                    if (sb.Length > 0) sb.Append('.');
                    sb.Append(sub);
                    break;
                }

                offset++;
                // A label that would run past the buffer ends decoding, keeping what was read so
                // far.
                if (offset + len > buf.Length) break;

                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(buf, offset, len));

                offset += len;
            }

            return sb.ToString();
        }
    }
}
