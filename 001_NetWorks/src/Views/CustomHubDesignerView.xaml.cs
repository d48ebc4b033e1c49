/*
 * Code-behind for the custom hub designer: the hub is edited as its JSON. Validate runs
 * HubSchemaValidator; Save validates and writes %AppData%\NetWorks\Hubs\<Id>.json (an edited hub
 * keeps its file name, a new one takes the hub's Id); Preview writes temp_preview.json and opens it
 * in the custom hub runner, whose Back button returns here. Preview runs a custom hub, so it passes
 * the same Pro gate as launching one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;
using NetWorks.ViewModels;

namespace NetWorks.Views
{
    public partial class CustomHubDesignerView : UserControl
    {
        private const string PreviewId = "temp_preview";
        private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

        /// <summary>File name (without .json) of the hub being edited; null until a new hub is saved.</summary>
        private string? _hubId;

        public CustomHubDesignerView()
        {
            InitializeComponent();
        }

        /// <summary>Opens an existing hub by its file id, or a starter hub when hubId is null.</summary>
        public void LoadHub(string? hubId)
        {
            _hubId = string.IsNullOrEmpty(hubId) ? null : hubId;
            TxtStatus.Text = "";
            if (_hubId == null)
            {
                TxtTitle.Text = "New Custom Hub";
                TxtJson.Text = JsonSerializer.Serialize(NewHubTemplate(), WriteOptions);
                return;
            }
            TxtTitle.Text = "Edit Custom Hub";
            try
            {
                TxtJson.Text = File.ReadAllText(Path.Combine(HubRegistryService.DefaultHubsFolder, _hubId + ".json"));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ThemedDialog.Show($"Could not open the hub file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtJson.Text = "";
            }
        }

        private static CustomHub NewHubTemplate() => new CustomHub
        {
            Name = "New Custom Hub",
            Description = "",
            IconKind = "Console",
            Blocks = new List<HubBlock>
            {
                new HeaderBlock { Title = "New Custom Hub" },
                new TargetGridBlock { Targets = "" },
                new ActionRunnerBlock { ButtonLabel = "Ping target", Command = "ping $target", ExecutionType = "Local" },
                new TerminalBlock { ShellType = "PTY" },
            }
        };

        /// <summary>Shows the validator's verdict; returns the parsed hub or null.</summary>
        private CustomHub? Validate()
        {
            var (ok, message, hub) = HubSchemaValidator.ValidateAndParse(TxtJson.Text);
            TxtStatus.Text = ok ? "Hub definition is valid." : message;
            return ok ? hub : null;
        }

        private void BtnValidate_Click(object sender, RoutedEventArgs e) => Validate();

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var hub = Validate();
            if (hub == null) return;
            var id = _hubId ?? hub.Id;
            hub.Id = id;
            try
            {
                Directory.CreateDirectory(HubRegistryService.DefaultHubsFolder);
                var json = JsonSerializer.Serialize(hub, WriteOptions);
                File.WriteAllText(Path.Combine(HubRegistryService.DefaultHubsFolder, id + ".json"), json);
                _hubId = id;
                TxtJson.Text = json;
                TxtTitle.Text = "Edit Custom Hub";
                TxtStatus.Text = $"Saved '{hub.Name}'.";
                NotificationService.Instance.Show("Hub Saved", $"{hub.Name} has been saved.", NotificationType.Success,
                    () => AppNavigation.NavigateTo("Hubs"));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ThemedDialog.Show($"Failed to save hub: {ex.Message}", "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            var hub = Validate();
            if (hub == null) return;
            if (!HubRegistryService.EnsureLaunchAllowed(PreviewId)) return;
            hub.Id = PreviewId;
            try
            {
                Directory.CreateDirectory(HubRegistryService.DefaultHubsFolder);
                File.WriteAllText(Path.Combine(HubRegistryService.DefaultHubsFolder, PreviewId + ".json"),
                    JsonSerializer.Serialize(hub, WriteOptions));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ThemedDialog.Show($"Failed to write the preview: {ex.Message}", "Preview Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (MainViewModel.Instance != null) MainViewModel.Instance.IsHubDesignerActive = false;
            MainWindow.Instance?.ActivateCustomHubRunner(PreviewId);
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (MainViewModel.Instance != null) MainViewModel.Instance.IsHubDesignerActive = false;
            MainViewModel.Instance?.NavigateCommand.Execute("Hubs");
        }
    }
}
