/*
 * Code-behind for the hub list, where every button handler reads the clicked HubDefinition from
 * the button's DataContext, so each tile or row acts on its own hub. Install and delete change the
 * saved InstalledHubIds setting for system hubs, or delete a JSON file for custom hubs, and then
 * rebuild the list through RefreshHubsList, which refills the HubsViewModel's Hubs collection from
 * HubRegistryService. Launch checks the license first. For hubs with a service IP it then parses
 * the address, asks for an adapter, checks that no other hub holds it, applies the address if it
 * is missing and claims the adapter in HubSessionRegistry, before MainWindow opens the hub's
 * screen. Edit and create both open the custom hub designer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views;

public partial class HubsView : UserControl
{
    public HubsView()
    {
        InitializeComponent();
        
        // Refresh list on load
        Loaded += (s, e) =>
        {
            RefreshHubsList();
        };
        // The page stays loaded while hidden, so the list is also rebuilt each time it is shown
        // (a hub saved in the designer then appears).
        IsVisibleChanged += (s, e) => { if (IsVisible) RefreshHubsList(); };
    }

    /// <summary>
    /// async void is required for a Click handler, so the whole body sits in one try/catch: an
    /// exception after an await would otherwise escape to the dispatcher instead of becoming an
    /// error dialog.
    /// </summary>
    private async void BtnLaunch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button btn && btn.DataContext is HubDefinition hub)
            {
                // Free users are blocked only when the hub needs Pro and offers no free preview;
                // licensed users and preview hubs pass straight through.
                if (!Helpers.LicenseManager.IsPro && hub.IsProRequired && !hub.AllowFreePreview)
                {
                    Helpers.LicenseManager.ShowUpgradePrompt("Premium & Custom Service Hubs");
                    return;
                }

                // Configure the local adapter if the hub requires a service IP
                var serviceIp = hub.ServiceIp;
                // Hubs without a service IP skip all adapter work and go straight to activation
                // below.
                if (!string.IsNullOrEmpty(serviceIp))
                {
                    serviceIp = serviceIp.Trim();
                    var subnetMask = "255.255.255.0";
                    var gateway = "";

                    // Handle CIDR formats
                    if (serviceIp.Contains("/"))
                    {
                        var parts = serviceIp.Split('/');
                        serviceIp = parts[0].Trim();
                        if (parts.Length > 1)
                        {
                            var cidr = parts[1].Trim();
                            if (cidr == "24") subnetMask = "255.255.255.0";
                            else if (cidr == "16") subnetMask = "255.255.0.0";
                            else if (cidr == "8") subnetMask = "255.0.0.0";
                            else if (cidr.Contains(".")) subnetMask = cidr;
                            else if (int.TryParse(cidr, out var prefix)) subnetMask = Helpers.NetworkManager.CidrToSubnetMask(prefix);
                        }
                        if (parts.Length > 2)
                        {
                            gateway = parts[2].Trim();
                        }
                    }

                    var win = Window.GetWindow(this);
                    // The stripped address, without prefix or gateway, is both shown in the prompt
                    // and passed to the selector.
                    var selectorWin = new HubAdapterSelectorWindow(
                        $"To communicate with the target device, your local network adapter must be configured with a service IP ({serviceIp}).\n\nPlease select the network adapter connected to the service port:",
                        serviceIp)
                    {
                        Owner = win
                    };

                    bool? result = selectorWin.ShowDialog();
                    // A cancelled dialog or no selected adapter ends the launch at the else
                    // branch, before anything is claimed or changed.
                    if (result == true && selectorWin.SelectedAdapter != null)
                    {
                        var activeAdapter = selectorWin.SelectedAdapter;
                        IpEditorView.ActiveAdapter = activeAdapter;

                        // Confirm if the adapter is already in use by another hub
                        if (!HubSessionRegistry.ConfirmIfInUse(activeAdapter.Name, hub.Name))
                        {
                            return;
                        }

                        // Ensure adapter is configured with the required service IP
                        var currentAdapters = NetWorks.Helpers.NetworkManager.GetAdapters();
                        // The comparison is an exact string match on both the adapter name and its
                        // IPv4 value. An adapter that already carries the address is not
                        // reconfigured, only re-read in the else branch.
                        if (!currentAdapters.Any(a => a.Name == activeAdapter.Name && a.IPv4 == serviceIp))
                        {
                            var netService = new NetworkAdapterService();
                            var applyResult = await netService.SetStaticIpAsync(activeAdapter.Name, serviceIp, subnetMask, gateway);
                            if (applyResult.Success)
                            {
                                NetWorks.Services.NotificationService.Instance.Show(
                                    "IP Applied", 
                                    $"Set static IP {serviceIp} on '{activeAdapter.Name}'.", 
                                    NetWorks.Models.NotificationType.Success,
                                    () => {
                                        NetWorks.Services.AppNavigation.NavigateTo("Hubs");
                                    });
                                
                                // Re-reading the adapters after the change gives IpEditorView the
                                // adapter's new state. If the name is no longer found, the object
                                // from the selector is kept.
                                var adapters = await netService.GetAdaptersAsync();
                                var updated = adapters.FirstOrDefault(a => a.Name == activeAdapter.Name);
                                if (updated != null) IpEditorView.ActiveAdapter = updated;
                            }
                            else
                            {
                                // The Error text is preferred. Output is shown only when Error is
                                // null, empty or whitespace.
                                string errMsg = !string.IsNullOrWhiteSpace(applyResult.Error) ? applyResult.Error : applyResult.Output;
                                Helpers.ThemedDialog.Show($"Failed to apply IP: {errMsg}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                // Returning here means a failed address change never reaches
                                // Claim, so the adapter is not recorded as held by this hub.
                                return;
                            }
                        }
                        else
                        {
                            // Already configured, refresh the active adapter
                            var netService = new NetworkAdapterService();
                            var adapters = await netService.GetAdaptersAsync();
                            var updated = adapters.FirstOrDefault(a => a.Name == activeAdapter.Name);
                            if (updated != null) IpEditorView.ActiveAdapter = updated;
                        }

                        // The claim is recorded only after the adapter has the service address,
                        // whether it was just applied or already present.
                        HubSessionRegistry.Claim(activeAdapter.Name, hub.Name);
                    }
                    else
                    {
                        return; // Cancelled
                    }

                    // Hub ids without a mapping here leave the diagnostics target on the loopback
                    // address. This assignment runs only for hubs that went through the service-IP
                    // step.
                    var targetIp = "127.0.0.1";
                    if (hub.Id == "dell.ecs")
                    {
                        targetIp = "192.168.219.1";
                    }
                    else if (hub.Id == "dell.unity")
                    {
                        targetIp = "128.221.1.252";
                    }
                    else if (hub.Id == "dell.powerstore")
                    {
                        targetIp = "128.221.1.250";
                    }
                    else if (hub.Id == "hpe.synergy")
                    {
                        targetIp = "192.168.10.1";
                    }
                    NetworkDiagnosticsView.CurrentTarget = targetIp;

                    // MainWindow.Instance may be null, in which case the views are not refreshed
                    // and no hub screen is opened below.
                    if (MainWindow.Instance != null)
                    {
                        MainWindow.Instance.RefreshAllViews(false);
                    }
                }

                // Launch dispatches on the hub id. Any id not listed, including every custom hub,
                // goes to the custom hub runner with that id.
                if (MainWindow.Instance != null)
                {
                    if (hub.Id == "dell.ecs")
                    {
                        MainWindow.Instance.ActivateEcsHub();
                    }
                    else if (hub.Id == "dell.unity")
                    {
                        MainWindow.Instance.ActivateUnityHub();
                    }
                    else if (hub.Id == "dell.powerstore")
                    {
                        MainWindow.Instance.ActivatePowerStoreHub();
                    }
                    else if (hub.Id == "dell.powermax")
                    {
                        MainWindow.Instance.ActivatePowerMaxHub();
                    }
                    else if (hub.Id == "hpe.xp")
                    {
                        MainWindow.Instance.ActivateHpeXpHub();
                    }
                    else if (hub.Id == "hpe.synergy")
                    {
                        MainWindow.Instance.ActivateHpeSynergyHub();
                    }
                    else if (hub.Id == "dell.sanitization")
                    {
                        MainWindow.Instance.ActivateSanitizationHub();
                    }
                    else if (hub.Id == "multi.hpcai")
                    {
                        MainWindow.Instance.ActivateHpcAiHub();
                    }
                    else
                    {
                        MainWindow.Instance.ActivateCustomHubRunner(hub.Id);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The log write is discarded rather than awaited, so the error dialog appears without
            // waiting for the log.
            _ = LogService.Instance.WriteLogAsync($"BtnLaunch_Click failed: {ex}", LogLevel.ERROR);
            Helpers.ThemedDialog.Show($"Failed to launch hub: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation text differs because system hubs can be reinstalled later, while a
        // custom hub's file is removed.
        if (sender is Button btn && btn.DataContext is HubDefinition hub)
        {
            var result = Helpers.ThemedDialog.Show(
                hub.IsSystemHub 
                    ? $"Are you sure you want to delete {hub.Name}? You can reinstall it at any time."
                    : $"Are you sure you want to permanently delete custom connection hub '{hub.Name}'?", 
                "Delete Hub", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                if (hub.IsSystemHub)
                {
                    // A system hub is only taken out of the saved install list. Its definition
                    // stays in the registry, so after the refresh it reappears with its Install
                    // button.
                    Helpers.SettingsManager.Current.InstalledHubIds.Remove(hub.Id);
                    Helpers.SettingsManager.Save();
                    hub.IsInstalled = false;
                    
                    // For the ids listed, the main view model's active flag for that hub is
                    // cleared. If that hub's screen is the current view, navigation returns to
                    // "Hubs" so a removed hub's screen does not stay open.
                    var main = MainWindow.Instance?.DataContext as NetWorks.ViewModels.MainViewModel;
                    if (main != null)
                    {
                        if (hub.Id == "dell.ecs") main.IsEcsHubActive = false;
                        else if (hub.Id == "dell.unity") main.IsUnityHubActive = false;
                        else if (hub.Id == "dell.powerstore") main.IsPowerStoreHubActive = false;
                        else if (hub.Id == "dell.powermax") main.IsPowerMaxHubActive = false;
                        else if (hub.Id == "hpe.xp") main.IsHpeXpHubActive = false;
                        else if (hub.Id == "hpe.synergy") main.IsHpeSynergyHubActive = false;
                        
                        if (main.CurrentViewName == "UnityHub" && hub.Id == "dell.unity")
                        {
                            main.NavigateCommand.Execute("Hubs");
                        }
                        else if (main.CurrentViewName == "EcsHub" && hub.Id == "dell.ecs")
                        {
                            main.NavigateCommand.Execute("Hubs");
                        }
                        else if (main.CurrentViewName == "PowerStoreHub" && hub.Id == "dell.powerstore")
                        {
                            main.NavigateCommand.Execute("Hubs");
                        }
                        else if (main.CurrentViewName == "PowerMaxHub" && hub.Id == "dell.powermax")
                        {
                            main.NavigateCommand.Execute("Hubs");
                        }
                        else if (main.CurrentViewName == "HpeXpHub" && hub.Id == "hpe.xp")
                        {
                            main.NavigateCommand.Execute("Hubs");
                        }
                        else if (main.CurrentViewName == "HpeSynergyHub" && hub.Id == "hpe.synergy")
                        {
                            main.NavigateCommand.Execute("Hubs");
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Custom hubs are stored as <Id>.json under the NetWorks\Hubs folder in
                        // the roaming application data directory. The existence check skips a
                        // missing file without treating it as an error.
                        var hubFile = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "NetWorks", "Hubs", hub.Id + ".json");
                        if (System.IO.File.Exists(hubFile))
                        {
                            System.IO.File.Delete(hubFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed delete shows only a warning, and execution continues to the
                        // refresh and the notification below.
                        Helpers.ThemedDialog.Show($"Failed to delete file: {ex.Message}", "Delete Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // The list is rebuilt after both kinds of deletion, so the tiles reflect the saved
                // settings and the files on disk.
                RefreshHubsList();
                NetWorks.Services.NotificationService.Instance.Show(
                    "Hub Deleted", 
                    $"{hub.Name} has been removed.", 
                    NetWorks.Models.NotificationType.Success,
                    () => {
                        NetWorks.Services.AppNavigation.NavigateTo("Hubs");
                    });
            }
        }
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is HubDefinition hub)
        {
            // The Contains check keeps InstalledHubIds free of duplicates when Install is clicked
            // for a hub that is already recorded.
            if (!Helpers.SettingsManager.Current.InstalledHubIds.Contains(hub.Id))
            {
                Helpers.SettingsManager.Current.InstalledHubIds.Add(hub.Id);
                Helpers.SettingsManager.Save();
            }
            // The clicked object is updated at once, although RefreshHubsList then replaces it
            // with a fresh instance from the registry.
            hub.IsInstalled = true;
            RefreshHubsList();
            NetWorks.Services.NotificationService.Instance.Show(
                "Hub Installed", 
                $"{hub.Name} is now ready to use.", 
                NetWorks.Models.NotificationType.Success,
                () => {
                    NetWorks.Services.AppNavigation.NavigateTo("Hubs");
                });
        }
    }

    /// <summary>
    /// The method does nothing unless the DataContext is a HubsViewModel. Clearing the collection
    /// and adding the hubs back keeps the same Hubs collection that the ItemsControl binds to.
    /// </summary>
    private void RefreshHubsList()
    {
        if (DataContext is NetWorks.ViewModels.HubsViewModel vm)
        {
            vm.Hubs.Clear();
            var available = new HubRegistryService().GetAllHubs();
            foreach (var h in available)
            {
                vm.Hubs.Add(h);
            }
        }
    }

    private void BtnCreateCustomHub_Click(object sender, RoutedEventArgs e)
    {
        // Passing null instead of a hub id opens the designer without loading an existing hub,
        // unlike the edit handler.
        MainWindow.Instance?.ActivateCustomHubDesigner(null);
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is HubDefinition hub)
        {
            // System hubs are refused here as well as through EditButtonStyle, which hides their
            // Edit button.
            if (!hub.IsSystemHub)
            {
                MainWindow.Instance?.ActivateCustomHubDesigner(hub.Id);
            }
        }
    }
}
