/*
 * The tray icon's menu, built in code: the presets marked for the tray (custom ones capped at
 * LicenseManager.FreeTrayCustomPresetLimit for free users), then Open and Exit. Choosing a preset
 * announces it through PresetService.NotifyPresetApplied, and the IP editor applies it to the
 * active adapter. The window closes when it loses focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;
using NetWorks.Services;

namespace NetWorks.Views;

public class TrayContextMenuWindow : Window
{
    private readonly StackPanel _items = new() { Margin = new Thickness(4) };

    public TrayContextMenuWindow()
    {
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "NetWorks";
        SetResourceReference(BackgroundProperty, "BrushWindowBackground");
        SetResourceReference(ForegroundProperty, "BrushTextPrimary");
        Content = _items;
        Deactivated += (_, _) => Close();
    }

    /// <summary>The tray presets in list order; a free licence keeps only the first custom ones up to the limit.</summary>
    public static List<PresetItem> QuickPresets(IEnumerable<PresetItem> all, bool isPro)
    {
        var result = new List<PresetItem>();
        int custom = 0;
        foreach (var p in all.Where(p => !p.IsSeparator && p.ShowInTrayQuickPresets))
        {
            if (p.PresetType != "Default" && !isPro && ++custom > LicenseManager.FreeTrayCustomPresetLimit) continue;
            result.Add(p);
        }
        return result;
    }

    public async void ShowNearCursor()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        Left = cursor.X - 220;
        Top = cursor.Y - 40;
        Show();
        Activate();

        List<PresetItem> presets;
        try { presets = QuickPresets(await new PresetService().LoadPresetsAsync(), LicenseManager.IsPro); }
        catch { presets = new List<PresetItem>(); }

        _items.Children.Clear();
        _items.Children.Add(new TextBlock { Text = "Quick presets", FontWeight = FontWeights.SemiBold, Margin = new Thickness(4) });
        if (presets.Count == 0)
            _items.Children.Add(new TextBlock { Text = "(none marked for the tray)", Margin = new Thickness(4) });
        foreach (var preset in presets)
        {
            var item = preset;
            AddButton($"{item.Name}  {item.IpAddress}", () => PresetService.NotifyPresetApplied(item));
        }
        _items.Children.Add(new Separator());
        AddButton("Open NetWorks", AppNavigation.RestoreMainWindow);
        AddButton("Exit", () => MainWindow.Instance?.ExitApplication());
        Top = Math.Max(0, cursor.Y - ActualHeight);
    }

    private void AddButton(string text, Action action)
    {
        var button = new Button { Content = text, Margin = new Thickness(2), Padding = new Thickness(8, 3, 8, 3), HorizontalContentAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) =>
        {
            Close();
            action();
        };
        _items.Children.Add(button);
    }
}
