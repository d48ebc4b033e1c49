/*
 * Decides whether the machine is online without sending traffic, and smooths that answer over
 * repeated polls. IsInternetAvailable first asks .NET whether any network interface is up. It then
 * asks Windows' network list manager through COM and reduces the returned flags with HasInternet.
 * InternetChangeDetector takes these yes/no samples one at a time and reports a change only after
 * enough consecutive samples disagree with the last confirmed state.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace NetWorks.Helpers
{
    /// <summary>
    /// Internet-reachability detection that reads Windows' own network-location-awareness state
    /// instead of probing the internet. The connectivity flags are passed in as a plain int
    /// (see <see cref="HasInternet"/>) so the bit logic is unit-testable without touching any COM object.
    /// </summary>
    public static class InternetConnectivity
    {
        // NLM_CONNECTIVITY flags (netlistmgr.h).
        public const int Ipv4Internet = 0x00000040;
        public const int Ipv6Internet = 0x00000400;
        private const int InternetMask = Ipv4Internet | Ipv6Internet; // 0x440

        // Network list manager, created via its CLSID and called through dynamic dispatch.
        private static readonly Guid NetLibClassId = new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

        /// <summary>Pure mask test — exposed so the connectivity bit logic is unit-testable.</summary>
        public static bool HasInternet(int nlmConnectivityFlags)
            => (nlmConnectivityFlags & InternetMask) != 0;

        /// <summary>
        /// Asks Windows' network-location-awareness engine whether it currently detects internet
        /// connectivity. Returns null when it can't be determined (e.g. the COM object is unavailable).
        /// </summary>
        public static bool? WindowsSaysInternet()
        {
            object? netListMgr = null;
            try
            {
                var type = Type.GetTypeFromCLSID(NetLibClassId);
                if (type == null)
                {
                    return null; // COM subsystem / NLA unavailable.
                }
                netListMgr = Activator.CreateInstance(type);
                if (netListMgr == null)
                {
                    return null;
                }
                // GetConnectivity is bound at run time, so a missing method or a result that
                // cannot be cast to int throws and the catch turns it into null; flags 0x400 give
                // true and 0x01 give false.
                return HasInternet((int)((dynamic)netListMgr).GetConnectivity());
            }
            catch
            {
                // NLA is unavailable or the COM invocation failed.
                return null;
            }
            finally
            {
                // Runs on every exit path, including the early returns and the catch, and drops
                // all wrapper references at once so each call's COM object does not wait for
                // garbage collection.
                if (netListMgr != null && Marshal.IsComObject(netListMgr))
                {
                    Marshal.FinalReleaseComObject(netListMgr);
                }
            }
        }

        /// <summary>
        /// Whether the machine has internet, decided locally with no traffic. Gated on a local network
        /// adapter being up (so a machine with no NIC is immediately offline and we skip the COM call),
        /// then asks Windows' NLA engine. If NLA can't be consulted, falls back to assuming "yes".
        /// </summary>
        public static bool IsInternetAvailable()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }
            // Only two cases give false: no interface up, or the list manager reporting neither
            // internet bit; an undetermined answer counts as online.
            return WindowsSaysInternet() ?? true;
        }
    }

    /// <summary>
    /// Turns raw availability samples into flicker-free change transitions. A transition is only accepted
    /// once <see cref="ChecksToConfirm"/> consecutive samples agree on the new value. Pure and UI-free,
    /// so it's unit-testable.
    /// </summary>
    public sealed class InternetChangeDetector
    {
        /// <summary>Consecutive differing samples required before a transition is accepted.</summary>
        public const int ChecksToConfirm = 2;

        /// <summary>
        /// Counts consecutive samples that differ from Current; a sample is only true or false, so
        /// all counted samples point to the same new value; the count is cleared whenever a sample
        /// agrees or a change is confirmed.
        /// </summary>
        private int _differingChecks;

        /// <summary>Last confirmed availability; null until the first sample is observed.</summary>
        public bool? Current { get; private set; }

        /// <summary>
        /// Feeds one raw sample. Returns true when it confirms a NEW state (the caller should refresh the UI).
        /// The first sample seeds the baseline.
        /// </summary>
        public bool Observe(bool available)
        {
            if (Current == null)
            {
                Current = available;
                return false; // First sample seeds the baseline, not a change.
            }

            if (available == Current.Value)
            {
                _differingChecks = 0; // Back to the confirmed state — forget any pending flicker.
                return false;
            }

            // Differs from the confirmed state; confirm only once it's persisted across enough polls.
            if (++_differingChecks < ChecksToConfirm)
            {
                return false;
            }

            // With Current true, the samples false, true, false, false return false, false, false,
            // true; the middle true resets the count, so the change is confirmed only on the
            // second false in a row, and Current becomes false.
            _differingChecks = 0;
            Current = available;
            return true;
        }
    }
}
