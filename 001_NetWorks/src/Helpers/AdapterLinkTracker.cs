/*
 * Turns successive snapshots of adapter link state into confirmed up/down events. Observe keeps
 * only watched adapter kinds and updates per-adapter state held across calls, so snapshots must
 * arrive in time order. A flip is reported only after LooksToConfirm matching looks, while an
 * adapter missing from a snapshot is dropped at once. Describe renders an event as text.
 */
using System.Collections.Generic;
using System.Linq;
using NetWorks.Models;

namespace NetWorks.Helpers;

public readonly record struct AdapterLinkSample(string Id, string Name, AdapterKind Kind, bool Up);

public readonly record struct AdapterLinkEvent(string Id, string Name, bool Up);

public sealed class AdapterLinkTracker
{
    public const int LooksToConfirm = 2;

    private sealed class State
    {
        public bool Reported;
        /// <summary>
        /// Candidate is the differing value currently being counted, and Streak is how many
        /// consecutive looks have shown it.
        /// </summary>
        public bool Candidate;
        public int Streak;
        public string Name = "";
    }

    private readonly Dictionary<string, State> _adapters = new();
    private bool _firstLook = true;

    public static bool IsWatched(AdapterKind kind)
        => kind == AdapterKind.Physical || kind == AdapterKind.GuestVmNic;

    public IReadOnlyList<AdapterLinkEvent> Observe(IEnumerable<AdapterLinkSample> samples, bool quiet = false)
    {
        var events = new List<AdapterLinkEvent>();
        var seen = new HashSet<string>();

        foreach (var s in samples.Where(x => IsWatched(x.Kind)))
        {
            seen.Add(s.Id);

            // A new adapter is taken as it is, with no event, so its first appearance never
            // reports a change.
            if (!_adapters.TryGetValue(s.Id, out var st))
            {
                _adapters[s.Id] = new State
                {
                    Reported = s.Up,
                    Candidate = s.Up,
                    Streak = LooksToConfirm,
                    Name = s.Name,
                };
                continue;
            }

            st.Name = s.Name;

            if (s.Up == st.Reported)
            {
                st.Candidate = s.Up;
                st.Streak = LooksToConfirm;
                continue;
            }

            // With LooksToConfirm at 2 and Reported up, a down look sets Candidate down with
            // Streak 1 and gives no event. A second down look makes Streak 2 and reports down. An
            // up look in between resets the count.
            if (s.Up == st.Candidate)
                st.Streak++;
            else
            {
                st.Candidate = s.Up;
                st.Streak = 1;
            }

            if (st.Streak < LooksToConfirm)
                continue;

            st.Reported = s.Up;
            if (!quiet && !_firstLook)
                events.Add(new AdapterLinkEvent(s.Id, s.Name, s.Up));
        }

        // Keys are copied with ToList because entries are removed inside the loop. A vanished
        // adapter that was last reported up yields an immediate down event.
        foreach (var id in _adapters.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            var st = _adapters[id];
            if (st.Reported && !quiet && !_firstLook)
                events.Add(new AdapterLinkEvent(id, st.Name, false));
            _adapters.Remove(id);
        }

        _firstLook = false;
        return events;
    }

    public static string Describe(AdapterLinkEvent e) => e.Up
        ? $"{e.Name}: connected (link up)."
        : $"{e.Name}: link lost (cable unplugged, or the adapter was disabled).";
}
