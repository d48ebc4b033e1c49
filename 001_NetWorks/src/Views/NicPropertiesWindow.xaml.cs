/*
 * Shows one adapter's bindings as checkboxes and writes back only the ones whose state differs
 * from the live system. Loading and applying both disable Apply and raise the main window's busy
 * indicator until they finish. Applying re-reads live state, snapshots it when the edited list
 * would change anything, sets each differing binding one at a time while counting successes and
 * failures, and then reloads the list from the system.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NetWorks.Models;
using NetWorks.Services;

#nullable disable

namespace NetWorks.Views;

/// <summary>
/// Per-adapter binding manager (the NetWorks counterpart to Windows' "NIC
/// Properties" adapter dialog): lets the user switch individual protocol/
/// service bindings on or off for one adapter. Reads the live binding state
/// from <see cref="NetworkAdapterService.GetAdapterBindingsAsync"/>, and writes
/// individual changes back via
/// <see cref="NetworkAdapterService.SetAdapterBindingAsync"/>.
/// </summary>
public partial class NicPropertiesWindow : Window
{
    /// <summary>
    /// Key for every service call and for the snapshot, so all reads and writes target this one
    /// adapter.
    /// </summary>
    private readonly string _adapterName;
    private readonly NetworkAdapterService _networkService = new();
    /// <summary>
    /// The checkbox template binds Enabled two-way, so user toggles edit these items directly.
    /// Clear and Add keep the same instance, so the ItemsSource set in the constructor stays valid.
    /// </summary>
    private readonly ObservableCollection<NicBindingInfo> _bindings = new();

    public NicPropertiesWindow(string adapterName)
    {
        InitializeComponent();
        _adapterName = adapterName;
        TxtAdapterName.Text = adapterName;
        ListBindings.ItemsSource = _bindings;
        // The scan runs on Loaded rather than in the constructor, so the window can appear before
        // the asynchronous read completes.
        Loaded += NicPropertiesWindow_Loaded;
    }

    private async void NicPropertiesWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadBindingsAsync();
    }

    private void Window_DragOnly(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private async Task LoadBindingsAsync()
    {
        SetStatus("");
        BtnApply.IsEnabled = false;
        MainWindow.Instance?.SetBusy(true, "Scanning NICs...");

        try
        {
            var bindings = await _networkService.GetAdapterBindingsAsync(_adapterName);
            _bindings.Clear();
            // Sorting by DisplayName keeps the row order stable across reloads.
            foreach (var binding in bindings.OrderBy(b => b.DisplayName))
            {
                _bindings.Add(binding);
            }

            // A read that returns nothing without throwing still shows the administrator hint.
            if (_bindings.Count == 0)
            {
                SetStatus("Couldn't read this adapter's bindings. Make sure NetWorks is running as Administrator.");
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Failed to load NIC properties: {ex.Message}");
            _ = LogService.Instance.WriteLogAsync($"NicPropertiesWindow load failed: {ex}", LogLevel.ERROR);
        }
        finally
        {
            // Apply is re-enabled even after a failed load, so the user can try again.
            BtnApply.IsEnabled = true;
            MainWindow.Instance?.SetBusy(false);
        }
    }

    private async void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        BtnApply.IsEnabled = false;
        BtnApply.Content = "Applying...";
        SetStatus("");
        MainWindow.Instance?.SetBusy(true, "Applying NIC changes...");

        try
        {
            // Re-read live state first so we only act on bindings the user
            // actually toggled away from their current (possibly since
            // changed externally) value.
            var current = await _networkService.GetAdapterBindingsAsync(_adapterName);
            int changed = 0, failed = 0;

            // The snapshot is taken from the live state before any binding is set, and only when
            // WouldChangeBindings returns true.
            if (AdapterSnapshotService.WouldChangeBindings(current, _bindings))
            {
                AdapterSnapshotService.Default.CaptureBindingsBeforeChange(
                    _adapterName, "NIC Properties", current);
            }

            foreach (var binding in _bindings)
            {
                // Matching is by ComponentId, ignoring case. A binding missing from the live list
                // is skipped, as is one whose checkbox equals the live value. For example, live
                // true and unchecked leads to a set call with false, while live true and checked
                // is skipped.
                var original = current.FirstOrDefault(c =>
                    c.ComponentId.Equals(binding.ComponentId, StringComparison.OrdinalIgnoreCase));
                if (original is null || original.Enabled == binding.Enabled)
                {
                    continue;
                }

                var result = await _networkService.SetAdapterBindingAsync(
                    _adapterName, binding.ComponentId, binding.Enabled);
                // A null result counts as a failure.
                if (result != null && (bool)result.Success)
                {
                    changed++;
                }
                else
                {
                    failed++;
                    LogService.Instance.WriteLogAsync(
                        $"NIC Properties: failed to {(binding.Enabled ? "enable" : "disable")} '{binding.DisplayName}' on '{_adapterName}'.",
                        LogLevel.WARNING);
                }
            }

            // Reloading refreshes the checkboxes from the system, so any binding that failed to
            // change shows its real state again. It runs before the report below because it
            // clears the status line.
            await LoadBindingsAsync();

            // For example, three toggles with one failure report "Applied 2 change(s), but 1
            // failed". The notification appears only when nothing failed and at least one change
            // succeeded, and zero changes shows neither message.
            if (failed > 0)
            {
                SetStatus(
                    $"Applied {changed} change(s), but {failed} failed -- this usually means NetWorks needs to be running as Administrator.");
            }
            else if (changed > 0)
            {
                NotificationService.Instance.Show(
                    "NIC Properties Updated",
                    $"Applied {changed} change(s) on '{_adapterName}'.",
                    NotificationType.Success,
                    () => AppNavigation.NavigateTo("IP"));
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Failed to apply changes: {ex.Message}");
            _ = LogService.Instance.WriteLogAsync($"NicPropertiesWindow apply failed: {ex}", LogLevel.ERROR);
        }
        finally
        {
            BtnApply.IsEnabled = true;
            BtnApply.Content = "Apply Changes";
            MainWindow.Instance?.SetBusy(false);
        }
    }

    private void SetStatus(string message)
    {
        TxtStatus.Text = message;
        // An empty message collapses the status row, so it takes no space.
        TxtStatus.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
