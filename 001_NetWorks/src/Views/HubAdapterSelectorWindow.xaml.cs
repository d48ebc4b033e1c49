/*
 * Presents a modal choice of adapter, preferring wired ones. The constructor fills the message and
 * service address, then starts LoadAdapters, which fetches adapters asynchronously, filters them
 * and preselects the one matching IpEditorView.ActiveAdapter. Apply stores the choice in
 * SelectedAdapter and sets DialogResult true, while Cancel sets it false.
 */
using System;
using System.Linq;
using System.Windows;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views;

public partial class HubAdapterSelectorWindow : Window
{
    public NetworkAdapterInfo? SelectedAdapter { get; private set; }
    /// <summary>
    /// Passes an empty service address, so TxtServiceIp and ServiceIpToSet start blank.
    /// </summary>
    public HubAdapterSelectorWindow(string message) : this(message, "") { }

    private readonly NetworkAdapterService _network = new();
    public string ServiceIpToSet { get; private set; } = "";
    private readonly string _serviceIp;

    public HubAdapterSelectorWindow(string message, string defaultServiceIp)
    {
        InitializeComponent();
        TxtMessage.Text = message;
        _serviceIp = defaultServiceIp;
        ServiceIpToSet = defaultServiceIp;

        TxtServiceIp.Text = defaultServiceIp;
        // LoadAdapters is async void, so the constructor returns before the list arrives and load
        // errors are reported inside it rather than thrown here.
        LoadAdapters();
    }

    private async void LoadAdapters()
    {
        try
        {
            var list = await _network.GetAdaptersAsync();
            // The name and description checks also drop adapters of another Kind, such as one
            // named "WLAN 2".
            var ethernetOnly = list.Where(a =>
                a.Kind != AdapterKind.Wireless &&
                a.Kind != AdapterKind.VpnTunnel &&
                a.Kind != AdapterKind.P2p &&
                !a.Name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) &&
                !a.Name.Contains("Wireless", StringComparison.OrdinalIgnoreCase) &&
                !a.Name.Contains("WLAN", StringComparison.OrdinalIgnoreCase) &&
                !a.Description.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) &&
                !a.Description.Contains("Wireless", StringComparison.OrdinalIgnoreCase) &&
                !a.Description.Contains("WLAN", StringComparison.OrdinalIgnoreCase)).ToList();

            // If the filter removes every adapter, the full list is shown so a choice is still
            // possible.
            var adapters = ethernetOnly.Count > 0 ? ethernetOnly : list;
            ComboAdapters.ItemsSource = adapters;

            if (adapters.Count > 0)
            {
                var active = IpEditorView.ActiveAdapter;
                if (active != null)
                {
                    // Matching is by Name, so ActiveAdapter need not be one of these list objects;
                    // no match selects the first entry.
                    var match = adapters.FirstOrDefault(a => a.Name == active.Name);
                    if (match != null)
                        ComboAdapters.SelectedItem = match;
                    else
                        ComboAdapters.SelectedIndex = 0;
                }
                else
                    ComboAdapters.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            _ = LogService.Instance.WriteLogAsync($"HubAdapterSelectorWindow.LoadAdapters failed: {ex}", LogLevel.ERROR, false, null);
            Helpers.ThemedDialog.Show($"Failed to load network adapters: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        // SelectedItem is null until loading finishes or after a load failure, which keeps the
        // window open with a prompt.
        var selected = ComboAdapters.SelectedItem as NetworkAdapterInfo;
        if (selected != null)
        {
            SelectedAdapter = selected;
            DialogResult = true;
            Close();
        }
        else
            Helpers.ThemedDialog.Show("Please select a network adapter first.", "Adapter Required", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
