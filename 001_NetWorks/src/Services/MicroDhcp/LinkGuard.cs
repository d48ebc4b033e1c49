/*
 * The guard is the safety property, so the decision inside it is a pure function
 * of an AdapterFacts before and after. Keeping that decision apart from the OS
 * notification hook is what lets it be tested on Linux, where no notification API
 * exists: the hook is a dozen lines of plumbing, the decision is the product.
 */

using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace NetWorks.Services.MicroDhcp;

/// <summary>
/// Holds no state, so the same pair of AdapterFacts always gives the same answer.
/// </summary>
public static class GuardRules
{
    /// <summary>
    /// Returns the reason to abort, or null when the link is still the one we armed on.
    /// </summary>
    public static string? Evaluate(AdapterFacts armed, AdapterFacts? now, bool linkDownIsNormal = false)
    {
        // A failed snapshot counts as removal.
        if (now is null)
            return "The network adapter was removed.";

        // With linkDownIsNormal, a down adapter returns null before any other check. DHCP, gateway
        // and address changes are therefore only judged once the adapter is up again.
        if (!now.IsUp)
        {
            // Some callers expect the link to drop and come back; for them a down
            // adapter is not a reason to abort.
            return linkDownIsNormal ? null
                : "The cable was unplugged or the adapter went down.";
        }

        // Anything else means the adapter was handed back to some other tool's control.
        // That is the exact failure the whole scoping design exists to prevent.
        if (now.IsDhcpEnabled)
            return "The adapter was switched to get its address automatically.";
        if (now.HasGateway)
            return "The adapter gained a default gateway, so it is connected to a real network.";
        // A missing address on either side counts as a change, even when both are missing.
        // Otherwise address and mask must both equal the armed values, so the same address with a
        // different mask still aborts.
        if (now.PrimaryAddress is null
            || armed.PrimaryAddress is null
            || !now.PrimaryAddress.Value.Ip.Equals(armed.PrimaryAddress.Value.Ip)
            || !now.PrimaryAddress.Value.Mask.Equals(armed.PrimaryAddress.Value.Mask))
        {
            return "The adapter's IP address or subnet mask changed.";
        }

        return null;
    }
}

/// <summary>
/// Watches for anything that would make the point-to-point assumption false.
///
/// Three independent notifications, because no single one is sufficient:
///  - NotifyIpInterfaceChange catches DHCP re-enabled and static address changes.
///  - NetworkChange.NetworkAddressChanged catches gateway/route changes arriving.
///  - SystemEvents.PowerModeChanged catches a laptop resuming from sleep.
/// A one-second poll backs all three up, so a missed event can only ever be late,
/// never absent. Late is tolerable: the offer is already down our own cable and an
/// ordinary client refuses an offer whose address is in use.
/// </summary>
public sealed class LinkGuard : ILinkGuard, IDisposable
{
    private readonly AdapterFacts _armed;
    private readonly bool _linkDownIsNormal;
    /// <summary>
    /// Defaults are the real adapter snapshot and the rule set above; both can be replaced so the
    /// decision runs without an OS.
    /// </summary>
    private readonly Func<string, AdapterFacts?> _snapshot;
    private readonly Func<AdapterFacts, AdapterFacts?, bool, string?> _evaluate;
    /// <summary>
    /// Guards only _fired and _disposed, so Raise and Dispose each take effect once.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Kept in a field so the delegate handed to native code is not collected while the
    /// registration is alive.
    /// </summary>
    private readonly IpInterfaceChangeCallback _callback;
    /// <summary>
    /// Registration handle from NotifyIpInterfaceChange; zero means there is nothing to cancel.
    /// </summary>
    private IntPtr _handle;
    private Timer? _poll;
    private bool _fired;
    private bool _disposed;

    /// <summary>
    /// Serialises notification threads and the poll timer. The OS notification API gives
    /// no ordering promise across these, and an unserialised late poll could Raise() an
    /// abort that another thread had just judged harmless.
    /// </summary>
    private readonly object _evalGate = new();

    public LinkGuard(AdapterFacts armed, bool linkDownIsNormal = false,
                     Func<string, AdapterFacts?>? snapshot = null,
                     Func<AdapterFacts, AdapterFacts?, bool, string?>? evaluate = null)
    {
        _armed = armed;
        _linkDownIsNormal = linkDownIsNormal;
        _snapshot = snapshot ?? AdapterEligibility.Snapshot;
        _evaluate = evaluate ?? GuardRules.Evaluate;
        _callback = OnInterfaceChange;
    }

