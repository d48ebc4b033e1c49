/*
 * Keeps a per-/24 record of the addresses LAN scans have found, so a later, narrower scan can
 * re-check them instead of losing them. After a scan, Remember adds or refreshes the found
 * addresses. Missing then picks remembered addresses that lie inside the new scan's targets but
 * did not answer. Once those have been probed, RecordRecheck counts a miss for each one that
 * stayed silent and drops any that reach MaxMisses. All methods read or change the same
 * caller-owned dictionary, keyed by NetworkKey's "a.b.c.0/24" strings, with no locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace NetWorks.Helpers;

/// <summary>
/// One remembered device: just an address. It carries no identity on purpose - every
/// scan rediscovers hostnames and manufacturers, so memory only has to answer "is
/// someone expected at this address?".
/// </summary>
public class KnownScanDevice
{
    public string Ip { get; set; } = "";
    /// <summary>
    /// Counts the re-checks in a row this address has failed; it resets to 0 whenever a scan or a
    /// re-check finds the address.
    /// </summary>
    public int Misses { get; set; }
}

/// <summary>
/// What the device list believes, so a smaller scan does not wipe out what a bigger one
/// found. Two scans are kept apart by their /24 network: a small scan of 10.2.2.32/28
/// re-checks that network's own memory and leaves the others alone. Pure rules; parsing
/// and persistence live in MainWindow.
/// </summary>
public static class ScanDeviceMemory
{
    /// <summary>
    /// Memory bounds: at most 64 addresses in each /24, and 16 networks in all.
    /// </summary>
    public const int MaxPerNetwork = 64;
    public const int MaxNetworks = 16;

    /// <summary>A remembered device absent from this many scans in a row is dropped.</summary>
    public const int MaxMisses = 3;

    /// <summary>Absentees re-checked per scan, so the re-check stays bounded.</summary>
    public const int MaxRecheck = 40;

    /// <summary>The /24 network an address belongs to: "10.2.5.0/24".</summary>
    public static string NetworkKey(string ip)
    {
        if (!IPAddress.TryParse(ip, out IPAddress? a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            // Text that is not IPv4 gets null, which Remember treats as "do not store".
            return null!;
        }
        byte[] b = a.GetAddressBytes();
        // Addresses ending in .0 or .255 also get null, so they are never stored.
        if (b[3] is 0 or 255)
        {
            return null!;
        }
        return $"{b[0]}.{b[1]}.{b[2]}.0/24";
    }

    public static void Remember(Dictionary<string, List<KnownScanDevice>> store, IEnumerable<string> foundIps)
    {
        foreach (string ip in foundIps)
        {
            string key = NetworkKey(ip);
            if (key == null)
            {
                continue;
            }
            if (!store.TryGetValue(key, out List<KnownScanDevice>? list))
            {
                list = new List<KnownScanDevice>();
                store[key] = list;
            }
            // A linear search over at most MaxPerNetwork entries. A re-found address keeps its
            // place in the list and only has its miss count cleared.
            KnownScanDevice? hit = list.FirstOrDefault(d => d.Ip == ip);
            if (hit != null)
            {
                hit.Misses = 0;
            }
            else
            {
                list.Add(new KnownScanDevice { Ip = ip });
            }
            // Trimming removes entries from the front, where the earliest-added addresses sit.
            while (list.Count > MaxPerNetwork)
            {
                list.RemoveAt(0);
            }
        }
        // Removes whichever key the dictionary enumerates first, repeating until 16 networks
        // remain.
        while (store.Count > MaxNetworks)
        {
            store.Remove(store.Keys.First());
        }
    }

    /// <summary>
    /// Remembered addresses that still LOOK like part of this scan and that the scan did
    /// not answer. Restricted to the scan's own range, so a device from a different
    /// subnet is never re-checked here.
    /// </summary>
    public static List<string> Missing(Dictionary<string, List<KnownScanDevice>> store,
        ISet<string> targetIps, ISet<string> foundIps)
    {
        return store.Values.SelectMany(l => l)
            .Select(d => d.Ip)
            .Where(ip => targetIps.Contains(ip) && !foundIps.Contains(ip))
            .Distinct()
            .OrderBy(ip => ip, StringComparer.Ordinal)
            .Take(MaxRecheck)
            .ToList();
    }

    /// <summary>
    /// Folds the outcome of a re-check back into memory: addresses that answered reset,
    /// the others lose a miss, and a device nobody sees for three scans in a row is
    /// forgotten. Only checked once - addresses added by this scan already reset in
    /// <see cref="Remember" />.
    /// </summary>
    public static void RecordRecheck(Dictionary<string, List<KnownScanDevice>> store,
        IEnumerable<string> rechecked, ISet<string> nowFound)
    {
        HashSet<string> checkedSet = new HashSet<string>(rechecked);
        // The keys are copied to a list first because empty networks are removed from the
        // dictionary inside the loop.
        foreach (string key in store.Keys.ToList())
        {
            List<KnownScanDevice> list = store[key];
            foreach (KnownScanDevice d in list.Where(d => checkedSet.Contains(d.Ip)))
            {
                // Only re-checked addresses change. An address silent on three re-checks in a row
                // reaches MaxMisses and is removed on the next line.
                d.Misses = nowFound.Contains(d.Ip) ? 0 : d.Misses + 1;
            }
            list.RemoveAll(d => d.Misses >= MaxMisses);
            if (list.Count == 0)
            {
                store.Remove(key);
            }
        }
    }

    /// <summary>Remembered addresses those /24 networks cover in total, for telling the user.</summary>
    public static int Count(Dictionary<string, List<KnownScanDevice>> store)
    {
        return store.Values.Sum(l => l.Count);
    }
}
