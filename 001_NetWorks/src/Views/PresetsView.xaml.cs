/*
 * Code-behind for a preset management screen: a combo box bound to an observable collection of
 * PresetItem records, plus buttons that create, edit, delete, import, back up and restore presets,
 * and a right-click menu that sets or clears the default. Every action that changes presets
 * follows the same order: call PresetService, sometimes wait 250 ms, reload the collection through
 * LoadData, ask MainWindow.Instance to refresh its views, then report through ThemedDialog.
 * LoadData always leaves the selector with no selection, so a handler that wants a preset selected
 * afterwards must pick it again from the reloaded collection. Presets whose PresetType is V4 or
 * Default are treated as protected by the edit and delete paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;
using NetWorks.Services;

namespace NetWorks.Views
{
    public partial class PresetsView : UserControl
    {
        private NetworkAdapterService _network;
        /// <summary>
        /// The single service instance that every load, save, delete, import, restore and default
        /// change goes through; it also supplies the presets file path that Backup copies.
        /// </summary>
        private PresetService _presetService;
        private LogService _log;
        /// <summary>
        /// Items source for MainPresetSelector, created once and never replaced. The binding stays
        /// valid because LoadData clears and refills this same instance in place.
        /// </summary>
        private ObservableCollection<PresetItem> _presetsCollection = new ObservableCollection<PresetItem>();

        // Wording shared by both session imports (PuTTY, MobaXterm): the imported
        // preset deliberately carries no adapter settings, so say that up front
        // instead of letting the preset look incomplete in the IP Editor.
        private const string ImportedSessionsNote =
            "Note: imported sessions hold the device address and login details " +
            "only (username and key file, never passwords). They appear in the " +
            "Preset Manager and fill the target in Network Diagnostics, but they " +
            "will not show in the IP Editor until adapter options (a laptop IP " +
            "and subnet mask) are added to the preset.";

        /// <summary>
        /// Binds the collection to the combo box before the first load, so items appear as soon as
        /// LoadData fills it. LoadData is started without being awaited, so the constructor returns
        /// before the presets arrive.
        /// </summary>
        public PresetsView()
        {
            InitializeComponent();
            _network = new NetworkAdapterService();
            _presetService = new PresetService();
            _log = LogService.Instance;

            MainPresetSelector.ItemsSource = _presetsCollection;
            LoadData();

            // Register instance when loaded
            this.Loaded += (s, e) => {
                // Registration waits for Loaded, when MainWindow.Instance can be reached. Any
                // exception from the setter is swallowed, so a failed registration does not stop
                // the view from loading.
                if (MainWindow.Instance != null) {
                    try {
                        MainWindow.Instance.PresetsView = this;
                    } catch {}
                }
            };
        }

        /// <summary>
        /// Public entry point for other code to reload the list. It awaits LoadData, so once the
        /// task completes the collection is refilled and nothing is selected.
        /// </summary>
        public async Task RefreshData()
        {
            await LoadData();
        }

        /// <summary>
        /// Clears the service-side selection unconditionally, then clears the combo box only if the
        /// control is loaded. Before load, the method returns right after the service call.
        /// </summary>
        public void ResetSelection()
        {
            // 1. Tell PresetService to reset its internal state for UI Agnosticism
            PresetService.ClearSelection();

            // Guards against running before the visual tree exists.
            if (!IsLoaded || MainPresetSelector == null) return;
            
            // 2. Clear UI Selection
            try {
                // Dispatcher.Invoke lets callers on other threads use this method. Both
                // SelectedIndex and SelectedItem are cleared, then the prompt text is written back
                // into the box.
                Dispatcher.Invoke(() => {
                    MainPresetSelector.SelectedIndex = -1;
                    MainPresetSelector.SelectedItem = null;
                    MainPresetSelector.Text = "Select a Preset Configuration";
                    // The log write is started but not awaited, because the lambda is synchronous.
                    _log.WriteLogAsync("PresetsView: Selection Reset initiated.", LogLevel.DEBUG);
                });
            } catch (Exception ex) {
                _log.WriteLogAsync($"Error resetting preset selection: {ex.Message}", LogLevel.WARNING);
            }
        }

        /// <summary>
        /// Selection is marshalled to the UI thread. The resulting SelectionChanged only announces
        /// the selection, so selecting a preset here applies nothing.
        /// </summary>
        public void SelectPreset(PresetItem preset)
        {
            Dispatcher.Invoke(() => {
                MainPresetSelector.SelectedItem = preset;
            });
        }

        /// <summary>
        /// Loads presets from the service, then on the UI thread empties the collection, adds the
        /// presets one by one and clears the selection. Any exception, from the load or from the UI
        /// update, is logged and passed on to the caller; if the load throws, the previous list stays as it was.
        /// </summary>
        private async Task LoadData()
        {
            try {
                var presets = await _presetService.LoadPresetsAsync();
                Dispatcher.Invoke(() => {
                    _presetsCollection.Clear();
                    foreach(var p in presets) _presetsCollection.Add(p);
                    
                    // Ensure nothing is selected by default
                    MainPresetSelector.SelectedItem = null;
                });
            } catch(Exception ex) {
                await _log.WriteLogAsync($"Error loading presets: {ex.Message}", LogLevel.ERROR);
                throw;
            }
        }

        /// <summary>
        /// Intentionally empty, but the XAML still wires PreviewMouseDown to it, so removing it
        /// means removing that attribute as well.
        /// </summary>
        private void MainPresetSelector_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Deferred Discovery: We no longer apply settings or discover on selection.
            // We only allow the selection to change.
        }

        /// <summary>
        /// Announces the selection (the IP editor shows the preset, diagnostics takes its target);
        /// nothing is applied until Set IP. It also fires with a null SelectedItem when LoadData
        /// clears the selection, and the type test skips that case.
        /// </summary>
        private void MainPresetSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MainPresetSelector.SelectedItem is PresetItem selected && !selected.IsSeparator)
            {
                _log.WriteLogAsync($"Preset selected in editor: {selected.Name} (Application deferred)", LogLevel.DEBUG);
                PresetService.NotifyPresetSelected(selected);
            }
        }

        /// <summary>
        /// Edits the selected preset, or creates a new one when nothing is selected (current is
        /// null). The protected flag is passed to the editor window.
        /// </summary>
        private async void BtnSaveEdit_Click(object sender, RoutedEventArgs e)
        {
            var current = MainPresetSelector.SelectedItem as PresetItem;
            bool isProtected = IsProtected(current);

            // Open Dialog
            var dialog = new PresetEditorWindow(current, isProtected);
            
            // If Creating New, pre-fill from current other view if possible
            if (current == null)
            {
                // Prefill from NetworkDiagnosticsView
                dialog.Preset.Target = NetworkDiagnosticsView.CurrentTarget;
                dialog.Preset.Notes = NetworkDiagnosticsView.CurrentNotes;
                dialog.Preset.Browser = NetworkDiagnosticsView.CurrentBrowser;
            }

            // ShowDialog returns bool?, and only an explicit true counts as confirmation. Cancel
            // or closing the window leaves storage untouched.
            if (dialog.ShowDialog() == true)
            {
                try {
                    // The save goes through the service first; the reload and the cross-view
                    // refresh only run if it does not throw.
                    await _presetService.SavePresetAsync(dialog.Preset);

                    // Allow filesystem operations to complete
                    await Task.Delay(250);
                    
                    // Refresh List
                    await LoadData();

                    // Refresh Dashboard Grid
                    if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);
                    
                    // Select new preset
                    string targetName = dialog.Preset.Name;
                    // Reselection is needed because LoadData just cleared the selection. It
                    // matches on exact, case-sensitive Name and stops at the first match. If no
                    // name matches, nothing is selected, but the success message is still shown.
                    foreach(var p in _presetsCollection) {
                        if(p.Name == targetName) {
                            MainPresetSelector.SelectedItem = p;
                            break;
                        }
                    }
                    ThemedDialog.Show($"Target '{targetName}' configuration saved.", "Success");
                } catch (Exception ex) {
                    await _log.WriteLogAsync($"Error saving preset: {ex.Message}", LogLevel.ERROR);
                    // Save failures are both logged and shown; the list is not reloaded on this
                    // path.
                    ThemedDialog.Show($"Failed to save preset: {ex.Message}", "Error");
                }
            }
        }

        /// <summary>
        /// Protected presets are refused before any confirmation is asked for. Deletion is by name,
        /// so the service decides which stored entry goes.
        /// </summary>
        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            try {
                if (MainPresetSelector.SelectedItem is PresetItem item) {
                    if (IsProtected(item)) {
                        ThemedDialog.Show("This preset is Protected and cannot be deleted.", "Protected");
                        return;
                    }
                    
                    // The service is only called on an explicit Yes; No or closing the prompt does
                    // nothing.
                    if (ThemedDialog.Show($"Delete preset '{item.Name}'?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                        await _presetService.DeletePresetAsync(item.Name);
                        
                        // Allow filesystem operations to complete
                        await Task.Delay(250);
                        
                        // The selection is cleared before the reload so the removed item is not
                        // left selected in the box; LoadData clears it again afterwards.
                        MainPresetSelector.SelectedItem = null;
                        await LoadData();
                        
                        // Refresh Dashboard Grid
                        if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);

                        // Reset header text since we cleared selection
                        MainPresetSelector.Text = "Select a Preset Configuration";
                    }
                } else {
                    // Reached when nothing is selected, so the service is never called with a null
                    // item.
                    ThemedDialog.Show("Please select a preset to delete.", "Validation");
                }
            } catch (Exception ex) {
                await _log.WriteLogAsync($"Error deleting preset: {ex.Message}", LogLevel.ERROR);
                ThemedDialog.Show($"Failed to delete preset: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// The service decides which presets count as custom and returns how many it removed. The
        /// 250 ms wait only runs when something was deleted, but the reload, view refresh and reset
        /// always run. For example, a count of 0 still reloads and reports "Deleted 0 custom
        /// presets."
        /// </summary>
        private async void BtnDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            try {
                var res = ThemedDialog.Show("Are you sure you want to delete ALL custom presets?\nProtected presets (V4, Default) will be kept.", "Confirm Delete All", MessageBoxButton.YesNo);
                if (res == MessageBoxResult.Yes) {
                    int count = await _presetService.DeleteAllCustomPresetsAsync();
                    
                    if (count > 0) {
                        await Task.Delay(250);
                    }
                    
                    await LoadData();
                    
                    // Refresh Dashboard Grid
                    if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);

                    // Reset UI State
                    MainPresetSelector.SelectedItem = null;
                    MainPresetSelector.Text = "Select a Preset Configuration";
                        
                    ThemedDialog.Show($"Deleted {count} custom presets.", "Success");
                }
            } catch (Exception ex) {
                await _log.WriteLogAsync($"Error deleting all presets: {ex.Message}", LogLevel.ERROR);
                ThemedDialog.Show($"Failed to delete presets: {ex.Message}", "Error");
            }
        }

        /// <summary>
        /// A null preset counts as not protected, so a new preset opens in the editor unprotected.
        /// The comparison is exact and case-sensitive: a PresetType of "v4" is not protected.
        /// </summary>
        private bool IsProtected(PresetItem p)
        {
            if (p == null) return false;
            return p.PresetType == "V4" || p.PresetType == "Default";
        }

        private async void BtnImportPutty_Click(object sender, RoutedEventArgs e)
        {
            try {
                // The service returns the number of sessions it added; 0 means nothing new and
                // skips the reload entirely.
                int count = await _presetService.ImportPuttySessionsAsync();
                if (count > 0) {
                    await Task.Delay(250);
                    await LoadData();
                    // Refresh Dashboard Grid
                    if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);
                    // The shared note is appended so the user knows the new presets carry no
                    // adapter settings.
                    ThemedDialog.Show($"Successfully imported {count} PuTTY sessions.\n\n{ImportedSessionsNote}", "Success");

                    // Notify user if any imported presets have unreadable passwords.
                    await NotifyPasswordsNeedingUpdateAsync();
                } else {
                    ThemedDialog.Show("No new PuTTY sessions found to import.", "Info");
                }
            } catch (Exception ex) {
                // Import errors are shown but not logged, unlike the save and delete paths.
                ThemedDialog.Show($"Error importing PuTTY sessions: {ex.Message}", "Error");
            }
        }

        // Imports SSH sessions saved by MobaXterm, from the live portable settings
        // file or an exported .mxtsessions file.
        private async void BtnImportMobaXterm_Click(object sender, RoutedEventArgs e)
        {
            try {
                // Set either to the default file or to the picker's choice; every path past the
                // picker has a value.
                string? path = null;

                // MobaXterm's default live settings file (portable build).
                string defaultIni = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MobaXterm", "MobaXterm.ini");

                // When the usual file is missing, this explains the alternatives. The next
                // condition then fails too, so control goes straight to the file picker.
                if (!System.IO.File.Exists(defaultIni)) {
                    ThemedDialog.Show(
                        $"MobaXterm's saved sessions were not found in the usual place ({defaultIni}).\n\n" +
                        "Next, choose the file yourself:\n" +
                        "  - Portable MobaXterm: pick MobaXterm.ini in the folder that holds MobaXterm.exe.\n" +
                        "  - Or, in MobaXterm, use Sessions > Export sessions to save a file, then pick that .mxtsessions file here.",
                        "MobaXterm not found");
                }

                // Short-circuit: the Yes/No prompt only appears when the file exists. Answering
                // No, like a missing file, leads to the picker.
                if (System.IO.File.Exists(defaultIni) &&
                    ThemedDialog.Show(
                        $"Found MobaXterm's saved sessions:\n{defaultIni}\n\nImport the SSH sessions from this file?\n(Choose No to pick a different file.)",
                        "Import MobaXterm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                    path = defaultIni;
                }
                else {
                    var dlg = new Microsoft.Win32.OpenFileDialog {
                        Title = "Select MobaXterm.ini or an exported .mxtsessions file",
                        Filter = "MobaXterm sessions (*.ini;*.mxtsessions)|*.ini;*.mxtsessions|All files (*.*)|*.*"
                    };
                    // Cancelling the picker returns quietly, with no message.
                    if (dlg.ShowDialog() != true) return;
                    path = dlg.FileName;
                }

                // The service returns four counts: new presets, earlier imports updated in place,
                // sessions whose preset already existed, and non-SSH entries it skipped.
                var (imported, refreshed, skippedExisting, skippedOther) = await _presetService.ImportMobaXtermSessionsAsync(path);

                // Reloads only when stored presets changed. A result with skips only leaves the
                // list and other views as they are.
                if (imported + refreshed > 0) {
                    await Task.Delay(250);
                    await LoadData();
                    if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);
                }

                // Build a clear summary so the user knows exactly what happened.
                var parts = new List<string>();
                // Pluralises by count: 1 gives "Imported 1 SSH session.", and 3 gives "Imported 3
                // SSH sessions."
                if (imported > 0)
                    parts.Add($"Imported {imported} SSH session{(imported == 1 ? "" : "s")}.");
                if (refreshed > 0)
                    parts.Add($"Updated {refreshed} session{(refreshed == 1 ? "" : "s")} imported earlier.");
                if (skippedExisting > 0)
                    parts.Add($"{skippedExisting} already existed as presets (for example from the PuTTY import) and were left alone.");
                if (skippedOther > 0)
                    parts.Add($"{skippedOther} other saved item{(skippedOther == 1 ? "" : "s")} (RDP, VNC, Telnet, folders and so on) skipped: only SSH sessions are imported.");
                // When every count is zero, the file is reported as holding no SSH sessions. The
                // note is added only when something was written: with 0 imported, 0 refreshed and
                // 2 skippedExisting, only the skip line is shown.
                if (parts.Count == 0)
                    parts.Add("No SSH sessions were found in that file.");
                else if (imported + refreshed > 0)
                    parts.Add(ImportedSessionsNote);

                ThemedDialog.Show(string.Join("\n\n", parts), "MobaXterm import");
            }
            catch (Exception ex) {
                ThemedDialog.Show($"Error importing MobaXterm sessions: {ex.Message}", "Error");
            }
        }

        // After a preset import, check whether any saved preset has a password
        // that cannot be decrypted on this machine, and list those presets so
        // the user knows which passwords to re-enter.
        private async Task NotifyPasswordsNeedingUpdateAsync()
        {
            // Reloads the whole store rather than just the new presets, so any preset with an
            // unreadable password is listed, whether imported now or not.
            var presets = await _presetService.LoadPresetsAsync();
            var unreadable = new System.Collections.Generic.List<string>();

            foreach (var p in presets) {
                // Separator entries and presets with no stored password have nothing to decrypt.
                if (p.IsSeparator) continue;
                if (string.IsNullOrEmpty(p.EncryptedPassword)) continue;
                var decrypted = SettingsManager.Unprotect(p.EncryptedPassword);
                // A null or empty result from Unprotect counts as unreadable.
                if (string.IsNullOrEmpty(decrypted))
                    unreadable.Add(p.Name);
            }

            // Stays silent when every stored password decrypts.
            if (unreadable.Count == 0) return;

            // One name per line, indented with a bullet, for the warning text.
            var names = string.Join("\n", unreadable.Select(n => $"  • {n}"));
            ThemedDialog.Show(
                $"Some imported presets have saved passwords that cannot be read on this machine.\n\n" +
                $"This happens when passwords were encrypted on a different machine or saved in an older format. " +
                $"Please re-open each preset below and re-enter its password:\n\n{names}",
                "Passwords Need Re-entry",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        private void BtnBackup_Click(object sender, RoutedEventArgs e)
        {
            // Backups default to a NetWorks folder under Documents. Creation errors are swallowed,
            // so the dialog still opens if the folder can't be made.
            string backupDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NetWorks");
            // Ensure directory exists for dialog
            try { if (!System.IO.Directory.Exists(backupDir)) System.IO.Directory.CreateDirectory(backupDir); } catch {}

            // The suggested name ends in the current date as eight digits, year first, so backups
            // from different days sort in order.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"NetWorks_Presets_Backup_{DateTime.Now:yyyyMMdd}",
                DefaultExt = ".json",
                Filter = "JSON Files (*.json)|*.json",
                InitialDirectory = backupDir
            };
            if (dlg.ShowDialog() == true)
            {
                try {
                    // The backup is a plain copy of the service's presets file, overwriting any
                    // file already at the chosen path. It is therefore in the same format the
                    // service reads back in Restore.
                    System.IO.File.Copy(_presetService.GetPresetsFilePath(), dlg.FileName, true);
                    ThemedDialog.Show("Presets backup created successfully.", "Success");
                } catch (Exception ex) {
                    ThemedDialog.Show($"Backup failed: {ex.Message}", "Error");
                }
            }
        }

        /// <summary>
        /// Uses the same folder as Backup, so the picker opens where backups are saved by default.
        /// </summary>
        private async void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            string backupDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NetWorks");
             // Ensure directory exists for dialog
            try { if (!System.IO.Directory.Exists(backupDir)) System.IO.Directory.CreateDirectory(backupDir); } catch {}

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                DefaultExt = ".json",
                Filter = "JSON Files (*.json)|*.json",
                InitialDirectory = backupDir
            };
            if (dlg.ShowDialog() == true)
            {
                try {
                    // The count is whatever the service reports as restored. Unlike the import
                    // paths, there is no 250 ms wait before the reload.
                    int count = await _presetService.RestorePresetsFromFileAsync(dlg.FileName);
                    await LoadData();
                    // Refresh Dashboard Grid
                    if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);
                    // The reload and view refresh run even when the count is 0.
                    ThemedDialog.Show($"Restored {count} new presets from backup.", "Success");
                } catch (Exception ex) {
                    ThemedDialog.Show($"Restore failed: {ex.Message}", "Error");
                }
            }
        }

        /// <summary>
        /// Handles a right-click on an item in the open dropdown. The item is selected first, so
        /// the menu acts on the highlighted preset, and a new menu is built on every click. Items
        /// without a PresetItem DataContext get no menu and the event passes on.
        /// </summary>
        private void OnItemMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item = sender as ComboBoxItem;
            if (item != null)
            {
                var preset = item.DataContext as PresetItem;
                if (preset != null)
                {
                    item.IsSelected = true;
                    
                    var contextMenu = new ContextMenu();
                    
                    var setDefaultMenuItem = new MenuItem { Header = "Set as Default" };
                    // The lambda captures this preset, so the menu acts on the item that was
                    // right-clicked. Because it is async void and nothing awaits it, its errors
                    // must be caught inside.
                    setDefaultMenuItem.Click += async (s, args) => {
                        try {
                            await _presetService.SetDefaultPresetAsync(preset.Name);
                            await LoadData(); // Refresh to show star indicator
                            // Refresh Dashboard Grid to reflect { Default } on button
                            if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);
                            ThemedDialog.Show($"'{preset.Name}' is now the default configuration.", "Default Set");
                        } catch (Exception ex) {
                            await _log.WriteLogAsync($"Error setting default preset: {ex.Message}", LogLevel.ERROR);
                            ThemedDialog.Show($"Failed to set default preset: {ex.Message}", "Error");
                        }
                    };

                    var unsetDefaultMenuItem = new MenuItem { Header = "Unset Default" };
                    unsetDefaultMenuItem.Click += async (s, args) => {
                        try {
                            // Passing null clears the default no matter which item was
                            // right-clicked.
                            await _presetService.SetDefaultPresetAsync(null);
                            await LoadData();
                            // Refresh Dashboard Grid to remove { Default } indicator
                            if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);
                            ThemedDialog.Show("Default preset cleared.", "Success");
                        } catch (Exception ex) {
                            await _log.WriteLogAsync($"Error clearing default preset: {ex.Message}", LogLevel.ERROR);
                            ThemedDialog.Show($"Failed to clear default preset: {ex.Message}", "Error");
                        }
                    };

                    contextMenu.Items.Add(setDefaultMenuItem);
                    contextMenu.Items.Add(unsetDefaultMenuItem);
                    // The menu is opened in code, not attached to the control's ContextMenu
                    // property, so a new one is created on each right-click.
                    contextMenu.IsOpen = true;
                    // Marked handled so the ComboBox does not also process the right-click.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles a right-click on the combo box itself. With no preset selected, the event is
        /// left unhandled and no menu appears.
        /// </summary>
        private void MainPresetSelector_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Right-clicking the closed ComboBox shows the default menu for the selected preset.
            if (MainPresetSelector.SelectedItem is PresetItem preset)
            {
                ShowPresetContextMenu(preset);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds the same two menu items as the item-level handler. Here the caller, not this
        /// method, marks the event handled.
        /// </summary>
        private void ShowPresetContextMenu(PresetItem preset)
        {
            var contextMenu = new ContextMenu();
            
            var setDefaultMenuItem = new MenuItem { Header = "Set as Default" };
            setDefaultMenuItem.Click += async (s, args) => {
                try {
                    // The lambda captures the preset that was selected when the menu opened, even
                    // if the selection changes before a click.
                    await _presetService.SetDefaultPresetAsync(preset.Name);
                    await LoadData();
                    // Refresh Dashboard Grid to reflect { Default } on button
                    if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);
                    ThemedDialog.Show($"'{preset.Name}' is now the default configuration.", "Default Set");
                } catch (Exception ex) {
                    await _log.WriteLogAsync($"Error setting default preset: {ex.Message}", LogLevel.ERROR);
                    ThemedDialog.Show($"Failed to set default preset: {ex.Message}", "Error");
                }
            };

            var unsetDefaultMenuItem = new MenuItem { Header = "Unset Default" };
            unsetDefaultMenuItem.Click += async (s, args) => {
                try {
                    // Null clears the default whichever preset the menu was opened for.
                    await _presetService.SetDefaultPresetAsync(null);
                    await LoadData();
                    // Refresh Dashboard Grid to remove { Default } indicator
                    if (MainWindow.Instance != null) MainWindow.Instance.RefreshAllViews(false);
                    ThemedDialog.Show("Default preset cleared.", "Success");
                } catch (Exception ex) {
                    await _log.WriteLogAsync($"Error clearing default preset: {ex.Message}", LogLevel.ERROR);
                    ThemedDialog.Show($"Failed to clear default preset: {ex.Message}", "Error");
                }
            };

            contextMenu.Items.Add(setDefaultMenuItem);
            contextMenu.Items.Add(unsetDefaultMenuItem);
            // Setting IsOpen shows the new menu at once; nothing else keeps a reference to it.
            contextMenu.IsOpen = true;
        }
    }
}
