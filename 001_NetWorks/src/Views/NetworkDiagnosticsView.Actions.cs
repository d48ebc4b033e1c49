/*
 * Handles the diagnostics tab's actions: it routes a global Enter press to Ping or Port Test,
 * splits a pasted URL or host:port into the target, HTTPS and port boxes. It also runs ARP and
 * traceroute in the main terminal and toggles MTR. Every action handler reads the trimmed target
 * box, rejects an empty value, and then passes it through
 * ValidateTarget before anything is launched. MTR state lives in _isMtrRunning, and ping processes
 * are owned by _diagnostics. ParseTargetInput rewrites the same boxes these handlers later read.
 */
using Microsoft.Web.WebView2.Core;
using NetWorks.Helpers;
using NetWorks.Services;
using NetWorks.Views;
using Porta.Pty;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace NetWorks.Views
{
    public partial class NetworkDiagnosticsView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
		/// <summary>
		/// Handle a global Enter press from MainWindow while this tab is active. If the
		/// terminal has keyboard focus, or a multi-line text box that owns Enter is focused,
		/// the press is left alone. Otherwise whichever of Ping / Port Test is currently the
		/// default (and enabled) button is fired.
		///</summary>
		public bool HandleGlobalEnter()
		{
			// Returning false leaves the Enter press to the terminal, so the keystroke reaches the
			// shell instead of starting a ping.
			if (MainWindow.Instance?.MainTerminal?.IsKeyboardFocusWithin == true)
			    return false;
			// This reads the logical focus within this window's focus scope, which is then tested
			// for a multi-line text box.
			var focused = System.Windows.Input.FocusManager.GetFocusedElement(
			System.Windows.Window.GetWindow(this));
			if (focused is System.Windows.Controls.TextBox tb && tb.AcceptsReturn)
			    return false;
			// Ping is tested before Port Test, so if both were default, Ping wins; returning true
			// tells the caller the press was consumed.
			if (BtnPing.IsDefault && BtnPing.IsEnabled) { BtnPing_Click(BtnPing, new System.Windows.RoutedEventArgs()); return true;}
			if (BtnTestPort.IsDefault && BtnTestPort.IsEnabled) { TestPort_Click(BtnTestPort, new System.Windows.RoutedEventArgs()); return true; }
			return false;
		}

        #region Target Input Parsing

        /// Splits a pasted URL or "host:port" out of the target box. URL-style schemes and a
        /// trailing port are consumed into the HTTPS checkbox and Port box respectively; the
        /// target box is rewritten to the bare host. Bare IPv4/IPv6 literals parse fine because
        /// scheme and port splitting are both conditional — a colon is only treated as a port
        /// separator when it is the only colon or follows a bracketed IPv6 literal, and
        /// everything after it is a number.
        /// IPv6 literals keep their surrounding brackets (e.g. [::1] stays [::1]).
        /// Idempotent on subsequent calls (no re-parsing of once-stripped input).
        private void ParseTargetInput()
        {
            try
            {
                string input = TargetIpBox.Text.Trim();
                // Blank input leaves the HTTPS checkbox and Port box as they were.
                if (string.IsNullOrEmpty(input)) return;

                string original = input;

                // 1. Handle scheme-prefixed URL input (https:// or http://, case-insensitive)
                if (input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    UseHttpsCheck.IsChecked = true;
                    input = input.Substring(8);
                }
                else if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    UseHttpsCheck.IsChecked = false;
                    input = input.Substring(7);
                }

                // 2. Handle "host:Port" format. A port suffix is only split off the right end
                // when the host holds no other colon, or is a bracketed IPv6 literal
                // (e.g. "[::1]:8080"), so bare IPv6 addresses such as "::1" stay intact.
                int colonIndex = input.LastIndexOf(':');
                // Traces: "host:8443" has one colon at index 4, so the port is split. In
                // "[::1]:8080" the last colon follows ']', giving host "[::1]". "::1" has its
                // first colon at 0 and its last at 1, with no ']', so it stays whole. "host:"
                // fails the length check, and colonIndex > 0 rejects a leading colon.
                if (colonIndex > 0 && colonIndex < input.Length - 1
                    && (input.IndexOf(':') == colonIndex || input[colonIndex - 1] == ']'))
                {
                    string portPart = input.Substring(colonIndex + 1);
                    // A non-numeric suffix such as "host:abc" leaves both the target text and the
                    // Port box untouched.
                    if (int.TryParse(portPart, out _))
                    {
                        PortBox.Text = portPart;
                        input = input.Substring(0, colonIndex);
                    }
                }

                // 3. Update target box only if formatting changed
                if (input != original)
                {
                    TargetIpBox.Text = input;
                }
            }
            catch { }
        }

        #endregion

        #region Pipeline Execution & Validation Gate

        /// Refuses malformed targets, reporting them in the status bar and the log.
        private bool ValidateTarget(string target, string action)
        {
            // The action name is only used in the messages, e.g. "ARP" yields "...before running
            // ARP."
            if (SecurityValidator.IsValidTarget(target)) return true;
            MainWindow.Instance?.SetStatus(
                $"\"{target}\" isn't a valid IP address or hostname — enter one before running {action}.");
            LogService.Instance.WriteLogAsync($"Rejected invalid target \"{target}\" for {action}.", LogLevel.WARNING, false);
            return false;
        }

        #endregion

        #region Utility, Ping, Port, Lookup, Mtr


        #region Global PuTTY & VNC Launcher Methods

        public void StopPingProcess()
        {
            // The process is stopped before the stop button is hidden and the status reset, so the
            // UI only shows ready after the stop request.
            _diagnostics.StopCurrentProcess();
            MainWindow.Instance?.SetStopButtonVisibility(false);
            MainWindow.Instance?.SetStatus("System Ready");
        }

        private void ArpTarget_Click(object sender, RoutedEventArgs e)
        {
            string target = TargetIpBox.Text.Trim();
            if (string.IsNullOrEmpty(target))
            {
                MainWindow.Instance?.SetStatus("Enter a target IP or hostname before running ARP.");
                return;
            }

            if (!ValidateTarget(target, "ARP")) return;

            // The target reaches the command line only after ValidateTarget has accepted it.
            MainWindow.Instance?.RunCommandInTerminal($"arp -a {target}", true, false);
            MainWindow.Instance?.SetStatus($"ARP results for {target} are in the Terminal tab.");
        }

        public void LaunchVnc()
        {
            // LaunchVnc, LaunchRdp and LaunchPutty let other callers reuse the click handlers,
            // passing this view as the sender and a fresh RoutedEventArgs.
            Vnc_Click(this, new RoutedEventArgs());
        }

        public void LaunchRdp()
        {
            Rdp_Click(this, new RoutedEventArgs());
        }

        public void LaunchPutty()
        {
            Putty_Click(this, new RoutedEventArgs());
        }

        private void Tracert_Click(object sender, RoutedEventArgs e)
        {
            string target = TargetIpBox.Text.Trim();
            if (string.IsNullOrEmpty(target))
            {
                MainWindow.Instance?.SetStatus("Enter a target IP or hostname before running Traceroute.");
                return;
            }

            if (!ValidateTarget(target, "Traceroute")) return;

            // tracert is the Windows traceroute command; its output appears in the terminal, not
            // in this tab.
            MainWindow.Instance?.RunCommandInTerminal($"tracert {target}", true, false);
            MainWindow.Instance?.SetStatus($"Traceroute results for {target} are in the Terminal tab.");
        }

        private async void BtnMtr_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The licence check comes before the running check, so stopping a running MTR from
                // this button also requires Pro.
                if (!LicenseManager.IsPro)
                {
                    LicenseManager.ShowUpgradePrompt("MTR Continuous Diagnostics");
                    return;
                }

                // The button acts as a toggle: a click while MTR runs stops it instead of starting
                // a second trace.
                if (_isMtrRunning)
                {
                    StopMtr();
                    return;
                }

                string target = TargetIpBox.Text.Trim();
                if (string.IsNullOrEmpty(target))
                {
                    LogService.Instance.WriteLogAsync("Please enter a target IP or Hostname to trace.", LogLevel.WARNING, false);
                    MainWindow.Instance?.SetStatus("Enter a target IP or hostname before running MTR.");
                    return;
                }

                if (!ValidateTarget(target, "MTR")) return;

                // Awaiting here makes exceptions from RunMtrAsync reach the catch below, which
                // logs the full exception and shows its message.
                await RunMtrAsync(target);
            }
            catch (Exception ex)
            {
                LogService.Instance.WriteLogAsync($"BtnMtr_Click failed: {ex}", LogLevel.ERROR, false);
                MainWindow.Instance?.SetStatus($"Failed to start MTR: {ex.Message}");
            }
        }
        #endregion

        #endregion
    }
}
