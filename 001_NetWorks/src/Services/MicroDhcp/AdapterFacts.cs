/*
 * Holds a snapshot of one adapter's properties, set once through init accessors, and picks the
 * IPv4 address the adapter is actually using.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetWorks.Models;

namespace NetWorks.Services.MicroDhcp
{
    /// <summary>
    /// What an adapter is, captured at the instant it is chosen.
    /// </summary>
    public sealed class AdapterFacts
    {
        public string Name { get; init; } = "";
        public string Description { get; init; } = "";
        public int IfIndex { get; init; }
        public bool IsEthernetType { get; init; }
        public bool IsUp { get; init; }
        public bool HasGateway { get; init; }
        public bool IsDhcpEnabled { get; init; }
        /// <summary>The IPv4 addresses bound to the adapter, with their masks.</summary>
        public IReadOnlyList<(IPAddress Ip, IPAddress Mask)> IPv4 { get; init; } = Array.Empty<(IPAddress, IPAddress)>();

        /// <summary>
        /// The address this adapter is actually using. APIPA is skipped: a PC holding
        /// 169.254.x.x has no usable address. Null when there is no other address.
        /// </summary>
        public (IPAddress Ip, IPAddress Mask)? PrimaryAddress
        {
            get
            {
                foreach (var a in IPv4)
                {
                    if (!(a.Ip.GetAddressBytes() is var b && b[0] == 169 && b[1] == 254))
                        return a;
                }
                return null;
            }
        }
    }
}
