/*
 * Chooses which adapters the list shows and in what order, from their kind and the options, and
 * counts those left out. Apply reads AdapterVisibility.Current, a static setting shared by every
 * caller, when it is given no options. When the rule would leave the list empty it shows every
 * adapter and flags that it did so.
 */
using NetWorks.Models;

namespace NetWorks.Services;

/// <summary>Which adapters the list shows beyond the primary ones.</summary>
public sealed class AdapterListOptions
{
    /// <summary>Show every adapter.</summary>
    public bool ShowOtherAdapters { get; init; }

    /// <summary>Show Bluetooth adapters.</summary>
    public bool IncludeBluetooth { get; init; }
}

/// <summary>
/// What the adapter list shows by default.
///
/// The decision is made on the adapter's kind: primary adapters are always shown, the others
/// only when the options ask for them.
/// </summary>
public static class AdapterVisibility
{
    /// <summary>The options used when a caller passes none.</summary>
    public static AdapterListOptions Current { get; set; } = new();

    /// <summary>
    /// Apply the visibility rule to a non-noise adapter list, with no side effect.
    ///
    /// When nothing survived the rule, everything is shown, flagged as the fallback
    /// (<see cref="AdapterListResult.UsedZeroAdapterFallback"/>).
    /// </summary>
    public static AdapterListResult Apply(IReadOnlyList<NetworkAdapterInfo> allNonNoise, AdapterListOptions? options = null)
    {
        options ??= Current;
        // Primary kinds always pass; ShowOtherAdapters lets every adapter through;
        // IncludeBluetooth adds only Bluetooth adapters.
        var listed = allNonNoise
            .Where(a => AdapterClassifier.IsPrimary(a.Kind)
                        || options.ShowOtherAdapters
                        || (options.IncludeBluetooth && a.Kind == AdapterKind.Bluetooth))
            .ToList();
        var usedFallback = false;
        // With five adapters and none of them primary, all five are shown and the hidden count is
        // 0. An empty input stays empty and is not flagged.
        if (listed.Count == 0 && allNonNoise.Count > 0)
        {
            listed = allNonNoise.ToList();
            usedFallback = true;
        }

        // Primary adapters first, then those that are up.
        var ordered = listed
            .OrderByDescending(a => AdapterClassifier.IsPrimary(a.Kind))
            .ThenByDescending(a => a.Status == System.Net.NetworkInformation.OperationalStatus.Up)
            .ToList();

        return new AdapterListResult
        {
            Adapters = ordered,
            HiddenOtherCount = allNonNoise.Count - listed.Count,
            UsedZeroAdapterFallback = usedFallback
        };
    }
}

/// <summary>What the adapter list shows, and the count of what it is hiding.</summary>
public sealed class AdapterListResult
{
    public List<NetworkAdapterInfo> Adapters { get; init; } = new();

    /// <summary>Non-noise adapters the list does not show.</summary>
    public int HiddenOtherCount { get; init; }

    /// <summary>True when the rule matched nothing and the whole list was shown instead.</summary>
    public bool UsedZeroAdapterFallback { get; init; }
}
