/*
 * Turns the ready drives into display models, binds them to the list, and returns the chosen
 * removable one to the caller through SelectedDrive and DialogResult. LoadDrives runs in the
 * constructor after InitializeComponent and again on Refresh, and each run replaces the whole item
 * source. The selection handler enables Select only for items whose IsRemovable flag is set, and
 * the Select handler checks the same flag again before closing. Cancel and the title-bar close
 * button both end the dialog with a false result and leave SelectedDrive null.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NetWorks.Services;

namespace NetWorks.Views
{
    /// <summary>
    /// A modal drive picker that lists removable drives and returns the selected one.
    /// </summary>
    public partial class UsbDrivePickerWindow : Window
    {
        /// <summary>
        /// Null unless the dialog closed through Select, which sets it before DialogResult becomes
        /// true.
        /// </summary>
        public DriveInfo? SelectedDrive { get; private set; }

        public UsbDrivePickerWindow()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because LoadDrives writes to the ListDrives control
            // created there.
            LoadDrives();
        }

        private void LoadDrives()
        {
            try
            {
                // Not-ready drives are dropped first, because reading VolumeLabel, sizes or
                // DriveFormat on them throws.
                var readyDrives = DriveInfo.GetDrives().Where(d => d.IsReady).ToList();
                var list = new System.Collections.Generic.List<DriveInfoModel>();

                foreach (var drive in readyDrives)
                {
                    try
                    {
                        // This flag decides both the "fixed disk" tag and whether the item can be
                        // selected.
                        bool isEligible = Services.PortableUsbService.IsEligiblePortableTarget(drive);
                        string volLabel = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Local Disk" : drive.VolumeLabel;
                        string freeSpace = FormatBytes(drive.AvailableFreeSpace);
                        string totalSpace = FormatBytes(drive.TotalSize);
                        string format = drive.DriveFormat;
                    
                        string detailsText = $"{freeSpace} free of {totalSpace}  •  {format}";
                        if (!isEligible)
                        {
                            detailsText += "  •  fixed disk";
                        }

                        list.Add(new DriveInfoModel
                        {
                            DisplayName = $"{volLabel} ({drive.Name.TrimEnd('\\')})",
                            Details = detailsText,
                            Drive = drive,
                            IsRemovable = isEligible
                        });
                    }
                    catch (Exception ex)
                    {
                        LogService.Instance.WriteLogAsync($"Failed to read drive {drive.Name}: {ex}", LogLevel.WARNING);
                    }
                }

                // An exception before this point leaves the previous list in place, while one
                // after it leaves the new list without a pre-selection.
                ListDrives.ItemsSource = list;

                // Pre-select the first removable drive found
                var firstRemovable = list.FirstOrDefault(d => d.IsRemovable);
                if (firstRemovable != null)
                {
                    ListDrives.SelectedItem = firstRemovable;
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync($"Failed to enumerate drives: {ex}", LogLevel.WARNING);
            }
        }

        private string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            if (bytes == 0) return "0 B";
            long absBytes = Math.Abs(bytes);
            // Picks the unit from the base-1024 logarithm: for 1536 bytes the log is about 1.06,
            // so place is 1 and the result is 1536 / 1024 = "1.5 KB".
            int place = Convert.ToInt32(Math.Floor(Math.Log(absBytes, 1024)));
            double num = Math.Round(absBytes / Math.Pow(1024, place), 1);
            return Math.Sign(bytes) * num + " " + suffix[place];
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks on the title bar return here without starting a drag.
            if (e.ClickCount == 2)
                return;
            DragMove();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            // Rechecks eligibility instead of relying only on the button's enabled state.
            if (ListDrives.SelectedItem is DriveInfoModel model && model.IsRemovable)
            {
                SelectedDrive = model.Drive;
                DialogResult = true;
                Close();
            }
        }

        private void ListDrives_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            BtnSelect.IsEnabled = ListDrives.SelectedItem is DriveInfoModel model && model.IsRemovable;
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDrives();
        }
    }

    /// <summary>
    /// Model representing a drive item in the list for rich WPF display.
    /// </summary>
    public class DriveInfoModel
    {
        public string DisplayName { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
        /// <summary>
        /// Always assigned in LoadDrives, so it is never null for items shown in the list.
        /// </summary>
        public DriveInfo Drive { get; set; } = null!;
        public bool IsRemovable { get; set; }
    }
}