    public event Action<string>? Violation;

    /// <summary>
    /// Genuine adapter link transitions only - up and down - for callers that keep
    /// serving across them, where <see cref="Violation"/> would wrongly abort the
    /// session. Raised only when the guard was created with linkDownIsNormal.
    /// </summary>
    public event Action<bool>? LinkStateChanged;

    public void Start()
    {
        // With initial set to false, no callback arrives for the current state; the explicit
        // Evaluate at the end of Start covers that.
        NotifyIpInterfaceChange(AdapterEligibility.AfInet, _callback, IntPtr.Zero, false, out _handle);
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        try { SystemEvents.PowerModeChanged += OnPowerModeChanged; } catch { } // no message pump on headless
        // The poll first fires after one second, then every second, until Dispose stops it.
        _poll = new Timer(_ => Evaluate("poll"), null, dueTime: 1000, period: 1000);
        Evaluate("start");
    }

    private void OnInterfaceChange(IntPtr context, IntPtr row, int type)
    {
        // Reads the interface index at byte offset 16 of the native row, after the family and LUID
        // fields. A null row becomes -1 and is treated as some other interface.
        if ((row == IntPtr.Zero ? -1 : Marshal.ReadInt32(row, 16)) == _armed.IfIndex)
            Evaluate("interface change");
    }

    private void OnAddressChanged(object? sender, EventArgs e) => Evaluate("address change");

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Aborts directly without taking a snapshot, because a resume is a violation whatever the
        // adapter looks like.
        if (e.Mode == PowerModes.Resume) Raise("The computer resumed from sleep.");
    }

    private void Evaluate(string source)
    {
        // A cheap check outside the lock, repeated inside because another thread may have fired or
        // disposed while this one waited.
        if (_fired || _disposed) return;
        lock (_evalGate)
        {
        if (_fired || _disposed) return;

        var now = _snapshot(_armed.Name);
        var why = _evaluate(_armed, now, _linkDownIsNormal);
        if (why is not null) { Raise(why); return; }
        // Only with linkDownIsNormal: a change in IsUp that the rules accepted is reported as a
        // transition instead of raised as a violation.
        if (_linkDownIsNormal && now is not null && now.IsUp != _lastUp)
        {
            // The predicate accepted the up/down transition; propagate it
            // instead of aborting on it.
            _lastUp = now.IsUp;
            var h = LinkStateChanged;
            if (h is not null)
            {
                var up = now.IsUp;
                // Off the notification thread, and chained so subscribers see the
                // transitions one at a time and in order.
                _linkChain = _linkChain.ContinueWith(_ => { try { h(up); } catch { } }, TaskScheduler.Default);
            }
        }
        }
    }

    // Starts as up because that is what arming asserted: Arm refuses a down adapter,
    // so any later gap is a change this guard hasn't already seen.
    private bool _lastUp = true;

    /// <summary>
    /// Chained so transition callbacks run one at a time and in order: a stale "down"
    /// must never be applied after the later "up".
    /// </summary>
    private Task _linkChain = Task.CompletedTask;

    private void Raise(string reason)
    {
        // Sharing _gate with Dispose means at most one Violation is ever raised, and none after
        // disposal.
        lock (_gate)
        {
            if (_fired || _disposed) return;
            _fired = true;
        }
        // Off the notification thread, and guarded: a thrown handler must not be able to
        // take down the UI pump it happens to be running on.
        _ = Task.Run(() => { try { Violation?.Invoke(reason); } catch { } });
    }

    public void Dispose()
    {
        // Evaluations that start after this see _disposed and return without raising anything.
        lock (_gate) { if (_disposed) return; _disposed = true; }
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
        _poll?.Dispose();
        // Cancelling the native registration stops further interface callbacks, and zeroing the
        // handle means it is cancelled at most once.
        if (_handle != IntPtr.Zero) { CancelMibChangeNotify2(_handle); _handle = IntPtr.Zero; }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void IpInterfaceChangeCallback(IntPtr context, IntPtr row, int notificationType);

    [DllImport("iphlpapi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NotifyIpInterfaceChange(ushort family, IpInterfaceChangeCallback callback,
                                                      IntPtr context, [MarshalAs(UnmanagedType.U1)] bool initial,
                                                      out IntPtr handle);

    [DllImport("iphlpapi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CancelMibChangeNotify2(IntPtr handle);
}
