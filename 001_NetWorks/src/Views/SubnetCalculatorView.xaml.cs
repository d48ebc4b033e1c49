/*
 * Computes IPv4 subnet details (mask, network, broadcast, usable range and host count) from an
 * address and a prefix, and shows them in a full or a compact layout chosen by IsCompact. Each
 * layout has its own input controls. Switching modes copies the inputs from the layout being left
 * into the one being shown, and edits in compact mode are mirrored into the full inputs as they
 * happen. Every path ends in Calculate, which reads the visible layout's inputs and writes results
 * to both layouts' outputs. Errors show a dialog only when a calculation is explicitly requested;
 * automatic recalculations stay silent.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Helpers;

namespace NetWorks.Views
{
    public partial class SubnetCalculatorView : UserControl
    {
        /// <summary>
        /// Raised only by the Back button; the view does nothing else on back, so the subscriber
        /// decides what to show next.
        /// </summary>
        public event System.EventHandler? BackRequested;

        /// <summary>
        /// Defaults to false, the full layout. The XAML triggers on this property to collapse one
        /// layout and show the other, and each change runs OnIsCompactChanged to carry the inputs
        /// across.
        /// </summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register("IsCompact", typeof(bool), typeof(SubnetCalculatorView),
                new PropertyMetadata(false, OnIsCompactChanged));

        public bool IsCompact
        {
            get { return (bool)GetValue(IsCompactProperty); }
            set { SetValue(IsCompactProperty, value); }
        }

        private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SubnetCalculatorView control)
            {
                control.SyncInputs();
            }
        }

        public SubnetCalculatorView()
        {
            // Named controls exist only after InitializeComponent, and the combos must be filled
            // before Calculate so a prefix is selected. The first silent run fills the outputs
            // from the XAML default address without any dialog.
            InitializeComponent();
            InitializeCidrCombo();
            Calculate(silent: true);
        }

        private void InitializeCidrCombo()
        {
            var subnets = new System.Collections.Generic.List<string>();
            // Items run from /32 down to /1, so an item's index is 32 minus its prefix: index 0 is
            // /32, 8 is /24 and 31 is /1. Calculate relies on this to turn the selected index back
            // into a prefix.
            for (int i = 32; i >= 1; i--)
            {
                uint mask = (uint)(i == 0 ? 0 : (0xFFFFFFFF << (32 - i)));
                // Splits the mask into octets, most significant first; for /20 the mask 0xFFFFF000
                // reads 255.255.240.0.
                string bytes = $"{(mask >> 24) & 0xFF}.{(mask >> 16) & 0xFF}.{(mask >> 8) & 0xFF}.{mask & 0xFF}";
                subnets.Add($"/{i} ({bytes})");
            }
            ComboCidr.ItemsSource = subnets;
            ComboCidr.SelectedIndex = 8; // Default to /24 (standard full view)

            // The compact list keeps the same order without the mask text, so the same index means
            // the same prefix in both lists and indexes can be copied directly between them.
            if (ComboCidrCompact != null)
            {
                var cidrs = new System.Collections.Generic.List<string>();
                for (int i = 32; i >= 1; i--)
                {
                    cidrs.Add($"/{i}");
                }
                ComboCidrCompact.ItemsSource = cidrs;
                ComboCidrCompact.SelectedIndex = 8;
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            BackRequested?.Invoke(this, System.EventArgs.Empty);
        }

        private void BtnCalculate_Click(object sender, RoutedEventArgs e)
        {
            Calculate(silent: false);
        }

        private void Calculate(bool silent = false)
        {
            string ipText;
            int cidrIndex;

            // Reads only the visible layout's inputs, and returns quietly if those controls are
            // not assigned yet.
            if (IsCompact)
            {
                if (TxtIpAddressCompact == null || ComboCidrCompact == null) return;
                ipText = TxtIpAddressCompact.Text.Trim();
                cidrIndex = ComboCidrCompact.SelectedIndex;
            }
            else
            {
                if (TxtIpAddress == null || ComboCidr == null) return;
                ipText = TxtIpAddress.Text.Trim();
                cidrIndex = ComboCidr.SelectedIndex;
            }

            if (ipText.Contains("/"))
            {
                var parts = ipText.Split('/');
                ipText = parts[0].Trim();
                if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out int netmaskCidr) && netmaskCidr >= 1 && netmaskCidr <= 32)
                {
                    cidrIndex = 32 - netmaskCidr;
                    // Setting the compact combo's index raises its SelectionChanged handler, which
                    // runs a silent Calculate before this one continues.
                    if (IsCompact && ComboCidrCompact != null)
                    {
                        ComboCidrCompact.SelectedIndex = cidrIndex;
                    }
                    else if (!IsCompact && ComboCidr != null)
                    {
                        ComboCidr.SelectedIndex = cidrIndex;
                    }
                }
            }

            if (!IPAddress.TryParse(ipText, out IPAddress? ipAddress))
            {
                // An explicit request reports the bad address and stops. Automatic runs stay
                // quiet; in compact mode a non-empty bad entry is flagged in the Network output,
                // while the other outputs keep their earlier values.
                if (!silent)
                {
                    NetWorks.Helpers.ThemedDialog.Show("Please enter a valid IPv4 address.", "Invalid IP Format", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (IsCompact && TxtNetworkOutCompact != null && !string.IsNullOrWhiteSpace(ipText))
                {
                    TxtNetworkOutCompact.Text = "(Invalid IP)";
                }
                return;
            }

            // With no selection the index is -1, which would otherwise become prefix 33.
            if (cidrIndex < 0) return; // Empty list loading

            int prefix = 32 - cidrIndex;
            byte[] bytes = ipAddress!.GetAddressBytes();

            // IPv6 addresses parse but yield 16 bytes, so they are rejected here.
            if (bytes.Length != 4)
            {
                if (!silent) NetWorks.Helpers.ThemedDialog.Show("Subnet calculator only supports IPv4.", "Invalid IP Format", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var subnet = SubnetCalculation.Calculate(bytes, prefix);
            string maskStr = subnet.Mask;
            string networkStr = subnet.Network;
            string broadcastStr = subnet.Broadcast;
            string rangeStr = subnet.Range;
            long numHosts = subnet.UsableHosts;

            // Both layouts' outputs are written in either mode, so switching modes shows results
            // already in step with the inputs.
            if (TxtMaskOut != null) TxtMaskOut.Text = maskStr;
            if (TxtNetworkOut != null) TxtNetworkOut.Text = networkStr;
            if (TxtBroadcastOut != null) TxtBroadcastOut.Text = broadcastStr;
            if (TxtRangeOut != null) TxtRangeOut.Text = rangeStr;
            if (TxtHostsOut != null) TxtHostsOut.Text = numHosts.ToString("N0");

            if (TxtMaskOutCompact != null) TxtMaskOutCompact.Text = maskStr;
            if (TxtNetworkOutCompact != null) TxtNetworkOutCompact.Text = networkStr;
            if (TxtBroadcastOutCompact != null) TxtBroadcastOutCompact.Text = broadcastStr;
            if (TxtRangeOutCompact != null) TxtRangeOutCompact.Text = rangeStr;
            if (TxtHostsOutCompact != null) TxtHostsOutCompact.Text = numHosts.ToString("N0");
        }

        private void SyncInputs()
        {
            // Copies from the layout just hidden into the one just shown. Entering compact mode,
            // assigning the compact text and index also fires the compact handlers, and each of
            // them recalculates silently.
            if (IsCompact)
            {
                if (TxtIpAddressCompact != null && TxtIpAddress != null)
                {
                    TxtIpAddressCompact.Text = TxtIpAddress.Text;
                }
                if (ComboCidrCompact != null && ComboCidr != null)
                {
                    ComboCidrCompact.SelectedIndex = ComboCidr.SelectedIndex;
                }
            }
            else
            {
                if (TxtIpAddress != null && TxtIpAddressCompact != null)
                {
                    TxtIpAddress.Text = TxtIpAddressCompact.Text;
                }
                if (ComboCidr != null && ComboCidrCompact != null)
                {
                    ComboCidr.SelectedIndex = ComboCidrCompact.SelectedIndex;
                }
            }
            Calculate(silent: true);
        }

        /// <summary>
        /// Recalculates silently on every keystroke in compact mode and keeps the full address in
        /// step. The comparison skips an assignment that would change nothing.
        /// </summary>
        private void TxtIpAddressCompact_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtIpAddress != null && TxtIpAddressCompact != null)
            {
                if (TxtIpAddress.Text != TxtIpAddressCompact.Text)
                {
                    TxtIpAddress.Text = TxtIpAddressCompact.Text;
                }
            }
            Calculate(silent: true);
        }

        private void TxtIpAddressCompact_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter acts like the Calculate button, showing dialogs on error, and is marked
            // handled so it goes no further.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Calculate(silent: false);
                e.Handled = true;
            }
        }

        private void BtnCalculateCompact_Click(object sender, RoutedEventArgs e)
        {
            Calculate(silent: false);
        }

        private void ComboCidrCompact_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is valid in the full list because both lists share the same prefix order.
            if (ComboCidr != null && ComboCidrCompact != null)
            {
                if (ComboCidr.SelectedIndex != ComboCidrCompact.SelectedIndex)
                {
                    ComboCidr.SelectedIndex = ComboCidrCompact.SelectedIndex;
                }
            }
            Calculate(silent: true);
        }
    }
}
