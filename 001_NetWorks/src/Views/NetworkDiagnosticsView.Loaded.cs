/*
 * Handles the diagnostics control's Loaded event. It registers the view with the main window,
 * routes three output events to one handler and two preset events to another, and fills the
 * browser list. It then applies any pending reset and the last selected preset, builds the graph
 * palette once, and restores the saved target fields or predicts a target from the adapter.
 * Exceptions in these steps are logged, not thrown, and the graph resize hook and first redraw run
 * regardless.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NetWorks.Services;

namespace NetWorks.Views
{
    /// <summary>
    /// Interaction logic for NetworkDiagnosticsView.xaml
    /// </summary>
    public partial class NetworkDiagnosticsView : UserControl
    {
        private async void NetworkDiagnosticsView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MainWindow.Instance != null)
                {
                    MainWindow.Instance.DiagnosticsView = this;
                }

                // Subscribe to live output and preset events
                DiagnosticsService.OutputReceived += OnOutputReceived;
                // Errors and terminal output share the same handler, so they land in one output
                // stream.
                DiagnosticsService.ErrorReceived += OnOutputReceived;
                TerminalService.GlobalOutputReceived += OnOutputReceived;
                PresetService.PresetApplied += OnPresetApplied;
                PresetService.PresetSelected += OnPresetApplied;
                // Unloaded drops the adapter subscription made in the constructor; removing it first
                // keeps the first load from adding a second one.
                IpEditorView.ActiveAdapterChanged -= OnActiveAdapterChanged;
                IpEditorView.ActiveAdapterChanged += OnActiveAdapterChanged;

                var browsers = _toolService.GetInstalledBrowsers();
                BrowserSelector.ItemsSource = browsers;
                // With no browsers nothing is selected, leaving SelectedIndex at -1, which the
                // default-browser fallback below also catches.
                if (browsers.Count > 0)
                {
                    BrowserSelector.SelectedIndex = 0;
                }

                if (_pendingReset)
                {
                    // The flag is cleared before the reset runs, so one request triggers at most
                    // one reset.
                    _pendingReset = false;
                    ResetToDefaults(_pendingResetAdapter);
                }

                // Applying the preset after the reset lets preset values override the defaults.
                if (PresetService.LastSelectedPreset != null)
                {
                    OnPresetApplied(PresetService.LastSelectedPreset);
                }

                // Built on first load only; missing theme resources fall back to fixed brushes.
                if (_colorPalette == null)
                {
                    _colorPalette = new Brush[]
                    {
                        (Brush)(TryFindResource("BrushTextHeader") ?? Brushes.MintCream),
                        (Brush)(TryFindResource("BrushTextAccent") ?? Brushes.Aqua),
                        (Brush)new BrushConverter().ConvertFromString("#1B00EB"),
                        (Brush)new BrushConverter().ConvertFromString("#C400E1")
                    };
                }

                // Fall back to the system default browser
                if (BrowserSelector != null && BrowserSelector.SelectedIndex <= 0)
                {
                    // Because the check is <= 0, index 0 chosen above is also replaced by the
                    // system default.
                    string defaultBrowser = _toolService.GetSystemDefaultBrowserName();
                    SelectBrowserByName(defaultBrowser);
                }

                // Restore the last target, or predict one from the adapter
                if (!string.IsNullOrEmpty(CurrentTarget))
                {
                    TargetIpBox.Text = CurrentTarget;
                    if (!string.IsNullOrEmpty(CurrentPort))
                    {
                        PortBox.Text = CurrentPort;
                    }
                    UseHttpsCheck.IsChecked = CurrentHttps;
                    if (!string.IsNullOrEmpty(CurrentBrowser))
                    {
                        SelectBrowserByName(CurrentBrowser);
                    }
                }
                else
                {
                    PredictTargetFromAdapter(null);
                }

                // Enter now triggers Ping rather than the port test.
                BtnPing.IsDefault = true;
                BtnTestPort.IsDefault = false;

                // Sync terminal availability
                UpdateTerminalButtonState();
                UpdateOpenBrowserButtonState();
            }
            catch (Exception ex)
            {
                _ = LogService.Instance.WriteLogAsync($"Diagnostics View Load Error: {ex.Message}", LogLevel.ERROR, false, null);
            }

            // Outside the try, so the graph is hooked up and drawn even when loading fails.
            if (GraphBorder != null)
            {
                GraphBorder.SizeChanged -= GraphBorder_SizeChanged;
                GraphBorder.SizeChanged += GraphBorder_SizeChanged;
            }

            RedrawGraph();
        }
    }
}
