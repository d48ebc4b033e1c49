/*
 * Drives a borderless four-step setup window: nav buttons swap which panel is visible, and other
 * buttons open Edge or Internet Options, copy endpoint URLs, or report status in colored badges.
 * The component check reads the registry for a fixed CLSID under both the native and the 32-bit
 * view. The passkey check runs certutil on a worker thread, parses FIDO key names from its output,
 * and flags entries whose relying-party hash matches a listed domain's hash or whose decoded user
 * id contains a fixed substring. Both badges share one coloring scheme built from a single theme
 * brush.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using NetWorks.Helpers;
using System.Security.Cryptography;
using System.Text;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace NetWorks.Views
{
    public class PhoneticEntry
    {
        public char Character { get; set; }
        public string Phonetic { get; set; } = string.Empty;
    }

    public partial class PowerMaxSetupWindow : Window
    {
        public class ArrayEndpoint
        {
            public string Name { get; set; } = "";
            public string Url { get; set; } = "";
        }

        // The array ActiveX control is a registered COM server, addressed here by CLSID.
        private const string ArrayActiveXClsid = "{556EEC63-31E2-47C3-BF29-DFF799D2FE04}";

        /// <summary>
        /// Copies the endpoints into a list, so the ItemsControl binds to a fixed snapshot and the
        /// source is enumerated once. Each item's Url feeds both the displayed text and the Copy
        /// button's Tag.
        /// </summary>
        public PowerMaxSetupWindow(IEnumerable<ArrayEndpoint> arrayEndpoints)
        {
            InitializeComponent();
            ListArrayEndpoints.ItemsSource = arrayEndpoints.ToList();
        }

        /// <summary>
        /// DragMove throws unless the left button is down, so presses of other buttons are ignored.
        /// </summary>
        private void Window_DragOnly(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        // Switches which step is shown: toggles the nav highlight and swaps the visible panel.
        private void BtnNavEdge_Click(object sender, RoutedEventArgs e)
        {
            SetActiveStep(BtnNavEdge, TabEdge);
        }

        private void BtnNavActiveX_Click(object sender, RoutedEventArgs e)
        {
            SetActiveStep(BtnNavActiveX, TabActiveX);
        }

        private void BtnNavArrays_Click(object sender, RoutedEventArgs e)
        {
            SetActiveStep(BtnNavArrays, TabArrays);
        }

        private void BtnNavConnect_Click(object sender, RoutedEventArgs e)
        {
            SetActiveStep(BtnNavConnect, TabConnect);
        }

        /// <summary>
        /// Buttons and panels are paired by array position. Every step is first reset to the
        /// inactive style and collapsed, and only then is the chosen one restyled and shown; doing
        /// it in the other order would undo the activation. FindResource throws if either style key
        /// is missing.
        /// </summary>
        private void SetActiveStep(Button activeBtn, UIElement activeTab)
        {
            var navButtons = new[] { BtnNavEdge, BtnNavActiveX, BtnNavArrays, BtnNavConnect };
            var tabs = new UIElement[] { TabEdge, TabActiveX, TabArrays, TabConnect };

            foreach (var b in navButtons) b.Style = (Style)FindResource("NavStepBtn");
            foreach (var t in tabs) t.Visibility = Visibility.Collapsed;

            activeBtn.Style = (Style)FindResource("NavStepBtnActive");
            activeTab.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Puts the settings address on the clipboard, then starts Edge through the shell so
        /// msedge.exe is resolved by name rather than by a full path. A clipboard failure and a
        /// launch failure both end in the same error dialog.
        /// </summary>
        private void BtnOpenEdgeSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText("edge://settings/defaultBrowser");
                Process.Start(new ProcessStartInfo("msedge.exe") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ThemedDialog.Show($"Failed to open Edge: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCopyEndpoint_Click(object sender, RoutedEventArgs e)
        {
            // Tag carries the row's Url from the data template. If the sender isn't a button or
            // the Tag isn't a string, the click does nothing.
            if (sender is Button btn && btn.Tag is string url)
            {
                try
                {
                    Clipboard.SetText(url);
                }
                catch (Exception ex)
                {
                    ThemedDialog.Show($"Failed to copy to clipboard: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnInternetOptions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passing inetcpl.cpl to control.exe opens the Internet Options dialog.
                Process.Start(new ProcessStartInfo("control.exe", "inetcpl.cpl") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ThemedDialog.Show($"Failed to open Internet Options: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns true if the key exists under HKCR\CLSID. Otherwise it checks the Wow6432Node
        /// copy, where 32-bit registrations appear on 64-bit Windows. Any exception, such as denied
        /// access, yields false instead of propagating.
        /// </summary>
        public static bool IsArrayActiveXInstalled()
        {
            try
            {
                using var key = Registry.ClassesRoot.OpenSubKey("CLSID\\" + ArrayActiveXClsid);
                if (key != null) return true;
                using var keyWow = Registry.ClassesRoot.OpenSubKey("Wow6432Node\\CLSID\\" + ArrayActiveXClsid);
                return keyWow != null;
            }
            catch { return false; }
        }

        private void BtnCheckActiveX_Click(object sender, RoutedEventArgs e)
        {
            bool installed;
            try
            {
                installed = IsArrayActiveXInstalled();
            }
            catch (Exception ex)
            {
                SetActiveXBadge("Error", "AlertCircleOutline", "BrushTextWarning");
                ThemedDialog.Show($"Failed to check component status: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (installed)
            {
                SetActiveXBadge("Registered", "CheckCircle", "BrushTextSuccess");
            }
            else
            {
                SetActiveXBadge("Not Registered", "AlertCircleOutline", "BrushTextWarning");
            }
        }

        /// <summary>
        /// The text is always set. The icon changes only if iconKind names a PackIconMaterialKind
        /// member, and the colors change only if the brush key resolves. The fill reuses the
        /// brush's RGB at alpha 30 of 255 (about 12%) and the border at alpha 100 (about 39%); for
        /// example, color 0,128,0 gives fill #1E008000 and border #64008000.
        /// </summary>
        private void SetActiveXBadge(string text, string iconKind, string brushKey)
        {
            var brush = (SolidColorBrush)TryFindResource(brushKey);
            TxtActiveXStatus.Text = text;
            if (Enum.TryParse<PackIconMaterialKind>(iconKind, out var kind))
                IconActiveXStatus.Kind = kind;
            if (brush != null)
            {
                TxtActiveXStatus.Foreground = brush;
                IconActiveXStatus.Foreground = brush;
                var c = brush.Color;
                BadgeActiveXStatus.Background = new SolidColorBrush(Color.FromArgb(30, c.R, c.G, c.B));
                BadgeActiveXStatus.BorderBrush = new SolidColorBrush(Color.FromArgb(100, c.R, c.G, c.B));
            }
        }

        /// <summary>
        /// QueryTorritixPasskeys hashes each of these domains to recognise matching relying
        /// parties.
        /// </summary>
        private static readonly string[] TorritixDomains = new[]
        {
            "torritix.example", "www.torritix.example", "inside.torritix.example", "sso.torritix.example", "delltechnologies.example", "inside.delltechnologies.example"
        };

        /// <summary>
        /// One parsed credential. RelyingParty is either a domain from the list or an "Unknown"
        /// label carrying a hash prefix.
        /// </summary>
        private sealed class PasskeyInfo
        {
            public bool IsTorritixRelated { get; set; }
            public string RelyingParty { get; set; } = string.Empty;
            public string UserIdentity { get; set; } = string.Empty;
        }

        /// <summary>
        /// The button is disabled first, so a second click can't start an overlapping scan while
        /// this async void handler awaits; finally re-enables it on every path.
        /// </summary>
        private async void BtnCheckPasskey_Click(object sender, RoutedEventArgs e)
        {
            BtnCheckPasskey.IsEnabled = false;
            SetPasskeyBadge("Checking...", "HelpCircleOutline", "BrushTextSecondary");
            TxtPasskeyDetails.Text = "Scanning Windows Hello passkey storage...";

            try
            {
                // Task.Run keeps the blocking certutil call off the UI thread. The continuation
                // resumes on the dispatcher, so the badge updates below run on the UI thread.
                var allPasskeys = await Task.Run(QueryTorritixPasskeys);
                int torritixCount = allPasskeys.Count(p => p.IsTorritixRelated);

                if (torritixCount > 0)
                {
                    SetPasskeyBadge("Detected", "CheckCircle", "BrushTextSuccess");
                    // First takes the earliest flagged entry in certutil's output order, and that
                    // identity is shown in both messages.
                    var firstTorritix = allPasskeys.First(p => p.IsTorritixRelated).UserIdentity;
                    TxtPasskeyDetails.Text = torritixCount == 1
                        ? $"Found a Torritix-related passkey (Identity: {firstTorritix}) on this system."
                        : $"Found {torritixCount} Torritix-related passkeys on this system. Latest: {firstTorritix}";
                }
                else
                {
                    SetPasskeyBadge("Not Found", "AlertCircleOutline", "BrushTextWarning");
                    TxtPasskeyDetails.Text = "No Torritix-related passkey found. Register one via Torritix SSC before you'll be able to sign in.";
                }
            }
            catch (Exception ex)
            {
                // Only exceptions that escape the query reach this handler. QueryTorritixPasskeys
                // rethrows its own, so a failed certutil run shows Error rather than Not Found.
                SetPasskeyBadge("Error", "AlertCircleOutline", "BrushTextWarning");
                TxtPasskeyDetails.Text = $"Failed to query passkeys: {ex.Message}";
            }
            finally
            {
                BtnCheckPasskey.IsEnabled = true;
            }
        }

        /// <summary>
        /// Applies the same text, icon and alpha scheme as SetActiveXBadge to the passkey badge.
        /// </summary>
        private void SetPasskeyBadge(string text, string iconKind, string brushKey)
        {
            var brush = (SolidColorBrush)TryFindResource(brushKey);
            TxtPasskeyStatus.Text = text;
            if (Enum.TryParse<PackIconMaterialKind>(iconKind, out var kind))
                IconPasskeyStatus.Kind = kind;
            if (brush != null)
            {
                TxtPasskeyStatus.Foreground = brush;
                IconPasskeyStatus.Foreground = brush;
                var c = brush.Color;
                BadgePasskeyStatus.Background = new SolidColorBrush(Color.FromArgb(30, c.R, c.G, c.B));
                BadgePasskeyStatus.BorderBrush = new SolidColorBrush(Color.FromArgb(100, c.R, c.G, c.B));
            }
        }

        /// <summary>
        /// Returns every FIDO key found, not just the flagged ones; the caller does the counting.
        /// </summary>
        private static List<PasskeyInfo> QueryTorritixPasskeys()
        {
            var knownTorritixHashes = new Dictionary<string, string>();
            foreach (var domain in TorritixDomains)
            {
                // Hashes the trimmed, lowercased domain as UTF-8 with SHA-256 and renders it as
                // lowercase hex. This is the same form as a WebAuthn rpIdHash, so dictionary
                // lookups compare equal strings.
                string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(domain.ToLowerInvariant().Trim()))).ToLowerInvariant();
                knownTorritixHashes[hash] = domain;
            }

            var results = new List<PasskeyInfo>();
            try
            {
                // Lists the current user's keys in the Windows Hello key storage provider.
                // Capturing output requires UseShellExecute to be false, and CreateNoWindow hides
                // the console.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "certutil.exe",
                    Arguments = "-user -csp \"Microsoft Passport Key Storage Provider\" -key",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(startInfo);
                // Process.Start can return null, in which case an empty list is returned.
                if (process == null) return results;

                // All of stdout is read before WaitForExit, so the child never blocks on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Match 'FIDO_AUTHENTICATOR//<rpIdHash>_<hex_user_id>' patterns
                var regex = new Regex(@"FIDO_AUTHENTICATOR//([a-fA-F0-9]{64})_([a-fA-F0-9]+)", RegexOptions.IgnoreCase);
                var matches = regex.Matches(output);

                foreach (Match match in matches)
                {
                    // Lowercased to match the dictionary keys, since the regex accepts either
                    // case.
                    string rpIdHash = match.Groups[1].Value.ToLowerInvariant();
                    string userIdHex = match.Groups[2].Value;

                    string decodedUser;
                    try
                    {
                        // Each pair of hex digits becomes one byte; for example, "616263" becomes
                        // 0x61 0x62 0x63 and decodes to "abc". An odd-length id makes the final
                        // Substring throw, so the catch keeps the raw hex instead.
                        byte[] bytes = new byte[userIdHex.Length / 2];
                        for (int i = 0; i < userIdHex.Length; i += 2)
                        {
                            bytes[i/2] = Convert.ToByte(userIdHex.Substring(i, 2), 16);
                        }
                        decodedUser = Encoding.UTF8.GetString(bytes);
                        // Keeps only printable ASCII from 0x20 to 0x7E, so non-ASCII letters are
                        // dropped along with control characters.
                        decodedUser = Regex.Replace(decodedUser, @"[^\x20-\x7E]", ""); // Clean garbage control characters
                    }
                    catch
                    {
                        decodedUser = $"[Hex: {userIdHex}]";
                    }

                    bool isTorritix = knownTorritixHashes.TryGetValue(rpIdHash, out var domainName);
                    // The regex guarantees 64 characters, so the 8-character prefix always exists.
                    string rpName = domainName ?? $"Unknown (Hash: {rpIdHash.Substring(0, 8)}...)";

                    // A user id containing this substring flags the entry even when its
                    // relying-party hash is not in the list.
                    if (decodedUser.Contains("torritix", StringComparison.OrdinalIgnoreCase))
                    {
                        isTorritix = true;
                    }

                    results.Add(new PasskeyInfo
                    {
                        RelyingParty = rpName,
                        UserIdentity = decodedUser,
                        IsTorritixRelated = isTorritix
                    });
                }
            }
            catch (Exception)
            {
                // Let the caller report the failure
                throw;
            }
            // Any exception while starting certutil or reading its output propagates to the
            // caller, so a returned list always reflects a completed run.
            return results;
        }
    }
}
