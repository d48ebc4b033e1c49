/*
 * Attached properties let each settings element carry its search text and a mode gate, and two
 * static predicates decide from those values whether the element is shown. Matches tests the typed
 * query against Keywords, and GateOpen looks up the Gate name by reflection on AppMode.
 */
using System;
using System.Linq;
using System.Windows;
using NetWorks.Helpers;

namespace NetWorks.Views
{
    /// <summary>
    /// Per-Settings-item metadata for the settings search box:
    /// <c>Keywords</c> is the search-matching text for the item, and
    /// <c>Gate</c> names an AppMode property that has to be true for the
    /// item to appear at all (empty = visible everywhere).
    /// </summary>
    public static class SettingsSearch
    {
        /// <summary>
        /// Defaults to an empty string, so an element without keywords matches only an empty or
        /// blank query.
        /// </summary>
        public static readonly DependencyProperty KeywordsProperty =
            DependencyProperty.RegisterAttached("Keywords", typeof(string), typeof(SettingsSearch),
                new PropertyMetadata(""));

        public static readonly DependencyProperty GateProperty =
            DependencyProperty.RegisterAttached("Gate", typeof(string), typeof(SettingsSearch),
                new PropertyMetadata(""));

        public static string GetKeywords(DependencyObject d) => (string)d.GetValue(KeywordsProperty);
        public static void SetKeywords(DependencyObject d, string value) => d.SetValue(KeywordsProperty, value);

        public static string GetGate(DependencyObject d) => (string)d.GetValue(GateProperty);
        public static void SetGate(DependencyObject d, string value) => d.SetValue(GateProperty, value);

        /// <summary>
        /// True when every whitespace-separated term in <paramref name="query"/>
        /// appears somewhere in <paramref name="keywords"/> (case-insensitive
        /// substring match, not word-boundary). An empty or null query has
        /// no term to fail on and so evaluates true.
        /// </summary>
        public static bool Matches(string? keywords, string query)
        {
            string hay = keywords ?? "";
            // A null separator array splits on any whitespace. For example, keywords "Dark theme
            // colors" with query "dark COL" give the terms dark and COL, both found, so the result
            // is true; "dark font" fails on font.
            return (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                        .All(t => hay.Contains(t, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when <paramref name="gate"/> is empty (no gate -- always
        /// shown), or names an AppMode property that's enabled. A gate name
        /// that doesn't resolve to a boolean AppMode property evaluates open.
        /// </summary>
        public static bool GateOpen(string gate)
        {
            if (string.IsNullOrWhiteSpace(gate))
            {
                return true;
            }
            var prop = typeof(AppMode).GetProperty(gate, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // A missing property gives null, and a non-bool value fails the type pattern, so both
            // return true; a bool property returns its own value, so false hides the item.
            return prop?.GetValue(null) is not bool open || open;
        }
    }
}
