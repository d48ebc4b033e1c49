/*
 * The states of the point-to-point DHCP session and the audit events one exchange of the lease
 * policy can produce.
 */
namespace NetWorks.Services.MicroDhcp;

/// <summary>Where the session stands, from idle to serving a lease.</summary>
public enum MicroDhcpState
{
    Idle,
    Checking,
    Armed,
    WaitingForCable,
    AwaitingConsent,
    WaitingForDevice,
    Serving
}

/// <summary>What one exchange did. Offered, Acked and Nak carry a reply to send.</summary>
public enum PolicyEvent
{
    None,
    ClientSeen,
    Offered,
    Acked,
    Nak,
    Released,
    Declined,
    RelayedPacket,
    OtherClientIgnored,
    NotForUs
}
