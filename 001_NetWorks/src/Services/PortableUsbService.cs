/*
 * Creates or updates the portable USB copy of NetWorks (the Portable USB add-on): copies the
 * program folder into the chosen folder on a removable drive and writes a portable settings file
 * to Data\settings.json there through SettingsManager.ExportPortableSnapshot. A portable copy
 * cannot make another one, and the add-on licence is required. The copy is an update when that
 * settings file was already there.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NetWorks.Helpers;

namespace NetWorks.Services
{
    public static class PortableUsbService
    {
        public class PortableUsbResult
        {
            public bool Success { get; set; }
            public bool WasUpdate { get; set; }
            public string DestinationPath { get; set; } = string.Empty;
            public string Error { get; set; } = string.Empty;
        }

        /// <summary>Only removable drives can take a portable copy.</summary>
        public static bool IsEligiblePortableTarget(DriveInfo drive)
        {
            try
            {
                return drive != null && drive.IsReady && drive.DriveType == DriveType.Removable;
            }
            catch
            {
                return false;
            }
        }

        public static Task<PortableUsbResult> CreateOrUpdateAsync(string destinationRoot)
        {
            var result = new PortableUsbResult { DestinationPath = destinationRoot ?? string.Empty };
            if (SettingsManager.IsPortableInstall)
            {
                result.Error = "A portable copy cannot create another portable copy.";
                return Task.FromResult(result);
            }
            if (!LicenseManager.HasPortableUsb)
            {
                result.Error = "The Portable USB add-on is not activated.";
                return Task.FromResult(result);
            }
            if (string.IsNullOrWhiteSpace(destinationRoot))
            {
                result.Error = "No destination folder was given.";
                return Task.FromResult(result);
            }

            return Task.Run(() =>
            {
                try
                {
                    string settingsPath = Path.Combine(destinationRoot, "Data", "settings.json");
                    result.WasUpdate = File.Exists(settingsPath);

                    CopyProgramFolder(AppDomain.CurrentDomain.BaseDirectory, destinationRoot);
                    SettingsManager.ExportPortableSnapshot(settingsPath);

                    result.Success = true;
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                    LogService.Instance.WriteLogAsync($"Portable USB copy to {destinationRoot} failed: {ex}", LogLevel.ERROR);
                }
                return result;
            });
        }

        /// <summary>
        /// Copies every file and folder of the program folder, overwriting older copies. The
        /// source's own Data folder (settings, logs) is left out: the copy gets its own.
        /// </summary>
        private static void CopyProgramFolder(string sourceDir, string destinationDir)
        {
            string source = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string sourceData = Path.Combine(source, "Data");
            Directory.CreateDirectory(destinationDir);

            foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                if (IsUnder(dir, sourceData)) continue;
                Directory.CreateDirectory(Path.Combine(destinationDir, Path.GetRelativePath(source, dir)));
            }
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                if (IsUnder(file, sourceData)) continue;
                File.Copy(file, Path.Combine(destinationDir, Path.GetRelativePath(source, file)), overwrite: true);
            }
        }

        private static bool IsUnder(string path, string folder) =>
            path.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
