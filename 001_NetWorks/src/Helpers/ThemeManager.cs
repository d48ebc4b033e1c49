/*
 * Switches the application between light and dark resources by replacing one merged dictionary in
 * the application's resources. SetTheme records the choice, points a new dictionary at the
 * matching XAML file, removes any merged dictionary whose source ends in either theme file name,
 * and adds the new one last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NetWorks.Helpers
{
    /// <summary>
    /// Manages application theme switching between Light and Dark modes
    /// </summary>
    public static class ThemeManager
    {
        public enum ThemeType
        {
            Light,
            Dark
        }

        /// <summary>
        /// Gets current active theme
        /// </summary>
        public static ThemeType CurrentTheme { get; private set; }

        /// <summary>
        /// Set application theme by changing resource dictionary
        /// </summary>
        public static void SetTheme(ThemeType theme)
        {
            try
            {
                // CurrentTheme changes before anything can fail, so it reports the requested theme
                // even when the swap is skipped or throws.
                CurrentTheme = theme;

                // Create resource dictionary for selected theme
                var themeResources = new ResourceDictionary();
                
                switch (theme)
                {
                    case ThemeType.Light:
                        // Assigning Source loads the dictionary at once, so a missing theme file
                        // throws here, the empty catch swallows it, and the old theme stays.
                        themeResources.Source = new Uri("Themes/LightTheme.xaml", UriKind.Relative);
                        break;
                    case ThemeType.Dark:
                        themeResources.Source = new Uri("Themes/DarkTheme.xaml", UriKind.Relative);
                        break;
                }

                // Get application resources
                var app = Application.Current;
                if (app == null)
                {
                    return;
                }

                // Remove old theme if present
                var existingThemes = app.Resources.MergedDictionaries;
                // Matching by file-name suffix, ignoring case, finds theme dictionaries however
                // their path was written. ToList copies the matches so the collection is not
                // changed while it is being enumerated.
                var toRemove = existingThemes
                    .Where(d => d.Source != null && 
                           (d.Source.OriginalString.EndsWith("DarkTheme.xaml", StringComparison.OrdinalIgnoreCase) || 
                            d.Source.OriginalString.EndsWith("LightTheme.xaml", StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                foreach (var theme_dict in toRemove)
                {
                    existingThemes.Remove(theme_dict);
                }

                // Add new theme
                existingThemes.Add(themeResources);
            }
            catch (Exception)
            {
            }
        }
    }
}
