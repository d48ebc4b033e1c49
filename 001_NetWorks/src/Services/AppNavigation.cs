/*
 * Page navigation for code that has no reference to the main window: switches MainWindow's page,
 * selects a terminal tab, or brings the window back from the tray or taskbar. Safe to call from
 * any thread.
 */
using System;
using System.Windows;
using NetWorks.ViewModels;

namespace NetWorks.Services;

public static class AppNavigation
{
    public static void NavigateTo(string viewName) =>
        OnUi(() => MainViewModel.Instance?.NavigateCommand.Execute(viewName));

    /// <summary>Shows the Terminal page with the tab titled "{prefix}: {target}" selected.</summary>
    public static void NavigateToTerminalTab(string target, string prefix) =>
        OnUi(() => MainWindow.Instance?.SelectTerminalTab($"{prefix}: {target}"));

    public static void RestoreMainWindow() => OnUi(() =>
    {
        var window = MainWindow.Instance;
        if (window == null) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    });

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
