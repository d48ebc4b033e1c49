/*
 * Drives the settings screen: the selected category decides which tagged section panel shows,
 * while a non-empty search term shows every section and keeps only settings with a matching
 * keyword piece. ApplyFilter recomputes all of this visibility; it runs on load, mode changes,
 * typing, clearing and category changes. The chosen category sits in a static field, so it
 * outlives this view instance. While searching, the list selection is cleared, and the remembered
 * category is reselected once the box empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;
using NetWorks.ViewModels;

namespace NetWorks.Views;

// Code-behind for the Settings console. Owns the view-level behaviours the other panes don't
// need: category navigation (which section is shown) and the toolbar search box (keyword filtering).
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();

        Loaded += (s, e) =>
        {
            ThemeProBadge.Visibility = LicenseManager.IsPro ? Visibility.Collapsed : Visibility.Visible;
            SelectCategory(_selectedCategory);
            // Removing before adding keeps repeated Loaded events from subscribing ApplyFilter
            // twice.
            AppMode.ModeChanged -= ApplyFilter;
            AppMode.ModeChanged += ApplyFilter;
            ApplyFilter();
        };

        Unloaded += (s, e) =>
        {
            // Stops mode changes from running the filter on a view that is no longer loaded.
            AppMode.ModeChanged -= ApplyFilter;
        };

        IsVisibleChanged += (s, e) =>
        {
            if (e.NewValue is bool visible && visible)
                (DataContext as SettingsViewModel)?.RefreshKnownScanDevices();
        };
    }

    // ── Settings navigation ────────────────────────────────────────────────────────────

    private static string _selectedCategory = "General";

    private void SelectCategory(string key)
    {
        foreach (ListBoxItem item in CategoryList.Items.OfType<ListBoxItem>())
        {
            if ((string?)item.Tag == key)
            {
                // Setting SelectedItem raises SelectionChanged, which stores the key and reapplies
                // the filter.
                CategoryList.SelectedItem = item;
                return;
            }
        }
        // An unknown key falls back to the first category.
        CategoryList.SelectedIndex = 0;
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryList.SelectedItem is ListBoxItem item && item.Tag is string key)
        {
            _selectedCategory = key;
            ApplyFilter();
        }
    }

    private void TxtSettingsSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        BtnClearSearch.Visibility = string.IsNullOrEmpty(TxtSettingsSearch.Text) ? Visibility.Collapsed : Visibility.Visible;
        ApplyFilter();
    }

    private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Clear raises TextChanged, which hides this button again and reapplies the filter.
        TxtSettingsSearch.Clear();
        TxtSettingsSearch.Focus();
    }

    /// <summary>Walk a logical subtree top-down, yielding every framework element.</summary>
    private static IEnumerable<FrameworkElement> Descendants(DependencyObject root)
    {
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is FrameworkElement fe)
                yield return fe;
            foreach (FrameworkElement d in Descendants(child))
                yield return d;
        }
    }

    private void ApplyFilter()
    {
        // Named elements are null until InitializeComponent has connected them, so an event raised
        // earlier stops here.
        if (SectionsHost is null)
            return;

        string term = (TxtSettingsSearch?.Text ?? "").Trim();
        bool searching = term.Length > 0;
        bool any = false;

        // NoResultsText is not a Panel, so it is left alone here.
        foreach (Panel panel in SectionsHost.Children.OfType<Panel>())
        {
            bool inCategory = (string?)panel.Tag == _selectedCategory;
            panel.Visibility = searching || inCategory ? Visibility.Visible : Visibility.Collapsed;

            foreach (FrameworkElement item in panel.Children.OfType<FrameworkElement>())
            {
                // A closed gate on the item hides every keyword piece inside it, whatever the
                // term.
                bool itemOpen = SettingsSearch.GateOpen(SettingsSearch.GetGate(item));

                bool itemMatch = false;
                // An item with no keyword pieces never matches and stays collapsed.
                foreach (FrameworkElement piece in Descendants(item).Where(d => !string.IsNullOrEmpty(SettingsSearch.GetKeywords(d))))
                {
                    bool match = itemOpen
                        && SettingsSearch.GateOpen(SettingsSearch.GetGate(piece))
                        && SettingsSearch.Matches(SettingsSearch.GetKeywords(piece), term);
                    piece.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                    itemMatch |= match;
                }

                item.Visibility = itemMatch ? Visibility.Visible : Visibility.Collapsed;
                // During a search every panel is visible, so any item match counts toward hiding
                // NoResultsText.
                any |= itemMatch && panel.Visibility == Visibility.Visible;
            }
        }

        NoResultsText.Visibility = searching && !any ? Visibility.Visible : Visibility.Collapsed;

        // The -1 selection fires SelectionChanged with no item; the handler ignores it, so
        // _selectedCategory keeps the last real choice for the reselect below.
        if (searching && CategoryList.SelectedItem is not null)
            CategoryList.SelectedIndex = -1;
        else if (!searching && CategoryList.SelectedItem is null)
            SelectCategory(_selectedCategory);
    }
}
