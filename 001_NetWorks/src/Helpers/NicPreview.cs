/*
 * Works out the preview state of an adapter's binding rows for a checked preset, and the
 * status-bar text that describes it. Apply first puts every row back on its real state, then lays
 * the preset over it and counts the rows still pending; Hint turns that count and the preset name
 * into the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetWorks.Models;

namespace NetWorks.Helpers;

/// <summary>
/// What the NIC Properties page shows while a preset is checked but not yet applied.
/// Switching the preset back must not leave the page showing a preview that is no
/// longer the one selected. Kept free of WinForms controls so the rule can be checked
/// on its own.
/// </summary>
public static class NicPreview
{
    public static void ResetToReal(IEnumerable<NicBindingInfo> rows)
    {
        // A row with no known real state keeps whatever Enabled value it already has.
        foreach (var row in rows)
            if (row.RealEnabled.HasValue) row.Enabled = row.RealEnabled.Value;
    }

    /// <summary>
    /// Sets the preview state and returns how many rows now differ from their real state
    /// (what Apply has left to do). `presetBindings` null is the "nothing
    /// selected" case: ResetToReal runs, so the page is back on its real state.
    /// </summary>
    public static int Apply(
        IList<NicBindingInfo> rows,
        IEnumerable<NicBindingInfo>? presetBindings)
    {
        // Resetting first ensures that values set by a previously selected preset do not linger
        // when the new preset leaves those components out.
        ResetToReal(rows);
        if (presetBindings == null) return 0;

        // A component can repeat within one preset. Last one wins.
        var bindDict = presetBindings
            .GroupBy(b => b.ComponentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().Enabled, StringComparer.OrdinalIgnoreCase);

        // Rows the preset does not name stay on their real state, so only the rows it names can
        // become pending.
        foreach (var row in rows)
            if (bindDict.TryGetValue(row.ComponentId, out bool enabled))
                row.Enabled = enabled;

        return rows.Count(r => r.IsPending);
    }

    /// <summary>
    /// The status-bar text for a (possibly empty) preview, so the wording is decided
    /// in one place.
    /// </summary>
    public static string Hint(string presetName, int pendingCount)
    {
        // With no preset name the text depends only on the count and is empty when nothing is
        // pending.
        if (!string.IsNullOrEmpty(presetName))
            return pendingCount == 0
                ? $"\"{presetName}\" needs no NIC Properties changes on this adapter."
                : $"Showing what \"{presetName}\" will change when you press Set IP.";
        return pendingCount > 0 ? "Highlighted settings change when you press Apply." : "";
    }
}
