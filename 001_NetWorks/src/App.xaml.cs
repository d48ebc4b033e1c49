/*
 * Starts NetWorks: reads --diag (DEBUG lines then reach the log file), loads the settings, applies
 * the theme, registers the tooltip switch, removes firewall rules a previous run left behind,
 * shows the main window and re-checks the stored licences in the background. On exit it stops the
 * DHCP server and the file server and writes the settings out.
 */
using System;
using System.Linq;
using System.Windows;
using NetWorks.Helpers;
using NetWorks.Services;
using NetWorks.Services.FileServer;
using NetWorks.Services.MicroDhcp;

namespace NetWorks;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LogService.DiagnosticMode = e.Args.Any(a => string.Equals(a, "--diag", StringComparison.OrdinalIgnoreCase));

        SettingsManager.Load();
        // The theme comes first: the message boxes look their brushes up in it.
        ThemeManager.SetTheme(SettingsManager.Current.IsDarkMode ? ThemeManager.ThemeType.Dark : ThemeManager.ThemeType.Light);
        if (SettingsManager.LastLoadFailed)
            ThemedMessageBox.Show(SettingsManager.LastLoadNote, "NetWorks Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        TooltipPolicy.Register();
        WindowsFirewallScope.CleanUpOrphans();
        FileServerFirewallScope.CleanUpOrphans();

        DispatcherUnhandledException += (s, args) =>
        {
            _ = LogService.Instance.WriteLogAsync("Unhandled error: " + args.Exception, LogLevel.ERROR);
            ThemedMessageBox.Show(args.Exception.Message, "NetWorks Error", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        _ = LogService.Instance.WriteLogAsync(LogService.DiagnosticMode ? "NetWorks started in diagnostic mode." : "NetWorks started.", LogLevel.INFO);

        // Revocation and expiry are only noticed by a successful check against the licence server.
        if (LemonSqueezyLicenseService.HasStoredLicense())
            _ = LemonSqueezyLicenseService.ValidateAsync();
        if (PortableAddonLicenseService.HasStoredLicense())
            _ = PortableAddonLicenseService.ValidateAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        MicroDhcpService.ShutdownIfRunning("Application exit");
        // Stopping the file server removes its temporary firewall rules.
        if (FileServerService.Instance.IsRunning)
            FileServerService.Instance.DisarmAsync("Application exit").Wait(3000);
        SettingsManager.Flush();
        base.OnExit(e);
    }
}
