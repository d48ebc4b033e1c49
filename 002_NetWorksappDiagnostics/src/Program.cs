/*
 * Launches the main NetWorks executable from this launcher's own folder with a diagnostics flag,
 * after checking that it exists and preparing a per-user logs folder. All steps run in one try
 * block, so any unexpected exception ends in an error dialog instead of a crash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace NetWorks.app.Diagnostics
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // AppContext.BaseDirectory is the launcher's own folder rather than the current
                // working directory, so the lookup works however the launcher is started.
                var baseDir = AppContext.BaseDirectory;
                var exePath = Path.Combine(baseDir, "NetWorks.exe");
                
                if (!File.Exists(exePath))
                {
                    MessageBox.Show(
                        $"Could not locate main application binary (NetWorks.exe) in:\n{baseDir}\n\n" +
                        "Please reinstall NetWorks to repair missing files.",
                        "NetWorks App Diagnostics Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // If the local logs directory doesn't exist yet, create it so that log files can be written
                var logsDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NetWorks",
                    "Logs");
                if (!Directory.Exists(logsDir))
                {
                    // A failure here is ignored, so the launch still goes ahead even when the
                    // folder cannot be created.
                    try { Directory.CreateDirectory(logsDir); } catch { }
                }

                // Launch NetWorks.exe with the --diag flag
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "--diag",
                    UseShellExecute = true,
                    WorkingDirectory = baseDir
                };
                
                // Start does not wait for the child, so Main returns and the launcher exits right
                // away.
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to launch NetWorks App Diagnostics:\n{ex.Message}\n\n" +
                    "If the application fails to launch, please contact support@helpdesk.example.",
                    "NetWorks App Diagnostics Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
