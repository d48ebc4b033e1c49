/*
 * Holds the decisions a background refresh of the IP editor needs, as pure functions over strings
 * and flags. FindMatchingAdapter finds the selected adapter again in a freshly read list.
 * HasUserEditedInputs compares the five input fields with a baseline snapshot, and its result
 * feeds ShouldOverwriteFields, which says whether the fields may be replaced.
 * ShouldUpdateDiagnosticsTarget separately decides whether the ping and traceroute target may be
 * updated. Every string comparison trims whitespace, ignores case and treats null as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetWorks.Models;

namespace NetWorks.Helpers
{
    /// <summary>
    /// Pure (no dispatcher / no UI) decision logic for the Network IP Editor's background refresh poller,
    /// unit-testable without standing up a WPF window.
    /// </summary>
    public static class IpEditorRefreshHelper
    {
        // ---------------------------------------------------------------
        // Adapter lookup — keyed by the NIC Id, falling back to the name.
        // ---------------------------------------------------------------

        /// <summary>
        /// Finds the adapter in <paramref name="adapters"/> that corresponds to the user's current selection.
        /// Matches by <see cref="NetworkAdapterInfo.Id"/> first; falls back to the friendly
        /// <see cref="NetworkAdapterInfo.Name"/> when no Id was supplied or no adapter matched it.
        /// </summary>
        public static NetworkAdapterInfo? FindMatchingAdapter(
            IEnumerable<NetworkAdapterInfo> adapters,
            string? targetId,
            string? targetName)
        {
            // A null list yields null instead of throwing; the list may be enumerated twice, once
            // for each key.
            if (adapters == null) return null;

            string? normalizedId = targetId?.Trim();
            string? normalizedName = targetName?.Trim();

            // A blank or whitespace-only Id is skipped, and an Id that matches nothing falls
            // through to the name search, so either key alone can still find the adapter.
            if (!string.IsNullOrEmpty(normalizedId))
            {
                var byId = adapters.FirstOrDefault(a =>
                {
                    // An adapter with a null Id compares as empty and so never matches, because
                    // the target Id here is non-empty.
                    var id = (a.Id ?? "").Trim();
                    return string.Equals(id, normalizedId, StringComparison.OrdinalIgnoreCase);
                });
                if (byId != null) return byId;
            }

            if (!string.IsNullOrEmpty(normalizedName))
            {
                // When several adapters share a name, or an Id, the first in enumeration order
                // wins; null is returned when neither key is supplied.
                return adapters.FirstOrDefault(a =>
                {
                    var name = (a.Name ?? "").Trim();
                    return string.Equals(name, normalizedName, StringComparison.OrdinalIgnoreCase);
                });
            }

            return null;
        }

        // ---------------------------------------------------------------
        // Dirty tracking — compares current input values against a
        // baseline snapshot.
        // ---------------------------------------------------------------

        /// <summary>
        /// True when any of the five editable fields (IP, subnet, gateway, DNS1, DNS2) differ — case-insensitive,
        /// whitespace-trimmed — from the supplied baseline.
        /// </summary>
        public static bool HasUserEditedInputs(
            string? currentIp, string? currentSubnet, string? currentGateway, string? currentDns1, string? currentDns2,
            string? baselineIp, string? baselineSubnet, string? baselineGateway, string? baselineDns1, string? baselineDns2)
        {
            if (!string.Equals((currentIp ?? "").Trim(), (baselineIp ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.Equals((currentSubnet ?? "").Trim(), (baselineSubnet ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.Equals((currentGateway ?? "").Trim(), (baselineGateway ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.Equals((currentDns1 ?? "").Trim(), (baselineDns1 ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.Equals((currentDns2 ?? "").Trim(), (baselineDns2 ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The poller's overwrite decision. Returns false (do not touch the fields) when a preset is active or
        /// the user has unsaved edits pending; otherwise true (safe to overwrite with fresh data).
        /// </summary>
        public static bool ShouldOverwriteFields(bool hasUserEditedFields, bool isPresetSelected)
        {
            // Either flag alone blocks the overwrite, so swapping these two checks would not
            // change the result.
            if (isPresetSelected) return false;
            if (hasUserEditedFields) return false;
            return true;
        }

        // ---------------------------------------------------------------
        // Ping / TraceRoute predicted-target guard.
        // ---------------------------------------------------------------

        /// <summary>
        /// True when the diagnostics ping/traceroute target should be updated. Never while a preset is active;
        /// always after an adapter switch; otherwise only when the target is empty or still matches the
        /// last-predicted target.
        /// </summary>
        public static bool ShouldUpdateDiagnosticsTarget(
            string? currentTarget,
            string? previousPredictedTarget,
            bool isPresetActive,
            bool adapterSwitched = false)
        {
            // This check overrides adapterSwitched: while a preset is active, even an adapter
            // switch leaves the target alone.
            if (isPresetActive) return false;

            if (adapterSwitched) return true;

            var normalized = (currentTarget ?? "").Trim();

            // A blank target is always refilled.
            if (string.IsNullOrEmpty(normalized)) return true;

            if (!string.IsNullOrEmpty(previousPredictedTarget)
                && string.Equals(normalized, previousPredictedTarget.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false; // target was changed manually
        }
    }
}
