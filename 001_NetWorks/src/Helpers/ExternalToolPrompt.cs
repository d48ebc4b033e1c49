/*
 * Offers the download page of an external tool (PuTTY and the like) that could not be started.
 * The page opens in the default browser only when the user answers Yes.
 */
using System.Diagnostics;
using System.Windows;

namespace NetWorks.Helpers
{
    public static class ExternalToolPrompt
    {
        public static void OfferDownload(string toolName, string downloadUrl)
        {
            var answer = ThemedDialog.Show(
                $"{toolName} could not be started. It may not be installed.\n\nOpen the {toolName} download page?",
                $"{toolName} Not Found", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true });
            }
            catch
            {
                ThemedDialog.Show($"Could not open {downloadUrl}.", toolName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
