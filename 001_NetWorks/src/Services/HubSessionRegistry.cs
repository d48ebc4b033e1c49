/*
 * Remembers, for the life of the process, which hub holds each network adapter it configured.
 * A hub may release only its own claim, so closing one hub never frees an adapter another hub took
 * over. ConfirmIfInUse asks before a hub takes an adapter another hub holds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using NetWorks.Helpers;

namespace NetWorks.Services
{
    public static class HubSessionRegistry
    {
        private static readonly Dictionary<string, string> _claims = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new();

        /// <summary>The hub that holds the adapter, or null.</summary>
        public static string? HolderOf(string adapterName)
        {
            lock (_lock)
            {
                return _claims.TryGetValue(adapterName, out var hub) ? hub : null;
            }
        }

        /// <summary>True when the adapter is free, held by this hub, or the user agrees to take it over.</summary>
        public static bool ConfirmIfInUse(string adapterName, string hubName)
        {
            var holder = HolderOf(adapterName);
            if (holder == null || holder == hubName) return true;
            var answer = ThemedDialog.Show(
                $"The adapter '{adapterName}' is in use by {holder}. Reconfiguring it for {hubName} will interrupt that session.\n\nContinue?",
                "Adapter In Use", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            return answer == MessageBoxResult.Yes;
        }

        public static void Claim(string adapterName, string hubName)
        {
            lock (_lock)
            {
                _claims[adapterName] = hubName;
            }
        }

        public static void Release(string adapterName, string hubName)
        {
            lock (_lock)
            {
                if (_claims.TryGetValue(adapterName, out var holder) && holder == hubName)
                {
                    _claims.Remove(adapterName);
                }
            }
        }
    }
}
