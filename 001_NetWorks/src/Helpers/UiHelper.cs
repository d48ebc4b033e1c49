/*
 * Small view helpers shared by several pages: font scaling of a subtree, readable enum names,
 * horizontal scrolling with the mouse wheel, and the hub pages' terminal row height, which is
 * fitted to the free space once and then remembered per hub in AppSettings.HubTerminalPaneHeights.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace NetWorks.Helpers;

public static class UiHelper
{
    private const double MinTerminalRowHeight = 120;

    // Each element's own font size before the first scaling, so scaling again does not compound.
    private static readonly ConditionalWeakTable<DependencyObject, object> BaseFontSizes = new();

    /// <summary>Sets the font size of every control and text block below root to its original size times ratio.</summary>
    public static void ScaleFontSizes(DependencyObject root, double ratio)
    {
        // Every original size is read before any is set, so an inherited size is never scaled twice.
        var elements = new List<DependencyObject>();
        Collect(root, elements);
        foreach (var element in elements)
            BaseFontSizes.GetValue(element, e => e.GetValue(TextElement.FontSizeProperty));
        foreach (var element in elements)
            element.SetValue(TextElement.FontSizeProperty, (double)BaseFontSizes.GetValue(element, e => e.GetValue(TextElement.FontSizeProperty)) * ratio);
    }

    private static void Collect(DependencyObject parent, List<DependencyObject> elements)
    {
        if (parent == null) return;
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Control or TextBlock) elements.Add(child);
            Collect(child, elements);
        }
    }

    /// <summary>"TimedOut" becomes "Timed Out".</summary>
    public static string SpaceOutPascalCase(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new StringBuilder(text.Length + 8);
        for (int i = 0; i < text.Length; i++)
        {
            if (i > 0 && char.IsUpper(text[i]) && !char.IsUpper(text[i - 1])) sb.Append(' ');
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>Turns the mouse wheel into horizontal scrolling of the ScrollViewer that raised it.</summary>
    public static void HandleHorizontalScroll(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer) return;
        viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>Gives the terminal row its saved height, or else the space left below the page's content.</summary>
    public static void FitTerminalRowToAvailableSpace(string key, ScrollViewer content, RowDefinition terminalRow)
    {
        if (terminalRow == null) return;
        if (SettingsManager.Current.HubTerminalPaneHeights.TryGetValue(key, out var saved) && saved >= MinTerminalRowHeight)
        {
            terminalRow.Height = new GridLength(saved);
            return;
        }
        if (content == null) return;
        double free = content.ViewportHeight - content.ExtentHeight + terminalRow.ActualHeight;
        terminalRow.Height = new GridLength(Math.Max(MinTerminalRowHeight, free));
    }

    public static void SaveTerminalPaneHeightFromDrag(string key, double height)
    {
        if (height < MinTerminalRowHeight) return;
        SettingsManager.Current.HubTerminalPaneHeights[key] = height;
        SettingsManager.Save();
    }
}
